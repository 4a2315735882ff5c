// Stand-in for the licence server (LicenseOptions.ApiUrl: LicenseApiClient and UpdateService).
// It always refuses: no licence key is known here and no signed token is ever issued (there is no
// signing key), so activation, validation and the update check answer with the refusal.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace PdvHibrido.Stubs;

public sealed class LicenseServer : LoopbackServer
{
    /// <summary>Every request received, as (route, license_key, machine_fingerprint).</summary>
    public ConcurrentQueue<(string Route, string Key, string Fingerprint)> Requests { get; } = new();

    public static async Task<LicenseServer> StartAsync()
    {
        var server = new LicenseServer();
        await server.StartCoreAsync();
        return server;
    }

    protected override void Map(WebApplication app)
    {
        app.MapPost("/license/activate", ctx => RefuseAsync(ctx, "/license/activate"));
        app.MapPost("/license/validate", ctx => RefuseAsync(ctx, "/license/validate"));
        app.MapPost("/pdv/check-update", ctx => RefuseAsync(ctx, "/pdv/check-update"));
    }

    private async Task RefuseAsync(HttpContext ctx, string route)
    {
        var body = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject;
        var key = body?["license_key"]?.GetValue<string>()?.Trim() ?? string.Empty;
        var fingerprint = body?["machine_fingerprint"]?.GetValue<string>()?.Trim() ?? string.Empty;
        Requests.Enqueue((route, key, fingerprint));

        if (key.Length == 0 || fingerprint.Length == 0)
        {
            await Results.Json(new { success = false, message = "Informe license_key e machine_fingerprint." },
                statusCode: StatusCodes.Status422UnprocessableEntity).ExecuteAsync(ctx);
            return;
        }

        await Results.Json(new
        {
            success = false,
            message = $"Licenca {key} nao encontrada ou nao autorizada para este computador.",
        }, statusCode: StatusCodes.Status403Forbidden).ExecuteAsync(ctx);
    }
}
