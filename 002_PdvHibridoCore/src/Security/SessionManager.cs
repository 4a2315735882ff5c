namespace PdvHibrido.Core.Security;

/// <summary>Usuario autenticado na sessao do PDV.</summary>
public sealed class SessionUser
{
    public int Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    public IReadOnlySet<string> RoleCodes { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlySet<string> PermissionCodes { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
}

/// <summary>Gerencia o usuario logado para controle de acesso do balcao e retaguarda.</summary>
public sealed class SessionManager
{
    /// <summary>
    /// Each async flow sees its own value here, and child flows inherit a copy of it, so a scope
    /// opened on one flow never changes what another flow reads.
    /// </summary>
    private static readonly AsyncLocal<AmbientSession?> Ambient = new();
    private static SessionManager? _current;
    private readonly object _gate = new();
    private SessionUser? _user;

    public static SessionManager Current => _current ?? throw new InvalidOperationException("SessionManager nao inicializado.");

    public static void Configure(SessionManager instance) =>
        _current = instance ?? throw new ArgumentNullException(nameof(instance));

    public SessionUser? User
    {
        get
        {
            // A scope that is open wins even when it holds a null user, so inside a scope the
            // app-wide user is hidden.
            var ambient = Ambient.Value;
            if (ambient != null)
            {
                return ambient.User;
            }

            lock (_gate)
            {
                return _user;
            }
        }
    }

    public bool IsAuthenticated => User != null;

    public void SignIn(SessionUser user)
    {
        ArgumentNullException.ThrowIfNull(user);

        // Com o escopo ambiente aberto nesta pilha, o login vale apenas para
        // este fluxo (e suas continuacoes assincronas). Sem escopo, grava
        // no usuario do app.
        if (Ambient.Value != null)
        {
            // This replaces only the wrapper in this flow. Disposing the scope still restores the
            // value it saved when it opened.
            Ambient.Value = new AmbientSession(user);
            return;
        }

        lock (_gate)
        {
            _user = user;
        }
    }

    public void SignOut()
    {
        if (Ambient.Value != null)
        {
            // This puts in an empty wrapper rather than null, so the scope stays open and User
            // reads as null instead of falling back to the app user.
            Ambient.Value = new AmbientSession(null);
            return;
        }

        lock (_gate)
        {
            _user = null;
        }
    }

    /// <summary>
    /// Abre um escopo ambiente (por fluxo assincrono) com o usuario dado e
    /// restaura o anterior ao ser descartado.
    /// </summary>
    /// <remarks>
    /// O valor ambiente vem embrulhado em um registro para que a ausencia de
    /// escopo possa ser distinguida de "escopo com usuario nulo": sem escopo,
    /// User volta ao usuario do app; com escopo vazio, User e nulo.
    /// </remarks>
    public static IDisposable BeginAmbientUser(SessionUser? user)
    {
        // The previous wrapper, which may be null when no scope is open, is saved so that nested
        // scopes unwind in reverse order.
        var previous = Ambient.Value;
        Ambient.Value = new AmbientSession(user);
        return new AmbientScope(previous);
    }

    private sealed record AmbientSession(SessionUser? User);

    private sealed class AmbientScope : IDisposable
    {
        private readonly AmbientSession? _previous;
        private bool _disposed;

        public AmbientScope(AmbientSession? previous) => _previous = previous;

        public void Dispose()
        {
            // A second Dispose is ignored so that it cannot overwrite a value set by an inner or
            // later scope.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            Ambient.Value = _previous;
        }
    }

    /// <summary>
    /// Verifica se o usuario logado possui a permissao informada.
    /// ADMIN e considerado super usuario e possui todas as permissoes.
    /// </summary>
    public bool HasPermission(string permissionCode)
    {
        // An empty or blank code is refused even for ADMIN.
        if (string.IsNullOrWhiteSpace(permissionCode))
        {
            return false;
        }

        var user = User;
        if (user == null)
        {
            return false;
        }

        // Roles are compared ignoring case only when the set was built with the default comparer.
        // A set passed in through init keeps its own comparer.
        if (user.RoleCodes.Contains("ADMIN"))
        {
            return true;
        }

        return user.PermissionCodes.Contains(permissionCode);
    }

    /// <summary>
    /// Garante uma permissao; lanca <see cref="AuthorizationException" />
    /// caso o usuario logado nao possua o acesso solicitado.
    /// </summary>
    public void RequiresPermission(string permissionCode)
    {
        if (!HasPermission(permissionCode))
        {
            // The permission code travels in the exception so that callers can see which
            // permission was missing.
            throw new AuthorizationException(
                permissionCode,
                $"Seu usuario nao possui a permissao '{permissionCode}'. Solicite autorizacao de um gerente.");
        }
    }

    /// <summary>Atalho estatico para a sessao principal.</summary>
    public static void RequirePermission(string permissionCode) =>
        Current.RequiresPermission(permissionCode);

    /// <summary>Atalho estatico booleano, sem lancar excecao.</summary>
    public static bool CheckPermission(string permissionCode) =>
        Current.HasPermission(permissionCode);
}
