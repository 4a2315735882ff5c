using Microsoft.EntityFrameworkCore;
using PdvHibrido.Core.Integrations;
using PdvHibrido.Infrastructure.Persistence;

namespace PdvHibrido.Infrastructure.Integrations;

/// <summary>
/// Escolhe a maquininha ativa (PagBank ou Mercado Pago; só uma fica ligada por vez) e repassa a
/// ela cobrança, estorno e vínculo com a venda.
/// </summary>
public sealed class CardTerminalGateway : ICardTerminalGateway
{
    private readonly IPaymentTerminalService _pagBank;
    private readonly IMercadoPagoPointService _mercadoPago;
    private readonly IDbContextFactory<PdvDbContext> _dbFactory;

    public CardTerminalGateway(IPaymentTerminalService pagBank, IMercadoPagoPointService mercadoPago,
        IDbContextFactory<PdvDbContext> dbFactory)
    {
        _pagBank = pagBank;
        _mercadoPago = mercadoPago;
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Returns null when no terminal is enabled and ready; callers then take card payments by hand.
    /// </summary>
    public async Task<CardTerminalInfo> GetActiveAsync(CancellationToken ct = default)
    {
        if (await _pagBank.IsActiveAsync(ct))
        {
            var settings = await _pagBank.GetSettingsAsync(ct);
            return new CardTerminalInfo
            {
                Provider = TerminalProviders.PagBank,
                Name = TerminalProviders.Label(TerminalProviders.PagBank),
                Detail = string.IsNullOrWhiteSpace(settings.ComPort) ? "porta nao configurada" : settings.ComPort,
                Simulation = settings.Simulation,
                CanCancelWhileWaiting = false,
                RefundsLastOnly = true,
                AllowsPix = false,
            };
        }

        if (await _mercadoPago.IsActiveAsync(ct))
        {
            var settings = await _mercadoPago.GetSettingsAsync(ct);
            return new CardTerminalInfo
            {
                Provider = TerminalProviders.MercadoPago,
                Name = TerminalProviders.Label(TerminalProviders.MercadoPago),
                Detail = "Point " + MercadoPagoTerminal.SerialOf(settings.TerminalId),
                Simulation = settings.Simulation,
                CanCancelWhileWaiting = true,
                RefundsLastOnly = false,
                AllowsPix = settings.PixOnTerminal,
            };
        }

        return null!;
    }

    public async Task<TerminalResult> ChargeAsync(TerminalChargeRequest request, IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        if (await _pagBank.IsActiveAsync(ct))
        {
            progress?.Report("Siga as instrucoes na tela da maquininha...");
            return await _pagBank.ChargeAsync(request, ct);
        }

        if (await _mercadoPago.IsActiveAsync(ct))
            return await _mercadoPago.ChargeAsync(request, progress, ct);

        return NoTerminal();
    }

    /// <summary>
    /// The provider is taken from the original log entry. PagBank can only refund its last
    /// transaction, confirmed on the terminal.
    /// </summary>
    public async Task<TerminalResult> RefundAsync(int logId, int? userId, CancellationToken ct = default)
    {
        string? provider;
        await using (var db = await _dbFactory.CreateDbContextAsync(ct))
        {
            provider = await db.TerminalTransactions.AsNoTracking()
                .Where(x => x.Id == logId).Select(x => x.Provider).FirstOrDefaultAsync(ct);
        }

        return provider switch
        {
            TerminalProviders.MercadoPago => await _mercadoPago.RefundAsync(logId, userId, ct),
            TerminalProviders.PagBank => await _pagBank.StartRefundAsync(userId, ct),
            _ => new TerminalResult { Success = false, Message = "Transacao da maquininha nao encontrada para estorno." },
        };
    }

    /// <summary>
    /// Every provider logs to the same terminal_transactions table, so one update links them all.
    /// </summary>
    public Task LinkToSaleAsync(IEnumerable<int> logIds, int saleId, CancellationToken ct = default) =>
        _pagBank.LinkToSaleAsync(logIds, saleId, ct);

    private static TerminalResult NoTerminal() => new()
    {
        Success = false,
        Message = "Nenhuma maquininha ativa. Configure em Integracoes ou lance o cartao manualmente.",
    };
}
