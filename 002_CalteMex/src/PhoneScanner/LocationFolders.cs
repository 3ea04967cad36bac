using System.IO;
using CalteMex.Collections;

namespace PhoneScanner;

internal static class LocationFolders
{
    /// <summary>
    /// Only the listed I/O and path errors are swallowed. Any other exception still propagates.
    /// </summary>
    public static void EnsureLocationsFolder(CollectionPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        try { Directory.CreateDirectory(paths.LocationsFolder); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // The folder is optional; no operation may fail because it cannot be created.
        }
    }
}
