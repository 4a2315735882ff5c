/*
 * Holds a sale with its totals, status, seller, optional customer, cash register and comanda, its
 * cancellation details, its items and its payments.
 */
using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Entities;

public class Sale
{
    public int Id { get; set; }

    /// <summary>
    /// Nullable, so a sale need not belong to any cash register session.
    /// </summary>
    public int? CashRegisterId { get; set; }

    public string SaleNumber { get; set; } = string.Empty;

    public int SellerUserId { get; set; }

    public int? CustomerId { get; set; }

    public DateTimeOffset SoldAt { get; set; }

    /// <summary>
    /// These amounts are all stored; nothing here derives TotalAmount or ChangeAmount from the
    /// items or payments.
    /// </summary>
    public decimal SubtotalAmount { get; set; }

    public decimal DiscountAmount { get; set; }

    public decimal TotalAmount { get; set; }

    public decimal PaymentTotal { get; set; }

    public decimal ChangeAmount { get; set; }

    public SaleStatus Status { get; set; }

    public DateTimeOffset? DeletedAt { get; set; }

    public int? ComandaId { get; set; }

    /// <summary>
    /// The cancellation time, user and reason are separate nullable fields beside Status and
    /// DeletedAt; this class does not keep them in step.
    /// </summary>
    public DateTimeOffset? CancelledAt { get; set; }

    public int? CancelledByUserId { get; set; }

    public string? CancelReason { get; set; }

    public Customer? Customer { get; set; }

    public ICollection<SaleItem> Items { get; set; } = new List<SaleItem>();

    public ICollection<Payment> Payments { get; set; } = new List<Payment>();

    public User? Seller { get; set; }

    public CashRegister? CashRegister { get; set; }
}
