namespace PdvHibrido.Core.Stock;

/// <summary>Situação do saldo de estoque de um produto.</summary>
public enum StockLevel { Ok, Low, Zero, Negative }
