/*
 * Defines a configurable payment option: a display name, a payment kind, a fee percentage, a sort
 * order and an active flag.
 */
using System.ComponentModel.DataAnnotations.Schema;
using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Entities;

public class PaymentMethodOption
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public PaymentMethod Kind { get; set; }

    public decimal FeePercent { get; set; }

    public int SortOrder { get; set; }

    public bool Active { get; set; } = true;

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;

    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;

    /// <summary>
    /// Not stored; it asks PaymentMethodRules on every read, so it follows Kind.
    /// </summary>
    [NotMapped]
    public bool AllowsFee => PaymentMethodRules.AllowsFee(Kind);
}
