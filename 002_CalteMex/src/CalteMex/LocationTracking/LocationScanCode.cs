namespace CalteMex.LocationTracking;

/// <summary>
/// Resolved identifier produced by a scan-code input.  The raw text is not
/// retained; only the canonical text and typed ID are kept.
/// </summary>
public sealed record LocationScanCode(
    LocationScanCodeKind Kind,
    Guid Id,
    string CanonicalText);
