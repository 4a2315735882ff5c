namespace PdvHibrido.Core.Integrations;

/// <summary>
/// As maquininhas que o sistema sabe cobrar.
/// </summary>
public static class TerminalProviders
{
    public const string PagBank = "PagBank";
    public const string MercadoPago = "MercadoPago";

    /// <summary>
    /// Unknown provider names are shown as given, and null is shown as a dash.
    /// </summary>
    public static string Label(string? provider) => provider switch
    {
        PagBank => "PagBank",
        MercadoPago => "Mercado Pago",
        _ => provider ?? "—",
    };
}

/// <summary>O que a interface precisa saber sobre a maquininha ativa, independente do fornecedor.</summary>
public sealed class CardTerminalInfo
{
    public string Provider { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
    /// <summary>
    /// When Simulation is true, Badge shows the simulation text in place of Detail.
    /// </summary>
    public bool Simulation { get; init; }

    /// <summary>Se a cobrança pode ser cancelada enquanto aguarda a maquininha.</summary>
    public bool CanCancelWhileWaiting { get; init; }

    /// <summary>Se o estorno só vale para o último pagamento.</summary>
    public bool RefundsLastOnly { get; init; }

    /// <summary>Se a maquininha também cobra Pix.</summary>
    public bool AllowsPix { get; init; }

    /// <summary>
    /// In simulation, Detail is replaced by the simulation text.
    /// </summary>
    public string Badge => Name + " · " + (Simulation ? "modo simulacao" : Detail);

    /// <summary>O tipo de cartão que cada método de pagamento do PDV aciona na maquininha.
    /// Pix só passa por ela quando a maquininha permite.</summary>
    public TerminalCardType? CardTypeFor(Enums.PaymentMethod method) =>
        TerminalRules.CardTypeFor(method) ?? (AllowsPix && method == Enums.PaymentMethod.Pix
            ? TerminalCardType.Pix
            : null);
}
