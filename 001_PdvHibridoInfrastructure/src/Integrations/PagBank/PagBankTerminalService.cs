/*
 * Stores and reads the settings for a card terminal reached over a COM port, and runs its charge,
 * last-approved and refund operations either through the native PlugPag library or through a
 * built-in simulation. Each public operation first reads the settings from the AppMeta table, then
 * takes the simulated path or the native path. The native path waits on one process-wide gate and
 * runs the blocking call on a dedicated thread. Every operation outcome, success or failure,
 * passes through LogTransactionAsync, which writes a TerminalTransaction row and sets the result's
 * LogId. Transactions can later be attached to a sale with LinkToSaleAsync. The native library
 * itself can be downloaded and checked against fixed SHA-256 values.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Serilog;
using PdvHibrido.Core;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Integrations;
using PdvHibrido.Core.Operations;
using PdvHibrido.Infrastructure.Persistence;

namespace PdvHibrido.Infrastructure.Integrations.PagBank;

/// <summary>
/// Maquininha via cabo serial ou Bluetooth, pelo SDK oficial PlugPag (PagSeguro).
/// O aplicativo pareia a maquininha como porta COM; os arquivos nativos (x64)
/// <c>PPPagSeguro.dll</c> e <c>BTSerial.dll</c> ficam em <see cref="PlugPagNative"/>.
/// Documentacao oficial: https://dev.pagbank.uol.com.br/v1/docs/terminal-1
/// </summary>
public sealed class PagBankTerminalService : IPaymentTerminalService
{
    /// <summary>
    /// Provider name written into every TerminalTransaction row this class logs.
    /// </summary>
    public const string Provider = "PagBank";

    /// <summary>
    /// AppMeta keys for the three settings; the enabled key is shared with IntegrationSettingsStore
    /// so other terminals can be switched off.
    /// </summary>
    private const string KeyEnabled = IntegrationKeys.PagBankEnabled;
    private const string KeyComPort = "integration.pagbank.comport";
    private const string KeySimulation = "integration.pagbank.simulation";

    /// <summary>
    /// Versao oficialmente suportada do SDK (PagBank publica estes arquivos no GitHub). O
    /// download so grava o que confere com os hashes abaixo.
    /// </summary>
    private const string LibraryBaseUrl =
        "https://raw.githubusercontent.com/pagseguro/plugpag/master/1.x/windows/1.3.3/x64/";

    /// <summary>
    /// File names paired with the expected uppercase hex SHA-256 of each download; the comparison
    /// ignores case.
    /// </summary>
    private static readonly (string File, string Sha256)[] LibraryFiles =
    [
        ("PPPagSeguro.dll", "A5B52BE5AC1819F21D47692729F66C241093BC39D9301BCBB8B13713DE76B678"),
        ("BTSerial.dll", "D22CBEB7296928AA8912EE31C1E6A08AB474AA76D1C390EAA67F58CF180728AE"),
    ];

    /// <summary>A dll nao e thread-safe: as chamadas sao serializadas no processo.</summary>
    private static readonly SemaphoreSlim NativeGate = new(1, 1);

    private readonly IDbContextFactory<PdvDbContext> _dbFactory;
    private readonly string _dataDirectory;
    /// <summary>
    /// Pause applied before returning any simulated result; the public constructor uses 2.5
    /// seconds, and a zero or negative value skips the wait entirely.
    /// </summary>
    private readonly TimeSpan _simulationDelay;

    public PagBankTerminalService(IDbContextFactory<PdvDbContext> dbFactory)
        : this(dbFactory, AppPaths.DataDirectory, TimeSpan.FromSeconds(2.5))
    {
    }

    /// <summary>
    /// Lets the data directory and simulation delay be injected, for example a zero delay so
    /// simulated calls return at once.
    /// </summary>
    internal PagBankTerminalService(IDbContextFactory<PdvDbContext> dbFactory, string dataDirectory,
        TimeSpan simulationDelay)
    {
        _dbFactory = dbFactory;
        _dataDirectory = dataDirectory;
        _simulationDelay = simulationDelay;
    }

    public async Task<PagBankSettings> GetSettingsAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var keys = new[] { KeyEnabled, KeyComPort, KeySimulation };
        // Only the three known keys are loaded, so the map holds at most three entries; a missing
        // key falls back to the defaults below.
        var map = await db.AppMeta.AsNoTracking()
            .Where(x => keys.Contains(x.Key))
            .ToDictionaryAsync(x => x.Key, x => x.Value, ct);

        // Only the exact text "1" counts as true, so a missing or other value gives Enabled and
        // Simulation false and an empty ComPort.
        return new PagBankSettings
        {
            Enabled = map.TryGetValue(KeyEnabled, out var enabled) && enabled == "1",
            ComPort = map.TryGetValue(KeyComPort, out var port) ? port : string.Empty,
            Simulation = map.TryGetValue(KeySimulation, out var sim) && sim == "1",
        };
    }

    public async Task SaveSettingsAsync(PagBankSettings settings, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        await UpsertAsync(db, KeyEnabled, settings.Enabled ? "1" : "0", ct);
        // The port is normalized before storing, so " com5 " is saved as "COM5" and null is saved
        // as an empty string.
        await UpsertAsync(db, KeyComPort, (settings.ComPort ?? string.Empty).Trim().ToUpperInvariant(), ct);
        await UpsertAsync(db, KeySimulation, settings.Simulation ? "1" : "0", ct);

        // Uma maquininha de cartao por vez: as outras sao desativadas.
        if (settings.Enabled)
        {
            // Runs on the same context before the single SaveChangesAsync, so the new settings and
            // the disabling of the other terminals are committed together.
            await IntegrationSettingsStore.DisableOtherCardTerminalsAsync(db, KeyEnabled, ct);
        }

        await db.SaveChangesAsync(ct);
    }

    public async Task<bool> IsActiveAsync(CancellationToken ct = default)
    {
        var settings = await GetSettingsAsync(ct);
        // Simulation counts as active even without the library; otherwise the library directory
        // must be found under the data directory.
        return settings.Enabled && (settings.Simulation
                                    || PlugPagNative.FindLibraryDirectory(_dataDirectory) != null);
    }

    public TerminalDiagnostics GetDiagnostics()
    {
        var x64 = Environment.Is64BitProcess;
        // Prepare locates the library folder; when it fails, no native call is attempted and the
        // report says the library is missing.
        if (!PlugPagNative.Prepare(_dataDirectory, out var directory))
        {
            return new TerminalDiagnostics
            {
                LibraryFound = false,
                Is64BitProcess = x64,
                Detail = "Biblioteca PlugPag nao encontrada. Use \"Baixar biblioteca oficial\" ou " +
                         "copie PPPagSeguro.dll e BTSerial.dll para a pasta do sistema.",
            };
        }

        try
        {
            // Calling into the library is what actually loads it, so a wrong-architecture or
            // incomplete file shows up here as one of the three load exceptions.
            var version = PlugPagNative.GetVersion();
            return new TerminalDiagnostics
            {
                LibraryFound = true,
                LibraryVersion = version,
                LibraryPath = directory,
                Is64BitProcess = x64,
                Detail = $"PlugPag {version} carregada de {directory}.",
            };
        }
        catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException)
        {
            return new TerminalDiagnostics
            {
                LibraryFound = false,
                LibraryPath = directory,
                Is64BitProcess = x64,
                Detail = $"A biblioteca foi encontrada em {directory}, mas nao carregou ({ex.Message}). " +
                         "Confira se e a versao x64.",
            };
        }
    }

    public IReadOnlyList<SerialPortInfo> ListSerialPorts()
    {
        var ports = new List<SerialPortInfo>();
        if (!OperatingSystem.IsWindows())
        {
            return ports;
        }

        try
        {
            // Windows lists the active serial ports under this registry key: value names are
            // device paths, and the data holds the port name such as COM4.
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
            if (key is null)
            {
                return ports;
            }

            foreach (var valueName in key.GetValueNames())
            {
                // Skips entries whose data is not a string or is blank.
                if (key.GetValue(valueName) is not string port || string.IsNullOrWhiteSpace(port))
                {
                    continue;
                }

                // Bluetooth ports are recognized only by the device path text containing "Bth" or
                // "Bluetooth", ignoring case.
                var isBluetooth = valueName.Contains("Bth", StringComparison.OrdinalIgnoreCase)
                                  || valueName.Contains("Bluetooth", StringComparison.OrdinalIgnoreCase);
                ports.Add(new SerialPortInfo(port.Trim(), isBluetooth, valueName.Split('\\').Last()));
            }
        }
        catch (Exception ex)
        {
            // Any registry failure is logged and whatever ports were collected so far are still
            // returned.
            Log.Warning(ex, "Falha ao listar portas COM");
        }

        // Bluetooth ports come first, then shorter names, then alphabetical, so COM3 sorts before
        // COM10, which plain alphabetical order would reverse.
        return ports.OrderByDescending(p => p.IsBluetooth).ThenBy(p => p.Name.Length).ThenBy(p => p.Name,
            StringComparer.OrdinalIgnoreCase).ToList();
    }

    public async Task<OpResult> DownloadLibraryAsync(CancellationToken ct = default)
    {
        // A dll e carregada pelo processo e nao pode ser trocada com o app aberto.
        var target = Path.Combine(_dataDirectory, "plugpag");
        // Files go into a plugpag folder under the data directory.
        try
        {
            Directory.CreateDirectory(target);
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Padaria");

            foreach (var (file, sha256) in LibraryFiles)
            {
                // Each file is downloaded whole into memory and hashed before anything is written,
                // so a file with a wrong hash never reaches the disk.
                var bytes = await http.GetByteArrayAsync(LibraryBaseUrl + file, ct);
                var actual = Convert.ToHexString(SHA256.HashData(bytes));
                if (!string.Equals(actual, sha256, StringComparison.OrdinalIgnoreCase))
                {
                    // A mismatch stops the loop at once; a file written on an earlier pass stays
                    // in the folder.
                    return OpResult.Fail(
                        $"O arquivo {file} baixado nao confere com a versao oficial esperada. Download cancelado.");
                }

                await File.WriteAllBytesAsync(Path.Combine(target, file), bytes, ct);
            }

            return OpResult.Ok($"Biblioteca PlugPag instalada em {target}.");
        }
        catch (IOException ex)
        {
            // An IOException here typically means a file of the same name is in use by the running
            // process.
            return OpResult.Fail(
                $"Nao foi possivel gravar a biblioteca (feche e abra o sistema e tente de novo): {ex.Message}");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // TaskCanceledException covers both the 60-second client timeout and cancellation
            // through ct; other exceptions are not caught.
            return OpResult.Fail($"Falha ao baixar a biblioteca do PagBank. Verifique a internet. ({ex.Message})");
        }
    }

    public async Task<TerminalResult> ChargeAsync(TerminalChargeRequest request, CancellationToken ct = default)
    {
        var settings = await GetSettingsAsync(ct);
        var reference = NewReference();
        // The log row is built before validation, so rejected requests are recorded too; the
        // amount is rounded to cents and installments below 1 are logged as 1.
        var log = new TerminalTransaction
        {
            Operation = TerminalOperation.Charge,
            Amount = decimal.Round(request.Amount, 2),
            CardType = request.CardType,
            Installments = Math.Max(1, request.Installments),
            Reference = reference,
            UserId = request.UserId,
            Simulated = settings.Simulation,
        };

        var validation = TerminalRules.Validate(request);
        TerminalResult result;
        if (validation != null)
        {
            // Validation failures get return code 0 and keep the simulation flag of the current
            // settings.
            result = Fail(validation, 0, settings.Simulation);
        }
        else if (settings.Simulation)
        {
            result = await SimulateChargeAsync(request, reference, ct);
        }
        else
        {
            // The lambda runs later on the native worker thread, after Configure has succeeded.
            result = await RunNativeAsync(settings, () => PlugPagNative.Pay(request.CardType, request.Installments,
                request.Amount, reference), ct);
        }

        return await LogAsync(log, result, ct);
    }

    public async Task<TerminalResult> GetLastApprovedAsync(int? userId, CancellationToken ct = default)
    {
        var settings = await GetSettingsAsync(ct);
        // In simulation no terminal is contacted; the result only confirms the simulated
        // connection after the configured delay.
        var result = settings.Simulation
            ? await SimulateAsync(new TerminalResult
            {
                Success = true,
                Simulated = true,
                Message = "Simulacao: conexao OK. Nenhuma maquininha real foi consultada.",
            }, ct)
            : await RunNativeAsync(settings, PlugPagNative.LastApproved, ct);

        return await LogAsync(new TerminalTransaction
        {
            Operation = TerminalOperation.LastApproved,
            UserId = userId,
            Simulated = settings.Simulation,
        }, result, ct);
    }

    public async Task<TerminalResult> StartRefundAsync(int? userId, CancellationToken ct = default)
    {
        var settings = await GetSettingsAsync(ct);
        // The simulated refund code is "SIM-EST-" plus the current hour, minute and second.
        var result = settings.Simulation
            ? await SimulateAsync(new TerminalResult
            {
                Success = true,
                Simulated = true,
                Message = "Simulacao: estorno confirmado. Na maquininha real, escolha a transacao e confirme na tela dela.",
                TransactionCode = "SIM-EST-" + DateTime.Now.ToString("HHmmss", System.Globalization.CultureInfo.InvariantCulture),
            }, ct)
            : await RunNativeAsync(settings, PlugPagNative.Refund, ct);

        return await LogAsync(new TerminalTransaction
        {
            Operation = TerminalOperation.Refund,
            UserId = userId,
            Simulated = settings.Simulation,
        }, result, ct);
    }

    public async Task LinkToSaleAsync(IEnumerable<int> logIds, int saleId, CancellationToken ct = default)
    {
        // Duplicate ids are removed; an empty list returns before any context is opened.
        var ids = logIds.Distinct().ToList();
        if (ids.Count == 0)
        {
            return;
        }

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Ids with no matching row are ignored without error.
        var logs = await db.TerminalTransactions.Where(x => ids.Contains(x.Id)).ToListAsync(ct);
        foreach (var log in logs)
        {
            log.SaleId = saleId;
        }

        await db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<TerminalTransaction>> ListTransactionsAsync(int take = 100, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Newest first by Id, limited to take rows.
        return await db.TerminalTransactions.AsNoTracking().OrderByDescending(x => x.Id).Take(take).ToListAsync(ct);
    }

    private async Task<TerminalResult> RunNativeAsync(PagBankSettings settings,
        Func<(int Code, NativeResult Native)> call, CancellationToken ct)
    {
        // These two checks return a failure with code 0 before the gate is taken, so a missing
        // port or library never blocks other callers.
        if (string.IsNullOrWhiteSpace(settings.ComPort))
        {
            return Fail("Porta COM da maquininha nao configurada. Abra Integracoes e escolha a porta Bluetooth.", 0);
        }

        if (!PlugPagNative.Prepare(_dataDirectory, out _))
        {
            return Fail("Biblioteca PlugPag nao encontrada. Abra Integracoes e baixe a biblioteca oficial.", 0);
        }

        // Only this wait observes ct; once the gate is held, the native call is started with
        // CancellationToken.None and runs to completion.
        await NativeGate.WaitAsync(ct);
        try
        {
            // LongRunning asks for a dedicated thread because the native call blocks while the
            // customer uses the terminal.
            return await Task.Factory.StartNew(() =>
            {
                try
                {
                    // The port and application identity are configured again before every
                    // operation; a non-OK code aborts without running the operation.
                    var config = PlugPagNative.Configure(settings.ComPort, "Padaria", AppVersionLabel());
                    if (config != PlugPagNative.RetOk)
                    {
                        return Fail(DescribeError(config, null), config);
                    }

                    var (code, native) = call();
                    // On a non-OK code the native result is still passed on, so any transaction
                    // code and terminal serial it reported reach the log.
                    return code == PlugPagNative.RetOk ? FromNative(native, code) : Fail(DescribeError(code, native.Message), code, native: native);
                }
                catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException
                                               or EntryPointNotFoundException)
                {
                    Log.Error(ex, "PlugPag nao carregou");
                    return Fail($"Biblioteca PlugPag nao carregou: {ex.Message}", 0);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Falha na chamada PlugPag");
                    return Fail($"Erro inesperado na comunicacao com a maquininha: {ex.Message}", 0);
                }
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }
        finally
        {
            // Released in finally, so an exception or failure result never leaves the gate held.
            NativeGate.Release();
        }
    }

    private async Task<TerminalResult> SimulateChargeAsync(TerminalChargeRequest request, string reference,
        CancellationToken ct)
    {
        // Declines use code -1004 and still wait the simulation delay, like an approval.
        if (IsSimulatedDecline(request.Amount))
        {
            return await SimulateAsync(Fail(SimulatedDeclineMessage, -1004, true), ct);
        }

        // One timestamp feeds every simulated field so they agree with each other.
        var now = DateTime.Now;
        return await SimulateAsync(new TerminalResult
        {
            Success = true,
            Simulated = true,
            Message = "Simulacao: pagamento aprovado.",
            TransactionCode = "SIM" + now.ToString("yyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture),
            HostNsu = now.ToString("HHmmssfff", System.Globalization.CultureInfo.InvariantCulture),
            CardBrand = request.CardType == TerminalCardType.Debit ? "MAESTRO" : "MASTERCARD",
            Bin = "520000",
            Holder = "0000",
            UserReference = reference,
            Date = now.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture),
            Time = now.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
            TerminalSerial = "SIMULADOR",
        }, ct);
    }

    private async Task<TerminalResult> SimulateAsync(TerminalResult result, CancellationToken ct)
    {
        // Cancellation during the delay throws TaskCanceledException to the caller instead of
        // returning a result.
        if (_simulationDelay > TimeSpan.Zero)
        {
            await Task.Delay(_simulationDelay, ct);
        }

        return result;
    }

    /// <summary>
    /// The caller's ct is not passed on: LogTransactionAsync saves with CancellationToken.None, so
    /// a finished operation is recorded even after cancellation.
    /// </summary>
    private Task<TerminalResult> LogAsync(TerminalTransaction log, TerminalResult result, CancellationToken ct)
        => LogTransactionAsync(_dbFactory, Provider, log, result);

    /// <summary>
    /// Centavos ",13" recusam na simulação - permite testar o caminho de falha sem maquininha;
    /// a regra vale também para o Mercado Pago.
    /// </summary>
    internal static bool IsSimulatedDecline(decimal amount) => (int)(decimal.Round(amount, 2) * 100) % 100 == 13;

    /// <summary>
    /// For example 12.13 rounds to 12.13, becomes 1213 cents, and 1213 % 100 is 13, so it declines;
    /// 13.00 gives 0 and is approved.
    /// </summary>
    internal const string SimulatedDeclineMessage =
        "Simulacao: transacao negada (valores terminados em ,13 sao recusados para testar a recusa).";

    /// <summary>
    /// Grava a transação da maquininha no histórico; usado também pelo Mercado Pago.
    /// </summary>
    internal static async Task<TerminalResult> LogTransactionAsync(
        IDbContextFactory<PdvDbContext> dbFactory, string provider, TerminalTransaction log, TerminalResult result)
    {
        // Text fields are cut to fixed maximum lengths before saving, so long terminal texts do
        // not overflow the stored columns.
        log.Provider = provider;
        log.Success = result.Success;
        log.ReturnCode = result.ReturnCode;
        log.Message = Truncate(result.Message, 500);
        log.TransactionCode = Truncate(result.TransactionCode, 40);
        log.HostNsu = Truncate(result.HostNsu, 20);
        log.CardBrand = Truncate(result.CardBrand, 40);
        log.CardBin = Truncate(result.Bin, 10);
        log.CardHolder = Truncate(result.Holder, 10);
        log.TerminalSerial = Truncate(result.TerminalSerial, 70);
        log.CreatedAt = DateTimeOffset.Now;

        try
        {
            // A fresh context per log row keeps logging independent of any caller context.
            await using var db = await dbFactory.CreateDbContextAsync(CancellationToken.None);
            db.TerminalTransactions.Add(log);
            await db.SaveChangesAsync(CancellationToken.None);
            // LogId is set only after a successful save; on failure it keeps its earlier value and
            // the result is still returned.
            result.LogId = log.Id;
        }
        catch (Exception ex)
        {
            // A database failure is logged but never turns a payment result into an error.
            Log.Error(ex, "Falha ao registrar transacao da maquininha {Code}", result.TransactionCode);
        }

        // This summary line is written whether or not the database save succeeded.
        Log.Information("{Provider} {Operation} sucesso={Success} codigo={Code} retorno={Return} valor={Amount}",
            provider, log.Operation, result.Success, result.TransactionCode, result.ReturnCode, log.Amount);
        return result;
    }

    /// <summary>
    /// Blank native fields become null and the others are trimmed; a blank message is replaced by a
    /// generic approval text.
    /// </summary>
    private static TerminalResult FromNative(NativeResult native, int code) => new()
    {
        Success = true,
        ReturnCode = code,
        Message = string.IsNullOrWhiteSpace(native.Message) ? "Transacao aprovada." : native.Message,
        TransactionCode = Empty(native.TransactionCode),
        HostNsu = Empty(native.HostNsu),
        CardBrand = Empty(native.CardBrand),
        Bin = Empty(native.Bin),
        Holder = Empty(native.Holder),
        UserReference = Empty(native.UserReference),
        TerminalSerial = Empty(native.TerminalSerial),
        Date = Empty(native.Date),
        Time = Empty(native.Time),
    };

    /// <summary>
    /// Only the transaction code and terminal serial are copied from a native result; card details
    /// are dropped on failure.
    /// </summary>
    private static TerminalResult Fail(string message, int code, bool simulated = false,
        NativeResult? native = null) => new()
    {
        Success = false,
        ReturnCode = code,
        Message = message,
        Simulated = simulated,
        TransactionCode = Empty(native?.TransactionCode),
        TerminalSerial = Empty(native?.TerminalSerial),
    };

    /// <summary>Monta a mensagem de erro unindo o codigo oficial e o texto da tela da maquininha.</summary>
    internal static string DescribeError(int code, string? terminalMessage)
    {
        // Codes missing from the table get a generic text; for example code -1 with terminal text
        // " NEGADA " yields "NEGADA (Erro -1 na maquininha.)".
        var official = PlugPagNative.ErrorMessages.TryGetValue(code, out var text) ? text : $"Erro {code} na maquininha.";
        return string.IsNullOrWhiteSpace(terminalMessage) ? official : $"{terminalMessage.Trim()} ({official})";
    }

    /// <summary>
    /// Gives "PD" followed by day, hour, minute and second, ten characters in all.
    /// </summary>
    internal static string NewReference() =>
        "PD" + DateTime.Now.ToString("ddHHmmss", System.Globalization.CultureInfo.InvariantCulture);

    private static string AppVersionLabel()
    {
        var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
        return version is null ? "1.0" : $"{version.Major}.{version.Minor}.{version.Build}";
    }

    private static Task UpsertAsync(PdvDbContext db, string key, string value, CancellationToken ct) =>
        IntegrationSettingsStore.UpsertAsync(db, key, value, ct);

    /// <summary>
    /// Whitespace-only text becomes null, so "  abc " becomes "abc" and "   " becomes null.
    /// </summary>
    private static string? Empty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value!.Trim();

    /// <summary>
    /// Null and empty strings pass through unchanged; longer text keeps its first max characters.
    /// </summary>
    private static string? Truncate(string? value, int max) =>
        string.IsNullOrEmpty(value) || value.Length <= max ? value : value[..max];
}
