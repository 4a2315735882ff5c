/*
 * Decides whether this computer may run the application. It reads the single stored license row
 * and accepts it through a signed license token or, failing that, an integrity signature. It then
 * checks the machine fingerprint, status, expiry, clock and offline lease, in that order, and
 * returns a LicenseEvaluation. ActivateAsync and SyncOnlineAsync call the license API, turn the
 * reply into a new record with BuildCache, and sign and upsert it with SaveCacheAsync. Each
 * database access opens its own short-lived context from the factory. With SupportAnalysis set,
 * denials become analysis results, and activation or sync is refused while the stored record isn't
 * active.
 */
using Microsoft.EntityFrameworkCore;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.License;
using PdvHibrido.Infrastructure.Persistence;

namespace PdvHibrido.Infrastructure.License;

public sealed class LicenseService : ILicenseService
{
    /// <summary>
    /// Denial codes for which login tries a silent online sync before evaluating again. Codes not
    /// listed here, such as "clock" or "not_activated", are returned as they are.
    /// </summary>
    private static readonly string[] RecoverableCodes =
    {
        "expired", "blocked", "inactive", "offline_tolerance", "token_required"
    };

    private readonly IDbContextFactory<PdvDbContext> _dbFactory;
    private readonly MachineFingerprintService _fingerprint;
    private readonly LicenseApiClient _api;
    private readonly LicenseOptions _options;
    private readonly LicenseTokenVerifier _verifier;

    /// <summary>
    /// Returned when BuildCache yields null, which happens when a license token in the reply fails
    /// verification or names another key or machine. Nothing is saved in that case.
    /// </summary>
    private const string UntrustedResponseMessage =
        "Nao foi possivel confirmar a resposta do servidor de licencas. Verifique a data e a hora do computador e tente novamente.";

    public LicenseService(
        IDbContextFactory<PdvDbContext> dbFactory,
        MachineFingerprintService fingerprint,
        LicenseApiClient api,
        LicenseOptions options,
        LicenseTokenVerifier verifier)
    {
        _dbFactory = dbFactory;
        _fingerprint = fingerprint;
        _api = api;
        _options = options;
        _verifier = verifier;
    }

    public MachineInfo GetMachineInfo() => _fingerprint.Collect();

    public async Task<LicenseEvaluation> EvaluateForLoginAsync(CancellationToken cancellationToken = default)
    {
        // In analysis mode there is no reactivation or sync at all, only one offline evaluation.
        if (_options.SupportAnalysis)
            return await EvaluateAsync(attemptOnlineSync: false, cancellationToken);

        var evaluation = await EvaluateAsync(attemptOnlineSync: false, cancellationToken);
        if (evaluation.Allowed)
            return evaluation;

        // In this mode "machine_mismatch" always carries the snapshot of the verified record, so
        // the stored key can be reused to re-bind the license to this machine. If activation
        // fails, the code is not in RecoverableCodes, so the original denial is returned.
        if (evaluation.Code == "machine_mismatch" && evaluation.Cache?.LicenseKey is { Length: > 0 } licenseKey)
        {
            var activation = await ActivateAsync(licenseKey, cancellationToken);
            if (activation.Success)
                return await EvaluateAsync(attemptOnlineSync: false, cancellationToken);
        }

        if (!RecoverableCodes.Contains(evaluation.Code))
            return evaluation;

        // The silent sync result is ignored. The re-evaluation reads whatever the sync saved, and
        // passing false keeps the call to at most one network round.
        await SyncOnlineAsync(silent: true, cancellationToken);
        return await EvaluateAsync(attemptOnlineSync: false, cancellationToken);
    }

    /// <summary>
    /// Allowed results pass through unchanged. In analysis mode every denial is turned into
    /// LicenseEvaluation.Analysis with the denial's snapshot, which is null for "not_activated".
    /// </summary>
    public async Task<LicenseEvaluation> EvaluateAsync(bool attemptOnlineSync = true, CancellationToken cancellationToken = default)
    {
        var evaluation = await EvaluateCoreAsync(attemptOnlineSync, cancellationToken);
        if (evaluation.Allowed)
            return evaluation;
        if (!_options.SupportAnalysis)
            return evaluation;

        return LicenseEvaluation.Analysis(evaluation.Cache);
    }

