// Stand-in for the Mercado Pago Point Integration API (MercadoPagoPointService; base address in
// app_meta integration.mercadopago.baseurl). Only the routes the service calls: list devices, set a
// device to PDV mode, create/read/cancel payment intents, read a payment, refund it. Bearer token.
// State is kept in memory: an intent advances one step each time it is read (OPEN -> ON_TERMINAL ->
// FINISHED) and then carries an approved payment for its amount; refunds are recorded.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace PdvHibrido.Stubs;

public sealed class MercadoPagoPointServer : LoopbackServer
{
    private readonly string _token;
    private readonly ConcurrentDictionary<string, JsonObject> _devices = new();
    private readonly ConcurrentDictionary<string, JsonObject> _intents = new();
    private readonly ConcurrentDictionary<string, JsonObject> _payments = new();
    private readonly ConcurrentDictionary<string, JsonObject> _refundsByKey = new();
    private long _lastPayment = 90000000000;
    private readonly object _lock = new();

    private MercadoPagoPointServer(string token, IEnumerable<string> deviceIds)
    {
        _token = token;
        var n = 0;
        foreach (var id in deviceIds)
        {
            n++;
            _devices[id] = new JsonObject
            {
                ["id"] = id,
                ["pos_id"] = 1000 + n,
                ["store_id"] = "2000",
                ["external_pos_id"] = "CAIXA" + n,
                ["operating_mode"] = "STANDALONE",
            };
        }
    }

    /// <summary>Refunds made, as (payment id, amount in reais).</summary>
    public ConcurrentQueue<(string PaymentId, decimal Amount)> Refunds { get; } = new();

    public static async Task<MercadoPagoPointServer> StartAsync(string token, params string[] deviceIds)
    {
        var server = new MercadoPagoPointServer(token, deviceIds);
        await server.StartCoreAsync();
        return server;
    }

