using Microsoft.EntityFrameworkCore;
using PdvHibrido.Core.Address;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Fiscal;
using PdvHibrido.Core.Integrations;
using PdvHibrido.Core.License;
using PdvHibrido.Core.Operations;
using PdvHibrido.Core.Security;
using PdvHibrido.Core.Updates;
using PdvHibrido.Infrastructure.Address;
using PdvHibrido.Infrastructure.Fiscal;
using PdvHibrido.Infrastructure.Integrations;
using PdvHibrido.Infrastructure.Persistence;
using PdvHibrido.Stubs;

namespace PdvHibrido.Tests;

/// <summary>
/// The jobs that call outside servers, each against its loopback stand-in under stubs/.
/// </summary>
public sealed class OutsideServersTests
{
    private const string FocusToken = "focus-homologacao-7f3a";
    private const string MercadoPagoToken = "APP_USR-1234567890-teste";
    private const string PointDevice = "PAX_A910__SMARTPOS1234567";

    [Fact]
    public async Task Licence_server_refuses_activation_and_the_licence_stays_not_active()
    {
        await using var server = await LicenseServer.StartAsync();
        await using var app = await TestApp.StartAsync();
        app.Get<LicenseOptions>().ApiUrl = server.BaseAddress.ToString();
        var licence = app.Get<ILicenseService>();

        var fresh = await licence.EvaluateForLoginAsync();
        Assert.Equal("not_activated", fresh.Code);
        Assert.False(fresh.BlocksLogin);
        var update = await app.Get<IUpdateService>().CheckAsync();
        Assert.False(update.Success);
        Assert.Equal("Ative a licenca antes de verificar atualizacoes.", update.Message);
        Assert.Empty(server.Requests);

        var activation = await licence.ActivateAsync("PADARIA-TESTE-0001");

        Assert.False(activation.Success);
        Assert.Contains("PADARIA-TESTE-0001 nao encontrada", activation.Message);
        var request = Assert.Single(server.Requests);
        // Shows the client sends both license_key and the machine fingerprint that GetMachineInfo
        // reports.
        Assert.Equal(("/license/activate", "PADARIA-TESTE-0001", licence.GetMachineInfo().Fingerprint), request);
        // Offline evaluation after the refused activation still does not allow use.
        Assert.False((await licence.EvaluateAsync(attemptOnlineSync: false)).Allowed);
    }

    [Fact]
    public async Task Nfce_is_issued_for_a_sale_read_back_and_cancelled_with_the_sale()
    {
        await using var server = await FocusNfeServer.StartAsync(FocusToken);
        await using var app = await TestApp.StartAsync();
        var fiscal = FocusAgainst(app, server);
        await fiscal.SaveSettingsAsync(new NfceSettings { Enabled = true, HomologationToken = FocusToken });
        Assert.True(await fiscal.IsActiveAsync());
        Assert.True((await fiscal.TestConnectionAsync(FiscalEnvironment.Homologation)).Success);
        Assert.False((await fiscal.TestConnectionAsync(FiscalEnvironment.Homologation, "outro-token")).Success);
        var sale = await SellAsync(app, 3.50m, 2, PaymentMethod.Cash, 10m);

        var emitted = await fiscal.EmitForSaleAsync(sale.Id);

        Assert.True(emitted.Success, emitted.Message);
        var document = (await fiscal.GetBySaleAsync(sale.Id))!;
        Assert.Equal(FiscalDocumentStatus.Authorized, document.Status);
        Assert.Equal(("1", "1", "100"), (document.Number, document.Series, document.SefazStatus));
        Assert.Equal(44, document.AccessKey!.Length);
        // SellAsync saves the company document 11.222.333/0001-81, whose digits must appear inside
        // the 44-character access key.
        Assert.Contains("11222333000181", document.AccessKey);
        Assert.Equal(3m, server.Received[document.Reference]["valor_troco"]!.GetValue<decimal>());

        // The NFC-e is cancelled before the sale itself; the document then reads Cancelled.
        var cancelled = await fiscal.CancelForSaleAsync(sale.Id, "Cliente desistiu da compra");
        Assert.True(cancelled.Success, cancelled.Message);
        Assert.True((await app.Get<ISaleService>().CancelAsync(new SaleCancelRequest
            { SaleId = sale.Id, UserId = app.UserId, Reason = "Cliente desistiu da compra" })).Success);
        Assert.Equal(FiscalDocumentStatus.Cancelled, (await fiscal.GetBySaleAsync(sale.Id))!.Status);
    }

