/*
 * Manages cash register sessions (opening, withdrawals, supplies, closing) and builds summaries
 * and full reports over them. Every public method creates and disposes its own EF Core context
 * from the factory, so the only state the methods share is the factory itself. Opening and closing
 * run inside a database transaction, while withdrawals and supplies save a single movement.
 * BuildSummaryAsync computes the expected drawer balance from movements and finalized sales, and
 * closing, GetSummaryAsync and GetReportAsync all reuse it, so the stored system amount and the
 * report figures follow the same formula.
 */
using Microsoft.EntityFrameworkCore;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Operations;
using PdvHibrido.Infrastructure.Persistence;

namespace PdvHibrido.Infrastructure.Operations;

/// <summary>Servico de caixa (EF Core + SQLite).</summary>
public sealed class CashRegisterService : ICashRegisterService
{
    /// <summary>
    /// Factory used to create a short-lived context per call, which keeps no tracked entities alive
    /// between operations.
    /// </summary>
    private readonly IDbContextFactory<PdvDbContext> _dbFactory;

    public CashRegisterService(IDbContextFactory<PdvDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<CashRegister?> GetOpenForUserAsync(int userId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Read-only query. If several open registers exist for the user, the one with the highest
        // Id is returned, and null is returned when none is open.
        return await db.CashRegisters.AsNoTracking()
            .Where(x => x.UserId == userId && x.Status == CashRegisterStatus.Open)
            .OrderByDescending(x => x.Id)
            .FirstOrDefaultAsync(ct);
    }

    public async Task<IReadOnlyList<CashRegister>> ListAsync(int take = 50, CancellationToken ct = default)
    {
        // Clamps the page size. Zero or a negative value becomes 50, and values above 200 are
        // capped, so 500 gives 200 and 10 stays 10.
        take = take <= 0 ? 50 : Math.Min(take, 200);
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.CashRegisters.AsNoTracking()
            .Include(x => x.User)
            .OrderByDescending(x => x.Id)
            .Take(take)
            .ToListAsync(ct);
    }

    public async Task<OpResult> OpenAsync(int userId, decimal openingAmount, string? notes = null, CancellationToken ct = default)
    {
        // Input is rejected here before any context or transaction is created.
        if (userId <= 0) return OpResult.Fail("Usuario invalido.");
        if (openingAmount < 0) return OpResult.Fail("Valor de abertura invalido.");

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // The register and its opening movement are committed together. An early return disposes
        // the transaction without committing, so nothing written in it is kept.
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // Enforces one open register per user by checking before the insert.
        var hasOpen = await db.CashRegisters.AnyAsync(x => x.UserId == userId && x.Status == CashRegisterStatus.Open, ct);
        if (hasOpen) return OpResult.Fail("Voce ja possui um caixa aberto.");

        // Nao deixa criar FK orfa se o usuario foi excluido no intervalo.
        var userExists = await db.Users.AnyAsync(x => x.Id == userId, ct);
        if (!userExists) return OpResult.Fail("Usuario nao encontrado.");

        // Rounds to cents with the default midpoint-to-even rule, so 100.005 becomes 100.00 and
        // 100.015 becomes 100.02.
        var amount = decimal.Round(openingAmount, 2);
        // A single timestamp is shared by the register and its opening movement so both record the
        // same moment.
        var now = DateTimeOffset.Now;
        var register = new CashRegister
        {
            UserId = userId,
            OpenedAt = now,
            OpeningAmount = amount,
            Status = CashRegisterStatus.Open,
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
        };
        db.CashRegisters.Add(register);
        // This first save is needed so the database assigns register.Id before the movement below
        // references it.
        await db.SaveChangesAsync(ct);

        db.CashMovements.Add(new CashMovement
        {
            CashRegisterId = register.Id,
            UserId = userId,
            Type = CashMovementType.Opening,
            Amount = amount,
            Description = string.IsNullOrWhiteSpace(notes) ? "Abertura de caixa" : notes.Trim(),
            CreatedAt = now,
        });
        await db.SaveChangesAsync(ct);

        await tx.CommitAsync(ct);
        return OpResult.Ok("Caixa aberto.", register);
    }

    public async Task<OpResult> WithdrawAsync(int cashId, int userId, decimal amount, string description, CancellationToken ct = default)
    {
        // Thin wrapper that records a Withdrawal movement through AddMovementAsync, falling back
        // to a default description when none is given.
        return await AddMovementAsync(cashId, userId, amount, description, CashMovementType.Withdrawal,
            "Sangria de caixa", "Sangria registrada.", ct);
    }

    public async Task<OpResult> SupplyAsync(int cashId, int userId, decimal amount, string description, CancellationToken ct = default)
    {
        // Same as WithdrawAsync but records a Supply movement, which BuildSummaryAsync adds to the
        // balance instead of subtracting.
        return await AddMovementAsync(cashId, userId, amount, description, CashMovementType.Supply,
            "Suprimento de caixa", "Suprimento registrado.", ct);
    }

    public async Task<OpResult> CloseAsync(int cashId, int userId, decimal reportedAmount, string? notes = null, CancellationToken ct = default)
    {
        // A reported amount of zero is accepted; only negative values are refused.
        if (reportedAmount < 0) return OpResult.Fail("Valor informado invalido.");

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // Loaded with tracking so the field changes below are written by SaveChangesAsync.
        var register = await db.CashRegisters.FirstOrDefaultAsync(x => x.Id == cashId, ct);
        if (register is null) return OpResult.Fail("Caixa nao encontrado.");
        if (register.Status != CashRegisterStatus.Open) return OpResult.Fail("Caixa ja esta fechado.");

        // The summary is computed before the Closing movement is added. Closing movements are not
        // summed by BuildSummaryAsync in any case.
        var summary = await BuildSummaryAsync(db, register, ct);
        var reported = decimal.Round(reportedAmount, 2);
        var system = summary.ExpectedBalance;
        // Positive means a surplus and negative a shortage. For example, a reported 480 against a
        // system 500 gives -20.
        var diff = decimal.Round(reported - system, 2);

        register.ClosedAt = DateTimeOffset.Now;
        register.ClosingAmountReported = reported;
        register.ClosingAmountSystem = system;
        register.Difference = diff;
        register.Status = CashRegisterStatus.Closed;
        if (!string.IsNullOrWhiteSpace(notes))
        {
            var n = notes.Trim();
            // Closing notes are appended on a new line after any notes saved at opening instead of
            // replacing them.
            register.Notes = string.IsNullOrWhiteSpace(register.Notes) ? n : register.Notes + "\n" + n;
        }

        // Stores the reported amount. The report later shows this line with a zero effect, so it
        // never changes the balance.
        db.CashMovements.Add(new CashMovement
        {
            CashRegisterId = register.Id,
            UserId = userId,
            Type = CashMovementType.Closing,
            Amount = reported,
            Description = string.IsNullOrWhiteSpace(notes) ? "Fechamento de caixa" : notes.Trim(),
            CreatedAt = DateTimeOffset.Now,
        });

        // One save writes both the register update and the closing movement, and these are then
        // committed together.
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return OpResult.Ok("Caixa fechado.", register);
    }

    public async Task<CashSummary?> GetSummaryAsync(int cashId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var register = await db.CashRegisters.AsNoTracking()
            .Include(x => x.User)
            .FirstOrDefaultAsync(x => x.Id == cashId, ct);
        // Returns null for an unknown id. Otherwise the summary is built from the same context.
        if (register is null) return null;
        return await BuildSummaryAsync(db, register, ct);
    }

    // ---------------- Relatorio completo ----------------

    public async Task<CashReport?> GetReportAsync(int cashId, CancellationToken ct = default)
    {
        // Builds the full report by combining the summary with movements, sales, cancelled sales,
        // payment totals and top products from one context.
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        var register = await db.CashRegisters.AsNoTracking()
            .Include(x => x.User)
            .FirstOrDefaultAsync(x => x.Id == cashId, ct);
        if (register is null) return null;

        var summary = await BuildSummaryAsync(db, register, ct);

        var movements = await db.CashMovements.AsNoTracking()
            .Include(x => x.User)
            .Where(x => x.CashRegisterId == register.Id)
            .ToListAsync(ct);
        // Sorted in memory into chronological order, with Id breaking ties between movements that
        // share a timestamp.
        movements = movements.OrderBy(x => x.CreatedAt).ThenBy(x => x.Id).ToList();

        // Withdrawals carrying a ReferenceId are treated as refunds. If withdrawals total 150 and
        // 30 of that has a reference, the report shows Withdrawals 120 and CashRefunds 30.
        var refunds = movements.Where(x => x.Type == CashMovementType.Withdrawal && x.ReferenceId is not null)
                               .Sum(x => x.Amount);

        var sales = await db.Sales.AsNoTracking()
            .Include(x => x.Payments)
            .Include(x => x.Items).ThenInclude(i => i.Product)
            .Where(x => x.CashRegisterId == register.Id && x.Status == SaleStatus.Finalized)
            .ToListAsync(ct);

        // Cancelled sales are only counted and totalled. They take no part in payments, products
        // or the balance.
        var cancelled = await db.Sales.AsNoTracking()
            .Where(x => x.CashRegisterId == register.Id && x.Status == SaleStatus.Cancelled)
            .ToListAsync(ct);

        // formas de pagamento
        var payments = sales.SelectMany(s => s.Payments.Select(p => new { Sale = s, Pay = p }))
            .GroupBy(x => string.IsNullOrWhiteSpace(x.Pay.MethodName) ? EnumLabels.Payment(x.Pay.Method) : x.Pay.MethodName.Trim())
            .Select(g => new CashPaymentTotal(g.Key, g.First().Pay.Method, g.Select(x => x.Sale.Id).Distinct().Count(),
                                              g.Sum(x => x.Pay.Amount), g.Sum(x => x.Pay.FeeAmount)))
            .OrderByDescending(x => x.Amount)
            .ToList();

        // Troco so consome do dinheiro: ele nao entra como venda, entao tira do total (e nao de TODO o dinheiro).
        var changeGiven = sales.Sum(s => s.ChangeAmount);
        // Payment groups are keyed by trimmed method name or enum label, so more than one group
        // can have the Cash method. FindIndex reduces only the first of these, which is the
        // largest because the list is already sorted. For example, cash of 200 with change of 15
        // becomes 185.
        if (changeGiven > 0)
        {
            var cashIdx = payments.FindIndex(x => x.Method == PaymentMethod.Cash);
            if (cashIdx >= 0)
            {
                var p = payments[cashIdx];
                // The with expression replaces the record in the list. The list is not re-sorted
                // afterwards.
                payments[cashIdx] = p with { Amount = decimal.Round(p.Amount - changeGiven, 2) };
            }
        }

        // Groups sold items by ProductId and keeps the ten with the highest total amount. A
        // product that did not load is labelled with its id, and its weight flag defaults to
        // false.
        var topProducts = sales.SelectMany(s => s.Items)
            .GroupBy(i => i.ProductId)
            .Select(g => new CashProductTotal(g.First().Product?.Description ?? $"Produto #{g.Key}",
                                              g.Sum(i => i.Quantity), g.First().Product?.SoldByWeight ?? false,
                                              g.Sum(i => i.TotalAmount)))
            .OrderByDescending(x => x.Amount)
            .Take(10)
            .ToList();

        // Fiado recebido tambem foi dinheiro na gaveta - fica nos movimentos (Amount + nas estatisticas do caixa).
        var lines = movements
            .Where(x => x.Type != CashMovementType.Sale)
            .Select(x => new CashMovementLine(x.CreatedAt,
                                              x.Type == CashMovementType.Withdrawal && x.ReferenceId is not null ? "Devolução" : MovementKind(x.Type),
                                              x.Description ?? string.Empty,
                                              x.Type == CashMovementType.Withdrawal ? -x.Amount
                                                : x.Type is CashMovementType.Closing ? 0m : x.Amount,
                                              x.User?.Name))
            .ToList();

        // Movement lines leave out Sale movements. Withdrawals are negated, closing lines show
        // zero, and referenced withdrawals are labelled as refunds. A closed register reports its
        // stored system balance so that later data does not change it, while an open register uses
        // the live summary.
        return new CashReport
        {
            Register = register,
            OperatorName = register.User?.Name ?? $"Usuário #{register.UserId}",
            GeneratedAt = DateTimeOffset.Now,
            Opening = register.OpeningAmount,
            CashReceived = decimal.Round(summary.CashSales, 2),
            ChangeGiven = summary.ChangeGiven,
            Supplies = summary.Supplies,
            Withdrawals = decimal.Round(summary.Withdrawals - refunds, 2),
            CashRefunds = decimal.Round(refunds, 2),
            ReceivableReceipts = summary.ReceivableReceipts,
            ExpectedBalance = register.Status == CashRegisterStatus.Closed && register.ClosingAmountSystem is { } cs ? cs : summary.ExpectedBalance,
            SalesCount = sales.Count,
            SalesTotal = summary.SalesTotal,
            DiscountTotal = decimal.Round(sales.Sum(s => s.DiscountAmount), 2),
            FeesTotal = decimal.Round(payments.Sum(p => p.Fees), 2),
            CancelledCount = cancelled.Count,
            CancelledTotal = decimal.Round(cancelled.Sum(s => s.TotalAmount), 2),
            Payments = payments,
            TopProducts = topProducts,
            Movements = lines,
        };
    }

    /// <summary>
    /// Portuguese labels for the report. Types not listed here fall back to
    /// EnumLabels.CashMovement.
    /// </summary>
    private static string MovementKind(CashMovementType type) => type switch
    {
        CashMovementType.Opening => "Abertura",
        CashMovementType.Withdrawal => "Sangria",
        CashMovementType.Supply => "Suprimento",
        CashMovementType.Closing => "Fechamento",
        CashMovementType.ReceivableReceipt => "Recebimento de fiado",
        _ => EnumLabels.CashMovement(type),
    };

    private async Task<OpResult> AddMovementAsync(int cashId, int userId, decimal amount, string description,
        CashMovementType type, string defaultDescription, string successMessage, CancellationToken ct)
    {
        // Rounding happens before validation, so 0.004 rounds to 0.00 and is rejected as invalid.
        var value = decimal.Round(amount, 2);
        if (value <= 0) return OpResult.Fail("Valor invalido.");

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var register = await db.CashRegisters.FirstOrDefaultAsync(x => x.Id == cashId, ct);
        if (register is null) return OpResult.Fail("Caixa nao encontrado.");
        // A movement is only accepted on a register that is still open.
        if (register.Status != CashRegisterStatus.Open) return OpResult.Fail("Caixa ja esta fechado.");

        var movement = new CashMovement
        {
            CashRegisterId = register.Id,
            UserId = userId,
            Type = type,
            Amount = value,
            Description = string.IsNullOrWhiteSpace(description) ? defaultDescription : description.Trim(),
            CreatedAt = DateTimeOffset.Now,
        };
        db.CashMovements.Add(movement);
        // Single save with no explicit transaction, because only one row is inserted.
        await db.SaveChangesAsync(ct);
        return OpResult.Ok(successMessage, movement);
    }

    /// <summary>Monta o resumo a partir de movimentos + vendas do caixa (banco aberto).</summary>
    internal static async Task<CashSummary> BuildSummaryAsync(PdvDbContext db, CashRegister register, CancellationToken ct)
    {
        // Takes an open context from the caller. All movements are loaded, but Opening, Closing
        // and Sale types are never summed. The opening amount comes from the register itself, so
        // it is not counted twice.
        var movements = await db.CashMovements.AsNoTracking()
            .Where(x => x.CashRegisterId == register.Id)
            .ToListAsync(ct);

        var supplies = movements.Where(x => x.Type == CashMovementType.Supply).Sum(x => x.Amount);
        var withdrawals = movements.Where(x => x.Type == CashMovementType.Withdrawal).Sum(x => x.Amount);
        var receipts = movements.Where(x => x.Type == CashMovementType.ReceivableReceipt).Sum(x => x.Amount);

        var sales = await db.Sales.AsNoTracking()
            .Include(x => x.Payments)
            .Where(x => x.CashRegisterId == register.Id && x.Status == SaleStatus.Finalized)
            .ToListAsync(ct);

        // O que cada venda paga em dinheiro fica na gaveta; o troco sai dali.
        var cashSales = sales.SelectMany(s => s.Payments).Where(p => p.Method == PaymentMethod.Cash).Sum(p => p.Amount);
        // Change is summed across all finalized sales and then subtracted from the cash that was
        // received.
        var changeGiven = sales.Sum(s => s.ChangeAmount);
        var salesTotal = sales.Sum(s => s.TotalAmount);

        // For example, opening 100 + supplies 50 - withdrawals 30 + cash sales 200 - change 15 +
        // receipts 20 gives 325. The expected balance is rounded once, from the unrounded sums.
        var expected = decimal.Round(
            register.OpeningAmount + supplies - withdrawals + cashSales - changeGiven + receipts, 2);

        // Each component is rounded on its own, so in rare cases the rounded parts may differ from
        // ExpectedBalance by a cent.
        return new CashSummary
        {
            Register = register,
            Supplies = decimal.Round(supplies, 2),
            Withdrawals = decimal.Round(withdrawals, 2),
            CashSales = decimal.Round(cashSales, 2),
            ChangeGiven = decimal.Round(changeGiven, 2),
            ReceivableReceipts = decimal.Round(receipts, 2),
            ExpectedBalance = expected,
            SalesTotal = decimal.Round(salesTotal, 2),
            SalesCount = sales.Count,
        };
    }
}
