/*
 * Persisted user account with a single Role, a status, timestamps and a collection of role
 * assignments.
 */
using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Entities;

public class User
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Email { get; set; } = string.Empty;

    public string PasswordHash { get; set; } = string.Empty;

    /// <summary>
    /// New users default to the Caixa role and Active status.
    /// </summary>
    public UserRole Role { get; set; } = UserRole.Caixa;

    public UserStatus Status { get; set; } = UserStatus.Active;

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;

    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;

    public DateTimeOffset? LastLoginAt { get; set; }

    /// <summary>
    /// Nullable; a non-null value records when the account was deleted.
    /// </summary>
    public DateTimeOffset? DeletedAt { get; set; }

    /// <summary>
    /// Initialized empty so assignments can be added without a null check.
    /// </summary>
    public ICollection<UserRoleAssignment> UserRoles { get; set; } = new List<UserRoleAssignment>();
}
