/*
 * Loads one receivable with its settlements and lists them in time order. Each row is marked as a
 * reversal (negative amount), as reversed, or as active, and only active rows can be reversed. The
 * operator either reverses the selected receipt, optionally taking the cash back out of the open
 * register, or cancels the remaining open balance. Both paths need a reason of at least three
 * characters and a Yes confirmation, then go through RunAsync, which sets _busy and disables both
 * buttons. On success ResultMessage is set and the parent form closes; on failure the account is
 * reloaded so amounts and buttons match the current state.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PdvHibrido.App.Dialogs;
using PdvHibrido.Core.Auth;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Operations;

namespace PdvHibrido.App.Views.Forms;

/// <summary>
/// Estorno de recebimento de uma conta a receber. Lista os recebimentos da
/// conta e estorna o do item selecionado, ou cancela o saldo em aberto.
/// </summary>
public partial class ReceivableReverseForm : UserControl
{
    private readonly IFinanceService _finance;
    private readonly AuthSession _session;
    private readonly int _receivableId;
    /// <summary>
    /// Null when no cash register is open; the take-from-cash option then never appears.
    /// </summary>
    private readonly int? _openCashId;

    /// <summary>
    /// Null before the first load finishes or when the id is not found; both action handlers return
    /// early while it is null.
    /// </summary>
    private Receivable? _account;
    /// <summary>
    /// True when at least one positive settlement has not been reversed. It only chooses the hint
    /// text, not whether buttons are enabled.
    /// </summary>
    private bool _hasActiveReceipts;
    private bool _busy;

    public ReceivableReverseForm(IFinanceService finance, AuthSession session, int receivableId, int? openCashId)
    {
        _finance = finance;
        _session = session;
        _receivableId = receivableId;
        _openCashId = openCashId;

        InitializeComponent();
        // Loading waits for Loaded so the named controls exist. The async lambda is not awaited by
        // anyone, so it runs on its own.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>Texto para o painel de resultado. Null ate haver operacao concluida.</summary>
    public string? ResultMessage { get; private set; }

    private async Task LoadAsync()
    {
        var account = await _finance.GetReceivableDetailAsync(_receivableId);
        _account = account;

        // When the account is not found, the buttons keep their XAML defaults and _account stays
        // null, which blocks both actions.
        if (account is null)
        {
            ShowMessage("Conta a receber nao encontrada.", false);
            return;
        }

        var culture = CultureInfo.CurrentCulture;
        AccountText.Text = $"{account.Number} — {account.Customer?.DisplayName ?? $"#{account.CustomerId}"}\n{account.Description}";
        AmountsText.Text = $"Original {account.OriginalAmount.ToString("C", culture)} · em aberto {account.OpenAmount.ToString("C", culture)} · {EnumLabels.FinancialStatus(account.Status)}";

        // Materialized once so that IsReversed can check each row against the whole set, including
        // the reversal entries.
        var all = account.Settlements.ToList();
        // Ordered by settlement time, with Id breaking ties. A negative amount is labelled a
        // reversal before IsReversed is even asked, so reversal entries never become active.
        SettlementsList.ItemsSource = all
            .OrderBy(s => s.SettledAt).ThenBy(s => s.Id)
            .Select(s => new SettlementRow(
                s,
                s.Amount < 0 ? "Estorno" :
                FinancialNotes.IsReversed(s, all) ? "Estornado" : "Ativo"))
            .ToList();

        var hasAny = all.Count > 0;
        SettlementsList.Visibility = hasAny ? Visibility.Visible : Visibility.Collapsed;
        ReverseButton.Visibility = hasAny ? Visibility.Visible : Visibility.Collapsed;
        _hasActiveReceipts = all.Any(s => s.Amount > 0 && !FinancialNotes.IsReversed(s, all));

        // Cancelling is offered only for Pending or Partial accounts that still owe something. A
        // Partial account with an open amount of 0 leaves the button disabled.
        var canCancel = account.Status is FinancialAccountStatus.Pending or FinancialAccountStatus.Partial
            && account.OpenAmount > 0;
        CancelOpenButton.IsEnabled = canCancel;
        CancelOpenButton.Content = canCancel
            ? $"Cancelar saldo em aberto ({account.OpenAmount.ToString("C", culture)})"
            : "Cancelar saldo em aberto";

        UpdateSelection();
    }

    private void SettlementsList_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateSelection();

    private void UpdateSelection()
    {
        var row = SettlementsList.SelectedItem as SettlementRow;
        // Needs a selected active row on an account that is not Cancelled; no selection gives
        // false.
        var canReverse = row is { CanReverse: true } && _account?.Status != FinancialAccountStatus.Cancelled;
        ReverseButton.IsEnabled = canReverse;

        // Hint order: no account gives no text; no rows suggests cancelling instead; no active
        // receipts says everything is already reversed; otherwise it asks for a selection unless a
        // reversible row is already selected.
        EmptyText.Text = _account is null
            ? string.Empty
            : SettlementsList.Items.Count == 0
                ? "Esta conta ainda nao tem recebimentos, entao nao ha o que estornar. Para desfazer o fiado, use \"Cancelar saldo em aberto\"."
                : !_hasActiveReceipts
                    ? "Todos os recebimentos desta conta ja foram estornados."
                    : canReverse
                        ? string.Empty
                        : "Selecione na lista o recebimento que deseja estornar.";
        EmptyText.Visibility = string.IsNullOrEmpty(EmptyText.Text) ? Visibility.Collapsed : Visibility.Visible;

        // Dinheiro recebido com caixa aberto: sem esta opcao o caixa fecharia
        // com o valor estornado ainda dentro.
        if (canReverse && row!.Settlement.Method == PaymentMethod.Cash && _openCashId is { } cashId)
        {
            TakeFromCashBox.Content = $"Retirar {row.AmountLabel} do caixa #{cashId} (dinheiro devolvido ou nao recebido)";
            TakeFromCashBox.Visibility = Visibility.Visible;
        }
        else
        {
            TakeFromCashBox.Visibility = Visibility.Collapsed;
        }
    }

    private async void ReverseButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _account is null || SettlementsList.SelectedItem is not SettlementRow { CanReverse: true } row)
        {
            return;
        }

        if (!TryGetReason(out var reason))
        {
            return;
        }

        // The checkbox counts only while visible, so a tick left over from a cash row is ignored
        // after a non-cash row is selected.
        var takeFromCash = TakeFromCashBox.Visibility == Visibility.Visible && TakeFromCashBox.IsChecked == true;
        var message =
            $"Estornar o recebimento de {row.AmountLabel} ({row.MethodLabel}) de {row.DateLabel}?\n\n" +
            $"A conta {_account.Number} volta a ter esse valor em aberto." +
            (takeFromCash ? $"\nO valor sera retirado do caixa #{_openCashId}." : string.Empty) +
            $"\n\nMotivo: {reason}";
        if (!Confirm(message, "Confirmar estorno"))
        {
            return;
        }

        // The current user id may be null, and the cash register id is sent only when cash is
        // taken out.
        await RunAsync(() => _finance.ReverseReceivableSettlementAsync(
            row.Settlement.Id,
            reason,
            _session.CurrentUser?.Id,
            takeFromCash ? _openCashId : null));
    }

    private async void CancelOpenButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _account is null)
        {
            return;
        }

        if (!TryGetReason(out var reason))
        {
            return;
        }

        var amount = _account.OpenAmount.ToString("C", CultureInfo.CurrentCulture);
        var message =
            $"Cancelar o saldo em aberto de {amount} da conta {_account.Number}?\n\n" +
            "O cliente deixa de dever esse valor. Esta operacao nao pode ser desfeita.\n\n" +
            $"Motivo: {reason}";
        if (!Confirm(message, "Confirmar cancelamento"))
        {
            return;
        }

        await RunAsync(() => _finance.CancelReceivableAsync(_account.Id, reason));
    }

    private async Task RunAsync(Func<Task<OpResult>> action)
    {
        _busy = true;
        ReverseButton.IsEnabled = false;
        CancelOpenButton.IsEnabled = false;
        try
        {
            // Buttons are not re-enabled in finally. After a failure, LoadAsync turns them back
            // on: CancelOpenButton directly and ReverseButton through UpdateSelection.
            var result = await action();
            ShowMessage(result.Message, result.Success);
            if (result.Success)
            {
                ResultMessage = result.Message;
                this.CloseParentFormAsSaved();
                return;
            }

            // Falhou: recarrega para nao deixar a tela apontando para um
            // saldo desatualizado.
            await LoadAsync();
        }
        finally
        {
            _busy = false;
        }
    }

    private bool TryGetReason(out string reason)
    {
        // Trimmed before counting, so "  ab " has length 2 and is rejected.
        reason = ReasonBox.Text.Trim();
        if (reason.Length >= 3)
        {
            return true;
        }

        ShowMessage("Informe o motivo (minimo 3 caracteres).", false);
        ReasonBox.Focus();
        return false;
    }

    /// <summary>
    /// No is the default button, so pressing Enter does not confirm an irreversible action.
    /// </summary>
    private bool Confirm(string message, string title) =>
        MessageBox.Show(
            Window.GetWindow(this),
            message,
            title,
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No) == MessageBoxResult.Yes;

    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        MessageText.Foreground = (Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }

    /// <summary>Uma linha da lista de recebimentos; a situacao (ativo, estornado, estorno) aparece em texto.</summary>
    private sealed class SettlementRow
    {
        public SettlementRow(FinancialSettlement s, string state)
        {
            var culture = CultureInfo.CurrentCulture;
            Settlement = s;
            // The date uses a fixed day/month pattern, while the amount follows the current
            // culture.
            DateLabel = s.SettledAt.ToString("dd/MM/yyyy HH:mm");
            AmountLabel = s.Amount.ToString("C", culture);
            MethodLabel = EnumLabels.Payment(s.Method);
            StateLabel = state;
            Notes = s.Notes ?? string.Empty;
            // Reversibility is derived from the "Ativo" label text, so the label in LoadAsync and
            // this check must stay in step.
            CanReverse = state == "Ativo";
        }

        public FinancialSettlement Settlement { get; }

        public string DateLabel { get; }

        public string AmountLabel { get; }

        public string MethodLabel { get; }

        public string StateLabel { get; }

        public string Notes { get; }

        public bool CanReverse { get; }
    }
}
