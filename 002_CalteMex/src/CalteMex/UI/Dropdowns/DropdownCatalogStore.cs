/*
 * Finds, reads and writes per-site dropdown catalog JSON files kept under the collection's
 * dropdown folder. DiscoverSiteFiles and BuildSiteFilePath pass their folder argument through
 * ResolveDirectory, which falls back to CollectionDataPathProvider.DropdownFolder whenever the
 * argument is blank or lies outside that folder. Load reads text through SharedJsonFileStore,
 * converts stored paths to runtime form, and parses it. It returns an empty catalog instead of
 * throwing when the read fails or the content is blank or malformed. Save rewrites the whole file,
 * while MergeSave keeps other top-level properties. Both normalize the catalog in place first and
 * convert paths back to storage form before writing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using CalteMex.Collections;
using CalteMex.Storage;

namespace CalteMex.UI.Dropdowns;

/// <summary>
/// Pairs a site JSON file path with its file name minus extension; ToString returns SiteName, so
/// anything that shows the object as text shows the site name.
/// </summary>
public sealed class FossilSiteDropdownFileInfo
{
    public string FilePath { get; init; } = string.Empty;

    public string SiteName { get; init; } = string.Empty;

    public override string ToString() => SiteName;
}

public sealed class DropdownCatalogStore
{
    /// <summary>
    /// Shared by every read and write here: property names match case-insensitively, comments and
    /// trailing commas are tolerated on read, output is indented and enums are written as names.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions =
        new()
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            Converters =
            {
                new JsonStringEnumConverter()
            }
        };

    /// <summary>
    /// Lists only the *.json files directly inside the resolved folder, not in subfolders, sorted
    /// case-insensitively by site name; for example b.json and A.json come back as A then b. A
    /// blank or missing folder gives an empty list.
    /// </summary>
    public IReadOnlyList<FossilSiteDropdownFileInfo> DiscoverSiteFiles(string pathOrDirectory)
    {
        var directory = ResolveDirectory(pathOrDirectory);

        if (string.IsNullOrWhiteSpace(directory) ||
            !Directory.Exists(directory))
        {
            return [];
        }

        return Directory
            .EnumerateFiles(directory, "*.json", SearchOption.TopDirectoryOnly)
            .Select(static path => new FossilSiteDropdownFileInfo
            {
                FilePath = path,
                SiteName = Path.GetFileNameWithoutExtension(path)
            })
            .OrderBy(static file => file.SiteName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public SiteDropdownCatalogRoot Load(string siteJsonPath)
    {
        // A whitespace-only path also throws ArgumentNullException, not ArgumentException.
        if (string.IsNullOrWhiteSpace(siteJsonPath))
        {
            throw new ArgumentNullException(nameof(siteJsonPath));
        }

        if (!SharedJsonFileStore.TryReadText(siteJsonPath, out var json))
        {
            return new SiteDropdownCatalogRoot();
        }

        // Guards against a null out value before path conversion.
        json ??= string.Empty;
        // Path text inside the JSON is converted to runtime form relative to the site file. This
        // is the reverse of the NormalizeJsonPathsForStorage step used by Save and MergeSave.
        json = PortableFilePathService.ResolveJsonPathsForRuntime(
            json,
            siteJsonPath);

        if (string.IsNullOrWhiteSpace(json))
        {
            return new SiteDropdownCatalogRoot();
        }

        JsonNode? node;

        // Malformed JSON yields an empty catalog, so callers cannot tell a broken file from a
        // missing one.
        try
        {
            node = JsonNode.Parse(json);
        }
        catch
        {
            return new SiteDropdownCatalogRoot();
        }

        // The JSON literal null parses to a null node.
        if (node is null)
        {
            return new SiteDropdownCatalogRoot();
        }

        SiteDropdownCatalogRoot root;

        try
        {
            // Two layouts are accepted: a top-level "Dropdowns" object, or one nested under
            // "CalteMex". When both exist, the top-level one wins.
            if (node["Dropdowns"] is not null)
            {
                // The whole document is deserialized; other top-level properties are skipped
                // because the root type declares only Dropdowns.
                root = JsonSerializer.Deserialize<SiteDropdownCatalogRoot>(
                    node,
                    SerializerOptions) ?? new SiteDropdownCatalogRoot();
            }
            else if (node["CalteMex"]?["Dropdowns"] is not null)
            {
                // For the nested layout only the inner dictionary is deserialized and then
                // wrapped. Normalize later rebuilds it with a case-insensitive comparer.
                var dropdowns = JsonSerializer.Deserialize<
                    Dictionary<string, DropdownDefinition>
                >(node["CalteMex"]!["Dropdowns"]!, SerializerOptions);

                root = new SiteDropdownCatalogRoot
                {
                    Dropdowns = dropdowns ??
                        new(StringComparer.OrdinalIgnoreCase)
                };
            }
            else
            {
                root = new SiteDropdownCatalogRoot();
            }
        }
        catch
        {
            root = new SiteDropdownCatalogRoot();
        }

        // Only the parsed result needs this; the early returns already carry an empty
        // case-insensitive dictionary.
        Normalize(root);
        return root;
    }

    /// <summary>
    /// Replaces the whole file with only a top-level Dropdowns object, so other properties or a
    /// nested CalteMex block in an existing file are lost. The caller's root is modified by
    /// Normalize.
    /// </summary>
    public void Save(string siteJsonPath, SiteDropdownCatalogRoot root)
    {
        if (string.IsNullOrWhiteSpace(siteJsonPath))
        {
            throw new ArgumentNullException(nameof(siteJsonPath));
        }

        if (root is null)
        {
            throw new ArgumentNullException(nameof(root));
        }

        Normalize(root);

        var json = JsonSerializer.Serialize(root, SerializerOptions);

        json = PortableFilePathService.NormalizeJsonPathsForStorage(
            json,
            siteJsonPath,
            true);

        // A bare file name has an empty directory part, so no folder is created and the write goes
        // relative to the current directory.
        var directory = Path.GetDirectoryName(siteJsonPath);

        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        SharedJsonFileStore.WriteJsonText(siteJsonPath, json);
    }

    /// <summary>
    /// Keeps every other top-level property of an existing file and replaces only "Dropdowns". A
    /// nested "CalteMex" copy is left untouched, and Load prefers the top-level one.
    /// </summary>
    public void MergeSave(
        string siteJsonPath,
        SiteDropdownCatalogRoot dropdownRoot)
    {
        if (string.IsNullOrWhiteSpace(siteJsonPath))
        {
            throw new ArgumentNullException(nameof(siteJsonPath));
        }

        if (dropdownRoot is null)
        {
            throw new ArgumentNullException(nameof(dropdownRoot));
        }

        // Like Save, this modifies the caller's object in place.
        Normalize(dropdownRoot);

        JsonObject root;

        // A missing file starts from an empty object.
        if (File.Exists(siteJsonPath))
        {
            var json = SharedJsonFileStore.ReadText(siteJsonPath);
            // Resolving first lets the preserved properties make the same runtime-to-storage round
            // trip as the new Dropdowns value when the output is normalized below.
            json = PortableFilePathService.ResolveJsonPathsForRuntime(json, siteJsonPath);

            if (!string.IsNullOrWhiteSpace(json))
            {
                try
                {
                    // A root that is not an object, such as an array or scalar, or text that fails
                    // to parse, is replaced by an empty object, and its old content is discarded.
                    root = JsonNode.Parse(json) as JsonObject ?? [];
                }
                catch
                {
                    root = [];
                }
            }
            else
            {
                root = [];
            }
        }
        else
        {
            root = [];
        }

        // Only this property is overwritten; a nested CalteMex Dropdowns copy stays as it was.
        root["Dropdowns"] =
            JsonSerializer.SerializeToNode(
                dropdownRoot.Dropdowns,
                SerializerOptions);

        // Passing SerializerOptions keeps the merged file indented like Save's output.
        var output = root.ToJsonString(SerializerOptions);

        output = PortableFilePathService.NormalizeJsonPathsForStorage(
            output,
            siteJsonPath,
            true);

        var directory = Path.GetDirectoryName(siteJsonPath);

        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        SharedJsonFileStore.WriteJsonText(siteJsonPath, output);
    }

    /// <summary>
    /// Builds the site file path by joining the resolved folder with a sanitized site name plus
    /// .json. For example, siteName "  Mazon/Creek " is trimmed, '/' becomes '_', and the result is
    /// Mazon_Creek.json in that folder.
    /// </summary>
    public string BuildSiteFilePath(
        string pathOrDirectory,
        string siteName)
    {
        if (string.IsNullOrWhiteSpace(siteName))
        {
            throw new ArgumentNullException(nameof(siteName));
        }

        var directory =
            ResolveDirectory(pathOrDirectory);

        if (string.IsNullOrWhiteSpace(directory))
        {
            directory =
                CollectionDataPathProvider.DropdownFolder;
        }

        // Throws when neither the argument nor the collection supplies a folder.
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new InvalidOperationException("No active collection dropdown folder is available.");
        }

        var safeName = SanitizeFileName(siteName.Trim());

        return Path.Combine(
            directory!,
            safeName + ".json");
    }

    /// <summary>
    /// Keeps every result inside the collection dropdown folder. A blank argument returns that
    /// folder. An existing directory, a file path's parent or a non-existent folder name is
    /// returned as a full path only if IsWithinDropdownFolder accepts it; otherwise the collection
    /// folder is returned. The result is an empty string when DropdownFolder is null.
    /// </summary>
    private static string ResolveDirectory(string pathOrDirectory)
    {
        var collectionDropdownDirectory =
            CollectionDataPathProvider.DropdownFolder ?? string.Empty;

        if (string.IsNullOrWhiteSpace(pathOrDirectory))
        {
            return collectionDropdownDirectory;
        }

        // Checked before the extension test, so an existing folder whose name contains a dot is
        // not treated as a file.
        if (Directory.Exists(pathOrDirectory))
        {
            if (!CollectionDataPathProvider.IsWithinDropdownFolder(pathOrDirectory))
            {
                return collectionDropdownDirectory;
            }

            return Path.GetFullPath(pathOrDirectory);
        }

        // An argument with an extension is treated as a file path and its parent folder is used; a
        // non-existent folder name containing a dot also lands here.
        if (!string.IsNullOrWhiteSpace(Path.GetExtension(pathOrDirectory)))
        {
            var directory = Path.GetDirectoryName(pathOrDirectory);

            if (string.IsNullOrWhiteSpace(directory) ||
                !CollectionDataPathProvider.IsWithinDropdownFolder(directory))
            {
                return collectionDropdownDirectory;
            }

            return Path.GetFullPath(directory);
        }

        if (!CollectionDataPathProvider.IsWithinDropdownFolder(pathOrDirectory))
        {
            return collectionDropdownDirectory;
        }

        return Path.GetFullPath(pathOrDirectory);
    }

    /// <summary>
    /// Replaces each character the platform forbids in file names with '_', trims the result, and
    /// falls back to "New Site" if nothing is left.
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var invalidChars = Path.GetInvalidFileNameChars();

        var safe = new string(
            value
                .Select(character =>
                    invalidChars.Contains(character)
                        ? '_'
                        : character)
                .ToArray())
            .Trim();

        return string.IsNullOrWhiteSpace(safe)
            ? "New Site"
            : safe;
    }

    /// <summary>
    /// Rebuilds the dropdown map with trimmed, case-insensitive keys and drops blank keys. When two
    /// keys collide after trimming, such as " Color" and "color", the later definition replaces the
    /// earlier one. Null definitions become defaults, and Mode decides which item data survives.
    /// </summary>
    private static void Normalize(SiteDropdownCatalogRoot root)
    {
        root.Dropdowns ??= new(StringComparer.OrdinalIgnoreCase);

        var normalizedDropdowns =
            new Dictionary<string, DropdownDefinition>(
                StringComparer.OrdinalIgnoreCase);

        foreach (var pair in root.Dropdowns)
        {
            if (string.IsNullOrWhiteSpace(pair.Key))
            {
                continue;
            }

            var definition = pair.Value ?? new DropdownDefinition();
            definition.Columns ??= [];
            definition.Items ??= [];

            // Simple mode keeps only Label. An empty column list becomes ["Label"], and null items
            // are skipped but stay in the list.
            if (definition.Mode == DropdownMode.Simple)
            {
                if (definition.Columns.Count == 0)
                {
                    definition.Columns = ["Label"];
                }

                foreach (var item in definition.Items)
                {
                    if (item is null)
                    {
                        continue;
                    }
                    
                    item.EnsureId();
                    // Null Fields is omitted on write by its JsonIgnore condition.
                    item.Fields = null;
                    item.Label ??= string.Empty;
                }
            }
            else
            {
                // Trims column names, drops blank ones, and removes case-insensitive duplicates
                // while keeping the first spelling. For example, ["Name", " name ", "", "Age"]
                // becomes ["Name", "Age"].
                definition.Columns = definition.Columns
                    .Where(static column => !string.IsNullOrWhiteSpace(column))
                    .Select(static column => column.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                foreach (var item in definition.Items)
                {
                    if (item is null)
                    {
                        continue;
                    }
                    item.EnsureId();
                    // Complex items drop Label so it is omitted on write.
                    item.Label = null;
                    item.Fields ??= new(StringComparer.OrdinalIgnoreCase);

                    // Fields is rebuilt to hold exactly the columns: missing ones become "" and
                    // keys outside the columns are dropped. For example, with columns [Name, Age],
                    // {Name: "Ammonite", Color: "red"} becomes {Name: "Ammonite", Age: ""}.
                    var normalizedFields =
                        new Dictionary<string, string>(
                            StringComparer.OrdinalIgnoreCase);

                    foreach (var column in definition.Columns)
                    {
                        normalizedFields[column] =
                            item.GetField(column);
                    }

                    item.Fields = normalizedFields;
                }
            }

            normalizedDropdowns[pair.Key.Trim()] = definition;
        }

        root.Dropdowns = normalizedDropdowns;
    }
}
