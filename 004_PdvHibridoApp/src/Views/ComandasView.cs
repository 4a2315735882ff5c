/*
 * Lists the open comandas from IComandaService, filters them locally as the user types, and opens
 * modal forms to create, edit and pay, merge or cancel them. ReloadAsync refreshes the cash banner
 * and fetches the open list into _openList. It then calls ApplyFilter, which rebuilds the
 * ComandaRow items, restores the selection and updates the buttons. Each modal that reports
 * success triggers a reload, so the grid and header totals follow the service. Most injected
 * services are held only to pass into ComandaDetailForm, and cancelling can require a supervisor's
 * authorization.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PdvHibrido.App.Dialogs;
using PdvHibrido.App.Input;
using PdvHibrido.App.Printing;
using PdvHibrido.App.Views.Forms;
using PdvHibrido.Core.Auth;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Comandas;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Integrations;
using PdvHibrido.Core.Operations;
using PdvHibrido.Core.Security;

namespace PdvHibrido.App.Views;

/// <summary>
/// Comandas — fichas/mesas/nomes que o cliente mantém abertas para pagar no fim.
/// Lista as comandas abertas (total e itens), deixa abrir uma nova, retomar, unir
/// e cancelar. Tudo roda em cima do <see cref="IComandaService"/>.
/// </summary>
public partial class ComandasView : UserControl
{
    // Apresentação sempre na cultura do sistema.
    private static readonly CultureInfo Culture = CultureInfo.CurrentCulture;

    /// <summary>
    /// Most of these services are not used by this view directly; they are forwarded to
    /// ComandaDetailForm in OpenDetailAsync, and the open and merge forms get a subset.
    /// </summary>
    private readonly IComandaService _comandas;
    private readonly IProductService _products;
    private readonly ICustomerService _customers;
    private readonly ICashRegisterService _cash;
    private readonly ISaleService _sales;
    private readonly IAuthService _auth;
    private readonly AuthSession _session;
    private readonly SessionManager _sessionManager;
    private readonly IPaymentMethodService _paymentMethods;
    private readonly ICardTerminalGateway _terminal;
    private readonly ReceiptPrinter _receipts;

    /// <summary>
    /// Set only by CancelButton_Click, to block a second cancel while the first CancelAsync is
    /// still awaited.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Cache of the last list fetched from the service; filtering, button state and the merge
    /// candidates read it, so typing never calls the service. It starts empty so those paths work
    /// before the first load.
    /// </summary>
    private IReadOnlyList<Comanda> _openList = Array.Empty<Comanda>();

    public ComandasView(IComandaService comandas, IProductService products, ICustomerService customers,
        ICashRegisterService cash, ISaleService sales, IAuthService auth, AuthSession session,
        SessionManager sessionManager, IPaymentMethodService paymentMethods, ICardTerminalGateway terminal,
        ReceiptPrinter receipts)
    {
        _comandas = comandas;
        _products = products;
        _customers = customers;
        _cash = cash;
        _sales = sales;
        _auth = auth;
        _session = session;
        _sessionManager = sessionManager;
        _paymentMethods = paymentMethods;
        _terminal = terminal;
        _receipts = receipts;

        InitializeComponent();

        // Loading waits for Loaded so the named controls exist; focus moves to search only after
        // the data arrives, so Enter immediately acts on a populated grid.
        Loaded += async (_, _) =>
        {
            await ReloadAsync();
            SearchBox.Focus();
        };
    }

    /// <summary>Recarrega a lista de comandas abertas e o aviso do caixa.</summary>
    private async Task ReloadAsync(int? selectId = null)
    {
        // The selection is captured before ItemsSource is replaced. An explicit selectId wins,
        // otherwise the selected row's id is kept, e.g. with comanda 7 selected, F5 keeps 7
        // selected if it is still open.
        var keepId = selectId ?? (ItemsList.SelectedItem as ComandaRow)?.Id;
        await UpdateCashHintAsync();
        _openList = await _comandas.ListOpenAsync();
        OpenCountText.Text = _openList.Count.ToString(Culture);
        // The header total sums every open comanda, not only the rows left by the filter.
        OpenTotalText.Text = _openList.Sum(c => c.Total).ToString("C", Culture);
        ApplyFilter(keepId);
    }

    /// <summary>Mostra um aviso quando não há caixa aberto.</summary>
    private async Task UpdateCashHintAsync()
    {
        // Without a session user the id is 0, no lookup is made and the banner shows as if no
        // register were open.
        var user = _session.CurrentUser?.Id ?? 0;
        var cash = user > 0 ? await _cash.GetOpenForUserAsync(user) : null;
        CashBanner.Visibility = cash is null ? Visibility.Visible : Visibility.Collapsed;
        // The text is constant; only the banner's visibility changes.
        CashStatusText.Text = "Nenhum caixa aberto. Dá para lançar itens, mas para fechar e pagar é preciso abrir o caixa.";
    }

    /// <summary>Filtra a grade local pelo número, identificação ou cliente digitado.</summary>
    private void ApplyFilter(int? selectId = null)
    {
        var query = SearchBox.Text?.Trim() ?? string.Empty;
        // Rows are rebuilt from the cache on every call, oldest first; an empty query keeps every
        // row.
        var rows = _openList.OrderBy(c => c.OpenedAt)
            .Select(c => new ComandaRow(c))
            .Where(r => query.Length == 0 || r.Matches(query))
            .ToList();
        ItemsList.ItemsSource = rows;

        ComandaRow? selected = null;
        // A requested id that the filter removed leaves selected null, falling through to the
        // search rule below.
        if (selectId is { } id)
        {
            selected = rows.FirstOrDefault(r => r.Id == id);
        }
        if (selected is null && query.Length > 0)
        {
            // Com busca ativa, prefere a comanda com o número exato; senão, a primeira da lista.
            selected = rows.FirstOrDefault(r => string.Equals(r.Numero, query, StringComparison.OrdinalIgnoreCase))
                       ?? (rows.Count > 0 ? rows[0] : null);
        }
        if (selected is not null)
        {
            ItemsList.SelectedItem = selected;
        }

        EmptyState.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The empty state is visible only when no row survives the filter; its text distinguishes
        // no open comandas at all from none matching the query.
        if (_openList.Count == 0)
        {
            EmptyStateText.Text = "Nenhuma comanda aberta.";
            EmptyStateHint.Text = "Use Nova comanda (F2) para abrir uma ficha.";
        }
        else
        {
            EmptyStateText.Text = $"Nenhuma comanda aberta com \"{query}\".";
            EmptyStateHint.Text = "Tecle Enter para abrir uma nova comanda com esse número.";
        }
        UpdateButtons();
    }

    /// <summary>Habilita os botões de ação conforme a linha selecionada.</summary>
    private void UpdateButtons()
    {
        // Merging needs a second open comanda to receive the items, so it stays disabled with one
        // or none.
        var has = ItemsList.SelectedItem is ComandaRow;
        OpenButton.IsEnabled = has;
        CancelButton.IsEnabled = has;
        MergeButton.IsEnabled = has && _openList.Count > 1;
    }

    private void ItemsList_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateButtons();

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Any edit of the search hides the last status message.
        MessageText.Visibility = Visibility.Collapsed;
        ApplyFilter();
    }

    /// <summary>
    /// Na caixa de busca: ↑/↓ mudam a comanda selecionada; Esc limpa a busca; Enter abre a
    /// comanda selecionada ou, sem seleção, a comanda com o número digitado (ou uma nova com esse número).
    /// </summary>
    private async void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // If MoveSelection consumed the arrow key, the event stops here and the caret stays in the
        // search box.
        if (KeyNav.MoveSelection(ItemsList, e.Key, 10))
        {
            e.Handled = true;
            return;
        }
        // Esc is swallowed only when there is text, so with an empty box it still reaches other
        // handlers.
        if (e.Key == Key.Escape && SearchBox.Text.Length > 0)
        {
            // Esc limpa a busca.
            e.Handled = true;
            SearchBox.Clear();
            return;
        }
        if (e.Key != Key.Enter)
        {
            return;
        }
        e.Handled = true;
        var query = SearchBox.Text.Trim();
        // A selected row wins over the typed number; since ApplyFilter auto-selects the exact or
        // first match, Enter with a query usually opens that row.
        if (ItemsList.SelectedItem is ComandaRow row)
        {
            await OpenDetailAsync(row.Id);
            return;
        }
        if (query.Length == 0)
        {
            return;
        }
        // Reached only when nothing is selected, i.e. the filter found no row. The service is
        // asked for an open comanda with that exact number, and if there is none, a new one is
        // opened with the number pre-filled.
        var existing = await _comandas.FindOpenByNumberAsync(query);
        if (existing is not null)
        {
            await OpenDetailAsync(existing.Id);
        }
        else
        {
            await OpenNewAsync(query);
        }
    }

    /// <summary>Enter na lista abre o detalhe da comanda selecionada.</summary>
    private async void ItemsList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && ItemsList.SelectedItem is ComandaRow row)
        {
            e.Handled = true;
            await OpenDetailAsync(row.Id);
        }
    }

    /// <summary>
    /// Atalhos do ecrã: F2 abre uma nova comanda e F5 recarrega a lista.
    /// </summary>
    private async void View_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Handling these in PreviewKeyDown makes F2 and F5 work while focus is in the search box
        // or the grid.
        if (e.Key == Key.F2)
        {
            e.Handled = true;
            await OpenNewAsync();
        }
        else if (e.Key == Key.F5)
        {
            e.Handled = true;
            await ReloadAsync();
        }
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

    private async void NewButton_Click(object sender, RoutedEventArgs e) => await OpenNewAsync();

    /// <summary>Abre a comanda; se vier de uma busca pelo número, pré-preenche o número.</summary>
    private async Task OpenNewAsync(string? number = null)
    {
        var form = new ComandaOpenForm(_comandas, _customers, _session, number);
        // Only a true dialog result with a non-null Created continues: the list reloads with the
        // new comanda selected and its detail opens straight away.
        if (EntityFormWindow.ShowFor(this, "Nova comanda", form, width: 520, height: 520) == true && form.Created is { } created)
        {
            // Clearing the search first keeps the new comanda from being hidden by the filter when
            // ReloadAsync selects it.
            SearchBox.Clear();
            await ReloadAsync(created.Id);
            await OpenDetailAsync(created.Id);
        }
    }

    private async void EditButton_Click(object sender, RoutedEventArgs e) => await OpenSelectedDetailAsync();

    private async void ItemsList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => await OpenSelectedDetailAsync();

    private async Task OpenSelectedDetailAsync()
    {
        if (ItemsList.SelectedItem is not ComandaRow row)
        {
            ShowMessage("Selecione uma comanda.", false);
            return;
        }
        await OpenDetailAsync(row.Id);
    }

    /// <summary>Abre o detalhe da comanda. Pagar fecha a comanda; recarrega o que sobrou.</summary>
    private async Task OpenDetailAsync(int comandaId)
    {
        var form = new ComandaDetailForm(_comandas, _products, _customers, _sales, _cash, _auth, _session,
            _sessionManager, _paymentMethods, _terminal, _receipts, comandaId);
        // A true dialog result is taken as the comanda having been paid and closed; any other
        // result means it was only edited or left.
        var paid = EntityFormWindow.ShowFor(this, "Comanda", form, width: 1060, height: 720) == true;

        SearchBox.Clear();
        // A paid comanda has left the open list, so no id is kept; otherwise the same comanda
        // stays selected.
        await ReloadAsync(paid ? null : comandaId);
        if (paid)
        {
            ShowMessage(form.ResultMessage ?? "Comanda fechada e paga.", true);
        }
        SearchBox.Focus();
    }

    private async void MergeButton_Click(object sender, RoutedEventArgs e)
    {
        if (ItemsList.SelectedItem is not ComandaRow source)
        {
            ShowMessage("Selecione a comanda de origem (os itens dela vão para a outra).", false);
            return;
        }
        // The selected comanda is the source whose items move; every other cached open comanda is
        // offered as the target.
        var others = _openList.Where(c => c.Id != source.Id).ToList();
        if (others.Count == 0)
        {
            ShowMessage("Não há outra comanda aberta para unir.", false);
            return;
        }

        var form = new ComandaMergeForm(_comandas, _session, source.Id, source.Numero, others);
        if (EntityFormWindow.ShowFor(this, "Unir comandas", form, width: 480, height: 320) == true)
        {
            await ReloadAsync();
            ShowMessage("Comandas unidas.", true);
        }
    }

    private async void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // A click while a cancel is pending shows the same message as having nothing selected.
        if (_busy || ItemsList.SelectedItem is not ComandaRow row)
        {
            ShowMessage("Selecione uma comanda.", false);
            return;
        }

        // The cancel is attributed to this user id; 0 means there is no session user.
        var user = _session.CurrentUser?.Id ?? 0;
        if (user <= 0)
        {
            ShowMessage("Usuário não autenticado.", false);
            return;
        }

        // No is the default button, so a stray Enter does not cancel. The item count and total are
        // added only when there are non-voided items.
        if (MessageBox.Show(Window.GetWindow(this),
                $"Cancelar a comanda {row.Numero}?" +
                (row.ItensCount > 0 ? $"\n\n{row.ItensLabel} item(ns) somando {row.TotalLabel} não serão cobrados." : string.Empty),
                "Cancelar comanda", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        // An empty comanda can be cancelled by any logged-in user; one with items needs
        // sales.cancel_sale or a supervisor's approval.
        if (row.ItensCount > 0 && !EnsurePermission("sales.cancel_sale", "Cancelar comanda com itens exige permissão ou autorização de supervisor."))
        {
            return;
        }

        // Set only after the confirmations; the finally block resets it even if CancelAsync
        // throws.
        _busy = true;
        try
        {
            var result = await _comandas.CancelAsync(row.Id, user);
            // On failure the service's message is shown and the list is left unchanged.
            ShowMessage(result.Success ? $"Comanda {row.Numero} cancelada." : result.Message, result.Success);
            if (result.Success)
            {
                await ReloadAsync();
            }
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>Mesma política da venda: permissão ou supervisor.</summary>
    private bool EnsurePermission(string permissionCode, string reason)
    {
        // The supervisor window opens only when the session lacks the permission, and only its
        // true result counts as granted.
        if (_sessionManager.HasPermission(permissionCode))
        {
            return true;
        }
        var auth = new SupervisorAuthWindow(_auth, permissionCode, reason) { Owner = Window.GetWindow(this) };
        return auth.ShowDialog() == true;
    }

    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        // The color comes from the Success or Danger brush resource; FindResource throws if the
        // key cannot be found.
        MessageText.Foreground = (Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }

    // ------------------------------------------------------------------
    // Helpers de apresentação.
    // ------------------------------------------------------------------

    internal static string KindLabel(ComandaKind kind) => kind switch
    {
        ComandaKind.NamedTab => "Nome",
        ComandaKind.Table => "Mesa",
        _ => "Ficha"
    };

    /// <summary>
    /// Each step rounds down: 90 seconds gives "há 1 min", 135 minutes gives "há 2 h 15 min", 50
    /// hours gives "há 2 dia(s)". A future time yields a negative span and shows "agora". The value
    /// is computed once per row, so it does not advance while the grid is shown.
    /// </summary>
    internal static string Elapsed(DateTimeOffset since)
    {
        var span = DateTimeOffset.Now - since;
        if (span.TotalMinutes < 1) return "agora";
        if (span.TotalMinutes < 60) return $"há {(int)span.TotalMinutes} min";
        if (span.TotalHours < 24) return $"há {(int)span.TotalHours} h {span.Minutes:00} min";
        return $"há {(int)span.TotalDays} dia(s)";
    }

    /// <summary>
    /// Read-only projection bound by the grid; every display string is computed once in the
    /// constructor.
    /// </summary>
    private sealed class ComandaRow
    {
        public ComandaRow(Comanda c)
        {
            Id = c.Id;
            Numero = c.DisplayNumber;
            Identificacao = string.IsNullOrWhiteSpace(c.Label) ? "Sem identificação" : c.Label;
            Tipo = KindLabel(c.Kind);
            // A missing customer, or one marked as consumidor final, shows a dash.
            Cliente = c.Customer is { IsConsumidorFinal: false } customer ? customer.Nome : "—";
            // Voided items are left out of the count, while Total is taken from the entity as it
            // is.
            ItensCount = c.Items.Count(x => x.VoidedAt is null);
            ItensLabel = ItensCount.ToString(Culture);
            TotalLabel = c.Total.ToString("C", Culture);
            AbertaHa = Elapsed(c.OpenedAt);
            // The opening time is converted to local time before being formatted as day/month
            // hour:minute.
            AbertaEm = c.OpenedAt.ToLocalTime().ToString("dd/MM HH:mm", Culture);
        }

        public int Id { get; }
        public string Numero { get; }
        public string Identificacao { get; }
        public string Tipo { get; }
        public string Cliente { get; }
        public int ItensCount { get; }
        public string ItensLabel { get; }
        public string TotalLabel { get; }
        public string AbertaHa { get; }
        public string AbertaEm { get; }

        /// <summary>
        /// The number is matched case-insensitively with ordinal comparison, while the label and
        /// customer use current-culture comparison. The placeholders "Sem identificação" and "—"
        /// are matched like real values.
        /// </summary>
        public bool Matches(string term) =>
            Numero.Contains(term, StringComparison.OrdinalIgnoreCase)
            || Identificacao.Contains(term, StringComparison.CurrentCultureIgnoreCase)
            || Cliente.Contains(term, StringComparison.CurrentCultureIgnoreCase);
    }
}
