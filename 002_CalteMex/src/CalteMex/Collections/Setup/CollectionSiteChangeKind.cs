namespace CalteMex.Collections.Setup;

/// <summary>
/// What a modification plan does with one site of the collection.
/// </summary>
public enum CollectionSiteChangeKind
{
    Unchanged,
    New,
    Modified,
    Archive
}
