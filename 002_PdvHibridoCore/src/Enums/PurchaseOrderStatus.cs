namespace PdvHibrido.Core.Enums;

/// <summary>
/// A cancelled order can no longer be received; partially received orders stay open for more
/// deliveries.
/// </summary>
public enum PurchaseOrderStatus
{
    /// <summary>Aberto, ainda pode ser alterado.</summary>
    Open,
    /// <summary>Enviado ao fornecedor.</summary>
    Sent,
    /// <summary>Recebido parcialmente.</summary>
    PartiallyReceived,
    /// <summary>Concluído.</summary>
    Finalized,
    /// <summary>Cancelado.</summary>
    Cancelled,
}
