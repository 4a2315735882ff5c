/*
 * Sale operations contract. Checkout, return and cancellation each take a request object and
 * return an OpResult. Reads cover return info, lookup by sale number or id, and a filtered list.
 */
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Operations;

public interface ISaleService
{
    Task<OpResult> CheckoutAsync(CheckoutRequest request, CancellationToken ct = default);
    Task<OpResult> ReturnAsync(SaleReturnRequest request, CancellationToken ct = default);
    /// <summary>
    /// Cancela uma venda finalizada.
    /// </summary>
    Task<OpResult> CancelAsync(SaleCancelRequest request, CancellationToken ct = default);
    Task<SaleReturnInfo> GetReturnInfoAsync(int saleId, CancellationToken ct = default);
    /// <summary>
    /// Finds a sale by its number string, which is separate from the int id used by GetAsync; the
    /// result is nullable.
    /// </summary>
    Task<Sale?> FindByNumberAsync(string saleNumber, CancellationToken ct = default);
    /// <summary>
    /// Every filter is optional, and take defaults to 100.
    /// </summary>
    Task<IReadOnlyList<Sale>> ListAsync(DateTimeOffset? from = null, DateTimeOffset? to = null, int? sellerId = null, int take = 100, CancellationToken ct = default);
    Task<Sale?> GetAsync(int id, CancellationToken ct = default);
}