    /// <summary>
    /// The first failing check decides the code. If every check passes, the result is allowed, with
    /// the number of days left before an online validation is needed.
    /// </summary>
    private async Task<LicenseEvaluation> EvaluateCoreAsync(
        bool attemptOnlineSync,
        CancellationToken cancellationToken)
    {
        LicenseCache? stored;
        await using (var db = await _dbFactory.CreateDbContextAsync(cancellationToken))
        {
            // The service keeps at most one row, always written with Id 1, so reading the first
            // row is enough.
            stored = await db.LicenseCaches.AsNoTracking().FirstOrDefaultAsync(cancellationToken);
        }

        if (stored is null)
        {
            return LicenseEvaluation.Denied(
                "not_activated",
                "Este computador ainda nao possui uma licenca ativada. Acesse Licenca no menu para ativar.");
        }

        var trusted = ResolveTrusted(stored);
        if (trusted is null)
        {
            // In analysis mode a record that cannot be verified but has a key is kept and reported
            // with its raw stored values. Otherwise the row is deleted, so the next activation
            // starts from an empty table.
            if (_options.SupportAnalysis && !string.IsNullOrWhiteSpace(stored.LicenseKey))
            {
                return LicenseEvaluation.Denied(
                    "machine_mismatch",
                    "Esta licenca esta vinculada a outro computador. Ative novamente nesta maquina ou fale com o suporte.",
                    ToSnapshot(stored));
            }

            await DeleteCacheAsync(cancellationToken);
            return LicenseEvaluation.Denied(
                "not_activated",
                "Ative sua licenca neste computador. Informe a chave e clique em Ativar licenca.");
        }

        var cached = trusted.Cache;
        var machine = _fingerprint.Collect();
        // The comparison ignores case, matching the fingerprint check in BuildCache.
        if (!string.Equals(machine.Fingerprint, cached.MachineFingerprint, StringComparison.OrdinalIgnoreCase))
        {
            return LicenseEvaluation.Denied(
                "machine_mismatch",
                "Esta licenca esta vinculada a outro computador. Ative novamente nesta maquina ou fale com o suporte.",
                ToSnapshot(cached));
        }

        // A legacy record has no token and was accepted only by its integrity signature. Once the
        // local clock passes LegacyCacheAcceptedUntil, such a record needs a token.
        var legacyExpired = trusted.IsLegacy && DateTimeOffset.Now > _options.LegacyCacheAcceptedUntil;

        // The sync goes back through EvaluateAsync with sync turned off, so a single call never
        // syncs twice.
        if (attemptOnlineSync && (legacyExpired || ShouldSyncOnline(cached)))
        {
            await SyncOnlineAsync(silent: true, cancellationToken);
            return await EvaluateAsync(attemptOnlineSync: false, cancellationToken);
        }

        // Reached when no sync was attempted, or when the sync did not replace the legacy record
        // with one that has a token.
        if (legacyExpired)
        {
            return LicenseEvaluation.Denied(
                "token_required",
                "Conecte este computador a internet para validar a licenca e clique em Sincronizar em Licenca.",
                ToSnapshot(cached));
        }

        // Only token records have IssuedAt. Example: issued at 12:00 UTC with MaxClockSkew of 5
        // minutes; a local UTC time of 11:50 is before 11:55, so the result is "clock".
        if (trusted.IssuedAt is { } issued && DateTimeOffset.UtcNow < issued - _options.MaxClockSkew)
        {
            return LicenseEvaluation.Denied(
                "clock",
                "A data e a hora deste computador estao atrasadas em relacao a ultima validacao da licenca. Ajuste o relogio do Windows e tente novamente.",
                ToSnapshot(cached));
        }

        if (cached.Status == "blocked")
        {
            return LicenseEvaluation.Denied("blocked", "Esta licenca foi bloqueada pelo administrador. Entre em contato com o suporte.", ToSnapshot(cached));
        }

        // A canceled license is reported with the code "blocked", so callers see one code for both
        // cases.
        if (cached.Status == "canceled")
        {
            return LicenseEvaluation.Denied("blocked", "Esta licenca foi cancelada. Entre em contato com o suporte.", ToSnapshot(cached));
        }

        // A record is expired when the server status says so or when its ExpiresAt is in the past.
        // A null ExpiresAt never expires.
        if (cached.Status == "expired" || IsExpired(cached))
        {
            return LicenseEvaluation.Denied("expired", "Sua licenca expirou. Renove para continuar usando o sistema.", ToSnapshot(cached));
        }

        // Any other status, including unknown values passed through by NormalizeRemoteStatus,
        // counts as inactive.
        if (cached.Status != "active")
        {
            return LicenseEvaluation.Denied("inactive", "Sua licenca nao esta ativa no momento. Verifique a situacao em Licenca.", ToSnapshot(cached));
        }

        // For token records the lease end is rounded up to whole days: 2.1 days ahead gives 3, 0.2
        // gives 1, and a past lease gives 0. Legacy records count calendar days since the last
        // validation instead.
        var remainingDays = trusted.LeaseUntil is { } lease
            ? Math.Max(0, (int)Math.Ceiling((lease - DateTimeOffset.UtcNow).TotalDays))
            : OfflineDaysRemaining(cached);
        if (remainingDays <= 0)
        {
            return LicenseEvaluation.Denied(
                "offline_tolerance",
                "O sistema ficou muito tempo sem conexao com o servidor de licencas. Conecte a internet e sincronize em Licenca.",
                ToSnapshot(cached));
        }

        return LicenseEvaluation.Ok(ToSnapshot(cached), remainingDays);
    }

