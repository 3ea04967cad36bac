namespace App.Dialogs;

/// <summary>
/// Parsed PBDB-style bounding box.
/// lngmin,latmin,lngmax,latmax
/// </summary>
internal sealed class BoundingBox2
{
    /// <summary>
    /// Each edge is nullable, so a box may be only partly given.
    /// </summary>
    public double? LngMin { get; set; }
    public double? LatMin { get; set; }
    public double? LngMax { get; set; }
    public double? LatMax { get; set; }
}
