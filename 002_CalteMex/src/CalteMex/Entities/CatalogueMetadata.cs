using System.Text.Json.Serialization;
using WinFormsMdiPrototype;

namespace CalteMex.Entities;

/// <summary>Who catalogued the record, where and when, and who changed it last. Dates are stored as text.</summary>
public sealed class CatalogueMetadata
{
    [JsonPropertyName("catalogued_by")]
    public DropdownValue2? CataloguedBy { get; set; }

    [JsonPropertyName("cataloguing_institution")]
    public DropdownValue2? Cataloguing_Institution { get; set; }

    [JsonPropertyName("catalogue_version")]
    public DropdownValue2? CatalogueVersion { get; set; }

    [JsonPropertyName("cataloguing_date")]
    public string? CataloguingDate { get; set; }

    [JsonPropertyName("last_modified_by")]
    public DropdownValue2? LastModifiedBy { get; set; }

    [JsonPropertyName("last_modified_date")]
    public string? LastModifiedDate { get; set; }

    [JsonPropertyName("note")]
    public string? Note { get; set; }
}
