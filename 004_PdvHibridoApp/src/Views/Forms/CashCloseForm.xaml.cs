/*
 * Runs the cash-register closing screen. When the control loads, it fetches the register report,
 * shows it, stores the expected balance and enables closing. Editing any denomination count
 * recomputes the counted total and writes it into AmountBox, whose TextChanged handler refreshes
 * the surplus/shortage panel; AmountBox can also be typed by hand, and the last write wins.
 * Closing, by button or Ctrl+Enter, checks the user and the amount, asks for confirmation when
 * there is a difference, then calls the service and closes the parent form on success.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PdvHibrido.App.Dialogs;
using PdvHibrido.Core.Auth;
using PdvHibrido.Core.Operations;

namespace PdvHibrido.App.Views.Forms;

/// <summary>
/// Encerramento de caixa (frente de caixa): relatório do caixa, contagem da gaveta
/// por cédula/moeda (com total automático) e diferença (sobra/falta) calculada em tempo real.
/// </summary>
public partial class CashCloseForm : UserControl
{
    /// <summary>
    /// pt-BR formatting gives dates as dd/MM/yyyy and puts a comma in the amount written to
    /// AmountBox, so a total of 150.5 becomes "150,50".
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Face values from largest to smallest; one counting row is built per value, in this order.
    /// </summary>
    private static readonly decimal[] Values =
        [200m, 100m, 50m, 20m, 10m, 5m, 2m, 1m, 0.50m, 0.25m, 0.10m, 0.05m];

    private readonly ICashRegisterService _cash;
    private readonly AuthSession _session;
    private readonly int _registerId;
    private readonly List<Denomination> _denominations;
    /// <summary>
    /// Stays null until a report loads, including when the register is not found; while null, the
    /// difference panel stays hidden and closing skips the confirmation.
    /// </summary>
    private decimal? _expected;
    private bool _busy;

    public CashCloseForm(ICashRegisterService cash, AuthSession session, int registerId)
    {
        _cash      = cash;
        _session   = session;
        _registerId = registerId;
        InitializeComponent();

        _denominations = [.. Values.Select(v => new Denomination(v))];
        foreach (var d in _denominations)
            d.PropertyChanged += (_, _) => CountChanged(); // recalcula o total contado e o confere
        DenominationsList.ItemsSource = _denominations;

        // Carrega o relatório quando o diálogo abrir.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var report = await _cash.GetReportAsync(_registerId);
        LoadingText.Visibility = Visibility.Collapsed;
        // When no report is found, this method does not enable the close button and does not set
        // the expected balance, so closing stays blocked here.
        if (report is null)
        {
            ShowMessage("Caixa não encontrado.", false);
            return;
        }

        var reg = report.Register;
        TitleText.Text    = $"Fechamento do caixa #{reg.Id}";
        SubtitleText.Text = $"Operador: {report.OperatorName} · Aberto em {reg.OpenedAt.ToString("dd/MM/yyyy HH:mm", PtBr)} " +
                            $"(há {CashView.Duration(reg.OpenedAt, DateTimeOffset.Now)})";

        ReportPanel.Show(report);
        ReportPanel.Visibility = Visibility.Visible;

        // The expected balance is stored before UpdateDiff so that an amount counted while the
        // report was loading is checked at once.
        _expected = report.ExpectedBalance;
        ExpectedText.Text = CashReportPanel.Money(report.ExpectedBalance);
        CloseButton.IsEnabled = true;
        UpdateDiff();
        AmountBox.Focus();
    }

    private void AmountBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateDiff();

    private void CountChanged()
    {
        // Rows with an empty, non-numeric, zero or negative count add 0; for example, 3 × R$50
        // plus 2 × R$0.25 totals 150.50.
        var total = _denominations.Sum(d => d.Subtotal);
        CountTotalText.Text = "Total contado: " + CashReportPanel.Money(total);
        // Reflete o total da contagem no campo.
        AmountBox.Text = total.ToString("0.00", PtBr);
    }

    private void UpdateDiff()
    {
        // Hides the panel when the expected balance is unknown or the amount text is blank or
        // cannot be parsed, so a partly typed value shows no stale difference.
        if (_expected is not { } expected
            || !FormInputHelpers.TryParseDecimal(AmountBox.Text, out var counted)
            || string.IsNullOrWhiteSpace(AmountBox.Text))
        {
            DiffPanel.Visibility = Visibility.Collapsed;
            return;
        }

        // Rounded to cents; counted 150.50 against expected 152.00 gives -1.50, which shows as a
        // shortage of 1.50.
        var diff = decimal.Round(counted - expected, 2);
        DiffPanel.Visibility = Visibility.Visible;
        DiffTitle.Foreground = CashReportPanel.DiffBrush(diff);

        if (diff == 0m)
        {
            DiffTitle.Text = "Confere: sem diferença";
            DiffHint.Text  = "O dinheiro contado bate com o esperado.";
        }
        else if (diff < 0m)
        {
            DiffTitle.Text = "Falta " + CashReportPanel.Money(-diff);
            DiffHint.Text  = "Confira troco, sangrias não registradas e vendas lançadas em outra forma de pagamento.";
        }
        else
        {
            DiffTitle.Text = "Sobra " + CashReportPanel.Money(diff);
            DiffHint.Text  = "Confira se alguma venda em dinheiro foi lançada como cartão/PIX ou se faltou registrar um suprimento.";
        }
    }

    private void CountBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Selecting the whole text lets a new digit replace the old count instead of being
        // appended to it.
        if (sender is TextBox tb) tb.SelectAll();
    }

    private void ClearCountButton_Click(object sender, RoutedEventArgs e)
    {
        // Each row whose count was not already empty notifies its change, so the total drops to 0
        // and AmountBox becomes "0,00"; if every row is already empty, nothing fires.
        foreach (var d in _denominations) d.Count = string.Empty;
    }

    // Ctrl+Enter fecha de qualquer campo (o Enter normal fica no multilinha Observações).
    private async void Form_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The check on CloseButton.IsEnabled blocks the shortcut before the report has loaded and
        // while a close is running.
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control && CloseButton.IsEnabled)
        {
            // Marking the key as handled keeps Enter from reaching the focused control, so no line
            // break is added to the notes.
            e.Handled = true;
            await CloseCashAsync();
        }
    }

    private async void CloseButton_Click(object sender, RoutedEventArgs e) => await CloseCashAsync();

    private async Task CloseCashAsync()
    {
        // Stops a second close while the service call from the first is still pending.
        if (_busy) return;
        var userId = _session.CurrentUser?.Id ?? 0;
        if (userId <= 0)
        {
            ShowMessage("Usuário não autenticado.", false);
            return;
        }

        // Zero is accepted, since a drawer can close empty; a blank, unparseable or negative
        // amount is rejected.
        if (string.IsNullOrWhiteSpace(AmountBox.Text)
            || !FormInputHelpers.TryParseDecimal(AmountBox.Text, out var counted) || counted < 0m)
        {
            ShowMessage("Informe o dinheiro contado na gaveta.", false);
            AmountBox.Focus();
            return;
        }

        // Com diferença, confirma antes (a diferença fica registrada no fechamento).
        if (_expected is { } expected)
        {
            // Uses the same rounding as UpdateDiff, so the confirmation matches the difference
            // shown on screen.
            var diff = decimal.Round(counted - expected, 2);
            if (diff != 0m)
            {
                var label = diff < 0m ? "falta de " + CashReportPanel.Money(-diff) : "sobra de " + CashReportPanel.Money(diff);
                var extra = string.IsNullOrWhiteSpace(NotesBox.Text)
                    ? "\n\nDica: explique a diferença no campo Observações."
                    : string.Empty;
                // The dialog defaults to No, so pressing Enter on it cancels instead of closing
                // with a difference.
                var confirm = MessageBox.Show(Window.GetWindow(this),
                    $"O caixa vai fechar com {label}.\n\nContado: {CashReportPanel.Money(counted)}\nEsperado: {CashReportPanel.Money(expected)}{extra}\n\nConfirmar o fechamento?",
                    "Fechar caixa com diferença", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                if (confirm != MessageBoxResult.Yes) return;
            }
        }

        _busy = true;
        CloseButton.IsEnabled = false;
        try
        {
            // The notes are sent as typed, even when blank.
            var result = await _cash.CloseAsync(_registerId, userId, counted, NotesBox.Text);
            ShowMessage(result.Message, result.Success);
            if (result.Success)
                this.CloseParentFormAsSaved();
        }
        finally
        {
            // Runs even when the call fails or throws, so the button never stays disabled.
            _busy = false;
            CloseButton.IsEnabled = true;
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
        => Window.GetWindow(this)?.Close();

    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        MessageText.Foreground = (Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }

    /// <summary>Uma linha da contagem da gaveta (cédula/moeda + quantidade digitada).</summary>
    private sealed class Denomination(decimal value) : INotifyPropertyChanged
    {
        /// <summary>
        /// An empty string means no count was entered, and Subtotal reads it as 0.
        /// </summary>
        private string _count = string.Empty;

        public event PropertyChangedEventHandler? PropertyChanged;

        public decimal Value { get; } = value;
        /// <summary>
        /// Values of 1 or more show as whole reais, such as "R$ 200"; smaller coins are scaled by
        /// 100, so 0.25 shows as "25 centavos".
        /// </summary>
        public string Label { get; } = value >= 1m ? $"R$ {value:0}" : $"{value * 100m:0} centavos";

        public string Count
        {
            get => _count;
            set
            {
                // Returning early when the value has not changed suppresses notifications, and
                // with them the total recalculation.
                if (_count == value) return;
                _count = value;
                PropertyChanged?.Invoke(this, new(nameof(SubtotalLabel)));
                PropertyChanged?.Invoke(this, new(nameof(Count)));
            }
        }

        /// <summary>
        /// Parses with the current culture; for the R$50 row, "3" gives 150, while "abc", "0" or
        /// "-2" give 0.
        /// </summary>
        public decimal Subtotal
            => int.TryParse(_count, NumberStyles.Integer, CultureInfo.CurrentCulture, out var n) && n > 0 ? n * Value : 0m;

        /// <summary>
        /// Left blank for a zero subtotal, so rows without a count show no amount.
        /// </summary>
        public string SubtotalLabel => Subtotal == 0m ? string.Empty : Subtotal.ToString("C", PtBr);
    }
}
