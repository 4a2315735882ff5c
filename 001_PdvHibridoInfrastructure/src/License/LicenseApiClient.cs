using System.Text;
using System.Text.Json;

namespace PdvHibrido.Infrastructure.License;

/// <summary>
/// Cliente HTTP do servidor de licenças. Nunca lança por status de erro ou falta de resposta:
/// o resultado vem em <see cref="LicenseApiResponse.HttpStatusCode"/> (0 = sem resposta).
/// </summary>
public sealed class LicenseApiClient
{
    // Same paths as LicenseOptions.ActivateEndpoint / ValidateEndpoint (DI passes only ApiUrl).
    private const string ActivatePath = "/license/activate";
    private const string ValidatePath = "/license/validate";

    private readonly HttpClient _http;
    private readonly string _apiUrl;

    public LicenseApiClient(HttpClient http, string apiUrl)
    {
        _http = http;
        _apiUrl = (apiUrl ?? string.Empty).TrimEnd('/');
    }

    public Task<LicenseApiResponse> ActivateAsync(object payload, CancellationToken cancellationToken = default) =>
        PostAsync(ActivatePath, payload, cancellationToken);

    public Task<LicenseApiResponse> ValidateAsync(object payload, CancellationToken cancellationToken = default) =>
        PostAsync(ValidatePath, payload, cancellationToken);

    private async Task<LicenseApiResponse> PostAsync(string path, object payload, CancellationToken cancellationToken)
    {
        // Payload property names are sent as written (snake_case anonymous objects).
        using var content = new StringContent(JsonSerializer.Serialize(payload, payload.GetType()), Encoding.UTF8, "application/json");
        try
        {
            using var response = await _http.PostAsync(_apiUrl + path, content, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            return LicenseApiResponse.From((int)response.StatusCode, body);
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException
                                       || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // No connection, bad address or timeout: reported as "no response".
            return LicenseApiResponse.NoResponse(ex.Message);
        }
    }
}
