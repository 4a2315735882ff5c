/*
 * Hosts report tabs in one content area, creating each tab's panel the first time its key is shown
 * and reusing it from _tabs afterwards. Three keys build a DetailedReportPanel for their report
 * group and any other key builds the dashboard overview, which refreshes itself once when created;
 * the other panels refresh only through the refresh button or F5. RunRefreshAsync allows one
 * refresh at a time, disabling the button and spinning its icon until the panel finishes or
 * throws.
 */
using System.Windows.Media.Animation;
using PdvHibrido.App.Views.Reports;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Operations;

namespace PdvHibrido.App.Views;

/// <summary>
/// Relatorios: tela central reorganizada em abas de assunto — Visao Geral
/// (painel somente leitura) e Vendas/Financeiro/Compras (listagem filtravel e imprimivel
/// por relatorio). Cada aba e criada sob demanda na primeira visita.
/// </summary>
public partial class ReportsView : UserControl
{
    /// <summary>
    /// Panel cache by tab key, so each tab keeps its filters and data when the user switches away
    /// and back.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _tabs = new();
    private readonly ReportServices _services;
    private readonly PdvHibrido.Core.Operations.ISaleService _sales;
    private bool _refreshing;

    public ReportsView(IReportService reports, IFinanceService finance, ICategoryService categories, IPaymentMethodService paymentMethods, PdvHibrido.Core.Operations.ISaleService sales)
    {
        _services = new ReportServices(reports, finance, categories, paymentMethods);
        _sales = sales;
        InitializeComponent();

        // F5 atualiza a aba ativa.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F5)
            {
                e.Handled = true;
                // F5 reuses the button handler, so it refreshes only when the current content
                // implements IReportPanel.
                RefreshButton_Click(this, new RoutedEventArgs());
            }
        };
        // The first tab shown is always "overview", whichever radio button the markup marks as
        // checked.
        Loaded += (_, _) => ShowTab("overview");
    }

    private void Tab_Checked(object sender, RoutedEventArgs e)
    {
        // Checked events raised before the view is loaded are ignored; the Loaded handler shows
        // the first tab instead.
        if (IsLoaded && sender is RadioButton { Tag: string key })
        {
            ShowTab(key);
        }
    }

    private void ShowTab(string key)
    {
        if (!_tabs.TryGetValue(key, out var panel))
        {
            panel = key switch
            {
                "sales" => new DetailedReportPanel(_services, _sales, ReportGroup.Sales),
                "finance" => new DetailedReportPanel(_services, _sales, ReportGroup.Finance),
                "purchasing" => new DetailedReportPanel(_services, _sales, ReportGroup.Purchasing),
                _ => new DashboardOverview(_services.Reports),
            };
            _tabs[key] = panel;

            // Visao Geral carrega sozinha ao abrir.
            if (panel is DashboardOverview overview)
            {
                // Started without awaiting so the tab appears at once while its data loads.
                _ = RunRefreshAsync(overview);
            }
        }

        TabHost.Content = panel;
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        if (TabHost.Content is IReportPanel panel)
        {
            await RunRefreshAsync(panel);
        }
    }

    /// <summary>Recarrega o painel ativo com o botao travado e o icone girando.</summary>
    private async Task RunRefreshAsync(IReportPanel panel)
    {
        // A refresh requested while another is running is dropped rather than queued.
        if (_refreshing)
        {
            return;
        }

        _refreshing = true;
        RefreshButton.IsEnabled = false;

        var spin = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.8))
        {
            RepeatBehavior = RepeatBehavior.Forever,
        };
        RefreshRotation.BeginAnimation(RotateTransform.AngleProperty, spin);

        // The finally block stops the spin and re-enables the button even if RefreshAsync throws;
        // the "Atualizado" time changes only on success.
        try
        {
            await panel.RefreshAsync();
            UpdatedText.Text = $"Atualizado às {DateTime.Now:HH:mm}";
        }
        finally
        {
            // Passing null removes the running animation, returning the icon to its base angle.
            RefreshRotation.BeginAnimation(RotateTransform.AngleProperty, null);
            RefreshButton.IsEnabled = true;
            _refreshing = false;
        }
    }
}
