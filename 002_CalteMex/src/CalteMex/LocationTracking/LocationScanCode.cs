namespace CalteMex.LocationTracking;

/// <summary>
/// Resolved identifier produced by a scan-code input.  The raw text is not
/// retained; only the canonical text and typed ID are kept.
/// </summary>
public sealed record LocationScanCode(
    LocationScanCodeKind Kind,
    Guid Id,
    string CanonicalText);

/// <summary>What a scan code identifies; Unknown is never returned by a successful parse.</summary>
public enum LocationScanCodeKind
{
    Unknown,
    Specimen,
    Location
}
