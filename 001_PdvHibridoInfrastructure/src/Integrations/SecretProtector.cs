/*
 * Converts secrets to a storable string with Windows DPAPI at machine scope, marked by a "dpapi:"
 * prefix, and back again. On other systems Protect returns the text unchanged. Unprotect returns
 * empty for a prefixed value there.
 */
using System.Security.Cryptography;
using System.Text;

namespace PdvHibrido.Infrastructure.Integrations;

/// <summary>Guarda tokens (ex.: PayGo) no SQLite com DPAPI no Windows; noutro SO devolve vazio no load.</summary>
internal static class SecretProtector
{
    private const string Prefix = "dpapi:";

    /// <summary>
    /// Both calls must use the same entropy. If it differs, an existing blob fails to decrypt and
    /// reads back as empty.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PdvHibrido.Integrations.v1");

    public static string Protect(string? plain)
    {
        if (string.IsNullOrWhiteSpace(plain))
            return string.Empty;
        if (!OperatingSystem.IsWindows())
            return plain; // ex.: gravação direta em dev; em prod Windows usa DPAPI

        var data = Encoding.UTF8.GetBytes(plain.Trim());
        var blob = ProtectedData.Protect(data, Entropy, DataProtectionScope.LocalMachine);
        return Prefix + Convert.ToBase64String(blob);
    }

    public static string Unprotect(string? stored)
    {
        if (string.IsNullOrEmpty(stored))
            return string.Empty;
        // Values without the prefix are returned as stored, including those that Protect wrote on
        // a system other than Windows.
        if (!stored.StartsWith(Prefix, StringComparison.Ordinal))
            return stored; // texto legado, raro

        if (!OperatingSystem.IsWindows())
            return string.Empty;

        try
        {
            var blob = Convert.FromBase64String(stored[Prefix.Length..]);
            var raw = ProtectedData.Unprotect(blob, Entropy, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(raw);
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or FormatException)
        {
            return string.Empty;
        }
    }
}
