/*
 * Links a role to a permission, with the time the grant was made.
 */
namespace PdvHibrido.Core.Entities;

public class RolePermission
{
    public int RoleId { get; set; }

    public int PermissionId { get; set; }

    /// <summary>
    /// Set when the grant is added; grants that remain after a reconcile keep it.
    /// </summary>
    public DateTimeOffset GrantedAt { get; set; }

    public Role? Role { get; set; }

    public Permission? Permission { get; set; }
}
