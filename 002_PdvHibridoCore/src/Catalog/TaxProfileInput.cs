/*
 * Form data for a tax profile, mirroring the editable fields of the TaxProfile entity without its
 * id, timestamps or product list.
 */
namespace PdvHibrido.Core.Catalog;

/// <summary>Dados do perfil fiscal (grupo do Configurações → Impostos).</summary>
public sealed class TaxProfileInput
{
    public string Code { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public bool Active { get; set; } = true;

    public string? Ncm { get; set; }

    public string? Cest { get; set; }

    public int FiscalOrigin { get; set; }

    /// <summary>
    /// Two CFOP values are kept, one for consumers and one for taxpayers, where a product input
    /// carries a single Cfop.
    /// </summary>
    public string? CfopConsumer { get; set; }

    public string? CfopTaxpayer { get; set; }

    public string? IcmsCst { get; set; }

    public string? IcmsCsosn { get; set; }

    public decimal IcmsRate { get; set; }

    public string? PisCst { get; set; }

    public decimal PisRate { get; set; }

    public string? CofinsCst { get; set; }

    public decimal CofinsRate { get; set; }
}
