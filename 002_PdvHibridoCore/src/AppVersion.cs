/*
 * Reports the running application's version and compares version strings leniently. The current
 * version is resolved once, on first read, from the entry assembly's informational version,
 * falling back to the assembly version. Compare and IsNewer parse both sides into System.Version,
 * and any blank or unparsable string counts as 0.0.0.
 */
namespace PdvHibrido.Core;

public static class AppVersion
{
    /// <summary>
    /// Lazy runs Resolve only on the first read of Current and reuses that string afterwards.
    /// </summary>
    private static readonly Lazy<string> CurrentValue = new(Resolve);

    public static string Current => CurrentValue.Value;

    public static int Compare(string? left, string? right)
    {
        var leftVersion = Parse(left);
        var rightVersion = Parse(right);
        return leftVersion.CompareTo(rightVersion);
    }

    public static bool IsNewer(string? candidate, string? current)
    {
        return Compare(candidate, current) > 0;
    }

    private static Version Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return new Version(0, 0, 0);
        }

        // For example "v1.4.2-beta" becomes "1.4.2": the leading v is trimmed, then everything
        // from the first '-', '+' or space is cut off, but only when that separator is not the
        // first character.
        var cleaned = value.Trim().TrimStart('v', 'V');
        var metadataStart = cleaned.IndexOfAny(['-', '+', ' ']);
        if (metadataStart > 0)
        {
            cleaned = cleaned[..metadataStart];
        }

        return Version.TryParse(cleaned, out var parsed) ? parsed : new Version(0, 0, 0);
    }

    private static string Resolve()
    {
        var assembly = System.Reflection.Assembly.GetEntryAssembly() ?? System.Reflection.Assembly.GetExecutingAssembly();
        var informational = assembly
            .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
            .Select(x => x.InformationalVersion)
            .FirstOrDefault();

        if (!string.IsNullOrWhiteSpace(informational))
        {
            // A version such as "1.2.0+abc" is reported as "1.2.0"; a '+' in first position or no
            // '+' leaves the string unchanged.
            var plusIndex = informational.IndexOf('+');
            return plusIndex <= 0 ? informational : informational[..plusIndex];
        }

        var fileVersion = assembly.GetName().Version;
        // Builds a three-part string from Major, Minor and Build, dropping the revision.
        return fileVersion is null ? "0.0.0" : $"{fileVersion.Major}.{fileVersion.Minor}.{fileVersion.Build}";
    }
}
