/*
 * Reads audit log entries with optional filters for table name, user and a time window, and
 * returns at most a clamped number of rows, highest Id first. Each call opens its own short-lived,
 * non-tracking context from the factory.
 */
using Microsoft.EntityFrameworkCore;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Security;
using PdvHibrido.Infrastructure.Persistence;

namespace PdvHibrido.Infrastructure.Security;

/// <summary>
/// Consulta de trilhas de auditoria.
/// </summary>
public sealed class AuditService : IAuditService
{
    private readonly IDbContextFactory<PdvDbContext> _dbFactory;

    public AuditService(IDbContextFactory<PdvDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<AuditLog>> QueryAsync(
        DateTimeOffset? from = null,
        DateTimeOffset? to = null,
        string? tableName = null,
        int? userId = null,
        int take = 200,
        CancellationToken cancellationToken = default)
    {
        // Keeps the row limit between 1 and 1000, so 0 becomes 1 and 5000 becomes 1000.
        take = Math.Clamp(take, 1, 1000);
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        IQueryable<AuditLog> q = db.AuditLogs.AsNoTracking().AsQueryable();
        if (!string.IsNullOrWhiteSpace(tableName))
        {
            var table = tableName.Trim();
            q = q.Where(x => x.TableName == table);
        }
        if (userId is int uid)
            q = q.Where(x => x.UserId == uid);
        if (from is not null || to is not null)
        {
            var start = from ?? DateTimeOffset.MinValue;
            var end = to ?? DateTimeOffset.MaxValue;
            // The time window is applied in memory. Id and OccurredAt are loaded for every row
            // that matches the other filters, checked against the bounds, and the matching ids go
            // back into the query as a Contains filter. A missing bound becomes MinValue or
            // MaxValue, so only the given side limits the window.
            var rawIds = await q
                .Select(x => new { x.Id, x.OccurredAt })
                .ToListAsync(cancellationToken);
            var ids = rawIds.Where(x => x.OccurredAt >= start && x.OccurredAt <= end).Select(x => x.Id).ToList();
            q = q.Where(x => ids.Contains(x.Id));
        }
        return await q.OrderByDescending(x => x.Id).Take(take).ToListAsync(cancellationToken);
    }
}
