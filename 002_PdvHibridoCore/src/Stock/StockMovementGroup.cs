namespace PdvHibrido.Core.Stock;

/// <summary>Agrupamento de movimentações de estoque.</summary>
public enum StockMovementGroup { Inbound, Outbound, Loss, Adjustment }
