/*
 * Holds the company's legal, contact and tax registration data, including its tax regime.
 */
using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Entities;

public class Company
{
    public int Id { get; set; }

    public string LegalName { get; set; } = string.Empty;

    public string? TradeName { get; set; }

    public string? Document { get; set; }

    public string? Phone { get; set; }

    public string? Email { get; set; }

    public string? Address { get; set; }

    public string? City { get; set; }

    public string? State { get; set; }

    public string? Zip { get; set; }

    public string? StateRegistration { get; set; }

    public string? MunicipalRegistration { get; set; }

    public TaxRegime TaxRegime { get; set; }

    /// <summary>
    /// Both timestamps default to construction time; nothing in this class updates UpdatedAt.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;

    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;
}
