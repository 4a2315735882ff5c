using PdvHibrido.Core.Entities;
using System.Text.Json;

namespace PdvHibrido.Network;

/// <summary>Corpo de <c>POST /api/rpc/{service}</c>.</summary>
public sealed class RpcCall
{
    /// <summary>Assinatura do metodo, de <see cref="RemoteServiceCatalog.Signature"/>.</summary>
    public string Signature { get; set; } = string.Empty;

    /// <summary>
    /// The parameters in order, minus CancellationToken and IProgress, each serialized with its
    /// declared type.
    /// </summary>
    public List<JsonElement> Args { get; set; } = new();
}

/// <summary>Corpo de erro de login/ping/rpc.</summary>
public sealed class RpcError
{
    public string Kind { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string? Permission { get; set; }
}

/// <summary>Resposta de <c>GET /api/ping</c>.</summary>
public sealed class PingResponse
{
    public string App { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string Server { get; set; } = string.Empty;
}

/// <summary>Login do terminal (RpcJson) e do celular (JSON web em camelCase).</summary>
public sealed class LoginRequest
{
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

/// <summary>
/// Resposta do login do terminal; volta 200 mesmo com credenciais erradas (Success=false).
/// </summary>
public sealed class LoginResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public User? User { get; set; }
    public string? Token { get; set; }
    public List<string> RoleCodes { get; set; } = new();
    public List<string> PermissionCodes { get; set; } = new();
}
