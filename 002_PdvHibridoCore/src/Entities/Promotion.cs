/*
 * Defines a promotion: a kind and a value, a start and end window, an active flag, and the
 * products it covers.
 */
using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Entities;

public class Promotion
{
    public int Id { get; set; }

    public string Code { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public PromotionKind Kind { get; set; }

    /// <summary>
    /// How Value is read depends on Kind, which is defined elsewhere.
    /// </summary>
    public decimal Value { get; set; }

    public DateTimeOffset StartsAt { get; set; }

    public DateTimeOffset EndsAt { get; set; }

    public bool Active { get; set; } = true;

    /// <summary>
    /// Products lists the covered items; this class does not reconcile that list with
    /// AppliesToAllProducts.
    /// </summary>
    public bool AppliesToAllProducts { get; set; }

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;

    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;

    public ICollection<PromotionProduct> Products { get; set; } = new List<PromotionProduct>();
}
