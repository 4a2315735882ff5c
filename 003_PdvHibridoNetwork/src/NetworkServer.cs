/*
 * Runs an embedded Kestrel web server so other computers on the local network can use the
 * point-of-sale core. Desktop terminals call catalogued service methods by name through one JSON
 * RPC route, and phones use a smaller set of product, comanda, payment-method and checkout routes.
 * Every request must first carry the shared access key. Login and RPC also require the caller's
 * version header to match the server's. Apart from ping and login, each call needs a bearer token
 * issued at login, which is resolved to a session user through a short-lived in-memory cache. Each
 * call runs in its own DI scope with that user set as the ambient session, and a one-slot
 * semaphore makes mobile operations and most RPC calls run one at a time.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PdvHibrido.Core.Auth;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Comandas;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Network;
using PdvHibrido.Core.Security;
using PdvHibrido.Infrastructure.Auth;
using Serilog;

namespace PdvHibrido.Network;

/// <summary>
/// Servidor de rede da Padaria. Expoe os servicos do nucleo em HTTP para os computadores (terminais)
/// conectados na mesma rede.
///
/// Chamadas de escrita sao executadas uma por vez.
/// </summary>
public sealed class NetworkServer : IAsyncDisposable
{
    /// <summary>
    /// Root provider. Each request creates its own async scope from it, and the permission checks
    /// resolve SessionManager directly from it.
    /// </summary>
    private readonly IServiceProvider _services;
    /// <summary>
    /// Access key stored in normalized form, computed once, so CheckAccessKey only has to normalize
    /// the incoming header before comparing.
    /// </summary>
    private readonly string _accessKey;
    /// <summary>
    /// Issues the bearer tokens returned at login and validates them on every authenticated call. A
    /// valid token yields the user id that ResolveUserAsync looks up.
    /// </summary>
    private readonly SessionTokens _tokens;
    /// <summary>
    /// Version that clients must send in the version header for login and RPC. Ping reports it
    /// back.
    /// </summary>
    private readonly string _version;
    /// <summary>
    /// Running host, assigned only after a successful start. DisposeAsync stops it and sets it back
    /// to null.
    /// </summary>
    private WebApplication? _app;
    /// <summary>
    /// Cap on the number of products one mobile search returns. It is applied after the product
    /// service has produced its list.
    /// </summary>
    private const int MobileProductLimit = 500;
    /// <summary>
    /// Session users keyed by user id. Each entry expires UserCacheTtl after it was written, either
    /// by a login or by a database reload in ResolveUserAsync, which also removes it when the user
    /// can no longer be loaded.
    /// </summary>
    private readonly ConcurrentDictionary<int, (PdvHibrido.Core.Security.SessionUser User, DateTimeOffset Expires)> _users = new();
    /// <summary>
    /// One-slot gate. Every mobile operation, and every RPC call whose service is not marked to run
    /// outside it, waits here, so at most one of them runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);

    /// <summary>
    /// The constructor is private, so StartAsync is the only way to get an instance, and that
    /// instance is already listening.
    /// </summary>
    private NetworkServer(IServiceProvider services, NetworkSettings settings, string version)
    {
        _services = services;
        _accessKey = NetworkSettings.NormalizeKey(settings.AccessKey);
        _tokens = new SessionTokens(settings.SigningKey, null);
        _version = version;
    }

    /// <summary>
    /// Port actually bound, read back from Kestrel after start. It differs from the requested port
    /// when 0 let Kestrel choose one.
    /// </summary>
    public int Port { get; private set; }

    public static async Task<NetworkServer> StartAsync(IServiceProvider services, NetworkSettings settings,
        bool loopbackOnly = false, string? version = null, CancellationToken ct = default)
    {
        // Normalized turns port 0 into 5180; 0 is kept so Kestrel can pick a free port.
        var port = settings.Port;
        settings = settings.Normalized();
        var server = new NetworkServer(services, settings, version ?? PdvHibrido.Core.AppVersion.Current);
        // Any nonzero port comes from the normalized settings, so whatever Normalized does to it
        // also applies here.
        await server.StartCoreAsync(port == 0 ? 0 : settings.Port, loopbackOnly, ct);
        return server;
    }

    private async Task StartCoreAsync(int port, bool loopbackOnly, CancellationToken ct)
    {
        // The content root is the executable's folder and the environment is fixed to Production.
        // Host setup therefore does not follow the current directory or an environment setting.
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            ContentRootPath = AppContext.BaseDirectory,
            EnvironmentName = "Production"
        });
        // Removes the host's default logging providers. The server writes its own log lines
        // through the static Serilog Log.
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrel(options =>
        {
            // 16 × 1024 × 1024 = 16,777,216 bytes. Kestrel refuses larger request bodies before
            // any handler runs.
            options.Limits.MaxRequestBodySize = 16 * 1024 * 1024;
            if (loopbackOnly)
            {
                // With loopback only, just this machine can connect. The early return skips the
                // all-interfaces binding below.
                options.Listen(IPAddress.Loopback, port);
                return;
            }

            options.ListenAnyIP(port);
        });

        var app = builder.Build();
        // Ping checks only the access key. Login and RPC also pass through GuardAsync's version
        // check.
        app.MapGet("/api/ping", HandlePingAsync);
        app.MapPost("/api/login", HandleLoginAsync);
        // The {service} segment names a type known to RemoteServiceCatalog. The method signature
        // and the arguments travel in the JSON body.
        app.MapPost("/api/rpc/{service}", HandleRpcAsync);
        MapMobileRoutes(app);

        // All routes are mapped before the start. _app is assigned only after StartAsync succeeds,
        // so a failed start leaves nothing for DisposeAsync to stop.
        await app.StartAsync(ct);
        _app = app;

        var addresses = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>();
        var address = addresses?.Addresses.FirstOrDefault();
        Port = address != null
            && Uri.TryCreate(address.Replace("*", "localhost").Replace("+", "localhost"), UriKind.Absolute, out var uri)
            ? uri.Port
            : port;
        Log.Information("Servidor de rede da Padaria ouvindo na porta {Port}", Port);
    }

    /// <summary>
    /// Lists IPv4 addresses that terminals could use to reach this machine. It keeps interfaces
    /// that are up and are not loopback or tunnel, drops loopback and 169.254.x.x link-local
    /// addresses, and removes duplicates. If enumeration throws NetworkInformationException, the
    /// list is empty.
    /// </summary>
    public static IReadOnlyList<string> LocalAddresses()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address))
                .Select(a => a.Address.ToString())
                .Where(a => !a.StartsWith("169.254.", StringComparison.Ordinal))
                .Distinct()
                .ToList();
        }
        catch (NetworkInformationException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Checks the key but not the version, and answers with the server's version and machine name.
    /// A terminal on another version therefore still gets a reply showing which version the server
    /// runs.
    /// </summary>
    private async Task HandlePingAsync(HttpContext ctx)
    {
        if (!CheckAccessKey(ctx))
        {
            await WriteErrorAsync(ctx, StatusCodes.Status401Unauthorized, "access",
                "Chave de acesso incorreta. Confira a chave mostrada no computador servidor.");
            return;
        }

        await WriteJsonAsync(ctx, new PingResponse
        {
            App = "padaria",
            Version = _version,
            Server = Environment.MachineName
        }, typeof(PingResponse));
    }

    /// <summary>
    /// Desktop login. After GuardAsync it verifies email and password. On success it returns the
    /// user without the password hash, a signed token for the user's id, and the user's role and
    /// permission codes.
    /// </summary>
    private async Task HandleLoginAsync(HttpContext ctx)
    {
        if (!await GuardAsync(ctx))
        {
            return;
        }

        // A body that deserializes to null, such as the JSON literal null, is replaced by a
        // default LoginRequest.
        var request = await JsonSerializer.DeserializeAsync<LoginRequest>(ctx.Request.Body, RpcJson.Options, ctx.RequestAborted)
            ?? new LoginRequest();

        await using var scope = _services.CreateAsyncScope();
        // AuthService is built with ActivatorUtilities from the request scope. Its constructor
        // dependencies therefore come from this scope, even though AuthService itself is not
        // resolved as a registration.
        var authService = ActivatorUtilities.CreateInstance<AuthService>(scope.ServiceProvider);
        var (result, sessionUser) = await authService.VerifyCredentialsAsync(
            request.Email, request.Password, ctx.RequestAborted);

        var response = new LoginResponse { Success = result.Success, Message = result.Message };
        if (result.Success && result.User != null && sessionUser != null)
        {
            // Blanks the hash on the user object before that object is serialized into the
            // response.
            result.User.PasswordHash = string.Empty;
            response.User = result.User;
            response.Token = _tokens.Issue(result.User.Id);
            response.RoleCodes = sessionUser.RoleCodes.ToList();
            response.PermissionCodes = sessionUser.PermissionCodes.ToList();
            // Seeds the cache so the first RPC calls after login can skip reloading the user from
            // the database.
            _users[sessionUser.Id] = (sessionUser, DateTimeOffset.UtcNow + UserCacheTtl);
            Log.Information("Terminal {Terminal} entrou como {Email}", TerminalName(ctx), result.User.Email);
        }

        // A failed login still answers with status 200. Success and Message in the body carry the
        // outcome.
        await WriteJsonAsync(ctx, response, typeof(LoginResponse));
    }

    /// <summary>
    /// Generic RPC handler. It runs a catalogued service method with arguments taken from the body,
    /// under the caller's identity, and writes the method's result as JSON.
    /// </summary>
    private async Task HandleRpcAsync(HttpContext ctx)
    {
        if (!await GuardAsync(ctx))
        {
            return;
        }

        var user = await ResolveUserAsync(ctx);
        if (user == null)
        {
            await WriteErrorAsync(ctx, StatusCodes.Status401Unauthorized, "session",
                "Sessao expirada ou usuario desativado. Entre novamente.");
            return;
        }

        // Resolves the service by name, reads the call, then finds the method by its signature.
        // Any failed lookup, or a Type.Method name listed in BlockedMethods, is answered with the
        // same 400 error of kind "version".
        var serviceName = ctx.Request.RouteValues["service"] as string ?? string.Empty;
        var serviceType = RemoteServiceCatalog.Find(serviceName);
        var call = await JsonSerializer.DeserializeAsync<RpcCall>(ctx.Request.Body, RpcJson.Options, ctx.RequestAborted);
        var method = serviceType == null || call == null ? null : RemoteServiceCatalog.FindMethod(serviceType, call.Signature);
        if (serviceType == null || call == null || method == null
            || RemoteServiceCatalog.BlockedMethods.Contains(serviceType.Name + "." + method.Name))
        {
            await WriteErrorAsync(ctx, StatusCodes.Status400BadRequest, "version",
                $"Operacao nao reconhecida pelo servidor ({serviceName}). Confira se as versoes sao iguais.");
            return;
        }

        // Services marked to run outside the gate skip it entirely and may run alongside other
        // calls.
        var serialize = !RemoteServiceCatalog.RunsOutsideWriteGate(serviceType);
        if (serialize)
        {
            // The wait sits outside the try. A wait cancelled by the client throws before the
            // finally is reached, so no slot is released that was never taken.
            await _writeGate.WaitAsync(ctx.RequestAborted);
        }

        try
        {
            // A new scope per call gives the service its own scoped dependencies, which are
            // disposed when the call ends.
            await using var scope = _services.CreateAsyncScope();
            var service = scope.ServiceProvider.GetRequiredService(serviceType);
            var args = BindArguments(method, call, ctx.RequestAborted);
            object? result;
            // The ambient user is set only around the invocation, so permission checks inside the
            // service see the caller.
            using (SessionManager.BeginAmbientUser(user))
            {
                result = await InvokeAsync(method, service, args);
            }

            // Serialized with the type from ResultType rather than the runtime type. For Task<T>
            // the T value is written; for Task or void, null is written.
            await WriteJsonAsync(ctx, result, ResultType(method));
        }
        catch (Exception ex)
        {
            // method.Invoke wraps exceptions thrown synchronously in a TargetInvocationException.
            // Unwrapping exposes the service's own exception for matching and reporting.
            // Exceptions from the awaited task already arrive unwrapped.
            var error = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;

            // A permission failure becomes 403, with the denied permission code carried in the
            // error body.
            if (error is AuthorizationException denied)
            {
                await WriteErrorAsync(ctx, StatusCodes.Status403Forbidden, "authorization", denied.Message, denied.PermissionCode);
                return;
            }

            // Only a cancellation while the terminal's request is aborted writes nothing.
            // Cancellations from any other source fall through to the 500 below.
            if (error is OperationCanceledException && ctx.RequestAborted.IsCancellationRequested)
            {
                return;
            }

            Log.Warning(error, "Falha em {Service}.{Method} pedida pelo terminal {Terminal}",
                serviceName, method.Name, TerminalName(ctx));
            // The exception message is sent back to the terminal unchanged, with status 500.
            await WriteErrorAsync(ctx, StatusCodes.Status500InternalServerError, "error", error.Message);
        }
        finally
        {
            // Releases only if this call took the gate, which keeps the semaphore count at most
            // one.
            if (serialize)
            {
                _writeGate.Release();
            }
        }
    }

    /// <summary>
    /// Maps JSON arguments onto method parameters in order. A CancellationToken parameter gets the
    /// request token and a progress parameter gets null; neither consumes a JSON argument. Every
    /// other parameter takes the next argument, or its default value (or null) once the arguments
    /// run out. Example: for (int id, string note = "x", CancellationToken ct) with Args ["5"], the
    /// result is [5, "x", request token].
    /// </summary>
    private static object?[] BindArguments(MethodInfo method, RpcCall call, CancellationToken ct)
    {
        var parameters = method.GetParameters();
        var args = new object?[parameters.Length];
        var next = 0;
        for (var i = 0; i < parameters.Length; i++)
        {
            var parameter = parameters[i];
            if (parameter.ParameterType == typeof(CancellationToken))
            {
                args[i] = ct;
            }
            else if (RemoteServiceCatalog.IsProgress(parameter.ParameterType))
            {
                args[i] = null;
            }
            else if (next < call.Args.Count)
            {
                // Each argument is raw JSON, deserialized to the parameter's declared type with
                // the shared RPC options. Arguments beyond the available parameters are never
                // read.
                args[i] = JsonSerializer.Deserialize(call.Args[next++], parameter.ParameterType, RpcJson.Options);
            }
            else
            {
                // A parameter with no argument and no default receives null.
                args[i] = parameter.HasDefaultValue ? parameter.DefaultValue : null;
            }
        }

        return args;
    }

    /// <summary>
    /// Invokes the method by reflection and returns a non-Task result as is. A Task is awaited
    /// first; for a generic return type the Result property is then read by reflection, and a plain
    /// Task yields null.
    /// </summary>
    private static async Task<object?> InvokeAsync(MethodInfo method, object target, object?[] args)
    {
        var result = method.Invoke(target, args);
        if (result is not Task task)
        {
            return result;
        }

        await task;
        return method.ReturnType.IsGenericType
            ? method.ReturnType.GetProperty("Result")!.GetValue(task)
            : null;
    }

    /// <summary>
    /// Picks the type to serialize with: object for Task and void, T for Task&lt;T&gt;, and the
    /// declared return type for anything else.
    /// </summary>
    private static Type ResultType(MethodInfo method)
    {
        var type = method.ReturnType;
        if (type == typeof(Task) || type == typeof(void))
        {
            return typeof(object);
        }

        if (!type.IsGenericType || type.GetGenericTypeDefinition() != typeof(Task<>))
        {
            return type;
        }

        return type.GetGenericArguments()[0];
    }

    /// <summary>
    /// Turns the bearer token into a session user. The token must validate first. A cache entry
    /// that has not expired is returned without touching the database; otherwise the user is
    /// reloaded in a new scope and cached again. Returns null for a missing or invalid token, or
    /// when no session user can be loaded.
    /// </summary>
    private async Task<PdvHibrido.Core.Security.SessionUser?> ResolveUserAsync(HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        // "Bearer " is matched case-insensitively and is 7 characters long, so the slice starts
        // right after it and is then trimmed. A missing header or another scheme gives a null
        // token, which is left for TryValidate.
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
        if (!_tokens.TryValidate(token, out var userId))
        {
            return null;
        }

        if (_users.TryGetValue(userId, out var cached) && cached.Expires > DateTimeOffset.UtcNow)
        {
            return cached.User;
        }

        await using var scope = _services.CreateAsyncScope();
        var user = await ActivatorUtilities.CreateInstance<AuthService>(scope.ServiceProvider)
            .LoadSessionUserAsync(userId, ctx.RequestAborted);
        if (user == null)
        {
            // Drops any expired entry for this id so later calls do not keep finding it.
            _users.TryRemove(userId, out _);
            return null;
        }

        // The entry lives for UserCacheTtl: a user loaded at time t is served from memory until t
        // + 15 s. Changes to that user in the database can therefore take up to 15 seconds to
        // show.
        _users[userId] = (user, DateTimeOffset.UtcNow + UserCacheTtl);
        return user;
    }

    /// <summary>
    /// Gate for desktop endpoints. A wrong access key gives 401. A version header that is not
    /// exactly the server's version gives 409; the comparison is ordinal, so case matters. An
    /// absent header appears as "?" in the message.
    /// </summary>
    private async Task<bool> GuardAsync(HttpContext ctx)
    {
        if (!CheckAccessKey(ctx))
        {
            await WriteErrorAsync(ctx, StatusCodes.Status401Unauthorized, "access",
                "Chave de acesso incorreta. Confira a chave mostrada no computador servidor.");
            return false;
        }

        var version = ctx.Request.Headers[RemoteConnection.VersionHeader].ToString();
        if (!string.Equals(version, _version, StringComparison.Ordinal))
        {
            await WriteErrorAsync(ctx, StatusCodes.Status409Conflict, "version",
                $"A versao deste terminal ({(version.Length == 0 ? "?" : version)}) e diferente da do servidor ({_version}). "
                + "Atualize os dois computadores para a mesma versao.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Normalizes the header the same way as the stored key, then compares UTF-8 bytes with
    /// FixedTimeEquals, whose running time does not depend on where the bytes differ. The lengths
    /// must match and be nonzero, so an empty header never passes, even if the stored key is empty.
    /// </summary>
    private bool CheckAccessKey(HttpContext ctx)
    {
        var given = Encoding.UTF8.GetBytes(NetworkSettings.NormalizeKey(ctx.Request.Headers[RemoteConnection.KeyHeader].ToString()));
        var expected = Encoding.UTF8.GetBytes(_accessKey);
        return given.Length == expected.Length && given.Length != 0
            && CryptographicOperations.FixedTimeEquals(given, expected);
    }

    /// <summary>
    /// Log label: the terminal-name header, or "?" when it is absent, followed by the remote IP
    /// address in parentheses.
    /// </summary>
    private static string TerminalName(HttpContext ctx)
    {
        var name = ctx.Request.Headers[RemoteConnection.TerminalHeader].ToString();
        return $"{(name.Length == 0 ? "?" : name)} ({ctx.Connection.RemoteIpAddress})";
    }

    /// <summary>
    /// The status is set before writing, because the body starts the response. The permission field
    /// is filled only for authorization errors.
    /// </summary>
    private static async Task WriteErrorAsync(HttpContext ctx, int status, string kind, string message, string? permission = null)
    {
        ctx.Response.StatusCode = status;
        await WriteJsonAsync(ctx, new RpcError { Kind = kind, Message = message, Permission = permission }, typeof(RpcError));
    }

    /// <summary>
    /// Serializes with RpcJson.Options and the declared type passed in, so values are written in
    /// the shape that type declares.
    /// </summary>
    private static async Task WriteJsonAsync(HttpContext ctx, object? value, Type type)
    {
        ctx.Response.ContentType = "application/json; charset=utf-8";
        await JsonSerializer.SerializeAsync(ctx.Response.Body, value, type, RpcJson.Options, ctx.RequestAborted);
    }

    /// <summary>
    /// Stops the host first, and disposes it in the finally even if stopping throws. The gate is
    /// disposed last. If start never completed, _app is null and only the gate is disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_app != null)
        {
            try
            {
                await _app.StopAsync();
            }
            finally
            {
                await _app.DisposeAsync();
                _app = null;
            }
        }

        _writeGate.Dispose();
    }

    /// <summary>Rotas do celular: produtos, comandas, formas de pagamento e finalizacao da venda.</summary>
    private void MapMobileRoutes(WebApplication app)
    {
        // Mobile routes never check the version header. Every one checks the access key, and all
        // except ping and login also require a bearer token. The {id:int} and {itemId:int}
        // constraints keep non-numeric segments from matching these routes.
        app.MapGet("/api/mobile/ping", HandleMobilePingAsync);
        app.MapPost("/api/mobile/login", HandleMobileLoginAsync);
        app.MapGet("/api/mobile/products", HandleMobileProductsAsync);
        app.MapGet("/api/mobile/comandas", HandleMobileListAsync);
        app.MapGet("/api/mobile/comandas/{id:int}", HandleMobileGetAsync);
        app.MapPost("/api/mobile/comandas", HandleMobileOpenAsync);
        app.MapPost("/api/mobile/comandas/{id:int}/items", HandleMobileAddItemAsync);
        app.MapPost("/api/mobile/comandas/items/{itemId:int}/quantity", HandleMobileQuantityAsync);
        app.MapPost("/api/mobile/comandas/items/{itemId:int}/void", HandleMobileVoidItemAsync);
        app.MapPost("/api/mobile/comandas/{id:int}/cancel", HandleMobileCancelAsync);
        app.MapGet("/api/mobile/payment-methods", HandleMobilePaymentMethodsAsync);
        app.MapPost("/api/mobile/comandas/{id:int}/checkout", HandleMobileCheckoutAsync);
    }

    /// <summary>
    /// Mobile ping reports the fixed number 2 and the machine name instead of the program version.
    /// </summary>
    private async Task HandleMobilePingAsync(HttpContext ctx)
    {
        if (!CheckAccessKey(ctx))
        {
            await WriteMobileAsync(ctx, StatusCodes.Status401Unauthorized,
                new MobileMessage("Chave de acesso incorreta. Confira a chave no computador servidor."));
            return;
        }

        await WriteMobileAsync(ctx, StatusCodes.Status200OK,
            new MobilePing("padaria", Environment.MachineName, 2));
    }

    /// <summary>
    /// Same credential check as the desktop login, with mobile shapes. Failure is 401, with a
    /// fallback message when the service gives none. Success returns only the token, name and
    /// email, without role or permission lists.
    /// </summary>
    private async Task HandleMobileLoginAsync(HttpContext ctx)
    {
        if (!CheckAccessKey(ctx))
        {
            await WriteMobileAsync(ctx, StatusCodes.Status401Unauthorized,
                new MobileMessage("Chave de acesso incorreta. Confira a chave no computador servidor."));
            return;
        }

        LoginRequest request;
        try
        {
            // Malformed JSON is answered with 400. An empty body, or the JSON literal null,
            // becomes a default LoginRequest.
            request = await ReadMobileAsync<LoginRequest>(ctx) ?? new LoginRequest();
        }
        catch (JsonException)
        {
            await WriteMobileAsync(ctx, StatusCodes.Status400BadRequest, new MobileMessage("Pedido invalido."));
            return;
        }

        await using var scope = _services.CreateAsyncScope();
        var authService = ActivatorUtilities.CreateInstance<AuthService>(scope.ServiceProvider);
        var (result, sessionUser) = await authService.VerifyCredentialsAsync(
            request.Email, request.Password, ctx.RequestAborted);

        if (!result.Success || result.User == null || sessionUser == null)
        {
            await WriteMobileAsync(ctx, StatusCodes.Status401Unauthorized, new MobileLoginResponse(
                false,
                string.IsNullOrWhiteSpace(result.Message) ? "Usuario ou senha incorretos." : result.Message,
                null, null, null));
            return;
        }

        _users[sessionUser.Id] = (sessionUser, DateTimeOffset.UtcNow + UserCacheTtl);
        Log.Information("Celular {Terminal} entrou como {Email}", TerminalName(ctx), result.User.Email);

        await WriteMobileAsync(ctx, StatusCodes.Status200OK, new MobileLoginResponse(
            true, result.Message, _tokens.Issue(result.User.Id), result.User.Name, result.User.Email));
    }

    /// <summary>
    /// Product search for the phone; requires sales.sell.
    /// </summary>
    private async Task HandleMobileProductsAsync(HttpContext ctx)
    {
        var user = await RequireMobileUserAsync(ctx);
        if (user == null || !await DenyUnlessAsync(ctx, user, "sales.sell",
            "Seu usuario nao pode lancar comandas. Peca a permissao de vender no Padaria."))
        {
            return;
        }

        // The q parameter is trimmed and cut to 80 characters. A blank query is passed to the
        // service as null.
        var query = (ctx.Request.Query["q"].ToString() ?? string.Empty).Trim();
        if (query.Length > 80)
        {
            query = query[..80];
        }

        // Runs inside RunMobileAsync, so even this read waits for the gate.
        await RunMobileAsync(ctx, user, async services =>
        {
            var products = services.GetRequiredService<IProductService>();
            var list = await products.ListAsync(
                string.IsNullOrWhiteSpace(query) ? null : query,
                null, true, null, null, true, ctx.RequestAborted);

            // Takes the first MobileProductLimit entries in the order the service returned them.
            var items = list.Take(MobileProductLimit).Select(MapProduct).ToList();
            await WriteMobileAsync(ctx, StatusCodes.Status200OK, new MobileProductList(items));
        });
    }

    /// <summary>
    /// Lists open comandas without items. Items is null there, so MobileJson leaves it out of the
    /// JSON.
    /// </summary>
    private async Task HandleMobileListAsync(HttpContext ctx)
    {
        var user = await RequireMobileUserAsync(ctx);
        if (user == null || !await DenyUnlessAsync(ctx, user, "sales.sell",
            "Seu usuario nao pode lancar comandas. Peca a permissao de vender no Padaria."))
        {
            return;
        }

        await RunMobileAsync(ctx, user, async services =>
        {
            var comandas = services.GetRequiredService<IComandaService>();
            var open = await comandas.ListOpenAsync(ctx.RequestAborted);

            // ItemCount counts only non-voided items, even though the items themselves are not
            // sent.
            var list = open.Select(c => MapComanda(c, false)).ToList();
            await WriteMobileAsync(ctx, StatusCodes.Status200OK, new MobileComandaList(list));
        });
    }

    /// <summary>
    /// Returns one comanda with its active items. A missing comanda and one that is not Open both
    /// give 404.
    /// </summary>
    private async Task HandleMobileGetAsync(HttpContext ctx)
    {
        var user = await RequireMobileUserAsync(ctx);
        if (user == null || !await DenyUnlessAsync(ctx, user, "sales.sell",
            "Seu usuario nao pode lancar comandas. Peca a permissao de vender no Padaria."))
        {
            return;
        }

        if (!TryRouteInt(ctx, "id", out var id))
        {
            await WriteMobileAsync(ctx, StatusCodes.Status400BadRequest, new MobileMessage("Comanda invalida."));
            return;
        }

        await RunMobileAsync(ctx, user, async services =>
        {
            var comandas = services.GetRequiredService<IComandaService>();
            var comanda = await comandas.GetAsync(id, ctx.RequestAborted);
            // Only Open comandas are shown, so a closed id gives the same answer as an unknown
            // one.
            if (comanda is null || comanda.Status != ComandaStatus.Open)
            {
                await WriteMobileAsync(ctx, StatusCodes.Status404NotFound,
                    new MobileMessage("Comanda nao encontrada ou nao esta aberta."));
                return;
            }

            await WriteMobileAsync(ctx, StatusCodes.Status200OK, MapComanda(comanda, true));
        });
    }

    /// <summary>
    /// Opens a comanda from an optional body. Every field may be absent; an empty body sends all
    /// nulls together with the default kind.
    /// </summary>
    private async Task HandleMobileOpenAsync(HttpContext ctx)
    {
        var user = await RequireMobileUserAsync(ctx);
        if (user == null || !await DenyUnlessAsync(ctx, user, "sales.sell",
            "Seu usuario nao pode lancar comandas. Peca a permissao de vender no Padaria."))
        {
            return;
        }

        MobileOpenBody? body;
        try
        {
            body = await ReadMobileAsync<MobileOpenBody>(ctx);
        }
        catch (JsonException)
        {
            await WriteMobileAsync(ctx, StatusCodes.Status400BadRequest, new MobileMessage("Pedido invalido."));
            return;
        }

        await RunMobileAsync(ctx, user, async services =>
        {
            var comandas = services.GetRequiredService<IComandaService>();
            // The authenticated user is recorded as the opener. The phone cannot choose it.
            var result = await comandas.OpenAsync(new OpenComandaRequest
            {
                DisplayNumber = body?.DisplayNumber,
                Label = body?.Label,
                Notes = body?.Notes,
                Kind = ParseKind(body?.Kind),
                OpenedByUserId = user.Id
            }, ctx.RequestAborted);

            // A service failure, or Data that is not a Comanda, becomes 422 with the service's
            // message.
            if (!result.Success || result.Data is not Comanda created)
            {
                await WriteMobileAsync(ctx, StatusCodes.Status422UnprocessableEntity, new MobileMessage(result.Message));
                return;
            }

            // The new comanda is fetched again, and the reply is built from what GetAsync returns
            // for it.
            var loaded = await comandas.GetAsync(created.Id, ctx.RequestAborted);
            if (loaded is null)
            {
                await WriteMobileAsync(ctx, StatusCodes.Status500InternalServerError,
                    new MobileMessage("Comanda aberta, mas nao foi possivel carrega-la."));
                return;
            }

            await WriteMobileAsync(ctx, StatusCodes.Status200OK, MapComanda(loaded, true));
        });
    }

    /// <summary>
    /// Adds a product to a comanda and replies with the whole comanda, read again after the add.
    /// </summary>
    private async Task HandleMobileAddItemAsync(HttpContext ctx)
    {
        var user = await RequireMobileUserAsync(ctx);
        if (user == null || !await DenyUnlessAsync(ctx, user, "sales.sell",
            "Seu usuario nao pode lancar comandas. Peca a permissao de vender no Padaria."))
        {
            return;
        }

        if (!TryRouteInt(ctx, "id", out var id))
        {
            await WriteMobileAsync(ctx, StatusCodes.Status400BadRequest, new MobileMessage("Comanda invalida."));
            return;
        }

        MobileItemBody? body;
        try
        {
            body = await ReadMobileAsync<MobileItemBody>(ctx);
        }
        catch (JsonException)
        {
            await WriteMobileAsync(ctx, StatusCodes.Status400BadRequest, new MobileMessage("Pedido invalido."));
            return;
        }

        // Quantity is decimal, so fractional amounts such as 0.35 are accepted. Zero or negative,
        // including a missing field that deserializes as 0, is refused with 422 before any service
        // call.
        if (body is null || body.ProductId <= 0 || body.Quantity <= 0m)
        {
            await WriteMobileAsync(ctx, StatusCodes.Status422UnprocessableEntity,
                new MobileMessage("Informe o produto e a quantidade."));
            return;
        }

        await RunMobileAsync(ctx, user, async services =>
        {
            var comandas = services.GetRequiredService<IComandaService>();
            // The acting user id is passed on, so the service can attribute the item to the
            // caller.
            var result = await comandas.AddItemAsync(id, body.ProductId, body.Quantity, user.Id, ctx.RequestAborted);
            if (!result.Success)
            {
                await WriteMobileAsync(ctx, StatusCodes.Status422UnprocessableEntity, new MobileMessage(result.Message));
                return;
            }

            await WriteComandaAsync(ctx, comandas, id);
        });
    }

    /// <summary>
    /// Changes an item's quantity by item id. The route carries no comanda id, so the id is looked
    /// up from the item after the change in order to return the updated comanda.
    /// </summary>
    private async Task HandleMobileQuantityAsync(HttpContext ctx)
    {
        var user = await RequireMobileUserAsync(ctx);
        if (user == null || !await DenyUnlessAsync(ctx, user, "sales.sell",
            "Seu usuario nao pode lancar comandas. Peca a permissao de vender no Padaria."))
        {
            return;
        }

        if (!TryRouteInt(ctx, "itemId", out var itemId))
        {
            await WriteMobileAsync(ctx, StatusCodes.Status400BadRequest, new MobileMessage("Item invalido."));
            return;
        }

        MobileQuantityBody? body;
        try
        {
            body = await ReadMobileAsync<MobileQuantityBody>(ctx);
        }
        catch (JsonException)
        {
            await WriteMobileAsync(ctx, StatusCodes.Status400BadRequest, new MobileMessage("Pedido invalido."));
            return;
        }

        if (body is null || body.Quantity <= 0m)
        {
            await WriteMobileAsync(ctx, StatusCodes.Status422UnprocessableEntity,
                new MobileMessage("Quantidade invalida."));
            return;
        }

        await RunMobileAsync(ctx, user, async services =>
        {
            var comandas = services.GetRequiredService<IComandaService>();
            var result = await comandas.SetItemQuantityAsync(itemId, body.Quantity, user.Id, ctx.RequestAborted);
            if (!result.Success)
            {
                await WriteMobileAsync(ctx, StatusCodes.Status422UnprocessableEntity, new MobileMessage(result.Message));
                return;
            }

            // When no item row has this id the lookup yields 0, and WriteComandaAsync writes 404
            // if GetAsync finds no comanda for it.
            var comandaId = await FindComandaIdByItemAsync(services, itemId, ctx.RequestAborted);
            await WriteComandaAsync(ctx, comandas, comandaId);
        });
    }

    /// <summary>
    /// Voids an item. Needs sales.cancel_item rather than sales.sell.
    /// </summary>
    private async Task HandleMobileVoidItemAsync(HttpContext ctx)
    {
        var user = await RequireMobileUserAsync(ctx);
        if (user == null || !await DenyUnlessAsync(ctx, user, "sales.cancel_item",
            "Seu usuario nao pode remover item da comanda."))
        {
            return;
        }

        if (!TryRouteInt(ctx, "itemId", out var itemId))
        {
            await WriteMobileAsync(ctx, StatusCodes.Status400BadRequest, new MobileMessage("Item invalido."));
            return;
        }

        await RunMobileAsync(ctx, user, async services =>
        {
            // The comanda id is read before the void, so it is in hand for the reply whatever the
            // void does to the item row.
            var comandaId = await FindComandaIdByItemAsync(services, itemId, ctx.RequestAborted);

            var comandas = services.GetRequiredService<IComandaService>();
            var result = await comandas.VoidItemAsync(itemId, user.Id, ctx.RequestAborted);
            if (!result.Success)
            {
                await WriteMobileAsync(ctx, StatusCodes.Status422UnprocessableEntity, new MobileMessage(result.Message));
                return;
            }

            await WriteComandaAsync(ctx, comandas, comandaId);
        });
    }

    /// <summary>
    /// Cancels an open comanda; a missing or closed one gives 404. The extra sales.cancel_sale
    /// check reads SessionManager from the root provider and sees the caller because RunMobileAsync
    /// has set the user as ambient.
    /// </summary>
    private async Task HandleMobileCancelAsync(HttpContext ctx)
    {
        var user = await RequireMobileUserAsync(ctx);
        if (user == null || !await DenyUnlessAsync(ctx, user, "sales.sell",
            "Seu usuario nao pode lancar comandas. Peca a permissao de vender no Padaria."))
        {
            return;
        }

        if (!TryRouteInt(ctx, "id", out var id))
        {
            await WriteMobileAsync(ctx, StatusCodes.Status400BadRequest, new MobileMessage("Comanda invalida."));
            return;
        }

        await RunMobileAsync(ctx, user, async services =>
        {
            var comandas = services.GetRequiredService<IComandaService>();
            var comanda = await comandas.GetAsync(id, ctx.RequestAborted);
            if (comanda is null || comanda.Status != ComandaStatus.Open)
            {
                await WriteMobileAsync(ctx, StatusCodes.Status404NotFound,
                    new MobileMessage("Comanda nao encontrada ou nao esta aberta."));
                return;
            }

            // Comanda com itens so some por cancelamento de venda; conta vazia o atendente descarta.
            if (comanda.Items.Any(i => i.VoidedAt is null)
                && !_services.GetRequiredService<SessionManager>().HasPermission("sales.cancel_sale"))
            {
                await WriteMobileAsync(ctx, StatusCodes.Status403Forbidden, new MobileMessage(
                    "Comanda com itens so pode ser cancelada por quem tem permissao de cancelar venda."));
                return;
            }

            // A service failure gives 422. Success answers 200 with just the service's message.
            var result = await comandas.CancelAsync(id, user.Id, ctx.RequestAborted);
            if (!result.Success)
            {
                await WriteMobileAsync(ctx, StatusCodes.Status422UnprocessableEntity, new MobileMessage(result.Message));
                return;
            }

            await WriteMobileAsync(ctx, StatusCodes.Status200OK, new MobileMessage(result.Message));
        });
    }

    /// <summary>
    /// Active payment methods for the phone, excluding OnAccount, ordered by SortOrder and then by
    /// name, with the kind sent as its enum name.
    /// </summary>
    private async Task HandleMobilePaymentMethodsAsync(HttpContext ctx)
    {
        var user = await RequireMobileUserAsync(ctx);
        if (user == null || !await DenyUnlessAsync(ctx, user, "sales.sell",
            "Seu usuario nao pode lancar comandas. Peca a permissao de vender no Padaria."))
        {
            return;
        }

        await RunMobileAsync(ctx, user, async services =>
        {
            var methods = services.GetRequiredService<PdvHibrido.Core.Operations.IPaymentMethodService>();
            var list = await methods.ListAsync(activeOnly: true, ctx.RequestAborted);

            // OnAccount is filtered out here and refused again at checkout, so it can neither be
            // offered nor used from the phone.
            var open = list.Where(x => x.Kind != PaymentMethod.OnAccount)
                .OrderBy(x => x.SortOrder).ThenBy(x => x.Name)
                .Select(x => new MobilePaymentMethod(x.Id, x.Name, x.Kind.ToString(), x.SortOrder))
                .ToList();

            await WriteMobileAsync(ctx, StatusCodes.Status200OK, new MobilePaymentMethodList(open));
        });
    }

    /// <summary>
    /// Finalizes a comanda as a sale with a single payment line. Checks run in this order: route
    /// id; body with a positive method id and amount; comanda open; cart not empty; a usable open
    /// cash register; payment method active and not OnAccount. Each failure returns before the sale
    /// is attempted.
    /// </summary>
    private async Task HandleMobileCheckoutAsync(HttpContext ctx)
    {
        var user = await RequireMobileUserAsync(ctx);
        if (user == null || !await DenyUnlessAsync(ctx, user, "sales.sell",
            "Seu usuario nao pode lancar comandas. Peca a permissao de vender no Padaria."))
        {
            return;
        }

        if (!TryRouteInt(ctx, "id", out var id))
        {
            await WriteMobileAsync(ctx, StatusCodes.Status400BadRequest, new MobileMessage("Comanda invalida."));
            return;
        }

        MobileCheckoutBody? body;
        try
        {
            body = await ReadMobileAsync<MobileCheckoutBody>(ctx);
        }
        catch (JsonException)
        {
            await WriteMobileAsync(ctx, StatusCodes.Status400BadRequest, new MobileMessage("Pedido invalido."));
            return;
        }

        if (body is null || body.PaymentMethodId <= 0 || body.Amount <= 0m)
        {
            await WriteMobileAsync(ctx, StatusCodes.Status400BadRequest,
                new MobileMessage("Informe a forma e o valor do pagamento."));
            return;
        }

        await RunMobileAsync(ctx, user, async services =>
        {
            var comandas = services.GetRequiredService<IComandaService>();
            var comanda = await comandas.GetAsync(id, ctx.RequestAborted);
            if (comanda is null || comanda.Status != ComandaStatus.Open)
            {
                await WriteMobileAsync(ctx, StatusCodes.Status404NotFound,
                    new MobileMessage("Comanda nao encontrada ou nao esta aberta."));
                return;
            }

            // The comanda service builds the cart, which is passed unchanged as the sale's items.
            var cart = await comandas.BuildCartAsync(id, ctx.RequestAborted);
            if (cart.Count == 0)
            {
                await WriteMobileAsync(ctx, StatusCodes.Status422UnprocessableEntity,
                    new MobileMessage("Adicione itens antes de finalizar."));
                return;
            }

            // When no register fits, the resolver's message is sent. The fallback text covers a
            // null message.
            var (cash, cashMessage) = await ResolveMobileCashAsync(services, user.Id, ctx.RequestAborted);
            if (cash is null)
            {
                await WriteMobileAsync(ctx, StatusCodes.Status422UnprocessableEntity,
                    new MobileMessage(cashMessage ?? "Nenhum caixa aberto. Abra o caixa no computador."));
                return;
            }

            var methods = services.GetRequiredService<PdvHibrido.Core.Operations.IPaymentMethodService>();
            var paymentMethods = await methods.ListAsync(activeOnly: true, ctx.RequestAborted);
            // The id is searched only among active methods, so an inactive id is refused just like
            // an unknown one.
            var method = paymentMethods.FirstOrDefault(x => x.Id == body.PaymentMethodId);
            if (method is null || method.Kind == PaymentMethod.OnAccount)
            {
                await WriteMobileAsync(ctx, StatusCodes.Status422UnprocessableEntity,
                    new MobileMessage("Forma de pagamento invalida ou inativa."));
                return;
            }

            var sales = services.GetRequiredService<PdvHibrido.Core.Operations.ISaleService>();
            // Customer and discount come from the comanda. AllowSharedCash is true whenever the
            // chosen register belongs to another user, for example when the phone user sells on
            // someone else's open register.
            var result = await sales.CheckoutAsync(new PdvHibrido.Core.Operations.CheckoutRequest
            {
                CashRegisterId = cash.Id,
                SellerUserId = user.Id,
                CustomerId = comanda.CustomerId,
                DiscountAmount = comanda.DiscountAmount,
                AllowSharedCash = cash.UserId != user.Id,
                ComandaId = comanda.Id,
                Items = cart,
                Payments = new[]
                {
                    new PdvHibrido.Core.Operations.PaymentLine
                    {
                        PaymentMethodId = method.Id,
                        Amount = body.Amount
                    }
                }
            }, ctx.RequestAborted);

            // Both the success flag and a Sale in Data are required. Otherwise the reply is 422
            // with the service's message, or a fallback when that message is blank.
            if (result.Data is not Sale sale || !result.Success)
            {
                await WriteMobileAsync(ctx, StatusCodes.Status422UnprocessableEntity,
                    new MobileMessage(string.IsNullOrWhiteSpace(result.Message)
                        ? "Nao foi possivel finalizar a venda." : result.Message));
                return;
            }

            Log.Information("Celular {Terminal} finalizou a comanda {Comanda} na venda {Sale} do caixa {Cash}",
                TerminalName(ctx), comanda.DisplayNumber, sale.SaleNumber, cash.Id);

            // Change is shown only when positive, with two decimals and the decimal separator of
            // the current culture. For example, a ChangeAmount of 2.5 appears as 2.50 or 2,50.
            var message = sale.ChangeAmount > 0m
                ? $"Venda {sale.SaleNumber} finalizada. Troco {sale.ChangeAmount:0.00}."
                : $"Venda {sale.SaleNumber} finalizada.";

            await WriteMobileAsync(ctx, StatusCodes.Status200OK,
                new MobileCheckoutResponse(sale.Id, sale.SaleNumber, sale.TotalAmount, sale.ChangeAmount, message));
        });
    }

    /// <summary>
    /// Mobile counterpart of GuardAsync plus ResolveUserAsync, without the version check. A wrong
    /// key or an unresolved token gives 401, and the reply is already written whenever null is
    /// returned.
    /// </summary>
    private async Task<PdvHibrido.Core.Security.SessionUser?> RequireMobileUserAsync(HttpContext ctx)
    {
        if (!CheckAccessKey(ctx))
        {
            await WriteMobileAsync(ctx, StatusCodes.Status401Unauthorized,
                new MobileMessage("Chave de acesso incorreta. Confira a chave no computador servidor."));
            return null;
        }

        var user = await ResolveUserAsync(ctx);
        if (user == null)
        {
            await WriteMobileAsync(ctx, StatusCodes.Status401Unauthorized,
                new MobileMessage("Sessao expirada. Entre novamente."));
            return null;
        }

        return user;
    }

    /// <summary>
    /// Checks a permission by briefly setting the user as ambient on the root SessionManager. On
    /// denial it writes 403 with the given message and returns false, so the caller only has to
    /// stop.
    /// </summary>
    private async Task<bool> DenyUnlessAsync(HttpContext ctx, PdvHibrido.Core.Security.SessionUser user,
        string permission, string message)
    {
        var sessions = _services.GetRequiredService<SessionManager>();
        bool allowed;
        using (SessionManager.BeginAmbientUser(user))
        {
            allowed = sessions.HasPermission(permission);
        }

        if (allowed)
        {
            return true;
        }

        await WriteMobileAsync(ctx, StatusCodes.Status403Forbidden, new MobileMessage(message));
        return false;
    }

    /// <summary>Roda uma operacao do celular na sessao do usuario, serializada como as demais chamadas.</summary>
    private async Task RunMobileAsync(HttpContext ctx, PdvHibrido.Core.Security.SessionUser user,
        Func<IServiceProvider, Task> action)
    {
        // Every mobile operation takes the gate, reads included. The wait is before the try, so an
        // abort during the wait skips the finally and releases nothing.
        await _writeGate.WaitAsync(ctx.RequestAborted);
        // The catch filter logs every failure except a cancellation caused by the phone aborting,
        // and answers 500 unless the action already started its reply. A client-caused
        // cancellation propagates out of this method.
        try
        {
            // The scope is created after the gate is taken and disposed before the gate is
            // released.
            await using var scope = _services.CreateAsyncScope();
            using (SessionManager.BeginAmbientUser(user))
            {
                await action(scope.ServiceProvider);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ctx.RequestAborted.IsCancellationRequested)
        {
            Log.Warning(ex, "Falha na API de comandas do celular {Terminal}", TerminalName(ctx));
            // Once the action has begun a response, its status and headers can no longer be
            // changed, so nothing more is written.
            if (!ctx.Response.HasStarted)
            {
                await WriteMobileAsync(ctx, StatusCodes.Status500InternalServerError,
                    new MobileMessage("Nao foi possivel concluir a operacao."));
            }
        }
        finally
        {
            // Runs only after a successful wait, which keeps the count at one.
            _writeGate.Release();
        }
    }

    /// <summary>
    /// Reads the comanda again and writes it with its active items, or writes 404 when it is not
    /// found.
    /// </summary>
    private static async Task WriteComandaAsync(HttpContext ctx, IComandaService comandas, int comandaId)
    {
        var comanda = await comandas.GetAsync(comandaId, ctx.RequestAborted);
        if (comanda is null)
        {
            await WriteMobileAsync(ctx, StatusCodes.Status404NotFound, new MobileMessage("Comanda nao encontrada."));
            return;
        }

        await WriteMobileAsync(ctx, StatusCodes.Status200OK, MapComanda(comanda, true));
    }

    /// <summary>
    /// Reads an item's ComandaId straight from a new untracked DbContext. Returns 0 when no item
    /// has that id.
    /// </summary>
    private static async Task<int> FindComandaIdByItemAsync(IServiceProvider services, int itemId, CancellationToken ct)
    {
        var dbFactory = services.GetRequiredService<IDbContextFactory<PdvHibrido.Infrastructure.Persistence.PdvDbContext>>();
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        return await db.ComandaItems.AsNoTracking()
            .Where(x => x.Id == itemId)
            .Select(x => x.ComandaId)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>Caixa aberto a usar no checkout do celular - o unico aberto, ou o do proprio usuario.</summary>
    private static async Task<(CashRegister? Cash, string? Message)> ResolveMobileCashAsync(
        IServiceProvider services, int userId, CancellationToken ct)
    {
        var dbFactory = services.GetRequiredService<IDbContextFactory<PdvHibrido.Infrastructure.Persistence.PdvDbContext>>();
        await using var db = await dbFactory.CreateDbContextAsync(ct);

        // Open registers sorted by Id.
        var open = await db.CashRegisters.AsNoTracking()
            .Where(x => x.Status == CashRegisterStatus.Open)
            .OrderBy(x => x.Id)
            .ToListAsync(ct);

        if (open.Count == 0)
        {
            return (null, "Nenhum caixa aberto. Abra o caixa no computador.");
        }

        if (open.Count == 1)
        {
            return (open[0], null);
        }

        // Reached only with two or more open registers. The user's own register wins, and among
        // several of theirs the lowest Id is chosen because of the sort above.
        var mine = open.FirstOrDefault(x => x.UserId == userId);
        return mine != null
            ? (mine, null)
            : (null, "Ha mais de um caixa aberto. Deixe so o caixa do dia aberto para o celular finalizar a venda.");
    }

    /// <summary>
    /// Returns null without reading when Content-Length is exactly 0. With no Content-Length, such
    /// as a chunked body, the body is parsed, and the JSON literal null also yields null. Malformed
    /// JSON throws JsonException, which callers turn into 400.
    /// </summary>
    private static async Task<T?> ReadMobileAsync<T>(HttpContext ctx) where T : class
    {
        if (ctx.Request.ContentLength == 0)
        {
            return null;
        }

        return await JsonSerializer.DeserializeAsync<T>(ctx.Request.Body, MobileJson, ctx.RequestAborted);
    }

    /// <summary>
    /// Status and content type are set before serializing, because they cannot change once the body
    /// starts.
    /// </summary>
    private static async Task WriteMobileAsync<T>(HttpContext ctx, int status, T body)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        await JsonSerializer.SerializeAsync(ctx.Response.Body, body, MobileJson, ctx.RequestAborted);
    }

    /// <summary>
    /// The route constraint already requires an int. This also rejects 0 and negative ids, so
    /// "/comandas/0" gets 400.
    /// </summary>
    private static bool TryRouteInt(HttpContext ctx, string name, out int id)
        => int.TryParse(ctx.Request.RouteValues[name]?.ToString(), out id) && id > 0;

    /// <summary>
    /// Case-insensitive enum parse. Null, empty or unrecognized text falls back to
    /// default(ComandaKind).
    /// </summary>
    private static ComandaKind ParseKind(string? kind)
        => Enum.TryParse<ComandaKind>(kind, true, out var parsed) ? parsed : default;

    /// <summary>
    /// Only non-voided items, ordered by AddedAt, count toward ItemCount and the item list.
    /// Subtotal, discount and total are copied from the comanda, not recomputed.
    /// </summary>
    private static MobileComanda MapComanda(Comanda comanda, bool includeItems)
    {
        var active = comanda.Items.Where(i => i.VoidedAt is null).OrderBy(i => i.AddedAt).ToList();

        return new MobileComanda(
            comanda.Id,
            comanda.DisplayNumber,
            comanda.Label,
            comanda.Kind.ToString(),
            comanda.Status.ToString(),
            comanda.Notes,
            comanda.OpenedAt,
            active.Count,
            comanda.Subtotal,
            comanda.DiscountAmount,
            comanda.Total,
            includeItems ? active.Select(MapItem).ToList() : null);
    }

    private static MobileItem MapItem(ComandaItem item) => new(
        item.Id,
        item.ProductId,
        item.Description,
        item.InternalCode,
        item.Quantity,
        item.UnitPrice,
        item.LineTotal,
        item.SoldByWeight);

    /// <summary>
    /// CategoryName is empty when Category is null, for example when the list was loaded without
    /// it.
    /// </summary>
    private static MobileProduct MapProduct(Product product) => new(
        product.Id,
        product.Description,
        product.InternalCode,
        product.Barcode,
        product.SalePrice,
        product.SoldByWeight,
        product.UnitType.ToString(),
        product.CategoryId,
        product.Category?.Name ?? string.Empty);

    /// <summary>Tempo que uma sessao de usuario guardada na memoria fica valida sem reconsultar o banco.</summary>
    private static readonly TimeSpan UserCacheTtl = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Nulls are omitted when
    /// writing, so Items on list entries and Token on a failed login do not appear.
    /// </summary>
    private static readonly JsonSerializerOptions MobileJson = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };
    private sealed record MobileMessage(string Message);
    private sealed record MobilePing(string App, string Server, int MobileApi);
    private sealed record MobileLoginResponse(bool Success, string? Message, string? Token, string? Name, string? Email);
    private sealed record MobileProductList(IReadOnlyList<MobileProduct> Products);
    private sealed record MobileProduct(
        int Id, string Description, string InternalCode, string? Barcode, decimal SalePrice,
        bool SoldByWeight, string Unit, int CategoryId, string CategoryName);
    private sealed record MobileComandaList(IReadOnlyList<MobileComanda> Comandas);
    /// <summary>
    /// Items is null for list entries and filled for single-comanda replies.
    /// </summary>
    private sealed record MobileComanda(
        int Id, string? DisplayNumber, string? Label, string Kind, string Status, string? Notes,
        DateTimeOffset OpenedAt, int ItemCount, decimal Subtotal, decimal DiscountAmount, decimal Total,
        IReadOnlyList<MobileItem>? Items);
    private sealed record MobileItem(
        int Id, int ProductId, string Description, string InternalCode, decimal Quantity, decimal UnitPrice,
        decimal LineTotal, bool SoldByWeight);
    /// <summary>
    /// Request bodies use settable properties, and every field is optional for deserialization.
    /// </summary>
    private sealed class MobileOpenBody
    {
        public string? DisplayNumber { get; set; }
        public string? Label { get; set; }
        public string? Notes { get; set; }
        public string? Kind { get; set; }
    }
    /// <summary>
    /// A missing ProductId or Quantity deserializes as 0, which HandleMobileAddItemAsync rejects.
    /// </summary>
    private sealed class MobileItemBody
    {
        public int ProductId { get; set; }
        public decimal Quantity { get; set; }
    }
    private sealed class MobileQuantityBody
    {
        public decimal Quantity { get; set; }
    }
    private sealed record MobilePaymentMethodList(IReadOnlyList<MobilePaymentMethod> PaymentMethods);
    private sealed record MobilePaymentMethod(int Id, string Name, string Kind, int SortOrder);
    private sealed record MobileCheckoutResponse(int SaleId, string SaleNumber, decimal Total, decimal Change, string Message);
    /// <summary>
    /// A missing PaymentMethodId or Amount deserializes as 0, which HandleMobileCheckoutAsync
    /// rejects with 400.
    /// </summary>
    private sealed class MobileCheckoutBody
    {
        public int PaymentMethodId { get; set; }
        public decimal Amount { get; set; }
    }
}
