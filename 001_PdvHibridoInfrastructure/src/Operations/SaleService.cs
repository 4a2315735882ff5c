/*
 * Runs the sale lifecycle against the database: checkout, partial returns, whole-sale
 * cancellation, and read-only lookups and listings. Each public method opens its own context from
 * the factory. The three writing operations do their checks and writes inside one transaction, so
 * a failure returned before the commit leaves nothing written. Checkout writes the sale, its
 * items, payments, stock movements, an optional fiado receivable and a drawer movement. Returns
 * and cancellation read those records back to restock, reduce the receivable and work out the cash
 * that goes out. Return stock movements also serve as the record of what was already returned,
 * which both the return quantity check and the cancellation block read.
 */
using Microsoft.EntityFrameworkCore;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Operations;
using PdvHibrido.Infrastructure.Persistence;

namespace PdvHibrido.Infrastructure.Operations;

/// <summary>
/// Keeps only the context factory; each method creates its own context and disposes it when the
/// method ends.
/// </summary>
public sealed class SaleService : ISaleService
{
    private readonly IDbContextFactory<PdvDbContext> _dbFactory;

    public SaleService(IDbContextFactory<PdvDbContext> dbFactory) => _dbFactory = dbFactory;

    /// <summary>
    /// Validates cart and payments, resolves configured payment methods, then checks drawer,
    /// customer and fiado limit before writing the sale and its records; it returns the reloaded
    /// sale on success or a failure message otherwise.
    /// </summary>
    public async Task<OpResult> CheckoutAsync(CheckoutRequest request, CancellationToken ct = default)
    {
        // These input checks run before any database access, so a bad request never opens a
        // context or transaction.
        if (request.Items.Count == 0)
        {
            return OpResult.Fail("Carrinho vazio. Adicione produtos antes de finalizar.");
        }

        if (request.Payments.Count == 0)
        {
            return OpResult.Fail("Informe ao menos um pagamento.");
        }

        if (request.DiscountAmount < 0)
        {
            return OpResult.Fail("Desconto invalido.");
        }

        // Every payment line must be strictly positive; a zero line is rejected, not skipped.
        foreach (var payment in request.Payments)
        {
            if (payment.Amount <= 0)
            {
                return OpResult.Fail("Valor de pagamento invalido.");
            }
        }

        // Context and transaction are disposed when the method exits, and an uncommitted
        // transaction rolls back on dispose. A failure returned after the first SaveChanges below
        // therefore also undoes the inserted sale row.
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // Validates each line that points at a configured payment method (must be active)
        // and snapshots its kind and name.
        var optionIds = request.Payments
            .Where(x => x.PaymentMethodId is > 0)
            .Select(x => x.PaymentMethodId!.Value)
            .Distinct()
            .ToList();

        // With no configured ids the query is skipped; the dictionary is reused further down to
        // look up each payment's fee percent.
        var options = optionIds.Count == 0
            ? new Dictionary<int, PaymentMethodOption>()
            : await db.PaymentMethods.AsNoTracking()
                      .Where(x => optionIds.Contains(x.Id))
                      .ToDictionaryAsync(x => x.Id, ct);

        var enrichedPayments = new List<PaymentLine>(request.Payments.Count);
        foreach (var line in request.Payments)
        {
            // A null or non-positive id marks a line not tied to a configured method; it is kept
            // as sent, with its own Method and MethodName.
            if (line.PaymentMethodId is > 0)
            {
                // An id with no stored row and an id whose row is inactive fail with the same
                // message.
                if (!options.TryGetValue(line.PaymentMethodId.Value, out var option) || !option.Active)
                {
                    return OpResult.Fail("Forma de pagamento invalida ou inativa.");
                }

                // Kind and name come from the stored option, not the request, so the fiado, cash
                // and change sums below see the configured kind.
                enrichedPayments.Add(new PaymentLine
                {
                    PaymentMethodId = option.Id,
                    Method = option.Kind,
                    MethodName = option.Name,
                    Amount = line.Amount,
                    ExternalReference = line.ExternalReference
                });
            }
            else
            {
                enrichedPayments.Add(line);
            }
        }

        // The request is rebuilt around the resolved lines so that every step below reads them
        // instead of the caller's originals.
        request = new CheckoutRequest
        {
            CashRegisterId = request.CashRegisterId,
            SellerUserId = request.SellerUserId,
            CustomerId = request.CustomerId,
            DiscountAmount = request.DiscountAmount,
            AllowCreditOverride = request.AllowCreditOverride,
            ComandaId = request.ComandaId,
            AllowSharedCash = request.AllowSharedCash,
            Items = request.Items,
            Payments = enrichedPayments
        };

        // A missing drawer and a drawer that is not Open give the same message.
        var cash = await db.CashRegisters.FirstOrDefaultAsync(x => x.Id == request.CashRegisterId, ct);
        if (cash is null || cash.Status != CashRegisterStatus.Open)
        {
            return OpResult.Fail("Nenhum caixa aberto. Abra o caixa para continuar.");
        }

        // A drawer owned by another user is accepted only when the request sets AllowSharedCash.
        if (cash.UserId != request.SellerUserId && !request.AllowSharedCash)
        {
            return OpResult.Fail("Caixa nao pertence ao vendedor.");
        }

        // Lines of the same product are merged: quantities are summed, while description, code,
        // unit price and weight flag are taken from the first line of the group.
        var merged = request.Items
            .GroupBy(x => x.ProductId)
            .Select(g => new CartLine
            {
                ProductId = g.Key,
                Description = g.First().Description,
                InternalCode = g.First().InternalCode,
                UnitPrice = g.First().UnitPrice,
                Quantity = g.Sum(x => x.Quantity),
                SoldByWeight = g.First().SoldByWeight
            })
            .ToList();

        // Validation runs on the merged lines, so it checks summed quantities rather than each
        // line as sent.
        foreach (var line in merged)
        {
            if (line.ProductId <= 0 || line.Quantity <= 0 || line.UnitPrice < 0)
            {
                return OpResult.Fail("Item de venda invalido.");
            }
        }

        // Each figure is rounded to cents, and the total floors at zero when the discount exceeds
        // the subtotal, e.g. subtotal 30.00 with discount 45.00 gives total 0.
        var subtotal = decimal.Round(merged.Sum(x => x.LineTotal), 2);
        var discount = decimal.Round(request.DiscountAmount, 2);
        var total = Math.Max(0m, decimal.Round(subtotal - discount, 2));
        var paymentTotal = decimal.Round(request.Payments.Sum(x => x.Amount), 2);

        // OnAccount lines are fiado, an amount owed rather than handed over, so they are split off
        // from what was really paid.
        var onAccount = decimal.Round(request.Payments.Where(x => x.Method == PaymentMethod.OnAccount).Sum(x => x.Amount), 2);
        var realPaid = decimal.Round(paymentTotal - onAccount, 2);

        // Every payment kind, fiado included, counts toward covering the total; the 0.0001 margin
        // absorbs decimal noise.
        if (paymentTotal + 0.0001m < total)
        {
            return OpResult.Fail("Pagamento insuficiente para finalizar a venda.");
        }

        // Fiado so cobre a parcela nao paga; sem pagamento real, fica tudo em aberto.
        var effectivePaid = Math.Max(0m, decimal.Round(total - onAccount, 2));
        // Examples: total 100 with cash 120 gives effectivePaid 100 and change 20; cash 60 plus
        // fiado 40 gives effectivePaid 60 and change 0; card 70 plus fiado 50 gives effectivePaid
        // 50 and change 20.
        var change = Math.Max(0m, decimal.Round(realPaid - effectivePaid, 2));

        var cashGiven = decimal.Round(request.Payments.Where(x => x.Method == PaymentMethod.Cash).Sum(x => x.Amount), 2);
        // Change must fit within the cash handed over; in the card 70 plus fiado 50 case cashGiven
        // is 0, so the change of 20 is rejected.
        if (change > cashGiven)
        {
            return OpResult.Fail("Troco maior que o valor recebido em dinheiro. Somente dinheiro pode passar do total.");
        }

        int? customerId = request.CustomerId;
        Customer? customer;
        // Without a customer id the sale goes to the customer whose Codigo is 1; checkout fails if
        // that row is missing.
        if (customerId is null or <= 0)
        {
            customer = await db.Customers.FirstOrDefaultAsync(x => x.Codigo == 1, ct);
            if (customer is null)
            {
                return OpResult.Fail("Consumidor Final nao encontrado.");
            }

            customerId = customer.Id;
        }
        else
        {
            customer = await db.Customers.FirstOrDefaultAsync(x => x.Id == customerId, ct);
            if (customer is null)
            {
                return OpResult.Fail("Cliente nao encontrado.");
            }
        }

        // Fiado exige cliente identificado e dentro do limite de credito.
        if (onAccount > 0)
        {
            // Both the IsConsumidorFinal flag and Codigo 1 block fiado, which covers the default
            // customer chosen above.
            if (customer.IsConsumidorFinal || customer.Codigo == 1)
            {
                return OpResult.Fail("Fiado exige cliente identificado (nao Consumidor Final).");
            }

            // Adds up the open amount of this customer's pending and partial receivables; the sum
            // is taken in memory after the amounts are loaded.
            var openTotal = (await db.Receivables
                .Where(x => x.CustomerId == customer.Id
                    && (x.Status == FinancialAccountStatus.Pending || x.Status == FinancialAccountStatus.Partial))
                .Select(x => x.OpenAmount)
                .ToListAsync(ct)).Sum();

            // Example: limit 500, open 420 and fiado 100 project 520, which exceeds the limit and
            // needs AllowCreditOverride. The override does not bypass a limit of zero or less.
            var projected = openTotal + onAccount;

            // Sem limite cadastrado nao ha fiado; acima do limite so com aprovacao de supervisor.
            if (customer.LimiteCredito <= 0)
            {
                return OpResult.Fail("Cliente sem limite de credito cadastrado.");
            }

            if (projected > customer.LimiteCredito + 0.0001m && !request.AllowCreditOverride)
            {
                return OpResult.Fail(
                    $"Limite de credito excedido. Aberto {openTotal:C} + fiado {onAccount:C} > limite {customer.LimiteCredito:C}. Solicite supervisor.");
            }
        }

        // The number is derived from sale rows already stored; the format is built in
        // NextSaleNumberAsync.
        var saleNumber = await NextSaleNumberAsync(db, ct);
        // One timestamp is shared by the sale, stock movements, payments, receivable, drawer entry
        // and comanda closing.
        var now = DateTimeOffset.Now;

        // A comanda is optional; when an id is given it must exist and still be open, and it is
        // loaded with its items.
        Comanda? comanda = null;
        if (request.ComandaId is int comandaId && comandaId > 0)
        {
            comanda = await db.Comandas.Include(x => x.Items)
                .FirstOrDefaultAsync(x => x.Id == comandaId, ct);

            if (comanda is null || comanda.Status != ComandaStatus.Open)
            {
                return OpResult.Fail("Comanda invalida ou ja fechada.");
            }
        }

        var sale = new Sale
        {
            CashRegisterId = cash.Id,
            SaleNumber = saleNumber,
            SellerUserId = request.SellerUserId,
            CustomerId = customerId,
            ComandaId = comanda?.Id,
            SoldAt = now,
            SubtotalAmount = subtotal,
            DiscountAmount = discount,
            TotalAmount = total,
            PaymentTotal = paymentTotal,
            ChangeAmount = change,
            Status = SaleStatus.Finalized
        };

        db.Sales.Add(sale);
        // Saved here so that sale.Id exists for the items, movements, payments, receivable and
        // drawer entry below; the rows stay uncommitted until the commit.
        await db.SaveChangesAsync(ct);

        foreach (var line in merged)
        {
            // A missing product fails the whole checkout, and the sale row saved above is rolled
            // back with the transaction.
            var product = await db.Products.FirstOrDefaultAsync(x => x.Id == line.ProductId, ct);
            if (product is null)
            {
                return OpResult.Fail($"Produto {line.ProductId} nao encontrado.");
            }

            var qty = decimal.Round(line.Quantity, 3);

            // Quantity must be a multiple of SaleMultiple when one is set, within 0.0001: a
            // multiple of 0.5 accepts 1.5 but rejects 1.25, which leaves a remainder of 0.25.
            if (product.SaleMultiple > 0 && qty % product.SaleMultiple > 0.0001m)
            {
                return OpResult.Fail($"{product.Description}: venda apenas em multiplos de {product.SaleMultiple:0.###}.");
            }

            // The price comes from the cart line rounded to cents, not from the product; the item
            // total is that price times the three-decimal quantity, rounded to cents.
            var unit = decimal.Round(line.UnitPrice, 2);

            var saleItem = new SaleItem
            {
                SaleId = sale.Id,
                ProductId = product.Id,
                Quantity = qty,
                UnitPrice = unit,
                DiscountAmount = 0,
                TotalAmount = decimal.Round(unit * qty, 2)
            };

            db.SaleItems.Add(saleItem);

            // Only stock-tracked products change stock and get a Sale movement recording the
            // quantities before and after.
            if (product.TracksStock)
            {
                var previous = product.StockQuantity;
                var current = decimal.Round(previous - qty, 3);
                product.StockQuantity = current;
                product.UpdatedAt = now;

                db.StockMovements.Add(new StockMovement
                {
                    ProductId = product.Id,
                    UserId = request.SellerUserId,
                    MovementType = StockMovementType.Sale,
                    Quantity = qty,
                    PreviousStock = previous,
                    CurrentStock = current,
                    Observation = $"Venda {saleNumber}",
                    ReferenceSaleId = sale.Id,
                    CreatedAt = now
                });
            }
        }

        // The fee comes from the configured payment method and is captured per payment.
        foreach (var payment in request.Payments)
        {
            // A fee applies only to lines bound to a configured method whose kind
            // PaymentMethodRules.AllowsFee accepts; other lines store 0. Example: 200.00 at 2.5
            // percent gives a fee of 5.00.
            var amount = decimal.Round(payment.Amount, 2);
            var feePercent = payment.PaymentMethodId is int pid
                && options.TryGetValue(pid, out var feeOption)
                && PaymentMethodRules.AllowsFee(feeOption.Kind)
                    ? feeOption.FeePercent
                    : 0m;

            // MethodName falls back to the enum label for lines without a configured method;
            // ExternalReference is trimmed and cut to 80 characters, and a blank value becomes
            // null.
            db.Payments.Add(new Payment
            {
                SaleId = sale.Id,
                Method = payment.Method,
                Amount = amount,
                PaidAt = now,
                PaymentMethodId = payment.PaymentMethodId,
                MethodName = payment.MethodName
                    ?? PdvHibrido.Core.Enums.EnumLabels.Payment(payment.Method),
                FeePercent = feePercent,
                FeeAmount = decimal.Round(amount * feePercent / 100m, 2),
                ExternalReference = string.IsNullOrWhiteSpace(payment.ExternalReference)
                    ? null
                    : payment.ExternalReference.Trim()[..Math.Min(80, payment.ExternalReference.Trim().Length)]
            });
        }

        if (onAccount > 0)
        {
            // The due date uses the customer's payment term, or 30 days when that term is zero or
            // less.
            var termDays = customer.PaymentTermDays > 0 ? customer.PaymentTermDays : 30;
            // One receivable holds the whole fiado of the sale; ReturnAsync and CancelAsync find
            // it again by SaleId.
            db.Receivables.Add(new Receivable
            {
                Number = await NextReceivableNumberAsync(db, ct),
                CustomerId = customer.Id,
                SaleId = sale.Id,
                Description = $"Fiado venda {saleNumber}",
                IssueDate = now,
                DueDate = now.AddDays(termDays),
                OriginalAmount = onAccount,
                OpenAmount = onAccount,
                Status = FinancialAccountStatus.Pending,
                ExpectedMethod = PaymentMethod.OnAccount,
                Notes = $"Venda {saleNumber}",
                CreatedAt = now,
                UpdatedAt = now
            });
        }

        // The drawer entry is the total minus fiado, so change is left out: total 100 paid with
        // cash 120 records 100, and total 100 with fiado 40 records 60.
        db.CashMovements.Add(new CashMovement
        {
            CashRegisterId = cash.Id,
            UserId = request.SellerUserId,
            Type = CashMovementType.Sale,
            Amount = total - onAccount,
            Description = onAccount > 0 ? $"Venda {saleNumber} (fiado {onAccount:0.00})" : $"Venda {saleNumber}",
            ReferenceId = sale.Id,
            CreatedAt = now
        });

        // Closing the comanda links it to this sale and overwrites its discount with the checkout
        // discount.
        if (comanda is not null)
        {
            comanda.Status = ComandaStatus.Closed;
            comanda.SaleId = sale.Id;
            comanda.ClosedAt = now;
            comanda.ClosedByUserId = request.SellerUserId;

            if (comanda.DiscountAmount != discount)
            {
                comanda.DiscountAmount = discount;
            }
        }

        // The second save writes the items, stock, payments, receivable, drawer entry and comanda;
        // the commit then makes the whole sale visible at once.
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        // Reloaded without tracking so the caller receives the stored items and payments with
        // their generated ids.
        var created = await db.Sales
            .AsNoTracking()
            .Include(x => x.Items)
            .Include(x => x.Payments)
            .FirstAsync(x => x.Id == sale.Id, ct);

        return OpResult.Ok("Venda finalizada.", created);
    }

