/*
 * Lists the JSON site files under the sites folder as SiteItem entries with display labels, and
 * reads dropdown labels from a museum record through a profile-aware resolver. The enumeration
 * reads every file before yielding the first item, then sorts by label. A file that cannot be read
 * or parsed still appears under its file name. ReadRecordValues tries its keys in order and stops
 * at the first key that resolves any values.
 */
using System.Windows.Forms;
using CalteMex.Entities;
using CalteMex.Storage;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalteMex.ProfileSupport;

namespace CalteMex.FieldSessions;

public sealed partial class FieldCollectingSessionManagerForm : Form
{
    /// <summary>
    /// Runs lazily, so no disk access happens until the caller enumerates; a missing folder or a
    /// failure while listing files yields an empty sequence.
    /// </summary>
    private IEnumerable<SiteItem> EnumerateAssociatedMeasuredSections()
    {
        if (!Directory.Exists(_sitesFolder))
        {
            yield break;
        }

        string[] paths;

        try
        {
            // The later OrderBy is stable, so this file-name order decides the order of items with
            // equal labels.
            paths = Directory
                .EnumerateFiles(_sitesFolder, "*.json", SearchOption.AllDirectories)
                .OrderBy(Path.GetFileNameWithoutExtension, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
        }
        catch
        {
            yield break;
        }

        List<SiteItem> candidates = [];

        foreach (string path in paths)
        {
            string display = Path.GetFileNameWithoutExtension(path);

            try
            {
                string json = SharedJsonFileStore.ReadText(path, false);

                using JsonDocument document =
                    JsonDocument.Parse(
                        json,
                        new JsonDocumentOptions
                        {
                            AllowTrailingCommas = true,
                            CommentHandling = JsonCommentHandling.Skip
                        });

                // When ReadJsonValue returns null, the file name without extension stays as the
                // label.
                display =
                    ReadJsonValue(
                        document.RootElement,
                        "record_identity.designation",
                        "record_identity.inventory_number",
                        "record_identity.summary_display_label_short",
                        "provenance.locality.Label",
                        "geology_and_context.lithostratigraphy.locality.Label")
                    ?? display;

                string? uniqueId =
                    ReadJsonValue(
                        document.RootElement,
                        "record_identity.unique_id");

                candidates.Add(new SiteItem
                {
                    Path = Path.GetFullPath(path),
                    Display = display,
                    UniqueId = uniqueId
                });
                // Skips the fallback add below, which runs only when reading or parsing throws and
                // gives an item with no UniqueId.
                continue;
            }
            catch
            {
            }

            candidates.Add(new SiteItem
            {
                Path = Path.GetFullPath(path),
                Display = display
            });
        }

        foreach (SiteItem candidate
            in candidates.OrderBy(x => x.Display, StringComparer.CurrentCultureIgnoreCase))
        {
            yield return candidate;
        }
    }

    private static IEnumerable<string> ReadRecordValues(
        MuseumSpecimenRecord? record,
        params string[] keys)
    {
        foreach (string key in keys)
        {
            IReadOnlyList<WinFormsMdiPrototype.DropdownValue2> values =
                ProfileAwareDropdownResolver.LoadDropdownValues(record, key);

            foreach (WinFormsMdiPrototype.DropdownValue2 value in values)
            {
                if (!string.IsNullOrWhiteSpace(value.Label))
                {
                    yield return value.Label.Trim();
                }
            }

            // Count includes blank labels, so a key that resolves only whitespace labels still
            // ends the search with nothing yielded; with keys A and B, if A resolves two values, B
            // is never loaded.
            if (values.Count > 0)
            {
                yield break;
            }
        }
    }
}
