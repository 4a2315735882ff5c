using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Json;

namespace PdvHibrido.Network;

/// <summary>
/// Generic proxy for any catalogued IService: each call becomes <c>POST /api/rpc/{IService}</c>,
/// except the catalogue's LocalMethods, which run on <c>localTarget</c> when there is one.
/// Public and non-sealed because DispatchProxy derives the runtime proxy from it.
/// </summary>
public class RemoteProxy : DispatchProxy
{
    /// <summary>
    /// Open generic of InvokeTypedAsync, closed per call with the T of Task&lt;T&gt; so the proxy
    /// can return a properly typed task.
    /// </summary>
    private static readonly MethodInfo InvokeTypedMethod =
        typeof(RemoteProxy).GetMethod(nameof(InvokeTypedAsync), BindingFlags.NonPublic | BindingFlags.Instance)!;

    private Type _serviceType = null!;
    private RemoteConnection _connection = null!;
    private object? _localTarget;

    public static object Create(Type serviceType, RemoteConnection connection, object? localTarget)
    {
        // The returned object derives from RemoteProxy, so the cast always succeeds; fields are
        // set afterwards because the proxy gets no constructor arguments.
        var proxy = DispatchProxy.Create(serviceType, typeof(RemoteProxy));
        var remote = (RemoteProxy)proxy;
        remote._serviceType = serviceType;
        remote._connection = connection;
        remote._localTarget = localTarget;
        return proxy;
    }

    public static T Create<T>(RemoteConnection connection, object? localTarget) where T : class =>
        (T)Create(typeof(T), connection, localTarget);

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        ArgumentNullException.ThrowIfNull(targetMethod);
        args ??= Array.Empty<object?>();

        // Local methods run only when a local target exists; without one they go remote. The key
        // is interface name plus method name, so overloads share one entry.
        if (_localTarget is not null
            && RemoteServiceCatalog.LocalMethods.Contains(_serviceType.Name + "." + targetMethod.Name))
        {
            try
            {
                return targetMethod.Invoke(_localTarget, args);
            }
            catch (TargetInvocationException ex) when (ex.InnerException is not null)
            {
                // Rethrows the inner exception with its original stack instead of the reflection
                // wrapper; the throw below is never reached.
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        var call = new RpcCall { Signature = RemoteServiceCatalog.Signature(targetMethod) };
        var cancellationToken = CancellationToken.None;
        var parameters = targetMethod.GetParameters();
        // CancellationToken arguments are never serialized, and the last one seen goes to the
        // connection; other parameters are sent only when the catalogue says so, so Args can be
        // shorter than the parameter list.
        for (var i = 0; i < parameters.Length; i++)
        {
            if (parameters[i].ParameterType == typeof(CancellationToken))
            {
                cancellationToken = (CancellationToken)args[i]!;
            }
            else if (RemoteServiceCatalog.IsSent(parameters[i]))
            {
                call.Args.Add(JsonSerializer.SerializeToElement(args[i], parameters[i].ParameterType, RpcJson.Options));
            }
        }

        var returnType = targetMethod.ReturnType;
        if (returnType == typeof(Task))
        {
            // Plain Task: the result is read as object and nobody sees it.
            return _connection.InvokeAsync(_serviceType.Name, call, typeof(object), cancellationToken);
        }

        if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>))
        {
            // Task<T> must come back as a Task<T>, not Task<object>, so the helper is closed over
            // T by reflection.
            return InvokeTypedMethod.MakeGenericMethod(returnType.GetGenericArguments()[0])
                .Invoke(this, new object[] { call, cancellationToken });
        }

        // Sync methods and property getters (GetDiagnostics, CurrentVersion...) block; the
        // connection never resumes on the caller's context, so this cannot deadlock the UI.
        var result = _connection.InvokeAsync(_serviceType.Name, call,
                returnType == typeof(void) ? typeof(object) : returnType, cancellationToken)
            .GetAwaiter().GetResult();
        return returnType == typeof(void) ? null : result;
    }

    /// <summary>
    /// ConfigureAwait(false) keeps the continuation off the caller's context; a null result casts
    /// to null for reference types and throws for a non-nullable value type.
    /// </summary>
    private async Task<T> InvokeTypedAsync<T>(RpcCall call, CancellationToken cancellationToken) =>
        (T)(await _connection.InvokeAsync(_serviceType.Name, call, typeof(T), cancellationToken).ConfigureAwait(false))!;
}
