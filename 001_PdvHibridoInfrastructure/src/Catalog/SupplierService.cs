/*
 * Reads and maintains supplier records, opening one context per call. Create and update share one
 * path: Validate rejects bad input first and returns the first failure found. Apply then copies
 * the trimmed fields onto the entity and turns blank optional fields into null. Nothing here
 * deletes a supplier; ToggleActiveAsync flips the Ativo flag instead, and ListAsync can filter on
 * it.
 */
using Microsoft.EntityFrameworkCore;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Entities;
using PdvHibrido.Infrastructure.Persistence;

namespace PdvHibrido.Infrastructure.Catalog;

public sealed class SupplierService : ISupplierService
{
    private readonly IDbContextFactory<PdvDbContext> _dbFactory;
    public SupplierService(IDbContextFactory<PdvDbContext> dbFactory) { _dbFactory = dbFactory; }

    public async Task<IReadOnlyList<Supplier>> ListAsync(string? query = null, bool? activeOnly = null, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        var q = db.Suppliers.AsNoTracking().AsQueryable();
        // activeOnly is three-way: null returns every supplier, true returns only active ones and
        // false only inactive ones.
        if (activeOnly == true) q = q.Where(x => x.Ativo);
        else if (activeOnly == false) q = q.Where(x => !x.Ativo);
        if (!string.IsNullOrWhiteSpace(query))
        {
            var term = query.Trim();
            // The trimmed term is matched as a substring of RazaoSocial, NomeFantasia or CpfCnpj,
            // skipping the nullable columns when they are null. Results are ordered by RazaoSocial
            // whether or not a term is given.
            q = q.Where(x => x.RazaoSocial.Contains(term) || (x.NomeFantasia != null && x.NomeFantasia.Contains(term)) || (x.CpfCnpj != null && x.CpfCnpj.Contains(term)));
        }
        return await q.OrderBy(x => x.RazaoSocial).ToListAsync(cancellationToken);
    }

    public async Task<Supplier?> GetAsync(int id, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        return await db.Suppliers.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
    }

    public async Task<CatalogActionResult> CreateAsync(SupplierInput input, CancellationToken cancellationToken = default)
    {
        var validation = Validate(input);
        // Validation runs before any context is opened, so invalid input costs no database work.
        if (validation is not null) return validation;
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        var now = DateTimeOffset.Now;
        // New suppliers always start active, with CreatedAt and UpdatedAt set to the same instant.
        var entity = new Supplier { Ativo = true, CreatedAt = now, UpdatedAt = now };
        Apply(entity, input);
        db.Suppliers.Add(entity);
        await db.SaveChangesAsync(cancellationToken);
        return CatalogActionResult.Ok("Fornecedor criado.");
    }

    public async Task<CatalogActionResult> UpdateAsync(int id, SupplierInput input, CancellationToken cancellationToken = default)
    {
        var validation = Validate(input);
        if (validation is not null) return validation;
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        var entity = await db.Suppliers.FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        if (entity is null) return CatalogActionResult.Fail("Fornecedor nao encontrado.");
        // Apply overwrites every editable field, so a blank optional field in the input clears the
        // stored value. Ativo and CreatedAt are left as they were.
        Apply(entity, input);
        entity.UpdatedAt = DateTimeOffset.Now;
        await db.SaveChangesAsync(cancellationToken);
        return CatalogActionResult.Ok("Fornecedor atualizado.");
    }

    public async Task<CatalogActionResult> ToggleActiveAsync(int id, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        var entity = await db.Suppliers.FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        if (entity is null) return CatalogActionResult.Fail("Fornecedor nao encontrado.");
        entity.Ativo = !entity.Ativo;
        entity.UpdatedAt = DateTimeOffset.Now;
        await db.SaveChangesAsync(cancellationToken);
        // The message reports the state after the flip; for example, an inactive supplier becomes
        // active and gets 'Fornecedor ativado.'
        return CatalogActionResult.Ok(entity.Ativo ? "Fornecedor ativado." : "Fornecedor inativado.");
    }

    private static CatalogActionResult? Validate(SupplierInput input)
    {
        // Checks run in order and stop at the first failure, and null means the input is valid.
        // The 180-character limit applies after trimming.
        if (string.IsNullOrWhiteSpace(input.RazaoSocial)) return CatalogActionResult.Fail("Informe a razao social.");
        if (input.RazaoSocial.Trim().Length > 180) return CatalogActionResult.Fail("Razao social deve ter no maximo 180 caracteres.");
        // E-mail is only checked for containing '@', and UF only for being exactly two characters
        // after trimming. So ' sp ' passes, and Apply stores it as 'SP'.
        if (!string.IsNullOrWhiteSpace(input.Email) && !input.Email.Contains('@')) return CatalogActionResult.Fail("E-mail invalido.");
        if (!string.IsNullOrWhiteSpace(input.Estado) && input.Estado.Trim().Length != 2) return CatalogActionResult.Fail("UF deve ter 2 letras.");
        return null;
    }

    private static void Apply(Supplier entity, SupplierInput input)
    {
        // RazaoSocial is trimmed without a null check, relying on Validate having already rejected
        // blank names.
        entity.RazaoSocial = input.RazaoSocial.Trim();
        entity.NomeFantasia = NullIfEmpty(input.NomeFantasia);
        entity.CpfCnpj = NullIfEmpty(input.CpfCnpj);
        entity.Telefone = NullIfEmpty(input.Telefone);
        entity.Email = NullIfEmpty(input.Email);
        entity.Cep = NullIfEmpty(input.Cep);
        entity.Endereco = NullIfEmpty(input.Endereco);
        entity.Numero = NullIfEmpty(input.Numero);
        entity.Bairro = NullIfEmpty(input.Bairro);
        entity.Cidade = NullIfEmpty(input.Cidade);
        entity.Estado = string.IsNullOrWhiteSpace(input.Estado) ? null : input.Estado.Trim().ToUpperInvariant();
        entity.Observacoes = NullIfEmpty(input.Observacoes);
    }

    /// <summary>
    /// Null or whitespace-only input yields null and anything else is trimmed; for example, '
    /// Centro ' becomes 'Centro'.
    /// </summary>
    private static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
