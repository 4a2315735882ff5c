/*
 * Pairs a synchronous machine-code getter with an async admin password reset that takes an unlock
 * code.
 */
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Security;

namespace PdvHibrido.Core.Auth;

public interface IPasswordRecoveryService
{
    string CurrentMachineCode();
    Task<LoginResult> ResetAdminPasswordAsync(string email, string unlockCode, string newPassword, CancellationToken cancellationToken = default);
}
