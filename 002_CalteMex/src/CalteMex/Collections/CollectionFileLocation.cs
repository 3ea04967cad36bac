/*
 * JSON model of one named file location, with the earlier paths it had. Clone returns a copy whose
 * list can be changed without touching the original.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace CalteMex.Collections;

public sealed class CollectionFileLocation
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; } = Guid.NewGuid();

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("path")]
    public string Path { get; set; } = string.Empty;

    [JsonPropertyName("type")]
    public string Type { get; set; } = "Files";

    [JsonPropertyName("previous_paths")]
    public List<string> PreviousPaths { get; set; } = [];

    [JsonIgnore]
    public string DisplayName
    {
        get
        {
            return string.IsNullOrWhiteSpace(Name) ? "Unnamed location" : Name.Trim();
        }
    }

    public CollectionFileLocation Clone()
    {
        return new CollectionFileLocation
        {
            Id = Id,
            Name = Name,
            Path = Path,
            Type = Type,
            PreviousPaths = PreviousPaths?.ToList() ?? []
        };
    }
}
