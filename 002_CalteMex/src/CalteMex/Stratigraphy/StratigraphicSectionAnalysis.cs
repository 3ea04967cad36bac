namespace CalteMex.Stratigraphy;

/// <summary>
/// A field station placed on a measured section: on a bed, optionally at a horizon or a height
/// above the bed's base.
/// </summary>
public sealed record StratigraphicStationMarker(
    string SectionId,
    string? BedId,
    string? HorizonId,
    decimal? PositionAboveBedBaseM,
    string StationDisplayName,
    string SessionName)
{
    public string DisplayLabel => StationDisplayName;
}

/// <summary>
/// One bed of an analysed section, from base to top.
/// </summary>
public sealed record StratigraphicBedAnalysisRow(
    string Formation,
    string Member,
    string Bed,
    decimal BaseM,
    decimal TopM,
    decimal ThicknessM,
    string Lithology,
    string SedimentaryStructures,
    string FossilContent,
    int LinkedSpecimens,
    int Horizons,
    int FieldStations);

/// <summary>
/// Share of a section's thickness taken by one lithology.
/// </summary>
public sealed record StratigraphicLithologySummary(
    string Lithology,
    int BedCount,
    decimal ThicknessM,
    decimal SharePercent,
    int LinkedSpecimens);

/// <summary>
/// Totals and per-bed rows of one measured section.
/// </summary>
public sealed class StratigraphicSectionAnalysis
{
    public string SectionName { get; init; } = string.Empty;

    public decimal TotalThicknessM { get; init; }

    public int BedCount { get; init; }

    public int HorizonCount { get; init; }

    public int LinkedSpecimenCount { get; init; }

    public int FieldStationCount { get; init; }

    public int BedsWithRecordedThickness { get; init; }

    public int BedsWithLithology { get; init; }

    public IReadOnlyList<StratigraphicLithologySummary> Lithologies { get; init; } = [];

    public IReadOnlyList<StratigraphicBedAnalysisRow> Beds { get; init; } = [];
}
