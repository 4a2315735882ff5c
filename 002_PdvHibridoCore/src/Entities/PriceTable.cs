/*
 * Defines a named price table, with active and default flags, holding per-product prices.
 */
namespace PdvHibrido.Core.Entities;

public class PriceTable
{
    public int Id { get; set; }

    public string Code { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public bool Active { get; set; } = true;

    /// <summary>
    /// This class does not ensure that only one table is marked as the default.
    /// </summary>
    public bool IsDefault { get; set; }

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;

    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;

    public ICollection<PriceTableItem> Items { get; set; } = new List<PriceTableItem>();
}
