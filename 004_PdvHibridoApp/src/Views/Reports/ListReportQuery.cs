using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Operations;
using System.Threading.Tasks;

namespace PdvHibrido.App.Views.Reports;

/// <summary>
/// Consulta genérica de um relatório do catálogo:
/// <see cref="Sales"/> reaproveita o mesmo leitor da operação,
/// então as vendas do sistema e as da planilha/TXT do legado respondem do mesmo jeito.
/// </summary>
public sealed class ReportQuery
{
    public DateTime From { get; init; }
    public DateTime To { get; init; }
    public int? CategoryId { get; init; }
    public string? Payment { get; init; }
    public string? Status { get; init; }
    public required string Description { get; init; }
    /// <summary>
    /// Sales is a deferred loader, so the sales are read only when a report asks for them.
    /// </summary>
    public required Func<Task<IReadOnlyList<Sale>>> Sales { get; init; }

    /// <summary>
    /// The period counts both ends: From and To on the same day give 1, and the hour part is
    /// dropped because only whole days count. To earlier than From gives zero or less.
    /// </summary>
    public int Days => (To - From).Days + 1;
}

/// <summary>Serviços que os relatórios consultam — um parâmetro só no catálogo.</summary>
public sealed record ReportServices(
    IReportService Reports,
    IFinanceService Finance,
    ICategoryService Categories,
    IPaymentMethodService PaymentMethods);
