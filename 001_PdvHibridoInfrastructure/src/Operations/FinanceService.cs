/*
 * Manages accounts payable and receivable. It lists them, loads their detail, creates them with
 * day-based numbers, cancels them, settles them fully or in part, reverses receipts, moves part of
 * a receivable to another customer, and sums totals for a dashboard. Each public method opens its
 * own short-lived context from the injected factory, so no tracked entities are shared between
 * calls. A settlement adds a FinancialSettlement row and lowers the account's OpenAmount, which
 * moves Status among Pending, Partial and Paid. A reversal adds a negative row and raises the
 * balance again. Cash receipts tied to an open register also write a CashMovement, resolved by
 * ResolveCashForReceiptAsync and written by AddCashReceipt, in the same save.
 */
using Microsoft.EntityFrameworkCore;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Operations;
using PdvHibrido.Infrastructure.Persistence;

namespace PdvHibrido.Infrastructure.Operations;

/// <summary>
/// Contas a pagar/receber, baixa parcial e dashboard financeiro. Baixas em
/// transacao; cada baixa vira uma linha em FinancialSettlements.
/// </summary>
public sealed class FinanceService : IFinanceService
{
    /// <summary>
    /// Context factory: every method creates and disposes its own PdvDbContext, so entities handed
    /// back inside OpResult are no longer tracked once the method returns.
    /// </summary>
    private readonly IDbContextFactory<PdvDbContext> _dbFactory;

