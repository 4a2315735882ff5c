/*
 * Turns a report table, given as column definitions plus the rows currently on screen, into a
 * semicolon CSV, a hand-built XLSX package or a print preview. Each row carries Cells, the
 * formatted text, and Values, the raw objects. The CSV uses only the text, while XLSX numeric
 * cells and the preview totals read Values. WriteXlsx builds the worksheet XML with AppendRow,
 * ColumnName and SheetName, then zips five fixed parts. Preview passes ReportPreviewWindow a
 * callback that builds the FlowDocument for the page size and padding it is given.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using PdvHibrido.App.Printing;

namespace PdvHibrido.App.Views.Reports;

/// <summary>
/// Saídas de uma tabela de relatório: CSV (ponto e vírgula, como o Excel em português abre),
/// planilha XLSX (escrita à mão: um pacote zip mínimo com uma planilha) e a visualização A4.
/// Todas recebem as linhas já filtradas e ordenadas da tela.
/// </summary>
public static class ReportExporter
{
    /// <summary>
    /// Writes a header line and then one line per row, joining whatever cells each row has, without
    /// padding short rows.
    /// </summary>
    public static void WriteCsv(string path, ReportTableData data, IReadOnlyList<ReportRowView> rows)
    {
        var csv = new StringBuilder();
        csv.AppendLine(string.Join(";", data.Columns.Select(c => CsvField(c.Header))));
        foreach (var row in rows)
            csv.AppendLine(string.Join(";", row.Cells.Select(CsvField)));
        // The BOM makes Excel read the file as UTF-8, keeping the accents.
        File.WriteAllText(path, csv.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
    }

    /// <summary>
    /// Quotes a field only when it contains a semicolon, a quote or a line break, and doubles inner
    /// quotes: a"b;c becomes "a""b;c". Commas need no quoting with this separator.
    /// </summary>
    private static string CsvField(string value) =>
        value.IndexOfAny([';', '"', '\n', '\r']) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;

    /// <summary>Numeric columns go out as numbers, so the sheet can sum them; everything else as the text shown on screen.</summary>
    public static void WriteXlsx(string path, ReportTableData data, IReadOnlyList<ReportRowView> rows)
    {
        var sheet = new StringBuilder();
        sheet.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>")
             .Append("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
        // Row 1 is the header. The empty values array sends every cell down the text branch, so
        // numeric columns get their header as text too.
        AppendRow(sheet, 1, [], data.Columns, data.Columns.Select(c => c.Header).ToArray());
        // Data rows start at 2 and follow the screen order.
        var number = 2;
        foreach (var row in rows)
            AppendRow(sheet, number++, row.Values, data.Columns, row.Cells);
        sheet.Append("</sheetData></worksheet>");

        // The cleaned title is XML-escaped because it goes inside an attribute of workbook.xml;
        // Escape also turns quotes into entities.
        var sheetName = SecurityElement.Escape(SheetName(data.Title));
        // Holds the content types, the package relationship to the workbook, the workbook with one
        // sheet, its relationship to sheet1.xml, and the sheet. The rId1 ids and paths must agree
        // across parts. Text cells are inline strings, so no shared-strings part is needed.
        var parts = new Dictionary<string, string>
        {
            ["[Content_Types].xml"] =
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
                "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
                "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>" +
                "</Types>",
            ["_rels/.rels"] =
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/>" +
                "</Relationships>",
            ["xl/workbook.xml"] =
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">" +
                $"<sheets><sheet name=\"{sheetName}\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>",
            ["xl/_rels/workbook.xml.rels"] =
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/>" +
                "</Relationships>",
            ["xl/worksheets/sheet1.xml"] = sheet.ToString(),
        };

        // FileMode.Create overwrites an existing file. The zip is disposed before the stream,
        // writing its central directory first.
        using var file = new FileStream(path, FileMode.Create, FileAccess.Write);
        using var zip = new ZipArchive(file, ZipArchiveMode.Create);
        foreach (var (name, content) in parts)
        {
            // Entries are UTF-8 without BOM. Disposing the writer closes the entry before the next
            // one is created, as a ZipArchive in Create mode allows only one open entry at a time.
            using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
            writer.Write(content);
        }
    }

    /// <summary>
    /// Writes one cell per column. A cell is numeric only when its column is IsNumeric and the
    /// value is a boxed decimal, double, int or long; null, text or a missing value falls back to
    /// the displayed text.
    /// </summary>
    private static void AppendRow(StringBuilder sheet, int number, object?[] values, IReadOnlyList<ReportColumn> columns, string[] cells)
    {
        sheet.Append("<row r=\"").Append(number).Append("\">");
        for (var i = 0; i < columns.Count; i++)
        {
            // For example, column index 2 in row 5 gives the reference C5.
            var reference = ColumnName(i) + number.ToString(CultureInfo.InvariantCulture);
            var value = i < values.Length ? values[i] : null;
            if (columns[i].IsNumeric && value is decimal or double or int or long)
            {
                // Invariant formatting keeps a dot as the decimal separator, for example 1234.5
                // and never 1234,5, as the sheet XML requires.
                var raw = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                // Percent cells hold 12.5 for 12.5%, as on screen.
                sheet.Append($"<c r=\"{reference}\"><v>{raw.ToString(CultureInfo.InvariantCulture)}</v></c>");
            }
            else
            {
                var text = cells[i];
                // xml:space="preserve" keeps leading and trailing spaces, and Escape covers &, <,
                // >, quotes and apostrophes.
                sheet.Append($"<c r=\"{reference}\" t=\"inlineStr\"><is><t xml:space=\"preserve\">{SecurityElement.Escape(text)}</t></is></c>");
            }
        }
        sheet.Append("</row>");
    }

    /// <summary>0 → A, 25 → Z, 26 → AA.</summary>
    private static string ColumnName(int index)
    {
        // Bijective base 26 with n counting from 1. For index 27, n is 28 and (27 % 26) gives 'B';
        // then n becomes 27 / 26 = 1, which gives 'A', so the result is "AB".
        var name = string.Empty;
        for (var n = index + 1; n > 0; n = (n - 1) / 26)
            name = (char)('A' + (n - 1) % 26) + name;
        return name;
    }

    /// <summary>Excel accepts at most 31 characters and none of : \ / ? * [ ].</summary>
    private static string SheetName(string title)
    {
        // Removes the forbidden characters and trims. A blank result becomes "Relatório", and
        // anything longer than the limit is cut to its first 31 characters.
        var name = new string(title.Where(c => ":\\/?*[]".IndexOf(c) < 0).ToArray()).Trim();
        if (name.Length == 0) name = "Relatório";
        return name.Length > 31 ? name[..31] : name;
    }

    /// <summary>Abre a visualização A4 em paisagem: indicadores, a tabela e os totais das colunas que somam.</summary>
    public static void Preview(FrameworkElement owner, ReportTableData data, IReadOnlyList<ReportRowView> rows, IReadOnlyList<ReportMetric> metrics)
    {
        // The callback gets the page size and padding and must return a freshly built document.
        ReportPreviewWindow.ShowDocument(owner, data.Title, data.FilterDescription, (page, padding) =>
        {
            var document = PrintBlocks.NewDocument(page, padding);
            // This is the width left between the side paddings, and the column widths below share
            // it.
            var usable = page.Width - padding.Left - padding.Right;
            document.Blocks.Add(PrintBlocks.Heading(data.Title));

            // The metrics line appears only when there are metrics: each label is muted and each
            // value semibold, followed by four spaces before the next pair.
            if (metrics.Count > 0)
            {
                var paragraph = new Paragraph { Margin = new Thickness(0, 0, 0, 10) };
                foreach (var metric in metrics)
                {
                    paragraph.Inlines.Add(new Run(metric.Label + ": ") { Foreground = PrintBlocks.Muted });
                    paragraph.Inlines.Add(new Run(metric.Value + "    ") { FontWeight = FontWeights.SemiBold });
                }
                document.Blocks.Add(paragraph);
            }

            var columns = data.Columns;
            // Widths are proportional to Weight. With 1000 usable and weights 2, 1 and 1, the
            // columns get 500, 250 and 250. The 30 minimum can push the sum past the usable width,
            // and Max(0.1) prevents division by zero when all weights are 0.
            var totalWeight = Math.Max(0.1, columns.Sum(c => c.Weight));
            var table = new Table { CellSpacing = 0 };
            foreach (var column in columns)
                table.Columns.Add(new TableColumn { Width = new GridLength(Math.Max(30, usable * column.Weight / totalWeight)) });

            // The header row sits in its own row group, separate from the data and totals.
            var header = new TableRow { Background = PrintBlocks.HeaderBg };
            foreach (var column in columns)
                header.Cells.Add(PrintBlocks.Cell(column.Header, column.IsNumeric, bold: true));
            var headerGroup = new TableRowGroup();
            headerGroup.Rows.Add(header);
            table.RowGroups.Add(headerGroup);

            var body = new TableRowGroup();
            foreach (var row in rows)
            {
                var tr = new TableRow();
                // Rows with fewer cells than columns are padded with empty cells.
                for (var i = 0; i < columns.Count; i++)
                    tr.Cells.Add(PrintBlocks.Cell(i < row.Cells.Length ? row.Cells[i] : string.Empty, columns[i].IsNumeric, bold: false));
                body.Rows.Add(tr);
            }
            // The totals row is added only when at least one column is marked Total.
            if (columns.Any(c => c.Total))
            {
                var totals = new TableRow();
                for (var i = 0; i < columns.Count; i++)
                {
                    // The first cell reads "Total" unless the first column is itself totaled, in
                    // which case its sum replaces the word.
                    var text = i == 0 ? "Total" : string.Empty;
                    if (columns[i].Total)
                        text = columns[i].Format(rows.Sum(r => i < r.Values.Length && r.Values[i] is decimal or double or int or long
                            ? Convert.ToDecimal(r.Values[i], CultureInfo.InvariantCulture) : 0m));
                    totals.Cells.Add(PrintBlocks.Cell(text, columns[i].IsNumeric, bold: true));
                }
                body.Rows.Add(totals);
            }
            table.RowGroups.Add(body);
            document.Blocks.Add(table);
            return document;
        });
    }
}
