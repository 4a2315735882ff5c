namespace PdvHibrido.Core.Enums;

/// <summary>
/// Explicit values are set, which suggests they are persisted as numbers and must stay unchanged.
/// </summary>
public enum CashRegisterStatus { Open = 0, Closed = 1 }

public enum CashMovementType
{
    Opening = 0,        // abertura
    Sale = 1,           // venda (entrada)
    Withdrawal = 2,     // sangria (saída)
    Supply = 3,         // suprimento (entrada)
    /// <summary>
    /// The closing entry is for information only and does not change the cash balance.
    /// </summary>
    Closing = 4,        // fechamento (registro informativo)
    ReceivableReceipt = 5, // recebimento de conta a receber
}