    protected override void Map(WebApplication app)
    {
        app.MapGet("/point/integration-api/devices", (HttpContext ctx) =>
        {
            if (!Authorized(ctx))
                return Unauthorized();
            var offset = int.TryParse(ctx.Request.Query["offset"], out var o) ? o : 0;
            var limit = int.TryParse(ctx.Request.Query["limit"], out var l) ? l : 50;
            var page = _devices.Values.OrderBy(d => (int)d["pos_id"]!).Skip(offset).Take(limit);
            return Results.Json(new JsonObject
            {
                ["devices"] = new JsonArray(page.Select(d => d.DeepClone()).ToArray()),
                ["paging"] = new JsonObject { ["total"] = _devices.Count, ["offset"] = offset, ["limit"] = limit },
            });
        });

        app.MapMethods("/point/integration-api/devices/{id}", ["PATCH"], async (HttpContext ctx, string id) =>
        {
            if (!Authorized(ctx))
                return Unauthorized();
            if (!_devices.TryGetValue(id, out var device))
                return Error(404, "not_found", "Device not found");
            var body = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject;
            var mode = body?["operating_mode"]?.GetValue<string>();
            if (mode is not ("PDV" or "STANDALONE"))
                return Error(400, "bad_request", "operating_mode must be PDV or STANDALONE");
            device["operating_mode"] = mode;
            return Results.Json(new { operating_mode = mode });
        });

        app.MapPost("/point/integration-api/devices/{id}/payment-intents", async (HttpContext ctx, string id) =>
        {
            if (!Authorized(ctx))
                return Unauthorized();
            if (!_devices.TryGetValue(id, out var device))
                return Error(404, "not_found", "Device not found");
            if ((string?)device["operating_mode"] != "PDV")
                return Error(400, "bad_request", "Device is not in PDV operating mode");
            var body = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject;
            var amount = body?["amount"] is JsonValue a && a.TryGetValue<int>(out var cents) ? cents : 0;
            var type = body?["payment"]?["type"]?.GetValue<string>();
            var installments = body?["payment"]?["installments"] is JsonValue i && i.TryGetValue<int>(out var n) ? n : 1;
            if (amount < 100)
                return Error(400, "bad_request", "amount must be an integer of at least 100 cents");
            if (type is not ("credit_card" or "debit_card" or "voucher_card" or "qr"))
                return Error(400, "bad_request", "payment.type is invalid");
            if (installments < 1 || (installments > 1 && type != "credit_card"))
                return Error(400, "bad_request", "installments are only allowed on credit_card");
            lock (_lock)
            {
                if (_intents.Values.Any(x => (string?)x["device_id"] == id && (string?)x["state"] is "OPEN" or "ON_TERMINAL" or "PROCESSING"))
                    return Error(409, "conflict", "Device has a payment intent in progress");
                var intent = new JsonObject
                {
                    ["id"] = Guid.NewGuid().ToString(),
                    ["device_id"] = id,
                    ["amount"] = amount,
                    ["description"] = body?["description"]?.DeepClone(),
                    ["payment"] = new JsonObject { ["type"] = type, ["installments"] = installments },
                    ["additional_info"] = body?["additional_info"]?.DeepClone(),
                    ["state"] = "OPEN",
                };
                _intents[(string)intent["id"]!] = intent;
                return Results.Json(intent.DeepClone(), statusCode: 201);
            }
        });

        app.MapGet("/point/integration-api/payment-intents/{id}", (HttpContext ctx, string id) =>
        {
            if (!Authorized(ctx))
                return Unauthorized();
            if (!_intents.TryGetValue(id, out var intent))
                return Error(404, "not_found", "Payment intent not found");
            lock (_lock)
            {
                // The customer pays on the terminal: each read moves the intent one step on.
                switch ((string?)intent["state"])
                {
                    case "OPEN":
                        intent["state"] = "ON_TERMINAL";
                        break;
                    case "ON_TERMINAL":
                        intent["state"] = "FINISHED";
                        intent["payment"]!["id"] = CreatePayment(intent);
                        break;
                }
                return Results.Json(intent.DeepClone());
            }
        });

        app.MapDelete("/point/integration-api/devices/{device}/payment-intents/{id}", (HttpContext ctx, string device, string id) =>
        {
            if (!Authorized(ctx))
                return Unauthorized();
            if (!_intents.TryGetValue(id, out var intent) || (string?)intent["device_id"] != device)
                return Error(404, "not_found", "Payment intent not found");
            lock (_lock)
            {
                if ((string?)intent["state"] is "FINISHED")
                    return Error(409, "conflict", "Payment intent already finished");
                intent["state"] = "CANCELED";
                return Results.Json(new { id });
            }
        });

        app.MapGet("/v1/payments/{id}", (HttpContext ctx, string id) =>
        {
            if (!Authorized(ctx))
                return Unauthorized();
            return _payments.TryGetValue(id, out var payment)
                ? Results.Json(payment.DeepClone())
                : Error(404, "not_found", "Payment not found");
        });

        app.MapPost("/v1/payments/{id}/refunds", (HttpContext ctx, string id) =>
        {
            if (!Authorized(ctx))
                return Unauthorized();
            if (!_payments.TryGetValue(id, out var payment))
                return Error(404, "not_found", "Payment not found");
            // The request body is never read, so any amount for a partial refund is ignored and
            // the whole transaction amount is refunded, whereas Mercado Pago accepts an amount for
            // a partial refund.
            var key = ctx.Request.Headers["X-Idempotency-Key"].ToString();
            lock (_lock)
            {
                if (key.Length > 0 && _refundsByKey.TryGetValue(key, out var earlier))
                    return Results.Json(earlier.DeepClone(), statusCode: 201);
                if ((string?)payment["status"] != "approved")
                    return Error(400, "bad_request", "Payment cannot be refunded in status " + payment["status"]);
                var amount = (decimal)payment["transaction_amount"]!;
                payment["status"] = "refunded";
                payment["status_detail"] = "refunded";
                var refund = new JsonObject
                {
                    ["id"] = Interlocked.Increment(ref _lastPayment),
                    ["payment_id"] = long.Parse(id),
                    ["amount"] = amount,
                    ["status"] = "approved",
                };
                if (key.Length > 0)
                    _refundsByKey[key] = refund;
                Refunds.Enqueue((id, amount));
                return Results.Json(refund.DeepClone(), statusCode: 201);
            }
        });
    }

    /// <summary>
    /// Every payment made here is approved for the full intent amount, whereas a real terminal
    /// payment can be declined.
    /// </summary>
    private long CreatePayment(JsonObject intent)
    {
        var id = Interlocked.Increment(ref _lastPayment);
        var type = (string)intent["payment"]!["type"]!;
        var card = type != "qr";
        // The brand (master or debmaster), the first six card digits, the last four and the
        // authorization code are fixed or derived from the payment id rather than taken from the
        // card the customer used.
        _payments[id.ToString()] = new JsonObject
        {
            ["id"] = id,
            ["status"] = "approved",
            ["status_detail"] = "accredited",
            ["transaction_amount"] = (int)intent["amount"]! / 100m,
            ["installments"] = intent["payment"]!["installments"]!.DeepClone(),
            ["payment_method_id"] = type switch { "debit_card" => "debmaster", "qr" => "pix", _ => "master" },
            ["payment_type_id"] = type == "qr" ? "bank_transfer" : type,
            ["authorization_code"] = (id % 1000000).ToString("D6"),
            ["external_reference"] = intent["additional_info"]?["external_reference"]?.DeepClone(),
            ["card"] = card ? new JsonObject { ["first_six_digits"] = "503143", ["last_four_digits"] = (id % 10000).ToString("D4") } : null,
        };
        return id;
    }

    private bool Authorized(HttpContext ctx) =>
        ctx.Request.Headers.Authorization.ToString() == "Bearer " + _token;

    private static IResult Unauthorized() => Error(401, "unauthorized", "invalid access token");

    private static IResult Error(int status, string error, string message) =>
        Results.Json(new { error, message, status }, statusCode: status);
}
