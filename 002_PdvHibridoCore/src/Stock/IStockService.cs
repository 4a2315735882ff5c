using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Stock;

/// <summary>
/// Estoque e movimentação. Toda alteração de quantidade passa por aqui e gera a
/// <see cref="StockMovement"/> correspondente.
/// </summary>
public interface IStockService
{
    /// <summary>Histórico de movimentações com filtro e paginação (para as telas).</summary>
    Task<IReadOnlyList<StockMovement>> ListAsync(StockMovementFilter? filter = null,
        CancellationToken cancellationToken = default);

    /// <summary>Entrada manual/ajuste de entrada (motivo Entrada).</summary>
    Task<StockActionResult> EntryAsync(StockEntryInput input, int? userId,
        CancellationToken cancellationToken = default);

    /// <summary>Entrada VINCULADA a uma compra (Compras): mesma entrada física de
    /// <see cref="EntryAsync"/>, com o vínculo gravado na movimentação para rastreabilidade.</summary>
    Task<StockActionResult> PurchaseEntryAsync(StockEntryInput input, int? userId,
        CancellationToken cancellationToken = default);

    /// <summary>Ajuste manual por diff com motivo de uma lista (Entrada, Saída, Ajuste, Devolução, Outro).</summary>
    Task<StockActionResult> ManualAdjustmentAsync(StockAdjustmentInput input, int? userId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Baixa de estoque de UM item de venda (Saída) de <paramref name="quantity"/> unidades,
    /// com a observação livre informada. <paramref name="allowNegative"/> indica se a baixa
    /// pode deixar o estoque negativo.
    /// </summary>
    Task<StockActionResult> SaleDeductionAsync(int productId, decimal quantity, string? observation,
        int? userId, bool allowNegative = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Registra uma perda/quebra/descarte: motivo OBRIGATÓRIO e imagem opcional do
    /// container/referência.
    /// </summary>
    Task<StockActionResult> RegisterLossAsync(StockLossInput input, int? userId,
        CancellationToken cancellationToken = default);

    /// <summary>Motivos de movimentação, opcionalmente por tipo.</summary>
    Task<IReadOnlyList<StockReason>> ListReasonsAsync(StockReasonKind? kind = null,
        CancellationToken cancellationToken = default);
}
