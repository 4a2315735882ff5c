/*
 * Defines a role that holds permissions and is assigned to users, with soft-delete and system
 * flags.
 */
namespace PdvHibrido.Core.Entities;

public class Role
{
    public int Id { get; set; }

    public string Code { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    /// <summary>
    /// Nothing here enforces IsSystem or IsActive; PermissionAdminService filters roles only by
    /// DeletedAt.
    /// </summary>
    public bool IsSystem { get; set; }

    public bool IsActive { get; set; } = true;

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;

    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;

    /// <summary>
    /// A non-null value hides the role from listing and blocks changes to its permissions.
    /// </summary>
    public DateTimeOffset? DeletedAt { get; set; }

    public ICollection<RolePermission> RolePermissions { get; set; } = new List<RolePermission>();

    public ICollection<UserRoleAssignment> UserRoles { get; set; } = new List<UserRoleAssignment>();
}
