/*
 * Records stock changes per product as movement rows and reads them back. Each write validates its
 * input first, then opens its own context and transaction, loads the product, rejects products
 * that do not track stock, changes StockQuantity and adds a StockMovement holding the quantity,
 * previous stock and current stock. Then it saves and commits. Quantities are rounded to three
 * decimals. Both entry kinds go through AddStockAsync; a manual adjustment sets an absolute stock;
 * sales, losses and internal use subtract. ListAsync and ListReasonsAsync only read.
 */
using Microsoft.EntityFrameworkCore;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Stock;
using PdvHibrido.Infrastructure.Persistence;

namespace PdvHibrido.Infrastructure.Stock;

public sealed class StockService : IStockService
{
    private readonly IDbContextFactory<PdvDbContext> _dbFactory;

    public StockService(IDbContextFactory<PdvDbContext> dbFactory) => _dbFactory = dbFactory;

    public async Task<IReadOnlyList<StockMovement>> ListAsync(StockMovementFilter? filter = null, CancellationToken cancellationToken = default)
    {
        // A null filter acts like an empty one: no product, type or date limits.
        filter ??= new StockMovementFilter();
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        var q = db.StockMovements.AsNoTracking()
            .Include(x => x.Product).Include(x => x.User)
            .AsQueryable();
        if (filter.ProductId is { } pid) q = q.Where(x => x.ProductId == pid);
        if (filter.Type is { } t) q = q.Where(x => x.MovementType == t);

        // The limit is clamped: zero or negative gives 100, and anything above 500 is cut to 500;
        // for example, 800 becomes 500 and 50 stays 50.
        var take = filter.Take <= 0 ? 100 : Math.Min(filter.Take, 500);
        q = q.OrderByDescending(x => x.Id);
        // With no date bounds, ordering and the limit both run in the database query.
        if (filter.From is null && filter.To is null)
            return await q.Take(take).ToListAsync(cancellationToken);

        var from = filter.From;
        // The upper bound is exclusive midnight after the To day, so every movement on that day is
        // included; a To of 14:00 on some day still admits movements at 23:59 that day.
        DateTimeOffset? end = filter.To?.Date.AddDays(1);
        // With a date range, every row matching the product and type filters is loaded first. The
        // dates are then checked in memory, keeping the newest-first order, and the limit is
        // applied after that check, so it counts only rows inside the range.
        var rows = await q.ToListAsync(cancellationToken);
        return rows
            .Where(x => (from is null || x.CreatedAt >= from.Value)
                        && (end is null || x.CreatedAt < end.Value))
            .Take(take)
            .ToList();
    }

    /// <summary>
    /// Entry and PurchaseEntry share the same logic and differ only in the movement type and the
    /// success message.
    /// </summary>
    public Task<StockActionResult> EntryAsync(StockEntryInput input, int? userId, CancellationToken cancellationToken = default)
        => AddStockAsync(input, userId, StockMovementType.Entry, "Entrada registrada.", cancellationToken);

    public Task<StockActionResult> PurchaseEntryAsync(StockEntryInput input, int? userId, CancellationToken cancellationToken = default)
        => AddStockAsync(input, userId, StockMovementType.PurchaseEntry, "Entrada de compra registrada.", cancellationToken);

    /// <summary>
    /// Sets the stock to an absolute value instead of adding or subtracting. A reason is required,
    /// and it must be at most 255 characters after trimming.
    /// </summary>
    public async Task<StockActionResult> ManualAdjustmentAsync(StockAdjustmentInput input, int? userId, CancellationToken cancellationToken = default)
    {
        if (input.ProductId <= 0)
            return StockActionResult.Fail("Selecione o produto.");
        if (input.NewStock < 0m)
            return StockActionResult.Fail("Estoque nao pode ser negativo.");
        if (string.IsNullOrWhiteSpace(input.Observation))
            return StockActionResult.Fail("Informe o motivo do ajuste.");
        if (input.Observation.Trim().Length > 255)
            return StockActionResult.Fail("Observacao deve ter no maximo 255 caracteres.");

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        // Any early return below leaves the transaction uncommitted, and disposing it rolls back,
        // so a failed check saves nothing.
        await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);

