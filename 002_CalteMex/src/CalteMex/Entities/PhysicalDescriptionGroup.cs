using System.Text.Json.Serialization;

namespace CalteMex.Entities;

/// <summary>
/// Physical Description section: physical description, assemblage description,
/// associated fossils and the two matrix description fieldsets.
/// </summary>
public sealed class PhysicalDescriptionGroup
{
    /// <summary>
    /// This uses the same key as the record's group, so the JSON nests physical_description inside
    /// physical_description.
    /// </summary>
    [JsonPropertyName("physical_description")]
    public PhysicalDescription PhysicalDescription { get; set; }

    [JsonPropertyName("assemblage_description")]
    public string? AssemblageDescription { get; set; }

    [JsonPropertyName("associated_fossils")]
    public string? AssociatedFossils { get; set; }

    /// <summary>
    /// There are no initialisers, so both fieldsets stay null until assigned or read.
    /// </summary>
    [JsonPropertyName("matrix_description_1")]
    public MatrixDescription1 MatrixDescription1 { get; set; }

    [JsonPropertyName("matrix_description_2")]
    public MatrixDescription2 MatrixDescription2 { get; set; }
}