    /// <summary>
    /// Trusted cache. Signed tokens are the source of truth; without a token the legacy cache
    /// is accepted only if its integrity signature checks out.
    /// </summary>
    private TrustedLicense? ResolveTrusted(LicenseCache stored)
    {
        // When a license token is stored, the record is rebuilt entirely from its claims, and the
        // other stored columns are ignored except Token. A token that fails verification returns
        // null, with no fallback to the integrity signature.
        if (!string.IsNullOrWhiteSpace(stored.LicenseToken))
        {
            return _verifier.TryVerify(stored.LicenseToken, "pdv-hibrido", out var claims, out _)
                ? new TrustedLicense(FromClaims(claims!, stored.Token, stored.LicenseToken), claims!.IssuedAt, claims.LeaseUntil)
                : null;
        }

        // This path passes null for IssuedAt and LeaseUntil, which makes the result legacy.
        return LicenseIntegrity.Verify(stored) ? new TrustedLicense(stored, null, null) : null;
    }

    public async Task<LicenseActionResult> ActivateAsync(string licenseKey, CancellationToken cancellationToken = default)
    {
        licenseKey = licenseKey.Trim();
        if (string.IsNullOrWhiteSpace(licenseKey))
            return LicenseActionResult.Fail("Informe a chave da licenca.");

        // Refused in analysis mode when the stored record has a key and its status is not active.
        if (await AnalysisBlocksLicenseServerAsync(cancellationToken))
        {
            return LicenseActionResult.Fail(
                "Modo analise: esta base e de outro computador. A licenca nao foi ativada nesta maquina.");
        }

        // The fingerprint is collected once. It is sent to the server and then used to check the
        // claims of the returned token.
        var machine = _fingerprint.Collect();
        try
        {
            var response = await _api.ActivateAsync(new
            {
                license_key = licenseKey,
                machine_fingerprint = machine.Fingerprint,
                hostname = machine.Hostname,
                mac = machine.Mac,
                disk_serial = machine.DiskSerial,
                client_app = "pdv-hibrido"
            }, cancellationToken);

            // A status of 0 or any 5xx saves nothing. A 4xx reply is mapped and saved like any
            // other.
            if (IsServerUnavailable(response))
            {
                return LicenseActionResult.Fail(
                    "O servidor de licencas nao respondeu corretamente. Tente novamente em alguns minutos.");
            }

            // With no previous record, missing fields fall back to option defaults rather than old
            // values.
            var mapped = BuildCache(response, licenseKey, machine.Fingerprint, previous: null);
            if (mapped is null)
                return LicenseActionResult.Fail(UntrustedResponseMessage);

            // The reply is saved even when its status is not active. A blocked or expired answer
            // therefore replaces the local record, and later offline evaluations deny as well.
            await SaveCacheAsync(mapped, cancellationToken);

            if (mapped.Status != "active")
                return LicenseActionResult.Fail(response.Message ?? "Licenca nao esta ativa.");

            return LicenseActionResult.Ok("Licenca ativada com sucesso neste computador.");
        }
        catch (HttpRequestException)
        {
            return LicenseActionResult.Fail(
                "Nao foi possivel conectar ao servidor de licencas. Verifique sua internet, firewall ou antivirus.");
        }
        catch (TaskCanceledException)
        {
            return LicenseActionResult.Fail("Tempo esgotado ao contatar o servidor de licencas. Tente novamente.");
        }
        catch
        {
            return LicenseActionResult.Fail(
                "Nao foi possivel ativar a licenca agora. Verifique sua internet e tente novamente.");
        }
    }

