/*
 * Holds one selectable fossil preset. It carries a name, a category that defaults to "Complete",
 * an optional resolver location, an age interval or Ma range, a base taxon, stratigraphy,
 * lithology and environment, taxonomy-mapping modes, an output folder, place fields and a bounding
 * box.
 */
namespace App.Dialogs;

/// <summary>
/// One selectable coastline/region fossil preset.
/// </summary>
internal sealed class LocationPreset
{
    public string Name { get; set; } = "";
    public string Category { get; set; } = "Complete";
    public string? Description { get; set; }

    /// <summary>
    /// Null when the preset has no resolver location.
    /// </summary>
    public GeoLocation? Location { get; set; }

    public string? Interval { get; set; }
    public double? MinMa { get; set; }
    public double? MaxMa { get; set; }

    public string? BaseName { get; set; }
    public string? StratigraphicGroup { get; set; }
    public string? Formation { get; set; }
    public string? Member { get; set; }

    public string? Lithology { get; set; }
    public string? EnvironmentType { get; set; }

    public string? MissingParentMode { get; set; }
    public string? RankMappingMode { get; set; }
    public bool? ForceNonBasicRanks { get; set; }

    public string? OutputFolderName { get; set; }

    public string? CountryOrContinentCode { get; set; }
    public string? StateOrProvince { get; set; }
    public string? County { get; set; }
    public string? City { get; set; }

    /// <summary>
    /// Separate from the LngMin..LatMax fields on Location; this class does not keep the two in
    /// step.
    /// </summary>
    public BoundingBox2? BoundingBox { get; set; }
}
