/*
 * Result types for checking for an update and for preparing one. A check result carries the
 * versions, download details, hash, changelog and a mandatory flag. A prepare result carries the
 * path of the prepared setup file, and Fail builds a failed one.
 */
namespace PdvHibrido.Core.Updates;

public sealed class UpdateCheckResult
{
    public bool Success { get; init; }
    public bool UpdateAvailable { get; init; }
    public string Message { get; init; } = string.Empty;
    public string CurrentVersion { get; init; } = string.Empty;
    public string? LatestVersion { get; init; }
    public string? DownloadUrl { get; init; }
    public string? Sha256 { get; init; }
    public string? Changelog { get; init; }
    public bool Mandatory { get; init; }
    /// <summary>
    /// Stamped with local time when the object is created, unless an initializer sets it.
    /// </summary>
    public DateTimeOffset CheckedAt { get; init; } = DateTimeOffset.Now;
}

public sealed class UpdatePrepareResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public string? SetupPath { get; init; }
    public string? Version { get; init; }

    public static UpdatePrepareResult Fail(string message) => new() { Success = false, Message = message };
}
