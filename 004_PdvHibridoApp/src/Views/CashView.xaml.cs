/*
 * Shows the current user's cash register state and the register history, and runs opening,
 * withdrawal, supply, partial report and closing through modal forms. ReloadAsync is the single
 * refresh. It looks up the open register, writes the status text and enables buttons by whether a
 * register is open. It also reloads up to 50 history rows, and each successful action calls it
 * again. _open holds the register found by the last reload, and each action takes its Id from
 * there. A withdrawal needs the cash.withdraw permission or a supervisor's authorization first.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PdvHibrido.App.Dialogs;
using PdvHibrido.App.Printing;
using PdvHibrido.App.Views.Forms;
using PdvHibrido.Core.Auth;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Operations;
using PdvHibrido.Core.Security;

namespace PdvHibrido.App.Views;

/// <summary>
/// Caixa do operador: abrir, sangria/suprimento, relatório parcial, fechar e o histórico de caixas.
/// </summary>
public partial class CashView : UserControl
{
    /// <summary>
    /// A fixed pt-BR culture makes dates and money look the same whatever the machine's culture is.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    private readonly ICashRegisterService _cash;
    private readonly AuthSession _session;
    private readonly ReceiptPrinter _printer;
    private readonly IAuthService _auth;
    private readonly SessionManager _sessionManager;
    /// <summary>
    /// The current user's open register as of the last ReloadAsync; it is null when there is none
    /// or no user is logged in.
    /// </summary>
    private CashRegister? _open;

    public CashView(ICashRegisterService cash, AuthSession session, ReceiptPrinter printer, IAuthService auth,
        SessionManager sessionManager)
    {
        _cash = cash;
        _session = session;
        _printer = printer;
        _auth = auth;
        _sessionManager = sessionManager;
        InitializeComponent();
        // The data loads when the view is first shown.
        Loaded += async (_, _) => await ReloadAsync();
    }

    /// <summary>Tempo entre dois instantes, curto: "45 min", "3 h 05 min", "2 d 4 h".</summary>
    public static string Duration(DateTimeOffset from, DateTimeOffset to)
    {
        // Examples: 30 s gives "menos de 1 min", 45 min gives "45 min", 3 h 5 min gives "3 h 05
        // min", and 2 days 4 h 30 min gives "2 d 4 h" with the minutes dropped. A negative span
        // falls into the first case.
        var span = to - from;
        if (span < TimeSpan.FromMinutes(1)) return "menos de 1 min";
        if (span.TotalHours < 1) return $"{span.Minutes} min";
        if (span.TotalDays < 1) return $"{(int)span.TotalHours} h {span.Minutes:00} min";
        return $"{(int)span.TotalDays} d {span.Hours} h";
    }

    private async Task ReloadAsync()
    {
        // With no user the id is 0, which skips the lookup and shows no open register.
        var userId = _session.CurrentUser?.Id ?? 0;
        _open = userId > 0 ? await _cash.GetOpenForUserAsync(userId) : null;
        if (_open is null)
        {
            StatusText.Text = "Nenhum caixa aberto";
            StatusDetail.Text = "Abra o caixa com o valor de troco da gaveta para começar a vender.";
        }
        else
        {
            var summary = await _cash.GetSummaryAsync(_open.Id);
            StatusText.Text = $"Caixa #{_open.Id} aberto";
            StatusDetail.Text = $"Aberto em {_open.OpenedAt.ToString("dd/MM/yyyy HH:mm", PtBr)} (há {Duration(_open.OpenedAt, DateTimeOffset.Now)})"
                                + $" · {summary.SalesCount} venda(s), {Money(summary.SalesTotal)}"
                                + $" · Esperado na gaveta: {Money(summary.ExpectedBalance)}";
        }

        var isOpen = _open is not null;
        OpenButton.IsEnabled = !isOpen;
        // Either Open or the other four actions are enabled, never both.
        WithdrawButton.IsEnabled = SupplyButton.IsEnabled = PartialButton.IsEnabled = CloseButton.IsEnabled = isOpen;

        // The history loads whether or not a register is open.
        var history = await _cash.ListAsync(50);
        HistoryList.ItemsSource = history.Select(r => new HistoryRow(r)).ToList();
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

    private async void OpenButton_Click(object sender, RoutedEventArgs e)
    {
        // Only a true result from the form window, meaning the register was opened, leads to the
        // message and the reload.
        if (EntityFormWindow.ShowFor(this, "Abrir caixa", new CashOpenForm(_cash, _session), 460, 380) == true)
        {
            ShowMessage("Caixa aberto.", true);
            await ReloadAsync();
        }
    }

    private async void WithdrawButton_Click(object sender, RoutedEventArgs e)
    {
        // Guards against a click when the last reload found no open register.
        if (_open is null) return;
        // Igual ao PDV: sangria sem a permissão pede autorização de supervisor.
        if (!_sessionManager.HasPermission("cash.withdraw"))
        {
            // Without the permission a supervisor has to authorize; cancelling or a refusal ends
            // here before the form opens.
            var dialog = new SupervisorAuthWindow(_auth, "cash.withdraw", "Sangria exige autorizacao de supervisor.")
            {
                Owner = Window.GetWindow(this)
            };
            if (dialog.ShowDialog() != true) return;
        }
        await MoveAsync(isWithdraw: true);
    }

    /// <summary>
    /// A supply has no permission check and goes straight to the form.
    /// </summary>
    private async void SupplyButton_Click(object sender, RoutedEventArgs e) => await MoveAsync(isWithdraw: false);

    private async Task MoveAsync(bool isWithdraw)
    {
        if (_open is null) return;
        // The form gets the register id from the last reload.
        var form = new CashMoveForm(_cash, _session, _open.Id, isWithdraw);
        if (EntityFormWindow.ShowFor(this, isWithdraw ? "Sangria" : "Suprimento", form, 460, 380) == true)
        {
            ShowMessage(isWithdraw ? "Sangria registrada." : "Suprimento registrado.", true);
            await ReloadAsync();
        }
    }

    private void PartialButton_Click(object sender, RoutedEventArgs e)
    {
        // Opens the report of the register that is still open, without closing it.
        if (_open is not null) OpenReport(_open.Id);
    }

    private async void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        if (_open is null) return;
        // The id is copied before the reload, which sets _open to null once the register has
        // closed, so the report still opens the right register.
        var id = _open.Id;
        if (EntityFormWindow.ShowFor(this, "Fechar caixa", new CashCloseForm(_cash, _session, id), 900, 720) == true)
        {
            ShowMessage($"Caixa #{id} fechado.", true);
            await ReloadAsync();
            // Fechado: o relatório do fechamento abre para conferência e impressão.
            OpenReport(id);
        }
    }

    private void ReportButton_Click(object sender, RoutedEventArgs e) => OpenSelectedReport();

    private void HistoryList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => OpenSelectedReport();

    private void OpenSelectedReport()
    {
        // Works from the history selection, so it can open any listed register, open or closed.
        if (HistoryList.SelectedItem is not HistoryRow row)
        {
            ShowMessage("Selecione um caixa no histórico.", false);
            return;
        }
        OpenReport(row.Id);
    }

    private void OpenReport(int cashId)
        => EntityFormWindow.ShowFor(this, "Relatório do caixa", new CashReportForm(_cash, _printer, cashId), 900, 720);

    /// <summary>
    /// Currency format in pt-BR, for example 1234.5 gives "R$ 1.234,50".
    /// </summary>
    private static string Money(decimal value) => value.ToString("C", PtBr);

    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        MessageText.Foreground = (Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// A display row whose values are all turned into strings once, when the history loads.
    /// </summary>
    private sealed class HistoryRow
    {
        public HistoryRow(CashRegister r)
        {
            Id = r.Id;
            Number = $"#{r.Id}";
            Operator = r.User?.Name ?? string.Empty;
            OpenedAt = r.OpenedAt.ToString("dd/MM/yyyy HH:mm", PtBr);
            ClosedAt = r.ClosedAt?.ToString("dd/MM/yyyy HH:mm", PtBr) ?? "—";
            // For a register still open, the duration runs to the moment the row is built, so it
            // advances only on reload.
            Duration = CashView.Duration(r.OpenedAt, r.ClosedAt ?? DateTimeOffset.Now);
            Opening = Money(r.OpeningAmount);
            // Closing values that are absent, as on an open register, show as a dash.
            Expected = r.ClosingAmountSystem is { } expected ? Money(expected) : "—";
            Reported = r.ClosingAmountReported is { } reported ? Money(reported) : "—";
            Difference = r.Difference is { } diff ? Money(diff) : "—";
            Status = EnumLabels.CashStatus(r.Status);
        }

        public int Id { get; }
        public string Number { get; }
        public string Operator { get; }
        public string OpenedAt { get; }
        public string ClosedAt { get; }
        public string Duration { get; }
        public string Opening { get; }
        public string Expected { get; }
        public string Reported { get; }
        public string Difference { get; }
        public string Status { get; }
    }
}
