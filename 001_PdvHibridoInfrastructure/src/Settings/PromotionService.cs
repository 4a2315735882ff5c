/*
 * Stores and edits promotions through EF Core, with each method creating its own context from the
 * factory. SaveAsync checks the input before it opens a context: it needs a code and a name, an
 * end date no earlier than the start, a non-negative value, a percentage of at most 100 for
 * PercentOff, and a product list unless the promotion applies to all products. It then enforces
 * code uniqueness, replaces the product links wholesale and saves once. ToggleActiveAsync only
 * flips the active flag.
 */
using Microsoft.EntityFrameworkCore;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Settings;
using PdvHibrido.Infrastructure.Persistence;

namespace PdvHibrido.Infrastructure.Settings;

public sealed class PromotionService : IPromotionService
{
    private readonly IDbContextFactory<PdvDbContext> _dbFactory;
    public PromotionService(IDbContextFactory<PdvDbContext> dbFactory) { _dbFactory = dbFactory; }

    /// <summary>
    /// Product links are loaded, and sorting happens in memory after ToListAsync: newest StartsAt
    /// first, with ties broken by the higher Id.
    /// </summary>
    public async Task<IReadOnlyList<Promotion>> ListAsync(bool activeOnly = false, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var q = db.Promotions.AsNoTracking().Include(x => x.Products).AsQueryable();
        if (activeOnly) q = q.Where(x => x.Active);
        var list = await q.ToListAsync(ct);
        return list
            .OrderByDescending(x => x.StartsAt)
            .ThenByDescending(x => x.Id)
            .ToList();
    }

    /// <summary>
    /// Includes each linked product's Product so callers can show product details.
    /// </summary>
    public async Task<Promotion?> GetAsync(int id, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.Promotions
            .AsNoTracking()
            .Include(x => x.Products)
            .ThenInclude(p => p.Product)
            .FirstOrDefaultAsync(x => x.Id == id, ct);
    }

    public async Task<CatalogActionResult> SaveAsync(int? id, PromotionInput input, CancellationToken ct = default)
    {
        var code = (input.Code ?? string.Empty).Trim().ToUpperInvariant();
        var name = (input.Name ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(name))
            return CatalogActionResult.Fail("Codigo e nome sao obrigatorios.");
        // Equal start and end values pass, so a promotion may start and end at the same moment.
        if (input.EndsAt < input.StartsAt)
            return CatalogActionResult.Fail("Data final deve ser >= data inicial.");
        if (input.Value < 0)
            return CatalogActionResult.Fail("Valor invalido.");
        // The 100 cap applies only to PercentOff. Other kinds only need a non-negative value.
        if (input.Kind == PromotionKind.PercentOff && input.Value > 100)
            return CatalogActionResult.Fail("Percentual maximo e 100.");
        if (!input.AppliesToAllProducts && input.ProductIds.Count == 0)
            return CatalogActionResult.Fail("Informe produtos ou marque 'todos os produtos'.");

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // With id null the check compares against Id 0, so any stored promotion with the same code
        // blocks creation.
        if (await db.Promotions.AnyAsync(x => x.Code == code && x.Id != (id ?? 0), ct))
            return CatalogActionResult.Fail("Ja existe promocao com este codigo.");

        var now = DateTimeOffset.Now;
        Promotion entity;
        if (id is int existingId)
        {
            // An unknown id throws InvalidOperationException. The old links are removed so that
            // the input's list replaces them.
            entity = await db.Promotions
                .Include(x => x.Products)
                .FirstOrDefaultAsync(x => x.Id == existingId, ct)
                ?? throw new InvalidOperationException("Promocao nao encontrada.");
            db.PromotionProducts.RemoveRange(entity.Products);
            entity.Products.Clear();
        }
        else
        {
            entity = new Promotion { CreatedAt = now };
            db.Promotions.Add(entity);
        }

        entity.Code = code;
        entity.Name = name;
        entity.Kind = input.Kind;
        // Rounds half to even to two decimals, so 12.345 becomes 12.34.
        entity.Value = decimal.Round(input.Value, 2);
        entity.StartsAt = input.StartsAt;
        entity.EndsAt = input.EndsAt;
        entity.Active = input.Active;
        entity.AppliesToAllProducts = input.AppliesToAllProducts;
        entity.UpdatedAt = now;

        // When AppliesToAllProducts is set, no link rows are written, and any previous links have
        // already been cleared above. Distinct drops repeated ids, so [3, 3, 5] stores two links.
        if (!input.AppliesToAllProducts)
        {
            foreach (var productId in input.ProductIds.Distinct())
                entity.Products.Add(new PromotionProduct { ProductId = productId });
        }

        // A single save writes the removed links, the new links and the header fields together.
        await db.SaveChangesAsync(ct);
        return CatalogActionResult.Ok("Promocao salva.");
    }

    /// <summary>
    /// Returns Fail for an unknown id, and the message reports the state after the flip.
    /// </summary>
    public async Task<CatalogActionResult> ToggleActiveAsync(int id, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var entity = await db.Promotions.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (entity is null) return CatalogActionResult.Fail("Promocao nao encontrada.");
        entity.Active = !entity.Active;
        entity.UpdatedAt = DateTimeOffset.Now;
        await db.SaveChangesAsync(ct);
        return CatalogActionResult.Ok(entity.Active ? "Promocao ativada." : "Promocao inativada.");
    }
}
