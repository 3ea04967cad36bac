/*
 * Loads and saves a hierarchical catalogue of collection locations as indented JSON at a single
 * full path, and offers static queries over any catalogue. Load and Save both pass the catalogue
 * through Normalize and then ValidateStructure. A catalogue that gets through either of them
 * therefore has non-empty unique ids, trimmed text, a canonical scope, unique codes, and parent
 * links with no missing targets or cycles. The query helpers serve the picker dialog, and
 * ValidateStructure also uses IsDescendantOf. CollectionLocationTypes lists the type names and
 * filters them by the LocationEditionPolicy flags.
 */
using System.Text.Json;
using CalteMex.Collections;
using CalteMex.Entities;

namespace CalteMex.LocationTracking;

public sealed class CollectionLocationStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNamingPolicy = null };
    private readonly string _path;

    public CollectionLocationStore(CollectionPaths paths) : this(paths.LocationsFile) { }

    public CollectionLocationStore(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("A location catalogue path is required.", nameof(path));
        // The full path is resolved once here, so a relative path is fixed against the current
        // directory at construction time.
        _path = System.IO.Path.GetFullPath(path);
    }

    public string Path => _path;

    public CollectionLocationCatalog Load()
    {
        // When TryReadText reports failure or the text is blank, the result is an empty catalogue.
        // Malformed JSON is not caught, so the exception from Deserialize propagates.
        if (!Storage.SharedJsonFileStore.TryReadText(_path, out var payload, true)
            || string.IsNullOrWhiteSpace(payload))
            return new CollectionLocationCatalog();

        // A JSON literal null deserializes to null and is replaced by a new catalogue.
        var catalog = JsonSerializer.Deserialize<CollectionLocationCatalog>(payload, JsonOptions) ?? new CollectionLocationCatalog();
        catalog.Locations ??= new List<CollectionLocation>();
        Normalize(catalog);
        ValidateStructure(catalog);
        return catalog;
    }

    public void Save(CollectionLocationCatalog catalog)
    {
        if (catalog is null) throw new ArgumentNullException(nameof(catalog));
        Licensing.CollectionMutationGuard.Demand("change collection locations");
        catalog.Locations ??= new List<CollectionLocation>();
        // Normalize changes the caller's objects in place, so after Save the caller sees trimmed
        // text, generated ids and canonical scope even if validation then throws.
        Normalize(catalog);
        ValidateStructure(catalog);
        var directory = System.IO.Path.GetDirectoryName(_path);
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        var json = JsonSerializer.Serialize(catalog, JsonOptions);
        Storage.SharedJsonFileStore.WriteJsonText(_path, json, true, true);
    }

    /// <summary>
    /// Guid.Empty is treated the same as null; if ids repeat, the first match wins.
    /// </summary>
    public static CollectionLocation? Find(CollectionLocationCatalog catalog, Guid? id) =>
        id is null || id == Guid.Empty ? null : catalog.Locations.FirstOrDefault(l => l.Id == id.Value);

    /// <summary>
    /// A null parentId returns the roots. Results are sorted by SortOrder, then by Name, then by
    /// Code, both compared case-insensitively in the current culture, and copied into a list.
    /// </summary>
    public static IReadOnlyList<CollectionLocation> GetChildren(CollectionLocationCatalog catalog, Guid? parentId, bool includeInactive = true) =>
        catalog.Locations.Where(l => l.ParentId == parentId)
            .Where(l => includeInactive || l.Active)
            .OrderBy(l => l.SortOrder)
            .ThenBy(l => l.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(l => l.Code, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>
    /// Climbs from the location to its root, taking the Name (or the Code when the name is blank)
    /// at each step, then reverses the parts. Example: "Shelf 1" under "Lab" under "Main" gives
    /// "Main › Lab › Shelf 1". An unknown id returns an empty string, and a missing parent ends the
    /// path early.
    /// </summary>
    public static string GetDisplayPath(CollectionLocationCatalog catalog, Guid? id, string separator = " › ")
    {
        if (id is null || id == Guid.Empty) return string.Empty;
        // Empty ids are skipped, and for duplicate ids the first location is kept.
        var byId = catalog.Locations.Where(l => l.Id != Guid.Empty).GroupBy(l => l.Id).ToDictionary(g => g.Key, g => g.First());
        if (!byId.TryGetValue(id.Value, out var current)) return string.Empty;
        var parts = new List<string>();
        var seen = new HashSet<Guid>();
        // The seen set stops the walk at a repeated id, so looping parent links still terminate.
        while (current is not null && seen.Add(current.Id))
        {
            var part = string.IsNullOrWhiteSpace(current.Name) ? current.Code : current.Name;
            if (!string.IsNullOrWhiteSpace(part)) parts.Add(part.Trim());
            if (current.ParentId is null) break;
            if (!byId.TryGetValue(current.ParentId.Value, out current)) break;
        }
        parts.Reverse();
        return string.Join(separator, parts);
    }

    public static bool IsSelfOrDescendantOf(CollectionLocationCatalog catalog, Guid candidateId, Guid possibleAncestorId) =>
        candidateId == possibleAncestorId || IsDescendantOf(catalog, candidateId, possibleAncestorId);

    /// <summary>
    /// Follows ParentId links upward and returns true when one equals possibleAncestorId. It
    /// returns false for an unknown candidate, on reaching a root, or when the guard set detects a
    /// revisit. Passing the same id twice asks whether a location is reachable from its own
    /// parents, that is, whether it lies on a cycle.
    /// </summary>
    public static bool IsDescendantOf(CollectionLocationCatalog catalog, Guid candidateId, Guid possibleAncestorId)
    {
        var current = Find(catalog, candidateId);
        var guard = new HashSet<Guid>();
        while (current?.ParentId is Guid parentId)
        {
            if (!guard.Add(current.Id)) break;
            if (parentId == possibleAncestorId) return true;
            current = Find(catalog, parentId);
        }
        return false;
    }

    private static void Normalize(CollectionLocationCatalog catalog)
    {
        // A SchemaVersion of zero or below becomes 1.
        catalog.SchemaVersion = Math.Max(1, catalog.SchemaVersion);
        foreach (var item in catalog.Locations)
        {
            if (item.Id == Guid.Empty) item.Id = Guid.NewGuid();
            item.Code = (item.Code ?? string.Empty).Trim();
            item.Name = (item.Name ?? string.Empty).Trim();
            item.Type = string.IsNullOrWhiteSpace(item.Type) ? "Other" : item.Type.Trim();
            // Any scope other than "External" in any casing, null included, becomes "Internal".
            item.Scope = string.Equals(item.Scope, "External", StringComparison.OrdinalIgnoreCase) ? "External" : "Internal";
            item.Note = string.IsNullOrWhiteSpace(item.Note) ? null : item.Note.Trim();
        }
    }

    /// <summary>
    /// The first pass checks unique ids, a present code unique regardless of case, and a name. The
    /// second pass needs the complete id set to check parents and cycles. The first problem found
    /// throws InvalidDataException.
    /// </summary>
    private static void ValidateStructure(CollectionLocationCatalog catalog)
    {
        var ids = new HashSet<Guid>();
        var codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var location in catalog.Locations)
        {
            if (!ids.Add(location.Id)) throw new System.IO.InvalidDataException("Each collection location must have a unique ID.");
            if (string.IsNullOrWhiteSpace(location.Code)) throw new System.IO.InvalidDataException("Each collection location requires a code.");
            if (!codes.Add(location.Code)) throw new System.IO.InvalidDataException($"The location code '{location.Code}' is already in use.");
            if (string.IsNullOrWhiteSpace(location.Name)) throw new System.IO.InvalidDataException($"Location '{location.Code}' requires a name.");
        }
        foreach (var location in catalog.Locations)
        {
            if (location.ParentId == location.Id) throw new System.IO.InvalidDataException($"Location '{location.Code}' cannot contain itself.");
            if (location.ParentId is not null && !ids.Contains(location.ParentId.Value)) throw new System.IO.InvalidDataException($"Location '{location.Code}' references a missing parent.");
            // The self-parent case has already thrown above, so this catches longer loops such as
            // A→B→A.
            if (IsDescendantOf(catalog, location.Id, location.Id)) throw new System.IO.InvalidDataException($"Location '{location.Code}' participates in a circular hierarchy.");
        }
    }
}

