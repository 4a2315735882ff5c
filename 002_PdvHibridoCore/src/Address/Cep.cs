/*
 * Reduces a CEP to its digits and formats eight-digit values as 12345-678.
 */
namespace PdvHibrido.Core.Address;

public static class Cep
{
    public static string Digits(string? value) => new((value ?? string.Empty).Where(char.IsDigit).ToArray());

    public static string Format(string? value)
    {
        var digits = Digits(value);
        // Any other digit count falls back to the trimmed original text.
        return digits.Length == 8 ? digits[..5] + "-" + digits[5..] : (value ?? string.Empty).Trim();
    }
}
