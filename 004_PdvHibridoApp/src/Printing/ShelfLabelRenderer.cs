using System.Globalization;
using System.Windows;
using System.Windows.Media;
using PdvHibrido.Core.Printing;

namespace PdvHibrido.App.Printing;

/// <summary>
/// Página planejada de etiquetas: colunas/linhas, origem e passos em mm, espelhando o
/// documento paginado do WPF (1 DIP = 1/96 pol). Estrutura tipada — sem aritmética
/// espalhada pela tela.
/// </summary>
public readonly record struct ShelfLabelPagePlan(
    double PageWidthMm,
    double PageHeightMm,
    int Columns,
    int Rows,
    double OriginXMm,
    double OriginYMm,
    double StepXMm,
    double StepYMm)
{
    /// <summary>Etiquetas por folha (uma em lote = página).</summary>
    public int PerPage => Math.Max(1, Columns * Rows);

    /// <summary>Tamanho da página em DIPs (1/96 pol).</summary>
    public Size SizeDip => new(PageWidthMm * ShelfLabelRenderer.DipPerMm, PageHeightMm * ShelfLabelRenderer.DipPerMm);
}

/// <summary>
/// Desenha a etiqueta única de gôndola e as páginas de lote. Um único desenho serve à
/// pré-visualização e à impressão, para o que se vê ser o que sai no papel.
/// Unidade do documento: DIP (1/96 pol). Fontes em pontos (1 pt = 4/3 dip).
/// </summary>
public static class ShelfLabelRenderer
{
    /// <summary>1 mm em DIPs do documento WPF (1 DIP = 1/96 pol).</summary>
    public const double DipPerMm = 96.0 / 25.4;

    private static readonly CultureInfo Pt = CultureInfo.GetCultureInfo("pt-BR");
    private static readonly Typeface Regular = new("Segoe UI");
    private static readonly Typeface Bold = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
    private static readonly Typeface Heavy = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

    /// <summary>Produto fictício das pré-visualizações.</summary>
    public static readonly ShelfLabelContent Sample = new("Sua padaria", "PAO FRANCES", "1", "7891000100103", "UN", 1.50m);

    /// <summary>Planeja a página: impressora térmica = 1 etiqueta; folha = grade com margens e passos.</summary>
    public static ShelfLabelPagePlan Plan(ShelfLabelSettings settings)
    {
        ShelfLabelSettings s = settings.Normalized();

        if (s.SinglePerPage)
        {
            // In single mode the page is exactly the label size, with zero origin and one cell.
            return new(s.LabelWidthMm, s.LabelHeightMm, 1, 1, 0, 0, s.LabelWidthMm, s.LabelHeightMm);
        }

        double stepX = s.LabelWidthMm + s.GapMm;
        double stepY = s.LabelHeightMm + s.GapMm;
        // Usable height is never less than one label, so a page with oversized margins still plans
        // at least one row.
        double usable = Math.Max(s.LabelHeightMm, s.PageHeightMm - 2 * s.PageMarginMm);
        // Counting rows on (usable + gap) / step leaves no gap after the last row. For example, a
        // 297 mm page with 10 mm margins gives 277 mm usable; with 30 mm labels and a 2 mm gap,
        // 279 / 32 = 8.7, so 8 rows fit.
        int rows = Math.Max(1, (int)Math.Floor((usable + s.GapMm) / stepY));

        return new(s.PageWidthMm, s.PageHeightMm, s.Columns, rows, s.PageMarginMm, s.PageMarginMm, stepX, stepY);
    }

    /// <summary>Uma página de impressão (Drawing) por folha/lote, em DIPs.</summary>
    public static IReadOnlyList<Drawing> Pages(IReadOnlyList<ShelfLabelContent> labels, ShelfLabelSettings settings)
    {
        // Plan receives already-normalized settings, so the page plan and the cell sizes come from
        // the same values.
        ShelfLabelSettings s = settings.Normalized();
        ShelfLabelPagePlan plan = Plan(s);

        if (labels.Count == 0)
        {
            // With no labels there are no pages, not a blank sheet.
            return Array.Empty<Drawing>();
        }

        List<Drawing> pages = new();

        // PerPage is at least 1, so this loop always advances.
        for (int start = 0; start < labels.Count; start += plan.PerPage)
        {
            DrawingGroup page = new();

            using (DrawingContext dc = page.Open())
            {
                dc.DrawRectangle(Brushes.White, null, new Rect(plan.SizeDip));

                int count = Math.Min(plan.PerPage, labels.Count - start);

                for (int i = 0; i < count; i++)
                {
                    // Cells fill left to right, then move down one row.
                    int column = i % plan.Columns;
                    int row = i / plan.Columns;
                    Rect rect = new(
                        (plan.OriginXMm + column * plan.StepXMm) * DipPerMm,
                        (plan.OriginYMm + row * plan.StepYMm) * DipPerMm,
                        s.LabelWidthMm * DipPerMm,
                        s.LabelHeightMm * DipPerMm);

                    DrawLabel(dc, rect, labels[start + i], s);
                }
            }

            // Freezing makes the finished page immutable, so the same Drawing can serve both the
            // preview and the print.
            page.Freeze();
            pages.Add(page);
        }

        return pages;
    }

