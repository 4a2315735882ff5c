using System.ComponentModel.DataAnnotations.Schema;

namespace PdvHibrido.Core.Entities;

/// <summary>
/// Holds one ordered product line, tracking how much has been received against it.
/// </summary>
public class PurchaseOrderItem
{
    public int Id { get; set; }

    public int PurchaseOrderId { get; set; }

    public int ProductId { get; set; }

    public decimal Quantity { get; set; }

    public decimal UnitCost { get; set; }

    public decimal Subtotal { get; set; }

    public decimal QuantityReceived { get; set; }

    public Product? Product { get; set; }

    public PurchaseOrder? PurchaseOrder { get; set; }

    /// <summary>
    /// Not stored and not clamped: 10 ordered with 4 received gives 6, but 12 received gives -2.
    /// </summary>
    [NotMapped]
    public decimal QuantityPending => Quantity - QuantityReceived;
}
