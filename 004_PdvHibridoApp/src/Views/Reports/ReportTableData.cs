/*
 * Defines the data a report view displays: column definitions that format their own cells by kind,
 * rows as loose object arrays, and summary metrics. ReportRowView formats each row once through
 * its columns, keeping both raw values and display text. ReportFormat supplies the pt-BR culture
 * used by every formatter here, plus the text search and value ordering helpers.
 */
namespace PdvHibrido.App.Views.Reports;

public enum ColumnKind
{
    Text,
    Money,
    Quantity,
    Percent,
    Integer,
    Date,
    DateTime
}

/// <summary>Column of a report table, with its own formatting and total.</summary>
public sealed record ReportColumn(string Header, ColumnKind Kind = ColumnKind.Text, double Weight = 1, bool Total = false)
{
    public bool IsNumeric => Kind is ColumnKind.Money or ColumnKind.Quantity or ColumnKind.Integer or ColumnKind.Percent;

    /// <summary>
    /// DateTimeOffset is converted to local time and re-dispatched as DateTime; a DateTime shows
    /// only the date for Date columns and date plus time for any other kind. Numbers go through
    /// decimal: Percent expects an already scaled value (12.34 gives "12,3%"), and Quantity drops
    /// trailing zeros (2.5 gives "2,5", 1234 gives "1.234").
    /// </summary>
    public string Format(object? value) => value switch
    {
        null => string.Empty,
        DateTimeOffset offset => Format(offset.LocalDateTime),
        DateTime date => Kind == ColumnKind.Date ? date.ToString("dd/MM/yyyy", ReportFormat.Culture) : date.ToString("dd/MM/yyyy HH:mm", ReportFormat.Culture),
        decimal or double or int or long => Kind switch
        {
            ColumnKind.Money => Convert.ToDecimal(value, ReportFormat.Culture).ToString("C2", ReportFormat.Culture),
            ColumnKind.Quantity => Convert.ToDecimal(value, ReportFormat.Culture).ToString("#,##0.###", ReportFormat.Culture),
            ColumnKind.Integer => Convert.ToDecimal(value, ReportFormat.Culture).ToString("N0", ReportFormat.Culture),
            ColumnKind.Percent => Convert.ToDecimal(value, ReportFormat.Culture).ToString("0.0", ReportFormat.Culture) + "%",
            _ => Convert.ToString(value, ReportFormat.Culture) ?? string.Empty
        },
        _ => Convert.ToString(value, ReportFormat.Culture) ?? string.Empty
    };
}

public enum MetricTone
{
    Neutral,
    Positive,
    Warning,
    Negative,
    Good,
    Bad,
    Highlight,
    NegativeValue
}

/// <summary>Summary indicator shown above a report table.</summary>
public sealed record ReportMetric(string Label, string Value, MetricTone Tone = MetricTone.Neutral, string? Hint = null);

/// <summary>
/// Everything a report view needs to show: a table plus its indicators.
/// Kept column- and format-agnostic so the same grid serves every report.
/// </summary>
public sealed class ReportTableData
{
    public required string Title { get; init; }
    public string? FilterDescription { get; init; }
    public IReadOnlyList<ReportColumn> Columns { get; init; } = Array.Empty<ReportColumn>();
    public IReadOnlyList<object?[]> Rows { get; init; } = Array.Empty<object?[]>();
    public IReadOnlyList<ReportMetric> Metrics { get; init; } = Array.Empty<ReportMetric>();

    /// <summary>
    /// Shared instance with an empty title and empty column, row and metric lists.
    /// </summary>
    public static readonly ReportTableData Empty = new() { Title = string.Empty };
}

/// <summary>One table row, with its cells pre-formatted once.</summary>
public sealed class ReportRowView
{
    public ReportRowView(object?[] values, IReadOnlyList<ReportColumn> columns)
    {
        Values = values;
        // Cells follow the column list, not the values: a row shorter than the columns gets empty
        // strings for the missing cells, and extra values stay only in Values.
        Cells = columns.Select((c, i) => c.Format(i < values.Length ? values[i] : null)).ToArray();
    }

    /// <summary>Raw values.</summary>
    public object?[] Values { get; }

    public string[] Cells { get; }
}

public static class ReportFormat
{
    /// <summary>Brazilian conventions everywhere a report is formatted.</summary>
    public static readonly System.Globalization.CultureInfo Culture = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    public static string Money(decimal value) => value.ToString("C2", Culture);

    /// <summary>Accent- and case-insensitive "contains".</summary>
    public static bool ContainsText(string source, string term) =>
        Culture.CompareInfo.IndexOf(source, term, System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace) >= 0;

    public static int CompareValues(object? a, object? b)
    {
        // Nulls sort first: null against any value gives -1, and two nulls are equal.
        if (a is null || b is null) return a is null ? (b is null ? 0 : -1) : 1;
        if (a is DateTimeOffset da && b is DateTimeOffset db) return da.CompareTo(db);
        if (a is DateTime dta && b is DateTime dtb) return dta.CompareTo(dtb);
        // Mixed numeric types compare by value as decimal, so int 3 against double 2.5 gives 1.
        if (a is decimal or double or int or long && b is decimal or double or int or long)
        {
            return Convert.ToDecimal(a, Culture).CompareTo(Convert.ToDecimal(b, Culture));
        }

        // Anything else, including mismatched types such as a DateTime against a string, is
        // ordered by its culture-formatted text, ignoring case.
        return string.Compare(Convert.ToString(a, Culture), Convert.ToString(b, Culture), Culture, System.Globalization.CompareOptions.IgnoreCase);
    }
}
