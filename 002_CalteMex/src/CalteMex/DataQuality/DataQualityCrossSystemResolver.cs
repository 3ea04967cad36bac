using System.Globalization;
using System.Text.Json;
using CalteMex.Collections;

namespace CalteMex.DataQuality;

/// <summary>
/// Fills the rule fields that no single record holds, from data kept elsewhere in the collection.
/// Only the scopes a rule needs are loaded. Location reference status comes from the location
/// catalogue ("Valid", "Inactive" or "Missing"); loan fields from the loan the record's active loan
/// ID names; inventory fields from the inventory sessions that list the specimen; stratigraphy
/// fields from the measured sections of the site record the specimen's position points to.
/// Structure fields come from the other specimen records
/// (parent exists, parent inventory number, has sub-specimens); they need the specimen index that
/// <see cref="PrepareSpecimenIndex"/> builds from every record before any record is enriched.
/// </summary>
public sealed partial class DataQualityCrossSystemResolver
{
    private readonly DataQualityCrossSystemScope _scope;
    private readonly Dictionary<Guid, string> _siteFilesById = new();
    private readonly Dictionary<string, JsonElement?> _siteSections = new(StringComparer.OrdinalIgnoreCase);
    private string _sitesFolder = string.Empty;
    private readonly Dictionary<Guid, DataQualityRecordContext> _byUniqueId = new();
    private readonly HashSet<Guid> _parentsWithChildren = new();

    private DataQualityCrossSystemResolver(DataQualityCrossSystemScope scope)
    {
        _scope = scope;
    }

