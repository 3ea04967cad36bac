namespace CalteMex.Collections.Structure;

/// <summary>
/// The three profile families a collection keeps in its own folders.
/// </summary>
public enum CollectionProfileKind
{
    Dropdown,
    Geology,
    Taxonomy
}

/// <summary>
/// What an archived structure object was before it was moved to the archive folder.
/// </summary>
public enum CollectionStructureArchivedKind
{
    Site,
    DropdownProfile,
    GeologyProfile,
    TaxonomyProfile
}
