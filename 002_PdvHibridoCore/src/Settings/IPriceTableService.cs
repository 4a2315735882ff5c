using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Entities;

namespace PdvHibrido.Core.Settings;

/// <summary>
/// CRUD de tabelas de preço (Configurações &gt; Tabelas de Preço) — cada tabela carrega o
/// preço por produto e o modo de aplicação (vínculo / desconto / percentual).
/// </summary>
public interface IPriceTableService
{
    /// <summary>
    /// Unlike recipes, listing defaults to every table, active or not; pass true for active only.
    /// </summary>
    Task<IReadOnlyList<PriceTable>> ListAsync(bool activeOnly = false, CancellationToken ct = default);
    Task<PriceTable?> GetAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// A null id creates a table and a value edits it; the outcome comes back in
    /// CatalogActionResult.
    /// </summary>
    Task<CatalogActionResult> SaveAsync(int? id, PriceTableInput input, CancellationToken ct = default);
    Task<CatalogActionResult> ToggleActiveAsync(int id, CancellationToken ct = default);
}
