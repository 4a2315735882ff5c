/*
 * Converts stock movement types to display labels and to stored text codes, and parses stored
 * codes back into the enum. The stored codes mix English and Portuguese words, and each listed
 * value round-trips through ToStorage and FromStorage. FromStorage also accepts a second spelling
 * of cancellation and falls back to Entry instead of failing.
 */
namespace PdvHibrido.Core.Enums;

public static class StockMovementTypeLabels
{
    public static string ToDisplay(StockMovementType type)
    {
        return type switch
        {
            StockMovementType.Entry => "Entrada",
            StockMovementType.PurchaseEntry => "Entrada compra",
            StockMovementType.ManualAdjustment => "Ajuste",
            StockMovementType.Sale => "Venda",
            StockMovementType.Cancellation => "Cancelamento",
            StockMovementType.Loss => "Perda/quebra",
            StockMovementType.InternalUse => "Consumo interno",
            StockMovementType.ProductionIn => "Produção (entrada)",
            StockMovementType.ProductionOut => "Produção (baixa)",
            StockMovementType.Return => "Devolução",
            _ => type.ToString(),
        };
    }

    /// <summary>
    /// Unlisted values fall back to the uppercased enum name, which FromStorage can still read back
    /// through its Enum.TryParse branch.
    /// </summary>
    public static string ToStorage(StockMovementType type)
    {
        return type switch
        {
            StockMovementType.Entry => "ENTRY",
            StockMovementType.PurchaseEntry => "ENTRADA_COMPRA",
            StockMovementType.ManualAdjustment => "MANUAL_ADJUSTMENT",
            StockMovementType.Sale => "SALE",
            StockMovementType.Cancellation => "CANCELATION",
            StockMovementType.Loss => "LOSS",
            StockMovementType.InternalUse => "INTERNAL_USE",
            StockMovementType.ProductionIn => "PRODUCTION_IN",
            StockMovementType.ProductionOut => "PRODUCTION_OUT",
            StockMovementType.Return => "RETURN",
            _ => type.ToString().ToUpperInvariant(),
        };
    }

    /// <summary>
    /// value must not be null, because Trim is called on it directly.
    /// </summary>
    public static StockMovementType FromStorage(string value)
    {
        // Trimming and uppercasing lets text such as " sale " or "Sale" match the SALE case.
        var normalized = value.Trim().ToUpperInvariant();
        return normalized switch
        {
            "ENTRY" => StockMovementType.Entry,
            "ENTRADA_COMPRA" => StockMovementType.PurchaseEntry,
            "MANUAL_ADJUSTMENT" => StockMovementType.ManualAdjustment,
            "SALE" => StockMovementType.Sale,
            "CANCELATION" or "CANCELLATION" => StockMovementType.Cancellation,
            "LOSS" => StockMovementType.Loss,
            "INTERNAL_USE" => StockMovementType.InternalUse,
            "PRODUCTION_IN" => StockMovementType.ProductionIn,
            "PRODUCTION_OUT" => StockMovementType.ProductionOut,
            "RETURN" => StockMovementType.Return,
            _ => Enum.TryParse<StockMovementType>(value, true, out var parsed)
                ? parsed
                : StockMovementType.Entry,
        };
    }
}
