/*
 * Reads and writes one settings row, always with Id 1, and each call opens its own short-lived
 * context from the factory. SaveAsync loads that row or creates it, checks any chosen price table,
 * copies the input onto the row and saves. It then calls GetAsync, so the caller gets a fresh
 * untracked copy with the active price table loaded.
 */
using Microsoft.EntityFrameworkCore;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Settings;
using PdvHibrido.Infrastructure.Persistence;

namespace PdvHibrido.Infrastructure.Settings;

public sealed class SystemParametersService : ISystemParametersService
{
    private readonly IDbContextFactory<PdvDbContext> _dbFactory;

    public SystemParametersService(IDbContextFactory<PdvDbContext> dbFactory) => _dbFactory = dbFactory;

    public async Task<SystemParameters> GetAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // If no row exists yet, an unsaved default with Id 1 is returned instead of null, so
        // callers never have to handle a missing row.
        return await db.SystemParameters
                   .AsNoTracking()
                   .Include(x => x.ActivePriceTable)
                   .FirstOrDefaultAsync(x => x.Id == 1, ct)
               ?? new SystemParameters { Id = 1, UpdatedAt = DateTimeOffset.Now };
    }

    public async Task<SystemParameters> SaveAsync(SystemParametersInput input, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        var row = await db.SystemParameters.FirstOrDefaultAsync(x => x.Id == 1, ct);
        if (row is null)
        {
            row = new SystemParameters { Id = 1 };
            db.SystemParameters.Add(row);
        }

        // The table is checked only when an id is given; a missing or inactive table throws before
        // any field changes, so nothing is saved.
        if (input.ActivePriceTableId is { } tableId)
        {
            var ok = await db.PriceTables.AnyAsync(x => x.Id == tableId && x.Active, ct);
            if (!ok)
                throw new InvalidOperationException("Tabela de precos invalida ou inativa.");
        }

        row.CostUpdateMode = input.CostUpdateMode;
        row.PricingMode = input.PricingMode;
        // The active table is kept only in PriceTable mode; any other mode clears it, even when
        // the input named a valid table.
        row.ActivePriceTableId = input.PricingMode == PricingMode.PriceTable
            ? input.ActivePriceTableId
            : null;
        row.ManualProductCode = input.ManualProductCode;
        row.UpdatedAt = DateTimeOffset.Now;
        await db.SaveChangesAsync(ct);
        return await GetAsync(ct);
    }
}
