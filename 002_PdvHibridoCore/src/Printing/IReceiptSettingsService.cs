/*
 * Receipt settings contract: an async read and an async save.
 */
using System.Text.Json;

namespace PdvHibrido.Core.Printing;

public interface IReceiptSettingsService
{
    Task<ReceiptSettings> GetAsync(CancellationToken ct = default);
    Task SaveAsync(ReceiptSettings settings, CancellationToken ct = default);
}
