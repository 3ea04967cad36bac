namespace CalteMex.Geology.Domain;

/// <summary>
/// Lithostratigraphic rank of a geological unit. A lower value is a broader rank; Unknown and
/// Other take no part in the rank order.
/// </summary>
public enum GeologicalUnitRank
{
    Unknown,
    Supergroup,
    Group,
    Formation,
    Member,
    Bed,
    Informal,
    Other
}

/// <summary>
/// Chronostratigraphic rank of an interval, from broadest to narrowest. Other marks an interval
/// not yet classified.
/// </summary>
public enum StratigraphicAgeRank
{
    Unknown,
    Eon,
    Era,
    Period,
    Epoch,
    Stage,
    RegionalStage,
    Biozone,
    Other
}

/// <summary>
/// Kind of a geological locality.
/// </summary>
public enum GeologicalLocalityKind
{
    Locality,
    Region,
    CollectingSite,
    Outcrop,
    GeographicArea,
    Other
}

/// <summary>
/// Kind of provider a geology source stands for.
/// </summary>
public enum GeologySourceType
{
    Manual,
    LegacyDropdown,
    Survey,
    GeoSciML,
    Wfs,
    Macrostrat,
    Pbdb,
    Other
}
