/*
 * Lists every receivable in a grid under three currency totals, and lets the user filter, search
 * and open modal forms to settle, receive from a customer, split, reverse, create or print a
 * customer statement. ReloadAsync fetches the dashboard totals and the full receivable list, maps
 * each receivable into an AccountRow and keeps them in _rows. ApplyFilter then narrows _rows by
 * the active status tab and the search box without calling the service again. Each action handler
 * checks the selected row, opens its form through EntityFormWindow.ShowFor, and on a true result
 * reloads and shows a message. Forms that post money also get the id of the cash register open for
 * the current user, or null.
 */
using System.Globalization;
using PdvHibrido.App.Dialogs;
using PdvHibrido.App.Printing;
using PdvHibrido.App.Views.Forms;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Operations;
using PdvHibrido.Core.Auth;

namespace PdvHibrido.App.Views;

/// <summary>
/// Visao de todas as contas a receber
/// e recebimentos por titulo ou "do cliente".
/// </summary>
public partial class ReceivablesView : UserControl
{
    private readonly IFinanceService _finance;
    private readonly ICustomerService _customers;
    private readonly AuthSession _session;
    private readonly ICashRegisterService _cash;

    public ReceivablesView(IFinanceService finance, ICustomerService customers, AuthSession session, ICashRegisterService cash)
    {
        _finance = finance;
        _customers = customers;
        _session = session;
        _cash = cash;

        InitializeComponent();
        // The list is loaded when the control raises Loaded; after that, reloads come only from
        // the refresh button or from a confirmed form.
        Loaded += async (_, _) => await ReloadAsync();
    }

    /// <summary>
    /// Holds the full, sorted, unfiltered list from the last reload; ApplyFilter only reads it, so
    /// changing tabs or typing never hits the service.
    /// </summary>
    private readonly List<AccountRow> _rows = new();
    /// <summary>
    /// Holds the Tag of the active tab button; "open" and any unrecognised value fall to the
    /// default branch, which shows rows where CanSettle is true.
    /// </summary>
    private string _filter = "open";

    private async Task ReloadAsync()
    {
        var dashboard = await _finance.GetDashboardAsync();
        OpenText.Text = dashboard.OpenReceivables.ToString("C", CultureInfo.CurrentCulture);
        OverdueText.Text = dashboard.OverdueReceivables.ToString("C", CultureInfo.CurrentCulture);
        SettledMonthText.Text = dashboard.SettledReceivablesMonth.ToString("C", CultureInfo.CurrentCulture);

        var source = await _finance.ListReceivablesAsync(openOnly: false);
        _rows.Clear();
        // Ordering by IsSettled (false before true) puts open rows first, each group by ascending
        // due date; an open row due on the 10th, a paid one due on the 1st and an open one due on
        // the 5th come out as 5th, 10th, 1st.
        _rows.AddRange(source.Select(AccountRow.FromReceivable)
            .OrderBy(r => r.IsSettled).ThenBy(r => r.DueDate));

        ApplyFilter();
    }

    /// <summary>Filtra por status e por texto — nome, documento, telefone ou numero da conta.</summary>
    private void ApplyFilter()
    {
        // Returns without work while any of these named controls is still null, so an event raised
        // before they are all set does nothing.
        if (FilterBox is null || CountText is null || ItemsList is null) return;

        // The search term and each row's SearchText go through the same Normalize, so both sides
        // of the match are in the same form; digits is a separate digits-only copy for document
        // and phone search.
        var term = CustomerPickerForm.Normalize(FilterBox.Text);
        var digits = CustomerPickerForm.DigitsOnly(FilterBox.Text);

        // Cancelled rows are excluded from "open" (not CanSettle), "overdue" (IsOverdue needs a
        // non-cancelled status) and "paid" (Paid only), so they appear only under "all".
        IEnumerable<AccountRow> scope = _filter switch
        {
            "overdue" => _rows.Where(r => r.IsOverdue),
            "paid" => _rows.Where(r => r.Status == FinancialAccountStatus.Paid),
            "all" => _rows,
            _ => _rows.Where(r => r.CanSettle),
        };

        if (!string.IsNullOrEmpty(term))
        {
            // Text matches anywhere in number, code, name or description; the digit match counts
            // only from three digits on, so "12" matches no CPF or phone by digits while "123"
            // can.
            scope = scope.Where(r =>
                r.SearchText.Contains(term, StringComparison.Ordinal)
                || (digits.Length >= 3 && r.SearchDigits.Contains(digits, StringComparison.Ordinal)));
        }

        var result = scope.ToList();
        ItemsList.ItemsSource = result;
        CountText.Text = result.Count switch
        {
            0 => "Nenhuma conta neste filtro.",
            1 => "1 conta",
            _ => $"{result.Count} contas",
        };
    }

