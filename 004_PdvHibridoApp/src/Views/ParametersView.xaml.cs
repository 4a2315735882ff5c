/*
 * Edits the system parameters for cost update mode, pricing mode, the active price table and
 * manual product codes. The constructor fills the two mode combos with fixed enum options and
 * hooks pricing-mode changes so the table combo is enabled only for table pricing. On Loaded, the
 * price tables are listed and the saved parameters are selected in the controls. Saving checks the
 * selections, builds one input object and reports the outcome in the message text, including the
 * text of any exception.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Settings;

namespace PdvHibrido.App.Views;

public partial class ParametersView : UserControl
{
    private readonly ISystemParametersService _parameters;
    private readonly IPriceTableService _priceTables;
    /// <summary>
    /// Guards against a second save while one is pending.
    /// </summary>
    private bool _busy;

    public ParametersView(ISystemParametersService parameters, IPriceTableService priceTables)
    {
        _parameters = parameters;
        _priceTables = priceTables;
        InitializeComponent();
        InitCombos();
        PricingModeCombo.SelectionChanged += (_, _) => UpdatePriceTableEnabled();
        Loaded += async (_, _) => await LoadAsync();
    }

    private void InitCombos()
    {
        // SelectedValuePath points at Value, so SelectedValue holds the boxed enum, which
        // LoadAsync sets and SaveButton_Click pattern-matches.
        CostUpdateModeCombo.ItemsSource = new[]
        {
            new EnumOption(CostUpdateMode.LastEntry, "Ultima entrada"),
            new EnumOption(CostUpdateMode.WeightedAverage, "Custo medio ponderado")
        };
        CostUpdateModeCombo.DisplayMemberPath = nameof(EnumOption.Label);
        CostUpdateModeCombo.SelectedValuePath = nameof(EnumOption.Value);

        PricingModeCombo.ItemsSource = new[]
        {
            new EnumOption(PricingMode.FixedProductPrice, "Preco fixo do produto"),
            new EnumOption(PricingMode.PriceTable, "Tabela de precos")
        };
        PricingModeCombo.DisplayMemberPath = nameof(EnumOption.Label);
        PricingModeCombo.SelectedValuePath = nameof(EnumOption.Value);
    }

    private async Task LoadAsync()
    {
        var tableList = (await _priceTables.ListAsync(true)).ToList();
        ActivePriceTableCombo.ItemsSource = tableList;

        var current = await _parameters.GetAsync();
        CostUpdateModeCombo.SelectedValue = current.CostUpdateMode;
        PricingModeCombo.SelectedValue = current.PricingMode;
        ManualProductCodeBox.IsChecked = current.ManualProductCode;
        // A saved table id is selected directly; with none saved, the first listed table is
        // preselected so switching to table pricing has a default.
        if (current.ActivePriceTableId.HasValue)
            ActivePriceTableCombo.SelectedValue = current.ActivePriceTableId.Value;
        else if (tableList.Count > 0)
            ActivePriceTableCombo.SelectedIndex = 0;

        // Called explicitly because setting SelectedValue before this point may not match the
        // handler's expectations on first load.
        UpdatePriceTableEnabled();
    }

    private void UpdatePriceTableEnabled()
    {
        // No selection is treated as fixed pricing, which keeps the table combo disabled.
        var pricing = PricingModeCombo.SelectedValue is PricingMode p ? p : PricingMode.FixedProductPrice;
        ActivePriceTableCombo.IsEnabled = pricing == PricingMode.PriceTable;
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (CostUpdateModeCombo.SelectedValue is not CostUpdateMode costMode
            || PricingModeCombo.SelectedValue is not PricingMode pricingMode)
        {
            ShowMessage("Selecione as opcoes de custo e precificacao.", false);
            return;
        }

        // Stays null for fixed pricing, so any table still selected in the disabled combo is not
        // saved.
        int? activeTableId = null;
        if (pricingMode == PricingMode.PriceTable)
        {
            // Table pricing cannot be saved unless the table combo's SelectedValue is an int id.
            if (ActivePriceTableCombo.SelectedValue is not int tableId)
            {
                ShowMessage("Selecione a tabela de precos ativa.", false);
                return;
            }
            activeTableId = tableId;
        }

        _busy = true;
        SaveButton.IsEnabled = false;
        try
        {
            await _parameters.SaveAsync(new SystemParametersInput
            {
                CostUpdateMode = costMode,
                PricingMode = pricingMode,
                ActivePriceTableId = activeTableId,
                ManualProductCode = ManualProductCodeBox.IsChecked == true
            });
            ShowMessage("Parametros salvos.", true);
        }
        catch (Exception ex)
        {
            // A save failure is shown as the exception message instead of being thrown, and the
            // finally block re-enables the button.
            ShowMessage(ex.Message, false);
        }
        finally
        {
            _busy = false;
            SaveButton.IsEnabled = true;
        }
    }

    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        MessageText.Foreground = (System.Windows.Media.Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Pairs an enum value with its display label; Value is typed object so both mode combos share
    /// this class.
    /// </summary>
    private sealed class EnumOption
    {
        public EnumOption(object value, string label)
        {
            Value = value;
            Label = label;
        }

        public object Value { get; }
        public string Label { get; }
    }
}
