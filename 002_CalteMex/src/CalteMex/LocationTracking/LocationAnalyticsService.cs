namespace CalteMex.LocationTracking;

/// <summary>
/// The default instance has empty lists, so the form can bind and export before any successful
/// build.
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
/// ExpectedReturn is display text, and it is written to CSV as it stands.
/// </summary>
public sealed record LocationAnalyticsException(Guid SpecimenId, string Inventory, string Specimen, string Issue, string CurrentLocation, string ExpectedReturn);
public sealed record LocationOccupancyRow(Guid? LocationId, string Location, int SpecimenCount, int OverdueCount, int TemporaryCount, int ExternalCount);
