/*
 * Holds three optional text fields of a taxonomic identification, bound to snake_case JSON
 * property names.
 */
using System.Text.Json.Serialization;

namespace CalteMex.Entities;

public sealed class TaxonomicIdentification
{
    [JsonPropertyName("text")]
    public string? Text { get; set; }

    [JsonPropertyName("attribution_supported_by")]
    public string? AttributionSupportedBy { get; set; }

    [JsonPropertyName("species_level_requires")]
    public string? SpeciesLevelRequires { get; set; }
}
