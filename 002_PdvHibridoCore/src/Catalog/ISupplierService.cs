/*
 * Supplier catalog contract: a filtered list, a lookup by id that can return null, and create,
 * update and toggle writes that each return a CatalogActionResult.
 */
using PdvHibrido.Core.Entities;

namespace PdvHibrido.Core.Catalog;

public interface ISupplierService
{
    /// <summary>
    /// activeOnly is a nullable bool, so there are three filter states.
    /// </summary>
    Task<IReadOnlyList<Supplier>> ListAsync(string? query = null, bool? activeOnly = null, CancellationToken cancellationToken = default);
    Task<Supplier?> GetAsync(int id, CancellationToken cancellationToken = default);
    Task<CatalogActionResult> CreateAsync(SupplierInput input, CancellationToken cancellationToken = default);
    Task<CatalogActionResult> UpdateAsync(int id, SupplierInput input, CancellationToken cancellationToken = default);
    Task<CatalogActionResult> ToggleActiveAsync(int id, CancellationToken cancellationToken = default);
}
