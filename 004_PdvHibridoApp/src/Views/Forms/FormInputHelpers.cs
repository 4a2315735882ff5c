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
    /// comma-decimal system; NumberStyles.Number rejects currency symbols.
    /// </summary>
    public static bool TryParseDecimal(string text, out decimal value)
        => decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out value)
           || decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
}
