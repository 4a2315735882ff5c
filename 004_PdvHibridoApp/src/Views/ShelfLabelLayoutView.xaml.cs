/*
 * Edits, saves, previews and sample-prints the shelf-label layout. On load the form is filled from
 * the stored settings while `_loading` keeps the page-preset handler and the preview from reacting
 * to half-filled fields; the preview is drawn once filling ends. Save, preview and sample print
 * all read the form through `TryRead`, which parses and normalizes the values. The preview and the
 * sample print both put the company's store name into the sample label.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PdvHibrido.Core.Printing;
using PdvHibrido.Core.Security;
using PdvHibrido.App.Printing;

namespace PdvHibrido.App.Views;

public partial class ShelfLabelLayoutView : UserControl
{
    private readonly IShelfLabelSettingsService _settings;
    private readonly ICompanyService _company;
    /// <summary>
    /// True only while `Layout_Loaded` copies stored values into the form;
    /// `PageBox_SelectionChanged` and `RefreshPreviewAsync` return early while it is set.
    /// </summary>
    private bool _loading;

    public ShelfLabelLayoutView(IShelfLabelSettingsService settings, ICompanyService company)
    {
        _settings = settings;
        _company = company;
        InitializeComponent();
    }

    private async void Layout_Loaded(object sender, RoutedEventArgs e)
    {
        // Set before any field is filled so `SelectPage` choosing a preset does not overwrite the
        // stored page size with the preset's numbers.
        _loading = true;
        RefreshPrinters();
        var state = await _settings.GetAsync();
        // Decimals are shown with up to two places in the current culture, e.g. 62.5 appears as
        // "62,5" under pt-BR; `TryNumber` accepts either separator when reading back.
        WidthBox.Text = state.LabelWidthMm.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        HeightBox.Text = state.LabelHeightMm.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        ColumnsBox.Text = state.Columns.ToString(System.Globalization.CultureInfo.CurrentCulture);
        GapBox.Text = state.GapMm.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        MarginBox.Text = state.PageMarginMm.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        PageWidthBox.Text = state.PageWidthMm.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        PageHeightBox.Text = state.PageHeightMm.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        SingleBox.IsChecked = state.SinglePerPage;
        StoreBox.IsChecked = state.ShowStoreName;
        CodeBox.IsChecked = state.ShowCode;
        UnitBox.IsChecked = state.ShowUnit;
        BarcodeBox.IsChecked = state.ShowBarcode;
        StoreFontBox.Text = state.StoreFontPt.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        NameFontBox.Text = state.NameFontPt.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        PriceFontBox.Text = state.PriceFontPt.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        // Runs after the page boxes are filled, and its selection change is ignored because
        // `_loading` is still true.
        SelectPage(state.PageWidthMm, state.PageHeightMm);
        // Runs after `RefreshPrinters` so the stored name can be matched against the fresh list.
        SelectPrinter(state.PrinterName);
        _loading = false;
        // Must follow clearing `_loading`, otherwise `RefreshPreviewAsync` returns without
        // drawing.
        await RefreshPreviewAsync();
    }

    private void RefreshPrinters_Click(object sender, RoutedEventArgs e)
    {
        // The selection is captured before the list is rebuilt so it survives the refresh, even if
        // that printer is no longer installed.
        var chosen = PrinterBox.SelectedItem as string;
        RefreshPrinters();
        SelectPrinter(chosen);
    }

    private void RefreshPrinters()
    {
        PrinterBox.Items.Clear();
        // The blank first entry is what `SelectPrinter` falls back to for a null or blank name.
        PrinterBox.Items.Add("");
        foreach (var printer in ReceiptPrinter.ListPrinters())
        {
            PrinterBox.Items.Add(printer);
        }
    }

    private void SelectPrinter(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            PrinterBox.SelectedIndex = 0;
            return;
        }

        foreach (var item in PrinterBox.Items)
        {
            // Printer names match case-insensitively; a non-string item yields null and never
            // matches a non-blank name.
            if (string.Equals(item as string, name, StringComparison.OrdinalIgnoreCase))
            {
                PrinterBox.SelectedItem = item;
                return;
            }
        }

        // A name not in the list is still added and selected, so saving again keeps it rather than
        // dropping it.
        PrinterBox.Items.Add(name);
        PrinterBox.SelectedItem = name;
    }

    private void PageBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || PageBox.SelectedItem is not ComboBoxItem item)
        {
            return;
        }

        // A known tag copies its width and height in mm into the page boxes; any other tag leaves
        // them for manual entry.
        switch (item.Tag as string)
        {
            case "210x297":
                PageWidthBox.Text = "210";
                PageHeightBox.Text = "297";
                break;
            case "216x279":
                PageWidthBox.Text = "216";
                PageHeightBox.Text = "279";
                break;
            default:
                break;
        }
    }

    private void SelectPage(double width, double height)
    {
        // Rounds to whole millimetres so near sizes still match a tag, e.g. 215.9 x 279.4 gives
        // "216x279".
        var key = $"{width:0}x{height:0}";
        foreach (ComboBoxItem item in PageBox.Items)
        {
            if (string.Equals(item.Tag as string, key, StringComparison.Ordinal))
            {
                PageBox.SelectedItem = item;
                return;
            }
        }

        // With no matching tag, the last item in the list is selected.
        PageBox.SelectedIndex = PageBox.Items.Count - 1;
    }

    private async void Preview_Click(object sender, RoutedEventArgs e) => await RefreshPreviewAsync();

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!TryRead(out var settings, out var failure))
        {
            Show(failure, false);
            return;
        }

        // Only valid, normalized settings reach storage; the preview then reflects exactly what
        // was saved.
        await _settings.SaveAsync(settings);
        await RefreshPreviewAsync();
        Show("Layout salvo neste computador.", true);
    }

    private async void Sample_Click(object sender, RoutedEventArgs e)
    {
        if (!TryRead(out var settings, out var failure))
        {
            Show(failure, false);
            return;
        }

        var company = await _company.GetAsync();
        // Trade name is preferred and legal name is the fallback; if both are blank the sample
        // shows "Sua padaria".
        var store = string.IsNullOrWhiteSpace(company.TradeName) ? company.LegalName : company.TradeName;
        var result = await ShelfLabelPrinter.PrintAsync([ShelfLabelRenderer.Sample with
        {
            StoreName = string.IsNullOrWhiteSpace(store) ? "Sua padaria" : store.Trim()
        }], settings, "Etiqueta de gondola (exemplo)");
        Show(result.Message, result.Success);
    }

    private async Task RefreshPreviewAsync()
    {
        // Invalid input skips the refresh silently, so the previous preview image stays visible.
        if (_loading || !TryRead(out var settings, out _))
        {
            return;
        }

        var company = await _company.GetAsync();
        var store = string.IsNullOrWhiteSpace(company.TradeName) ? company.LegalName : company.TradeName;
        var pages = ShelfLabelRenderer.Pages([ShelfLabelRenderer.Sample with
        {
            StoreName = string.IsNullOrWhiteSpace(store) ? "Sua padaria" : store.Trim()
        }], settings);

        // Only the first rendered page is shown.
        PreviewImage.Source = pages.Count == 0 ? null : new DrawingImage(pages[0]);

        var plan = ShelfLabelRenderer.Plan(settings);
        // In single-per-page mode the plan's counts are not shown.
        FitText.Text = settings.SinglePerPage
            ? "Uma etiqueta por página, no tamanho da etiqueta."
            : $"Cabem {plan.PerPage} etiquetas por folha ({plan.Columns} x {plan.Rows}).";
    }

    private bool TryRead(out ShelfLabelSettings settings, out string error)
    {
        // Out parameters need values on the failure path too, so a default instance is assigned
        // first.
        settings = new ShelfLabelSettings();
        error = "";
        // The check short-circuits on the first field that is not a non-negative number, and one
        // shared message covers every field.
        if (!TryNumber(WidthBox.Text, out var width) || !TryNumber(HeightBox.Text, out var height)
            || !TryNumber(GapBox.Text, out var gap) || !TryNumber(MarginBox.Text, out var margin)
            || !TryNumber(PageWidthBox.Text, out var pageWidth) || !TryNumber(PageHeightBox.Text, out var pageHeight)
            || !TryNumber(StoreFontBox.Text, out var storeFont) || !TryNumber(NameFontBox.Text, out var nameFont)
            || !TryNumber(PriceFontBox.Text, out var priceFont)
            || !int.TryParse(ColumnsBox.Text.Trim(), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.CurrentCulture, out var columns))
        {
            error = "Preencha largura, altura, colunas, espaco, margem, folha e tamanhos de letra com numeros.";
            return false;
        }

        // Unchecked and indeterminate boxes both count as false, and the built settings pass
        // through `Normalized` before being returned.
        settings = new ShelfLabelSettings
        {
            PrinterName = PrinterBox.SelectedItem as string,
            LabelWidthMm = width,
            LabelHeightMm = height,
            Columns = columns,
            GapMm = gap,
            PageMarginMm = margin,
            PageWidthMm = pageWidth,
            PageHeightMm = pageHeight,
            SinglePerPage = SingleBox.IsChecked ?? false,
            ShowStoreName = StoreBox.IsChecked ?? false,
            ShowCode = CodeBox.IsChecked ?? false,
            ShowUnit = UnitBox.IsChecked ?? false,
            ShowBarcode = BarcodeBox.IsChecked ?? false,
            StoreFontPt = storeFont,
            NameFontPt = nameFont,
            PriceFontPt = priceFont
        }.Normalized();
        return true;
    }

    /// <summary>
    /// The comma is turned into a dot and the text is parsed invariantly, so "62,5" and "62.5" both
    /// give 62.5; negative results fail.
    /// </summary>
    private static bool TryNumber(string text, out double value) =>
        double.TryParse(text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out value) && value >= 0;

    private void Show(string message, bool success)
    {
        MessageText.Text = message;
        MessageText.Foreground = (Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }
}
