/*
 * Lists products filtered by the search text and opens ProductEditForm in an EntityFormWindow for
 * a new or existing product. The list reloads only when the window returns true.
 * ToggleButton_Click flips a product's active state through the service. LabelsButton_Click builds
 * one ShelfLabelContent for each selected row, using the company's trade name or, if blank, its
 * legal name, and opens ShelfLabelPrintWindow with the stored label settings. ProductRow turns
 * each Product into the text columns of the list.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PdvHibrido.App.Dialogs;
using PdvHibrido.App.Views.Forms;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Printing;
using PdvHibrido.Core.Security;
using PdvHibrido.Core.Settings;

namespace PdvHibrido.App.Views;

/// <summary>
/// Cadastro de produtos (novo / editar / ativar-inativar) e impressão de etiquetas de gôndola
/// dos produtos selecionados.
/// </summary>
public partial class ProductsView : UserControl
{
    private readonly IProductService _service;
    /// <summary>
    /// _categories, _taxProfiles and _parameters are not used by the view itself; they are only
    /// handed on to ProductEditForm.
    /// </summary>
    private readonly ICategoryService _categories;
    private readonly ITaxProfileService _taxProfiles;
    private readonly ISystemParametersService _parameters;
    private readonly IShelfLabelSettingsService _labelSettings;
    private readonly ICompanyService _company;
    /// <summary>
    /// Guards only the active toggle, not the edit windows or label printing.
    /// </summary>
    private bool _busy;

    public ProductsView(IProductService service, ICategoryService categories, ITaxProfileService taxProfiles,
        ISystemParametersService parameters, IShelfLabelSettingsService labelSettings, ICompanyService company)
    {
        _service = service;
        _categories = categories;
        _taxProfiles = taxProfiles;
        _parameters = parameters;
        _labelSettings = labelSettings;
        _company = company;
        InitializeComponent();
        // The list is filled when the view loads, using whatever text the search box holds then.
        Loaded += async (_, _) => await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        // The search text is passed as typed, and the service applies the filter.
        var items = await _service.ListAsync(SearchBox.Text);
        ItemsList.ItemsSource = items.Select(x => new ProductRow(x)).ToList();
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Marks Enter as handled so no other handler acts on the same key.
            e.Handled = true;
            // The reload task is not awaited, so quick repeated searches can overlap, and
            // whichever finishes last sets the list.
            _ = ReloadAsync();
        }
    }

    private async void SearchButton_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

    private async void NewButton_Click(object sender, RoutedEventArgs e) => await OpenFormAsync("Novo produto", null);

    private async void EditButton_Click(object sender, RoutedEventArgs e) => await OpenEditAsync();

    private async void ItemsList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => await OpenEditAsync();

    private async Task OpenEditAsync()
    {
        if (ItemsList.SelectedItem is not ProductRow row)
        {
            ShowMessage("Selecione um produto para editar.", success: false);
            return;
        }
        // The edit data is a copy of the product as it was at the last reload.
        await OpenFormAsync("Editar produto", ToEditData(row.Product));
    }

    private async Task OpenFormAsync(string title, ProductEditForm.ProductEditData? data)
    {
        var editor = new ProductEditForm(_service, _categories, _taxProfiles, _parameters, data);
        // Only a true result reloads and confirms; closing the window any other way leaves the
        // list untouched.
        if (EntityFormWindow.ShowFor(this, title, editor, width: 900, height: 720) == true)
        {
            await ReloadAsync();
            ShowMessage("Produto salvo.", success: true);
        }
    }

    private async void ToggleButton_Click(object sender, RoutedEventArgs e)
    {
        // The same message appears whether no row is selected or a toggle is still running.
        if (_busy || ItemsList.SelectedItem is not ProductRow row) { ShowMessage("Selecione um produto.", false); return; }
        _busy = true;
        try
        {
            // On failure the list is not reloaded, and only the service's message is shown.
            var result = await _service.ToggleActiveAsync(row.Product.Id);
            ShowMessage(result.Message, result.Success);
            if (result.Success) await ReloadAsync();
        }
        finally { _busy = false; }
    }

    private async void LabelsButton_Click(object sender, RoutedEventArgs e)
    {
        // All selected rows are printed, one label each.
        var selected = ItemsList.SelectedItems.OfType<ProductRow>().Select(r => r.Product).ToList();
        if (selected.Count == 0)
        {
            ShowMessage("Selecione um ou mais produtos para imprimir etiquetas.", false);
            return;
        }

        var settings = await _labelSettings.GetAsync();
        var company = await _company.GetAsync();
        // The trade name is used unless it is blank. For example, TradeName "  " with LegalName
        // "Mercado X" gives "Mercado X", and store?.Trim() then copes with a null legal name.
        var store = string.IsNullOrWhiteSpace(company.TradeName) ? company.LegalName : company.TradeName;
        // A missing barcode becomes empty text, and the unit is the enum member's name.
        var labels = selected
            .Select(p => new ShelfLabelContent(store?.Trim() ?? string.Empty, p.Description, p.InternalCode,
                p.Barcode ?? string.Empty, p.UnitType.ToString(), p.SalePrice))
            .ToList();
        // Modal and owned by the window hosting this view, so it stays on top of it.
        new ShelfLabelPrintWindow(labels, settings) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    /// <summary>
    /// The arguments are positional and must stay in the order of ProductEditData's parameters; the
    /// enums travel as their names.
    /// </summary>
    private static ProductEditForm.ProductEditData ToEditData(Product p) => new(
        p.Id, p.CategoryId, p.InternalCode, p.Barcode, p.Description, p.ShortDescription,
        p.CostPrice, p.SalePrice, p.StockQuantity, p.MinimumStock,
        p.UnitType.ToString(), p.PurchaseUnit.ToString(), p.UnitsPerPackage, p.SaleMultiple, p.ShelfLifeDays, p.TaxProfileId,
        p.SoldByWeight, p.IsRawMaterial, p.IsFinishedProduct, p.IsSellable, p.TracksStock, p.Active,
        p.Ncm, p.Cest, p.FiscalOrigin, p.Cfop, p.IcmsCst, p.IcmsCsosn, p.IcmsRate,
        p.PisCst, p.PisRate, p.CofinsCst, p.CofinsRate, p.FiscalReady);

    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        MessageText.Foreground = (Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// StockLabel shows a dash for products that do not track stock, and PriceLabel uses the
    /// current culture's currency format.
    /// </summary>
    private sealed class ProductRow(Product p)
    {
        public Product Product => p;
        public string InternalCode => p.InternalCode;
        public string Description => p.Description;
        public string CategoryName => p.Category?.Name ?? string.Empty;
        public string PriceLabel => p.SalePrice.ToString("C", CultureInfo.CurrentCulture);
        public string StockLabel => p.TracksStock ? p.StockQuantity.ToString("0.###", CultureInfo.CurrentCulture) : "—";
        public string Unit => p.UnitType.ToString();
        public string StatusLabel => p.Active ? "Ativo" : "Inativo";
    }
}
