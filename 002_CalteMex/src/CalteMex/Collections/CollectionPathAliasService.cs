using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CalteMex.Collections;

public static class CollectionPathAliasService
{
    public const string SchemePrefix = "fcpath://";
    private static readonly object SyncRoot = new();
    private static string _dataFolder;
    private static CollectionFileLocationRegistry _registry = new();

    public static event EventHandler LocationsChanged;

    public static string DataFolder
    {
        get
        {
            lock (SyncRoot) return _dataFolder;
        }
    }

    public static IReadOnlyList<CollectionFileLocation> Locations
    {
        get
        {
            // Callers get clones, so editing a returned location cannot change the registry held
            // here.
            lock (SyncRoot) return _registry.Locations.Select(static d => d.Clone()).ToList();
        }
    }

    public static void Configure(string collectionDataFolder)
    {
        var store = new CollectionFileLocationStore(collectionDataFolder);
        CollectionFileLocationRegistry registry;
        // If loading fails, the folder is still recorded and an empty registry is used. A failure
        // in the store constructor is not caught, though, and leaves the state unchanged.
        try
        {
            registry = store.Load();
        }
        catch
        {
            registry = new CollectionFileLocationRegistry();
        }

        lock (SyncRoot)
        {
            _dataFolder = store.DataFolder;
            _registry = registry;
        }

        // The sender is null because the service is static.
        LocationsChanged?.Invoke(null, EventArgs.Empty);
    }

    public static void Clear()
    {
        lock (SyncRoot)
        {
            _dataFolder = null;
            _registry = new CollectionFileLocationRegistry();
        }

        LocationsChanged?.Invoke(null, EventArgs.Empty);
    }

    public static void Reload()
    {
        // Reloads the registry from disk for the current folder. With no folder configured, it
        // resets to the empty state instead.
        var folder = DataFolder;
        if (string.IsNullOrWhiteSpace(folder))
        {
            Clear();
            return;
        }

        Configure(folder);
    }

