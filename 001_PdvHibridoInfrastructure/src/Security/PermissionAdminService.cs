/*
 * Manages which permissions each role holds: the list methods read live roles, active permissions
 * and a role's granted codes, and SetRolePermissionsAsync brings a role's grants in line with a
 * requested code set. Each method creates and disposes its own context from the factory, so calls
 * share no state and the lists they return hold untracked entities.
 */
using Microsoft.EntityFrameworkCore;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Security;
using PdvHibrido.Infrastructure.Persistence;

namespace PdvHibrido.Infrastructure.Security;

public sealed class PermissionAdminService : IPermissionAdminService
{
    private readonly IDbContextFactory<PdvDbContext> _dbFactory;

    public PermissionAdminService(IDbContextFactory<PdvDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<IReadOnlyList<Role>> ListRolesAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        // Roles with DeletedAt set are left out here and are also refused by
        // SetRolePermissionsAsync.
        return await db.Roles.AsNoTracking().Where(x => x.DeletedAt == null).OrderBy(x => x.Id).ToListAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<Permission>> ListPermissionsAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        return await db.Permissions.AsNoTracking().Where(x => x.IsActive)
            .OrderBy(x => x.Module).ThenBy(x => x.Code).ToListAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<string>> GetRolePermissionCodesAsync(int roleId, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        // Returns the role's codes, inactive permissions included; an unknown or deleted role
        // yields an empty list.
        return await db.RolePermissions.AsNoTracking()
            .Where(x => x.RoleId == roleId)
            .Join(db.Permissions, rp => rp.PermissionId, p => p.Id, (rp, p) => p.Code)
            .OrderBy(x => x)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Codes are matched ignoring case; codes not in the catalogue are skipped.
    /// </summary>
    public async Task SetRolePermissionsAsync(int roleId, IEnumerable<string> codes, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        // A missing or deleted role makes the call return quietly without changing anything.
        if (!await db.Roles.AnyAsync(x => x.Id == roleId && x.DeletedAt == null, cancellationToken))
            return;

        // Drops blank codes and trims the rest; the case-insensitive set merges duplicates, so "
        // sales.view " and "SALES.VIEW" become one entry. A null codes sequence throws.
        var wanted = new HashSet<string>(codes.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()), StringComparer.OrdinalIgnoreCase);
        // Loads the whole catalogue, inactive permissions included, and matches it in memory with
        // the set's case-insensitive comparer.
        var catalogue = await db.Permissions.ToListAsync(cancellationToken);
        var wantedIds = catalogue.Where(p => wanted.Contains(p.Code)).Select(p => p.Id).ToHashSet();

        var current = await db.RolePermissions.Where(x => x.RoleId == roleId).ToListAsync(cancellationToken);
        // Example: current grants {1,2}, wanted {2,3}: grant 1 is removed here, 3 is added below,
        // and 2 keeps its original GrantedAt. An empty code list removes every grant.
        db.RolePermissions.RemoveRange(current.Where(x => !wantedIds.Contains(x.PermissionId)));

        var now = DateTimeOffset.Now;
        var currentIds = current.Select(x => x.PermissionId).ToHashSet();
        foreach (var id in wantedIds.Where(id => !currentIds.Contains(id)))
            db.RolePermissions.Add(new RolePermission { RoleId = roleId, PermissionId = id, GrantedAt = now });

        // Removals and additions are saved together in this single call.
        await db.SaveChangesAsync(cancellationToken);
    }
}
