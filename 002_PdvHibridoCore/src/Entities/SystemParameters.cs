using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Entities;

/// <summary>
/// Settings row; ActivePriceTableId is null when no price table is selected.
/// </summary>
public class SystemParameters
{
    public int Id { get; set; }

    public CostUpdateMode CostUpdateMode { get; set; }

    public PricingMode PricingMode { get; set; }

    public int? ActivePriceTableId { get; set; }

    public bool ManualProductCode { get; set; }

    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;

    public PriceTable? ActivePriceTable { get; set; }
}