    [Fact]
    public async Task Pending_nfce_is_sent_again_by_the_retry()
    {
        await using var server = await FocusNfeServer.StartAsync(FocusToken);
        await using var app = await TestApp.StartAsync();
        var fiscal = FocusAgainst(app, server);
        await fiscal.SaveSettingsAsync(new NfceSettings { Enabled = true, HomologationToken = "token-vencido" });
        var sale = await SellAsync(app, 4.25m, 2, PaymentMethod.Pix, 8.50m);

        var first = await fiscal.EmitForSaleAsync(sale.Id);
        Assert.False(first.Success);
        Assert.Equal(FiscalDocumentStatus.Pending, first.Document!.Status);

        await fiscal.SaveSettingsAsync(new NfceSettings { Enabled = true, HomologationToken = FocusToken });
        Assert.Equal(1, await fiscal.RetryPendingAsync());
        var document = (await fiscal.GetBySaleAsync(sale.Id))!;
        Assert.Equal(FiscalDocumentStatus.Authorized, document.Status);
        Assert.Single(server.Received);
    }

    [Fact]
    public async Task Retry_emits_a_recent_sale_behind_more_than_200_older_sales_without_a_note()
    {
        await using var app = await TestApp.StartAsync();
        var fiscal = app.Get<IFiscalService>();
        await fiscal.SaveSettingsAsync(new NfceSettings { Enabled = true, Simulation = true });
        await using (var db = await app.Get<IDbContextFactory<PdvDbContext>>().CreateDbContextAsync())
        {
            // 201 finalized sales dated two days back, written straight to the database with no
            // fiscal note, sit ahead of the new sale.
            for (var i = 0; i < 201; i++)
                db.Sales.Add(new Sale { SaleNumber = $"ANTIGA-{i}", SellerUserId = app.UserId, SoldAt = DateTimeOffset.Now.AddDays(-2), Status = SaleStatus.Finalized });
            await db.SaveChangesAsync();
        }
        var sale = await SellAsync(app, 3.50m, 2, PaymentMethod.Cash, 7m);

        // Retry still reaches the recent sale behind them: exactly one note is emitted and the new
        // sale ends Authorized.
        Assert.Equal(1, await fiscal.RetryPendingAsync());
        Assert.Equal(FiscalDocumentStatus.Authorized, (await fiscal.GetBySaleAsync(sale.Id))!.Status);
    }

    [Fact]
    public async Task Nfce_in_simulation_mode_needs_no_server()
    {
        await using var app = await TestApp.StartAsync();
        var fiscal = app.Get<IFiscalService>();
        await fiscal.SaveSettingsAsync(new NfceSettings { Enabled = true, Simulation = true });
        var sale = await SellAsync(app, 3.50m, 2, PaymentMethod.Cash, 7m);

        var emitted = await fiscal.EmitForSaleAsync(sale.Id);

        Assert.True(emitted.Success, emitted.Message);
        Assert.True(emitted.Document!.Simulated);
        // Simulated numbers are 100000 plus the sale id, e.g. sale 7 gives "100007".
        Assert.Equal((100000 + sale.Id).ToString(), emitted.Document.Number);
        Assert.True((await fiscal.CancelForSaleAsync(sale.Id, "Venda lancada errada")).Success);
        Assert.Equal(FiscalDocumentStatus.Cancelled, (await fiscal.GetBySaleAsync(sale.Id))!.Status);
    }

