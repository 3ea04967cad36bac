/*
 * Builds a capped, read-only preview of saved JSON records in the active collection for one
 * feature definition. BuildPreview gathers candidate files from the folders and single files that
 * the definition's source-area flags select, parses each file, and splits it into record elements.
 * From each record it keeps the leaf values whose property path contains one of the definition's
 * keywords. If that pass yields no rows, a second pass over the first candidate files shows any
 * leaf values, so the preview is a labelled sample rather than empty. Each row holds the file
 * name, an identity label and a joined detail string, and files that cannot be read or parsed are
 * skipped.
 */
using CalteMex.Collections;

using System.Text.Json;

namespace FreePreview;

internal static class PreviewBuilder
{
    /// <summary>
    /// Cap on rows in one snapshot; both passes stop adding at this count, and reaching it marks
    /// the snapshot as truncated.
    /// </summary>
    public const int MaxPreviewRows = 25;
    /// <summary>
    /// Applied twice, per folder in JsonFiles and again across all areas after de-duplication, so
    /// at most this many files are opened per pass.
    /// </summary>
    private const int MaxFilesToInspect = 100;
    /// <summary>
    /// Limit on leaf values gathered per record, and again on the entries joined by Format.
    /// </summary>
    private const int MaxDetailsPerRecord = 10;
    /// <summary>
    /// Longer values are cut to this many characters and get an ellipsis.
    /// </summary>
    private const int MaxValueLength = 180;
    /// <summary>
    /// IdentityText checks these names in this order, so an earlier name wins over a later one
    /// present on the same record.
    /// </summary>
    private static readonly string[] PreferredIdentityNames = [
        "InventoryNumber",
        "CatalogNumber",
        "CatalogueNumber",
        "Name",
        "Title",
        "SessionName",
        "LocationName",
        "Id",
        "ID",
        "Identifier",
        "Number"
    ];

    public static FreePreviewSnapshot BuildPreview(FreeFeaturePreviewDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);

        // With no selected collection there is nothing to scan, so an untruncated snapshot with no
        // rows and an explanatory note is returned.
        var paths = CollectionDataPathProvider.Paths;
        if (paths is null)
        {
            return new FreePreviewSnapshot([], 0, false, "No collection is currently selected.");
        }

