using PdvHibrido.Core.Integrations;

namespace PdvHibrido.Core.Entities;

/// <summary>
/// Registro/auditoria de uma operação na maquininha (pagamento, crédito,
/// cancelamento ou estorno). Guarda o retorno do provedor de forma independente
/// da venda. Nunca guarda PAN, CVV ou PIN.
/// </summary>
public class TerminalTransaction
{
    public int Id { get; set; }

    /// <summary>
    /// Defaults to PagBank when the provider is not set.
    /// </summary>
    public string Provider { get; set; } = "PagBank";

    public TerminalOperation Operation { get; set; }

    public bool Simulated { get; set; }

    public decimal Amount { get; set; }

    public TerminalCardType? CardType { get; set; }

    /// <summary>
    /// Defaults to 1 installment.
    /// </summary>
    public int Installments { get; set; } = 1;

    public string? Reference { get; set; }

    public bool Success { get; set; }

    public int ReturnCode { get; set; }

    public string? Message { get; set; }

    public string? TransactionCode { get; set; }

    public string? HostNsu { get; set; }

    public string? CardBrand { get; set; }

    public string? CardBin { get; set; }

    public string? CardHolder { get; set; }

    public string? TerminalSerial { get; set; }

    /// <summary>
    /// Optional link to a sale, so records can exist without one.
    /// </summary>
    public int? SaleId { get; set; }

    public int? UserId { get; set; }

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
}
