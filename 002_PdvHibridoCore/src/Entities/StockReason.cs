using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Entities;

/// <summary>
/// Selectable reason for a stock movement, grouped by Kind; active by default.
/// </summary>
public class StockReason
{
    public int Id { get; set; }

    public string Code { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public StockReasonKind Kind { get; set; }

    public bool Active { get; set; } = true;
}
