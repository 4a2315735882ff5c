/*
 * Edits a recipe's finished product, yield, active flag, notes and ingredient list, then saves
 * through the production service using the id given at construction. Products are loaded once on
 * Loaded. The finished-product box lists only products flagged IsFinishedProduct, while the
 * ingredient box lists every active product. Ingredient rows are fixed pairs of product and
 * quantity, so adding an ingredient that is already listed replaces its row with one holding the
 * summed quantity. RefreshCost recomputes the estimated cost from each ingredient's cost price
 * after every list change and every yield edit.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PdvHibrido.App.Dialogs;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Production;

namespace PdvHibrido.App.Views.Forms;

/// <summary>
/// Ficha técnica (receita): produto final, rendimento e ingredientes com a quantidade para o
/// rendimento inteiro. Um id nulo cria uma ficha nova.
/// </summary>
public partial class RecipeEditForm : UserControl
{
    private readonly IProductionService _production;
    private readonly IProductService _products;
    private readonly int? _recipeId;
    private readonly ObservableCollection<ItemRow> _items = new();
    private bool _busy;

    public RecipeEditForm(IProductionService production, IProductService products, int? recipeId)
    {
        _production = production;
        _products = products;
        _recipeId = recipeId;
        InitializeComponent();
        ItemsList.ItemsSource = _items;
        // Defaults the yield to 1 for a new recipe; loading an existing recipe overwrites it.
        YieldBox.Text = "1";
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>Mensagem do serviço depois de salvar; a tela de produção a mostra.</summary>
    public string? ResultMessage { get; private set; }

    private async Task LoadAsync()
    {
        var products = (await _products.ListAsync(activeOnly: true))
            .OrderBy(p => p.Description, StringComparer.CurrentCultureIgnoreCase)
            .Select(p => new ProductOption(p))
            .ToList();
        FinishedBox.ItemsSource = products.Where(o => o.Product.IsFinishedProduct).ToList();
        IngredientBox.ItemsSource = products;

        // When the id finds no recipe, the fields stay as for a new one, and saving still passes
        // that id to SaveRecipeAsync.
        if (_recipeId is { } id && await _production.GetRecipeAsync(id) is { } recipe)
        {
            NameBox.Text = recipe.Name;
            // No selection is made when the recipe's finished product is not among the active
            // finished products.
            FinishedBox.SelectedItem = FinishedBox.Items.OfType<ProductOption>().FirstOrDefault(o => o.Product.Id == recipe.FinishedProductId);
            YieldBox.Text = recipe.YieldQuantity.ToString("0.###", CultureInfo.CurrentCulture);
            ActiveBox.IsChecked = recipe.Active;
            NotesBox.Text = recipe.Notes ?? string.Empty;
            foreach (var item in recipe.Items)
            {
                // The listed product instance is preferred, and the item's own IngredientProduct
                // is used for ingredients missing from the active list. An ingredient with neither
                // is dropped from the rows, and so from the next save.
                var product = products.FirstOrDefault(o => o.Product.Id == item.IngredientProductId)?.Product ?? item.IngredientProduct;
                if (product is not null) _items.Add(new ItemRow(product, item.Quantity));
            }
        }
        RefreshCost();
        NameBox.Focus();
    }

    private void YieldBox_TextChanged(object sender, TextChangedEventArgs e) => RefreshCost();

    private void AddItem_Click(object sender, RoutedEventArgs e)
    {
        if (IngredientBox.SelectedItem is not ProductOption option)
        {
            ShowMessage("Selecione o ingrediente.", false);
            return;
        }
        if (!FormInputHelpers.TryParseDecimal(ItemQuantityBox.Text, out var quantity) || quantity <= 0m)
        {
            ShowMessage("Informe a quantidade do ingrediente.", false);
            ItemQuantityBox.Focus();
            return;
        }
        // O mesmo ingrediente duas vezes vira uma linha só, com a soma.
        var existing = _items.FirstOrDefault(i => i.Product.Id == option.Product.Id);
        if (existing is not null)
        {
            _items.Remove(existing);
            quantity += existing.Quantity;
        }
        _items.Add(new ItemRow(option.Product, quantity));
        ItemQuantityBox.Clear();
        MessageText.Visibility = Visibility.Collapsed;
        RefreshCost();
        IngredientBox.Focus();
    }

    private void RemoveItem_Click(object sender, RoutedEventArgs e)
    {
        if (ItemsList.SelectedItem is ItemRow row)
        {
            _items.Remove(row);
            RefreshCost();
        }
    }

    private void RefreshCost()
    {
        // Each row's cost is already rounded to cents.
        var total = _items.Sum(i => i.Cost);
        var text = "Custo da ficha: " + total.ToString("C", CultureInfo.CurrentCulture);
        // The per-unit cost is the total divided by the yield; for example, 12.00 with a yield of
        // 8 shows 1.50 per unit. It is omitted while the yield is invalid or zero.
        if (FormInputHelpers.TryParseDecimal(YieldBox.Text, out var yield) && yield > 0m)
            text += " · por unidade: " + (total / yield).ToString("C", CultureInfo.CurrentCulture);
        CostText.Text = text;
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (FinishedBox.SelectedItem is not ProductOption finished)
        {
            ShowMessage("Selecione o produto final.", false);
            return;
        }
        // The yield must be greater than zero; the ingredient list may be empty as far as this
        // form is concerned.
        if (!FormInputHelpers.TryParseDecimal(YieldBox.Text, out var yield) || yield <= 0m)
        {
            ShowMessage("Rendimento inválido.", false);
            YieldBox.Focus();
            return;
        }

        _busy = true;
        SaveButton.IsEnabled = false;
        try
        {
            // A blank name falls back to the finished product's description. UpdateFinishedCost
            // passes the checkbox state on to the service.
            var input = new RecipeInput
            {
                Name = string.IsNullOrWhiteSpace(NameBox.Text) ? finished.Product.Description : NameBox.Text.Trim(),
                FinishedProductId = finished.Product.Id,
                YieldQuantity = yield,
                Active = ActiveBox.IsChecked == true,
                Notes = string.IsNullOrWhiteSpace(NotesBox.Text) ? null : NotesBox.Text.Trim(),
                UpdateFinishedCost = UpdateCostBox.IsChecked == true,
                Items = _items.Select(i => new RecipeItemInput { IngredientProductId = i.Product.Id, Quantity = i.Quantity }).ToList()
            };
            var result = await _production.SaveRecipeAsync(_recipeId, input);
            ShowMessage(result.Message, result.Success);
            if (result.Success)
            {
                ResultMessage = result.Message;
                this.CloseParentFormAsSaved();
            }
        }
        finally
        {
            _busy = false;
            SaveButton.IsEnabled = true;
        }
    }

    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        MessageText.Foreground = (Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }

    private sealed class ItemRow(Product p, decimal quantity)
    {
        public Product Product => p;
        public decimal Quantity => quantity;
        public string Code => p.InternalCode;
        public string Description => p.Description;
        public string QuantityLabel => $"{quantity.ToString("0.###", CultureInfo.CurrentCulture)} {p.UnitType}";
        /// <summary>
        /// Uses the product's current CostPrice; for example, 0.25 × 20.00 = 5.00.
        /// </summary>
        public decimal Cost => decimal.Round(quantity * p.CostPrice, 2);
        public string CostLabel => Cost.ToString("C", CultureInfo.CurrentCulture);
    }
}
