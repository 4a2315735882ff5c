using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Operations;

namespace PdvHibrido.App.Printing;

/// <summary>
/// Monta o relatório de caixa (parcial ou de fechamento) — <b>uma</b> fonte do documento. As
/// saídas (a impressora térmica e o A4) são o mesmo <see cref="FlowDocument"/> rodado em páginas
/// de tamanhos diferentes, então não podem divergir nos números.
///
/// <para>O layout traz os indicadores no topo e, lado a lado, a composição do dinheiro na gaveta
/// e as vendas por forma de pagamento, depois produtos mais vendidos e movimentações. No
/// fechamento, uma faixa diz se o caixa conferiu, faltou ou sobrou — a diferença sai em vermelho
/// quando falta, âmbar quando sobra e verde quando bate.</para>
///
/// <para><see cref="Build"/> recebe a página e as margens, então o mesmo código serve para a
/// bobina e para o A4 — não existem dois relatórios para divergir.</para>
/// </summary>
public static class CashReportDocument
{
    /// <summary>
    /// Dates and numbers use this fixed culture rather than the current thread's, so the report
    /// does not change with Windows settings.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(108, 117, 125));
    private static readonly Brush HeaderBg = new SolidColorBrush(Color.FromRgb(241, 243, 245));
    private static readonly Brush Line = new SolidColorBrush(Color.FromRgb(233, 236, 239));
    private static readonly Brush Red = new SolidColorBrush(Color.FromRgb(201, 42, 42));
    private static readonly Brush Green = new SolidColorBrush(Color.FromRgb(43, 138, 62));
    private static readonly Brush Amber = new SolidColorBrush(Color.FromRgb(230, 119, 0));

    /// <summary>Título do relatório quando o caixa <b>ainda está aberto</b>; "Fechamento", depois.</summary>
    public static string Title(CashReport report)
        => report.IsClosed ? $"Fechamento do caixa nº {report.Register.Id}" : $"Relatório parcial do caixa nº {report.Register.Id}";

    /// <summary>Linha de identificação sob o título: operador, abertura e (se já fechou) fechamento.</summary>
    public static string Subtitle(CashReport report)
    {
        var r = report.Register;
        return "Operador: " + report.OperatorName
               + "  ·  Abertura " + r.OpenedAt.ToString("dd/MM/yyyy HH:mm", PtBr)
               + (r.ClosedAt is { } closed ? "  ·  Fechamento " + closed.ToString("dd/MM/yyyy HH:mm", PtBr)
                                           : "  ·  Caixa ainda aberto");
    }

    /// <summary>
    /// Constrói o documento. <paramref name="page"/> é a área da página (largura da bobina ×
    /// altura; em A4, o tamanho da folha) e <paramref name="padding"/> são as margens internas.
    /// </summary>
    public static FlowDocument Build(CashReport report, Size page, Thickness padding)
    {
        var document = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 10,
            PageWidth = page.Width,
            PageHeight = page.Height,
            PagePadding = padding,
            ColumnWidth = page.Width,
        };
        var usable = page.Width - padding.Left - padding.Right;
        // Each half gets the usable width minus the 20-unit gap, halved: with 300 usable, each
        // section is 140 wide. This must match the column widths in SideBySide, or the inner
        // tables overflow their cells.
        var column = (usable - 20) / 2;

