/*
 * Records an amount owed by a customer, optionally from a sale, with its due date, open balance
 * and settlements.
 */
using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Entities;

public class Receivable
{
    public int Id { get; set; }

    public string Number { get; set; } = string.Empty;

    public int CustomerId { get; set; }

    /// <summary>
    /// Nullable, so a receivable can exist without any sale.
    /// </summary>
    public int? SaleId { get; set; }

    public string Description { get; set; } = string.Empty;

    public DateTimeOffset IssueDate { get; set; }

    public DateTimeOffset DueDate { get; set; }

    /// <summary>
    /// OriginalAmount stays as issued, and OpenAmount is the remaining balance. Neither one, nor
    /// Status, is recalculated from Settlements in this class.
    /// </summary>
    public decimal OriginalAmount { get; set; }

    public decimal OpenAmount { get; set; }

    public FinancialAccountStatus Status { get; set; }

    public PaymentMethod? ExpectedMethod { get; set; }

    public string? Notes { get; set; }

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;

    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;

    public ICollection<FinancialSettlement> Settlements { get; set; } = new List<FinancialSettlement>();

    public Customer? Customer { get; set; }

    public Sale? Sale { get; set; }
}