    public static bool IsAliasReference(string value)
    {
        return !string.IsNullOrWhiteSpace(value) && value.Trim().StartsWith(SchemePrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns false only when the text is not a parsable reference. Any other failure still
    /// returns true with resolvedPath null: unknown location, no folder, empty root, an error, or a
    /// path escaping the root.
    /// </summary>
    public static bool TryResolve(string reference, out string resolvedPath)
    {
        resolvedPath = null;
        if (!TryParseReference(reference, out var locationId, out var relativePath)) return false;
        string folder;
        CollectionFileLocation location;
        lock (SyncRoot)
        {
            folder = _dataFolder;
            location = _registry.Locations.FirstOrDefault(d => d.Id == locationId)?.Clone();
        }
        if (location == null || string.IsNullOrWhiteSpace(folder)) return true;
        try
        {
            var store = new CollectionFileLocationStore(folder);
            var root = store.ResolveRoot(location.Path);
            if (string.IsNullOrWhiteSpace(root)) return true;
            var full = string.IsNullOrWhiteSpace(relativePath) ? root : Path.GetFullPath(Path.Combine(root, relativePath));
            // A relative part such as "../x" can point outside the root after GetFullPath, and
            // such results are rejected.
            if (!CollectionDataPathProvider.IsWithinFolder(full, root)) return true;
            resolvedPath = full;
            return true;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Example: a location now at D:\New with previous path C:\Old turns C:\Old\a\b.txt into
    /// D:\New\a\b.txt. Longer previous paths are tried first, so the most specific old root wins.
    /// The result is null when nothing matches.
    /// </summary>
    public static string ResolveLegacyMovedPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path)) return null;
        string folder;
        List<CollectionFileLocation> locations;
        lock (SyncRoot)
        {
            folder = _dataFolder;
            locations = _registry.Locations.Select(static d => d.Clone()).ToList();
        }
        if (string.IsNullOrWhiteSpace(folder)) return null;
        string fullPath;
        try { fullPath = Path.GetFullPath(path); } catch { return null; }
        var store = new CollectionFileLocationStore(folder);
        foreach (var location in locations)
        {
            string newRoot;
            try { newRoot = store.ResolveRoot(location.Path); } catch { continue; }
            foreach (var previousPath in location.PreviousPaths.OrderByDescending(static d => d.Length))
            {
                string oldRoot;
                try { oldRoot = store.ResolveRoot(previousPath); } catch { continue; }
                if (!CollectionDataPathProvider.IsWithinFolder(fullPath, oldRoot)) continue;
                var relativePath = Path.GetRelativePath(oldRoot, fullPath);
                return Path.GetFullPath(Path.Combine(newRoot, relativePath));
            }
        }
        return null;
    }

    public static string NormalizeForStorage(string path)
    {
        // Existing references pass through unchanged, and null becomes an empty string.
        if (string.IsNullOrWhiteSpace(path) || IsAliasReference(path)) return path ?? string.Empty;
        string folder;
        List<CollectionFileLocation> locations;
        lock (SyncRoot)
        {
            folder = _dataFolder;
            locations = _registry.Locations.Select(static d => d.Clone()).ToList();
        }
        if (string.IsNullOrWhiteSpace(folder)) return path;
        try
        {
            var fullPath = Path.GetFullPath(path);
            var store = new CollectionFileLocationStore(folder);
            // The longest resolved root is tried first, so nested locations win. With roots
            // C:\Data and C:\Data\Img, the path C:\Data\Img\x.png becomes the Img location's id
            // with "x.png".
            foreach (var location in locations.OrderByDescending(d => ReferenceLength(store, d)))
            {
                var root = store.ResolveRoot(location.Path);
                if (!CollectionDataPathProvider.IsWithinFolder(fullPath, root)) continue;
                var relativePath = Path.GetRelativePath(root, fullPath);
                return FormatReference(location.Id, relativePath);
            }
        }
        catch
        {
        }
        // Any exception during matching also ends here, leaving the path unconverted.
        return path;
    }

    public static string FormatReference(Guid locationId, string relativePath)
    {
        var normalized = (relativePath ?? string.Empty).Replace(Path.DirectorySeparatorChar, '/').Replace(Path.AltDirectorySeparatorChar, '/').TrimStart('/');
        return SchemePrefix + locationId.ToString("D") + (normalized.Length == 0 ? string.Empty : "/" + normalized);
    }

    public static bool TryParseReference(string reference, out Guid locationId, out string relativePath)
    {
        locationId = Guid.Empty;
        relativePath = string.Empty;
        if (!IsAliasReference(reference)) return false;
        var rest = reference.Trim().Substring(SchemePrefix.Length);
        var slash = rest.IndexOf('/');
        if (!Guid.TryParse(slash < 0 ? rest : rest.Substring(0, slash), out locationId)) return false;
        // A trailing slash with nothing after it leaves relativePath empty, which resolves to the
        // root itself.
        if (slash >= 0 && slash + 1 < rest.Length)
            relativePath = rest.Substring(slash + 1).Replace('/', Path.DirectorySeparatorChar);
        return true;
    }

    private static int ReferenceLength(CollectionFileLocationStore store, CollectionFileLocation location)
    {
        // A root that fails to resolve scores 0, so that location sorts last.
        try { return store.ResolveRoot(location.Path).Length; }
        catch { return 0; }
    }
}

/// <summary>
/// The setters are internal, so only code in this assembly can update the counts. Errors collects
/// messages alongside them.
/// </summary>
public sealed class CollectionPathMigrationResult
{
    public int FilesScanned { get; internal set; }
    public int FilesChanged { get; internal set; }
    public int ReferencesChanged { get; internal set; }
    public List<string> Errors { get; } = [];
}

public sealed record CollectionPathCandidate(string Folder, int ReferenceCount);
