/*
 * Holds a purchase order to a supplier, with its status, amounts and line items.
 */
using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Entities;

public class PurchaseOrder
{
    public int Id { get; set; }

    public string Number { get; set; } = string.Empty;

    public int SupplierId { get; set; }

    public int UserId { get; set; }

    public DateTimeOffset OrderedAt { get; set; }

    public DateTimeOffset? ExpectedAt { get; set; }

    public PurchaseOrderStatus Status { get; set; }

    /// <summary>
    /// Subtotal, Discount and Total are stored independently; this class does not total the Items
    /// or subtract the discount.
    /// </summary>
    public decimal Subtotal { get; set; }

    public decimal Discount { get; set; }

    public decimal Total { get; set; }

    public string? Notes { get; set; }

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;

    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;

    public ICollection<PurchaseOrderItem> Items { get; set; } = new List<PurchaseOrderItem>();

    public Supplier? Supplier { get; set; }

    public User? User { get; set; }
}
