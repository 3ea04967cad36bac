/*
 * Versioned JSON container of file locations. Clone copies every location through its own Clone,
 * so edits to the copy never reach the original entries.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace CalteMex.Collections;

public sealed class CollectionFileLocationRegistry
{
    [JsonPropertyName("version")]
    public int Version { get; set; } = 1;

    [JsonPropertyName("locations")]
    public List<CollectionFileLocation> Locations { get; set; } = [];

    public CollectionFileLocationRegistry Clone()
    {
        return new CollectionFileLocationRegistry
        {
            Version = Version,
            Locations = Locations?.Select(location => location.Clone()).ToList() ?? []
        };
    }
}
