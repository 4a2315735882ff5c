/*
 * Stores the single company profile as the row with Id 1. Reads are untracked and fall back to an
 * unsaved default named "Empresa". Saves upsert that row, trim incoming text and store blank
 * values as null.
 */
using Microsoft.EntityFrameworkCore;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Security;
using PdvHibrido.Infrastructure.Persistence;

namespace PdvHibrido.Infrastructure.Security;

public sealed class CompanyService : ICompanyService
{
    private readonly IDbContextFactory<PdvDbContext> _dbFactory;

    public CompanyService(IDbContextFactory<PdvDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<Company> GetAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        // The fallback is rebuilt with the current time on each call and has no fields set beyond
        // these.
        return await db.Companies.AsNoTracking().FirstOrDefaultAsync(x => x.Id == 1, cancellationToken)
               ?? new Company { Id = 1, LegalName = "Empresa", CreatedAt = DateTimeOffset.Now, UpdatedAt = DateTimeOffset.Now };
    }

    public async Task<Company> SaveAsync(Company company, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(company);
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        var existing = await db.Companies.FirstOrDefaultAsync(x => x.Id == 1, cancellationToken);
        var now = DateTimeOffset.Now;
        // When no row exists yet, one is created with Id 1, and CreatedAt is set only here. Later
        // saves keep the original CreatedAt and refresh only UpdatedAt.
        if (existing is null)
        {
            existing = new Company { Id = 1, CreatedAt = now };
            db.Companies.Add(existing);
        }
        // The legal name is required, so null or blank input such as "  " becomes "Empresa".
        existing.LegalName = (company.LegalName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(existing.LegalName))
            existing.LegalName = "Empresa";
        existing.TradeName = NullIfEmpty(company.TradeName);
        existing.Document = NullIfEmpty(company.Document);
        existing.Phone = NullIfEmpty(company.Phone);
        existing.Email = NullIfEmpty(company.Email);
        existing.Address = NullIfEmpty(company.Address);
        existing.City = NullIfEmpty(company.City);
        existing.State = NullIfEmpty(company.State);
        existing.Zip = NullIfEmpty(company.Zip);
        existing.StateRegistration = NullIfEmpty(company.StateRegistration);
        existing.MunicipalRegistration = NullIfEmpty(company.MunicipalRegistration);
        existing.TaxRegime = company.TaxRegime;
        existing.UpdatedAt = now;
        await db.SaveChangesAsync(cancellationToken);
        return existing;
    }

    /// <summary>
    /// Trims the value and returns null for null, empty or whitespace-only input, so " SP " gives
    /// "SP" and "   " gives null.
    /// </summary>
    private static string? NullIfEmpty(string? value)
    {
        var t = value?.Trim();
        return string.IsNullOrWhiteSpace(t) ? null : t;
    }
}
