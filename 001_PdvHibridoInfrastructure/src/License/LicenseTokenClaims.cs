namespace PdvHibrido.Infrastructure.License;

/// <summary>Dados do token de licença assinado pelo servidor, já com a assinatura conferida.</summary>
public sealed class LicenseTokenClaims
{
    public string LicenseKey { get; init; } = string.Empty;

    public string Status { get; init; } = string.Empty;

    public DateTimeOffset? ExpiresAt { get; init; }

    public DateTimeOffset IssuedAt { get; init; }

    /// <summary>Limite de uso offline concedido pelo servidor, quando houver.</summary>
    public DateTimeOffset? LeaseUntil { get; init; }

    public int OfflineToleranceDays { get; init; }

    /// <summary>Impressão digital da máquina para a qual o token foi emitido.</summary>
    public string MachineHash { get; init; } = string.Empty;
}
