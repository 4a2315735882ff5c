namespace PdvHibrido.Network;

/// <summary>
/// Erro devolvido ao chamar o servidor, com a mensagem ja traduzida para a tela.
/// </summary>
public sealed class RemoteServerException : Exception
{
    /// <summary>
    /// Only this kind is named here; any other string passed as kind makes IsUnavailable false.
    /// </summary>
    public const string KindUnavailable = "unavailable";

    public RemoteServerException(string kind, string message, Exception? inner = null)
        : base(message, inner)
    {
        Kind = kind;
    }

    public string Kind { get; }

    public bool IsUnavailable => Kind == KindUnavailable;
}

public sealed record ConnectionTestResult(
    bool Success, string Message, string? ServerName = null, string? ServerVersion = null);
