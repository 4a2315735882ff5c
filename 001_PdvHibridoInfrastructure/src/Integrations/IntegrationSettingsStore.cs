/*
 * Stores integration settings as key/value rows in the AppMeta table. Nothing here saves changes,
 * so the caller's SaveChanges persists them. ReadAsync loads the chosen keys without tracking.
 * Flag and Text then read that dictionary, treating only "1" as on and a missing key as an empty
 * string. UpsertAsync edits or adds tracked rows, and DisableOtherCardTerminalsAsync uses it to
 * switch off every other card-terminal switch.
 */
using Microsoft.EntityFrameworkCore;
using PdvHibrido.Core.Entities;
using PdvHibrido.Infrastructure.Persistence;

namespace PdvHibrido.Infrastructure.Integrations;

/// <summary>Conjunto fixo de chaves em <see cref="PdvHibrido.Core.Entities.AppMeta"/> (além das existentes de NFC-e / app).</summary>
internal static class IntegrationSettingsStore
{
    public static async Task<Dictionary<string, string>> ReadAsync(PdvDbContext db, IEnumerable<string> keys, CancellationToken ct)
    {
        // The keys are materialised once so that Contains becomes a single list in the query. Keys
        // with no row are absent from the result.
        var keyList = keys.ToList();
        return await db.AppMeta.AsNoTracking()
            .Where(x => keyList.Contains(x.Key))
            .ToDictionaryAsync(x => x.Key, x => x.Value, ct);
    }

    public static async Task UpsertAsync(PdvDbContext db, string key, string value, CancellationToken ct)
    {
        // Checking Local first finds a row added by an earlier upsert that has not been saved yet,
        // so the same key is not added twice.
        var row = db.AppMeta.Local.FirstOrDefault(x => x.Key == key)
                  ?? await db.AppMeta.FirstOrDefaultAsync(x => x.Key == key, ct);
        if (row is null)
        {
            db.AppMeta.Add(new AppMeta { Key = key, Value = value, UpdatedAt = DateTimeOffset.Now });
            return;
        }

        row.Value = value;
        row.UpdatedAt = DateTimeOffset.Now;
    }

    public static async Task DisableOtherCardTerminalsAsync(PdvDbContext db, string enabledKey, CancellationToken ct)
    {
        foreach (var k in IntegrationKeys.CardTerminalSwitches.Where(k => k != enabledKey))
        {
            // AnyAsync queries the database itself, not the tracked Local rows.
            var on = await db.AppMeta.AnyAsync(x => x.Key == k && x.Value == "1", ct);
            if (on)
                await UpsertAsync(db, k, "0", ct);
        }
    }

    public static bool Flag(IReadOnlyDictionary<string, string> values, string key) =>
        values.TryGetValue(key, out var v) && v == "1";

    public static string Text(IReadOnlyDictionary<string, string> values, string key) =>
        values.TryGetValue(key, out var v) ? v : string.Empty;
}
