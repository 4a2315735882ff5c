/*
 * A WPF user control that reprints a second copy of a sale receipt. On load it turns up to 150
 * recent sales into rows and filters them as the search text changes. Selecting a row builds that
 * sale's receipt and draws a scaled preview. Enter, double-click and the print button all lead to
 * PrintAsync, which prints the cached receipt and, on success, sets ResultMessage and closes the
 * hosting dialog. The _busy flag and the print button's enabled state together decide whether
 * printing may start.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PdvHibrido.App.Input;
using PdvHibrido.App.Printing;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Operations;
using Serilog;

namespace PdvHibrido.App.Views.Forms;

public partial class PosReprintForm : UserControl
{
    // Largura máxima da pré-visualização (pt).
    private const double PreviewMaxWidth = 340;

    /// <summary>
    /// Read once, when the type is initialised. Both the form and SaleRow format dates and currency
    /// with it, so the text that Matches compares against depends on this culture.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Culture =
        System.Globalization.CultureInfo.CurrentCulture;

    private readonly ISaleService _sales;
    private readonly ReceiptPrinter _receipts;

    /// <summary>
    /// Holds the rows from the last load, plus any row found by number lookup, which is inserted at
    /// the front. Filtering only ever searches this list.
    /// </summary>
    private List<SaleRow> _recent = [];

    // 2ª via montada na seleção. Mantida pronta para o Enter imprimir sem
    // reconsultar o banco.
    private SaleReceipt? _receipt;

    /// <summary>
    /// True only while PrintAsync is waiting on the printer. LoadPreviewAsync reads it so that a
    /// selection change during a print does not re-enable the button.
    /// </summary>
    private bool _busy;

    public PosReprintForm(ISaleService sales, ReceiptPrinter receipts)
    {
        _sales = sales;
        _receipts = receipts;
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            await LoadRecentAsync();

            // Leitor de código de barras do cupom cai direto na busca.
            SaleSearchBox.Focus();
        };
    }

    /// <summary>
    /// Resultado da operação para a tela que chamou, preenchido depois do
    /// sucesso da impressão. Null quando a janela foi fechada sem imprimir.
    /// </summary>
    public string? ResultMessage { get; private set; }

    /// <summary>
    /// Replaces the whole list and then reapplies the filter, so any text typed before the load
    /// finished is still applied.
    /// </summary>
    private async Task LoadRecentAsync()
    {
        var sales = await _sales.ListAsync(take: 150);
        _recent = sales
            .Select(s => new SaleRow(s))
            .ToList();
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        var term = SaleSearchBox.Text.Trim();
        // An empty term shows the full list as it is. Otherwise only the rows whose Matches
        // returns true are kept.
        var filtered = term.Length == 0
            ? _recent
            : _recent.Where(row => row.Matches(term)).ToList();

        SalesList.ItemsSource = filtered;
        SalesCaption.Text = term.Length == 0
            ? "Cupons recentes"
            : filtered.Count == 0
                ? "Nenhum recente. Tecle Enter para buscar pelo número."
                : $"{filtered.Count} cupom(ns)";

        // Picks the first row only when nothing is selected. Setting the index raises
        // SelectionChanged, which loads that row's preview.
        if (filtered.Count > 0 && SalesList.SelectedItem is null)
        {
            SalesList.SelectedIndex = 0;
        }
    }

    private void SaleSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyFilter();
    }

    private async void SaleSearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Setas ↑/↓ percorrem a lista.
        if (KeyNav.MoveSelection(SalesList, e.Key, page: 10))
        {
            e.Handled = true;
            return;
        }

        if (e.Key != Key.Enter)
        {
            return;
        }

        e.Handled = true;

        // Em lista, usa o item selecionado sem consultar o banco; fora dela,
        // resolve pelo número digitado.
        if (SalesList.SelectedItem is SaleRow)
        {
            await PrintAsync();
            return;
        }

        var term = SaleSearchBox.Text.Trim();
        if (term.Length == 0)
        {
            return;
        }

        // The database is queried by number only when no row is selected, for example when the
        // filter matched nothing.
        var sale = await _sales.FindByNumberAsync(term);
        if (sale is null)
        {
            ShowMessage($"Cupom \"{term}\" não encontrado.", false);
            return;
        }

        var single = new SaleRow(sale);
        // Inserted at the front of _recent so the sale stays findable by later filtering.
        _recent.Insert(0, single);
        // Shows just the found sale. Selecting it triggers the preview load through
        // SelectionChanged.
        SalesList.ItemsSource = new List<SaleRow> { single };
        SalesCaption.Text = "Resultado da busca";
        SalesList.SelectedItem = single;
    }

    private async void SalesList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        e.Handled = true;
        await PrintAsync();
    }

    private async void SalesList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (SalesList.SelectedItem is SaleRow)
        {
            await PrintAsync();
        }
    }

    private async void SalesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SalesList.SelectedItem is SaleRow row)
        {
            await LoadPreviewAsync(row.Id);
        }
        else
        {
            ClearPreview("Escolha um cupom na lista ou digite o número.");
        }
    }

    /// <summary>
    /// Builds the receipt for the selected sale and fills the preview panel, caption and print
    /// button from it.
    /// </summary>
    private async Task LoadPreviewAsync(int saleId)
    {
        HideMessage();
        // Clears the old receipt and disables the button before awaiting, so Enter pressed during
        // the load cannot print the previously selected sale.
        _receipt = null;
        PrintButton.IsEnabled = false;
        SaleReceipt? receipt;

        try
        {
            receipt = await _receipts.BuildSaleReceiptAsync(saleId, true);
        }
        catch (Exception ex)
        {
            // A build failure is only logged. The method carries on with a null receipt and shows
            // an empty preview.
            Log.Warning(ex, "Falha ao montar a pre-visualizacao do cupom {SaleId}", saleId);
            receipt = null;
        }

        // Drops results that arrive too late. For example, if sale 10 and then sale 11 are
        // selected quickly and 10 finishes last, selected.Id is 11, so 10's result is discarded.
        if (SalesList.SelectedItem is not SaleRow selected || selected.Id != saleId)
        {
            return;
        }

        _receipt = receipt;

        if (_receipt is null)
        {
            ClearPreview("Não foi possível carregar este cupom.");
            return;
        }

        var sale = _receipt.Sale;
        var (drawing, size) = ReceiptRenderer.Render(_receipt.Lines, _receipt.Settings);
        // Scales down only, never up. For a 400 pt receipt the scale is 340/400 = 0.85 and both
        // sides shrink by that factor; a 300 pt receipt keeps scale 1.
        var scale = Math.Min(1, PreviewMaxWidth / size.Width);

        PreviewImage.Source = new DrawingImage(drawing);
        PreviewImage.Width = size.Width * scale;
        PreviewImage.Height = size.Height * scale;
        PreviewScroll.ScrollToTop();
        PreviewScroll.Visibility = Visibility.Visible;
        EmptyPreview.Visibility = Visibility.Collapsed;

        var cancelled = sale.Status == SaleStatus.Cancelled;
        SaleTitle.Text = "Cupom " + sale.SaleNumber;

        var meta = new List<string>
        {
            sale.SoldAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm", Culture),
            sale.TotalAmount.ToString("C", Culture),
        };
        if (sale.Seller is not null)
        {
            meta.Add("vendedor " + sale.Seller.Name);
        }

        // Skips the walk-in (IsConsumidorFinal) customer, so only named customers appear in the
        // summary.
        if (sale.Customer is { IsConsumidorFinal: false } customer)
        {
            meta.Add("cliente " + customer.Nome);
        }

        SaleMeta.Text = string.Join(" · ", meta);
        // PrintAsync checks IsEnabled, so this line also stops Enter and double-click from
        // printing a cancelled sale.
        PrintButton.IsEnabled = !cancelled && !_busy;
        PrintButton.ToolTip = cancelled
            ? "Venda cancelada: a 2ª via não pode ser impressa."
            : "Imprime a 2ª via deste cupom (Enter)";

        if (cancelled)
        {
            ShowMessage("Esta venda foi cancelada. A 2ª via não pode ser impressa.", false);
        }
    }

    /// <summary>
    /// Clearing _receipt here means nothing can be printed until another preview loads.
    /// </summary>
    private void ClearPreview(string text)
    {
        _receipt = null;
        PreviewImage.Source = null;
        PreviewScroll.Visibility = Visibility.Collapsed;
        EmptyPreview.Visibility = Visibility.Visible;
        EmptyPreviewText.Text = text;
        SaleTitle.Text = "Selecione um cupom";
        SaleMeta.Text = string.Empty;
        PrintButton.IsEnabled = false;
    }

    private async void PrintButton_Click(object sender, RoutedEventArgs e)
    {
        await PrintAsync();
    }

    private async Task PrintAsync()
    {
        // Trava de concorrência e guarda de botão: não imprime duas vezes
        // em paralelo, nem venda cancelada.
        if (_busy || _receipt is null || !PrintButton.IsEnabled)
        {
            return;
        }

        _busy = true;
        PrintButton.IsEnabled = false;
        // Captured before the await, because _receipt can change if the selection moves while
        // printing.
        var number = _receipt.Sale.SaleNumber;

        try
        {
            ShowMessage($"Imprimindo 2ª via do cupom {number}...", true);

            // Prints from the cached lines and settings, so the database is not queried again.
            var result = await ReceiptPrinter.PrintAsync(
                _receipt.Lines,
                _receipt.Settings,
                "Cupom " + number);

            // On failure the dialog stays open with the error shown, and ResultMessage stays null.
            if (!result.Success)
            {
                ShowMessage(result.Message, false);
                return;
            }

            ResultMessage = $"2ª via do cupom {number} enviada para a impressora.";
            // Setting DialogResult closes a window opened with ShowDialog, and the caller can then
            // read ResultMessage.
            if (Window.GetWindow(this) is { } window)
            {
                window.DialogResult = true;
            }
        }
        finally
        {
            _busy = false;
            // Recomputed from whatever receipt is current now, which may belong to a different
            // sale than the one that was printed.
            PrintButton.IsEnabled = _receipt?.Sale is { } current
                                    && current.Status != SaleStatus.Cancelled;
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is { } window)
        {
            window.DialogResult = false;
        }
    }

    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        // Looks up the "Success" or "Danger" brush through the resource tree. FindResource throws
        // if the key is missing.
        MessageText.Foreground = (System.Windows.Media.Brush)FindResource(
            success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }

    private void HideMessage()
    {
        MessageText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// A snapshot of a sale taken when the row is created, holding the display text and the fields
    /// used for searching.
    /// </summary>
    private sealed class SaleRow
    {
        private readonly string _customer;

        public SaleRow(Sale sale)
        {
            Id = sale.Id;
            Number = sale.SaleNumber;
            // Empty for the walk-in customer or when the sale has no customer, so the customer
            // check in Matches can never match those sales.
            _customer = sale.Customer is { IsConsumidorFinal: false } c ? c.Nome : string.Empty;
            Meta = $"{sale.SoldAt.ToLocalTime():dd/MM HH:mm} · {sale.Items.Count} item(ns)"
                   + (_customer.Length > 0 ? " · " + _customer : string.Empty);
            TotalLabel = sale.TotalAmount.ToString("C", Culture);
            CancelledVisibility = sale.Status == SaleStatus.Cancelled
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        public int Id { get; }
        public string Number { get; }
        public string Meta { get; }
        public string TotalLabel { get; }
        public Visibility CancelledVisibility { get; }

        // Busca pelo número do cupom, pelo cliente ou pelo valor do total.
        public bool Matches(string term)
        {
            return Number.Contains(term, StringComparison.OrdinalIgnoreCase)
                   || _customer.Contains(term, StringComparison.CurrentCultureIgnoreCase)
                   || TotalLabel.Replace("R$", string.Empty).Replace('\u00A0', ' ').Trim()
                       .StartsWith(term.Replace("R$", string.Empty).Trim(), StringComparison.Ordinal);
        }
    }
}
