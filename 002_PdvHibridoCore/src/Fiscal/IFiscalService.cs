/*
 * NFC-e contract. It covers saved settings, an activation check and a connection test for a chosen
 * environment. Most fiscal actions work per sale: emit, cancel, fetch the document and validate. A
 * batch retry and a date-ranged listing cover many documents.
 */
using PdvHibrido.Core.Entities;

namespace PdvHibrido.Core.Fiscal;

/// <summary>Emissão, cancelamento e consulta de NFC-e das vendas.</summary>
public interface IFiscalService
{
    Task<NfceSettings> GetSettingsAsync(CancellationToken ct = default);
    Task SaveSettingsAsync(NfceSettings settings, CancellationToken ct = default);
    Task<bool> IsActiveAsync(CancellationToken ct = default);
    /// <summary>
    /// The environment and an optional token come in as arguments instead of coming only from
    /// GetSettingsAsync.
    /// </summary>
    Task<FiscalResult> TestConnectionAsync(FiscalEnvironment environment, string? token = null, CancellationToken ct = default);
    Task<FiscalResult> EmitForSaleAsync(int saleId, CancellationToken ct = default);
    /// <summary>
    /// Unlike the per-sale calls, this returns a plain int instead of a FiscalResult.
    /// </summary>
    Task<int> RetryPendingAsync(CancellationToken ct = default);
    Task<FiscalResult> CancelForSaleAsync(int saleId, string reason, CancellationToken ct = default);
    Task<FiscalDocument?> GetBySaleAsync(int saleId, CancellationToken ct = default);
    /// <summary>
    /// Both date bounds are optional, and take defaults to 300.
    /// </summary>
    Task<IReadOnlyList<FiscalDocument>> ListAsync(DateTimeOffset? from = null, DateTimeOffset? to = null, int take = 300, CancellationToken ct = default);
    /// <summary>
    /// Returns a list of strings instead of a FiscalResult, so callers read the list itself.
    /// </summary>
    Task<IReadOnlyList<string>> ValidateSaleAsync(int saleId, CancellationToken ct = default);
}
