using System.Text.Json.Serialization;

namespace CalteMex.Entities;

/// <summary>One article or book reference: the citation and a note.</summary>
public sealed class ArticleOrBookReference
{
    [JsonPropertyName("source_info")]
    public string? SourceInfo { get; set; }

    [JsonPropertyName("note")]
    public string? Note { get; set; }
}

/// <summary>One website or local document reference: its address or path and a note.</summary>
public sealed class WebsiteOrLocalDocReference
{
    [JsonPropertyName("source_info")]
    public string? SourceInfo { get; set; }

    [JsonPropertyName("note")]
    public string? Note { get; set; }
}
