using System.Globalization;
using System.Windows;

namespace PdvHibrido.App.Views.Forms;

/// <summary>
/// Helpers de entrada compartilhados pelos formulários de modal.
/// </summary>
internal static class FormInputHelpers
{
    /// <summary>
    /// Tries the user's culture first, then invariant, so "10,50" and "10.50" both parse on a
    /// comma-decimal system; NumberStyles.Number rejects currency symbols. The user's culture is
    /// taken only where its group separators stand before groups of three digits.
    /// </summary>
    public static bool TryParseDecimal(string? text, out decimal value)
        => (decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out value)
            && HasValidGrouping(text!, CultureInfo.CurrentCulture.NumberFormat))
           || decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value);

    private static bool HasValidGrouping(string text, NumberFormatInfo format)
    {
        var separator = format.NumberGroupSeparator;
        if (separator.Length == 0)
        {
            return true;
        }
        var integerPart = text.Trim().Split(format.NumberDecimalSeparator)[0];
        var groups = integerPart.Split(separator);
        for (var i = 1; i < groups.Length; i++)
        {
            if (groups[i].Length != 3)
            {
                return false;
            }
        }
        return true;
    }
}