        var product = await db.Products.FirstOrDefaultAsync(x => x.Id == input.ProductId, cancellationToken);
        if (product is null)
            return StockActionResult.Fail("Produto nao encontrado.");
        if (!product.TracksStock)
            return StockActionResult.Fail("Este produto nao controla estoque.");

        var previous = product.StockQuantity;
        var current = decimal.Round(input.NewStock, 3);
        // Unlike the other movements, Quantity here is signed. For example, previous 10.000 and
        // NewStock 7.25 give current 7.250 and delta -2.750; raising stock gives a positive delta.
        var delta = decimal.Round(current - previous, 3);

        product.StockQuantity = current;
        product.UpdatedAt = DateTimeOffset.Now;
        var movement = new StockMovement
        {
            ProductId = product.Id,
            UserId = userId,
            MovementType = StockMovementType.ManualAdjustment,
            Quantity = delta,
            PreviousStock = previous,
            CurrentStock = current,
            Observation = input.Observation.Trim(),
            CreatedAt = DateTimeOffset.Now,
        };
        db.StockMovements.Add(movement);
        await db.SaveChangesAsync(cancellationToken);
        await tx.CommitAsync(cancellationToken);
        return StockActionResult.Ok("Ajuste registrado.", movement);
    }

    public async Task<StockActionResult> SaleDeductionAsync(int productId, decimal quantity, string? observation, int? userId, bool allowNegative = false, CancellationToken cancellationToken = default)
    {
        if (productId <= 0)
            return StockActionResult.Fail("Produto invalido.");
        if (quantity <= 0m)
            return StockActionResult.Fail("Quantidade deve ser maior que zero.");

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);

        var product = await db.Products.FirstOrDefaultAsync(x => x.Id == productId, cancellationToken);
        if (product is null)
            return StockActionResult.Fail("Produto nao encontrado.");
        if (!product.TracksStock)
            return StockActionResult.Fail("Este produto nao controla estoque.");

        // The quantity is rounded before the stock check, so the check and the subtraction use the
        // same value.
        var qty = decimal.Round(quantity, 3);
        var previous = product.StockQuantity;
        // When allowNegative is set, stock may go below zero. For example, previous 2 and qty 3
        // fails without the flag, and with it gives current -1.
        if (!allowNegative && previous < qty)
            return StockActionResult.Fail("Estoque insuficiente para esta venda.");

        var current = decimal.Round(previous - qty, 3);
        product.StockQuantity = current;
        product.UpdatedAt = DateTimeOffset.Now;
        var movement = new StockMovement
        {
            ProductId = product.Id,
            UserId = userId,
            MovementType = StockMovementType.Sale,
            Quantity = qty,
            PreviousStock = previous,
            CurrentStock = current,
            Observation = string.IsNullOrWhiteSpace(observation) ? null : observation.Trim(),
            CreatedAt = DateTimeOffset.Now,
        };
        db.StockMovements.Add(movement);
        await db.SaveChangesAsync(cancellationToken);
        await tx.CommitAsync(cancellationToken);
        return StockActionResult.Ok("Baixa de venda registrada.", movement);
    }

    public async Task<StockActionResult> RegisterLossAsync(StockLossInput input, int? userId, CancellationToken cancellationToken = default)
    {
        if (input.ProductId <= 0)
            return StockActionResult.Fail("Selecione o produto.");
        if (input.Quantity <= 0m)
            return StockActionResult.Fail("Quantidade deve ser maior que zero.");
        if (input.ReasonId <= 0)
            return StockActionResult.Fail("Informe o motivo.");

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);

        // Only active reasons count, and the reason's kind must match the operation: InternalUse
        // when IsInternalUse is set, Loss otherwise.
        var reason = await db.StockReasons
            .FirstOrDefaultAsync(x => x.Id == input.ReasonId && x.Active, cancellationToken);
        if (reason is null)
            return StockActionResult.Fail("Motivo invalido.");
        if (input.IsInternalUse && reason.Kind != StockReasonKind.InternalUse)
            return StockActionResult.Fail("Motivo nao e de consumo interno.");
        if (!input.IsInternalUse && reason.Kind != StockReasonKind.Loss)
            return StockActionResult.Fail("Motivo nao e de perda/quebra.");

        var product = await db.Products.FirstOrDefaultAsync(x => x.Id == input.ProductId, cancellationToken);
        if (product is null)
            return StockActionResult.Fail("Produto nao encontrado.");
        if (!product.TracksStock)
            return StockActionResult.Fail("Este produto nao controla estoque.");

        var qty = decimal.Round(input.Quantity, 3);
        var previous = product.StockQuantity;
        // Unlike a sale deduction, a loss or internal use can never take stock below zero.
        if (previous < qty)
            return StockActionResult.Fail("Estoque insuficiente.");

        var current = decimal.Round(previous - qty, 3);
        product.StockQuantity = current;
        product.UpdatedAt = DateTimeOffset.Now;
        var mtype = input.IsInternalUse ? StockMovementType.InternalUse : StockMovementType.Loss;
        // The reason name always leads the stored text. For example, reason "Quebra" with
        // observation " caiu " becomes "Quebra: caiu". This path has no length check on the
        // observation.
        var observation = string.IsNullOrWhiteSpace(input.Observation)
            ? reason.Name
            : $"{reason.Name}: {input.Observation.Trim()}";
        var movement = new StockMovement
        {
            ProductId = product.Id,
            UserId = userId,
            MovementType = mtype,
            Quantity = qty,
            PreviousStock = previous,
            CurrentStock = current,
            Observation = observation,
            ReasonId = reason.Id,
            CreatedAt = DateTimeOffset.Now,
        };
        db.StockMovements.Add(movement);
        await db.SaveChangesAsync(cancellationToken);
        await tx.CommitAsync(cancellationToken);
        return StockActionResult.Ok(
            input.IsInternalUse ? "Consumo interno registrado." : "Perda/quebra registrada.",
            movement);
    }

    /// <summary>
    /// Returns only active reasons, optionally of one kind, sorted by name.
    /// </summary>
    public async Task<IReadOnlyList<StockReason>> ListReasonsAsync(StockReasonKind? kind = null, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        var q = db.StockReasons.AsNoTracking().Where(x => x.Active);
        if (kind is { } k) q = q.Where(x => x.Kind == k);
        return await q.OrderBy(x => x.Name).ToListAsync(cancellationToken);
    }

    private async Task<StockActionResult> AddStockAsync(StockEntryInput input, int? userId, StockMovementType type, string successMessage, CancellationToken cancellationToken)
    {
        if (input.ProductId <= 0)
            return StockActionResult.Fail("Selecione o produto.");
        if (input.Quantity <= 0m)
            return StockActionResult.Fail("Quantidade deve ser maior que zero.");
        // The observation is optional, but a non-blank one must be at most 255 characters after
        // trimming; whitespace-only text is stored as null further down.
        if (!string.IsNullOrWhiteSpace(input.Observation) && input.Observation.Trim().Length > 255)
            return StockActionResult.Fail("Observacao deve ter no maximo 255 caracteres.");

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);

        var product = await db.Products.FirstOrDefaultAsync(x => x.Id == input.ProductId, cancellationToken);
        if (product is null)
            return StockActionResult.Fail("Produto nao encontrado.");
        if (!product.TracksStock)
            return StockActionResult.Fail("Este produto nao controla estoque.");

        var qty = decimal.Round(input.Quantity, 3);
        var previous = product.StockQuantity;
        // Both the added quantity and the result are rounded. For example, previous 4.5 and input
        // 1.2346 give qty 1.235 and current 5.735.
        var current = decimal.Round(previous + qty, 3);
        product.StockQuantity = current;
        product.UpdatedAt = DateTimeOffset.Now;

        var movement = new StockMovement
        {
            ProductId = product.Id,
            UserId = userId,
            MovementType = type,
            Quantity = qty,
            PreviousStock = previous,
            CurrentStock = current,
            Observation = string.IsNullOrWhiteSpace(input.Observation) ? null : input.Observation.Trim(),
            CreatedAt = DateTimeOffset.Now,
        };
        db.StockMovements.Add(movement);
        await db.SaveChangesAsync(cancellationToken);
        // The product update and the movement row are saved together and committed as one unit, so
        // stock and history stay consistent.
        await tx.CommitAsync(cancellationToken);

        return StockActionResult.Ok(successMessage, movement);
    }
}
