using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace PdvHibrido.App.Views.Reports;

/// <summary>
/// Extrai uma tabela simples de um <see cref="ListView"/> com <see cref="GridView"/>.
///
/// As linhas são reconstruídas a partir dos <b>bindings das células</b>
/// (caminhos de propriedade + StringFormat), e <b>não</b> da célula visual
/// renderizada.
///
/// Uma célula pode compor mais de um binding. Quando há mais de um binding
/// resolvível, todos entram, separados por " · ".
/// </summary>
public static class ListReport
{
    /// <summary>Cultura do relatório.</summary>
    private static readonly System.Globalization.CultureInfo PtBr = ReportFormat.Culture;

    /// <summary>Título do relatório.</summary>
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.RegisterAttached(
            "Title", typeof(string), typeof(ListReport),
            new PropertyMetadata(null));

    /// <summary>
    /// Caminho de propriedade do item que alimenta a coluna. Quando definido,
    /// tem precedência sobre os bindings da célula.
    /// </summary>
    public static readonly DependencyProperty PathProperty =
        DependencyProperty.RegisterAttached(
            "Path", typeof(string), typeof(ListReport),
            new PropertyMetadata(null));

    /// <summary>
    /// Exclui a coluna do relatório — para colunas de ações, de impressão por
    /// linha, de seleção e similares, que não fazem sentido numa folha.
    /// </summary>
    public static readonly DependencyProperty SkipProperty =
        DependencyProperty.RegisterAttached(
            "Skip", typeof(bool), typeof(ListReport),
            new PropertyMetadata(false));

    /// <summary>Marca explícita do rodapé de total; sobrepõe a heurística.</summary>
    public static readonly DependencyProperty TotalProperty =
        DependencyProperty.RegisterAttached(
            "Total", typeof(bool?), typeof(ListReport),
            new PropertyMetadata(null));

    public static string? GetTitle(DependencyObject o)
        => (string?)o.GetValue(TitleProperty);

    public static void SetTitle(DependencyObject o, string? value)
        => o.SetValue(TitleProperty, value);

    public static string? GetPath(DependencyObject o)
        => (string?)o.GetValue(PathProperty);

    public static void SetPath(DependencyObject o, string? value)
        => o.SetValue(PathProperty, value);

    public static bool GetSkip(DependencyObject o)
        => (bool)o.GetValue(SkipProperty);

    public static void SetSkip(DependencyObject o, bool value)
        => o.SetValue(SkipProperty, value);

    public static bool? GetTotal(DependencyObject o)
        => (bool?)o.GetValue(TotalProperty);

    public static void SetTotal(DependencyObject o, bool? value)
        => o.SetValue(TotalProperty, value);

    /// <summary>Trechos de cabeçalho que indicam uma coluna monetária com rodapé de total.</summary>
    private static readonly string[] TotalHints =
    {
        "total", "valor", "saldo", "aberto", "pago", "recebido",
        "custo total", "subtotal", "diferen", "original", "vendido", "faturado",
    };

    public static ValueTuple<ReportTableData, IReadOnlyList<ReportRowView>> Build(
        ListView list, string title, string? filterDescription)
    {
        // Fails when the list has no GridView, since only GridView columns can be read.
        var view = list.View as GridView
                   ?? throw new InvalidOperationException("A lista nao tem colunas para gerar relatorio.");

        // Uma entrada por coluna: cabeçalho textual + os bindings que compõem a célula.
        var columns = view.Columns
            .Where(c => !GetSkip(c))
            .Select(c => (Column: c, Header: HeaderText(c.Header), Accessors: Accessors(c)))
            .Where(c => !string.IsNullOrWhiteSpace(c.Header) && c.Accessors.Count > 0)
            .ToList();

        // Valores lidos pelos bindings de cada item.
        var items = list.Items.Cast<object>().ToList();
        // Row count and order follow the list's Items, so the report reflects the view's current
        // sort and filter.
        var rows = items
            .Select(item => columns.Select(c => Read(item, c.Accessors)).ToArray())
            .ToList();

        // Tipagem de cada coluna e rodapé de total.
        var reportColumns = new List<ReportColumn>();
        for (var i = 0; i < columns.Count; i++)
        {
            var kind = InferKind(
                rows.Select(r => r[i]).ToList(),
                IsCodeColumn(columns[i].Header),
                out var converted);

            for (var r = 0; r < rows.Count; r++)
            {
                // Each column's converted values are written back into the shared row arrays in
                // place, so the ReportTableData and the ReportRowView objects see the typed
                // values.
                rows[r][i] = converted[r];
            }

            // An explicit Total attached value always wins, even false. Without it, the total
            // footer is set only for Money columns whose header contains one of TotalHints,
            // ignoring case.
            var total = GetTotal(columns[i].Column)
                ?? (kind == ColumnKind.Money && TotalHints.Any(
                        h => columns[i].Header.Contains(h, StringComparison.OrdinalIgnoreCase)));

            // A GridViewColumn with automatic width reports NaN, which is treated as 100. The
            // relative width is width/100 with a floor of 0.4. Example: 150 → 1.5, 20 → 0.4.
            var width = double.IsNaN(columns[i].Column.Width) ? 100 : columns[i].Column.Width;
            reportColumns.Add(new ReportColumn(
                columns[i].Header, kind, Math.Max(0.4, width / 100.0), total));
        }

        var data = new ReportTableData
        {
            Title = title,
            Columns = reportColumns,
            Rows = rows,
            FilterDescription = filterDescription,
        };

        var views = rows.Select(r => new ReportRowView(r, reportColumns)).ToList();
        return (data, views);
    }

