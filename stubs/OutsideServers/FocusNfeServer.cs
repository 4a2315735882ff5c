// Stand-in for the Focus NFe NFC-e API (FocusNfeService; homologation/production base addresses).
// Basic auth with the token as user name; GET v2/nfce/teste-conexao-padaria checks the token;
// POST v2/nfce?ref= validates the payload NfcePayloadBuilder sends and authorises it with a number,
// series and access key built from it; GET v2/nfce/{ref} reads it back; DELETE v2/nfce/{ref} with a
// justificativa cancels it. Notes are kept in memory.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace PdvHibrido.Stubs;

public sealed class FocusNfeServer : LoopbackServer
{
    private readonly string _token;
    private readonly ConcurrentDictionary<string, JsonObject> _notes = new();
    private int _lastNumber;
    private long _lastProtocol;

    private FocusNfeServer(string token) => _token = token;

    /// <summary>Payloads received by POST v2/nfce, by ref.</summary>
    public ConcurrentDictionary<string, JsonObject> Received { get; } = new();

    public static async Task<FocusNfeServer> StartAsync(string token)
    {
        var server = new FocusNfeServer(token);
        await server.StartCoreAsync();
        return server;
    }

    protected override void Map(WebApplication app)
    {
        app.MapGet("/v2/nfce/teste-conexao-padaria", (HttpContext ctx) =>
            Authorized(ctx) ? Results.Json(new { mensagem = "Token aceito." }) : Unauthorized());

        app.MapPost("/v2/nfce", async (HttpContext ctx) =>
        {
            if (!Authorized(ctx))
                return Unauthorized();
            var reference = ctx.Request.Query["ref"].ToString();
            var body = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject;
            if (string.IsNullOrWhiteSpace(reference) || body is null)
                return Error(400, "requisicao_invalida", "Informe o ref e o corpo da nota.");
            if (_notes.ContainsKey(reference))
                return Error(422, "already_processed", "Nota fiscal ja autorizada com esta referencia.");
            var errors = Validate(body);
            if (errors.Count > 0)
            {
                return Results.Json(new JsonObject
                {
                    ["codigo"] = "requisicao_invalida",
                    ["mensagem"] = "Parametros da nota invalidos.",
                    ["erros"] = new JsonArray(errors.Select(e => (JsonNode)new JsonObject { ["campo"] = e.Field, ["mensagem"] = e.Message }).ToArray()),
                }, statusCode: 400);
            }
            Received[reference] = body;
            var note = Authorize(reference, body);
            _notes[reference] = note;
            return Results.Json(note, statusCode: 201);
        });

        app.MapGet("/v2/nfce/{reference}", (HttpContext ctx, string reference) =>
        {
            if (!Authorized(ctx))
                return Unauthorized();
            return _notes.TryGetValue(reference, out var note)
                ? Results.Json(note)
                : Error(404, "nao_encontrado", "Nota fiscal nao encontrada.");
        });

        app.MapDelete("/v2/nfce/{reference}", async (HttpContext ctx, string reference) =>
        {
            if (!Authorized(ctx))
                return Unauthorized();
            if (!_notes.TryGetValue(reference, out var note))
                return Error(404, "nao_encontrado", "Nota fiscal nao encontrada.");
            var body = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject;
            var justification = Text(body?["justificativa"]).Trim();
            if (justification.Length is < 15 or > 255)
                return Error(400, "requisicao_invalida", "A justificativa deve ter de 15 a 255 caracteres.");
            if (Text(note["status"]) == "cancelado")
                return Error(422, "already_processed", "Nota fiscal ja cancelada.");
            note["status"] = "cancelado";
            note["status_sefaz"] = "135";
            note["mensagem_sefaz"] = "Evento registrado e vinculado a NF-e";
            note["justificativa"] = justification;
            note["caminho_xml_cancelamento"] = $"/arquivos_development/{Text(note["cnpj_emitente"])}/{Text(note["chave_nfe"])[4..]}-can.xml";
            return Results.Json(new JsonObject
            {
                ["status"] = "cancelado",
                ["status_sefaz"] = "135",
                ["mensagem_sefaz"] = "Evento registrado e vinculado a NF-e",
                ["caminho_xml_cancelamento"] = note["caminho_xml_cancelamento"]!.DeepClone(),
            });
        });
    }

