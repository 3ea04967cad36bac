/*
 * Plain data holders for an export: nullable records for occurrences, taxa and references;
 * required-member node and link types; and a report that gathers output paths, a taxonomy result
 * and counts. Every property is init-only, so values are fixed once an object initializer
 * finishes, and none of these types has any behaviour of its own.
 */
using System.Collections.Generic;
using CountryPresets;

namespace App.Dialogs;

/// <summary>
/// Every property is nullable, so a field that is not set stays null instead of becoming 0 or an
/// empty string.
/// </summary>
internal sealed class OccurrenceRecord
{
    public long? OccurrenceNo { get; init; }
    public long? CollectionNo { get; init; }
    public string? AcceptedName { get; init; }
    public string? AcceptedRank { get; init; }
    public string? IdentifiedName { get; init; }
    public string? IdentifiedRank { get; init; }
    public string? Phylum { get; init; }
    public string? ClassName { get; init; }
    public string? Order { get; init; }
    public string? Family { get; init; }
    public string? Genus { get; init; }
    public string? Species { get; init; }
    public string? MappingStatus { get; init; }
    public string? MappingNotes { get; init; }
    public string? EarlyInterval { get; init; }
    public string? LateInterval { get; init; }
    public double? MaxMa { get; init; }
    public double? MinMa { get; init; }
    public string? Country { get; init; }
    public string? State { get; init; }
    public double? Longitude { get; init; }
    public double? Latitude { get; init; }
    public long? ReferenceNo { get; init; }
    public string? ReferenceAuthor { get; init; }
    public string? ReferenceYear { get; init; }
    public string? ReferenceTitle { get; init; }
    public string? ReferencePublication { get; init; }
    public string? ReferenceFormatted { get; init; }
}

/// <summary>
/// The ReferenceNo here and the nested Reference's own ReferenceNo are set separately, and nothing
/// in this class keeps them equal.
/// </summary>
internal sealed class TaxonRecord
{
    public long? TaxonNo { get; init; }
    public string? TaxonName { get; init; }
    public string? Attribution { get; init; }
    public long? ReferenceNo { get; init; }
    public ReferenceRecord? Reference { get; init; }
}

internal sealed class ReferenceRecord
{
    public long? ReferenceNo { get; init; }
    public string? Author { get; init; }
    public string? Year { get; init; }
    public string? Title { get; init; }
    public string? Publication { get; init; }
    public string? Formatted { get; init; }
}
/// <summary>
/// Because all six members are required, an initializer that leaves any out fails to compile,
/// though empty strings are still accepted. Reference holds ExternalLink items, not
/// ReferenceRecord.
/// </summary>
internal sealed class TaxonNode2
{
    public required string Key { get; init; }
    public required string ParentKey { get; init; }
    public required string Name { get; init; }
    public required string Author { get; init; }
    public required List<ExternalLink> Reference { get; init; }
    public required string Description { get; init; }
}
/// <summary>
/// All four strings must be supplied when the object is created.
/// </summary>
internal sealed class ExternalLink
{
    public required string Type { get; init; }
    public required string Title { get; init; }
    public required string Url { get; init; }
    public required string Use { get; init; }
}
/// <summary>
/// The four paths, the URL and Result are required, while the counts are not, so an unset count
/// reads as 0.
/// </summary>
internal sealed class ExportReport
{
    public required string OutputFolder { get; init; }

    public required string SqlitePath { get; init; }

    public required string TreeReportPath { get; init; }

    public required string TextReportPath { get; init; }

    public required string PbdbUrl { get; init; }

    public required TaxonomyResult Result { get; init; }

    public int OccurrenceCount { get; init; }

    public int TaxaCount { get; init; }

    public int OtherTaxaCount { get; init; }

    public int EvidenceCount { get; init; }
}
