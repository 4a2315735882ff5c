/*
 * Shows the production screen, with recipes on one tab and registered batches on the other, a
 * detail drawer on the right, and KPI cards on top. ReloadAsync fetches all recipes and up to 1000
 * batches and wraps them in RecipeRow and BatchRow display objects. It then refreshes the KPIs and
 * calls ApplyFilter, which applies the tab, chip and search state to the lists. _allBatches is
 * shared by the period-filtered batch list, the "today" KPIs and the drawer history, and
 * _drawerRecipeId tracks which recipe the drawer shows. The recipe and batch forms open in
 * EntityFormWindow, and the screen reloads only when a form reports success.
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
using PdvHibrido.Core.Production;
using PdvHibrido.Core.Security;

namespace PdvHibrido.App.Views;

/// <summary>
/// A produção: fichas técnicas (receitas) e fornadas registradas.
///
/// Duas coisas, uma tela. A ficha técnica responde "quanto isso custa e quanto
/// rende"; a fornada é o registro de cada produção feita a partir de uma ficha.
/// Lista à esquerda, gaveta de detalhe à direita.
/// </summary>
public partial class ProductionView : UserControl
{
    /// <summary>
    /// Captured once when the type initializes, so later changes to CurrentCulture do not affect
    /// currency or number formatting here.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.CurrentCulture;
    /// <summary>
    /// Every brush comes from Hex, which freezes it, so one static instance can be shared by all
    /// rows.
    /// </summary>
    private static readonly Brush GreenBg = Hex("#EBFBEE");
    private static readonly Brush GreenFg = Hex("#2B8A3E");
    private static readonly Brush AmberBg = Hex("#FFF4E6");
    private static readonly Brush AmberFg = Hex("#D9480F");
    private static readonly Brush RedFg = Hex("#C92A2A");
    private static readonly Brush GrayBg = Hex("#F1F3F5");
    private static readonly Brush GrayFg = Hex("#868E96");

    private readonly IProductionService _production;
    private readonly IProductService _products;
    private readonly AuthSession _session;
    private readonly SessionManager _sessionManager;
    /// <summary>
    /// Display rows rebuilt on each reload; the ProductionMath results inside them stay fixed until
    /// the next ReloadAsync.
    /// </summary>
    private List<RecipeRow> _recipes = [];
    private List<BatchRow> _batches = [];
    /// <summary>
    /// Every batch returned by the last reload, before any period filter; _batches holds only the
    /// rows inside _periodDays.
    /// </summary>
    private List<ProductionBatch> _allBatches = [];
    /// <summary>
    /// Chip tag: "ready", "short" and "inactive" are matched in ApplyFilter, and any other value
    /// shows active recipes.
    /// </summary>
    private string _recipeFilter = "all";
    /// <summary>
    /// A negative value disables the period filter in LoadBatchRows.
    /// </summary>
    private int _periodDays = 7;
    private int? _drawerRecipeId;
    /// <summary>
    /// Set only after InitializeComponent, so Checked or TextChanged handlers raised while the XAML
    /// loads return before touching elements or data.
    /// </summary>
    private bool _ready;

    public ProductionView(
        IProductionService production,
        IProductService products,
        AuthSession session,
        SessionManager sessionManager)
    {
        _production = production;
        _products = products;
        _session = session;
        _sessionManager = sessionManager;

        InitializeComponent();
        _ready = true;

        // Loaded can fire again whenever the control re-enters the visual tree, so the data is
        // refetched each time the view is shown.
        Loaded += async (_, _) => await ReloadAsync();

        // Janela estreita: os botões da barra ficam só com o ícone.
        SizeChanged += (_, e) =>
        {
            // Below 900 pixels wide, the Produce and New Recipe buttons hide their text labels.
            var labelVisibility = e.NewSize.Width < 900
                ? Visibility.Collapsed
                : Visibility.Visible;
            ProduceLabel.Visibility = NewRecipeLabel.Visibility = labelVisibility;
        };

        // PreviewKeyDown tunnels, so these shortcuts are seen before a focused child such as the
        // search box can consume the key.
        PreviewKeyDown += async (_, e) =>
        {
            if (e.Key == Key.Escape && Drawer.Visibility == Visibility.Visible)
            {
                CloseDrawer();
                e.Handled = true;
                return;
            }

            // Uses equality rather than a flag test, so Ctrl+Shift+P does not print; printing also
            // needs an open drawer with a recipe.
            if (e.Key == Key.P
                && Keyboard.Modifiers == ModifierKeys.Control
                && Drawer.Visibility == Visibility.Visible
                && _drawerRecipeId is not null)
            {
                e.Handled = true;
                PrintRecipe();
                return;
            }

            if (e.Key == Key.F5)
            {
                e.Handled = true;
                await ReloadAsync();
            }
        };
    }

    private bool ShowingRecipes => RecipesTab.IsChecked == true;

    // ------------------------------------------------------------------ carga

    private async Task ReloadAsync()
    {
        // Both awaits complete before any field is replaced, so a failed load leaves the previous
        // lists in place.
        var recipes = await _production.ListRecipesAsync();
        var batches = await _production.ListBatchesAsync(1000);

        _allBatches = batches.ToList();
        _recipes = recipes.Select(r => new RecipeRow(r)).ToList();
        // Must run after _allBatches is replaced, because the period filter reads from it.
        LoadBatchRows();

        UpdateKpis();
        ApplyFilter();

        // Reposiciona a gaveta na mesma ficha depois de salvar, em vez de
        // fechar tirando o usuário do contexto.
        if (Drawer.Visibility == Visibility.Visible && _drawerRecipeId is { } id)
            ShowRecipe(id);
    }

    private void LoadBatchRows()
    {
        // Cutoff is midnight today minus the period. With 7 days on the 10th, batches from the 3rd
        // at 00:00 onward pass, which is today plus the seven days before it.
        var from = DateTime.Today.AddDays(-_periodDays);
        _batches = _allBatches
            .Where(b => _periodDays < 0 || b.ProducedAt.LocalDateTime >= from)
            .Select(b => new BatchRow(b))
            .ToList();
    }

    private void UpdateKpis()
    {
        // "Hoje" é sempre hoje, independente do período escolhido ali do lado.
        var todayBatches = _allBatches.Where(b => b.ProducedAt.LocalDateTime.Date == DateTime.Today).ToList();
        // Quantities are summed per unit type so kilograms and units are never added together,
        // giving text such as "12 UN + 3,5 KG". A batch without a product counts as "UN".
        var producedByUnit = todayBatches
            .GroupBy(b => b.Recipe?.FinishedProduct?.UnitType.ToString() ?? "UN")
            .Select(g => $"{Qty(g.Sum(b => b.ProducedQuantity))} {g.Key}")
            .ToList();

        TodayKpi.Text = producedByUnit.Count == 0 ? "0" : string.Join(" + ", producedByUnit);
        TodayHint.Text = todayBatches.Count switch
        {
            0 => "nenhuma fornada",
            1 => "1 fornada",
            _ => $"{todayBatches.Count} fornadas"
        };

        var cost = todayBatches.Sum(b => b.CostAmount);
        CostKpi.Text = cost.ToString("C", Culture);
        // Sale value is produced quantity times the product's current sale price, and a missing
        // product contributes zero.
        var value = todayBatches.Sum(b => b.ProducedQuantity * (b.Recipe?.FinishedProduct?.SalePrice ?? 0m));
        CostHint.Text = value > 0 ? $"vale {value.ToString("C", Culture)} na venda" : "valor de venda do produzido";

        var active = _recipes.Count(r => r.Recipe.Active);
        var inactive = _recipes.Count - active;
        RecipesKpi.Text = active.ToString(Culture);
        RecipesHint.Text = inactive > 0 ? $"ativas · {inactive} inativa(s)" : "ativas";

        // Only active recipes count as short, which is the same rule the "short" chip uses, so the
        // badge number matches that list.
        var shortCount = _recipes.Count(r => r.Recipe.Active && r.IsShort);
        ShortKpi.Text = shortCount.ToString(Culture);
        ShortKpi.Foreground = (Brush)FindResource(shortCount > 0 ? "Warn" : "TextPrimary");
        ShortBadgeText.Text = shortCount.ToString(Culture);
        ShortBadge.Visibility = shortCount > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ApplyFilter()
    {
        if (!_ready) return;

        // Search text and row SearchText go through the same Normalize call, so Contains compares
        // like with like. Every term must appear; an empty search gives no terms, and All then
        // accepts every row.
        var search = ProductSearch.Normalize(SearchBox.Text);
        var terms = search.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        bool Match(string text) => terms.All(text.Contains);

        EmptyAction.Visibility = Visibility.Collapsed;

        if (ShowingRecipes)
        {
            // The chip filter and the search are combined; inactive recipes appear only under the
            // "inactive" chip.
            var view = _recipes.Where(r => _recipeFilter switch
            {
                "ready" => r.Recipe.Active && !r.IsShort,
                "short" => r.Recipe.Active && r.IsShort,
                "inactive" => !r.Recipe.Active,
                _ => r.Recipe.Active
            }).Where(r => Match(r.SearchText)).ToList();

            // O que está faltando vai para o topo.
            RecipesList.ItemsSource = SortRecipes(view).ToList();
            EmptyIcon.Kind = PackIconKind.NotebookOutline;

            // No recipes at all is a different state from an empty filter result, and only this
            // state shows the create action.
            if (_recipes.Count == 0)
            {
                SetEmptyState(true, "Nenhuma ficha técnica ainda",
                    "A ficha diz quanto de cada insumo vai em uma receita e quanto ela rende. " +
                    "Com ela o sistema calcula o custo, a margem e baixa os insumos a cada fornada.");
                EmptyAction.Visibility = Visibility.Visible;
                return;
            }

            // The empty message depends on whether a search term caused the empty result.
            SetEmptyState(view.Count == 0,
                terms.Length > 0 ? "Nenhuma ficha encontrada" : "Nada por aqui",
                terms.Length > 0 ? "Tente outro termo ou mude o filtro." : "Nenhuma ficha nesta situação.");
            return;
        }

        // The period filter is already applied in _batches, so only the search is applied here.
        var batches = _batches.Where(b => Match(b.SearchText)).ToList();
        BatchesList.ItemsSource = batches;
        EmptyIcon.Kind = PackIconKind.ClipboardCheckOutline;
        SetEmptyState(batches.Count == 0,
            "Nenhuma fornada no período",
            terms.Length > 0 ? "Tente outro termo de busca." : "Aumente o período ou registre uma fornada.");
    }

    /// <summary>
    /// OrderByDescending on a bool puts true first, so recipes missing ingredients lead, followed
    /// by the rest by name without regard to case.
    /// </summary>
    private static IEnumerable<RecipeRow> SortRecipes(IEnumerable<RecipeRow> rows) =>
        rows.OrderByDescending(r => r.IsShort).ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase);

    private void SetEmptyState(bool empty, string title, string hint)
    {
        EmptyState.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        EmptyTitle.Text = title;
        EmptyHint.Text = hint;
    }

    /// <summary>
    /// Switching tabs closes the drawer, since its selection belongs to the list that is being
    /// hidden.
    /// </summary>
    private void Tab_Checked(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        var recipes = ShowingRecipes;
        RecipesList.Visibility = recipes ? Visibility.Visible : Visibility.Collapsed;
        BatchesList.Visibility = recipes ? Visibility.Collapsed : Visibility.Visible;
        RecipeChips.Visibility = recipes ? Visibility.Visible : Visibility.Collapsed;
        PeriodChips.Visibility = recipes ? Visibility.Collapsed : Visibility.Visible;
        SearchBox.SetValue(global::MaterialDesignThemes.Wpf.HintAssist.HintProperty,
            recipes ? "Buscar ficha, produto ou ingrediente" : "Buscar por ficha, produto, usuário ou observação");

        CloseDrawer();
        ApplyFilter();
    }

    private void RecipeChip_Checked(object sender, RoutedEventArgs e)
    {
        // The chip's Tag is the filter key and is stored as is.
        if (sender is RadioButton { Tag: string tag })
        {
            _recipeFilter = tag;
            ApplyFilter();
        }
    }

    private void PeriodChip_Checked(object sender, RoutedEventArgs e)
    {
        // The Tag is read as a number of days, and tags that are not numeric are ignored. Before
        // the first load, only the field changes, and ReloadAsync applies it later.
        if (sender is RadioButton { Tag: string tag } && int.TryParse(tag, out var days))
        {
            _periodDays = days;
            if (_ready && IsLoaded)
            {
                LoadBatchRows();
                ApplyFilter();
            }
        }
    }

    /// <summary>
    /// Os cartões de número são filtros: o que parece número leva até a lista.
    /// A aba certa acende junto para o usuário perceber que mudou de visão.
    /// </summary>
    private void KpiFilter_Click(object sender, RoutedEventArgs e)
    {
        // Only sets IsChecked; the resulting Checked events run Tab_Checked and the chip handlers,
        // which do the filtering.
        if (sender is not Button { Tag: string tag }) return;

        if (tag == "today")
        {
            BatchesTab.IsChecked = true;
            TodayChip.IsChecked = true;
            return;
        }

        // Any tag other than "today" goes to the recipes tab, choosing the short chip for "short"
        // and the all chip otherwise.
        RecipesTab.IsChecked = true;
        (tag == "short" ? ShortChip : AllChip).IsChecked = true;
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

    /// <summary>
    /// An event handler has to be async void; the awaited reload runs after the click returns.
    /// </summary>
    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

    // ------------------------------------------------------------------ fichas

    private async void NewRecipe_Click(object sender, RoutedEventArgs e) =>
        await OpenRecipeFormAsync(null);

    private async void RecipesList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (RecipesList.SelectedItem is RecipeRow row)
            await OpenRecipeFormAsync(row.Recipe.Id);
    }

    private async void DrawerEdit_Click(object sender, RoutedEventArgs e)
    {
        if (_drawerRecipeId is { } id)
            await OpenRecipeFormAsync(id);
    }

    /// <summary>
    /// A null id opens the form for a new recipe, and only a true dialog result triggers a reload
    /// and the success message.
    /// </summary>
    private async Task OpenRecipeFormAsync(int? recipeId)
    {
        var form = new RecipeEditForm(_production, _products, recipeId);
        var title = recipeId is null ? "Nova ficha técnica" : "Editar ficha técnica";
        if (EntityFormWindow.ShowFor(this, title, form, 900, 720) == true)
        {
            await ReloadAsync();
            ShowMessage(form.ResultMessage ?? "Ficha salva.", true);
        }
    }

    private async void DrawerToggleActive_Click(object sender, RoutedEventArgs e)
    {
        // Reads the current Active flag from the loaded row and sends its opposite to the service.
        var row = _recipes.FirstOrDefault(r => r.Recipe.Id == _drawerRecipeId);
        if (row is null) return;

        var result = await _production.SetRecipeActiveAsync(row.Recipe.Id, !row.Recipe.Active);
        ShowMessage(result.Message, result.Success);
        // The screen reloads only on success, so on failure the drawer keeps the old state.
        if (result.Success)
            await ReloadAsync();
    }

    // ------------------------------------------------------------------ fornadas

    private async void ProduceButton_Click(object sender, RoutedEventArgs e)
    {
        // Preselects the recipe selected on the recipes tab, otherwise the drawer's recipe (for
        // example one opened from a batch row), otherwise none.
        var recipeId = (ShowingRecipes ? RecipesList.SelectedItem as RecipeRow : null)?.Recipe.Id
            ?? _drawerRecipeId;
        await OpenBatchFormAsync(recipeId);
    }

    private async void DrawerProduce_Click(object sender, RoutedEventArgs e) =>
        await OpenBatchFormAsync(_drawerRecipeId);

    private async Task OpenBatchFormAsync(int? recipeId)
    {
        // Only active recipes can be produced; the empty check comes before the permission check.
        var active = _recipes.Where(r => r.Recipe.Active).Select(r => r.Recipe).ToList();
        if (!active.Any())
        {
            ShowMessage("Cadastre uma ficha técnica antes de registrar uma fornada.", false);
            return;
        }
        if (!_sessionManager.HasPermission("production.run_batch"))
        {
            ShowMessage("Sem permissão para registrar fornada.", false);
            return;
        }

        // Ficha inativa ou inexistente: o formulário abre sem ficha escolhida.
        if (recipeId is { } id && active.All(r => r.Id != id))
            recipeId = null;

        // A preselected id that is not among the active recipes was cleared just above, so the
        // form gets either a valid id or null.
        var form = new ProductionBatchForm(_production, _session, active, recipeId);
        if (EntityFormWindow.ShowFor(this, "Registrar fornada", form, 780, 680) == true)
        {
            await ReloadAsync();
            ShowMessage(form.ResultMessage ?? "Fornada registrada.", true);
        }
    }

    // ---------------------------------------------------------------- gaveta

    private void RecipesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null selection, as set by CloseDrawer, fails the pattern and does nothing.
        if (RecipesList.SelectedItem is RecipeRow row)
            ShowRecipe(row.Recipe.Id);
    }

    private void BatchesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selecting a batch opens its recipe in the drawer, not the batch.
        if (BatchesList.SelectedItem is BatchRow row)
            ShowRecipe(row.RecipeId);
    }

    /// <summary>
    /// Looks the id up in the loaded recipes; if it is no longer there, the drawer closes instead
    /// of showing stale data. ReloadAsync calls it to refresh an open drawer.
    /// </summary>
    private void ShowRecipe(int recipeId)
    {
        var row = _recipes.FirstOrDefault(r => r.Recipe.Id == recipeId);
        if (row is null)
        {
            CloseDrawer();
            return;
        }

        _drawerRecipeId = recipeId;
        var recipe = row.Recipe;
        var finished = recipe.FinishedProduct;

        DetailTitle.Text = recipe.Name;
        DetailSubtitle.Text = finished is null
            ? "Produto acabado não encontrado"
            : $"{finished.Description} · cód. {finished.InternalCode}" + (finished.Active ? "" : " · produto inativo");
        DetailUnitCost.Text = row.UnitCostLabel;
        DetailMargin.Text = row.MarginLabel;
        DetailMargin.Foreground = row.MarginFg;
        DetailBadge.Content = row;

        // Computed once and passed to each IngredientRow so it can show its share of the total.
        var recipeCost = ProductionMath.RecipeCost(recipe);
        // The registered cost is flagged only when it differs from the computed unit cost by at
        // least 0.01. For example, 2.50 against 2.493 differs by 0.007 and is not flagged.
        FillMeta(
            ("Rendimento", $"{row.YieldLabel} por receita"),
            ("Custo da receita", recipeCost.ToString("C", Culture)),
            ("Preço de venda", row.PriceLabel),
            ("Custo cadastrado", finished is null
                ? "—"
                : finished.CostPrice.ToString("C", Culture) + (Math.Abs(finished.CostPrice - row.UnitCost) >= 0.01m ? " (diferente do calculado)" : "")),
            ("Estoque do produto", row.StockLabel),
            ("Dá para produzir", row.CapacityLabel));

        // The most expensive ingredients are listed first.
        DetailIngredients.ItemsSource = recipe.Items
            .Select(i => new IngredientRow(i, recipeCost))
            .OrderByDescending(i => i.Cost)
            .ToList();

        NotesPanel.Visibility = string.IsNullOrWhiteSpace(recipe.Notes) ? Visibility.Collapsed : Visibility.Visible;
        DetailNotes.Text = recipe.Notes ?? string.Empty;

        // Takes the first ten batches of this recipe in the order the service returned them,
        // ignoring the chosen period.
        var history = _allBatches.Where(b => b.RecipeId == recipeId).Take(10)
            .Select(b => new BatchRow(b)).ToList();
        DetailBatches.ItemsSource = history;
        DetailBatchesEmpty.Visibility = history.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        ToggleActiveText.Text = recipe.Active ? "Inativar" : "Reativar";
        ToggleActiveIcon.Kind = recipe.Active ? PackIconKind.PauseCircle : PackIconKind.PlayCircle;
        Drawer.Visibility = Visibility.Visible;
    }

    /// <summary>Pares rótulo/valor nas duas colunas da grade de detalhes.</summary>
    private void FillMeta(params (string Label, string Value)[] rows)
    {
        // Rows and children are both cleared so repeated calls replace the grid instead of adding
        // to it.
        MetaGrid.Children.Clear();
        MetaGrid.RowDefinitions.Clear();

        var muted = (Brush)FindResource("TextMuted");
        var strong = (Brush)FindResource("TextPrimary");

        foreach (var (label, value) in rows)
        {
            // The new row index is the count before adding, so the first pair goes in row 0.
            var row = MetaGrid.RowDefinitions.Count;
            MetaGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var left = new TextBlock
            {
                Text = label,
                Foreground = muted,
                FontSize = 12.5,
                Margin = new Thickness(0, 3, 14, 3)
            };
            var right = new TextBlock
            {
                Text = value,
                Foreground = strong,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 3)
            };

            Grid.SetRow(left, row);
            Grid.SetRow(right, row);
            // The label keeps the default column 0, and the value goes in column 1.
            Grid.SetColumn(right, 1);

            MetaGrid.Children.Add(left);
            MetaGrid.Children.Add(right);
        }
    }

    private void CloseDrawer_Click(object sender, RoutedEventArgs e) => CloseDrawer();

    private void PrintRecipe_Click(object sender, RoutedEventArgs e) => PrintRecipe();

    private void PrintRecipe()
    {
        // Resolves the recipe from the drawer id; with no drawer recipe, nothing is printed.
        var recipe = _recipes.FirstOrDefault(r => r.Recipe.Id == _drawerRecipeId)?.Recipe;
        if (recipe is null) return;

        // The lambda captures the recipe and builds pages on demand from the page size and padding
        // that the preview supplies.
        Printing.ReportPreviewWindow.ShowDocument(
            this,
            Printing.RecipeDocument.Title(recipe),
            recipe.FinishedProduct?.Description,
            (page, padding) => Printing.RecipeDocument.Build(recipe, page, padding),
            false);
    }

    /// <summary>
    /// Clearing both selections lets the same row be clicked again to reopen the drawer, since
    /// SelectionChanged needs a change.
    /// </summary>
    private void CloseDrawer()
    {
        Drawer.Visibility = Visibility.Collapsed;
        _drawerRecipeId = null;
        RecipesList.SelectedItem = null;
        BatchesList.SelectedItem = null;
    }

    /// <summary>
    /// The message stays visible until another message replaces it.
    /// </summary>
    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        MessageText.Foreground = (Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Up to three decimals with trailing zeros dropped, so 2.500 shows as 2.5, with the culture's
    /// decimal separator.
    /// </summary>
    private static string Qty(decimal value) => value.ToString("0.###", Culture);

    private static Brush Hex(string color)
    {
        // Parses the hex color string into a Color, and Freeze makes the brush immutable.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// No margin is gray, a negative one red, 0 up to just below 30 amber, and 30 or more green.
    /// For example, 29.9 is amber and 30 is green.
    /// </summary>
    internal static Brush MarginBrush(decimal? margin) => margin switch
    {
        null => GrayFg,
        < 0m => RedFg,
        < 30m => AmberFg,
        _ => GreenFg
    };

    // ------------------------------------------------------------ linhas

    /// <summary>
    /// A ficha como a tela lê: nomes já resolvidos, custo e margem calculados uma
    /// vez no construtor, e a busca pronta para `Contains`. A entidade não carrega
    /// nada disso e não deve carregar: são regras desta tela.
    /// </summary>
    private sealed class RecipeRow
    {
        /// <summary>
        /// Every value is computed here once, so bindings read plain properties and nothing is
        /// recalculated while scrolling.
        /// </summary>
        public RecipeRow(Recipe r)
        {
            Recipe = r;

            var f = r.FinishedProduct;
            var unit = f?.UnitType.ToString() ?? "UN";

            Name = r.Name;
            Finished = f?.Description ?? "—";
            YieldLabel = $"{Qty(r.YieldQuantity)} {unit}";
            IngredientsLabel = r.Items.Count.ToString(Culture);

            UnitCost = ProductionMath.UnitCost(r);
            UnitCostLabel = UnitCost.ToString("C", Culture);
            // A recipe without a finished product gets price 0, and its label shows "—".
            Price = f?.SalePrice ?? 0;
            PriceLabel = Price > 0 ? Price.ToString("C", Culture) : "—";
            Margin = ProductionMath.MarginPercent(Price, UnitCost);
            // Formats the margin with at most one decimal, so 42.35 shows as "42.4%" or "42,4%"
            // depending on culture; a null margin shows "—".
            MarginLabel = Margin is { } pct ? $"{pct.ToString("0.#", Culture)}%" : "—";
            MarginFg = MarginBrush(Margin);

            StockLabel = f is null ? "—" : f.TracksStock ? $"{Qty(f.StockQuantity)} {unit}" : "não controla";
            var limited = ProductionMath.HasStockLimit(r);
            MaxProducible = ProductionMath.MaxProducible(r);
            // Short means the ingredients have a stock limit and Capacity is below 1; recipes
            // whose ingredients have no stock limit are never short.
            IsShort = limited && ProductionMath.Capacity(r) < 1m;
            // The label checks "no ingredients" first, then "no limit", and only then shows the
            // maximum that can be produced.
            CapacityLabel = r.Items.Count == 0 ? "sem insumos" : !limited ? "sem limite" : $"{Qty(MaxProducible)} {unit}";

            // Inactive takes precedence over short, and short over ready, so an inactive recipe
            // missing ingredients still shows "Inativa".
            if (!r.Active)
            {
                BadgeLabel = "Inativa";
                BadgeBg = ProductionView.GrayBg;
                BadgeFg = ProductionView.GrayFg;
            }
            else if (IsShort)
            {
                BadgeLabel = "Falta insumo";
                BadgeBg = ProductionView.AmberBg;
                BadgeFg = ProductionView.AmberFg;
            }
            else
            {
                BadgeLabel = "Pronta";
                BadgeBg = ProductionView.GreenBg;
                BadgeFg = ProductionView.GreenFg;
            }

            // Searchable text covers the recipe name, product, internal code and every ingredient
            // description; null values join as empty text.
            SearchText = ProductSearch.Normalize(
                $"{r.Name} {Finished} {f?.InternalCode} {string.Join(' ', r.Items.Select(i => i.IngredientProduct?.Description))}");
        }

        public Recipe Recipe { get; }
        public string Name { get; }
        public string Finished { get; }
        public string YieldLabel { get; }
        public string IngredientsLabel { get; }
        public decimal UnitCost { get; }
        public string UnitCostLabel { get; }
        public decimal Price { get; }
        public string PriceLabel { get; }
        public decimal? Margin { get; }
        public string MarginLabel { get; }
        public Brush MarginFg { get; }
        public string StockLabel { get; }
        public decimal MaxProducible { get; }
        public bool IsShort { get; }
        public string CapacityLabel { get; }
        public string BadgeLabel { get; }
        public Brush BadgeBg { get; }
        public Brush BadgeFg { get; }
        public string SearchText { get; }
    }

    private sealed class IngredientRow
    {
        /// <summary>
        /// Cost is the quantity times the ingredient's cost price, rounded to cents. With 3.00 out
        /// of a 12.00 recipe, the share reads "25% do custo"; with a zero recipe cost the share is
        /// left blank.
        /// </summary>
        public IngredientRow(RecipeItem item, decimal recipeCost)
        {
            var p = item.IngredientProduct;
            var unit = p?.UnitType.ToString() ?? string.Empty;

            // A missing ingredient product still gets a row, named by its id, with zero cost and
            // zero stock.
            Name = p?.Description ?? $"Produto #{item.IngredientProductId}";
            Cost = decimal.Round(item.Quantity * (p?.CostPrice ?? 0), 2);
            CostLabel = Cost.ToString("C", Culture);
            ShareLabel = recipeCost > 0 ? $"{(Cost / recipeCost * 100).ToString("0", Culture)}% do custo" : string.Empty;
            var stock = p?.StockQuantity ?? 0;
            Line = $"{Qty(item.Quantity)} {unit} · estoque {Qty(stock)} {unit}";
            // Amber marks stock below the quantity that one recipe needs.
            LineFg = stock < item.Quantity
                ? ProductionView.AmberFg
                : ProductionView.GrayFg;
        }

        public string Name { get; }
        public decimal Cost { get; }
        public string CostLabel { get; }
        public string ShareLabel { get; }
        public string Line { get; }
        public Brush LineFg { get; }
    }

    private sealed class BatchRow
    {
        /// <summary>
        /// Flattens a batch into display strings and keeps RecipeId so the drawer can open the
        /// recipe.
        /// </summary>
        public BatchRow(ProductionBatch b)
        {
            RecipeId = b.RecipeId;

            var p = b.Recipe?.FinishedProduct;
            var unit = p?.UnitType.ToString() ?? string.Empty;

            // Converts to local time and uses a fixed day/month/year pattern.
            DateLabel = b.ProducedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm", Culture);
            RecipeName = b.Recipe?.Name ?? $"Ficha #{b.RecipeId}";
            Finished = p?.Description ?? string.Empty;
            FactorLabel = $"{Qty(b.BatchFactor)}×";
            ProducedLabel = $"+{Qty(b.ProducedQuantity)} {unit}";
            CostLabel = b.CostAmount > 0 ? b.CostAmount.ToString("C", Culture) : "—";
            // Unit cost is shown only when both cost and quantity are positive, which also rules
            // out dividing by zero.
            UnitCostLabel = b.CostAmount > 0 && b.ProducedQuantity > 0
                ? (b.CostAmount / b.ProducedQuantity).ToString("C", Culture)
                : "—";
            UserName = b.User?.Name ?? "—";
            Notes = b.Notes ?? string.Empty;

            // "—" placeholders and blank notes are dropped before joining, so a batch without a
            // user or cost yields just the date and any notes.
            DrawerLine = string.Join(" · ", new[] { DateLabel, UserName == "—" ? null : UserName,
                CostLabel == "—" ? null : $"custo {CostLabel}", b.Notes }
                .Where(s => !string.IsNullOrWhiteSpace(s)));

            // Batch search covers recipe, product, user and notes, with the same normalization as
            // the search box.
            SearchText = ProductSearch.Normalize($"{RecipeName} {Finished} {UserName} {Notes}");
        }

        public int RecipeId { get; }
        public string DateLabel { get; }
        public string RecipeName { get; }
        public string Finished { get; }
        public string FactorLabel { get; }
        public string ProducedLabel { get; }
        public string CostLabel { get; }
        public string UnitCostLabel { get; }
        public string UserName { get; }
        public string Notes { get; }
        public string DrawerLine { get; }
        public string SearchText { get; }
    }
}
