using System.Globalization;
using System.Text;
using PdvHibrido.Core.Entities;

namespace PdvHibrido.Core.Catalog;

/// <summary>
/// Busca de produtos no catálogo, compartilhada pelos caminhos do PDV — o
/// leitor de código de barras e o campo "Buscar produto" precisam achar o MESMO
/// produto, do mesmo jeito.
/// <para>
/// A comparação é feita <b>em memória</b>, com normalização Unicode: "paozinho"
/// acha "Pão Francês", e o caixa não precisa lembrar se digitou acento.
/// </para>
/// </summary>
public static class ProductSearch
{
    /// <summary>
    /// Filtra e ordena a busca. Um produto fica de fora se ALGUMA palavra da busca
    /// não estiver nele — uma busca de três palavras exige os três termos, então
    /// digitar mais acha menos, nunca mais coisa.
    /// </summary>
    public static IReadOnlyList<Product> Filter(IEnumerable<Product> products, string query, int max = int.MaxValue)
    {
        // Normalizing before the split makes any whitespace a separator. RemoveEmptyEntries
        // collapses repeated spaces, so blank or whitespace-only queries give zero terms.
        var terms = Normalize(query).Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // Busca vazia devolve o catálogo em ordem alfabética, limitado a max.
        if (terms.Length == 0)
        {
            return products.OrderBy(p => p.Description, StringComparer.CurrentCultureIgnoreCase)
                .Take(max).ToList();
        }

        // A frase inteira digitada, já normalizada. Quem colou um código ou conhece
        // uma parte exata da descrição quer ESSE produto no topo.
        var whole = string.Join(' ', terms);

        // Rank -1 means excluded. Equal ranks fall back to description order, ignoring case.
        return products
            .Select(p => (Product: p, Rank: Rank(p, terms, whole)))
            .Where(x => x.Rank >= 0)
            .OrderBy(x => x.Rank).ThenBy(x => x.Product.Description, StringComparer.CurrentCultureIgnoreCase)
            .Take(max)
            .Select(x => x.Product)
            .ToList();
    }

    /// <summary>-1 é "não casa". O resto é prioridade, 0 o topo. Código exato e
    /// prefixo de descrição vêm antes de "está em algum canto" — é a diferença
    /// entre digitar e achar na hora e precisar rolar.</summary>
    private static int Rank(Product p, string[] terms, string whole)
    {
        var code = Normalize(p.InternalCode);
        var barcode = Normalize(p.Barcode);

        // An exact code or barcode hit returns 0 before the term check. An empty code never
        // matches, because whole is never empty at this point.
        if (whole == code || whole == barcode)
        {
            return 0;
        }

        var description = Normalize(p.Description);
        // Fields are joined with spaces, and a missing field or category adds only an empty slot.
        // Contains is ordinal, so a term matches anywhere inside a field, including mid-word.
        var haystack = $"{description} {Normalize(p.ShortDescription)} {code} {barcode} {Normalize(p.Category?.Name)}";

        if (!terms.All(haystack.Contains))
        {
            return -1;
        }

        // The order of these checks is the ranking: 1 for a description prefix, 2 for a code or
        // barcode prefix, 3 when a description word starts with the first term, 4 for everything
        // else.
        if (description.StartsWith(whole, StringComparison.Ordinal))
        {
            return 1;
        }

        if (code.StartsWith(whole, StringComparison.Ordinal) || barcode.StartsWith(whole, StringComparison.Ordinal))
        {
            return 2;
        }

        // Uma palavra da descrição que comece com o primeiro termo vem antes de
        // qualquer casamento no meio de uma palavra.
        return description.Split(' ').Any(w => w.StartsWith(terms[0], StringComparison.Ordinal)) ? 3 : 4;
    }

    /// <summary>
    /// Minúsculas, sem acentos, e qualquer espaço em branco vira um espaço comum.
    /// Assim "PÃO", "Pão" e "pao" caem no mesmo lugar.
    /// </summary>
    public static string Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // Lowercase, then FormD splits letters from their accents. Dropping the NonSpacingMark
        // characters and recomposing with FormC turns "Pão" into "pao".
        var decomposed = text.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var letters = new StringBuilder(decomposed.Length);

        foreach (var c in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                // Tabs and other whitespace become a plain space, so the caller's Split(' ')
                // treats them as separators.
                letters.Append(char.IsWhiteSpace(c) ? ' ' : c);
            }
        }

        return letters.ToString().Normalize(NormalizationForm.FormC);
    }
}