    private void Filter_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string filter }) return;

        _filter = filter;
        // Every tab is restyled on each click so that only the button whose Tag equals the new
        // filter gets the primary style.
        foreach (var tab in new[] { FilterOpen, FilterOverdue, FilterPaid, FilterAll })
        {
            tab.Style = (Style)FindResource(tab.Tag as string == _filter ? "PrimaryButton" : "SecondaryButton");
        }

        ApplyFilter();
    }

    private void FilterBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

    /// <summary>
    /// Gives null when nobody is signed in or the user has no open register; callers pass that null
    /// straight into their forms.
    /// </summary>
    private async Task<int?> ResolveOpenCashIdAsync()
    {
        var user = _session.CurrentUser;
        if (user is null) return null;
        var cash = await _cash.GetOpenForUserAsync(user.Id);
        return cash?.Id;
    }

    /// <summary>
    /// Recebimento avulso de cliente. O cliente selecionado na lista entra
    /// pre-escolhido quando nao e consumidor final.
    /// </summary>
    private async void ReceiveFromCustomer_Click(object sender, RoutedEventArgs e)
    {
        // A walk-in consumer row (IsConsumidorFinal) or a row without a loaded customer is not
        // preselected, so the form starts with no customer.
        var initial = (ItemsList.SelectedItem as AccountRow)?.Customer is { } customer && !customer.IsConsumidorFinal
            ? customer : null;

        var form = new CustomerReceiptForm(_finance, _customers, _session, await ResolveOpenCashIdAsync(), initial);
        var confirmed = EntityFormWindow.ShowFor(this, "Receber de cliente", form, 620, 640);
        if (confirmed == true)
        {
            await ReloadAsync();
            // Only the first line of the form's result message is shown, with a default text when
            // the form left it null.
            ShowMessage(form.ResultMessage?.Split('\n')[0] ?? "Recebimento registrado.", true);
        }
    }

    /// <summary>Extrato de contas de um cliente em visualizacao e impressao.</summary>
    private async void StatementButton_Click(object sender, RoutedEventArgs e)
    {
        if ((ItemsList.SelectedItem as AccountRow)?.Customer is not { } customer)
        {
            ShowMessage("Selecione uma conta do cliente para emitir o extrato.", false);
            return;
        }

        await ShowStatementAsync(this, _finance, customer);
    }

    /// <summary>Monta e abre o extrato de contas de um cliente — compartilhado com os titulos de venda.</summary>
    internal static async Task ShowStatementAsync(FrameworkElement owner, IFinanceService finance, Customer customer)
    {
        var receivables = await finance.ListReceivablesAsync(false, customer.Id);
        // The timestamp is taken once, so the build callback, which the preview calls with page
        // size and padding, uses the same moment however many times it runs.
        var now = DateTimeOffset.Now;
        ReportPreviewWindow.ShowDocument(owner, CustomerStatementDocument.Title(customer), customer.CpfCnpj,
            (page, padding) => CustomerStatementDocument.Build(customer, receivables, now, page, padding));
    }

    /// <summary>Desdobra ou transfere o saldo em aberto de uma conta.</summary>
    private async void SplitButton_Click(object sender, RoutedEventArgs e)
    {
        if (ItemsList.SelectedItem is not AccountRow row)
        {
            ShowMessage("Selecione na lista a conta que deseja desdobrar ou transferir.", false);
            return;
        }
        // Splitting needs a positive open balance; zero or negative stops here before any form
        // opens.
        if (row.OpenAmount <= 0m)
        {
            ShowMessage("Esta conta nao tem saldo em aberto.", false);
            return;
        }

        var confirmed = EntityFormWindow.ShowFor(this, "Desdobrar / transferir conta",
            new ReceivableSplitForm(_finance, _customers, row.Id, $"{row.Number} — {row.PartyName}\n{row.Description}", row.OpenAmount), 540, 560);
        if (confirmed == true)
        {
            await ReloadAsync();
            ShowMessage("Conta desdobrada.", true);
        }
    }

    /// <summary>Conta a receber manual.</summary>
    private async void NewButton_Click(object sender, RoutedEventArgs e)
    {
        var confirmed = EntityFormWindow.ShowFor(this, "Nova conta a receber",
            new ReceivableCreateForm(_finance, _customers), 560, 480);
        if (confirmed == true)
        {
            await ReloadAsync();
            ShowMessage("Conta a receber criada.", true);
        }
    }

    private async void ItemsList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => await SettleSelectedAsync();

    private async void SettleButton_Click(object sender, RoutedEventArgs e) => await SettleSelectedAsync();

    /// <summary>Recebimento de conta ja selecionada na lista — o fluxo do balcao de clientes.</summary>
    private async Task SettleSelectedAsync()
    {
        if (ItemsList.SelectedItem is not AccountRow row)
        {
            ShowMessage("Selecione uma conta na lista.", false);
            return;
        }
        // CanSettle is false for paid, cancelled or zero-balance rows, so none of these reach the
        // settle form.
        if (!row.CanSettle)
        {
            ShowMessage("Esta conta não tem saldo em aberto.", false);
            return;
        }

        var confirmed = EntityFormWindow.ShowFor(this, "Liquidar conta a receber",
            new SettleAccountForm(_finance, _session, row.Id, false, $"{row.Number} — {row.PartyName}", row.OpenAmount, await ResolveOpenCashIdAsync()), 640, 620);
        if (confirmed == true)
        {
            await ReloadAsync();
            ShowMessage("Recebimento registrado.", true);
        }
    }

    /// <summary>Estorna o recebimento de uma conta ja liquidada, ou cancela uma aberta lancada por engano.</summary>
    private async void ReverseButton_Click(object sender, RoutedEventArgs e)
    {
        if (ItemsList.SelectedItem is not AccountRow row)
        {
            ShowMessage("Selecione uma conta na lista.", false);
            return;
        }

        // No status check happens here; any selected row, open or settled, is handed to the form
        // together with the open register id.
        var form = new ReceivableReverseForm(_finance, _session, row.Id, await ResolveOpenCashIdAsync());
        var confirmed = EntityFormWindow.ShowFor(this, "Estornar / cancelar conta a receber", form, 640, 600);
        if (confirmed == true)
        {
            await ReloadAsync();
            ShowMessage(form.ResultMessage ?? "Operacao concluida.", true);
        }
    }

    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        // The colour comes from the "Success" or "Danger" brush resource; the message stays
        // visible until the next message replaces it.
        MessageText.Foreground = (Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Display projection of a Receivable: preformatted strings for binding plus the raw values
    /// that the filters, sorting and actions test.
    /// </summary>
    private sealed class AccountRow
    {
        public int Id { get; init; }
        public string Number { get; init; } = string.Empty;
        public string PartyName { get; init; } = string.Empty;
        public string Description { get; init; } = string.Empty;
        public string DueLabel { get; init; } = string.Empty;
        public DateTimeOffset DueDate { get; init; }
        public string OriginalLabel { get; init; } = string.Empty;
        public decimal OpenAmount { get; init; }
        public string OpenLabel { get; init; } = string.Empty;
        public FinancialAccountStatus Status { get; init; }
        public string StatusLabel { get; init; } = string.Empty;
        public bool IsOverdue { get; init; }
        public bool IsSettled { get; init; }
        public bool CanSettle { get; init; }
        public Customer? Customer { get; init; }
        public string SearchText { get; init; } = string.Empty;
        public string SearchDigits { get; init; } = string.Empty;

        public static AccountRow FromReceivable(Receivable r)
        {
            // Overdue needs an open balance, a status other than cancelled and a local due date
            // strictly before today; a receivable due today with 50.00 open is not overdue, and
            // one due yesterday is.
            var isOverdue = r.OpenAmount > 0m && r.Status != FinancialAccountStatus.Cancelled
                && r.DueDate.LocalDateTime.Date < DateTime.Today;
            // Both Paid and Cancelled count as settled, so cancelled rows sort after open ones and
            // can never be settled.
            var settled = r.Status is FinancialAccountStatus.Paid or FinancialAccountStatus.Cancelled;

            // Without a loaded Customer the party name falls back to "#" plus the customer id and
            // the customer parts of the search fields are blank; an overdue row shows "Vencida"
            // instead of its stored status label.
            return new AccountRow
            {
                Id = r.Id,
                Customer = r.Customer,
                Number = r.Number,
                PartyName = r.Customer?.DisplayName ?? $"#{r.CustomerId}",
                Description = r.Description,
                DueDate = r.DueDate,
                DueLabel = r.DueDate.ToString("dd/MM/yyyy"),
                OriginalLabel = r.OriginalAmount.ToString("C", CultureInfo.CurrentCulture),
                OpenAmount = r.OpenAmount,
                OpenLabel = r.OpenAmount.ToString("C", CultureInfo.CurrentCulture),
                Status = r.Status,
                StatusLabel = isOverdue ? "Vencida" : EnumLabels.FinancialStatus(r.Status),
                IsOverdue = isOverdue,
                IsSettled = settled,
                CanSettle = r.OpenAmount > 0m && !settled,
                SearchText = CustomerPickerForm.Normalize(
                    $"{r.Number} {r.Customer?.Codigo} {r.Customer?.Nome} {r.Description}"),
                SearchDigits = CustomerPickerForm.DigitsOnly($"{r.Customer?.CpfCnpj} {r.Customer?.Telefone}"),
            };
        }
    }
}