    public Task<LicenseActionResult> SyncOnlineAsync(CancellationToken cancellationToken = default) =>
        SyncOnlineAsync(silent: false, cancellationToken);

    /// <summary>
    /// With silent set, every message is empty. It is used by evaluation paths that only re-read
    /// the saved record.
    /// </summary>
    private async Task<LicenseActionResult> SyncOnlineAsync(bool silent, CancellationToken cancellationToken)
    {
        LicenseCache? stored;
        await using (var db = await _dbFactory.CreateDbContextAsync(cancellationToken))
        {
            stored = await db.LicenseCaches.AsNoTracking().FirstOrDefaultAsync(cancellationToken);
        }

        if (stored is null)
        {
            return LicenseActionResult.Fail(silent ? string.Empty : "Nenhuma licenca local encontrada.");
        }

        if (await AnalysisBlocksLicenseServerAsync(cancellationToken))
        {
            return LicenseActionResult.Fail(silent
                ? string.Empty
                : "Modo analise: esta base e de outro computador. A licenca nao foi sincronizada.");
        }

        // The key and fingerprint sent come from the verified view when there is one. Otherwise
        // the raw stored values are used, so a record that fails verification can still be
        // refreshed.
        var cached = ResolveTrusted(stored)?.Cache ?? stored;

        try
        {
            var response = await _api.ValidateAsync(new
            {
                license_key = cached.LicenseKey,
                machine_fingerprint = cached.MachineFingerprint,
                token = cached.Token,
                client_app = "pdv-hibrido"
            }, cancellationToken);

            if (IsServerUnavailable(response))
            {
                return LicenseActionResult.Fail(silent
                    ? string.Empty
                    : "Nao foi possivel sincronizar agora. O sistema continua funcionando offline dentro do prazo permitido.");
            }

            // The current record is passed as previous, so fields the server omits keep their old
            // values.
            var mapped = BuildCache(response, cached.LicenseKey, cached.MachineFingerprint, cached);
            if (mapped is null)
                return LicenseActionResult.Fail(silent ? string.Empty : UntrustedResponseMessage);

            await SaveCacheAsync(mapped, cancellationToken);

            if (mapped.Status != "active")
                return LicenseActionResult.Fail(silent ? string.Empty : response.Message ?? "Licenca nao esta ativa no servidor.");

            return LicenseActionResult.Ok(silent ? string.Empty : "Licenca sincronizada com sucesso.");
        }
        catch
        {
            return LicenseActionResult.Fail(silent
                ? string.Empty
                : "Nao foi possivel sincronizar agora. O sistema continua funcionando offline dentro do prazo permitido.");
        }
    }

    /// <summary>
    /// LastValidation is taken from the token's issue time, so ShouldSyncOnline measures from
    /// issuance. Id is fixed at 1 to keep a single row.
    /// </summary>
    private static LicenseCache FromClaims(LicenseTokenClaims claims, string? apiToken, string licenseToken) => new()
    {
        Id = 1,
        LicenseKey = claims.LicenseKey,
        Status = NormalizeRemoteStatus(claims.Status),
        ExpiresAt = claims.ExpiresAt,
        LastValidation = claims.IssuedAt,
        OfflineToleranceDays = claims.OfflineToleranceDays,
        Token = apiToken,
        MachineFingerprint = claims.MachineHash,
        LicenseToken = licenseToken
    };

