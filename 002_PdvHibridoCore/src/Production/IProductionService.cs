using PdvHibrido.Core.Entities;

namespace PdvHibrido.Core.Production;

/// <summary>Ficha técnica e execução de lote de produção.</summary>
public interface IProductionService
{
    /// <summary>
    /// Recipe reads come first; with no argument only active recipes are listed, so pass false to
    /// include inactive ones.
    /// </summary>
    Task<IReadOnlyList<Recipe>> ListRecipesAsync(bool activeOnly = true, CancellationToken ct = default);
    Task<Recipe?> GetRecipeAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// A null id creates a new recipe and a value edits that recipe; the outcome comes back in the
    /// result rather than as an exception.
    /// </summary>
    Task<ProductionResult> SaveRecipeAsync(int? id, RecipeInput input, CancellationToken ct = default);
    Task<ProductionResult> SetRecipeActiveAsync(int id, bool active, CancellationToken ct = default);

    /// <summary>Quantidade PRODUZIDA (unidades de venda). <paramref name="batchFactor"/> repete a ficha inteira.</summary>
    Task<ProductionResult> RunBatchAsync(int recipeId, decimal batchFactor, int userId, string? notes,
        CancellationToken ct = default);

    /// <summary>Lote com produtos EXTRAS pontuais (receita oficial + acréscimo).</summary>
    Task<ProductionResult> RunBatchAsync(ProductionRequest request, CancellationToken ct = default);

    /// <summary>Histórico recente de lotes.</summary>
    Task<IReadOnlyList<ProductionBatch>> ListBatchesAsync(int take = 50, CancellationToken ct = default);
}
