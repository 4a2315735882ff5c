using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Auth;

/// <summary>
/// Representa o usuário autenticado na instância do aplicativo.
/// Implementado como singleton de instância (DI) para compartilhar o estado
/// entre os ViewModels sem expor estado estático.
/// </summary>
public sealed class AuthSession
{    
    /// <summary>
    /// Usuário atualmente autenticado. Nulo quando não há sessão.
    /// </summary>
    public User? CurrentUser { get; private set; }

    /// <summary>Indica se existe um usuário logado.</summary>
    public bool IsAuthenticated => CurrentUser is not null;

    /// <summary>Armazena o usuário autenticado após login bem-sucedido.</summary>
    public void SignIn(User user)
    {
        CurrentUser = user;
    }

    /// <summary>Limpa a sessão atual (logout).</summary>
    public void SignOut()
    {
        CurrentUser = null;
    }

    /// <summary>Verifica se o usuário autenticado possui um dos perfis informados.</summary>
    public bool HasRole(params UserRole[] roles)
    {
        // An empty role list never grants access. Only the single Role property is checked, not
        // the UserRoles assignments.
        return CurrentUser is not null && roles.Length > 0 && roles.Contains(CurrentUser.Role);
    }

    /// <summary>
    /// Atalhos de autorização de navegação por perfil.
    /// </summary>
    public bool CanAccessCatalog => HasRole(UserRole.Admin, UserRole.Gerente);
    /// <summary>
    /// Admin and Gerente can reach the PDV as well as Caixa; settings and security are Admin-only.
    /// </summary>
    public bool CanAccessPos => HasRole(UserRole.Admin, UserRole.Gerente, UserRole.Caixa);
    public bool CanAccessSettings => HasRole(UserRole.Admin);
    public bool CanAccessSecurity => HasRole(UserRole.Admin);
}
