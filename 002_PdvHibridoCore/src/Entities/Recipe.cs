/*
 * Defines a recipe that produces a finished product, with its yield and its ingredient items.
 */
namespace PdvHibrido.Core.Entities;

public class Recipe
{
    public int Id { get; set; }

    public int FinishedProductId { get; set; }

    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// The quantity of finished product one run of the recipe yields; this class does no scaling
    /// with it.
    /// </summary>
    public decimal YieldQuantity { get; set; }

    public string? Notes { get; set; }

    public bool Active { get; set; } = true;

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;

    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;

    public Product? FinishedProduct { get; set; }

    public ICollection<RecipeItem> Items { get; set; } = new List<RecipeItem>();
}
