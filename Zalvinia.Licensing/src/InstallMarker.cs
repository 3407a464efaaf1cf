/*
 * Holds fixed lock and marker file names for an installation. It also checks that an account
 * storage directory and each ancestor up to the root exist and carry no reparse-point, offline or
 * recall attribute, throwing IOException otherwise.
 */
namespace Zalvinia.Licensing;

public static class InstalledApplicationLease
{
    public const string LockName = "Zalvinia.install.lock";
    public const string MarkerName = "Zalvinia.installation.json";
}

internal static class StorageDirectorySafety
{
    private const FileAttributes RecallOnOpen = (FileAttributes)0x40000;
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;

    internal static void Check(string path)
    {
        // Climbs from the full path to the root, where GetDirectoryName returns null. Trimming the
        // trailing separator first stops a path such as C:\a\ from yielding C:\a again.
        for (var directory = Path.GetFullPath(path); directory is not null;
            directory = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(directory)))
        {
            var info = new DirectoryInfo(directory);
            info.Refresh();
            if (!info.Exists || (info.Attributes & (FileAttributes.ReparsePoint | FileAttributes.Offline
                | RecallOnOpen | RecallOnDataAccess)) != 0)
                throw new IOException("Account storage is redirected or unavailable.");
        }
    }
}
