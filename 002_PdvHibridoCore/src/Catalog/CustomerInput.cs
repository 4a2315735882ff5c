/*
 * Form data for a customer record, covering contact, address, fiscal flags and credit terms.
 */
namespace PdvHibrido.Core.Catalog;

public sealed class CustomerInput
{
    /// <summary>
    /// Nullable, so a form without a code can be told apart from one that has a code.
    /// </summary>
    public int? Codigo { get; set; }

    public string Nome { get; set; } = string.Empty;

    public string? CpfCnpj { get; set; }

    public string? Telefone { get; set; }

    public string? Email { get; set; }

    public string? Cep { get; set; }

    public string? Endereco { get; set; }

    public string? Numero { get; set; }

    public string? Bairro { get; set; }

    public string? Cidade { get; set; }

    public string? Estado { get; set; }

    /// <summary>
    /// New customer forms start flagged as final consumers unless the flag is cleared.
    /// </summary>
    public bool IsFinalConsumer { get; set; } = true;

    public bool IsTaxpayer { get; set; }

    public string? Observacoes { get; set; }

    /// <summary>
    /// Feeds the CreditLimit that CustomerCreditStatus uses to compute available credit.
    /// </summary>
    public decimal LimiteCredito { get; set; }

    public int PaymentTermDays { get; set; }
}
