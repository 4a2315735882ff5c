/*
 * Builds one form for both creating and editing a promotion. It loads the sellable products into
 * rows that each preview a promotional price, lets the operator filter the rows by category or
 * text and tick products, then validates the input and sends it to the promotion service. When
 * editing, the rows and fields start from the stored promotion. `_lines` always holds every row,
 * while `ItemsList` shows only the filtered subset. `_ready` holds back filter and value handlers
 * until `LoadAsync` has built the rows, and `_busy` blocks overlapping saves.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PdvHibrido.App.Dialogs;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Settings;

namespace PdvHibrido.App.Views.Forms;

/// <summary>
/// Formulario de promocao: criacao e edicao em um so. A promocao vale para os
/// produtos marcados ou, com <c>AppliesToAllProducts</c>, para todos.
/// </summary>
public partial class PromotionEditForm : UserControl
{
    private readonly IPromotionService _service;
    private readonly IProductService _products;
    /// <summary>
    /// Null means a new promotion. Otherwise this id is loaded in `LoadAsync` and passed back to
    /// `SaveAsync`.
    /// </summary>
    private readonly int? _editingId;
    /// <summary>
    /// Filtering never removes rows from this list, so ticks on rows hidden by the current filter
    /// still count in the summary and are still saved.
    /// </summary>
    private readonly List<PromoLine> _lines = [];
    private bool _busy;
    /// <summary>
    /// Set only at the end of a successful `LoadAsync`. If the promotion being edited is not found,
    /// it stays false.
    /// </summary>
    private bool _ready;

    public PromotionEditForm(IPromotionService service, IProductService products, int? editingId)
    {
        _service = service;
        _products = products;
        _editingId = editingId;
        InitializeComponent();
        // The kind combo is filled and set to its first option before loading, so `CurrentKind`
        // has a selection when the rows compute their first preview.
        InitKindCombo();
        // Loading waits for `Loaded`, so data access starts only once the control is in the visual
        // tree.
        Loaded += async (_, _) => await LoadAsync();
    }

    private void InitKindCombo()
    {
        KindCombo.ItemsSource = new[]
        {
            new KindOption(PromotionKind.PercentOff, "Desconto percentual"),
            new KindOption(PromotionKind.FixedPrice, "Preco final fixo"),
            new KindOption(PromotionKind.AmountOff, "Desconto em R$ por unidade")
        };
        KindCombo.DisplayMemberPath = "Label";
        KindCombo.SelectedValuePath = "Value";
        KindCombo.SelectedIndex = 0;
    }

    private async Task LoadAsync()
    {
        IReadOnlyList<Product> all = await _products.ListAsync(null, null, true);
        // Only sellable products become rows, sorted by description, so unsellable products cannot
        // be ticked here.
        List<Product> products = all.Where(p => p.IsSellable).OrderBy(p => p.Description).ToList();

        HashSet<int> selected = [];
        DateTime today = DateTime.Today;
        // Defaults for a new promotion run from today to seven days later. The editing branch
        // below overwrites them.
        StartsBox.SelectedDate = today;
        EndsBox.SelectedDate = today.AddDays(7);

        if (_editingId is int id)
        {
            Promotion? promo = await _service.GetAsync(id);
            // Returning here leaves the list empty and `_ready` false, so the form shows only the
            // error.
            if (promo is null)
            {
                ShowMessage("Promocao nao encontrada.", success: false);
                return;
            }

            CodeBox.Text = promo.Code;
            NameBox.Text = promo.Name;
            KindCombo.SelectedValue = promo.Kind;
            // G29 drops trailing zeros, so a stored 10.50 shows as "10.5" in the current culture.
            ValueBox.Text = promo.Value.ToString("G29", CultureInfo.CurrentCulture);
            StartsBox.SelectedDate = promo.StartsAt.LocalDateTime.Date;
            EndsBox.SelectedDate = promo.EndsAt.LocalDateTime.Date;
            ActiveBox.IsChecked = promo.Active;
            AllProductsBox.IsChecked = promo.AppliesToAllProducts;
            // For a promotion that applies to all products, any stored product links are ignored,
            // and no row starts ticked.
            if (!promo.AppliesToAllProducts)
            {
                selected = promo.Products.Select(x => x.ProductId).ToHashSet();
            }
        }

        foreach (Product product in products)
        {
            PromoLine line = new(product.Id, product.CategoryId,
                product.Category?.Name ?? "Sem categoria", product.Description,
                product.InternalCode, product.SalePrice, selected.Contains(product.Id));
            // Ticking a single row in the grid raises `Included` changes, so the count stays
            // current without a separate handler per checkbox.
            line.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(PromoLine.Included))
                {
                    UpdateSummary();
                }
            };
            // Reads the kind and value just filled from the promotion, or the defaults, so every
            // row shows a preview from the start.
            line.RefreshPromo(CurrentKind(), CurrentValue());
            _lines.Add(line);
        }

        // The first option has a null id and means no category filter. Each other option is one
        // distinct `CategoryId`, named after its first row. Rows without a loaded category appear
        // as "Sem categoria".
        CategoryBox.ItemsSource = new[] { new CategoryOption(null, "Todas as categorias") }
            .Concat(_lines.GroupBy(x => x.CategoryId)
                .Select(g => new CategoryOption(g.Key, g.First().CategoryName))
                .OrderBy(x => x.Name))
            .ToList();
        // Selecting here fires `CategoryBox_SelectionChanged` while `_ready` is still false, so
        // that handler skips the filter. The single `ApplyFilter` call below fills the list
        // instead.
        CategoryBox.SelectedIndex = 0;

        UpdateValueLabel();
        UpdateProductsEnabled();
        _ready = true;
        ApplyFilter();
        (string.IsNullOrWhiteSpace(CodeBox.Text) ? CodeBox : SearchBox).Focus();
    }

    // ------------------------------------------------------------------
    // Filtro e seletor em lote
    // ------------------------------------------------------------------

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

    /// <summary>
    /// Ignores selection changes raised while the combo is being filled during loading.
    /// </summary>
    private void CategoryBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready)
        {
            return;
        }
        ApplyFilter();
    }

    /// <summary>
    /// Shared by the kind combo and the value box. Only value changes are skipped before loading
    /// ends. A kind change at that point finds `_lines` empty and only updates the label.
    /// </summary>
    private void KindOrValue_Changed(object sender, RoutedEventArgs e)
    {
        // Alteracoes do campo de valor antes de a tela estar pronta sao ignoradas.
        if (!_ready && sender == ValueBox)
        {
            return;
        }

        UpdateValueLabel();
        PromotionKind kind = CurrentKind();
        decimal? value = CurrentValue();
        // Recomputes every row, including rows hidden by the filter, so their previews are already
        // correct when the filter changes.
        foreach (PromoLine line in _lines)
        {
            line.RefreshPromo(kind, value);
        }
    }

    /// <summary>
    /// Toggling "all products" leaves each row's `Included` flag as it was. Unticking it brings
    /// back the earlier selection.
    /// </summary>
    private void AllProductsBox_Changed(object sender, RoutedEventArgs e)
    {
        UpdateProductsEnabled();
        UpdateSummary();
    }

    private void MarkVisible_Click(object sender, RoutedEventArgs e) => SetVisible(true);

    private void ClearVisible_Click(object sender, RoutedEventArgs e) => SetVisible(false);

    /// <summary>
    /// Acts only on the list `ApplyFilter` last bound, so only rows matching the current filter
    /// change. Each change also refreshes the summary through the row handler.
    /// </summary>
    private void SetVisible(bool included)
    {
        // Before the first `ApplyFilter`, `ItemsSource` is not a list of rows, so there is nothing
        // to change.
        if (ItemsList.ItemsSource is not IEnumerable<PromoLine> visible)
        {
            return;
        }

        foreach (PromoLine line in visible)
        {
            line.Included = included;
        }

        UpdateSummary();
    }

    // ------------------------------------------------------------------
    // Salvar
    // ------------------------------------------------------------------

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Prevents a second click from starting another save while the first one is still awaiting
        // the service.
        if (_busy)
        {
            return;
        }

        if (KindCombo.SelectedValue is not PromotionKind kind)
        {
            ShowMessage("Selecione o tipo de promocao.", success: false);
            return;
        }

        if (StartsBox.SelectedDate is null || EndsBox.SelectedDate is null)
        {
            ShowMessage("Informe inicio e fim da vigencia.", success: false);
            return;
        }

        // The value is parsed again strictly here, unlike the preview, which tolerates bad text.
        // Only negative values are rejected at this step.
        if (!FormInputHelpers.TryParseDecimal(ValueBox.Text, out decimal value) || value < 0)
        {
            ShowMessage("Valor invalido.", success: false);
            return;
        }

        bool allProducts = AllProductsBox.IsChecked ?? false;
        // With "all products" ticked an empty id list is sent. Otherwise ticked rows are collected
        // from `_lines`, including rows hidden by the filter.
        IReadOnlyList<int> productIds = allProducts
            ? Array.Empty<int>()
            : _lines.Where(x => x.Included).Select(x => x.ProductId).ToList();

        if (!allProducts && productIds.Count == 0)
        {
            ShowMessage("Marque ao menos um produto, ou aplique a todos.", success: false);
            return;
        }

        // `StartsAt` is midnight of the start day and `EndsAt` is the last tick of the end day, so
        // the end day counts in full. Loading reverses this through `LocalDateTime.Date`.
        PromotionInput input = new()
        {
            Code = CodeBox.Text,
            Name = NameBox.Text,
            Kind = kind,
            Value = value,
            StartsAt = new DateTimeOffset(StartsBox.SelectedDate.Value.Date),
            EndsAt = new DateTimeOffset(EndsBox.SelectedDate.Value.Date.AddDays(1).AddTicks(-1)),
            Active = ActiveBox.IsChecked ?? false,
            AppliesToAllProducts = allProducts,
            ProductIds = productIds
        };

        // The flag and the disabled button cover the await. The `finally` block restores both even
        // if `SaveAsync` throws.
        _busy = true;
        SaveButton.IsEnabled = false;
        try
        {
            CatalogActionResult result = await _service.SaveAsync(_editingId, input);
            ShowMessage(result.Message, result.Success);
            if (result.Success)
            {
                // Only a successful result closes the parent. On failure the form stays open with
                // the service's message.
                this.CloseParentFormAsSaved();
            }
        }
        finally
        {
            _busy = false;
            SaveButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Ajusta o rotulo do campo de valor ao tipo de promocao selecionado.
    /// </summary>
    private void UpdateValueLabel()
    {
        // The default branch covers `PercentOff` and any other kind, which matches the
        // `CurrentKind` fallback.
        ValueLabel.Text = CurrentKind() switch
        {
            PromotionKind.FixedPrice => "Preco final (R$)",
            PromotionKind.AmountOff => "Desconto (R$)",
            _ => "Desconto (%)"
        };
    }

    /// <summary>
    /// The category filter applies only when the selected option has a non-null id. The search term
    /// is trimmed and matched against the name or the internal code, ignoring case in the current
    /// culture.
    /// </summary>
    private void ApplyFilter()
    {
        IEnumerable<PromoLine> query = _lines;
        if (CategoryBox.SelectedItem is CategoryOption { Id: int categoryId })
        {
            query = query.Where(x => x.CategoryId == categoryId);
        }

        string term = (SearchBox.Text ?? string.Empty).Trim();
        if (term.Length > 0)
        {
            query = query.Where(x => x.ProductName.Contains(term, StringComparison.CurrentCultureIgnoreCase)
                                     || x.InternalCode.Contains(term, StringComparison.CurrentCultureIgnoreCase));
        }

        // `ToList` keeps a snapshot of the filtered rows, which `SetVisible` later walks. The
        // summary still counts every ticked row, not just the visible ones.
        ItemsList.ItemsSource = query.ToList();
        UpdateSummary();
    }

    /// <summary>
    /// Disables the product picking controls while the promotion applies to all products, without
    /// clearing any ticks.
    /// </summary>
    private void UpdateProductsEnabled()
    {
        bool allProducts = AllProductsBox.IsChecked ?? false;
        ItemsList.IsEnabled = !allProducts;
        SearchBox.IsEnabled = !allProducts;
        CategoryBox.IsEnabled = !allProducts;
        MarkVisibleButton.IsEnabled = !allProducts;
        ClearVisibleButton.IsEnabled = !allProducts;
    }

    private void UpdateSummary()
    {
        if (AllProductsBox.IsChecked ?? false)
        {
            ChangedText.Text = "Vale para todos os produtos vendaveis";
            return;
        }

        // Example: three ticked rows give "3 produtos na promocao", and exactly one gives the
        // singular text.
        int count = _lines.Count(x => x.Included);
        ChangedText.Text = count == 1 ? "1 produto na promocao" : $"{count} produtos na promocao";
    }

    private PromotionKind CurrentKind()
    {
        // Falls back to `PercentOff` when the combo has no usable selection.
        return KindCombo.SelectedValue is PromotionKind kind ? kind : PromotionKind.PercentOff;
    }

    private decimal? CurrentValue()
    {
        // Null when the text does not parse, and rows then show a dash instead of a price.
        return FormInputHelpers.TryParseDecimal(ValueBox.Text, out decimal value) ? value : null;
    }

    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        // The brush comes from the "Success" or "Danger" resource key, chosen by the result.
        MessageText.Foreground = (System.Windows.Media.Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }

    /// <summary>Uma opcao do combo de tipo.</summary>
    private sealed class KindOption
    {
        public KindOption(PromotionKind value, string label)
        {
            Value = value;
            Label = label;
        }

        /// <summary>Valor selecionado pelo combo.</summary>
        public PromotionKind Value { get; }

        /// <summary>O que o operador le.</summary>
        public string Label { get; }
    }

    /// <summary>Uma opcao do combo de categoria.</summary>
    private sealed class CategoryOption
    {
        /// <summary>
        /// A null `Id` marks the option that turns off the category filter.
        /// </summary>
        public CategoryOption(int? id, string name)
        {
            Id = id;
            Name = name;
        }

        public int? Id { get; }

        public string Name { get; }
    }

    /// <summary>
    /// Uma linha da lista de produtos. O preco em promocao e calculado so para
    /// mostrar ao operador.
    /// </summary>
    private sealed class PromoLine : INotifyPropertyChanged
    {
        private bool _included;
        /// <summary>
        /// The dash is shown until a parseable value exists.
        /// </summary>
        private string _promoLabel = "—";

        public PromoLine(int productId, int categoryId, string categoryName, string productName,
            string internalCode, decimal catalogPrice, bool included)
        {
            ProductId = productId;
            CategoryId = categoryId;
            CategoryName = categoryName;
            ProductName = productName;
            InternalCode = internalCode;
            CatalogPrice = catalogPrice;
            // Formatted once as currency in the current culture, because the table price never
            // changes for a row.
            CatalogLabel = catalogPrice.ToString("C", CultureInfo.CurrentCulture);
            _included = included;
        }

        public int ProductId { get; }

        public int CategoryId { get; }

        public string CategoryName { get; }

        public string ProductName { get; }

        public string InternalCode { get; }

        public decimal CatalogPrice { get; }

        /// <summary>Preco de tabela ja formatado para a coluna.</summary>
        public string CatalogLabel { get; }

        /// <summary>Preco em promocao, ja formatado para a coluna.</summary>
        public string PromoLabel
        {
            get => _promoLabel;
            private set
            {
                // The equality guard avoids raising a change notification when the label is
                // unchanged.
                if (_promoLabel == value)
                {
                    return;
                }

                _promoLabel = value;
                OnPropertyChanged();
            }
        }

        public bool Included
        {
            get => _included;
            set
            {
                // The guard matters because every `Included` notification triggers `UpdateSummary`
                // in the form.
                if (_included == value)
                {
                    return;
                }

                _included = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Recalcula <see cref="PromoLabel"/> a partir do preco de tabela e do
        /// valor informado na tela.
        /// </summary>
        /// <param name="kind">Tipo de promocao.</param>
        /// <param name="value">Valor como o operador digitou (% OU R$, conforme o tipo).</param>
        public void RefreshPromo(PromotionKind kind, decimal? value)
        {
            // Example with a table price of 20.00: PercentOff 15 gives 20 × 0.85 = 17.00,
            // FixedPrice 12 gives 12.00 whatever the table price, and AmountOff 25 gives -5, which
            // is raised to 0.00 below.
            if (value is not decimal v)
            {
                PromoLabel = "—";
                return;
            }

            decimal promo = kind switch
            {
                PromotionKind.PercentOff => CatalogPrice * (1m - (v / 100m)),
                PromotionKind.FixedPrice => v,
                PromotionKind.AmountOff => CatalogPrice - v,
                _ => CatalogPrice
            };
            if (promo < 0m)
            {
                promo = 0m;
            }

            // `decimal.Round` with no mode rounds half to even, so 10.005 shows as 10.00 before
            // currency formatting.
            PromoLabel = decimal.Round(promo, 2).ToString("C", CultureInfo.CurrentCulture);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// `CallerMemberName` fills in the calling property's name, which is what lets the form's
        /// handler match `nameof(PromoLine.Included)`.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
