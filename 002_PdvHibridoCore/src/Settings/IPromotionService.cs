using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Entities;

namespace PdvHibrido.Core.Settings;

/// <summary>CRUD de promoções com janela de vigência e preço fixo ou percentual (Configurações &gt; Promoções).</summary>
public interface IPromotionService
{
    /// <summary>
    /// With no argument every promotion is listed, active or not, matching the price table listing.
    /// </summary>
    Task<IReadOnlyList<Promotion>> ListAsync(bool activeOnly = false, CancellationToken ct = default);
    Task<Promotion?> GetAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// A null id creates a promotion and a value edits that one.
    /// </summary>
    Task<CatalogActionResult> SaveAsync(int? id, PromotionInput input, CancellationToken ct = default);
    Task<CatalogActionResult> ToggleActiveAsync(int id, CancellationToken ct = default);
}
