/*
 * Records one payment toward a sale, with its method, amount, optional configured option and fee.
 */
using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Entities;

public class Payment
{
    public int Id { get; set; }

    public int SaleId { get; set; }

    public PaymentMethod Method { get; set; }

    public decimal Amount { get; set; }

    public string? ExternalReference { get; set; }

    public DateTimeOffset PaidAt { get; set; }

    /// <summary>
    /// An optional link to a configured option; MethodName is stored as separate text next to it.
    /// </summary>
    public int? PaymentMethodId { get; set; }

    public string? MethodName { get; set; }

    /// <summary>
    /// FeePercent and FeeAmount are both stored; nothing here computes one from the other.
    /// </summary>
    public decimal FeePercent { get; set; }

    public decimal FeeAmount { get; set; }

    public Sale? Sale { get; set; }

    public PaymentMethodOption? PaymentMethodOption { get; set; }
}
