/*
 * Kinds of taxonomic assignment, written to JSON as member names rather than numbers.
 */
using System.Text.Json.Serialization;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum TaxonomicAssignmentType
{
    FormalRank,

    Clade,

    InformalGroup,

    Unranked
}
