using Microsoft.EntityFrameworkCore;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Security;
using PdvHibrido.Infrastructure.Persistence;

namespace PdvHibrido.Infrastructure.Auth;

public sealed partial class AuthService
{
    /// <summary>
    /// Role codes come from the user's active assignments in user_roles plus the code of the
    /// user's own role enum; permission codes are those granted to any of these roles through
    /// role_permissions. Both sets ignore case.
    /// </summary>
    private static async Task<(IReadOnlySet<string> Roles, IReadOnlySet<string> Permissions)> LoadAuthorizationAsync(
        PdvDbContext db, int userId, UserRole role, CancellationToken cancellationToken)
    {
        var assigned = await db.UserRoleAssignments.AsNoTracking()
            .Where(x => x.UserId == userId)
            .Join(db.Roles.Where(r => r.IsActive && r.DeletedAt == null), ur => ur.RoleId, r => r.Id, (ur, r) => r.Code)
            .ToListAsync(cancellationToken);

        var roles = new HashSet<string>(assigned, StringComparer.OrdinalIgnoreCase) { UserRoleCodes.FromEnum(role) };
        var roleCodes = roles.Select(x => x.ToUpperInvariant()).ToList();

        var permissions = await db.RolePermissions.AsNoTracking()
            .Join(db.Roles.Where(r => r.IsActive && r.DeletedAt == null && roleCodes.Contains(r.Code.ToUpper())),
                rp => rp.RoleId, r => r.Id, (rp, r) => rp.PermissionId)
            .Join(db.Permissions.Where(p => p.IsActive), id => id, p => p.Id, (id, p) => p.Code)
            .Distinct()
            .ToListAsync(cancellationToken);

        return (roles, new HashSet<string>(permissions, StringComparer.OrdinalIgnoreCase));
    }
}
