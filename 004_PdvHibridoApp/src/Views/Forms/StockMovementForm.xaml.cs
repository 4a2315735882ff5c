/*
 * Records one manual stock movement for a product that tracks stock: an entry of goods, a count
 * adjustment to a new stock level, or a loss or internal use with a reason. The constructor checks
 * the radio button for the requested mode. _mode itself is set only in Mode_Checked, from the
 * sender's Tag. On Loaded, LoadAsync fills the product and reason boxes and preselects the product
 * passed in. SaveButton_Click validates the input and calls the service method that matches _mode.
 * On success it stores ResultMessage and calls CloseParentFormAsSaved.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PdvHibrido.App.Dialogs;
using PdvHibrido.Core.Auth;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Stock;

namespace PdvHibrido.App.Views.Forms;

/// <summary>Movimentos manuais da tela de estoque; os nomes são as Tags dos botões da StockView.</summary>
public enum StockFormMode
{
    /// <summary>
    /// Mode_Checked turns button Tags into these members with Enum.TryParse, so renaming a member
    /// also requires changing the matching Tag text.
    /// </summary>
    Entry,
    Adjust,
    Loss,
}

/// <summary>
/// Entrada, ajuste por contagem (novo estoque) ou perda/uso interno com motivo, de um produto
/// que controla estoque.
/// </summary>
public partial class StockMovementForm : UserControl
{
    private readonly IStockService _stock;
    private readonly IProductService _products;
    private readonly AuthSession _session;
    /// <summary>
    /// Product to preselect; null leaves the product box empty, and LoadAsync then gives it focus.
    /// </summary>
    private readonly int? _productId;
    /// <summary>
    /// Starts as Entry, the enum's default value, and changes only in Mode_Checked.
    /// </summary>
    private StockFormMode _mode;
    /// <summary>
    /// Set while a service call is awaited, so a second click during the save returns at once
    /// instead of registering the movement twice.
    /// </summary>
    private bool _busy;

    public StockMovementForm(IStockService stock, IProductService products, AuthSession session, StockFormMode mode, int? productId)
    {
        _stock = stock;
        _products = products;
        _session = session;
        _productId = productId;
        InitializeComponent();
        (mode switch { StockFormMode.Adjust => AdjustRadio, StockFormMode.Loss => LossRadio, _ => EntryRadio }).IsChecked = true;
        // Loading waits for Loaded because it awaits the services; the controls exist already
        // after InitializeComponent.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>Mensagem do serviço depois de registrar; a tela de estoque a mostra.</summary>
    public string? ResultMessage { get; private set; }

    private async Task LoadAsync()
    {
        var products = await _products.ListAsync(activeOnly: true);
        // Only products that track stock are offered. They are sorted by description, ignoring
        // case under the current culture, and each is wrapped in a ProductOption.
        ProductBox.ItemsSource = products
            .Where(p => p.TracksStock)
            .OrderBy(p => p.Description, StringComparer.CurrentCultureIgnoreCase)
            .Select(p => new ProductOption(p))
            .ToList();
        // If the requested id is not among the active stock-tracked products, FirstOrDefault
        // yields null and no product is selected.
        if (_productId is { } id)
            ProductBox.SelectedItem = ProductBox.Items.OfType<ProductOption>().FirstOrDefault(o => o.Product.Id == id);

        var reasons = await _stock.ListReasonsAsync();
        // Inactive reasons and Return reasons are left out, and the first remaining one is
        // preselected. With none left, a loss cannot be saved because the reason check fails.
        ReasonBox.ItemsSource = reasons.Where(r => r.Active && r.Kind != StockReasonKind.Return).ToList();
        if (ReasonBox.Items.Count > 0) ReasonBox.SelectedIndex = 0;

        (ProductBox.SelectedItem is null ? (UIElement)ProductBox : QuantityBox).Focus();
    }

    private void Mode_Checked(object sender, RoutedEventArgs e)
    {
        // A sender without a string Tag, or with a Tag that names no member, leaves _mode, the
        // label and the reason panel as they were.
        if (sender is not FrameworkElement { Tag: string tag } || !Enum.TryParse(tag, out _mode)) return;
        QuantityLabel.Text = _mode switch
        {
            StockFormMode.Adjust => "Novo estoque (quantidade contada)",
            StockFormMode.Loss => "Quantidade perdida ou usada",
            _ => "Quantidade a entrar"
        };
        // The reason is asked for only in Loss mode; entry and adjustment send no reason.
        ReasonPanel.Visibility = _mode == StockFormMode.Loss ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ProductBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Shows up to three decimals with trailing zeros dropped. For example, 12.500 is shown as
        // 12.5, with the current culture's decimal separator.
        StockText.Text = ProductBox.SelectedItem is ProductOption o
            ? $"Estoque atual: {o.Product.StockQuantity.ToString("0.###", CultureInfo.CurrentCulture)} {o.Product.UnitType}"
            : string.Empty;
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (ProductBox.SelectedItem is not ProductOption product)
        {
            ShowMessage("Selecione o produto.", false);
            return;
        }
        // O ajuste aceita zero (estoque zerado); entrada e perda precisam de quantidade positiva.
        if (!FormInputHelpers.TryParseDecimal(QuantityBox.Text, out var quantity)
            || quantity < 0m || (quantity == 0m && _mode != StockFormMode.Adjust))
        {
            ShowMessage("Quantidade inválida.", false);
            QuantityBox.Focus();
            return;
        }
        StockReason? reason = null;
        // The assignment inside the condition runs only in Loss mode, so in other modes reason
        // stays null. The switch below reads reason! only in the Loss branch.
        if (_mode == StockFormMode.Loss && (reason = ReasonBox.SelectedItem as StockReason) is null)
        {
            ShowMessage("Selecione o motivo.", false);
            return;
        }

        _busy = true;
        SaveButton.IsEnabled = false;
        try
        {
            // Null when no user is logged in; it is passed to the service unchanged.
            var userId = _session.CurrentUser?.Id;
            // Blank notes become null; the adjustment input still needs a string, hence notes ??
            // string.Empty below.
            var notes = string.IsNullOrWhiteSpace(NotesBox.Text) ? null : NotesBox.Text.Trim();
            var productId = product.Product.Id;
            // Adjust sends the counted quantity as NewStock, so 0 sets the stock to zero. Loss
            // sends the amount removed and marks internal use from the reason's kind. Every other
            // mode is an entry.
            var result = _mode switch
            {
                StockFormMode.Adjust => await _stock.ManualAdjustmentAsync(
                    new StockAdjustmentInput { ProductId = productId, NewStock = quantity, Observation = notes ?? string.Empty }, userId),
                StockFormMode.Loss => await _stock.RegisterLossAsync(new StockLossInput
                {
                    ProductId = productId,
                    Quantity = quantity,
                    ReasonId = reason!.Id,
                    Observation = notes,
                    IsInternalUse = reason.Kind == StockReasonKind.InternalUse
                }, userId),
                _ => await _stock.EntryAsync(new StockEntryInput { ProductId = productId, Quantity = quantity, Observation = notes }, userId)
            };
            // Shown on failure too, so the service's own reason reaches the user and the form
            // stays open.
            ShowMessage(result.Message, result.Success);
            if (result.Success)
            {
                // Set before closing so the stock screen can read it afterwards.
                ResultMessage = result.Message;
                this.CloseParentFormAsSaved();
            }
        }
        finally
        {
            // Runs even if a service call throws, so the button is usable again.
            _busy = false;
            SaveButton.IsEnabled = true;
        }
    }

    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        // Success and Danger are brush resources found through the element tree or the
        // application; FindResource throws if the key is missing.
        MessageText.Foreground = (Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }
}
