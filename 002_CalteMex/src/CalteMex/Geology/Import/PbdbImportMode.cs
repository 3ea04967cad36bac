namespace CalteMex.Geology.Import;

/// <summary>How a PBDB collections request selects its area.</summary>
public enum PbdbImportMode
{
    /// <summary>A country, optionally narrowed to a state or province.</summary>
    PoliticalRegion,

    /// <summary>An edge-inclusive latitude/longitude box.</summary>
    BoundingBox,

    /// <summary>The political region of a collection site.</summary>
    SiteLocation,

    /// <summary>The box around a point and radius.</summary>
    RadiusAroundLocation
}
