using CalteMex.Pbdb.Profiles;

namespace CalteMex.Collections.Setup;

/// <summary>
/// One editable row of the New Collection Wizard's site grids (sites and profile overrides bind
/// to the same list). Coordinates stay text as typed; the plan parses them.
/// </summary>
public sealed class SiteRow
{
    public string SiteName { get; set; } = string.Empty;

    public string FormationName { get; set; } = string.Empty;

    public string Country { get; set; } = string.Empty;

    public string CountryCode { get; set; } = string.Empty;

    public string ProvinceState { get; set; } = string.Empty;

    public string Region { get; set; } = string.Empty;

    public string Locality { get; set; } = string.Empty;

    public string Latitude { get; set; } = string.Empty;

    public string Longitude { get; set; } = string.Empty;

    public string DropdownProfile { get; set; } = string.Empty;

    public string GeologyProfile { get; set; } = string.Empty;

    public string TaxonomyProfile { get; set; } = string.Empty;

    /// <summary>
    /// Set once the user renames the profile pair, so a formation change no longer renames it.
    /// </summary>
    public bool ProfileNamesCustomized { get; set; }

    public PbdbProfileQuery? PbdbProfileQuery { get; set; }

    public PbdbProfileGenerationOptions PbdbGeneration { get; set; } = new();

    public string LookupStatus { get; set; } = string.Empty;

    public bool PbdbPreviewReady { get; set; }

    public int PbdbGeologyCollections { get; set; }

    public int PbdbTaxonomyOccurrences { get; set; }

    public int PbdbTaxonomyTaxa { get; set; }

    public string PbdbPreviewError { get; set; } = string.Empty;

    /// <summary>
    /// The PBDB records the site's import will fetch: its geology collections and its taxonomy
    /// occurrences.
    /// </summary>
    public int ExpectedPbdbRecordCount => PbdbGeologyCollections + PbdbTaxonomyOccurrences;

    /// <summary>
    /// The Sites grid's "Geology &amp; Taxonomy" column: a running lookup, the check's failure or
    /// counts, else whether a PBDB search is set.
    /// </summary>
    public string GeologyTaxonomyStatus
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(LookupStatus))
                return LookupStatus;
            if (!string.IsNullOrWhiteSpace(PbdbPreviewError))
                return "Check failed: " + PbdbPreviewError;
            if (PbdbPreviewReady)
                return $"{PbdbGeologyCollections:N0} geology / {PbdbTaxonomyOccurrences:N0} taxonomy records";
            return PbdbProfileQuery is null ? "Not set" : "Ready to check";
        }
    }
}

/// <summary>
/// An item of a grid combo box cell: the stored value and the text shown for it.
/// </summary>
public sealed class LookupChoice
{
    public string Value { get; set; } = string.Empty;

    public string DisplayText { get; set; } = string.Empty;

    public override string ToString() => DisplayText;
}
