/*
 * Holds one line on a comanda, keeping the product's description, code and price on the line
 * itself next to the product link.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace PdvHibrido.Core.Entities;

public class ComandaItem
{
    public int Id { get; set; }

    public int ComandaId { get; set; }

    public int ProductId { get; set; }

    public string Description { get; set; } = string.Empty;

    public string InternalCode { get; set; } = string.Empty;

    /// <summary>
    /// For items sold by weight this is a fractional quantity, which LineTotal multiplies directly
    /// by UnitPrice.
    /// </summary>
    public decimal Quantity { get; set; }

    public decimal UnitPrice { get; set; }

    public bool SoldByWeight { get; set; }

    public int AddedByUserId { get; set; }

    public DateTimeOffset AddedAt { get; set; }

    public DateTimeOffset? VoidedAt { get; set; }

    public string? Notes { get; set; }

    public Comanda? Comanda { get; set; }

    public Product? Product { get; set; }

    /// <summary>
    /// Not stored; computed on each read and rounded to cents with the default banker's rounding.
    /// For example, 3.99 × 0.455 = 1.81545 gives 1.82, while 2.50 × 0.005 = 0.0125 gives 0.01.
    /// VoidedAt is not taken into account.
    /// </summary>
    [NotMapped]
    public decimal LineTotal => decimal.Round(UnitPrice * Quantity, 2);
}
