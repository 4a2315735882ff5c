/*
 * Customer records are managed here through EF Core, with each instance method opening and
 * disposing its own context from the factory. Create and update pass their input through Validate
 * before any database work, then share Apply, so both paths store fields by the same rules. Codigo
 * 1 is kept for the Consumidor Final record: EnsureConsumidorFinalAsync seeds it, new codes start
 * at 2, and updates and deactivation of that record are limited. Credit status combines the
 * customer's limit with the open receivables summed in memory.
 */
using Microsoft.EntityFrameworkCore;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Infrastructure.Persistence;

namespace PdvHibrido.Infrastructure.Catalog;

public sealed class CustomerService : ICustomerService
{
    /// <summary>
    /// The service holds only this factory, so no tracked entities are shared between calls.
    /// </summary>
    private readonly IDbContextFactory<PdvDbContext> _dbFactory;

    public CustomerService(IDbContextFactory<PdvDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// A null activeOnly applies no Ativo filter. The term is matched as a substring against the
    /// name, the code as text, CPF/CNPJ and phone, so "12" also finds code 112.
    /// </summary>
    public async Task<IReadOnlyList<Customer>> ListAsync(
        string? query = null, bool? activeOnly = null, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);

        var q = db.Customers.AsNoTracking().AsQueryable();

        if (activeOnly == true) q = q.Where(x => x.Ativo);
        else if (activeOnly == false) q = q.Where(x => !x.Ativo);

        if (!string.IsNullOrWhiteSpace(query))
        {
            // A whitespace-only query was already skipped above, and trimming keeps stray spaces
            // from blocking matches.
            var term = query.Trim();
            q = q.Where(x =>
                x.Nome.Contains(term) ||
                x.Codigo.ToString().Contains(term) ||
                (x.CpfCnpj != null && x.CpfCnpj.Contains(term)) ||
                (x.Telefone != null && x.Telefone.Contains(term)));
        }

        return await q.OrderBy(x => x.Codigo).ToListAsync(cancellationToken);
    }

    public async Task<Customer?> GetAsync(int id, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        // The result is untracked, so edits to it are not saved through this service. It is null
        // when no row has this id.
        return await db.Customers.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
    }

    public async Task<CatalogActionResult> CreateAsync(CustomerInput input, CancellationToken cancellationToken = default)
    {
        // Invalid input returns before a context is opened, so it never reaches the database.
        var validationError = Validate(input, isUpdate: false);
        if (validationError is not null) return validationError;

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);

        // Without an explicit code the next one is used; if the highest existing code is 7, the
        // new customer gets 8.
        var codigo = input.Codigo ?? await NextCodigoAsync(db, cancellationToken);
        if (codigo < 2)
            return CatalogActionResult.Fail("Codigo deve ser no minimo 2 (1 e reservado ao Consumidor Final).");

        // A duplicate code returns a failure instead of inserting a second row.
        if (await db.Customers.AnyAsync(x => x.Codigo == codigo, cancellationToken))
            return CatalogActionResult.Fail("Ja existe um cliente com este codigo.");

        // The same timestamp is used for both CreatedAt and UpdatedAt, so a new row starts with
        // them equal.
        var now = DateTimeOffset.Now;
        var entity = Map(input, codigo, now);
        db.Customers.Add(entity);
        await db.SaveChangesAsync(cancellationToken);

