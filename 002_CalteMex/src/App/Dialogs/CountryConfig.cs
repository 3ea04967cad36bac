using System.Collections.Generic;

namespace App.Dialogs;

/// <summary>
/// Represents the whole bounding-box preset file.
/// </summary>
internal sealed class CountryConfig
{
    public string CountryCode { get; set; } = "";
    public string CountryName { get; set; } = "";
    /// <summary>
    /// Lists start empty so a preset file that omits them needs no null checks.
    /// </summary>
    public List<LocationPreset> GlobalPresets { get; set; } = new();
    public List<RegionConfig> Regions { get; set; } = new();
}
