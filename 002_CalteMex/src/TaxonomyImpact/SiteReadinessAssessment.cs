using System.Collections.Generic;

namespace TaxonomyImpact;

/// <summary>
/// Represents site readiness assessment.
/// </summary>
internal sealed record SiteReadinessAssessment(
    bool HasLatitude,
    bool HasLongitude,
    bool HasLocality,
    bool HasFormation)
{
    /// <summary>
    /// Gets a value indicating whether the item has gps.
    /// </summary>
    public bool HasGps => HasLatitude && HasLongitude;

    /// <summary>
    /// Gets a value indicating whether the assessment is ready for first specimen.
    /// </summary>
    public bool IsReadyForFirstSpecimen => HasGps && HasLocality && HasFormation;

    /// <summary>
    /// Gets missing summary.
    /// </summary>
    public string MissingSummary
    {
        get
        {
            var missing = new List<string>();
            // One missing latitude or longitude still yields a single "GPS coordinates" entry, not
            // one per coordinate.
            if (!HasGps) missing.Add("GPS coordinates");
            if (!HasLocality) missing.Add("locality");
            if (!HasFormation) missing.Add("formation");

            // Returns "none" when all four flags are set; otherwise joins in fixed order, e.g.
            // "locality, formation".
            return missing.Count == 0 ? "none" : string.Join(", ", missing);
        }
    }
}
