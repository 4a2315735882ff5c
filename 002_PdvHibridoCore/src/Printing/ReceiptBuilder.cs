/*
 * Turns a sale snapshot and print settings into an ordered list of receipt lines, each carrying
 * its text, alignment and bold/large flags. Build walks the receipt top to bottom: company header,
 * sale identification, items, totals, payments, the non-fiscal legend, footer and feed lines. It
 * lays every line out with the column helpers and Wrap, measured against the normalized column
 * count. ToPlainText turns that same list back into text for the Pré-venda print, so it must be
 * given the same column width that Build used.
 */
using System.Linq;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Printing;

/// <summary>
/// Portable PT-BR thermal receipt builder.
///
/// The on-screen preview and the printer both consume the SAME
/// sequence of <see cref="ReceiptLine"/>s, so what the operator sees is what
/// comes off the printer.
/// </summary>
public static class ReceiptBuilder
{
    /// <summary>
    /// Legend printed on every non-fiscal cupom, uppercase and without accents,
    /// so it is the same across the on-screen preview, the printer and the
    /// plain-text output.
    /// </summary>
    public const string NotFiscalNotice = "NAO E DOCUMENTO FISCAL";

    /// <summary>
    /// Fixed culture for uppercasing, dates, money and quantities, so output such as "1.234,50"
    /// does not depend on the machine's culture.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr =
        System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    public static IReadOnlyList<ReceiptLine> Build(ReceiptData data, ReceiptSettings settings)
    {
        // Only the normalized copy is read below, and its Columns value is the width every helper
        // lays lines out against.
        var s = settings.Normalized();
        int cols = s.Columns;
        var lines = new List<ReceiptLine>();

        // ---- Header -------------------------------------------------------
        string header = string.IsNullOrWhiteSpace(data.TradeName) ? data.LegalName : data.TradeName;
        if (s.ShowTradeName)
        {
            // Large lines are wrapped at half width by AddCentered; a null or blank header is
            // passed through and skipped there.
            AddCentered(lines, header?.ToUpper(PtBr)!, bold: true, large: true, cols);
        }
        if (s.ShowLegalName)
        {
            // The legal name is skipped only when the trade name was printed and matches it
            // ignoring case; this includes a blank trade name, because header then falls back to
            // LegalName.
            if (!s.ShowTradeName || !string.Equals(data.LegalName, header,
                                                   StringComparison.OrdinalIgnoreCase))
            {
                AddCentered(lines, data.LegalName, cols: cols);
            }
        }
        if (s.ShowDocument && !string.IsNullOrWhiteSpace(data.Document))
        {
            // Exactly 11 digits is labelled CPF; any other digit count, including malformed
            // values, gets the CNPJ label.
            string kind = DigitsOnly(data.Document).Length == 11 ? "CPF: " : "CNPJ: ";
            AddCentered(lines, kind + FormatDocument(data.Document), cols: cols);
        }
        if (s.ShowAddress)
        {
            // Address may be null; AddCentered returns without adding anything for null or
            // whitespace.
            AddCentered(lines, data.Address!, cols: cols);
        }
        if (s.ShowPhone && !string.IsNullOrWhiteSpace(data.Phone))
        {
            AddCentered(lines, $"Tel: {data.Phone}", cols: cols);
        }
        foreach (var l in SplitLines(s.HeaderText))
        {
            AddCentered(lines, l, cols: cols);
        }

        // ---- Document identifier ------------------------------------------
        AddRule(lines, cols);
        // Reprints print the "2a VIA" title instead of the plain one.
        AddCentered(lines,
                    data.Reprint ? "CUPOM NAO FISCAL - 2a VIA" : "CUPOM NAO FISCAL",
                    bold: true,
                    cols: cols);
        // Sale number on the left, the sale date and time on the right of one line, cut on the
        // left if they do not fit.
        AddLine(lines,
                "Venda " + data.SaleNumber,
                data.SoldAt.ToString("dd/MM/yyyy HH:mm", PtBr),
                cols);
        if (s.ShowSeller && !string.IsNullOrWhiteSpace(data.SellerName))
        {
            AddText(lines, "Operador: " + data.SellerName, cols: cols);
        }

        if (s.ShowCustomer && !string.IsNullOrWhiteSpace(data.CustomerName))
        {
            AddText(lines, "Cliente: " + data.CustomerName, cols: cols);
            if (!string.IsNullOrWhiteSpace(data.CustomerDocument))
            {
                // The customer document is printed only under a printed customer name, and it
                // carries the same label whether it holds a CPF or a CNPJ.
                AddText(lines, "CPF/CNPJ: " + FormatDocument(data.CustomerDocument), cols: cols);
            }
        }

        AddRule(lines, cols);

        // ---- Items --------------------------------------------------------
        AddLine(lines,
                s.ShowItemCode ? "ITEM CODIGO DESCRICAO" : "ITEM DESCRICAO",
                "", cols);
        AddLine(lines,
                s.ShowUnitPrice ? "     QTD x VL.UNIT" : "     QTD",
                "TOTAL", cols);
        AddRule(lines, cols);

        int item = 0;
        foreach (var it in data.Items)
        {
            item++;
            // The running number is zero-padded to three digits, so the first item starts with
            // "001"; the code is inserted only when enabled and not blank.
            string desc = $"{item:D3} " + (s.ShowItemCode && !string.IsNullOrWhiteSpace(it.Code) ? it.Code + " " : string.Empty) + it.Description;
            // The description wraps over as many lines as it needs; the quantity and total go on
            // one line below it.
            foreach (var wl in Wrap(desc, cols))
            {
                lines.Add(new ReceiptLine(wl, ReceiptAlign.Left));
            }
            string qty = FormatQuantity(it.Quantity, it.Unit);
            string info = s.ShowUnitPrice
                ? $"     {qty} x " + Money(it.UnitPrice)
                : $"     {qty}";
            // With unit prices on, the sample bread item becomes "     0,350 KG x 15,90" on the
            // left and "5,57" on the right.
            AddLine(lines, info, Money(it.Total), cols);
        }
        AddRule(lines, cols);
        // Counts item lines, not the sum of their quantities.
        AddLine(lines, $"Qtd. itens: {data.Items.Count}", "", cols);

        // ---- Totals -------------------------------------------------------
        if (data.Discount > 0m)
        {
            // Subtotal and discount appear only when there is a discount; otherwise TOTAL is the
            // only amount line.
            AddLine(lines, "Subtotal", Money(data.Subtotal), cols);
            AddLine(lines, "Desconto", "-" + Money(data.Discount), cols);
        }
        // Large text uses half the columns, so the big total needs at least 14 of them. At 42
        // columns, "TOTAL" plus "R$ 27,00" fill 21; at 24 columns only 12 are left, and the normal
        // bold line is printed instead.
        if (s.LargeTotal && cols / 2 >= 14)
        {
            lines.Add(new ReceiptLine(
                Columns("TOTAL", "R$ " + Money(data.Total), cols / 2),
                ReceiptAlign.Left, Bold: true, Large: true));
        }
        else
        {
            AddLine(lines, "TOTAL R$", Money(data.Total), cols, bold: true);
        }

        // ---- Payments -----------------------------------------------------
        if (data.Payments.Count > 0)
        {
            AddRule(lines, cols);
            AddLine(lines, "FORMA DE PAGAMENTO", "VALOR", cols);
            foreach (var p in data.Payments)
            {
                AddLine(lines, p.Name, Money(p.Amount), cols);
                if (s.ShowPaymentReference && !string.IsNullOrWhiteSpace(p.Reference))
                {
                    // The authorization reference goes indented under its payment when enabled and
                    // present.
                    AddText(lines, "  Autorizacao: " + p.Reference, cols: cols);
                }
            }
            // Change is printed only inside the payments block, so it is dropped when there are no
            // payments.
            if (data.Change > 0m)
            {
                AddLine(lines, "Troco", Money(data.Change), cols, bold: true);
            }
        }
        AddRule(lines, cols);
        AddCentered(lines, NotFiscalNotice, bold: true, cols: cols);

        // ---- Footer -------------------------------------------------------
        foreach (var l in SplitLines(s.FooterText))
        {
            AddCentered(lines, l, cols: cols);
        }

        // Blank lines at the end feed paper past the cutter or tear bar.
        for (int i = 0; i < s.FeedLines; i++)
        {
            lines.Add(new ReceiptLine(string.Empty, ReceiptAlign.Left));
        }

        return lines;
    }

