/*
 * Records one stock change for a product, with the quantity and the stock levels before and after
 * it.
 */
using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Entities;

public class StockMovement
{
    public int Id { get; set; }

    public int ProductId { get; set; }

    public int? UserId { get; set; }

    public StockMovementType MovementType { get; set; }

    public decimal Quantity { get; set; }

    /// <summary>
    /// PreviousStock and CurrentStock are stored snapshots; this class does not check them against
    /// Quantity.
    /// </summary>
    public decimal PreviousStock { get; set; }

    public decimal CurrentStock { get; set; }

    public string? Observation { get; set; }

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;

    /// <summary>
    /// Links to a reason and to a sale are both optional; a sale link has no navigation property
    /// here.
    /// </summary>
    public int? ReasonId { get; set; }

    public int? ReferenceSaleId { get; set; }

    public Product? Product { get; set; }

    public User? User { get; set; }

    public StockReason? Reason { get; set; }
}
