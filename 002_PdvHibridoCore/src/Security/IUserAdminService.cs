/*
 * Declares the operator-management contract. Reads return User entities. Every write (create,
 * update, password change, activation toggle) reports its outcome through a SecurityActionResult.
 */
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Security;

/// <summary>Gestão de operadores (somente Admin/Gerente).</summary>
public interface IUserAdminService
{
    Task<IReadOnlyList<User>> ListAsync(CancellationToken cancellationToken = default);
    Task<User?> GetAsync(int id, CancellationToken cancellationToken = default);
    Task<SecurityActionResult> CreateAsync(string name, string email, string password, UserRole role, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes no password, so an existing user's credentials change through SetPasswordAsync
    /// instead; the initial password is set only at CreateAsync.
    /// </summary>
    Task<SecurityActionResult> UpdateAsync(int id, string name, string email, UserRole role, CancellationToken cancellationToken = default);
    Task<SecurityActionResult> SetPasswordAsync(int id, string password, CancellationToken cancellationToken = default);

    /// <summary>Inverte o Active. Impede desativar o último Admin ativo.</summary>
    Task<SecurityActionResult> ToggleActiveAsync(int id, CancellationToken cancellationToken = default);
}
