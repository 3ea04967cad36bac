namespace CalteMex.SpecimenStructures;

/// <summary>
/// What the structural audit found wrong with a record's place in the main/sub-specimen tree.
/// </summary>
public enum SpecimenStructureIssueKind
{
    MissingUniqueId,
    DuplicateUniqueId,
    MissingParent,
    SelfParent,
    CircularHierarchy,
    RoleMismatch,
    DuplicateComponentCode
}

public enum SpecimenStructureIssueSeverity
{
    Info,
    Warning,
    Error
}