    /// <summary>
    /// Returns part of a sale. It checks quantities against what was sold and already returned,
    /// restocks, and applies the refund first to the open fiado and then as cash from an open
    /// drawer, reporting whatever is left.
    /// </summary>
    public async Task<OpResult> ReturnAsync(SaleReturnRequest request, CancellationToken ct = default)
    {
        // Lines with zero or negative quantity are dropped rather than rejected; the request fails
        // only when no positive line remains.
        var lines = request.Items.Where(x => x.Quantity > 0).ToList();
        if (lines.Count == 0)
        {
            return OpResult.Fail("Informe os itens a devolver.");
        }

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // The reason must exist, be active and be of the Return kind; its name and id are written
        // into each stock movement.
        var reason = await db.StockReasons.FirstOrDefaultAsync(
            x => x.Id == request.ReasonId && x.Active && x.Kind == StockReasonKind.Return, ct);
        if (reason is null)
        {
            return OpResult.Fail("Motivo de devolucao invalido.");
        }

        var sale = await db.Sales
            .Include(x => x.Items)
            .Include(x => x.Payments)
            .FirstOrDefaultAsync(x => x.Id == request.SaleId, ct);

        // Only Finalized sales take returns; items and payments are loaded for the per-item checks
        // and the SaleRefunds helpers.
        if (sale is null || sale.Status != SaleStatus.Finalized)
        {
            return OpResult.Fail("Venda nao encontrada ou nao finalizada.");
        }

        // Starting quantities come from earlier return movements, and the map is updated in the
        // loop so two lines for the same item in one request add up.
        var returned = await ReturnedBySaleItemAsync(db, sale, ct);
        var now = DateTimeOffset.Now;
        var refundTotal = 0m;

        foreach (var line in lines)
        {
            var saleItem = sale.Items.FirstOrDefault(x => x.Id == line.SaleItemId);
            if (saleItem is null)
            {
                return OpResult.Fail("Item da venda nao encontrado.");
            }

            var qty = decimal.Round(line.Quantity, 3);
            var already = returned.GetValueOrDefault(saleItem.Id);
            // Example: sold 5 and already returned 3, a request for 3 makes 6 and fails, while a
            // request for 2 reaches exactly 5 and passes.
            if (already + qty > saleItem.Quantity + 0.0001m)
            {
                return OpResult.Fail(
                    $"Quantidade a devolver excede o disponivel (vendido {saleItem.Quantity:0.###}, ja devolvido {already:0.###}).");
            }

            returned[saleItem.Id] = already + qty;

            var product = await db.Products.FirstOrDefaultAsync(x => x.Id == saleItem.ProductId, ct);
            if (product is null)
            {
                return OpResult.Fail("Produto nao encontrado.");
            }

            // The Return movement written here is what ReturnedBySaleItemAsync and
            // CancelBlockedReasonAsync read later.
            if (product.TracksStock)
            {
                var previous = product.StockQuantity;
                var current = decimal.Round(previous + qty, 3);
                product.StockQuantity = current;
                product.UpdatedAt = now;

                db.StockMovements.Add(new StockMovement
                {
                    ProductId = product.Id,
                    UserId = request.UserId,
                    MovementType = StockMovementType.Return,
                    Quantity = qty,
                    PreviousStock = previous,
                    CurrentStock = current,
                    Observation = $"{reason.Name} — {sale.SaleNumber}"
                        + (string.IsNullOrWhiteSpace(request.Notes) ? "" : ": " + request.Notes.Trim()),
                    ReasonId = reason.Id,
                    ReferenceSaleId = sale.Id,
                    CreatedAt = now
                });
            }

            // SaleRefunds computes each item's refund from the sale and the returned quantity; the
            // sum is rounded to cents after the loop.
            refundTotal += SaleRefunds.ItemRefund(sale, saleItem, qty);
        }

        refundTotal = decimal.Round(refundTotal, 2);

        // Waterfall: abate open fiado first, then pay what is left as cash from an open drawer.
        var remaining = refundTotal;
        var fiadoAbated = 0m;
        // Only a receivable that is still pending or partially paid is reduced; a paid or
        // cancelled one is left as is.
        var receivable = await db.Receivables.FirstOrDefaultAsync(
            x => x.SaleId == sale.Id && (x.Status == FinancialAccountStatus.Pending
                || x.Status == FinancialAccountStatus.Partial), ct);

        if (receivable is not null && remaining > 0)
        {
            // Taking the smaller of the open balance and the refund keeps the open amount from
            // going below zero.
            fiadoAbated = Math.Min(receivable.OpenAmount, remaining);
            receivable.OpenAmount = decimal.Round(receivable.OpenAmount - fiadoAbated, 2);
            if (receivable.OpenAmount <= 0)
            {
                receivable.OpenAmount = 0;
                // At zero the receivable becomes Cancelled when this abatement alone covers the
                // original amount, otherwise Paid. Example: original 100 with 30 open and a refund
                // of 50 abates 30, ends Paid and leaves 20 for cash; original 100 fully open with
                // a refund of 100 ends Cancelled.
                receivable.Status = receivable.OriginalAmount - fiadoAbated <= 0
                    ? FinancialAccountStatus.Cancelled
                    : FinancialAccountStatus.Paid;
            }
            else
            {
                receivable.Status = FinancialAccountStatus.Partial;
            }

            receivable.UpdatedAt = now;
            remaining = decimal.Round(remaining - fiadoAbated, 2);
        }

        decimal cashFromRegister = 0m;
        decimal cashUnregistered = 0m;

        if (remaining > 0)
        {
            // Cash refunds are limited to the cash the sale kept (net of change) minus what was
            // already refunded; whatever is left must be refunded elsewhere.
            var refunded = await db.CashMovements
                .Where(x => x.ReferenceId == sale.Id && x.Type == CashMovementType.Withdrawal)
                .Select(x => x.Amount)
                .ToListAsync(ct);

            // Earlier cash refunds are the Withdrawal movements that reference this sale. Example:
            // cash kept 80, 50 refunded before and 40 remaining give a payout of 30, with 10 left
            // for elsewhere.
            var cashAvailable = Math.Max(0m, SaleRefunds.CashKept(sale) - refunded.Sum());
            var cashAmount = Math.Min(remaining, cashAvailable);

            if (cashAmount > 0)
            {
                // The drawer named in the request is tried first and the sale's own drawer second;
                // either must be open.
                var register = await FindOpenRegisterAsync(db, request.CashRegisterId, ct)
                    ?? await FindOpenRegisterAsync(db, sale.CashRegisterId, ct);

                // Without an open drawer the cash is still counted as refunded but reported as
                // CashUnregistered, and no movement is written.
                if (register is not null)
                {
                    db.CashMovements.Add(new CashMovement
                    {
                        CashRegisterId = register.Id,
                        UserId = request.UserId,
                        Type = CashMovementType.Withdrawal,
                        Amount = cashAmount,
                        Description = $"Devolucao {sale.SaleNumber}",
                        ReferenceId = sale.Id,
                        CreatedAt = now
                    });
                    cashFromRegister = cashAmount;
                }
                else
                {
                    cashUnregistered = cashAmount;
                }

                // Remaining drops by the cash amount in both branches; what is left becomes
                // ToRefundElsewhere.
                remaining = decimal.Round(remaining - cashAmount, 2);
            }
        }

        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        var summary = new SaleRefundResult
        {
            Total = refundTotal,
            FiadoAbated = fiadoAbated,
            CashFromRegister = cashFromRegister,
            CashUnregistered = cashUnregistered,
            ToRefundElsewhere = remaining
        };

        return OpResult.Ok("Devolucao registrada. Estoque estornado.", summary);
    }

