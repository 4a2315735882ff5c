/*
 * Category catalog contract: a filtered list, a lookup by id that can return null, and writes that
 * each return a CatalogActionResult.
 */
using PdvHibrido.Core.Entities;

namespace PdvHibrido.Core.Catalog;

public interface ICategoryService
{
    /// <summary>
    /// activeOnly is a nullable bool, so callers have three filter states.
    /// </summary>
    Task<IReadOnlyList<Category>> ListAsync(string? query = null, bool? activeOnly = null, CancellationToken cancellationToken = default);
    Task<Category?> GetAsync(int id, CancellationToken cancellationToken = default);
    Task<CatalogActionResult> CreateAsync(CategoryInput input, CancellationToken cancellationToken = default);
    Task<CatalogActionResult> UpdateAsync(int id, CategoryInput input, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes only the id, so the caller never names the target active state.
    /// </summary>
    Task<CatalogActionResult> ToggleActiveAsync(int id, CancellationToken cancellationToken = default);
}
