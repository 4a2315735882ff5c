using Microsoft.EntityFrameworkCore;
using PdvHibrido.Core.Auth;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Infrastructure.License;
using PdvHibrido.Infrastructure.Persistence;

namespace PdvHibrido.Infrastructure.Auth;

/// <summary>
/// Offline reset of an administrator password with the unlock code that support derives from this
/// machine's code (see <see cref="PasswordRecoveryCodes"/>).
/// </summary>
public sealed class PasswordRecoveryService : IPasswordRecoveryService
{
    private readonly IDbContextFactory<PdvDbContext> _dbFactory;
    private readonly MachineFingerprintService _fingerprint;

    public PasswordRecoveryService(IDbContextFactory<PdvDbContext> dbFactory, MachineFingerprintService fingerprint)
    {
        _dbFactory = dbFactory;
        _fingerprint = fingerprint;
    }

    public string CurrentMachineCode() => PasswordRecoveryCodes.MachineCode(_fingerprint.Collect().Fingerprint);

    public async Task<LoginResult> ResetAdminPasswordAsync(string email, string unlockCode, string newPassword, CancellationToken cancellationToken = default)
    {
        // The code is checked before the database is touched, so a wrong code reveals nothing
        // about which accounts exist.
        if (!PasswordRecoveryCodes.Matches(CurrentMachineCode(), unlockCode, DateTimeOffset.UtcNow))
            return LoginResult.Fail("Código de liberação inválido ou vencido. Peça um novo código ao suporte.");

        if (string.IsNullOrWhiteSpace(newPassword))
            return LoginResult.Fail("Informe a nova senha.");

        email = UserLoginName.Normalize(email);
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        var user = await db.Users.FirstOrDefaultAsync(x => x.Email == email && x.DeletedAt == null, cancellationToken);
        if (user is null || user.Role != UserRole.Admin)
            return LoginResult.Fail("Usuário administrador não encontrado.");

        user.PasswordHash = BCrypt.Net.BCrypt.HashPassword(newPassword);
        user.UpdatedAt = DateTimeOffset.Now;
        // Nobody is signed in here, so the auditing interceptor skips this save; the reset is
        // recorded for the user it reset, without the hash.
        db.AuditLogs.Add(new AuditLog
        {
            UserId = user.Id,
            UserName = user.Name,
            OccurredAt = user.UpdatedAt,
            TableName = "users",
            EntityId = user.Id.ToString(),
            Action = "PasswordReset",
            MachineName = Environment.MachineName,
        });
        await db.SaveChangesAsync(cancellationToken);
        return LoginResult.Ok(user);
    }
}
