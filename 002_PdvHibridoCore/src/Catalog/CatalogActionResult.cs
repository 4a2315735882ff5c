/*
 * Success-or-failure result of a catalog operation, carrying the message to show.
 */
namespace PdvHibrido.Core.Catalog;

public sealed class CatalogActionResult
{
    public bool Success { get; init; }

    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// Called without an argument, the message defaults to a generic saved text.
    /// </summary>
    public static CatalogActionResult Ok(string message = "Salvo com sucesso.") =>
        new() { Success = true, Message = message };

    public static CatalogActionResult Fail(string message) =>
        new() { Success = false, Message = message };
}
