/*
 * Lets the shop owner set up receipt printing and shows a live preview built from a sample sale
 * with the settings currently on screen. On load it fetches the company and the saved settings,
 * fills the printer list, copies the settings into the controls and only then draws the first
 * preview. The _loading flag is shared by every handler: while controls are being set from code,
 * preview rebuilds and paper-width suggestions are skipped. Save stores the collected values, Test
 * prints them without storing, and Reset puts the defaults on screen only.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PdvHibrido.App.Printing;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Printing;
using PdvHibrido.Core.Security;

namespace PdvHibrido.App.Views;

/// <summary>
/// Tela onde o lojista configura o CUPOM: tipo de impressão (térmica ou A4),
/// impressora, largura da bobina, campos e mensagens, com PRÉVIA FIEL — a mesma
/// página que vai para o papel.
/// </summary>
public partial class ReceiptLayoutView : UserControl
{
    private readonly IReceiptSettingsService _settings;
    private readonly ICompanyService _companyService;
    private readonly ReceiptPrinter _printer;

    /// <summary>
    /// Placeholder company used for the sample receipt when loading the real one fails, so the
    /// preview can still be drawn.
    /// </summary>
    private Company _company = new() { LegalName = "Sua Empresa" };
    /// <summary>
    /// Starts true so handlers fired during InitializeComponent and the initial Apply return early;
    /// the Loaded handler clears it in finally.
    /// </summary>
    private bool _loading = true;

    //a prévia é reduzida para caber na largura máxima do bloco de preview
    private const double PreviewMaxWidth = 370;
    /// <summary>
    /// Upper zoom limit; narrow paper is enlarged by at most this factor, wide paper is shrunk to
    /// PreviewMaxWidth.
    /// </summary>
    private const double PreviewZoom = 1.35;

    public ReceiptLayoutView(IReceiptSettingsService settings, ICompanyService company, ReceiptPrinter printer)
    {
        _settings = settings;
        _companyService = company;
        _printer = printer;
        InitializeComponent();
    }

    private async void ReceiptLayoutView_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            _company = await _companyService.GetAsync();
            var settings = await _settings.GetAsync();
            // Printers are loaded before Apply so the saved printer is already selected when the
            // other controls are set.
            LoadPrinters(settings.PrinterName);
            Apply(settings);
        }
        catch (Exception ex)
        {
            ShowMessage("Falha ao carregar a configuracao do cupom: " + ex.Message, false);
        }
        finally
        {
            // Cleared in finally so the screen stays editable and previewable even if loading
            // threw.
            _loading = false;
            UpdatePreview();
        }
    }

    private void LoadPrinters(string? selected)
    {
        var padraoWindows = ReceiptPrinter.DefaultPrinterName();
        // The first item's empty tag stands for the Windows default printer; a null or empty saved
        // name selects it.
        var items = new List<ComboBoxItem>
        {
            new()
            {
                Content = padraoWindows == null ? "Padrao do Windows" : $"Padrao do Windows ({padraoWindows})",
                Tag = ""
            }
        };
        items.AddRange(ReceiptPrinter.ListPrinters().Select(name => new ComboBoxItem { Content = name, Tag = name }));

        //a impressora salva pode não estar na lista no momento; preserva a escolha
        if (!string.IsNullOrWhiteSpace(selected) &&
            !items.Any(i => string.Equals((string?)i.Tag, selected, StringComparison.OrdinalIgnoreCase)))
        {
            // Adds the saved printer as an extra item so saving again does not silently switch to
            // another printer.
            items.Add(new ComboBoxItem { Content = $"{selected} (nao encontrada)", Tag = selected });
        }

        PrinterBox.ItemsSource = items;
        // Falls back to the first item (Windows default) when nothing matches, e.g. a
        // whitespace-only saved name.
        PrinterBox.SelectedItem = items.FirstOrDefault(i =>
            string.Equals((string?)i.Tag, selected ?? "", StringComparison.OrdinalIgnoreCase)) ?? items[0];
    }

    // ---------- Valores <-> controles ----------

    private void Apply(ReceiptSettings s)
    {
        // Keeps the caller's flag and restores it at the end, so a call made while loading leaves
        // _loading still set.
        var loading = _loading;
        _loading = true;

        SelectByTag(ModeBox, s.PrintMode.ToString());
        // SelectByTag leaves no selection when the width is missing, so the saved width is added
        // as a new item; a later Apply with the same width finds it.
        if (!SelectByTag(PaperBox, s.PaperWidthMm.ToString(CultureInfo.InvariantCulture)))
        {
            //largura personalizada salva num valor que não está na lista
            var custom = new ComboBoxItem { Content = $"{s.PaperWidthMm} mm", Tag = s.PaperWidthMm.ToString(CultureInfo.InvariantCulture) };
            PaperBox.Items.Add(custom);
            PaperBox.SelectedItem = custom;
        }
        ColumnsBox.Text = s.Columns.ToString(CultureInfo.CurrentCulture);
        MarginBox.Text = s.MarginMm.ToString("0.#", CultureInfo.CurrentCulture);
        CopiesBox.Text = s.Copies.ToString(CultureInfo.CurrentCulture);
        FeedBox.Text = s.FeedLines.ToString(CultureInfo.CurrentCulture);

        TradeNameBox.IsChecked = s.ShowTradeName;
        LegalNameBox.IsChecked = s.ShowLegalName;
        DocumentBox.IsChecked = s.ShowDocument;
        AddressBox.IsChecked = s.ShowAddress;
        PhoneBox.IsChecked = s.ShowPhone;
        HeaderBox.Text = s.HeaderText;

        SellerBox.IsChecked = s.ShowSeller;
        CustomerBox.IsChecked = s.ShowCustomer;
        ItemCodeBox.IsChecked = s.ShowItemCode;
        UnitPriceBox.IsChecked = s.ShowUnitPrice;
        LargeTotalBox.IsChecked = s.LargeTotal;
        ReferenceBox.IsChecked = s.ShowPaymentReference;
        FooterBox.Text = s.FooterText;

        _loading = loading;
    }

    private ReceiptSettings Collect()
    {
        // An unreadable or missing paper tag falls back to 80 mm, and that width also drives the
        // column and margin defaults below.
        var width = int.TryParse((PaperBox.SelectedItem as ComboBoxItem)?.Tag as string, out var w) ? w : 80;
        return new ReceiptSettings
        {
            PrintMode = Enum.TryParse<ReceiptPrintMode>((ModeBox.SelectedItem as ComboBoxItem)?.Tag as string, out var m)
                ? m
                : ReceiptPrintMode.Ask,
            PrinterName = (PrinterBox.SelectedItem as ComboBoxItem)?.Tag as string,
            PaperWidthMm = width,
            Columns = ParseInt(ColumnsBox.Text, ReceiptSettings.DefaultColumns(width)),
            MarginMm = double.TryParse(MarginBox.Text.Replace('.', ','), NumberStyles.Number, CultureInfo.GetCultureInfo("pt-BR"), out var g)
                ? g
                : ReceiptSettings.DefaultMargin(width),
            Copies = ParseInt(CopiesBox.Text, 1),
            FeedLines = ParseInt(FeedBox.Text, 3),

            ShowTradeName = TradeNameBox.IsChecked == true,
            ShowLegalName = LegalNameBox.IsChecked == true,
            ShowDocument = DocumentBox.IsChecked == true,
            ShowAddress = AddressBox.IsChecked == true,
            ShowPhone = PhoneBox.IsChecked == true,
            HeaderText = HeaderBox.Text,

            ShowSeller = SellerBox.IsChecked == true,
            ShowCustomer = CustomerBox.IsChecked == true,
            ShowItemCode = ItemCodeBox.IsChecked == true,
            ShowUnitPrice = UnitPriceBox.IsChecked == true,
            LargeTotal = LargeTotalBox.IsChecked == true,
            ShowPaymentReference = ReferenceBox.IsChecked == true,
            FooterText = FooterBox.Text
        }.Normalized();
    }

    // ---------- Prévia fiel ----------

    private void UpdatePreview()
    {
        // Skipped while controls are being filled from code, so one edit does not trigger many
        // partial renders.
        if (_loading) return;

        var layout = Collect();
        var sale = ReceiptData.Sample(_company);
        var receipt = ReceiptBuilder.Build(sale, layout);
        var (drawing, page) = ReceiptRenderer.Render(receipt, layout);

        // The preview is the real rendered page scaled down. A 302-unit-wide page gives min(1.35,
        // 370/302 ≈ 1.23), so it is drawn 370 wide; a 200-unit page gives min(1.35, 1.85) = 1.35.
        var zoom = Math.Min(PreviewZoom, PreviewMaxWidth / page.Width);
        PreviewImage.Source = new System.Windows.Media.DrawingImage(drawing);
        PreviewImage.Width = page.Width * zoom;
        PreviewImage.Height = page.Height * zoom;

        // DrawingImage units are WPF device-independent pixels, 96 per inch, so height / DipPerMm
        // gives millimetres; e.g. 1134 px is about 300 mm.
        var mm = page.Height / ReceiptRenderer.DipPerMm;
        PreviewInfoText.Text =
            $"Venda de exemplo · papel {layout.PaperWidthMm} mm · {layout.Columns} letras por linha · {mm:0} mm de comprimento.";
    }

    private void Field_Changed(object sender, RoutedEventArgs e) => UpdatePreview();

    /// <summary>Escolher a bobina sugere as letras por linha e a margem padrão dela.</summary>
    private void PaperBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading)
        {
            return;
        }
        if (int.TryParse((PaperBox.SelectedItem as ComboBoxItem)?.Tag as string, out var w))
        {
            // Setting _loading makes any preview rebuild raised by these text changes return
            // early; a single UpdatePreview runs afterwards.
            _loading = true;
            // Widths of 200 mm or more are treated as sheet paper and get a fixed 80 letters per
            // line and a 10 mm margin instead of the bobbin defaults.
            ColumnsBox.Text = (w >= 200 ? 80 : ReceiptSettings.DefaultColumns(w)).ToString(CultureInfo.CurrentCulture);
            MarginBox.Text = (w >= 200 ? 10 : ReceiptSettings.DefaultMargin(w)).ToString("0.#", CultureInfo.CurrentCulture);
            _loading = false;
        }
        UpdatePreview();
    }

    // ---------- Ações ----------

    private void RefreshPrinters_Click(object sender, RoutedEventArgs e)
    {
        var current = (PrinterBox.SelectedItem as ComboBoxItem)?.Tag as string;
        // Replacing ItemsSource and SelectedItem can raise selection events, so they are muted
        // during the reload.
        _loading = true;
        LoadPrinters(current);
        _loading = false;
        // The count comes from a second listing, taken after the combo box was filled.
        ShowMessage($"{ReceiptPrinter.ListPrinters().Count} impressora(s) encontrada(s).", true);
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Disabled while awaiting so a second click cannot start another save before the first one
        // ends.
        SaveButton.IsEnabled = false;
        try
        {
            var settings = Collect();
            await _settings.SaveAsync(settings);
            // Puts the stored values back into the controls, so the screen matches what was saved
            // after normalization.
            Apply(settings);
            UpdatePreview();
            ShowMessage("Configuracao do cupom salva.", true);
        }
        catch (Exception ex)
        {
            ShowMessage("Nao foi possivel salvar: " + ex.Message, false);
        }
        finally
        {
            SaveButton.IsEnabled = true;
        }
    }

    private async void Test_Click(object sender, RoutedEventArgs e)
    {
        TestButton.IsEnabled = false;
        ShowMessage("Enviando cupom de teste...", true);
        try
        {
            //imprime ESTA configuração, salva ou não, para o lojista testar antes de gravar
            var result = await _printer.PrintSampleAsync(Collect());
            // Failures arrive as an unsuccessful result and are shown in the error color.
            ShowMessage(result.Success
                ? result.Message + " (teste com a configuracao da tela, mesmo sem salvar)"
                : result.Message, result.Success);
        }
        finally
        {
            TestButton.IsEnabled = true;
        }
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        // Apply never touches PrinterBox, so the chosen printer stays selected; passing it here
        // keeps the default settings consistent with the screen.
        var printer = (PrinterBox.SelectedItem as ComboBoxItem)?.Tag as string;
        var defaults = new ReceiptSettings { PrinterName = printer };
        Apply(defaults);
        UpdatePreview();
        ShowMessage("Padrao restaurado na tela. Clique em Salvar para manter.", true);
    }

    private static bool SelectByTag(ComboBox box, string tag)
    {
        var item = box.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => string.Equals(i.Tag as string, tag, StringComparison.OrdinalIgnoreCase));
        // Sets the selection to null when no item matches, clearing any previous choice.
        box.SelectedItem = item;
        return item != null;
    }

    /// <summary>
    /// Parses with the current culture after trimming; blank or invalid text yields the fallback.
    /// </summary>
    private static int ParseInt(string? text, int fallback) =>
        int.TryParse(text?.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out var v) ? v : fallback;

    private void ShowMessage(string text, bool success)
    {
        MessageText.Text = text;
        // Brush keys Success and Danger must exist in the control's resources, since FindResource
        // throws when a key is not found.
        MessageText.Foreground = (System.Windows.Media.Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }
}
