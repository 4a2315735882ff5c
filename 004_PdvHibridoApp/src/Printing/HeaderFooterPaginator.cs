using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace PdvHibrido.App.Printing;

/// <summary>
/// Decora um <see cref="DocumentPaginator"/> com cabeçalho e rodapé: em toda
/// página, no topo, o nome da empresa (e os dados) e a data de emissão; e ao
/// pé, o texto de referência e a numeração "Página x de y".
///
/// O cabeçalho e o rodapé são desenhados em uma camada acima da página
/// paginada, sem alterá-la; o texto vai na margem que cada documento reserva
/// (ver <see cref="HeaderSpace"/> e <see cref="FooterSpace"/>).
/// </summary>
internal sealed class HeaderFooterPaginator : DocumentPaginator
{
    /// <summary>Espaço livre que o documento deve reservar no topo (96 DPI).</summary>
    public const double HeaderSpace = 64;

    /// <summary>Espaço livre que o documento deve reservar ao pé (96 DPI).</summary>
    public const double FooterSpace = 44;

    private const double Side = 36;
    private readonly DocumentPaginator _inner;
    private readonly string _company;
    private readonly string? _companyDetail;
    private readonly string _footerLeft;
    /// <summary>
    /// Taken once per paginator, so every page shows the same issue time however late each page is
    /// rendered.
    /// </summary>
    private readonly DateTime _issuedAt = DateTime.Now;

    public HeaderFooterPaginator(DocumentPaginator inner, string company, string companyDetail, string footerLeft)
    {
        _inner = inner;
        _company = company;
        _companyDetail = companyDetail;
        _footerLeft = footerLeft;
        // Calcula o total de páginas já no construtor, para imprimir
        // "Página x de y" mesmo que o paginador interno resolva isso tarde.
        _inner.ComputePageCount();
    }

    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    private static readonly Typeface Regular = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    private static readonly Typeface Bold = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
    private static readonly Brush Muted = Freeze(new SolidColorBrush(Color.FromRgb(108, 117, 125)));
    private static readonly Brush Dark = Freeze(new SolidColorBrush(Color.FromRgb(33, 37, 41)));
    private static readonly Pen Rule = Freeze(new Pen(new SolidColorBrush(Color.FromRgb(222, 226, 230)), 0.75));

    public override bool IsPageCountValid => _inner.IsPageCountValid;

    public override int PageCount => _inner.PageCount;

    public override Size PageSize
    {
        get => _inner.PageSize;
        set => _inner.PageSize = value;
    }

    public override IDocumentPaginatorSource? Source => _inner.Source;

    public override DocumentPage GetPage(int pageNumber)
    {
        // Um visual só pode ter um pai: se o visual da página já estiver
        // anexado a outro contêiner, ele é removido antes de ser colocado no
        // contêiner novo, que recebe também a camada de cabeçalho e rodapé.
        var page = _inner.GetPage(pageNumber);
        var size = PageSize;
        ContainerVisual container = new();
        // A visual can have only one parent; without detaching, adding the page again after an
        // earlier render would throw.
        if (VisualTreeHelper.GetParent(page.Visual) is ContainerVisual parent)
            parent.Children.Remove(page.Visual);
        container.Children.Add(page.Visual);

        DrawingVisual overlay = new();
        using (DrawingContext dc = overlay.RenderOpen())
        {
            // Header and footer share the 36-unit side margin, so right-aligned text ends where
            // the left text starts from the other edge.
            var right = size.Width - Side;
            Draw(dc, _company, Bold, 11, Dark, Side, 22);
            if (!string.IsNullOrWhiteSpace(_companyDetail))
                Draw(dc, _companyDetail, Regular, 8.5, Muted, Side, 38);
            DrawRight(dc, "Emitido em " + _issuedAt.ToString("dd/MM/yyyy HH:mm", PtBr), Regular, 8.5, Muted, right, 24);
            // The header rule sits 12 units above the reserved header space, so content laid out
            // below it never crosses the line.
            dc.DrawLine(Rule, new Point(Side, HeaderSpace - 12), new Point(right, HeaderSpace - 12));

            // The footer text starts 14 units into the reserved footer band, with its rule 6 units
            // above the text.
            var footerTop = size.Height - FooterSpace + 14;
            dc.DrawLine(Rule, new Point(Side, footerTop - 6), new Point(right, footerTop - 6));
            Draw(dc, _footerLeft, Regular, 8.5, Muted, Side, footerTop);
            // Page numbers are zero-based inside the paginator, so the first page prints "Página
            // 1".
            DrawRight(dc, $"Página {pageNumber + 1} de {PageCount}", Regular, 8.5, Muted, right, footerTop);
        }

        container.Children.Add(overlay);
        // The original bleed and content boxes are kept, since the overlay only draws in margins
        // the document already left free.
        return new DocumentPage(container, size, page.BleedBox, page.ContentBox);
    }

    private static void Draw(DrawingContext dc, string text, Typeface face, double size, Brush brush, double x, double y)
    {
        dc.DrawText(Text(text, face, size, brush), new Point(x, y));
    }

    private static void DrawRight(DrawingContext dc, string text, Typeface face, double size, Brush brush, double right, double y)
    {
        var formatted = Text(text, face, size, brush);
        dc.DrawText(formatted, new Point(right - formatted.Width, y));
    }

    private static FormattedText Text(string text, Typeface face, double size, Brush brush)
    {
        // Sizes are given in points and converted to 96 DPI units: 8.5 pt becomes about 11.3.
        return new FormattedText(text, PtBr, FlowDirection.LeftToRight, face, size * 96 / 72, brush, 1);
    }

    /// <summary>
    /// Frozen brushes and pens can be shared by the static fields and used from any thread.
    /// </summary>
    private static T Freeze<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
