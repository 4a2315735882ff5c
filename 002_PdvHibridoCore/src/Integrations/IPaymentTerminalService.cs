/*
 * PagBank terminal contract. It covers settings and activation, local diagnostics and serial port
 * listing, and a library download. Its async terminal operations are charge, last-approved query
 * and refund start. Terminal log ids are then linked to a sale by id.
 */
using System.Text.Json;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Operations;
using PdvHibrido.Core.Security;

namespace PdvHibrido.Core.Integrations;

/// <summary>Integração com a maquininha PagBank.</summary>
public interface IPaymentTerminalService
{
    Task<PagBankSettings> GetSettingsAsync(CancellationToken ct = default);
    Task SaveSettingsAsync(PagBankSettings settings, CancellationToken ct = default);
    Task<bool> IsActiveAsync(CancellationToken ct = default);
    /// <summary>
    /// This and ListSerialPorts are the only synchronous members here, so callers get them without
    /// awaiting.
    /// </summary>
    TerminalDiagnostics GetDiagnostics();
    IReadOnlyList<SerialPortInfo> ListSerialPorts();
    Task<OpResult> DownloadLibraryAsync(CancellationToken ct = default);
    /// <summary>
    /// Unlike the other terminal interfaces in this namespace, charge takes no progress reporter.
    /// </summary>
    Task<TerminalResult> ChargeAsync(TerminalChargeRequest request, CancellationToken ct = default);
    Task<TerminalResult> GetLastApprovedAsync(int? userId, CancellationToken ct = default);
    /// <summary>
    /// Takes no log id or amount, only an optional user id.
    /// </summary>
    Task<TerminalResult> StartRefundAsync(int? userId, CancellationToken ct = default);
    /// <summary>
    /// Links a set of terminal log ids to one sale in a single call.
    /// </summary>
    Task LinkToSaleAsync(IEnumerable<int> logIds, int saleId, CancellationToken ct = default);
    Task<IReadOnlyList<TerminalTransaction>> ListTransactionsAsync(int take = 100, CancellationToken ct = default);
}
