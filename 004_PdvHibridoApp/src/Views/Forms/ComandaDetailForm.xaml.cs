/*
 * Shows one comanda, loaded by id, and lets the user add items by code or through the product
 * browser, change a quantity, void an item, change the customer and pay. Every change goes through
 * RunAsync, which calls the comanda service, shows the returned OpResult and then reloads the
 * comanda from the service, so after each change the screen shows the stored state rather than
 * local edits. To pay, the current user must have an open cash register. The comanda's cart lines
 * are then handed, with every service the checkout needs, to PosCheckoutForm through a
 * PosCheckoutContext. The checkout's success callback decides whether this form closes as saved
 * with ResultMessage set. One _busy flag keeps changes from overlapping and blocks payment while a
 * change is running.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PdvHibrido.App.Dialogs;
using PdvHibrido.App.Printing;
using PdvHibrido.Core.Auth;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Comandas;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Integrations;
using PdvHibrido.Core.Operations;
using PdvHibrido.Core.Security;

namespace PdvHibrido.App.Views.Forms;

/// <summary>
/// Detalhe de uma comanda: lançar e remover itens, trocar o cliente e pagar. O pagamento usa o
/// mesmo checkout do PDV (<see cref="PosCheckoutForm"/>), que fecha a comanda ao finalizar a venda.
/// </summary>
public partial class ComandaDetailForm : UserControl
{
    /// <summary>
    /// Captured once, when the class is first used; later changes to CurrentCulture do not affect
    /// the labels built here.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.CurrentCulture;

    private readonly IComandaService _comandas;
    private readonly IProductService _products;
    private readonly ICustomerService _customers;
    private readonly ISaleService _sales;
    private readonly ICashRegisterService _cash;
    private readonly IAuthService _auth;
    private readonly AuthSession _session;
    private readonly SessionManager _sessionManager;
    private readonly IPaymentMethodService _paymentMethods;
    private readonly ICardTerminalGateway _terminal;
    private readonly ReceiptPrinter _receipts;
    private readonly int _comandaId;
    /// <summary>
    /// Null until the first reload finishes, and also when the id is not found. Add, customer
    /// change and pay return early while it is null.
    /// </summary>
    private Comanda? _comanda;
    /// <summary>
    /// Used only for exact code matches. It is empty until Loaded finishes fetching it, so an Enter
    /// pressed before then falls through to the product browser.
    /// </summary>
    private IReadOnlyList<Product> _catalog = Array.Empty<Product>();
    private bool _busy;

    public ComandaDetailForm(IComandaService comandas, IProductService products, ICustomerService customers,
        ISaleService sales, ICashRegisterService cash, IAuthService auth, AuthSession session, SessionManager sessionManager,
        IPaymentMethodService paymentMethods, ICardTerminalGateway terminal, ReceiptPrinter receipts, int comandaId)
    {
        _comandas = comandas;
        _products = products;
        _customers = customers;
        _sales = sales;
        _cash = cash;
        _auth = auth;
        _session = session;
        _sessionManager = sessionManager;
        _paymentMethods = paymentMethods;
        _terminal = terminal;
        _receipts = receipts;
        _comandaId = comandaId;
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            // The comanda is loaded before the catalog, so the header and items appear without
            // waiting for the product list.
            await ReloadAsync();
            _catalog = await _products.ListAsync(activeOnly: true, sellableOnly: true);
            CodeBox.Focus();
        };
    }

    /// <summary>Mensagem para a tela de comandas depois do pagamento.</summary>
    public string? ResultMessage { get; private set; }

    /// <summary>
    /// Falls back to 0 when nobody is logged in. Payment treats 0 as "no open register", and the
    /// item calls pass the 0 to the service as is.
    /// </summary>
    private int UserId => _session.CurrentUser?.Id ?? 0;

    private async Task ReloadAsync()
    {
        _comanda = await _comandas.GetAsync(_comandaId);
        if (_comanda is null)
        {
            TitleText.Text = "Comanda não encontrada";
            // Disabling the UserControl disables every child control, so nothing can be edited on
            // a missing comanda.
            IsEnabled = false;
            return;
        }

        var c = _comanda;
        TitleText.Text = string.IsNullOrWhiteSpace(c.Label) ? $"Comanda {c.DisplayNumber}" : $"Comanda {c.DisplayNumber} — {c.Label}";
        // The open time is measured from OpenedAt to the local clock at the moment of reload, so
        // it updates only when the comanda is reloaded.
        SubtitleText.Text = $"Cliente: {c.Customer?.Nome ?? "não informado"} · Aberta há {CashView.Duration(c.OpenedAt, DateTimeOffset.Now)}";
        // Voided items stay in the comanda but are hidden here; the rest are listed oldest first.
        ItemsList.ItemsSource = c.Items.Where(i => i.VoidedAt == null).OrderBy(i => i.AddedAt).Select(i => new ItemRow(i)).ToList();
        // The subtotal and discount breakdown appears only when the discount is positive;
        // otherwise only the total is shown.
        TotalsText.Text = c.DiscountAmount > 0
            ? $"Subtotal {c.Subtotal.ToString("C", Culture)} · Desconto {c.DiscountAmount.ToString("C", Culture)} · Total {c.Total.ToString("C", Culture)}"
            : $"Total {c.Total.ToString("C", Culture)}";
        if (c.Status != ComandaStatus.Open)
        {
            ShowMessage("Esta comanda não está mais aberta.", false);
            // The chained assignment sets both controls to false, which blocks new items and
            // payment on a closed comanda.
            CodeBox.IsEnabled = PayButton.IsEnabled = false;
        }
    }

    private async void CodeBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        await AddAsync();
    }

    private async void AddButton_Click(object sender, RoutedEventArgs e) => await AddAsync();

    private async Task AddAsync()
    {
        if (_busy || _comanda is null) return;
        // The quantity comes from QtyBox and must parse and be greater than zero before any
        // product lookup.
        if (!FormInputHelpers.TryParseDecimal(QtyBox.Text, out var qty) || qty <= 0m)
        {
            ShowMessage("Quantidade inválida.", false);
            QtyBox.Focus();
            return;
        }

        // Código interno ou de barras exato entra direto; o resto abre a busca de produtos.
        var text = CodeBox.Text.Trim();
        // An exact, case-insensitive match on either the internal code or the barcode; if several
        // products match, the first in the catalog wins. Empty text skips the lookup and opens the
        // browser with an empty filter.
        var product = text.Length == 0 ? null : _catalog.FirstOrDefault(p =>
            string.Equals(p.InternalCode, text, StringComparison.OrdinalIgnoreCase) || string.Equals(p.Barcode, text, StringComparison.OrdinalIgnoreCase));
        if (product is null)
        {
            var browse = new ProductBrowseForm(_products, text);
            // Cancelling the browser, or closing it with nothing selected, aborts and leaves the
            // typed code and quantity in place.
            if (EntityFormWindow.ShowFor(this, "Buscar produtos", browse, 640, 520) != true || browse.SelectedProduct is null) return;
            product = browse.SelectedProduct;
        }

        // The code and quantity boxes are reset whatever the service returned, ready for the next
        // item.
        await RunAsync(() => _comandas.AddItemAsync(_comandaId, product.Id, qty, UserId));
        CodeBox.Clear();
        QtyBox.Text = "1";
        CodeBox.Focus();
    }

    /// <summary>
    /// Reuses QtyBox as the new quantity for the selected line, so the user types the quantity
    /// first and then clicks.
    /// </summary>
    private async void QuantityButton_Click(object sender, RoutedEventArgs e)
    {
        if (ItemsList.SelectedItem is not ItemRow row)
        {
            ShowMessage("Selecione um item e informe a nova quantidade no campo de quantidade.", false);
            return;
        }
        if (!FormInputHelpers.TryParseDecimal(QtyBox.Text, out var qty) || qty <= 0m)
        {
            ShowMessage("Quantidade inválida.", false);
            QtyBox.Focus();
            return;
        }
        await RunAsync(() => _comandas.SetItemQuantityAsync(row.Id, qty, UserId));
    }

    private async void VoidButton_Click(object sender, RoutedEventArgs e)
    {
        if (ItemsList.SelectedItem is not ItemRow row)
        {
            ShowMessage("Selecione um item.", false);
            return;
        }
        // The confirmation dialog is owned by this control's window and names the item; any answer
        // other than Yes cancels.
        if (MessageBox.Show(Window.GetWindow(this), $"Remover \"{row.Description}\" da comanda?", "Remover item",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        await RunAsync(() => _comandas.VoidItemAsync(row.Id, UserId));
    }

    private async void CustomerButton_Click(object sender, RoutedEventArgs e)
    {
        // c keeps the header values that are passed back unchanged below.
        if (_comanda is not { } c) return;
        // Null means the picker was cancelled.
        var customer = CustomerPickerForm.Pick(this, _customers);
        if (customer is null) return;
        // The header update takes every header field, so the current label, notes and discount are
        // sent back as they are and only the customer changes.
        await RunAsync(() => _comandas.UpdateHeaderAsync(c.Id, customer.Id, c.Label, c.Notes, c.DiscountAmount));
    }

    /// <summary>Roda uma alteração da comanda, mostra o resultado e recarrega.</summary>
    private async Task RunAsync(Func<Task<OpResult>> action)
    {
        // A call made while another is running is dropped without a message.
        if (_busy) return;
        _busy = true;
        try
        {
            // The finally block clears _busy even if the action throws; the exception still
            // reaches the async void handler that started it.
            var result = await action();
            ShowMessage(result.Message, result.Success);
            // Reloads after failures too, so the screen matches whatever the service stored.
            await ReloadAsync();
        }
        finally { _busy = false; }
    }

    private async void PayButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _comanda is null) return;
        // With no logged-in user, the register query is skipped and the user gets the same "open
        // the cash register" message.
        var openCash = UserId > 0 ? await _cash.GetOpenForUserAsync(UserId) : null;
        if (openCash is null)
        {
            ShowMessage("Abra o caixa para receber a comanda.", false);
            return;
        }
        // The service turns the comanda into checkout cart lines; no lines means there is nothing
        // to charge.
        var lines = await _comandas.BuildCartAsync(_comandaId);
        if (lines.Count == 0)
        {
            ShowMessage("A comanda não tem itens.", false);
            return;
        }

        // Only the callback sets this flag. The return value of ShowFor is ignored, so closing the
        // checkout any other way counts as unpaid.
        var paid = false;
        // ComandaId links the sale to this comanda. The comanda's customer and discount seed the
        // checkout, and an empty payments collection starts it with no payments entered.
        var context = new PosCheckoutContext
        {
            Cart = new ObservableCollection<CartLine>(lines),
            Payments = new ObservableCollection<PaymentLine>(),
            Sales = _sales,
            PaymentMethods = _paymentMethods,
            Terminal = _terminal,
            Receipts = _receipts,
            Customers = _customers,
            Session = _session,
            SessionManager = _sessionManager,
            Auth = _auth,
            OpenCash = openCash,
            Owner = this,
            ComandaId = _comandaId,
            PreselectedCustomerId = _comanda.CustomerId,
            InitialDiscountAmount = _comanda.DiscountAmount,
            OnCheckoutSuccess = () => paid = true
        };
        EntityFormWindow.ShowFor(this, "Pagamento", new PosCheckoutForm(context), 1000, 640);
        if (paid)
        {
            ResultMessage = $"Comanda {_comanda.DisplayNumber} paga e fechada.";
            // Closes the hosting window as saved so the comanda screen can read ResultMessage.
            this.CloseParentFormAsSaved();
            return;
        }
        // The checkout was left without paying; reloading shows any change made to the comanda in
        // the meantime.
        await ReloadAsync();
    }

    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        MessageText.Foreground = (Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Weighed items always show three decimals (1.5 becomes "1,500" in pt-BR). Other items show up
    /// to three and drop trailing zeros (2 becomes "2", 0.25 becomes "0,25").
    /// </summary>
    private sealed class ItemRow(ComandaItem i)
    {
        public int Id => i.Id;
        public string InternalCode => i.InternalCode;
        public string Description => i.Description;
        public string QuantityLabel => i.Quantity.ToString(i.SoldByWeight ? "0.000" : "0.###", Culture);
        public string UnitLabel => i.UnitPrice.ToString("C", Culture);
        public string TotalLabel => i.LineTotal.ToString("C", Culture);
        public string AddedLabel => i.AddedAt.ToString("HH:mm", Culture);
    }
}
