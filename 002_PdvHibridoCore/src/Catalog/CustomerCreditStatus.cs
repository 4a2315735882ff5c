/*
 * Snapshot of a customer's open, overdue and available credit.
 */
namespace PdvHibrido.Core.Catalog;

public sealed class CustomerCreditStatus
{
    public decimal OpenAmount { get; init; }

    public decimal OverdueAmount { get; init; }

    public int OpenCount { get; init; }

    public decimal CreditLimit { get; init; }

    /// <summary>
    /// Clamped at zero: a limit of 100 with 130 open gives 0, not -30.
    /// </summary>
    public decimal Available => Math.Max(0m, CreditLimit - OpenAmount);
}
