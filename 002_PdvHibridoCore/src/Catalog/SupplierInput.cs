/*
 * Form data for a supplier, with legal and trade names, contact and address fields; only
 * RazaoSocial is non-nullable and starts empty.
 */
namespace PdvHibrido.Core.Catalog;

public sealed class SupplierInput
{
    public string RazaoSocial { get; set; } = string.Empty;

    public string? NomeFantasia { get; set; }

    public string? CpfCnpj { get; set; }

    public string? Telefone { get; set; }

    public string? Email { get; set; }

    public string? Cep { get; set; }

    public string? Endereco { get; set; }

    public string? Numero { get; set; }

    public string? Bairro { get; set; }

    public string? Cidade { get; set; }

    public string? Estado { get; set; }

    public string? Observacoes { get; set; }
}