    private static bool IsServerUnavailable(LicenseApiResponse response) =>
        response.HttpStatusCode == 0 || response.HttpStatusCode >= 500;

    /// <summary>
    /// A reply carrying a license token is accepted only if the token verifies and its key and
    /// machine hash match the request, ignoring case. A null result makes the caller fail without
    /// saving. A reply without a token is mapped field by field.
    /// </summary>
    private LicenseCache? BuildCache(
        LicenseApiResponse response,
        string licenseKey,
        string fingerprint,
        LicenseCache? previous)
    {
        // Token lookup order: the resolved token, then the nested token fields, then the previous
        // record's token.
        var apiToken = response.ResolveToken()
            ?? response.ResolveNestedString("token", "validation_token", "access_token")
            ?? previous?.Token;

        if (!string.IsNullOrWhiteSpace(response.LicenseToken))
        {
            return _verifier.TryVerify(response.LicenseToken, "pdv-hibrido", out var claims, out _)
                && string.Equals(claims!.LicenseKey, licenseKey, StringComparison.OrdinalIgnoreCase)
                && string.Equals(claims.MachineHash, fingerprint, StringComparison.OrdinalIgnoreCase)
                ? FromClaims(claims, apiToken, response.LicenseToken)
                : (LicenseCache?)null;
        }

        return MapApiResponse(response, licenseKey, fingerprint, previous);
    }

    /// <summary>
    /// Each field is taken from the first source that has it: the top-level value, then the nested
    /// value, then the previous record, then the option default. If no status is found, an explicit
    /// Success of false gives "blocked" and anything else gives "active".
    /// </summary>
    private LicenseCache MapApiResponse(
        LicenseApiResponse response,
        string licenseKey,
        string fingerprint,
        LicenseCache? previous)
    {
        var rawStatus = response.ResolveStatus()
            ?? response.ResolveNestedString("status")
            ?? (response.Success == false ? "blocked" : "active");

        var normalizedStatus = NormalizeRemoteStatus(rawStatus);

        // A previous expiry is written in round-trip "o" format so that ParseDate reads it back
        // unchanged.
        var expires = response.ResolveExpiresAt()
            ?? response.ResolveNestedString("expires_at", "expiresAt")
            ?? previous?.ExpiresAt?.ToString("o");

        var tolerance = response.ResolveOfflineTolerance()
            ?? response.ResolveNestedInt("offline_tolerance_days", "offlineToleranceDays")
            ?? previous?.OfflineToleranceDays
            ?? _options.OfflineToleranceDays;

        var token = response.ResolveToken()
            ?? response.ResolveNestedString("token", "validation_token", "access_token")
            ?? previous?.Token;

        // LastValidation is set to the local now, which restarts both the sync interval and the
        // offline countdown.
        return new LicenseCache
        {
            Id = 1,
            LicenseKey = licenseKey,
            Status = normalizedStatus,
            ExpiresAt = ParseDate(expires),
            LastValidation = DateTimeOffset.Now,
            OfflineToleranceDays = tolerance,
            Token = token,
            MachineFingerprint = fingerprint
        };
    }

    /// <summary>
    /// The signature is computed and written onto the passed object before saving. Every field
    /// except Id is copied onto the existing row, so it keeps its key.
    /// </summary>
    private async Task SaveCacheAsync(LicenseCache cache, CancellationToken cancellationToken)
    {
        cache.HashSignature = LicenseIntegrity.Sign(cache);

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        var existing = await db.LicenseCaches.FirstOrDefaultAsync(cancellationToken);
        if (existing is null)
        {
            db.LicenseCaches.Add(cache);
        }
        else
        {
            existing.LicenseKey = cache.LicenseKey;
            existing.Status = cache.Status;
            existing.ExpiresAt = cache.ExpiresAt;
            existing.LastValidation = cache.LastValidation;
            existing.OfflineToleranceDays = cache.OfflineToleranceDays;
            existing.Token = cache.Token;
            existing.MachineFingerprint = cache.MachineFingerprint;
            existing.HashSignature = cache.HashSignature;
            existing.LicenseToken = cache.LicenseToken;
        }

        await db.SaveChangesAsync(cancellationToken);
    }

