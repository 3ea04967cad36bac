/*
 * Maps a specimen record's dropdown and taxonomy profile names to files and folders under the
 * active collection's paths, and parses dropdown files into de-duplicated, sorted label lists.
 * Record overloads read the name from RecordIdentity, string overloads supply
 * CollectionDataPathProvider.Paths, and the CollectionPaths overloads do the actual search. Folder
 * resolution reuses the taxonomy file search first and only then probes directories.
 * LoadDropdownValues chains resolution, parsing, node selection and value extraction, and returns
 * an empty list whenever any step finds nothing or fails.
 */
using CalteMex.Collections;
using CalteMex.Entities;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;
using WinFormsMdiPrototype;

namespace CalteMex.ProfileSupport;

/// <summary>
/// Profile-aware resolver for dynamic dropdown data stored on disk for the active Collection path.
///
/// Resolution rules for dropdown profiles:
/// - Resolve relative to CollectionPaths.DropdownFolder.
/// - Do not fall back to the application directory.
/// - Try exact profile-name matches first.
/// - Fall back to enumerating files and matching by filename without extension,
///   ignoring case, to tolerate filename case differences.
/// - Do not create default dropdown files when no profile is configured.
///
/// Resolution rules for taxonomy profiles:
/// - Resolve profile names relative to CollectionPaths.TaxonomyFolder.
/// - A configured profile name may be a bare name, a name with .json, or an absolute path
///   that still resides under the active collection's Taxonomy folder.
/// - Do not fall back to the application directory.
/// </summary>
public static class ProfileAwareDropdownResolver
{
    public static string? GetDropdownProfileName(MuseumSpecimenRecord? record)
    {
        // The name is trimmed, and a missing or blank value becomes null, so the resolvers only
        // have to test for null or whitespace.
        return NormalizeNullable(record?.RecordIdentity?.DropdownProfile);
    }

    public static string? GetTaxonomyProfileName(MuseumSpecimenRecord? record)
    {
        return NormalizeNullable(record?.RecordIdentity?.TaxonomyProfile);
    }

    public static string? ResolveDropdownProfileFile(MuseumSpecimenRecord? record)
    {
        return ResolveDropdownProfileFile(GetDropdownProfileName(record));
    }

    public static string? ResolveDropdownProfileFile(string? dropdownProfileName)
    {
        return ResolveDropdownProfileFile(CollectionDataPathProvider.Paths, dropdownProfileName);
    }

    public static string? ResolveDropdownProfileFile(
        CollectionPaths? collectionPaths,
        string? dropdownProfileName)
    {
        var profile = NormalizeNullable(dropdownProfileName);
        if (string.IsNullOrWhiteSpace(profile) || collectionPaths is null)
            return null;

        var dropdownFolder = collectionPaths.DropdownFolder;
        if (!Directory.Exists(dropdownFolder))
            return null;

        // Exact probes run in a fixed order and the first existing file wins, so a profile "Rocks"
        // with both Rocks.json and Rocks.txt present resolves to Rocks.json. Each candidate is
        // made absolute and is skipped when IsWithinFolder rejects it against the dropdown folder.
        foreach (var extension in new[] { ".json", ".jsonc", ".txt", "" })
        {
            var candidate = Path.GetFullPath(Path.Combine(dropdownFolder, profile + extension));
            if (CollectionDataPathProvider.IsWithinFolder(candidate, dropdownFolder) && File.Exists(candidate))
                return candidate;
        }

        try
        {
            // This fallback scans only the top level of the dropdown folder and compares stems
            // ignoring case, so "rocks" still finds Rocks.json on a case-sensitive filesystem.
            // When several files share a stem, the first one the enumeration yields is returned.
            foreach (var file in Directory.EnumerateFiles(dropdownFolder, "*.*", SearchOption.TopDirectoryOnly))
            {
                // Names starting with "~", hidden files and other extensions are skipped before
                // the stem is compared.
                if (!IsUsableDropdownCandidate(file))
                    continue;

                var stem = Path.GetFileNameWithoutExtension(file);
                if (stem.Equals(profile, StringComparison.OrdinalIgnoreCase))
                    return Path.GetFullPath(file);
            }
        }
        catch
        {
            // Missing/inaccessible dropdown folders are normal before a collection has dropdown data.
        }

        return null;
    }

    public static string? ResolveTaxonomyProfileFile(MuseumSpecimenRecord? record)
    {
        return ResolveTaxonomyProfileFile(GetTaxonomyProfileName(record));
    }

