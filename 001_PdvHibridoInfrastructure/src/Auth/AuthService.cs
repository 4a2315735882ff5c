/*
 * Checks an e-mail and BCrypt password against non-deleted Users rows and turns the match into a
 * SessionUser carrying role and permission codes. LoginAsync runs that check and, only on success,
 * signs the result into both the SessionManager and the AuthSession. LoadSessionUserAsync rebuilds
 * a SessionUser from a stored id. TryAuthorizeSupervisorAsync checks another person's credentials
 * for one permission without signing anyone in. Each public call opens and disposes its own
 * context from the factory.
 */
using BCrypt.Net;
using Microsoft.EntityFrameworkCore;
using PdvHibrido.Core.Auth;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Security;
using PdvHibrido.Infrastructure.Persistence;

namespace PdvHibrido.Infrastructure.Auth;

public sealed partial class AuthService : IAuthService
{
    private readonly IDbContextFactory<PdvDbContext> _dbFactory;
    private readonly AuthSession _session;
    private readonly SessionManager _sessionManager;

    public AuthService(IDbContextFactory<PdvDbContext> dbFactory, AuthSession session, SessionManager sessionManager)
    {
        _dbFactory = dbFactory;
        _session = session;
        _sessionManager = sessionManager;
    }

    public async Task<LoginResult> LoginAsync(string email, string password, CancellationToken cancellationToken = default)
    {
        var (result, sessionUser) = await VerifyCredentialsAsync(email, password, cancellationToken);
        // Any failed check is returned unchanged and leaves both session holders untouched. On
        // success the manager gets the SessionUser with roles and permissions, while the
        // AuthSession gets the User entity itself.
        if (!result.Success || sessionUser is null || result.User is null) return result;

        _sessionManager.SignIn(sessionUser);
        _session.SignIn(result.User);
        return result;
    }

    public async Task<(LoginResult Result, SessionUser? Session)> VerifyCredentialsAsync(string email, string password, CancellationToken cancellationToken = default)
    {
        email = (email ?? string.Empty).Trim().ToLowerInvariant();
        password ??= string.Empty;
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
            return (LoginResult.Fail("Informe o usuário e a senha."), null);

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        var user = await db.Users.FirstOrDefaultAsync(x => x.Email == email && x.DeletedAt == null, cancellationToken);

        // An unknown e-mail and a wrong password return the same message. This query is tracked,
        // unlike the other lookups, because the login timestamps below are saved through it.
        if (user is null || !BCrypt.Net.BCrypt.Verify(password, user.PasswordHash))
            return (LoginResult.Fail("Credenciais invalidas. Verifique e tente novamente."), null);
        if (user.Status == Core.Enums.UserStatus.Inactive)
            return (LoginResult.Fail("Seu usuario esta inativo. Contate o administrador."), null);

        // Any successful verification records LastLoginAt and UpdatedAt with the same local
        // timestamp before the session user is built. This happens even when LoginAsync does not
        // follow and sign the user in.
        var now = DateTimeOffset.Now;
        user.LastLoginAt = now;
        user.UpdatedAt = now;
        await db.SaveChangesAsync(cancellationToken);
        var loginResult = LoginResult.Ok(user);
        var sessionUser = await BuildSessionUserAsync(db, user, cancellationToken);
        return (loginResult, sessionUser);
    }

    public async Task<SessionUser?> LoadSessionUserAsync(int userId, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        // Returns null for a missing, soft-deleted or inactive user, so a stored id cannot restore
        // a session for an account disabled since.
        var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Id == userId && x.DeletedAt == null, cancellationToken);
        if (user is null || user.Status == Core.Enums.UserStatus.Inactive) return null;
        return await BuildSessionUserAsync(db, user, cancellationToken);
    }

    private static async Task<SessionUser> BuildSessionUserAsync(PdvDbContext db, User user, CancellationToken cancellationToken)
    {
        // Roles and permissions come from LoadAuthorizationAsync, using both the user's id and its
        // Role, and are copied alongside id, name and e-mail.
        var (roles, permissions) = await LoadAuthorizationAsync(db, user.Id, user.Role, cancellationToken);
        return new SessionUser
        {
            Id = user.Id,
            Name = user.Name,
            Email = user.Email,
            RoleCodes = roles,
            PermissionCodes = permissions
        };
    }

    public async Task<LoginResult> TryAuthorizeSupervisorAsync(string email, string password, string permissionCode, CancellationToken cancellationToken = default)
    {
        email = (email ?? string.Empty).Trim().ToLowerInvariant();
        password ??= string.Empty;
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
            return LoginResult.Fail("Informe o usuário e a senha do supervisor.");

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Email == email && x.DeletedAt == null, cancellationToken);
        if (user is null || !BCrypt.Net.BCrypt.Verify(password, user.PasswordHash))
            return LoginResult.Fail("Credenciais do supervisor invalidas.");
        if (user.Status == Core.Enums.UserStatus.Inactive)
            return LoginResult.Fail("Supervisor inativo.");

        var (_, permissions) = await LoadAuthorizationAsync(db, user.Id, user.Role, cancellationToken);
        // An Admin role passes for any permission code, while other users need the exact code
        // among their loaded permissions. On success the result holds the supervisor's User, not
        // the signed-in operator, and nothing is saved.
        if (user.Role == Core.Enums.UserRole.Admin || permissions.Contains(permissionCode))
            return LoginResult.Ok(user);

        return LoginResult.Fail($"Supervisor sem permissao '{permissionCode}'.");
    }
}
