/*
 * Turns one nested export record in JSON into a flat map of label field names to trimmed strings,
 * then fills "{Name}" placeholders in template text from that map. Load reads the file through
 * SharedJsonFileStore and pulls values by property path with the JSON helpers. It then derives
 * composite fields such as scientific name, age and locality lines, and stores every result
 * through Set. Once Load returns, nothing in the class changes the map. The indexer, Expand and
 * ReferencedFieldsAreEmpty all read it, and a name that was never set reads as an empty string.
 * Label colors come from the record's label_avery_5267 block, with White and Black as defaults.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using CalteMex.Storage;

namespace CalteMex.Labels;

/// <summary>
/// Field dictionary populated from an export record JSON file.
/// </summary>
public sealed class SpecimenLabelRecordData
{
    /// <summary>
    /// Keys compare ordinal ignoring case, so a template "{genus}" finds the entry stored as
    /// "Genus".
    /// </summary>
    private readonly Dictionary<string, string> _fields = new(StringComparer.OrdinalIgnoreCase);

    public string SourcePath { get; private set; } = string.Empty;
    /// <summary>
    /// Stays at its default when unique_id is missing or is not valid GUID text; Load then stores
    /// an empty "UniqueId" field.
    /// </summary>
    public Guid UniqueId { get; private set; }
    public string BackgroundColor { get; private set; } = "White";
    public string TextColor { get; private set; } = "Black";

    /// <summary>
    /// Unknown names yield string.Empty, never null or an exception; Expand depends on this to
    /// blank out unknown placeholders.
    /// </summary>
    public string this[string name] => _fields.TryGetValue(name, out var value) ? value : string.Empty;
    public IReadOnlyDictionary<string, string> Fields => _fields;

    public static SpecimenLabelRecordData Load(string path, string collectionName, string collectionCode, string institution)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        var fullPath = Path.GetFullPath(path);
        // Trailing commas and comments are tolerated, but malformed JSON still throws out of Load.
        // The document is disposed when Load ends, which is why every helper copies values out as
        // strings.
        using var document = JsonDocument.Parse(SharedJsonFileStore.ReadText(fullPath, false), new JsonDocumentOptions
        {
            AllowTrailingCommas = true,
            CommentHandling = JsonCommentHandling.Skip
        });

        var data = new SpecimenLabelRecordData
        {
            SourcePath = fullPath
        };
        var root = document.RootElement;

        if (Guid.TryParse(First(root, "record_identity", "unique_id"), out var uniqueId))
            data.UniqueId = uniqueId;

        var inventory = First(root, "record_identity", "inventory_number");
        var designation = First(root, "record_identity", "designation");
        var summary = First(root, "record_identity", "summary_display_label_short");
        var genus = First(root, "taxonomy_and_identification", "scientific_classification", "genus");
        var species = First(root, "taxonomy_and_identification", "scientific_classification", "species");
        var common = First(root, "taxonomy_and_identification", "scientific_classification", "common_name");
        var taxonomicIdentification = First(root, "taxonomy_and_identification", "taxonomic_identification", "text");
        var phylum = First(root, "taxonomy_and_identification", "scientific_classification", "phylum");
        var classValue = First(root, "taxonomy_and_identification", "scientific_classification", "class");
        var order = First(root, "taxonomy_and_identification", "scientific_classification", "order");
        var family = First(root, "taxonomy_and_identification", "scientific_classification", "family");
        // If species already begins with the genus and a space, it is used unchanged to avoid
        // doubling: genus "Allosaurus" with species "Allosaurus fragilis" gives "Allosaurus
        // fragilis", and with species "fragilis" also gives "Allosaurus fragilis".
        var scientificName = !string.IsNullOrWhiteSpace(species) &&
                             !string.IsNullOrWhiteSpace(genus) &&
                             species.StartsWith(genus + " ", StringComparison.CurrentCultureIgnoreCase)
            ? species
            : JoinNonEmpty(" ", genus, species);
        // Reached only when genus and species are both blank, so in practice this picks the common
        // name.
        if (string.IsNullOrWhiteSpace(scientificName))
            scientificName = First(genus, common);

        // Without a species the name falls through summary, scientific name, designation and
        // common name to a fixed text, so FossilName is never empty.
        var fossilName = !string.IsNullOrWhiteSpace(species)
            ? scientificName
            : First(summary, scientificName, designation, common, "Unidentified fossil");

        var period = FirstLabel(root, "geology_and_context", "geological_age", "period");
        var epoch = FirstLabel(root, "geology_and_context", "geological_age", "epoch");
        var stage = FirstLabel(root, "geology_and_context", "geological_age", "stage");
        // Age prefers epoch, then period, then stage. DetailedAge joins stage and epoch:
        // "Maastrichtian" and "Late Cretaceous" give "Maastrichtian, Late Cretaceous", and period
        // is used only when both are blank.
        var age = First(epoch, period, stage);
        var detailedAge = Join(", ", stage, epoch);
        if (string.IsNullOrWhiteSpace(detailedAge))
            detailedAge = period;
        var formation = FirstLabel(root, "geology_and_context", "lithostratigraphy", "formation");
        var member = FirstLabel(root, "geology_and_context", "lithostratigraphy", "member");
        var group = FirstLabel(root, "geology_and_context", "lithostratigraphy", "group");
        var geologicalUnit = First(formation, member, group);
        var locality = FirstLabel(root, "provenance", "locality");
        var region = FirstLabel(root, "provenance", "region");
        var province = FirstLabel(root, "provenance", "province_state");
        var country = FirstLabel(root, "provenance", "country");
        // Join drops blanks and case-insensitive repeats, so a region equal to the province
        // appears once in the long locality line.
        var localityShort = Join(", ", locality, province);
        var localityLine = Join(", ", locality, region, province, country);
        var collector = FirstLabel(root, "provenance", "acquisition_details", "collector");
        var acquisitionDate = First(root, "provenance", "acquisition_details", "date");
        var acquisitionMethod = FirstLabel(root, "provenance", "acquisition_details", "method");
        var legalStatus = FirstLabel(root, "provenance", "acquisition_details", "legal_status");
        var exhibitTitle = FirstArrayText(root, "public_exhibit", "title");
        var exhibitSubtitle = FirstArrayText(root, "public_exhibit", "subtitle");
        var exhibitText = FirstArrayText(root, "public_exhibit", "text");
        var siteCode = First(root, "ai_extensions", "decoded_filename_fields", "SiteCode");
        // Order: decoded CatalogId, then the first digit run in the inventory number, then the
        // inventory number itself; "MX-0042" with no decoded id gives "0042".
        var catalogId = First(First(root, "ai_extensions", "decoded_filename_fields", "CatalogId"), DigitsOnly(inventory), inventory);

        // The zero GUID is stored as an empty field rather than as its text.
        data.Set("UniqueId", data.UniqueId == Guid.Empty ? string.Empty : data.UniqueId.ToString());
        data.Set("InventoryNumber", inventory);
        // The inventory number is stored under three keys, so templates using any of these names
        // expand to the same value.
        data.Set("LongId", inventory);
        data.Set("SpecimenId", inventory);
        data.Set("CatalogId", catalogId);
        data.Set("ShortId", catalogId);
        data.Set("FossilName", fossilName);
        data.Set("ScientificName", scientificName);
        data.Set("CommonName", common);
        data.Set("TaxonomicIdentification", taxonomicIdentification);
        data.Set("Designation", designation);
        data.Set("Summary", summary);
        data.Set("Phylum", phylum);
        data.Set("Class", classValue);
        data.Set("Order", order);
        data.Set("Family", family);
        data.Set("Genus", genus);
        data.Set("Species", species);
        data.Set("Age", age);
        data.Set("DetailedAge", detailedAge);
        data.Set("Period", period);
        data.Set("Epoch", epoch);
        data.Set("Stage", stage);
        data.Set("Formation", formation);
        data.Set("Member", member);
        data.Set("Group", group);
        data.Set("GeologicalUnit", geologicalUnit);
        data.Set("Locality", localityLine);
        data.Set("LocalityShort", localityShort);
        data.Set("Region", region);
        data.Set("ProvinceState", province);
        data.Set("Country", country);
        data.Set("Collector", collector);
        data.Set("AcquisitionDate", acquisitionDate);
        data.Set("AcquisitionMethod", acquisitionMethod);
        data.Set("LegalStatus", legalStatus);
        data.Set("ExhibitTitle", exhibitTitle);
        data.Set("ExhibitSubtitle", exhibitSubtitle);
        data.Set("ExhibitText", exhibitText);
        data.Set("SiteCode", siteCode);
        // Null collection arguments become empty fields rather than failing.
        data.Set("CollectionName", collectionName ?? string.Empty);
        data.Set("CollectionCode", collectionCode ?? string.Empty);
        data.Set("Institution", institution ?? string.Empty);

        // Fills AveryLine1 through AveryLine5 from line1..line5 of the label block.
        for (var line = 1; line <= 5; line++)
            data.Set($"AveryLine{line}", First(root, "source_and_assets", "label_avery_5267", $"line{line}"));

        // The camelCase key is checked before the snake_case one. The renderer uses these values
        // only when the template sets UseRecordColors.
        data.BackgroundColor = First(
            First(root, "source_and_assets", "label_avery_5267", "backGroundColor"),
            First(root, "source_and_assets", "label_avery_5267", "background_color"),
            "White");
        data.TextColor = First(
            First(root, "source_and_assets", "label_avery_5267", "fontColor"),
            First(root, "source_and_assets", "label_avery_5267", "font_color"),
            "Black");
        return data;
    }

    /// <summary>
    /// Expands the known placeholders in a label template. Unknown placeholders expand to an
    /// empty string.
    /// </summary>
    public string Expand(string templateText)
    {
        // Null or empty templates return empty without running the regex.
        if (string.IsNullOrEmpty(templateText))
            return string.Empty;

        // Only names of letters, digits and underscores match, so "{Genus Name}" stays literal.
        // Replacement is a single pass, so braces inside field values are not expanded again.
        return Regex.Replace(templateText, @"\{(?<name>[A-Za-z0-9_]+)\}", match =>
        {
            var name = match.Groups["name"].Value;
            return this[name];
        });
    }

    /// <summary>
    /// Returns true when every placeholder used by an element is empty, so the renderer can
    /// suppress prefixed blank lines instead of printing them.
    /// </summary>
    public bool ReferencedFieldsAreEmpty(string templateText)
    {
        // Text with no placeholders returns false, so a static-text element is never hidden by
        // this test.
        var matches = Regex.Matches(templateText ?? string.Empty, @"\{(?<name>[A-Za-z0-9_]+)\}");
        if (matches.Count == 0)
            return false;

        foreach (Match match in matches)
        {
            // Whitespace-only values count as empty; a single non-blank field keeps the element.
            if (!string.IsNullOrWhiteSpace(this[match.Groups["name"].Value]))
                return false;
        }
        return true;
    }

    private void Set(string name, string? value)
    {
        // Overwrites any earlier value under the same name; null becomes empty.
        _fields[name] = value?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Numbers and booleans come back as their JSON text, and objects yield their "Label" string.
    /// Arrays, nulls and other kinds give empty.
    /// </summary>
    private static string First(JsonElement root, params string[] path)
    {
        if (!TryGet(root, path, out var element))
            return string.Empty;

        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString()?.Trim() ?? string.Empty,
            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => element.ToString(),
            JsonValueKind.Object when element.TryGetProperty("Label", out var label) =>
                label.ValueKind == JsonValueKind.String ? label.GetString()?.Trim() ?? string.Empty : string.Empty,
            _ => string.Empty
        };
    }

    /// <summary>
    /// Unlike the other path reader, numbers and booleans give empty here; only a string or an
    /// object's string "Label" count.
    /// </summary>
    private static string FirstLabel(JsonElement root, params string[] path)
    {
        if (!TryGet(root, path, out var element))
            return string.Empty;

        if (element.ValueKind == JsonValueKind.Object &&
            element.TryGetProperty("Label", out var label) &&
            label.ValueKind == JsonValueKind.String)
        {
            return label.GetString()?.Trim() ?? string.Empty;
        }

        return element.ValueKind == JsonValueKind.String
            ? element.GetString()?.Trim() ?? string.Empty
            : string.Empty;
    }

    /// <summary>
    /// Walks one property per segment and fails as soon as a step is not an object or lacks the
    /// name. Lookup is case-sensitive, unlike the field dictionary, and an empty path returns the
    /// root.
    /// </summary>
    private static bool TryGet(JsonElement root, IReadOnlyList<string> path, out JsonElement value)
    {
        value = root;
        foreach (var segment in path)
        {
            if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(segment, out var next))
            {
                value = default;
                return false;
            }
            value = next;
        }
        return true;
    }

    /// <summary>
    /// Looks only at a top-level array. It returns the first item whose textName is a non-blank
    /// string and skips items that lack it.
    /// </summary>
    private static string FirstArrayText(JsonElement root, string arrayName, string textName)
    {
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty(arrayName, out var array) ||
            array.ValueKind != JsonValueKind.Array)
        {
            return string.Empty;
        }

        foreach (var item in array.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.Object &&
                item.TryGetProperty(textName, out var text) &&
                text.ValueKind == JsonValueKind.String)
            {
                var value = text.GetString();
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, or empty when all are blank.
    /// </summary>
    private static string First(params string[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Only the first run of digits is kept: "A12-345" gives "12".
    /// </summary>
    private static string DigitsOnly(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;
        var match = Regex.Match(value, @"\d+");
        return match.Success ? match.Value : string.Empty;
    }

    /// <summary>
    /// Keeps duplicates. Join below also removes case-insensitive repeats, keeping the first
    /// occurrence in its original order.
    /// </summary>
    private static string JoinNonEmpty(string separator, params string[] values)
    {
        return string.Join(separator, values.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()));
    }

    private static string Join(string separator, params string?[] values)
    {
        return string.Join(separator, values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value!.Trim())
            .Distinct(StringComparer.CurrentCultureIgnoreCase));
    }
}