    [Fact]
    public async Task Mercado_pago_point_lists_terminals_charges_at_checkout_and_refunds()
    {
        await using var server = await MercadoPagoPointServer.StartAsync(MercadoPagoToken, PointDevice);
        await using var app = await TestApp.StartAsync();
        await using (var db = await app.Get<IDbContextFactory<PdvDbContext>>().CreateDbContextAsync())
        {
            // The Mercado Pago base URL is written straight into integration settings, as no
            // settings object used here carries it.
            await IntegrationSettingsStore.UpsertAsync(db, "integration.mercadopago.baseurl", server.BaseAddress.ToString(), default);
            await db.SaveChangesAsync();
        }
        var point = app.Get<IMercadoPagoPointService>();
        await point.SaveSettingsAsync(new MercadoPagoSettings { Enabled = true, AccessToken = MercadoPagoToken });

        var terminal = Assert.Single((await point.ListTerminalsAsync()).Terminals);
        Assert.Equal(PointDevice, terminal.Id);
        // After SetPdvModeAsync the terminal is listed again with IsPdvMode set; its id is then
        // saved as TerminalId.
        Assert.True((await point.SetPdvModeAsync(terminal.Id)).Success);
        Assert.True(Assert.Single((await point.ListTerminalsAsync()).Terminals).IsPdvMode);
        await point.SaveSettingsAsync(new MercadoPagoSettings { Enabled = true, TerminalId = terminal.Id });

        var gateway = app.Get<ICardTerminalGateway>();
        // With a Point terminal chosen, the gateway's active provider is Mercado Pago.
        Assert.Equal(TerminalProviders.MercadoPago, (await gateway.GetActiveAsync()).Provider);
        var charge = await gateway.ChargeAsync(new TerminalChargeRequest { Amount = 7m, CardType = TerminalCardType.Credit, UserId = app.UserId });
        Assert.True(charge.Success, charge.Message);
        // The 7.00 charge pays a 3.50 × 2 sale; its reference and log id go into the payment line
        // and LinkToSaleAsync ties the log to the sale.
        var sale = await SellAsync(app, 3.50m, 2, PaymentMethod.CreditCard, 7m, charge);
        await gateway.LinkToSaleAsync([charge.LogId!.Value], sale.Id);

        var refund = await gateway.RefundAsync(charge.LogId.Value, app.UserId);

        Assert.True(refund.Success, refund.Message);
        Assert.Equal((charge.TransactionCode!, 7m), Assert.Single(server.Refunds));
        var log = await app.Get<IPaymentTerminalService>().ListTransactionsAsync();
        Assert.Equal(sale.Id, log.Single(x => x.Id == charge.LogId).SaleId);
    }

    [Fact]
    public async Task Mercado_pago_simulation_charges_and_refunds_without_a_server()
    {
        await using var app = await TestApp.StartAsync();
        var point = app.Get<IMercadoPagoPointService>();
        await point.SaveSettingsAsync(new MercadoPagoSettings { Enabled = true, Simulation = true });
        // Simulation lists one fixed terminal without any server.
        Assert.Equal("SIMULADOR__0001", Assert.Single((await point.ListTerminalsAsync()).Terminals).Id);
        var gateway = app.Get<ICardTerminalGateway>();

        var charge = await gateway.ChargeAsync(new TerminalChargeRequest { Amount = 9.90m, CardType = TerminalCardType.Debit });
        var refund = await gateway.RefundAsync(charge.LogId!.Value, app.UserId);

        Assert.True(charge.Success && charge.Simulated, charge.Message);
        Assert.True(refund.Success && refund.Simulated, refund.Message);
    }

    [Fact]
    public async Task Cep_lookup_found_not_found_invalid_and_server_down()
    {
        // Not disposed by a using, because the test disposes it midway to make the service
        // unreachable.
        var server = await ViaCepServer.StartAsync();
        await using var app = await TestApp.StartAsync();
        var cep = (CepLookupService)app.Get<ICepLookupService>();
        cep.BaseAddress = server.ServiceAddress;

        var found = await cep.LookupAsync("01310-100");
        Assert.Equal(CepLookupStatus.Found, found.Status);
        Assert.Equal(("Avenida Paulista", "Bela Vista", "São Paulo", "SP"),
            (found.Address!.Street, found.Address.Neighborhood, found.Address.City, found.Address.State));
        Assert.Equal(CepLookupStatus.NotFound, (await cep.LookupAsync("99999-999")).Status);
        Assert.Equal(CepLookupStatus.Invalid, (await cep.LookupAsync("0131")).Status);
        // Only two calls reached the server, so the four-digit "0131" is rejected as Invalid
        // before any request.
        Assert.Equal(2, server.Calls);

        await server.DisposeAsync();
        // With the server gone the lookup reports Unavailable rather than throwing.
        Assert.Equal(CepLookupStatus.Unavailable, (await cep.LookupAsync("01001-000")).Status);
    }

