using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace CalteMex.Taxonomy.Descriptions;

/// <summary>
/// The configured external web searches for a taxon: [taxon] in a search string stands for the
/// taxon's name, and [search] in the URL for the generated search text.
/// </summary>
public static class TaxonSearchUtilities
{
    /// <summary>
    /// Drops null entries and entries with no name or URL, and turns null text into empty text, so
    /// the list is safe to bind and to clone.
    /// </summary>
    public static void NormalizeSearches(ExternalTaxonSearchSettings settings)
    {
        if (settings == null)
            return;

        settings.Searches = (settings.Searches ?? new List<ExternalTaxonSearchDefinition>())
            .Where(search => search != null && !string.IsNullOrWhiteSpace(search.Name) && !string.IsNullOrWhiteSpace(search.Url))
            .Select(search => search.Clone())
            .ToList();
    }

    /// <summary>The enabled searches of the settings, in their order.</summary>
    public static IReadOnlyList<ExternalTaxonSearchDefinition> GetExternalSearches(AppSettings settings)
    {
        var searches = settings?.ExternalTaxonSearches?.Searches ?? new List<ExternalTaxonSearchDefinition>();
        return searches
            .Where(search => search != null && search.Enabled && !string.IsNullOrWhiteSpace(search.Url))
            .ToList();
    }

    /// <summary>
    /// Opens the search for the taxon in the default browser; the search text is URL-encoded when
    /// the search says so.
    /// </summary>
    public static void OpenSearch(ExternalTaxonSearchDefinition search, string taxonName)
    {
        if (search == null) throw new ArgumentNullException(nameof(search));

        string searchText = (search.SearchString ?? string.Empty).Replace("[taxon]", taxonName ?? string.Empty, StringComparison.OrdinalIgnoreCase).Trim();
        if (search.EncodeSearchText)
            searchText = Uri.EscapeDataString(searchText);

        string url = (search.Url ?? string.Empty).Replace("[search]", searchText, StringComparison.OrdinalIgnoreCase);
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
}
