/*
 * Declares the asynchronous queries behind the reports. Most take a period as a from/to pair and
 * return either a list or a single aggregate result, and each accepts an optional cancellation
 * token.
 */
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Operations;

public interface IReportService
{
    Task<ReportSummary> GetSummaryAsync(CancellationToken ct = default);
    Task<IReadOnlyList<Sale>> SalesOfDayAsync(DateTimeOffset day, CancellationToken ct = default);
    Task<IReadOnlyList<Sale>> SalesPeriodAsync(DateTimeOffset from, DateTimeOffset to, CancellationToken ct = default);
    Task<IReadOnlyList<ProductSoldRow>> ProductsSoldAsync(DateTimeOffset from, DateTimeOffset to, int top = 50, CancellationToken ct = default);
    /// <summary>
    /// Both period bounds are nullable here, unlike the other period queries.
    /// </summary>
    Task<IReadOnlyList<CashSummary>> CashClosingsAsync(DateTimeOffset? from, DateTimeOffset? to, CancellationToken ct = default);
    Task<IReadOnlyList<PurchaseOrder>> PurchasesPeriodAsync(DateTimeOffset from, DateTimeOffset to, CancellationToken ct = default);
    Task<IReadOnlyList<GoodsReceipt>> ReceiptsPeriodAsync(DateTimeOffset from, DateTimeOffset to, CancellationToken ct = default);
    Task<MarginReport> MarginAsync(DateTimeOffset from, DateTimeOffset to, CancellationToken ct = default);
    /// <summary>
    /// This query and DashboardAsync take DateTime bounds, while the other period queries take
    /// DateTimeOffset.
    /// </summary>
    Task<IReadOnlyList<Sale>> SalesDetailedAsync(DateTime from, DateTime to, CancellationToken ct = default);
    Task<DashboardReport> DashboardAsync(DateTime from, DateTime to, CancellationToken ct = default);
    Task<IReadOnlyList<Product>> StockPositionAsync(CancellationToken ct = default);
}
