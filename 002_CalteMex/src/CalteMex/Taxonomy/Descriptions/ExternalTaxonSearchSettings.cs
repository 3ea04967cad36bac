/*
 * Wraps the list of external search definitions for JSON storage and supplies a default list of
 * one enabled button. Its URL contains a "[search]" token and its search text a "[taxon]" token.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalteMex.Taxonomy.Descriptions;

/// <summary>
/// Container for user-maintained search buttons.
/// </summary>
public sealed class ExternalTaxonSearchSettings
{
    /// <summary>
    /// The initializer fills the default list when the property is absent from the JSON. A
    /// "Searches" value that is present replaces it through the setter.
    /// </summary>
    [JsonPropertyName("Searches")]
    public List<ExternalTaxonSearchDefinition> Searches { get; set; } =
        CreateDefaultSearches();

    public static ExternalTaxonSearchSettings CreateDefault()
    {
        return new ExternalTaxonSearchSettings
        {
            Searches = CreateDefaultSearches()
        };
    }

    /// <summary>
    /// Builds a new list and new definition objects on every call, so changing one settings
    /// instance never changes another.
    /// </summary>
    public static List<ExternalTaxonSearchDefinition> CreateDefaultSearches()
    {
        return
        [
            new ExternalTaxonSearchDefinition
            {
                Name = "Open Google Search",
                Url = "https://www.google.com/search?q=[search]",
                SearchString = "[taxon] is a general-level taxon imported from PBDB. How can we recognize it?",
                EncodeSearchText = true,
                Enabled = true
            }
        ];
    }
}
