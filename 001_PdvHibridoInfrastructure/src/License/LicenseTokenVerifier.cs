/*
 * Checks a server-issued license token offline and turns it into LicenseTokenClaims. TryVerify
 * splits the token at dots into exactly three parts, base64url-decodes each, parses the first two
 * as JSON objects and requires alg EdDSA. It then verifies the Ed25519 signature with the key
 * imported once in the constructor. Only after the signature holds are the app, required claims
 * and dates read from the payload. Rejections return false with a message in error.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using NSec.Cryptography;

namespace PdvHibrido.Infrastructure.License;

/// <summary>
/// Confere offline o token de licença emitido pelo servidor: JWS compacto
/// (<c>cabeçalho.dados.assinatura</c>, base64url, <c>alg</c> = EdDSA) assinado com Ed25519.
/// A assinatura cobre <c>cabeçalho.dados</c> e é conferida contra a chave pública embutida.
/// Sem chave pública configurada nenhum token é aceito.
/// </summary>
public sealed class LicenseTokenVerifier
{
    /// <summary>
    /// Chave pública Ed25519 do servidor de licenças (32 bytes, base64). Ainda não definida
    /// nesta versão: enquanto estiver vazia, todo token é recusado.
    /// </summary>
    private const string EmbeddedPublicKey = "";

    private static readonly SignatureAlgorithm Algorithm = SignatureAlgorithm.Ed25519;

    /// <summary>
    /// Null when the embedded key is blank or does not import as a raw Ed25519 public key;
    /// TryVerify then rejects every token before looking at it.
    /// </summary>
    private readonly PublicKey? _publicKey;

    public LicenseTokenVerifier()
    {
        if (!string.IsNullOrWhiteSpace(EmbeddedPublicKey)
            && PublicKey.TryImport(Algorithm, Convert.FromBase64String(EmbeddedPublicKey), KeyBlobFormat.RawPublicKey, out var key))
        {
            _publicKey = key;
        }
    }

    public bool TryVerify(string token, string app, out LicenseTokenClaims? claims, out string? error)
    {
        // claims is cleared first so every false return leaves it null; it is assigned only at the
        // end, after all checks pass.
        claims = null;
        if (_publicKey is null)
        {
            error = "Chave publica de verificacao da licenca nao configurada nesta versao.";
            return false;
        }

        var parts = (token ?? string.Empty).Trim().Split('.');
        if (parts.Length != 3)
        {
            error = "Token de licenca em formato invalido.";
            return false;
        }

        JsonObject? header;
        JsonObject? payload;
        byte[] signature;
        try
        {
            // The as JsonObject cast turns valid JSON that is not an object (an array, a number)
            // into null, which the check below rejects.
            header = JsonNode.Parse(Base64UrlDecode(parts[0])) as JsonObject;
            payload = JsonNode.Parse(Base64UrlDecode(parts[1])) as JsonObject;
            signature = Base64UrlDecode(parts[2]);
        }
        catch (Exception ex) when (ex is FormatException or System.Text.Json.JsonException)
        {
            error = "Token de licenca em formato invalido.";
            return false;
        }

        if (header is null || payload is null || !string.Equals(Text(header, "alg"), "EdDSA", StringComparison.Ordinal))
        {
            error = "Token de licenca em formato invalido.";
            return false;
        }

        // The signature covers the base64url text of header and payload as received, not the
        // decoded JSON, so the two parts are rejoined exactly as they came in.
        var signedPart = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
        if (!Algorithm.Verify(_publicKey, signedPart, signature))
        {
            error = "Assinatura do token de licenca invalida.";
            return false;
        }

        // app wins over aud, and the comparison ignores case, so an app claim of PDV matches pdv.
        var tokenApp = Text(payload, "app") ?? Text(payload, "aud");
        if (!string.Equals(tokenApp, app, StringComparison.OrdinalIgnoreCase))
        {
            error = "Token de licenca emitido para outro aplicativo.";
            return false;
        }

        var licenseKey = Text(payload, "license_key");
        var machineHash = Text(payload, "machine_hash");
        var issuedAt = Date(payload, "iat") ?? Date(payload, "issued_at");
        if (string.IsNullOrWhiteSpace(licenseKey) || string.IsNullOrWhiteSpace(machineHash) || issuedAt is null)
        {
            error = "Token de licenca incompleto.";
            return false;
        }

        // expires_at wins over exp, LeaseUntil stays null when absent, and OfflineToleranceDays
        // falls back to 0 when missing or not an integer.
        claims = new LicenseTokenClaims
        {
            LicenseKey = licenseKey,
            Status = Text(payload, "status") ?? string.Empty,
            ExpiresAt = Date(payload, "expires_at") ?? Date(payload, "exp"),
            IssuedAt = issuedAt.Value,
            LeaseUntil = Date(payload, "lease_until"),
            OfflineToleranceDays = int.TryParse(Text(payload, "offline_tolerance_days"), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var days) ? days : 0,
            MachineHash = machineHash
        };
        error = null;
        return true;
    }

    private static string? Text(JsonObject obj, string key)
    {
        if (obj[key] is not JsonValue value)
            return null;
        // Non-string values such as numbers come back as their JSON text, so a numeric iat still
        // reaches Date as a string it can parse.
        var text = value.TryGetValue<string>(out var s) ? s : value.ToJsonString();
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    /// <summary>Data ISO 8601 ou segundos Unix.</summary>
    private static DateTimeOffset? Date(JsonObject obj, string key)
    {
        var text = Text(obj, key);
        if (text is null)
            return null;
        // Whole numbers are taken as Unix seconds before ISO 8601 is tried; ISO strings without an
        // offset are read as UTC.
        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds))
            return DateTimeOffset.FromUnixTimeSeconds(seconds);
        return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date)
            ? date
            : null;
    }

    private static byte[] Base64UrlDecode(string value)
    {
        var s = value.Replace('-', '+').Replace('_', '/');
        // Restores the padding base64url drops: a 6-character part gets (4 - 6 % 4) % 4 = 2 '='
        // signs, and an 8-character part gets none.
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        return Convert.FromBase64String(s);
    }
}
