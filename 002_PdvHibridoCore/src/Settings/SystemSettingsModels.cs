/*
 * Plain mutable input classes for cost-update and pricing settings, price tables with per-product
 * prices, and promotions, plus a read-only quote of a resolved unit price. They do no validation
 * themselves. Strings default to empty and lists to empty collections, and new price tables and
 * promotions start out active.
 */
using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Settings;

public sealed class SystemParametersInput
{
    public CostUpdateMode CostUpdateMode { get; set; }
    public PricingMode PricingMode { get; set; }
    public int? ActivePriceTableId { get; set; }
    public bool ManualProductCode { get; set; }
}

public sealed class PriceTableInput
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool Active { get; set; } = true;
    public bool IsDefault { get; set; }
    public IReadOnlyList<PriceTableItemInput> Items { get; set; } = [];
}

public sealed class PriceTableItemInput
{
    public int ProductId { get; set; }
    public decimal Price { get; set; }
}

public sealed class PromotionInput
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public PromotionKind Kind { get; set; }
    public decimal Value { get; set; }
    /// <summary>
    /// Left unset, both dates hold the default DateTimeOffset value; nothing here checks that
    /// StartsAt comes before EndsAt.
    /// </summary>
    public DateTimeOffset StartsAt { get; set; }
    public DateTimeOffset EndsAt { get; set; }
    public bool Active { get; set; } = true;
    public bool AppliesToAllProducts { get; set; }
    public IReadOnlyList<int> ProductIds { get; set; } = [];
}

public sealed class PriceQuote
{
    public decimal UnitPrice { get; init; }
    /// <summary>
    /// A quote built without setting Source reports "produto".
    /// </summary>
    public string Source { get; init; } = "produto";
    public string? PromotionName { get; init; }
}
