namespace PdvHibrido.Core.Auth;

/// <summary>
/// Credenciais do administrador padrão e validação da nova senha definida no
/// primeiro acesso.
/// </summary>
public static class DefaultCredentials
{
    public const string AdminEmail = "admin@pdv.local";
    public const string AdminPassword = "admin123";
    public const int MinPasswordLength = 6;

    public static bool IsDefaultPassword(string password) =>
        string.Equals(password, AdminPassword, StringComparison.Ordinal);

    /// <summary>
    /// Valida a nova senha do primeiro acesso.
    /// Retorna <c>null</c> se for aceitável, ou a mensagem de motivo.
    /// </summary>
    public static string? ValidateNewPassword(string password, string confirmation)
    {
        password ??= string.Empty;

        // Length is checked first, so a short password gets the length message even when it also
        // fails the later checks.
        if (password.Length < MinPasswordLength)
        {
            return $"A nova senha precisa ter ao menos {MinPasswordLength} caracteres.";
        }

        // The default password is long enough to pass the length check, so this rule is what
        // rejects it.
        if (IsDefaultPassword(password))
        {
            return "Escolha uma senha diferente da senha padrão.";
        }

        // A null confirmation never equals the password, so it is reported as a mismatch.
        if (!string.Equals(password, confirmation, StringComparison.Ordinal))
        {
            return "A confirmação não confere com a nova senha.";
        }

        return null;
    }
}
