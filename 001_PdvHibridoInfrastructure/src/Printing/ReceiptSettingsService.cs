/*
 * Loads and saves receipt print settings as one camel-case JSON string in the AppMeta key/value
 * table, under a fixed key. Each call opens its own short-lived context from the factory. Reads
 * fall back to default settings when the row is missing, blank or not valid JSON, and normalize
 * what they parse. Saves normalize before serializing, upsert the row and then commit.
 */
using Microsoft.EntityFrameworkCore;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Printing;
using PdvHibrido.Infrastructure.Integrations;
using PdvHibrido.Infrastructure.Persistence;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace PdvHibrido.Infrastructure.Printing;

public sealed class ReceiptSettingsService : IReceiptSettingsService
{
    internal const string Key = "printing.receipt";

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    private readonly IDbContextFactory<PdvDbContext> _dbFactory;

    public ReceiptSettingsService(IDbContextFactory<PdvDbContext> dbFactory) => _dbFactory = dbFactory;

    public async Task<ReceiptSettings> GetAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var raw = await db.AppMeta.AsNoTracking()
            .Where(x => x.Key == Key).Select(x => x.Value).FirstOrDefaultAsync(ct);
        if (string.IsNullOrWhiteSpace(raw))
            return new ReceiptSettings();
        // A stored JSON literal null deserializes to null, so it also yields defaults. Only
        // JsonException is caught, so a cancelled or failed database read still propagates to the
        // caller.
        try { return (JsonSerializer.Deserialize<ReceiptSettings>(raw, Json) ?? new ReceiptSettings()).Normalized(); }
        catch (JsonException) { return new ReceiptSettings(); }
    }

    public async Task SaveAsync(ReceiptSettings settings, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var json = JsonSerializer.Serialize(settings.Normalized(), Json);
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        await IntegrationSettingsStore.UpsertAsync(db, Key, json, ct);
        await db.SaveChangesAsync(ct);
    }
}
