/*
 * Holds the JSON-serialized state of a Macrostrat map selection: the map URL and zoom, which
 * overlay layers are shown, and preview or thumbnail references. A new instance starts at zoom 8
 * with the geology, fossils and columns layers all on, and its provider set to "Macrostrat".
 */
using System.Text.Json.Serialization;

namespace CalteMex.Entities;

public sealed class MacrostratMapState
{
    [JsonPropertyName("has_selection")]
    public bool HasSelection { get; set; }

    [JsonPropertyName("map_url")]
    public string? MapUrl { get; set; }

    [JsonPropertyName("zoom")]
    public double Zoom { get; set; } = 8;

    [JsonPropertyName("show_geology")]
    public bool ShowGeology { get; set; } = true;

    [JsonPropertyName("show_fossils")]
    public bool ShowFossils { get; set; } = true;

    [JsonPropertyName("show_columns")]
    public bool ShowColumns { get; set; } = true;

    [JsonPropertyName("preview_image")]
    public string? PreviewImage { get; set; }

    [JsonPropertyName("thumbnail_file")]
    public string? ThumbnailFile { get; set; }

    [JsonPropertyName("retrieved_utc")]
    public DateTime? RetrievedUtc { get; set; }

    [JsonPropertyName("provider")]
    public string Provider { get; set; } = "Macrostrat";

    [JsonPropertyName("attribution")]
    public string? Attribution { get; set; }
}
