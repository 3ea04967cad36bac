namespace CalteMex.Collections.Structure.Restructuring;

/// <summary>
/// Asks for references to one profile of a given kind to move from the source name to the target
/// name.
/// </summary>
public sealed class ProfileReferenceMigrationRequest
{
    public CollectionProfileKind Kind { get; init; }

    public string SourceProfileName { get; init; } = string.Empty;

    public string TargetProfileName { get; init; } = string.Empty;

    /// <summary>
    /// If true, profile files are renamed when possible.
    /// If false, only site/specimen references are changed.
    /// </summary>
    public bool RenameProfileFileWhenPossible { get; init; } = true;

    /// <summary>
    /// Sites and specimens are both updated by default, and each can be turned off on its own.
    /// </summary>
    public bool UpdateSites { get; init; } = true;

    public bool UpdateSpecimens { get; init; } = true;
}

public sealed class SiteDefaultsReapplyOptions
{
    public bool ApplyDropdownProfile { get; init; } = true;

    public bool ApplyGeologyProfile { get; init; } = true;

    public bool ApplyTaxonomyProfile { get; init; } = true;

    /// <summary>
    /// Unlike the three profile options above, this one is off by default.
    /// </summary>
    public bool ApplyGeographyAndStratigraphy { get; init; }

    /// <summary>
    /// If true, legacy context matches are included.
    /// Default is false.
    /// </summary>
    public bool IncludeLegacyContextMatches { get; init; }
}

public sealed class SiteSpecimenMatch
{
    public required string SpecimenPath { get; init; }

    public string SpecimenName { get; init; } = string.Empty;

    public SiteSpecimenMatchKind MatchKind { get; init; }

    public string Reason { get; init; } = string.Empty;
}
