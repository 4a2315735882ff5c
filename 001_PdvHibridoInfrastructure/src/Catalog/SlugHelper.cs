/*
 * Turns a name into a lowercase, hyphen-separated slug of ASCII letters and digits, falling back
 * to "categoria" when nothing usable remains.
 */
namespace PdvHibrido.Infrastructure.Catalog;

using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

internal static class SlugHelper
{
    public static string FromName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "categoria";
        }

        // FormD splits accented letters into a base letter plus combining marks, which the loop
        // drops, so "Pão de Queijo" becomes "pao-de-queijo".
        var normalized = name.Trim().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(normalized.Length);
        foreach (var c in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                sb.Append(c);
            }
        }

        var withoutDiacritics = sb.ToString().Normalize(NormalizationForm.FormC)
            .ToLowerInvariant();
        var slug = Regex.Replace(withoutDiacritics, @"[^a-z0-9\s-]", string.Empty);
        slug = Regex.Replace(slug, @"[\s-]+", "-").Trim('-');
        // Names with no letters or digits, such as "!!!", also fall back here.
        return string.IsNullOrWhiteSpace(slug) ? "categoria" : slug;
    }
}