    public static ListView? FindVisibleList(DependencyObject root)
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            // The first visible GridView list in depth-first order wins.
            if (child is ListView l && l.View is GridView && l.IsVisible)
            {
                return l;
            }
            // Non-UIElement children are always searched. A hidden UIElement is not descended
            // into, so lists inside hidden panels are never returned.
            if (child is not UIElement el || el.IsVisible)
            {
                var found = FindVisibleList(child);
                if (found != null)
                {
                    return found;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Descrição dos filtros vigentes: a contagem de registros, o texto das
    /// caixas de busca/filtro visíveis e os rótulos das caixas de seleção e
    /// opções de filtro marcadas.
    /// </summary>
    public static string DescribeFilters(DependencyObject root, int count)
    {
        var parts = new List<string>
        {
            count == 1 ? "1 registro" : $"{count} registros",
        };

        foreach (var node in Descendants(root))
        {
            // The matches on name and group name are case-sensitive for TextBox and CheckBox, but
            // ignore case for RadioButton GroupName.
            if (node is TextBox tb && tb.IsVisible && !string.IsNullOrWhiteSpace(tb.Text)
                && (tb.Name.Contains("Search", StringComparison.Ordinal)
                    || tb.Name.Contains("Filter", StringComparison.Ordinal)))
            {
                parts.Add($"Busca: \"{tb.Text.Trim()}\"");
            }
            else if (node is CheckBox cb && cb.IsChecked == true && cb.IsVisible
                     && cb.Content is string cbLabel && cb.Name.EndsWith("Box", StringComparison.Ordinal))
            {
                parts.Add(cbLabel);
            }
            else if (node is RadioButton rb && rb.IsChecked == true && rb.IsVisible
                     && rb.GroupName.Contains("Filter", StringComparison.OrdinalIgnoreCase)
                     && rb.Content is string rbLabel)
            {
                parts.Add(rbLabel);
            }
        }

        // Distinct drops repeated labels, for example two checked boxes that share the same text.
        return string.Join("  ·  ", parts.Distinct());
    }

    private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            yield return child;
            foreach (var nested in Descendants(child))
            {
                yield return nested;
            }
        }
    }

    private static string HeaderText(object header) => header switch
    {
        string s => s.Trim(),
        TextBlock tb => tb.Text.Trim(),
        GridViewColumnHeader h => HeaderText(h.Content!),
        ContentControl cc => HeaderText(cc.Content!),
        _ => string.Empty,
    };

    /// <summary>
    /// Os caminhos + formatos da célula. Preferência: o caminho declarado em
    /// <see cref="PathProperty"/>; depois, o binding da coluna
    /// (<see cref="GridViewColumn.DisplayMemberBinding"/>); por fim, percorre o
    /// template para recolher <b>todos</b> os controles com <c>Binding</c>.
    /// </summary>
    private static IReadOnlyList<Accessor> Accessors(GridViewColumn column)
    {
        var declared = GetPath(column);
        if (!string.IsNullOrEmpty(declared))
        {
            return new[] { new Accessor(declared!, null) };
        }

        if (column.DisplayMemberBinding is Binding b && b.Path is not null)
        {
            return new[] { new Accessor(b.Path.Path, b.StringFormat) };
        }

        // LoadContent builds a fresh, unbound copy of the template. Only the Binding declarations
        // are read from it, never values.
        var template = column.CellTemplate?.LoadContent();
        if (template is null)
        {
            return Array.Empty<Accessor>();
        }

        var found = new List<Accessor>();
        Collect(template, found);
        return found;
    }

