/*
 * Shows a print preview of either an A4 document or a receipt-roll slip, and prints what it shows.
 * For A4, ShowDocument stores a factory that builds the FlowDocument, sets its page size and wraps
 * it in a paginator with the company header. On Loaded that factory runs and its pages are written
 * into an in-memory XPS package registered in PackageStore; printing runs the factory again. For
 * receipts, ShowReceipt draws the lines once into an image, and printing passes the lines and
 * settings to ReceiptPrinter. The XPS document, package and URI are released together when a new
 * preview is built and when the window closes.
 */
using System.IO;
using System.IO.Packaging;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Xps.Packaging;
using PdvHibrido.Core.Printing;
using PdvHibrido.Core.Security;

namespace PdvHibrido.App.Printing;

/// <summary>
/// Visualização de impressão: documentos A4 (relatórios, pedidos, fichas) paginados com
/// cabeçalho e rodapé pelo <see cref="HeaderFooterPaginator"/>, e cupons da bobina desenhados
/// pelo <see cref="ReceiptRenderer"/>. Imprime o mesmo que mostra.
/// </summary>
public partial class ReportPreviewWindow : Window
{
    /// <summary>A4 em DIPs (1/96 pol).</summary>
    private static readonly Size A4 = new(210 * ReceiptRenderer.DipPerMm, 297 * ReceiptRenderer.DipPerMm);
    /// <summary>
    /// Left and right page margin in DIPs, where 36 DIP is 3/8 inch; the top and bottom come from
    /// the paginator's header and footer space.
    /// </summary>
    private const double Side = 36;

    /// <summary>Fonte do nome da empresa no cabeçalho; definida pelo App ao montar os serviços.</summary>
    public static ICompanyService CompanyService { get; set; } = null!;

    /// <summary>
    /// Each call builds a new paginator; this stays null in receipt previews.
    /// </summary>
    private Func<Task<DocumentPaginator>>? _paginator;
    /// <summary>
    /// Page size of the A4 preview; PrintButton_Click compares its width and height to pick the
    /// printer's orientation.
    /// </summary>
    private Size _page;
    /// <summary>
    /// Set together with _receiptSettings, only by ShowReceipt; when both are non-null, printing
    /// goes to the receipt printer instead of the print dialog.
    /// </summary>
    private IReadOnlyList<ReceiptLine>? _receiptLines;
    private ReceiptSettings? _receiptSettings;
    /// <summary>
    /// These three fields hold the live preview and are cleared as a group by ReleasePreview.
    /// </summary>
    private XpsDocument? _xps;
    private Package? _package;
    private Uri? _packageUri;

    private ReportPreviewWindow(FrameworkElement owner, string title, string? subtitle)
    {
        InitializeComponent();
        // GetWindow finds the window that hosts the owner element, so that window owns the dialog.
        Owner = GetWindow(owner);
        Title = title;
        TitleText.Text = title;
        SubtitleText.Text = subtitle ?? string.Empty;
        // A blank or whitespace subtitle collapses its text block instead of leaving an empty
        // line.
        SubtitleText.Visibility = string.IsNullOrWhiteSpace(subtitle) ? Visibility.Collapsed : Visibility.Visible;
        // Closing unregisters the preview URI from PackageStore and closes the package.
        Closed += (_, _) => ReleasePreview();
    }

    /// <summary>Mostra um documento A4 (retrato ou paisagem); <paramref name="build"/> recebe a página e as margens livres.</summary>
    public static void ShowDocument(FrameworkElement owner, string title, string? subtitle,
        Func<Size, Thickness, FlowDocument> build, bool landscapeA4 = true)
    {
        var window = new ReportPreviewWindow(owner, title, subtitle);
        // Landscape, the default, swaps A4's width and height.
        var page = landscapeA4 ? new Size(A4.Height, A4.Width) : A4;
        window._page = page;
        // The document gets Side as its left and right margins, and keeps top and bottom space
        // free for the header and footer HeaderFooterPaginator draws.
        var padding = new Thickness(Side, HeaderFooterPaginator.HeaderSpace, Side, HeaderFooterPaginator.FooterSpace);
        window._paginator = async () =>
        {
            // build runs on every call, so the preview and the printout each get their own
            // document made the same way.
            var document = build(page, padding);
            var inner = ((IDocumentPaginatorSource)document).DocumentPaginator;
            // Setting PageSize on the inner paginator makes the FlowDocument lay out its pages in
            // the chosen orientation.
            inner.PageSize = page;
            var (company, detail) = await CompanyHeaderAsync();
            return new HeaderFooterPaginator(inner, company, detail, title);
        };
        // Rendering starts once the dialog has loaded; ShowDialog blocks the caller until the
        // window closes.
        window.Loaded += async (_, _) => await window.RenderDocumentAsync();
        window.ShowDialog();
    }

