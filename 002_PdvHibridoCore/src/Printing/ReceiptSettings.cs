namespace PdvHibrido.Core.Printing;

/// <summary>Pre-print configuration of a receipt - the machine-side part of the fiscal-printing setting.</summary>
public sealed class ReceiptSettings
{
    public ReceiptPrintMode PrintMode { get; set; } = ReceiptPrintMode.Ask;

    /// <summary>Printer name of the system as reported by the OS (never the port/device flow).</summary>
    public string? PrinterName { get; set; }

    public int PaperWidthMm { get; set; } = 80;
    /// <summary>
    /// Columns should match PaperWidthMm: DefaultColumns gives 32 for paper up to 58 mm and 48 for
    /// anything wider.
    /// </summary>
    public int Columns { get; set; } = 48;
    public double MarginMm { get; set; } = 3;
    public int Copies { get; set; } = 1;
    public int FeedLines { get; set; } = 3;

    /// <summary>Store name in the header (trade name first).</summary>
    public bool ShowTradeName { get; set; } = true;
    public bool ShowLegalName { get; set; }
    public bool ShowDocument { get; set; } = true;
    public bool ShowAddress { get; set; } = true;
    public bool ShowPhone { get; set; } = true;

    public string HeaderText { get; set; } = string.Empty;

    /// <summary>Seller name on the receipt (context `Venda`, seller of the sale).</summary>
    public bool ShowSeller { get; set; } = true;

    /// <summary>Customer identification when the sale has one (context `Venda`).</summary>
    public bool ShowCustomer { get; set; } = true;

    /// <summary>Product internal code in front of the description (context `Venda`).</summary>
    public bool ShowItemCode { get; set; } = true;

    /// <summary>Unit price column on the (NFC-e) item lines.</summary>
    public bool ShowUnitPrice { get; set; } = true;

    public bool LargeTotal { get; set; } = true;

    /// <summary>Payment detail line (reference / authorization number).</summary>
    public bool ShowPaymentReference { get; set; } = true;

    /// <summary>Maximum amount of characters regarded useful for a custom header/footer block.</summary>
    public const int MaxTextLength = 400;

    public string FooterText { get; set; } = "Obrigado pela preferencia!\nVolte sempre.";

    /// <summary>Columns per line that fit in a paper width (Faixa A/B of the DANFE NFC-e).</summary>
    public static int DefaultColumns(int paperWidthMm) => paperWidthMm <= 58 ? 32 : 48;

    /// <summary>Default lateral margins (mm) per paper width.</summary>
    public static double DefaultMargin(int paperWidthMm) => paperWidthMm <= 58 ? 2 : 3;

    /// <summary>Returns a copy clamped to sane ranges - defensive, because it also reads a hand edited file.</summary>
    public ReceiptSettings Normalized()
    {
        // Properties are copied one by one (strings are immutable), so clamping never changes the
        // instance the caller holds.
        var n = (ReceiptSettings)MemberwiseClone();
        n.PaperWidthMm = Math.Clamp(n.PaperWidthMm, 40, 216);
        n.Columns = Math.Clamp(n.Columns, 24, 96);
        // Paper 30 mm or more wider than the margin limit keeps at least 30 mm printable. At 80 mm
        // the margin is capped at 25 mm; at 40 mm it is capped at 5 mm.
        n.MarginMm = Math.Clamp(n.MarginMm, 0, Math.Max(0, (n.PaperWidthMm - 30) / 2d));
        n.Copies = Math.Clamp(n.Copies, 1, 5);
        n.FeedLines = Math.Clamp(n.FeedLines, 0, 15);
        // A blank printer name becomes null so callers test one value. Other names are trimmed.
        n.PrinterName = string.IsNullOrWhiteSpace(n.PrinterName) ? null : n.PrinterName.Trim();
        n.HeaderText = Limit(n.HeaderText);
        n.FooterText = Limit(n.FooterText);
        return n;
    }

    /// <summary>
    /// Line endings are normalized before counting, so a CRLF counts as one character. Null becomes
    /// empty. Text over 400 characters is cut, not rejected.
    /// </summary>
    private static string Limit(string? text)
    {
        var value = (text ?? string.Empty).Replace("\r\n", "\n").Trim();
        // The cut can fall in the middle of a word or line.
        return value.Length <= MaxTextLength ? value : value[..MaxTextLength];
    }
}