    /// <summary>
    /// Cancels a whole sale: restocks every item, clears any fiado and marks its drawer movement.
    /// Only for a finished sale that nothing downstream depends on.
    /// </summary>
    public async Task<OpResult> CancelAsync(SaleCancelRequest request, CancellationToken ct = default)
    {
        // A null reason counts as empty; at least three characters are required after trimming.
        var reasonText = (request.Reason ?? string.Empty).Trim();
        if (reasonText.Length < 3)
        {
            return OpResult.Fail("Informe o motivo do cancelamento.");
        }

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        var sale = await db.Sales
            .Include(x => x.Items)
            .Include(x => x.Payments)
            .FirstOrDefaultAsync(x => x.Id == request.SaleId, ct);

        if (sale is null)
        {
            return OpResult.Fail("Venda nao encontrada.");
        }

        // These are the same checks GetReturnInfoAsync reports, run here inside the transaction
        // against the loaded sale.
        var blocked = await CancelBlockedReasonAsync(db, sale, ct);
        if (blocked is not null)
        {
            return OpResult.Fail(blocked);
        }

        var now = DateTimeOffset.Now;
        // The reason is cut to 200 characters before it goes into the movements, the receivable
        // notes and the sale.
        var note = reasonText.Length > 200 ? reasonText[..200] : reasonText;

        // Each item puts its full sold quantity back in stock; a missing or untracked product is
        // skipped rather than failing. The movement type is Cancellation, so it is not counted as
        // a return.
        foreach (var item in sale.Items)
        {
            var product = await db.Products.FirstOrDefaultAsync(x => x.Id == item.ProductId, ct);
            if (product is not null && product.TracksStock)
            {
                var previous = product.StockQuantity;
                var current = decimal.Round(previous + item.Quantity, 3);
                product.StockQuantity = current;
                product.UpdatedAt = now;

                db.StockMovements.Add(new StockMovement
                {
                    ProductId = product.Id,
                    UserId = request.UserId,
                    MovementType = StockMovementType.Cancellation,
                    Quantity = item.Quantity,
                    PreviousStock = previous,
                    CurrentStock = current,
                    Observation = $"Cancelamento {sale.SaleNumber}: {note}",
                    ReferenceSaleId = sale.Id,
                    CreatedAt = now
                });
            }
        }

        // Un-does the sale's own financial footprint.
        decimal fiado = 0m;
        // After CancelBlockedReasonAsync has passed, the open amount of any non-cancelled
        // receivable is not below its original amount.
        var receivable = await db.Receivables.FirstOrDefaultAsync(
            x => x.SaleId == sale.Id && x.Status != FinancialAccountStatus.Cancelled, ct);
        if (receivable is not null)
        {
            fiado = receivable.OpenAmount;
            receivable.OpenAmount = 0;
            receivable.Status = FinancialAccountStatus.Cancelled;
            // The reason is appended after a separator; trimming spaces and pipes removes the
            // leading separator when the notes were empty or null.
            receivable.Notes = (receivable.Notes + " | Venda cancelada: " + note).Trim(' ', '|');
            receivable.UpdatedAt = now;
        }

        // The drawer's Sale entry keeps its amount and is only relabeled; the suffix check stops
        // the label from being added twice.
        var movement = await db.CashMovements.FirstOrDefaultAsync(
            x => x.ReferenceId == sale.Id && x.Type == CashMovementType.Sale, ct);
        if (movement is not null && !((movement.Description ?? "").EndsWith("(cancelada)")))
        {
            movement.Description = movement.Description + " (cancelada)";
        }

        sale.Status = SaleStatus.Cancelled;
        sale.CancelledAt = now;
        sale.CancelledByUserId = request.UserId;
        sale.CancelReason = note;

        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        // The summary takes its cash figures from SaleRefunds.CashKept and
        // SaleRefunds.PaidElsewhere; no Withdrawal movement is written here for that cash.
        var summary = new SaleRefundResult
        {
            Total = sale.TotalAmount,
            FiadoAbated = fiado,
            CashFromRegister = SaleRefunds.CashKept(sale),
            ToRefundElsewhere = SaleRefunds.PaidElsewhere(sale)
        };

        return OpResult.Ok("Venda cancelada. Estoque estornado.", summary);
    }

