/*
 * Runs the payment step of a point-of-sale sale. It takes the cart, payments and services from a
 * shared context, computes the total from the cart and the discount box, and records payment lines
 * into that context. Payment methods that the active card terminal handles are charged through the
 * terminal, shown in an overlay with waiting, failure, retry, manual entry and cancel states.
 * Approved terminal lines keep a log id, so removing one can offer a refund and finalizing can
 * link the logs to the new sale. After a successful checkout it may emit the NFC-e, clears the
 * context, and either closes or shows a change overlay whose print behaviour follows the receipt
 * print mode. The flags _busy, _terminalBusy and _printingReceipt block repeated actions while an
 * awaited call is running.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PdvHibrido.App.Dialogs;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Integrations;
using PdvHibrido.Core.Operations;
using PdvHibrido.Core.Printing;
using Serilog;

namespace PdvHibrido.App.Views.Forms;

/// <summary>
/// Tela de pagamento do PDV: escolha do cliente, desconto, pagamentos (formas + atalhos F1-F8)
/// e finalizacao da venda. O carrinho fica no contexto, fora da janela.
/// </summary>
public partial class PosCheckoutForm : UserControl
{
    /// <summary>
    /// Only the first eight active methods get an F-key label, because the key handler maps F1..F8
    /// to positions 0..7 of _methods; any later method can only be chosen by clicking its tile.
    /// </summary>
    public const int MaxShortcuts = 8;

    /// <summary>
    /// Cobranca aguardando retentativa ou tratamento (negativa) na maquininha.
    /// </summary>
    private sealed record PendingCharge(
        PaymentMethodOption Option,
        TerminalCardType CardType,
        decimal Amount,
        int Installments);

    /// <summary>
    /// Holds the cart, the payment list, the services and the override flags; this form reads and
    /// changes them in place, so lanced payments stay in the context after this screen closes.
    /// </summary>
    private readonly PosCheckoutContext _ctx;
    /// <summary>
    /// Active methods paired with their tiles in load order; the position in this list is the F-key
    /// slot, and SelectMethod walks it to restyle every tile.
    /// </summary>
    private readonly List<(PaymentMethodOption Option, Button Button)> _methods = new();
    /// <summary>
    /// Stays null until a method is chosen; AddPayment refuses to add a line while it is null.
    /// </summary>
    private PaymentMethodOption? _selected;
    /// <summary>
    /// Null means the request goes out with no CustomerId.
    /// </summary>
    private Customer? _customer;
    /// <summary>
    /// Set while the finalize call is awaited, so a second F10 or Enter during that time is
    /// ignored.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Null when no terminal is active or loading it failed; TerminalCardFor then returns null for
    /// every method, so all payments become manual lines.
    /// </summary>
    private CardTerminalInfo? _terminalInfo;
    /// <summary>
    /// Created for each charge and disposed in that charge's finally block, so it is non-null only
    /// while a charge is awaited; TerminalCancel_Click checks this.
    /// </summary>
    private CancellationTokenSource? _terminalCancel;
    /// <summary>
    /// Set by the cancel button so the next failure screen reads as a cancellation instead of a
    /// decline; ShowTerminalFailure clears it after reading it.
    /// </summary>
    private bool _cancelledByOperator;
    /// <summary>
    /// True during a terminal charge or refund; it blocks a new charge, Esc/back, and closing the
    /// window.
    /// </summary>
    private bool _terminalBusy;
    /// <summary>
    /// Kept after a failed charge so Retry and manual entry reuse the same method, amount and
    /// installments; cleared on approval, on back, and on manual entry.
    /// </summary>
    private PendingCharge? _pendingCharge;

    // Comprovante automatico da venda finalizada (overlay de troco/fiscal).
    private int? _soldSaleId;
    /// <summary>
    /// True only in Ask mode, where Enter prints and the print button is the primary, focused one.
    /// </summary>
    private bool _printByDefault;
    /// <summary>
    /// While true, overlay keys and a second print click do nothing.
    /// </summary>
    private bool _printingReceipt;

    /// <summary>
    /// Setup that needs the data runs in the Loaded handler, because the amount box handlers and
    /// PrefillRemaining do nothing until IsLoaded is true.
    /// </summary>
    public PosCheckoutForm(PosCheckoutContext ctx)
    {
        _ctx = ctx;
        InitializeComponent();

        ShortcutsText.Text =
            "F1 a F8  forma de pagamento\n" +
            "Enter  lancar valor / finalizar\n" +
            "F9  remover pagamento\n" +
            "F10  finalizar venda\n" +
            "F11  buscar cliente\n" +
            "Esc  voltar ao PDV";

        // Any edit to the discount drops a manager override granted earlier, so a changed discount
        // must be authorized again at finalize; the total and the prefilled amount follow the new
        // value.
        DiscountBox.TextChanged += (_, _) =>
        {
            _ctx.DiscountOverrideGranted = false;
            RefreshTotals();
            PrefillRemaining();
        };

        // Loading runs in order: customers, methods, then terminal. The first method is selected
        // only at the end, after terminal info is known, so the installment panel gets the right
        // visibility for it.
        Loaded += async (_, _) =>
        {
            // When the text changes, this raises the TextChanged handler above, which also clears
            // DiscountOverrideGranted.
            DiscountBox.Text = _ctx.InitialDiscountAmount.ToString(CultureInfo.CurrentCulture);
            await LoadCustomersAsync();
            await LoadMethodsAsync();
            await LoadTerminalAsync();
            // The Closing hook lets this form veto closing while the terminal is busy or while
            // terminal-approved payments are still unfinalized.
            var window = Window.GetWindow(this);
            if (window is not null)
            {
                window.Closing += Window_Closing;
            }

            RefreshPaymentsList();
            RefreshTotals();
            // With no active methods nothing is selected, and AddPayment will ask for a method.
            if (_methods.Count > 0)
            {
                SelectMethod(_methods[0].Option);
            }
        };
    }

    // ------------------------------------------------------------------ calculo

    private decimal Total
    {
        // A negative discount counts as zero and the total never goes below zero; for example, a
        // subtotal of 100 with a discount of 120 gives 0.
        get
        {
            var subtotal = _ctx.Cart.Sum(x => x.LineTotal);
            FormInputHelpers.TryParseDecimal(DiscountBox.Text, out var discount);
            return Math.Max(0m, subtotal - Math.Max(0m, discount));
        }
    }

    /// <summary>
    /// Includes any cash overpayment, so Paid can be larger than Total.
    /// </summary>
    private decimal Paid => _ctx.Payments.Sum(x => x.Amount);

    /// <summary>
    /// Clamped at zero so an overpayment shows as no remaining balance, not a negative one; for
    /// example, Total 24.60 and Paid 30 give 0.
    /// </summary>
    private decimal Remaining => Math.Max(0m, Total - Paid);

    // ------------------------------------------------------------------ carga

    private async Task LoadCustomersAsync()
    {
        // Default choice order: the preselected id if it is in the list, then the customer with
        // Codigo 1, then the first customer, else null.
        var customers = await _ctx.Customers.ListAsync(null, true);
        var preselected = _ctx.PreselectedCustomerId is { } pre
            ? customers.FirstOrDefault(c => c.Id == pre)
            : null;
        var defaultCustomer = preselected
            ?? customers.FirstOrDefault(c => c.Codigo == 1)
            ?? customers.FirstOrDefault();
        await SetCustomerAsync(defaultCustomer);
    }

    /// <summary>
    /// The credit line is hidden first so that no stale balance from the previous customer stays on
    /// screen; null and consumidor-final customers skip the credit lookup.
    /// </summary>
    private async Task SetCustomerAsync(Customer? customer)
    {
        _customer = customer;
        CustomerNameText.Text = customer is null ? "Selecione o cliente" : customer.DisplayName;
        CustomerCreditText.Visibility = Visibility.Collapsed;
        if (customer is null || customer.IsConsumidorFinal)
        {
            return;
        }

        var status = await _ctx.Customers.GetCreditStatusAsync(customer.Id);
        // O usuario pode ter trocado de cliente enquanto o status era consultado.
        if (_customer?.Id != customer.Id)
        {
            return;
        }

        // Saldo do fiado e limite: o operador ve quanto o cliente ainda pode pegar (ou se ja estourou).
        var culture = CultureInfo.CurrentCulture;
        // Without a registered limit only the owed amount is shown, since "available" has no
        // meaning there.
        var balance = status.CreditLimit > 0m
            ? $"Fiado: deve {status.OpenAmount.ToString("C", culture)} · limite {status.CreditLimit.ToString("C", culture)} · disponivel {status.Available.ToString("C", culture)}"
            : $"Fiado: deve {status.OpenAmount.ToString("C", culture)} · sem limite de credito cadastrado";
        if (status.OverdueAmount > 0m)
        {
            balance += "\nVencido: " + status.OverdueAmount.ToString("C", culture);
        }

        // Shown in the danger colour when anything is overdue, when no limit is registered, or
        // when nothing is available; for example, limit 500 with 500 owed leaves 0 available and
        // turns it red.
        var overLimit = status.OverdueAmount > 0m || status.CreditLimit <= 0m || status.Available <= 0m;
        CustomerCreditText.Text = balance;
        CustomerCreditText.Foreground = (Brush)FindResource(overLimit ? "Danger" : "TextMuted");
        CustomerCreditText.Visibility = Visibility.Visible;
    }

    private async void CustomerButton_Click(object sender, RoutedEventArgs e)
        => await PickCustomerAsync();

    private async Task PickCustomerAsync()
    {
        // The picker leaves out consumidor final; if it returns null the current customer is kept,
        // and focus goes back to the amount box either way.
        var picked = CustomerPickerForm.Pick(this, _ctx.Customers, excludeConsumidorFinal: true);
        if (picked is not null)
        {
            await SetCustomerAsync(picked);
        }

        PaymentAmountBox.Focus();
        PaymentAmountBox.SelectAll();
    }

    private async Task LoadMethodsAsync()
    {
        // Tiles are rebuilt from scratch, so calling this again replaces both _methods and the
        // panel contents.
        var methods = await _ctx.PaymentMethods.ListAsync(activeOnly: true);
        _methods.Clear();
        var buttons = new List<Button>();
        for (var i = 0; i < methods.Count; i++)
        {
            var option = methods[i];
            var shortcut = i < MaxShortcuts ? $"F{i + 1}" : string.Empty;
            var button = BuildTile(option, shortcut);
            _methods.Add((option, button));
            buttons.Add(button);
        }

        MethodsPanel.ItemsSource = buttons;
        if (methods.Count == 0)
        {
            ShowMessage("Nenhuma forma de pagamento ativa. Cadastre em Formas de pagamento.", false);
        }
    }

    /// <summary>
    /// Two-row layout with the shortcut label above the name. The fee tooltip appears only when the
    /// method allows a fee and the fee is positive.
    /// </summary>
    private Button BuildTile(PaymentMethodOption option, string shortcut)
    {
        var content = new Grid();
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var shortcutText = new TextBlock
        {
            Text = shortcut,
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Foreground = (Brush)FindResource("Accent"),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        var nameText = new TextBlock
        {
            Text = option.Name,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Left,
            Margin = new Thickness(0, 2, 0, 0),
            Foreground = (Brush)FindResource("TextPrimary")
        };
        Grid.SetRow(nameText, 1);
        content.Children.Add(shortcutText);
        content.Children.Add(nameText);

        // Focusable is false so a click on a tile does not pull keyboard focus away from the
        // amount box.
        var button = new Button
        {
            Style = (Style)FindResource("SecondaryButton"),
            Content = content,
            Height = 62,
            Margin = new Thickness(0, 0, 8, 8),
            Padding = new Thickness(12, 6, 12, 6),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            ToolTip = option.AllowsFee && option.FeePercent > 0m
                ? "Taxa " + option.FeePercent.ToString("0.##", CultureInfo.CurrentCulture) + "%"
                : null,
            Focusable = false
        };
        // Each lambda captures its own option, so a tile always selects the method it was built
        // for.
        button.Click += (_, _) => SelectMethod(option);
        return button;
    }

    /// <summary>
    /// Matches by Id and restyles all tiles, so exactly one tile looks selected after each call.
    /// </summary>
    private void SelectMethod(PaymentMethodOption option)
    {
        _selected = option;

        var accentBrush = (Brush)FindResource("Accent");
        var selectedBackground = (Brush)FindResource("SecondaryBg");
        var normalBorder = (Brush)FindResource("FieldBorder");
        var normalBackground = (Brush)FindResource("CardBg");
        foreach (var (methodOption, button) in _methods)
        {
            var isSelected = methodOption.Id == option.Id;
            button.BorderBrush = isSelected ? accentBrush : normalBorder;
            button.Background = isSelected ? selectedBackground : normalBackground;
            button.BorderThickness = new Thickness(isSelected ? 2 : 1);
        }

        // Cash gets its own label and the quick-cash helper, because only cash may exceed the
        // remaining amount.
        var isCash = option.Kind == PaymentMethod.Cash;
        AmountLabel.Text = isCash ? "Valor recebido em dinheiro" : "Valor";
        CashHelperPanel.Visibility = isCash ? Visibility.Visible : Visibility.Collapsed;

        // O seletor de parcelas so aparece quando a forma (credito) e cobrada na maquininha.
        InstallmentsPanel.Visibility = TerminalCardFor(option) == TerminalCardType.Credit
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Resetting to the first entry (1x) when the panel hides means a later credit selection
        // starts at 1x, not at a stale count.
        if (InstallmentsPanel.Visibility != Visibility.Visible)
        {
            InstallmentsBox.SelectedIndex = 0;
        }

        // The amount box is refilled with the remaining balance each time the method changes.
        PrefillRemaining();
        // On-account sales need an identified customer, so the picker opens when there is none or
        // only consumidor final. BeginInvoke runs it after the current click or key handler has
        // finished, and the IsLoaded check keeps it from opening during loading.
        if (option.Kind == PaymentMethod.OnAccount && IsLoaded && (_customer is null || _customer.IsConsumidorFinal))
        {
            Dispatcher.BeginInvoke(async () => await PickCustomerAsync());
        }
    }

    /// <summary>
    /// False while no method is selected.
    /// </summary>
    private bool IsCashSelected => _selected?.Kind == PaymentMethod.Cash;

    /// <summary>
    /// Sugestoes de nota para o cliente entregar (ex.: total 24,60 -> 25, 30, 50, 100): valores
    /// arredondados e as notas acima do restante, no maximo quatro.
    /// </summary>
    private static IEnumerable<decimal> CashSuggestions(decimal remaining)
    {
        // The SortedSet removes duplicates and keeps values ascending. For example, with 20
        // remaining the round-ups give 20, 20, 20, 50 and 100, and the notes above 20 add 50, 100
        // and 200, giving {20, 50, 100, 200}. The strict filter then drops 20, leaving 50, 100 and
        // 200.
        var round = new SortedSet<decimal>();
        foreach (var step in new[] { 1m, 5m, 10m, 50m, 100m })
        {
            round.Add(Math.Ceiling(remaining / step) * step);
        }

        foreach (var note in new[] { 2m, 5m, 10m, 20m, 50m, 100m, 200m })
        {
            if (note > remaining)
            {
                round.Add(note);
            }
        }

        // Values equal to the remaining amount are dropped because the "Exato" button already
        // covers them.
        return round.Where(v => v > remaining).Take(4);
    }

    /// <summary>
    /// With nothing remaining the panel is emptied; otherwise "Exato" comes first, followed by at
    /// most four suggestions.
    /// </summary>
    private void RefreshQuickCash()
    {
        var remaining = Remaining;
        var buttons = new List<Button>();
        if (remaining > 0m)
        {
            buttons.Add(BuildQuickCashButton("Exato", remaining));
            buttons.AddRange(CashSuggestions(remaining)
                .Select(v => BuildQuickCashButton(v.ToString("C0", CultureInfo.CurrentCulture), v)));
        }

        QuickCashPanel.ItemsSource = buttons;
    }

    /// <summary>
    /// Clicking a button writes the value and adds the payment at once, so validation happens in
    /// AddPayment; with a non-cash method, a value above the remaining balance is rejected there.
    /// </summary>
    private Button BuildQuickCashButton(string label, decimal value)
    {
        var button = new Button
        {
            Style = (Style)FindResource("SecondaryButton"),
            Content = label,
            MinWidth = 64,
            MinHeight = 36,
            Padding = new Thickness(10, 2, 10, 2),
            Margin = new Thickness(0, 0, 6, 0),
            Focusable = false,
            ToolTip = "Cliente entregou " + value.ToString("C", CultureInfo.CurrentCulture)
        };
        button.Click += (_, _) =>
        {
            PaymentAmountBox.Text = value.ToString("0.00", CultureInfo.CurrentCulture);
            AddPayment();
        };
        return button;
    }

    /// <summary>
    /// Returns early before the control is loaded. The change preview appears only for cash, only
    /// while something remains, and only for a positive difference; for example, 30 typed against
    /// 24.60 remaining shows 5.40.
    /// </summary>
    private void PaymentAmountBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!IsLoaded)
        {
            return;
        }

        FormInputHelpers.TryParseDecimal(PaymentAmountBox.Text, out var amount);
        RefreshInstallmentsHint(amount);
        var change = decimal.Round(amount - Remaining, 2);
        ChangePreviewText.Text = IsCashSelected && Remaining > 0m && change > 0m
            ? "Troco: " + change.ToString("C", CultureInfo.CurrentCulture)
            : string.Empty;
    }

    /// <summary>
    /// Refreshes the quick-cash buttons and writes the remaining amount with two decimals; it is
    /// selected so that typing replaces it.
    /// </summary>
    private void PrefillRemaining()
    {
        if (!IsLoaded)
        {
            return;
        }

        RefreshQuickCash();
        PaymentAmountBox.Text = Remaining.ToString("0.00", CultureInfo.CurrentCulture);
        PaymentAmountBox.Focus();
        PaymentAmountBox.SelectAll();
    }

    // ------------------------------------------------------------------ teclado

    private void Form_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Funcional mesmo com ALT segurado (ex.: ALT+F10): o WPF entrega F10/F11 como
        // SystemKey nesse caso, e sem tratar aqui eles caiam no menu de sistema do Windows.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        // Com a tela da maquininha aberta, as teclas operam o proprio overlay.
        if (TerminalOverlay.Visibility == Visibility.Visible)
        {
            // Keys are checked in a fixed order: terminal overlay, installment +/-, change
            // overlay, F1-F8, then the rest. In the terminal overlay, Enter retries only when
            // Retry is shown. Esc goes back only when idle, and while busy it cancels only when
            // cancelling is offered.
            if (!_terminalBusy && key == Key.Enter && TerminalRetryButton.Visibility == Visibility.Visible)
            {
                TerminalRetry_Click(this, new RoutedEventArgs());
            }
            else if (!_terminalBusy && key == Key.Escape)
            {
                // Esc volta ao pagamento.
                TerminalBack_Click(this, new RoutedEventArgs());
            }
            else if (_terminalBusy && key == Key.Escape && TerminalCancelButton.Visibility == Visibility.Visible)
            {
                TerminalCancel_Click(this, new RoutedEventArgs());
            }

            // Every other key is swallowed so that input cannot reach the hidden checkout panel.
            e.Handled = true;
            return;
        }

        // +/- ajustam o numero de parcelas (credito na maquininha) antes do manuseio geral das teclas.
        var installmentsOpen = InstallmentsPanel.Visibility == Visibility.Visible
            && key is Key.Add or Key.OemPlus or Key.Subtract or Key.OemMinus;
        // Plus and minus are taken for installments only while the panel is visible; otherwise
        // they fall through to normal typing.
        if (installmentsOpen)
        {
            var direction = key is Key.Add or Key.OemPlus ? 1 : -1;
            // Clamped to the list bounds; for example, minus at 1x stays at 1x.
            InstallmentsBox.SelectedIndex = Math.Clamp(InstallmentsBox.SelectedIndex + direction, 0, InstallmentsBox.Items.Count - 1);
            FormInputHelpers.TryParseDecimal(PaymentAmountBox.Text, out var amount);
            RefreshInstallmentsHint(amount);
            e.Handled = true;
            return;
        }

        // P (ou Enter, quando o cupom e a acao sugerida) imprime; Enter/Esc/Espaco/F10/F12
        // fecham a mensagem e voltam ao PDV.
        if (ChangeOverlay.Visibility == Visibility.Visible)
        {
            // The print shortcut works only when the print button is shown, and nothing happens
            // while a print is running.
            var canPrint = OverlayPrintButton.Visibility == Visibility.Visible;
            if (!_printingReceipt)
            {
                if (canPrint && (key == Key.P || (key == Key.Enter && _printByDefault)))
                {
                    OverlayPrint_Click(this, new RoutedEventArgs());
                }
                else if (key is Key.Enter or Key.Escape or Key.Space or Key.F10 or Key.F12)
                {
                    // Any of these keys closes the hosting form as saved, since the sale is
                    // already recorded.
                    this.CloseParentFormAsSaved();
                }
            }
            e.Handled = true;
            return;
        }

        // The slot is the offset from F1, which depends on F1..F8 being consecutive enum values.
        // Keys with no method in their slot are still marked handled.
        if (key >= Key.F1 && key <= Key.F8)
        {
            var slot = key - Key.F1;
            if (slot < _methods.Count)
            {
                SelectMethod(_methods[slot].Option);
            }

            e.Handled = true;
            return;
        }

        switch (key)
        {
            case Key.F9:
                // A null selection makes RemovePayment a no-op.
                RemovePayment(PaymentsList.SelectedItem as PaymentRow);
                e.Handled = true;
                break;
            case Key.F11:
                e.Handled = true;
                // Started without awaiting, so the key handler returns at once.
                _ = PickCustomerAsync();
                break;
            case Key.F10:
            case Key.F12:
                // F12 behaves the same as F10.
                FinalizeButton_Click(sender, e);
                e.Handled = true;
                break;
            case Key.Enter:
                // No campo de desconto, Enter confirma o desconto e volta o foco para o
                // pagamento (sem lancar um pagamento por engano).
                if (ReferenceEquals(Keyboard.FocusedElement, DiscountBox))
                {
                    PrefillRemaining();
                    e.Handled = true;
                    break;
                }

                OnEnter();
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// A positive amount with a balance left adds a payment. With nothing left, Enter finalizes. An
    /// empty or zero amount while a balance remains does nothing.
    /// </summary>
    private void OnEnter()
    {
        FormInputHelpers.TryParseDecimal(PaymentAmountBox.Text, out var amount);
        if (amount > 0m && Remaining > 0m)
        {
            AddPayment();
            return;
        }

        if (Remaining <= 0m)
        {
            FinalizeButton_Click(this, new RoutedEventArgs());
        }
    }

    private void AddPayment_Click(object sender, RoutedEventArgs e) => AddPayment();

    /// <summary>
    /// Checks run in order: method chosen, a valid positive amount, then the overpayment rule.
    /// </summary>
    private void AddPayment()
    {
        if (_selected is null)
        {
            ShowMessage("Escolha a forma de pagamento (F1 a F8).", false);
            return;
        }

        if (!FormInputHelpers.TryParseDecimal(PaymentAmountBox.Text, out var amount) ||
            amount <= 0m)
        {
            ShowMessage("Valor de pagamento invalido.", false);
            return;
        }

        // Rounded to cents before it is compared with the remaining balance.
        amount = decimal.Round(amount, 2);

        // Troco so faz sentido em dinheiro.
        if (_selected.Kind != PaymentMethod.Cash && amount > Remaining + 0.001m)
        {
            // The 0.001 tolerance lets an exact match through despite decimal noise; for example,
            // 10.00 against 10.00 remaining passes, but 10.01 with a card method is rejected. A
            // cash overpayment becomes change at finalize.
            ShowMessage("Somente dinheiro pode passar do total (gera troco).", false);
            return;
        }

        // Se a forma e cobrada na maquininha integrada, a cobranca passa pelo terminal.
        if (TerminalCardFor(_selected) is { } cardType)
        {
            // So o credito parcela.
            var installments = cardType == TerminalCardType.Credit ? SelectedInstallments : 1;
            // The terminal path runs without being awaited, and the payment line is added only
            // after approval inside ChargeOnTerminalAsync.
            _ = ChargeOnTerminalAsync(new PendingCharge(_selected, cardType, amount, installments));
            return;
        }

        AddPaymentLine(_selected, amount, null);
    }

    /// <summary>
    /// With installments the line name gets a suffix, for example "Credito 3x". A null approved
    /// result leaves no external reference and no log id, so removing the line later will not offer
    /// a terminal refund.
    /// </summary>
    private void AddPaymentLine(PaymentMethodOption option, decimal amount, TerminalResult? approved, int installments = 1)
    {
        _ctx.Payments.Add(new PaymentLine
        {
            PaymentMethodId = option.Id,
            Method = option.Kind,
            MethodName = installments > 1 ? $"{option.Name} {installments}x" : option.Name,
            Amount = amount,
            ExternalReference = approved?.ExternalReference,
            TerminalLogId = approved?.LogId
        });
        // A successful add hides the previous error or notice.
        MessageText.Visibility = Visibility.Collapsed;
        RefreshPaymentsList();
        RefreshTotals();
        if (Remaining > 0m)
        {
            // While a balance remains, the amount box is refilled with it; otherwise the box shows
            // 0 and focus moves to the finalize button.
            PrefillRemaining();
        }
        else
        {
            RefreshQuickCash();
            PaymentAmountBox.Text = "0";
            FinalizeButton.Focus();
        }
    }

    private void RemovePayment_Click(object sender, RoutedEventArgs e)
        => RemovePayment(PaymentsList.SelectedItem as PaymentRow);

    /// <summary>
    /// Index is the row's position when the list was built; the bounds check stops a stale row from
    /// removing the wrong payment or throwing.
    /// </summary>
    private async void RemovePayment(PaymentRow? row)
    {
        if (row is null || row.Index >= _ctx.Payments.Count)
        {
            return;
        }

        var payment = _ctx.Payments[row.Index];

        // Pagamento aprovado na maquininha: avisa que tambem existe o estorno de verdade.
        if (payment.TerminalLogId is not null && !await ConfirmRemoveTerminalPaymentAsync(payment))
        {
            // For a terminal-approved line, the dialog may refund it first; declining or a failed
            // refund keeps the payment.
            return;
        }

        _ctx.Payments.RemoveAt(row.Index);
        RefreshPaymentsList();
        RefreshTotals();
        PrefillRemaining();
    }

    // ------------------------------------------------------------------ maquininha de cartao

    private TerminalCardType? TerminalCardFor(PaymentMethodOption option)
        => _terminalInfo is null || option is null ? null : _terminalInfo.CardTypeFor(option.Kind);

    /// <summary>
    /// Index 0 means 1x; a missing selection (-1) also gives 1.
    /// </summary>
    private int SelectedInstallments => Math.Max(1, InstallmentsBox.SelectedIndex + 1);

    /// <summary>
    /// With no active terminal it returns before showing the badge or filling the installment list,
    /// so card methods stay manual.
    /// </summary>
    private async Task LoadTerminalAsync()
    {
        try
        {
            _terminalInfo = await _ctx.Terminal.GetActiveAsync();
            if (_terminalInfo is null)
            {
                return;
            }

            TerminalBadgeText.Text = _terminalInfo.Badge;
            TerminalBadge.Visibility = Visibility.Visible;
            ShortcutsText.Text += (_terminalInfo.AllowsPix ? "\nCartao e Pix  cobrados na maquininha" : "\nCartao  cobrado direto na maquininha") + "\n+ / -  parcelas no credito";

            // Parcelas de 1 a 12x.
            InstallmentsBox.ItemsSource = Enumerable.Range(1, TerminalRules.MaxInstallments)
                .Select(n => n == 1 ? "1x (a vista)" : $"{n}x")
                .ToList();
            // Starts at 1x, and any change to the selection recomputes the installment hint.
            InstallmentsBox.SelectedIndex = 0;
            InstallmentsBox.SelectionChanged += (_, _) =>
            {
                FormInputHelpers.TryParseDecimal(PaymentAmountBox.Text, out var value);
                RefreshInstallmentsHint(value);
            };

            // Re-applies the current method so its installment panel can appear now that terminal
            // info is known.
            if (_selected is not null)
            {
                SelectMethod(_selected);
            }
        }
        catch (Exception ex)
        {
            // Nao bloqueia a venda: sem maquininha so caem os lancamentos manuais.
            _terminalInfo = null;
            // The error text is shown, but the sale can go on.
            ShowMessage("Maquininha indisponivel: " + ex.Message + ". Os cartoes serao lancados manualmente.", false);
        }
    }

    private void RefreshInstallmentsHint(decimal amount)
    {
        // Skipped while the installment panel is hidden, and cleared for a zero or unreadable
        // amount.
        if (InstallmentsPanel.Visibility != Visibility.Visible)
        {
            return;
        }

        if (amount <= 0m)
        {
            InstallmentsHint.Text = string.Empty;
            return;
        }

        // It uses the same TerminalRules.Validate as the charge, so the hint shows the problem a
        // charge would hit. Otherwise it shows the per-installment value; for example, 100 in 3x
        // shows 33.33 each.
        var installments = SelectedInstallments;
        var problem = TerminalRules.Validate(new TerminalChargeRequest
        {
            Amount = amount,
            CardType = TerminalCardType.Credit,
            Installments = installments
        });
        InstallmentsHint.Text = problem ?? (installments <= 1
            ? "Credito a vista"
            : $"{installments}x de {(amount / installments).ToString("C", CultureInfo.CurrentCulture)}");
        InstallmentsHint.Foreground = (Brush)FindResource(problem is null ? "TextMuted" : "Danger");
    }

    /// <summary>
    /// A second charge started while one is in progress is ignored.
    /// </summary>
    private async Task ChargeOnTerminalAsync(PendingCharge charge)
    {
        if (_terminalBusy)
        {
            return;
        }

        // Stored before validation so the manual-entry button still has the charge when validation
        // fails.
        _pendingCharge = charge;
        var modality = TerminalRules.Label(charge.CardType) + (charge.Installments > 1 ? $" em {charge.Installments}x" : string.Empty);
        var request = new TerminalChargeRequest
        {
            Amount = charge.Amount,
            CardType = charge.CardType,
            Installments = charge.Installments,
            UserId = _ctx.Session.CurrentUser?.Id
        };

        // A validation failure shows no Retry, because the same request would fail again.
        var problem = TerminalRules.Validate(request);
        if (problem is not null)
        {
            ShowTerminalFailure(charge.Amount, problem, canRetry: false);
            return;
        }

        // The busy flag and the token source are set together; the finally block below undoes both
        // on every path.
        _terminalBusy = true;
        _terminalCancel = new CancellationTokenSource();
        ShowTerminalWaiting(
            title: "Siga as instrucoes na maquininha",
            amount: charge.Amount,
            detail: charge.CardType == TerminalCardType.Pix
                ? "Pix · o cliente le o QR Code na tela da maquininha"
                : modality + " · insira, aproxime ou passe o cartao do cliente",
            canCancel: _terminalInfo?.CanCancelWhileWaiting ?? false);

        // The update is skipped once cancel has been pressed (button disabled), so the
        // "Cancelando..." text stays visible.
        var progress = new Progress<string>(text =>
        {
            if (_terminalBusy && TerminalCancelButton.IsEnabled)
            {
                TerminalDetailText.Text = text;
            }
        });

        TerminalResult result;
        try
        {
            result = await _ctx.Terminal.ChargeAsync(request, progress, _terminalCancel.Token);
        }
        catch (Exception ex)
        {
            // An exception becomes a failed result with ReturnCode -1, so it reaches the same
            // failure screen as a decline.
            result = new TerminalResult { Success = false, ReturnCode = -1, Message = ex.Message };
        }
        finally
        {
            _terminalBusy = false;
            _terminalCancel.Dispose();
            _terminalCancel = null;
        }

        if (!result.Success)
        {
            // _pendingCharge is kept so the operator can retry or enter the payment manually.
            ShowTerminalFailure(charge.Amount, result.Message, canRetry: true);
            return;
        }

        // Approval clears the cancel flag and the pending charge before the line is added, so a
        // later Retry or Back cannot reuse this charge.
        _cancelledByOperator = false;
        _pendingCharge = null;
        HideTerminalOverlay();
        AddPaymentLine(charge.Option, charge.Amount, result, charge.Installments);
        var brand = string.IsNullOrWhiteSpace(result.CardBrand) ? "Cartao" : result.CardBrand;
        ShowMessage(
            "Aprovado na maquininha: " + brand + " " + charge.Amount.ToString("C", CultureInfo.CurrentCulture)
            + (result.Simulated ? " (simulacao)" : string.Empty),
            success: true);
    }

    /// <summary>
    /// Remover um pagamento aprovado na maquininha pode tambem estornar a transacao no cartao do
    /// cliente. Quando a maquininha so estorna a ultima transacao, o estorno so e oferecido para ela.
    /// </summary>
    private async Task<bool> ConfirmRemoveTerminalPaymentAsync(PaymentLine payment)
    {
        // Refunding is allowed when the terminal can refund any transaction, or when this line is
        // the last terminal-approved one (matched by reference). For example, with last-only
        // refunds and card lines A then B, B gets the three-way choice and A gets only a
        // remove-without-refund question.
        var owner = Window.GetWindow(this);
        var amount = payment.Amount.ToString("C", CultureInfo.CurrentCulture);

        var canRefund = _terminalInfo?.RefundsLastOnly != true
            || ReferenceEquals(_ctx.Payments.LastOrDefault(p => p.TerminalLogId is not null), payment);
        if (!canRefund)
        {
            // Here Yes means remove without a refund; the default answer is No.
            return System.Windows.MessageBox.Show(
                       owner,
                       "O pagamento de " + amount + " foi aprovado na maquininha.\n\n" +
                       "O sistema so consegue estornar a ultima transacao da maquininha. Remova primeiro " +
                       "os pagamentos de cartao lancados depois deste, ou faca o estorno direto na maquininha.\n\n" +
                       "Remover este pagamento SEM estornar no cartao do cliente?",
                       "Remover pagamento",
                       System.Windows.MessageBoxButton.YesNo,
                       System.Windows.MessageBoxImage.Warning,
                       System.Windows.MessageBoxResult.No) == System.Windows.MessageBoxResult.Yes;
        }

        var choice = System.Windows.MessageBox.Show(
            owner,
            "O pagamento de " + amount + " foi aprovado na maquininha.\n\n" +
            "Sim: estornar agora na maquininha (devolve o valor ao cartao do cliente)\n" +
            "Nao: remover daqui sem estornar (voce estorna depois pela maquininha)\n" +
            "Cancelar: manter o pagamento",
            "Remover pagamento",
            System.Windows.MessageBoxButton.YesNoCancel,
            System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.Cancel);

        // No removes the line and leaves the refund to be done on the terminal itself.
        if (choice == System.Windows.MessageBoxResult.No)
        {
            return true;
        }

        // Cancel, or closing the dialog, keeps the payment.
        if (choice != System.Windows.MessageBoxResult.Yes)
        {
            return false;
        }

        // The busy flag during the refund blocks closing the window and other overlay actions.
        _terminalBusy = true;
        ShowTerminalWaiting(
            title: "Estornando o pagamento",
            amount: payment.Amount,
            detail: _terminalInfo?.RefundsLastOnly == true
                ? "Confirme o cancelamento na maquininha (pode pedir a senha do lojista)"
                : "Solicitando a devolucao ao cartao do cliente...",
            canCancel: false);

        TerminalResult result;
        try
        {
            // The log id is known to be non-null because RemovePayment calls this only for lines
            // that have one.
            result = await _ctx.Terminal.RefundAsync(
                payment.TerminalLogId!.Value,
                _ctx.Session.CurrentUser?.Id);
        }
        catch (Exception ex)
        {
            result = new TerminalResult { Success = false, ReturnCode = -1, Message = ex.Message };
        }
        finally
        {
            _terminalBusy = false;
            // The overlay is hidden in every case; the outcome is reported after that.
            HideTerminalOverlay();
        }

        if (result.Success)
        {
            ShowMessage("Estorno de " + amount + " concluido na maquininha.", true);
            return true;
        }

        System.Windows.MessageBox.Show(
            owner,
            "O estorno nao foi concluido: " + result.Message + "\n\nO pagamento continua lancado na venda.",
            "Estorno na maquininha",
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Warning);
        // A failed refund keeps the line, so the sale still reflects the money taken from the
        // card.
        return false;
    }

    /// <summary>
    /// The cancel button is re-enabled here because an earlier cancel left it disabled. The
    /// checkout panel is hidden, and the overlay takes focus.
    /// </summary>
    private void ShowTerminalWaiting(string title, decimal amount, string detail, bool canCancel)
    {
        TerminalCancelButton.Visibility = canCancel ? Visibility.Visible : Visibility.Collapsed;
        TerminalCancelButton.IsEnabled = true;
        TerminalIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.CreditCardWireless;
        TerminalIcon.Foreground = (Brush)FindResource("Accent");
        TerminalTitleText.Text = title;
        TerminalAmountText.Text = amount.ToString("C", CultureInfo.CurrentCulture);
        TerminalDetailText.Text = detail;
        TerminalDetailText.Foreground = (Brush)FindResource("TextMuted");
        TerminalProgress.Visibility = Visibility.Visible;
        TerminalActionsPanel.Visibility = Visibility.Collapsed;
        CheckoutPanel.Visibility = Visibility.Collapsed;
        TerminalOverlay.Visibility = Visibility.Visible;
        TerminalOverlay.Focusable = true;
        TerminalOverlay.Focus();
    }

    /// <summary>
    /// The title reads _cancelledByOperator before clearing it, so only the failure right after a
    /// cancel is labelled as a cancellation.
    /// </summary>
    private void ShowTerminalFailure(decimal amount, string message, bool canRetry)
    {
        TerminalIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.CreditCardOff;
        TerminalIcon.Foreground = (Brush)FindResource("Danger");
        TerminalTitleText.Text = _cancelledByOperator ? "Cobranca cancelada" : "Pagamento nao aprovado";
        _cancelledByOperator = false;
        TerminalCancelButton.Visibility = Visibility.Collapsed;
        TerminalAmountText.Text = amount.ToString("C", CultureInfo.CurrentCulture);
        TerminalDetailText.Text = message;
        TerminalDetailText.Foreground = (Brush)FindResource("Danger");
        TerminalProgress.Visibility = Visibility.Collapsed;
        TerminalRetryButton.Visibility = canRetry ? Visibility.Visible : Visibility.Collapsed;
        TerminalActionsPanel.Visibility = Visibility.Visible;
        CheckoutPanel.Visibility = Visibility.Collapsed;
        TerminalOverlay.Visibility = Visibility.Visible;
        TerminalOverlay.Focusable = true;
        TerminalOverlay.Focus();
    }

    /// <summary>
    /// Volta da tela da maquininha para o pagamento.
    /// </summary>
    private void HideTerminalOverlay()
    {
        // Returns to the checkout panel and selects the amount so the next typed value replaces
        // it.
        TerminalOverlay.Visibility = Visibility.Collapsed;
        CheckoutPanel.Visibility = Visibility.Visible;
        PaymentAmountBox.Focus();
        PaymentAmountBox.SelectAll();
    }

    /// <summary>
    /// Retry reuses the stored charge unchanged, installments included.
    /// </summary>
    private void TerminalRetry_Click(object sender, RoutedEventArgs e)
    {
        if (_pendingCharge is not null)
        {
            _ = ChargeOnTerminalAsync(_pendingCharge);
        }
    }

    /// <summary>
    /// Without a pending charge it just goes back. Otherwise it asks for confirmation (default No)
    /// and adds a line with no terminal log, so that line will never offer a refund.
    /// </summary>
    private void TerminalManual_Click(object sender, RoutedEventArgs e)
    {
        if (_pendingCharge is null)
        {
            HideTerminalOverlay();
            return;
        }

        var amount = _pendingCharge.Amount.ToString("C", CultureInfo.CurrentCulture);
        var confirm = System.Windows.MessageBox.Show(
            Window.GetWindow(this),
            "Lancar " + amount + " em " + _pendingCharge.Option.Name + " SEM passar pela maquininha integrada?\n\n" +
            "Use somente se o valor ja foi recebido de outra forma (ex.: digitado direto na maquininha).",
            "Lancar sem a maquininha",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question,
            System.Windows.MessageBoxResult.No);
        if (confirm != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        // The charge is copied to a local before the field is cleared, so the line is built from
        // it afterwards.
        var pending = _pendingCharge;
        _pendingCharge = null;
        HideTerminalOverlay();
        AddPaymentLine(pending.Option, pending.Amount, null, pending.Installments);
    }

    /// <summary>
    /// Does nothing when no charge is running or a cancel was already requested. Cancelling only
    /// signals the token; the result still arrives through ChargeOnTerminalAsync, which then shows
    /// the cancellation screen.
    /// </summary>
    private void TerminalCancel_Click(object sender, RoutedEventArgs e)
    {
        if (!_terminalBusy || _terminalCancel is null || _terminalCancel.IsCancellationRequested)
        {
            return;
        }

        TerminalCancelButton.IsEnabled = false;
        _cancelledByOperator = true;
        TerminalDetailText.Text = "Cancelando... se o cliente ja tiver pago, o pagamento sera mantido.";
        _terminalCancel.Cancel();
    }

    /// <summary>
    /// Ignored while busy. Leaving drops the pending charge, so Retry is no longer available.
    /// </summary>
    private void TerminalBack_Click(object sender, RoutedEventArgs e)
    {
        if (_terminalBusy)
        {
            return;
        }

        _pendingCharge = null;
        HideTerminalOverlay();
    }

    /// <summary>
    /// Closing is vetoed while the terminal is busy. With the terminal overlay open, closing goes
    /// back to payment instead.
    /// </summary>
    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_terminalBusy)
        {
            e.Cancel = true;
            return;
        }

        // Sair com a tela de resultado aberta volta ao pagamento (a cobranca pode ser refeita).
        if (TerminalOverlay.Visibility == Visibility.Visible)
        {
            e.Cancel = true;
            TerminalBack_Click(this, new RoutedEventArgs());
            return;
        }

        // Only terminal-approved lines count here, since manual lines have no card transaction to
        // refund.
        var approved = _ctx.Payments.Where(p => p.TerminalLogId is not null).Sum(p => p.Amount);
        if (approved <= 0m)
        {
            return;
        }

        var confirm = System.Windows.MessageBox.Show(
            Window.GetWindow(this),
            "Ha " + approved.ToString("C", CultureInfo.CurrentCulture) + " aprovado na maquininha e a venda ainda nao foi finalizada.\n\n" +
            "Os pagamentos continuam guardados enquanto esta venda estiver aberta. Para desistir da venda, remova-os (F9) para estornar na maquininha.\n\n" +
            "Sair da tela de pagamento mesmo assim?",
            "Pagamento aprovado na maquininha",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.No);
        if (confirm != System.Windows.MessageBoxResult.Yes)
        {
            e.Cancel = true;
        }
    }

    /// <summary>
    /// Checks run in order: user, cart, discount format, discount permission, at least one payment,
    /// nothing remaining. Any failure shows a message and leaves the payments in place.
    /// </summary>
    private async void FinalizeButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        // A missing user becomes 0, which the next check rejects.
        var userId = _ctx.Session.CurrentUser?.Id ?? 0;
        if (userId <= 0)
        {
            ShowMessage("Usuario nao autenticado.", false);
            return;
        }

        if (_ctx.Cart.Count == 0)
        {
            ShowMessage("Carrinho vazio.", false);
            return;
        }

        if (!FormInputHelpers.TryParseDecimal(DiscountBox.Text, out var discount) ||
            discount < 0m)
        {
            ShowMessage("Desconto invalido.", false);
            return;
        }

        var subtotal = _ctx.Cart.Sum(x => x.LineTotal);
        // The discount limit is checked against the cart subtotal, and only when the discount is
        // positive.
        if (discount > 0m && !EnsureDiscountAllowed(subtotal, discount))
        {
            return;
        }

        if (_ctx.Payments.Count == 0)
        {
            ShowMessage("Lance ao menos um pagamento (escolha a forma e tecle Enter).", false);
            return;
        }

        if (Remaining > 0m)
        {
            ShowMessage("Ainda falta " + Remaining.ToString("C", CultureInfo.CurrentCulture) + " para finalizar.", false);
            // The remaining balance is refilled into the amount box so the operator can pay it at
            // once.
            PrefillRemaining();
            return;
        }

        // The finalize button is disabled and _busy is set until the finally block below, so
        // repeated clicks are ignored.
        _busy = true;
        FinalizeButton.IsEnabled = false;
        try
        {
            // Liberacao de fiado acima do limite gravada na sessao tambem nesta venda.
            var allowCredit = _ctx.CreditOverrideGranted ||
                _ctx.SessionManager.HasPermission("sales.credit_override");
            // A credit override granted earlier for this sale, or the session permission, is sent
            // with the first attempt.
            var result = await _ctx.Sales.CheckoutAsync(BuildRequest(userId, discount, allowCredit));

            // Teto do limite do cliente (venda fiado): o servico bloqueia e pede liberacao de gerente.
            if (!result.Success && result.Message.Contains("Limite de credito", StringComparison.OrdinalIgnoreCase)
                && EnsurePermission("sales.credit_override",
                    "Liberar fiado acima do limite."))
            {
                // The sale is retried once with the override only when the failure message
                // mentions the credit limit and the permission is granted by the session or by a
                // supervisor.
                _ctx.CreditOverrideGranted = true;
                result = await _ctx.Sales.CheckoutAsync(BuildRequest(userId, discount, allowCredit: true));
            }

            // Pagamentos que ja passaram pela maquininha integrada (com log) sao ligados a venda.
            var terminalLogIds = _ctx.Payments
                .Where(p => p.TerminalLogId is not null)
                .Select(p => p.TerminalLogId!.Value)
                .ToList();

            // On failure with terminal-approved lines, the message reminds the operator that those
            // payments are still lanced.
            ShowMessage(
                !result.Success && terminalLogIds.Count > 0
                    ? result.Message + "\nO pagamento aprovado na maquininha continua lancado: corrija e finalize de novo, ou remova-o (F9) para estornar."
                    : result.Message,
                result.Success);
            if (result.Success)
            {
                if (terminalLogIds.Count > 0 && result.Data is Sale sale)
                {
                    // Links only when the result carries a Sale; link errors are swallowed inside
                    // LinkTerminalLogsAsync.
                    await LinkTerminalLogsAsync(terminalLogIds, sale.Id);
                }

                // Guarda a venda para o cupom automatico (overlay de troco/fiscal).
                _soldSaleId = (result.Data as Sale)?.Id;
                if (_soldSaleId is not null)
                {
                    _ctx.Receipts.RememberSale(_soldSaleId.Value);
                }

                // NFC-e emitida na hora, antes do cupom, para o cupom ja sair com o QR Code da SEFAZ.
                var fiscal = await EmitFiscalAsync(_soldSaleId);

                // Total reads the cart and the discount box, so it and the change are computed
                // before both are cleared below.
                var printMode = await GetPrintModeAsync();
                var total = Total;
                var cashReceived = _ctx.Payments.Where(p => p.Method == PaymentMethod.Cash).Sum(p => p.Amount);
                // For example, 30 paid in cash against a 24.60 total gives 5.40 change; paying
                // exactly gives 0.
                var change = Math.Max(0m, decimal.Round(Paid - total, 2));
                // The shared context is reset for the next sale, including both override flags,
                // and the parent form is told to refresh.
                _ctx.Cart.Clear();
                _ctx.Payments.Clear();
                DiscountBox.Text = "0";
                _ctx.DiscountOverrideGranted = false;
                _ctx.CreditOverrideGranted = false;
                _ctx.RefreshParentTotals?.Invoke();
                _ctx.OnCheckoutSuccess?.Invoke();

                // Sem troco, sem aviso fiscal e sem cupom a oferecer: fecha direto.
                if (change > 0m || (printMode == ReceiptPrintMode.Ask && _soldSaleId is not null) || fiscal?.Success == false)
                {
                    // The overlay appears when there is change, when Ask mode has a sale to print,
                    // or when the NFC-e failed; otherwise the form closes at once.
                    ShowChange(change, cashReceived, total, printMode, fiscal);
                }
                else
                {
                    this.CloseParentFormAsSaved();
                }

                // In Always mode the print starts without being awaited; PrintAutomaticallyAsync
                // checks whether the overlay is open to decide where to report the result.
                if (printMode == ReceiptPrintMode.Always && _soldSaleId is not null)
                {
                    _ = PrintAutomaticallyAsync(_soldSaleId.Value);
                }
            }
        }
        finally
        {
            // Runs even when the checkout throws, so the button does not stay disabled.
            _busy = false;
            FinalizeButton.IsEnabled = true;
        }
    }

    /// <summary>Amarra os logs de maquininha aprovados a venda recem-criada (estorno ligado a venda).</summary>
    private async Task LinkTerminalLogsAsync(IReadOnlyList<int> logIds, int saleId)
    {
        // Errors are swallowed, so a failed link never undoes a sale that is already saved.
        try
        {
            await _ctx.Terminal.LinkToSaleAsync(logIds, saleId);
        }
        catch
        {
            // Nao bloqueia a venda: o vinculo dos logs de maquininha e complementar.
        }
    }

    /// <summary>
    /// Emite a NFC-e da venda na hora, antes do cupom, assim o cupom ja sai com o QR Code da SEFAZ.
    /// Devolve null quando a emissao nao esta ativa. Falha nao bloqueia a venda.
    /// </summary>
    private async Task<PdvHibrido.Core.Fiscal.FiscalResult?> EmitFiscalAsync(int? saleId)
    {
        // Returns null when there is no sale or when fiscal emission is turned off.
        if (saleId is null)
        {
            return null;
        }

        try
        {
            if (!await _ctx.Receipts.Fiscal.IsActiveAsync())
            {
                return null;
            }

            ShowMessage("Venda gravada. Emitindo NFC-e...", success: true);
            var fiscal = await _ctx.Receipts.Fiscal.EmitForSaleAsync(saleId.Value);
            // On success with a document, the result is rebuilt with a message that includes the
            // NFC-e number; any other result is returned as it is.
            return fiscal.Success && fiscal.Document is { } doc
                ? PdvHibrido.Core.Fiscal.FiscalResult.Ok(
                    $"NFC-e {doc.Number} autorizada{(doc.Simulated ? " (simulacao)" : string.Empty)}.",
                    doc)
                : fiscal;
        }
        catch (Exception ex)
        {
            // Nunca derruba a venda.
            Log.Warning(ex, "Falha ao emitir a NFC-e da venda {SaleId}", saleId);
            // An exception becomes a failed result, so the overlay shows a warning instead of the
            // sale failing.
            return PdvHibrido.Core.Fiscal.FiscalResult.Fail("NFC-e nao emitida agora; sera reenviada automaticamente. " + ex.Message, null);
        }
    }

    /// <summary>
    /// The fiscal line appears only when an emission was attempted, and the change panel only when
    /// change is positive.
    /// </summary>
    private void ShowChange(decimal change, decimal cashReceived, decimal total, ReceiptPrintMode printMode, PdvHibrido.Core.Fiscal.FiscalResult? fiscal)
    {
        OverlayFiscalText.Visibility = fiscal is null ? Visibility.Collapsed : Visibility.Visible;
        if (fiscal is not null)
        {
            OverlayFiscalText.Text = fiscal.Success
                ? fiscal.Message
                : "Atencao: " + fiscal.Message + "\nAcompanhe em Configuracoes > Nota fiscal (NFC-e).";
            OverlayFiscalText.Foreground = (Brush)FindResource(fiscal.Success ? "Success" : "Danger");
        }
        ChangePanel.Visibility = change > 0m ? Visibility.Visible : Visibility.Collapsed;
        OverlayChangeText.Text = change.ToString("C", CultureInfo.CurrentCulture);
        OverlayDetailText.Text = "Recebido em dinheiro " + cashReceived.ToString("C", CultureInfo.CurrentCulture)
            + " · Total " + total.ToString("C", CultureInfo.CurrentCulture);

        if (Window.GetWindow(this) is EntityFormWindow parent)
        {
            // The hosting EntityFormWindow is marked as saved on close, so any way of leaving the
            // overlay counts the sale as done.
            parent.MarkSavedOnClose();
        }

        // Cupom automatico: a combinacao de modos define a acao sugerida.
        _printByDefault = printMode == ReceiptPrintMode.Ask;
        OverlayPrintText.Visibility = Visibility.Collapsed;
        OverlayPrintButton.Visibility = _soldSaleId is not null && printMode != ReceiptPrintMode.Always
            ? Visibility.Visible
            : Visibility.Collapsed;
        OverlayPrintButton.Style = (Style)FindResource(_printByDefault ? "PrimaryButton" : "SecondaryButton");
        OverlayPrintLabel.Text = _printByDefault ? "Imprimir cupom (Enter)" : "Imprimir cupom (P)";
        OverlayDoneButton.Style = (Style)FindResource(_printByDefault ? "SecondaryButton" : "PrimaryButton");
        OverlayDoneButton.Content = _printByDefault ? "Nova venda sem cupom (Esc)" : "Nova venda (Enter)";

        CheckoutPanel.Visibility = Visibility.Collapsed;
        ChangeOverlay.Visibility = Visibility.Visible;
        (_printByDefault ? OverlayPrintButton : OverlayDoneButton).Focus();
    }

    private void OverlayDone_Click(object sender, RoutedEventArgs e) => this.CloseParentFormAsSaved();

    /// <summary>
    /// Falls back to Ask when the settings cannot be read, so the operator can still choose to
    /// print.
    /// </summary>
    private async Task<ReceiptPrintMode> GetPrintModeAsync()
    {
        try
        {
            return (await _ctx.Receipts.GetSettingsAsync()).PrintMode;
        }
        catch
        {
            return ReceiptPrintMode.Ask;
        }
    }

    /// <summary>
    /// Both overlay buttons are disabled during the print. Success closes the form; failure keeps
    /// the overlay and relabels the button for another try.
    /// </summary>
    private async void OverlayPrint_Click(object sender, RoutedEventArgs e)
    {
        if (_printingReceipt || _soldSaleId is not { } saleId)
        {
            return;
        }

        _printingReceipt = true;
        OverlayPrintButton.IsEnabled = false;
        OverlayDoneButton.IsEnabled = false;
        ShowPrintStatus("Imprimindo cupom...", null);
        try
        {
            var result = await _ctx.Receipts.PrintSaleAsync(saleId, false);
            if (result.Success)
            {
                this.CloseParentFormAsSaved();
                return;
            }

            ShowPrintStatus(result.Message, success: false);
            OverlayPrintLabel.Text = _printByDefault ? "Tentar imprimir de novo (Enter)" : "Tentar imprimir de novo (P)";
        }
        finally
        {
            _printingReceipt = false;
            OverlayPrintButton.IsEnabled = true;
            OverlayDoneButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// overlayOpen is captured before the await. If the overlay was not shown, the form has already
    /// closed, so a failure is reported on the main window.
    /// </summary>
    private async Task PrintAutomaticallyAsync(int saleId)
    {
        var overlayOpen = ChangeOverlay.Visibility == Visibility.Visible;
        if (overlayOpen)
        {
            ShowPrintStatus("Imprimindo cupom...", null);
        }

        var result = await _ctx.Receipts.PrintSaleAsync(saleId, false);
        // IsLoaded is checked again after the await because the operator may have closed the
        // overlay during the print.
        if (overlayOpen && IsLoaded)
        {
            ShowPrintStatus(result.Success ? "Cupom impresso." : result.Message, result.Success);
            if (!result.Success)
            {
                // A failed automatic print brings back the print button as a secondary action for
                // a manual retry.
                OverlayPrintButton.Visibility = Visibility.Visible;
                OverlayPrintButton.Style = (Style)FindResource("SecondaryButton");
                OverlayPrintLabel.Text = "Tentar imprimir de novo (P)";
            }
        }
        else if (!result.Success)
        {
            System.Windows.MessageBox.Show(
                Application.Current.MainWindow,
                result.Message + "\n\nNo PDV, use F10 para reimprimir o ultimo cupom.",
                "Cupom nao impresso",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Null gives the neutral colour used for "in progress"; true or false give success or danger.
    /// </summary>
    private void ShowPrintStatus(string text, bool? success)
    {
        OverlayPrintText.Text = text;
        OverlayPrintText.Foreground = (Brush)FindResource(success is null ? "TextMuted" : success == true ? "Success" : "Danger");
        OverlayPrintText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// ToList gives the request its own lists, so clearing Cart and Payments after success does not
    /// empty them.
    /// </summary>
    private CheckoutRequest BuildRequest(int userId, decimal discount, bool allowCredit) => new()
    {
        CashRegisterId = _ctx.OpenCash.Id,
        SellerUserId = userId,
        CustomerId = _customer?.Id,
        DiscountAmount = discount,
        AllowCreditOverride = allowCredit,
        ComandaId = _ctx.ComandaId,
        Items = _ctx.Cart.ToList(),
        Payments = _ctx.Payments.ToList()
    };

    // ------------------------------------------------------------------ UI

    private void RefreshTotals()
    {
        // Uses the same 0.001 tolerance as AddPayment. A shortfall shows "Falta" in red; otherwise
        // it shows "Troco" only when overpaid by more than 0.001. For example, total 50 and paid
        // 50 shows "Falta" 0.00 in green.
        var subtotal = _ctx.Cart.Sum(x => x.LineTotal);
        var total = Total;
        var paid = Paid;
        SubtotalText.Text = "Subtotal: " + subtotal.ToString("C", CultureInfo.CurrentCulture);
        TotalText.Text = total.ToString("C", CultureInfo.CurrentCulture);
        PaidText.Text = paid.ToString("C", CultureInfo.CurrentCulture);
        if (paid + 0.001m < total)
        {
            BalanceLabelText.Text = "Falta";
            BalanceValueText.Text = (total - paid).ToString("C", CultureInfo.CurrentCulture);
            BalanceValueText.Foreground = (Brush)FindResource("Danger");
        }
        else
        {
            BalanceLabelText.Text = (paid - total) > 0.001m ? "Troco" : "Falta";
            BalanceValueText.Text = (paid - total).ToString("C", CultureInfo.CurrentCulture);
            BalanceValueText.Foreground = (Brush)FindResource("Success");
        }
    }

    private void RefreshPaymentsList()
    {
        // The fee is looked up by method id among the loaded active methods; a line whose method
        // is not among them shows no fee.
        var optionsById = _methods.ToDictionary(x => x.Option.Id, x => x.Option);
        PaymentsList.ItemsSource = _ctx.Payments.Select((p, i) =>
        {
            var fee = p.PaymentMethodId is { } methodId && optionsById.TryGetValue(methodId, out var option) && option.AllowsFee
                ? option.FeePercent
                : 0m;
            return new PaymentRow(i, p, fee);
        }).ToList();
    }

    /// <summary>
    /// Checks run in order: the unrestricted-discount permission, the 5% cap, an earlier override
    /// or the above-limit permission, then a supervisor prompt. For example, subtotal 123.45 gives
    /// a cap of 6.17: 6.17 passes, and 6.18 needs authorization.
    /// </summary>
    private bool EnsureDiscountAllowed(decimal subtotal, decimal discount)
    {
        if (_ctx.SessionManager.HasPermission("sales.discount_any"))
        {
            return true;
        }

        var limit = decimal.Round(subtotal * 0.05m, 2);
        if (discount <= limit)
        {
            return true;
        }

        if (_ctx.DiscountOverrideGranted || _ctx.SessionManager.HasPermission("sales.discount_above_limit"))
        {
            return true;
        }

        var granted = EnsurePermission(
            "sales.discount_above_limit",
            $"Desconto acima de {5m:0}% exige autorizacao de gerente.");
        if (granted)
        {
            // The grant is kept in the context until the discount text changes or the sale
            // finishes.
            _ctx.DiscountOverrideGranted = true;
        }

        return granted;
    }

    /// <summary>
    /// The session permission is checked first. Otherwise a supervisor dialog owned by the
    /// context's owner window decides, and only a true result counts as granted.
    /// </summary>
    private bool EnsurePermission(string permissionCode, string reason)
    {
        if (_ctx.SessionManager.HasPermission(permissionCode))
        {
            return true;
        }

        return new SupervisorAuthWindow(_ctx.Auth, permissionCode, reason)
        {
            Owner = Window.GetWindow(_ctx.Owner)
        }.ShowDialog() == true;
    }

    /// <summary>
    /// Error or success text appears in the single message line, replacing any earlier message.
    /// </summary>
    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        MessageText.Foreground = (Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Display row for the payments list. Index ties the row back to its position in _ctx.Payments
    /// for removal.
    /// </summary>
    private sealed class PaymentRow
    {
        public PaymentRow(int index, PaymentLine line, decimal feePercent)
        {
            Index = index;
            MethodLabel = (line.MethodName ?? PdvHibrido.Core.Enums.EnumLabels.Payment(line.Method))
                + (line.TerminalLogId is not null ? " · maquininha" : string.Empty);
            AmountLabel = line.Amount.ToString("C", CultureInfo.CurrentCulture);
            // The fee is for display only and is rounded to cents; for example, 200 at 2.5% shows
            // 5.00.
            FeeLabel = feePercent > 0m
                ? decimal.Round(line.Amount * feePercent / 100m, 2).ToString("C", CultureInfo.CurrentCulture)
                : "—";
        }

        public int Index { get; }

        public string MethodLabel { get; }

        public string AmountLabel { get; }

        public string FeeLabel { get; }
    }
}
