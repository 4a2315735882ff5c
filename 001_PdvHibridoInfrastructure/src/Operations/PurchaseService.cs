/*
 * Creates, lists and cancels purchase orders and records goods receipts that change product stock
 * and cost, using EF Core with a fresh context per call. Creating an order or a receipt runs
 * inside one transaction: the header is saved first so its generated Id can be set on the item
 * rows, and then everything is committed together. A receipt linked to an order adds to each order
 * line's received quantity and then sets the order to partially received or finalized. Document
 * numbers come from a local-date prefix plus a sequence parsed from the newest number with that
 * prefix.
 */
using Microsoft.EntityFrameworkCore;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Operations;
using PdvHibrido.Infrastructure.Persistence;

namespace PdvHibrido.Infrastructure.Operations;

public sealed class PurchaseService : IPurchaseService
{
    /// <summary>
    /// A factory is held instead of a context, so each method creates and disposes its own context
    /// and no tracked entities carry over between calls.
    /// </summary>
    private readonly IDbContextFactory<PdvDbContext> _dbFactory;

    public PurchaseService(IDbContextFactory<PdvDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<IReadOnlyList<PurchaseOrder>> ListOrdersAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Untracked query, newest first by Id and capped at 200 rows, with supplier and item
        // products loaded for display.
        return await db.PurchaseOrders.AsNoTracking()
            .Include(x => x.Supplier)
            .Include(x => x.Items).ThenInclude(i => i.Product)
            .OrderByDescending(x => x.Id)
            .Take(200)
            .ToListAsync(ct);
    }

    public async Task<PurchaseOrder?> GetOrderAsync(int id, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.PurchaseOrders.AsNoTracking()
            .Include(x => x.Supplier)
            .Include(x => x.User)
            .Include(x => x.Items).ThenInclude(i => i.Product)
            .FirstOrDefaultAsync(x => x.Id == id, ct);
    }

    public async Task<OpResult> CreateOrderAsync(
        int supplierId,
        int userId,
        IReadOnlyList<(int productId, decimal quantity, decimal unitCost)> items,
        string? notes,
        CancellationToken ct = default)
    {
        // Checks run before any database work. A zero unit cost is accepted, but quantity must be
        // positive.
        if (supplierId <= 0 || userId <= 0) return OpResult.Fail("Fornecedor ou usuario invalido.");
        if (items.Count == 0) return OpResult.Fail("Informe ao menos um item no pedido.");
        foreach (var i in items)
        {
            if (i.productId <= 0 || i.quantity <= 0 || i.unitCost < 0)
                return OpResult.Fail("Item do pedido invalido.");
        }

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // If a Fail is returned before CommitAsync, disposing the uncommitted transaction rolls it
        // back.
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        if (!await db.Suppliers.AnyAsync(x => x.Id == supplierId, ct))
            return OpResult.Fail("Fornecedor nao encontrado.");
        if (!await db.Users.AnyAsync(x => x.Id == userId, ct))
            return OpResult.Fail("Usuario nao encontrado.");

        // Distinct lets duplicate product lines pass the count check: lines for products 5, 5 and
        // 7 give two ids, and two found products match.
        var productIds = items.Select(x => x.productId).Distinct().ToList();
        var products = await db.Products.Where(x => productIds.Contains(x.Id)).ToListAsync(ct);
        if (products.Count != productIds.Count)
            return OpResult.Fail("Produto do pedido nao encontrado.");

        // Each line is rounded to 2 places before summing, so the header matches the sum of
        // rounded lines. For example, 1.5 × 2.10 = 3.15 plus 2 × 4.00 = 8.00 gives 11.15.
        var subtotal = decimal.Round(items.Sum(x => decimal.Round(x.quantity * x.unitCost, 2)), 2);
        var now = DateTimeOffset.Now;
        var order = new PurchaseOrder
        {
            Number = await NextPurchaseNumberAsync(db, ct),
            SupplierId = supplierId,
            UserId = userId,
            OrderedAt = now,
            Status = PurchaseOrderStatus.Open,
            Subtotal = subtotal,
            Discount = 0,
            Total = subtotal,
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
            CreatedAt = now,
            UpdatedAt = now
        };

        db.PurchaseOrders.Add(order);
        // This first save assigns order.Id, which every item row below needs as its foreign key.
        await db.SaveChangesAsync(ct);

        foreach (var item in items)
        {
            var qty = decimal.Round(item.quantity, 3);
            var cost = decimal.Round(item.unitCost, 2);
            db.PurchaseOrderItems.Add(new PurchaseOrderItem
            {
                PurchaseOrderId = order.Id,
                ProductId = item.productId,
                Quantity = qty,
                UnitCost = cost,
                Subtotal = decimal.Round(qty * cost, 2),
                QuantityReceived = 0
            });
        }

        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        // The order is reloaded untracked with its items after commit, so the caller gets what was
        // stored.
        var created = await db.PurchaseOrders.AsNoTracking()
            .Include(x => x.Items)
            .FirstAsync(x => x.Id == order.Id, ct);
        return OpResult.Ok("Pedido de compra criado.", created);
    }

