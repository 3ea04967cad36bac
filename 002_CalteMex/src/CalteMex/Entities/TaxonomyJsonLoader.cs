/*
 * Reads and writes taxonomy JSON files, refusing any path that fails CollectionDataPathProvider's
 * Taxonomy-folder check. Reads go through SharedJsonFileStore and the runtime path conversion
 * before deserializing, and Save applies the storage conversion before writing with a backup.
 * LoadDocument returns a normalized UnifiedTaxonomyDocument, while Load reads a flat TaxonItem
 * array that LoadChildren and FindByKey reread and filter on every call. FindProfileFile picks
 * which JSON file in a folder to open.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using CalteMex.Collections;
using CalteMex.Storage;

namespace CalteMex.Entities;

public static class TaxonomyJsonLoader
{
    /// <summary>
    /// Shared by reads and writes: reading accepts comments, trailing commas and any property-name
    /// casing, and writing is indented.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    public static UnifiedTaxonomyDocument LoadDocument(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !CollectionDataPathProvider.IsWithinTaxonomyFolder(path))
            return new UnifiedTaxonomyDocument();

        if (!SharedJsonFileStore.TryReadText(path, out var json))
            return new UnifiedTaxonomyDocument();

        json ??= string.Empty;
        // The text is converted for runtime using the file path before binding; Save calls
        // NormalizeJsonPathsForStorage as the counterpart.
        json = PortableFilePathService.ResolveJsonPathsForRuntime(json, path);

        try
        {
            // A JSON null literal deserializes to null and is replaced by an empty document;
            // Normalize then merges legacy rank lists into Taxa.
            var document = JsonSerializer.Deserialize<UnifiedTaxonomyDocument>(json, Options) ?? new UnifiedTaxonomyDocument();
            document.Normalize();
            return document;
        }
        catch (Exception)
        {
            // Any deserialization or normalization exception yields an empty document, so callers
            // see a broken file the same as an empty one.
            return new UnifiedTaxonomyDocument();
        }
    }

    public static List<TaxonItem> LoadRank(string path, string rank)
    {
        return LoadDocument(path).GetRank(rank);
    }

    public static string? FindProfileFile(string folder, string? preferredProfileName = null)
    {
        // A preferred profile may be given as an absolute or relative path; it
        // is accepted only if it resolves inside this Taxonomy JSON folder.
        if (!string.IsNullOrWhiteSpace(preferredProfileName))
        {
            // Surrounding whitespace and double quotes are stripped, so a quoted pasted path still
            // matches.
            var requested = preferredProfileName.Trim().Trim('"');
            try
            {
                if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
                {
                    var baseFolder = Path.GetFullPath(folder);
                    if (Path.IsPathFullyQualified(requested) && File.Exists(requested)
                        && CollectionDataPathProvider.IsWithinFolder(requested, baseFolder)
                        && Path.GetExtension(requested).Equals(".json", StringComparison.OrdinalIgnoreCase))
                        return Path.GetFullPath(requested);

                    // Combining with the folder and making the result absolute collapses segments
                    // such as "..", so the containment check rejects names that escape the folder.
                    var relative = Path.GetFullPath(Path.Combine(baseFolder, requested));
                    if (CollectionDataPathProvider.IsWithinFolder(relative, baseFolder) && File.Exists(relative)
                        && Path.GetExtension(relative).Equals(".json", StringComparison.OrdinalIgnoreCase))
                        return relative;
                }
            }
            catch
            {
                // A malformed requested name or stale absolute path simply
                // has no match in the current local Taxonomy folder.
            }
        }

        if (string.IsNullOrWhiteSpace(folder) || !CollectionDataPathProvider.IsWithinTaxonomyFolder(folder) || !Directory.Exists(folder))
            return null;

        var files = Directory.EnumerateFiles(folder, "*.json", SearchOption.TopDirectoryOnly)
            .Where(path => !Path.GetFileName(path).StartsWith("~", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // A preferred profile name wins over the ordinary single-file shortcut.
        if (!string.IsNullOrWhiteSpace(preferredProfileName))
        {
            // Matching ignores extension, punctuation, spaces and case through ToIdentifier, so
            // "my profile" matches "My-Profile.json".
            var wanted = ToIdentifier(Path.GetFileNameWithoutExtension(preferredProfileName));
            var preferred = files.FirstOrDefault(path => ToIdentifier(Path.GetFileNameWithoutExtension(path)) == wanted);
            if (preferred is not null)
                return preferred;
        }

        // Without a preferred match, the first enumerated file is returned, or null when the
        // folder has no eligible file.
        return files.Count == 1 ? files[0] : files.FirstOrDefault();
    }

    /// <summary>
    /// Expects a root JSON array; unlike LoadDocument, a deserialization error is not caught and
    /// reaches the caller.
    /// </summary>
    public static List<TaxonItem> Load(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !CollectionDataPathProvider.IsWithinTaxonomyFolder(path))
            return new List<TaxonItem>();

        if (!SharedJsonFileStore.TryReadText(path, out var json))
            return new List<TaxonItem>();

        json ??= string.Empty;
        json = PortableFilePathService.ResolveJsonPathsForRuntime(json, path);
        return JsonSerializer.Deserialize<List<TaxonItem>>(json, Options) ?? new List<TaxonItem>();
    }

    public static List<TaxonItem> LoadChildren(string path, string parentKey)
    {
        // ParentKey matching ignores case; results are ordered by Name with the default comparer.
        return Load(path)
            .Where(item => string.Equals(item.ParentKey, parentKey, StringComparison.OrdinalIgnoreCase))
            .OrderBy(item => item.Name)
            .ToList();
    }

    public static TaxonItem? FindByKey(string path, string key)
    {
        return Load(path).FirstOrDefault(item => item.KeyEquals(key));
    }

    public static void Save(string path, IEnumerable<TaxonItem> items)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("The JSON file path cannot be empty.", nameof(path));
        if (!CollectionDataPathProvider.IsWithinTaxonomyFolder(path))
            throw new InvalidOperationException("Taxonomy files can only be saved in the active collection Taxonomy folder.");

        var folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(folder) && !Directory.Exists(folder))
            Directory.CreateDirectory(folder);

        // Serialize first, then write the whole text at once.
        var json = JsonSerializer.Serialize(items, Options);
        json = PortableFilePathService.NormalizeJsonPathsForStorage(json, path);

        // Writing happens only after serialization succeeded, so a serialization error leaves the
        // existing file untouched.
        SharedJsonFileStore.WriteJsonText(path, json, backupExisting: true);
    }

    /// <summary>
    /// Keeps only letters and digits, upper-cased invariantly: "Birds of Mexico-2" becomes
    /// "BIRDSOFMEXICO2".
    /// </summary>
    internal static string ToIdentifier(string value)
    {
        return new string(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
    }
}
