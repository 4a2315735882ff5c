namespace PdvHibrido.Core.Enums;

/// <summary>Tipo de motivo para saída manual de estoque (perda, uso interno, devolução de cliente).</summary>
public enum StockReasonKind
{
    /// <summary>
    /// The reason chosen decides which StockMovementType is recorded.
    /// </summary>
    Loss,
    InternalUse,
    Return,
}
