using PdvHibrido.Core.Entities;

namespace PdvHibrido.Core.Security;

/// <summary>Result of a security operation that the UI needs to report on.</summary>
public sealed class SecurityActionResult
{
    /// <summary>
    /// A failure result never carries a user.
    /// </summary>
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public User? User { get; init; }

    public static SecurityActionResult Ok(string message, User? user = null)
        => new() { Success = true, Message = message, User = user };

    public static SecurityActionResult Fail(string message)
        => new() { Success = false, Message = message };
}
