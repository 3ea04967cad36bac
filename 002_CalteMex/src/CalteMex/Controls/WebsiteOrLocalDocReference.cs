using System.Text.Json.Serialization;

namespace CalteMex.Entities;

/// <summary>
/// References / Website or local document: a URL or a document path, and a note about it.
/// </summary>
public class WebsiteOrLocalDocReference
{
    [JsonPropertyName("source_info")]
    public string? SourceInfo { get; set; }

    [JsonPropertyName("note")]
    public string? Note { get; set; }
}
