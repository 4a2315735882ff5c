using PdvHibrido.Core.Entities;

namespace PdvHibrido.Core.Auth;

/// <summary>Resultado da tentativa de autenticação.</summary>
public sealed class LoginResult
{
    public bool Success { get; init; }

    /// <summary>Mensagem para exibição ao usuário (erro ou aviso).</summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>Usuário autenticado. Preenchido apenas quando Success é verdadeiro.</summary>
    public User? User { get; init; }

    /// <summary>
    /// The only way to build a successful result, so User is set whenever Success is true.
    /// </summary>
    public static LoginResult Ok(User user) => new()
    {
        Success = true,
        Message = "Login realizado com sucesso.",
        User = user
    };

    /// <summary>
    /// Leaves User null.
    /// </summary>
    public static LoginResult Fail(string message) => new()
    {
        Success = false,
        Message = message
    };
}
