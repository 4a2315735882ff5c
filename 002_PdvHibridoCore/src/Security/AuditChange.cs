/*
 * Holds the value of one named field before and after a change; either value may be null.
 */
namespace PdvHibrido.Core.Security;

public sealed record AuditChange(string Field, string? OldValue, string? NewValue);
