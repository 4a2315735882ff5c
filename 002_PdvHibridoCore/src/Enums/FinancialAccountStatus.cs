namespace PdvHibrido.Core.Enums;

/// <summary>Origem da baixa: conta a pagar (saída) ou a receber (entrada).</summary>
public enum SettlementType
{
    /// <summary>
    /// The kind of settlement decides whether money goes out (payable) or comes in (receivable).
    /// </summary>
    Payable,
    Receivable,
}

/// <summary>
/// Pending, then Partial, then Paid as settlements are added; Cancelled is a separate ending.
/// </summary>
public enum FinancialAccountStatus
{
    /// <summary>Aberta, sem nada baixado ainda.</summary>
    Pending,
    /// <summary>Parcialmente baixada (ainda falta valor).</summary>
    Partial,
    /// <summary>Totalmente quitada.</summary>
    Paid,
    /// <summary>Cancelada manualmente.</summary>
    Cancelled,
}
