using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Security;

namespace PdvHibrido.Core.Auth;

/// <summary>
/// Regras de negócio de login. Mantém a UI fina e deixa o Core testável.
/// </summary>
public interface IAuthService
{
    /// <summary>
    /// Returns a LoginResult rather than throwing, so the UI can show the outcome directly.
    /// </summary>
    Task<LoginResult> LoginAsync(string email, string password, CancellationToken cancellationToken = default);
    /// <summary>
    /// Checks a supervisor's credentials against one permission code to authorize an action on
    /// another user's session.
    /// </summary>
    Task<LoginResult> TryAuthorizeSupervisorAsync(string email, string password, string permissionCode, CancellationToken cancellationToken = default);
}
