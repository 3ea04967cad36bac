/*
 * Keeps the process-wide paths of the active collection and turns stored path strings into full
 * paths and back again. SetPaths and Clear replace the shared CollectionPaths under a lock,
 * increment a generation counter when the data folder really changes, configure or clear the alias
 * service, and then raise PathsChanged outside the lock. Every folder and file property reads one
 * snapshot of Paths, so code that needs several values from the same collection should read Paths
 * once. ResolvePath and NormalizeForStorage are inverse directions: one turns stored relative or
 * alias strings into existing full paths, the other turns full paths into the shortest stored
 * form.
 */
using CalteMex.Storage;
using System;
using System.IO;

namespace CalteMex.Collections;

public static class CollectionDataPathProvider
{
    /// <summary>
    /// Guards _paths and _generation together so that a reader never sees one of them updated
    /// without the other.
    /// </summary>
    private static readonly object SyncRoot = new();

    private static CollectionPaths? _paths;
    /// <summary>
    /// Increases only when the data folder changes, so a caller can keep the value it last saw and
    /// compare it later to learn whether cached data belongs to an older collection.
    /// </summary>
    private static long _generation;

    /// <summary>
    /// Static event, so its sender is always null.
    /// </summary>
    public static event EventHandler? PathsChanged;

    public static CollectionPaths? Paths
    {
        get
        {
            lock (SyncRoot)
            {
                return _paths;
            }
        }
    }

    public static string? DataFolder
        => Paths?.DataFolder;

    public static string? FossilsFolder
        => Paths?.FossilsFolder;

    public static string? SitesFolder
        => Paths?.SitesFolder;

    public static string? DropdownFolder
        => Paths?.DropdownFolder;

    public static string? TaxonomyFolder
        => Paths?.TaxonomyFolder;

    public static string? GeologyFolder
        => Paths?.GeologyFolder;

    public static string? ExhibitionsFolder
        => Paths?.ExhibitionsFolder;

    public static string? FieldSessionsFolder
        => Paths?.FieldSessionsFolder;

    public static string? FieldSessionsFile
        => Paths?.FieldSessionsFile;

    public static string? LocationsFolder
        => Paths?.LocationsFolder;

    public static string? LocationsFile
        => Paths?.LocationsFile;

    public static string? LocationTrackingSettingsFile
        => Paths?.LocationTrackingSettingsFile;

    public static string? CollectionLoansFile
        => Paths?.CollectionLoansFile;

    public static string? CollectionReorganizationsFile
        => Paths?.CollectionReorganizationsFile;

    public static string? InventoryFolder
        => Paths?.InventoryFolder;

    public static string? InventorySessionsFolder
        => Paths?.InventorySessionsFolder;

    public static string? InventoryIndexFile
        => Paths?.InventoryIndexFile;

    public static string? DataQualityFolder
        => Paths?.DataQualityFolder;

    public static string? DataQualityRulesFile
        => Paths?.DataQualityRulesFile;

    public static string? DataQualityExceptionsFile
        => Paths?.DataQualityExceptionsFile;

    public static string? DocumentsFolder
        => Paths?.DocumentsFolder;

    public static string? ImagesFolder
        => Paths?.ImagesFolder;

    public static string? ThumbnailsFolder
        => Paths?.ThumbnailsFolder;

    public static string? DrawingsFolder
        => Paths?.DrawingsFolder;

    public static string? SpecimenThumbnailsFolder
        => Paths?.SpecimenThumbnailsFolder;

    public static string? FormationDrawingThumbnailsFolder
        => Paths?.FormationDrawingThumbnailsFolder;

    public static string? DrawingThumbnailsFolder
        => Paths?.DrawingThumbnailsFolder;

    public static string? GoogleMapThumbnailsFolder
        => Paths?.GoogleMapThumbnailsFolder;

    public static string? MacrostratThumbnailsFolder
        => Paths?.MacrostratThumbnailsFolder;

    public static long Generation
    {
        get
        {
            lock (SyncRoot)
            {
                return _generation;
            }
        }
    }

    /// <summary>
    /// Folder equality ignores case. For example, going from C:\Data to c:\data still replaces the
    /// stored paths, but leaves changed false, so there is no generation bump and no event. The
    /// alias service is configured on every call, changed or not.
    /// </summary>
    public static void SetPaths(CollectionPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);

        var changed = false;

        lock (SyncRoot)
        {
            changed =
                _paths is null ||
                !string.Equals(
                    _paths.DataFolder,
                    paths.DataFolder,
                    StringComparison.OrdinalIgnoreCase);

            _paths = paths;

            if (changed)
            {
                _generation++;
            }
        }

