/*
 * Drives a card terminal through the Mercado Pago REST API. Settings are app_meta key/value pairs,
 * read in one query and mapped to MercadoPagoSettings. A charge creates a payment intent on the
 * configured device and polls its state until it finishes, fails, exceeds MaxWait or the caller
 * cancels; on timeout or cancel the intent is deleted. After that, the payment is fetched to
 * confirm approval. A refund validates the original terminal_transactions row and posts a refund
 * keyed by that row's id. Every charge and refund, approved or not, ends in the shared transaction
 * logger, and simulation answers after a fixed delay with no HTTP call.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Serilog;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Integrations;
using PdvHibrido.Core.Operations;
using PdvHibrido.Infrastructure.Integrations.PagBank;
using PdvHibrido.Infrastructure.Persistence;

namespace PdvHibrido.Infrastructure.Integrations.MercadoPago;

/// <summary>
/// Maquininha Mercado Pago Point pela Point Integration API: o PDV cria uma intenção de pagamento
/// no terminal em modo PDV e acompanha o estado dela até o cliente pagar.
/// As configurações ficam em app_meta (<c>integration.mercadopago.*</c>); o token de acesso é
/// gravado pelo <see cref="SecretProtector"/>.
/// </summary>
public sealed class MercadoPagoPointService : IMercadoPagoPointService
{
    /// <summary>
    /// This tag is written on every log row. RefundAsync only accepts originals carrying it, and
    /// the gateway picks this service for refunds by it.
    /// </summary>
    public const string Provider = TerminalProviders.MercadoPago;

    public const string DefaultBaseUrl = "https://api.mercadopago.com/";

    /// <summary>
    /// This is one of the IntegrationKeys.CardTerminalSwitches, the on/off keys shared between the
    /// card terminals.
    /// </summary>
    private const string KeyEnabled = IntegrationKeys.MercadoPagoEnabled;
    private const string KeyTerminalId = "integration.mercadopago.terminalid";
    private const string KeyAccessToken = "integration.mercadopago.accesstoken";
    private const string KeySimulation = "integration.mercadopago.simulation";
    private const string KeyPrintTicket = "integration.mercadopago.printticket";
    private const string KeyPixOnTerminal = "integration.mercadopago.pixonterminal";
    /// <summary>
    /// LoadAsync reads this key but SaveSettingsAsync never writes it; a missing or blank value
    /// falls back to DefaultBaseUrl.
    /// </summary>
    private const string KeyBaseUrl = "integration.mercadopago.baseurl";

    /// <summary>
    /// ReadAsync fetches exactly these keys, so a key left out of this list would always read as
    /// unset.
    /// </summary>
    private static readonly string[] AllKeys =
        [KeyEnabled, KeyTerminalId, KeyAccessToken, KeySimulation, KeyPrintTicket, KeyPixOnTerminal, KeyBaseUrl];

    /// <summary>
    /// Shared by all instances; the 30-second timeout bounds each single API call, while MaxWait
    /// bounds the whole wait for payment.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Tempo máximo esperando o cliente pagar; depois a cobrança é cancelada.</summary>
    private static readonly TimeSpan MaxWait = TimeSpan.FromMinutes(5);

    private readonly IDbContextFactory<PdvDbContext> _dbFactory;
    private readonly TimeSpan _simulationDelay;
    private readonly TimeSpan _pollInterval;

    /// <summary>
    /// Defaults are a 2.5 s simulated wait and 2 s between polls; with 2 s polls, the five-minute
    /// MaxWait allows roughly 150 state reads.
    /// </summary>
    public MercadoPagoPointService(IDbContextFactory<PdvDbContext> dbFactory)
        : this(dbFactory, TimeSpan.FromSeconds(2.5), TimeSpan.FromSeconds(2))
    {
    }

    /// <summary>
    /// A zero simulation delay makes SimulateAsync return at once without waiting.
    /// </summary>
    internal MercadoPagoPointService(IDbContextFactory<PdvDbContext> dbFactory, TimeSpan simulationDelay,
        TimeSpan pollInterval)
    {
        _dbFactory = dbFactory;
        _simulationDelay = simulationDelay;
        _pollInterval = pollInterval;
    }

    public async Task<MercadoPagoSettings> GetSettingsAsync(CancellationToken ct = default) =>
        ToSettings(await ReadAsync(ct));

    private static MercadoPagoSettings ToSettings(IReadOnlyDictionary<string, string> map)
    {
        // A token that unprotects to blank is exposed as null rather than as an empty string.
        var token = SecretProtector.Unprotect(IntegrationSettingsStore.Text(map, KeyAccessToken));
        return new MercadoPagoSettings
        {
            Enabled = IntegrationSettingsStore.Flag(map, KeyEnabled),
            TerminalId = IntegrationSettingsStore.Text(map, KeyTerminalId),
            AccessToken = string.IsNullOrWhiteSpace(token) ? null : token,
            Simulation = IntegrationSettingsStore.Flag(map, KeySimulation),
            PrintTicket = IntegrationSettingsStore.Flag(map, KeyPrintTicket),
            PixOnTerminal = IntegrationSettingsStore.Flag(map, KeyPixOnTerminal),
        };
    }

    /// <summary>
    /// A null AccessToken keeps the stored token; an empty one clears it.
    /// </summary>
    public async Task SaveSettingsAsync(MercadoPagoSettings settings, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        await IntegrationSettingsStore.UpsertAsync(db, KeyEnabled, settings.Enabled ? "1" : "0", ct);
        // A null terminal id is saved as an empty string, and surrounding spaces are trimmed.
        await IntegrationSettingsStore.UpsertAsync(db, KeyTerminalId, (settings.TerminalId ?? string.Empty).Trim(), ct);
        if (settings.AccessToken is not null)
            await IntegrationSettingsStore.UpsertAsync(db, KeyAccessToken, SecretProtector.Protect(settings.AccessToken.Trim()), ct);
        await IntegrationSettingsStore.UpsertAsync(db, KeySimulation, settings.Simulation ? "1" : "0", ct);
        await IntegrationSettingsStore.UpsertAsync(db, KeyPrintTicket, settings.PrintTicket ? "1" : "0", ct);
        await IntegrationSettingsStore.UpsertAsync(db, KeyPixOnTerminal, settings.PixOnTerminal ? "1" : "0", ct);

        // Uma maquininha de cartao por vez: as outras sao desativadas.
        if (settings.Enabled)
            await IntegrationSettingsStore.DisableOtherCardTerminalsAsync(db, KeyEnabled, ct);

        await db.SaveChangesAsync(ct);
    }

    public async Task<bool> IsActiveAsync(CancellationToken ct = default)
    {
        // Active when enabled and either in simulation, which needs no credentials, or holding
        // both a token and a terminal id. The gateway asks only after PagBank reports inactive.
        var settings = await GetSettingsAsync(ct);
        return settings.Enabled && (settings.Simulation
                                    || (settings.HasAccessToken && !string.IsNullOrWhiteSpace(settings.TerminalId)));
    }

    public async Task<MercadoPagoTerminalList> ListTerminalsAsync(string? accessToken = null, CancellationToken ct = default)
    {
        var (settings, baseUrl) = await LoadAsync(ct);
        // A token passed in takes precedence over the stored one, so devices can be listed with a
        // token that has not been saved yet.
        var token = string.IsNullOrWhiteSpace(accessToken) ? settings.AccessToken : accessToken.Trim();
        if (string.IsNullOrWhiteSpace(token))
        {
            if (settings.Simulation)
            {
                // Simulation without a token returns one fictitious device, giving the terminal
                // picker one entry.
                return new MercadoPagoTerminalList
                {
                    Success = true,
                    Message = "Simulacao: maquininha ficticia.",
                    Terminals = [new MercadoPagoTerminal("SIMULADOR__0001", "0", "0", "SIMULADOR", "PDV")],
                };
            }

            return new MercadoPagoTerminalList { Message = "Informe o Access Token da conta Mercado Pago." };
        }

        // Only the first page, up to 50 devices, is requested.
        var call = await SendAsync(HttpMethod.Get, baseUrl, "point/integration-api/devices?offset=0&limit=50", token, null, ct);
        if (!call.Ok)
            return new MercadoPagoTerminalList { Message = call.Error };

        // A missing or non-array devices field gives an empty list. Devices without an id are
        // dropped, and other missing fields become empty strings.
        var terminals = (call.Body?["devices"] as JsonArray ?? [])
            .OfType<JsonObject>()
            .Select(d => new MercadoPagoTerminal(
                Text(d, "id") ?? string.Empty,
                Text(d, "pos_id") ?? string.Empty,
                Text(d, "store_id") ?? string.Empty,
                Text(d, "external_pos_id") ?? string.Empty,
                Text(d, "operating_mode") ?? string.Empty))
            .Where(t => t.Id.Length > 0)
            .ToList();

        return new MercadoPagoTerminalList
        {
            Success = true,
            Message = terminals.Count == 0
                ? "Nenhuma maquininha Point vinculada a esta conta."
                : $"{terminals.Count} maquininha(s) encontrada(s).",
            Terminals = terminals,
        };
    }

    public async Task<OpResult> SetPdvModeAsync(string terminalId, string? accessToken = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(terminalId))
            return OpResult.Fail("Escolha a maquininha.");

        var (settings, baseUrl) = await LoadAsync(ct);
        var token = string.IsNullOrWhiteSpace(accessToken) ? settings.AccessToken : accessToken.Trim();
        if (string.IsNullOrWhiteSpace(token))
        {
            return settings.Simulation
                ? OpResult.Ok("Simulacao: maquininha em modo PDV.")
                : OpResult.Fail("Informe o Access Token da conta Mercado Pago.");
        }

        // The trimmed terminal id is URL-escaped into the path; only operating_mode is sent in the
        // PATCH body.
        var call = await SendAsync(HttpMethod.Patch, baseUrl,
            "point/integration-api/devices/" + Uri.EscapeDataString(terminalId.Trim()), token,
            new JsonObject { ["operating_mode"] = "PDV" }, ct);
        return call.Ok
            ? OpResult.Ok("Maquininha em modo PDV. Reinicie a maquininha para aplicar.")
            : OpResult.Fail(call.Error);
    }

    public async Task<TerminalResult> ChargeAsync(TerminalChargeRequest request, IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        var (settings, baseUrl) = await LoadAsync(ct);
        // Made before validation so that even rejected attempts are logged with a reference.
        var reference = NewReference();
        // The log row is filled from the request up front and reaches LogAsync on every branch.
        // The amount is rounded to cents, and installments are raised to at least 1.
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

        // Checks run in this order: request rules, the Pix switch, simulation, then credentials.
        // Because simulation is tested before credentials, it works with no token or terminal
        // configured.
        var validation = TerminalRules.Validate(request);
        TerminalResult result;
        if (validation != null)
        {
            result = Fail(validation, 0, settings.Simulation);
        }
        else if (request.CardType == TerminalCardType.Pix && !settings.PixOnTerminal)
        {
            result = Fail("Pix na maquininha esta desligado nas configuracoes do Mercado Pago.", 0, settings.Simulation);
        }
        else if (settings.Simulation)
        {
            result = await SimulateChargeAsync(request, reference, progress, ct);
        }
        else if (!settings.HasAccessToken || string.IsNullOrWhiteSpace(settings.TerminalId))
        {
            // Marked not simulated, since this branch is reached only outside simulation.
            result = Fail("Mercado Pago sem Access Token ou maquininha configurada. Abra Integracoes.", 0);
        }
        else
        {
            result = await RunChargeAsync(settings, baseUrl, request, reference, progress, ct);
        }

        return await LogAsync(log, result);
    }

    public async Task<TerminalResult> RefundAsync(int logId, int? userId, CancellationToken ct = default)
    {
        TerminalTransaction? original;
        await using (var db = await _dbFactory.CreateDbContextAsync(ct))
        {
            // The original is read in its own short-lived context, which is closed before any HTTP
            // work.
            original = await db.TerminalTransactions.AsNoTracking().FirstOrDefaultAsync(x => x.Id == logId, ct);
        }

        var (settings, baseUrl) = await LoadAsync(ct);
        // The refund row copies the original's amount, card type, installments and reference. With
        // no original it records 0 and one installment, and the simulated flag falls back to the
        // current settings.
        var log = new TerminalTransaction
        {
            Operation = TerminalOperation.Refund,
            Amount = original?.Amount ?? 0,
            CardType = original?.CardType,
            Installments = original?.Installments ?? 1,
            Reference = original?.Reference,
            UserId = userId,
            Simulated = original?.Simulated ?? settings.Simulation,
        };

        TerminalResult result;
        // Only a successful Charge row written by this provider can be refunded; rows from the
        // other provider, earlier refunds and declined charges are all rejected here.
        if (original is null || original.Provider != Provider || original.Operation != TerminalOperation.Charge
            || !original.Success)
        {
            result = Fail("Pagamento aprovado do Mercado Pago nao encontrado para estorno.", 0, log.Simulated);
        }
        else if (original.Simulated)
        {
            // A simulated charge is refunded in simulation even if simulation has since been
            // switched off. For example, at 15:30:12 the code is SIM-EST-153012.
            result = await SimulateAsync(new TerminalResult
            {
                Success = true,
                Simulated = true,
                Message = "Simulacao: estorno confirmado.",
                TransactionCode = "SIM-EST-" + DateTime.Now.ToString("HHmmss", CultureInfo.InvariantCulture),
                UserReference = original.Reference,
            }, ct);
        }
        else if (!settings.HasAccessToken || string.IsNullOrWhiteSpace(original.TransactionCode))
        {
            // The original row's TransactionCode is used as the payment id in the refund URL, so
            // an empty one cannot be refunded.
            result = Fail("Nao foi possivel estornar: Access Token ou codigo do pagamento ausente.", 0);
        }
        else
        {
            // The idempotency key comes from the original row's id, so repeating the refund of the
            // same charge sends the same key.
            var call = await SendAsync(HttpMethod.Post, baseUrl,
                "v1/payments/" + Uri.EscapeDataString(original.TransactionCode) + "/refunds", settings.AccessToken!,
                new JsonObject(), ct, idempotencyKey: "refund-" + original.Id);
            var status = Text(call.Body, "status");
            // Reads as Ok && (status is null or "approved"). A success answer with no status, or
            // with approved, counts as confirmed; any other status, such as rejected, fails and
            // quotes it.
            result = call.Ok && status is null or "approved"
                ? new TerminalResult
                {
                    Success = true,
                    ReturnCode = call.StatusCode,
                    Message = "Estorno confirmado pelo Mercado Pago.",
                    TransactionCode = Text(call.Body, "id"),
                    UserReference = original.Reference,
                }
                : Fail(call.Ok ? $"Estorno nao aprovado ({status})." : call.Error, call.StatusCode);
        }

        return await LogAsync(log, result);
    }

    private async Task<TerminalResult> RunChargeAsync(MercadoPagoSettings settings, string baseUrl,
        TerminalChargeRequest request, string reference, IProgress<string>? progress, CancellationToken ct)
    {
        // ChargeAsync reaches this method only with a token and a terminal id, so the
        // null-forgiving access holds here.
        var token = settings.AccessToken!;
        var device = Uri.EscapeDataString(settings.TerminalId.Trim());
        // The amount is sent in integer cents, so 19.90 becomes 1990. The external reference is
        // the same one stored on the local log row.
        var body = new JsonObject
        {
            ["amount"] = (int)decimal.Round(request.Amount * 100m, 0),
            ["description"] = "Padaria " + reference,
            ["payment"] = new JsonObject
            {
                ["type"] = PaymentType(request.CardType),
                ["installments"] = Math.Max(1, request.Installments),
                ["installments_cost"] = "seller",
            },
            ["additional_info"] = new JsonObject
            {
                ["external_reference"] = reference,
                ["print_on_terminal"] = settings.PrintTicket,
            },
        };

        progress?.Report("Enviando a cobranca para a maquininha...");
        // A 409 means an intent is already pending on the device; SendAsync turns it into a
        // message asking to finish or cancel it on the terminal.
        var created = await SendAsync(HttpMethod.Post, baseUrl,
            $"point/integration-api/devices/{device}/payment-intents", token, body, ct);
        if (!created.Ok)
            return Fail(created.Error, created.StatusCode);

        var intentId = Text(created.Body, "id");
        if (string.IsNullOrWhiteSpace(intentId))
            return Fail("O Mercado Pago nao devolveu a cobranca criada.", created.StatusCode);

        // Elapsed time is measured against MaxWait. lastState limits progress messages to state
        // changes, and cancelled records that the delete has been sent.
        var started = DateTime.UtcNow;
        string? lastState = null;
        JsonObject? intent = null;
        var cancelled = false;
        while (true)
        {
            // Timeout and caller cancellation share this path. The delete uses
            // CancellationToken.None so it is still sent after ct has fired.
            if (ct.IsCancellationRequested || DateTime.UtcNow - started > MaxWait)
            {
                cancelled = true;
                progress?.Report("Cancelando a cobranca na maquininha...");
                await SendAsync(HttpMethod.Delete, baseUrl,
                    $"point/integration-api/devices/{device}/payment-intents/{Uri.EscapeDataString(intentId)}",
                    token, null, CancellationToken.None);
            }
            else
            {
                try
                {
                    await Task.Delay(_pollInterval, ct);
                }
                catch (OperationCanceledException)
                {
                    // A cancel during the wait loops back to the top, where the cancelled token
                    // now selects the delete branch.
                    continue;
                }
            }

            // After a cancel request the state is read once more, so a payment the customer
            // completed at the same moment is still recorded.
            var state = await SendAsync(HttpMethod.Get, baseUrl,
                "point/integration-api/payment-intents/" + Uri.EscapeDataString(intentId), token, null,
                CancellationToken.None);
            intent = state.Body;
            // A missing state becomes an empty string, which matches no known state, so a failed
            // status read keeps polling until MaxWait.
            var current = (Text(intent, "state") ?? string.Empty).ToUpperInvariant();
            if (current != lastState && !cancelled)
            {
                lastState = current;
                var text = current switch
                {
                    "OPEN" => "Aguardando a maquininha receber a cobranca...",
                    "ON_TERMINAL" => "Cliente pagando na maquininha...",
                    "PROCESSING" => "Processando o pagamento...",
                    _ => null,
                };
                if (text != null)
                    progress?.Report(text);
            }

            // FINISHED only means the intent ended; approval is still confirmed from the payment
            // record below.
            if (current is "FINISHED")
                break;
            if (current is "CANCELED" or "ABANDONED" or "ERROR" || cancelled)
            {
                // After a cancel, any state other than FINISHED ends here. A local cancel or
                // CANCELED says nothing was charged; ABANDONED and ERROR are quoted in the
                // message.
                return Fail(cancelled || current == "CANCELED"
                    ? "Cobranca cancelada. Nenhum valor foi cobrado."
                    : $"Cobranca nao concluida na maquininha ({current}).", state.StatusCode, reference: reference);
            }
        }

        // A finished intent without a payment id is treated as unpaid.
        var paymentId = Text(intent?["payment"] as JsonObject, "id");
        if (string.IsNullOrWhiteSpace(paymentId))
            return Fail("A maquininha encerrou a cobranca sem pagamento.", 0, reference: reference);

        // This read also ignores ct, so an intent that finished is not cut short by cancellation
        // while its payment is being confirmed.
        var payment = await SendAsync(HttpMethod.Get, baseUrl, "v1/payments/" + Uri.EscapeDataString(paymentId), token,
            null, CancellationToken.None);
        var status = Text(payment.Body, "status");
        if (!payment.Ok || status != "approved")
        {
            return Fail(payment.Ok
                ? $"Pagamento nao aprovado ({Text(payment.Body, "status_detail") ?? status})."
                : payment.Error, payment.StatusCode, reference: reference);
        }

        // The brand is payment_method_id upper-cased, and the card digits come from the card
        // object. Date and time are the local clock at confirmation, not taken from the API.
        var card = payment.Body?["card"] as JsonObject;
        var now = DateTime.Now;
        return new TerminalResult
        {
            Success = true,
            ReturnCode = payment.StatusCode,
            Message = "Pagamento aprovado.",
            TransactionCode = paymentId,
            HostNsu = Text(payment.Body, "authorization_code"),
            CardBrand = Text(payment.Body, "payment_method_id")?.ToUpperInvariant(),
            Bin = Text(card, "first_six_digits"),
            Holder = Text(card, "last_four_digits"),
            UserReference = reference,
            TerminalSerial = MercadoPagoTerminal.SerialOf(settings.TerminalId),
            Date = now.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
            Time = now.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
        };
    }

    private async Task<TerminalResult> SimulateChargeAsync(TerminalChargeRequest request, string reference,
        IProgress<string>? progress, CancellationToken ct)
    {
        progress?.Report("Simulacao: cliente pagando na maquininha...");
        // Uses the PagBank simulator's decline rule, so both simulators decline the same amounts;
        // a simulated decline carries return code -1.
        if (PagBankTerminalService.IsSimulatedDecline(request.Amount))
        {
            return await SimulateAsync(Fail(PagBankTerminalService.SimulatedDeclineMessage, -1, true), ct);
        }

        // Codes are built from the local clock. A Pix result carries no BIN or last digits.
        var now = DateTime.Now;
        return await SimulateAsync(new TerminalResult
        {
            Success = true,
            Simulated = true,
            Message = "Simulacao: pagamento aprovado.",
            TransactionCode = "SIM" + now.ToString("yyMMddHHmmss", CultureInfo.InvariantCulture),
            HostNsu = now.ToString("HHmmssfff", CultureInfo.InvariantCulture),
            CardBrand = request.CardType switch
            {
                TerminalCardType.Pix => "PIX",
                TerminalCardType.Debit => "DEBMASTER",
                _ => "MASTER",
            },
            Bin = request.CardType == TerminalCardType.Pix ? null : "520000",
            Holder = request.CardType == TerminalCardType.Pix ? null : "0000",
            UserReference = reference,
            Date = now.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
            Time = now.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
            TerminalSerial = "SIMULADOR",
        }, ct);
    }

    private async Task<TerminalResult> SimulateAsync(TerminalResult result, CancellationToken ct)
    {
        if (_simulationDelay > TimeSpan.Zero)
        {
            try
            {
                await Task.Delay(_simulationDelay, ct);
            }
            catch (OperationCanceledException)
            {
                // In simulation a cancel while waiting behaves like a cancelled real charge.
                return Fail("Cobranca cancelada. Nenhum valor foi cobrado.", 0, true);
            }
        }

        return result;
    }

    /// <summary>
    /// Writes through the PagBank service's static logger, tagged with this provider. ChargeAsync
    /// and RefundAsync return whatever this returns.
    /// </summary>
    private Task<TerminalResult> LogAsync(TerminalTransaction log, TerminalResult result)
        => PagBankTerminalService.LogTransactionAsync(_dbFactory, Provider, log, result);

    /// <summary>
    /// Opens and disposes a context per read; each public call re-reads settings, so saved changes
    /// apply from the next call.
    /// </summary>
    private async Task<Dictionary<string, string>> ReadAsync(CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await IntegrationSettingsStore.ReadAsync(db, AllKeys, ct);
    }

    private async Task<(MercadoPagoSettings Settings, string BaseUrl)> LoadAsync(CancellationToken ct)
    {
        var map = await ReadAsync(ct);
        var settings = ToSettings(map);
        var baseUrl = IntegrationSettingsStore.Text(map, KeyBaseUrl).Trim();
        return (settings, string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl);
    }

    /// <summary>
    /// StatusCode is 0 when no response arrived, and Error is empty on success.
    /// </summary>
    private sealed record ApiCall(bool Ok, int StatusCode, JsonObject? Body, string Error);

    /// <summary>
    /// Never throws for HTTP errors or a missing answer: the failure comes back as a message.
    /// </summary>
    private static async Task<ApiCall> SendAsync(HttpMethod method, string baseUrl, string path, string token,
        JsonObject? body, CancellationToken ct, string? idempotencyKey = null)
    {
        try
        {
            // Trimming lets the base URL end with or without '/', and the URL still gets exactly
            // one separator.
            using var request = new HttpRequestMessage(method, baseUrl.TrimEnd('/') + "/" + path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.Accept.ParseAdd("application/json");
            if (idempotencyKey != null)
                request.Headers.Add("X-Idempotency-Key", idempotencyKey);
            if (body != null)
                request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");

            // A cancellation through ct propagates as TaskCanceledException. Only a client
            // timeout, where ct is not cancelled, is turned into an error result below.
            using var response = await Http.SendAsync(request, ct);
            var text = await response.Content.ReadAsStringAsync(ct);
            JsonObject? json = null;
            // A blank, non-JSON or non-object body leaves json null instead of failing the call,
            // so handling by status code still applies.
            try
            {
                json = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text) as JsonObject;
            }
            catch (JsonException)
            {
            }

            var status = (int)response.StatusCode;
            if (response.IsSuccessStatusCode)
                return new ApiCall(true, status, json, string.Empty);

            // The detail prefers the API's message, then error, then the HTTP reason phrase. It is
            // shown only for statuses without a message of their own.
            var detail = Text(json, "message") ?? Text(json, "error") ?? response.ReasonPhrase;
            var error = status switch
            {
                401 or 403 => "Access Token do Mercado Pago recusado. Confira o token nas Integracoes.",
                404 => "Maquininha ou pagamento nao encontrado no Mercado Pago.",
                409 => "A maquininha ja tem uma cobranca em andamento. Conclua ou cancele na maquininha.",
                _ => $"Mercado Pago respondeu {status}: {detail}",
            };
            return new ApiCall(false, status, json, error);
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException
                                       || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            Log.Warning(ex, "Mercado Pago sem resposta");
            return new ApiCall(false, 0, null,
                "Nao foi possivel falar com o Mercado Pago. Verifique a internet e tente novamente.");
        }
    }

    /// <summary>
    /// Anything that is not debit, voucher or Pix, including credit, is sent as credit_card; Pix is
    /// sent as type qr.
    /// </summary>
    private static string PaymentType(TerminalCardType type) => type switch
    {
        TerminalCardType.Debit => "debit_card",
        TerminalCardType.Voucher => "voucher_card",
        TerminalCardType.Pix => "qr",
        _ => "credit_card",
    };

    /// <summary>
    /// The reference is passed only by failures after the intent existed, so those results still
    /// carry it back to the caller.
    /// </summary>
    private static TerminalResult Fail(string message, int code, bool simulated = false, string? reference = null) => new()
    {
        Success = false,
        ReturnCode = code,
        Message = message,
        Simulated = simulated,
        UserReference = reference,
    };

    /// <summary>
    /// Non-string JSON values come back in their JSON text form, so a numeric id 123456 becomes
    /// "123456". Missing, JSON-null and blank values become null.
    /// </summary>
    private static string? Text(JsonObject? obj, string key)
    {
        if (obj?[key] is not JsonValue value)
            return null;
        var text = value.TryGetValue<string>(out var s) ? s : value.ToJsonString();
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    /// <summary>
    /// Built from local time to the second, so day 07 at 14:03:09 gives MP07140309.
    /// </summary>
    internal static string NewReference() =>
        "MP" + DateTime.Now.ToString("ddHHmmss", CultureInfo.InvariantCulture);
}
