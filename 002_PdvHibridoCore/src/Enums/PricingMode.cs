namespace PdvHibrido.Core.Enums;

/// <summary>
/// Por produto: como o preço é resolvido na venda (FixedProductPrice = preço do próprio produto;
/// PriceTable = preço da tabela ligada ao cliente, com fallback para o preço do produto).
/// </summary>
public enum PricingMode
{
    /// <summary>
    /// With PriceTable, a product with no entry in the customer's table falls back to its own
    /// price.
    /// </summary>
    FixedProductPrice = 0,
    PriceTable = 1,
}
