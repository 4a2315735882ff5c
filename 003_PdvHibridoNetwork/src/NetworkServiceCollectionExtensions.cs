using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

using PdvHibrido.Core;
using PdvHibrido.Core.Auth;
using PdvHibrido.Core.Network;
using PdvHibrido.Core.Security;

namespace PdvHibrido.Network;

public static class NetworkServiceCollectionExtensions
{
    /// <summary>
    /// Troca o modo local inteiro por um transparente: as mesmas interfaces IService que o
    /// dominio e as telas consomem, mas cada chamada executada na matriz. As paginas nao
    /// sabem qual fabrica escolheu e portanto nao precisam mudar. <paramref name="handler"/>
    /// existe so para a suite de testes apontar o cliente para um servidor em memoria.
    /// </summary>
    public static IServiceCollection AddNetworkTerminal(this IServiceCollection services,
        NetworkSettings settings, string? version = null, HttpMessageHandler? handler = null)
    {
        var baseUri = settings.ServerBaseUri()
            ?? throw new InvalidOperationException("Endereco do servidor invalido. Configure a conexao de rede.");

        services.AddSingleton(new RemoteConnection(baseUri, settings.AccessKey,
            version ?? AppVersion.Current, handler));

        foreach (var serviceType in RemoteServiceCatalog.Interfaces)
        {
            // A ultima fabrica registrada para esse IService e a que vale.
            var registered = services.LastOrDefault(d => d.ServiceType == serviceType);

            // Removing every registration keeps a leftover local factory from winning over the
            // proxy.
            services.RemoveAll(serviceType);

            if (serviceType == typeof(IAuthService))
            {
                // No terminal nao existe base de autenticacao: a matriz valida o login e
                // emite o token. A sessao desta instalacao espelha o perfil que veio de la
                // para o resto da janela do PDV.
                services.AddSingleton<IAuthService, RemoteAuthService>();
                // Auth gets no generic proxy and never reuses a local implementation.
                continue;
            }

            // Service remoto embrulhado no proprio local quando a fabrica que ele tinha
            // mantinha metodos locais, para o estado nao se perder na troca de modo.
            var hasLocalState = RemoteServiceCatalog.LocalMethods
                .Any(m => m.StartsWith(serviceType.Name + ".", StringComparison.Ordinal));
            // Null when no local methods exist or the previous registration was a factory or
            // instance, since ImplementationType is set only for type registrations; the proxy
            // then runs without a local target.
            var localType = hasLocalState ? registered?.ImplementationType : null;

            // The local instance is built once, inside the singleton factory, so it shares the
            // container's lifetime with the proxy.
            services.AddSingleton(serviceType, serviceProvider =>
                RemoteProxy.Create(serviceType, serviceProvider.GetRequiredService<RemoteConnection>(),
                    localType is null ? null : ActivatorUtilities.CreateInstance(serviceProvider, localType)));
        }

        return services;
    }
}

/// <summary>
/// Login do terminal: quem valida e a matriz, e ela e quem emite o token. A sessao local
/// recebe o mesmo perfil, para as paginas que ja leem <see cref="SessionManager"/> nao
/// precisarem saber de rede.
/// </summary>
internal sealed class RemoteAuthService : IAuthService
{
    private readonly RemoteConnection _connection;
    private readonly AuthSession _session;
    private readonly SessionManager _sessionManager;
    private readonly IAuthService _remote;

    public RemoteAuthService(RemoteConnection connection, AuthSession session, SessionManager sessionManager)
    {
        _connection = connection;
        _session = session;
        _sessionManager = sessionManager;
        _remote = RemoteProxy.Create<IAuthService>(connection, null);
    }

    public async Task<LoginResult> LoginAsync(string email, string password, CancellationToken cancellationToken = default)
    {
        LoginResponse response;
        try
        {
            // Null credentials become empty strings so the server, not this method, decides the
            // outcome.
            response = await _connection.LoginAsync(email ?? string.Empty, password ?? string.Empty, cancellationToken);
        }
        catch (RemoteServerException ex)
        {
            // Server failures become a failed login with the translated message instead of an
            // exception.
            return LoginResult.Fail(ex.Message);
        }

        // A reply counts as success only with a user and a non-empty token; a blank server message
        // falls back to the default text.
        if (!response.Success || response.User is null || string.IsNullOrEmpty(response.Token))
            return LoginResult.Fail(string.IsNullOrWhiteSpace(response.Message) ? "Nao foi possivel entrar." : response.Message);

        // The token is stored before the sessions are filled, so later proxy calls already carry
        // it.
        _connection.Token = response.Token;

        _sessionManager.SignIn(new SessionUser
        {
            Id = response.User.Id,
            Name = response.User.Name,
            Email = response.User.Email,
            RoleCodes = new HashSet<string>(response.RoleCodes, StringComparer.OrdinalIgnoreCase),
            PermissionCodes = new HashSet<string>(response.PermissionCodes, StringComparer.OrdinalIgnoreCase)
        });

        _session.SignIn(response.User);
        return LoginResult.Ok(response.User);
    }

    public Task<LoginResult> TryAuthorizeSupervisorAsync(string email, string password, string permissionCode,
        CancellationToken cancellationToken = default) =>
        _remote.TryAuthorizeSupervisorAsync(email, password, permissionCode, cancellationToken);
}
