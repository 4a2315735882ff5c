/*
 * Point-of-sale screen that builds a cart, tracks the operator's open cash register and hands
 * payment to a separate checkout window. On load it looks up the current user's open register,
 * which enables or disables the sale controls, then downloads the active catalog into memory for
 * type-ahead suggestions. Text in the search box runs through a 150 ms debounce timer into
 * ShowSuggestions, while Enter, the add button, the suggestion list and the browse form all end in
 * AddToCartAsync, which quotes the unit price through the pricing service and merges lines per
 * product. The cart and payment collections are shared by reference with the checkout, and the
 * pending-sale state (supervisor overrides, linked comanda, its discount and customer) lives in
 * fields until ResetPendingSale clears it after a successful checkout or a cart clear.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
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
using PdvHibrido.Core.Settings;
using PdvHibrido.Core.Stock;

namespace PdvHibrido.App.Views;

public partial class PosView : UserControl
{
    /// <summary>
    /// Services are set once in the constructor; most are only passed on to the forms opened from
    /// this view (checkout, return, reprint, cash moves).
    /// </summary>
    private readonly ISaleService _sales;
    private readonly ICashRegisterService _cash;
    private readonly IProductService _products;
    private readonly ICustomerService _customers;
    private readonly IStockService _stock;
    private readonly IPricingService _pricing;
    private readonly IComandaService _comandas;
    private readonly AuthSession _session;
    private readonly IAuthService _auth;
    private readonly SessionManager _sessionManager;
    private readonly IPaymentMethodService _paymentMethods;
    private readonly ICardTerminalGateway _terminal;
    private readonly ReceiptPrinter _receipts;
    /// <summary>
    /// CartList binds to _cart in the constructor, and the checkout context gets the same
    /// collection, so the checkout window edits these very CartLine objects; _payments lives across
    /// checkout openings until a clear or comanda import empties it.
    /// </summary>
    private readonly ObservableCollection<CartLine> _cart = new();
    private readonly ObservableCollection<PaymentLine> _payments = new();
    /// <summary>
    /// Null means the current user has no open register; EnsureCashAsync sets this and
    /// _checkoutEnabled together so the two stay in step.
    /// </summary>
    private CashRegister? _openCash;
    private bool _checkoutEnabled;
    /// <summary>
    /// Copied back from the checkout context when the payment window is confirmed, and reset to
    /// false by ResetPendingSale.
    /// </summary>
    private bool _discountOverrideGranted;
    private bool _creditOverrideGranted;
    /// <summary>
    /// Filled by ImportComanda_Click and passed to the checkout as the comanda id, initial discount
    /// and preselected customer.
    /// </summary>
    private int? _linkedComandaId;
    private decimal _pendingDiscount;
    private int? _pendingCustomerId;
    /// <summary>
    /// True from the moment * is typed in the search box until Enter, Esc, an emptying Backspace or
    /// any non-digit key ends it; _qtyTyped holds the digits with a comma as decimal separator, at
    /// most 8 characters.
    /// </summary>
    private bool _qtyCapture;
    private string _qtyTyped = string.Empty;
    /// <summary>
    /// ShowSuggestions asks the filter for one more than this so it can tell whether more matches
    /// exist than are shown.
    /// </summary>
    private const int MaxSuggestions = 8;
    /// <summary>
    /// Each search text change stops and restarts this timer, so suggestions are computed 150 ms
    /// after the last keystroke rather than on every key.
    /// </summary>
    private readonly DispatcherTimer _suggestTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(150)

    };
    /// <summary>
    /// _catalogLoading keeps overlapping refreshes from starting; _catalogLoadedAt starting at
    /// MinValue makes the catalog count as stale until the first load succeeds.
    /// </summary>
    private bool _catalogLoading;
    private IReadOnlyList<Product> _catalog = Array.Empty<Product>();
    private DateTime _catalogLoadedAt = DateTime.MinValue;
    // "7*789" ou "3x 456": prefixo opcional de quantidade no campo de busca.
    private static readonly Regex QtyPrefixRegex = new(
        @"^\s*(\d+(?:[.,]\d+)?)\s*[xX\*]\s*(.+)$", RegexOptions.Compiled);

    public PosView(
        ISaleService sales,
        ICashRegisterService cash,
        IProductService products,
        ICustomerService customers,
        IStockService stock,
        IPricingService pricing,
        IComandaService comandas,
        AuthSession session,
        IAuthService auth,
        SessionManager sessionManager,
        IPaymentMethodService paymentMethods,
        ICardTerminalGateway terminal,
        ReceiptPrinter receipts)
    {
        _paymentMethods = paymentMethods;
        _terminal = terminal;
        _receipts = receipts;
        _sales = sales;
        _cash = cash;
        _products = products;
        _customers = customers;
        _stock = stock;
        _pricing = pricing;
        _comandas = comandas;
        _session = session;
        _auth = auth;
        _sessionManager = sessionManager;
        // InitializeComponent must run before CartList and the other named controls are touched.
        InitializeComponent();
        CartList.ItemsSource = _cart;
        // The tick stops the timer first, so one pause in typing produces exactly one
        // ShowSuggestions call.
        _suggestTimer.Tick += (_, _) =>
        {
            _suggestTimer.Stop();
            ShowSuggestions();
        };
        // Stopping on Unloaded keeps a pending tick from updating the dropdown after the view has
        // left the screen.
        Unloaded += (_, _) =>
        {
            _suggestTimer.Stop();
        };
    }

    /// <summary>
    /// Being async void, any exception escaping here would reach the dispatcher, so the whole load
    /// is wrapped. The register is checked first because the search and suggestion paths depend on
    /// _checkoutEnabled; the catalog download comes last so the operator can start typing while it
    /// loads.
    /// </summary>
    private async void PosView_Loaded(object sender, RoutedEventArgs e)
    {
        // Making the view itself focusable lets its PreviewKeyDown shortcuts work even when the
        // search box is disabled for lack of a register.
        Focusable = true;
        Focus();
        try
        {
            await EnsureCashAsync();
            SearchBox.Focus();
            await RefreshCatalogAsync();
        }
        catch (Exception ex)
        {
            ShowMessage("Falha ao carregar o PDV: " + ex.Message, false);
        }
    }

    private async Task EnsureCashAsync()
    {
        // With no logged-in user the id becomes 0, the lookup is skipped and the register is
        // treated as closed.
        var userId = _session.CurrentUser?.Id ?? 0;
        _openCash = userId > 0 ? await _cash.GetOpenForUserAsync(userId) : null;
        _checkoutEnabled = _openCash is not null;
        if (_openCash is null)
        {
            CashStatusText.Text = "Nenhum caixa aberto. Abra o caixa antes de vender.";
            CashStatusText.Foreground = (Brush)FindResource("Danger");
            // Only the sale inputs and cash-move buttons are switched; reprint and return are left
            // untouched and stay available without an open register.
            SetPosEnabled(false);
        }
        else
        {
            CashStatusText.Text = $"Caixa #{_openCash.Id} aberto — {_openCash.OpenedAt:dd/MM/yyyy HH:mm}";
            CashStatusText.Foreground = (Brush)FindResource("Success");
            SetPosEnabled(true);
        }

        RefreshTotals();
    }

    /// <summary>
    /// Called with the same flag that _checkoutEnabled gets, so the handlers' own _checkoutEnabled
    /// checks and the disabled controls agree.
    /// </summary>
    private void SetPosEnabled(bool enabled)
    {
        CheckoutButton.IsEnabled = enabled;
        AddProductButton.IsEnabled = enabled;
        SearchBox.IsEnabled = enabled;
        QtyBox.IsEnabled = enabled;
        SangriaButton.IsEnabled = enabled;
        SupplyButton.IsEnabled = enabled;
    }

    private void PosView_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // typing is true when focus is in a text or password box, except the search box while it
        // is empty and no quantity is being captured. Example: with the empty search box focused,
        // + raises the selected line's quantity; once "ab" is typed, + goes into the text instead.
        var typing = Keyboard.FocusedElement is TextBox or PasswordBox
                     && (!ReferenceEquals(Keyboard.FocusedElement, SearchBox)
                         || SearchBox.Text.Length > 0 || _qtyCapture);

        // Enter ou Esc no carrinho devolvem o foco para a busca.
        if (Keyboard.FocusedElement is DependencyObject dependency
            && CartList.IsAncestorOf(dependency) && e.Key is Key.Enter or Key.Escape)
        {
            SearchBox.Focus();
            e.Handled = true;
            return;
        }
        // Re-imprimir cupom: Alt+F10.
        if (e.Key == Key.System && e.SystemKey == Key.F10)
        {
            ReprintButton_Click(sender, e);
            e.Handled = true;
            return;
        }

        // Each function key is marked handled so it never reaches the focused control; F5 only
        // re-reads the register status.
        switch (e.Key)
        {
            case Key.F2:
                SearchBox.Focus();
                SearchBox.SelectAll();
                e.Handled = true;
                break;
            case Key.F3:
                BrowseProducts_Click(sender, e);
                e.Handled = true;
                break;
            case Key.F4:
                CheckoutButton_Click(sender, e);
                e.Handled = true;
                break;
            case Key.F5:
                // Not awaited; the key handler returns at once while the register lookup runs.
                _ = EnsureCashAsync();
                e.Handled = true;
                break;
            case Key.F6:
                SangriaButton_Click(sender, e);
                e.Handled = true;
                break;
            case Key.F7:
                SupplyButton_Click(sender, e);
                e.Handled = true;
                break;
            case Key.F8:
                ReturnButton_Click(sender, e);
                e.Handled = true;
                break;
            case Key.F9:
                ImportComanda_Click(sender, e);
                e.Handled = true;
                break;
            case Key.Delete when !typing:
                RemoveLine_Click(sender, e);
                e.Handled = true;
                break;
            // Both case labels share one body, which checks e.Key again to choose between adding
            // and subtracting one unit.
            case Key.OemPlus or Key.Add when !typing:
            case Key.OemMinus or Key.Subtract when !typing:
                if (e.Key is Key.OemPlus or Key.Add)
                    PlusQty_Click(sender, e);
                else
                    MinusQty_Click(sender, e);
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// async void because adding to the cart awaits the pricing and product services.
    /// </summary>
    private async void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        var resultsVisible = SearchResultsHost.Visibility == Visibility.Visible;
        switch (e.Key)
        {
            case Key.Enter:
                e.Handled = true;
                // If the debounce is still pending, the suggestions are built now, so Enter
                // pressed within 150 ms of the last key acts on the list for the current text and
                // not an older one.
                if (_suggestTimer.IsEnabled)
                {
                    _suggestTimer.Stop();
                    ShowSuggestions();                         // resolve antes de Enter
                    resultsVisible = SearchResultsHost.Visibility == Visibility.Visible;
                }
                // A highlighted suggestion wins; otherwise the whole text goes through the service
                // search, which also handles barcodes and codes that never open the dropdown.
                if (resultsVisible && SearchResultsBox.SelectedItem is ProductPick pick)
                    await AddPickAsync(pick);
                else
                    await AddProductFromSearchAsync();
                break;
            case Key.Escape:
                // The first Esc only closes the dropdown; a second one clears the text and the
                // message.
                if (resultsVisible)
                    SetSearchResultsVisible(false);
                else
                {
                    SearchBox.Text = string.Empty;
                    MessageText.Visibility = Visibility.Collapsed;
                }
                e.Handled = true;
                break;
        }
    }

    /// <summary>Navega com setas/Page pelos itens do carrinho.</summary>
    private bool SelectCartLine(Key key)
    {
        // The result of the move is returned as-is so the caller can set e.Handled from it; the
        // hint message is only shown when a line ends up selected.
        if (!KeyNav.MoveSelection(CartList, key, page: 10))
            return false;
        if (CartList.SelectedItem is CartLine line)
            ShowMessage($"Item selecionado: {line.Description}. + / - alteram a quantidade, Delete remove.", true);
        return true;
    }

    /// <summary>
    /// Restarted on every change, including text set by code, such as clearing the box after an
    /// add.
    /// </summary>
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        _suggestTimer.Stop();
        if (_qtyCapture)
            return;          // digitando qtd pelo asterisco: sem sugestoes
        _suggestTimer.Start();
    }

    private void QtyBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter/Esc no campo de quantidade voltam o foco para a busca.
        if (e.Key is Key.Enter or Key.Escape)
        {
            SearchBox.Focus();
            e.Handled = true;
        }
    }

    private void ShowSuggestions()
    {
        // The quantity prefix is dropped first, so "3*cafe" suggests products for "cafe".
        var (_, query) = ParseQtyAndQuery(SearchBox.Text ?? string.Empty);
        query = query.Trim();
        // Exige 2 caracteres e pelo menos uma letra: codigos de barras longos e
        // buscas numericas curtas nao disparam o dropdown.
        if (query.Length < 2 || !query.Any(char.IsLetter) || !_checkoutEnabled)
        {
            // This branch is also taken when no register is open, so the dropdown never appears
            // then.
            if (SearchResultsHost.Visibility == Visibility.Visible)
                SetSearchResultsVisible(false);
            return;
        }

        // Catalogo antigo (> 2min): recarrega em segundo plano apos mostrar.
        if (DateTime.Now - _catalogLoadedAt > TimeSpan.FromMinutes(2))
            _ = RefreshCatalogAsync(showAfter: true);

        // Matching runs against the in-memory catalog, which may be old while a background refresh
        // runs; that refresh calls ShowSuggestions again when it finishes if the search box still
        // has focus.
        var matches = ProductSearch.Filter(_catalog, query, MaxSuggestions + 1);
        if (matches.Count == 0)
        {
            SetSearchResultsVisible(false);
            ShowMessage("Nenhum produto com esse nome. F3 abre a busca completa.", false);
            return;
        }

        // Remembering the earlier state lets the fade play only when the dropdown first opens, not
        // on each keystroke.
        var wasVisible = SearchResultsHost.Visibility == Visibility.Visible;
        SearchResultsBox.ItemsSource = matches.Take(MaxSuggestions)
            .Select(p => new ProductPick(p)).ToList();
        SearchResultsBox.SelectedIndex = 0;        // Enter adiciona o mais bem ranqueado
        if (!wasVisible)
            SetSearchResultsVisible(true);
        ShowMessage(matches.Count > MaxSuggestions
            ? "Setas escolhem, Enter adiciona. Ha mais resultados: continue digitando ou F3."
            : "Setas escolhem, Enter adiciona, Esc fecha.", true);
    }

    /// <summary>Baixa o catalogo ativo em memoria.</summary>
    private async Task RefreshCatalogAsync(bool showAfter = false)
    {
        // A second call while a download is running returns at once without waiting for it.
        if (_catalogLoading)
            return;
        _catalogLoading = true;
        try
        {
            // Same argument set as the lookup in AddProductFromSearchAsync, with no query text so
            // the whole list comes back.
            _catalog = await _products.ListAsync(null, null, true, null, null, true);
            // The timestamp moves only on success, so after a failed load the catalog stays stale
            // and the next suggestion pass tries again.
            _catalogLoadedAt = DateTime.Now;
            // showAfter is used by the stale-catalog refresh so the dropdown is rebuilt from the
            // new list.
            if (showAfter && SearchBox.IsKeyboardFocused)
                ShowSuggestions();
        }
        catch (Exception ex)
        {
            ShowMessage("Falha ao carregar produtos: " + ex.Message, false);
        }
        finally
        {
            _catalogLoading = false;
        }
    }

    /// <summary>Adiciona o item sugerido, respeitando 5*produto do campo.</summary>
    private async Task AddPickAsync(ProductPick pick)
    {
        // A prefix typed in the search box takes priority over the Qtd field. Example: "5*caf"
        // with Qtd 2 adds 5 units; "caf" with Qtd 2 adds 2.
        var (qty, _) = ParseQtyAndQuery(SearchBox.Text ?? string.Empty);
        await AddToCartAsync(pick.Product, qty > 0 ? qty : GetQtyFromBox());
        SetSearchResultsVisible(false);
        SearchBox.Text = string.Empty;
        ResetQtyBox();
        SearchBox.Focus();
    }

    /// <summary>
    /// A * is swallowed rather than inserted, and the following digits are diverted into QtyBox
    /// while the search text is left as it was.
    /// </summary>
    private void SearchBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (e.Text == "*")
        {
            // Abre a captura da quantidade direto.
            _qtyCapture = true;
            _qtyTyped = string.Empty;
            QtyBox.Text = string.Empty;
            ShowMessage("Digite a quantidade (vai para o campo Qtd) e tecle Enter.", true);
            e.Handled = true;
        }
        else if (_qtyCapture)
        {
            switch (e.Text)
            {
                // Digits, comma and dot are accepted; a dot is stored as a comma, and a second
                // separator or a ninth character is ignored but still swallowed. Example: typing 1
                // . 5 leaves "1,5" in QtyBox.
                case { Length: 1 } when char.IsDigit(e.Text[0]) || e.Text is "," or ".":
                    if (_qtyTyped.Length < 8 && !(e.Text is "," or "." && _qtyTyped.Contains(',')))
                    {
                        _qtyTyped += e.Text == "." ? "," : e.Text;
                        QtyBox.Text = _qtyTyped;
                    }
                    e.Handled = true;
                    break;
                default:
                    // The key is not marked handled, so after capture ends the character lands in
                    // the search box as normal.
                    EndQtyCapture();              // qualquer outra tecla resume o fluxo
                    break;
            }
        }
    }

    /// <summary>
    /// Navigation keys are only redirected with no modifiers held and outside quantity capture.
    /// </summary>
    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Setas/PageUp/PageDown vindas do campo: navegam pelas sugestoes ou pelo
        // carrinho. Backspace nunca e interceptado.
        if (!_qtyCapture && Keyboard.Modifiers == ModifierKeys.None
            && e.Key is Key.Down or Key.Up or Key.PageDown or Key.PageUp)
        {
            // While suggestions are open, arrows move through them; otherwise they move through
            // the cart.
            e.Handled = SearchResultsHost.Visibility == Visibility.Visible
                ? KeyNav.MoveSelection(SearchResultsBox, e.Key)
                : SelectCartLine(e.Key);
            return;
        }

        // The remaining keys are only redefined during capture.
        if (!_qtyCapture)
            return;
        switch (e.Key)
        {
            case Key.Back:
                // Backspace removes the last captured character; on an empty capture it ends
                // capture, which leaves Qtd at 1.
                if (_qtyTyped.Length > 0)
                {
                    _qtyTyped = _qtyTyped[..^1];
                    QtyBox.Text = _qtyTyped;
                }
                else
                    EndQtyCapture();
                e.Handled = true;
                break;
            case Key.Escape:
                // Cancela a quantidade digitada e volta para 1.
                _qtyCapture = false;
                ResetQtyBox();
                MessageText.Visibility = Visibility.Collapsed;
                e.Handled = true;
                break;
            case Key.Enter:
                // Confirma a quantidade e segue o fluxo de digitar o produto.
                EndQtyCapture();
                // When the search box already has text, Enter is left unhandled, so
                // SearchBox_KeyDown also receives it and adds the product with the new quantity.
                // Example: type "caf", then *, 3, Enter, and 3 units are added.
                if (string.IsNullOrWhiteSpace(SearchBox.Text))
                {
                    ShowMessage($"Quantidade {GetQtyFromBox():0.###}. Agora informe o produto.", true);
                    e.Handled = true;
                }
                break;
        }
    }

    /// <summary>
    /// The captured text is parsed as pt-BR because it always uses a comma separator. Example:
    /// "1,5" parses to 1.5 and is shown with the current culture's separator; an empty or zero
    /// capture resets Qtd to 1.
    /// </summary>
    private void EndQtyCapture()
    {
        _qtyCapture = false;
        // Mantem o valor digitado (confirma); se nada foi digitado, volta para 1.
        if (decimal.TryParse(_qtyTyped, NumberStyles.Number,
                CultureInfo.GetCultureInfo("pt-BR"), out var qty) && qty > 0)
            QtyBox.Text = decimal.Round(qty, 3).ToString("0.###", CultureInfo.CurrentCulture);
        else
            ResetQtyBox();
        MessageText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Also runs when code sets the text, so ResetQtyBox and EndQtyCapture update the highlight
    /// too.
    /// </summary>
    private void QtyBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Quantidade diferente de 1 fica destacada, evitando vender vários
        // itens por engano.
        var highlight = _qtyCapture || GetQtyFromBox() != 1m;
        QtyBox.Background = highlight ? (Brush)FindResource("AccentSoft") : Brushes.Transparent;
        QtyBox.Foreground = highlight ? (Brush)FindResource("Accent") : (Brush)FindResource("TextPrimary");
        QtyBox.FontWeight = highlight ? FontWeights.Bold : FontWeights.Normal;
    }

    /// <summary>
    /// Reached when keyboard focus is inside the suggestion list itself rather than in the search
    /// box.
    /// </summary>
    private async void SearchResultsBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && SearchResultsBox.SelectedItem is ProductPick pick)
        {
            e.Handled = true;
            await AddPickAsync(pick);
        }
        // Esc com a lista aberta fecha os resultados e volta para a busca.
        else if (e.Key == Key.Escape)
        {
            SetSearchResultsVisible(false);
            SearchBox.Focus();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Up on the first item, or with nothing selected, hands focus back to the search box with the
    /// caret at the end of the text.
    /// </summary>
    private void SearchResultsBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Subir no primeiro item devolve o foco ao campo de busca.
        if (e.Key == Key.Up && SearchResultsBox.SelectedIndex <= 0)
        {
            SearchBox.Focus();
            SearchBox.CaretIndex = SearchBox.Text.Length;
            e.Handled = true;
        }
    }

    private async void AddProductButton_Click(object sender, RoutedEventArgs e)
    {
        await AddProductFromSearchAsync();
    }

    /// <summary>
    /// Shared by the add button and by Enter when no suggestion is selected.
    /// </summary>
    private async Task AddProductFromSearchAsync()
    {
        if (!_checkoutEnabled)
        {
            ShowMessage("Abra o caixa para vender.", false);
            return;
        }
        var raw = (SearchBox.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(raw))
        {
            ShowMessage("Informe codigo ou descricao. Para varias unidades: * e a quantidade.", false);
            return;
        }

        // Example: "2*123" gives quantity 2 and query "123"; a lone "2*" fails the regex's need
        // for text after the separator, so the whole "2*" becomes the query.
        var (qtyFromInput, query) = ParseQtyAndQuery(raw);
        if (string.IsNullOrWhiteSpace(query))
        {
            ShowMessage("Informe o produto apos a quantidade (ex.: 2*123).", false);
            return;
        }

        // A zero from the parser means no prefix, so the Qtd field's value is used.
        var qty = qtyFromInput > 0 ? qtyFromInput : GetQtyFromBox();
        var products = await _products.ListAsync(query, null, true, null, null, true);
        if (products.Count == 0)
        {
            SetSearchResultsVisible(false);
            ShowMessage("Produto nao encontrado.", false);
            return;
        }

        // An exact internal code or barcode match wins even when the search also returned other
        // products, such as ones whose description contains the same digits.
        var exact = products.FirstOrDefault(p =>
            string.Equals(p.InternalCode, query, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(p.Barcode, query, StringComparison.OrdinalIgnoreCase));
        // One result, or an exact code match, is added straight away and the search fields are
        // reset.
        if (products.Count == 1 || exact is not null)
        {
            SetSearchResultsVisible(false);
            await AddToCartAsync(exact ?? products[0], qty);
            SearchBox.Text = string.Empty;
            ResetQtyBox();
            SearchBox.Focus();
            return;
        }

        // The chosen quantity is shown in Qtd while the list is open; AddPickAsync re-reads the
        // prefix from the unchanged search text, so the same quantity is used either way.
        QtyBox.Text = qty.ToString("0.###", CultureInfo.CurrentCulture);
        SearchResultsBox.ItemsSource = products.Select(p => new ProductPick(p)).ToList();
        SetSearchResultsVisible(true);
        ShowMessage($"Encontrados {products.Count} produtos. Enter ou duplo clique para adicionar ({qty:0.###} un).", true);
    }

    private static (decimal Qty, string Query) ParseQtyAndQuery(string raw)
    {
        // The pattern takes optional spaces, a number with an optional dot or comma fraction, then
        // x, X or *, then the rest. Example: "7*789" gives (7, "789") and "2,5x queijo" gives
        // (2.5, "queijo").
        var match = QtyPrefixRegex.Match(raw);
        if (match.Success &&
            decimal.TryParse(match.Groups[1].Value.Replace(',', '.'), NumberStyles.Number,
                CultureInfo.InvariantCulture, out var qty) &&
            qty > 0)
        {
            // Quantities keep at most three decimals; "0*abc" fails the positive check and falls
            // through, returning the whole text as the query.
            return (decimal.Round(qty, 3), match.Groups[2].Value.Trim());
        }
        return (0m, raw);
    }

    /// <summary>
    /// Tries invariant parsing after turning commas into dots, then the current culture.
    /// </summary>
    private decimal GetQtyFromBox()
    {
        if (decimal.TryParse(QtyBox.Text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var qty) ||
            decimal.TryParse(QtyBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out qty))
        {
            // Zero, negative and unparsable values all become 1, so callers always get a positive
            // quantity. Example: "1,5" becomes 1.5, "abc" becomes 1.
            return qty > 0 ? decimal.Round(qty, 3) : 1m;
        }
        return 1m;
    }

    /// <summary>
    /// The flag is cleared before the text is set, so QtyBox_TextChanged sees capture off and drops
    /// the highlight when the value returns to 1.
    /// </summary>
    private void ResetQtyBox()
    {
        _qtyCapture = false;
        QtyBox.Text = "1";
    }

    /// <summary>
    /// Box and host are toggled together because the visibility checks elsewhere read the host.
    /// </summary>
    private void SetSearchResultsVisible(bool visible)
    {
        var v = visible ? Visibility.Visible : Visibility.Collapsed;
        SearchResultsBox.Visibility = v;
        SearchResultsHost.Visibility = v;
        if (visible)
        {
            // Fade suave no dropdown, sem deslocar o layout.
            SearchResultsHost.Opacity = 0;
            var anim = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180));
            SearchResultsHost.BeginAnimation(OpacityProperty, anim);
        }
    }

    private async void SearchResultsBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (SearchResultsBox.SelectedItem is ProductPick pick)
            await AddPickAsync(pick);
    }

    /// <summary>
    /// Quoting awaits the pricing service before the cart is touched, so the line is added or
    /// updated only once the price is known.
    /// </summary>
    private async Task AddToCartAsync(Product product, decimal quantity)
    {
        // A zero or negative quantity is treated as one unit.
        if (quantity <= 0)
            quantity = 1;
        // O preco considera a quantidade digitada (5*item define o preco do lote).
        // Lines are merged only for products not sold by weight. Each weighed item always gets a
        // line of its own.
        var existing = _cart.FirstOrDefault(x => x.ProductId == product.Id && !product.SoldByWeight);
        // The quote is asked for the quantity the line will hold. Example: a line with 2 units
        // plus 3 more is quoted for 5, and the whole line takes that unit price.
        var quote = await _pricing.GetUnitPriceAsync(product.Id,
            existing is null ? quantity : decimal.Round(existing.Quantity + quantity, 3));
        if (existing is not null)
        {
            existing.Quantity = decimal.Round(existing.Quantity + quantity, 3);
            // On a merge the unit price is replaced by the quote for the merged total.
            existing.UnitPrice = quote.UnitPrice;
            // The list is refreshed so the changed line is redrawn.
            CartList.Items.Refresh();
        }
        else
        {
            _cart.Add(new CartLine
            {
                ProductId = product.Id,
                Description = product.Description,
                InternalCode = product.InternalCode,
                UnitPrice = quote.UnitPrice,
                Quantity = quantity,
                SoldByWeight = product.SoldByWeight
            });
        }
        RefreshTotals();
        MessageText.Visibility = Visibility.Collapsed;
        // The promotion notice comes after the message was collapsed, so it is the one left
        // showing.
        if (quote.Source == "promocao" && !string.IsNullOrWhiteSpace(quote.PromotionName))
            ShowMessage($"Preco promocional: {quote.PromotionName}", true);
    }

    /// <summary>
    /// Adds one unit to the selected line; unlike AddToCartAsync, no new price quote is requested.
    /// </summary>
    private void PlusQty_Click(object sender, RoutedEventArgs e)
    {
        if (CartList.SelectedItem is CartLine line)
        {
            line.Quantity += 1m;
            CartList.Items.Refresh();
            RefreshTotals();
        }
    }

    private void MinusQty_Click(object sender, RoutedEventArgs e)
    {
        if (CartList.SelectedItem is CartLine line)
        {
            // A line at one unit or less is removed rather than reduced, which needs the
            // cancel-item permission. Example: a weighed line of 0.4 is removed on minus.
            if (line.Quantity <= 1m)
            {
                if (!EnsurePermission("sales.cancel_item", "Remover item do carrinho exige permissao ou autorizacao de supervisor."))
                    return;
                _cart.Remove(line);
            }
            else
            {
                line.Quantity -= 1m;
                CartList.Items.Refresh();
            }
            RefreshTotals();
        }
    }

    /// <summary>
    /// Sets the selected line to the Qtd value without a new price quote, then puts Qtd back to 1.
    /// </summary>
    private void ApplyQuantity_Click(object sender, RoutedEventArgs e)
    {
        if (CartList.SelectedItem is not CartLine line)
        {
            ShowMessage("Selecione um item do carrinho.", false);
            return;
        }
        var qty = GetQtyFromBox();
        // This sets the line to the Qtd value. Qtd is then reset to 1.
        line.Quantity = decimal.Round(qty, 3);
        CartList.Items.Refresh();
        RefreshTotals();
        ResetQtyBox();
        ShowMessage($"Quantidade ajustada para {line.Quantity:0.###}.", true);
    }

    /// <summary>
    /// Removal needs sales.cancel_item, either held by the operator or granted by a supervisor.
    /// </summary>
    private void RemoveLine_Click(object sender, RoutedEventArgs e)
    {
        if (CartList.SelectedItem is not CartLine line)
            return;
        if (!EnsurePermission("sales.cancel_item", "Remover item do carrinho exige permissao ou autorizacao de supervisor."))
            return;
        _cart.Remove(line);
        RefreshTotals();
    }

    /// <summary>
    /// The permission check comes before the terminal-payment check, and on success payments and
    /// pending-sale state are cleared together with the lines.
    /// </summary>
    private void ClearCart_Click(object sender, RoutedEventArgs e)
    {
        if (_cart.Count == 0)
            return;
        if (!EnsurePermission("sales.cancel_sale", "Limpar carrinho exige permissao ou autorizacao de supervisor."))
            return;
        if (HasTerminalPayments())
            return;

        _cart.Clear();
        _payments.Clear();
        ResetPendingSale();
        RefreshTotals();
        ShowMessage("Carrinho limpo.", true);
    }

    /// <summary>
    /// The supervisor overrides, the comanda link, its discount and its customer are dropped, so
    /// they cannot carry over to the next sale.
    /// </summary>
    private void ResetPendingSale()
    {
        _discountOverrideGranted = false;
        _creditOverrideGranted = false;
        _linkedComandaId = null;
        _pendingDiscount = 0;
        _pendingCustomerId = null;
        ComandaHintText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The browse form opens with the current search text as its starting filter; the quantity
    /// comes from Qtd, not from a * prefix.
    /// </summary>
    private async void BrowseProducts_Click(object sender, RoutedEventArgs e)
    {
        if (!_checkoutEnabled)
        {
            ShowMessage("Abra o caixa para vender.", false);
            return;
        }
        var form = new ProductBrowseForm(_products, SearchBox.Text);
        if (EntityFormWindow.ShowFor(this, "Buscar produtos", form, 640, 520) == true && form.SelectedProduct is not null)
        {
            await AddToCartAsync(form.SelectedProduct, GetQtyFromBox());
            ResetQtyBox();
            SearchBox.Focus();
        }
    }

    private async void ImportComanda_Click(object sender, RoutedEventArgs e)
    {
        if (!_checkoutEnabled)
        {
            ShowMessage("Abra o caixa para vender.", false);
            return;
        }

        var form = new ComandaImportForm(_comandas);
        if (EntityFormWindow.ShowFor(this, "Importar comanda", form, 480, 420) != true)
            return;
        if (form.ImportedComandaId is null)
            return;

        // Confirmation is asked only when the cart already has lines.
        if (_cart.Count > 0 && MessageBox.Show(
                Window.GetWindow(this),
                "O carrinho sera substituido pelos itens da comanda. Continuar?",
                "Importar comanda",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // Checked after the confirmation, so lines are never replaced while a card-terminal
        // payment is still recorded.
        if (HasTerminalPayments())
            return;

        // Imported lines are copied into new CartLine objects, replacing the cart contents
        // entirely.
        _cart.Clear();
        foreach (var cartLine in form.ImportedLines)
        {
            _cart.Add(new CartLine
            {
                ProductId = cartLine.ProductId,
                Description = cartLine.Description,
                InternalCode = cartLine.InternalCode,
                UnitPrice = cartLine.UnitPrice,
                Quantity = cartLine.Quantity,
                SoldByWeight = cartLine.SoldByWeight
            });
        }

        // The comanda link, its discount and customer wait here for the checkout; earlier payments
        // are dropped since they belonged to the replaced cart.
        _linkedComandaId = form.ImportedComandaId;
        _pendingDiscount = form.ImportedDiscount;
        _pendingCustomerId = form.ImportedCustomerId;
        _payments.Clear();
        ComandaHintText.Text = $"Comanda #{form.ImportedComandaId} vinculada — o pagamento fecha a comanda.";
        ComandaHintText.Visibility = Visibility.Visible;
        RefreshTotals();
        ShowMessage($"Comanda importada: {_cart.Count} item(ns).", true);
        await Task.CompletedTask;
    }

    /// <summary>
    /// A withdrawal needs cash.withdraw, held by the operator or granted by a supervisor.
    /// </summary>
    private void SangriaButton_Click(object sender, RoutedEventArgs e)
    {
        if (_openCash is null)
        {
            ShowMessage("Abra o caixa primeiro.", false);
            return;
        }
        if (!_sessionManager.HasPermission("cash.withdraw") && !EnsurePermission(
                "cash.withdraw",
                "Sangria exige autorizacao de supervisor."))
            return;
        var form = new CashMoveForm(_cash, _session, _openCash.Id, isWithdraw: true);
        if (EntityFormWindow.ShowFor(this, "Sangria", form, 460, 380) == true)
        {
            ShowMessage("Sangria registrada.", true);
            // The register status is re-read after the move; not awaited.
            _ = EnsureCashAsync();
        }
    }

    /// <summary>
    /// Unlike a withdrawal, a supply has no permission check here.
    /// </summary>
    private void SupplyButton_Click(object sender, RoutedEventArgs e)
    {
        if (_openCash is null)
        {
            ShowMessage("Abra o caixa primeiro.", false);
            return;
        }
        var form = new CashMoveForm(_cash, _session, _openCash.Id, isWithdraw: false);
        if (EntityFormWindow.ShowFor(this, "Suprimento", form, 460, 380) == true)
        {
            ShowMessage("Suprimento registrado.", true);
            _ = EnsureCashAsync();
        }
    }

    /// <summary>
    /// Requires both the enabled flag and a register object, plus at least one cart line.
    /// </summary>
    private void CheckoutButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_checkoutEnabled || _openCash is null)
        {
            ShowMessage("Abra o caixa para vender.", false);
            return;
        }
        if (_cart.Count == 0)
        {
            ShowMessage("Carrinho vazio.", false);
            return;
        }

        // O checkout e uma janela propria (PosCheckoutForm); ao confirmar, o foco
        // volta para a busca.
        var context = new PosCheckoutContext
        {
            Cart = _cart,
            Payments = _payments,
            Sales = _sales,
            PaymentMethods = _paymentMethods,
            Terminal = _terminal,
            Receipts = _receipts,
            Customers = _customers,
            Session = _session,
            SessionManager = _sessionManager,
            Auth = _auth,
            OpenCash = _openCash,
            Owner = this,
            RefreshParentTotals = RefreshTotals,
            DiscountOverrideGranted = _discountOverrideGranted,
            CreditOverrideGranted = _creditOverrideGranted,
            ComandaId = _linkedComandaId,
            InitialDiscountAmount = _pendingDiscount,
            PreselectedCustomerId = _pendingCustomerId,
            OnCheckoutSuccess = () =>
            {
                // On success the next sale starts without this one's overrides and comanda data.
                ResetPendingSale();
                MessageText.Visibility = Visibility.Collapsed;
            }
        };

        // The override flags are copied back only when the payment window returns true; on any
        // other result the fields keep their earlier values.
        var form = new PosCheckoutForm(context);
        if (EntityFormWindow.ShowFor(this, "Pagamento", form, 1000, 640) == true)
        {
            _discountOverrideGranted = context.DiscountOverrideGranted;
            _creditOverrideGranted = context.CreditOverrideGranted;
            RefreshTotals();
            SearchBox.Focus();
        }
    }

    /// <summary>
    /// The button's enabled state doubles as a re-entry guard, and Alt+F10 goes through the same
    /// check.
    /// </summary>
    private async void ReprintButton_Click(object sender, RoutedEventArgs e)
    {
        if (!ReprintButton.IsEnabled)
            return;                                       // reimpressao ja em andamento
        ReprintButton.IsEnabled = false;
        try
        {
            // Sem cupom registrado pela impressora, busca a ultima venda do operador.
            var lastId = _receipts.LastSaleId;
            // Falls back to the operator's most recent sale from the sales service when the
            // printer holds no last sale id.
            if (lastId is null && _session.CurrentUser is { } cur)
            {
                var recent = await _sales.ListAsync(null, null, cur.Id, 1);
                lastId = recent.FirstOrDefault()?.Id;
            }
            // A missing or cancelled sale skips the question and goes straight to the search form.
            var last = lastId is { } id ? await _sales.GetAsync(id) : null;
            if (last is not null && last.Status != SaleStatus.Cancelled)
            {
                var answer = MessageBox.Show(Window.GetWindow(this),
                    $"Deseja reimprimir o último cupom?\n\n" +
                    $"Cupom {last.SaleNumber} · {last.SoldAt.ToLocalTime():dd/MM HH:mm} · {last.TotalAmount:C}\n\n" +
                    "Sim: imprime agora.\nNão: pesquisar outro cupom.",
                    "Reimprimir cupom", MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question, MessageBoxResult.Yes);
                // Cancel exits; No falls through to the search form so another receipt can be
                // chosen.
                if (answer == MessageBoxResult.Cancel)
                    return;
                if (answer == MessageBoxResult.Yes)
                {
                    ShowMessage("Imprimindo 2a via do cupom...", true);
                    var result = await _receipts.PrintSaleAsync(last.Id, reprint: true);
                    ShowMessage(result.Success
                        ? $"2a via do cupom {last.SaleNumber} enviada para a impressora."
                        : result.Message, result.Success);
                    return;
                }
            }
            var form = new PosReprintForm(_sales, _receipts);
            if (EntityFormWindow.ShowFor(this, "Reimprimir cupom", form, 900, 640) == true)
                ShowMessage(form.ResultMessage ?? "2a via enviada para a impressora.", true);
        }
        finally
        {
            // Re-enabled in finally so a return or exception never leaves reprint locked.
            ReprintButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The register id may be null, so returns and cancellations stay possible without an open
    /// register.
    /// </summary>
    private void ReturnButton_Click(object sender, RoutedEventArgs e)
    {
        var form = new PosReturnForm(
            _sales, _stock, _session, _sessionManager, _auth, _openCash?.Id, _receipts.Fiscal);
        if (EntityFormWindow.ShowFor(this, "Cancelar ou devolver venda", form, 940, 640) == true)
            ShowMessage(form.ResultMessage ?? "Operação registrada.", true);
    }

    /// <summary>
    /// Can run before InitializeComponent has built the text blocks, hence the null guard.
    /// </summary>
    private void RefreshTotals()
    {
        if (SubtotalText is null || TotalText is null) return;          // ainda não construído
        // Total shows the same cart sum as the subtotal; discounts are not applied on this screen.
        var subtotal = _cart.Sum(x => x.LineTotal);
        SubtotalText.Text = $"Subtotal: {subtotal.ToString("C", CultureInfo.CurrentCulture)}";
        TotalText.Text = subtotal.ToString("C", CultureInfo.CurrentCulture);
        CartList?.Items.Refresh();
    }

    /// <summary>
    /// Returns true at once when the session holds the permission; otherwise it opens a modal
    /// supervisor window and returns true only when that window's result is true.
    /// </summary>
    private bool EnsurePermission(string permissionCode, string reason)
    {
        if (_sessionManager.HasPermission(permissionCode))
            return true;
        var dialog = new SupervisorAuthWindow(_auth, permissionCode, reason)
        {
            Owner = Window.GetWindow(this)
        };
        return dialog.ShowDialog() == true;
    }

    /// <summary>
    /// Returning true tells the caller to stop, after the warning has been shown.
    /// </summary>
    private bool HasTerminalPayments()
    {
        // Pagamento aprovado na maquininha precisa ser estornado na janela de
        // pagamento antes de limpar ou substituir o carrinho.
        if (!_payments.Any(p => p.TerminalLogId is not null))
            return false;
        ShowMessage(
            "Ha pagamento aprovado na maquininha nesta venda. Abra o pagamento e remova-o (F9) para estornar antes de limpar.",
            false);
        return true;
    }

    /// <summary>
    /// success picks the Success or Danger brush from resources.
    /// </summary>
    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        MessageText.Foreground = (Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }

    /// <param name="Product">Produto sugerido.</param>
    private sealed record ProductPick(Product Product)
    {
        /// <summary>
        /// Display text for a suggestion: internal code, description and sale price in currency
        /// format.
        /// </summary>
        public string Label => $"{Product.InternalCode} — {Product.Description} ({Product.SalePrice:C})";
    }
}
