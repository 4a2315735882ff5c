/*
 * Defines one permission in the catalogue that is granted to roles through RolePermission rows.
 */
namespace PdvHibrido.Core.Entities;

public class Permission
{
    public int Id { get; set; }

    /// <summary>
    /// PermissionAdminService matches requested codes against this field without regard to case.
    /// </summary>
    public string Code { get; set; } = string.Empty;

    public string Module { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    /// <summary>
    /// Inactive permissions are hidden from the permission list but can still be granted and are
    /// still reported.
    /// </summary>
    public bool IsActive { get; set; } = true;

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;

    public ICollection<RolePermission> RolePermissions { get; set; } = new List<RolePermission>();
}
