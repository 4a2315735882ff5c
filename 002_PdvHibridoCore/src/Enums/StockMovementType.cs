namespace PdvHibrido.Core.Enums;

/// <summary>
/// Values are persisted as numbers; never renumber them, and add new ones at the end.
/// </summary>
public enum StockMovementType
{
    Entry = 0,
    PurchaseEntry = 1,
    ManualAdjustment = 2,
    Sale = 3,
    Cancellation = 4,
    // Falta operacional (ruptura)
    Loss = 5,
    InternalUse = 6,
    // Produção real (lote)
    ProductionIn = 7,
    ProductionOut = 8,
    // Devolução de venda (volta ao estoque, reentra revendível)
    Return = 9,
}