    [Fact]
    public async Task Pagbank_simulation_approves_declines_and_logs()
    {
        await using var app = await TestApp.StartAsync();
        var pagBank = app.Get<IPaymentTerminalService>();
        await pagBank.SaveSettingsAsync(new PagBankSettings { Enabled = true, ComPort = "COM5", Simulation = true });
        var gateway = app.Get<ICardTerminalGateway>();
        Assert.Equal(TerminalProviders.PagBank, (await gateway.GetActiveAsync()).Provider);

        // The test relies on the PagBank simulation approving 12.50 and declining 12.13.
        var approved = await gateway.ChargeAsync(new TerminalChargeRequest { Amount = 12.50m, CardType = TerminalCardType.Credit, UserId = app.UserId });
        var declined = await gateway.ChargeAsync(new TerminalChargeRequest { Amount = 12.13m, CardType = TerminalCardType.Debit, UserId = app.UserId });

        Assert.True(approved.Success, approved.Message);
        Assert.False(declined.Success);
        var log = await pagBank.ListTransactionsAsync();
        // The log lists the newest transaction first: the declined one, then the approved one.
        Assert.Equal([(declined.LogId, false, 12.13m), (approved.LogId, true, 12.50m)],
            log.Select(x => ((int?)x.Id, x.Success, x.Amount)).ToArray());
        Assert.All(log, x => Assert.True(x.Simulated && x.Provider == TerminalProviders.PagBank));
    }

    /// <summary>FocusNfeService through its handler seam, every request sent to the stand-in.</summary>
    private static FocusNfeService FocusAgainst(TestApp app, FocusNfeServer server) =>
        new(app.Get<IDbContextFactory<PdvDbContext>>(), new ToStandIn(server.BaseAddress), () => DateTimeOffset.Now);

    private sealed class ToStandIn(Uri target) : DelegatingHandler(new SocketsHttpHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            request.RequestUri = new Uri(target, request.RequestUri!.PathAndQuery);
            return base.SendAsync(request, ct);
        }
    }

    /// <summary>
    /// A sale as the checkout makes it: company with CNPJ and IE (for the NFC-e), a product with
    /// NCM, the cash register open, one payment (with its terminal log when charged on one).
    /// </summary>
    private static async Task<Sale> SellAsync(TestApp app, decimal price, decimal quantity, PaymentMethod method,
        decimal paid, TerminalResult? charge = null)
    {
        // The company is saved on every call; its CNPJ and IE are needed for the NFC-e.
        await app.Get<ICompanyService>().SaveAsync(new Company
        {
            LegalName = "Padaria Pao Quente Ltda", Document = "11.222.333/0001-81",
            StateRegistration = "110.042.490.114", TaxRegime = TaxRegime.SimplesNacional,
        });
        var categoryId = await SellingData.CategoryAsync(app);
        var products = app.Get<IProductService>();
        // The product code comes from the price, e.g. 3.50 gives "P350"; both separators are
        // removed so a comma decimal culture yields the same code.
        var code = "P" + price.ToString("0.00").Replace(",", "").Replace(".", "");
        var created = await products.CreateAsync(new ProductInput
        {
            CategoryId = categoryId, InternalCode = code, Description = "Pao de forma " + code,
            SalePrice = price, StockQuantity = 50m, Ncm = "1905.90.90",
        });
        Assert.True(created.Success, created.Message);
        // ListAsync searches by text, so the exact code is matched among the results.
        var product = (await products.ListAsync(code)).First(p => p.InternalCode == code);
        // Opens the cash register with 50 in float; checkout needs an open register id.
        var cashId = await SellingData.OpenCashAsync(app, 50m);
        // The first active payment method of the requested kind supplies the id and name for the
        // payment line.
        var option = (await app.Get<IPaymentMethodService>().ListAsync(true)).First(m => m.Kind == method);

        var result = await app.Get<ISaleService>().CheckoutAsync(new CheckoutRequest
        {
            CashRegisterId = cashId,
            SellerUserId = app.UserId,
            Items = [new CartLine { ProductId = product.Id, Description = product.Description,
                InternalCode = product.InternalCode, UnitPrice = product.SalePrice, Quantity = quantity }],
            Payments = [new PaymentLine { Method = method, PaymentMethodId = option.Id, MethodName = option.Name, Amount = paid,
                ExternalReference = charge?.ExternalReference, TerminalLogId = charge?.LogId }],
        });
        Assert.True(result.Success, result.Message);
        // Checkout returns the created Sale in OpResult.Data; any other type fails the test.
        return Assert.IsType<Sale>(result.Data);
    }
}
