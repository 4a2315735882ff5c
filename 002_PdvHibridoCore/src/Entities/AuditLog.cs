/*
 * Entity recording one audit event: which table and entity changed, the action taken, optional
 * before and after values as JSON, and the user, permission, correlation and machine involved.
 */
namespace PdvHibrido.Core.Entities;

public class AuditLog
{
    public long Id { get; set; }

    public int? UserId { get; set; }

    public string? UserName { get; set; }

    public string TableName { get; set; } = string.Empty;

    public string? EntityId { get; set; }

    public string Action { get; set; } = string.Empty;

    public string? OldValuesJson { get; set; }

    public string? NewValuesJson { get; set; }

    public string? PermissionCode { get; set; }

    public string? CorrelationId { get; set; }

    public string? MachineName { get; set; }

    public DateTimeOffset OccurredAt { get; set; } = DateTimeOffset.Now;
}
