using CalteMex.Licensing;

namespace FreePreview;

/// <summary>How much of a record a shared or exported copy may show.</summary>
public enum ExportVisibility
{
    PublicSafe,
    InternalFull
}

/// <summary>The parts of a collection that a preview may read (combinable).</summary>
[Flags]
public enum CollectionDataArea
{
    None = 0,
    Specimens = 1,
    Taxonomy = 2,
    Exhibitions = 4,
    FieldSessions = 8,
    Locations = 16,
    Loans = 32,
    Reorganizations = 64,
    LocationAudits = 128,
    Inventory = 256,
    DataQuality = 512
}

/// <summary>
/// What the read-only FREE preview of a paid feature shows: the collection areas it samples and
/// the keywords that pick the record details to list.
/// </summary>
public sealed record FreeFeaturePreviewDefinition(
    CalteMexFeature Feature,
    CollectionDataArea SourceAreas,
    IReadOnlyList<string> Keywords);
