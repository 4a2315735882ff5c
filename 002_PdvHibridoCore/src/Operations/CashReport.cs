using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Operations;

/// <summary>One payment method slice of the shift's cash flow.</summary>
/// <param name="Count">number of sales settled (partially) with this method</param>
/// <param name="Amount">amount the sales recorded as received with this method</param>
/// <param name="Fees">fees charged for this method</param>
public sealed record CashPaymentTotal(string Name, PaymentMethod Method, int Count, decimal Amount, decimal Fees);

/// <summary>One product among the shift's best sellers.</summary>
/// <param name="Quantity">units sold (or weight, when sold by weight)</param>
public sealed record CashProductTotal(string Description, decimal Quantity, bool SoldByWeight, decimal Amount);

/// <summary>One supply or withdrawal movement of the shift.</summary>
public sealed record CashMovementLine(DateTimeOffset At, string Kind, string Description, decimal Amount, string UserName);

/// <summary>Everything the drawer X Report / Z closure report prints for one shift.</summary>
public sealed class CashReport
{
    public CashRegister Register { get; init; } = null!;
    /// <summary>
    /// Reads Register, so accessing it before Register is set throws a NullReferenceException.
    /// </summary>
    public bool IsClosed => Register.Status == CashRegisterStatus.Closed;

    public decimal Opening { get; init; }
    /// <summary>Money the drawer received from sale payments.</summary>
    public decimal CashReceived { get; init; }
    /// <summary>Money given back out of the drawer as change — NOT deducted from CashReceived.</summary>
    public decimal ChangeGiven { get; init; }
    /// <summary>Net cash the shift's sales contributed to the drawer = CashReceived - ChangeGiven.</summary>
    public decimal NetCashSales => CashReceived - ChangeGiven;
    public decimal Supplies { get; init; }
    public decimal Withdrawals { get; init; }
    /// <summary>Money paid out of the drawer for sale returns/cancellations.</summary>
    public decimal CashRefunds { get; init; }
    public decimal ReceivableReceipts { get; init; }
    /// <summary>
    /// Stored as given; the report does not derive it from Opening, NetCashSales, Supplies,
    /// Withdrawals and CashRefunds.
    /// </summary>
    public decimal ExpectedBalance { get; init; }
    public int SalesCount { get; init; }
    public decimal SalesTotal { get; init; }
    public decimal DiscountTotal { get; init; }
    /// <summary>
    /// Zero when there are no sales, avoiding a divide by zero; e.g. 100.00 over 3 sales gives
    /// 33.33.
    /// </summary>
    public decimal AverageTicket => SalesCount == 0 ? 0 : Math.Round(SalesTotal / SalesCount, 2);
    public decimal FeesTotal { get; init; }
    public int CancelledCount { get; init; }
    public decimal CancelledTotal { get; init; }
    /// <summary>
    /// Both values come straight from Register and stay null until it records them.
    /// </summary>
    public decimal? Reported => Register.ClosingAmountReported;
    public decimal? Difference => Register.Difference;
    public string OperatorName { get; init; } = string.Empty;
    /// <summary>
    /// Local time with its offset, taken when the report object is built.
    /// </summary>
    public DateTimeOffset GeneratedAt { get; init; } = DateTimeOffset.Now;
    public IReadOnlyList<CashPaymentTotal> Payments { get; init; } = Array.Empty<CashPaymentTotal>();
    public IReadOnlyList<CashProductTotal> TopProducts { get; init; } = Array.Empty<CashProductTotal>();
    public IReadOnlyList<CashMovementLine> Movements { get; init; } = Array.Empty<CashMovementLine>();
}
