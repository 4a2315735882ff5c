using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using PdvHibrido.App.Printing;
using PdvHibrido.App.Views;
using PdvHibrido.Core.Auth;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Comandas;
using PdvHibrido.Core.Fiscal;
using PdvHibrido.Core.Integrations;
using PdvHibrido.Core.License;
using PdvHibrido.Core.Operations;
using PdvHibrido.Core.Printing;
using PdvHibrido.Core.Production;
using PdvHibrido.Core.Security;
using PdvHibrido.Core.Settings;
using PdvHibrido.Core.Stock;

namespace PdvHibrido.App;

/// <summary>
/// Janela principal: menu lateral e uma tela (UserControl) por vez na área de trabalho.
/// As telas não são registradas no container; são montadas aqui com os serviços que pedem.
/// </summary>
public partial class MainWindow : Window
{
    private readonly IServiceProvider _services;
    private readonly AuthSession _session;
    private readonly Dictionary<string, (Func<bool> Allowed, Func<UserControl> Build)> _screens;

    public MainWindow(IServiceProvider services)
    {
        _services = services;
        // Resolved once; the access lambdas below read this same session each time they run, so a
        // permission change shows up at the next ApplyMenu.
        _session = S<AuthSession>();
        InitializeComponent();

        // Access rules are lambdas, not bools, so they are re-evaluated on every ApplyMenu and
        // Navigate.
        Func<bool> always = () => true;
        Func<bool> pos = () => _session.CanAccessPos;
        Func<bool> catalog = () => _session.CanAccessCatalog;
        // Estoque e relatórios seguem a tela inicial: quem vende ou quem gerencia.
        Func<bool> posOrCatalog = () => _session.CanAccessPos || _session.CanAccessCatalog;
        Func<bool> settings = () => _session.CanAccessSettings;
        Func<bool> security = () => _session.CanAccessSecurity;

        // Each entry pairs an access check with a factory. The factory runs on every navigation,
        // so services are resolved then, not at startup, and each screen is rebuilt fresh. Every
        // menu button's Tag must be a key here, or ApplyMenu throws.
        _screens = new()
        {
            ["home"] = (always, () => new HomeView(_session, S<IReportService>(), S<IFinanceService>(),
                S<ICashRegisterService>(), S<IProductService>(), Navigate)),
            ["pos"] = (pos, () => new PosView(S<ISaleService>(), S<ICashRegisterService>(), S<IProductService>(),
                S<ICustomerService>(), S<IStockService>(), S<IPricingService>(), S<IComandaService>(), _session,
                S<IAuthService>(), S<SessionManager>(), S<IPaymentMethodService>(), S<ICardTerminalGateway>(), S<ReceiptPrinter>())),
            ["comandas"] = (pos, () => new ComandasView(S<IComandaService>(), S<IProductService>(), S<ICustomerService>(),
                S<ICashRegisterService>(), S<ISaleService>(), S<IAuthService>(), _session, S<SessionManager>(),
                S<IPaymentMethodService>(), S<ICardTerminalGateway>(), S<ReceiptPrinter>())),
            ["cash"] = (pos, () => new CashView(S<ICashRegisterService>(), _session, S<ReceiptPrinter>(), S<IAuthService>(), S<SessionManager>())),
            ["products"] = (catalog, () => new ProductsView(S<IProductService>(), S<ICategoryService>(), S<ITaxProfileService>(),
                S<ISystemParametersService>(), S<IShelfLabelSettingsService>(), S<ICompanyService>())),
            ["categories"] = (catalog, () => new CategoriesView(S<ICategoryService>())),
            ["customers"] = (catalog, () => new CustomersView(S<ICustomerService>())),
            ["suppliers"] = (catalog, () => new SuppliersView(S<ISupplierService>())),
            ["pricetables"] = (catalog, () => new PriceTablesView(S<IPriceTableService>(), S<IProductService>(), S<ISystemParametersService>())),
            ["promotions"] = (catalog, () => new PromotionsView(S<IPromotionService>(), S<IProductService>())),
            ["stock"] = (posOrCatalog, () => new StockView(S<IStockService>(), S<IProductService>(), _session)),
            ["production"] = (catalog, () => new ProductionView(S<IProductionService>(), S<IProductService>(), _session, S<SessionManager>())),
            ["purchases"] = (catalog, () => new PurchasesView(S<IPurchaseService>(), S<ISupplierService>(), S<IProductService>(),
                S<IFinanceService>(), _session)),
            ["payables"] = (catalog, () => new PayablesView(S<IFinanceService>(), S<ISupplierService>(), _session)),
            ["receivables"] = (catalog, () => new ReceivablesView(S<IFinanceService>(), S<ICustomerService>(), _session, S<ICashRegisterService>())),
            ["reports"] = (posOrCatalog, () => new ReportsView(S<IReportService>(), S<IFinanceService>(), S<ICategoryService>(),
                S<IPaymentMethodService>(), S<ISaleService>())),
            ["fiscal"] = (catalog, () => new FiscalView(S<IFiscalService>(), S<ReceiptPrinter>())),
            ["company"] = (settings, () => new CompanyView(S<ICompanyService>())),
            ["parameters"] = (settings, () => new ParametersView(S<ISystemParametersService>(), S<IPriceTableService>())),
            ["paymentmethods"] = (settings, () => new PaymentMethodsView(S<IPaymentMethodService>())),
            ["receiptlayout"] = (settings, () => new ReceiptLayoutView(S<IReceiptSettingsService>(), S<ICompanyService>(), S<ReceiptPrinter>())),
            ["shelflabels"] = (settings, () => new ShelfLabelLayoutView(S<IShelfLabelSettingsService>(), S<ICompanyService>())),
            ["users"] = (security, () => new UsersView(S<IUserAdminService>())),
            ["permissions"] = (security, () => new PermissionsView(S<IPermissionAdminService>())),
            ["audit"] = (security, () => new AuditLogView(S<IAuditService>(), S<IUserAdminService>())),
            ["license"] = (always, () => new LicenseView(S<ILicenseService>(), OnLicenseChangedAsync)),
        };

        // Empty when no user is signed in.
        UserText.Text = _session.CurrentUser is { } user ? $"{user.Name} ({user.Role})" : string.Empty;
        ApplyMenu();
        // home is allowed for everyone, so the window never opens with an empty workspace.
        Navigate("home");
    }

