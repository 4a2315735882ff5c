/*
 * Carries license check outcomes and the cached license data they refer to. Evaluations are built
 * through Ok, Analysis or Denied, and Allowed combined with Code decides whether login is blocked.
 * The cache snapshot holds key, status, machine fingerprint, dates and token. A separate result
 * type reports administrative actions. Machine info holds the fingerprint and host details.
 */
namespace PdvHibrido.Core.License;

/// <summary>Resultado da consulta ao cache local.</summary>
public sealed class LicenseEvaluation
{
    public bool Allowed { get; init; }
    /// <summary>
    /// An evaluation built without a factory reads as "not_activated" with Allowed false.
    /// </summary>
    public string Code { get; init; } = "not_activated";
    public string UserMessage { get; init; } = string.Empty;
    public int OfflineDaysRemaining { get; init; }
    public LicenseCacheSnapshot? Cache { get; init; }

    /// <summary>
    /// offlineDays is copied into OfflineDaysRemaining. Analysis leaves it at zero even though it
    /// is allowed.
    /// </summary>
    public static LicenseEvaluation Ok(LicenseCacheSnapshot cache, int offlineDays)
        => new() { Allowed = true, Code = "active", UserMessage = "Licenca ativa.", OfflineDaysRemaining = offlineDays, Cache = cache };

    /// <summary>Permitida em modo análise: a licença do arquivo é de outro computador.</summary>
    public static LicenseEvaluation Analysis(LicenseCacheSnapshot cache)
        => new()
        {
            Allowed = true,
            Code = "analysis",
            UserMessage = "Modo analise: a licenca deste arquivo e de outro computador e nao vale nesta maquina. Nada foi sincronizado com o servidor.",
            Cache = cache,
        };

    /// <summary>
    /// Callers choose the code. Only "expired", "blocked", "offline_tolerance", "integrity",
    /// "machine_mismatch", "inactive", "token_required" and "clock" make BlocksLogin true. A denial
    /// with any other code, such as the default "not_activated", has Allowed false but does not
    /// block login.
    /// </summary>
    public static LicenseEvaluation Denied(string code, string message, LicenseCacheSnapshot? cache = null, int offlineDays = 0)
        => new() { Allowed = false, Code = code, UserMessage = message, OfflineDaysRemaining = offlineDays, Cache = cache };

    /// <summary>Bloqueios que impedem o login.</summary>
    public bool BlocksLogin => !Allowed && Code is "expired" or "blocked" or "offline_tolerance" or "integrity"
        or "machine_mismatch" or "inactive" or "token_required" or "clock";
}

/// <summary>Cache local da licença, em forma tipada.</summary>
public sealed class LicenseCacheSnapshot
{
    public string LicenseKey { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string MachineFingerprint { get; init; } = string.Empty;
    /// <summary>
    /// Both dates are nullable, so readers must handle a cache with no known expiry or last
    /// validation.
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; init; }
    public DateTimeOffset? LastValidation { get; init; }
    public int OfflineToleranceDays { get; init; }
    public string? Token { get; init; }
}

/// <summary>Resultado de uma ação administrativa (ativar/trocar chave).</summary>
public sealed class LicenseActionResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;

    public static LicenseActionResult Ok(string message) => new() { Success = true, Message = message };
    public static LicenseActionResult Fail(string message) => new() { Success = false, Message = message };
}

/// <summary>Identificação desta máquina para o licenciamento.</summary>
public sealed class MachineInfo
{
    /// <summary>
    /// DiskSerial and Mac may be null, while Fingerprint and Hostname default to empty strings.
    /// </summary>
    public string Fingerprint { get; init; } = string.Empty;
    public string Hostname { get; init; } = string.Empty;
    public string? DiskSerial { get; init; }
    public string? Mac { get; init; }
}
