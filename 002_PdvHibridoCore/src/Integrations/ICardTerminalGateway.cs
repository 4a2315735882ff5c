namespace PdvHibrido.Core.Integrations;

/// <summary>
/// Gateway de maquininha. O PDV fala com o gateway ativo via esta interface,
/// sem amarrar a UI a nenhum provedor.
/// </summary>
public interface ICardTerminalGateway
{
    /// <summary>
    /// Decides which provider's terminal takes the next charge.
    /// </summary>
    Task<CardTerminalInfo> GetActiveAsync(CancellationToken ct = default);

    /// <summary>
    /// progress reports terminal messages while the customer interacts with the terminal.
    /// </summary>
    Task<TerminalResult> ChargeAsync(TerminalChargeRequest request,
        IProgress<string>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Refunds using the log id of the original transaction, not a sale id.
    /// </summary>
    Task<TerminalResult> RefundAsync(int logId, int? userId, CancellationToken ct = default);

    /// <summary>Vincula as transações de terminal à venda.</summary>
    Task LinkToSaleAsync(IEnumerable<int> logIds, int saleId, CancellationToken ct = default);
}
