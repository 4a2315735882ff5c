using System.Buffers.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace PdvHibrido.Network;

/// <summary>
/// Stateless bearer tokens for terminals and phones: <c>b64url("userId:expiresUnix").b64url(hmac)</c>,
/// signed with HMAC-SHA256 under the server's SigningKey. Nothing is stored, so a token outlives a
/// server restart as long as the key is the same; only user deactivation cuts it.
/// </summary>
public sealed class SessionTokens
{
    /// <summary>Um turno inteiro da padaria sem pedir o login de novo.</summary>
    public static readonly TimeSpan DefaultLifetime = TimeSpan.FromHours(24);

    private readonly byte[] _key;
    private readonly TimeSpan _lifetime;

    /// <summary>
    /// An empty signing key (non-server settings, e.g. tests on loopback) falls back to a random
    /// key, so tokens are never signed with an empty one; they then die with the process.
    /// </summary>
    public SessionTokens(string signingKey, TimeSpan? lifetime)
    {
        _key = string.IsNullOrEmpty(signingKey)
            ? RandomNumberGenerator.GetBytes(32)
            : Encoding.UTF8.GetBytes(signingKey);
        _lifetime = lifetime ?? DefaultLifetime;
    }

    public string Issue(int userId)
    {
        var expires = DateTimeOffset.UtcNow.Add(_lifetime).ToUnixTimeSeconds();
        var payload = Encoding.UTF8.GetBytes(
            userId.ToString(CultureInfo.InvariantCulture) + ":" + expires.ToString(CultureInfo.InvariantCulture));
        return Base64Url.EncodeToString(payload) + "." + Base64Url.EncodeToString(HMACSHA256.HashData(_key, payload));
    }

    /// <summary>Rejects null, empty, malformed, tampered and expired tokens.</summary>
    public bool TryValidate(string? token, out int userId)
    {
        userId = 0;
        if (string.IsNullOrEmpty(token))
        {
            return false;
        }

        var dot = token.IndexOf('.');
        if (dot <= 0 || dot == token.Length - 1)
        {
            return false;
        }

        byte[] payload, mac;
        try
        {
            payload = Base64Url.DecodeFromChars(token.AsSpan(0, dot));
            mac = Base64Url.DecodeFromChars(token.AsSpan(dot + 1));
        }
        catch (FormatException)
        {
            return false;
        }

        if (!CryptographicOperations.FixedTimeEquals(mac, HMACSHA256.HashData(_key, payload)))
        {
            return false;
        }

        var parts = Encoding.UTF8.GetString(payload).Split(':');
        if (parts.Length != 2
            || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var id)
            || !long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var expires)
            || expires <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
        {
            return false;
        }

        userId = id;
        return true;
    }
}
