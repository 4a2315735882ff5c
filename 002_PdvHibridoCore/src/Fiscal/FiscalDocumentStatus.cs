namespace PdvHibrido.Core.Fiscal;

/// <summary>
/// Rejected and Processing documents can be sent again; Authorized ones can only be cancelled.
/// </summary>
public enum FiscalDocumentStatus
{
    Pending = 0,     // criado, ainda não enviado
    Authorized = 1,  // cStat 100
    Rejected = 2,    // cStat != 100
    Cancelled = 3,   // cancelamento confirmado (cStat 135)
    Denied = 4,      // denegado
    Processing = 5,  // em processamento
}
