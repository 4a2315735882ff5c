/*
 * Maintains tax profiles and copies a profile's fiscal fields onto a product. SaveAsync both
 * creates and updates: it normalizes the code and text fields, enforces a unique code, and clamps
 * or rounds the numeric values before saving. ApplyToProductAsync only changes the Product object
 * in memory and derives its FiscalReady flag from the copied fields. Any saving of the product is
 * left to the caller.
 */
using Microsoft.EntityFrameworkCore;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Entities;
using PdvHibrido.Infrastructure.Persistence;

namespace PdvHibrido.Infrastructure.Catalog;

public sealed class TaxProfileService : ITaxProfileService
{
    private readonly IDbContextFactory<PdvDbContext> _dbFactory;
    public TaxProfileService(IDbContextFactory<PdvDbContext> dbFactory) { _dbFactory = dbFactory; }

    public async Task<IReadOnlyList<TaxProfile>> ListAsync(bool activeOnly = false, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        IQueryable<TaxProfile> q = db.TaxProfiles.AsNoTracking();
        // With the default false, every profile is returned, active or not, ordered by name.
        if (activeOnly) q = q.Where(x => x.Active);
        return await q.OrderBy(x => x.Name).ToListAsync(ct);
    }

    public async Task<TaxProfile?> GetAsync(int id, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.TaxProfiles.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
    }

    public async Task<CatalogActionResult> SaveAsync(int? id, TaxProfileInput input, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(input.Code) || string.IsNullOrWhiteSpace(input.Name))
            return CatalogActionResult.Fail("Informe codigo e nome da figura tributaria.");

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var code = input.Code.Trim().ToUpperInvariant();
        // The code is trimmed and upper-cased before the uniqueness check, so 'icms1' and ' ICMS1
        // ' collide. On update the profile's own row is excluded, while on create id ?? 0 excludes
        // only rows with Id 0.
        if (await db.TaxProfiles.AnyAsync(x => x.Code == code && x.Id != (id ?? 0), ct))
            return CatalogActionResult.Fail("Ja existe figura com este codigo.");

        TaxProfile entity;
        if (id.HasValue)
        {
            var existingId = id.Value;
            // Unlike the validation failures, a missing id on update throws instead of returning a
            // failed result.
            entity = await db.TaxProfiles.FirstOrDefaultAsync(x => x.Id == existingId, ct) ?? throw new InvalidOperationException("Figura nao encontrada.");
        }
        else
        {
            entity = new TaxProfile { CreatedAt = DateTimeOffset.Now };
            db.TaxProfiles.Add(entity);
        }

        entity.Code = code;
        entity.Name = input.Name.Trim();
        entity.Ncm = DigitsOrNull(input.Ncm);
        entity.Cest = DigitsOrNull(input.Cest);
        // FiscalOrigin is forced into the range 0 to 8, so 12 becomes 8 and -1 becomes 0. The
        // rates below turn negatives into 0 and round to four decimals, so 18.123456 is stored as
        // 18.1235.
        entity.FiscalOrigin = Math.Clamp(input.FiscalOrigin, 0, 8);
        entity.CfopConsumer = DigitsOrNull(input.CfopConsumer);
        entity.CfopTaxpayer = DigitsOrNull(input.CfopTaxpayer);
        entity.IcmsCst = NullTrim(input.IcmsCst);
        entity.IcmsCsosn = NullTrim(input.IcmsCsosn);
        entity.IcmsRate = decimal.Round(Math.Max(0, input.IcmsRate), 4);
        entity.PisCst = NullTrim(input.PisCst);
        entity.PisRate = decimal.Round(Math.Max(0, input.PisRate), 4);
        entity.CofinsCst = NullTrim(input.CofinsCst);
        entity.CofinsRate = decimal.Round(Math.Max(0, input.CofinsRate), 4);
        entity.Active = input.Active;
        entity.UpdatedAt = DateTimeOffset.Now;
        await db.SaveChangesAsync(ct);
        return CatalogActionResult.Ok(id.HasValue ? "Figura tributaria atualizada." : "Figura tributaria criada.");
    }

    public Task ApplyToProductAsync(Product product, TaxProfile profile, bool isTaxpayer)
    {
        product.TaxProfileId = profile.Id;
        product.Ncm = profile.Ncm;
        product.Cest = profile.Cest;
        product.FiscalOrigin = profile.FiscalOrigin;
        // The CFOP matching the buyer type is preferred, with the other used as a fallback. For
        // example, for a taxpayer when only CfopConsumer is set, the consumer CFOP is copied.
        product.Cfop = isTaxpayer ? profile.CfopTaxpayer ?? profile.CfopConsumer : profile.CfopConsumer ?? profile.CfopTaxpayer;
        product.IcmsCst = profile.IcmsCst;
        product.IcmsCsosn = profile.IcmsCsosn;
        product.IcmsRate = profile.IcmsRate;
        product.PisCst = profile.PisCst;
        product.PisRate = profile.PisRate;
        product.CofinsCst = profile.CofinsCst;
        product.CofinsRate = profile.CofinsRate;
        // A product counts as ready when it has an NCM, either an ICMS CSOSN or CST, a PIS CST and
        // a COFINS CST. Rates are not checked, so zero rates still count as ready.
        product.FiscalReady =
            !string.IsNullOrWhiteSpace(product.Ncm) &&
            (!string.IsNullOrWhiteSpace(product.IcmsCsosn) || !string.IsNullOrWhiteSpace(product.IcmsCst)) &&
            !string.IsNullOrWhiteSpace(product.PisCst) &&
            !string.IsNullOrWhiteSpace(product.CofinsCst);
        return Task.CompletedTask;
    }

    private static string? DigitsOrNull(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Keeps only the digit characters, so '2203.00.00' becomes '22030000', and input with no
        // digits at all becomes null.
        var digits = new string(value.Where(char.IsDigit).ToArray());
        return digits.Length == 0 ? null : digits;
    }

    private static string? NullTrim(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