        document.Blocks.Add(new Paragraph(new Run(Title(report))) { FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 2) });
        document.Blocks.Add(new Paragraph(new Run(Subtitle(report))) { Foreground = Muted, Margin = new Thickness(0, 0, 0, 12) });

        // KPIs num parágrafo só: sem tabela, a linha ocupa a largura da página.
        var kpis = new Paragraph { Margin = new Thickness(0, 0, 0, 12) };

        void Kpi(string label, string value)
        {
            kpis.Inlines.Add(new Run(label + ": ") { Foreground = Muted });
            // The trailing spaces are the only separation between KPIs in the single paragraph;
            // where the line breaks depends on the page width.
            kpis.Inlines.Add(new Run(value + "      ") { FontWeight = FontWeights.SemiBold, FontSize = 11 });
        }

        Kpi("Vendas", report.SalesCount.ToString(PtBr));
        Kpi("Total vendido", Money(report.SalesTotal));
        Kpi("Ticket médio", Money(report.AverageTicket));
        Kpi("Esperado na gaveta", Money(report.ExpectedBalance));
        document.Blocks.Add(kpis);

        /* No fechamento, a faixa da conferência: o contado, o esperado e a diferença.
           Vermelho se falta, âmbar se sobra, verde se bate. */
        if (report.IsClosed && report.Reported is { } counted)
        {
            // When the register is closed and a count was reported, a missing Difference is
            // treated as zero, which shows "conferido" and uses the green brush.
            var diff = report.Difference.GetValueOrDefault();
            var verdict = diff == 0 ? "Caixa conferido: sem diferença"
                : diff < 0 ? "Faltaram " + Money(-diff) + " na gaveta" : "Sobraram " + Money(diff) + " na gaveta";
            var verdictLine = new Paragraph
            {
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 0, 0, 14),
                BorderBrush = DiffBrush(diff),
                BorderThickness = new Thickness(3, 0, 0, 0),
                Background = HeaderBg,
            };
            verdictLine.Inlines.Add(new Run(verdict) { FontWeight = FontWeights.SemiBold, FontSize = 12, Foreground = DiffBrush(diff) });
            verdictLine.Inlines.Add(new Run("     Contado " + Money(counted) + "  ·  Esperado " + Money(report.ExpectedBalance)) { Foreground = Muted });
            document.Blocks.Add(verdictLine);
        }

        /*
         * Dois registros lado a lado — composição do dinheiro na gaveta | vendas por forma de
         * pagamento.
         */
        /*
         * "Troco devolvido", "Recebimentos de fiado" e "Devoluções em dinheiro" só aparecem
         * quando diferem de zero: na maioria dos dias a linha do zero seria ruído.
         */
        var optional = new[] { "(−) Troco devolvido", "(+) Recebimentos de fiado", "(−) Devoluções em dinheiro" };

        var leftRows = new List<(string Label, string Value, bool Bold, Brush? Color)>
        {
            ("(+) Abertura (troco inicial)", Money(report.Opening), false, null),
            ("(+) Vendas em dinheiro", Money(report.CashReceived), false, null),
            ("(−) Troco devolvido", Money(report.ChangeGiven), false, null),
            ("(+) Suprimentos", Money(report.Supplies), false, null),
            ("(+) Recebimentos de fiado", Money(report.ReceivableReceipts), false, null),
            ("(−) Sangrias", Money(report.Withdrawals), false, null),
            ("(−) Devoluções em dinheiro", Money(report.CashRefunds), false, null),
            ("(=) Esperado na gaveta", Money(report.ExpectedBalance), true, null),
        };
        // Optional rows are dropped by comparing the formatted text with Money(0), so a value that
        // rounds to zero currency, such as 0.004, is hidden as well. Rows outside the optional
        // list always stay, even at zero.
        leftRows.RemoveAll(r => optional.Contains(r.Label) && r.Value == Money(0));

        // O bloco da faixa no topo já trouxe o verdito; aqui só os dois números brutos.
        if (report.IsClosed && report.Reported is { } closedCounted)
        {
            var closedDiff = report.Difference.GetValueOrDefault();
            leftRows.Add(("Contado no fechamento", Money(closedCounted), true, null));
            // The label and brush follow the same sign rule as the top banner and DiffBrush:
            // negative means short, positive means over, zero means it matched.
            leftRows.Add((closedDiff == 0 ? "Diferença (confere)" : closedDiff < 0 ? "Diferença (falta)" : "Diferença (sobra)",
                Money(closedDiff), true, DiffBrush(closedDiff)));
        }

        // Payment rows keep the order of report.Payments; the bold total always comes after them.
        var rightRows = report.Payments.Select(p => (Label: $"{p.Name} ({p.Count} venda(s))", Value: Money(p.Amount), Bold: false, Color: (Brush?)null)).ToList();
        rightRows.Add(("Total vendido", Money(report.SalesTotal), true, null));
        // Discounts, fees and cancellations are added only when positive, so zero or negative
        // values never show up.
        if (report.DiscountTotal > 0)
            rightRows.Add(("Descontos concedidos", Money(report.DiscountTotal), false, Muted));
        // Taxas e cancelados aparecem só quando existem.
        if (report.FeesTotal > 0)
            rightRows.Add(("Taxas das maquininhas (estimadas)", Money(report.FeesTotal), false, Muted));
        if (report.CancelledCount > 0)
            rightRows.Add(($"Vendas canceladas ({report.CancelledCount})", Money(report.CancelledTotal), false, Red));

        document.Blocks.Add(SideBySide(usable,
            BuildSection(column, "Dinheiro na gaveta", leftRows),
            BuildSection(column, "Vendas por forma de pagamento", rightRows)));

        // Produtos mais vendidos | movimentações do caixa, numa tabela só.
        var topRows = report.TopProducts
            .Select(p => (Label: p.Description + "  —  " + (p.SoldByWeight ? p.Quantity.ToString("0.000", PtBr) + " kg" : p.Quantity.ToString("0.###", PtBr) + " un"),
                          Value: Money(p.Amount), Bold: false, Color: (Brush?)null))
            .ToList();
        var movRows = report.Movements
            .Select(m => (Label: m.At.ToString("dd/MM HH:mm", PtBr) + "  " + m.Kind
                                 + (string.IsNullOrWhiteSpace(m.Description) || string.Equals(m.Description, m.Kind, StringComparison.OrdinalIgnoreCase) ? string.Empty : " — " + m.Description),
                          Value: m.Amount == 0 ? "—" : (m.Amount > 0 ? "+" : "−") + Money(Math.Abs(m.Amount)), Bold: false,
                          Color: (Brush?)(m.Amount < 0 ? Red : m.Amount > 0 ? Green : Muted)))
            .ToList();
        document.Blocks.Add(SideBySide(usable,
            BuildSection(column, "Produtos mais vendidos", topRows.Count == 0 ? new[] { ("Sem produtos vendidos.", string.Empty, false, Muted) } : topRows),
            BuildSection(column, "Movimentações do caixa", movRows)));

        // Observações do caixa, se o operador digitou.
        if (!string.IsNullOrWhiteSpace(report.Register.Notes))
        {
            document.Blocks.Add(new Paragraph(new Run("Observações")) { FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 4) });
            document.Blocks.Add(new Paragraph(new Run(report.Register.Notes)));
        }

        /* Num relatório parcial de caixa ainda aberto não tem o que assinar, por isso as
           assinaturas só saem no fechamento. */
        if (report.IsClosed)
        {
            // CellSpacing 24 separates the two signature lines; each line is the top border of its
            // cell, not a drawn rule.
            var signature = new Table { CellSpacing = 24, Margin = new Thickness(0, 48, 0, 0) };
            signature.Columns.Add(new TableColumn());
            signature.Columns.Add(new TableColumn());
            var signRow = new TableRow();
            foreach (var label in new[] { "Assinatura do operador", "Assinatura do responsável" })
            {
                signRow.Cells.Add(new TableCell(new Paragraph(new Run(label)) { TextAlignment = TextAlignment.Center, Foreground = Muted })
                {
                    BorderBrush = Brushes.Black,
                    BorderThickness = new Thickness(0, 0.75, 0, 0),
                    Padding = new Thickness(0, 4, 0, 0),
                });
            }
            var signGroup = new TableRowGroup();
            signGroup.Rows.Add(signRow);
            signature.RowGroups.Add(signGroup);
            document.Blocks.Add(signature);
        }

        return document;
    }

    /// <summary>Duas seções uma ao lado da outra, separadas por uma coluna de 20.</summary>
    private static Table SideBySide(double usable, Section left, Section right)
    {
        // Three columns, with a fixed empty cell in the middle acting as the 20-unit gutter
        // between the two sections.
        var grid = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 16) };
        grid.Columns.Add(new TableColumn { Width = new GridLength((usable - 20) / 2) });
        grid.Columns.Add(new TableColumn { Width = new GridLength(20) });
        grid.Columns.Add(new TableColumn { Width = new GridLength((usable - 20) / 2) });
        var row = new TableRow();
        row.Cells.Add(new TableCell(left));
        row.Cells.Add(new TableCell());
        row.Cells.Add(new TableCell(right));
        var group = new TableRowGroup();
        group.Rows.Add(row);
        grid.RowGroups.Add(group);
        return grid;
    }

    /// <summary>Título + duas colunas (rótulo / valor) em largura fixa.</summary>
    private static Section BuildSection(double width, string title, IEnumerable<(string Label, string Value, bool Bold, Brush? Color)> rows)
    {
        var section = new Section();
        section.Blocks.Add(new Paragraph(new Run(title)) { FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });

        // O valor em largura fixa mantém todos os números na mesma coluna.
        var table = new Table { CellSpacing = 0 };
        // On a narrow roll, with a column under 180, both columns shrink in the same 80:100
        // proportion so together they still fit the section width. Otherwise the value column
        // stays at 100 so that amounts line up from row to row.
        var valueWidth = Math.Min(100, width * 100 / 180);
        table.Columns.Add(new TableColumn { Width = new GridLength(width - valueWidth) });
        table.Columns.Add(new TableColumn { Width = new GridLength(valueWidth) });

        var group = new TableRowGroup();
        foreach (var (label, value, bold, color) in rows)
        {
            var row = new TableRow();
            // The label cell drops the verdict colours (red, green, amber) so only the value turns
            // coloured; any other brush, such as Muted, tints the whole row. The check is by
            // reference, so a new brush with the same colour would tint the label too.
            row.Cells.Add(Cell(label, right: false, bold, color is null || ReferenceEquals(color, Red) || ReferenceEquals(color, Green) || ReferenceEquals(color, Amber) ? null : color));
            row.Cells.Add(Cell(value, right: true, bold, color));
            group.Rows.Add(row);
        }
        table.RowGroups.Add(group);
        section.Blocks.Add(table);
        return section;
    }

    private static TableCell Cell(string text, bool right, bool bold, Brush? brush)
    {
        var paragraph = new Paragraph(new Run(text)) { Margin = new Thickness(0) };
        if (brush is not null)
            paragraph.Foreground = brush;

        return new TableCell(paragraph)
        {
            Padding = new Thickness(4, 3, 4, 3),
            TextAlignment = right ? TextAlignment.Right : TextAlignment.Left,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            BorderBrush = Line,
            BorderThickness = new Thickness(0, 0, 0, 0.5),
        };
    }

    /// <summary>Falta na gaveta é vermelho, sobra é âmbar, bateu é verde.</summary>
    private static Brush DiffBrush(decimal diff) => diff == 0 ? Green : diff < 0 ? Red : Amber;

    /// <summary>
    /// Every amount is formatted as pt-BR currency, whatever the machine's culture is, so thermal
    /// and A4 output come out identical.
    /// </summary>
    private static string Money(decimal value) => value.ToString("C", PtBr);
}
