/*
 * Walks every JSON file under the fossils and sites folders, plus the exhibitions file, and
 * recursively visits string properties whose names are in a fixed set of path keys. Four public
 * passes share that walk. Counting tallies alias references per location ID, and discovery finds
 * folders shared by at least two path values; both only read. Conversion turns resolvable paths
 * into aliases, and restoring turns one location's aliases back into absolute paths. The two
 * writing passes save changed files through JsonStore, record per-file failures as errors so one
 * bad file does not stop the rest, and clear MuseumRecordCache once the loop ends.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using CalteMex.Persistence;
using CalteMex.Storage;

namespace CalteMex.Collections;

/// <summary>
/// Finds common collection-folder prefixes and safely rewrites collection JSON
/// between ordinary paths and portable path aliases.
/// </summary>
public sealed class CollectionPathMigrationService
{
    /// <summary>
    /// Supplies the scanned fossils, sites and exhibitions locations, and the data, images and
    /// documents folders used as fallback roots for relative paths.
    /// </summary>
    private readonly CollectionPaths _paths;

    public CollectionPathMigrationService(CollectionPaths paths)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
    }

    /// <summary>
    /// Counts every path property whose value parses as an alias, grouped by location ID; two
    /// references in one file and one in another give that ID a count of 3. A file that fails to
    /// read or parse is skipped silently, so its references are simply missing from the totals.
    /// </summary>
    public Dictionary<Guid, int> CountAliasReferences()
    {
        var counts = new Dictionary<Guid, int>();

        foreach (string file in GetJsonFiles())
        {
            try
            {
                JsonNode? root = JsonNode.Parse(
                    ReadTextRejectingReparsePoints(file));

                if (root != null)
                    CountAliases(root, counts);
            }
            catch
            {
                // Damaged or unreadable files are skipped while counting.
            }
        }

        return counts;
    }

    /// <summary>
    /// Resolves each non-alias, non-web path value to a folder, then counts that folder and its
    /// ancestors once per value. Only folders reached by at least two values are returned.
    /// </summary>
    public IReadOnlyList<CollectionPathCandidate> DiscoverCommonFolders()
    {
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (string file in GetJsonFiles())
        {
            try
            {
                JsonNode? root = JsonNode.Parse(
                    ReadTextRejectingReparsePoints(file));
                if (root == null)
                    continue;

                foreach (string value in EnumeratePathValues(root))
                {
                    // Aliases and web addresses name no local folder, so they add nothing to the
                    // counts.
                    if (CollectionPathAliasService.IsAliasReference(value) || IsWebValue(value))
                        continue;

                    string resolved = ResolveForDiscovery(value, file);
                    if (string.IsNullOrWhiteSpace(resolved))
                        continue;

                    // An existing directory counts as itself; a file or a path that does not exist
                    // counts as its containing folder.
                    string folder = Directory.Exists(resolved)
                        ? resolved
                        : Path.GetDirectoryName(resolved)!;

                    if (string.IsNullOrWhiteSpace(folder))
                        continue;

                    // The set keeps one value from counting the same folder twice. The depth limit
                    // caps it at eight folders, and the loop stops before any root: for
                    // C:\A\B\img.jpg it adds C:\A\B and C:\A, then stops at C:\.
                    var folderAndParents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var directory = new DirectoryInfo(folder);
                    for (int depth = 0; directory is not null && depth < 8; depth++)
                    {
                        // Parent == null also covers drive and UNC roots, where
                        // Path.TrimEndingDirectorySeparator would destroy the
                        // required trailing backslash (C:\ -> C:).
                        if (directory.Parent is null)
                            break;

                        // Trimming makes "C:\A\" and "C:\A" the same key.
                        folderAndParents.Add(Path.TrimEndingDirectorySeparator(directory.FullName));
                        directory = directory.Parent;
                    }

                    foreach (string candidate in folderAndParents)
                        counts[candidate] = counts.TryGetValue(candidate, out int current)
                            ? current + 1
                            : 1;
                }
            }
            catch
            {
                // Ignore unreadable records; conversion reports details later.
            }
        }

        // Higher counts come first, and on a tie the longer, deeper path wins; for example two
        // folders with 4 hits each are ordered by path length. At most 60 candidates are returned.
        return counts
            .Where(static pair => pair.Value >= 2)
            .OrderByDescending(static pair => pair.Value)
            .ThenByDescending(static pair => pair.Key.Length)
            .Take(60)
            .Select(static pair => new CollectionPathCandidate(pair.Key, pair.Value))
            .ToList();
    }

    /// <summary>
    /// Rewrites a file only when at least one property changed, writing it back as indented JSON.
    /// Exceptions outside the listed kinds are not caught and end the whole pass.
    /// </summary>
    public CollectionPathMigrationResult ConvertExistingReferences()
    {
        var result = new CollectionPathMigrationResult();

        foreach (string file in GetJsonFiles())
        {
            result.FilesScanned++;

            try
            {
                JsonNode? root = JsonNode.Parse(
                    ReadTextRejectingReparsePoints(file));
                if (root == null)
                    continue;

                // The tree is changed in place; the returned count alone decides whether the file
                // is saved.
                int changed = ConvertPathProperties(root, file);
                if (changed == 0)
                    continue;

                string json = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
                JsonStore.SaveRawJson(file, json, "Convert file paths to collection location IDs");

                result.FilesChanged++;
                result.ReferencesChanged += changed;
            }
            catch (Exception ex) when (
                ex is IOException or UnauthorizedAccessException or JsonException or
                InvalidDataException or NotSupportedException or ArgumentException)
            {
                // Errors carry just the file name, not the full path.
                result.Errors.Add($"{Path.GetFileName(file)}: {ex.Message}");
            }
        }

        MuseumRecordCache.Clear();
        return result;
    }

    /// <summary>
    /// Reverses conversion for one registered location. An empty ID, an unregistered ID or a blank
    /// root folder ends the pass with a single error before any file is scanned.
    /// </summary>
    public CollectionPathMigrationResult RestoreLocationReferences(Guid locationId)
    {
        var result = new CollectionPathMigrationResult();
        if (locationId == Guid.Empty)
        {
            result.Errors.Add("The selected file location has no valid ID.");
            return result;
        }

        string root;
        try
        {
            var locationStore =
                new CollectionFileLocationStore(_paths.DataFolder);

            CollectionFileLocation? location = locationStore.Load().Locations
                               .FirstOrDefault(item => item.Id == locationId);

            if (location == null)
            {
                result.Errors.Add("The selected file location is no longer registered.");
                return result;
            }

            // The stored location path is turned into the folder that restored absolute paths are
            // built from.
            root = locationStore.ResolveRoot(location.Path);
            if (string.IsNullOrWhiteSpace(root))
            {
                result.Errors.Add("The selected file location does not have a valid folder.");
                return result;
            }
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or
            InvalidDataException or NotSupportedException or ArgumentException)
        {
            result.Errors.Add(ex.Message);
            return result;
        }

        // An alias that fails the containment check throws InvalidDataException, which is caught
        // here, so that file stays unsaved while the remaining files are still processed.
        foreach (string file in GetJsonFiles())
        {
            result.FilesScanned++;
            try
            {
                JsonNode? node = JsonNode.Parse(
                    ReadTextRejectingReparsePoints(file));
                if (node == null)
                    continue;

                int changed = RestorePathProperties(node, locationId, root);
                if (changed == 0)
                    continue;

                string json = node.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
                JsonStore.SaveRawJson(file, json, "Restore file paths before removing collection location ID");
                result.FilesChanged++;
                result.ReferencesChanged += changed;
            }
            catch (Exception ex) when (
                ex is IOException or UnauthorizedAccessException or JsonException or
                InvalidDataException or NotSupportedException or ArgumentException)
            {
                result.Errors.Add($"{Path.GetFileName(file)}: {ex.Message}");
            }
        }

        MuseumRecordCache.Clear();
        return result;
    }

    /// <summary>
    /// Depth-first rewrite that returns how many properties it replaced. A path property whose
    /// string converts to a different alias is replaced. Any other value, including a path property
    /// that cannot be converted, is searched for nested properties instead.
    /// </summary>
    private int ConvertPathProperties(JsonNode node, string jsonFilePath)
    {
        int changed = 0;

        if (node is JsonObject obj)
        {
            // The snapshot lets the loop assign obj[key] without changing the collection it is
            // enumerating.
            foreach (var property in obj.ToList())
            {
                if (property.Value is JsonValue value &&
                    PathPropertyNames.Contains(property.Key) &&
                    value.TryGetValue<string>(out string? raw) &&
                    !string.IsNullOrWhiteSpace(raw) &&
                    TryCreateReference(raw, jsonFilePath, out string? reference) &&
                    !string.Equals(raw, reference, StringComparison.Ordinal))
                {
                    obj[property.Key] = reference;
                    changed++;
                }
                else if (property.Value != null)
                {
                    changed += ConvertPathProperties(property.Value, jsonFilePath);
                }
            }
        }
        else if (node is JsonArray arr)
        {
            foreach (JsonNode? item in arr)
            {
                if (item != null)
                    changed += ConvertPathProperties(item, jsonFilePath);
            }
        }

        return changed;
    }

    /// <summary>
    /// Mirrors the conversion walk but matches only aliases carrying the given location ID. An
    /// empty relative part maps to the root itself.
    /// </summary>
    private static int RestorePathProperties(JsonNode node, Guid locationId, string locationRoot)
    {
        int changed = 0;

        if (node is JsonObject obj)
        {
            foreach (var property in obj.ToList())
            {
                if (property.Value is JsonValue value &&
                    PathPropertyNames.Contains(property.Key) &&
                    value.TryGetValue<string>(out string? raw) &&
                    CollectionPathAliasService.TryParseReference(raw, out Guid referencedId, out string? relative) &&
                    referencedId == locationId)
                {
                    // Root D:\Coll with relative "img\a.jpg" gives D:\Coll\img\a.jpg, while "..\x"
                    // normalizes to D:\x, which lies outside the root.
                    string absolute = string.IsNullOrWhiteSpace(relative)
                        ? locationRoot
                        : Path.GetFullPath(Path.Combine(
                            locationRoot,
                            relative));

                    // On failure the exception aborts the whole file, so no partial restore of
                    // that file is saved.
                    if (!CollectionDataPathProvider.IsWithinFolder(absolute, locationRoot))
                        throw new InvalidDataException(
                            $"The path alias in property '{property.Key}' escapes its registered folder.");

                    obj[property.Key] = absolute;
                    changed++;
                }
                else if (property.Value != null)
                {
                    changed += RestorePathProperties(property.Value, locationId, locationRoot);
                }
            }
        }
        else if (node is JsonArray arr)
        {
            foreach (JsonNode? item in arr)
            {
                if (item != null)
                    changed += RestorePathProperties(item, locationId, locationRoot);
            }
        }

        return changed;
    }

    /// <summary>
    /// Trims whitespace, then surrounding quotes, then expands environment variables, so " \"C:\x\"
    /// " becomes C:\x. Values that are already aliases or web addresses are refused. Unlike
    /// discovery, the target file need not exist; the first candidate that normalizes to an alias
    /// wins, and if none does the value stays as it is.
    /// </summary>
    private bool TryCreateReference(string value, string relativeTo, out string? converted)
    {
        converted = null;

        string normalized = Environment.ExpandEnvironmentVariables(value.Trim().Trim('"'));
        if (CollectionPathAliasService.IsAliasReference(normalized) ||
            IsWebValue(normalized))
        {
            return false;
        }

        if (Uri.TryCreate(normalized, UriKind.Absolute, out Uri? uri) && uri.IsFile)
            normalized = uri.LocalPath;

        foreach (string candidate in EnumeratePathCandidates(normalized, relativeTo))
        {
            // A candidate is used only when its normalized form is recognized as an alias
            // reference.
            string alias = CollectionPathAliasService.NormalizeForStorage(candidate);
            if (!CollectionPathAliasService.IsAliasReference(alias))
                continue;

            converted = alias;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Applies the same normalization as conversion but prefers the first candidate that exists on
    /// disk. Otherwise it falls back to the first candidate, or null when no candidate could be
    /// built.
    /// </summary>
    private string? ResolveForDiscovery(string value, string relativeTo)
    {
        string normalized = Environment.ExpandEnvironmentVariables(value.Trim().Trim('"'));
        if (Uri.TryCreate(normalized, UriKind.Absolute, out Uri? uri) && uri.IsFile)
            normalized = uri.LocalPath;

        string? firstCandidate = null;
        foreach (string candidate in EnumeratePathCandidates(normalized, relativeTo))
        {
            firstCandidate ??= candidate;
            if (File.Exists(candidate) || Directory.Exists(candidate))
                return candidate;
        }

        return firstCandidate;
    }

    /// <summary>
    /// A rooted path yields its legacy-moved resolution first, when that is non-blank, and then the
    /// absolute path itself. A relative path is combined in turn with the JSON file's folder and
    /// the data, images and documents folders; "img/a.jpg" in D:\Data\Fossils\f.json is tried first
    /// as D:\Data\Fossils\img\a.jpg. Duplicates are dropped case-insensitively, and the lazy
    /// iterator builds no further candidates once a caller stops.
    /// </summary>
    private IEnumerable<string> EnumeratePathCandidates(string path, string relativeTo)
    {
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (Path.IsPathRooted(path))
        {
            string absolute = Path.GetFullPath(path);
            string resolved = CollectionPathAliasService.ResolveLegacyMovedPath(absolute);

            if (!string.IsNullOrWhiteSpace(resolved) && visited.Add(resolved))
                yield return resolved;

            if (visited.Add(absolute))
                yield return absolute;

            yield break;
        }

        // A null folder is dropped by the blank check in the loop below.
        string? sourceFolder = Path.GetDirectoryName(relativeTo);
        string[] roots =
        {
            sourceFolder!,
            _paths.DataFolder,
            _paths.ImagesFolder,
            _paths.DocumentsFolder
        };

        foreach (string root in roots)
        {
            if (string.IsNullOrWhiteSpace(root))
                continue;

            string candidate;
            try
            {
                // A root whose combination throws is skipped rather than failing the whole value.
                candidate = Path.GetFullPath(Path.Combine(root, path));
            }
            catch
            {
                continue;
            }

            if (!visited.Add(candidate))
                continue;

            yield return candidate;
        }
    }

    /// <summary>
    /// Lazily yields every *.json file found recursively under the fossils and sites folders, then
    /// the exhibitions file. A missing folder or file is skipped, and each full path is yielded
    /// once, compared case-insensitively.
    /// </summary>
    private IEnumerable<string> GetJsonFiles()
    {
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        string[] folders =
        {
            _paths.FossilsFolder,
            _paths.SitesFolder
        };

        foreach (string folder in folders)
        {
            if (!Directory.Exists(folder))
                continue;

            foreach (string file in Directory.EnumerateFiles(folder, "*.json", SearchOption.AllDirectories))
            {
                string fullPath = Path.GetFullPath(file);
                if (files.Add(fullPath))
                    yield return fullPath;
            }
        }

        if (File.Exists(_paths.ExhibitionsFile))
        {
            string fullPath = Path.GetFullPath(_paths.ExhibitionsFile);
            if (files.Add(fullPath))
                yield return fullPath;
        }
    }

    /// <summary>
    /// Unlike the rewriting walks, this also descends into a matched property's value. A null value
    /// fails both type tests, so the null-forgiving call does nothing.
    /// </summary>
    private static void CountAliases(JsonNode node, Dictionary<Guid, int> counts)
    {
        if (node is JsonObject obj)
        {
            foreach (var property in obj)
            {
                if (property.Value is JsonValue value &&
                    PathPropertyNames.Contains(property.Key) &&
                    value.TryGetValue<string>(out string? raw) &&
                    CollectionPathAliasService.TryParseReference(raw, out Guid id, out _))
                {
                    counts[id] = counts.TryGetValue(id, out int current) ? current + 1 : 1;
                }

                CountAliases(property.Value!, counts);
            }
        }
        else if (node is JsonArray arr)
        {
            foreach (JsonNode? item in arr)
            {
                if (item != null)
                    CountAliases(item, counts);
            }
        }
    }

    /// <summary>
    /// Yields the non-blank strings of matching properties at any depth, in document order.
    /// </summary>
    private static IEnumerable<string> EnumeratePathValues(JsonNode node)
    {
        if (node is JsonObject obj)
        {
            foreach (var property in obj)
            {
                if (property.Value is JsonValue value &&
                    PathPropertyNames.Contains(property.Key) &&
                    value.TryGetValue<string>(out string? raw) &&
                    !string.IsNullOrWhiteSpace(raw))
                {
                    yield return raw;
                }

                foreach (string child in EnumeratePathValues(property.Value!))
                    yield return child;
            }
        }
        else if (node is JsonArray arr)
        {
            foreach (JsonNode? item in arr)
            {
                if (item == null)
                    continue;

                foreach (string child in EnumeratePathValues(item))
                    yield return child;
            }
        }
    }

    /// <summary>
    /// True only for absolute http, https, ftp and mailto URIs. A drive path such as C:\x parses as
    /// a file URI and is excluded by the IsFile test.
    /// </summary>
    private static bool IsWebValue(string value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) &&
               !uri.IsFile &&
               (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                uri.Scheme.Equals(Uri.UriSchemeFtp, StringComparison.OrdinalIgnoreCase) ||
                uri.Scheme.Equals("mailto", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// These are the only property names whose values are counted, discovered, converted or
    /// restored, matched case-insensitively at any nesting depth.
    /// </summary>
    private static readonly HashSet<string> PathPropertyNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "extracted_file",
        "image",
        "preview_image",
        "poster_image_path",
        "url_or_path"
    };

    /// <summary>
    /// A file that is a link (reparse point) is not read, so a pass never follows one out of the
    /// collection.
    /// </summary>
    private static string ReadTextRejectingReparsePoints(string file)
    {
        // The IOException raised here is swallowed by the read passes and recorded as a per-file
        // error by the write passes.
        if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("The file is a link and is not read: " + file);

        return SharedJsonFileStore.ReadText(file);
    }
}