        // Distinct ignores case, so a path reached through two areas is read once; the total cap
        // is applied after de-duplication.
        var candidateFiles = ExistingFiles(paths, definition.SourceAreas)
            .Where(File.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(MaxFilesToInspect)
            .ToList();
        var rows = new List<FreePreviewRow>(MaxPreviewRows);
        var matchingFilesInspected = 0;
        var truncated = false;

        foreach (var file in candidateFiles)
        {
            // Checked before counting, so a file that is never opened does not add to
            // matchingFilesInspected.
            if (rows.Count >= MaxPreviewRows)
            {
                truncated = true;
                break;
            }

            // Counted before parsing, so files later skipped for read or parse errors still count
            // as inspected.
            matchingFilesInspected++;
            try
            {
                // Sharing read-write and delete lets the file be opened even while another handle
                // has it open for writing.
                using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // Trailing commas and comments are tolerated; any other malformed JSON throws
                // JsonException and the whole file is skipped.
                using var document = JsonDocument.Parse(stream, new JsonDocumentOptions
                {
                    AllowTrailingCommas = true,
                    CommentHandling = JsonCommentHandling.Skip
                });

                foreach (var element in RecordElements(document.RootElement))
                {
                    if (rows.Count >= MaxPreviewRows)
                    {
                        truncated = true;
                        break;
                    }

                    // Only values under a keyword-matching path are kept, and a record with none
                    // produces no row at all.
                    var details = Details(element, definition.Keywords);
                    if (string.IsNullOrWhiteSpace(details))
                    {
                        continue;
                    }

                    // Without an identity the label uses the upcoming row number, so the third row
                    // added becomes "Record 3".
                    rows.Add(new FreePreviewRow(
                        Path.GetFileName(file),
                        IdentityText(element) ?? $"Record {rows.Count + 1}",
                        details));
                }
            }
            catch (IOException)
            {
                continue;
            }
            catch (UnauthorizedAccessException)
            {
                continue;
            }
            catch (JsonException)
            {
                continue;
            }
        }

        // This fallback reads at most the first 25 candidate files and does not change
        // matchingFilesInspected or truncated.
        if (rows.Count == 0)
        {
            // If a keyword filter did not find the term, prefer a clearly labelled
            // sample of saved records over pretending the folder is empty.
            foreach (var file in candidateFiles.Take(MaxPreviewRows))
            {
                if (rows.Count >= MaxPreviewRows)
                {
                    break;
                }

                try
                {
                    using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    using var document = JsonDocument.Parse(stream, new JsonDocumentOptions
                    {
                        AllowTrailingCommas = true,
                        CommentHandling = JsonCommentHandling.Skip
                    });

                    foreach (var element in RecordElements(document.RootElement))
                    {
                        if (rows.Count >= MaxPreviewRows)
                        {
                            break;
                        }

                        var details = GeneralDetails(element);
                        if (string.IsNullOrWhiteSpace(details))
                        {
                            continue;
                        }

                        rows.Add(new FreePreviewRow(
                            Path.GetFileName(file),
                            IdentityText(element) ?? $"Record {rows.Count + 1}",
                            details));
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
                {
                }
            }
        }

        // The limit message appears whenever 25 rows were reached, even if nothing was left
        // unread; the same test sets the snapshot's truncated flag.
        var note = rows.Count == 0
            ? "No matching saved data was found in the active collection."
            : truncated || rows.Count >= MaxPreviewRows
                ? $"Showing the first {rows.Count} read-only preview records. FREE previews are limited to {MaxPreviewRows} records."
                : $"Showing {rows.Count} read-only preview record(s).";

        // The inspected-file count reflects the keyword pass only, not the fallback sample.
        return new FreePreviewSnapshot(rows, matchingFilesInspected, truncated || rows.Count >= MaxPreviewRows, note);
    }

    /// <summary>
    /// Areas are yielded in a fixed order, so with many files the earlier areas fill the 100-file
    /// cap first. Loans, reorganizations and location audits are single files, included only when
    /// they exist.
    /// </summary>
    private static IEnumerable<string> ExistingFiles(CollectionPaths paths, CollectionDataArea areas)
    {
        if (areas.HasFlag(CollectionDataArea.Specimens))
        {
            foreach (var file in JsonFiles(paths.FossilsFolder))
            {
                yield return file;
            }
        }

        if (areas.HasFlag(CollectionDataArea.Taxonomy))
        {
            foreach (var file in JsonFiles(paths.TaxonomyFolder))
            {
                yield return file;
            }
        }

        if (areas.HasFlag(CollectionDataArea.Exhibitions))
        {
            foreach (var file in JsonFiles(paths.ExhibitionsFolder))
            {
                yield return file;
            }
        }

        if (areas.HasFlag(CollectionDataArea.FieldSessions))
        {
            foreach (var file in JsonFiles(paths.FieldSessionsFolder))
            {
                yield return file;
            }
        }

        if (areas.HasFlag(CollectionDataArea.Locations))
        {
            foreach (var file in JsonFiles(paths.LocationsFolder))
            {
                yield return file;
            }
        }

        if (areas.HasFlag(CollectionDataArea.Loans) && File.Exists(paths.CollectionLoansFile))
        {
            yield return paths.CollectionLoansFile;
        }

        if (areas.HasFlag(CollectionDataArea.Reorganizations) && File.Exists(paths.CollectionReorganizationsFile))
        {
            yield return paths.CollectionReorganizationsFile;
        }

        if (areas.HasFlag(CollectionDataArea.LocationAudits) && File.Exists(paths.LocationAuditsFile))
        {
            yield return paths.LocationAuditsFile;
        }

        if (areas.HasFlag(CollectionDataArea.Inventory))
        {
            foreach (var file in JsonFiles(paths.InventoryFolder))
            {
                yield return file;
            }
        }

        if (areas.HasFlag(CollectionDataArea.DataQuality))
        {
            foreach (var file in JsonFiles(paths.DataQualityFolder))
            {
                yield return file;
            }
        }
    }

    /// <summary>
    /// Blank or missing folders give no files. Subfolders are searched too, and ToArray forces
    /// enumeration inside the try, so access errors are caught here rather than by the caller.
    /// </summary>
    private static IEnumerable<string> JsonFiles(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            return [];
        }

        try
        {
            return Directory.EnumerateFiles(folder, "*.json", SearchOption.AllDirectories).Take(MaxFilesToInspect).ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// Records are the items of a top-level array, a non-object root as one record, or for an
    /// object the items of the first array property whose name matches the list below and has at
    /// least one item; otherwise the root object itself is one record.
    /// </summary>
    private static IEnumerable<JsonElement> RecordElements(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Array)
        {
            foreach (var element in root.EnumerateArray())
            {
                yield return element;
            }

            yield break;
        }

        if (root.ValueKind != JsonValueKind.Object)
        {
            yield return root;
            yield break;
        }

        // Matching is a case-insensitive substring test on the property name, so a name like
        // "pendingLoans" also qualifies.
        var arrayNames = new[] { "items", "entries", "records", "sessions", "loans", "audits", "rules", "exceptions", "locations", "movements", "reorganizations", "schedules" };
        foreach (var property in root.EnumerateObject())
        {
            if (property.Value.ValueKind != JsonValueKind.Array || !arrayNames.Any(name => property.Name.Contains(name, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            var yieldedArrayItem = false;
            foreach (var element in property.Value.EnumerateArray())
            {
                yieldedArrayItem = true;
                yield return element;
            }

            // An empty matching array is passed over so a later one can be used; once an array
            // yields items, the root is not returned as well.
            if (yieldedArrayItem)
            {
                yield break;
            }
        }

        yield return root;
    }

    private static string? Details(JsonElement element, IReadOnlyList<string> keywords)
    {
        var values = new List<(string Path, string Value)>();
        CollectMatchingValues(element, string.Empty, values, keywords, requireKeywordMatch: true);
        return Format(values);
    }

    private static string? GeneralDetails(JsonElement element)
    {
        var values = new List<(string Path, string Value)>();
        CollectMatchingValues(element, string.Empty, values, [], requireKeywordMatch: false);
        return Format(values);
    }

    /// <summary>
    /// Depth-first walk that builds paths such as "specimen.taxon.genus" or "images[0].caption" and
    /// stops once MaxDetailsPerRecord values are held; null values have no case and are ignored.
    /// </summary>
    private static void CollectMatchingValues(JsonElement element, string path, List<(string Path, string Value)> values, IReadOnlyList<string> keywords, bool requireKeywordMatch)
    {
        if (values.Count >= MaxDetailsPerRecord)
        {
            return;
        }

        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                {
                    var childPath = string.IsNullOrWhiteSpace(path) ? property.Name : path + "." + property.Name;
                    CollectMatchingValues(property.Value, childPath, values, keywords, requireKeywordMatch);
                    if (values.Count >= MaxDetailsPerRecord)
                    {
                        return;
                    }
                }
                break;

            case JsonValueKind.Array:
                var index = 0;
                foreach (var child in element.EnumerateArray())
                {
                    CollectMatchingValues(child, $"{path}[{index}]", values, keywords, requireKeywordMatch);
                    index++;
                    // Only the first five items of any array are visited.
                    if (index >= 5 || values.Count >= MaxDetailsPerRecord)
                    {
                        return;
                    }
                }
                break;

            case JsonValueKind.String or JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False:
                // The keyword is tested against the path, not the value, so "date" matches
                // "acquisition.date" whatever its value; the test ignores case.
                if (requireKeywordMatch && !keywords.Any(keyword => path.Contains(keyword, StringComparison.OrdinalIgnoreCase)))
                {
                    return;
                }

                // Strings use their decoded text; numbers and booleans use their raw JSON text,
                // such as 12.50 or true.
                var value = element.ValueKind == JsonValueKind.String
                    ? element.GetString() ?? string.Empty
                    : element.GetRawText();
                value = value.Trim();
                if (value.Length == 0)
                {
                    return;
                }

                if (value.Length > MaxValueLength)
                {
                    // A 200-character value becomes its first 180 characters followed by "…".
                    value = value[..MaxValueLength] + "…";
                }

                values.Add((FriendlyPath(path), value));
                break;
        }
    }

    /// <summary>
    /// Drops blank values and repeated path-and-value pairs, then joins "path: value" entries with
    /// bullets; with nothing left it returns an empty string, which callers treat as no row.
    /// </summary>
    private static string? Format(IEnumerable<(string Path, string Value)> values)
    {
        return string.Join("  •  ", values
            .Where(value => !string.IsNullOrWhiteSpace(value.Value))
            .Distinct()
            .Take(MaxDetailsPerRecord)
            .Select(value => value.Path + ": " + value.Value));
    }

    /// <summary>
    /// Each preferred name is tried against every property before the next name; blank strings are
    /// passed over, a number returns its raw text, and other kinds are ignored. If nothing matches,
    /// nested object properties are searched in document order and the first hit is returned;
    /// arrays are not searched.
    /// </summary>
    private static string? IdentityText(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        foreach (var preferred in PreferredIdentityNames)
        {
            foreach (var property in element.EnumerateObject())
            {
                if (!property.Name.Equals(preferred, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (property.Value.ValueKind == JsonValueKind.String)
                {
                    var value = property.Value.GetString();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value.Trim();
                    }
                }

                if (property.Value.ValueKind == JsonValueKind.Number)
                {
                    return property.Value.GetRawText();
                }
            }
        }

        foreach (var property in element.EnumerateObject())
        {
            if (property.Value.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var nested = IdentityText(property.Value);
            if (!string.IsNullOrWhiteSpace(nested))
            {
                return nested;
            }
        }

        return null;
    }

    /// <summary>
    /// Keeps only the last three dotted segments, so "a.b.c.d" becomes "b.c.d"; an empty path, from
    /// a scalar record, shows as "Value". Array indexes stay attached to their segment.
    /// </summary>
    private static string FriendlyPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "Value";
        }

        var parts = path.Split('.', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length <= 3 ? path : string.Join(".", parts.Skip(parts.Length - 3));
    }
}
