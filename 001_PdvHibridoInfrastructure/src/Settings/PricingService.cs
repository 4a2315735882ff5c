/*
 * Computes the unit price quoted at the point of sale for one product, opening a short-lived
 * context per call and reading everything without tracking. The product's sale price is the start,
 * replaced by the active price table's item when system parameters select table pricing. The
 * cheapest promotion in force for that product then wins if it lowers the price. The result is
 * clamped at zero, rounded to two places and tagged with its source.
 */
using Microsoft.EntityFrameworkCore;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Settings;
using PdvHibrido.Infrastructure.Persistence;

namespace PdvHibrido.Infrastructure.Settings;

/// <summary>
/// Resolução de preço unitário para o PDV, respeitando o modo de precificação.
/// Usa um contexto de curta duração para permanecer seguro em cenários da interface.
/// </summary>
public sealed class PricingService : IPricingService
{
    private readonly IDbContextFactory<PdvDbContext> _dbFactory;

    public PricingService(IDbContextFactory<PdvDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <inheritdoc />
    public async Task<PriceQuote> GetUnitPriceAsync(int productId, decimal quantity = 1m, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        var product = await db.Products.AsNoTracking().FirstOrDefaultAsync(x => x.Id == productId, ct);
        if (product is null)
        {
            // An unknown product yields a zero price instead of an error.
            return new PriceQuote { UnitPrice = 0m, Source = "produto" };
        }

        var basePrice = product.SalePrice;
        var source = "produto";

        // 1) Tabela de preço — apenas no modo PriceTable, usando a tabela ativa.
        var settings = await db.SystemParameters.AsNoTracking().FirstOrDefaultAsync(x => x.Id == 1, ct);
        if (settings is not null && settings.PricingMode == PricingMode.PriceTable)
        {
            // An explicit ActivePriceTableId wins; otherwise the first active table marked as
            // default is used, and with neither the sale price stays.
            var tableId = settings.ActivePriceTableId
                ?? await db.PriceTables.AsNoTracking()
                    .Where(x => x.Active && x.IsDefault)
                    .Select(x => (int?)x.Id)
                    .FirstOrDefaultAsync(ct);

            if (tableId.HasValue)
            {
                var item = await db.PriceTableItems.AsNoTracking()
                    .FirstOrDefaultAsync(x => x.PriceTableId == tableId.Value && x.ProductId == productId, ct);
                if (item is not null)
                {
                    basePrice = item.Price;
                    source = "tabela";
                }
            }
        }

        // 2) Promoção ativa — aplica a mais vantajosa (menor preço) vigente.
        var now = DateTimeOffset.Now;
        var promotions = await db.Promotions.AsNoTracking()
            .Include(x => x.Products)
            .Where(x => x.Active)
            .ToListAsync(ct);

        // Only the Active flag is filtered by the query; the date window is checked here in memory
        // against the local clock and is inclusive at both ends.
        var applicable = promotions.Where(x => x.StartsAt <= now && x.EndsAt >= now).ToList();
        PdvHibrido.Core.Entities.Promotion? best = null;
        var bestPrice = basePrice;

        foreach (var promo in applicable)
        {
            var appliesToProduct = promo.AppliesToAllProducts
                || promo.Products.Any(p => p.ProductId == productId);
            if (!appliesToProduct)
            {
                continue;
            }

            var candidate = ApplyPromo(basePrice, promo);
            // Only a strictly lower price replaces the best, so ties keep the first promotion and
            // a fixed price above the base is ignored; with base 10.00, 20% off gives 8.00 and
            // 3.00 off gives 7.00, so 7.00 wins.
            if (candidate < bestPrice)
            {
                bestPrice = candidate;
                best = promo;
            }
        }

        if (best is not null)
        {
            return new PriceQuote
            {
                UnitPrice = decimal.Round(Math.Max(0m, bestPrice), 2),
                Source = "promocao",
                PromotionName = best.Name,
            };
        }

        return new PriceQuote { UnitPrice = decimal.Round(Math.Max(0m, basePrice), 2), Source = source };
    }

    /// <summary>Calcula o preço resultante de uma promoção sobre o preço base.</summary>
    private static decimal ApplyPromo(decimal basePrice, PdvHibrido.Core.Entities.Promotion promo)
    {
        // Value is a percentage for PercentOff, the final price for FixedPrice and an amount
        // subtracted for AmountOff; any other kind leaves the price unchanged.
        return promo.Kind switch
        {
            PromotionKind.PercentOff => basePrice * (1m - (promo.Value / 100m)),
            PromotionKind.FixedPrice => promo.Value,
            PromotionKind.AmountOff => basePrice - promo.Value,
            _ => basePrice,
        };
    }
}
