/*
 * Asks the licensing server whether a newer desktop build exists, then downloads and verifies the
 * package, backs up the SQLite database and starts the installer. DownloadAndPrepareAsync only
 * proceeds with a CheckAsync result that reports an update, and it returns the setup path that
 * LaunchInstaller takes. BackupDatabaseAsync copies the database on its own, through a fresh
 * context from the factory. The check reads the license key from the local cache table and posts
 * it with the machine fingerprint. The JSON reply is parsed leniently by helpers that accept
 * several alternative key names. Common network, timeout and package errors come back as failed
 * result objects instead of exceptions.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using PdvHibrido.Core;
using PdvHibrido.Core.License;
using PdvHibrido.Core.Updates;
using PdvHibrido.Infrastructure.License;
using PdvHibrido.Infrastructure.Persistence;

namespace PdvHibrido.Infrastructure.Updates;

/// <summary>Registrador de update: consulta, baixa, valida hash e prepara o instalador.</summary>
public sealed class UpdateService : IUpdateService
{
    // Contrato: POST {apiUrl}{CheckEndpoint} com body
    // { "app_version", "machine_fingerprint", "license_key", "channel", "product_slug" }.
    // Resposta: { "success": true, "data": {
    //     "update_available": bool, "mandatory": bool,
    //     "version": "1.1.0", "download_url": "...", "sha256": "...",
    //     "changelog": "..." | ["..."], "size_bytes": 123 } }  (campos extras sao tolerados)
    public const string CheckEndpoint = "/pdv/check-update";
    /// <summary>
    /// These constants are sent in the check request or compared against the downloaded package's
    /// manifest.
    /// </summary>
    public const string Channel = "stable";
    public const string ManifestFileName = "update-manifest.json";
    public const string PackageAppIdentifier = "pdv-hibrido-desktop";

    // Menor que o timeout generico do HttpClient: o check roda em background e
    // tambem e usado no botao "Verificar atualizacoes", entao excesso de espera
    // trava o clique do operador.
    private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(20);

    private readonly HttpClient _http;
    private readonly string _apiBase;
    private readonly IDbContextFactory<PdvDbContext> _dbFactory;
    private readonly MachineFingerprintService _fingerprint;

    public UpdateService(
        HttpClient http,
        LicenseOptions licenseOptions,
        IDbContextFactory<PdvDbContext> dbFactory,
        MachineFingerprintService fingerprint,
        string? currentVersion = null)
    {
        CurrentVersion = currentVersion ?? AppVersion.Current;
        _http = http;
        // Trailing slashes are trimmed so that joining it with CheckEndpoint or a relative
        // download path produces a single slash.
        _apiBase = licenseOptions.ApiUrl.TrimEnd('/');
        _dbFactory = dbFactory;
        _fingerprint = fingerprint;
    }

    public string CurrentVersion { get; }

    /// <summary>
    /// Only CheckAsync sets this, and it stores failed results too, so it always holds the most
    /// recent outcome.
    /// </summary>
    public UpdateCheckResult? LastCheck { get; private set; }

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        var result = await CheckCoreAsync(cancellationToken);
        LastCheck = result;
        return result;
    }

    private async Task<UpdateCheckResult> CheckCoreAsync(CancellationToken cancellationToken)
    {
        string? licenseKey;
        // The context is disposed before any network call, so no database connection stays open
        // while waiting on the server.
        await using (var db = await _dbFactory.CreateDbContextAsync(cancellationToken))
        {
            licenseKey = await db.LicenseCaches.AsNoTracking()
                .Select(x => x.LicenseKey).FirstOrDefaultAsync(cancellationToken);
        }

        // Without a cached key the server is never contacted.
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return Failed("Ative a licenca antes de verificar atualizacoes.");
        }

        // Fingerprint collection runs on a pool thread so the caller's thread is not blocked while
        // it gathers machine data.
        var machine = await Task.Run(() => _fingerprint.Collect(), cancellationToken);
        var request = new
        {
            app_version = CurrentVersion,
            machine_fingerprint = machine.Fingerprint,
            license_key = licenseKey,
            channel = Channel,
            product_slug = "pdv-hibrido"
        };

        // The linked source adds the shorter CheckTimeout on top of the caller's token, so either
        // one can end the request.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        cts.CancelAfter(CheckTimeout);
        int status;
        string responseBody;
        try
        {
            using var response = await _http.PostAsJsonAsync(_apiBase + CheckEndpoint, request, cts.Token);
            status = (int)response.StatusCode;
            responseBody = await response.Content.ReadAsStringAsync(cts.Token);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter separates the two causes of cancellation. If the caller did not cancel,
            // the timeout fired and becomes a failed result. If the caller cancelled, the
            // exception propagates.
            return Failed("Tempo esgotado ao contatar o servidor de atualizacoes.");
        }
        catch (HttpRequestException)
        {
            return Failed("Sem conexao com o servidor de atualizacoes. Verifique a internet.");
        }

        JsonElement root;
        try
        {
            // Non-2xx replies are still parsed here, so a JSON error body can supply the message
            // shown to the operator.
            root = JsonDocument.Parse(responseBody).RootElement;
        }
        catch (JsonException)
        {
            return Failed($"Resposta invalida do servidor (HTTP {status}).");
        }

        // Accepts both the wrapped { success, data } shape and a flat object; when no object named
        // data exists, the root itself is read as data.
        var data = root.ValueKind == JsonValueKind.Object
                   && root.TryGetProperty("data", out var dataEl)
                   && dataEl.ValueKind == JsonValueKind.Object
            ? dataEl : root;

        // An explicit success flag in the body takes precedence over the HTTP status. A 500 whose
        // body says success true counts as success, and a 200 without the flag also counts as
        // success.
        var success = ReadBool(root, "success") ?? (status >= 200 && status < 300);
        var message = ReadString(root, "message") ?? ReadString(data, "message");
        if (!success)
        {
            return Failed(message ?? $"Servidor recusou a verificacao (HTTP {status}).");
        }

        var version = ReadString(data, "version", "latest_version", "remote_version");
        var downloadUrl = ReadString(data, "download_url", "package_url", "url");
        var sha256 = ReadString(data, "sha256", "hash");
        var changelog = ReadChangelog(data);
        var mandatory = ReadBool(data, "mandatory", "is_mandatory", "required", "obrigatoria") ?? false;
        var available = ReadBool(data, "update_available", "available", "has_update");

        // A relative path such as "/packages/a.zip" becomes _apiBase + "/packages/a.zip". The
        // "http" prefix test matches both http and https addresses.
        if (!string.IsNullOrWhiteSpace(downloadUrl) && !downloadUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            downloadUrl = _apiBase + "/" + downloadUrl.TrimStart('/');
        }

        // All three conditions must hold for an update to be reported. A missing update_available
        // flag counts as true, but a server that sends true with the current version, or with no
        // hash, still yields no update.
        var isNewer = AppVersion.IsNewer(version, CurrentVersion);
        var hasPackage = !string.IsNullOrWhiteSpace(downloadUrl) && !string.IsNullOrWhiteSpace(sha256);
        var hasUpdate = isNewer && hasPackage && (available ?? true);

        // Mandatory is forced to false whenever there is no update. The hash is normalised to
        // lowercase so it matches the form that ComputeSha256Async returns.
        return new UpdateCheckResult
        {
            Success = true,
            UpdateAvailable = hasUpdate,
            CurrentVersion = CurrentVersion,
            LatestVersion = version,
            DownloadUrl = downloadUrl,
            Sha256 = sha256?.Trim().ToLowerInvariant(),
            Changelog = changelog,
            Mandatory = hasUpdate && mandatory,
            Message = hasUpdate ? $"Versao {version} disponivel." : "Voce ja esta na versao mais recente."
        };
    }

    public async Task<UpdatePrepareResult> DownloadAndPrepareAsync(
        UpdateCheckResult update,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Both the URL and the expected hash are required, because nothing is applied without
        // verification.
        if (!update.UpdateAvailable || string.IsNullOrWhiteSpace(update.DownloadUrl) || string.IsNullOrWhiteSpace(update.Sha256))
        {
            return UpdatePrepareResult.Fail("Nenhuma atualizacao pronta para baixar.");
        }

        var version = update.LatestVersion ?? "nova";
        // The zip and the extraction folder share one per-second timestamp, which keeps repeated
        // downloads of the same version apart.
        var stamp = DateTime.Now.ToString("yyyyMMddHHmmss");
        var zipPath = Path.Combine(AppPaths.UpdatesDirectory, $"update_{version}_{stamp}.zip");
        var extractDir = Path.Combine(AppPaths.UpdatesDirectory, $"update_{version}_{stamp}");

        try
        {
            // ResponseHeadersRead streams the body in 80 KB chunks instead of buffering the whole
            // package in memory.
            using (var response = await _http.GetAsync(update.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                if (!response.IsSuccessStatusCode)
                {
                    return UpdatePrepareResult.Fail($"Falha ao baixar o pacote (HTTP {(int)response.StatusCode}).");
                }

                var total = response.Content.Headers.ContentLength;
                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
                await using var target = File.Create(zipPath);
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    received += read;
                    // Progress is reported only when Content-Length is known and positive. For
                    // example, 400000 of 800000 bytes reports 0.5.
                    if (total is > 0)
                    {
                        progress?.Report((double)received / total.Value);
                    }
                }
            }

            // Reports completion even when no size header was sent and nothing was reported during
            // the loop.
            progress?.Report(1);

            // Pacote nunca e aplicado sem validar o hash informado pelo servidor.
            var actualHash = await ComputeSha256Async(zipPath, cancellationToken);
            // Comparison is case-insensitive, and a mismatching zip is deleted so it cannot be
            // extracted later.
            if (!string.Equals(actualHash, update.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(zipPath);
                return UpdatePrepareResult.Fail("Pacote corrompido: o hash SHA-256 nao confere. Tente novamente.");
            }

            // Without overwrite, ExtractToDirectory fails on files that already exist, so any
            // earlier folder with the same name is removed first.
            if (Directory.Exists(extractDir))
            {
                Directory.Delete(extractDir, recursive: true);
            }

            ZipFile.ExtractToDirectory(zipPath, extractDir);

            var manifestPath = Path.Combine(extractDir, ManifestFileName);
            if (!File.Exists(manifestPath))
            {
                return UpdatePrepareResult.Fail(
                    $"O pacote baixado nao e do PDV desktop (sem {ManifestFileName}). Verifique a versao publicada no painel.");
            }

            using var manifestDoc = JsonDocument.Parse(await File.ReadAllTextAsync(manifestPath, cancellationToken));
            var manifest = manifestDoc.RootElement;
            var app = ReadString(manifest, "app");
            if (!string.Equals(app, PackageAppIdentifier, StringComparison.OrdinalIgnoreCase))
            {
                return UpdatePrepareResult.Fail($"Pacote de outro aplicativo ({app ?? "desconhecido"}).");
            }

            var setupName = ReadString(manifest, "setup");
            // With a named setup, Path.GetFileName drops any directory part, so only a file at the
            // top of the extracted folder can match. Without one, the first file matching the
            // naming pattern is taken.
            var setupPath = string.IsNullOrWhiteSpace(setupName)
                ? Directory.GetFiles(extractDir, "*-Setup-*.exe").FirstOrDefault()
                : Path.Combine(extractDir, Path.GetFileName(setupName));
            if (setupPath is null || !File.Exists(setupPath))
            {
                return UpdatePrepareResult.Fail("Instalador nao encontrado dentro do pacote.");
            }

            // Only the zip is removed on success; the extracted folder stays because it holds the
            // installer that will be launched.
            TryDelete(zipPath);
            return new UpdatePrepareResult
            {
                Success = true,
                SetupPath = setupPath,
                Version = ReadString(manifest, "version") ?? version,
                Message = "Pacote validado."
            };
        }
        catch (OperationCanceledException)
        {
            // Only these three exception types become failed results; other I/O or manifest JSON
            // errors propagate to the caller.
            TryDelete(zipPath);
            return UpdatePrepareResult.Fail("Download cancelado.");
        }
        catch (HttpRequestException)
        {
            TryDelete(zipPath);
            return UpdatePrepareResult.Fail("Conexao interrompida durante o download.");
        }
        catch (InvalidDataException)
        {
            TryDelete(zipPath);
            return UpdatePrepareResult.Fail("Arquivo de atualizacao invalido (zip corrompido).");
        }
    }

    public async Task<string> BackupDatabaseAsync(string targetVersion, CancellationToken cancellationToken = default)
    {
        // The file name records both the current and target versions plus a timestamp, so backups
        // from repeated attempts do not overwrite one another.
        var file = Path.Combine(
            AppPaths.BackupsDirectory,
            $"pdv-antes-{CurrentVersion}-para-{targetVersion}-{DateTime.Now:yyyyMMddHHmmss}.db");

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        // ExecuteSqlAsync sends the interpolated path as a parameter, and SQLite's VACUUM INTO
        // writes a compact copy of the live database to that file.
        await db.Database.ExecuteSqlAsync($"VACUUM INTO {file}", cancellationToken);
        // Clears pooled SQLite connections so that no idle pooled handle keeps the database file
        // open afterward.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        return file;
    }

    public void LaunchInstaller(string setupPath)
    {
        // Starts the installer and returns at once, without waiting for it to exit or checking its
        // result.
        Process.Start(new ProcessStartInfo
        {
            FileName = setupPath,
            // Wizard invisivel; ao terminar , /RELAUNCH=1 reabre o PDV.
            // /CLOSEAPPLICATIONS pede para qualquer instancia aberta se fechar
            // antes de sobrescrever o .exe (sem isso vira "arquivo em uso").
            Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /RELAUNCH=1",
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(setupPath) ?? AppPaths.UpdatesDirectory
        });
    }

    private UpdateCheckResult Failed(string message) =>
        new() { Success = false, CurrentVersion = CurrentVersion, Message = message };

    private static async Task<string> ComputeSha256Async(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        // Produces lowercase hex, 64 characters, matching the normalised Sha256 from the check
        // result.
        var hash = await SHA256.HashDataAsync(stream, ct);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // limpeza e best-effort
        }
    }

    /// <summary>
    /// Tries each name in order and returns the first value that is a non-blank string or number.
    /// Numbers come back as raw text, so "version": 2 yields "2". Booleans, objects and blank
    /// strings move on to the next name.
    /// </summary>
    private static string? ReadString(JsonElement element, params string[] names)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        foreach (var name in names)
        {
            if (element.TryGetProperty(name, out var value))
            {
                string? read = value.ValueKind switch
                {
                    JsonValueKind.String => value.GetString(),
                    JsonValueKind.Number => value.GetRawText(),
                    _ => null
                };
                if (!string.IsNullOrWhiteSpace(read))
                {
                    return read;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The first name whose value is a boolean, number or string decides the result; null or object
    /// values fall through to the next name. Returns null when nothing matches, so callers can
    /// apply their own default.
    /// </summary>
    private static bool? ReadBool(JsonElement element, params string[] names)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        foreach (var name in names)
        {
            if (element.TryGetProperty(name, out var value))
            {
                switch (value.ValueKind)
                {
                    case JsonValueKind.True:
                        return true;
                    case JsonValueKind.False:
                        return false;
                    case JsonValueKind.Number:
                        // 1 gives true and 0 gives false. 1.5 fails TryGetInt32 and so also gives
                        // false.
                        return value.TryGetInt32(out var number) && number != 0;
                    case JsonValueKind.String:
                        var text = value.GetString()?.Trim().ToLowerInvariant();
                        // Any other text, such as "no" or "nao", gives false instead of trying the
                        // next name.
                        return text is "1" or "true" or "sim" or "yes";
                }
            }
        }

        return null;
    }

    /// <summary>Changelog aceita string (markdown) ou array de itens na chave changelog/release_notes/description.</summary>
    private static string? ReadChangelog(JsonElement data)
    {
        foreach (var name in new[] { "changelog", "release_notes", "description" })
        {
            if (data.TryGetProperty(name, out var value))
            {
                // A string is returned unchanged, even if empty, and later keys are not consulted.
                if (value.ValueKind == JsonValueKind.String)
                {
                    return value.GetString();
                }

                if (value.ValueKind == JsonValueKind.Array)
                {
                    // Non-string items keep their raw JSON. Blank entries are dropped, and each
                    // remaining item gets a bullet on its own line, so ["Fix", "", 3] becomes two
                    // lines: "• Fix" and "• 3".
                    var lines = value.EnumerateArray()
                        .Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() : x.GetRawText())
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Select(x => "• " + x);
                    return string.Join(Environment.NewLine, lines);
                }
            }
        }

        return null;
    }
}