    private static void Collect(DependencyObject node, List<Accessor> result)
    {
        // Bindings with an empty path (bound to the item itself) are skipped for TextBlock, but
        // still collected for TextBox and ToggleButton.
        if (node is TextBlock tb
            && BindingOperations.GetBinding(tb, TextBlock.TextProperty) is { Path: not null } tbBinding
            && !string.IsNullOrEmpty(tbBinding.Path.Path))
        {
            result.Add(new Accessor(tbBinding.Path.Path, tbBinding.StringFormat));
        }
        else if (node is TextBox txt
                 && BindingOperations.GetBinding(txt, TextBox.TextProperty) is { Path: not null } txtBinding)
        {
            result.Add(new Accessor(txtBinding.Path.Path, txtBinding.StringFormat));
        }
        else if (node is ToggleButton tgl
                 && BindingOperations.GetBinding(tgl, ToggleButton.IsCheckedProperty) is { Path: not null } tglBinding)
        {
            result.Add(new Accessor(tglBinding.Path.Path, null));
        }

        // Children are walked even after a match, so a template with several bound controls adds
        // one accessor for each.
        foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>())
        {
            Collect(child, result);
        }
    }

    /// <summary>
    /// Lê o valor de cada binding a partir do item da lista. Com um só binding
    /// devolve o valor como está; com vários, junta os textos não vazios.
    /// </summary>
    private static object? Read(object item, IReadOnlyList<Accessor> accessors)
    {
        // A single binding keeps its raw typed value for type inference. Multiple bindings always
        // produce a joined string, or null when every part is blank.
        if (accessors.Count == 1)
        {
            return Value(item, accessors[0]);
        }

        var parts = accessors
            .Select(a => Format(Value(item, a)))
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .ToList();
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    private static object? Value(object item, Accessor accessor)
    {
        object? value = item;
        foreach (var part in accessor.Path.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            if (value is null)
            {
                return null;
            }
            // A missing property gives null rather than an error. The next path segment then
            // returns null early.
            value = value.GetType()
                .GetProperty(part, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                ?.GetValue(value);
        }

        // `bool` sai como "Sim"/"Não" no relatório.
        if (value is bool b)
        {
            return b ? "Sim" : "Não";
        }

        // A format with no "{" is treated as a bare format spec. Example: "N2" becomes "{0:N2}".
        // With a format set, the value turns into a string, and InferKind then parses it back.
        return string.IsNullOrEmpty(accessor.Format) || value is null
            ? value
            : string.Format(PtBr, accessor.Format!.Contains('{') ? accessor.Format : "{0:" + accessor.Format + "}", value);
    }

    /// <summary>Texto de um valor para o relatório.</summary>
    private static string Format(object? value) => value switch
    {
        null => string.Empty,
        DateTimeOffset dto => dto.ToString("dd/MM/yyyy HH:mm", PtBr),
        DateTime dt => dt.ToString("dd/MM/yyyy HH:mm", PtBr),
        IFormattable f => f.ToString(null, PtBr),
        System.Collections.IEnumerable and not string => string.Empty,
        _ => value.ToString() ?? string.Empty,
    };

    private static bool IsCodeColumn(string header)
    {
        var h = header.ToLowerInvariant();
        // The checks are plain substring matches on the lowercased header, so any header
        // containing "venda" or "cod" is forced to text.
        return h.Contains("cód") || h.Contains("cod") || h.Contains("barra") || h.Contains("ean")
            || h.Contains("cpf") || h.Contains("cnpj") || h.Contains("documento") || h.Contains("telefone")
            || h.Contains("ncm") || h.Contains("cep") || h.Contains("nº") || h == "id"
            || h.Contains("número") || h.Contains("venda");
    }

    /// <summary>
    /// Decide o tipo de coluna a partir dos valores lidos dos itens. Valor
    /// vazio/"—" não bloqueia a conversão.
    /// </summary>
    private static ColumnKind InferKind(IReadOnlyList<object?> values, bool codeColumn, out object?[] converted)
    {
        // Code-like columns (CPF, EAN, sale number…) stay as text even when they are numeric, so
        // leading zeros and digits are kept and the column is never typed as Integer.
        if (codeColumn)
        {
            converted = values.Select(v => (object?)Format(v)).ToArray();
            return ColumnKind.Text;
        }

        converted = values.ToArray();
        // "Real" values are non-strings, or strings that are not blank, "—" or "-". Only these
        // decide the type. Placeholders never block a conversion.
        var real = values.Where(v => v is not null && v is not string
            || v is string s2 && !string.IsNullOrWhiteSpace(s2) && s2.Trim() != "—" && s2.Trim() != "-").ToList();
        if (real.Count == 0)
        {
            converted = values.Select(v => (object?)Format(v)).ToArray();
            return ColumnKind.Text;
        }

        if (real.All(v => v is DateTime || v is DateTimeOffset))
        {
            // DateTimeOffset values are turned into local DateTime, so the column holds a single
            // type.
            converted = values.Select(v => v is DateTimeOffset dto ? dto.LocalDateTime : v).ToArray();
            return ColumnKind.DateTime;
        }

        // The Integer check runs before Quantity, so a column holding only int/long values is not
        // classed as Quantity. A mix of int and decimal falls through to Quantity.
        if (real.All(v => v is int || v is long))
        {
            return ColumnKind.Integer;
        }

        if (real.All(v => v is decimal || v is double || v is float || v is int || v is long))
        {
            return ColumnKind.Quantity;
        }

        if (real.All(v => v is string s && TryMoney(s, out _)))
        {
            // Empty and "—" cells become null here. All other values were already checked with
            // TryMoney above, so only blanks are lost.
            converted = values.Select(v => v is string s && TryMoney(s, out var d) ? (object?)d : null).ToArray();
            return ColumnKind.Money;
        }

        if (real.All(v => v is string s && TryDate(s, out _, out _)))
        {
            // One value with a time is enough to make the whole column DateTime. Otherwise it is
            // Date.
            var hasTime = real.Any(v => TryDate((string)v!, out _, out var t) && t);
            converted = values.Select(v => v is string s && TryDate(s, out var d, out _) ? (object?)d : null).ToArray();
            return hasTime ? ColumnKind.DateTime : ColumnKind.Date;
        }

        if (real.All(v => v is string s && TryNumber(s, out _)))
        {
            converted = values.Select(v => v is string s && TryNumber(s, out var d) ? (object?)d : null).ToArray();
            // Whole decimals such as "12" or "3,00" make the column Integer. Any fractional value,
            // such as "2,5", makes it Quantity. Null cells do not affect the choice.
            return converted.All(v => v is null || v is decimal x && x == decimal.Truncate(x)) ? ColumnKind.Integer : ColumnKind.Quantity;
        }

        converted = values.Select(v => (object?)Format(v)).ToArray();
        return ColumnKind.Text;
    }

    /// <summary>"R$ 1.234,56" ou "-R$ 230,25" → decimal. Exigir o "R$" evita falsos.</summary>
    private static bool TryMoney(string text, out decimal value)
    {
        // Normalizes non-breaking spaces and the Unicode minus sign, so currency text formatted by
        // the culture parses the same as typed text.
        var t = text.Trim().Replace('\u00A0', ' ').Replace('−', '-');
        value = 0;
        if (!t.Contains("R$", StringComparison.Ordinal))
        {
            return false;
        }
        // The sign is read before the symbols are stripped. Both "-R$ 230,25" and "(R$ 230,25)"
        // give -230.25. A sign placed right after "R$" is counted as well.
        var negative = t.StartsWith('(') || t.Replace("R$", string.Empty).TrimStart().StartsWith('-');
        t = t.Replace("R$", string.Empty).Replace("-", string.Empty).Replace("+", string.Empty)
            .Replace("(", string.Empty).Replace(")", string.Empty).Trim();
        if (!decimal.TryParse(t, System.Globalization.NumberStyles.Number, PtBr, out value))
        {
            return false;
        }
        value = negative ? -value : value;
        // Example: "R$ 1.234,56" becomes 1234.56 under the report culture, where "." groups
        // thousands and "," marks decimals.
        return true;
    }

    private static bool TryNumber(string text, out decimal value)
        => decimal.TryParse(text.Trim().Replace('−', '-'), System.Globalization.NumberStyles.Number, PtBr, out value);

    private static bool TryDate(string text, out DateTime value, out bool hasTime)
    {
        var t = text.Trim();
        // Any text longer than "dd/MM/yyyy" (10 characters) counts as having a time. The flag is
        // only meaningful when the parse succeeds.
        hasTime = t.Length > 10;
        return DateTime.TryParseExact(t, new[] { "dd/MM/yyyy HH:mm", "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy" },
            PtBr, System.Globalization.DateTimeStyles.None, out value);
    }

    private sealed record Accessor(string Path, string? Format);
}
