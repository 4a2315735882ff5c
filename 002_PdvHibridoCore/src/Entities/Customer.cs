/*
 * Holds a customer record with contact, address, credit-limit and fiscal flags, plus two computed
 * helpers that are not stored.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace PdvHibrido.Core.Entities;

public class Customer
{
    public int Id { get; set; }

    /// <summary>
    /// The numeric code that IsConsumidorFinal and DisplayName are built from, separate from the
    /// database Id.
    /// </summary>
    public int Codigo { get; set; }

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

    public decimal LimiteCredito { get; set; }

    public string? Observacoes { get; set; }

    public bool Ativo { get; set; } = true;

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;

    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;

    public int PaymentTermDays { get; set; }

    /// <summary>
    /// Defaults to true, so a new customer counts as a final consumer unless it is changed.
    /// </summary>
    public bool IsFinalConsumer { get; set; } = true;

    public bool IsTaxpayer { get; set; }

    /// <summary>
    /// O registro reservado "Consumidor Final" (Codigo 1); não é a coluna fiscal IsFinalConsumer.
    /// </summary>
    [NotMapped]
    public bool IsConsumidorFinal => Codigo == 1;

    /// <summary>
    /// Not stored; Codigo 42 and Nome "Loja Centro" give "42 - Loja Centro".
    /// </summary>
    [NotMapped]
    public string DisplayName => $"{Codigo} - {Nome}";
}
