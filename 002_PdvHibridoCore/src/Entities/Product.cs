/*
 * Holds a product's catalogue, pricing, stock, fiscal tax and packaging data, plus a helper that
 * converts purchase quantities into stock units.
 */
using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Entities;

public class Product
{
    public int Id { get; set; }

    public int CategoryId { get; set; }

    public string InternalCode { get; set; } = string.Empty;

    public string? Barcode { get; set; }

    public string Description { get; set; } = string.Empty;

    public string? ShortDescription { get; set; }

    public decimal CostPrice { get; set; }

    public decimal SalePrice { get; set; }

    /// <summary>
    /// StockQuantity and MinimumStock are both stored; no code here compares them or changes them.
    /// </summary>
    public decimal StockQuantity { get; set; }

    public decimal MinimumStock { get; set; }

    public ProductUnitType UnitType { get; set; }

    public bool SoldByWeight { get; set; }

    public bool Active { get; set; } = true;

    public string? Ncm { get; set; }

    public string? Cest { get; set; }

    /// <summary>
    /// FiscalOrigin is an int and every rate is a decimal, so they default to 0 until they are
    /// filled in.
    /// </summary>
    public int FiscalOrigin { get; set; }

    public string? Cfop { get; set; }

    public string? IcmsCst { get; set; }

    public string? IcmsCsosn { get; set; }

    public decimal IcmsRate { get; set; }

    public string? PisCst { get; set; }

    public decimal PisRate { get; set; }

    public string? CofinsCst { get; set; }

    public decimal CofinsRate { get; set; }

    public bool FiscalReady { get; set; }

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;

    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;

    /// <summary>
    /// A nullable delete timestamp that sits alongside the Active flag; this class reads neither of
    /// them.
    /// </summary>
    public DateTimeOffset? DeletedAt { get; set; }

    public ProductUnitType PurchaseUnit { get; set; }

    /// <summary>
    /// ToStockQuantity multiplies by this, but never by less than 1: 3 boxes of 12 give 36.000,
    /// while 0 or 0.5 count as 1, so 3 gives 3.000. The result is rounded to three decimals with
    /// banker's rounding.
    /// </summary>
    public decimal UnitsPerPackage { get; set; } = 1;

    /// <summary>
    /// Defaults to 0, unlike UnitsPerPackage, which defaults to 1.
    /// </summary>
    public decimal SaleMultiple { get; set; }

    public int? ShelfLifeDays { get; set; }

    public int? TaxProfileId { get; set; }

    public bool IsRawMaterial { get; set; }

    /// <summary>
    /// By default a new product is sellable, is a finished product, tracks stock and is not a raw
    /// material.
    /// </summary>
    public bool IsFinishedProduct { get; set; } = true;

    public bool IsSellable { get; set; } = true;

    public bool TracksStock { get; set; } = true;

    public Category? Category { get; set; }

    public TaxProfile? TaxProfile { get; set; }

    /// <summary>
    /// Converte uma quantidade comprada (na unidade de compra/embalagem) para a unidade de estoque.
    /// </summary>
    public decimal ToStockQuantity(decimal purchaseQuantity)
        => decimal.Round(purchaseQuantity * Math.Max(1m, UnitsPerPackage), 3);
}