    /// <summary>
    /// Builds the view a return needs: the untracked sale with products, categories, payments,
    /// seller and customer, the quantity already returned per item, and whether cancellation is
    /// allowed. Returns null when the sale does not exist.
    /// </summary>
    public async Task<SaleReturnInfo?> GetReturnInfoAsync(int saleId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        var sale = await db.Sales
            .AsNoTracking()
            .Include(x => x.Items).ThenInclude(i => i.Product).ThenInclude(p => p.Category)
            .Include(x => x.Payments)
            .Include(x => x.Seller)
            .Include(x => x.Customer)
            .FirstOrDefaultAsync(x => x.Id == saleId, ct);

        if (sale is null)
        {
            return null;
        }

        var returned = await ReturnedBySaleItemAsync(db, sale, ct);
        var blocked = await CancelBlockedReasonAsync(db, sale, ct);
        return new SaleReturnInfo
        {
            Sale = sale,
            Returned = returned,
            CanCancel = blocked is null,
            CancelBlockedReason = blocked
        };
    }

    public async Task<Sale?> FindByNumberAsync(string saleNumber, CancellationToken ct = default)
    {
        // Input is trimmed and upper-cased to match the upper-case numbers built by
        // NextSaleNumberAsync; blank input returns null without opening a context.
        var term = (saleNumber ?? string.Empty).Trim().ToUpperInvariant();
        if (term.Length == 0)
        {
            return null;
        }

        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        var query = db.Sales
            .AsNoTracking()
            .Include(x => x.Items)
            .Include(x => x.Payments)
            .Include(x => x.Seller)
            .Include(x => x.Customer);

        // Exact match first, then the most recent sale whose number ends with the term.
        var exact = await query.FirstOrDefaultAsync(x => x.SaleNumber == term, ct);
        // The suffix search lets a short entry such as 0042 find a number ending in -0042; because
        // the counter restarts daily several sales can match, and the highest Id wins.
        return exact ?? await query
            .Where(x => x.SaleNumber.EndsWith(term))
            .OrderByDescending(x => x.Id)
            .FirstOrDefaultAsync(ct);
    }

