using System.ComponentModel.DataAnnotations.Schema;

namespace PdvHibrido.Core.Entities;

/// <summary>
/// Supplier record; only RazaoSocial is non-nullable, every other contact field may be null.
/// </summary>
public class Supplier
{
    public int Id { get; set; }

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

    public bool Ativo { get; set; } = true;

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;

    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;

    /// <summary>
    /// Not persisted: NomeFantasia when it has text, otherwise RazaoSocial; a null or whitespace
    /// NomeFantasia falls back.
    /// </summary>
    [NotMapped]
    public string DisplayName => string.IsNullOrWhiteSpace(NomeFantasia) ? RazaoSocial : NomeFantasia;
}
