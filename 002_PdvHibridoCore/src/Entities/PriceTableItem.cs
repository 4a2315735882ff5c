/*
 * Sets one product's price within one price table.
 */
namespace PdvHibrido.Core.Entities;

public class PriceTableItem
{
    public int Id { get; set; }

    public int PriceTableId { get; set; }

    public int ProductId { get; set; }

    public decimal Price { get; set; }

    public Product? Product { get; set; }

    public PriceTable? PriceTable { get; set; }
}
