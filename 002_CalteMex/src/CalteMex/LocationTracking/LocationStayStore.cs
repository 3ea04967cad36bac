/*
 * Loads and saves the collection's location stays as one indented JSON ledger, normalising them
 * the same way on read and write: a missing list becomes empty and the schema version is raised to
 * at least 1. Save rejects stays with an empty stay or specimen ID, and duplicate stay IDs, before
 * it creates the folder and writes. Several stays may share a specimen. GetForSpecimen reads the
 * file afresh and orders stays by arrival, newest first.
 */
using System.Text.Json;
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.Storage;

namespace CalteMex.LocationTracking;

/// <summary>
/// Durable container for the location-stay histories of one collection,
/// stored as a schema-versioned JSON ledger and validated before it is written.
/// </summary>
public sealed class LocationStayStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null
    };

    private readonly string _path;

    public LocationStayStore(CollectionPaths paths) : this(paths.LocationStaysFile) { }

    public LocationStayStore(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("A location-stay ledger path is required.", nameof(path));

        _path = Path.GetFullPath(path);
    }

    public LocationStayCatalog Load()
    {
        // An unreadable, missing or whitespace-only file gives an empty catalog instead of an
        // error.
        if (!SharedJsonFileStore.TryReadText(_path, out string json) || string.IsNullOrWhiteSpace(json))
            return new LocationStayCatalog();

        // A JSON literal null deserializes to null, which is replaced by an empty catalog.
        var catalog = JsonSerializer.Deserialize<LocationStayCatalog>(json, JsonOptions)
            ?? new LocationStayCatalog();
        catalog.Stays ??= [];
        catalog.SchemaVersion = Math.Max(1, catalog.SchemaVersion);
        return catalog;
    }

    public void Save(LocationStayCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        // Normalisation changes the caller's catalog in place, so it remains even if the
        // validation below throws.
        catalog.Stays ??= [];
        catalog.SchemaVersion = Math.Max(1, catalog.SchemaVersion);

        if (catalog.Stays.Any(static item => item.StayId == Guid.Empty))
            throw new InvalidDataException("Every location stay requires an ID.");
        if (catalog.Stays.Any(static item => item.SpecimenId == Guid.Empty))
            throw new InvalidDataException("Every location stay requires a specimen ID.");
        if (catalog.Stays.GroupBy(static item => item.StayId).Any(static group => group.Count() > 1))
            throw new InvalidDataException("Location stay IDs must be unique.");

        string? directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        SharedJsonFileStore.WriteJsonText(_path, JsonSerializer.Serialize(catalog, JsonOptions));
    }

    public IReadOnlyList<LocationStay> GetForSpecimen(Guid specimenId)
        => Load().Stays.Where(item => item.SpecimenId == specimenId)
            .OrderByDescending(static item => item.ArrivedAt)
            .ToList();
}