        CollectionPathAliasService.Configure(paths.DataFolder);

        if (changed)
        {
            // Raised after the lock is released, so handlers can read Paths or call back into this
            // class without deadlocking.
            PathsChanged?.Invoke(null, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Clearing when nothing is set leaves the generation unchanged and raises no event, but the
    /// alias service is still cleared.
    /// </summary>
    public static void Clear()
    {
        bool changed;

        lock (SyncRoot)
        {
            changed = _paths is not null;
            _paths = null;

            if (changed)
            {
                _generation++;
            }
        }

        CollectionPathAliasService.Clear();

        if (changed)
        {
            PathsChanged?.Invoke(null, EventArgs.Empty);
        }
    }

    public static bool IsWithinDataFolder(string? path)
        => IsWithinFolder(path, DataFolder);

    public static bool IsWithinDropdownFolder(string? path)
        => IsWithinFolder(path, DropdownFolder);

    public static bool IsWithinTaxonomyFolder(string? path)
        => IsWithinFolder(path, TaxonomyFolder);

    public static bool IsWithinGeologyFolder(string? path)
        => IsWithinFolder(path, GeologyFolder);

    public static bool IsWithinExhibitionsFolder(string? path)
        => IsWithinFolder(path, ExhibitionsFolder);

    public static bool IsWithinFieldSessionsFolder(string? path)
        => IsWithinFolder(path, FieldSessionsFolder);

    public static bool IsWithinLocationsFolder(string? path)
        => IsWithinFolder(path, LocationsFolder);

    public static bool IsWithinInventoryFolder(string? path)
        => IsWithinFolder(path, InventoryFolder);

    public static bool IsWithinDocumentsFolder(string? path)
        => IsWithinFolder(path, DocumentsFolder);

    public static bool IsWithinImagesFolder(string? path)
        => IsWithinFolder(path, ImagesFolder);

    public static bool IsWithinThumbnailsFolder(string? path)
        => IsWithinFolder(path, ThumbnailsFolder);

    public static bool IsWithinDrawingsFolder(string? path)
        => IsWithinFolder(path, DrawingsFolder);

    /// <summary>
    /// Lookup order is: alias target; file URI turned into a local path; rooted path, which is made
    /// full and passed through the legacy moved-path check; then the relative path tried under each
    /// preferred folder, the data folder, the shared data root and the application folder, taking
    /// the first that exists. If none exists, the data-folder candidate is returned anyway, so a
    /// path for a file not yet written still resolves inside the collection. Null means nothing
    /// usable was found, including when any step throws.
    /// </summary>
    public static string? ResolvePath(
        string? path,
        params string?[] preferredFolders)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        // Surrounding spaces and quotes are stripped, and environment variables such as
        // %USERPROFILE% are expanded before any other rule runs.
        string trimmedPath = Environment.ExpandEnvironmentVariables(
            path.Trim().Trim('"'));

        try
        {
            if (CollectionPathAliasService.TryResolve(trimmedPath, out var aliasTarget))
            {
                return aliasTarget;
            }

            if (Uri.TryCreate(
                    trimmedPath,
                    UriKind.Absolute,
                    out var pathUri) &&
                pathUri.IsFile)
            {
                trimmedPath = pathUri.LocalPath;
            }

            if (Path.IsPathRooted(trimmedPath))
            {
                var rootedPath = Path.GetFullPath(trimmedPath);
                return CollectionPathAliasService.ResolveLegacyMovedPath(rootedPath)
                    ?? rootedPath;
            }

            // Example on Windows: "./././Images/a.jpg" becomes "Images\a.jpg" after separator
            // unification, the loop and TrimStart. A leading separator is removed so that
            // Path.Combine does not treat the value as rooted and drop the base folder.
            var normalized = trimmedPath.Replace(
                Path.AltDirectorySeparatorChar,
                Path.DirectorySeparatorChar);

            while (normalized.StartsWith(
                       "." + Path.DirectorySeparatorChar,
                       StringComparison.Ordinal))
            {
                normalized = normalized[2..];
            }

            normalized = normalized.TrimStart(Path.DirectorySeparatorChar);

            foreach (string? preferredFolder in preferredFolders)
            {
                if (string.IsNullOrWhiteSpace(preferredFolder))
                {
                    continue;
                }

                var preferredCandidate = Path.GetFullPath(
                    Path.Combine(preferredFolder, normalized));

                // "..\" segments are not stripped, so GetFullPath can move a candidate outside its
                // base. The IsWithinFolder check rejects such candidates.
                if (IsWithinFolder(preferredCandidate, preferredFolder) &&
                    (File.Exists(preferredCandidate) || Directory.Exists(preferredCandidate)))
                {
                    return preferredCandidate;
                }
            }

            string? collectionCandidate = null;

            if (!string.IsNullOrWhiteSpace(DataFolder))
            {
                collectionCandidate = Path.GetFullPath(
                    Path.Combine(DataFolder, normalized));

                if (IsWithinFolder(collectionCandidate, DataFolder) &&
                    (File.Exists(collectionCandidate) || Directory.Exists(collectionCandidate)))
                {
                    return collectionCandidate;
                }
            }

            if (!string.IsNullOrWhiteSpace(CalteMexStoragePaths.SharedDataRoot))
            {
                var sharedCandidate = Path.GetFullPath(
                    Path.Combine(CalteMexStoragePaths.SharedDataRoot, normalized));

                if (IsWithinFolder(sharedCandidate, CalteMexStoragePaths.SharedDataRoot) &&
                    (File.Exists(sharedCandidate) || Directory.Exists(sharedCandidate)))
                {
                    return sharedCandidate;
                }
            }

            if (!string.IsNullOrWhiteSpace(AppContext.BaseDirectory))
            {
                var baseFolder = Path.GetFullPath(AppContext.BaseDirectory);
                var appCandidate = Path.GetFullPath(
                    Path.Combine(baseFolder, normalized));

                if (IsWithinFolder(appCandidate, baseFolder) &&
                    (File.Exists(appCandidate) || Directory.Exists(appCandidate)))
                {
                    return appCandidate;
                }
            }

            // Fallback for a path that exists nowhere yet. Only the data folder is used, so new
            // files are placed inside the collection and never under the shared or application
            // folders.
            if (!string.IsNullOrWhiteSpace(collectionCandidate) &&
                IsWithinFolder(collectionCandidate, DataFolder))
            {
                return collectionCandidate;
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Tries the data folder, then the shared data root, then the application folder, and returns
    /// the path relative to the first one that contains it. For example, C:\Data\Images\a.jpg with
    /// data folder C:\Data becomes "Images\a.jpg". Paths outside all three are returned as an alias
    /// reference when the alias service produces one, and otherwise as the full path. An empty
    /// string is returned for blank input, and the input unchanged if resolution throws.
    /// </summary>
    public static string NormalizeForStorage(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        try
        {
            var fullPath = Path.GetFullPath(path);
            var dataFolder = DataFolder;

            if (!string.IsNullOrWhiteSpace(dataFolder) &&
                IsWithinFolder(fullPath, dataFolder))
            {
                return Path
                    .GetRelativePath(dataFolder, fullPath)
                    .Replace(
                        Path.AltDirectorySeparatorChar,
                        Path.DirectorySeparatorChar);
            }

            if (IsWithinFolder(
                    fullPath,
                    CalteMexStoragePaths.SharedDataRoot))
            {
                return Path
                    .GetRelativePath(
                        CalteMexStoragePaths.SharedDataRoot,
                        fullPath)
                    .Replace(
                        Path.AltDirectorySeparatorChar,
                        Path.DirectorySeparatorChar);
            }

            var executableRoot = Path.TrimEndingDirectorySeparator(
                Path.GetFullPath(AppContext.BaseDirectory));

            if (IsWithinFolder(fullPath, executableRoot))
            {
                return Path
                    .GetRelativePath(executableRoot, fullPath)
                    .Replace(
                        Path.AltDirectorySeparatorChar,
                        Path.DirectorySeparatorChar);
            }

            var alias = CollectionPathAliasService.NormalizeForStorage(fullPath);
            if (CollectionPathAliasService.IsAliasReference(alias))
            {
                return alias;
            }

            return fullPath;
        }
        catch
        {
            return path;
        }
    }

    /// <summary>
    /// Both sides are made full and compared without case, and the folder itself counts as inside.
    /// The trailing separator added to the prefix stops sibling names from matching:
    /// C:\DataBackup\x is not within C:\Data, because the prefix is "C:\Data\". Blank input or any
    /// exception gives false.
    /// </summary>
    public static bool IsWithinFolder(
        string? path,
        string? folder)
    {
        if (string.IsNullOrWhiteSpace(path) ||
            string.IsNullOrWhiteSpace(folder))
        {
            return false;
        }

        try
        {
            var fullPath = Path.GetFullPath(path);

            var fullFolder = Path.TrimEndingDirectorySeparator(
                Path.GetFullPath(folder));

            if (string.Equals(
                    fullPath,
                    fullFolder,
                    StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var folderPrefix = Path.EndsInDirectorySeparator(fullFolder)
                ? fullFolder
                : fullFolder + Path.DirectorySeparatorChar;

            return fullPath.StartsWith(
                folderPrefix,
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
