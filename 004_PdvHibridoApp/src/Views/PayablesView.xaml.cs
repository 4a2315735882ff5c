/*
 * Shows payable bills and lets the user create, settle or cancel them. ReloadAsync fetches the
 * dashboard totals and every payable from IFinanceService, turns each non-cancelled one into an
 * AccountRow snapshot and keeps them in _rows. ApplyFilter builds the visible list from _rows
 * using the selected filter tag and the typed search term, without calling the service again. The
 * filter buttons and the search box only re-filter. Creating, settling or cancelling opens a form
 * or a confirmation, and on success reloads everything so the totals and the rows stay in step.
 * Results go to one status line through ShowMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PdvHibrido.App.Dialogs;
using PdvHibrido.App.Views.Forms;
using PdvHibrido.Core.Auth;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Operations;

namespace PdvHibrido.App.Views;

/// <summary>
/// Painel de contas a pagar: a vencer, vencidas e liquidadas,
/// com filtro por número, fornecedor ou descrição.
/// </summary>
public partial class PayablesView : UserControl
{
    private readonly IFinanceService _finance;
    private readonly ISupplierService _suppliers;
    private readonly AuthSession _session;
    private readonly List<AccountRow> _rows = new();
    /// <summary>
    /// ApplyFilter treats any value other than overdue, paid or all as the open filter.
    /// </summary>
    private string _filter = "open";   // open | overdue | paid | all
    /// <summary>
    /// Set while a cancel request is awaited, so a second click cannot start another one.
    /// </summary>
    private bool _busy;

    public PayablesView(IFinanceService finance, ISupplierService suppliers, AuthSession session)
    {
        _finance = finance;
        _suppliers = suppliers;
        _session = session;
        InitializeComponent();
        // Data loads only once the control is loaded and its named elements exist.
        Loaded += async (_, _) => await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        // The three summary figures come from the service's dashboard, not from summing _rows, so
        // they also cover bills that a filter hides.
        var dash = await _finance.GetDashboardAsync();
        OpenText.Text = dash.OpenPayables.ToString("C");
        OverdueText.Text = dash.OverduePayables.ToString("C");
        SettledMonthText.Text = dash.SettledPayablesMonth.ToString("C");

        // Paid bills are needed as well, so the paid and all filters can show them from the same
        // cache.
        var all = await _finance.ListPayablesAsync(openOnly: false);
        _rows.Clear();
        // Cancelled bills stay out of this list.
        // Open bills come first because false sorts before true. Within each group the earliest
        // due date comes first, so the most urgent bills are on top.
        _rows.AddRange(all.Where(p => p.Status != FinancialAccountStatus.Cancelled).Select(AccountRow.FromPayable).OrderBy(r => r.IsSettled).ThenBy(r => r.DueDate));
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // TextChanged can fire while InitializeComponent is still building the tree, before these
        // fields are assigned.
        if (FilterBox is null || CountText is null || ItemsList is null)
            return;

        // The term goes through the same Normalize call that built SearchText, so the ordinal
        // Contains compares like with like.
        var term = CustomerPickerForm.Normalize(FilterBox.Text);
        // The default open view uses CanSettle, meaning a positive open amount and not Paid, so
        // partly paid and overdue bills are both listed.
        IEnumerable<AccountRow> query = _filter switch
        {
            "overdue" => _rows.Where(r => r.IsOverdue),
            "paid" => _rows.Where(r => r.Status == FinancialAccountStatus.Paid),
            "all" => _rows,
            _ => _rows.Where(r => r.CanSettle),
        };
        // An empty term skips text matching and keeps every row of the current filter.
        if (!string.IsNullOrEmpty(term))
            query = query.Where(r => r.SearchText.Contains(term, StringComparison.Ordinal));

        // The list is materialised once, so the grid and the count text describe the same set.
        var filtered = query.ToList();
        ItemsList.ItemsSource = filtered;
        CountText.Text = filtered.Count switch
        {
            0 => "Nenhuma conta neste filtro.",
            1 => "1 conta",
            _ => $"{filtered.Count} contas",
        };
    }

    private void Filter_Click(object sender, RoutedEventArgs e)
    {
        // Clicks from controls without a string Tag are ignored.
        if (sender is not Button b || b.Tag is not string f)
            return;
        _filter = f;
        // The button whose Tag equals the new filter gets the primary style and the others the
        // secondary one; a button whose Tag matches no filter string is never highlighted.
        foreach (var button in new[] { FilterOpen, FilterOverdue, FilterPaid, FilterAll })
            button.Style = (Style)FindResource(button.Tag as string == _filter ? "PrimaryButton" : "SecondaryButton");
        ApplyFilter();
    }

    private void FilterBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

    private async void NewButton_Click(object sender, RoutedEventArgs e)
    {
        var form = new PayableCreateForm(_finance, _suppliers);
        // ShowFor returns a nullable bool; only an explicit true reloads, so a cancelled or closed
        // window leaves the list as it was.
        if (EntityFormWindow.ShowFor(this, "Nova conta a pagar", form, 560, 480) == true)
        {
            await ReloadAsync();
            ShowMessage("Conta a pagar criada.", success: true);
        }
    }

    private async void ItemsList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => await SettleSelectedAsync();

    private async void SettleButton_Click(object sender, RoutedEventArgs e) => await SettleSelectedAsync();

    private async Task SettleSelectedAsync()
    {
        if (ItemsList.SelectedItem is not AccountRow row)
        {
            ShowMessage("Selecione uma conta na lista.", success: false);
            return;
        }
        // Rows with nothing open or with Paid status stop here, for example a row picked from the
        // paid filter.
        if (!row.CanSettle)
        {
            ShowMessage("Esta conta não tem saldo em aberto.", success: false);
            return;
        }
        var title = $"{row.Number} — {row.PartyName}";
        // The open amount handed to the form comes from the row snapshot taken at the last reload.
        var form = new SettleAccountForm(_finance, _session, row.Id, isPayable: true, title, row.OpenAmount);
        if (EntityFormWindow.ShowFor(this, "Liquidar conta a pagar", form, 640, 620) == true)
        {
            await ReloadAsync();
            ShowMessage("Pagamento registrado.", success: true);
        }
    }

    private async void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // A click while a cancellation is pending is dropped without a message.
        if (_busy)
            return;
        if (ItemsList.SelectedItem is not AccountRow row)
        {
            ShowMessage("Selecione uma conta na lista.", success: false);
            return;
        }
        // Only Pending bills can be cancelled, so a partly paid bill is refused here.
        if (row.Status != FinancialAccountStatus.Pending)
        {
            ShowMessage("Só é possível cancelar uma conta pendente, sem pagamento.", success: false);
            return;
        }
        // The default button is No, so pressing Enter does not confirm the cancellation.
        var confirm = MessageBox.Show(
            Window.GetWindow(this),
            $"Cancelar a conta a pagar {row.Number} — {row.PartyName}?\n\nEsta operação não pode ser desfeita.",
            "Confirmar cancelamento",
            MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (confirm != MessageBoxResult.Yes)
            return;

        _busy = true;
        try
        {
            var result = await _finance.CancelPayableAsync(row.Id);
            // The service's own message is shown in either colour, and the list reloads only when
            // the call succeeded.
            ShowMessage(result.Message, result.Success);
            if (result.Success)
                await ReloadAsync();
        }
        finally
        {
            // The flag is cleared even if the service call throws, so the cancel button does not
            // stay locked.
            _busy = false;
        }
    }

    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        // The Success and Danger brushes must exist as resources, since FindResource throws when a
        // key is missing.
        MessageText.Foreground = (Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Immutable snapshot of one payable, with display labels precomputed for binding and flags
    /// used by filtering and sorting.
    /// </summary>
    private sealed class AccountRow
    {
        public int Id { get; init; }
        public DateTimeOffset DueDate { get; init; }
        public decimal OpenAmount { get; init; }
        public FinancialAccountStatus Status { get; init; }
        public bool IsOverdue { get; init; }
        public bool IsSettled { get; init; }
        public bool CanSettle { get; init; }
        public string Number { get; init; } = string.Empty;
        public string PartyName { get; init; } = string.Empty;
        public string Description { get; init; } = string.Empty;
        public string DueLabel { get; init; } = string.Empty;
        public string OriginalLabel { get; init; } = string.Empty;
        public string OpenLabel { get; init; } = string.Empty;
        public string StatusLabel { get; init; } = string.Empty;
        public string SearchText { get; init; } = string.Empty;

        public static AccountRow FromPayable(Payable p)
        {
            // Due dates are compared as local calendar days: a bill due today is not overdue,
            // while one due yesterday with 10.00 still open is. A bill with nothing open is never
            // overdue.
            var overdue = p.OpenAmount > 0 && p.DueDate.LocalDateTime.Date < DateTime.Today;
            var settled = p.Status is FinancialAccountStatus.Paid;
            return new AccountRow
            {
                Id = p.Id,
                Number = p.Number,
                PartyName = p.Supplier?.DisplayName ?? $"#{p.SupplierId}",
                Description = p.Description,
                DueDate = p.DueDate,
                DueLabel = p.DueDate.ToString("dd/MM/yyyy"),
                OriginalLabel = p.OriginalAmount.ToString("C"),
                OpenAmount = p.OpenAmount,
                OpenLabel = p.OpenAmount.ToString("C"),
                Status = p.Status,
                StatusLabel = overdue ? "Vencida" : EnumLabels.FinancialStatus(p.Status),
                IsOverdue = overdue,
                IsSettled = settled,
                CanSettle = p.OpenAmount > 0 && !settled,
                SearchText = CustomerPickerForm.Normalize($"{p.Number} {p.Supplier?.DisplayName} {p.Description}"),
            };
        }
    }
}
