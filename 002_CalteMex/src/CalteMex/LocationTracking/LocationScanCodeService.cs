namespace CalteMex.LocationTracking;

/// <summary>
/// Creates and validates stable in-application identifiers for specimens and
/// locations.  These identifiers deliberately do not encode names, notes,
/// collecting localities, or any other user-entered descriptive data.
/// </summary>
public static class LocationScanCodeService
{
    public const string SpecimenPrefix = "FCSPEC";
    public const string LocationPrefix = "FCLOC";

    /// <summary>
    /// The "N" format writes 32 hex digits with no hyphens, so the code is FCSPEC-, then 32
    /// upper-case digits. An empty ID gives an empty string.
    /// </summary>
    public static string ForSpecimen(Guid specimenId)
        => specimenId == Guid.Empty ? string.Empty : $"{SpecimenPrefix}-{specimenId:N}".ToUpperInvariant();

    public static string ForLocation(Guid locationId)
        => locationId == Guid.Empty ? string.Empty : $"{LocationPrefix}-{locationId:N}".ToUpperInvariant();

    public static bool TryParse(string? raw, out LocationScanCode? code)
    {
        code = null;
        string trimmed = (raw ?? string.Empty).Trim();
        if (trimmed.Length == 0)
            return false;

        // A colon separator is treated as equivalent to a hyphen before
        // strict identifier parsing occurs.
        trimmed = trimmed.Replace(":", "-", StringComparison.Ordinal);
        // Splits at the first hyphen. Neither prefix contains one, so a hyphenated GUID after it
        // still parses. A separator at the start or end is rejected.
        int separator = trimmed.IndexOf('-');
        if (separator <= 0 || separator == trimmed.Length - 1)
            return false;

        string prefix = trimmed[..separator].Trim();
        string guidText = trimmed[(separator + 1)..].Trim();
        if (!Guid.TryParse(guidText, out Guid id) && !Guid.TryParseExact(guidText, "N", out id))
            return false;
        if (id == Guid.Empty)
            return false;

        // Prefixes match in any letter case.
        LocationScanCodeKind kind = prefix.ToUpperInvariant() switch
        {
            SpecimenPrefix => LocationScanCodeKind.Specimen,
            LocationPrefix => LocationScanCodeKind.Location,
            _ => LocationScanCodeKind.Unknown
        };
        if (kind == LocationScanCodeKind.Unknown)
            return false;

        // The canonical text is rebuilt from the parsed ID, so "fcspec:" followed by a hyphenated
        // GUID comes back in the upper-case "N" form.
        string canonical = kind == LocationScanCodeKind.Specimen
            ? ForSpecimen(id)
            : ForLocation(id);
        code = new LocationScanCode(kind, id, canonical);
        return true;
    }
}
