namespace PdvHibrido.Core.Integrations;

/// <summary>Modalidade do cartão no terminal.</summary>
public enum TerminalCardType
{
    /// <summary>
    /// Values are explicit, which suggests they are mapped to provider codes; keep them.
    /// </summary>
    Credit = 1,
    Debit = 2,
    Voucher = 3,
    Pix = 4,
}

public enum TerminalOperation
{
    Charge,
    Refund,
    LastApproved,
}