        return CatalogActionResult.Ok("Cliente criado.");
    }

    public async Task<CatalogActionResult> UpdateAsync(int id, CustomerInput input, CancellationToken cancellationToken = default)
    {
        var validationError = Validate(input, isUpdate: true);
        if (validationError is not null) return validationError;

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);

        // This entity is tracked, so the changes made below are written by SaveChangesAsync.
        var entity = await db.Customers.FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        if (entity is null) return CatalogActionResult.Fail("Cliente nao encontrado.");

        // For this record only the contact fields and notes come from the input. The name is
        // forced, and the code, address, credit fields and Ativo stay as they are.
        if (entity.IsConsumidorFinal)
        {
            entity.Nome = "Consumidor Final";
            entity.CpfCnpj = NullIfEmpty(input.CpfCnpj);
            entity.Telefone = NullIfEmpty(input.Telefone);
            entity.Email = NullIfEmpty(input.Email);
            entity.Observacoes = NullIfEmpty(input.Observacoes);
            entity.UpdatedAt = DateTimeOffset.Now;
            await db.SaveChangesAsync(cancellationToken);
            return CatalogActionResult.Ok("Consumidor Final atualizado (dados basicos).");
        }

        // A null Codigo keeps the current code. Validate skips the minimum check on updates, so it
        // is done here.
        if (input.Codigo is { } codigo)
        {
            if (codigo < 2)
                return CatalogActionResult.Fail("Codigo deve ser no minimo 2.");

            // The customer's own id is excluded, so resubmitting its current code is not a
            // conflict.
            if (await db.Customers.AnyAsync(x => x.Codigo == codigo && x.Id != id, cancellationToken))
                return CatalogActionResult.Fail("Ja existe um cliente com este codigo.");

            entity.Codigo = codigo;
        }

        Apply(entity, input);
        entity.UpdatedAt = DateTimeOffset.Now;
        await db.SaveChangesAsync(cancellationToken);

        return CatalogActionResult.Ok("Cliente atualizado.");
    }

    public async Task<CustomerCreditStatus> GetCreditStatusAsync(int customerId, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);

        // If no customer matches, the limit is the default of its type.
        var limit = await db.Customers.AsNoTracking()
            .Where(x => x.Id == customerId)
            .Select(x => x.LimiteCredito)
            .FirstOrDefaultAsync(cancellationToken);

        // Only Pending and Partial receivables count; they are loaded and then summed in memory.
        var receivables = await db.Receivables.AsNoTracking()
            .Where(x => x.CustomerId == customerId && (x.Status == FinancialAccountStatus.Pending || x.Status == FinancialAccountStatus.Partial))
            .Select(x => new { x.OpenAmount, x.DueDate })
            .ToListAsync(cancellationToken);

        // A receivable is overdue only when its due date is before today. With 100 due yesterday
        // and 50 due today: OpenAmount 150, OverdueAmount 100, OpenCount 2.
        var today = DateTime.Today;
        return new CustomerCreditStatus
        {
            OpenAmount = decimal.Round(receivables.Sum(x => x.OpenAmount), 2),
            OverdueAmount = decimal.Round(receivables.Where(x => x.DueDate.Date < today).Sum(x => x.OpenAmount), 2),
            OpenCount = receivables.Count,
            CreditLimit = limit,
        };
    }

    public async Task<CatalogActionResult> ToggleActiveAsync(int id, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);

        var entity = await db.Customers.FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        if (entity is null) return CatalogActionResult.Fail("Cliente nao encontrado.");

        // The Consumidor Final record can be reactivated but never deactivated.
        if (entity.IsConsumidorFinal && entity.Ativo)
            return CatalogActionResult.Fail("Consumidor Final nao pode ser inativado.");

        entity.Ativo = !entity.Ativo;
        entity.UpdatedAt = DateTimeOffset.Now;
        await db.SaveChangesAsync(cancellationToken);

        return CatalogActionResult.Ok(entity.Ativo ? "Cliente ativado." : "Cliente inativado.");
    }

    /// <summary>
    /// Checking for Codigo 1 first means repeated calls insert at most one row. SaveChangesAsync
    /// also writes any other pending changes on the caller's context.
    /// </summary>
    public static async Task EnsureConsumidorFinalAsync(PdvDbContext db, CancellationToken cancellationToken = default)
    {
        var exists = await db.Customers.AnyAsync(x => x.Codigo == 1, cancellationToken);
        if (exists) return;

        var now = DateTimeOffset.Now;
        db.Customers.Add(new Customer
        {
            Codigo = 1,
            Nome = "Consumidor Final",
            Ativo = true,
            LimiteCredito = 0m,
            IsFinalConsumer = true,
            IsTaxpayer = false,
            PaymentTermDays = 0,
            CreatedAt = now,
            UpdatedAt = now,
        });
        await db.SaveChangesAsync(cancellationToken);
    }

    private static async Task<int> NextCodigoAsync(PdvDbContext db, CancellationToken cancellationToken)
    {
        // The cast to int? makes MaxAsync on an empty table yield null instead of throwing, and
        // null becomes 1, so the first code issued is 2.
        var max = await db.Customers.MaxAsync(x => (int?)x.Codigo, cancellationToken) ?? 1;
        // If only Consumidor Final exists, max is 1 and the result is 2. Math.Max keeps codes
        // below 2 from being issued.
        return Math.Max(2, max + 1);
    }

    /// <summary>
    /// Checks run in order and the first failure is returned; null means the input passed.
    /// </summary>
    private static CatalogActionResult? Validate(CustomerInput input, bool isUpdate)
    {
        if (string.IsNullOrWhiteSpace(input.Nome))
            return CatalogActionResult.Fail("Informe o nome do cliente.");
        // Length is measured after trimming, matching the value Apply stores.
        if (input.Nome.Trim().Length > 180)
            return CatalogActionResult.Fail("Nome deve ter no maximo 180 caracteres.");

        // An e-mail is only required to contain '@'.
        if (!string.IsNullOrWhiteSpace(input.Email) && !input.Email.Contains('@'))
            return CatalogActionResult.Fail("E-mail invalido.");

        if (!string.IsNullOrWhiteSpace(input.Estado) && input.Estado.Trim().Length != 2)
            return CatalogActionResult.Fail("UF deve ter 2 letras.");

        if (input.LimiteCredito < 0)
            return CatalogActionResult.Fail("Limite de credito nao pode ser negativo.");

        if (input.PaymentTermDays < 0)
            return CatalogActionResult.Fail("Prazo de fiado invalido.");

        // On update this check is skipped; UpdateAsync applies its own after the Consumidor Final
        // branch.
        if (input.Codigo is { } codigo && codigo < 2 && !isUpdate)
            return CatalogActionResult.Fail("Codigo deve ser no minimo 2.");

        return null;
    }

    private static Customer Map(CustomerInput input, int codigo, DateTimeOffset now)
    {
        var entity = new Customer
        {
            Codigo = codigo,
            Ativo = true,
            CreatedAt = now,
            UpdatedAt = now,
        };
        // Create goes through Apply as well, so new and updated customers get the same
        // normalisation.
        Apply(entity, input);
        return entity;
    }

    private static void Apply(Customer entity, CustomerInput input)
    {
        entity.Nome = input.Nome.Trim();
        entity.CpfCnpj = NullIfEmpty(input.CpfCnpj);
        entity.Telefone = NullIfEmpty(input.Telefone);
        entity.Email = NullIfEmpty(input.Email);
        entity.Cep = NullIfEmpty(input.Cep);
        entity.Endereco = NullIfEmpty(input.Endereco);
        entity.Numero = NullIfEmpty(input.Numero);
        entity.Bairro = NullIfEmpty(input.Bairro);
        entity.Cidade = NullIfEmpty(input.Cidade);
        // The state is trimmed and upper-cased, so " sp" becomes "SP".
        entity.Estado = string.IsNullOrWhiteSpace(input.Estado) ? null : input.Estado.Trim().ToUpperInvariant();
        // decimal.Round uses banker's rounding by default: 10.005 becomes 10.00 and 10.015 becomes
        // 10.02.
        entity.LimiteCredito = decimal.Round(input.LimiteCredito, 2);
        // Negative days are clamped to 0.
        entity.PaymentTermDays = Math.Max(0, input.PaymentTermDays);
        entity.IsFinalConsumer = input.IsFinalConsumer;
        entity.IsTaxpayer = input.IsTaxpayer;
        entity.Observacoes = NullIfEmpty(input.Observacoes);
    }

    /// <summary>
    /// Whitespace-only or null input becomes null, and other text is stored trimmed.
    /// </summary>
    private static string? NullIfEmpty(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
