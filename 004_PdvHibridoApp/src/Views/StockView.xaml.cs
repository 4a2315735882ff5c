/*
 * Loads the products that track stock and the recent stock movements, turns each into a
 * preformatted row object, and filters those cached rows in memory by chip, search terms and
 * period. ReloadAsync is the central refresh: it rebuilds product rows and KPIs, reloads
 * movements, reapplies the filter and, if the detail drawer is open, reloads it too. Selecting a
 * row in either list opens the drawer through ShowProductAsync, which records the product id so
 * that results for an earlier selection arriving late are dropped. A movement form opened from the
 * toolbar or the drawer triggers a full reload when it returns true. The _ready flag stays false
 * until InitializeComponent has run, so checked and text-changed handlers raised while the XAML
 * loads do nothing.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using PdvHibrido.App.Dialogs;
using PdvHibrido.App.Views.Forms;
using PdvHibrido.Core.Auth;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Stock;

namespace PdvHibrido.App.Views;

/// <summary>
/// Tela completa de estoque: KPIs, produtos com saldo (geral, baixo, zerado, negativo) ou
/// movimentações por tipo e período, todos os campos visíveis
/// e ações rápidas de entrada, ajuste e perda.
/// </summary>
public partial class StockView : UserControl
{
    /// <summary>
    /// Captured once when the type initializes, so currency, quantity and date formatting use the
    /// culture current at that moment.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.CurrentCulture;

    // Cores da linguagem de status (fundo pastel + texto saturado)
    private static readonly Brush GreenBg = Hex("#EBFBEE");
    private static readonly Brush GreenFg = Hex("#2B8A3E");
    private static readonly Brush AmberBg = Hex("#FFF4E6");
    private static readonly Brush AmberFg = Hex("#D9480F");
    private static readonly Brush RedBg = Hex("#FFF5F5");
    private static readonly Brush RedFg = Hex("#C92A2A");
    private static readonly Brush GrayBg = Hex("#F1F3F5");
    private static readonly Brush GrayFg = Hex("#868E96");
    private static readonly Brush BlueBg = Hex("#E7F5FF");
    private static readonly Brush BlueFg = Hex("#1971C2");
    /// <summary>
    /// Used as the stock text colour for products at an OK level, where the badge is green but the
    /// quantity stays dark.
    /// </summary>
    private static readonly Brush DarkFg = Hex("#212529");

    private readonly IStockService _stock;
    private readonly IProductService _products;
    private readonly AuthSession _session;

    /// <summary>
    /// Cached rows: filtering and searching work on these lists and never query the services again.
    /// </summary>
    private List<ProductRow> _positions = [];
    private List<MovementRow> _movements = [];

    /// <summary>
    /// Values come from the chip Tag strings; any value not matched in ApplyFilter's switch shows
    /// every product.
    /// </summary>
    private string _positionFilter = "all"; // all | low | zero | negative | raw
    /// <summary>
    /// Compared with StockMovementGroup.ToString(), so type chip tags other than "all" must spell
    /// an enum member name exactly.
    /// </summary>
    private string _typeFilter = "all";
    /// <summary>
    /// Counted back from today's midnight: 7 gives a start of today minus 7 days at 00:00, so today
    /// plus seven full days are kept.
    /// </summary>
    private int _periodDays = 7; // -1 = tudo
    /// <summary>
    /// Id of the product in the drawer, null when it is closed; ShowProductAsync also compares it
    /// after its await to discard a stale load.
    /// </summary>
    private int? _drawerProductId;
    /// <summary>
    /// Set only after InitializeComponent, so handlers fired during XAML loading return early.
    /// </summary>
    private bool _ready;

    public StockView(IStockService stock, IProductService products, AuthSession session)
    {
        _stock = stock;
        _products = products;
        _session = session;
        InitializeComponent();

        _ready = true;
        // WPF can raise Loaded again when the control is re-attached to the visual tree, and each
        // time triggers a full reload.
        Loaded += async (_, _) => await ReloadAsync();
        SizeChanged += (_, e) =>
        {
            // Below 900 px wide the entry, adjust and loss buttons lose their text labels.
            var narrow = e.NewSize.Width < 900;
            EntryLabel.Visibility = AdjustLabel.Visibility = LossLabel.Visibility = narrow
                ? Visibility.Collapsed
                : Visibility.Visible;
        };
        // PreviewKeyDown tunnels, so Escape and F5 are caught before child controls such as the
        // search box. Escape is consumed only while the drawer is open.
        PreviewKeyDown += async (_, e) =>
        {
            if (e.Key == Key.Escape && Drawer.Visibility == Visibility.Visible)
            {
                CloseDrawer();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.F5)
            {
                e.Handled = true;
                await ReloadAsync();
            }
        };
    }

    /// <summary>
    /// IsChecked is a nullable bool, so null (indeterminate) counts as not showing positions.
    /// </summary>
    private bool ShowingPositions => PositionTab.IsChecked == true;

    // -------------------------------------------------------------------- carga

    private async Task ReloadAsync()
    {
        // Only products with TracksStock are kept. The KPIs are computed from the Product list
        // itself, not from the rows.
        var inventory = (await _products.ListAsync(null, null, true))
            .Where(p => p.TracksStock)
            .ToList();
        _positions = inventory.Select(p => new ProductRow(p)).ToList();
        UpdateKpis(inventory);

        await LoadMovementsAsync();
        ApplyFilter();

        // Refreshes the open drawer so its movement history shows what the reload just brought in,
        // for example after a form saves.
        if (Drawer.Visibility == Visibility.Visible && _drawerProductId is int id)
            await ShowProductAsync(id);
    }

    private async Task LoadMovementsAsync()
    {
        // At most 500 movements are fetched and then trimmed by period on the client, so even
        // "all" shows only what those 500 contain.
        var all = await _stock.ListAsync(new StockMovementFilter { Take = 500 });
        // CreatedAt is converted to local time before it is compared with local midnight.
        var from = DateTime.Today.AddDays(-_periodDays);
        _movements = all
            .Where(m => _periodDays < 0 || m.CreatedAt.LocalDateTime >= from)
            .Select(m => new MovementRow(m))
            .ToList();
    }

    /// <summary>KPIs da visão geral.</summary>
    private void UpdateKpis(IReadOnlyList<Product> products)
    {
        // Counts strictly positive stock, so zero and negative balances are left out of the "with
        // balance" hint.
        var withBalance = products.Count(p => p.StockQuantity > 0);
        ValueKpi.Text = products.Sum(StockMath.Value).ToString("C", Culture);
        ValueHint.Text = $"{withBalance} de {products.Count} produtos com saldo";

        var low = products.Count(p => StockMath.Level(p) == StockLevel.Low);
        var zero = products.Count(p => StockMath.Level(p) == StockLevel.Zero);
        var negative = products.Count(p => StockMath.Level(p) == StockLevel.Negative);

        LowKpi.Text = low.ToString(Culture);
        ZeroKpi.Text = zero.ToString(Culture);
        NegativeKpi.Text = negative.ToString(Culture);
        // Only the low and negative KPIs change colour; the zero KPI keeps its XAML colour.
        LowKpi.Foreground = (Brush)FindResource(low > 0 ? "Warn" : "TextPrimary");
        NegativeKpi.Foreground = (Brush)FindResource(negative > 0 ? "Danger" : "TextPrimary");

        var attention = low + zero + negative;
        AttentionCount.Text = attention.ToString(Culture);
        AttentionBadge.Visibility = attention > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ApplyFilter()
    {
        if (!_ready) return;
        // Search text is normalized the same way as each row's SearchText and split on spaces. A
        // row matches only if it contains every term, and an empty search yields no terms, so All
        // returns true for every row.
        var terms = ProductSearch.Normalize(SearchBox.Text).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        bool Hit(string text) => terms.All(text.Contains);

        if (ShowingPositions)
        {
            var rows = SortPositions(_positions
                .Where(r => _positionFilter switch
                {
                    "low" => r.Level == StockLevel.Low,
                    "zero" => r.Level == StockLevel.Zero,
                    "negative" => r.Level == StockLevel.Negative,
                    "raw" => r.Product.IsRawMaterial,
                    _ => true
                })
                .Where(r => Hit(r.SearchText)))
                .ToList();

            PositionList.ItemsSource = rows;
            // The title depends on whether a search is active. The hint also tells the "all"
            // filter with no products apart from a narrower filter that has nothing to show.
            SetEmptyState(rows.Count == 0,
                terms.Length > 0 ? "Nenhum produto encontrado" : "Nada por aqui",
                terms.Length > 0
                    ? "Tente outro termo ou mude o filtro."
                    : _positionFilter == "all"
                        ? "Cadastre produtos para controlar o estoque."
                        : "Nenhum produto nesta situação. Ótimo!");
            return;
        }

        // With a type filter, a movement is kept only when its group name equals the chip tag.
        var movements = _movements
            .Where(m => _typeFilter == "all" || m.Group.ToString() == _typeFilter)
            .Where(m => Hit(m.SearchText))
            .ToList();

        MovementsList.ItemsSource = movements;
        SetEmptyState(movements.Count == 0,
            "Nenhuma movimentação no período",
            terms.Length > 0 ? "Tente outro termo de busca." : "Aumente o período ou mude o filtro de tipo.");
    }

    /// <summary>
    /// Sorted by StockLevel descending, so the enum's order decides which level comes first, then
    /// by name ignoring case.
    /// </summary>
    private static IEnumerable<ProductRow> SortPositions(IEnumerable<ProductRow> rows) =>
        rows.OrderByDescending(r => r.Level).ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase);

    private void SetEmptyState(bool empty, string title, string hint)
    {
        EmptyState.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        EmptyTitle.Text = title;
        EmptyHint.Text = hint;
    }

    // ------------------------------------------------------------- navegação

    private void Tab_Checked(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        var positions = ShowingPositions;
        PositionList.Visibility = positions ? Visibility.Visible : Visibility.Collapsed;
        MovementsList.Visibility = positions ? Visibility.Collapsed : Visibility.Visible;
        PositionChips.Visibility = positions ? Visibility.Visible : Visibility.Collapsed;
        TypeChips.Visibility = positions ? Visibility.Collapsed : Visibility.Visible;
        // Period chips share visibility with the type chips, because both apply only to the
        // movements tab.
        PeriodChips.Visibility = TypeChips.Visibility;
        HintAssist.SetHint(SearchBox, positions
            ? "Buscar produto por nome, código ou categoria"
            : "Buscar por produto, usuário ou observação");
        // Switching tabs closes the drawer, and that also clears the selection in both lists.
        CloseDrawer();
        ApplyFilter();
    }

    private void PositionChip_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton { Tag: string tag }) { _positionFilter = tag; ApplyFilter(); }
    }

    /// <summary>Os KPIs funcionam como atalhos: clicar leva à aba Posição no filtro correspondente.</summary>
    private void KpiFilter_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string tag }) return;
        // Checking the tab raises Tab_Checked if it was not already on. Checking the chip raises
        // PositionChip_Checked, which sets the filter and reapplies it.
        PositionTab.IsChecked = true;
        var chip = tag switch
        {
            "low" => LowChip,
            "zero" => ZeroChip,
            "negative" => NegativeChip,
            _ => AllChip
        };
        chip.IsChecked = true;
    }

    private void TypeChip_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton { Tag: string tag }) { _typeFilter = tag; ApplyFilter(); }
    }

    private async void PeriodChip_Checked(object sender, RoutedEventArgs e)
    {
        // Tags that do not parse as integers are ignored; a tag of "-1" gives the unlimited
        // period.
        if (sender is RadioButton { Tag: string tag } && int.TryParse(tag, out var days))
        {
            _periodDays = days;
            // Before the view is loaded only the value is stored; the Loaded reload then uses it.
            if (_ready && IsLoaded)
            {
                await LoadMovementsAsync();
                ApplyFilter();
            }
        }
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

    // ------------------------------------------------------------------- ações

    private async void MovementButton_Click(object sender, RoutedEventArgs e)
    {
        // The Tag must name a StockFormMode member; otherwise the click does nothing.
        if (sender is not FrameworkElement { Tag: string tag } ||
            !Enum.TryParse<StockFormMode>(tag, out var mode)) return;
        // A product is preselected only from the positions tab; from the movements tab the form
        // opens with none.
        var productId = ShowingPositions
            ? (PositionList.SelectedItem as ProductRow)?.Product.Id
            : null;
        await OpenFormAsync(mode, productId);
    }

    /// <summary>Ação do painel de detalhe.</summary>
    private async void DrawerAction_Click(object sender, RoutedEventArgs e)
    {
        // Acts only while a product is shown in the drawer, and passes that product to the form.
        if (sender is FrameworkElement { Tag: string tag } &&
            Enum.TryParse<StockFormMode>(tag, out var mode) &&
            _drawerProductId is int productId)
        {
            await OpenFormAsync(mode, productId);
        }
    }

    private async Task OpenFormAsync(StockFormMode mode, int? productId)
    {
        var form = new StockMovementForm(_stock, _products, _session, mode, productId);
        // ShowFor returns a nullable bool; only an explicit true reloads the view and shows the
        // message.
        if (EntityFormWindow.ShowFor(this, "Movimentar estoque", form, 640, 610) == true)
        {
            await ReloadAsync();
            // Falls back to a generic success text when the form gives no message.
            ShowMessage(form.ResultMessage ?? "Movimentação registrada.", success: true);
        }
    }

    private async void PositionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (PositionList.SelectedItem is ProductRow row)
            await ShowProductAsync(row.Product.Id);
    }

    private async void MovementsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (MovementsList.SelectedItem is MovementRow row)
            await ShowProductAsync(row.ProductId);
    }

    // ----------------------------------------------------------- painel de detalhe

    private async Task ShowProductAsync(int productId)
    {
        // Uses the cached product when it is in the positions list. Otherwise it asks the service,
        // which covers products reached from a movement that are not in that list, such as ones
        // that do not track stock. If neither finds it, the drawer closes.
        var product = _positions.FirstOrDefault(p => p.Product.Id == productId)?.Product
                      ?? await _products.GetAsync(productId);
        if (product is null)
        {
            CloseDrawer();
            return;
        }

        // Set before the awaited query so the check after it can tell whether another product was
        // chosen, or the drawer closed, in the meantime.
        _drawerProductId = productId;
        var row = new ProductRow(product);

        DetailTitle.Text = product.Description;
        DetailSubtitle.Text = "cód. " + product.InternalCode +
                              (product.Category is null ? "" : " · " + product.Category.Name);
        DetailStock.Text = row.StockLabel;
        DetailStock.Foreground = row.StockFg;
        DetailBadge.Content = row;

        // A minimum of zero or less shows as "não definido". The purchase line states the package
        // size only when more than one unit comes per package.
        FillMeta(
            ("Estoque mínimo", product.MinimumStock > 0 ? $"{Qty(product.MinimumStock)} {product.UnitType}" : "não definido"),
            ("Custo unitário", product.CostPrice.ToString("C", Culture)),
            ("Valor em estoque", StockMath.Value(product).ToString("C", Culture)),
            ("Compra", product.UnitsPerPackage > 1
                ? $"{product.PurchaseUnit} com {Qty(product.UnitsPerPackage)} {product.UnitType}"
                : product.PurchaseUnit.ToString()));

        var movements = await _stock.ListAsync(new StockMovementFilter { ProductId = productId, Take = 25 });
        if (_drawerProductId != productId) return; // o produto mudou enquanto carregava

        DetailItems.ItemsSource = movements.Select(m => new MovementRow(m)).ToList();
        DetailEmpty.Visibility = movements.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The drawer becomes visible only after its movement history has loaded.
        Drawer.Visibility = Visibility.Visible;
    }

    private void FillMeta(params (string Label, string Value)[] rows)
    {
        // Rows are rebuilt from scratch on each call, with the label in column 0 and the value in
        // column 1 of the same auto-height row.
        MetaGrid.Children.Clear();
        MetaGrid.RowDefinitions.Clear();
        var muted = (Brush)FindResource("TextMuted");
        var primary = (Brush)FindResource("TextPrimary");

        foreach (var (label, value) in rows)
        {
            var row = MetaGrid.RowDefinitions.Count;
            MetaGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var l = new TextBlock { Text = label, Foreground = muted, FontSize = 12.5, Margin = new Thickness(0, 3, 14, 3) };
            var v = new TextBlock { Text = value, Foreground = primary, FontSize = 12.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 3) };
            Grid.SetRow(l, row);
            Grid.SetRow(v, row);
            Grid.SetColumn(v, 1);
            MetaGrid.Children.Add(l);
            MetaGrid.Children.Add(v);
        }
    }

    private void CloseDrawer_Click(object sender, RoutedEventArgs e) => CloseDrawer();

    private void CloseDrawer()
    {
        // Clearing both selections lets the same row be clicked again to reopen the drawer. The
        // SelectionChanged handlers then see no row and do nothing.
        Drawer.Visibility = Visibility.Collapsed;
        _drawerProductId = null;
        PositionList.SelectedItem = null;
        MovementsList.SelectedItem = null;
    }

    private void ShowMessage(string message, bool success)
    {
        // The message stays visible; nothing in this view hides it again.
        MessageText.Text = message;
        MessageText.Foreground = (Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Formats with up to three decimals and drops trailing zeros: 3.000 becomes "3" and 1.25
    /// becomes "1.25", with the culture's decimal separator.
    /// </summary>
    private static string Qty(decimal value) => value.ToString("0.###", Culture);

    private static Brush Hex(string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        // Frozen brushes are immutable and can be shared by every row object without change
        // notifications.
        brush.Freeze();
        return brush;
    }

    // ---------------------------------------------------------- linhas prontas

    /// <summary>Linha da tabela de posição: já sai formatada (quantidades, moedas e status coloridos).</summary>
    private sealed class ProductRow
    {
        /// <summary>
        /// Every display value is computed once here, so bindings read plain properties and never
        /// reformat.
        /// </summary>
        public ProductRow(Product p)
        {
            Product = p;
            Level = StockMath.Level(p);
            Code = p.InternalCode;
            Name = p.Description;
            Category = p.Category?.Name ?? "—";
            StockLabel = $"{Qty(p.StockQuantity)} {p.UnitType}";
            MinimumLabel = p.MinimumStock > 0 ? Qty(p.MinimumStock) : "—";
            CostLabel = p.CostPrice.ToString("C", Culture);
            ValueLabel = StockMath.Value(p).ToString("C", Culture);
            (BadgeLabel, BadgeBg, BadgeFg, StockFg) = Level switch
            {
                StockLevel.Negative => ("Negativo", RedBg, RedFg, RedFg),
                StockLevel.Zero => ("Zerado", GrayBg, GrayFg, GrayFg),
                StockLevel.Low => ("Estoque baixo", AmberBg, AmberFg, AmberFg),
                _ => ("OK", GreenBg, GreenFg, DarkFg)
            };
            // Normalized the same way as the search terms; null fields interpolate as empty text.
            SearchText = ProductSearch.Normalize($"{p.Description} {p.ShortDescription} {p.InternalCode} {p.Barcode} {p.Category?.Name}");
        }

        public Product Product { get; }
        public StockLevel Level { get; }
        public string Code { get; }
        public string Name { get; }
        public string Category { get; }
        public string StockLabel { get; }
        public string MinimumLabel { get; }
        public string CostLabel { get; }
        public string ValueLabel { get; }
        public string BadgeLabel { get; }
        public Brush BadgeBg { get; }
        public Brush BadgeFg { get; }
        public Brush StockFg { get; }
        public string SearchText { get; }
    }

    /// <summary>Linha da aba Movimentações pronta para exibir, inclusive no painel de detalhe.</summary>
    private sealed class MovementRow
    {
        public MovementRow(StockMovement m)
        {
            ProductId = m.ProductId;
            Group = StockMath.Group(m.MovementType);
            DateLabel = m.CreatedAt.ToString("dd/MM/yyyy HH:mm", Culture);
            // Falls back to the product id when the movement has no loaded Product.
            ProductName = m.Product?.Description ?? $"Produto #{m.ProductId}";
            var delta = StockMath.Delta(m);
            // Uses a typographic minus sign and the absolute value: a delta of -3.5 shows "−3.5"
            // in red, +2 shows "+2" in green, and zero shows "0" in gray.
            DeltaLabel = delta == 0 ? "0" : (delta > 0 ? "+" : "−") + Qty(Math.Abs(delta));
            DeltaFg = delta > 0 ? GreenFg : delta < 0 ? RedFg : GrayFg;
            // Shows the balance before and after the movement, for example "10 → 7".
            BalanceLabel = Qty(m.PreviousStock) + " → " + Qty(m.CurrentStock);
            UserName = m.User?.Name ?? "—";
            Observation = m.Observation ?? string.Empty;
            BadgeLabel = StockMovementTypeLabels.ToDisplay(m.MovementType);
            (BadgeBg, BadgeFg) = Group switch
            {
                StockMovementGroup.Outbound or StockMovementGroup.Loss => (RedBg, RedFg),
                StockMovementGroup.Adjustment => (AmberBg, AmberFg),
                _ => (GreenBg, GreenFg)
            };
            // Joins date, user and observation with " · ", leaving out the "—" placeholder for a
            // missing user and any blank observation.
            DrawerLine = string.Join(" · ", new[] { DateLabel, UserName == "—" ? null : UserName, m.Observation }
                .Where(s => !string.IsNullOrWhiteSpace(s)));
            // Searching a movement covers the product name, user, observation and the displayed
            // type label.
            SearchText = ProductSearch.Normalize($"{ProductName} {UserName} {Observation} {BadgeLabel}");
        }

        public int ProductId { get; }
        public StockMovementGroup Group { get; }
        public string DateLabel { get; }
        public string ProductName { get; }
        public string DeltaLabel { get; }
        public Brush DeltaFg { get; }
        public string BalanceLabel { get; }
        public string UserName { get; }
        public string Observation { get; }
        public string BadgeLabel { get; }
        public Brush BadgeBg { get; }
        public Brush BadgeFg { get; }
        public string DrawerLine { get; }
        public string SearchText { get; }
    }
}