    /// <summary>Mostra um cupom como sai na bobina; imprimir manda para a impressora do cupom.</summary>
    public static void ShowReceipt(FrameworkElement owner, string title, string subtitle,
        IReadOnlyList<ReceiptLine> lines, ReceiptSettings settings)
    {
        var window = new ReportPreviewWindow(owner, title, subtitle)
        {
            _receiptLines = lines,
            _receiptSettings = settings,
            Width = 520
        };
        // Only the drawing is used for the preview; the second value returned by Render is
        // discarded.
        var (drawing, _) = ReceiptRenderer.Render(lines, settings);
        window.PreviewHost.Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = Brushes.LightGray,
            Content = new Border
            {
                Background = Brushes.White,
                Margin = new Thickness(16),
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = new Image { Source = new DrawingImage(drawing), Stretch = Stretch.None }
            }
        };
        window.ShowDialog();
    }

    /// <summary>
    /// If loading the company fails, the header falls back to "Padaria" with an empty detail line.
    /// </summary>
    private static async Task<(string Company, string Detail)> CompanyHeaderAsync()
    {
        try
        {
            var company = await CompanyService.GetAsync();
            // The trade name is used when it is set; otherwise the legal name is used.
            var name = string.IsNullOrWhiteSpace(company.TradeName) ? company.LegalName : company.TradeName;
            // Blank parts are dropped so no stray separators appear: document D, city C and state
            // S give "D · C/S"; with no city the result is "D · S", and with nothing set it is
            // empty.
            var detail = string.Join(" · ", new[] { company.Document, string.Join("/", new[] { company.City, company.State }.Where(x => !string.IsNullOrWhiteSpace(x))) }
                .Where(x => !string.IsNullOrWhiteSpace(x)));
            return (string.IsNullOrWhiteSpace(name) ? "Padaria" : name, detail);
        }
        catch
        {
            return ("Padaria", string.Empty);
        }
    }

    /// <summary>Pagina o documento em um XPS na memória e o mostra no visualizador.</summary>
    private async Task RenderDocumentAsync()
    {
        try
        {
            var paginator = await _paginator!();
            // The old preview is released only after the new paginator is built, so a failed build
            // leaves the current preview in place.
            ReleasePreview();
            var stream = new MemoryStream();
            _package = Package.Open(stream, FileMode.Create, FileAccess.ReadWrite);
            // A new GUID gives each preview its own pack URI, so previews do not clash in the
            // process-wide PackageStore.
            _packageUri = new Uri($"pack://preview-{Guid.NewGuid():N}.xps");
            // The package is registered under the URI that XpsDocument receives next;
            // ReleasePreview removes the registration again.
            PackageStore.AddPackage(_packageUri, _package);
            _xps = new XpsDocument(_package, CompressionOption.NotCompressed, _packageUri.AbsoluteUri);
            // All pages are written into the in-memory package, and the viewer then reads the
            // fixed document sequence back from it.
            XpsDocument.CreateXpsDocumentWriter(_xps).Write(paginator);
            PreviewHost.Content = new DocumentViewer { Document = _xps.GetFixedDocumentSequence() };
        }
        catch (Exception ex)
        {
            // On failure the preview area keeps whatever it showed before, and the error appears
            // in the message line.
            ShowMessage("Não foi possível montar a visualização: " + ex.Message, false);
        }
    }

    private void ReleasePreview()
    {
        // The XPS document closes first, then the URI is unregistered, then the package closes;
        // each field is set to null, so a second call does nothing.
        _xps?.Close();
        _xps = null;
        if (_packageUri is not null) PackageStore.RemovePackage(_packageUri);
        _packageUri = null;
        _package?.Close();
        _package = null;
    }

    private async void PrintButton_Click(object sender, RoutedEventArgs e)
    {
        if (_receiptLines is not null && _receiptSettings is not null)
        {
            // The button is disabled while the receipt job runs and is enabled again once the
            // result comes back.
            PrintButton.IsEnabled = false;
            var result = await ReceiptPrinter.PrintAsync(_receiptLines, _receiptSettings, Title);
            PrintButton.IsEnabled = true;
            ShowMessage(result.Message, result.Success);
            return;
        }

        if (_paginator is null) return;
        var dialog = new PrintDialog();
        // A folha da impressora segue a página da visualização: A4, em paisagem ou retrato.
        dialog.PrintTicket.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4);
        dialog.PrintTicket.PageOrientation = _page.Width > _page.Height ? PageOrientation.Landscape : PageOrientation.Portrait;
        if (dialog.ShowDialog() != true) return;
        try
        {
            // Printing builds a fresh paginator and does not reuse the preview's XPS package.
            dialog.PrintDocument(await _paginator(), Title);
            ShowMessage("Documento enviado para a impressora.", true);
        }
        catch (Exception ex)
        {
            ShowMessage("Não foi possível imprimir: " + ex.Message, false);
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        MessageText.Foreground = (Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }
}
