using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Operations;

namespace PdvHibrido.Core.Comandas;

/// <summary>
/// Comandas: lançamentos abertos, lançáveis de qualquer estação e fechados no checkout da venda.
/// </summary>
public interface IComandaService
{
    /// <summary>
    /// Open tabs, which can be posted to from any station until checkout closes them.
    /// </summary>
    Task<IReadOnlyList<Comanda>> ListOpenAsync(CancellationToken ct = default);
    Task<IReadOnlyList<Comanda>> ListRecentAsync(int take = 50, CancellationToken ct = default);
    Task<Comanda?> GetAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Searches only open tabs by display number, so a closed tab's number can be reused.
    /// </summary>
    Task<Comanda?> FindOpenByNumberAsync(string displayNumber, CancellationToken ct = default);

    Task<OpResult> OpenAsync(OpenComandaRequest request, CancellationToken ct = default);
    /// <summary>
    /// Quantity is decimal so items sold by weight or volume can be posted.
    /// </summary>
    Task<OpResult> AddItemAsync(int comandaId, int productId, decimal quantity, int userId, CancellationToken ct = default);
    Task<OpResult> SetItemQuantityAsync(int itemId, decimal quantity, int userId, CancellationToken ct = default);
    /// <summary>
    /// Voids one item; a userId is required on every change so it can be attributed.
    /// </summary>
    Task<OpResult> VoidItemAsync(int itemId, int userId, CancellationToken ct = default);
    /// <summary>
    /// Sets the header fields; discountAmount is an absolute amount, not a percentage.
    /// </summary>
    Task<OpResult> UpdateHeaderAsync(int comandaId, int? customerId, string? label, string? notes, decimal discountAmount, CancellationToken ct = default);
    /// <summary>
    /// Moves the source tab into the target; the source then takes the Merged status.
    /// </summary>
    Task<OpResult> MergeAsync(int sourceComandaId, int targetComandaId, int userId, CancellationToken ct = default);

    /// <summary>Cancela a comanda.</summary>
    Task<OpResult> CancelAsync(int comandaId, int userId, CancellationToken ct = default);

    /// <summary>Usado pelo <c>SaleService.CheckoutAsync</c> ao efetivar a venda — <b>não</b> use direto em UI.</summary>
    Task<OpResult> MarkClosedAsync(int comandaId, int saleId, int userId, CancellationToken ct = default);

    /// <summary>
    /// Snapshot da comanda aberta vira linhas de carrinho para o checkout.
    /// </summary>
    Task<IReadOnlyList<CartLine>> BuildCartAsync(int comandaId, CancellationToken ct = default);
}
