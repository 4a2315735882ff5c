/*
 * Manages the stored catalog of payment methods: listing it, creating or updating entries after
 * validation, flipping their active flag, and seeding a default set into an empty table. Each
 * public method opens and disposes its own context from the injected factory, so calls share no
 * tracked entities. Validation problems come back as failed OpResult values, while updating an id
 * that is not found throws instead.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Operations;
using PdvHibrido.Infrastructure.Persistence;

namespace PdvHibrido.Infrastructure.Operations;

public sealed class PaymentMethodService : IPaymentMethodService
{
    /// <summary>
    /// A factory rather than a single context, so each call gets a fresh, short-lived context.
    /// </summary>
    private readonly IDbContextFactory<PdvDbContext> _dbFactory;

    public PaymentMethodService(IDbContextFactory<PdvDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<IReadOnlyList<PaymentMethodOption>> ListAsync(bool activeOnly = false, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        IQueryable<PaymentMethodOption> query = db.PaymentMethods.AsNoTracking();
        // With activeOnly false, inactive entries are returned too; ThenBy(Name) orders entries
        // that share a SortOrder alphabetically.
        if (activeOnly)
            query = query.Where(x => x.Active);

        return await query
            .OrderBy(x => x.SortOrder)
            .ThenBy(x => x.Name)
            .ToListAsync(ct);
    }

    public async Task<OpResult> SaveAsync(PaymentMethodOption input, CancellationToken ct = default)
    {
        var name = input.Name?.Trim() ?? string.Empty;
        if (name.Length == 0)
            return OpResult.Fail("Informe o nome da forma de pagamento.");

        if (!System.Enum.IsDefined(typeof(PaymentMethod), input.Kind))
            return OpResult.Fail("Tipo de pagamento invalido.");

        // Kinds whose rules disallow a fee are forced to 0 whatever was typed; others are rounded
        // to 4 decimals, e.g. 2.34567 becomes 2.3457.
        var fee = PaymentMethodRules.AllowsFee(input.Kind)
            ? decimal.Round(input.FeePercent, 4)
            : 0m;
        // The range check runs after rounding, so 99.99999 rounds to 100.0000 and is rejected.
        if (fee < 0m || fee >= 100m)
            return OpResult.Fail("Taxa deve estar entre 0% e 99,99%.");

        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        // Excluding the entry's own Id lets an update keep its current name; the comparison uses
        // the trimmed name.
        var duplicate = await db.PaymentMethods.AnyAsync(x => x.Id != input.Id && x.Name == name, ct);
        if (duplicate)
            return OpResult.Fail("Ja existe uma forma de pagamento com esse nome.");

        var now = System.DateTimeOffset.Now;

        PaymentMethodOption entity;
        // Only a positive Id is treated as an update; zero or negative creates a new row, which is
        // the only place CreatedAt is set.
        if (input.Id > 0)
        {
            entity = await db.PaymentMethods.FirstOrDefaultAsync(x => x.Id == input.Id, ct)
                ?? throw new System.InvalidOperationException("Forma de pagamento nao encontrada.");
        }
        else
        {
            entity = new PaymentMethodOption { CreatedAt = now };
            db.PaymentMethods.Add(entity);
        }

        entity.Name = name;
        entity.Kind = input.Kind;
        entity.FeePercent = fee;
        entity.SortOrder = input.SortOrder;
        entity.Active = input.Active;
        entity.UpdatedAt = now;

        await db.SaveChangesAsync(ct);
        return OpResult.Ok("Forma de pagamento salva.", entity);
    }

    public async Task<OpResult> ToggleActiveAsync(int id, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var entity = await db.PaymentMethods.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (entity is null)
            return OpResult.Fail("Forma de pagamento nao encontrada.");

        entity.Active = !entity.Active;
        entity.UpdatedAt = System.DateTimeOffset.Now;
        await db.SaveChangesAsync(ct);
        // The message is chosen from the state after the flip.
        return OpResult.Ok(entity.Active ? "Forma de pagamento ativada." : "Forma de pagamento inativada.", null);
    }

    /// <summary>
    /// Uses the caller's context and seeds only when the table has no rows at all, giving seven
    /// active entries with zero fee and SortOrder 1 through 7 in the listed order.
    /// </summary>
    internal static async Task EnsureDefaultsAsync(PdvDbContext db)
    {
        if (await db.PaymentMethods.AnyAsync())
            return;

        var now = System.DateTimeOffset.Now;
        var defaults = new (string Name, PaymentMethod Kind)[]
        {
            ("Dinheiro", PaymentMethod.Cash),
            ("PIX", PaymentMethod.Pix),
            ("Cartao de debito", PaymentMethod.DebitCard),
            ("Cartao de credito", PaymentMethod.CreditCard),
            ("Vale refeicao / alimentacao", PaymentMethod.Voucher),
            ("Fiado", PaymentMethod.OnAccount),
            ("Transferencia", PaymentMethod.Transfer)
        };

        for (int i = 0; i < defaults.Length; i++)
        {
            db.PaymentMethods.Add(new PaymentMethodOption
            {
                Name = defaults[i].Name,
                Kind = defaults[i].Kind,
                FeePercent = 0m,
                SortOrder = i + 1,
                Active = true,
                CreatedAt = now,
                UpdatedAt = now
            });
        }

        await db.SaveChangesAsync();
    }
}
