/*
 * Normalizes login names to trimmed lowercase and validates them, returning null when valid or a
 * message otherwise.
 */
namespace PdvHibrido.Core.Auth;

public static class UserLoginName
{
    public static string Normalize(string? value) => (value ?? string.Empty).Trim().ToLowerInvariant();

    public static string? Validate(string value)
    {
        var normalized = Normalize(value);
        // Length is checked after trimming, so "  a " fails with length 1.
        if (normalized.Length is < 2 or > 40)
        {
            return "O usuário precisa ter de 2 a 40 caracteres.";
        }

        foreach (var character in normalized)
        {
            // Dot, hyphen, @ and underscore are allowed besides letters and digits, so an
            // email-style login passes.
            if (!char.IsLetterOrDigit(character) && character is not ('.' or '-' or '@' or '_'))
            {
                return "Use letras e números. Pode ter ponto, hífen ou _.";
            }
        }

        return null;
    }
}
