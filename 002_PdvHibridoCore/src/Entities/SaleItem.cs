/*
 * Holds one product line of a sale, with its quantity, unit price, discount and total.
 */
namespace PdvHibrido.Core.Entities;

public class SaleItem
{
    public int Id { get; set; }

    public int SaleId { get; set; }

    public int ProductId { get; set; }

    public decimal Quantity { get; set; }

    public decimal UnitPrice { get; set; }

    public decimal DiscountAmount { get; set; }

    /// <summary>
    /// Stored as given; it is not computed from Quantity, UnitPrice and DiscountAmount here.
    /// </summary>
    public decimal TotalAmount { get; set; }

    public Product? Product { get; set; }

    public Sale? Sale { get; set; }
}
