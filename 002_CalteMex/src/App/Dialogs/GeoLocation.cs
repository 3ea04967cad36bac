/*
 * Holds a location-resolver preset: a mode string that defaults to "Country", optional country,
 * state/province and county text, and optional bounding-box longitude and latitude limits.
 */
namespace App.Dialogs;

/// <summary>
/// Location-resolver preset information.
/// </summary>
internal sealed class GeoLocation
{
    public string Mode { get; set; } = "Country";

    public string? CountryCode { get; set; }
    public string? CountryText { get; set; }
    public string? StateProvince { get; set; }
    public string? County { get; set; }

    public double? LngMin { get; set; }
    public double? LatMin { get; set; }
    public double? LngMax { get; set; }
    public double? LatMax { get; set; }
}
