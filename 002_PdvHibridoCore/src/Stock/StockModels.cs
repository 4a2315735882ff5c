/*
 * Data carriers for stock operations. They cover inputs for entries, adjustments, and losses or
 * internal use with a reason id, plus a filter for listing movements. A result type pairs a
 * success flag and a message with an optional movement. Ok and Fail are the factories for results,
 * and Fail never attaches a movement.
 */
using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Stock;

public sealed class StockActionResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public Entities.StockMovement? Movement { get; init; }

    /// <summary>
    /// The movement is optional, so a successful result may carry none.
    /// </summary>
    public static StockActionResult Ok(string message, Entities.StockMovement? movement = null) =>
        new() { Success = true, Message = message, Movement = movement };

    public static StockActionResult Fail(string message) =>
        new() { Success = false, Message = message };
}

public sealed class StockEntryInput
{
    public int ProductId { get; set; }
    public decimal Quantity { get; set; }
    public string? Observation { get; set; }
}

public sealed class StockAdjustmentInput
{
    public int ProductId { get; set; }
    public decimal NewStock { get; set; }
    public string Observation { get; set; } = string.Empty;
}

public sealed class StockLossInput
{
    public int ProductId { get; set; }
    public decimal Quantity { get; set; }
    public int ReasonId { get; set; }
    public string? Observation { get; set; }
    public bool IsInternalUse { get; set; }
}

public sealed class StockMovementFilter
{
    public int? ProductId { get; set; }
    public StockMovementType? Type { get; set; }
    public DateTimeOffset? From { get; set; }
    public DateTimeOffset? To { get; set; }
    /// <summary>
    /// With no explicit Take, the filter asks for 100 movements.
    /// </summary>
    public int Take { get; set; } = 100;
}
