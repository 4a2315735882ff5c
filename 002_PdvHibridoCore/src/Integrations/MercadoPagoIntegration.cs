namespace PdvHibrido.Core.Integrations;

/// <summary>Uma maquininha da conta Mercado Pago, vista pela carteira de pagamento da API.</summary>
public sealed record MercadoPagoTerminal(
    string Id,
    string PosId,
    string StoreId,
    string ExternalPosId,
    string OperatingMode)
{
    /// <summary>
    /// The comparison ignores case, so "pdv" also counts as PDV mode.
    /// </summary>
    public bool IsPdvMode => string.Equals(OperatingMode, "PDV", StringComparison.OrdinalIgnoreCase);

    /// <summary>A parte do Id depois de "__", ou o Id inteiro quando não há separador.</summary>
    public string Serial => SerialOf(Id);

    /// <summary>A parte de um Id de maquininha depois de "__", ou o Id inteiro sem separador.</summary>
    public static string SerialOf(string id) => id.Contains("__", StringComparison.Ordinal)
        ? id[(id.IndexOf("__", StringComparison.Ordinal) + 2)..]
        : id;

    /// <summary>
    /// The Id is split at the first "__". "ABC__123" gives Model "ABC" and Serial "123". Without a
    /// separator, Model is empty and Serial is the whole Id.
    /// </summary>
    public string Model => Id.Contains("__", StringComparison.Ordinal)
        ? Id[..Id.IndexOf("__", StringComparison.Ordinal)]
        : string.Empty;

    public string Label => $"{Serial} · {Model} · modo {(IsPdvMode ? "PDV (integrado)" : OperatingMode)}";
}

/// <summary>Resultado da listagem de maquininhas da conta.</summary>
public sealed class MercadoPagoTerminalList
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public IReadOnlyList<MercadoPagoTerminal> Terminals { get; init; } = Array.Empty<MercadoPagoTerminal>();
}
