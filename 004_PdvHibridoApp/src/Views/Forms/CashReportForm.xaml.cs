using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PdvHibrido.App.Printing;
using PdvHibrido.Core.Operations;
using PdvHibrido.Core.Printing;

namespace PdvHibrido.App.Views.Forms;

/// <summary>
/// Relatório completo de um caixa (<c>Forms/CashReportForm.xaml</c>): parcial com o caixa aberto ou
/// fechamento já conferido. Impressão pelo <see cref="ReceiptPrinter"/>. Se o caixa não for
/// encontrado, mostra a mensagem e bloqueia a impressão.
/// </summary>
public partial class CashReportForm : UserControl
{
    /// <summary>
    /// Dates and currency are always formatted as pt-BR, whatever the machine's culture is.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    private readonly ICashRegisterService _cash;
    private readonly ReceiptPrinter _printer;
    private readonly int _cashId;
    private readonly bool _printOnLoad;
    private CashReport? _report;
    private bool _busy;

    /// <param name="printOnLoad">
    /// Quando verdadeiro, já imprime o relatório ao abrir. Se a impressão falhar, o formulário
    /// continua aberto, com a mensagem de erro e o botão <b>Imprimir</b> liberado.
    /// </param>
    public CashReportForm(ICashRegisterService cash, ReceiptPrinter printer, int cashId, bool printOnLoad = false)
    {
        _cash = cash;
        _printer = printer;
        _cashId = cashId;
        _printOnLoad = printOnLoad;
        InitializeComponent();
        // The report is fetched only once the control is loaded. This is an async void handler, so
        // an exception from the service is not caught here.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // A null result means the register was not found. The form then shows only the message,
        // and both previews stay disabled because they are only enabled further down.
        _report = await _cash.GetReportAsync(_cashId);
        LoadingText.Visibility = Visibility.Collapsed;
        if (_report is null)
        {
            ShowMessage("Caixa não encontrado.", false);
            PrintButton.IsEnabled = false;
            return;
        }

        var register = _report.Register;
        TitleText.Text = _report.IsClosed
            ? $"Fechamento do caixa #{register.Id}"
            : $"Relatório parcial do caixa #{register.Id}";
        // For a closed register the duration runs up to the closing time. For an open one it runs
        // up to now, so the subtitle is a snapshot taken at load time and does not refresh.
        SubtitleText.Text = $"Operador: {_report.OperatorName} · Aberto em {register.OpenedAt.ToString("dd/MM/yyyy HH:mm", PtBr)}"
                            + (register.ClosedAt is { } closedAt
                                ? $" · Fechado em {closedAt.ToString("dd/MM/yyyy HH:mm", PtBr)} ({CashView.Duration(register.OpenedAt, closedAt)})"
                                : $" · Aberto há {CashView.Duration(register.OpenedAt, DateTimeOffset.Now)} (valores até agora)");
        ReportPanel.Show(_report);
        ReportPanel.Visibility = Visibility.Visible;
        PreviewA4Button.IsEnabled = true;
        PreviewReceiptButton.IsEnabled = true;
        PrintButton.Focus();

        // Printing starts only after the panel is filled. A failure leaves the form open with the
        // message showing, and the button is re-enabled by PrintAsync.
        if (_printOnLoad)
        {
            await PrintAsync();
        }
    }

    /// <summary>Botão "Imprimir": envia o relatório para a impressora.</summary>
    private async void PrintButton_Click(object sender, RoutedEventArgs e) => await PrintAsync();

    /// <summary>"Visualizar A4": abre o documento do relatório de caixa em A4 retrato.</summary>
    private void PreviewA4Button_Click(object sender, RoutedEventArgs e)
    {
        if (_report is null)
        {
            return;
        }
        // The report is copied into a local so the Build callback keeps a fixed reference.
        var report = _report;
        ReportPreviewWindow.ShowDocument(
            this,
            CashReportDocument.Title(report),
            CashReportDocument.Subtitle(report),
            (page, padding) => CashReportDocument.Build(report, page, padding),
            landscapeA4: false);
    }

    /// <summary>
    /// "Visualizar térmica": a mesma bobina da impressão, montada pelo mesmo
    /// <see cref="ReceiptPrinter.BuildCashReportAsync"/>.
    /// </summary>
    private async void PreviewReceiptButton_Click(object sender, RoutedEventArgs e)
    {
        if (_report is null)
        {
            return;
        }
        // Any exception from building the receipt lines becomes a message on screen, so it cannot
        // escape the async void handler.
        try
        {
            var (lines, settings) = await _printer.BuildCashReportAsync(_report);
            ReportPreviewWindow.ShowReceipt(
                this,
                CashReportDocument.Title(_report),
                $"Bobina {settings.PaperWidthMm} mm · {settings.Columns} colunas",
                lines,
                settings);
        }
        catch (Exception ex)
        {
            ShowMessage("Não foi possível montar a visualização: " + ex.Message, false);
        }
    }

    private async Task PrintAsync()
    {
        // The _busy flag makes repeated clicks, Ctrl+P or printOnLoad while a print is running do
        // nothing, instead of sending the report twice.
        if (_busy || _report is null)
        {
            return;
        }
        _busy = true;
        PrintButton.IsEnabled = false;
        ShowMessage("Enviando para a impressora...", true);
        try
        {
            var result = await _printer.PrintCashReportAsync(_report);
            ShowMessage(result.Success ? "Relatório enviado para a impressora." : result.Message, result.Success);
        }
        finally
        {
            _busy = false;
            PrintButton.IsEnabled = true;
        }
    }

    private async void Form_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+P imprime este relatório.
        if (e.Key == Key.P && Keyboard.Modifiers == ModifierKeys.Control)
        {
            // Handled is set before the await so that Ctrl+P does not reach other handlers.
            e.Handled = true;
            await PrintAsync();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Window.GetWindow(this)?.Close();
    }

    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        MessageText.Foreground = (System.Windows.Media.Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }
}
