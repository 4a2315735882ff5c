/*
 * Resolves the per-user local application data folder and its logs, updates and backups
 * subfolders. Each directory property creates its folder on every read, so callers can write into
 * the returned path at once. DatabasePath only builds the file path inside the data folder and
 * creates nothing beyond that folder.
 */
namespace PdvHibrido.Core;

public static class AppPaths
{
    public const string AppFolderName = "PdvHibrido";
    public const string DatabaseFileName = "pdv.db";
    public const string LogFolderName = "logs";

    public static string DataDirectory
    {
        get
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppFolderName);
            // CreateDirectory does nothing if the folder already exists, so repeated reads are
            // harmless and never fail because the folder is missing.
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public static string DatabasePath => Path.Combine(DataDirectory, DatabaseFileName);

    public static string LogsDirectory
    {
        get
        {
            var path = Path.Combine(DataDirectory, LogFolderName);
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public static string UpdatesDirectory
    {
        get
        {
            var path = Path.Combine(DataDirectory, "updates");
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public static string BackupsDirectory
    {
        get
        {
            var path = Path.Combine(DataDirectory, "backups");
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
