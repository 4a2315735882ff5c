namespace PdvHibrido.Core.Printing;

/// <summary>One printable line of a receipt. The whole model is plain data - a QR code travels as its payload text.</summary>
public sealed record ReceiptLine(
    string Text,
    ReceiptAlign Align = ReceiptAlign.Left,
    bool Bold = false,
    bool Large = false,
    string? QrCode = null);
