namespace PdvHibrido.Core.Printing;

/// <summary>Horizontal alignment of a receipt line inside the column area.</summary>
public enum ReceiptAlign
{
    Left,
    /// <summary>
    /// Center is relative to the column area, not the physical paper edge.
    /// </summary>
    Center
}

/// <summary>One printable line of a receipt. The whole model is plain data - a QR code travels as its payload text.</summary>
public sealed record ReceiptLine(
    string Text,
    ReceiptAlign Align = ReceiptAlign.Left,
    bool Bold = false,
    bool Large = false,
    string? QrCode = null);
