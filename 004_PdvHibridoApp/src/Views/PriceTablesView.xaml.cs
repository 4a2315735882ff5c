/*
 * WPF view that lists price tables and sets how the PDV charges, either by each product's fixed
 * price or by one active price table. On load it fetches the tables, fills the list with display
 * rows and the table combo with active tables only, then restores the saved mode and table from
 * system parameters. Saving writes those parameters back, copying the fields this view does not
 * edit from the current values. New, edit and toggle actions go through the table service or a
 * modal form and reload everything on success.
 */
using PdvHibrido.App.Dialogs;
using PdvHibrido.App.Views.Forms;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Settings;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PdvHibrido.App.Views;

public partial class PriceTablesView : UserControl
{
    private readonly IPriceTableService _service;
    private readonly IProductService _products;
    private readonly ISystemParametersService _parameters;
    /// <summary>
    /// Set while a save or toggle is awaiting its service call; a click that arrives during that
    /// time is turned away with a message instead of starting a second call.
    /// </summary>
    private bool _busy;

    public PriceTablesView(IPriceTableService service, IProductService products, ISystemParametersService parameters)
    {
        _service = service;
        _products = products;
        _parameters = parameters;
        InitializeComponent();

        PricingModeCombo.ItemsSource = new[]
        {
            new ModeOption(PricingMode.FixedProductPrice, "Preco fixo do cadastro"),
            new ModeOption(PricingMode.PriceTable, "Tabela de precos")
        };
        PricingModeCombo.DisplayMemberPath = nameof(ModeOption.Label);
        PricingModeCombo.SelectedValuePath = nameof(ModeOption.Value);
        PricingModeCombo.SelectionChanged += (_, _) => UpdateModeUi();

        // Loading waits for Loaded because the constructor cannot await, and it runs again each
        // time the control raises Loaded.
        Loaded += async (_, _) => await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        var tables = await _service.ListAsync(false);
        ItemsList.ItemsSource = tables.Select(x => new PriceTableRow(x)).ToList();

        // Only active tables can be chosen as the PDV's table; inactive ones still appear in the
        // main list.
        var active = tables.Where(x => x.Active).ToList();
        ActivePriceTableCombo.ItemsSource = active;

        var parameters = await _parameters.GetAsync();
        PricingModeCombo.SelectedValue = parameters.PricingMode;

        // A saved table id is reselected only if that table is still active; otherwise the first
        // active table is preselected, and with no active tables nothing is selected, so saving in
        // table mode then asks for a table.
        if (parameters.ActivePriceTableId is int tableId && active.Any(x => x.Id == tableId))
        {
            ActivePriceTableCombo.SelectedValue = tableId;
        }
        else if (active.Count > 0)
        {
            ActivePriceTableCombo.SelectedIndex = 0;
        }

        // Called directly because assigning SelectedValue raises SelectionChanged only when the
        // selection actually changes.
        UpdateModeUi();
    }

    private void UpdateModeUi()
    {
        // Disabled whenever no mode is selected or the fixed-price mode is chosen.
        ActivePriceTableCombo.IsEnabled = PricingModeCombo.SelectedValue is PricingMode mode && mode == PricingMode.PriceTable;
    }

    private async void SaveModeButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || PricingModeCombo.SelectedValue is not PricingMode mode)
        {
            ShowMessage("Selecione como o PDV deve cobrar.", success: false);
            return;
        }

        // Read first so CostUpdateMode and ManualProductCode are written back unchanged and only
        // the pricing fields change.
        var current = await _parameters.GetAsync();
        int? tableId = null;
        if (mode == PricingMode.PriceTable)
        {
            if (ActivePriceTableCombo.SelectedValue is not int selectedId)
            {
                ShowMessage("Selecione a tabela que o PDV deve usar.", success: false);
                return;
            }

            tableId = selectedId;
        }

        _busy = true;
        try
        {
            await _parameters.SaveAsync(new SystemParametersInput
            {
                CostUpdateMode = current.CostUpdateMode,
                PricingMode = mode,
                ActivePriceTableId = mode == PricingMode.PriceTable ? tableId : null,
                ManualProductCode = current.ManualProductCode
            });
            ShowMessage(mode == PricingMode.PriceTable
                ? "PDV passou a usar a tabela de precos."
                : "PDV passou a usar o preco fixo do cadastro.",
                success: true);
        }
        catch (Exception ex)
        {
            // Save failures become a red message instead of escaping this async void handler.
            ShowMessage(ex.Message, success: false);
        }
        finally
        {
            _busy = false;
        }
    }

    private async void NewButton_Click(object sender, RoutedEventArgs e)
    {
        // A null id opens the form for a new table; editing passes the row's id instead.
        var form = new PriceTableEditForm(_service, _products, null);
        // ShowFor returns a nullable bool; only true reloads, while false or null leaves the list
        // as it was.
        if (EntityFormWindow.ShowFor(this, "Nova tabela de preco", form, 1200, 720) == true)
        {
            await ReloadAsync();
            ShowMessage("Tabela salva.", success: true);
        }
    }

    private async void EditButton_Click(object sender, RoutedEventArgs e)
    {
        await OpenEditAsync();
    }

    private async void ItemsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        await OpenEditAsync();
    }

    private async Task OpenEditAsync()
    {
        if (ItemsList.SelectedItem is not PriceTableRow row)
        {
            ShowMessage("Selecione uma tabela para editar.", success: false);
            return;
        }

        var form = new PriceTableEditForm(_service, _products, row.Id);
        if (EntityFormWindow.ShowFor(this, "Editar tabela de preco", form, 1200, 720) == true)
        {
            await ReloadAsync();
            ShowMessage("Tabela salva.", success: true);
        }
    }

    private async void ToggleButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || ItemsList.SelectedItem is not PriceTableRow row)
        {
            ShowMessage("Selecione uma tabela.", success: false);
            return;
        }

        _busy = true;
        try
        {
            // The result's message is shown whether or not the toggle succeeded, and a reload on
            // success refreshes both the list and the active-table combo.
            var result = await _service.ToggleActiveAsync(row.Id);
            ShowMessage(result.Message, result.Success);
            if (result.Success) await ReloadAsync();
        }
        finally
        {
            _busy = false;
        }
    }

    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        // The brush comes from the resource keys Success or Danger, and FindResource throws if the
        // key cannot be found.
        MessageText.Foreground = (System.Windows.Media.Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Snapshot of a table as of the last reload, with the status and default columns turned into
    /// display text.
    /// </summary>
    private sealed class PriceTableRow
    {
        public PriceTableRow(PriceTable t)
        {
            Id = t.Id;
            Code = t.Code;
            Name = t.Name;
            Active = t.Active;
            IsDefault = t.IsDefault;
            StatusLabel = t.Active ? "Ativa" : "Inativa";
            DefaultLabel = t.IsDefault ? "Sim" : "—";
        }

        public int Id { get; }
        public string Code { get; }
        public string Name { get; }
        public bool Active { get; }
        public bool IsDefault { get; }
        public string StatusLabel { get; }
        public string DefaultLabel { get; }
    }

    /// <summary>
    /// Pairs a pricing mode with its label; the combo shows Label and reports Value as its
    /// SelectedValue.
    /// </summary>
    private sealed class ModeOption
    {
        public ModeOption(PricingMode value, string label)
        {
            Value = value;
            Label = label;
        }

        public PricingMode Value { get; }
        public string Label { get; }
    }
}