    // Cancellation only covers an uneventful sale: nothing returned yet, the drawer still open
    // and the fiado untouched. Any of those mean the sale already lived its consequences.
    private static async Task<string?> CancelBlockedReasonAsync(
        PdvDbContext db, Sale sale, CancellationToken ct)
    {
        // Checks run in this order and the first one that applies supplies the message; null means
        // the sale may be cancelled.
        if (sale.Status == SaleStatus.Cancelled)
        {
            return "Esta venda ja foi cancelada.";
        }

        if (sale.Status != SaleStatus.Finalized)
        {
            return "Apenas vendas finalizadas podem ser canceladas.";
        }

        // Cancellation restocks the full sold quantities, so a prior return would put those units
        // back a second time.
        var hasReturn = await db.StockMovements.AnyAsync(
            x => x.ReferenceSaleId == sale.Id && x.MovementType == StockMovementType.Return, ct);
        if (hasReturn)
        {
            return "A venda ja tem itens devolvidos. Use a devolucao para os itens restantes.";
        }

        // A sale without a drawer id skips this check; otherwise the drawer must still be open.
        if (sale.CashRegisterId is int cashId
            && !await db.CashRegisters.AnyAsync(x => x.Id == cashId && x.Status == CashRegisterStatus.Open, ct))
        {
            return "O caixa desta venda ja foi fechado. Use a devolucao.";
        }

        var receivable = await db.Receivables.AsNoTracking().FirstOrDefaultAsync(
            x => x.SaleId == sale.Id && x.Status != FinancialAccountStatus.Cancelled, ct);
        // An open amount below the original means part of the fiado has already been settled.
        if (receivable is not null && receivable.OpenAmount < receivable.OriginalAmount)
        {
            return "O fiado desta venda ja teve pagamento. Use a devolucao.";
        }

        return null;
    }