    public static string? ResolveTaxonomyProfileFile(string? taxonomyProfileName)
    {
        return ResolveTaxonomyProfileFile(CollectionDataPathProvider.Paths, taxonomyProfileName);
    }

    public static string? ResolveTaxonomyProfileFile(
        CollectionPaths? collectionPaths,
        string? taxonomyProfileName)
    {
        var profile = NormalizeNullable(taxonomyProfileName);
        if (string.IsNullOrWhiteSpace(profile) || collectionPaths is null)
            return null;

        // Surrounding double quotes are also stripped, so a pasted value such as
        // "C:\Data\Taxonomy\Fish.json" with quotes around it is read as a bare path.
        var normalizedProfile = profile.Trim().Trim('"');
        var taxonomyFolder = collectionPaths.TaxonomyFolder;
        if (!Directory.Exists(taxonomyFolder))
            return null;

        // A saved profile value may be an absolute path. Trust that path only when it
        // still resides under the active collection's Taxonomy folder.
        try
        {
            // An absolute path is accepted only if it exists, lies under the taxonomy folder and
            // ends in .json. Malformed path characters throw here and are swallowed, and the same
            // value is then tried as a name.
            if (Path.IsPathFullyQualified(normalizedProfile)
                && File.Exists(normalizedProfile)
                && CollectionDataPathProvider.IsWithinFolder(normalizedProfile, taxonomyFolder)
                && Path.GetExtension(normalizedProfile).Equals(".json", StringComparison.OrdinalIgnoreCase))
            {
                return Path.GetFullPath(normalizedProfile);
            }
        }
        catch
        {
            // Treat malformed paths as normal profile names.
        }

        // The first candidate covers a name that already ends in .json, and the second appends the
        // extension. The extension check rejects a match such as "Fish.txt".
        foreach (var candidate in new[]
        {
            Path.Combine(taxonomyFolder, normalizedProfile),
            Path.Combine(taxonomyFolder, normalizedProfile + ".json")
        })
        {
            try
            {
                if (File.Exists(candidate)
                    && CollectionDataPathProvider.IsWithinFolder(candidate, taxonomyFolder)
                    && Path.GetExtension(candidate).Equals(".json", StringComparison.OrdinalIgnoreCase))
                {
                    return Path.GetFullPath(candidate);
                }
            }
            catch
            {
                // Keep searching; storage may be unavailable for the candidate or full collection scan.
            }
        }

        // Folder-style profiles: a subfolder named after the profile, either directly under the
        // taxonomy folder or under its Regions folder, is handed to
        // TaxonomyJsonLoader.FindProfileFile. The result is accepted only if it lies under the
        // taxonomy folder.
        foreach (var root in new[]
        {
            Path.Combine(taxonomyFolder, normalizedProfile),
            Path.Combine(taxonomyFolder, "Regions", normalizedProfile)
        })
        {
            var profileFile = TaxonomyJsonLoader.FindProfileFile(root, normalizedProfile);
            if (!string.IsNullOrWhiteSpace(profileFile)
                && CollectionDataPathProvider.IsWithinFolder(profileFile, taxonomyFolder))
            {
                return profileFile;
            }
        }

        try
        {
            // Last resort, a recursive search of all .json files by normalized stem. For example,
            // "north-atlantic fishes" and NorthAtlantic_Fishes.json both reduce to
            // "NORTHATLANTICFISHES". The first match in enumeration order is returned.
            var wanted = NormalizeLookupKey(Path.GetFileNameWithoutExtension(normalizedProfile));
            foreach (var file in Directory.EnumerateFiles(taxonomyFolder, "*.json", new EnumerationOptions
            {
                RecurseSubdirectories = true,
                IgnoreInaccessible = true,
                MatchCasing = MatchCasing.CaseInsensitive
            }))
            {
                if (NormalizeLookupKey(Path.GetFileNameWithoutExtension(file)).Equals(wanted, StringComparison.OrdinalIgnoreCase))
                    return Path.GetFullPath(file);
            }
        }
        catch
        {
            // Missing/inaccessible taxonomy folders are normal before a collection has taxonomy data.
        }

        return null;
    }

    public static string? ResolveTaxonomyProfileFolder(MuseumSpecimenRecord? record)
    {
        return ResolveTaxonomyProfileFolder(GetTaxonomyProfileName(record));
    }

    public static string? ResolveTaxonomyProfileFolder(string? taxonomyProfileName)
    {
        return ResolveTaxonomyProfileFolder(CollectionDataPathProvider.Paths, taxonomyProfileName);
    }

