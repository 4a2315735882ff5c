/*
 * Cash register contract. Registers are found per user or listed. They move through opening,
 * withdrawals and supplies, then closing. Each of these operations returns an OpResult, while
 * summary and report are read by register id.
 */
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Operations;

public interface ICashRegisterService
{
    /// <summary>
    /// The result is nullable, so a user may have no open register.
    /// </summary>
    Task<CashRegister?> GetOpenForUserAsync(int userId, CancellationToken ct = default);
    /// <summary>
    /// take defaults to 50 registers.
    /// </summary>
    Task<IReadOnlyList<CashRegister>> ListAsync(int take = 50, CancellationToken ct = default);
    Task<OpResult> OpenAsync(int userId, decimal openingAmount, string? notes = null, CancellationToken ct = default);
    /// <summary>
    /// Withdraw and supply share one shape: register id, user id, amount and a non-nullable
    /// description.
    /// </summary>
    Task<OpResult> WithdrawAsync(int cashId, int userId, decimal amount, string description, CancellationToken ct = default);
    Task<OpResult> SupplyAsync(int cashId, int userId, decimal amount, string description, CancellationToken ct = default);
    /// <summary>
    /// The caller supplies reportedAmount; notes are optional.
    /// </summary>
    Task<OpResult> CloseAsync(int cashId, int userId, decimal reportedAmount, string? notes = null, CancellationToken ct = default);
    Task<CashSummary> GetSummaryAsync(int cashId, CancellationToken ct = default);
    Task<CashReport> GetReportAsync(int cashId, CancellationToken ct = default);
}
