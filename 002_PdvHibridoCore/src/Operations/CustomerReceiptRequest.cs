using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Operations;

/// <summary>Request for a customer open-account payment.</summary>
public sealed class CustomerReceiptRequest
{
    /// <summary>
    /// CustomerId, Amount and Method are set at creation and cannot change afterwards.
    /// </summary>
    public int CustomerId { get; init; }
    public decimal Amount { get; init; }
    public PaymentMethod Method { get; init; }
    /// <summary>
    /// Null when no user is tied to the payment.
    /// </summary>
    public int? UserId { get; init; }
    /// <summary>
    /// Drawer open when this payment was recorded, for cash payments. Optional.
    /// </summary>
    public int? CashRegisterId { get; init; }
    public string? Notes { get; init; }
}
