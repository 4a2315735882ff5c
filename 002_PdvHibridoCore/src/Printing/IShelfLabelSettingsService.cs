/*
 * Shelf label settings contract, with the same get-and-save shape as receipt settings.
 */
using System.Text.Json;

namespace PdvHibrido.Core.Printing;

public interface IShelfLabelSettingsService
{
    Task<ShelfLabelSettings> GetAsync(CancellationToken ct = default);
    Task SaveAsync(ShelfLabelSettings settings, CancellationToken ct = default);
}
