using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Operations;

public interface IPurchaseService
{
    // Pedidos de compra
    Task<IReadOnlyList<PurchaseOrder>> ListOrdersAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns null when no order has the id.
    /// </summary>
    Task<PurchaseOrder?> GetOrderAsync(int id, CancellationToken ct = default);

    /// <summary>Cria pedido de compra com os itens informados.</summary>
    Task<OpResult> CreateOrderAsync(int supplierId, int userId,
        IReadOnlyList<(int productId, decimal quantity, decimal unitCost)> items,
        string? notes, CancellationToken ct = default);
    Task<OpResult> CancelOrderAsync(int orderId, CancellationToken ct = default);

    // Recebimentos (notas de entrada)
    Task<IReadOnlyList<GoodsReceipt>> ListReceiptsAsync(CancellationToken ct = default);
    Task<GoodsReceipt?> GetReceiptAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Registra o recebimento de uma nota de entrada, opcionalmente ligada ao pedido <paramref name="purchaseOrderId"/>.
    /// </summary>
    Task<OpResult> CreateReceiptAsync(int supplierId, int userId, int? purchaseOrderId,
        IReadOnlyList<(int productId, decimal quantity, decimal unitCost, int? purchaseOrderItemId)> items,
        string? notes, CancellationToken ct = default);
}