    public FinanceService(IDbContextFactory<PdvDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Returns at most 200 payables with their supplier loaded, highest Id first. AsNoTracking
    /// means edits to the returned objects never reach the database unless another context attaches
    /// them.
    /// </summary>
    public async Task<IReadOnlyList<Payable>> ListPayablesAsync(bool openOnly = false, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var query = db.Payables.AsNoTracking().Include(x => x.Supplier).AsQueryable();
        if (openOnly)
            query = query.Where(x => x.Status == FinancialAccountStatus.Pending || x.Status == FinancialAccountStatus.Partial);

        // OrderByDescending runs before Take, so the 200-row cap keeps the most recently inserted
        // accounts rather than an arbitrary set.
        return await query.OrderByDescending(x => x.Id).Take(200).ToListAsync(ct);
    }

    /// <summary>
    /// Has two modes. Without customerId it returns the 200 newest receivables. With customerId it
    /// returns every account of that customer plus its settlements. In both modes openOnly first
    /// narrows to Pending and Partial.
    /// </summary>
    public async Task<IReadOnlyList<Receivable>> ListReceivablesAsync(bool openOnly = false, int? customerId = null, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var query = db.Receivables.AsNoTracking().Include(x => x.Customer).AsQueryable();
        if (openOnly)
            query = query.Where(x => x.Status == FinancialAccountStatus.Pending || x.Status == FinancialAccountStatus.Partial);

        // The openOnly filter applied above still holds in this branch, so a customer view can be
        // limited to open accounts and still show their settlement history.
        if (customerId is { } cid)
        {
            // Cliente: todas as contas dele, sem limite, com o historico de
            // baixas para mostrar o que ja foi pago.
            return await query
                .Where(x => x.CustomerId == cid)
                .Include(x => x.Settlements)
                .OrderByDescending(x => x.Id)
                .ToListAsync(ct);
        }

        // The general listing has the same 200-row cap and ordering as ListPayablesAsync, without
        // settlements.
        return await query.OrderByDescending(x => x.Id).Take(200).ToListAsync(ct);
    }

    /// <summary>
    /// Loads one receivable for display with customer, settlements, and the originating sale with
    /// its items and products. Returns null when the id does not exist.
    /// </summary>
    public async Task<Receivable?> GetReceivableDetailAsync(int id, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // AsSplitQuery loads each included collection in a separate SQL query. This avoids one
        // wide join that would repeat the sale items for every settlement row.
        return await db.Receivables.AsNoTracking()
            .Include(x => x.Customer)
            .Include(x => x.Settlements)
            .Include(x => x.Sale)
                .ThenInclude(s => s!.Items)
                .ThenInclude(i => i.Product)
            .AsSplitQuery()
            .FirstOrDefaultAsync(x => x.Id == id, ct);
    }

    /// <summary>
    /// Loads one payable with supplier and settlements, untracked. Returns null when the id is
    /// missing.
    /// </summary>
    public async Task<Payable?> GetPayableDetailAsync(int id, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.Payables.AsNoTracking()
            .Include(x => x.Supplier)
            .Include(x => x.Settlements)
            .FirstOrDefaultAsync(x => x.Id == id, ct);
    }

    /// <summary>
    /// Validates input before opening a context and returns Fail without touching the database on
    /// bad supplier id, blank description or non-positive amount.
    /// </summary>
    public async Task<OpResult> CreatePayableAsync(
        int supplierId, string description, DateTimeOffset dueDate,
        decimal amount, PaymentMethod? method, string? notes, CancellationToken ct = default)
    {
        if (supplierId <= 0) return OpResult.Fail("Fornecedor invalido.");
        if (string.IsNullOrWhiteSpace(description)) return OpResult.Fail("Informe a descricao.");
        // The amount is rounded to cents before the positive check, so an input of 0.004 becomes
        // 0.00 and is refused.
        var value = decimal.Round(amount, 2);
        if (value <= 0) return OpResult.Fail("Valor deve ser maior que zero.");

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // The supplier must exist. Only its presence is checked, not any active flag.
        if (!await db.Suppliers.AnyAsync(x => x.Id == supplierId, ct))
            return OpResult.Fail("Fornecedor nao encontrado.");

        // One timestamp feeds IssueDate, CreatedAt and UpdatedAt, so the three always match on a
        // new account.
        var now = DateTimeOffset.Now;
        // A new payable starts with OpenAmount equal to OriginalAmount and status Pending. Blank
        // notes are stored as null and others trimmed.
        var entity = new Payable
        {
            Number = await NextNumberAsync(db, "CP", true, ct),
            SupplierId = supplierId,
            Description = description.Trim(),
            IssueDate = now,
            DueDate = dueDate,
            OriginalAmount = value,
            OpenAmount = value,
            Status = FinancialAccountStatus.Pending,
            ExpectedMethod = method,
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
            CreatedAt = now,
            UpdatedAt = now,
        };
        db.Payables.Add(entity);
        // After SaveChangesAsync the entity carries its database Id, which is why it is returned
        // inside the OpResult.
        await db.SaveChangesAsync(ct);
        return OpResult.Ok("Conta a pagar criada.", entity);
    }

    /// <summary>
    /// Same flow as CreatePayableAsync, but checks the customer instead of the supplier and numbers
    /// the account with the CR code from the receivables table.
    /// </summary>
    public async Task<OpResult> CreateReceivableAsync(
        int customerId, string description, DateTimeOffset dueDate,
        decimal amount, PaymentMethod? method, string? notes, CancellationToken ct = default)
    {
        if (customerId <= 0) return OpResult.Fail("Cliente invalido.");
        if (string.IsNullOrWhiteSpace(description)) return OpResult.Fail("Informe a descricao.");
        var value = decimal.Round(amount, 2);
        if (value <= 0) return OpResult.Fail("Valor deve ser maior que zero.");

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        if (!await db.Customers.AnyAsync(x => x.Id == customerId, ct))
            return OpResult.Fail("Cliente nao encontrado.");

        var now = DateTimeOffset.Now;
        var entity = new Receivable
        {
            Number = await NextNumberAsync(db, "CR", false, ct),
            CustomerId = customerId,
            Description = description.Trim(),
            IssueDate = now,
            DueDate = dueDate,
            OriginalAmount = value,
            OpenAmount = value,
            Status = FinancialAccountStatus.Pending,
            ExpectedMethod = method,
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
            CreatedAt = now,
            UpdatedAt = now,
        };
        db.Receivables.Add(entity);
        await db.SaveChangesAsync(ct);
        return OpResult.Ok("Conta a receber criada.", entity);
    }

    /// <summary>
    /// Cancels a payable only when it has no settlement rows and its status is still Pending. The
    /// account is kept, with OpenAmount zeroed and a note appended.
    /// </summary>
    public async Task<OpResult> CancelPayableAsync(int id, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var entity = await db.Payables.Include(x => x.Settlements)
            .FirstOrDefaultAsync(x => x.Id == id, ct);
        if (entity is null) return OpResult.Fail("Conta a pagar nao encontrada.");
        // The settlement check comes first. Any row, even a reversal, blocks cancellation
        // regardless of status.
        if (entity.Settlements.Count > 0)
            return OpResult.Fail("Conta com baixas registradas nao pode ser cancelada.");
        if (entity.Status != FinancialAccountStatus.Pending)
            return OpResult.Fail("Somente contas pendentes podem ser canceladas.");

        var now = DateTimeOffset.Now;
        // The marker string is built before OpenAmount is set to 0, so the note records the amount
        // being cancelled and not zero.
        var marker = $"{now:dd/MM/yyyy HH:mm} conta de {entity.OpenAmount:N2} cancelada{UserSuffix()}"; entity.Status = FinancialAccountStatus.Cancelled;
        entity.OpenAmount = 0;
        entity.UpdatedAt = now;
        // Notes grow line by line, separated by newline, and earlier text is never replaced.
        entity.Notes = string.IsNullOrWhiteSpace(entity.Notes) ? marker : entity.Notes + "\n" + marker;
        await db.SaveChangesAsync(ct);
        return OpResult.Ok("Conta a pagar cancelada.", entity);
    }

    /// <summary>
    /// Cancela uma conta a receber pelo saldo em aberto — para conta lancada
    /// por erro. Contas quitadas sao recusadas: para desfazer, e preciso
    /// estornar os recebimentos.
    /// </summary>
    public async Task<OpResult> CancelReceivableAsync(int id, string? reason = null, CancellationToken ct = default)
    {
        // Any status other than Paid or Cancelled is accepted, so a Partial account can be
        // cancelled. Its existing settlements stay, and only the remaining balance is written off.
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var entity = await db.Receivables.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (entity is null) return OpResult.Fail("Conta a receber nao encontrada.");
        if (entity.Status == FinancialAccountStatus.Paid)
            return OpResult.Fail("Conta ja quitada. Para desfazer, estorne os recebimentos.");
        if (entity.Status == FinancialAccountStatus.Cancelled)
            return OpResult.Fail("Conta ja esta cancelada.");

        var now = DateTimeOffset.Now;
        // The balance is captured before zeroing so both the note and the returned message show
        // what was written off.
        var cancelled = entity.OpenAmount;
        entity.Status = FinancialAccountStatus.Cancelled;
        entity.OpenAmount = 0;
        entity.UpdatedAt = now;
        // Example note: a time stamp, then "saldo de 150,00 cancelado", then " por" and the
        // session user, then the reason if one was given. The exact decimal separator depends on
        // the current culture.
        AppendNote(entity, $"{now:dd/MM/yyyy HH:mm} saldo de {cancelled:N2} cancelado{UserSuffix()}" + ReasonSuffix(reason));
        await db.SaveChangesAsync(ct);
        return OpResult.Ok(
            $"Conta {entity.Number} cancelada (saldo de {cancelled:C}).",
            entity);
    }

    /// <summary>
    /// Estorna um recebimento no contas a receber — usado para desfazer
    /// pagamento lancado na conta errada. Reabre o saldo da conta e, quando
    /// o recebimento foi em dinheiro e um caixa aberto foi informado, retira
    /// o valor desse caixa. Nada e apagado: o estorno fica na mesma trilha,
    /// com motivo e quem desfez.
    /// </summary>
    public async Task<OpResult> ReverseReceivableSettlementAsync(
        int settlementId, string? reason, int? userId, int? cashRegisterId, CancellationToken ct = default)
    {
        // A reason is mandatory, because it becomes part of the reversal row's notes after the
        // marker.
        if (string.IsNullOrWhiteSpace(reason))
            return OpResult.Fail("Informe o motivo do estorno.");

        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        // O estorno de um estorno nao e valido, entao tem que ser um
        // recebimento positivo.
        var original = await db.FinancialSettlements
            .Include(x => x.Receivable)
            .FirstOrDefaultAsync(x => x.Id == settlementId, ct);
        // A settlement that exists but belongs to a payable is reported the same as a missing one,
        // so only receivable receipts can be reversed here.
        if (original is null || original.Type != SettlementType.Receivable)
            return OpResult.Fail("Recebimento nao encontrado.");
        // Reversal rows are stored with a negative Amount, so a non-positive amount identifies a
        // row that is itself a reversal.
        if (original.Amount <= 0)
            return OpResult.Fail("Este lancamento ja e um estorno.");

        var entity = original.Receivable;
        if (entity is null)
            return OpResult.Fail("Recebimento nao encontrado.");

        // Marcador no inicio das notas identifica o estorno de cada baixa,
        // para que a mesma baixa nao seja estornada duas vezes.
        var marker = FinancialNotes.ReversalMarker(original.Id);
        // Looks for an earlier reversal of this same settlement among the account's negative rows.
        // Reversal notes are written as marker plus a space plus the reason, so a StartsWith test
        // on the marker finds them.
        var alreadyReversed = await db.FinancialSettlements.AnyAsync(
            x => x.ReceivableId == entity.Id &&
                 x.Amount < 0 &&
                 x.Notes != null &&
                 x.Notes.StartsWith(marker), ct);
        if (alreadyReversed)
            return OpResult.Fail("Este recebimento ja foi estornado.");

        // A cancelled account has no balance to reopen, so its receipts cannot be reversed.
        if (entity.Status == FinancialAccountStatus.Cancelled)
            return OpResult.Fail("Conta cancelada: nao e possivel estornar recebimentos.");

        (CashRegister? register, string? cashError) =
            await ResolveCashForReceiptAsync(db, original.Method, cashRegisterId, ct);
        // A cash register is involved only when the original receipt was in cash and a register id
        // was supplied. If that register is not open, the whole reversal is refused before any row
        // is added.
        if (cashError != null) return OpResult.Fail(cashError);

        var now = DateTimeOffset.Now;
        // The original amount is positive here, per the check above. The reversal row stores its
        // negation and the balance is raised by it.
        var value = original.Amount;

        // Espelho NEGATIVO da baixa original no mesmo livro do contas a
        // receber, datado agora para cair no dia em que o estorno foi feito.
        db.FinancialSettlements.Add(new FinancialSettlement
        {
            Type = SettlementType.Receivable,
            ReceivableId = entity.Id,
            SettledAt = now,
            Amount = -value,
            Method = original.Method,
            Notes = marker + " " + reason.Trim(),
            UserId = userId,
            CreatedAt = now
        });

        // Devolve o saldo, limitado ao valor original da conta.
        entity.OpenAmount = Math.Min(
            entity.OriginalAmount,
            decimal.Round(entity.OpenAmount + value, 2));
        // The balance is capped at OriginalAmount, then status follows it. Example: original 100,
        // receipts of 60 and 30 leave 10 open. Reversing the 30 gives 40, which is Partial.
        // Reversing the 60 as well gives min(100, 100) = 100, which is Pending again.
        entity.Status = entity.OpenAmount >= entity.OriginalAmount
            ? FinancialAccountStatus.Pending
            : FinancialAccountStatus.Partial;
        entity.UpdatedAt = now;

        // The account notes also record the reversal, with the amount, the original settlement
        // date, the user and the reason.
        AppendNote(entity,
            $"{now:dd/MM/yyyy HH:mm} estornado recebimento de {value:N2} " +
            $"de {original.SettledAt:dd/MM/yyyy}{UserSuffix()}" + ReasonSuffix(reason));

        // In cash reversals the register gets a movement with the negative amount, which is money
        // taken out. It references the receivable's Id.
        if (register != null)
            AddCashReceipt(db, register, userId, -value,
                $"Estorno recebimento {entity.Number}", entity.Id, now);

        // One SaveChangesAsync writes the negative settlement, the updated account and any cash
        // movement together. This method opens no explicit transaction.
        await db.SaveChangesAsync(ct);

        // The message reports the account's new open balance and, when a register was used, which
        // register the money left.
        var message = $"Recebimento de {value:C} estornado. " +
                      $"A conta {entity.Number} voltou a ter {entity.OpenAmount:C} em aberto." +
                      (register != null ? $" Valor retirado do caixa #{register.Id}." : string.Empty);

        return OpResult.Ok(message, entity);
    }

    /// <summary>
    /// Produces " - motivo: " plus the trimmed reason, or nothing when the reason is blank.
    /// </summary>
    private static string ReasonSuffix(string? reason) =>
        string.IsNullOrWhiteSpace(reason) ? string.Empty : " - motivo: " + reason.Trim();

    /// <summary>
    /// Appends " por " and the logged user's name to audit notes, or nothing when there is no user
    /// or the name is blank.
    /// </summary>
    private static string UserSuffix()
    {
        try
        {
            var user = Core.Security.SessionManager.Current.User?.Name;
            return string.IsNullOrWhiteSpace(user) ? string.Empty : " por " + user;
        }
        catch (InvalidOperationException)
        {
            // If reading the current session throws InvalidOperationException, the note is written
            // without a user rather than failing the operation.
            return string.Empty;
        }
    }

    /// <summary>
    /// Appends one line to a receivable's notes, separated by newline. Payable cancellation and
    /// splitting build their notes inline instead.
    /// </summary>
    private static void AppendNote(Receivable entity, string line)
    {
        entity.Notes = string.IsNullOrWhiteSpace(entity.Notes)
            ? line
            : entity.Notes + "\n" + line;
    }

    /// <summary>
    /// Records a payment on a payable. It adds one settlement row, lowers OpenAmount and sets
    /// status to Paid or Partial. No cash register is involved on this side.
    /// </summary>
    public async Task<OpResult> SettlePayableAsync(
        int id, decimal amount, PaymentMethod method, int? userId, string? notes, CancellationToken ct = default)
    {
        var value = decimal.Round(amount, 2);
        if (value <= 0) return OpResult.Fail("Informe um valor de baixa maior que zero.");

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Every early return after this point disposes the transaction without committing, so
        // nothing read or staged is kept.
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        var entity = await db.Payables.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (entity is null) return OpResult.Fail("Conta a pagar nao encontrada.");
        if (entity.Status is FinancialAccountStatus.Paid or FinancialAccountStatus.Cancelled)
            return OpResult.Fail("Esta conta nao permite baixa no status atual.");
        // Overpayment is refused, so the amount can equal the balance but never exceed it.
        if (value > entity.OpenAmount)
            return OpResult.Fail("Valor da baixa nao pode ser maior que o saldo em aberto.");

        var now = DateTimeOffset.Now;
        db.FinancialSettlements.Add(new FinancialSettlement
        {
            Type = SettlementType.Payable,
            PayableId = entity.Id,
            SettledAt = now,
            Amount = value,
            Method = method,
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
            UserId = userId,
            CreatedAt = now
        });

        // Example: open 100, payment 30 gives newOpen 70, which is Partial. A payment of 100 gives
        // 0, which is Paid.
        var newOpen = decimal.Round(entity.OpenAmount - value, 2);
        entity.OpenAmount = Math.Max(0m, newOpen);
        // Status is taken from the unclamped value. Since the amount never exceeds the balance,
        // newOpen is never below zero here, and the clamp only guards the stored value.
        entity.Status = newOpen <= 0 ? FinancialAccountStatus.Paid : FinancialAccountStatus.Partial;
        entity.UpdatedAt = now;

        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return OpResult.Ok("Baixa registrada.", entity);
    }

    /// <summary>
    /// Settles one receivable and, for a cash payment with an open register, also records the money
    /// as a register entry in the same transaction.
    /// </summary>
    public async Task<OpResult> SettleReceivableAsync(
        int id, decimal amount, PaymentMethod method, int? userId, string? notes,
        int? cashRegisterId = null, CancellationToken ct = default)
    {
        var value = decimal.Round(amount, 2);
        if (value <= 0) return OpResult.Fail("Informe um valor de baixa maior que zero.");

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        var entity = await db.Receivables.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (entity is null) return OpResult.Fail("Conta a receber nao encontrada.");
        if (entity.Status is FinancialAccountStatus.Paid or FinancialAccountStatus.Cancelled)
            return OpResult.Fail("Esta conta nao permite baixa no status atual.");
        if (value > entity.OpenAmount)
            return OpResult.Fail("Valor da baixa nao pode ser maior que o saldo em aberto.");

        // Recebimento em dinheiro amarrado a um caixa informado entra no
        // mesmo diario do PDV (CashMovements), para sangria e fechamento.
        // Se o caixa informado nao estiver aberto, a baixa e recusada.
        var (register, cashError) = await ResolveCashForReceiptAsync(db, method, cashRegisterId, ct);
        // A closed or missing register makes the method return before the settlement is added. The
        // transaction is then disposed uncommitted.
        if (cashError != null) return OpResult.Fail(cashError);

        var now = DateTimeOffset.Now;
        // ApplySettlement only stages the row and the account change. They are written by the
        // SaveChangesAsync below.
        ApplySettlement(db, entity, value, method, userId, notes, now);

        // The cash entry references this receivable's Id and uses the positive amount.
        if (register != null)
            AddCashReceipt(db, register, userId, value, $"Recebimento fiado {entity.Number}", entity.Id, now);

        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return OpResult.Ok(
            register != null ? "Baixa registrada e lancada no caixa." : "Baixa registrada.",
            entity);
    }

    /// <summary>
    /// Recebimento de cliente: paga as contas em aberto do cliente em uma so
    /// operacao. O valor entra na conta mais antiga e o restante desce para
    /// as seguintes, em ordem de vencimento. Se o valor passar do saldo
    /// total, a operacao e recusada.
    /// </summary>
    public async Task<OpResult> ReceiveFromCustomerAsync(CustomerReceiptRequest request, CancellationToken ct = default)
    {
        // The amount is rounded to cents and must be positive. An OnAccount method is refused,
        // because a receipt must name a real payment method.
        var value = decimal.Round(request.Amount, 2);
        if (value <= 0) return OpResult.Fail("Informe um valor maior que zero.");
        // O cliente precisa declarar como esta pagando.
        if (request.Method == PaymentMethod.OnAccount)
            return OpResult.Fail("Escolha como o cliente esta pagando (dinheiro, PIX, cartao...).");

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // Saldo em aberto do cliente inteiro; vencimento mais antigo
        // primeiro, empate pelo Id.
        var open = await db.Receivables
            .Where(x => x.CustomerId == request.CustomerId &&
                        (x.Status == Core.Enums.FinancialAccountStatus.Pending ||
                         x.Status == Core.Enums.FinancialAccountStatus.Partial))
            .ToListAsync(ct);

        // Sorting happens in memory after loading, ordering by due date and breaking ties by Id,
        // so the oldest debt is paid first.
        open = open.OrderBy(x => x.DueDate).ThenBy(x => x.Id).ToList();
        // The total of open balances is both the upper limit for the receipt and the basis for
        // RemainingOpen in the result.
        var totalOpen = decimal.Round(open.Sum(x => x.OpenAmount), 2);
        if (totalOpen <= 0) return OpResult.Fail("Este cliente nao tem contas em aberto.");
        // Refusing amounts above the total guarantees the loop below consumes the whole value, so
        // every cent lands on some account.
        if (value > totalOpen)
            return OpResult.Fail($"Valor maior que o saldo em aberto do cliente ({totalOpen:C}).");

        // Recebimento em dinheiro com caixa informado entra no caixa; se o
        // caixa informado nao estiver aberto, a operacao toda e recusada.
        (CashRegister? register, string? cashError) =
            await ResolveCashForReceiptAsync(db, request.Method, request.CashRegisterId, ct);
        if (cashError != null)
            return OpResult.Fail(cashError);

        var now = DateTimeOffset.Now;
        var remaining = value;
        var lines = new List<CustomerReceiptLine>();
        // Example: two open accounts of 30 and 50, oldest first, and a receipt of 60. The first
        // gets 30 and becomes Paid. The second gets 30 and becomes Partial with 20 left. Then the
        // remaining amount is 0 and the loop stops.
        foreach (var acc in open)
        {
            if (remaining <= 0) break;
            var toApply = Math.Min(remaining, acc.OpenAmount);
            ApplySettlement(db, acc, toApply, request.Method, request.UserId, request.Notes, now);
            // acc.OpenAmount has already been lowered by ApplySettlement, so each line records the
            // balance left after this receipt.
            lines.Add(new CustomerReceiptLine(acc.Number, toApply, acc.OpenAmount));
            remaining = decimal.Round(remaining - toApply, 2);
        }

        if (register != null)
        {
            // Nome do cliente na descricao do movimento, para conferir o
            // caixa sem outra consulta.
            var customerName = await db.Customers
                .Where(x => x.Id == request.CustomerId)
                .Select(x => x.Nome)
                .FirstOrDefaultAsync(ct);
            // One cash entry covers the whole receipt, with a null ReferenceId because it spans
            // several accounts. If the name lookup returns null, Trim removes the trailing space
            // from the description.
            AddCashReceipt(db, register, request.UserId, value,
                $"Recebimento fiado {customerName}".Trim(), null, now);
        }

        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        // RemainingOpen is the pre-loop total minus the value, which is 80 − 60 = 20 in the
        // example above.
        var receipt = new CustomerReceiptResult
        {
            Amount = value,
            RemainingOpen = decimal.Round(totalOpen - value, 2),
            EnteredCash = register != null,
            Lines = lines
        };
        return OpResult.Ok("Recebimento registrado.", receipt);
    }

    /// <summary>
    /// Moves part or all of an open receivable's balance into a new receivable, possibly for
    /// another customer and with a new due date. The source account is reduced in both original and
    /// open amounts.
    /// </summary>
    public async Task<OpResult> SplitReceivableAsync(
        int receivableId, int targetCustomerId, decimal amount,
        DateTimeOffset dueDate, string? notes, CancellationToken ct = default)
    {
        var value = decimal.Round(amount, 2);
        if (value <= 0) return OpResult.Fail("Informe um valor maior que zero.");

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        var source = await db.Receivables.FirstOrDefaultAsync(x => x.Id == receivableId, ct);
        if (source is null) return OpResult.Fail("Conta a receber nao encontrada.");
        // Only Pending or Partial accounts can be split. Paid and Cancelled are refused.
        if (source.Status is not FinancialAccountStatus.Pending and not FinancialAccountStatus.Partial)
            return OpResult.Fail("Somente contas em aberto podem ser desdobradas.");
        if (value > source.OpenAmount)
            return OpResult.Fail($"Valor maior que o saldo em aberto da conta ({source.OpenAmount:C}).");

        var target = await db.Customers.FirstOrDefaultAsync(x => x.Id == targetCustomerId, ct);
        // The target customer must exist, be active and not be the generic final consumer.
        if (target is null || !target.Ativo)
            return OpResult.Fail("Cliente de destino nao encontrado ou inativo.");
        if (target.IsConsumidorFinal)
            return OpResult.Fail("Escolha um cliente identificado (nao Consumidor Final).");

        // Desdobrar a conta inteira para o MESMO cliente e a mesma data nao
        // muda nada; mesmo cliente com outra data e um reagendamento valido.
        if (target.Id == source.CustomerId && value == source.OpenAmount)
        {
            // Only the date part of the due dates is compared. Moving the full balance to the same
            // customer on another day is allowed as a reschedule.
            if (dueDate.Date == source.DueDate.Date)
                return OpResult.Fail("Nada a desdobrar: mesmo cliente, valor e vencimento.");
        }

        var now = DateTimeOffset.Now;
        // Numero proprio, gerado dentro da mesma transacao.
        var newNumber = await NextNumberAsync(db, "CR", false, ct);
        // The new account copies SaleId and ExpectedMethod from the source and starts Pending,
        // with open amount equal to the moved value.
        var created = new Receivable
        {
            Number = newNumber,
            CustomerId = target.Id,
            // Mesma venda de origem: a conta nova continua ligada aos itens
            // da venda original.
            SaleId = source.SaleId,
            Description = source.Description + " (desdobrado de " + source.Number + ")",
            IssueDate = now,
            DueDate = dueDate,
            OriginalAmount = value,
            OpenAmount = value,
            Status = FinancialAccountStatus.Pending,
            ExpectedMethod = source.ExpectedMethod,
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
            CreatedAt = now,
            UpdatedAt = now
        };
        db.Receivables.Add(created);

        // Reduz o valor da conta de origem; se zerar o valor original ela
        // fica cancelada, se zerar so o saldo ela fica quitada.
        source.OriginalAmount = decimal.Round(source.OriginalAmount - value, 2);
        source.OpenAmount = decimal.Round(source.OpenAmount - value, 2);
        if (source.OriginalAmount <= 0)
        {
            source.OriginalAmount = 0;
            source.OpenAmount = 0;
            source.Status = FinancialAccountStatus.Cancelled;
        }
        else if (source.OpenAmount <= 0)
        {
            source.OpenAmount = 0;
            source.Status = FinancialAccountStatus.Paid;
        }
        // The source note uses currency formatting and is joined with " | ", unlike the newline
        // used by AppendNote.
        var marker = $"Desdobrado {value:C} para {newNumber} ({target.Nome}) em {now:dd/MM/yyyy HH:mm}.";
        source.Notes = string.IsNullOrWhiteSpace(source.Notes) ? marker : source.Notes + " | " + marker;
        source.UpdatedAt = now;

        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return OpResult.Ok($"Conta {newNumber} criada para {target.Nome}.", created);
    }
    /// <summary>
    /// Stages a positive settlement row for a receivable and lowers its balance, setting Paid at
    /// zero or Partial otherwise. Callers validate the amount and save.
    /// </summary>
    private static void ApplySettlement(
        PdvDbContext db, Receivable entity, decimal value,
        PaymentMethod method, int? userId, string? notes, DateTimeOffset now)
    {
        db.FinancialSettlements.Add(new FinancialSettlement
        {
            Type = SettlementType.Receivable,
            ReceivableId = entity.Id,
            SettledAt = now,
            Amount = value,
            Method = method,
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
            UserId = userId,
            CreatedAt = now
        });

        // O saldo nunca desce abaixo de zero.
        var newOpen = Math.Max(0, decimal.Round(entity.OpenAmount - value, 2));
        entity.OpenAmount = newOpen;
        entity.Status = newOpen <= 0 ? FinancialAccountStatus.Paid : FinancialAccountStatus.Partial;
        entity.UpdatedAt = now;
    }

    // --- Caixa do recebimento de fiado --------------------------------------
    // Recebimento em dinheiro vira entrada no MESMO diario do PDV, amarrada
    // ao caixa escolhido pelo operador (CashMovements, tipo ReceivableIn),
    // para sangria e fechamento conferirem o dinheiro recebido. Outros meios
    // (cartao, PIX...) nao viram entrada de caixa.

    /// <summary>
    /// Resolve o caixa do recebimento:
    ///   - pagamento que nao e em dinheiro ou sem caixa informado -> nao toca caixa;
    ///   - dinheiro com caixa informado mas nao aberto -> recusa;
    ///   - dinheiro com caixa informado e aberto -> devolve o caixa.
    /// </summary>
    private static async Task<(CashRegister? Register, string? Error)> ResolveCashForReceiptAsync(
        PdvDbContext db, PaymentMethod method, int? cashRegisterId, CancellationToken ct)
    {
        // Returns no register and no error when the method is not cash, or when the id is null,
        // zero or negative. In those cases a supplied register id is ignored and no cash entry is
        // made.
        if (method != PaymentMethod.Cash || cashRegisterId is not (int id and > 0))
            return (null, null);

        var register = await db.CashRegisters.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (register is null || register.Status != CashRegisterStatus.Open)
            return (null, "O caixa informado nao esta aberto.");

        return (register, null);
    }

    // Valor POSITIVO = entrada (recebimento, +); o estorno grava valor
    // negativo = saida (-).
    private static void AddCashReceipt(
        PdvDbContext db, CashRegister register, int? userId, decimal value,
        string description, int? referenceId, DateTimeOffset now)
    {
        // The movement is attributed to the given user when the id is positive, otherwise to the
        // register's own user. The amount sign decides entry or withdrawal.
        db.CashMovements.Add(new CashMovement
        {
            CashRegisterId = register.Id,
            UserId = userId is > 0 ? userId.Value : register.UserId,
            Type = CashMovementType.ReceivableReceipt,
            Amount = value,
            Description = description,
            ReferenceId = referenceId,
            CreatedAt = now
        });
    }

    /// <summary>
    /// Totals open and overdue balances for both sides and sums settlements dated from the first
    /// day of the current month.
    /// </summary>
    public async Task<FinanceDashboard> GetDashboardAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        var openStatuses = new[]
        {
            FinancialAccountStatus.Pending, FinancialAccountStatus.Partial
        };

        var payables = await db.Payables.AsNoTracking()
            .Where(x => openStatuses.Contains(x.Status))
            .ToListAsync(ct);
        var receivables = await db.Receivables.AsNoTracking()
            .Where(x => openStatuses.Contains(x.Status))
            .ToListAsync(ct);

        var now = DateTimeOffset.Now;
        // The month start uses the current offset, so it is midnight of day 1 in the local time of
        // now.
        var monthStart = new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, now.Offset);
        var today = now.Date;

