/*
 * Stores the locally cached license state: key, status, validity dates, offline tolerance, tokens,
 * machine fingerprint and signature.
 */
namespace PdvHibrido.Core.Entities;

public class LicenseCache
{
    public int Id { get; set; }

    public string LicenseKey { get; set; } = string.Empty;

    /// <summary>
    /// Status is free text rather than an enum, so compare it exactly as it is written.
    /// </summary>
    public string Status { get; set; } = string.Empty;

    public DateTimeOffset? ExpiresAt { get; set; }

    public DateTimeOffset? LastValidation { get; set; }

    /// <summary>
    /// A day count; this class does not apply it to LastValidation.
    /// </summary>
    public int OfflineToleranceDays { get; set; }

    public string? Token { get; set; }

    public string MachineFingerprint { get; set; } = string.Empty;

    public string HashSignature { get; set; } = string.Empty;

    public string? LicenseToken { get; set; }
}
