/*
 * Edits the selling prices of one price table. On load it reads the active products and, when
 * editing, the table's stored prices, then builds one PriceLine per product that is sellable or
 * already priced in the table. Each line compares its typed text with its original price and
 * raises change events that refresh the summary counters. The category and search filters only
 * change which rows are visible. Saving reads every line, hidden ones included: it skips blank
 * prices, rejects unparseable or negative ones, and then calls the service.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using PdvHibrido.App.Dialogs;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Settings;

namespace PdvHibrido.App.Views.Forms;

/// <summary>
/// Preco de venda por produto em UMA tabela. Em branco fica de fora da tabela.
/// </summary>
public partial class PriceTableEditForm : UserControl
{
    private readonly IPriceTableService _service;
    private readonly IProductService _products;
    /// <summary>
    /// Holds every loaded line whatever the filter; the summary, the catalog fill and the save all
    /// read this list rather than the visible rows.
    /// </summary>
    private readonly List<PriceLine> _lines = new();
    private readonly int? _editingId;
    /// <summary>
    /// Set while the save call is awaited, so a second click cannot start another save.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Stays false until LoadAsync has filled the category box, so the SelectionChanged raised
    /// while setting ItemsSource and SelectedIndex does not filter an unfinished list.
    /// </summary>
    private bool _ready;

    public PriceTableEditForm(IPriceTableService service, IProductService products, int? editingId)
    {
        _service = service;
        _products = products;
        _editingId = editingId;
        InitializeComponent();
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var products = (await _products.ListAsync(activeOnly: true)).ToList();
        var prices = new Dictionary<int, decimal>();
        // Only when editing does the table's stored prices seed the dictionary, keyed by product
        // id; if a product id repeats, the last price wins.
        if (_editingId is { } id)
        {
            var table = await _service.GetAsync(id);
            // A missing table ends loading before any line is built, leaving the list empty and
            // _ready false.
            if (table == null)
            {
                ShowMessage("Tabela nao encontrada.", false);
                return;
            }

            CodeBox.Text = table.Code;
            NameBox.Text = table.Name;
            ActiveBox.IsChecked = table.Active;
            DefaultBox.IsChecked = table.IsDefault;
            foreach (var item in table.Items) prices[item.ProductId] = item.Price;
        }

        // Products that are not sellable still get a line if the table already prices them.
        // Without that line the save would drop their stored price.
        foreach (var product in products
            .Where(p => p.IsSellable || prices.ContainsKey(p.Id))
            .OrderBy(p => p.Description))
        {
            var line = new PriceLine(product.Id, product.CategoryId, product.Category?.Name ?? "Sem categoria",
                product.Description, product.InternalCode, product.CostPrice, product.SalePrice,
                prices.TryGetValue(product.Id, out var p) ? p : null);
            line.PropertyChanged += Line_PropertyChanged;
            _lines.Add(line);
        }

        // The first option's null Id stands for all categories. Each other option takes its name
        // from the first line of its group.
        CategoryBox.ItemsSource = new CategoryOption?[] { new(null, "Todas as categorias") }
            .Concat(_lines.GroupBy(x => x.CategoryId).Select(g => new CategoryOption(g.Key, g.First().CategoryName)).OrderBy(x => x.Name))
            .ToList();
        CategoryBox.SelectedIndex = 0;
        // Set after SelectedIndex = 0, so the filter runs once, explicitly, with the list
        // complete.
        _ready = true;
        ApplyFilter();
        (string.IsNullOrWhiteSpace(CodeBox.Text) ? CodeBox : SearchBox).Focus();
    }

    private void Line_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // PriceText's setter updates FutureMarginLabel and then IsChanged after the text changes,
        // so the summary reacts to those two properties.
        if (e.PropertyName is nameof(PriceLine.IsChanged) or nameof(PriceLine.FutureMarginLabel))
            UpdateSummary();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

    private void CategoryBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_ready) ApplyFilter();
    }

    private void FillFromCatalog_Click(object sender, RoutedEventArgs e)
    {
        var filled = 0;
        // Only blank lines are filled, hidden ones included; prices already typed are kept. The
        // catalog price is written with N2 in the current culture, e.g. 12.5 becomes 12.50 under a
        // dot-decimal culture.
        foreach (var line in _lines.Where(x => string.IsNullOrWhiteSpace(x.PriceText)))
        {
            line.PriceText = line.CatalogPrice.ToString("N2", CultureInfo.CurrentCulture);
            filled++;
        }

        UpdateSummary();
        ShowMessage(filled == 0 ? "Todos os produtos ja tinham preco." : $"{filled} produto(s) preenchidos com o preco do cadastro.", true);
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var items = new List<PriceTableItemInput>();
        foreach (var line in _lines)
        {
            // A blank price leaves the product out of the table.
            if (string.IsNullOrWhiteSpace(line.PriceText)) continue;
            // Validation stops at the first bad line, even one the filter hides, and names its
            // product.
            if (!FormInputHelpers.TryParseDecimal(line.PriceText, out var price) || price < 0)
            {
                ShowMessage($"Preco invalido em {line.ProductName}.", false);
                return;
            }

            items.Add(new PriceTableItemInput { ProductId = line.ProductId, Price = price });
        }

        if (items.Count == 0)
        {
            ShowMessage("Informe o preco de ao menos um produto.", false);
            return;
        }

        // The button is locked only after validation passes. The finally block unlocks it after a
        // failed result or an exception too.
        _busy = true;
        SaveButton.IsEnabled = false;
        try
        {
            var input = new PriceTableInput
            {
                Code = CodeBox.Text,
                Name = NameBox.Text,
                Active = ActiveBox.IsChecked == true,
                IsDefault = DefaultBox.IsChecked == true,
                Items = items
            };
            var result = await _service.SaveAsync(_editingId, input);
            ShowMessage(result.Message, result.Success);
            if (result.Success) this.CloseParentFormAsSaved();
        }
        finally
        {
            _busy = false;
            SaveButton.IsEnabled = true;
        }
    }

    private void ApplyFilter()
    {
        IEnumerable<PriceLine> rows = _lines;
        // With the "all" option, whose Id is null, or with no selection, the category filter is
        // skipped.
        if (CategoryBox.SelectedItem is CategoryOption { Id: { } categoryId })
            rows = rows.Where(x => x.CategoryId == categoryId);
        var term = (SearchBox.Text ?? string.Empty).Trim();
        // The term matches the product name or internal code, ignoring case in the current
        // culture.
        if (term.Length > 0)
            rows = rows.Where(x => x.ProductName.Contains(term, StringComparison.CurrentCultureIgnoreCase)
                || x.InternalCode.Contains(term, StringComparison.CurrentCultureIgnoreCase));
        // The visible list is a snapshot, but it holds the same PriceLine objects, so edits still
        // reach _lines.
        ItemsList.ItemsSource = rows.ToList();
        UpdateSummary();
    }

    private void UpdateSummary()
    {
        // Both counts cover all lines, not just the visible ones.
        var changed = _lines.Count(x => x.IsChanged);
        var priced = _lines.Count(x => !string.IsNullOrWhiteSpace(x.PriceText));
        ChangedText.Text = changed == 1 ? "1 produto alterado" : $"{changed} produtos alterados";
        SummaryText.Text = $"{priced} de {_lines.Count} com preco nesta tabela. Em branco fica de fora.";
    }

    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        // Looks up the brush resource named Success or Danger; FindResource throws if that key is
        // absent.
        MessageText.Foreground = (System.Windows.Media.Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }

    private sealed class CategoryOption
    {
        public CategoryOption(int? id, string name)
        {
            Id = id;
            Name = name;
        }

        public int? Id { get; }

        public string Name { get; }
    }

    /// <summary>
    /// One editable row. It keeps the price the table had when loaded, the text being typed, and
    /// the margin labels derived from both.
    /// </summary>
    private sealed class PriceLine : System.ComponentModel.INotifyPropertyChanged
    {
        private readonly decimal? _originalPrice;
        private string _priceText;
        private bool _isChanged;
        private string _futureMarginLabel;

        public PriceLine(int productId, int categoryId, string categoryName, string productName, string internalCode,
            decimal costPrice, decimal catalogPrice, decimal? originalPrice)
        {
            ProductId = productId;
            CategoryId = categoryId;
            CategoryName = categoryName;
            ProductName = productName;
            InternalCode = internalCode;
            CostPrice = costPrice;
            CatalogPrice = catalogPrice;
            CatalogLabel = catalogPrice.ToString("C", CultureInfo.CurrentCulture);
            CostLabel = costPrice.ToString("C", CultureInfo.CurrentCulture);
            _originalPrice = originalPrice;
            _priceText = originalPrice?.ToString("N2", CultureInfo.CurrentCulture) ?? string.Empty;
            // The current margin uses the table's stored price, or the catalog price when the
            // product is not in the table.
            var anchor = originalPrice ?? catalogPrice;
            CurrentMarginLabel = FormatMargin(anchor, costPrice);
            _futureMarginLabel = FormatMargin(TypedPrice(), costPrice);
        }

        public int ProductId { get; }

        public int CategoryId { get; }

        public string CategoryName { get; }

        public string ProductName { get; }

        public string InternalCode { get; }

        public decimal CostPrice { get; }

        public decimal CatalogPrice { get; }

        public string CatalogLabel { get; }

        public string CostLabel { get; }

        public string CurrentMarginLabel { get; }

        public string FutureMarginLabel
        {
            get => _futureMarginLabel;
            private set
            {
                if (_futureMarginLabel == value) return;
                _futureMarginLabel = value;
                OnPropertyChanged();
            }
        }

        public bool IsChanged
        {
            get => _isChanged;
            private set
            {
                if (_isChanged == value) return;
                _isChanged = value;
                OnPropertyChanged();
            }
        }

        public string PriceText
        {
            get => _priceText;
            set
            {
                if (_priceText == value) return;
                _priceText = value;
                OnPropertyChanged();
                FutureMarginLabel = FormatMargin(TypedPrice(), CostPrice);
                // Blank or unparseable text against no original price counts as unchanged.
                IsChanged = !SamePrice(_originalPrice, TypedPrice());
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Text that does not parse gives null, the same as blank.
        /// </summary>
        private decimal? TypedPrice() => FormInputHelpers.TryParseDecimal(_priceText, out var value) ? value : null;

        private static bool SamePrice(decimal? original, decimal? typed)
        {
            // Both prices are rounded to two decimals before comparing. Original null and typed 10
            // means changed; original 10.00 and typed 10.004 both round to 10.00, so unchanged.
            if (original == null || typed == null) return original == null && typed == null;
            return decimal.Round(original.Value, 2) == decimal.Round(typed.Value, 2);
        }

        private static string FormatMargin(decimal? price, decimal cost)
        {
            // Margin is taken over the price, not the cost. Price 20 and cost 15 give
            // (20-15)/20*100 = 25.0%. A null, zero or negative price shows a dash, which also
            // avoids dividing by zero.
            if (price is null or <= 0) return "—";
            return ((price.Value - cost) / price.Value * 100m).ToString("N1", CultureInfo.CurrentCulture) + "%";
        }

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
}