    public static DataQualityCrossSystemResolver Load(
        CollectionPaths collectionPaths,
        DataQualityCrossSystemScope scope,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(collectionPaths);
        cancellationToken.ThrowIfCancellationRequested();
        var resolver = new DataQualityCrossSystemResolver(scope);
        resolver.LoadLocationsAndLoans(collectionPaths, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        resolver.LoadInventory(collectionPaths, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        if ((scope & DataQualityCrossSystemScope.Stratigraphy) != 0)
            resolver.IndexSites(collectionPaths.SitesFolder, cancellationToken);

        return resolver;
    }

    /// <summary>Indexes every record by unique ID and notes which records are parents.</summary>
    public void PrepareSpecimenIndex(IEnumerable<DataQualityRecordContext> records)
    {
        ArgumentNullException.ThrowIfNull(records);
        _byUniqueId.Clear();
        _parentsWithChildren.Clear();
        foreach (DataQualityRecordContext record in records)
        {
            // The first record with an ID keeps it, so a duplicated ID resolves to one record.
            if (record.UniqueId is { } id && !_byUniqueId.ContainsKey(id))
                _byUniqueId.Add(id, record);
            if (Guid.TryParse(record.GetValue("Structure.ParentUniqueId"), out Guid parentId) && parentId != Guid.Empty)
                _parentsWithChildren.Add(parentId);
        }
    }

    public void Enrich(DataQualityRecordContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        EnrichLocationsAndLoans(context);
        if ((_scope & DataQualityCrossSystemScope.Structure) != 0)
            EnrichStructure(context);
        EnrichInventory(context);
        if ((_scope & DataQualityCrossSystemScope.Stratigraphy) != 0)
            EnrichStratigraphy(context);
    }

    // Locations and loans (DataQualityCrossSystemResolver.Locations.cs) and inventory
    // (DataQualityCrossSystemResolver.Inventory.cs) each load and fill their own fields.
    partial void LoadLocationsAndLoans(CollectionPaths paths, CancellationToken cancellationToken);

    partial void EnrichLocationsAndLoans(DataQualityRecordContext context);

    partial void LoadInventory(CollectionPaths paths, CancellationToken cancellationToken);

    partial void EnrichInventory(DataQualityRecordContext context);

    private void IndexSites(string sitesFolder, CancellationToken cancellationToken)
    {
        _sitesFolder = sitesFolder ?? string.Empty;
        if (!Directory.Exists(_sitesFolder))
            return;
        foreach (string file in Directory.EnumerateFiles(_sitesFolder, "*.json", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            JsonElement? sections = ReadSections(file, out Guid? siteId);
            _siteSections[Path.GetFullPath(file)] = sections;
            if (siteId is { } id && !_siteFilesById.ContainsKey(id))
                _siteFilesById.Add(id, Path.GetFullPath(file));
        }
    }

    private static JsonElement? ReadSections(string file, out Guid? siteId)
    {
        siteId = null;
        try
        {
            using JsonDocument document = JsonDocument.Parse(Storage.SharedJsonFileStore.ReadText(file, false), new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return null;
            if (root.TryGetProperty("record_identity", out JsonElement identity) && identity.ValueKind == JsonValueKind.Object
                && identity.TryGetProperty("unique_id", out JsonElement idElement) && Guid.TryParse(idElement.ToString(), out Guid parsed))
                siteId = parsed;
            if (root.TryGetProperty("geology_and_context", out JsonElement geology) && geology.ValueKind == JsonValueKind.Object
                && geology.TryGetProperty("stratigraphic_sections", out JsonElement collection) && collection.ValueKind == JsonValueKind.Object
                && collection.TryGetProperty("sections", out JsonElement sections) && sections.ValueKind == JsonValueKind.Array)
                return sections.Clone();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            // An unreadable site record has no sections, so its references resolve as missing.
        }
        return null;
    }

    private void EnrichStratigraphy(DataQualityRecordContext context)
    {
        string sectionId = context.GetValue("Stratigraphy.SectionId");
        string bedId = context.GetValue("Stratigraphy.BedId");
        if (sectionId.Length == 0 && bedId.Length == 0)
            return;

        // The relative path wins over the site ID, as the stratigraphic position stores both.
        string sitePath = string.Empty;
        string relative = context.GetValue("Stratigraphy.SiteRelativePath");
        if (relative.Length > 0 && _sitesFolder.Length > 0)
        {
            try { sitePath = Path.GetFullPath(Path.Combine(_sitesFolder, relative)); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { sitePath = string.Empty; }
        }
        if ((sitePath.Length == 0 || !_siteSections.ContainsKey(sitePath))
            && Guid.TryParse(context.GetValue("Stratigraphy.SiteRecordId"), out Guid siteId)
            && _siteFilesById.TryGetValue(siteId, out string? byId))
            sitePath = byId;

        JsonElement? section = null;
        if (_siteSections.TryGetValue(sitePath, out JsonElement? sections) && sections is { } list)
            section = list.EnumerateArray().Cast<JsonElement?>().FirstOrDefault(item => Text(item!.Value, "id") == sectionId);
        if (section is null)
        {
            context.SetValue("Stratigraphy.ReferenceStatus", "Missing");
            return;
        }

        // The bed is looked up through every formation and member of the section; its formation
        // and member names are then compared with the specimen's own lithostratigraphy.
        JsonElement? bed = null, formation = null, member = null;
        foreach (JsonElement f in Items(section.Value, "formations"))
            foreach (JsonElement m in Items(f, "members"))
                foreach (JsonElement b in Items(m, "beds"))
                    if (bed is null && bedId.Length > 0 && Text(b, "id") == bedId)
                        (bed, formation, member) = (b, f, m);

        context.SetValue("Stratigraphy.ReferenceStatus", bedId.Length == 0 || bed is not null ? "Valid" : "Missing");
        if (bed is null)
            return;

        context.SetValue("Stratigraphy.FormationMatchesSpecimen", Compare(Text(formation!.Value, "name"), context.GetValue("Geology.Formation")));
        context.SetValue("Stratigraphy.MemberMatchesSpecimen", Compare(Text(member!.Value, "name"), context.GetValue("Geology.Member")));
        if (decimal.TryParse(context.GetValue("Stratigraphy.PositionAboveBedBase"), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal position)
            && decimal.TryParse(Text(bed.Value, "thickness_m"), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal thickness))
            context.SetValue("Stratigraphy.PositionWithinBed", position >= 0 && position <= thickness ? "Yes" : "No");
    }

    private static IEnumerable<JsonElement> Items(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out JsonElement items) && items.ValueKind == JsonValueKind.Array
            ? items.EnumerateArray()
            : Enumerable.Empty<JsonElement>();

    private static string Text(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out JsonElement value) && value.ValueKind != JsonValueKind.Null
            ? (value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : value.GetRawText()).Trim()
            : string.Empty;

    /// <summary>Either side blank gives an empty answer, so the rule does not apply.</summary>
    private static string Compare(string sectionValue, string specimenValue)
        => sectionValue.Length == 0 || string.IsNullOrWhiteSpace(specimenValue)
            ? string.Empty
            : string.Equals(sectionValue, specimenValue.Trim(), StringComparison.CurrentCultureIgnoreCase) ? "Yes" : "No";

    private void EnrichStructure(DataQualityRecordContext context)
    {
        // Without a parent reference, ParentExists stays empty so "IF parent set THEN parent
        // exists" rules do not apply.
        string parentText = context.GetValue("Structure.ParentUniqueId");
        if (Guid.TryParse(parentText, out Guid parentId) && parentId != Guid.Empty)
        {
            bool exists = _byUniqueId.TryGetValue(parentId, out DataQualityRecordContext? parent) && parent != context;
            context.SetValue("Structure.ParentExists", exists ? "Yes" : "No");
            context.SetValue("Structure.ParentInventoryNumber", exists ? parent!.GetValue("Record.InventoryNumber") : string.Empty);
        }
        else if (!string.IsNullOrWhiteSpace(parentText))
        {
            context.SetValue("Structure.ParentExists", "No");
        }

        context.SetValue("Structure.HasChildren", context.UniqueId is { } id && _parentsWithChildren.Contains(id) ? "Yes" : "No");
    }
}