    /// <summary>
    /// Null or whitespace text adds nothing; large text is wrapped at half the width.
    /// </summary>
    private static void AddCentered(List<ReceiptLine> lines, string text,
                                    bool bold = false, bool large = false, int cols = 42)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        foreach (var l in Wrap(text, large ? cols / 2 : cols))
        {
            lines.Add(new ReceiptLine(l, ReceiptAlign.Center, bold, large));
        }
    }

    /// <summary>
    /// Whitespace-only text adds nothing, because Wrap returns no lines for it.
    /// </summary>
    private static void AddText(List<ReceiptLine> lines, string text,
                                bool bold = false, int cols = 42)
    {
        foreach (var l in Wrap(text, cols))
        {
            lines.Add(new ReceiptLine(l, ReceiptAlign.Left, bold));
        }
    }

    /// <summary>
    /// Always exactly one line: long left text is cut rather than wrapped.
    /// </summary>
    private static void AddLine(List<ReceiptLine> lines, string left, string right,
                                int cols, bool bold = false)
    {
        lines.Add(new ReceiptLine(Columns(left, right, cols), ReceiptAlign.Left, bold));
    }

    private static void AddRule(List<ReceiptLine> lines, int cols)
    {
        lines.Add(new ReceiptLine(new string('-', cols), ReceiptAlign.Left));
    }

    /// <summary>Plain-text rendering used by the Pré-venda print.</summary>
    public static string ToPlainText(IEnumerable<ReceiptLine> lines, int columns)
    {
        return string.Join("\n", lines.Select(l =>
        {
            // Large lines are measured against half the width, matching how Build wrapped them.
            int w = l.Large ? columns / 2 : columns;
            string text = l.Align switch
            {
                ReceiptAlign.Center => l.Text.PadLeft((w + l.Text.Length) / 2),
                ReceiptAlign.Right => l.Text.PadLeft(w),
                _ => l.Text
            };
            // Drops trailing padding left by Columns and right-padded lines.
            return text.TrimEnd();
        }));
    }

    /// <summary>Brazilian money format with 2 decimals.</summary>
    public static string Money(decimal value) => value.ToString("N2", PtBr);

    /// <summary>
    /// Quantity as printed on the cupom: decimals are kept only when they are part
    /// of the real quantity.
    /// </summary>
    internal static string FormatQuantity(decimal quantity, string unit)
    {
        if (unit == "KG")
        {
            // Weighed items always show three decimals, e.g. 0.350 becomes "0,350 KG".
            return quantity.ToString("0.000", PtBr) + " KG";
        }
        // Whole quantities print without decimals ("2 UN"); fractional ones keep up to three
        // places, so 1.5 becomes "1,5 UN".
        string number = quantity == decimal.Truncate(quantity)
            ? quantity.ToString("0", PtBr)
            : quantity.ToString("0.###", PtBr);
        return $"{number} {unit}";
    }

    /// <summary>
    /// Left text and right text on one line of <paramref name="width"/> columns;
    /// the left text is cut when both don't fit.
    /// </summary>
    internal static string Columns(string left, string right, int width)
    {
        // Reserves one space between the parts when right is not empty. For width 42 and right
        // "27,47", 36 columns are left for the text on the left.
        int leftWidth = width - right.Length - (right.Length > 0 ? 1 : 0);
        if (leftWidth < 1)
        {
            // No room for left text: right is right-aligned, or cut to the width if it is longer
            // than the line.
            return right.Length <= width ? right.PadLeft(width) : right[..width];
        }
        string fitted = left.Length > leftWidth ? left[..leftWidth] : left;
        // Because fitted is at most leftWidth, padding to width minus right's length always leaves
        // the separating space.
        return fitted.PadRight(width - right.Length) + right;
    }

    /// <summary>Word-wrap that keeps every line within <paramref name="width"/>.</summary>
    internal static IReadOnlyList<string> Wrap(string text, int width)
    {
        // Widths of zero or less are treated as 1, so the chunking loop always advances.
        width = Math.Max(1, width);
        var output = new List<string>();
        foreach (var raw in SplitLines(text))
        {
            string current = string.Empty;
            // Splitting on spaces with empty entries removed folds runs of spaces into one.
            foreach (var word in raw.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                string w = word;
                // Words longer than the width are cut into width-sized chunks after the pending
                // line is flushed. At width 10, "ABCDEFGHIJKLM" gives "ABCDEFGHIJ", and "KLM"
                // starts the next line.
                while (w.Length > width)
                {
                    if (current.Length > 0)
                    {
                        output.Add(current);
                        current = string.Empty;
                    }
                    output.Add(w[..width]);
                    w = w[width..];
                }
                if (current.Length == 0)
                {
                    current = w;
                }
                else if (current.Length + 1 + w.Length <= width)
                {
                    current += " " + w;
                }
                else
                {
                    output.Add(current);
                    current = w;
                }
            }
            if (current.Length > 0)
            {
                output.Add(current);
            }
        }
        return output;
    }

    private static IEnumerable<string> SplitLines(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return Array.Empty<string>();
        }
        // CRLF is folded to LF, each line is trimmed, and empty lines are dropped.
        return text.Replace("\r\n", "\n").Split('\n')
                   .Select(l => l.Trim()).Where(l => l.Length > 0);
    }

    private static string DigitsOnly(string? value) =>
        new((value ?? string.Empty).Where(char.IsDigit).ToArray());

    private static string FormatDocument(string? value)
    {
        string d = DigitsOnly(value);
        // 11 digits get the CPF mask 000.000.000-00 and 14 digits the CNPJ mask
        // 00.000.000/0000-00; any other count prints the raw value trimmed.
        return d.Length switch
        {
            11 => $"{d[..3]}.{d[3..6]}.{d[6..9]}-{d[9..]}",
            14 => $"{d[..2]}.{d[2..5]}.{d[5..8]}/{d[8..12]}-{d[12..]}",
            _ => value?.Trim() ?? string.Empty
        };
    }
}