    public static string? ResolveTaxonomyProfileFolder(
        CollectionPaths? collectionPaths,
        string? taxonomyProfileName)
    {
        // The profile's folder is taken from the resolved file's directory, which can be a nested
        // folder when the file came from the recursive search.
        var profileFile = ResolveTaxonomyProfileFile(collectionPaths, taxonomyProfileName);
        if (!string.IsNullOrWhiteSpace(profileFile))
            return Path.GetDirectoryName(profileFile);

        // Reached only when no taxonomy .json file resolves. The method then accepts an existing
        // directory named after the trimmed profile, either directly under the taxonomy folder or
        // under its Regions folder.
        var profile = NormalizeNullable(taxonomyProfileName);
        if (string.IsNullOrWhiteSpace(profile) || collectionPaths is null)
            return null;

        var taxonomyFolder = collectionPaths.TaxonomyFolder;

        foreach (var candidate in new[]
        {
            Path.Combine(taxonomyFolder, profile),
            Path.Combine(taxonomyFolder, "Regions", profile)
        })
        {
            if (Directory.Exists(candidate) && CollectionDataPathProvider.IsWithinFolder(candidate, taxonomyFolder))
                return Path.GetFullPath(candidate);
        }

        return null;
    }

    private static string NormalizeLookupKey(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        // Keeps only letters and digits, in upper case. For example, "Gulf-Coast 2" becomes
        // "GULFCOAST2", and blank input gives an empty key.
        return new string(
            value
                .Where(char.IsLetterOrDigit)
                .Select(char.ToUpperInvariant)
                .ToArray());
    }

    public static IReadOnlyList<DropdownValue2> LoadDropdownValues(
        MuseumSpecimenRecord? record,
        string? dropdownKey)
    {
        // The file is resolved against the active collection's dropdown folder, taking the profile
        // name from the record.
        var filePath = ResolveDropdownProfileFile(record);
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            return Array.Empty<DropdownValue2>();

        return LoadDropdownValuesFromFile(filePath, dropdownKey);
    }

    public static IReadOnlyList<DropdownValue2> LoadDropdownValuesFromFile(
        string? dropdownProfileFile,
        string? dropdownKey)
    {
        // A path passed in directly is also refused when it lies outside the active dropdown
        // folder.
        if (string.IsNullOrWhiteSpace(dropdownProfileFile)
            || !CollectionDataPathProvider.IsWithinDropdownFolder(dropdownProfileFile)
            || !File.Exists(dropdownProfileFile))
        {
            return Array.Empty<DropdownValue2>();
        }

        JsonNode? root;
        var text = string.Empty;
        try
        {
            // Read failures give an empty list, as do parse failures except in .txt files, which
            // are then read as one value per line. Comments and trailing commas are accepted.
            // A file holding only JSON null yields an empty list through ResolveDropdownNode.
            text = File.ReadAllText(dropdownProfileFile);
            root = JsonNode.Parse(text, documentOptions: new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true
            });
        }
        catch (JsonException) when (Path.GetExtension(dropdownProfileFile).Equals(".txt", StringComparison.OrdinalIgnoreCase))
        {
            // The .txt fallback is reached only when parsing fails. Splitting on '\n' and trimming
            // also removes any '\r', and blank lines become empty labels that the final filter
            // drops.
            root = new JsonArray(text.Split('\n').Select(line => (JsonNode?)JsonValue.Create(line.Trim())).ToArray());
        }
        catch
        {
            return Array.Empty<DropdownValue2>();
        }

        var selectedNode = ResolveDropdownNode(root, dropdownKey);
        var values = new List<DropdownValue2>();
        AppendValues(values, selectedNode);

