/*
 * Lets the operator record a production batch for a chosen recipe. The amount is typed either as a
 * number of recipes or as a quantity of finished product, and the recipe-count form is kept as the
 * single factor that drives everything. Each selection, mode switch, quick button or keystroke
 * leads to Refresh. Refresh asks ProductionMath for each ingredient's need, cost and shortfall,
 * then updates the ingredient list, totals and the enabled state of the produce button. Producing
 * sends the factor to IProductionService, keeps a summary in ResultMessage and closes the parent
 * form as saved.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PdvHibrido.App.Dialogs;
using PdvHibrido.Core.Auth;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Production;

namespace PdvHibrido.App.Views.Forms;

/// <summary>
/// Registro de fornada pelo Centro de Produção.
/// Reaproveita o motor de fichas técnicas: mesma conta de consumo do Rendimento.
/// </summary>
public partial class ProductionBatchForm : UserControl
{
    private static readonly CultureInfo Culture = CultureInfo.CurrentCulture;
    // Congelados: estes pincéis são servidos a cada refresh da lista.
    private static readonly Brush OkBg = Frozen("#EBFBEE"), OkFg = Frozen("#2B8A3E");
    private static readonly Brush AmberBg = Frozen("#FFF4E6"), AmberFg = Frozen("#D9480F");
    private static readonly Brush MutedFg = Frozen("#868E96"), DarkFg = Frozen("#212529");
    private static readonly Brush GrayBg = Frozen("#F1F3F5"), GrayFg = Frozen("#868E96");

    private readonly IProductionService _production;
    private readonly AuthSession _session;
    /// <summary>
    /// Set while RunBatchAsync is pending, so a second click or Ctrl+Enter cannot start another
    /// batch and Refresh keeps the button disabled.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Raised only while SetAmount writes AmountBox. TextChanged then skips its own Refresh,
    /// because SetAmount refreshes once afterwards.
    /// </summary>
    private bool _syncing;

    public ProductionBatchForm(
        IProductionService production,
        AuthSession session,
        IReadOnlyList<Recipe> recipes,
        int? recipeId)
    {
        _production = production;
        _session = session;

        InitializeComponent();

        RecipeBox.ItemsSource = recipes
            .OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // Selection waits for Loaded. Setting SelectedValue raises SelectionChanged, which relies
        // on the rest of the form being built. If the given id matches nothing, the first recipe
        // alphabetically is used instead.
        Loaded += (_, _) =>
        {
            if (recipeId.HasValue) RecipeBox.SelectedValue = recipeId.Value;
            if (RecipeBox.SelectedItem == null && RecipeBox.Items.Count > 0) RecipeBox.SelectedIndex = 0;
            AmountBox.Focus();
        };
    }

    /// <summary>Texto para o Centro de Produção confirmar com a lista.</summary>
    public string? ResultMessage { get; private set; }

    private Recipe? Recipe => RecipeBox.SelectedItem as Recipe;
    private bool ByQuantity => ByQuantityChip.IsChecked == true;
    /// <summary>
    /// Falls back to "UN" when there is no recipe or it has no finished product.
    /// </summary>
    private string Unit => Recipe?.FinishedProduct?.UnitType.ToString() ?? "UN";

    /// <summary>Receitas a produzir segundo o "Quanto" do operador.</summary>
    private decimal Factor
    {
        get
        {
            var recipe = Recipe;
            // Returns 0 for no recipe, unparsable text, zero or a negative amount. Callers treat 0
            // as "nothing to produce".
            if (recipe is null || !FormInputHelpers.TryParseDecimal(AmountBox.Text, out var amount) || amount <= 0m) return 0m;
            // In quantity mode the typed product quantity is turned back into a recipe count, so
            // the rest of the form always works in recipes.
            return ByQuantity ? ProductionMath.FactorForQuantity(recipe, amount) : amount;
        }
    }

    private void RecipeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var recipe = Recipe;
        if (recipe is null) return;

        var product = recipe.FinishedProduct;
        var stockInfo = product?.TracksStock == false
            ? "produto sem controle de estoque"
            : "estoque atual " + Qty(product?.StockQuantity ?? 0m) + " " + Unit;
        RecipeInfo.Text = $"{product?.Description} · rende {Qty(recipe.YieldQuantity)} {Unit} por receita · {stockInfo}";
        // A new recipe always restarts at one recipe. In quantity mode that shows the recipe's
        // yield.
        SetAmount(1m);
    }

    private void Mode_Checked(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || Recipe is not { } recipe) return;
        // Converte o que o operador digitou: a mesma produção, outra forma de medir.
        var factor = ByQuantity
            ? (FormInputHelpers.TryParseDecimal(AmountBox.Text, out var current) ? current : 1m)
            : ProductionMath.FactorForQuantity(recipe, FormInputHelpers.TryParseDecimal(AmountBox.Text, out var qty) ? qty : recipe.YieldQuantity);
        SetAmount(factor);
    }

    private void SetAmount(decimal factor)
    {
        var recipe = Recipe;
        if (recipe is null) return;
        AmountLabel.Text = ByQuantity ? "Quantidade (" + Unit + ")" : "Receitas";

        _syncing = true; // a troca de modo é conversão, não edição do operador
        // The factor is always in recipes. It is shown multiplied by the yield in quantity mode,
        // or as is otherwise, rounded to three decimals.
        AmountBox.Text = Qty(ByQuantity ? decimal.Round(recipe.YieldQuantity * factor, 3) : decimal.Round(factor, 3));
        _syncing = false;

        Refresh();
    }

    private void Quick_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string tag } || Recipe is not { } recipe) return;
        // With no stock-tracked ingredient there is no capacity to fill, so the max button only
        // explains why.
        if (tag == "max" && !ProductionMath.HasStockLimit(recipe))
        {
            ShowMessage("Nenhum insumo desta ficha controla estoque.", false);
            return;
        }

        var factor = tag == "max"
            ? Math.Floor(ProductionMath.Capacity(recipe) * 1000m) / 1000m // piso de milésimo: nunca estoura o estoque
            : decimal.Parse(tag, CultureInfo.InvariantCulture);
        // Also catches a max capacity of zero. Stock below one thousandth of a recipe floors to 0.
        if (factor <= 0m)
        {
            ShowMessage("Os insumos em estoque não dão para nenhuma receita.", false);
            return;
        }

        SetAmount(factor);
        AmountBox.Focus();
    }

    private void AmountBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_syncing) Refresh();
    }

    private void AmountBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        => AmountBox.SelectAll();

    private void AllowNegative_Changed(object sender, RoutedEventArgs e) => Refresh();

    /// <summary>
    /// Recalcula toda a ficha técnica a cada alteração, mostrada por insumo
    /// com o motivo do bloqueio explícito.
    /// </summary>
    private void Refresh()
    {
        // Text and check events can fire while the XAML is still loading, before named elements
        // exist. ResultTitle is the marker that they do.
        if (!IsInitialized || ResultTitle is null) return;
        HideMessage();

        var recipe = Recipe;
        if (recipe is null)
        {
            NeedsList.ItemsSource = null;
            ProduceButton.IsEnabled = false;
            return;
        }

        var factor = Factor;
        var product = recipe.FinishedProduct;
        var yield = decimal.Round(recipe.YieldQuantity * factor, 3);
        // Needs is computed even for factor 0, so the list still shows every ingredient with zero
        // need.
        var needs = ProductionMath.Needs(recipe, factor);

        // Uma linha por insumo: o que falta e por quê — no lugar certo, antes de produzir.
        NeedsList.ItemsSource = needs.Select(n => new NeedRow(n)).ToList();

        if (factor <= 0m)
        {
            ResultTitle.Text = "Informe quanto vai produzir";
            ResultHint.Text = ByQuantity
                ? "Em " + Unit + " do produto acabado."
                : "Quantas vezes a receita (1 = uma receita inteira).";
        }
        else
        {
            var before = product?.StockQuantity ?? 0m;
            ResultTitle.Text = $"+{Qty(yield)} {Unit} de {product?.Description}";
            ResultHint.Text = product?.TracksStock == false
                ? Qty(factor) + " receita(s) · o produto acabado não entra no estoque"
                : $"{Qty(factor)} receita(s) · estoque do produto {Qty(before)} → {Qty(before + yield)} {Unit}";
        }

        // Custo da fornada: soma do custo dos insumos.
        var cost = needs.Sum(n => n.Cost);
        // Batch cost is the sum of the ingredient costs.
        CostText.Text = cost.ToString("C", Culture);
        UnitCostCaption.Text = "Custo / " + Unit;
        // Unit cost divides batch cost by produced quantity, for example 30 / 24 = 1.25. It shows
        // a dash when the yield is 0, which avoids dividing by zero.
        UnitCostText.Text = yield > 0m ? (cost / yield).ToString("C", Culture) : "—";
        var saleTotal = yield * (product?.SalePrice ?? 0m);
        SaleValueText.Text = saleTotal > 0m ? saleTotal.ToString("C", Culture) : "—";

        var short_ = needs.Where(n => n.IsShort).ToList();
        ShortPanel.Visibility = short_.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Clears "produce anyway" once nothing is short, so an earlier opt-in does not silently
        // apply to a later batch that runs short.
        if (short_.Count == 0) AllowNegativeCheck.IsChecked = false;
        ShortText.Text = short_.Count == 1
            ? $"Falta {Qty(short_[0].Shortfall)} {short_[0].Item.IngredientProduct?.UnitType} de {short_[0].Item.IngredientProduct?.Description} no estoque."
            : $"Falta estoque de {short_.Count} insumos para esta fornada.";

        // The tooltip uses MaxProducible, while the max button itself fills from Capacity floored
        // to thousandths.
        var maxFactor = ProductionMath.MaxProducible(recipe);
        MaxButton.ToolTip = maxFactor > 0m
            ? "O estoque dá para " + Qty(maxFactor) + " " + Unit
            : "Os insumos em estoque não dão para nenhuma receita";

        // A shortfall blocks production unless negative stock is explicitly allowed. _busy keeps
        // the button off during a pending request.
        var blocked = short_.Count > 0 && AllowNegativeCheck.IsChecked != true;
        ProduceButton.IsEnabled = factor > 0m && !blocked && !_busy;
        ProduceButton.ToolTip = blocked ? "Falta insumo. Marque \"Produzir mesmo assim\" ou dê entrada no estoque." : "Ctrl+Enter";
        ProduceText.Text = yield > 0m ? "Produzir " + Qty(yield) + " " + Unit : "Registrar fornada";
    }

    private async void ProduceButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || !ProduceButton.IsEnabled || Recipe is not { } recipe) return;
        // Without a logged-in user the id is 0 and the batch is refused before calling the
        // service.
        var userId = _session.CurrentUser?.Id ?? 0;
        if (userId <= 0)
        {
            ShowMessage("Usuário inválido. Entre novamente.", false);
            return;
        }

        _busy = true;
        ProduceButton.IsEnabled = false;
        string? failure = null;
        try
        {
            var result = await _production.RunBatchAsync(new ProductionRequest
            {
                RecipeId = recipe.Id,
                Factor = Factor,
                UserId = userId,
                Notes = NotesBox.Text,
                AllowNegativeStock = AllowNegativeCheck.IsChecked == true
            });

            if (!result.Success)
            {
                failure = result.Message;
                // Returning here still runs the finally block, which re-enables the form and shows
                // the failure.
                return;
            }

            // Uses the stored batch figures when present, or the service message otherwise.
            ResultMessage = result.Batch is { } batch
                ? $"Fornada registrada: +{Qty(batch.ProducedQuantity)} {Unit} de {recipe.FinishedProduct?.Description}"
                  + (batch.CostAmount > 0m ? " (custo " + batch.CostAmount.ToString("C", Culture) + ")." : ".")
                : result.Message;
            this.CloseParentFormAsSaved();
        }
        finally
        {
            _busy = false;
            Refresh();
            // The failure is shown after Refresh, because Refresh starts by hiding the message
            // line.
            if (failure is not null) ShowMessage(failure, false);
        }
    }

    private void Form_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+Enter produz mesmo com o foco dentro de um campo de texto.
        if (e.Key != Key.Enter) return;
        // A plain Enter inside AmountBox also produces. The click handler's own guards still
        // apply, so a blocked or busy form does nothing.
        if (Keyboard.Modifiers == ModifierKeys.Control || e.OriginalSource == AmountBox)
        {
            e.Handled = true;
            ProduceButton_Click(ProduceButton, new RoutedEventArgs());
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
        // Setting DialogResult to false closes the hosting window as cancelled.
        if (window is not null) window.DialogResult = false;
    }

    private void ShowMessage(string message, bool ok)
    {
        MessageText.Text = message;
        // Colors come from the "Success" and "Danger" resources, found through the element tree.
        MessageText.Foreground = (Brush)FindResource(ok ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }

    private void HideMessage() => MessageText.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Shows up to three decimals and drops trailing zeros, for example 2.500 shows as 2.5 and 3
    /// shows as 3.
    /// </summary>
    private static string Qty(decimal value) => value.ToString("0.###", Culture);

    private static Brush Frozen(string hex)
    {
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        brush.Freeze();
        return brush;
    }

    /// <summary>Uma linha da lista de insumos.</summary>
    private sealed class NeedRow
    {
        public NeedRow(IngredientNeed need)
        {
            var product = need.Item.IngredientProduct;
            var unit = product?.UnitType.ToString() ?? string.Empty;
            Name = product?.Description ?? $"Produto #{need.Item.IngredientProductId}";
            NeededLabel = Qty(need.Needed) + " " + unit;
            BalanceLabel = need.TracksStock
                ? $"{Qty(need.Stock)} → {Qty(need.After)} {unit}"
                : "não controla";
            // Short ingredients show amber, ingredients with a need show dark, and zero-need rows
            // are muted.
            BalanceFg = need.IsShort ? AmberFg : need.Needed > 0m ? DarkFg : MutedFg;
            CostLabel = need.Cost.ToString("C", Culture);

            // A shortfall takes precedence over the no-stock-control badge, and OK is the
            // remaining case.
            if (need.IsShort)
            {
                BadgeLabel = "Falta " + Qty(need.Shortfall) + " " + unit;
                BadgeBg = AmberBg;
                BadgeFg = AmberFg;
            }
            else if (!need.TracksStock)
            {
                BadgeLabel = "Sem controle";
                BadgeBg = GrayBg;
                BadgeFg = GrayFg;
            }
            else
            {
                BadgeLabel = "OK";
                BadgeBg = OkBg;
                BadgeFg = OkFg;
            }
        }

        public string Name { get; }
        public string NeededLabel { get; }
        public string BalanceLabel { get; }
        public Brush BalanceFg { get; }
        public string CostLabel { get; }
        public string BadgeLabel { get; }
        public Brush BadgeBg { get; }
        public Brush BadgeFg { get; }
    }
}
