/*
 * Entity holding one metadata entry as a string key and string value, with the time it last
 * changed.
 */
namespace PdvHibrido.Core.Entities;

/// <summary>Key/value store for lightweight app metadata.</summary>
public class AppMeta
{
    public int Id { get; set; }

    public string Key { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;

    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;
}
