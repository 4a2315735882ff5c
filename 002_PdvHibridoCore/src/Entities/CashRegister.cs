/*
 * Holds one cash register session for a user, from opening to closing, together with its
 * movements.
 */
using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Entities;

public class CashRegister
{
    public int Id { get; set; }

    public int UserId { get; set; }

    public DateTimeOffset OpenedAt { get; set; }

    public DateTimeOffset? ClosedAt { get; set; }

    public decimal OpeningAmount { get; set; }

    /// <summary>
    /// These three closing figures are stored independently. This class does not compute Difference
    /// from the other two, so the code that writes them must keep them consistent.
    /// </summary>
    public decimal? ClosingAmountReported { get; set; }

    public decimal? ClosingAmountSystem { get; set; }

    public decimal? Difference { get; set; }

    public CashRegisterStatus Status { get; set; }

    public string? Notes { get; set; }

    public User? User { get; set; }

    public ICollection<CashMovement> Movements { get; set; } = new List<CashMovement>();
}