    /// <summary>
    /// Quantity already returned per source sale item, reconstructed from the return
    /// stock movements of the sale so double returns are blocked.
    /// </summary>
    private static async Task<Dictionary<int, decimal>> ReturnedBySaleItemAsync(
        PdvDbContext db, Sale sale, CancellationToken ct)
    {
        // Movements record the product, not the sale item, so the figure per item has to be
        // rebuilt.
        var returns = await db.StockMovements
            .AsNoTracking()
            .Where(x => x.ReferenceSaleId == sale.Id && x.MovementType == StockMovementType.Return)
            .Select(x => new { x.ProductId, x.Quantity })
            .ToListAsync(ct);

        var byProduct = returns.GroupBy(x => x.ProductId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity));

        // Allocate per product line at most its own quantity.
        var result = new Dictionary<int, decimal>();
        // Returned units are allocated to items in Id order, each up to its sold quantity, and any
        // excess carries over to the next item of the same product. Example: items 5 and 7 of
        // product 9 with quantities 2 and 3, and 4 units returned, give 2 to item 5 and 2 to item
        // 7.
        foreach (var item in sale.Items.OrderBy(x => x.Id))
        {
            var available = byProduct.GetValueOrDefault(item.ProductId);
            var applied = Math.Min(available, item.Quantity);
            result[item.Id] = applied;
            byProduct[item.ProductId] = available - applied;
        }

