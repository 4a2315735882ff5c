/*
 * Looks up a CEP over HTTP and turns the answer into a CepLookupResult. The input is reduced to
 * eight digits first. Repeat lookups of an address already found are served from memory. A 404, a
 * non-success status, a network error, a client timeout, an unparsable body and the service's
 * error flag each become NotFound or Unavailable, and every message tells the user to fill the
 * address in by hand.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using PdvHibrido.Core.Address;

namespace PdvHibrido.Infrastructure.Address;

/// <summary>
/// Consulta de CEP no serviço ViaCEP (<c>GET {BaseAddress}{cep}/json/</c>). Os CEPs encontrados
/// ficam em memória enquanto o serviço vive.
/// </summary>
public sealed class CepLookupService : ICepLookupService
{
    public const string DefaultBaseAddress = "https://viacep.com.br/ws/";

    /// <summary>
    /// One client is shared by every instance, and its 8-second timeout bounds each lookup.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>Endereço base do serviço, terminado em "/".</summary>
    public string BaseAddress { get; set; } = DefaultBaseAddress;

    /// <summary>
    /// Holds only Found results; a CEP that came back NotFound or Unavailable is asked for again on
    /// the next call.
    /// </summary>
    private readonly ConcurrentDictionary<string, CepLookupResult> _found = new();

    public async Task<CepLookupResult> LookupAsync(string cep, CancellationToken ct = default)
    {
        var digits = Cep.Digits(cep);
        // Anything that Cep.Digits does not reduce to exactly eight characters is rejected before
        // any cache or network work.
        if (digits.Length != 8)
            return new CepLookupResult { Status = CepLookupStatus.Invalid, Message = "CEP invalido: informe os 8 numeros." };
        if (_found.TryGetValue(digits, out var cached))
            return cached;

        JsonObject? body;
        try
        {
            // Trimming lets the base address end with or without '/', and the URL still gets
            // exactly one separator.
            var url = BaseAddress.TrimEnd('/') + "/" + digits + "/json/";
            using var response = await Http.GetAsync(url, ct);
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                return NotFound();
            if (!response.IsSuccessStatusCode)
                return Unavailable();
            body = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct)) as JsonObject;
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or InvalidOperationException
                                       || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            // A client timeout surfaces as TaskCanceledException while ct is not cancelled, and
            // becomes Unavailable here; a cancellation requested by the caller propagates to the
            // caller.
            return Unavailable();
        }

        // A body that parses as something other than a JSON object, such as an array, counts as
        // Unavailable.
        if (body is null)
            return Unavailable();
        // ViaCEP answers an unknown CEP with 200 and {"erro": true} (older versions: "true").
        if (body["erro"] is JsonValue erro && erro.ToString().Equals("true", StringComparison.OrdinalIgnoreCase))
            return NotFound();

        var address = new CepAddress(
            digits,
            Text(body, "logradouro"),
            Text(body, "bairro"),
            Text(body, "localidade"),
            Text(body, "uf").ToUpperInvariant(),
            "ViaCEP");
        // Concurrent lookups of the same CEP may both reach the service; the last result to be
        // stored wins.
        return _found[digits] = new CepLookupResult { Status = CepLookupStatus.Found, Address = address, Message = "CEP encontrado." };
    }

    private static CepLookupResult NotFound() =>
        new() { Status = CepLookupStatus.NotFound, Message = "CEP nao encontrado. Preencha o endereco manualmente." };

    private static CepLookupResult Unavailable() =>
        new() { Status = CepLookupStatus.Unavailable, Message = "Consulta de CEP indisponivel no momento. Preencha o endereco manualmente." };

    /// <summary>
    /// Returns an empty string for a missing or non-string field, so a missing "uf" yields an empty
    /// state.
    /// </summary>
    private static string Text(JsonObject body, string key) =>
        body[key] is JsonValue value && value.TryGetValue<string>(out var s) ? s.Trim() : string.Empty;
}
