/*
 * Customer catalog contract: reads return entities or null, while create, update and toggle each
 * return a CatalogActionResult. A separate credit-status query by customer id supports selling on
 * credit.
 */
using PdvHibrido.Core.Entities;

namespace PdvHibrido.Core.Catalog;

public interface ICustomerService
{
    /// <summary>
    /// Both filters are optional; activeOnly is a nullable bool with three states.
    /// </summary>
    Task<IReadOnlyList<Customer>> ListAsync(string? query = null, bool? activeOnly = null, CancellationToken cancellationToken = default);
    Task<Customer?> GetAsync(int id, CancellationToken cancellationToken = default);
    Task<CatalogActionResult> CreateAsync(CustomerInput input, CancellationToken cancellationToken = default);
    Task<CatalogActionResult> UpdateAsync(int id, CustomerInput input, CancellationToken cancellationToken = default);
    /// <summary>
    /// The caller passes only the id, never the resulting active state.
    /// </summary>
    Task<CatalogActionResult> ToggleActiveAsync(int id, CancellationToken cancellationToken = default);

    /// <summary>Posição de crédito do cliente (limite × em aberto) — usada na venda a prazo.</summary>
    Task<CustomerCreditStatus> GetCreditStatusAsync(int customerId, CancellationToken cancellationToken = default);
}