    private bool Authorized(HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Basic ", StringComparison.Ordinal))
            return false;
        try
        {
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim()));
            return pair == _token + ":";
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static IResult Unauthorized() => Error(401, "nao_autorizado", "Token de acesso invalido.");

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new { codigo = code, mensagem = message }, statusCode: status);

    /// <summary>The checks the API and SEFAZ make on the fields NfcePayloadBuilder fills.</summary>
    private static List<(string Field, string Message)> Validate(JsonObject body)
    {
        // Only these field checks are made, whereas the real API and SEFAZ also check the schema,
        // the tax rules and the signed XML, so a payload that passes here can still be refused
        // there.
        var errors = new List<(string, string)>();
        var cnpj = Digits(Text(body["cnpj_emitente"]));
        if (!ValidCnpj(cnpj))
            errors.Add(("cnpj_emitente", "CNPJ do emitente invalido."));
        if (!DateTimeOffset.TryParse(Text(body["data_emissao"]), CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            errors.Add(("data_emissao", "Data de emissao invalida."));
        if (Text(body["natureza_operacao"]).Length == 0)
            errors.Add(("natureza_operacao", "Informe a natureza da operacao."));

        var items = body["items"] as JsonArray ?? [];
        if (items.Count == 0)
            errors.Add(("items", "A nota precisa de ao menos um item."));
        decimal itemsTotal = 0;
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i] as JsonObject ?? [];
            var field = $"items[{i}]";
            if (Text(item["numero_item"]) != (i + 1).ToString(CultureInfo.InvariantCulture))
                errors.Add((field + ".numero_item", "Numeracao dos itens fora de sequencia."));
            if (Digits(Text(item["codigo_ncm"])).Length != 8)
                errors.Add((field + ".codigo_ncm", "NCM deve ter 8 digitos."));
            if (Digits(Text(item["cfop"])).Length != 4)
                errors.Add((field + ".cfop", "CFOP deve ter 4 digitos."));
            if (Text(item["descricao"]).Length == 0)
                errors.Add((field + ".descricao", "Informe a descricao."));
            if (Text(item["icms_situacao_tributaria"]).Length == 0)
                errors.Add((field + ".icms_situacao_tributaria", "Informe a situacao tributaria do ICMS."));
            var quantity = Number(item["quantidade_comercial"]);
            var unit = Number(item["valor_unitario_comercial"]);
            var gross = Number(item["valor_bruto"]);
            var discount = Number(item["valor_desconto"]);
            if (quantity <= 0)
                errors.Add((field + ".quantidade_comercial", "Quantidade deve ser maior que zero."));
            if (gross < decimal.Round(quantity * unit, 2))
                errors.Add((field + ".valor_bruto", "Valor bruto diferente de quantidade x valor unitario."));
            if (discount < 0 || discount > gross)
                errors.Add((field + ".valor_desconto", "Desconto invalido."));
            itemsTotal += gross - discount;
        }

        var payments = body["formas_pagamento"] as JsonArray ?? [];
        if (payments.Count == 0)
            errors.Add(("formas_pagamento", "Informe a forma de pagamento."));
        var paid = payments.OfType<JsonObject>().Sum(p => Number(p["valor_pagamento"]));
        if (payments.Count > 0 && decimal.Round(paid - Number(body["valor_troco"]), 2) != decimal.Round(itemsTotal, 2))
            errors.Add(("formas_pagamento", "Total dos pagamentos menos troco difere do total da nota."));
        return errors;
    }

    private JsonObject Authorize(string reference, JsonObject body)
    {
        var cnpj = Digits(Text(body["cnpj_emitente"]));
        var issued = DateTimeOffset.Parse(Text(body["data_emissao"]), CultureInfo.InvariantCulture);
        var number = Interlocked.Increment(ref _lastNumber);
        const int series = 1;
        // Access key: UF (35), AAMM, CNPJ, model 65, series, number, emission type 1, code, check digit.
        var code = (reference.Aggregate(17L, (h, c) => (h * 31 + c) % 100000000)).ToString("D8", CultureInfo.InvariantCulture);
        // The state code 35 and series 1 are fixed and the number restarts at 1 with each server,
        // whereas a real NFC-e key carries the issuer's own state code and the series and number
        // the note was actually issued under.
        var key43 = $"35{issued:yyMM}{cnpj}65{series:D3}{number:D9}1{code}";
        var key = key43 + Mod11(key43);
        var protocol = $"135{issued:yy}{Interlocked.Increment(ref _lastProtocol):D10}";
        var total = (body["items"] as JsonArray ?? []).OfType<JsonObject>()
            .Sum(i => Number(i["valor_bruto"]) - Number(i["valor_desconto"]));
        // Nothing is sent to SEFAZ: the paths and the QR-code address always point at the São
        // Paulo homologation site whatever the issuer's state, and contingencia_offline is always
        // false.
        return new JsonObject
        {
            ["cnpj_emitente"] = cnpj,
            ["ref"] = reference,
            ["status"] = "autorizado",
            ["status_sefaz"] = "100",
            ["mensagem_sefaz"] = "Autorizado o uso da NF-e",
            ["chave_nfe"] = "NFe" + key,
            ["numero"] = number.ToString(CultureInfo.InvariantCulture),
            ["serie"] = series.ToString(CultureInfo.InvariantCulture),
            ["protocolo"] = protocol,
            ["valor_total"] = total,
            ["caminho_xml_nota_fiscal"] = $"/arquivos_development/{cnpj}/{issued:yyyyMM}/XMLs/{key}-nfe.xml",
            ["caminho_danfe"] = $"/notas_fiscais_consumidor/NFe{key}.html",
            ["qrcode_url"] = $"https://www.homologacao.nfce.fazenda.sp.gov.br/qrcode?p={key}|2|2|1|{protocol}",
            ["url_consulta_nf"] = "https://www.homologacao.nfce.fazenda.sp.gov.br/consulta",
            ["contingencia_offline"] = false,
        };
    }

    private static int Mod11(string digits)
    {
        int sum = 0, weight = 2;
        for (var i = digits.Length - 1; i >= 0; i--)
        {
            sum += (digits[i] - '0') * weight;
            weight = weight == 9 ? 2 : weight + 1;
        }
        var rest = sum % 11;
        return rest < 2 ? 0 : 11 - rest;
    }

    private static bool ValidCnpj(string cnpj)
    {
        if (cnpj.Length != 14 || cnpj.Distinct().Count() == 1)
            return false;
        static int Check(string s, int[] weights) =>
            (s.Select((c, i) => (c - '0') * weights[i]).Sum() % 11) is var r && r < 2 ? 0 : 11 - r;
        int[] w1 = [5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2];
        int[] w2 = [6, 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2];
        return Check(cnpj[..12], w1) == cnpj[12] - '0' && Check(cnpj[..13], w2) == cnpj[13] - '0';
    }

    private static string Text(JsonNode? node) => node is JsonValue v
        ? (v.TryGetValue<string>(out var s) ? s : v.ToJsonString())
        : string.Empty;

    private static decimal Number(JsonNode? node) => node is JsonValue v && v.TryGetValue<decimal>(out var d) ? d : 0m;

    private static string Digits(string value) => new(value.Where(char.IsDigit).ToArray());
}