    public async Task<OpResult> CancelOrderAsync(int orderId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Loaded tracked, with items, so the status change is saved by the single SaveChanges call
        // below.
        var order = await db.PurchaseOrders.Include(x => x.Items)
            .FirstOrDefaultAsync(x => x.Id == orderId, ct);
        if (order == null) return OpResult.Fail("Pedido nao encontrado.");
        if (order.Status is PurchaseOrderStatus.Finalized or PurchaseOrderStatus.Cancelled)
            return OpResult.Fail("Pedido finalizado ou cancelado nao pode ser alterado.");
        // Any received quantity on any line blocks cancellation, so stock already booked from a
        // receipt stays consistent with its order.
        if (order.Items.Any(x => x.QuantityReceived > 0))
            return OpResult.Fail("Pedido com recebimentos nao pode ser cancelado.");

        order.Status = PurchaseOrderStatus.Cancelled;
        order.UpdatedAt = DateTimeOffset.Now;
        await db.SaveChangesAsync(ct);
        return OpResult.Ok("Pedido cancelado.", order);
    }

    public async Task<IReadOnlyList<GoodsReceipt>> ListReceiptsAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.GoodsReceipts.AsNoTracking()
            .Include(x => x.Supplier)
            .Include(x => x.PurchaseOrder)
            .Include(x => x.Items).ThenInclude(i => i.Product)
            .OrderByDescending(x => x.Id)
            .Take(200)
            .ToListAsync(ct);
    }

    public async Task<GoodsReceipt?> GetReceiptAsync(int id, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.GoodsReceipts.AsNoTracking()
            .Include(x => x.Supplier)
            .Include(x => x.User)
            .Include(x => x.PurchaseOrder)
            .Include(x => x.Items).ThenInclude(i => i.Product)
            .FirstOrDefaultAsync(x => x.Id == id, ct);
    }

    public async Task<OpResult> CreateReceiptAsync(
        int supplierId,
        int userId,
        int? purchaseOrderId,
        IReadOnlyList<(int productId, decimal quantity, decimal unitCost, int? purchaseOrderItemId)> items,
        string? notes,
        CancellationToken ct = default)
    {
        if (supplierId <= 0 || userId <= 0) return OpResult.Fail("Fornecedor ou usuario invalido.");
        if (items.Count == 0) return OpResult.Fail("Informe ao menos um item na entrada.");
        foreach (var i in items)
        {
            if (i.productId <= 0 || i.quantity <= 0 || i.unitCost < 0)
                return OpResult.Fail("Item da entrada invalido.");
        }

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // Reads the cost mode from the parameter row with Id 1. If that row is missing,
        // FirstOrDefault yields the enum's default value.
        var costMode = await db.SystemParameters.AsNoTracking()
            .Where(x => x.Id == 1)
            .Select(x => x.CostUpdateMode)
            .FirstOrDefaultAsync(ct);

        if (!await db.Suppliers.AnyAsync(x => x.Id == supplierId, ct))
            return OpResult.Fail("Fornecedor nao encontrado.");

        PurchaseOrder? order = null;
        // A linked order must exist, belong to the same supplier, and be neither finalized nor
        // cancelled. It is loaded tracked so received quantities and status are saved.
        if (purchaseOrderId is { } poId)
        {
            order = await db.PurchaseOrders.Include(x => x.Items)
                .FirstOrDefaultAsync(x => x.Id == poId, ct);
            if (order == null) return OpResult.Fail("Pedido de compra nao encontrado.");
            if (order.SupplierId != supplierId)
                return OpResult.Fail("Fornecedor nao corresponde ao pedido selecionado.");
            if (order.Status is PurchaseOrderStatus.Finalized or PurchaseOrderStatus.Cancelled)
                return OpResult.Fail("Pedido finalizado ou cancelado nao pode receber mercadoria.");
        }

        var totalAmount = decimal.Round(items.Sum(x => decimal.Round(x.quantity * x.unitCost, 2)), 2);
        var now = DateTimeOffset.Now;
        var receipt = new GoodsReceipt
        {
            Number = await NextReceiptNumberAsync(db, ct),
            SupplierId = supplierId,
            PurchaseOrderId = order?.Id,
            UserId = userId,
            ReceivedAt = now,
            TotalAmount = totalAmount,
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
            CreatedAt = now
        };

        db.GoodsReceipts.Add(receipt);
        await db.SaveChangesAsync(ct);

        foreach (var item in items)
        {
            // Products are loaded tracked one by one, so cost and stock changes are written by the
            // final save. A Fail here comes after the header save, and the uncommitted transaction
            // is rolled back on disposal.
            var product = await db.Products.FirstOrDefaultAsync(x => x.Id == item.productId, ct);
            if (product == null) return OpResult.Fail($"Produto {item.productId} nao encontrado.");

            // purchase happens in PurchaseUnit (package); convert to display unit to update stock
            var purchaseQty = decimal.Round(item.quantity, 3);
            var unitCost = decimal.Round(item.unitCost, 2);
            var qty = product.ToStockQuantity(purchaseQty);
            // Cost per stock unit. If 2 packages at 12.00 convert to 24 units, displayCost is
            // 24.00 / 24 = 1.0000. The qty > 0 guard avoids dividing by zero.
            var displayCost = qty > 0 ? decimal.Round(purchaseQty * unitCost / qty, 4) : unitCost;
            var subtotal = decimal.Round(purchaseQty * unitCost, 2);
            var previousCost = product.CostPrice;
            var previousStock = product.StockQuantity;

            if (product.TracksStock)
            {
                decimal nextCost;
                // Weighted average applies only when stock is positive. For example, 10 units at
                // 2.00 plus 30 at 3.00 gives (20 + 90) / 40 = 2.75. With zero or negative stock,
                // or the other mode, the new cost replaces the old one.
                if (costMode == CostUpdateMode.WeightedAverage && previousStock > 0)
                    nextCost = decimal.Round((previousStock * previousCost + qty * displayCost) / (previousStock + qty), 2);
                else
                    nextCost = decimal.Round(displayCost, 2);

                product.CostPrice = nextCost;
                product.UpdatedAt = now;
                // New stock is rounded to 3 places and stored both on the product and as the
                // movement's CurrentStock.
                var currentStock = decimal.Round(previousStock + qty, 3);
                product.StockQuantity = currentStock;

                // The conversion text is added to the movement note only for products that have
                // more than one unit per package.
                var conversionNote = product.UnitsPerPackage > 1
                    ? $" ({purchaseQty:0.###} {product.PurchaseUnit} = {qty:0.###} {product.UnitType})"
                    : string.Empty;
                var movement = new StockMovement
                {
                    ProductId = product.Id,
                    UserId = userId,
                    MovementType = StockMovementType.PurchaseEntry,
                    Quantity = qty,
                    PreviousStock = previousStock,
                    CurrentStock = currentStock,
                    Observation = "Entrada " + receipt.Number + conversionNote,
                    CreatedAt = now
                };
                db.StockMovements.Add(movement);
            }
            else
            {
                // Products that don't track stock only take the last cost, whatever the cost mode,
                // and get no stock movement.
                product.CostPrice = decimal.Round(displayCost, 2);
                product.UpdatedAt = now;
            }

            // The line stores quantity and unit cost in stock units, but the subtotal in purchase
            // units. PreviousCost and NewCost record the cost change made above.
            db.GoodsReceiptItems.Add(new GoodsReceiptItem
            {
                GoodsReceiptId = receipt.Id,
                ProductId = product.Id,
                PurchaseOrderItemId = item.purchaseOrderItemId,
                Quantity = qty,
                UnitCost = displayCost,
                PreviousCost = previousCost,
                NewCost = product.CostPrice,
                Subtotal = subtotal
            });

            // Received quantity is increased by the purchase-unit quantity, the same unit the
            // order lines were entered in. Order item ids given without a linked order are ignored
            // here.
            if (order != null && item.purchaseOrderItemId is { } orderItemId)
            {
                var orderItem = order.Items.FirstOrDefault(x => x.Id == orderItemId);
                // Only items of the loaded order are found. Any other id fails, and the whole
                // receipt is rolled back.
                if (orderItem == null || orderItem.PurchaseOrderId != order.Id)
                    return OpResult.Fail("Item do pedido invalido.");
                orderItem.QuantityReceived = decimal.Round(orderItem.QuantityReceived + purchaseQty, 3);
            }
        }

        if (order != null)
        {
            // Every line of the order is compared, including lines not in this receipt. For
            // example, lines of 10 and 5 with 10 and 3 received leave the order PartiallyReceived.
            var fullyReceived = order.Items.All(x => x.QuantityReceived >= x.Quantity);
            order.Status = fullyReceived ? PurchaseOrderStatus.Finalized : PurchaseOrderStatus.PartiallyReceived;
            order.UpdatedAt = now;
        }

        // One save writes product changes, movements, receipt items and order updates before the
        // commit.
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        var created = await db.GoodsReceipts.AsNoTracking()
            .Include(x => x.Items)
            .FirstAsync(x => x.Id == receipt.Id, ct);
        return OpResult.Ok("Entrada de mercadoria registrada.", created);
    }

    private static async Task<string> NextPurchaseNumberAsync(PdvDbContext db, CancellationToken ct)
    {
        // The prefix uses the local date, so the sequence restarts each day. The newest match by
        // Id gives the last number used.
        var prefix = $"PC{DateTime.Now:yyyyMMdd}-";
        var last = await db.PurchaseOrders.AsNoTracking()
            .Where(x => x.Number.StartsWith(prefix))
            .OrderByDescending(x => x.Id)
            .Select(x => x.Number)
            .FirstOrDefaultAsync(ct);
        return FormatSeq(prefix, last, 4);
    }

    private static async Task<string> NextReceiptNumberAsync(PdvDbContext db, CancellationToken ct)
    {
        var prefix = $"EM{DateTime.Now:yyyyMMdd}-";
        var last = await db.GoodsReceipts.AsNoTracking()
            .Where(x => x.Number.StartsWith(prefix))
            .OrderByDescending(x => x.Id)
            .Select(x => x.Number)
            .FirstOrDefaultAsync(ct);
        return FormatSeq(prefix, last, 4);
    }

    /// <summary>
    /// Parses the digits after the last '-' of the previous number and adds one. For example, a
    /// number ending in "-0007" gives "0008" after the prefix. A null number or an unparsable
    /// suffix gives 1.
    /// </summary>
    private static string FormatSeq(string prefix, string? last, int digits)
    {
        var next = 1;
        if (!string.IsNullOrEmpty(last))
        {
            var idx = last.LastIndexOf('-');
            if (idx >= 0 && int.TryParse(last[(idx + 1)..], out var n)) next = n + 1;
        }
        // PadLeft only pads and never truncates, so sequence 10000 stays five digits.
        return prefix + next.ToString().PadLeft(digits, '0');
    }
}
