/*
 * Keeps open tabs ("comandas") in the database: opening them under a normalized or auto-assigned
 * display number, adding, changing and voiding item lines, merging one open tab into another, and
 * ending a tab as cancelled or closed against a sale. Each public method creates and disposes its
 * own context from the factory, so no entity or change tracking is shared between calls, and the
 * read methods return detached snapshots. Lines are never deleted; setting VoidedAt removes them
 * from merges, totals and carts. Unit prices come from the pricing service only when a line is
 * added, and the stored price is then copied as is into merged lines and cart lines.
 */
using Microsoft.EntityFrameworkCore;
using PdvHibrido.Core.Comandas;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Operations;
using PdvHibrido.Core.Settings;
using PdvHibrido.Infrastructure.Persistence;

namespace PdvHibrido.Infrastructure.Comandas;

public sealed class ComandaService : IComandaService
{
    /// <summary>
    /// Each operation takes a short-lived context from this factory instead of holding one, so a
    /// failed or cancelled call leaves no tracked state behind for the next one.
    /// </summary>
    private readonly IDbContextFactory<PdvDbContext> _dbFactory;
    private readonly IPricingService _pricing;

    public ComandaService(IDbContextFactory<PdvDbContext> dbFactory, IPricingService pricing)
    {
        _dbFactory = dbFactory;
        _pricing = pricing;
    }

