using MaterialDesignThemes.Wpf;
using System.Threading.Tasks;

namespace PdvHibrido.App.Views.Reports;

/// <summary>Descrição declarativa de um relatório do catálogo.</summary>
public sealed record ReportDefinition(
    ReportGroup Group,
    string Title,
    string Description,
    PackIconKind Icon,
    ReportFilterKind Filters,
    Func<ReportServices, ReportQuery, Task<ReportTableData>> Load,
    bool UsesPeriod = true);
