namespace PdvHibrido.Core.Enums;

/// <summary>Como exibir a comanda em tela e ticket do caixa: só um número, um nome ou mesa.</summary>
public enum ComandaKind
{
    NumberedTicket,
    NamedTab,
    Table,
}

/// <summary>
/// Merged is a separate final state from Cancelled, so the total of an absorbed tab is not lost.
/// </summary>
public enum ComandaStatus
{
    Open,
    Closed,
    Cancelled,
    /// <summary>Esta comanda foi absorvida dentro de outra (MergeAsync).</summary>
    Merged,
}
