using System.Globalization;
using System.Text.Json.Nodes;

namespace PdvHibrido.Infrastructure.License;

/// <summary>
/// Resposta do servidor de licenças. Os campos podem vir no nível de cima do JSON ou dentro de
/// um objeto aninhado (ex.: <c>data</c>); os métodos Resolve* leem o nível de cima e os
/// ResolveNested* procuram nos objetos aninhados.
/// </summary>
public sealed class LicenseApiResponse
{
    private const int MaxDepth = 3;

    /// <summary>Status HTTP da resposta; 0 quando não houve resposta.</summary>
    public int HttpStatusCode { get; init; }

    public bool? Success { get; init; }

    public string? Message { get; init; }

    /// <summary>Token de licença assinado (Ed25519), quando o servidor envia um.</summary>
    public string? LicenseToken { get; init; }

    /// <summary>Corpo JSON da resposta; null quando não havia corpo ou ele não era um objeto JSON.</summary>
    public JsonObject? Body { get; init; }

    public static LicenseApiResponse NoResponse(string? message = null) => new() { HttpStatusCode = 0, Message = message };

    public static LicenseApiResponse From(int statusCode, string? content)
    {
        JsonObject? body = null;
        if (!string.IsNullOrWhiteSpace(content))
        {
            try
            {
                body = JsonNode.Parse(content) as JsonObject;
            }
            catch (System.Text.Json.JsonException)
            {
                body = null;
            }
        }

        return new LicenseApiResponse
        {
            HttpStatusCode = statusCode,
            Body = body,
            Success = ReadBool(body, "success"),
            Message = ReadString(body, "message") ?? NestedString(body, "message"),
            LicenseToken = ReadString(body, "license_token") ?? NestedString(body, "license_token")
        };
    }

    public string? ResolveToken() => ReadString(Body, "token", "validation_token", "access_token");

    public string? ResolveStatus() => ReadString(Body, "status");

    public string? ResolveExpiresAt() => ReadString(Body, "expires_at", "expiresAt");

    public int? ResolveOfflineTolerance() => ReadInt(Body, "offline_tolerance_days", "offlineToleranceDays");

    /// <summary>Primeiro valor não vazio de uma das chaves dentro dos objetos aninhados.</summary>
    public string? ResolveNestedString(params string[] keys) => NestedString(Body, keys);

    public int? ResolveNestedInt(params string[] keys) =>
        Nested(Body, 1).Select(o => ReadInt(o, keys)).FirstOrDefault(v => v is not null);

    private static string? NestedString(JsonObject? body, params string[] keys) =>
        Nested(body, 1).Select(o => ReadString(o, keys)).FirstOrDefault(v => v is not null);

    private static bool? ReadBool(JsonObject? body, string key)
    {
        foreach (var obj in new[] { body }.Concat(Nested(body, 1)))
        {
            if (obj?[key] is not JsonValue value)
                continue;
            if (value.TryGetValue<bool>(out var b))
                return b;
            var text = value.ToString().Trim().ToLowerInvariant();
            if (text is "true" or "1")
                return true;
            if (text is "false" or "0")
                return false;
        }

        return null;
    }

    /// <summary>Objetos aninhados, em largura: primeiro os filhos diretos (ex.: data), depois os netos.</summary>
    private static IEnumerable<JsonObject> Nested(JsonObject? root, int depth)
    {
        if (root is null || depth > MaxDepth)
            yield break;

        var children = root.Select(p => p.Value).OfType<JsonObject>().ToList();
        foreach (var child in children)
            yield return child;
        foreach (var child in children)
        foreach (var grandChild in Nested(child, depth + 1))
            yield return grandChild;
    }

    private static string? ReadString(JsonObject? obj, params string[] keys)
    {
        if (obj is null)
            return null;

        foreach (var key in keys)
        {
            if (obj[key] is JsonValue value)
            {
                var text = value.TryGetValue<string>(out var s) ? s : value.ToJsonString();
                if (!string.IsNullOrWhiteSpace(text))
                    return text;
            }
        }

        return null;
    }

    private static int? ReadInt(JsonObject? obj, params string[] keys)
    {
        foreach (var text in keys.Select(k => ReadString(obj, k)))
        {
            if (text is not null && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                return n;
        }

        return null;
    }
}
