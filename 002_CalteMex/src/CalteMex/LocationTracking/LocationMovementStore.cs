/*
 * Loads and saves the collection's location movements as one indented JSON ledger, normalising the
 * catalog the same way on both paths. Load returns an empty catalog when the file is missing or
 * blank. Save calls the mutation guard, then rejects empty movement IDs, empty specimen IDs and
 * duplicate movement IDs before it creates the folder and writes. GetForSpecimen re-reads the
 * whole file on every call.
 */
using System.Text.Json;
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.Licensing;
using CalteMex.Storage;

namespace CalteMex.LocationTracking;

/// <summary>
/// Stores specimen location movements in one schema-versioned JSON ledger
/// and validates the ledger before it is written.
/// </summary>
public sealed class LocationMovementStore
{
    /// <summary>
    /// A null naming policy keeps the C# property names as JSON keys, so renaming a property
    /// changes the ledger format.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null
    };

    private readonly string _path;

    public LocationMovementStore(CollectionPaths paths) : this(paths.LocationMovementsFile) { }

    public LocationMovementStore(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("A movement ledger path is required.", nameof(path));

        // The path is resolved once here, so a relative path is fixed against the current
        // directory at construction time.
        _path = Path.GetFullPath(path);
    }

    public LocationMovementCatalog Load()
    {
        if (!SharedJsonFileStore.TryReadText(_path, out string json) || string.IsNullOrWhiteSpace(json))
            return new LocationMovementCatalog();

        var catalog = JsonSerializer.Deserialize<LocationMovementCatalog>(json, JsonOptions)
            ?? new LocationMovementCatalog();
        catalog.Movements ??= [];
        // A missing or zero version becomes 1, while a stored 3 stays 3.
        catalog.SchemaVersion = Math.Max(1, catalog.SchemaVersion);
        return catalog;
    }

    public void Save(LocationMovementCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        CollectionMutationGuard.Demand("change specimen location history");
        catalog.Movements ??= [];
        catalog.SchemaVersion = Math.Max(1, catalog.SchemaVersion);

        // All three checks run before the directory is created or the file is written, so a
        // rejected catalog leaves the existing ledger untouched. The in-place normalisation above
        // is still visible to the caller.
        if (catalog.Movements.Any(static item => item.MovementId == Guid.Empty))
            throw new InvalidDataException("Every location movement requires an ID.");
        if (catalog.Movements.Any(static item => item.SpecimenId == Guid.Empty))
            throw new InvalidDataException("Every location movement requires a specimen ID.");
        if (catalog.Movements.GroupBy(static item => item.MovementId).Any(static group
            => group.Count() > 1))
            throw new InvalidDataException("Location movement IDs must be unique.");

        string? directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        SharedJsonFileStore.WriteJsonText(_path, JsonSerializer.Serialize(catalog, JsonOptions));
    }

    /// <summary>
    /// Newest movements come first, and a specimen with no movements gives an empty list.
    /// </summary>
    public IReadOnlyList<LocationMovement> GetForSpecimen(Guid specimenId)
        => Load().Movements.Where(item => item.SpecimenId == specimenId)
            .OrderByDescending(static item => item.MovedAt)
            .ToList();
}
