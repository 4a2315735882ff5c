namespace PdvHibrido.Infrastructure.Integrations;

/// <summary>Chaves em app_meta compartilhadas entre as integrações.</summary>
public static class IntegrationKeys
{
    public const string PagBankEnabled = "integration.pagbank.enabled";
    public const string MercadoPagoEnabled = "integration.mercadopago.enabled";

    /// <summary>Chave "ligado" de cada maquininha de cartão; só uma pode estar ligada por vez.</summary>
    public static IReadOnlyList<string> CardTerminalSwitches { get; } = [PagBankEnabled, MercadoPagoEnabled];
}
