/*
 * Entity for a product category with a name, a slug, an active flag that defaults to true,
 * timestamps, and its products.
 */
namespace PdvHibrido.Core.Entities;

public class Category
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Slug { get; set; } = string.Empty;

    public bool Active { get; set; } = true;

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;

    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;

    public ICollection<Product> Products { get; set; } = new List<Product>();
}
