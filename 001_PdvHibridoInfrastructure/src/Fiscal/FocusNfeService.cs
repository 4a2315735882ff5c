/*
 * Issues, queries and cancels NFC-e documents for sales through the Focus NFe REST API, or through
 * a local simulation, and keeps each result in the sale's FiscalDocument row. Settings and tokens
 * are read from the key/value store on every operation, so a change applies to the next call.
 * Emission, automatic retry and cancellation all pass through one process-wide semaphore, so at
 * most one of them talks to the API or updates fiscal rows at a time. Each sale gets the fixed
 * reference prefix-saleId, which lets a resend or a status query reach the same remote note. Each
 * HTTP response is reduced to a document status: Authorized, Processing, Pending, Rejected, Denied
 * or Cancelled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Fiscal;
using PdvHibrido.Infrastructure.Integrations;
using PdvHibrido.Infrastructure.Persistence;
using Serilog;

namespace PdvHibrido.Infrastructure.Fiscal;

/// <summary>
/// Integração NFC-e via Focus NFe (API REST). Emissão, cancelamento e reenvio passam por um gate global
/// serializado. Token guardado protegido pelo SecretProtector, um por ambiente; reemissão idempotente pela própria
/// Focus via `ref` único por venda (<c>{prefix}-{saleId}</c>).
/// </summary>
public sealed class FocusNfeService : IFiscalService
{
    /// <summary>
    /// Base addresses chosen by CreateClient from the environment; request paths are relative to
    /// them.
    /// </summary>
    internal const string ProductionBase = "https://api.focusnfe.com.br/";
    internal const string HomologationBase = "https://homologacao.focusnfe.com.br/";
    /// <summary>Janela da reconciliação automática de vendas sem nota.</summary>
    private static readonly TimeSpan BackfillWindow = TimeSpan.FromHours(24);
    /// <summary>Mensagem de quando a Focus não conhece o `ref`: a nota volta a pendente para ser enviada de novo.</summary>
    private const string NotFoundMessage = "A Focus NFe nao encontrou a nota; sera enviada de novo.";
    /// <summary>
    /// Every instance built by the public constructor shares this handler, so connections are
    /// pooled across calls and recycled every five minutes.
    /// </summary>
    private static readonly HttpMessageHandler SharedHandler = new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) };
    /// <summary>
    /// Static semaphore with one slot, so it serializes work across all instances in the process
    /// and not just inside one service object.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Keys read together by GetSettingsAsync; the cutoff key and the reference prefix key are read
    /// separately where they are needed.
    /// </summary>
    private static readonly string[] SettingKeys =
    {
        "fiscal.nfce.enabled", "fiscal.nfce.environment",
        "fiscal.nfce.token.production", "fiscal.nfce.token.homologation",
        "fiscal.nfce.simulation",
    };

    /// <summary>Resposta da API já lida (status + corpo) para os fluxos de emissão/consulta/cancelamento.</summary>
    internal sealed record ApiResponse(HttpStatusCode Status, JsonNode? Body, string Raw)
    {
        /// <summary>
        /// Any 2xx status counts as success; the body may still be null if it was empty or was not
        /// valid JSON.
        /// </summary>
        public bool IsSuccess => (int)Status is >= 200 and < 300;
    }

    /// <summary>
    /// A fresh context is created for each operation, so no tracked entities outlive a single call.
    /// </summary>
    private readonly IDbContextFactory<PdvDbContext> _dbFactory;
    /// <summary>
    /// Not disposed by this class; CreateClient wraps it with disposeHandler false.
    /// </summary>
    private readonly HttpMessageHandler _handler;
    /// <summary>
    /// Single source of time for CreatedAt, UpdatedAt, AuthorizedAt, the 24h backfill floor and the
    /// simulated key, so tests can fix it.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;

    /// <summary>
    /// Production path: the shared handler and the local wall clock.
    /// </summary>
    public FocusNfeService(IDbContextFactory<PdvDbContext> dbFactory)
        : this(dbFactory, SharedHandler, () => DateTimeOffset.Now) { }

    /// <summary>
    /// Lets tests inject a fake handler for the HTTP traffic and a fixed clock.
    /// </summary>
    internal FocusNfeService(IDbContextFactory<PdvDbContext> dbFactory, HttpMessageHandler handler, Func<DateTimeOffset> clock)
    {
        _dbFactory = dbFactory;
        _handler = handler;
        _clock = clock;
    }

    // ---------------------------------------------------------------- settings

    public async Task<NfceSettings> GetSettingsAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Tokens are stored protected; they are unprotected here, so every caller gets plain
        // tokens.
        var map = await IntegrationSettingsStore.ReadAsync(db, SettingKeys, ct);
        // Only the stored text "1" selects production; a missing or any other value falls back to
        // homologation.
        return new NfceSettings
        {
            Enabled = IntegrationSettingsStore.Flag(map, "fiscal.nfce.enabled"),
            Environment = IntegrationSettingsStore.Text(map, "fiscal.nfce.environment") == "1"
                ? FiscalEnvironment.Production : FiscalEnvironment.Homologation,
            ProductionToken = SecretProtector.Unprotect(IntegrationSettingsStore.Text(map, "fiscal.nfce.token.production")),
            HomologationToken = SecretProtector.Unprotect(IntegrationSettingsStore.Text(map, "fiscal.nfce.token.homologation")),
            Simulation = IntegrationSettingsStore.Flag(map, "fiscal.nfce.simulation"),
        };
    }

    /// <summary>
    /// Ao ligar a NFC-e (estando desligada), grava a maior venda existente como corte: a reconciliação automática
    /// só considera vendas posteriores a ele.
    /// </summary>
    public async Task SaveSettingsAsync(NfceSettings settings, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Read before the upsert below, so it reflects the state from before this save and can
        // detect an off-to-on transition.
        var wasEnabled = await db.AppMeta.AnyAsync(x => x.Key == "fiscal.nfce.enabled" && x.Value == "1", ct);
        await IntegrationSettingsStore.UpsertAsync(db, "fiscal.nfce.enabled", settings.Enabled ? "1" : "0", ct);
        await IntegrationSettingsStore.UpsertAsync(db, "fiscal.nfce.environment", ((int)settings.Environment).ToString(CultureInfo.InvariantCulture), ct);
        await IntegrationSettingsStore.UpsertAsync(db, "fiscal.nfce.simulation", settings.Simulation ? "1" : "0", ct);
        // A null token leaves the stored one untouched, so the settings screen can save without
        // retyping a token.
        if (settings.ProductionToken is not null)
            await IntegrationSettingsStore.UpsertAsync(db, "fiscal.nfce.token.production", SecretProtector.Protect(settings.ProductionToken), ct);
        if (settings.HomologationToken is not null)
            await IntegrationSettingsStore.UpsertAsync(db, "fiscal.nfce.token.homologation", SecretProtector.Protect(settings.HomologationToken), ct);
        // The cutoff is written only when the flag turns on; saving again while already enabled
        // keeps the earlier cutoff.
        if (settings.Enabled && !wasEnabled)
        {
            // With no sales the cutoff is 0, so every later sale may be backfilled (still limited
            // by the 24h window).
            var lastSaleId = await db.Sales.MaxAsync(x => (int?)x.Id, ct) ?? 0;
            await IntegrationSettingsStore.UpsertAsync(db, "fiscal.nfce.last_sale_before", lastSaleId.ToString(CultureInfo.InvariantCulture), ct);
        }
        // One SaveChanges commits all upserts together.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Ligada E com token do ambiente selecionado (ou simulação): caixa passa a emitir NFC-e e vincular cancelamento.</summary>
    public async Task<bool> IsActiveAsync(CancellationToken ct = default)
    {
        var settings = await GetSettingsAsync(ct);
        // Simulation needs no token; otherwise the token of the selected environment must be
        // present.
        return settings.Enabled && (settings.Simulation || settings.HasActiveToken);
    }

    /// <summary>
    /// Checa o token no endpoint de teste do ambiente (`/v2/nfce/teste-conexao-padaria`): 200 ou 404 contam como
    /// token aceito, 401 token errado, 403 sem permissão para NFC-e.
    /// </summary>
    public async Task<FiscalResult> TestConnectionAsync(FiscalEnvironment environment, string? token = null, CancellationToken ct = default)
    {
        // An explicit token takes precedence; otherwise the stored token for the requested
        // environment is used, which may differ from the currently selected one.
        if (string.IsNullOrWhiteSpace(token))
        {
            var settings = await GetSettingsAsync(ct);
            token = environment == FiscalEnvironment.Production ? settings.ProductionToken : settings.HomologationToken;
        }
        if (string.IsNullOrWhiteSpace(token))
            return FiscalResult.Fail($"Informe o token de {FiscalLabels.Environment(environment).ToLowerInvariant()} da Focus NFe.");
        try
        {
            // A 20-second client timeout surfaces as TaskCanceledException and is caught below as
            // a network error.
            using var http = CreateClient(environment, token);
            var response = await SendAsync(http, HttpMethod.Get, "v2/nfce/teste-conexao-padaria", null, ct);
            return response.Status switch
            {
                HttpStatusCode.OK or HttpStatusCode.NotFound => FiscalResult.Ok($"Token aceito pela Focus NFe ({FiscalLabels.Environment(environment).ToLowerInvariant()})."),
                HttpStatusCode.Unauthorized => FiscalResult.Fail("Token recusado pela Focus NFe. Confira se copiou o token do ambiente certo."),
                HttpStatusCode.Forbidden => FiscalResult.Fail("Token sem permissao para NFC-e. Confira no painel da Focus se a empresa esta habilitada para NFC-e."),
                _ => FiscalResult.Fail($"Resposta inesperada da Focus NFe: {ApiError(response)}"),
            };
        }
        catch (Exception ex) when (IsNetworkError(ex))
        {
            // Network failures are reported as a message instead of an exception.
            return FiscalResult.Fail(NetworkMessage(ex));
        }
    }

    // ---------------------------------------------------------------- emissão

    /// <summary>Emite a NFC-e da venda dentro do gate global; falha sem rede quando a NFC-e está desligada.</summary>
    public async Task<FiscalResult> EmitForSaleAsync(int saleId, CancellationToken ct = default)
    {
        // Waits without a timeout, so an emission started at the till queues behind a running
        // retry or cancellation.
        await Gate.WaitAsync(ct);
        try
        {
            var settings = await GetSettingsAsync(ct);
            // Disabled emission returns before any database write or HTTP call.
            if (!settings.Enabled)
                return FiscalResult.Fail("Emissao de NFC-e desligada. Abra Nota fiscal (NFC-e).");
            return await EmitCoreAsync(saleId, settings, ct);
        }
        catch (Exception ex)
        {
            // Any other exception is logged and turned into a failed result; the finally block
            // still releases the gate.
            Log.Error(ex, "Falha inesperada ao emitir NFC-e da venda {SaleId}", saleId);
            return FiscalResult.Fail($"Erro inesperado ao emitir a NFC-e: {ex.Message}");
        }
        finally
        {
            // Released in finally so that neither an early return nor an exception leaves the gate
            // held.
            Gate.Release();
        }
    }

    /// <summary>
    /// Reenvia notas pendentes ou em processamento e emite as vendas concluídas sem nota (posteriores ao corte de
    /// ativação e das últimas 24h). A Focus deduplica por ref, então reenviar não duplica a nota. Para no primeiro
    /// envio que volta pendente; não roda se o gate estiver ocupado.
    /// </summary>
    public async Task<int> RetryPendingAsync(CancellationToken ct = default)
    {
        // Zero timeout: if the gate is busy the pass is skipped and 0 is returned, so the
        // background retry never queues behind the till.
        if (!await Gate.WaitAsync(0, ct))
            return 0;
        try
        {
            var settings = await GetSettingsAsync(ct);
            // Same rule as IsActiveAsync, reusing the settings already read.
            if (!settings.Enabled || !settings.Simulation && !settings.HasActiveToken)
                return 0;
            List<int> saleIds;
            await using (var db = await _dbFactory.CreateDbContextAsync(ct))
            {
                // Up to 50 Pending or Processing documents, oldest first; their sale ids go first
                // in the work list.
                saleIds = await db.FiscalDocuments.AsNoTracking()
                    .Where(x => x.Status == FiscalDocumentStatus.Pending || x.Status == FiscalDocumentStatus.Processing)
                    .OrderBy(x => x.Id).Select(x => x.SaleId).Take(50).ToListAsync(ct);
                // Without a stored cutoff this is int.MaxValue, so no sale without a document
                // qualifies.
                var lastBefore = await LastSaleBeforeEnableAsync(db, ct);
                // Example: at 10:00 the floor is 10:00 of the previous day; sales sold before that
                // are ignored here.
                var floor = _clock() - BackfillWindow;
                // At most 200 sales without any document are read, newest id first, so older sales
                // left without a note cannot crowd out the recent ones; only those sold inside the
                // 24h window are kept, oldest first, capped at 50; older ones are never emitted here.
                var recent = await db.Sales.AsNoTracking()
                    .Where(s => s.Id > lastBefore && s.Status == SaleStatus.Finalized
                        && !db.FiscalDocuments.Any(f => f.SaleId == s.Id))
                    .OrderByDescending(s => s.Id).Select(s => new { s.Id, s.SoldAt }).Take(200).ToListAsync(ct);
                saleIds.AddRange(recent.Where(s => s.SoldAt >= floor).OrderBy(s => s.Id).Select(s => s.Id).Take(50));
            }
            var sent = 0;
            // Distinct drops a sale that has more than one open document, so it is processed once.
            foreach (var saleId in saleIds.Distinct())
            {
                // Cancellation is checked between sales; a running emission is not interrupted by
                // this check.
                ct.ThrowIfCancellationRequested();
                var result = await EmitCoreAsync(saleId, settings, ct);
                // Only final outcomes count; Processing or Pending results and early failures add
                // nothing.
                if (result.Document?.Status is FiscalDocumentStatus.Authorized or FiscalDocumentStatus.Rejected or FiscalDocumentStatus.Denied)
                    sent++;
                // With a real API, a Pending result (network, token, 401/403/5xx or unknown ref)
                // ends the pass; the remaining sales wait for the next call.
                if (result.Document?.Status is FiscalDocumentStatus.Pending && !settings.Simulation)
                    break;
            }
            return sent;
        }
        catch (OperationCanceledException)
        {
            return 0;
        }
        catch (Exception ex)
        {
            // Failures in the background pass are only logged, never thrown to the scheduler.
            Log.Warning(ex, "Falha no reenvio automatico de NFC-e");
            return 0;
        }
        finally
        {
            // Reached only after WaitAsync(0) succeeded; the early return above happens before the
            // try.
            Gate.Release();
        }
    }

    /// <summary>
    /// Shared by user emission and automatic retry; assumes the caller already holds the gate. It
    /// loads the sale with items, tax profile, payments and customer, reuses or creates the
    /// document, then decides between querying, local rejection, simulation, pending and sending,
    /// and saves whatever state results.
    /// </summary>
    private async Task<FiscalResult> EmitCoreAsync(int saleId, NfceSettings settings, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var sale = await db.Sales.AsNoTracking()
            .Include(x => x.Items).ThenInclude(i => i.Product).ThenInclude(p => p.TaxProfile)
            .Include(x => x.Payments)
            .Include(x => x.Customer)
            .AsSplitQuery()
            .FirstOrDefaultAsync(x => x.Id == saleId, ct);
        // A missing sale returns before any document is created or saved.
        if (sale is null)
            return FiscalResult.Fail("Venda nao encontrada.");
        // Cancelled documents are ignored, so a sale whose note was cancelled gets a new row when
        // emitted again.
        var document = await db.FiscalDocuments
            .Where(x => x.SaleId == saleId && x.Status != FiscalDocumentStatus.Cancelled)
            .OrderByDescending(x => x.Id).FirstOrDefaultAsync(ct);
        // Authorized and Denied are final: they are returned without counting an attempt or
        // touching the API.
        if (document?.Status == FiscalDocumentStatus.Authorized)
            return FiscalResult.Ok("NFC-e ja autorizada.", document);
        if (document?.Status == FiscalDocumentStatus.Denied)
            return FiscalResult.Fail($"NFC-e denegada pela SEFAZ: {document.Message}", document);
        // Checked after the final states, so a cancelled sale still reports an authorized or
        // denied note it already has.
        if (sale.Status == SaleStatus.Cancelled)
            return FiscalResult.Fail("Venda cancelada nao gera NFC-e.", document);
        if (document is null)
        {
            // The reference is prefix-saleId; the same sale always yields the same ref, which lets
            // the API deduplicate resends.
            document = new FiscalDocument
            {
                SaleId = sale.Id,
                Reference = $"{await ReferencePrefixAsync(db, ct)}-{sale.Id}",
                CreatedAt = _clock(),
            };
            db.FiscalDocuments.Add(document);
        }
        // Refreshed on every attempt, so a resend after switching environment or simulation
        // records the new mode.
        document.Environment = settings.Environment;
        document.Simulated = settings.Simulation;
        document.Amount = sale.TotalAmount;
        // Incremented before the outcome is known; CancelForSaleAsync relies on a non-zero value
        // to mean a send may have happened.
        document.Attempts++;
        document.UpdatedAt = _clock();
        FiscalResult result;
        // A Processing note is looked up by ref instead of being posted again; in simulation or
        // without a token it is rebuilt and handled below.
        if (document.Status == FiscalDocumentStatus.Processing && !settings.Simulation && settings.HasActiveToken)
        {
            result = await QueryAsync(document, settings, ct);
        }
        else
        {
            // Without a company row an empty Company is used, and the builder's validation reports
            // the missing data.
            var company = await db.Companies.AsNoTracking().OrderBy(x => x.Id).FirstOrDefaultAsync(ct) ?? new Company();
            var built = NfcePayloadBuilder.Build(sale, company, settings.Environment, _clock());
            // Invalid payloads are rejected locally without any network call; SefazStatus is
            // cleared so no stale code remains from an earlier try.
            if (!built.IsValid)
            {
                document.Status = FiscalDocumentStatus.Rejected;
                document.SefazStatus = null;
                // Errors are joined with " | " and the message is cut to 1000 characters.
                document.Message = Truncate("Corrija o cadastro e reenvie: " + string.Join(" | ", built.Errors), 1000);
                result = FiscalResult.Fail(document.Message, document);
            }
            else if (settings.Simulation)
            {
                result = Simulate(document, sale, company);
            }
            else if (!settings.HasActiveToken)
            {
                // A missing token keeps the note Pending, so the automatic retry sends it once a
                // token is configured.
                document.Status = FiscalDocumentStatus.Pending;
                document.Message = $"Token da Focus NFe nao configurado para {FiscalLabels.Environment(settings.Environment).ToLowerInvariant()}.";
                result = FiscalResult.Fail(document.Message, document);
            }
            else
            {
                result = await SendEmissionAsync(document, built.Body!, settings, ct);
            }
        }
        // Saved with CancellationToken.None so the outcome of a remote call is stored even if the
        // caller cancels afterwards.
        await db.SaveChangesAsync(CancellationToken.None);
        Log.Information("NFC-e venda {SaleId} ref={Reference} status={Status} sefaz={Sefaz} msg={Message}",
            sale.Id, document.Reference, document.Status, document.SefazStatus, document.Message);
        return result;
    }

    /// <summary>
    /// Envia a emissão com o `ref` da nota. `already_processed` vira consulta pelo `ref`; `pending_operation` fica em
    /// processamento; 401/403/5xx/sem resposta ficam pendentes para reenvio; o resto é recusa.
    /// </summary>
    private async Task<FiscalResult> SendEmissionAsync(FiscalDocument document, JsonObject body, NfceSettings settings, CancellationToken ct)
    {
        try
        {
            // Not used in simulation; the caller reaches here only with an active token.
            using var http = CreateClient(settings.Environment, settings.ActiveToken);
            var response = await SendAsync(http, HttpMethod.Post, $"v2/nfce?ref={Uri.EscapeDataString(document.Reference)}", body, ct);
            // The API's error code, read even on failures because it decides between query,
            // processing and pending.
            var code = Str(response.Body?["codigo"]);
            // Success needs a 2xx status and a "status" field in the body; a 2xx without it falls
            // through to the checks below.
            if (response.IsSuccess && response.Body is not null && Str(response.Body["status"]) is not null)
                return Apply(document, response.Body);
            // The ref was already used remotely, so the note's current state is fetched instead of
            // reporting an error.
            if (code == "already_processed")
                return await QueryAsync(document, settings, ct);
            if (code == "pending_operation")
            {
                document.Status = FiscalDocumentStatus.Processing;
                document.Message = "A SEFAZ ainda esta processando a nota.";
                return FiscalResult.Fail(document.Message, document);
            }
            // Authorization, server-side and no-status failures keep the note Pending for the
            // automatic retry; any other 4xx is final below.
            if (response.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden || (int)response.Status >= 500 || response.Status == 0)
            {
                document.Status = FiscalDocumentStatus.Pending;
                document.Message = Truncate(ApiError(response), 1000);
                return FiscalResult.Fail($"NFC-e nao emitida: {document.Message}", document);
            }
            // Everything else, mostly validation errors, becomes Rejected with the API's message.
            document.Status = FiscalDocumentStatus.Rejected;
            document.Message = Truncate(ApiError(response), 1000);
            return FiscalResult.Fail($"NFC-e recusada: {document.Message}", document);
        }
        catch (Exception ex) when (IsNetworkError(ex))
        {
            // falha de rede nunca vira rejeição: fica pendente para o reenvio automático
            document.Status = FiscalDocumentStatus.Pending;
            // HttpClient timeouts and caller cancellation both arrive as TaskCanceledException and
            // land here.
            document.Message = NetworkMessage(ex);
            return FiscalResult.Fail($"{document.Message} A nota sera reenviada sozinha quando a conexao voltar.", document);
        }
    }

    /// <summary>
    /// Looks the note up by ref and applies the returned state. A 404 sends it back to Pending with
    /// NotFoundMessage; any other failure, including network errors, changes only the message and
    /// keeps the current status, which ConfirmNotAuthorizedAsync depends on.
    /// </summary>
    private async Task<FiscalResult> QueryAsync(FiscalDocument document, NfceSettings settings, CancellationToken ct)
    {
        try
        {
            using var http = CreateClient(settings.Environment, settings.ActiveToken);
            var response = await SendAsync(http, HttpMethod.Get, $"v2/nfce/{Uri.EscapeDataString(document.Reference)}", null, ct);
            // Any 2xx with a body is handed to Apply, even if it lacks "status"; Apply then falls
            // to its default branch.
            if (response.IsSuccess && response.Body is not null)
                return Apply(document, response.Body);
            if (response.Status == HttpStatusCode.NotFound)
            {
                document.Status = FiscalDocumentStatus.Pending;
                document.Message = NotFoundMessage;
                return FiscalResult.Fail(document.Message, document);
            }
            document.Message = Truncate(ApiError(response), 1000);
            return FiscalResult.Fail(document.Message, document);
        }
        catch (Exception ex) when (IsNetworkError(ex))
        {
            document.Message = NetworkMessage(ex);
            return FiscalResult.Fail(document.Message, document);
        }
    }

    /// <summary>Interpreta o corpo da Focus: `autorizado` grava chave/número/QRCode/protocolo, rejeições guardam cStat+xMotivo.</summary>
    internal FiscalResult Apply(FiscalDocument document, JsonNode body)
    {
        var status = Str(body["status"]) ?? string.Empty;
        // Stored on every outcome, cut to 10 characters; it is also shown in the denied and
        // rejected messages.
        document.SefazStatus = Truncate(Str(body["status_sefaz"]), 10);
        var sefaz = Str(body["mensagem_sefaz"]);
        // A missing or unknown status, including an empty one, falls to the default branch and is
        // treated as a rejection.
        switch (status)
        {
            case "autorizado":
                document.Status = FiscalDocumentStatus.Authorized;
                // Only digits are kept from the key before truncation to 60.
                document.AccessKey = Truncate(NfcePayloadBuilder.Digits(Str(body["chave_nfe"])), 60);
                document.Number = Truncate(Str(body["numero"]), 20);
                document.Series = Truncate(Str(body["serie"]), 5);
                // The protocol is read from "protocolo" first, then "numero_protocolo".
                document.Protocol = Truncate(Str(body["protocolo"]) ?? Str(body["numero_protocolo"]), 30);
                document.QrCodeUrl = Truncate(Str(body["qrcode_url"]), 1000);
                document.ConsultUrl = Truncate(Str(body["url_consulta_nf"]), 300);
                document.XmlPath = Truncate(Str(body["caminho_xml_nota_fiscal"]), 300);
                document.DanfePath = Truncate(Str(body["caminho_danfe"]), 300);
                // True only when the field is a JSON boolean true; absence, strings or null give
                // false.
                document.Contingency = body["contingencia_offline"] is JsonValue value && value.TryGetValue<bool>(out var offline) && offline;
                // ??= keeps the first authorization time when the same note is applied again by a
                // later query.
                document.AuthorizedAt ??= _clock();
                document.Message = Truncate(sefaz ?? "Autorizado o uso da NFC-e", 1000);
                return FiscalResult.Ok($"NFC-e {document.Number} autorizada.", document);
            case "cancelado":
                document.Status = FiscalDocumentStatus.Cancelled;
                document.CancelledAt ??= _clock();
                document.Message = Truncate(sefaz ?? "NFC-e cancelada", 1000);
                return FiscalResult.Ok("NFC-e cancelada.", document);
            case "denegado":
                document.Status = FiscalDocumentStatus.Denied;
                // Example: status_sefaz "301" and a SEFAZ message give "Denegada pela SEFAZ (301):
                // …".
                document.Message = Truncate($"Denegada pela SEFAZ ({document.SefazStatus}): {sefaz}", 1000);
                return FiscalResult.Fail(document.Message, document);
            case "processando_autorizacao":
                document.Status = FiscalDocumentStatus.Processing;
                document.Message = "A SEFAZ ainda esta processando a nota.";
                return FiscalResult.Fail(document.Message, document);
            default:
                document.Status = FiscalDocumentStatus.Rejected;
                // Without a SEFAZ message the API status itself is shown, e.g. "Rejeicao 225:
                // erro_autorizacao".
                document.Message = Truncate($"Rejeicao {document.SefazStatus}: {sefaz ?? status}", 1000);
                return FiscalResult.Fail($"NFC-e rejeitada pela SEFAZ. {document.Message}", document);
        }
    }

    // ------------------------------------------------------------ cancelamento

    public async Task<FiscalResult> CancelForSaleAsync(int saleId, string? reason, CancellationToken ct = default)
    {
        // mesma fila da emissão e do reenvio automático
        await Gate.WaitAsync(ct);
        // Any exception here propagates to the caller; only the gate release is guaranteed.
        try
        {
            // Unlike emission, the newest document is taken including cancelled ones, so an
            // already cancelled note returns success below.
            await using var db = await _dbFactory.CreateDbContextAsync(ct);
            var document = await db.FiscalDocuments
                .Where(x => x.SaleId == saleId).OrderByDescending(x => x.Id).FirstOrDefaultAsync(ct);
            if (document is null || document.Status == FiscalDocumentStatus.Cancelled)
                return FiscalResult.Ok("Venda sem NFC-e para cancelar.", document);
            // Computed up front; it is stored only if the note ends up cancelled.
            var justification = Justification(reason);
            // Pending or Processing with a real attempt may have been authorized remotely; a note
            // never sent, or only simulated, is discarded without a query.
            var consulta = document.Status is FiscalDocumentStatus.Pending or FiscalDocumentStatus.Processing;
            if (consulta && document.Attempts > 0 && !document.Simulated)
            {
                // pendente/processando pode ter sido autorizada sem a resposta chegar: confirma pelo `ref` antes de descartar
                if (!await ConfirmNotAuthorizedAsync(document, ct))
                {
                    // The query's message is saved so the user sees why confirmation failed; the
                    // status stays unchanged.
                    document.UpdatedAt = _clock();
                    await db.SaveChangesAsync(CancellationToken.None);
                    return FiscalResult.Fail($"Nao foi possivel confirmar com a Focus NFe se a nota foi autorizada. Tente cancelar de novo com internet. {document.Message}", document);
                }
            }
            // Pending after a 404 and Rejected notes were never authorized, so they are cancelled
            // only in the local record, with no SEFAZ call.
            if (document.Status is FiscalDocumentStatus.Pending or FiscalDocumentStatus.Rejected)
            {
                document.Status = FiscalDocumentStatus.Cancelled;
                document.CancelledAt = _clock();
                document.CancelReason = Truncate(justification, 255);
                document.Message = "Nota nao chegou a ser autorizada; descartada junto com a venda.";
                document.UpdatedAt = _clock();
                await db.SaveChangesAsync(CancellationToken.None);
                return FiscalResult.Ok(document.Message, document);
            }
            // Processing, Denied and any other status cannot be cancelled here.
            if (document.Status != FiscalDocumentStatus.Authorized)
                return FiscalResult.Fail($"NFC-e {FiscalLabels.Status(document.Status).ToLowerInvariant()}: nao da para cancelar agora.", document);
            FiscalResult result;
            // A simulated authorization is cancelled locally, so cancelling works in simulation
            // without network.
            if (document.Simulated)
            {
                document.Status = FiscalDocumentStatus.Cancelled;
                document.CancelledAt = _clock();
                document.Message = "Simulacao: NFC-e cancelada.";
                result = FiscalResult.Ok(document.Message, document);
            }
            else
            {
                var settings = await GetSettingsAsync(ct);
                // The token is picked by the environment the note was issued in, not the one
                // selected now.
                var token = document.Environment == FiscalEnvironment.Production ? settings.ProductionToken : settings.HomologationToken;
                // Returns without saving; the document is unchanged at this point.
                if (string.IsNullOrWhiteSpace(token))
                    return FiscalResult.Fail("Token da Focus NFe nao configurado para cancelar a nota.", document);
                result = await SendCancelAsync(document, token, justification, ct);
            }
            // The reason is kept only when the cancellation succeeded; a failed attempt leaves
            // CancelReason as it was.
            if (document.Status == FiscalDocumentStatus.Cancelled)
                document.CancelReason = Truncate(justification, 255);
            document.UpdatedAt = _clock();
            // Saved with CancellationToken.None, like emission, so a completed remote cancellation
            // is recorded.
            await db.SaveChangesAsync(CancellationToken.None);
            Log.Information("Cancelamento NFC-e venda {SaleId} ref={Reference} status={Status} msg={Message}",
                saleId, document.Reference, document.Status, document.Message);
            return result;
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Consulta a nota pelo <c>ref</c> no ambiente em que foi emitida. Retorna true quando a resposta é conclusiva
    /// (autorizada, rejeitada, denegada ou desconhecida pela Focus); false sem token ou sem resposta conclusiva.
    /// </summary>
    private async Task<bool> ConfirmNotAuthorizedAsync(FiscalDocument document, CancellationToken ct)
    {
        // A fresh settings copy is read so it can be changed below without affecting other
        // callers.
        var settings = await GetSettingsAsync(ct);
        var token = document.Environment == FiscalEnvironment.Production ? settings.ProductionToken : settings.HomologationToken;
        if (string.IsNullOrWhiteSpace(token))
        {
            document.Message = "Token da Focus NFe nao configurado.";
            return false;
        }
        // Switches the copy to the note's environment, since CreateClient in QueryAsync takes its
        // base address from settings.Environment.
        settings.Environment = document.Environment;
        if (document.Environment == FiscalEnvironment.Production)
            settings.ProductionToken = token;
        else
            settings.HomologationToken = token;
        // QueryAsync writes its result into the document, which is then inspected instead of the
        // returned result.
        await QueryAsync(document, settings, ct);
        // Pending counts as conclusive only with the exact 404 message; a Pending status left from
        // a network failure or other error returns false.
        return document.Status is FiscalDocumentStatus.Authorized or FiscalDocumentStatus.Rejected or FiscalDocumentStatus.Denied
            || document.Status == FiscalDocumentStatus.Pending && document.Message == NotFoundMessage;
    }

    /// <summary>
    /// Cancela na SEFAZ pela Focus (DELETE com justificativa). `already_processed` conta como já cancelada; em
    /// `erro_cancelamento` a mensagem e o cStat da SEFAZ vão para o usuário.
    /// </summary>
    private async Task<FiscalResult> SendCancelAsync(FiscalDocument document, string token, string justification, CancellationToken ct)
    {
        try
        {
            // Uses the note's own environment and the token given by the caller.
            using var http = CreateClient(document.Environment, token);
            var response = await SendAsync(http, HttpMethod.Delete, $"v2/nfce/{Uri.EscapeDataString(document.Reference)}",
                new JsonObject { ["justificativa"] = justification }, ct);
            // The "status" field is read whether or not the HTTP call succeeded.
            var status = Str(response.Body?["status"]);
            if (response.IsSuccess && status == "cancelado")
            {
                document.Status = FiscalDocumentStatus.Cancelled;
                document.CancelledAt = _clock();
                document.Message = Truncate(Str(response.Body?["mensagem_sefaz"]) ?? "NFC-e cancelada", 1000);
                return FiscalResult.Ok("NFC-e cancelada na SEFAZ.", document);
            }
            // The API says the cancellation was already done, so the note is marked cancelled,
            // keeping any earlier CancelledAt.
            if (Str(response.Body?["codigo"]) == "already_processed")
            {
                document.Status = FiscalDocumentStatus.Cancelled;
                document.CancelledAt ??= _clock();
                document.Message = "NFC-e ja estava cancelada.";
                return FiscalResult.Ok(document.Message, document);
            }
            // For erro_cancelamento the SEFAZ message and code are shown, e.g. "Prazo expirado
            // (501)"; otherwise the generic API error text.
            var error = status == "erro_cancelamento"
                ? $"{Str(response.Body?["mensagem_sefaz"])} ({Str(response.Body?["status_sefaz"])})"
                : ApiError(response);
            return FiscalResult.Fail($"A SEFAZ nao cancelou a NFC-e: {error}. O cancelamento so e aceito" +
                " ate 30 minutos depois da emissao; depois disso fale com o contador.", document);
        }
        catch (Exception ex) when (IsNetworkError(ex))
        {
            // cancelamento falhou só por rede: a nota continua autorizada e o usuário tenta de novo
            return FiscalResult.Fail($"{NetworkMessage(ex)} Tente cancelar a nota de novo em Nota fiscal (NFC-e).", document);
        }
    }

    /// <summary>Normaliza o motivo livre do caixa para a regra da SEFAZ: espaços colapsados, entre 15 e 255 caracteres.</summary>
    internal static string Justification(string? reason)
    {
        // Collapses every run of whitespace into one space and trims the ends; null becomes empty.
        var text = string.Join(' ', (reason ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // Short reasons get a prefix: "erro" (4 chars) becomes "Venda cancelada: erro" (21 chars);
        // an empty reason becomes "Venda cancelada:" (16 chars).
        if (text.Length < 15)
            text = $"Venda cancelada: {text}".Trim();
        if (text.Length < 15)
            text = text.PadRight(15, '.');
        // Longer text is cut to exactly 255 characters.
        return text.Length <= 255 ? text : text[..255];
    }

    // ------------------------------------------------------------- consultas

    public async Task<FiscalDocument?> GetBySaleAsync(int saleId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Newest document of the sale, of any status, without tracking.
        return await db.FiscalDocuments.AsNoTracking()
            .Where(x => x.SaleId == saleId).OrderByDescending(x => x.Id).FirstOrDefaultAsync(ct);
    }

    public async Task<IReadOnlyList<FiscalDocument>> ListAsync(DateTimeOffset? from = null, DateTimeOffset? to = null, int take = 300, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Reads the newest take*2 rows (take clamped to 1..5000) and applies the date filters in
        // memory; e.g. take 300 reads 600 rows and returns at most 300 that match.
        var rows = await db.FiscalDocuments.AsNoTracking().Include(x => x.Sale).OrderByDescending(x => x.Id).Take(Math.Clamp(take, 1, 5000) * 2).ToListAsync(ct);
        // from is inclusive and to exclusive, both compared with CreatedAt.
        return rows.Where(x => from is null || x.CreatedAt >= from).Where(x => to is null || x.CreatedAt < to).Take(Math.Clamp(take, 1, 5000)).ToList();
    }

    /// <summary>Validação local do payload (o que a SEFAZ exigiria), para o caixa/fiscal corrigir sem depender de rede.</summary>
    public async Task<IReadOnlyList<string>> ValidateSaleAsync(int saleId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Same loading as EmitCoreAsync, so validation sees the same data the emission would build
        // from.
        var sale = await db.Sales.AsNoTracking()
            .Include(x => x.Items).ThenInclude(i => i.Product).ThenInclude(p => p.TaxProfile)
            .Include(x => x.Payments)
            .Include(x => x.Customer)
            .AsSplitQuery()
            .FirstOrDefaultAsync(x => x.Id == saleId, ct);
        if (sale is null)
            return new[] { "Venda nao encontrada." };
        var company = await db.Companies.AsNoTracking().OrderBy(x => x.Id).FirstOrDefaultAsync(ct) ?? new Company();
        var settings = await GetSettingsAsync(ct);
        // Uses the selected environment and the current clock, and only returns the builder's
        // error list; nothing is saved.
        return NfcePayloadBuilder.Build(sale, company, settings.Environment, _clock()).Errors;
    }

    /// <summary>
    /// Simulação de homologação: rejeita totais terminados em ,13 (treinamento de rejeição) e autoriza o resto
    /// com chave de 44 dígitos válida (módulo 11) para a mesma operação de cancelar funcionar offline também.
    /// </summary>
    private FiscalResult Simulate(FiscalDocument document, Sale sale, Company company)
    {
        // The total is rounded to cents and the cents compared: 12.13 gives 1213, 1213 % 100 = 13,
        // so it is rejected; 12.14 is authorized.
        if ((int)(decimal.Round(sale.TotalAmount, 2) * 100m) % 100 == 13)
        {
            document.Status = FiscalDocumentStatus.Rejected;
            document.SefazStatus = "999";
            document.Message = "Simulacao: rejeicao da SEFAZ (totais terminados em ,13 sao rejeitados para treinar).";
            return FiscalResult.Fail(document.Message, document);
        }
        var now = _clock();
        // Example: sale 42 gives number "100042", padded to "000100042" in the key.
        var number = (100000 + sale.Id).ToString(CultureInfo.InvariantCulture);
        var cnpj = NfcePayloadBuilder.Digits(company.Document).PadLeft(14, '0');
        // The sale id modulo 100000000, left-padded to eight digits.
        var userCode = $"{sale.Id % 100000000}".PadLeft(8, '0');
        // 2 + 4 + 14 + 5 + 9 + 1 + 8 = 43 digits when the company document has at most 14 digits;
        // Mod11 appends the 44th.
        var key43 = $"35{now:yyMM}{cnpj}65001{number.PadLeft(9, '0')}1{userCode}";
        var access = key43 + Mod11(key43);
        document.Status = FiscalDocumentStatus.Authorized;
        document.SefazStatus = "100";
        document.Number = number;
        document.Series = "1";
        document.AccessKey = access;
        // The protocol embeds the simulation time down to the second.
        document.Protocol = $"135{now.ToString("yyMMddHHmmss", CultureInfo.InvariantCulture)}";
        document.QrCodeUrl = $"https://www.homologacao.nfce.fazenda.sp.gov.br/qrcode?p={access}|2|2|1|SIMULACAO";
        document.ConsultUrl = "https://www.homologacao.nfce.fazenda.sp.gov.br/consulta";
        // A simulated authorization overwrites AuthorizedAt each time, unlike Apply's ??=.
        document.AuthorizedAt = now;
        document.Message = "Simulacao: autorizado o uso da NFC-e (sem valor fiscal).";
        return FiscalResult.Ok($"Simulacao: NFC-e {number} autorizada.", document);
    }

    /// <summary>Dígito verificador da chave de acesso: pesos 2..9 da direita para a esquerda, mod 11, resto menor que 2 vira 0.</summary>
    private static int Mod11(string digits)
    {
        // Weights run 2..9 from the rightmost digit and wrap back to 2 after 9.
        var peso = 2;
        var soma = 0;
        for (var i = digits.Length - 1; i >= 0; i--)
        {
            // Assumes decimal digits; any other character adds its offset from '0'.
            soma += (digits[i] - '0') * peso;
            peso = peso == 9 ? 2 : peso + 1;
        }
        // Example "123": 3*2 + 2*3 + 1*4 = 16, 16 % 11 = 5, digit 11 - 5 = 6; a remainder of 0 or
        // 1 gives 0.
        var resto = soma % 11;
        return resto < 2 ? 0 : 11 - resto;
    }

    private static async Task<string> ReferencePrefixAsync(PdvDbContext db, CancellationToken ct)
    {
        // The prefix is created once and then reused, so all references from this database share
        // it.
        var existing = await db.AppMeta.AsNoTracking().FirstOrDefaultAsync(x => x.Key == "fiscal.nfce.ref_prefix", ct);
        if (existing is not null && !string.IsNullOrWhiteSpace(existing.Value))
            return existing.Value;
        // A 32-symbol alphabet without 'l', 'o', '0' and '1'; the prefix is "pdv" plus six of
        // them, e.g. "pdvab3k9x".
        const string alphabet = "abcdefghijkmnpqrstuvwxyz23456789";
        var prefix = "pdv" + new string(Enumerable.Range(0, 6).Select(_ => alphabet[Random.Shared.Next(alphabet.Length)]).ToArray());
        // Upserted into the caller's context; it is persisted by the caller's SaveChanges together
        // with the new document.
        await IntegrationSettingsStore.UpsertAsync(db, "fiscal.nfce.ref_prefix", prefix, ct);
        return prefix;
    }

    /// <summary>Maior venda que já existia no banco quando a NFC-e foi ligada; sem registro, nenhuma venda entra na reconciliação.</summary>
    private static async Task<int> LastSaleBeforeEnableAsync(PdvDbContext db, CancellationToken ct)
    {
        // Missing or unparsable values give int.MaxValue, so the s.Id > lastBefore filter excludes
        // every sale.
        var stored = await db.AppMeta.AsNoTracking().Where(x => x.Key == "fiscal.nfce.last_sale_before")
            .Select(x => x.Value).FirstOrDefaultAsync(ct);
        return int.TryParse(stored, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : int.MaxValue;
    }

    private HttpClient CreateClient(FiscalEnvironment environment, string token)
    {
        // A new client per call over the shared handler; the handler survives disposal of the
        // client.
        var http = new HttpClient(_handler, disposeHandler: false)
        {
            BaseAddress = new Uri(environment == FiscalEnvironment.Production ? ProductionBase : HomologationBase),
            Timeout = TimeSpan.FromSeconds(20),
        };
        // The token is sent as the Basic username with an empty password, e.g. token "abc" becomes
        // base64 of "abc:". Trim drops pasted spaces.
        var basic = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{token.Trim()}:"));
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", basic);
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Padaria-PDV");
        return http;
    }

    /// <summary>
    /// Sends one request and reads the whole body as text, then tries to parse it as JSON; HTTP
    /// error statuses do not throw here.
    /// </summary>
    private static async Task<ApiResponse> SendAsync(HttpClient http, HttpMethod method, string path, JsonNode? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, path);
        if (body is not null)
            request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        using var response = await http.SendAsync(request, ct);
        // Read with CancellationToken.None so a response already received is read completely.
        var raw = await response.Content.ReadAsStringAsync(CancellationToken.None);
        JsonNode? parsed = null;
        if (!string.IsNullOrWhiteSpace(raw))
        {
            // Non-JSON bodies (such as HTML error pages) leave Body null while Raw keeps the text
            // for ApiError.
            try { parsed = JsonNode.Parse(raw); }
            catch (System.Text.Json.JsonException) { }
        }
        return new ApiResponse(response.StatusCode, parsed, raw);
    }

    internal static string ApiError(ApiResponse response)
    {
        // 401 always gets a fixed token message, whatever the body says.
        if (response.Status == HttpStatusCode.Unauthorized)
            return "Token da Focus NFe invalido (HTTP 401). Confira o token em Nota fiscal (NFC-e).";
        var message = Str(response.Body?["mensagem"]);
        var erros = response.Body?["erros"] as JsonArray;
        // Each item of "erros" becomes "campo: mensagem", skipping blank parts and items that end
        // up empty.
        var tecnico = erros?.Select(e => string.Join(": ", new[] { Str(e?["campo"]), Str(e?["mensagem"]) }.Where(x => !string.IsNullOrWhiteSpace(x)))).Where(x => x.Length > 0).ToList();
        if (tecnico is { Count: > 0 })
            message = string.Join("; ", new[] { message }.Concat(tecnico).Where(x => !string.IsNullOrWhiteSpace(x)));
        // Status 0 is shown as "sem conexao"; any other as "HTTP nnn".
        var status = response.Status == 0 ? "sem conexao" : $"HTTP {(int)response.Status}";
        if (string.IsNullOrWhiteSpace(message))
        {
            var rawLength = response.Raw.Length;
            // Without a JSON message the raw body is used only when it is non-empty and shorter
            // than 200 characters.
            message = rawLength > 0 && rawLength < 200 ? response.Raw.Trim() : null;
        }
        // Result is "message (HTTP 422)", or just the status text when there is no message.
        return string.IsNullOrWhiteSpace(message) ? status : $"{message} ({status})";
    }

    /// <summary>
    /// TaskCanceledException covers both the 20-second timeout and a cancelled token, so both count
    /// as network errors in the callers.
    /// </summary>
    private static bool IsNetworkError(Exception ex) => ex is HttpRequestException or TaskCanceledException or TimeoutException;

    private static string NetworkMessage(Exception ex) => $"Sem conexao com a Focus NFe ({ex.GetType().Name}). Verifique a internet.";

    /// <summary>
    /// Returns strings as they are and other JSON scalars as their JSON text: number 123 gives
    /// "123", true gives "true"; objects, arrays and missing fields give null.
    /// </summary>
    private static string? Str(JsonNode? node)
    {
        if (node is not JsonValue value)
            return null;
        return value.TryGetValue<string>(out var text) ? text : value.ToJsonString().Trim('"');
    }

    /// <summary>
    /// Null in gives null out, and the attribute tells the compiler that a non-null input yields a
    /// non-null result.
    /// </summary>
    [return: NotNullIfNotNull("value")]
    private static string? Truncate(string? value, int max) => value is null || value.Length <= max ? value : value[..max];
}
