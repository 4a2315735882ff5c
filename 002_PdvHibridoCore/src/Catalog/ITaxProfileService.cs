/*
 * Tax profile contract: listing, lookup by id, saving, and copying a profile's fiscal fields onto
 * a product.
 */
using PdvHibrido.Core.Entities;

namespace PdvHibrido.Core.Catalog;

public interface ITaxProfileService
{
    Task<IReadOnlyList<TaxProfile>> ListAsync(bool activeOnly = false, CancellationToken ct = default);
    Task<TaxProfile?> GetAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// A nullable id lets this one method stand in for separate create and update calls.
    /// </summary>
    Task<CatalogActionResult> SaveAsync(int? id, TaxProfileInput input, CancellationToken ct = default);

    /// <summary>Copia os campos fiscais do perfil para o produto.</summary>
    Task ApplyToProductAsync(Product product, TaxProfile profile, bool isTaxpayer);
}
