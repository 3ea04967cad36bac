/*
 * Groups a record's taxonomy into three nullable sections: the classification, the current
 * identification and its history. Each is serialized under its own snake_case JSON key.
 */
using System.Text.Json.Serialization;

namespace CalteMex.Entities;

/// <summary>Taxonomy &amp; Identification: classification, identification and its history.</summary>
public sealed class TaxonomyAndIdentification
{
    [JsonPropertyName("scientific_classification")]
    public ScientificClassification? ScientificClassification { get; set; }

    [JsonPropertyName("taxonomic_identification")]
    public TaxonomicIdentification? TaxonomicIdentification { get; set; }

    [JsonPropertyName("identification_history")]
    public IdentificationHistory? IdentificationHistory { get; set; }
}
