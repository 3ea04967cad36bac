using System.Collections.Generic;

namespace App.Dialogs;

/// <summary>
/// One region with its presets and default location.
/// </summary>
internal sealed class RegionConfig
{
    public string RegionName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public List<LocationPreset> Presets { get; set; } = new();
    /// <summary>
    /// Null defaults mean the region supplies no default state, county or location.
    /// </summary>
    public string? DefaultStateProvince { get; set; }
    public string? DefaultCounty { get; set; }
    public GeoLocation? DefaultLocation { get; set; }
}
