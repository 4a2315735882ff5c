using PdvHibrido.Core.Entities;

namespace PdvHibrido.Core.Security;

/// <summary>
/// Gerência da matriz de permissões (Configurações &gt; Perfis &amp; Permissões).
/// O catálogo de permissões (<c>Permission</c>) é mantido pelo sistema; aqui só se
/// edita a associação papel &lt;-&gt; permissão.
/// </summary>
public interface IPermissionAdminService
{
    /// <summary>Todos os papéis do sistema (somente leitura).</summary>
    Task<IReadOnlyList<Role>> ListRolesAsync(CancellationToken cancellationToken = default);

    /// <summary>Catálogo de permissões (somente leitura).</summary>
    Task<IReadOnlyList<Permission>> ListPermissionsAsync(CancellationToken cancellationToken = default);

    /// <summary>Códigos de permissão atribuídos hoje a um papel (a partir de <c>RolePermission</c>).</summary>
    Task<IReadOnlyList<string>> GetRolePermissionCodesAsync(int roleId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sincroniza as permissões de um papel: insere as ausentes e remove as que não estão
    /// mais marcadas. Códigos inexistentes no catálogo são ignorados.
    /// </summary>
    Task SetRolePermissionsAsync(int roleId, IEnumerable<string> codes, CancellationToken cancellationToken = default);
}
