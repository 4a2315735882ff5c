using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Operations;

/// <summary>
/// Payables and receivables with partial settlements, reversals, consolidated receipts and splits.
/// </summary>
public interface IFinanceService
{
    Task<IReadOnlyList<Payable>> ListPayablesAsync(bool openOnly = false, CancellationToken ct = default);
    /// <summary>
    /// customerId null lists receivables for all customers.
    /// </summary>
    Task<IReadOnlyList<Receivable>> ListReceivablesAsync(bool openOnly = false, int? customerId = null, CancellationToken ct = default);
    Task<Receivable?> GetReceivableDetailAsync(int id, CancellationToken ct = default);
    Task<Payable?> GetPayableDetailAsync(int id, CancellationToken ct = default);

    Task<OpResult> CreatePayableAsync(int supplierId, string description, DateTimeOffset dueDate, decimal amount, PaymentMethod? method, string? notes, CancellationToken ct = default);
    Task<OpResult> CreateReceivableAsync(int customerId, string description, DateTimeOffset dueDate, decimal amount, PaymentMethod? method, string? notes, CancellationToken ct = default);

    Task<OpResult> CancelPayableAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Only receivables accept a cancellation reason; a payable is cancelled with no reason.
    /// </summary>
    Task<OpResult> CancelReceivableAsync(int id, string? reason = null, CancellationToken ct = default);

    /// <summary>
    /// Estorno de uma baixa registrada em conta a receber. Exige motivo.
    /// </summary>
    Task<OpResult> ReverseReceivableSettlementAsync(int settlementId, string reason, int? userId, int? cashRegisterId,
        CancellationToken ct = default);

    /// <summary>
    /// amount may be smaller than the open balance, which leaves the account Partial.
    /// </summary>
    Task<OpResult> SettlePayableAsync(int id, decimal amount, PaymentMethod method, int? userId, string? notes, CancellationToken ct = default);

    /// <summary>
    /// Baixa conta a receber, opcionalmente ligada ao caixa <paramref name="cashRegisterId"/>.
    /// </summary>
    Task<OpResult> SettleReceivableAsync(int id, decimal amount, PaymentMethod method, int? userId, string? notes, int? cashRegisterId = null, CancellationToken ct = default);

    /// <summary>
    /// Recebimento consolidado de vários títulos do mesmo cliente de uma vez.
    /// </summary>
    Task<OpResult> ReceiveFromCustomerAsync(CustomerReceiptRequest request, CancellationToken ct = default);

    /// <summary>
    /// Divide um título a receber em dois, passando parte da dívida para outro cliente.
    /// </summary>
    Task<OpResult> SplitReceivableAsync(int receivableId, int targetCustomerId, decimal amount,
        DateTimeOffset dueDate, string? notes, CancellationToken ct = default);

    Task<FinanceDashboard> GetDashboardAsync(CancellationToken ct = default);
}
