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

/// <summary>The Google overview found for a taxon, with how the lookup went.</summary>
public sealed class AiOverviewResult
{
    public string TaxonName { get; init; } = string.Empty;
    public string SearchQuery { get; init; } = string.Empty;
    public string SearchUrl { get; init; } = string.Empty;
    public string? OverviewText { get; init; }
    public string? StatusMessage { get; init; }
    public bool BlockedOrUnexpected { get; init; }
    public bool RequiresUserVerification { get; init; }
    public DateTimeOffset RetrievedAtUtc { get; init; }
}

/// <summary>Counts of one description enrichment run (rows, not names).</summary>
public sealed class ImportSummary
{
    public int Candidates { get; init; }
    public int DescriptionsAdded { get; init; }
    public int ExistingDescriptionsPreserved { get; init; }
    public int NotFound { get; init; }
    public List<string> Warnings { get; init; } = new();
}

/// <summary>A value together with its normalized form, compared on the one and returned as the other.</summary>
internal readonly record struct NormalizedPair<TOriginal, TNormalized>(TOriginal Original, TNormalized Normalized);
