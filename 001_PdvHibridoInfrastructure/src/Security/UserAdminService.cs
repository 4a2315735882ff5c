/*
 * Handles administration of user accounts: listing, reading, creating, editing, password changes
 * and active/inactive toggling, always ignoring soft-deleted users. Each public method opens its
 * own context from the factory and disposes it on return. Input is trimmed or normalized and
 * validated before any database access, and failures come back as SecurityActionResult messages
 * instead of exceptions. Create and update keep the user's entry in the user-role assignment table
 * in step with the Role enum through EnsureUserRoleLinkAsync.
 */
using Microsoft.EntityFrameworkCore;
using PdvHibrido.Core.Auth;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Security;
using PdvHibrido.Infrastructure.Persistence;

namespace PdvHibrido.Infrastructure.Security;

public sealed class UserAdminService : IUserAdminService
{
    private readonly IDbContextFactory<PdvDbContext> _dbFactory;

    public UserAdminService(IDbContextFactory<PdvDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<IReadOnlyList<User>> ListAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        // No tracking is needed because the context is disposed on return; changes made to the
        // returned users are not persisted.
        return await db.Users.AsNoTracking().Where(x => x.DeletedAt == null).OrderBy(x => x.Name).ToListAsync(cancellationToken);
    }

    public async Task<User?> GetAsync(int id, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        return await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id && x.DeletedAt == null, cancellationToken);
    }

    public async Task<SecurityActionResult> CreateAsync(string name, string email, string password, UserRole role, CancellationToken cancellationToken = default)
    {
        // A null name becomes empty and then fails the name check; the checks run in the order
        // name, login, password, and the first failure is returned.
        name = (name ?? string.Empty).Trim();
        email = UserLoginName.Normalize(email);
        password ??= string.Empty;

        if (string.IsNullOrWhiteSpace(name))
        {
            return SecurityActionResult.Fail("Informe o nome.");
        }

        var loginError = UserLoginName.Validate(email);
        if (loginError is not null)
        {
            return SecurityActionResult.Fail(loginError);
        }

        // Length is counted on the raw string, so "abc" is rejected and "abcd" accepted.
        if (password.Length < 4)
        {
            return SecurityActionResult.Fail("Senha deve ter ao menos 4 caracteres.");
        }

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);

        // Uniqueness is checked on the normalized login among live users only, so the login of a
        // soft-deleted user can be reused.
        if (await db.Users.AnyAsync(x => x.Email == email && x.DeletedAt == null, cancellationToken))
        {
            return SecurityActionResult.Fail("Ja existe um usuario com este nome de acesso.");
        }

        var now = DateTimeOffset.Now;
        // Only the BCrypt hash, which carries its own generated salt, is stored, never the
        // password itself.
        var user = new User
        {
            Name = name,
            Email = email,
            PasswordHash = BCrypt.Net.BCrypt.HashPassword(password),
            Role = role,
            Status = UserStatus.Active,
            CreatedAt = now,
            UpdatedAt = now
        };

        db.Users.Add(user);
        // This first save gives the new user its Id, which the role link needs; the second save
        // writes the link.
        await db.SaveChangesAsync(cancellationToken);
        await EnsureUserRoleLinkAsync(db, user, cancellationToken);
        await db.SaveChangesAsync(cancellationToken);

        return SecurityActionResult.Ok("Usuario criado.", user);
    }

    public async Task<SecurityActionResult> UpdateAsync(int id, string name, string email, UserRole role, CancellationToken cancellationToken = default)
    {
        name = (name ?? string.Empty).Trim();
        email = UserLoginName.Normalize(email);

        if (string.IsNullOrWhiteSpace(name))
        {
            return SecurityActionResult.Fail("Informe o nome.");
        }

        var loginError = UserLoginName.Validate(email);
        if (loginError is not null)
        {
            return SecurityActionResult.Fail(loginError);
        }

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        var user = await db.Users.FirstOrDefaultAsync(x => x.Id == id && x.DeletedAt == null, cancellationToken);
        if (user is null)
        {
            return SecurityActionResult.Fail("Usuario nao encontrado.");
        }

        // The user being edited is excluded, so saving with an unchanged login does not count as a
        // duplicate.
        if (await db.Users.AnyAsync(x => x.Email == email && x.Id != id && x.DeletedAt == null, cancellationToken))
        {
            return SecurityActionResult.Fail("Ja existe um usuario com este nome de acesso.");
        }

        user.Name = name;
        user.Email = email;
        user.Role = role;
        user.UpdatedAt = DateTimeOffset.Now;
        // With replaceExisting, every current assignment is dropped before the link for the new
        // role is added, and the single save below commits the edit and the link change together;
        // if no live role matches, the old links stay.
        await EnsureUserRoleLinkAsync(db, user, cancellationToken, replaceExisting: true);
        await db.SaveChangesAsync(cancellationToken);

        return SecurityActionResult.Ok("Usuario atualizado.", user);
    }

    public async Task<SecurityActionResult> SetPasswordAsync(int id, string password, CancellationToken cancellationToken = default)
    {
        password ??= string.Empty;
        // Same four-character minimum as CreateAsync; name and login are not touched here.
        if (password.Length < 4)
        {
            return SecurityActionResult.Fail("Senha deve ter ao menos 4 caracteres.");
        }

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        var user = await db.Users.FirstOrDefaultAsync(x => x.Id == id && x.DeletedAt == null, cancellationToken);
        if (user is null)
        {
            return SecurityActionResult.Fail("Usuario nao encontrado.");
        }

        user.PasswordHash = BCrypt.Net.BCrypt.HashPassword(password);
        user.UpdatedAt = DateTimeOffset.Now;
        await db.SaveChangesAsync(cancellationToken);
        return SecurityActionResult.Ok("Senha atualizada.", user);
    }

    public async Task<SecurityActionResult> ToggleActiveAsync(int id, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        var user = await db.Users.FirstOrDefaultAsync(x => x.Id == id && x.DeletedAt == null, cancellationToken);
        if (user is null)
        {
            return SecurityActionResult.Fail("Usuario nao encontrado.");
        }

        // Any status other than Active becomes Active and Active becomes Inactive, and the
        // returned message reports the resulting state.
        user.Status = user.Status == UserStatus.Active ? UserStatus.Inactive : UserStatus.Active;
        user.UpdatedAt = DateTimeOffset.Now;
        await db.SaveChangesAsync(cancellationToken);

        return SecurityActionResult.Ok(user.Status == UserStatus.Active ? "Usuario ativado." : "Usuario desativado.", user);
    }

    /// <summary>
    /// Adds the link for the role matching user.Role but never saves, leaving SaveChangesAsync to
    /// the caller; a missing or soft-deleted role makes it do nothing.
    /// </summary>
    private static async Task EnsureUserRoleLinkAsync(PdvDbContext db, User user, CancellationToken cancellationToken, bool replaceExisting = false)
    {
        var code = UserRoleCodes.FromEnum(user.Role);
        var role = await db.Roles.FirstOrDefaultAsync(x => x.Code == code && x.DeletedAt == null, cancellationToken);
        if (role is null)
        {
            return;
        }

        // Without replacement, an identical existing link prevents a duplicate insert, while links
        // to other roles are left in place.
        if (replaceExisting)
        {
            var oldLinks = await db.UserRoleAssignments.Where(x => x.UserId == user.Id).ToListAsync(cancellationToken);
            db.UserRoleAssignments.RemoveRange(oldLinks);
        }
        else if (await db.UserRoleAssignments.AnyAsync(x => x.UserId == user.Id && x.RoleId == role.Id, cancellationToken))
        {
            return;
        }

        db.UserRoleAssignments.Add(new UserRoleAssignment { UserId = user.Id, RoleId = role.Id, AssignedAt = DateTimeOffset.Now });
    }
}
