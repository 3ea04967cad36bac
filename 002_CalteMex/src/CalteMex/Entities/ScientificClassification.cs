/*
 * Models a specimen's taxonomic classification for JSON storage. Each of the seven fixed ranks,
 * from kingdom to species, has a name and its own nullable certainty. Ranks outside that ladder
 * are kept as a list of TaxonomicAssignment entries. Each entry renders its own display line and
 * can be copied for editing.
 */
using System.Text.Json.Serialization;

namespace CalteMex.Entities;

/// <summary>
/// The seven fixed ranks each pair a name with an optional integer certainty; no range is enforced
/// here.
/// </summary>
public sealed class ScientificClassification
{
    [JsonPropertyName("kingdom")] public string? Kingdom { get; set; }
    [JsonPropertyName("kingdom_certainty")] public int? KingdomCertainty { get; set; }
    [JsonPropertyName("phylum")] public string? Phylum { get; set; }
    [JsonPropertyName("phylum_certainty")] public int? PhylumCertainty { get; set; }
    [JsonPropertyName("class")] public string? Class { get; set; }
    [JsonPropertyName("class_certainty")] public int? ClassCertainty { get; set; }
    [JsonPropertyName("order")] public string? Order { get; set; }
    [JsonPropertyName("order_certainty")] public int? OrderCertainty { get; set; }
    [JsonPropertyName("family")] public string? Family { get; set; }
    [JsonPropertyName("family_certainty")] public int? FamilyCertainty { get; set; }
    [JsonPropertyName("genus")] public string? Genus { get; set; }
    [JsonPropertyName("genus_certainty")] public int? GenusCertainty { get; set; }
    [JsonPropertyName("species")] public string? Species { get; set; }
    [JsonPropertyName("species_certainty")] public int? SpeciesCertainty { get; set; }
    [JsonPropertyName("common_name")] public string? CommonName { get; set; }
    [JsonPropertyName("identified_by")] public string? IdentifiedBy { get; set; }
    [JsonPropertyName("certainty_level")] public string? CertaintyLevel { get; set; }
    /// <summary>
    /// Holds the ranks outside the fixed seven; it starts empty so entries can be added without a
    /// null check.
    /// </summary>
    [JsonPropertyName("additional_taxonomic_assignments")] public List<TaxonomicAssignment> AdditionalTaxonomicAssignments { get; set; } = new();
}

public sealed class TaxonomicAssignment
{
    [JsonPropertyName("taxon_key")] public string? TaxonKey { get; set; }
    /// <summary>
    /// These three default to empty strings rather than null, so DisplayText can concatenate them
    /// directly.
    /// </summary>
    [JsonPropertyName("rank_key")] public string RankKey { get; set; } = string.Empty;
    [JsonPropertyName("rank_label")] public string RankLabel { get; set; } = string.Empty;
    [JsonPropertyName("taxon_name")] public string TaxonName { get; set; } = string.Empty;
    [JsonPropertyName("assignment_type")] public TaxonomicAssignmentType AssignmentType { get; set; }
    [JsonPropertyName("certainty")] public int? Certainty { get; set; }
    [JsonPropertyName("sort_order")] public int SortOrder { get; set; }
    [JsonPropertyName("notes")] public string? Notes { get; set; }

    /// <summary>
    /// Excluded from JSON because it is rebuilt from the stored fields on every read.
    /// </summary>
    [JsonIgnore]
    public string DisplayText
    {
        get
        {
            // A blank RankLabel falls back to a label chosen from AssignmentType. For example,
            // RankLabel "", type Clade, TaxonName "Dinosauria" and Certainty 90 give "Clade:
            // Dinosauria (90%)".
            var rankText = string.IsNullOrWhiteSpace(RankLabel)
                ? AssignmentType switch
                {
                    TaxonomicAssignmentType.Clade => "Clade",
                    TaxonomicAssignmentType.InformalGroup => "Informal group",
                    TaxonomicAssignmentType.Unranked => "Unranked",
                    _ => "Additional rank"
                }
                : RankLabel.Trim();
            // The percentage suffix appears only when Certainty has a value; a null certainty
            // gives just "Rank: Name".
            return rankText + ": " + TaxonName + (Certainty.HasValue ? $" ({Certainty.Value}%)" : string.Empty);
        }
    }

    /// <summary>
    /// Copies each of the eight stored properties one by one, so a property added to the class must
    /// also be added here or clones will lose it.
    /// </summary>
    public TaxonomicAssignment Clone() => new()
    {
        RankKey = RankKey, RankLabel = RankLabel, TaxonKey = TaxonKey, TaxonName = TaxonName,
        AssignmentType = AssignmentType, Certainty = Certainty, SortOrder = SortOrder, Notes = Notes
    };
}

/// <summary>Metadata about the original data source.</summary>
public sealed class SourceInfo
{
    /// <summary>
    /// The JSON key "type" maps to SourceType.
    /// </summary>
    [JsonPropertyName("type")] public string? SourceType { get; set; }
    [JsonPropertyName("file_name")] public string? FileName { get; set; }
    [JsonPropertyName("primary_id")] public string? PrimaryId { get; set; }
}
