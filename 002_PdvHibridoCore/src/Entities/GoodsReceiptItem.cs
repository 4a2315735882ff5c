/*
 * Records one received product line with its quantity, its unit cost and the product's cost before
 * and after the receipt.
 */
namespace PdvHibrido.Core.Entities;

public class GoodsReceiptItem
{
    public int Id { get; set; }

    public int GoodsReceiptId { get; set; }

    public int ProductId { get; set; }

    /// <summary>
    /// An optional link back to the ordered line that this receipt fulfils.
    /// </summary>
    public int? PurchaseOrderItemId { get; set; }

    public decimal Quantity { get; set; }

    public decimal UnitCost { get; set; }

    /// <summary>
    /// PreviousCost, NewCost and Subtotal are all stored values; nothing here derives them.
    /// </summary>
    public decimal PreviousCost { get; set; }

    public decimal NewCost { get; set; }

    public decimal Subtotal { get; set; }

    public Product? Product { get; set; }

    public GoodsReceipt? GoodsReceipt { get; set; }
}
