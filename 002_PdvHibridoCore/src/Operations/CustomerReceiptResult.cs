namespace PdvHibrido.Core.Operations;

/// <summary>Outcome of a customer account payment: the bills it settled and what remains open.</summary>
public sealed class CustomerReceiptResult
{
    /// <summary>
    /// Amount the customer paid in this receipt.
    /// </summary>
    public decimal Amount { get; init; }
    /// <summary>
    /// Empty when the receipt settled no bill.
    /// </summary>
    public IReadOnlyList<CustomerReceiptLine> Lines { get; init; } = Array.Empty<CustomerReceiptLine>();
    /// <summary>Total customer open balance after the receipt.</summary>
    public decimal RemainingOpen { get; init; }
    /// <summary>Whether cash entered the drawer.</summary>
    public bool EnteredCash { get; init; }
}

/// <summary>One receivable bill the receipt settled, with the balance left on it.</summary>
/// <param name="Applied">amount taken off this bill by the receipt</param>
/// <param name="OpenAfter">what still remains open on it</param>
public sealed record CustomerReceiptLine(string Number, decimal Applied, decimal OpenAfter);
