/*
 * Builds a one-time snapshot of specimen location health from the location catalogue and a freshly
 * reloaded specimen index. It passes over the records three times: once in inventory order to
 * collect exception rows, once grouped by current location for occupancy, and once for the status
 * counts. Local helper functions share the captured records, catalogue and clock, so every figure
 * in the snapshot uses the same data and the same instant.
 */
using CalteMex.Collections;
using CalteMex.Entities;
using PhoneScanner;

namespace CalteMex.LocationTracking;

/// <summary>
/// Counts the collection's specimens by location status, lists the ones that need attention
/// (no home location, location unknown, overdue return) and the occupancy of each current
/// location, from the specimen files and the location catalogue as they are on disk.
/// </summary>
public sealed class LocationAnalyticsService
{
    private readonly CollectionPaths _paths;

    public LocationAnalyticsService(CollectionPaths paths)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
    }

    public LocationAnalyticsSnapshot Build()
    {
        var catalog = new CollectionLocationStore(_paths).Load();
        // forceReload makes each build read the specimen files as they are now, so Refresh in the
        // form sees new edits.
        var records = new FossilIndex(_paths).LoadRecords(forceReload: true);
        // Captured once, so the overdue test gives the same answer in the exception list, the
        // occupancy counts and the total.
        var now = DateTimeOffset.Now;
        var exceptions = new List<LocationAnalyticsException>();
        // Status comparison here ignores case, so "unknown" and "Unknown" count together.
        int Count(string status) => records.Count(r => string.Equals(r.LocationStatus, status, StringComparison.OrdinalIgnoreCase));
        // Overdue needs a return date strictly before now and a status of exactly Temporary,
        // External or InTransit, matched case-sensitively. A Temporary specimen due yesterday is
        // overdue. An AtHomeLocation specimen due yesterday is not.
        bool IsOverdue(SpecimenRecord r) => r.ExpectedReturnDate is { } due && due < now
            && r.LocationStatus is "Temporary" or "External" or "InTransit";

        foreach (var record in records.OrderBy(r => r.InventoryNumber, StringComparer.CurrentCultureIgnoreCase))
        {
            // Empty when the specimen has no current location. Otherwise it is whatever display
            // path the catalogue gives for that id.
            string current = record.CurrentLocationId is { } id ? CollectionLocationStore.GetDisplayPath(catalog, id) : string.Empty;
            string due = record.ExpectedReturnDate?.LocalDateTime.ToString("yyyy-MM-dd") ?? string.Empty;
            // Falls back to the file name without extension when the record title is blank.
            string name = string.IsNullOrWhiteSpace(record.RecordTitle) ? Path.GetFileNameWithoutExtension(record.Path) : record.RecordTitle;
            void Add(string issue) => exceptions.Add(new LocationAnalyticsException(record.SpecimenId, record.InventoryNumber, name, issue, current, due));
            // One record can add at most two rows. Overdue and Unknown rule each other out by
            // status, but either can appear with Missing home location.
            if (IsOverdue(record)) Add("Overdue return");
            if (string.Equals(record.LocationStatus, "Unknown", StringComparison.OrdinalIgnoreCase)) Add("Location unknown");
            // Unassigned specimens raise no exception row. The MissingHomeLocation total below
            // still counts them, so it can exceed the number of these rows.
            if (record.HomeLocationId is null && !string.Equals(record.LocationStatus, "Unassigned", StringComparison.OrdinalIgnoreCase)) Add("Missing home location");
        }

        // Specimens with no current location are left out of occupancy entirely.
        var occupancy = records.Where(r => r.CurrentLocationId is not null)
            .GroupBy(r => r.CurrentLocationId!.Value)
            .Select(g => new LocationOccupancyRow(
                g.Key,
                CollectionLocationStore.GetDisplayPath(catalog, g.Key) is { Length: > 0 } path ? path : "(location no longer in catalogue)",
                g.Count(),
                g.Count(IsOverdue),
                g.Count(r => string.Equals(r.LocationStatus, "Temporary", StringComparison.OrdinalIgnoreCase)),
                g.Count(r => string.Equals(r.LocationStatus, "External", StringComparison.OrdinalIgnoreCase))))
            .OrderBy(row => row.Location, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // TotalSpecimens can exceed the sum of the status counts, because a record whose status
        // matches none of those strings is counted in none of them.
        return new LocationAnalyticsSnapshot
        {
            TotalSpecimens = records.Count,
            AtHome = Count("AtHomeLocation"),
            LocatedElsewhere = Count("LocatedElsewhere"),
            Temporary = Count("Temporary"),
            External = Count("External"),
            InTransit = Count("InTransit"),
            Unknown = Count("Unknown"),
            Unassigned = Count("Unassigned"),
            MissingHomeLocation = records.Count(r => r.HomeLocationId is null),
            Overdue = records.Count(IsOverdue),
            Exceptions = exceptions,
            Occupancy = occupancy
        };
    }
}

/// <summary>
/// Init-only figures with empty lists by default, so a snapshot created with new() is a valid
/// all-zero result.
/// </summary>
public sealed class LocationAnalyticsSnapshot
{
    public int TotalSpecimens { get; init; }
    public int AtHome { get; init; }
    public int LocatedElsewhere { get; init; }
    public int Temporary { get; init; }
    public int External { get; init; }
    public int InTransit { get; init; }
    public int Unknown { get; init; }
    public int Unassigned { get; init; }
    public int MissingHomeLocation { get; init; }
    public int Overdue { get; init; }
    public IReadOnlyList<LocationAnalyticsException> Exceptions { get; init; } = Array.Empty<LocationAnalyticsException>();
    public IReadOnlyList<LocationOccupancyRow> Occupancy { get; init; } = Array.Empty<LocationOccupancyRow>();
}

/// <summary>
/// The property names are the binding keys used by the form's grid columns.
/// </summary>
public sealed record LocationAnalyticsException(Guid SpecimenId, string Inventory, string Specimen, string Issue, string CurrentLocation, string ExpectedReturn);
public sealed record LocationOccupancyRow(Guid? LocationId, string Location, int SpecimenCount, int OverdueCount, int TemporaryCount, int ExternalCount);
