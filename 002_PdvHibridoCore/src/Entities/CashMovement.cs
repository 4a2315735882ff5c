/*
 * Records one entry against a cash register, made by a user, with a type, an amount and an
 * optional description and reference.
 */
using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Entities;

public class CashMovement
{
    public int Id { get; set; }

    public int CashRegisterId { get; set; }

    public int UserId { get; set; }

    public CashMovementType Type { get; set; }

    public decimal Amount { get; set; }

    public string? Description { get; set; }

    /// <summary>
    /// This is a plain nullable number with no navigation, so nothing here says which table it
    /// points to.
    /// </summary>
    public int? ReferenceId { get; set; }

    /// <summary>
    /// Defaults to the local time when the object is constructed.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;

    public User? User { get; set; }

    public CashRegister? CashRegister { get; set; }
}