    public async Task<IReadOnlyList<Comanda>> ListOpenAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.Comandas.AsNoTracking()
            .Include(x => x.Customer)
            .Include(x => x.Items)
            .Where(x => x.Status == ComandaStatus.Open)
            .OrderBy(x => x.DisplayNumber)
            .ToListAsync(ct);
    }

    public async Task<IReadOnlyList<Comanda>> ListRecentAsync(int take = 50, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.Comandas.AsNoTracking()
            .Include(x => x.Customer)
            .Include(x => x.Items)
            .OrderByDescending(x => x.Id)
            .Take(take)
            .ToListAsync(ct);
    }

    public async Task<Comanda?> GetAsync(int id, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.Comandas.AsNoTracking()
            .Include(x => x.Customer)
            .Include(x => x.Items)
            .FirstOrDefaultAsync(x => x.Id == id, ct);
    }

    /// <summary>
    /// Normalizes the typed number the same way OpenAsync does, so "12" and "0012" both find the
    /// open tab stored as "012".
    /// </summary>
    public async Task<Comanda?> FindOpenByNumberAsync(string displayNumber, CancellationToken ct = default)
    {
        var normalized = NormalizeNumber(displayNumber);
        if (string.IsNullOrWhiteSpace(normalized))
            return null;

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.Comandas.AsNoTracking()
            .Include(x => x.Items)
            .FirstOrDefaultAsync(x => x.Status == ComandaStatus.Open && x.DisplayNumber == normalized, ct);
    }

    /// <summary>
    /// Fails on a user id of zero or below, an invalid number, or a number already used by an open
    /// tab. A number can be reused once its earlier tab is no longer Open.
    /// </summary>
    public async Task<OpResult> OpenAsync(OpenComandaRequest request, CancellationToken ct = default)
    {
        if (request.OpenedByUserId <= 0)
            return OpResult.Fail("Usuario invalido.");

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // A blank request number takes the lowest free number. Any other input goes through
        // NormalizeNumber, so "mesa 7" becomes "007".
        var number = string.IsNullOrWhiteSpace(request.DisplayNumber)
            ? await NextDisplayNumberAsync(db, ct)
            : NormalizeNumber(request.DisplayNumber);

        if (string.IsNullOrWhiteSpace(number))
            return OpResult.Fail("Numero da comanda invalido.");

        // Uniqueness is only enforced among Open tabs. Closed, cancelled and merged tabs keep
        // their numbers without blocking new ones.
        var openExists = await db.Comandas.AnyAsync(
            x => x.Status == ComandaStatus.Open && x.DisplayNumber == number,
            ct);
        if (openExists)
            return OpResult.Fail("Ja existe comanda aberta com o numero " + number + ".");

        // The customer lookup runs only for a positive id. Null, zero or a negative id means no
        // customer and is stored as null below.
        if (request.CustomerId is { } cid && cid > 0 && !await db.Customers.AnyAsync(x => x.Id == cid, ct))
            return OpResult.Fail("Cliente invalido.");

        var entity = new Comanda
        {
            DisplayNumber = number,
            Kind = request.Kind,
            Label = NullIfEmpty(request.Label),
            CustomerId = request.CustomerId is > 0 ? request.CustomerId : null,
            Notes = NullIfEmpty(request.Notes),
            OpenedByUserId = request.OpenedByUserId,
            OpenedAt = DateTimeOffset.Now,
            Status = ComandaStatus.Open,
            Barcode = number
        };

        db.Comandas.Add(entity);
        await db.SaveChangesAsync(ct);
        return OpResult.Ok("Comanda " + number + " aberta.", entity);
    }

    /// <summary>
    /// Rejects a quantity of zero or below, a tab that is missing or not Open, and products that
    /// are inactive or not sellable.
    /// </summary>
    public async Task<OpResult> AddItemAsync(
        int comandaId,
        int productId,
        decimal quantity,
        int userId,
        CancellationToken ct = default)
    {
        if (quantity <= 0m)
            return OpResult.Fail("Quantidade invalida.");

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var comanda = await db.Comandas.Include(x => x.Items).FirstOrDefaultAsync(x => x.Id == comandaId, ct);
        if (comanda is null || comanda.Status != ComandaStatus.Open)
            return OpResult.Fail("Comanda nao encontrada ou nao esta aberta.");

        var product = await db.Products.FirstOrDefaultAsync(x => x.Id == productId && x.Active && x.IsSellable, ct);
        if (product is null)
            return OpResult.Fail("Produto nao encontrado ou nao vendavel.");

        // Rounded to three decimals to match the scale used for every stored quantity in this
        // class.
        quantity = decimal.Round(quantity, 3);

        // Items sold by weight always get their own line. Any other product is folded into its
        // existing non-voided line on the same tab.
        if (!product.SoldByWeight)
        {
            var existing = comanda.Items.FirstOrDefault(x => x.ProductId == productId && x.VoidedAt == null);
            if (existing is not null)
            {
                existing.Quantity = decimal.Round(existing.Quantity + quantity, 3);
                // The whole merged line is repriced at the quote for the merged total.
                existing.UnitPrice = (await _pricing.GetUnitPriceAsync(productId, existing.Quantity, ct)).UnitPrice;
                await db.SaveChangesAsync(ct);
                return OpResult.Ok("Item atualizado na comanda.");
            }
        }

        // A new line is priced for its own quantity.
        var quote = await _pricing.GetUnitPriceAsync(productId, quantity, ct);
        db.ComandaItems.Add(new ComandaItem
        {
            ComandaId = comandaId,
            ProductId = productId,
            Description = product.Description,
            InternalCode = product.InternalCode,
            Quantity = quantity,
            UnitPrice = quote.UnitPrice,
            SoldByWeight = product.SoldByWeight,
            AddedByUserId = userId,
            AddedAt = DateTimeOffset.Now
        });
        await db.SaveChangesAsync(ct);
        return OpResult.Ok("Item adicionado.");
    }

    /// <summary>
    /// Replaces the line quantity but keeps the unit price quoted when the line was added, so any
    /// quantity-based price tier is not re-evaluated here.
    /// </summary>
    public async Task<OpResult> SetItemQuantityAsync(int itemId, decimal quantity, int userId, CancellationToken ct = default)
    {
        if (quantity <= 0m)
            return OpResult.Fail("Quantidade invalida.");

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var item = await db.ComandaItems.Include(x => x.Comanda).FirstOrDefaultAsync(x => x.Id == itemId, ct);
        // Voided lines are reported as not found, which makes them immutable once voided.
        if (item is null || item.VoidedAt is not null)
            return OpResult.Fail("Item nao encontrado.");
        if (item.Comanda?.Status != ComandaStatus.Open)
            return OpResult.Fail("Comanda nao esta aberta.");

        item.Quantity = decimal.Round(quantity, 3);
        await db.SaveChangesAsync(ct);
        return OpResult.Ok("Quantidade atualizada.");
    }

    /// <summary>
    /// Voiding only stamps VoidedAt. The row stays in the database, and the tab must still be Open.
    /// </summary>
    public async Task<OpResult> VoidItemAsync(int itemId, int userId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var item = await db.ComandaItems.Include(x => x.Comanda).FirstOrDefaultAsync(x => x.Id == itemId, ct);
        if (item is null || item.VoidedAt is not null)
            return OpResult.Fail("Item nao encontrado.");
        if (item.Comanda?.Status != ComandaStatus.Open)
            return OpResult.Fail("Comanda nao esta aberta.");

        item.VoidedAt = DateTimeOffset.Now;
        await db.SaveChangesAsync(ct);
        return OpResult.Ok("Item cancelado.");
    }

    /// <summary>
    /// Overwrites every header field on each call. Null or blank label and notes clear them, and a
    /// customer id of zero or below clears the customer.
    /// </summary>
    public async Task<OpResult> UpdateHeaderAsync(
        int comandaId,
        int? customerId,
        string? label,
        string? notes,
        decimal discountAmount,
        CancellationToken ct = default)
    {
        if (discountAmount < 0m)
            return OpResult.Fail("Desconto invalido.");

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var comanda = await db.Comandas.FirstOrDefaultAsync(x => x.Id == comandaId, ct);
        if (comanda is null || comanda.Status != ComandaStatus.Open)
            return OpResult.Fail("Comanda nao encontrada ou nao esta aberta.");

        comanda.CustomerId = customerId is > 0 ? customerId : null;
        comanda.Label = NullIfEmpty(label);
        comanda.Notes = NullIfEmpty(notes);
        // decimal.Round uses banker's rounding by default, so 2.345 is stored as 2.34 and 2.355 as
        // 2.36.
        comanda.DiscountAmount = decimal.Round(discountAmount, 2);
        await db.SaveChangesAsync(ct);
        return OpResult.Ok("Comanda atualizada.");
    }

    /// <summary>
    /// Moves every live line of the source tab onto the target tab inside one transaction. The
    /// source ends up with all lines voided and status Merged, pointing at the target.
    /// </summary>
    public async Task<OpResult> MergeAsync(
        int sourceComandaId,
        int targetComandaId,
        int userId,
        CancellationToken ct = default)
    {
        if (sourceComandaId == targetComandaId)
            return OpResult.Fail("Selecione comandas diferentes.");

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // The transaction spans the reads, the line moves and the status change. An early return
        // disposes it without a commit, so nothing from a failed merge is kept.
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        var source = await db.Comandas.Include(x => x.Items).FirstOrDefaultAsync(x => x.Id == sourceComandaId, ct);
        var target = await db.Comandas.Include(x => x.Items).FirstOrDefaultAsync(x => x.Id == targetComandaId, ct);
        if (source is null || target is null || source.Status != ComandaStatus.Open || target.Status != ComandaStatus.Open)
            return OpResult.Fail("Ambas as comandas precisam estar abertas.");

        foreach (var item in source.Items.Where(x => x.VoidedAt == null))
        {
            // Weighed lines are always copied as new lines. Other lines join a live target line
            // for the same product when one exists.
            var targetItem = item.SoldByWeight
                ? null
                : target.Items.FirstOrDefault(x => x.ProductId == item.ProductId && x.VoidedAt == null);
            if (targetItem is not null)
            {
                // The combined line keeps the target's existing unit price. Example: target 2 at
                // its price plus source 3 gives 5 at the target's price.
                targetItem.Quantity = decimal.Round(targetItem.Quantity + item.Quantity, 3);
                item.VoidedAt = DateTimeOffset.Now;
                continue;
            }

            // A new line on the target keeps the source line's unit price and records the source
            // number in Notes, for example "Origem comanda 004".
            db.ComandaItems.Add(new ComandaItem
            {
                ComandaId = target.Id,
                ProductId = item.ProductId,
                Description = item.Description,
                InternalCode = item.InternalCode,
                Quantity = item.Quantity,
                UnitPrice = item.UnitPrice,
                SoldByWeight = item.SoldByWeight,
                AddedByUserId = userId,
                AddedAt = DateTimeOffset.Now,
                Notes = "Origem comanda " + source.DisplayNumber
            });
            // The original source line is voided so the same quantity never counts on both tabs.
            item.VoidedAt = DateTimeOffset.Now;
        }

        source.Status = ComandaStatus.Merged;
        source.MergedIntoComandaId = target.Id;
        source.ClosedAt = DateTimeOffset.Now;
        source.ClosedByUserId = userId;
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return OpResult.Ok("Comanda " + source.DisplayNumber + " unificada em " + target.DisplayNumber + ".");
    }

    /// <summary>
    /// Cancelling voids any still-live lines first, so a cancelled tab has no live items left for
    /// carts or totals.
    /// </summary>
    public async Task<OpResult> CancelAsync(int comandaId, int userId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var comanda = await db.Comandas.Include(x => x.Items).FirstOrDefaultAsync(x => x.Id == comandaId, ct);
        if (comanda is null || comanda.Status != ComandaStatus.Open)
            return OpResult.Fail("Comanda nao encontrada ou nao esta aberta.");

        foreach (var item in comanda.Items.Where(x => x.VoidedAt == null))
            item.VoidedAt = DateTimeOffset.Now;

        comanda.Status = ComandaStatus.Cancelled;
        comanda.ClosedAt = DateTimeOffset.Now;
        comanda.ClosedByUserId = userId;
        await db.SaveChangesAsync(ct);
        return OpResult.Ok("Comanda " + comanda.DisplayNumber + " cancelada.");
    }

    /// <summary>
    /// Moves an Open tab to Closed and records the sale it was settled by. A tab that is already
    /// closed, cancelled or merged is refused, which prevents it being linked to a second sale.
    /// </summary>
    public async Task<OpResult> MarkClosedAsync(int comandaId, int saleId, int userId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var comanda = await db.Comandas.FirstOrDefaultAsync(x => x.Id == comandaId, ct);
        if (comanda is null)
            return OpResult.Fail("Comanda nao encontrada.");
        if (comanda.Status != ComandaStatus.Open)
            return OpResult.Fail("Comanda ja foi encerrada.");

        comanda.Status = ComandaStatus.Closed;
        comanda.SaleId = saleId;
        comanda.ClosedAt = DateTimeOffset.Now;
        comanda.ClosedByUserId = userId;
        await db.SaveChangesAsync(ct);
        return OpResult.Ok("Comanda fechada.");
    }

    /// <summary>
    /// Builds cart lines from the tab's non-voided items using their stored prices, without
    /// re-quoting and without checking the tab's status. The header discount is not part of these
    /// lines. A tab with no live items gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<CartLine>> BuildCartAsync(int comandaId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var items = await db.ComandaItems.AsNoTracking()
            .Where(x => x.ComandaId == comandaId && x.VoidedAt == null)
            .ToListAsync(ct);

        return items.Select(x => new CartLine
        {
            ProductId = x.ProductId,
            Description = x.Description,
            InternalCode = x.InternalCode,
            UnitPrice = x.UnitPrice,
            Quantity = x.Quantity,
            SoldByWeight = x.SoldByWeight
        }).ToList();
    }

    /// <summary>
    /// Returns the smallest number from 1 to 999 not used by an open tab, formatted to three
    /// digits. Example: with "001", "002" and "004" open, the result is "003".
    /// </summary>
    private static async Task<string> NextDisplayNumberAsync(PdvDbContext db, CancellationToken ct)
    {
        var used = await db.Comandas.AsNoTracking()
            .Where(x => x.Status == ComandaStatus.Open)
            .Select(x => x.DisplayNumber)
            .ToListAsync(ct);

        var usedNumbers = new HashSet<int>();
        foreach (var number in used)
        {
            // Non-numeric numbers such as "MESA" cannot collide with the generated ones, so they
            // are skipped here but still counted in used.Count below.
            if (int.TryParse(number, out var parsed))
                usedNumbers.Add(parsed);
        }

        for (var n = 1; n <= 999; n++)
        {
            if (!usedNumbers.Contains(n))
                return n.ToString("D3");
        }

        // Reached only when 1 to 999 are all taken. With exactly 999 open tabs this yields "1000".
        return (used.Count + 1).ToString("D3");
    }

    /// <summary>
    /// Keeps only the digits. If there are none, the trimmed text is upper-cased, so "mesa" becomes
    /// "MESA". Values from 0 to 9999 are padded to at least three digits: "7" becomes "007", "0012"
    /// becomes "012" and "1234" stays "1234".
    /// </summary>
    private static string NormalizeNumber(string value)
    {
        var digits = new string(value.Where(char.IsDigit).ToArray());
        if (string.IsNullOrWhiteSpace(digits))
            return value.Trim().ToUpperInvariant();

        if (int.TryParse(digits, out var n) && n is >= 0 and <= 9999)
            return n.ToString("D3");

        // Digit runs above 9999, or too long to parse as int, are returned unpadded, as in
        // "12345".
        return digits;
    }

    /// <summary>
    /// Trims the input and turns an empty or whitespace-only result into null, so blank text is
    /// stored as null rather than as an empty string.
    /// </summary>
    private static string? NullIfEmpty(string? value)
    {
        var v = value?.Trim();
        return string.IsNullOrWhiteSpace(v) ? null : v;
    }
}