public static class CollectionLocationTypes
{
    public static readonly string[] All = new[]
    {
        "Institution", "Campus", "Building", "Office", "Desk", "Work Area", "Floor", "Wing", "Department", "Room", "Storage Area",
        "Row", "Rack", "Cabinet", "Locker", "Shelf", "Drawer", "Box", "Tray", "Container", "Exhibition", "Conservation Lab", "Photography Area",
        "Temporary Holding", "Off-site Storage", "Museum", "University", "Research Institution", "Research Laboratory",
        "Researcher / Custodian", "External Exhibition", "Other"
    };

    private static readonly HashSet<string> BasicInternal = new(StringComparer.OrdinalIgnoreCase)
    {
        "Office", "Desk", "Work Area", "Room", "Storage Area",
        "Cabinet", "Locker", "Shelf", "Drawer", "Box", "Tray", "Container", "Other"
    };

    private static readonly HashSet<string> ProfessionalInternal = new(StringComparer.OrdinalIgnoreCase)
    {
        "Office", "Desk", "Work Area", "Room", "Storage Area", "Row", "Rack", "Cabinet", "Locker", "Shelf", "Drawer", "Box", "Tray", "Container",
        "Conservation Lab", "Photography Area", "Temporary Holding", "Other"
    };

    private static readonly HashSet<string> ProfessionalExternal = new(StringComparer.OrdinalIgnoreCase)
    {
        "Museum", "University", "Research Institution", "Research Laboratory", "Researcher / Custodian",
        "External Exhibition", "Other"
    };

    /// <summary>
    /// Institutional management returns the full list. Otherwise the internal set is chosen by
    /// edition, and external types are added only when professional tracking and
    /// allowExternalLocations are both true. Order follows All. Example: the basic edition gives 13
    /// types, from Office through Container and then Other.
    /// </summary>
    public static IReadOnlyList<string> ForCurrentEdition(bool allowExternalLocations)
    {
        if (LocationEditionPolicy.HasInstitutionalLocationManagement) return All;
        var internalTypes = LocationEditionPolicy.HasProfessionalTracking ? ProfessionalInternal : BasicInternal;
        return All.Where(type => internalTypes.Contains(type)
            || (LocationEditionPolicy.HasProfessionalTracking && allowExternalLocations && ProfessionalExternal.Contains(type)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// A null or blank type is rejected, matching ignores case, and the allowed list is rebuilt on
    /// every call.
    /// </summary>
    public static bool IsAllowedForCurrentEdition(string? type, bool allowExternalLocations)
        => !string.IsNullOrWhiteSpace(type)
           && ForCurrentEdition(allowExternalLocations).Contains(type!, StringComparer.OrdinalIgnoreCase);
}