        // All settlements are loaded and filtered in memory. Because reversals are Receivable rows
        // with negative amounts dated when they are made, they lower this month's received total.
        var settlements = await db.FinancialSettlements.AsNoTracking().ToListAsync(ct);

        var settledPayMonth = settlements
            .Where(x => x.Type == SettlementType.Payable && x.SettledAt >= monthStart)
            .Sum(x => x.Amount);
        var settledRecMonth = settlements
            .Where(x => x.Type == SettlementType.Receivable && x.SettledAt >= monthStart)
            .Sum(x => x.Amount);

        // An account counts as overdue when its due date falls before today, by date only, so an
        // account due today is not overdue.
        return new FinanceDashboard
        {
            OpenPayables = decimal.Round(payables.Sum(x => x.OpenAmount), 2),
            OpenReceivables = decimal.Round(receivables.Sum(x => x.OpenAmount), 2),
            OverduePayables = decimal.Round(payables.Where(x => x.DueDate.Date < today).Sum(x => x.OpenAmount), 2),
            OverdueReceivables = decimal.Round(receivables.Where(x => x.DueDate.Date < today).Sum(x => x.OpenAmount), 2),
            SettledPayablesMonth = decimal.Round(settledPayMonth, 2),
            SettledReceivablesMonth = decimal.Round(settledRecMonth, 2)
        };
    }

    /// <summary>
    /// Builds numbers as the code, today's date as yyyyMMdd, a hyphen and a counter. The counter
    /// continues from the highest-Id account that already has this prefix.
    /// </summary>
    private static async Task<string> NextNumberAsync(
        PdvDbContext db, string code, bool isPayable, CancellationToken ct)
    {
        // The prefix uses DateTime.Now, so the counter restarts at 001 each local day.
        var prefix = $"{code}{DateTime.Now:yyyyMMdd}-";

        string? last = isPayable
            ? await db.Payables.Where(x => x.Number.StartsWith(prefix)).OrderByDescending(x => x.Id).Select(x => x.Number).FirstOrDefaultAsync(ct)
            : await db.Receivables.Where(x => x.Number.StartsWith(prefix)).OrderByDescending(x => x.Id).Select(x => x.Number).FirstOrDefaultAsync(ct);

        var next = 1;
        if (!string.IsNullOrEmpty(last))
        {
            var index = last.LastIndexOf('-');
            // Example: if the last number ends in "-007", the counter becomes 8. If the text after
            // the last hyphen is not an integer, the counter stays at 1.
            if (index >= 0 && int.TryParse(last[(index + 1)..], out var n)) next = n + 1;
        }

        // D3 pads to three digits, so 8 becomes "008". Past 999 the number simply grows to four
        // digits.
        return $"{prefix}{next:D3}";
    }
}
