/*
 * Entity for an order tab opened by a user. It can be tied to a customer, to the sale that closes
 * it, or to another tab it was merged into. Its subtotal and total are computed from its items and
 * its discount.
 */
using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Entities;

public class Comanda
{
    public int Id { get; set; }

    public string DisplayNumber { get; set; } = string.Empty;

    public string? Barcode { get; set; }

    public ComandaKind Kind { get; set; }

    public string? Label { get; set; }

    public ComandaStatus Status { get; set; }

    public int? CustomerId { get; set; }

    public int OpenedByUserId { get; set; }

    public int? ClosedByUserId { get; set; }

    public DateTimeOffset OpenedAt { get; set; } = DateTimeOffset.Now;

    public DateTimeOffset? ClosedAt { get; set; }

    public int? SaleId { get; set; }

    public int? MergedIntoComandaId { get; set; }

    public string? Notes { get; set; }

    public decimal DiscountAmount { get; set; }

    public Customer? Customer { get; set; }

    public User OpenedByUser { get; set; } = null!;

    public User? ClosedByUser { get; set; }

    public Sale? Sale { get; set; }

    public Comanda? MergedIntoComanda { get; set; }

    public ICollection<ComandaItem> Items { get; set; } = new List<ComandaItem>();

    /// <summary>
    /// Sums only items whose VoidedAt is null, so voided lines stay on the tab but add nothing to
    /// the subtotal.
    /// </summary>
    public decimal Subtotal => Items
        .Where(item => item.VoidedAt == null)
        .Sum(item => item.LineTotal);

    /// <summary>
    /// Clamped at zero: a subtotal of 30 with a discount of 50 gives 0, not -20.
    /// </summary>
    public decimal Total => Math.Max(0, Subtotal - DiscountAmount);
}
