/*
 * Records one production run of a recipe by a user, with its batch factor, the quantity produced
 * and its cost.
 */
namespace PdvHibrido.Core.Entities;

public class ProductionBatch
{
    public int Id { get; set; }

    public int RecipeId { get; set; }

    public int UserId { get; set; }

    /// <summary>
    /// BatchFactor, ProducedQuantity and CostAmount are stored as given; nothing here relates them
    /// to the recipe's yield.
    /// </summary>
    public decimal BatchFactor { get; set; }

    public decimal ProducedQuantity { get; set; }

    public string? Notes { get; set; }

    public DateTimeOffset ProducedAt { get; set; }

    public decimal CostAmount { get; set; }

    public Recipe? Recipe { get; set; }

    public User? User { get; set; }
}
