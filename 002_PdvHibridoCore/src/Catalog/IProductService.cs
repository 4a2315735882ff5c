/*
 * Product catalog contract: a multi-filter list, a lookup by id that can return null, an internal
 * code suggestion, and create, update and toggle writes that each return a CatalogActionResult.
 */
using PdvHibrido.Core.Auth;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Catalog;

public interface IProductService
{
    /// <summary>
    /// Every filter is nullable and optional. rawMaterialOnly, finishedOnly and sellableOnly are
    /// separate parameters, so this signature does not stop a caller from combining them.
    /// </summary>
    Task<IReadOnlyList<Product>> ListAsync(string? query = null, int? categoryId = null, bool? activeOnly = null, bool? rawMaterialOnly = null, bool? finishedOnly = null, bool? sellableOnly = null, CancellationToken cancellationToken = default);
    Task<Product?> GetAsync(int id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes no arguments besides the token and returns the suggestion as a plain string.
    /// </summary>
    Task<string> SuggestNextInternalCodeAsync(CancellationToken cancellationToken = default);
    Task<CatalogActionResult> CreateAsync(ProductInput input, CancellationToken cancellationToken = default);
    Task<CatalogActionResult> UpdateAsync(int id, ProductInput input, CancellationToken cancellationToken = default);
    Task<CatalogActionResult> ToggleActiveAsync(int id, CancellationToken cancellationToken = default);
}
