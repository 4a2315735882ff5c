using System.Linq;
using PdvHibrido.Core.Entities;

namespace PdvHibrido.Core.Printing;

/// <summary>Toggles and the label's physical sheet geometry.</summary>
public sealed class ShelfLabelSettings
{
    /// <summary>Width of each label on the sheet, in millimetres.</summary>
    public double LabelWidthMm { get; set; } = 90;

    /// <summary>Height of each label on the sheet, in millimetres.</summary>
    public double LabelHeightMm { get; set; } = 40;

    /// <summary>How many labels fit across the sheet.</summary>
    public int Columns { get; set; } = 2;

    /// <summary>Horizontal gutter between labels, in millimetres.</summary>
    public double GapMm { get; set; } = 2;

    /// <summary>Margin between a printable sticker sheet edge and the label.</summary>
    public double PageMarginMm { get; set; } = 8;

    /// <summary>Physical sheet width. A4's 210mm is used for sticker sheets.</summary>
    public double PageWidthMm { get; set; } = 210;

    /// <summary>Physical sheet height. A4's 297mm is used for sticker sheets.</summary>
    public double PageHeightMm { get; set; } = 297;

    /// <summary>Print one label per page.</summary>
    public bool SinglePerPage { get; set; }

    public bool ShowStoreName { get; set; } = true;
    public bool ShowCode { get; set; } = true;
    public bool ShowUnit { get; set; } = true;
    public bool ShowBarcode { get; set; } = true;

    public double StoreFontPt { get; set; } = 8;
    public double NameFontPt { get; set; } = 11;
    public double PriceFontPt { get; set; } = 22;
    public string? PrinterName { get; set; }

    /// <summary>
    /// Returns a clamped copy and leaves this instance unchanged; the page limits are applied first
    /// because the label limits depend on them.
    /// </summary>
    public ShelfLabelSettings Normalized()
    {
        var normalized = (ShelfLabelSettings)MemberwiseClone();
        normalized.PageWidthMm = Math.Clamp(normalized.PageWidthMm, 40, 297);
        normalized.PageHeightMm = Math.Clamp(normalized.PageHeightMm, 30, 420);
        normalized.PageMarginMm = Math.Clamp(normalized.PageMarginMm, 0, 25);
        normalized.GapMm = Math.Clamp(normalized.GapMm, 0, 15);
        // With one label per page the full sheet is usable; otherwise the margins are removed, but
        // never below the 25 mm minimum label width.
        double availablePageWidthMm = normalized.SinglePerPage
            ? normalized.PageWidthMm
            : Math.Max(25, normalized.PageWidthMm - 2 * normalized.PageMarginMm);
        double availablePageHeightMm = normalized.SinglePerPage
            ? normalized.PageHeightMm
            : Math.Max(15, normalized.PageHeightMm - 2 * normalized.PageMarginMm);
        // If the sheet leaves less than 25 mm, the maximum is 25 and the label is held at 25.
        normalized.LabelWidthMm = Math.Clamp(
            normalized.LabelWidthMm, 25, availablePageWidthMm);
        normalized.LabelHeightMm = Math.Clamp(
            normalized.LabelHeightMm, 15, availablePageHeightMm);
        // Usable width is never less than one label, so at least one column always fits.
        double usableWidth = Math.Max(
            normalized.LabelWidthMm,
            normalized.PageWidthMm - 2 * normalized.PageMarginMm);
        // n labels need n widths plus n-1 gaps, hence adding one gap to each side, e.g.
        // (194+2)/(90+2) gives 2 columns.
        int maxColumns = Math.Max(1, (int)Math.Floor(
            (usableWidth + normalized.GapMm) /
            (normalized.LabelWidthMm + normalized.GapMm)));
        // Columns are capped at 6 and at what physically fits on the sheet.
        normalized.Columns = Math.Clamp(
            normalized.Columns, 1, Math.Min(6, maxColumns));
        normalized.StoreFontPt = Math.Clamp(normalized.StoreFontPt, 6, 16);
        normalized.NameFontPt = Math.Clamp(normalized.NameFontPt, 7, 28);
        normalized.PriceFontPt = Math.Clamp(normalized.PriceFontPt, 10, 48);
        normalized.PrinterName = string.IsNullOrWhiteSpace(normalized.PrinterName)
            ? null : normalized.PrinterName.Trim();
        return normalized;
    }
}
