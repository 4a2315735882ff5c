/*
 * Lists the reports of one group, builds filter combos for the one selected and shows its data in
 * a table. Selecting a report rebuilds the filters and loads it, a filter change reloads it, and
 * RefreshAsync clears cached data first. Category and payment option lists are fetched once and
 * reused, and the detailed sales of a date range are cached and handed to reports through the
 * query's Sales delegate. A version counter lets only the latest load update the table.
 */
using PdvHibrido.App.Dialogs;
using PdvHibrido.App.Views.Forms;
using PdvHibrido.Core.Operations;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Collections.Generic;
using System.Linq;

namespace PdvHibrido.App.Views.Reports;

public partial class DetailedReportPanel : UserControl, IReportPanel
{
    private const string SalesPeriodTitle = "Vendas do período";

    private readonly ReportServices _services;
    private readonly ISaleService _sales;
    private IReadOnlyList<KeyValuePair<object?, string>>? _categoryOptions;
    private IReadOnlyList<KeyValuePair<object?, string>>? _paymentOptions;
    private ComboBox? _categoryCombo;
    private ComboBox? _paymentCombo;
    private ComboBox? _statusCombo;
    /// <summary>
    /// Cache key and task for SalesFor. The task is reused while the range matches, and
    /// RefreshAsync clears the key to force a new fetch.
    /// </summary>
    private (DateTime From, DateTime To)? _salesKey;
    private Task<IReadOnlyList<PdvHibrido.Core.Entities.Sale>>? _salesTask;
    /// <summary>
    /// Raised by each LoadAsync. A load whose number no longer matches is stale, so its data, error
    /// and loading flag are ignored.
    /// </summary>
    private int _version;

    public DetailedReportPanel(ReportServices services, ISaleService sales, ReportGroup group)
    {
        _services = services;
        _sales = sales;
        InitializeComponent();
        ReportCombo.ItemsSource = ReportCatalog.All.Where(r => r.Group == group).ToList();
        Filters.Changed += async (_, _) => await LoadAsync();
        Table.ClearFiltersRequested += (_, _) => Filters.Reset();
        Table.RowActivated += (_, row) =>
        {
            // Opens the activated sale only in the sales report, taking the id from the row's last
            // value when that value is an int.
            if (Current?.Title == SalesPeriodTitle && row.Values.LastOrDefault() is int id) ShowSale(id);
        };
        Loaded += async (_, _) =>
        {
            // Runs only on the first load. Options are loaded before index 0 is set because
            // setting it raises SelectionChanged, which builds the filters from those lists.
            if (ReportCombo.SelectedIndex < 0)
            {
                await LoadOptionsAsync();
                ReportCombo.SelectedIndex = 0;
            }
        };
    }

    private ReportDefinition? Current => ReportCombo.SelectedItem as ReportDefinition;

    public async Task RefreshAsync()
    {
        // Clearing the key and the category list makes the next sales and category reads fetch
        // again. Payment options stay cached.
        _salesKey = null;
        _categoryOptions = null;
        await LoadOptionsAsync();
        await LoadAsync();
    }

    private async Task LoadOptionsAsync()
    {
        try
        {
            if (_categoryOptions is null)
            {
                var categories = await _services.Categories.ListAsync(null, true);
                _categoryOptions = new[] { KeyValuePair.Create<object?, string>(null, "Todas as categorias") }
                    .Concat(categories.OrderBy(c => c.Name).Select(c => KeyValuePair.Create<object?, string>(c.Id, c.Name))).ToList();
            }

            if (_paymentOptions is null)
            {
                var methods = await _services.PaymentMethods.ListAsync(false);
                _paymentOptions = new[] { KeyValuePair.Create<object?, string>(null, "Todas as formas") }
                    .Concat(methods.OrderBy(m => m.SortOrder).Select(m => KeyValuePair.Create<object?, string>(m.Name, m.Name))).ToList();
            }
        }
        catch
        {
            // If a fetch fails, each list not yet loaded gets only its "all" entry, so the combos
            // can still be built and LoadAsync's null check passes.
            _categoryOptions ??= new[] { KeyValuePair.Create<object?, string>(null, "Todas as categorias") };
            _paymentOptions ??= new[] { KeyValuePair.Create<object?, string>(null, "Todas as formas") };
        }
    }

