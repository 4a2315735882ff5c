namespace PdvHibrido.Core.License;

/// <summary>Configuração do cliente de licença.</summary>
public sealed class LicenseOptions
{
    public const string DefaultApiUrl = "https://licencas.example/api";

    public const string AppIdentifier = "pdv-hibrido";
    public const int DefaultOfflineToleranceDays = 15;
    public const int ValidateIntervalHours = 24;
    public const int HttpTimeoutSeconds = 15;

    public string ApiUrl { get; set; } = DefaultApiUrl;

    /// <summary>Liga o modo análise. Desligado por padrão.</summary>
    public bool SupportAnalysis { get; set; }
    /// <summary>
    /// Endpoints are relative paths joined to ApiUrl. Each starts with "/".
    /// </summary>
    public string ActivateEndpoint { get; set; } = "/license/activate";
    public string ValidateEndpoint { get; set; } = "/license/validate";

    /// <summary>
    /// The *Value properties are the adjustable settings. The constants above only supply their
    /// defaults: 15 days offline, 24 hours between validations, 15 seconds per HTTP call.
    /// </summary>
    public int OfflineToleranceDays { get; set; } = DefaultOfflineToleranceDays;
    public int ValidateIntervalHoursValue { get; set; } = ValidateIntervalHours;
    public int HttpTimeoutSecondsValue { get; set; } = HttpTimeoutSeconds;

    /// <summary>
    /// Prazo até o qual o cache gravado pela versão anterior, ainda sem assinatura, é aceito.
    /// </summary>
    public DateTimeOffset LegacyCacheAcceptedUntil { get; set; } = new(2026, 11, 30, 23, 59, 59, TimeSpan.FromHours(-3));

    /// <summary>Diferença máxima tolerada entre o relógio desta máquina e o do servidor.</summary>
    public TimeSpan MaxClockSkew { get; set; } = TimeSpan.FromMinutes(30);
}
