using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PdvHibrido.Core.Network;

/// <summary>
/// Qual papel este computador exerce na rede do PDV.
/// </summary>
public sealed class NetworkSettings
{
    public const int DefaultPort = 5180;

    public const string FileName = "network.json";

    public static NetworkSettings Current { get; set; } = new();

    // Sem I, O, 0 nem 1, e em grupos de 4 — para alguém digitar no terminal olhando para a tela.
    private const string KeyAlphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public NetworkMode Mode { get; set; } = NetworkMode.Standalone;
    public int Port { get; set; } = DefaultPort;

    /// <summary>Criada na primeira inicialização do modo servidor e gravada em data/network.json.</summary>
    public string AccessKey { get; set; } = string.Empty;

    /// <summary>
    /// Chave de assinatura. Gerada no modo servidor quando falta ou é curta demais.
    /// </summary>
    public string SigningKey { get; set; } = string.Empty;

    /// <summary>Em modo terminal: o endereço que o autodiscovery encontrou, ou o que foi digitado à mão.</summary>
    public string ServerAddress { get; set; } = string.Empty;

    [JsonIgnore] public bool IsTerminal => Mode == NetworkMode.Terminal;
    [JsonIgnore] public bool IsServer => Mode == NetworkMode.Server;

    public static string DefaultPath => Path.Combine(AppPaths.DataDirectory, FileName);

    /// <summary>
    /// Never throws for a missing, unreadable or malformed file; those cases, and a file holding
    /// JSON null, return the defaults. A loaded file always passes through Normalized, so a server
    /// file without keys gets them generated in memory, but they are not written back here.
    /// </summary>
    public static NetworkSettings Load(string? path = null)
    {
        path ??= DefaultPath;
        try
        {
            if (File.Exists(path))
            {
                var loaded = JsonSerializer.Deserialize<NetworkSettings>(File.ReadAllText(path), Json);
                if (loaded is not null) return loaded.Normalized();
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { /* arquivo corrompido: cai nos padrões */ }
        return new NetworkSettings();
    }

    public void Save(string? path = null)
    {
        path ??= DefaultPath;
        // The normalized copy is what gets saved, so keys generated for server mode are persisted
        // on the first save.
        var normalized = Normalized();
        // Writes to a sibling .tmp file and then moves it over the target. A crash mid-write
        // leaves the old file whole instead of truncated.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(normalized, Json));
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Returns a new instance and leaves this one unchanged. Undefined enum values fall back to
    /// Standalone, and ports outside 1..65535 fall back to 5180.
    /// </summary>
    public NetworkSettings Normalized()
    {
        var s = new NetworkSettings
        {
            Mode = Enum.IsDefined(Mode) ? Mode : NetworkMode.Standalone,
            Port = Port is > 0 and <= 65535 ? Port : DefaultPort,
            AccessKey = NormalizeKey(AccessKey),
            SigningKey = (SigningKey ?? string.Empty).Trim(),
            ServerAddress = (ServerAddress ?? string.Empty).Trim(),
        };

        // Gera o que faltar: a chave de acesso (modo servidor) e a chave de assinatura do licenciamento.
        if (s.Mode == NetworkMode.Server)
        {
            // Keys are generated only in server mode. Terminal and standalone settings keep
            // whatever key was typed, even an empty one.
            if (s.AccessKey.Length == 0) s.AccessKey = NewAccessKey();
            // A key shorter than 32 characters counts as missing. 32 random bytes encode to 44
            // Base64 characters, so a generated key always passes this check later.
            if (s.SigningKey.Length < 32) s.SigningKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        }
        return s;
    }

    /// <summary>Endereço do servidor com a porta embutida, pronto para montar rotas.</summary>
    public Uri? ServerBaseUri() => ParseServerAddress(ServerAddress, Port);

    /// <summary>
    /// Aceita "192.168.1.10", "192.168.1.10:5180", "nome-do-caixa.local" ou a URL inteira. Sem a porta, usa a padrão.
    /// </summary>
    public static Uri? ParseServerAddress(string? address, int defaultPort = DefaultPort)
    {
        var raw = (address ?? string.Empty).Trim().TrimEnd('/');
        if (raw.Length == 0) return null;
        // Without a scheme, Uri.TryCreate does not read "host:port" as a host and port, so http is
        // assumed.
        if (!raw.Contains("://", StringComparison.Ordinal)) raw = "http://" + raw;

        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri)) return null;
        if (uri.Scheme is not ("http" or "https")) return null;
        if (uri.Host.Length == 0) return null;

        var port = uri.IsDefaultPort && !HasExplicitPort(raw) ? defaultPort : uri.Port;
        // The path is reset to "/", so any path or query in the input is dropped.
        return new UriBuilder(uri.Scheme, uri.Host, port, "/").Uri;
    }

    // Uri.IsDefaultPort é true também quando o texto pede explicitamente :80 em http. Sem este cuidado,
    // "host:80" cairia na porta padrão do PDV.
    private static bool HasExplicitPort(string url)
    {
        var afterScheme = url[(url.IndexOf("://", StringComparison.Ordinal) + 3)..];
        var authority = afterScheme.Split('/')[0];
        // In an IPv6 literal the colons inside the brackets belong to the address, so only "]:"
        // marks a port.
        return authority.StartsWith('[')
            ? authority.Contains("]:", StringComparison.Ordinal)
            : authority.Contains(':');
    }

    /// <summary>Algo como K7M2-9XQP: fácil de copiar para o terminal ao lado, mas não chuta-se.</summary>
    public static string NewAccessKey()
    {
        // 8 symbols from a 31-character alphabet give 31^8, about 8.5e11, possible keys.
        Span<char> buffer = stackalloc char[8];
        for (var i = 0; i < buffer.Length; i++)
            buffer[i] = KeyAlphabet[RandomNumberGenerator.GetInt32(KeyAlphabet.Length)];
        return new string(buffer[..4]) + "-" + new string(buffer[4..]);
    }

    /// <summary>
    /// Keeps only letters and digits and uppercases them, so "k7m2 9xqp" becomes "K7M2-9XQP". Input
    /// whose cleaned length is not 8 comes back without a hyphen. The alphabet is not checked, and
    /// char.IsLetterOrDigit also accepts non-ASCII letters.
    /// </summary>
    public static string NormalizeKey(string? key)
    {
        var normalized = new string((key ?? string.Empty)
            .Where(char.IsLetterOrDigit)
            .ToArray())
            .ToUpperInvariant();
        if (normalized.Length != 8) return normalized;
        return normalized[..4] + "-" + normalized[4..];
    }
}