    private async void ReportCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Current is not { } report) return;
        DescriptionText.Text = report.Description;
        OpenSaleButton.Visibility = report.Title == SalesPeriodTitle ? Visibility.Visible : Visibility.Collapsed;
        BuildFilters(report);
        await LoadAsync();
    }

    private void OpenSaleButton_Click(object sender, RoutedEventArgs e) => ShowSale(null);

    private void ShowSale(int? saleId)
        => EntityFormWindow.ShowFor(this, "Detalhe da venda", new SaleDetailForm(_sales, saleId), 1120, 740);

    private void BuildFilters(ReportDefinition report)
    {
        Filters.ClearContext();
        Filters.PeriodVisible = report.UsesPeriod;
        // Clears the previous report's combos so LoadAsync does not read filters the new report
        // lacks.
        _categoryCombo = _paymentCombo = _statusCombo = null;

        if (report.Filters.HasFlag(ReportFilterKind.Category))
            _categoryCombo = Filters.AddCombo("Categoria", _categoryOptions);
        if (report.Filters.HasFlag(ReportFilterKind.Payment))
            _paymentCombo = Filters.AddCombo("Forma de pagamento", _paymentOptions);
        if (report.Filters.HasFlag(ReportFilterKind.AccountStatus))
            _statusCombo = Filters.AddCombo("Situação", new Dictionary<object, string>
            {
                ["open"] = "Em aberto", ["overdue"] = "Vencidas", ["period"] = "Vencimento no período", ["all"] = "Todas"
            });
        // Also assigns _statusCombo, so if a report set both status flags only this combo would be
        // read.
        if (report.Filters.HasFlag(ReportFilterKind.StockStatus))
            _statusCombo = Filters.AddCombo("Situação", new Dictionary<object, string>
            {
                ["all"] = "Todos os produtos", ["low"] = "Abaixo do mínimo", ["zero"] = "Sem estoque"
            });
    }

    private Task<IReadOnlyList<PdvHibrido.Core.Entities.Sale>> SalesFor(DateTime from, DateTime to)
    {
        // For example, two reports over the same From and To share one fetch. A faulted task is
        // replaced, so an error is retried on the next call.
        if (_salesKey != (from, to) || _salesTask is null || _salesTask.IsFaulted)
        {
            _salesKey = (from, to);
            _salesTask = _services.Reports.SalesDetailedAsync(from, to);
        }
        return _salesTask;
    }

    private async Task LoadAsync()
    {
        // Returns early until the option lists exist, such as before the Loaded handler has
        // finished.
        if (Current is not { } report || _categoryOptions is null) return;
        var version = ++_version;
        var from = Filters.From;
        var to = Filters.To;
        var descriptions = new List<string>();
        if (report.UsesPeriod) descriptions.Add("Período: " + Filters.Description);

        foreach (var combo in new[] { _categoryCombo, _paymentCombo, _statusCombo })
        {
            // Index 0 is skipped, so the description lists only combos moved off their first
            // entry.
            if (combo?.SelectedItem is not KeyValuePair<object, string> option || combo.SelectedIndex <= 0) continue;
            descriptions.Add(option.Value);
        }

        var query = new ReportQuery
        {
            From = from,
            To = to,
            CategoryId = _categoryCombo?.SelectedValue as int?,
            Payment = _paymentCombo?.SelectedValue as string,
            Status = _statusCombo?.SelectedValue as string,
            Description = string.Join(" · ", descriptions),
            Sales = () => SalesFor(from, to)
        };

        Table.IsLoading = true;
        try
        {
            var data = await report.Load(_services, query);
            // After the await a newer load may have begun, and only the latest one shows its
            // result.
            if (version == _version) Table.ShowData(data);
        }
        catch (Exception ex)
        {
            if (version == _version) Table.ShowMessage("Não foi possível carregar o relatório", ex.Message);
        }
        finally
        {
            if (version == _version) Table.IsLoading = false;
        }
    }
}