        return result;
    }

    /// <summary>
    /// Returns an already completed null task when no id is given, so two lookups can be chained
    /// with ??.
    /// </summary>
    private static Task<CashRegister?> FindOpenRegisterAsync(PdvDbContext db, int? id, CancellationToken ct)
    {
        if (id is int cashId)
        {
            return db.CashRegisters.FirstOrDefaultAsync(x => x.Id == cashId && x.Status == CashRegisterStatus.Open, ct);
        }

        return Task.FromResult<CashRegister?>(null);
    }

    public async Task<IReadOnlyList<Sale>> ListAsync(
        DateTimeOffset? from = null,
        DateTimeOffset? to = null,
        int? sellerId = null,
        int take = 100,
        CancellationToken ct = default)
    {
        // Date bounds are compared in memory; the end bound is midnight after the "to" day,
        // in its own offset.
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // A take of zero or less means 100 and larger values are capped at 500, so take 1000
        // returns at most 500 sales.
        var limit = take <= 0 ? 100 : Math.Min(take, 500);

        var query = db.Sales.AsNoTracking();
        if (sellerId.HasValue)
        {
            var sid = sellerId.Value;
            query = query.Where(x => x.SellerUserId == sid);
        }

        if (from is not null || to is not null)
        {
            var start = from ?? DateTimeOffset.MinValue;
            // The end bound is exclusive: a to of 15:30 at offset -03:00 becomes midnight of the
            // next day at -03:00, so the whole day is included; from is used as given.
            var end = to is not null
                ? new DateTimeOffset(to.Value.Year, to.Value.Month, to.Value.Day, 0, 0, 0, to.Value.Offset).AddDays(1)
                : DateTimeOffset.MaxValue;

            // Candidates are all sales passing the seller filter; the matching ids go back through
            // Contains so includes, ordering and Take still run in the database.
            var candidates = await query.Select(x => new { x.Id, x.SoldAt }).ToListAsync(ct);
            var ids = candidates
                .Where(x => x.SoldAt >= start && x.SoldAt < end)
                .Select(x => x.Id).ToList();
            query = query.Where(x => ids.Contains(x.Id));
        }

        return await query
            .Include(x => x.Items)
            .Include(x => x.Payments)
            .Include(x => x.Seller)
            .Include(x => x.Customer)
            .OrderByDescending(x => x.Id)
            .Take(limit)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Loads one untracked sale by id with item products, payments, seller and customer; null when
    /// absent.
    /// </summary>
    public async Task<Sale?> GetAsync(int id, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.Sales
            .AsNoTracking()
            .Include(x => x.Items).ThenInclude(i => i.Product)
            .Include(x => x.Payments)
            .Include(x => x.Seller)
            .Include(x => x.Customer)
            .FirstOrDefaultAsync(x => x.Id == id, ct);
    }

    // Ignores query filters: the sale number is a single sequence shared by all sales.
    private static async Task<string> NextSaleNumberAsync(PdvDbContext db, CancellationToken ct)
    {
        // The prefix is V, the local date as yyyyMMdd and a dash, so the counter restarts at 1
        // each day.
        var prefix = $"V{DateTime.Now:yyyyMMdd}-";

        // The sale with the greatest Id on the day's prefix holds the latest number.
        var last = await db.Sales
            .IgnoreQueryFilters()
            .Where(x => x.SaleNumber.StartsWith(prefix))
            .OrderByDescending(x => x.Id)
            .Select(x => x.SaleNumber)
            .FirstOrDefaultAsync(ct);

        // The counter is the text after the last dash plus one, or 1 when no number exists yet or
        // it does not parse; D4 pads to four digits, so a last suffix of 0041 gives 0042.
        var next = 1;
        if (!string.IsNullOrEmpty(last))
        {
            var dash = last.LastIndexOf('-');
            if (dash >= 0 && int.TryParse(last[(dash + 1)..], out var parsed))
            {
                next = parsed + 1;
            }
        }

        return $"{prefix}{next:D4}";
    }

    /// <summary>
    /// Uses the same scheme as sale numbers with a CR prefix; unlike NextSaleNumberAsync, it keeps
    /// the context's query filters.
    /// </summary>
    private static async Task<string> NextReceivableNumberAsync(PdvDbContext db, CancellationToken ct)
    {
        var prefix = $"CR{DateTime.Now:yyyyMMdd}-";

        var last = await db.Receivables
            .Where(x => x.Number.StartsWith(prefix))
            .OrderByDescending(x => x.Id)
            .Select(x => x.Number)
            .FirstOrDefaultAsync(ct);

        var next = 1;
        if (!string.IsNullOrEmpty(last))
        {
            var dash = last.LastIndexOf('-');
            if (dash >= 0 && int.TryParse(last[(dash + 1)..], out var parsed))
            {
                next = parsed + 1;
            }
        }

        return $"{prefix}{next:D4}";
    }
}
