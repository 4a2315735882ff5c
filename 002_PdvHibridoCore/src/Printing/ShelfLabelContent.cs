/*
 * Holds the store, product name, codes, unit and price for one shelf label.
 */
namespace PdvHibrido.Core.Printing;

/// <summary>
/// Records compare by value, so labels with identical fields are equal.
/// </summary>
public sealed record ShelfLabelContent(
    string StoreName, string Name, string Code, string Barcode, string Unit, decimal Price);
