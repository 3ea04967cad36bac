/*
 * Holds the administration and value sections of a record: acquisition, cataloguing and three
 * value assessments. Each section is a separate nullable object mapped to a snake_case JSON key
 * through System.Text.Json attributes.
 */
using System.Text.Json.Serialization;

namespace CalteMex.Entities;

/// <summary>Administration &amp; Value: acquisition, cataloguing and the value assessments.</summary>
public sealed class AdministrationAndValue
{
    /// <summary>
    /// A record whose JSON lacks one of these keys deserializes with that property left null, so
    /// readers check each section before reading its fields.
    /// </summary>
    [JsonPropertyName("acquisition")]
    public AdministrationDetails? Acquisition { get; set; }

    [JsonPropertyName("catalogue_metadata")]
    public CatalogueMetadata? CatalogueMetadata { get; set; }

    [JsonPropertyName("estimated_monetary_value")]
    public EstimatedMonetaryValue? EstimatedMonetaryValue { get; set; }

    [JsonPropertyName("museum_exhibition_value")]
    public MuseumExibitionValue? MuseumExhibitionValue { get; set; }

    [JsonPropertyName("scientific_value")]
    public ScientificValue? ScientificValue { get; set; }
}