    private async Task DeleteCacheAsync(CancellationToken cancellationToken)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        // Removes every row, not only the first.
        var existing = await db.LicenseCaches.ToListAsync(cancellationToken);
        db.LicenseCaches.RemoveRange(existing);
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// A record never validated always triggers a sync. Example: with a 24-hour interval, a last
    /// validation 25 hours ago returns true.
    /// </summary>
    private bool ShouldSyncOnline(LicenseCache cached)
    {
        if (cached.LastValidation is null)
            return true;

        var elapsed = DateTimeOffset.Now - cached.LastValidation.Value;
        return elapsed.TotalHours >= _options.ValidateIntervalHoursValue;
    }

    private static bool IsExpired(LicenseCache cached)
    {
        if (cached.ExpiresAt is null)
            return false;

        return cached.ExpiresAt.Value < DateTimeOffset.Now;
    }

    /// <summary>
    /// A tolerance of zero or less falls back to the option default. Days are counted between
    /// calendar dates: with a tolerance of 7, a validation on day D leaves 4 days on day D+3,
    /// whatever the hours.
    /// </summary>
    private int OfflineDaysRemaining(LicenseCache cached)
    {
        var tolerance = cached.OfflineToleranceDays > 0 ? cached.OfflineToleranceDays : _options.OfflineToleranceDays;
        if (cached.LastValidation is null)
            return tolerance;

        var lastValidation = cached.LastValidation.Value.Date;
        var today = DateTimeOffset.Now.Date;
        var elapsedDays = (today - lastValidation).Days;
        return Math.Max(0, tolerance - elapsedDays);
    }

    /// <summary>
    /// Portuguese and English synonyms map to one status each, and an empty value means "inactive".
    /// Unknown values are passed through in lowercase, and the evaluation then treats them as
    /// inactive.
    /// </summary>
    private static string NormalizeRemoteStatus(string status)
    {
        var normalized = status.Trim().ToLowerInvariant();
        return normalized switch
        {
            "ativa" or "ativo" or "valid" or "active" or "valida" => "active",
            "bloqueada" or "suspended" or "blocked" => "blocked",
            "cancelada" or "cancelled" or "canceled" => "canceled",
            "expired" or "expirada" => "expired",
            "inativa" or "inactive" => "inactive",
            "" => "inactive",
            _ => normalized
        };
    }

    /// <summary>
    /// Only in analysis mode. The call is refused when the stored record has a key and its status,
    /// taken from the verified view or else the raw row, is not "active", ignoring case. No row or
    /// no key allows the call.
    /// </summary>
    private async Task<bool> AnalysisBlocksLicenseServerAsync(CancellationToken cancellationToken)
    {
        if (!_options.SupportAnalysis)
            return false;

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        var stored = await db.LicenseCaches.AsNoTracking().FirstOrDefaultAsync(cancellationToken);
        if (stored is null || string.IsNullOrWhiteSpace(stored.LicenseKey))
            return false;

        var status = ResolveTrusted(stored)?.Cache.Status ?? stored.Status;
        return !string.Equals(status, "active", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An empty or unparseable value becomes null, which IsExpired treats as no expiry.
    /// </summary>
    private static DateTimeOffset? ParseDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        return DateTimeOffset.TryParse(value, out var parsed) ? parsed : null;
    }

    /// <summary>
    /// Copies the fields shown to callers. Id, HashSignature and LicenseToken are left out.
    /// </summary>
    private static LicenseCacheSnapshot ToSnapshot(LicenseCache cache) => new()
    {
        LicenseKey = cache.LicenseKey,
        Status = cache.Status,
        ExpiresAt = cache.ExpiresAt,
        LastValidation = cache.LastValidation,
        OfflineToleranceDays = cache.OfflineToleranceDays,
        Token = cache.Token,
        MachineFingerprint = cache.MachineFingerprint
    };

    /// <summary>Minimal view of a cached record that passed every integrity check.</summary>
    private sealed record TrustedLicense(
        LicenseCache Cache,
        DateTimeOffset? IssuedAt,
        DateTimeOffset? LeaseUntil)
    {
        /// <summary>
        /// True for records accepted through the integrity-signature path, which always passes null
        /// for IssuedAt.
        /// </summary>
        public bool IsLegacy => IssuedAt is null;
    }
}
