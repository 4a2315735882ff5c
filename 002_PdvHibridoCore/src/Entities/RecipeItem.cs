/*
 * Holds one ingredient of a recipe and the quantity of it that the recipe uses.
 */
namespace PdvHibrido.Core.Entities;

public class RecipeItem
{
    public int Id { get; set; }

    public int RecipeId { get; set; }

    public int IngredientProductId { get; set; }

    public decimal Quantity { get; set; }

    public Product? IngredientProduct { get; set; }

    public Recipe? Recipe { get; set; }
}
