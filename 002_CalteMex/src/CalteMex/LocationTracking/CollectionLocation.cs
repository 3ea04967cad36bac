using System.Text.Json.Serialization;

namespace CalteMex.Entities;

/// <summary>
/// One node of the collection's storage hierarchy (room, cabinet, drawer ...) or an external
/// custodian. The catalogue is saved by CollectionLocationStore.
/// </summary>
public sealed class CollectionLocation
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("code")]
    public string Code { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>One of <c>CollectionLocationTypes.All</c>.</summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = "Other";

    /// <summary>"Internal" or "External".</summary>
    [JsonPropertyName("scope")]
    public string Scope { get; set; } = "Internal";

    [JsonPropertyName("parent_id")]
    public Guid? ParentId { get; set; }

    [JsonPropertyName("movable")]
    public bool Movable { get; set; }

    [JsonPropertyName("active")]
    public bool Active { get; set; } = true;

    [JsonPropertyName("sort_order")]
    public int SortOrder { get; set; }

    [JsonPropertyName("note")]
    public string? Note { get; set; }
}

public sealed class CollectionLocationCatalog
{
    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; set; } = 1;

    [JsonPropertyName("locations")]
    public List<CollectionLocation> Locations { get; set; } = new();
}
