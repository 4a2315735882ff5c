/*
 * Records one settlement of an amount by a payment method, linked to a payable or a receivable.
 */
using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Entities;

public class FinancialSettlement
{
    public int Id { get; set; }

    public SettlementType Type { get; set; }

    /// <summary>
    /// Both links are nullable; this class does not tie which one is set to Type.
    /// </summary>
    public int? PayableId { get; set; }

    public int? ReceivableId { get; set; }

    public DateTimeOffset SettledAt { get; set; }

    public decimal Amount { get; set; }

    public PaymentMethod Method { get; set; }

    public string? Notes { get; set; }

    public int? UserId { get; set; }

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;

    public Receivable? Receivable { get; set; }

    public Payable? Payable { get; set; }

    public User? User { get; set; }
}
