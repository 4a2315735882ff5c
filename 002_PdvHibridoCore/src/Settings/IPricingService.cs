namespace PdvHibrido.Core.Settings;

/// <summary>
/// Mecanismo de preço do PDV/PDVG. Resolve o preço efetivo por item e o <c>PromoId</c> que
/// deve ser gravado na <c>SaleItem</c>.
/// </summary>
public interface IPricingService
{
    /// <summary>
    /// Preço unitário efetivo para (productId, quantidade), respeitando promoção ativa por
    /// preço fixo > % > produto, pela tabela do produto quando configurada, ou pelo preço
    /// base do produto.
    /// </summary>
    Task<PriceQuote> GetUnitPriceAsync(int productId, decimal quantity = 1m, CancellationToken ct = default);
}
