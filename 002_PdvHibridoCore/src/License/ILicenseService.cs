/*
 * License contract: async evaluation, both general and at login, activation by key, an online
 * sync, and a synchronous machine info getter.
 */
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Security;

namespace PdvHibrido.Core.License;

public interface ILicenseService
{
    /// <summary>
    /// attemptOnlineSync defaults to true, so callers must pass false to skip it.
    /// </summary>
    Task<LicenseEvaluation> EvaluateAsync(bool attemptOnlineSync = true, CancellationToken cancellationToken = default);
    /// <summary>
    /// Avaliação da licença feita no login.
    /// </summary>
    Task<LicenseEvaluation> EvaluateForLoginAsync(CancellationToken cancellationToken = default);
    Task<LicenseActionResult> ActivateAsync(string licenseKey, CancellationToken cancellationToken = default);
    Task<LicenseActionResult> SyncOnlineAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Synchronous, unlike every other member of this interface.
    /// </summary>
    MachineInfo GetMachineInfo();
}
