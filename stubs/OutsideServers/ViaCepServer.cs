// Stand-in for the ViaCEP service (CepLookupService.BaseAddress, default https://viacep.com.br/ws/).
// GET ws/{cep}/json/ answers the address for the CEPs held in its small table, {"erro": true} for
// other well-formed CEPs and 400 for a malformed one, as ViaCEP does.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace PdvHibrido.Stubs;

public sealed class ViaCepServer : LoopbackServer
{
    private static readonly Dictionary<string, (string Street, string Neighborhood, string City, string State)> Table = new()
    {
        ["01001000"] = ("Praça da Sé", "Sé", "São Paulo", "SP"),
        ["01310100"] = ("Avenida Paulista", "Bela Vista", "São Paulo", "SP"),
        ["20010000"] = ("Rua Primeiro de Março", "Centro", "Rio de Janeiro", "RJ"),
    };

    /// <summary>Number of lookups received.</summary>
    public int Calls;

    /// <summary>Service base address as the app stores it (…/ws/).</summary>
    public string ServiceAddress => new Uri(BaseAddress, "ws/").ToString();

    public static async Task<ViaCepServer> StartAsync()
    {
        var server = new ViaCepServer();
        await server.StartCoreAsync();
        return server;
    }

    protected override void Map(WebApplication app)
    {
        app.MapGet("/ws/{cep}/json", (string cep) =>
        {
            Interlocked.Increment(ref Calls);
            var digits = new string(cep.Where(char.IsDigit).ToArray());
            if (digits.Length != 8 || digits.Length != cep.Replace("-", "").Length)
                return Results.BadRequest();
            if (!Table.TryGetValue(digits, out var a))
                return Results.Json(new { erro = true });
            return Results.Json(new
            {
                cep = digits[..5] + "-" + digits[5..],
                logradouro = a.Street,
                complemento = "",
                bairro = a.Neighborhood,
                localidade = a.City,
                uf = a.State,
            });
        });
    }
}
