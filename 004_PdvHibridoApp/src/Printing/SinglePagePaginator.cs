using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace PdvHibrido.App.Printing;

/// <summary>
/// Paginador de página única: entrega um visual já desenhado (cupom,
/// etiqueta, recibo) como a única página de um documento para impressão.
///
/// `FromDrawing` cria um visual novo a partir de um `Drawing`, com fundo
/// branco do tamanho da página.
/// </summary>
internal sealed class SinglePagePaginator : DocumentPaginator
{
    private readonly Visual _visual;
    private Size _size;

    public SinglePagePaginator(Visual visual, Size size)
    {
        _visual = visual;
        _size = size;
    }

    public static SinglePagePaginator FromDrawing(Drawing drawing, Size size)
    {
        DrawingVisual visual = new();
        using (DrawingContext dc = visual.RenderOpen())
        {
            // The white rectangle fills the whole page first, so areas the drawing leaves empty
            // print white instead of transparent.
            dc.DrawRectangle(Brushes.White, null, new Rect(size));
            dc.DrawDrawing(drawing);
        }

        return new SinglePagePaginator(visual, size);
    }

    public override bool IsPageCountValid => true;

    public override int PageCount => 1;

    public override Size PageSize
    {
        get => _size;
        set => _size = value;
    }

    public override IDocumentPaginatorSource? Source => null;

    public override DocumentPage GetPage(int pageNumber)
    {
        // Every page number returns the same visual, which is the only page; bleed and content
        // boxes both cover the full page.
        return new DocumentPage(_visual, _size, new Rect(_size), new Rect(_size));
    }
}
