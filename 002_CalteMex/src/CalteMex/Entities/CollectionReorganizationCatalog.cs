/*
 * Serializable root of a reorganization catalog: a schema version defaulting to 1 and an
 * operations list that starts empty rather than null.
 */
using System.Text.Json.Serialization;

namespace CalteMex.Entities;

public sealed class CollectionReorganizationCatalog
{
    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; set; } = 1;

    [JsonPropertyName("operations")]
    public List<CollectionReorganization> Operations { get; set; } = new();
}
