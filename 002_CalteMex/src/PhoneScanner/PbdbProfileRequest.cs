using CalteMex.Pbdb.Profiles;

namespace PhoneScanner;

/// <summary>
/// Both previews default to on. The profile builder sets each of them from the site's generation
/// options.
/// </summary>
internal sealed class PbdbProfileRequest
{
    public required PbdbProfileQuery Query { get; init; }

    /// <summary>Fetch and prepare the geological profile review.</summary>
    public bool PreviewGeology { get; init; } = true;

    /// <summary>Fetch and prepare the taxonomy profile review.</summary>
    public bool PreviewTaxonomy { get; init; } = true;

    /// <summary>Existing local taxonomy profile used for match recommendations.</summary>
    public string? TaxonomyProfilePath { get; init; }
}