    /// <summary>
    /// Throws when T is not registered; since screens are built lazily, that happens only when the
    /// screen is opened.
    /// </summary>
    private T S<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>Chamado logo após abrir quando o login avisa que a licença não está liberada.</summary>
    public void NavigateToLicenseOnStart() => Navigate("license");

    /// <summary>Depois de ativar ou sincronizar na tela de licença, o menu é refeito.</summary>
    private Task OnLicenseChangedAsync()
    {
        ApplyMenu();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Unknown tags are refused just like forbidden ones.
    /// </summary>
    private bool CanOpen(string tag)
        => _screens.TryGetValue(tag, out var screen) && screen.Allowed();

    /// <summary>Esconde o que o perfil não acessa.</summary>
    private void ApplyMenu()
    {
        foreach (var group in MenuPanel.Children.OfType<StackPanel>())
        {
            // Materialized because the list is read twice: once to set each button, once to decide
            // the group's visibility.
            var buttons = group.Children.OfType<Button>().ToList();
            foreach (var button in buttons)
            {
                // The Tag must be a string key of _screens; a non-string Tag or an unknown key
                // throws here.
                var tag = (string)button.Tag;
                button.Visibility = _screens[tag].Allowed() ? Visibility.Visible : Visibility.Collapsed;
            }
            // A group is collapsed when none of its buttons is visible.
            group.Visibility = buttons.Any(b => b.Visibility == Visibility.Visible) ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>Troca a tela da área de trabalho pela do <paramref name="tag"/> (tags do menu e da tela inicial).</summary>
    public void Navigate(string tag)
    {
        // Silently ignores tags the profile cannot open, including those reached from the home
        // screen.
        if (!CanOpen(tag))
        {
            return;
        }

        // The previous screen is discarded, not cached, so its state is lost on every switch.
        Workspace.Content = _screens[tag].Build();
        // Only buttons directly inside the menu groups are restyled; the title changes only if
        // some button carries this tag.
        foreach (var button in MenuPanel.Children.OfType<StackPanel>().SelectMany(g => g.Children.OfType<Button>()))
        {
            var active = (string)button.Tag == tag;
            button.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
            if (active)
            {
                Title = $"Padaria — {button.Content}";
            }
        }
    }

    private void MenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Routed clicks from any button under the menu land here, so the Tag is checked to be a
        // string first.
        if (e.OriginalSource is Button { Tag: string tag })
        {
            Navigate(tag);
        }
    }

    private void LogoutButton_Click(object sender, RoutedEventArgs e)
    {
        // Both the session and the SessionManager are signed out before the restart to login.
        _session.SignOut();
        S<SessionManager>().SignOut();
        ((App)Application.Current).RestartToLogin();
    }
}
