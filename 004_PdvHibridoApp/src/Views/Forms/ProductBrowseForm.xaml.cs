/*
 * Full-screen product picker. On load it fetches the product list once, then filters it in memory
 * as the query changes, debounced by a 120 ms timer. Shown rows are capped at MaxRows and the
 * first one is selected. Enter, double-click or the add button stores the selected product in
 * SelectedProduct and closes the hosting form.
 */
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using PdvHibrido.App.Dialogs;
using PdvHibrido.App.Input;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Entities;

namespace PdvHibrido.App.Views.Forms;

/// <summary>
/// Buscador de produtos inteiro na tela: caixa de procura em cima e a lista com código,
/// nome, preço e estoque logo abaixo.
/// </summary>
public partial class ProductBrowseForm : UserControl
{
    /// <summary>
    /// Caps only the displayed rows; the count text still reports the total number of hits.
    /// </summary>
    private const int MaxRows = 200;

    private readonly IProductService _products;
    /// <summary>
    /// Restarted on every keystroke, so filtering runs 120 ms after the last key.
    /// </summary>
    private readonly DispatcherTimer _filterTimer = new() { Interval = TimeSpan.FromMilliseconds(120) };
    private IReadOnlyList<Product> _all = Array.Empty<Product>();

    public ProductBrowseForm(IProductService products, string? initialQuery = null)
    {
        _products = products;
        InitializeComponent();
        _filterTimer.Tick += (_, _) =>
        {
            // Stopped inside the tick, so it fires once per pause in typing.
            _filterTimer.Stop();
            ApplyFilter();
        };
        Loaded += async (_, _) =>
        {
            // The TextChanged raised by the initial query starts the timer, but the list is still
            // empty until the fetch below returns, after which ApplyFilter runs again.
            if (!string.IsNullOrWhiteSpace(initialQuery)) QueryBox.Text = initialQuery;
            QueryBox.Focus();
            QueryBox.SelectAll();
            _all = await _products.ListAsync(null, null, true, null, null, true);
            ApplyFilter();
        };
        // Stops a pending tick once the control leaves the tree.
        Unloaded += (_, _) => _filterTimer.Stop();
    }

    private void ApplyFilter()
    {
        var hits = ProductSearch.Filter(_all, QueryBox.Text);
        // Take runs before Select, so only the shown products are wrapped in rows.
        ItemsList.ItemsSource = hits.Take(MaxRows).Select(p => new Row(p)).ToList();
        if (ItemsList.Items.Count > 0)
        {
            // Selecting the first row lets Enter confirm the top hit straight away.
            ItemsList.SelectedIndex = 0;
            ItemsList.ScrollIntoView(ItemsList.SelectedItem);
        }

        // 250 hits, for example, fall through to the third case and show "250 produtos (mostrando
        // 200; refine a busca)".
        CountText.Text = hits.Count switch
        {
            0 => "Nenhum produto encontrado",
            1 => "1 produto  ·  Enter adiciona",
            _ when hits.Count > MaxRows => $"{hits.Count} produtos (mostrando {MaxRows}; refine a busca)",
            _ => $"{hits.Count} produtos  ·  setas escolhem, Enter adiciona"
        };
    }

    private void QueryBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        _filterTimer.Stop();
        _filterTimer.Start();
    }

    private void QueryBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter não espera o debounce: confirma com a busca já aplicada.
            if (_filterTimer.IsEnabled)
            {
                _filterTimer.Stop();
                ApplyFilter();
            }

            ConfirmSelection();
            e.Handled = true;
            return;
        }

        // Arrow and page keys navigate only without modifiers, so combinations pass through. A
        // handled move is consumed so the text box does not also receive it.
        if (Keyboard.Modifiers != ModifierKeys.None) return;
        if (KeyNav.MoveSelection(ItemsList, e.Key, page: 10)) e.Handled = true;
    }

    private void ItemsList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        ConfirmSelection();
        e.Handled = true;
    }

    private void Add_Click(object sender, System.Windows.RoutedEventArgs e) => ConfirmSelection();

    private void ItemsList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) =>
        ConfirmSelection();

    private void ConfirmSelection()
    {
        // With nothing selected the form stays open.
        if (ItemsList.SelectedItem is not Row row) return;
        SelectedProduct = row.Product;
        this.CloseParentFormAsSaved();
    }

    /// <summary>
    /// Stays null until a row is confirmed.
    /// </summary>
    public Product? SelectedProduct { get; private set; }

    private sealed class Row
    {
        public Row(Product p)
        {
            Product = p;
            InternalCode = p.InternalCode;
            Description = p.Description;
            PriceLabel = p.SalePrice.ToString("C", CultureInfo.CurrentCulture);
            // Stock shows up to three decimals, e.g. 2.5 gives "2.5" and 3 gives "3"; products
            // that do not track stock show a dash.
            StockLabel = p.TracksStock ? p.StockQuantity.ToString("0.###", CultureInfo.CurrentCulture) : "—";
        }

        public Product Product { get; }

        public string InternalCode { get; }

        public string Description { get; }

        public string PriceLabel { get; }

        public string StockLabel { get; }
    }
}
