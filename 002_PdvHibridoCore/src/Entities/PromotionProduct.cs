/*
 * Links one product to one promotion, with its own Id.
 */
namespace PdvHibrido.Core.Entities;

public class PromotionProduct
{
    public int Id { get; set; }

    public int PromotionId { get; set; }

    public int ProductId { get; set; }

    public Product? Product { get; set; }

    public Promotion? Promotion { get; set; }
}
