using System.Text.Json.Serialization;

namespace CalteMex.Entities;

/// <summary>
/// Advanced survey/geodetic georeference of the provenance. Blank text and non-positive numbers are
/// stored as null, and a section without content is dropped when the record is saved.
/// </summary>
public sealed class AdvancedGeoreferenceMetadata
{
    [JsonPropertyName("coordinate_uncertainty_m")]
    public double? CoordinateUncertaintyInMeters { get; set; }

    [JsonPropertyName("coordinate_precision_degrees")]
    public double? CoordinatePrecisionDegrees { get; set; }

    [JsonPropertyName("georeferenced_by")]
    public string? GeoreferencedBy { get; set; }

    [JsonPropertyName("georeferenced_date")]
    public DateTime? GeoreferencedDate { get; set; }

    [JsonPropertyName("method")]
    public string? GeoreferenceProtocol { get; set; }

    [JsonPropertyName("sources")]
    public string? GeoreferenceSources { get; set; }

    [JsonPropertyName("verbatim_coordinates")]
    public string? VerbatimCoordinates { get; set; }

    [JsonPropertyName("verbatim_coordinate_system")]
    public string? VerbatimCoordinateSystem { get; set; }

    [JsonPropertyName("remarks")]
    public string? GeoreferenceRemarks { get; set; }

    [JsonIgnore]
    public bool HasContent =>
        CoordinateUncertaintyInMeters is not null || CoordinatePrecisionDegrees is not null || GeoreferencedBy is not null ||
        GeoreferencedDate is not null || GeoreferenceProtocol is not null || GeoreferenceSources is not null ||
        VerbatimCoordinates is not null || VerbatimCoordinateSystem is not null || GeoreferenceRemarks is not null;

    public void Normalize()
    {
        CoordinateUncertaintyInMeters = CoordinateUncertaintyInMeters is > 0 ? CoordinateUncertaintyInMeters : null;
        CoordinatePrecisionDegrees = CoordinatePrecisionDegrees is > 0 ? CoordinatePrecisionDegrees : null;
        GeoreferencedBy = Clean(GeoreferencedBy);
        GeoreferencedDate = GeoreferencedDate?.Date;
        GeoreferenceProtocol = Clean(GeoreferenceProtocol);
        GeoreferenceSources = Clean(GeoreferenceSources);
        VerbatimCoordinates = Clean(VerbatimCoordinates);
        VerbatimCoordinateSystem = Clean(VerbatimCoordinateSystem);
        GeoreferenceRemarks = Clean(GeoreferenceRemarks);
    }

    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value!.Trim();
}

/// <summary>The georeference protocols offered by the editor; any other text is kept as entered.</summary>
public static class GeoreferenceProtocols
{
    public static readonly IReadOnlyList<string> All = new[]
    {
        "Georeferencing Quick Reference Guide (2020)",
        "Point-radius method",
        "GPS field measurement",
        "Map or gazetteer lookup",
        "GEOLocate",
        "Other"
    };
}

/// <summary>The original coordinate systems offered by the editor; any other text is kept as entered.</summary>
public static class VerbatimCoordinateSystems
{
    public static readonly IReadOnlyList<string> All = new[]
    {
        "decimal degrees",
        "degrees decimal minutes",
        "degrees minutes seconds",
        "UTM",
        "Other"
    };
}
