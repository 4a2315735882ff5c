/*
 * Hooks both the synchronous and asynchronous save paths of Entity Framework Core and, before each
 * save, turns every tracked insert, update and delete into an AuditLog row added to the same
 * context, so those rows are written by that same save. A Modified entry whose DeletedAt goes from
 * null to a value is recorded as SoftDelete. Old and new values are stored as compact JSON with
 * PasswordHash masked, and nothing is logged without a context or a session user.
 */
using System.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Security;

namespace PdvHibrido.Infrastructure.Security;

/// <summary>
/// Grava uma linha em <see cref="AuditLog"/> a cada INSERT, UPDATE ou exclusão lógica
/// (<c>DeletedAt</c> passando de nulo a data). Lê <see cref="SessionManager"/> para o usuário atual.
/// </summary>
public sealed class AuditingSaveChangesInterceptor : SaveChangesInterceptor
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        // The audit rows are appended before base.SavingChanges so they join the batch being
        // saved; the async override follows the same order.
        TryAppendAuditEntries(eventData.Context);
        return base.SavingChanges(eventData, result);
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData,
        InterceptionResult<int> result,
        CancellationToken cancellationToken = default)
    {
        TryAppendAuditEntries(eventData.Context);
        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    /// <summary>Ignora falhas do interceptor — auditoria não deve derrubar a venda.</summary>
    private static void TryAppendAuditEntries(DbContext? context)
    {
        if (context is null)
        {
            return;
        }

        // Any exception raised while building the audit rows is swallowed, and the save continues
        // without them.
        try
        {
            AppendAuditEntries(context);
        }
        catch
        {
            // Auditoria é complementar; não interrompe o fluxo transacional principal.
        }
    }

    private static void AppendAuditEntries(DbContext context)
    {
        SessionUser? user = null;
        try
        {
            // Reading the current user can throw InvalidOperationException; that case, like a null
            // user, skips auditing for the whole save.
            user = SessionManager.Current.User;
        }
        catch (InvalidOperationException)
        {
            return;
        }

        if (user is null)
        {
            return;
        }

        // AuditLog entries are excluded so the rows added below are not audited themselves, and
        // ToList snapshots the entries before the loop adds new ones to the change tracker.
        var entries = context.ChangeTracker.Entries()
            .Where(e => e.Entity is not AuditLog && e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted)
            .ToList();

        if (entries.Count == 0)
        {
            return;
        }

        // One timestamp and one machine name are shared by every row produced in the same save.
        var now = DateTimeOffset.Now;
        var machine = Environment.MachineName;

        foreach (var entry in entries)
        {
            // Falls back to the CLR type name when the entity has no mapped table.
            var tableName = entry.Metadata.GetTableName() ?? entry.Entity.GetType().Name;
            var action = entry.State switch
            {
                EntityState.Added => "Insert",
                EntityState.Deleted => "Delete",
                EntityState.Modified => IsSoftDelete(entry) ? "SoftDelete" : "Update",
                _ => entry.State.ToString(),
            };

            var log = new AuditLog
            {
                UserId = user.Id,
                UserName = user.Name,
                OccurredAt = now,
                TableName = tableName,
                EntityId = ResolveEntityId(entry),
                Action = action,
                OldValuesJson = entry.State is EntityState.Modified or EntityState.Deleted
                    ? Serialize(entry, useOriginal: true)
                    : null,
                NewValuesJson = entry.State is EntityState.Added or EntityState.Modified
                    ? Serialize(entry, useOriginal: false)
                    : null,
                MachineName = machine,
            };

            context.Set<AuditLog>().Add(log);
        }
    }

    private static bool IsSoftDelete(EntityEntry entry)
    {
        // The property is matched by name ignoring case; an entity without it never counts as
        // soft-deleted.
        var deletedAt = entry.Properties.FirstOrDefault(p =>
            string.Equals(p.Metadata.Name, "DeletedAt", StringComparison.OrdinalIgnoreCase));
        if (deletedAt is null)
        {
            return false;
        }

        return deletedAt.IsModified
            && deletedAt.CurrentValue is not null
            && deletedAt.OriginalValue is null;
    }

    private static string? ResolveEntityId(EntityEntry entry)
    {
        // Each non-null primary key part, preferring the current value, is joined with "|", so a
        // composite key of 5 and 2 becomes "5|2"; the result is null when no part has a value.
        var keyParts = entry.Properties
            .Where(p => p.Metadata.IsPrimaryKey())
            .Select(p => p.CurrentValue ?? p.OriginalValue)
            .Where(v => v is not null)
            .Select(v => v!.ToString())
            .ToList();

        return keyParts.Count == 0 ? null : string.Join("|", keyParts);
    }

    private static string Serialize(EntityEntry entry, bool useOriginal)
    {
        var dict = new Dictionary<string, object?>();
        foreach (var prop in entry.Properties)
        {
            // PasswordHash is written as "***" in both the old and the new snapshot.
            if (string.Equals(prop.Metadata.Name, "PasswordHash", StringComparison.OrdinalIgnoreCase))
            {
                dict[prop.Metadata.Name] = "***";
                continue;
            }

            dict[prop.Metadata.Name] = useOriginal ? prop.OriginalValue : prop.CurrentValue;
        }

        return JsonSerializer.Serialize(dict, JsonOptions);
    }
}
