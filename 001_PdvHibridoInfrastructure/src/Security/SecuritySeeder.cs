/*
 * Brings the security tables and the default company to a known baseline. Roles and permissions
 * are upserted first, and each step saves its own changes, so the later steps can read their
 * database-generated Ids when they insert grants and user-role links. Rows that already exist are
 * refreshed in place rather than duplicated. The company row is added only when it is missing.
 */
using Microsoft.EntityFrameworkCore;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Security;
using PdvHibrido.Infrastructure.Persistence;

namespace PdvHibrido.Infrastructure.Security;

public static class SecuritySeeder
{
    /// <summary>Lista explícita de papéis que o sistema reconhece como "do sistema" (is_system=1). Usado para marcar/criar na seed.</summary>
    private static readonly (string Code, string Name, string Description)[] SystemRoles =
    {
        ("ADMIN", "Administrador", "Acesso total à retaguarda e segurança"),
        ("GERENTE", "Gerente", "Override PDV, estoque e financeiro"),
        ("CAIXA", "Operador Caixa", "PDV e operações de caixa")
    };

    /// <summary>Permissões que o papel GERENTE recebe por padrão.</summary>
    private static readonly HashSet<string> GerenteDefaultCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        "sales.sell", "sales.cancel_item", "sales.cancel_sale",
        "sales.discount_any", "sales.discount_above_limit", "sales.credit_override",
        "sales.return",
        "cash.open", "cash.close", "cash.withdraw",
        "stock.adjust", "stock.entry", "stock.loss",
        "finance.settle", "security.view_audit", "production.run_batch"
    };

    /// <summary>Permissões que o papel CAIXA recebe por padrão.</summary>
    private static readonly HashSet<string> CaixaDefaultCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        "sales.sell", "sales.return",
        "cash.open", "cash.close", "cash.withdraw"
    };

    /// <summary>
    /// Idempotente: garante os papéis do sistema, o catálogo de permissões, os vínculos papel-permissão padrão
    /// (só a papéis ainda sem vínculos), a associação Usuário × Papel e a empresa padrão.
    /// </summary>
    public static async Task SeedAsync(PdvDbContext db, CancellationToken cancellationToken = default)
    {
        // Order matters: grants need saved role and permission Ids, and user links need saved
        // roles; the company step does not depend on the others.
        await EnsureRolesAsync(db, cancellationToken);
        await EnsurePermissionsAsync(db, cancellationToken);
        await EnsureRolePermissionsAsync(db, cancellationToken);
        await LinkUsersToRolesAsync(db, cancellationToken);
        await EnsureCompanyAsync(db, cancellationToken);
    }

    private static async Task EnsureRolesAsync(PdvDbContext db, CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.Now;
        foreach (var (code, name, description) in SystemRoles)
        {
            // The lookup skips soft-deleted rows, so a code whose only row is deleted gets a new
            // row added rather than the deleted one being revived.
            var existing = await db.Roles.FirstOrDefaultAsync(x => x.Code == code && x.DeletedAt == null, cancellationToken);
            if (existing is not null)
            {
                // Name and description are overwritten from SystemRoles and the role is forced
                // back to system and active, so edits to these fields of a system role do not
                // survive a reseed.
                existing.Name = name;
                existing.Description = description;
                existing.IsSystem = true;
                existing.IsActive = true;
                existing.UpdatedAt = now;
            }
            else
            {
                db.Roles.Add(new Role
                {
                    Code = code,
                    Name = name,
                    Description = description,
                    IsSystem = true,
                    IsActive = true,
                    CreatedAt = now,
                    UpdatedAt = now
                });
            }
        }

        // This save assigns Ids to newly added roles, which the grant step reads back from the
        // database.
        await db.SaveChangesAsync(cancellationToken);
    }

    private static async Task EnsurePermissionsAsync(PdvDbContext db, CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.Now;
        // Inactive permissions are loaded too, keyed case-insensitively so that a stored
        // "Sales.Sell" matches the catalogue's "sales.sell"; two stored codes differing only by
        // case would make ToDictionary throw.
        var existing = (await db.Permissions.ToListAsync(cancellationToken)).ToDictionary(x => x.Code, StringComparer.OrdinalIgnoreCase);

        foreach (var definition in PermissionCodes.All)
        {
            // Catalogue entries that are found are refreshed and reactivated, keeping their
            // CreatedAt; rows whose code is not in PermissionCodes.All are neither removed nor
            // deactivated.
            if (existing.TryGetValue(definition.Code, out var current))
            {
                current.Module = definition.Module;
                current.Name = definition.Name;
                current.Description = definition.Description;
                current.IsActive = true;
            }
            else
            {
                db.Permissions.Add(new Permission
                {
                    Code = definition.Code,
                    Module = definition.Module,
                    Name = definition.Name,
                    Description = definition.Description,
                    IsActive = true,
                    CreatedAt = now
                });
            }
        }

        await db.SaveChangesAsync(cancellationToken);
    }

    private static async Task EnsureRolePermissionsAsync(PdvDbContext db, CancellationToken cancellationToken)
    {
        var roles = await db.Roles.Where(x => x.DeletedAt == null).ToListAsync(cancellationToken);
        // The previous step reactivated every catalogue entry, so the only inactive rows left here
        // are codes outside PermissionCodes.All, and they are never granted by default.
        var permissions = await db.Permissions.Where(x => x.IsActive).ToListAsync(cancellationToken);
        // Defaults go only to a role with no grants yet; once given, the role's grants are the
        // administrator's, so a grant revoked from a system role stays revoked.
        var granted = (await db.RolePermissions.Select(x => x.RoleId).Distinct().ToListAsync(cancellationToken)).ToHashSet();

        var now = DateTimeOffset.Now;
        foreach (var role in roles)
        {
            if (granted.Contains(role.Id)) continue;
            // The code is upper-cased first, so a role stored as "gerente" still gets the GERENTE
            // set; ADMIN receives every active permission, and any other role code receives
            // nothing.
            IEnumerable<Permission> toAdd = role.Code.ToUpperInvariant() switch
            {
                "ADMIN" => permissions,
                "GERENTE" => permissions.Where(p => GerenteDefaultCodes.Contains(p.Code)),
                "CAIXA" => permissions.Where(p => CaixaDefaultCodes.Contains(p.Code)),
                _ => Array.Empty<Permission>()
            };

            foreach (var permission in toAdd)
                db.RolePermissions.Add(new RolePermission { RoleId = role.Id, PermissionId = permission.Id, GrantedAt = now });
        }

        await db.SaveChangesAsync(cancellationToken);
    }

    private static async Task LinkUsersToRolesAsync(PdvDbContext db, CancellationToken cancellationToken)
    {
        var roles = await db.Roles.Where(x => x.DeletedAt == null).ToDictionaryAsync(x => x.Code, StringComparer.OrdinalIgnoreCase, cancellationToken);
        var users = await db.Users.Where(x => x.DeletedAt == null).ToListAsync(cancellationToken);
        // A user with any assignment at all is skipped, so a role chosen later by an administrator
        // is not replaced by the one derived from the user's Role field.
        var linkedIds = (await db.UserRoleAssignments.Select(x => x.UserId).Distinct().ToListAsync(cancellationToken)).ToHashSet();

        var now = DateTimeOffset.Now;
        foreach (var user in users)
        {
            if (linkedIds.Contains(user.Id)) continue;
            var code = UserRoleCodes.FromEnum(user.Role);
            // A user whose derived code has no live role stays unlinked instead of failing the
            // seed.
            if (!roles.TryGetValue(code, out var role)) continue;
            db.UserRoleAssignments.Add(new UserRoleAssignment { UserId = user.Id, RoleId = role.Id, AssignedAt = now });
        }

        await db.SaveChangesAsync(cancellationToken);
    }

    private static async Task EnsureCompanyAsync(PdvDbContext db, CancellationToken cancellationToken)
    {
        // The company is identified by the fixed key 1, and an existing row is left untouched, so
        // its name is never reset here.
        var hasCompany = await db.Companies.AnyAsync(x => x.Id == 1, cancellationToken);
        if (hasCompany)
        {
            return;
        }

        var now = DateTimeOffset.Now;
        db.Companies.Add(new Company
        {
            Id = 1,
            LegalName = "Empresa",
            CreatedAt = now,
            UpdatedAt = now
        });

        await db.SaveChangesAsync(cancellationToken);
    }
}