    private static void DrawLabel(DrawingContext dc, Rect rect, ShelfLabelContent label, ShelfLabelSettings s)
    {
        // The clip keeps text and bars inside this cell so they never bleed into a neighbouring
        // label. It must stay paired with the Pop at the end.
        dc.PushClip(new RectangleGeometry(rect));

        Pen border = new(new SolidColorBrush(Color.FromRgb(173, 181, 189)), 0.7);
        dc.DrawRectangle(Brushes.White, border, rect);

        // Área útil: margem de 1,6 mm dentro da borda.
        double pad = 1.6 * DipPerMm;
        Rect area = new(
            rect.X + pad,
            rect.Y + pad,
            Math.Max(8, rect.Width - 2 * pad),
            Math.Max(8, rect.Height - 2 * pad));

        double y = area.Y;

        if (s.ShowStoreName && !string.IsNullOrWhiteSpace(label.StoreName))
        {
            FormattedText store = Fit(label.StoreName.Trim(), Regular, s.StoreFontPt, area.Width);
            dc.DrawText(store, new Point(area.X, y));
            y += store.Height + 0.3 * DipPerMm;
        }

        // Código de barras e "base" (preço/unidade) ficam ancorados na parte de baixo
        // para a altura útil ser repartida inteira entre nome e barras.
        bool[]? modules = s.ShowBarcode ? Ean13.Modules(label.Barcode) : null;
        // Bars take at most 12 mm or 34% of the usable height, whichever is smaller.
        double barHeight = modules == null ? 0 : Math.Min(12.0 * DipPerMm, area.Height * 0.34);

        FormattedText price = FitPrice(label.Price, area.Width, s.PriceFontPt);
        string meta = Meta(label, s);
        FormattedText? metaText = string.IsNullOrEmpty(meta)
            ? null
            : Fit(meta, Regular, Math.Max(7, s.NameFontPt - 3), area.Width);

        // This reserves the bottom block: price, the meta line, the bars and a 0.8 mm gap.
        // Whatever is left above goes to the product name.
        double baseHeight = price.Height + (metaText?.Height ?? 0) + barHeight + 0.8 * DipPerMm;

        double nameBottom = area.Bottom;
        // The name always gets at least 8 pt of height, even if that overlaps the bottom block on
        // very short labels.
        double nameHeight = Math.Max(PtToDip(8), nameBottom - y - baseHeight);

        FormattedText name = new(
            string.IsNullOrWhiteSpace(label.Name) ? "Produto" : label.Name.Trim(),
            Pt,
            FlowDirection.LeftToRight,
            Bold,
            PtToDip(s.NameFontPt),
            Brushes.Black,
            1.0)
        {
            MaxTextWidth = area.Width,
            MaxTextHeight = nameHeight,
            Trimming = TextTrimming.CharacterEllipsis
        };

        dc.DrawText(name, new Point(area.X, y));

        // Rodapé: código de barras, preço e unidade/código, ancorados na base da área útil.
        double cursor = area.Bottom;

        if (modules != null)
        {
            cursor -= barHeight;
            DrawBars(dc, modules, new Rect(area.X, cursor, area.Width, barHeight));
        }

        cursor -= price.Height;
        // The price is centred. When it is wider than the area, it starts at the left edge instead
        // of a negative offset.
        dc.DrawText(price, new Point(area.X + Math.Max(0, (area.Width - price.Width) / 2), cursor));

        if (metaText != null)
        {
            // The meta line sits directly above the price.
            dc.DrawText(metaText, new Point(area.X, cursor - metaText.Height));
        }

        dc.Pop();
    }

    private static string Meta(ShelfLabelContent label, ShelfLabelSettings s)
    {
        List<string> parts = new(2);

        if (s.ShowCode && !string.IsNullOrWhiteSpace(label.Code))
        {
            parts.Add("Cod. " + label.Code.Trim());
        }

        if (s.ShowUnit && !string.IsNullOrWhiteSpace(label.Unit))
        {
            parts.Add(label.Unit.Trim().ToUpperInvariant());
        }

        return string.Join("   ", parts);
    }

    private static FormattedText FitPrice(decimal price, double maxWidth, double startPt)
    {
        string text = price.ToString("C", Pt);
        double pt = startPt;
        FormattedText formatted;

        do
        {
            formatted = new FormattedText(text, Pt, FlowDirection.LeftToRight, Heavy, PtToDip(pt), Brushes.Black, 1.0);
            pt -= 1;
        }
        while (formatted.Width > maxWidth && pt >= 10);

        return formatted;
    }

    private static FormattedText Fit(string text, Typeface face, double pt, double maxWidth)
    {
        double size = pt;
        FormattedText formatted;

        do
        {
            formatted = new FormattedText(text, Pt, FlowDirection.LeftToRight, face, PtToDip(size), Brushes.Black, 1.0);
            size -= 0.5;
        }
        while (formatted.Width > maxWidth && size >= 6);

        if (formatted.Width > maxWidth)
        {
            // Piso atingido: contém com reticências em vez de estourar a borda da etiqueta.
            formatted.MaxTextWidth = maxWidth;
            formatted.Trimming = TextTrimming.CharacterEllipsis;
        }

        return formatted;
    }

    private static void DrawBars(DrawingContext dc, bool[] modules, Rect area)
    {
        // Zonas de silêncio de 7 módulos em cada lado; o restante é o código.
        double module = area.Width / (modules.Length + 14);
        double x = area.X + 7 * module;
        // Bars start 0.4 mm below the top and leave 0.2 mm at the bottom. They are never shorter
        // than 2 DIP.
        Rect bar = new(x, area.Y + 0.4 * DipPerMm, module, Math.Max(2, area.Height - 0.6 * DipPerMm));

        foreach (bool dark in modules)
        {
            if (dark)
            {
                dc.DrawRectangle(Brushes.Black, null, bar);
            }

            bar.X += module;
        }
    }

    /// <summary>
    /// Points are 1/72 in and DIPs are 1/96 in, so 10 pt is about 13.33 DIP.
    /// </summary>
    private static double PtToDip(double pt) => pt * 96.0 / 72.0;
}
