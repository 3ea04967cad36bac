namespace CalteMex.Collections;

/// <summary>
/// Who owns a collection. Stored by number in the catalogue; Unspecified is what older
/// catalogues and migrated collections get.
/// </summary>
public enum CollectionOwnershipCategory
{
    Unspecified = 0,
    Personal = 1,
    Institutional = 2
}

/// <summary>
/// What the current session may do with a collection, as worked out by CollectionAccessEvaluator.
/// </summary>
public enum CollectionAccessState
{
    NoCollection,
    Invalid,
    Unavailable,
    ReadOnly,
    ReadWrite
}

public enum CollectionMigrationStatus
{
    NotRequired,
    Migrated,
    NotPossible
}
