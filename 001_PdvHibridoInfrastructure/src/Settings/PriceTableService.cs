/*
 * Stores and edits price tables through EF Core, with each method opening its own short-lived
 * context from the factory so that no tracked entities carry over between calls. The read methods
 * use no-tracking queries. SaveAsync first normalizes and validates the input, then checks that
 * the code is unique, replaces the table's whole item list, and saves. When the table is marked as
 * default, it also clears that flag on other tables and points the SystemParameters row with Id 1
 * at it. ToggleActiveAsync only flips the active flag.
 */
using Microsoft.EntityFrameworkCore;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Settings;
using PdvHibrido.Infrastructure.Persistence;

namespace PdvHibrido.Infrastructure.Settings;

public sealed class PriceTableService : IPriceTableService
{
    private readonly IDbContextFactory<PdvDbContext> _dbFactory;
    public PriceTableService(IDbContextFactory<PdvDbContext> dbFactory) { _dbFactory = dbFactory; }

    /// <summary>
    /// Filters by active in the query when asked, and always sorts by name.
    /// </summary>
    public async Task<IReadOnlyList<PriceTable>> ListAsync(bool activeOnly = false, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var q = db.PriceTables.AsNoTracking().AsQueryable();
        if (activeOnly) q = q.Where(x => x.Active);
        return await q.OrderBy(x => x.Name).ToListAsync(ct);
    }

    /// <summary>
    /// Loads the items and each item's product; returns null when no table has that id.
    /// </summary>
    public async Task<PriceTable?> GetAsync(int id, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.PriceTables
            .AsNoTracking()
            .Include(x => x.Items)
            .ThenInclude(i => i.Product)
            .FirstOrDefaultAsync(x => x.Id == id, ct);
    }

    public async Task<CatalogActionResult> SaveAsync(int? id, PriceTableInput input, CancellationToken ct = default)
    {
        // Trims and uppercases the code, so " tab01 " is stored and checked as "TAB01".
        var code = (input.Code ?? string.Empty).Trim().ToUpperInvariant();
        var name = (input.Name ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(name))
            return CatalogActionResult.Fail("Codigo e nome sao obrigatorios.");

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // When creating a table, id is null and the comparison uses Id != 0, so any stored table
        // with the same code blocks the save.
        if (await db.PriceTables.AnyAsync(x => x.Code == code && x.Id != (id ?? 0), ct))
            return CatalogActionResult.Fail("Ja existe tabela com este codigo.");

        var now = DateTimeOffset.Now;
        PriceTable entity;
        if (id is int existingId)
        {
            // A missing id throws instead of returning Fail. Existing items are deleted and the
            // collection is cleared, so the input list fully replaces them.
            entity = await db.PriceTables
                .Include(x => x.Items)
                .FirstOrDefaultAsync(x => x.Id == existingId, ct)
                ?? throw new InvalidOperationException("Tabela nao encontrada.");
            db.PriceTableItems.RemoveRange(entity.Items);
            entity.Items.Clear();
        }
        else
        {
            entity = new PriceTable { CreatedAt = now };
            db.PriceTables.Add(entity);
        }

        entity.Code = code;
        entity.Name = name;
        entity.Active = input.Active;
        entity.IsDefault = input.IsDefault;
        entity.UpdatedAt = now;

        // Rows with ProductId <= 0 or a negative price are skipped without error, and repeated
        // product ids are not merged. decimal.Round uses round-half-to-even, so 10.005 becomes
        // 10.00 and 10.015 becomes 10.02.
        foreach (var item in input.Items.Where(x => x.ProductId > 0 && x.Price >= 0))
        {
            entity.Items.Add(new PriceTableItem
            {
                ProductId = item.ProductId,
                Price = decimal.Round(item.Price, 2),
            });
        }

        if (input.IsDefault)
        {
            // Apenas uma tabela pode ser padrao.
            var others = await db.PriceTables
                .Where(x => x.Id != (id ?? 0) && x.IsDefault)
                .ToListAsync(ct);
            foreach (var other in others) other.IsDefault = false;
        }

        // This first save gives a new table its generated Id, which the settings update below
        // reads.
        await db.SaveChangesAsync(ct);

        if (input.IsDefault)
        {
            // Creates the settings row with Id 1 if it does not exist yet, then records this table
            // as the active one.
            var settings = await db.SystemParameters.FirstOrDefaultAsync(x => x.Id == 1, ct);
            if (settings is null)
            {
                settings = new SystemParameters { Id = 1 };
                db.SystemParameters.Add(settings);
            }
            settings.ActivePriceTableId = entity.Id;
            settings.UpdatedAt = now;
            await db.SaveChangesAsync(ct);
        }

        return CatalogActionResult.Ok("Tabela de precos salva.");
    }

    /// <summary>
    /// Returns Fail rather than throwing when the id is unknown, and the message reflects the new
    /// state.
    /// </summary>
    public async Task<CatalogActionResult> ToggleActiveAsync(int id, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var entity = await db.PriceTables.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (entity is null) return CatalogActionResult.Fail("Tabela nao encontrada.");
        entity.Active = !entity.Active;
        entity.UpdatedAt = DateTimeOffset.Now;
        await db.SaveChangesAsync(ct);
        return CatalogActionResult.Ok(entity.Active ? "Tabela ativada." : "Tabela inativada.");
    }
}
