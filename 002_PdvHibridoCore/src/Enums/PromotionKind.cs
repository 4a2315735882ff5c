namespace PdvHibrido.Core.Enums;

/// <summary>Como calcula: % de desconto; valor fixo total; ou valor a deduzir.</summary>
public enum PromotionKind
{
    /// <summary>
    /// Example on a 10.00 item: PercentOff 20 gives 8.00, FixedPrice 7 gives 7.00, AmountOff 3
    /// gives 7.00.
    /// </summary>
    PercentOff,
    FixedPrice,
    AmountOff,
}
