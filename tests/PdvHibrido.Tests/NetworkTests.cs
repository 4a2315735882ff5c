/*
 * Runs a real network server and a terminal in one process to check the client–server path end to
 * end. xUnit builds a new instance for each fact, so InitializeAsync gives every test its own
 * folder, a seeded server database, a listener on a free loopback port, and a terminal provider
 * whose services forward through RemoteConnection to that port. DisposeAsync tears these down in
 * reverse order. The tests cover the handshake (access key and client version), login, reads and
 * writes made from the terminal that land in the server database, session token checks, and the
 * mobile JSON API driven with a plain HttpClient.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using PdvHibrido.Core;
using PdvHibrido.Core.Auth;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Network;
using PdvHibrido.Core.Operations;
using PdvHibrido.Infrastructure;
using PdvHibrido.Network;

namespace PdvHibrido.Tests;

/// <summary>
/// A server on loopback over its own temp database, and a terminal (its own temp database plus
/// AddNetworkTerminal) pointing at it.
/// </summary>
public sealed class NetworkTests : IAsyncLifetime
{
    /// <summary>
    /// Shared by server and terminal; a connection presenting a different key is refused with Kind
    /// "access".
    /// </summary>
    private const string AccessKey = "K7M2-9XQP";
    /// <summary>
    /// Only the server is given this key; tests use it directly to mint tokens the server should
    /// accept or refuse.
    /// </summary>
    private const string SigningKey = "chave-de-assinatura-dos-testes-de-rede-0123456789";

    /// <summary>
    /// A GUID in the name keeps repeated runs from sharing files.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "padaria-net-" + Guid.NewGuid().ToString("N"));
    private ServiceProvider _server = null!;
    private ServiceProvider _terminal = null!;
    private NetworkServer _network = null!;
    private Uri _baseUri = null!;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(_dir);
        _server = new ServiceCollection().AddInfrastructure(Path.Combine(_dir, "server.db")).BuildServiceProvider();
        // Creates and seeds the server database, which provides the default admin that the logins
        // below use.
        await _server.EnsureDatabaseReadyAsync();
        // Port 0 asks for any free port; the bound port is read back from _network.Port to build
        // the base address.
        _network = await NetworkServer.StartAsync(_server,
            new NetworkSettings { AccessKey = AccessKey, SigningKey = SigningKey, Port = 0 }, loopbackOnly: true);
        _baseUri = new Uri($"http://127.0.0.1:{_network.Port}/");

        // The terminal has its own database file and the access key but no signing key, so it
        // cannot issue tokens itself.
        _terminal = new ServiceCollection()
            .AddInfrastructure(Path.Combine(_dir, "terminal.db"))
            .AddNetworkTerminal(new NetworkSettings
            {
                Mode = NetworkMode.Terminal,
                ServerAddress = _baseUri.ToString(),
                AccessKey = AccessKey
            })
            .BuildServiceProvider();
    }

    public async Task DisposeAsync()
    {
        // The listener stops first so no request reaches a provider that is being disposed.
        await _network.DisposeAsync();
        await _terminal.DisposeAsync();
        await _server.DisposeAsync();
        // Pooled SQLite connections would otherwise keep the database files open and block the
        // delete.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // A failed delete of the temp folder is ignored so cleanup does not fail the test.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private T Terminal<T>() where T : notnull => _terminal.GetRequiredService<T>();

    [Fact]
    public async Task Ping_then_wrong_key_and_other_version_are_refused()
    {
        // TestAsync pings the server and also reports its version, which must equal this client's.
        var test = await Terminal<RemoteConnection>().TestAsync();
        Assert.True(test.Success, test.Message);
        Assert.Equal(AppVersion.Current, test.ServerVersion);

        // A connection built by hand with a different access key than the server's.
        var wrongKey = new RemoteConnection(_baseUri, "AAAA-BBBB", AppVersion.Current, null);
        var access = await Assert.ThrowsAsync<RemoteServerException>(() => wrongKey.LoginAsync("admin@pdv.local", "admin123", default));
        Assert.Equal("access", access.Kind);

        // A client reporting an older version fails the ping, and its login throws with Kind
        // "version".
        var old = new RemoteConnection(_baseUri, AccessKey, "0.0.1-antiga", null);
        Assert.False((await old.TestAsync()).Success);
        var version = await Assert.ThrowsAsync<RemoteServerException>(() => old.LoginAsync("admin@pdv.local", "admin123", default));
        Assert.Equal("version", version.Kind);
    }

    [Fact]
    public async Task Terminal_login_with_seeded_admin_and_wrong_password_refused()
    {
        var auth = Terminal<IAuthService>();
        // The terminal's IAuthService sends the credentials to the server, which refuses the wrong
        // password.
        Assert.False((await auth.LoginAsync("admin@pdv.local", "senha-errada")).Success);

        var ok = await auth.LoginAsync("admin@pdv.local", "admin123");
        Assert.True(ok.Success, ok.Message);
        Assert.Equal("admin@pdv.local", Terminal<AuthSession>().CurrentUser?.Email);
        // A successful login stores the server-issued token on the shared RemoteConnection, which
        // later calls send.
        Assert.False(string.IsNullOrEmpty(Terminal<RemoteConnection>().Token));
    }

    [Fact]
    public async Task Terminal_reads_products_and_sells_through_the_server()
    {
        var admin = (await Terminal<IAuthService>().LoginAsync("admin@pdv.local", "admin123")).User!;
        // The product is created through terminal services, so it is written on the server.
        var product = await CreateProductAsync(Terminal<ICategoryService>(), Terminal<IProductService>());

        // Read: the list comes from the server's database.
        var listed = await Terminal<IProductService>().ListAsync("Pao frances");
        // Listing from the terminal returns the same server-assigned id.
        Assert.Equal(product.Id, Assert.Single(listed).Id);

        // Write: open the cash register, then a checkout whose Data the terminal reads as a Sale.
        var open = await Terminal<ICashRegisterService>().OpenAsync(admin.Id, 50m);
        // The opened register comes back typed as CashRegister in Data even though it crossed the
        // network.
        var cash = Assert.IsType<CashRegister>(open.Data);
        var method = (await Terminal<IPaymentMethodService>().ListAsync(true)).First(m => m.Kind == PaymentMethod.Cash);
        // Two units at 0.75 make 1.50, paid with 10 in cash.
        var result = await Terminal<ISaleService>().CheckoutAsync(new CheckoutRequest
        {
            CashRegisterId = cash.Id,
            SellerUserId = admin.Id,
            Items = new[] { new CartLine { ProductId = product.Id, Description = product.Description,
                InternalCode = product.InternalCode, UnitPrice = product.SalePrice, Quantity = 2 } },
            Payments = new[] { new PaymentLine { Method = PaymentMethod.Cash, PaymentMethodId = method.Id, Amount = 10m } }
        });

        Assert.True(result.Success, result.Message);
        var sale = Assert.IsType<Sale>(result.Data);
        Assert.Equal(2 * product.SalePrice, sale.TotalAmount);
        // The server's own ISaleService finds the sale, showing the checkout was stored in the
        // server database rather than the terminal's.
        Assert.NotNull(await _server.GetRequiredService<ISaleService>().GetAsync(sale.Id));
    }

    [Fact]
    public async Task Expired_or_forged_token_is_refused()
    {
        var connection = Terminal<RemoteConnection>();
        var products = Terminal<IProductService>();

        // A token issued with a lifetime of minus one minute is already expired when sent.
        connection.Token = new SessionTokens(SigningKey, TimeSpan.FromMinutes(-1)).Issue(1);
        Assert.Equal("session", (await Assert.ThrowsAsync<RemoteServerException>(() => products.ListAsync())).Kind);

        // A token signed with a different key fails the server's check; both this case and the
        // expired one report Kind "session".
        connection.Token = new SessionTokens("outra-chave-que-nao-e-a-do-servidor-0123456789", null).Issue(1);
        Assert.Equal("session", (await Assert.ThrowsAsync<RemoteServerException>(() => products.ListAsync())).Kind);

        // A token signed with the server's key and no lifetime given is accepted again.
        connection.Token = new SessionTokens(SigningKey, null).Issue(1);
        Assert.NotNull(await products.ListAsync());
    }

    [Fact]
    public async Task Phone_logs_in_opens_a_comanda_adds_an_item_and_checks_out()
    {
        // The product and the open register are created directly on the server, since the phone
        // talks to it only over HTTP.
        var product = await CreateProductAsync(_server.GetRequiredService<ICategoryService>(), _server.GetRequiredService<IProductService>());
        // An open register is prepared for the checkout below, opened for user id 1 with no
        // opening cash.
        await _server.GetRequiredService<ICashRegisterService>().OpenAsync(1, 0m);

        using var phone = new HttpClient { BaseAddress = _baseUri };
        // Every request carries the access key header; the bearer token is added after login.
        phone.DefaultRequestHeaders.Add("X-Padaria-Key", AccessKey);

        var login = await ReadAsync(await phone.PostAsJsonAsync("api/mobile/login", new { email = "admin@pdv.local", password = "admin123" }));
        phone.DefaultRequestHeaders.Authorization = new("Bearer", login.GetProperty("token").GetString());

        var products = await ReadAsync(await phone.GetAsync("api/mobile/products?q=Pao"));
        Assert.Equal(product.Id, products.GetProperty("products")[0].GetProperty("id").GetInt32());

        // Opens a table comanda whose id is used in the item and checkout routes.
        var comanda = await ReadAsync(await phone.PostAsJsonAsync("api/mobile/comandas", new { label = "Mesa 4", kind = "table" }));
        var id = comanda.GetProperty("id").GetInt32();

        comanda = await ReadAsync(await phone.PostAsJsonAsync($"api/mobile/comandas/{id}/items", new { productId = product.Id, quantity = 3 }));
        // itemCount counts lines, so 3 units of one product give 1.
        Assert.Equal(1, comanda.GetProperty("itemCount").GetInt32());
        // The total computed by the server is read back and paid exactly.
        var total = comanda.GetProperty("total").GetDecimal();

        var methods = await ReadAsync(await phone.GetAsync("api/mobile/payment-methods"));
        // The cash method is picked from the JSON list by its kind string "Cash".
        var cash = methods.GetProperty("paymentMethods").EnumerateArray().First(m => m.GetProperty("kind").GetString() == "Cash");

        var sale = await ReadAsync(await phone.PostAsJsonAsync($"api/mobile/comandas/{id}/checkout",
            new { paymentMethodId = cash.GetProperty("id").GetInt32(), amount = total }));
        // The sale total must equal the comanda total that was paid.
        Assert.Equal(total, sale.GetProperty("total").GetDecimal());
        Assert.False(string.IsNullOrEmpty(sale.GetProperty("saleNumber").GetString()));
    }

    private static async Task<JsonElement> ReadAsync(HttpResponseMessage response)
    {
        // The body is read before asserting, so a failed status shows its status code and body
        // text.
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {body}");
        return JsonDocument.Parse(body).RootElement;
    }

    /// <summary>
    /// Works with whichever services are passed, terminal or server, so the same rows can be made
    /// from either side.
    /// </summary>
    private static async Task<Product> CreateProductAsync(ICategoryService categories, IProductService products)
    {
        // Creating the category must succeed, and a duplicate name is refused, so this helper runs
        // once per database.
        Assert.True((await categories.CreateAsync(new CategoryInput { Name = "Paes" })).Success);
        var category = (await categories.ListAsync()).First(c => c.Name == "Paes");
        var created = await products.CreateAsync(new ProductInput
        {
            CategoryId = category.Id, InternalCode = "PAO01", Description = "Pao frances",
            SalePrice = 0.75m, StockQuantity = 100m
        });
        Assert.True(created.Success, created.Message);
        // The product is re-read by listing so the returned object carries the id assigned on
        // save.
        return (await products.ListAsync("Pao frances")).Single();
    }
}
