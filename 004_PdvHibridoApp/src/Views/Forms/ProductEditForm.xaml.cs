/*
 * A WPF user control for creating or editing one product, split into quick-entry, fiscal and stock
 * fields. On Loaded it fills the category and tax-profile lists, reads the system parameters to
 * choose manual or suggested internal codes, then either resets the controls to defaults or copies
 * a ProductEditData into them. The lists load before the record is applied so that setting
 * SelectedValue has items to match. Saving parses the control texts into a ProductInput and calls
 * UpdateAsync when the form was built with data, otherwise CreateAsync. _busy guards the save
 * against overlapping clicks.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PdvHibrido.App.Dialogs;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Settings;

namespace PdvHibrido.App.Views.Forms;

/// <summary>
/// Formulario unificado de produto (cadastro rapido + fiscal + estoque).
/// </summary>
public partial class ProductEditForm : UserControl
{
    /// <summary>
    /// Snapshot of an existing product handed in by the caller; its Id becomes _editingId, and its
    /// nullable texts are shown as empty boxes.
    /// </summary>
    public sealed record ProductEditData(
        int Id,
        int CategoryId,
        string InternalCode,
        string? Barcode,
        string Description,
        string? ShortDescription,
        decimal CostPrice,
        decimal SalePrice,
        decimal StockQuantity,
        decimal MinimumStock,
        string UnitType,
        string PurchaseUnit,
        decimal UnitsPerPackage,
        decimal SaleMultiple,
        int? ShelfLifeDays,
        int? TaxProfileId,
        bool SoldByWeight,
        bool IsRawMaterial,
        bool IsFinishedProduct,
        bool IsSellable,
        bool TracksStock,
        bool Active,
        string? Ncm,
        string? Cest,
        int FiscalOrigin,
        string? Cfop,
        string? IcmsCst,
        string? IcmsCsosn,
        decimal IcmsRate,
        string? PisCst,
        decimal PisRate,
        string? CofinsCst,
        decimal CofinsRate,
        bool FiscalReady);

    private readonly IProductService _products;
    private readonly ICategoryService _categories;
    private readonly ITaxProfileService _taxProfiles;
    private readonly ISystemParametersService _parameters;
    /// <summary>
    /// Null means the form creates a product on save; a value means it updates the product with
    /// that id.
    /// </summary>
    private readonly int? _editingId;
    /// <summary>
    /// True while a save is awaiting the service, so a second click during that await is ignored.
    /// </summary>
    private bool _busy;

    public ProductEditForm(
        IProductService products,
        ICategoryService categories,
        ITaxProfileService taxProfiles,
        ISystemParametersService parameters,
        ProductEditData? data)
    {
        _products = products;
        _categories = categories;
        _taxProfiles = taxProfiles;
        _parameters = parameters;
        _editingId = data?.Id;
        InitializeComponent();

        // The steps run in order: both lists first, then defaults or the record, then the code
        // mode, which may overwrite CodeBox for a new product.
        Loaded += async (_, _) =>
        {
            await LoadCategoriesAsync();
            await LoadTaxProfilesAsync();
            var manualCode = (await _parameters.GetAsync()).ManualProductCode;

            if (data is null)
            {
                ResetForNew();
                await ApplyCodeModeAsync(manualCode, isNew: true);
            }
            else
            {
                LoadFromData(data);
                await ApplyCodeModeAsync(manualCode, isNew: false);
            }

            // When the code is generated and read-only, the cursor starts on the description,
            // since the code cannot be typed.
            if (CodeBox.IsReadOnly)
            {
                DescriptionBox.Focus();
            }
            else
            {
                CodeBox.Focus();
            }
        };
    }

    /// <summary>
    /// In manual mode the code box stays editable and the hint is hidden. Otherwise the box is
    /// locked and the hint shown. Only a new product fetches a suggested code; an edited product
    /// keeps the code loaded from its record.
    /// </summary>
    private async Task ApplyCodeModeAsync(bool manualCode, bool isNew)
    {
        if (manualCode)
        {
            CodeBox.IsReadOnly = false;
            CodeHint.Visibility = Visibility.Collapsed;
            return;
        }

        CodeBox.IsReadOnly = true;
        CodeHint.Visibility = Visibility.Visible;

        if (isNew)
        {
            CodeBox.Text = await _products.SuggestNextInternalCodeAsync();
        }
    }

    private async Task LoadCategoriesAsync()
    {
        var list = await _categories.ListAsync(activeOnly: true);
        CategoryBox.ItemsSource = list;
        // The first active category is preselected only when nothing is selected yet; LoadFromData
        // later replaces this with the record's category.
        if (list.Count > 0 && CategoryBox.SelectedIndex < 0)
        {
            CategoryBox.SelectedIndex = 0;
        }
    }

    private async Task LoadTaxProfilesAsync()
    {
        var list = await _taxProfiles.ListAsync(activeOnly: true);
        // A placeholder with Id 0 sits at index 0, so "no profile" is a selectable item. Save maps
        // any id of 0 or less to null, and LoadFromData maps a null profile back to 0.
        var items = new List<TaxProfile> { new() { Id = 0, Name = "(Nenhuma)" } };
        items.AddRange(list);
        TaxProfileBox.ItemsSource = items;
        TaxProfileBox.SelectedIndex = 0;
    }

    private void ResetForNew()
    {
        FormTitle.Text = "Novo produto";
        CodeBox.Text = string.Empty;
        BarcodeBox.Text = string.Empty;
        DescriptionBox.Text = string.Empty;
        ShortBox.Text = string.Empty;
        // Defaults are literal texts parsed again on save; "0,01" relies on TryParseDecimal's
        // culture handling.
        CostBox.Text = "0";
        SaleBox.Text = "0,01";
        StockBox.Text = "0";
        MinStockBox.Text = "0";
        UnitBox.SelectedIndex = 0;
        PurchaseUnitBox.SelectedIndex = 0;
        UnitsPerPackageBox.Text = "1";
        SaleMultipleBox.Text = "0";
        ShelfLifeBox.Text = string.Empty;
        TaxProfileBox.SelectedIndex = 0;
        WeightBox.IsChecked = false;
        RawMaterialBox.IsChecked = false;
        FinishedProductBox.IsChecked = true;
        SellableBox.IsChecked = true;
        TracksStockBox.IsChecked = true;
        ActiveBox.IsChecked = true;

        // Fiscal defaults are literal codes that fill the fiscal tab for a new product; the badge
        // starts as incomplete.
        NcmBox.Text = string.Empty;
        CestBox.Text = string.Empty;
        OriginBox.Text = "0";
        CfopBox.Text = "5102";
        CstBox.Text = string.Empty;
        CsosnBox.Text = "102";
        IcmsRateBox.Text = "0";
        PisCstBox.Text = "49";
        PisRateBox.Text = "0";
        CofinsCstBox.Text = "49";
        CofinsRateBox.Text = "0";

        ApplyStockFieldsEnabled();
        FormTabs.SelectedIndex = 0;
        UpdateFiscalBadge(false);
        RefreshMargin();
    }

    private void LoadFromData(ProductEditData row)
    {
        FormTitle.Text = "Editar produto";
        CategoryBox.SelectedValue = row.CategoryId;
        CodeBox.Text = row.InternalCode;
        BarcodeBox.Text = row.Barcode ?? string.Empty;
        DescriptionBox.Text = row.Description;
        ShortBox.Text = row.ShortDescription ?? string.Empty;
        // Prices show at most two decimal places, quantities three and rates four. Save re-parses
        // these texts, so a stored value with more places, such as a cost of 1.2345, is saved back
        // as 1.23.
        CostBox.Text = row.CostPrice.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        SaleBox.Text = row.SalePrice.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        StockBox.Text = row.StockQuantity.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);
        MinStockBox.Text = row.MinimumStock.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);
        SelectUnit(UnitBox, row.UnitType);
        SelectUnit(PurchaseUnitBox, row.PurchaseUnit);
        UnitsPerPackageBox.Text = row.UnitsPerPackage.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);
        SaleMultipleBox.Text = row.SaleMultiple.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);
        ShelfLifeBox.Text = row.ShelfLifeDays?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        // Null maps to 0 so the "(Nenhuma)" placeholder is selected.
        TaxProfileBox.SelectedValue = row.TaxProfileId ?? 0;
        WeightBox.IsChecked = row.SoldByWeight;
        RawMaterialBox.IsChecked = row.IsRawMaterial;
        FinishedProductBox.IsChecked = row.IsFinishedProduct;
        SellableBox.IsChecked = row.IsSellable;
        TracksStockBox.IsChecked = row.TracksStock;
        ActiveBox.IsChecked = row.Active;
        // Called after TracksStockBox is set so the minimum-stock box reflects the loaded flag.
        ApplyStockFieldsEnabled();

        NcmBox.Text = row.Ncm ?? string.Empty;
        CestBox.Text = row.Cest ?? string.Empty;
        OriginBox.Text = row.FiscalOrigin.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // A missing CFOP falls back to the same literal used for new products, while missing CST
        // or CSOSN values stay empty.
        CfopBox.Text = row.Cfop ?? "5102";
        CstBox.Text = row.IcmsCst ?? string.Empty;
        CsosnBox.Text = row.IcmsCsosn ?? string.Empty;
        IcmsRateBox.Text = row.IcmsRate.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture);
        PisCstBox.Text = row.PisCst ?? string.Empty;
        PisRateBox.Text = row.PisRate.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture);
        CofinsCstBox.Text = row.CofinsCst ?? string.Empty;
        CofinsRateBox.Text = row.CofinsRate.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture);

        UpdateFiscalBadge(row.FiscalReady);
        RefreshMargin();
    }

    private void Price_TextChanged(object sender, TextChangedEventArgs e) => RefreshMargin();

    private void RefreshMargin()
    {
        // Handlers wired in XAML can fire while the control is still being built, before this
        // named element is assigned.
        if (MarginBox is null)
        {
            return;
        }

        // Unparseable text or a sale price of zero or less shows a dash; this also keeps the
        // division below from dividing by zero.
        if (!TryParseDecimal(CostBox.Text, out var cost) || !TryParseDecimal(SaleBox.Text, out var sale) || sale <= 0)
        {
            MarginBox.Text = "—";
            return;
        }

        // Margin is computed on the sale price, not on cost. Cost 6 and sale 10 give (10 - 6) / 10
        // * 100 = 40, shown as 40.0 with the culture's decimal separator, followed by "%".
        var margin = (sale - cost) / sale * 100m;
        MarginBox.Text = margin.ToString("N1", System.Globalization.CultureInfo.CurrentCulture) + "%";
    }

    private async void ApplyTaxProfile_Click(object sender, RoutedEventArgs e)
    {
        // The placeholder (Id 0) or a non-int value means there is no profile to apply.
        if (TaxProfileBox.SelectedValue is not int id || id <= 0)
        {
            return;
        }

        var profile = await _taxProfiles.GetAsync(id);
        if (profile is null)
        {
            return;
        }

        // Copies the profile's fiscal values over whatever the user typed. It changes neither the
        // badge nor the selected profile; on save, the selected id is sent even if this button was
        // never clicked.
        NcmBox.Text = profile.Ncm ?? string.Empty;
        CestBox.Text = profile.Cest ?? string.Empty;
        OriginBox.Text = profile.FiscalOrigin.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The consumer CFOP wins, then the taxpayer CFOP, then the same literal default used
        // elsewhere.
        CfopBox.Text = profile.CfopConsumer ?? profile.CfopTaxpayer ?? "5102";
        CsosnBox.Text = profile.IcmsCsosn ?? string.Empty;
        CstBox.Text = profile.IcmsCst ?? string.Empty;
        IcmsRateBox.Text = profile.IcmsRate.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture);
        PisCstBox.Text = profile.PisCst ?? string.Empty;
        PisRateBox.Text = profile.PisRate.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture);
        CofinsCstBox.Text = profile.CofinsCst ?? string.Empty;
        CofinsRateBox.Text = profile.CofinsRate.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Matches only ComboBoxItem entries by their content text, ignoring case, so a stored "kg"
    /// selects an item "KG". A value with no match selects the first item, leaving no box without a
    /// selection.
    /// </summary>
    private static void SelectUnit(ComboBox box, string unit)
    {
        for (var i = 0; i < box.Items.Count; i++)
        {
            if (box.Items[i] is ComboBoxItem item &&
                string.Equals(item.Content?.ToString(), unit, StringComparison.OrdinalIgnoreCase))
            {
                box.SelectedIndex = i;
                return;
            }
        }

        box.SelectedIndex = 0;
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        // Disabling the button together with the flag blocks repeat clicks while awaits run. The
        // finally block restores both on every exit path, including the validation returns.
        _busy = true;
        SaveButton.IsEnabled = false;
        try
        {
            // Validation stops at the first failure and shows a single message. Checks run in this
            // order: category, decimal fields, fiscal origin, shelf life.
            if (CategoryBox.SelectedValue is not int categoryId)
            {
                ShowMessage("Selecione a categoria.", false);
                return;
            }

            if (!TryParseDecimal(CostBox.Text, out var cost) ||
                !TryParseDecimal(SaleBox.Text, out var sale) ||
                !TryParseDecimal(StockBox.Text, out var stock) ||
                !TryParseDecimal(MinStockBox.Text, out var minStock) ||
                !TryParseDecimal(IcmsRateBox.Text, out var icmsRate) ||
                !TryParseDecimal(PisRateBox.Text, out var pisRate) ||
                !TryParseDecimal(CofinsRateBox.Text, out var cofinsRate) ||
                !TryParseDecimal(UnitsPerPackageBox.Text, out var unitsPerPackage) ||
                !TryParseDecimal(SaleMultipleBox.Text, out var saleMultiple))
            {
                ShowMessage("Valores numericos invalidos.", false);
                return;
            }

            // Origin is parsed with the invariant culture, so only a plain integer such as "0"
            // passes here; the text is trimmed first.
            if (!int.TryParse(OriginBox.Text.Trim(), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var fiscalOrigin))
            {
                ShowMessage("Origem fiscal invalida (0 a 8).", false);
                return;
            }

            // A blank shelf-life box saves as null. A filled box must hold a non-negative integer,
            // parsed with the current culture.
            int? shelfLifeDays = null;
            if (!string.IsNullOrWhiteSpace(ShelfLifeBox.Text))
            {
                if (!int.TryParse(ShelfLifeBox.Text.Trim(), out var shelf) || shelf < 0)
                {
                    ShowMessage("Validade em dias invalida.", false);
                    return;
                }

                shelfLifeDays = shelf;
            }

            // "UN" is used when the selection is not a ComboBoxItem or is missing.
            var unitType = (UnitBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "UN";
            var purchaseUnit = (PurchaseUnitBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "UN";
            int? taxProfileId = TaxProfileBox.SelectedValue is int tid && tid > 0 ? tid : null;

            var input = new ProductInput
            {
                CategoryId = categoryId,
                InternalCode = CodeBox.Text,
                Barcode = BarcodeBox.Text,
                Description = DescriptionBox.Text,
                ShortDescription = ShortBox.Text,
                CostPrice = cost,
                SalePrice = sale,
                StockQuantity = stock,
                MinimumStock = minStock,
                UnitType = unitType,
                PurchaseUnit = purchaseUnit,
                UnitsPerPackage = unitsPerPackage,
                SaleMultiple = saleMultiple,
                ShelfLifeDays = shelfLifeDays,
                TaxProfileId = taxProfileId,
                SoldByWeight = WeightBox.IsChecked == true,
                IsRawMaterial = RawMaterialBox.IsChecked == true,
                IsFinishedProduct = FinishedProductBox.IsChecked == true,
                IsSellable = SellableBox.IsChecked == true,
                TracksStock = TracksStockBox.IsChecked == true,
                Active = ActiveBox.IsChecked == true,
                Ncm = NcmBox.Text,
                Cest = CestBox.Text,
                FiscalOrigin = fiscalOrigin,
                Cfop = CfopBox.Text,
                IcmsCst = CstBox.Text,
                IcmsCsosn = CsosnBox.Text,
                IcmsRate = icmsRate,
                PisCst = PisCstBox.Text,
                PisRate = pisRate,
                CofinsCst = CofinsCstBox.Text,
                CofinsRate = cofinsRate
            };

            CatalogActionResult result;
            if (_editingId is { } id)
            {
                result = await _products.UpdateAsync(id, input);
            }
            else
            {
                result = await _products.CreateAsync(input);
            }

            // The service message is shown in either case. Only on success is the hosting form
            // told to close as saved; on failure the form stays open with the user's input intact.
            ShowMessage(result.Message, result.Success);
            if (result.Success)
            {
                this.CloseParentFormAsSaved();
            }
        }
        finally
        {
            _busy = false;
            SaveButton.IsEnabled = true;
        }
    }

    private void TracksStockBox_Changed(object sender, RoutedEventArgs e) => ApplyStockFieldsEnabled();

    private void ApplyStockFieldsEnabled()
    {
        // Guards against the handler running before the named elements exist during
        // initialization.
        if (StockBox is null)
        {
            return;
        }

        // Minimum stock is editable only while stock tracking is checked; the stock quantity box
        // itself is left enabled.
        MinStockBox.IsEnabled = TracksStockBox.IsChecked == true;
    }

    private void UpdateFiscalBadge(bool ready)
    {
        // Both states use the same background; only the text and its colour differ. FindResource
        // throws if a resource key cannot be found.
        if (ready)
        {
            FiscalBadge.Background = (Brush)FindResource("SecondaryBg");
            FiscalBadgeText.Foreground = (Brush)FindResource("Success");
            FiscalBadgeText.Text = "Pronto NFC-e";
        }
        else
        {
            FiscalBadge.Background = (Brush)FindResource("SecondaryBg");
            FiscalBadgeText.Foreground = (Brush)FindResource("Warn");
            FiscalBadgeText.Text = "Fiscal incompleto";
        }
    }

    /// <summary>
    /// The current culture is tried first and the invariant culture second. Under a comma-decimal
    /// culture, "1,5" therefore parses as 1.5, and "10.50", whose "." stands before no group of
    /// three digits, falls to the invariant culture as 10.50.
    /// </summary>
    private static bool TryParseDecimal(string? text, out decimal value)
        => FormInputHelpers.TryParseDecimal(text, out value);

    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        // Success messages use the "Success" brush and failures the "Danger" brush; the message
        // stays visible until the next call replaces it.
        MessageText.Foreground = (Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }
}
