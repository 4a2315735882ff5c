/*
 * Form data for creating or editing a product: identity, pricing, stock, packaging, usage flags
 * and per-product fiscal fields. Defaults describe an active, sellable, stock-tracked finished
 * product sold by unit, with one unit per package.
 */
namespace PdvHibrido.Core.Catalog;

public sealed class ProductInput
{
    public int CategoryId { get; set; }

    public string InternalCode { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string? Barcode { get; set; }

    public string? ShortDescription { get; set; }

    public decimal CostPrice { get; set; }

    public decimal SalePrice { get; set; }

    public decimal StockQuantity { get; set; }

    public decimal MinimumStock { get; set; }

    public decimal SaleMultiple { get; set; }

    public string UnitType { get; set; } = "UN";

    public string PurchaseUnit { get; set; } = "UN";

    /// <summary>
    /// Defaults to 1 so a package holds a single unit unless set otherwise.
    /// </summary>
    public decimal UnitsPerPackage { get; set; } = 1m;

    public int? ShelfLifeDays { get; set; }

    /// <summary>
    /// Optional; null means no tax profile is chosen for the product.
    /// </summary>
    public int? TaxProfileId { get; set; }

    public bool SoldByWeight { get; set; }

    public bool IsRawMaterial { get; set; }

    public bool IsFinishedProduct { get; set; } = true;

    public bool IsSellable { get; set; } = true;

    public bool TracksStock { get; set; } = true;

    public bool Active { get; set; } = true;

    /// <summary>
    /// Fiscal fields start null or zero, so a new product carries no tax codes or rates until
    /// filled in.
    /// </summary>
    public string? Ncm { get; set; }

    public string? Cest { get; set; }

    public int FiscalOrigin { get; set; }

    public string? Cfop { get; set; }

    public string? IcmsCst { get; set; }

    public string? IcmsCsosn { get; set; }

    public decimal IcmsRate { get; set; }

    public string? PisCst { get; set; }

    public decimal PisRate { get; set; }

    public string? CofinsCst { get; set; }

    public decimal CofinsRate { get; set; }
}
