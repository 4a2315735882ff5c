using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Operations;

/// <summary>
/// Generic outcome of a store operation; Fail never carries Data, so callers should read Data only
/// when Success is true.
/// </summary>
public sealed class OpResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public object? Data { get; init; }

    /// <summary>
    /// Message defaults to "OK" so a success always has some text; Data is whatever the operation
    /// chooses to return.
    /// </summary>
    public static OpResult Ok(string message = "OK", object? data = null) => new() { Success = true, Message = message, Data = data };
    public static OpResult Fail(string message) => new() { Success = false, Message = message };
}

public sealed class CartLine
{
    public int ProductId { get; set; }
    public string Description { get; set; } = string.Empty;
    public string InternalCode { get; set; } = string.Empty;
    public decimal UnitPrice { get; set; }
    public decimal Quantity { get; set; }
    /// <summary>
    /// When true, Quantity holds a weight and may be fractional, e.g. 0.350 at 20.00 gives a
    /// LineTotal of 7.00.
    /// </summary>
    public bool SoldByWeight { get; set; }
    /// <summary>
    /// Rounded to two decimals with the default banker's rounding, so 2.5 × 1.005 = 2.5125 gives
    /// 2.51, and 0.125 gives 0.12, not 0.13.
    /// </summary>
    public decimal LineTotal => decimal.Round(UnitPrice * Quantity, 2);
}

public sealed class PaymentLine
{
    public PaymentMethod Method { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// Both the enum Method and an optional PaymentMethodId are kept; either may identify the
    /// method.
    /// </summary>
    public int? PaymentMethodId { get; set; }
    public string? MethodName { get; set; }
    public string? ExternalReference { get; set; }
    /// <summary>The terminal log entry that produced this line, when it is a payment made through a terminal.</summary>
    public int? TerminalLogId { get; set; }
}

public sealed class CheckoutRequest
{
    public int CashRegisterId { get; set; }
    public int SellerUserId { get; set; }
    public int? CustomerId { get; set; }
    public decimal DiscountAmount { get; set; }
    /// <summary>
    /// Carried as a flag only; what it overrides is decided by whoever runs the checkout.
    /// </summary>
    public bool AllowCreditOverride { get; set; }
    /// <summary>A comanda de mesa que este checkout fecha, quando houver.</summary>
    public int? ComandaId { get; set; }
    public bool AllowSharedCash { get; set; }
    /// <summary>
    /// Both lists default to empty arrays, never null, so callers can enumerate them without a null
    /// check.
    /// </summary>
    public IReadOnlyList<CartLine> Items { get; set; } = Array.Empty<CartLine>();
    public IReadOnlyList<PaymentLine> Payments { get; set; } = Array.Empty<PaymentLine>();
}

public sealed class SaleReturnLine
{
    public int SaleItemId { get; set; }
    /// <summary>
    /// Quantity to give back for this sale item, which may be fractional for items sold by weight.
    /// </summary>
    public decimal Quantity { get; set; }
}

/// <summary>Request for a partial return: a set of lines with the quantity to return.</summary>
public sealed class SaleReturnRequest
{
    public int SaleId { get; set; }
    public int UserId { get; set; }
    public int ReasonId { get; set; }
    public string? Notes { get; set; }
    /// <summary>Open register a cash refund is recorded against. Leave null when the return doesn't touch the drawer.</summary>
    public int? CashRegisterId { get; set; }
    public IReadOnlyList<SaleReturnLine> Items { get; set; } = Array.Empty<SaleReturnLine>();
}

/// <summary>Request to fully cancel a sale.</summary>
public sealed class SaleCancelRequest
{
    public int SaleId { get; set; }
    public int UserId { get; set; }
    /// <summary>Cancellation reason (free text).</summary>
    public string Reason { get; set; } = string.Empty;
}

/// <summary>Breakdown of how much of a refund actually leaves the store, per source — so the caller knows
/// whether money really goes out the drawer, and how much of it, or whether it's only a credit/confirmation.</summary>
public sealed class SaleRefundResult
{
    /// <summary>Total of the refunded amount (what is shown as the return/cancellation total).</summary>
    public decimal Total { get; init; }
    /// <summary>Part of the refund satisfied by abating fiado — no money changes hands at all.</summary>
    public decimal FiadoAbated { get; init; }
    /// <summary>Part of the refund paid from the register's drawer.</summary>
    public decimal CashFromRegister { get; init; }
    /// <summary>Part of the refund paid in cash without a register to record it against.</summary>
    public decimal CashUnregistered { get; init; }
    /// <summary>Card/PIX/voucher portion that must go back through the terminal or the store.</summary>
    public decimal ToRefundElsewhere { get; init; }
}

/// <summary>The returns/cancellations a sale already had — enough to decide what more may still be
/// refunded, and whether the sale can still be cancelled.</summary>
public sealed class SaleReturnInfo
{
    /// <summary>
    /// Initialised with null! to satisfy nullable analysis; it is expected to be set on creation.
    /// </summary>
    public Sale Sale { get; init; } = null!;
    /// <summary>Whether this sale can still be cancelled.</summary>
    public bool CanCancel { get; init; }
    /// <summary>Why the sale can't be cancelled, when it can't.</summary>
    public string? CancelBlockedReason { get; init; }
    /// <summary>Quantity already returned, per sale item id.</summary>
    public IReadOnlyDictionary<int, decimal> Returned { get; init; } = new Dictionary<int, decimal>();
}

public sealed class CashSummary
{
    /// <summary>
    /// Initialised with null! and expected to be set on creation.
    /// </summary>
    public Entities.CashRegister Register { get; init; } = null!;
    public decimal Supplies { get; init; }
    public decimal Withdrawals { get; init; }
    public decimal CashSales { get; init; }
    public decimal ChangeGiven { get; init; }
    public decimal ReceivableReceipts { get; init; }
    /// <summary>
    /// Figure the summary reports as expected; this type does not compute it from the other
    /// amounts.
    /// </summary>
    public decimal ExpectedBalance { get; init; }
    public decimal SalesTotal { get; init; }
    public int SalesCount { get; init; }
}
