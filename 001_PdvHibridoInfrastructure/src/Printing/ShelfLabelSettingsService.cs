/*
 * Uses the same load and save pattern for shelf-label print settings, stored as camel-case JSON in
 * AppMeta under their own key. GetAsync returns defaults for an absent, blank or malformed value
 * and normalizes parsed ones. SaveAsync normalizes, serializes, upserts through the shared
 * settings store and commits, all on a context it creates and disposes.
 */
using Microsoft.EntityFrameworkCore;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Printing;
using PdvHibrido.Infrastructure.Integrations;
using PdvHibrido.Infrastructure.Persistence;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace PdvHibrido.Infrastructure.Printing;

public sealed class ShelfLabelSettingsService : IShelfLabelSettingsService
{
    /// <summary>
    /// The AppMeta row key must stay distinct from the receipt settings key, or saving one kind of
    /// settings would overwrite the other.
    /// </summary>
    internal const string Key = "printing.shelf-label";

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    private readonly IDbContextFactory<PdvDbContext> _dbFactory;

    public ShelfLabelSettingsService(IDbContextFactory<PdvDbContext> dbFactory) => _dbFactory = dbFactory;

    public async Task<ShelfLabelSettings> GetAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var raw = await db.AppMeta.AsNoTracking()
            .Where(x => x.Key == Key).Select(x => x.Value).FirstOrDefaultAsync(ct);
        if (string.IsNullOrWhiteSpace(raw))
            return new ShelfLabelSettings();
        try { return (JsonSerializer.Deserialize<ShelfLabelSettings>(raw, Json) ?? new ShelfLabelSettings()).Normalized(); }
        catch (JsonException) { return new ShelfLabelSettings(); }
    }

    public async Task SaveAsync(ShelfLabelSettings settings, CancellationToken ct = default)
    {
        // Null is rejected up front, before a database context is created.
        ArgumentNullException.ThrowIfNull(settings);
        var json = JsonSerializer.Serialize(settings.Normalized(), Json);
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        await IntegrationSettingsStore.UpsertAsync(db, Key, json, ct);
        await db.SaveChangesAsync(ct);
    }
}