        // Blank labels are dropped, then the first entry for each label is kept, ignoring case, so
        // its Id wins. The rest are sorted by current culture, ignoring case. For example,
        // ["beta","Alpha","BETA"] becomes Alpha, beta.
        return values
            .Where(v => !string.IsNullOrWhiteSpace(v.Label))
            .GroupBy(v => v.Label ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(v => v.Label, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    private static JsonNode? ResolveDropdownNode(JsonNode? root, string? dropdownKey)
    {
        if (root is null)
            return null;

        var key = (dropdownKey ?? string.Empty).Trim();

        // Preferred format:
        // {
        //   "ListTitle": "Genus",
        //   "Items": ["Gerromecynus", "Apatocidaris", ...]
        // }
        //
        // Also supports older list mappings:
        // 1) { "Dropdowns": { "Formation": [ ... ] } }
        // 2) { "Genus": [ ... ] }
        // 3) [ ... ]
        if (root is JsonArray)
            return root;

        // Arrays and scalar values are returned unchanged, and the dropdown key is ignored for
        // them.
        if (root is not JsonObject rootObj)
            return root;

        if (!string.IsNullOrWhiteSpace(key))
        {
            // Property lookup on JsonObject is case-sensitive here, so three spellings are tried.
            // A key "formation" therefore does not find a property named "Formation", because none
            // of "formation", "formation" or "FORMATION" matches it.
            foreach (var candidate in new[] { key, key.ToLowerInvariant(), key.ToUpperInvariant() })
            {
                if (rootObj[candidate] is not null)
                    return rootObj[candidate];
            }
        }

        // Containers are tried in this order. An object container that lacks the key falls through
        // to the next name, unless it is an Items object. An array container is returned whatever
        // the key.
        foreach (var containerName in new[] { "Dropdowns", "dropdowns", "Items", "items" })
        {
            if (rootObj[containerName] is JsonObject container)
            {
                if (!string.IsNullOrWhiteSpace(key))
                {
                    foreach (var candidate in new[] { key, key.ToLowerInvariant(), key.ToUpperInvariant() })
                    {
                        if (container[candidate] is not null)
                            return container[candidate];
                    }
                }

                // An "Items" object is returned as the list container.
                if (containerName.Equals("Items", StringComparison.OrdinalIgnoreCase))
                    return container;
            }

            if (rootObj[containerName] is JsonArray items)
                return items;
        }

        // When nothing matches, the whole object is returned. AppendValues then reads its Items
        // array if there is one, or treats the object as a single entry.
        return rootObj;
    }

    private static void AppendValues(List<DropdownValue2> values, JsonNode? node)
    {
        if (node is null)
            return;

        // Each array element becomes at most one value. Nested arrays yield nothing, because
        // NodeText returns null for them.
        if (node is JsonArray array)
        {
            // Preferred modern format:
            // { "ListTitle": "Genus", "Items": ["Gerromecynus", ...] }
            foreach (var item in array)
                AppendDropdownNode(values, item);

            return;
        }

        if (node is JsonObject obj)
        {
            // Also allow a single modern object directly, or list-title wrappers such as
            // { "Genus": { "ListTitle": "Genus", "Items": [ ... ] } }.
            if (obj["Items"] is JsonArray modernItems)
            {
                foreach (var item in modernItems)
                    AppendDropdownNode(values, item);

                return;
            }
        }

        // A scalar or a label-bearing object contributes one value. Any other node contributes
        // none.
        AppendDropdownNode(values, node);
    }

    private static void AppendDropdownNode(List<DropdownValue2> values, JsonNode? node)
    {
        var label = NodeText(node);
        if (string.IsNullOrWhiteSpace(label))
            return;

        // An Id is read only from object entries, with "Id" checked before "id". Numeric ids
        // arrive as their JSON text.
        var id = node is JsonObject obj
            ? NodeText(obj["Id"]) ?? NodeText(obj["id"])
            : null;

        values.Add(new DropdownValue2
        {
            Id = string.IsNullOrWhiteSpace(id) ? null : id.Trim(),
            Label = label.Trim()
        });
    }

    private static string? NodeText(JsonNode? node)
    {
        if (node is null)
            return null;

        if (node is JsonValue value)
        {
            try
            {
                // GetValue<string> throws for a non-string value, and the fallback uses the raw
                // JSON text instead, so 42 becomes "42" and true becomes "true".
                return value.GetValue<string>();
            }
            catch
            {
                return value.ToJsonString().Trim('"');
            }
        }

        if (node is JsonObject obj)
        {
            // The first non-blank of these properties is used. The lookup recurses, so
            // {"Label":{"Text":"x"}} yields "x", while an object with none of these properties
            // yields null and is skipped.
            foreach (var k in new[] { "Label", "label", "Name", "name", "Value", "value", "Text", "text" })
            {
                var text = NodeText(obj[k]);
                if (!string.IsNullOrWhiteSpace(text))
                    return text;
            }
        }

        return null;
    }

    private static string? NormalizeNullable(string? value)
    {
        value = (value ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// Accepts only visible files whose names do not start with "~" and that have a .json, .jsonc
    /// or .txt extension or no extension. Any exception while checking counts as unusable.
    /// </summary>
    private static bool IsUsableDropdownCandidate(string path)
    {
        try
        {
            var fileName = Path.GetFileName(path);
            if (string.IsNullOrWhiteSpace(fileName)
                || fileName.StartsWith("~", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var fileInfo = new FileInfo(path);
            if ((fileInfo.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
                return false;

            var extension = Path.GetExtension(path);
            return extension.Equals(".json", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".jsonc", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".txt", StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(extension);
        }
        catch
        {
            return false;
        }
    }
}
