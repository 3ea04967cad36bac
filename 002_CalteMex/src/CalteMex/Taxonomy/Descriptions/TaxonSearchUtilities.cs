using System.Diagnostics;

namespace CalteMex.Taxonomy.Descriptions;

/// <summary>
/// The configurable web searches for a taxon: [taxon] in a search's text takes the taxon name,
/// and [search] in its URL takes that text (URL-encoded when the search asks for it).
/// </summary>
public static class TaxonSearchUtilities
{
    private const string TaxonPlaceholder = "[taxon]";
    private const string SearchPlaceholder = "[search]";

    /// <summary>
    /// Repairs the list in place: null entries and entries without a URL go, text is trimmed and
    /// a search without a name is named after its site.
    /// </summary>
    public static void NormalizeSearches(ExternalTaxonSearchSettings? settings)
    {
        if (settings == null)
            return;

        settings.Searches ??= new List<ExternalTaxonSearchDefinition>();
        settings.Searches.RemoveAll(search => search == null || string.IsNullOrWhiteSpace(search.Url));
        foreach (var search in settings.Searches)
        {
            search.Url = search.Url.Trim();
            search.SearchString = (search.SearchString ?? string.Empty).Trim();
            search.Name = string.IsNullOrWhiteSpace(search.Name)
                ? (Uri.TryCreate(search.Url.Replace(SearchPlaceholder, "x"), UriKind.Absolute, out Uri? uri) ? uri.Host : "Web search")
                : search.Name.Trim();
        }
    }

    /// <summary>
    /// The enabled searches, in their configured order. Settings without a search list give the
    /// default searches.
    /// </summary>
    public static IReadOnlyList<ExternalTaxonSearchDefinition> GetExternalSearches(AppSettings settings)
    {
        var searches = settings?.ExternalTaxonSearches?.Searches ?? ExternalTaxonSearchSettings.CreateDefaultSearches();
        return searches
            .Where(search => search != null && search.Enabled && !string.IsNullOrWhiteSpace(search.Url))
            .ToList();
    }

    /// <summary>
    /// The address a search opens for a taxon. Without a [search] placeholder the text is appended
    /// to the URL.
    /// </summary>
    private static string BuildSearchUrl(ExternalTaxonSearchDefinition search, string taxonName)
    {
        if (search == null) throw new ArgumentNullException(nameof(search));
        string taxon = (taxonName ?? string.Empty).Trim();
        string text = string.IsNullOrWhiteSpace(search.SearchString)
            ? taxon
            : search.SearchString.Replace(TaxonPlaceholder, taxon, StringComparison.OrdinalIgnoreCase).Trim();
        if (search.EncodeSearchText)
            text = Uri.EscapeDataString(text);

        string url = (search.Url ?? string.Empty).Trim();
        return url.IndexOf(SearchPlaceholder, StringComparison.OrdinalIgnoreCase) >= 0
            ? url.Replace(SearchPlaceholder, text, StringComparison.OrdinalIgnoreCase)
            : url + text;
    }

    /// <summary>
    /// Opens the search in the default browser. Only http and https addresses are opened.
    /// </summary>
    public static void OpenSearch(ExternalTaxonSearchDefinition search, string taxonName)
    {
        string url = BuildSearchUrl(search, taxonName);
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new InvalidOperationException("The search address must be an http:// or https:// URL: " + url);

        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }
}
