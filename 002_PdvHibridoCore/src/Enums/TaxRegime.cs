namespace PdvHibrido.Core.Enums;

/// <summary>Regime tributário da empresa. Define se usamos CSOSN (Simples) ou CST (Normal) no XML da NFC-e.</summary>
public enum TaxRegime
{
    /// <summary>
    /// Both Simples values use CSOSN in the NFC-e XML; RegimeNormal uses CST.
    /// </summary>
    SimplesNacional = 1,
    SimplesNacionalExcesso = 2,
    RegimeNormal = 3,
}
