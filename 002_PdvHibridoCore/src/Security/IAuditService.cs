using PdvHibrido.Core.Entities;

namespace PdvHibrido.Core.Security;

/// <summary>Consulta de auditoria (somente leitura para a UI).</summary>
public interface IAuditService
{
    /// <summary>
    /// Every filter is optional and null leaves it unapplied; take caps the rows returned, 200 by
    /// default.
    /// </summary>
    Task<IReadOnlyList<AuditLog>> QueryAsync(DateTimeOffset? from = null, DateTimeOffset? to = null,
        string? tableName = null, int? userId = null, int take = 200, CancellationToken cancellationToken = default);
}
