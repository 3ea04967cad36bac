/*
 * Holds one user-defined external search button, stored as JSON under fixed property names: a
 * display name, a URL, the search text, whether that text is encoded and whether the button is
 * enabled. New instances start with empty strings and both flags set to true.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalteMex.Taxonomy.Descriptions;

public sealed class ExternalTaxonSearchDefinition
{
    [JsonPropertyName("Name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("Url")]
    public string Url { get; set; } = string.Empty;

    [JsonPropertyName("SearchString")]
    public string SearchString { get; set; } = string.Empty;

    [JsonPropertyName("EncodeSearchText")]
    public bool EncodeSearchText { get; set; } = true;

    [JsonPropertyName("Enabled")]
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Makes an independent copy. Any null text property becomes an empty string in the copy, so
    /// the copy's strings are never null even when the source's are.
    /// </summary>
    public ExternalTaxonSearchDefinition Clone()
    {
        return new ExternalTaxonSearchDefinition
        {
            Name = Name ?? string.Empty,
            Url = Url ?? string.Empty,
            SearchString = SearchString ?? string.Empty,
            EncodeSearchText = EncodeSearchText,
            Enabled = Enabled
        };
    }
}
