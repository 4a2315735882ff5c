/*
 * Form data for creating or editing a category, active by default.
 */
namespace PdvHibrido.Core.Catalog;

public sealed class CategoryInput
{
    public string Name { get; set; } = string.Empty;

    public bool Active { get; set; } = true;
}
