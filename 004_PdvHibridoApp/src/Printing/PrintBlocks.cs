/*
 * Shared WPF FlowDocument building blocks for printed pages: a single-column document factory, a
 * title, label/value and supplier-style side-by-side panels, an item grid, a right-hand totals
 * table and two signature lines, plus pt-BR number formatting. Callers create a document with
 * NewDocument, then append the Block objects these methods return in reading order. ItemsTable and
 * Totals build their cells through Cell, so every grid cell gets the same padding and hairline
 * bottom border. The three brushes are static and are shared by every document that uses them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace PdvHibrido.App.Printing;

/// <summary>
/// Peças compartilhadas pelos documentos impressos — paleta fria e faixas suaves.
/// </summary>
internal static class PrintBlocks
{
    /// <summary>
    /// Used for both Qty and Money, so output uses a comma decimal separator and a dot thousands
    /// separator whatever the machine culture is.
    /// </summary>
    internal static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    internal static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(108, 117, 125));
    internal static readonly Brush HeaderBg = new SolidColorBrush(Color.FromRgb(241, 243, 245));
    internal static readonly Brush Line = new SolidColorBrush(Color.FromRgb(233, 236, 239));

    /// <summary>
    /// Setting ColumnWidth to the full page width makes the FlowDocument lay out as one column
    /// instead of splitting the page into several narrow columns.
    /// </summary>
    internal static FlowDocument NewDocument(Size page, Thickness padding) => new()
    {
        FontFamily = new FontFamily("Segoe UI"),
        FontSize = 10,
        PageWidth = page.Width,
        PageHeight = page.Height,
        PagePadding = padding,
        ColumnWidth = page.Width
    };

    /// <summary>Título do documento, com um selo (ex.: "CANCELADO") quando cabe.</summary>
    internal static Paragraph Heading(string title, string? badge = null)
    {
        var heading = new Paragraph { Margin = new Thickness(0, 0, 0, 12) };
        heading.Inlines.Add(new Run(title) { FontSize = 16, FontWeight = FontWeights.SemiBold });
        // The badge is optional and is appended to the same line after three spaces, smaller and
        // in red. With a null badge only the title is shown.
        if (badge is not null)
            heading.Inlines.Add(new Run("   " + badge) { FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Brushes.Firebrick });
        return heading;
    }

    /// <summary>Bloco de informações (par rótulo/valor) alinhado à direita, para pôr na coluna ao lado de um texto longo.</summary>
    internal static Section InfoBlock(params IEnumerable<(string Label, string Value)> info)
    {
        var section = new Section();
        foreach (var (label, value) in info)
        {
            // Each pair gets its own right-aligned paragraph, so labels and values do not line up
            // as columns. An empty sequence returns an empty Section.
            var paragraph = new Paragraph { TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 0, 0, 2) };
            paragraph.Inlines.Add(new Run(label + ": ") { Foreground = Muted });
            paragraph.Inlines.Add(new Run(value) { FontWeight = FontWeights.SemiBold });
            section.Blocks.Add(paragraph);
        }
        return section;
    }

    /// <summary>Duas colunas sem borda — o texto longo à esquerda, as informações à direita, alinhados pelo topo.</summary>
    internal static Table SideBySide(double usable, Section left, Section right)
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 14) };
        // Fixed 60/40 split of the usable width. For example, usable 700 gives 420 for the shaded
        // left panel and 280 for the info panel.
        table.Columns.Add(new TableColumn { Width = new GridLength(usable * 0.6) });
        table.Columns.Add(new TableColumn { Width = new GridLength(usable * 0.4) });
        var group = new TableRowGroup();
        var row = new TableRow();
        row.Cells.Add(new TableCell(left) { Background = HeaderBg, Padding = new Thickness(10, 8, 10, 8) });
        row.Cells.Add(new TableCell(right) { Padding = new Thickness(10, 8, 10, 8) });
        group.Rows.Add(row);
        table.RowGroups.Add(group);
        return table;
    }

    /// <summary>
    /// headers and each row are indexed against the same column positions, so they are expected to
    /// match widths in count. Cells at index rightFrom and beyond are right-aligned, which is how
    /// numeric columns are chosen.
    /// </summary>
    internal static Table ItemsTable(string[] headers, double[] widths, IEnumerable<string[]> rows, int rightFrom)
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 6) };
        foreach (var width in widths)
            table.Columns.Add(new TableColumn { Width = new GridLength(Math.Max(30, width)) });

        var header = new TableRowGroup();
        // The header sits in its own row group ahead of the data group and is shaded and
        // semi-bold.
        var headerRow = new TableRow { Background = HeaderBg };
        for (var i = 0; i < headers.Length; i++)
            headerRow.Cells.Add(Cell(headers[i], i >= rightFrom, bold: true));
        header.Rows.Add(headerRow);
        table.RowGroups.Add(header);

        var group = new TableRowGroup();
        foreach (var row in rows)
        {
            var tr = new TableRow();
            for (var i = 0; i < row.Length; i++)
                tr.Cells.Add(Cell(row[i], i >= rightFrom, bold: false));
            group.Rows.Add(tr);
        }
        table.RowGroups.Add(group);
        return table;
    }

    /// <summary>Bloco de totais alinhado à direita.</summary>
    internal static Table Totals(double usable, params IEnumerable<(string Label, string Value, bool Strong)> totals)
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 4, 0, 0) };
        // The three widths add up to usable. The empty first column pushes the 150-wide label and
        // the 110-wide value against the right margin.
        table.Columns.Add(new TableColumn { Width = new GridLength(usable - 260) });
        table.Columns.Add(new TableColumn { Width = new GridLength(150) });
        table.Columns.Add(new TableColumn { Width = new GridLength(110) });
        var group = new TableRowGroup();
        foreach (var (label, value, strong) in totals)
        {
            var row = new TableRow();
            row.Cells.Add(new TableCell());
            var left = Cell(label, right: true, bold: strong);
            var right = Cell(value, right: true, bold: strong);
            // Strong rows, such as the grand total, are bold and enlarged from the document's 10
            // to 12.
            if (strong) { left.FontSize = right.FontSize = 12; }
            row.Cells.Add(left);
            row.Cells.Add(right);
            group.Rows.Add(row);
        }
        table.RowGroups.Add(group);
        return table;
    }

    internal static Table Signatures(string left, string right)
    {
        // The 56 top margin leaves blank space to sign. CellSpacing separates the two equal
        // auto-width columns.
        var table = new Table { CellSpacing = 24, Margin = new Thickness(0, 56, 0, 0) };
        table.Columns.Add(new TableColumn());
        table.Columns.Add(new TableColumn());
        var group = new TableRowGroup();
        var row = new TableRow();
        foreach (var label in new[] { left, right })
        {
            var paragraph = new Paragraph(new Run(label)) { TextAlignment = TextAlignment.Center, Foreground = Muted };
            // The signature line is drawn only as the cell's top border, with the caption centered
            // beneath it.
            row.Cells.Add(new TableCell(paragraph)
            {
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(0, 0.75, 0, 0),
                Padding = new Thickness(0, 4, 0, 0)
            });
        }
        group.Rows.Add(row);
        table.RowGroups.Add(group);
        return table;
    }

    internal static TableCell Cell(string text, bool right, bool bold)
    {
        var paragraph = new Paragraph(new Run(text)) { Margin = new Thickness(0) };
        return new TableCell(paragraph)
        {
            Padding = new Thickness(4, 3, 4, 3),
            TextAlignment = right ? TextAlignment.Right : TextAlignment.Left,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            BorderBrush = Line,
            BorderThickness = new Thickness(0, 0, 0, 0.5)
        };
    }

    /// <summary>
    /// Trailing zeros are dropped and at most three decimals are kept. For example, 3 gives "3",
    /// 2.5 gives "2,5" and 1.23456 rounds to "1,235".
    /// </summary>
    internal static string Qty(decimal value) => value.ToString("0.###", PtBr);
    /// <summary>
    /// The currency format follows pt-BR. For example, 1234.5 gives "R$ 1.234,50".
    /// </summary>
    internal static string Money(decimal value) => value.ToString("C", PtBr);
}
