using PdvHibrido.Core.Entities;

namespace PdvHibrido.Core.Integrations;

/// <summary>
/// Integração com a maquininha Mercado Pago Point.
/// </summary>
public interface IMercadoPagoPointService
{
    /// <summary>
    /// Mercado Pago Point terminal, reached over the account's access token.
    /// </summary>
    Task<MercadoPagoSettings> GetSettingsAsync(CancellationToken ct = default);
    Task SaveSettingsAsync(MercadoPagoSettings settings, CancellationToken ct = default);
    Task<bool> IsActiveAsync(CancellationToken ct = default);

    /// <summary>
    /// Consulta os terminais Point da conta. <paramref name="accessToken"/> nulo/vazio usa o token já salvo.
    /// </summary>
    Task<MercadoPagoTerminalList> ListTerminalsAsync(string? accessToken = null, CancellationToken ct = default);

    /// <summary>
    /// Coloca o terminal em modo PDV. <paramref name="accessToken"/> nulo/vazio usa o token já salvo.
    /// </summary>
    Task<PdvHibrido.Core.Operations.OpResult> SetPdvModeAsync(string terminalId,
        string? accessToken = null, CancellationToken ct = default);

    Task<TerminalResult> ChargeAsync(TerminalChargeRequest request,
        IProgress<string>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Refunds using the log id of the original charge.
    /// </summary>
    Task<TerminalResult> RefundAsync(int logId, int? userId, CancellationToken ct = default);
}
