/*
 * Records one receipt of goods from a supplier, optionally tied to a purchase order, along with
 * its line items.
 */
namespace PdvHibrido.Core.Entities;

public class GoodsReceipt
{
    public int Id { get; set; }

    public string Number { get; set; } = string.Empty;

    public int SupplierId { get; set; }

    /// <summary>
    /// Nullable, so a receipt can exist without a purchase order.
    /// </summary>
    public int? PurchaseOrderId { get; set; }

    public int UserId { get; set; }

    public DateTimeOffset ReceivedAt { get; set; }

    /// <summary>
    /// Stored as entered; it is not summed from Items here.
    /// </summary>
    public decimal TotalAmount { get; set; }

    public string? Notes { get; set; }

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;

    public ICollection<GoodsReceiptItem> Items { get; set; } = new List<GoodsReceiptItem>();

    public Supplier? Supplier { get; set; }

    public User? User { get; set; }

    public PurchaseOrder? PurchaseOrder { get; set; }
}
