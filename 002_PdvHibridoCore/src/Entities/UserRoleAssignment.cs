/*
 * Join entity linking a user to a role by ids, with the time of assignment.
 */
namespace PdvHibrido.Core.Entities;

public class UserRoleAssignment
{
    public int UserId { get; set; }

    public int RoleId { get; set; }

    public DateTimeOffset AssignedAt { get; set; } = DateTimeOffset.Now;

    public User? User { get; set; }

    public Role? Role { get; set; }
}
