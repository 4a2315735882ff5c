namespace PdvHibrido.Core.Entities;

/// <summary>
/// Grupo fiscal gerenciado em Configurações → Impostos: compartilha NCM / CFOP /
/// CST / alíquotas entre os produtos. Ao associar um produto a um perfil em nível
/// de grupo, os campos fiscais do produto passam a ser derivados daqui.
/// </summary>
public class TaxProfile
{
    public int Id { get; set; }

    /// <summary>
    /// Code and Name default to empty, never null.
    /// </summary>
    public string Code { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public bool Active { get; set; } = true;

    public string? Ncm { get; set; }

    public string? Cest { get; set; }

    public int FiscalOrigin { get; set; }

    public string? CfopConsumer { get; set; }

    public string? CfopTaxpayer { get; set; }

    public string? IcmsCst { get; set; }

    public string? IcmsCsosn { get; set; }

    public decimal IcmsRate { get; set; }

    public string? PisCst { get; set; }

    public decimal PisRate { get; set; }

    public string? CofinsCst { get; set; }

    public decimal CofinsRate { get; set; }

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;

    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;

    /// <summary>
    /// Products linked to this profile take their fiscal fields from it.
    /// </summary>
    public ICollection<Product> Products { get; set; } = new List<Product>();
}
