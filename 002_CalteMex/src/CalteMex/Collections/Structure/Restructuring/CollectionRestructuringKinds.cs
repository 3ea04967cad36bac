namespace CalteMex.Collections.Structure.Restructuring;

public enum CollectionRestructuringFileKind
{
    Other,
    Site,
    Specimen,
    DropdownProfile,
    GeologyProfile,
    TaxonomyProfile
}

public enum CollectionRestructuringMutationKind
{
    Write,
    Delete
}

/// <summary>
/// How a specimen was found to belong to a site, from the surest to the weakest.
/// </summary>
public enum SiteSpecimenMatchKind
{
    ExplicitSiteReference,
    LegacySiteCode,
    LegacyContextInference
}
