/*
 * Data shapes passed between the taxonomy builder and its callers: the combined result, one
 * resolved backbone rank, one tree node, and one preserved non-backbone taxon.
 */
using System.Collections.Generic;
using App.Dialogs;

namespace CountryPresets
{
    internal sealed class TaxonomyResult
    {
        /// <summary>
        /// Nodes come from TaxonomyBuilder, ordered by backbone rank and then by name.
        /// </summary>
        public required List<TaxonNode> Taxa { get; init; }
        public required List<OtherTaxon> OtherTaxa { get; init; }
        public required List<OccurrenceRecord> Evidence { get; init; }
    }

    internal sealed class ResolvedRank
    {
        public required string Rank { get; init; }
        /// <summary>
        /// The builder never creates a ResolvedRank with a blank name, but IsRankEmpty also treats
        /// a blank name as empty.
        /// </summary>
        public required string Name { get; init; }
        public long? PbdbNo { get; init; }
        public required string Source { get; init; }
        public required string ConfidenceLevel { get; init; }
        public string? Notes { get; init; }
        public string MappingStatus { get; init; } = "PBDB direct rank";
    }
}

namespace App.Dialogs
{
    internal sealed class TaxonNode
    {
        public required string Key { get; init; }
        public required string Rank { get; init; }
        public required string Name { get; init; }
        /// <summary>
        /// Settable so that a node first seen without a parent can adopt one later; children point
        /// to their parent's Key.
        /// </summary>
        public string? ParentKey { get; set; }
        public long? PbdbNo { get; init; }
        public required string Source { get; init; }
        public required string ConfidenceLevel { get; init; }
        public string MappingStatus { get; init; } = "PBDB direct rank";
        public bool IsSynthetic { get; init; }
        public string? Notes { get; init; }
        /// <summary>
        /// Incremented only for real nodes, so synthetic placeholders stay at zero.
        /// </summary>
        public int OccurrenceCount { get; set; }

        /// <summary>
        /// Reference numbers are deduplicated by the set, and supporting references by the
        /// builder's duplicate check.
        /// </summary>
        public HashSet<long> ReferenceNumbers { get; } = new();
        public List<ReferenceRecord> SupportingReferences { get; } = new();

        /// <summary>
        /// This field and the ones below it are never set by TaxonomyBuilder.
        /// </summary>
        public string? Author { get; set; }
        public string? PbdbTaxonPageUrl { get; set; }
        public string? PbdbTaxonDataUrl { get; set; }
        public string? PbdbTaxonReferencesUrl { get; set; }
        public string? GoogleEntityName { get; set; }
        public string? GoogleShortDescription { get; set; }
        public string? GoogleDescription { get; set; }
        public string? WikipediaUrl { get; set; }
        public double? GoogleKnowledgeGraphScore { get; set; }
    }

    internal sealed class OtherTaxon
    {
        public required string Name { get; init; }
        public required string Rank { get; init; }
        public required string Source { get; init; }
        public string MappingStatus { get; init; } = "Preserved non-basic rank";
        public long? OccurrenceNo { get; init; }
        public long? CollectionNo { get; init; }
        public string? Notes { get; init; }
    }
}
