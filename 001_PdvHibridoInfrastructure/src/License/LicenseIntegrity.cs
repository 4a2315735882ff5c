using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using PdvHibrido.Core.Entities;

namespace PdvHibrido.Infrastructure.License;

/// <summary>
/// Assinatura local (HMAC-SHA256) dos campos do cache de licença, gravada em
/// <see cref="LicenseCache.HashSignature"/>. Detecta edição manual do banco em caches antigos que
/// não têm token assinado pelo servidor; não substitui o token.
/// </summary>
public static class LicenseIntegrity
{
    private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("PdvHibrido.LicenseCache.Integrity.v1"));

    public static string Sign(LicenseCache cache)
    {
        var hash = HMACSHA256.HashData(Key, Encoding.UTF8.GetBytes(Canonical(cache)));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static bool Verify(LicenseCache cache)
    {
        if (string.IsNullOrWhiteSpace(cache.HashSignature))
            return false;

        var expected = Encoding.ASCII.GetBytes(Sign(cache));
        var stored = Encoding.ASCII.GetBytes(cache.HashSignature.Trim().ToLowerInvariant());
        return expected.Length == stored.Length && CryptographicOperations.FixedTimeEquals(expected, stored);
    }

    /// <summary>
    /// Dates are taken in Unix milliseconds, so the offset or the text format the database uses
    /// does not change the signature.
    /// </summary>
    private static string Canonical(LicenseCache cache) => string.Join("|",
        cache.LicenseKey,
        cache.Status,
        cache.ExpiresAt?.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture) ?? string.Empty,
        cache.LastValidation?.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture) ?? string.Empty,
        cache.OfflineToleranceDays.ToString(CultureInfo.InvariantCulture),
        cache.Token ?? string.Empty,
        cache.MachineFingerprint,
        cache.LicenseToken ?? string.Empty);
}
