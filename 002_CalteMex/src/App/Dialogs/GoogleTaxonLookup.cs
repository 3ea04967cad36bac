using System.Text.Json;
using System.Text.RegularExpressions;
using CountryPresets;

namespace App.Dialogs;

/// <summary>
/// Looks a taxon name up on the web: the Wikipedia page summary (description and link), or a
/// Google results page, whose overview is read when Google serves one and otherwise reported as
/// blocked or unexpected. A failed lookup gives a result whose Description starts with "ERROR:".
/// </summary>
internal sealed class GoogleTaxonLookup
{
    private const string WikipediaSummaryRoot = "https://en.wikipedia.org/api/rest_v1/page/summary/";

    private readonly HttpClient _httpClient;

    public GoogleTaxonLookup(HttpClient httpClient)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    }

    public async Task<WebLookupResult> LookupTaxonAsync(string taxonName, TaxonInfoSourceKind source, CancellationToken cancellationToken)
    {
        string name = (taxonName ?? string.Empty).Trim();
        try
        {
            return source switch
            {
                TaxonInfoSourceKind.Wikipedia => await LookupWikipediaAsync(name, cancellationToken).ConfigureAwait(false),
                TaxonInfoSourceKind.GoogleHtml => await LookupGoogleHtmlAsync(name, name, cancellationToken).ConfigureAwait(false),
                TaxonInfoSourceKind.GoogleKnowledgeGraph => new WebLookupResult
                {
                    Taxon = name,
                    Description = "ERROR: No Google Knowledge Graph API key is configured for this lookup."
                },
                _ => new WebLookupResult { Taxon = name }
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException || ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return new WebLookupResult { Taxon = name, Description = "ERROR: " + ex.Message };
        }
    }

    public Task<WebLookupResult> LookupTaxonGoogleOnlyAsync(string taxonName, string query, CancellationToken cancellationToken) =>
        LookupGoogleSafelyAsync(taxonName, query, cancellationToken);

    /// <summary>A lookup the user asked for, with the user's own search text.</summary>
    public Task<WebLookupResult> LookupTaxonInteractiveAsync(string taxonName, string query, CancellationToken cancellationToken) =>
        LookupGoogleSafelyAsync(taxonName, query, cancellationToken);

    /// <summary>
    /// Looks each name up in turn, pausing <paramref name="delayMs"/> between lookups and
    /// <paramref name="longDelayMs"/> after every <paramref name="longDelayEveryHtmlPages"/> Google pages.
    /// </summary>
    public async Task<List<WebLookupResult>> LookupTaxaBatchAsync(
        IEnumerable<string> taxonNames,
        TaxonInfoSourceKind source,
        int delayMs,
        int longDelayMs,
        int longDelayEveryHtmlPages,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        var results = new List<WebLookupResult>();
        List<string> names = taxonNames.Where(name => !string.IsNullOrWhiteSpace(name)).ToList();
        int htmlPages = 0;
        for (int i = 0; i < names.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (i > 0 && delayMs > 0)
                await Task.Delay(delayMs, cancellationToken).ConfigureAwait(false);

            WebLookupResult result = await LookupTaxonAsync(names[i], source, cancellationToken).ConfigureAwait(false);
            results.Add(result);
            progress?.Report($"{source} lookup {i + 1}/{names.Count}: {names[i]}{(result.Found ? string.Empty : " (not found)")}");

            if (source == TaxonInfoSourceKind.GoogleHtml && longDelayEveryHtmlPages > 0 && ++htmlPages % longDelayEveryHtmlPages == 0 && longDelayMs > 0)
                await Task.Delay(longDelayMs, cancellationToken).ConfigureAwait(false);
        }

        return results;
    }

    private async Task<WebLookupResult> LookupWikipediaAsync(string name, CancellationToken cancellationToken)
    {
        string title = Uri.EscapeDataString(name.Replace(' ', '_'));
        using HttpResponseMessage response = await _httpClient.GetAsync(WikipediaSummaryRoot + title, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return new WebLookupResult { Taxon = name };
        if (!response.IsSuccessStatusCode)
            return new WebLookupResult { Taxon = name, Description = $"ERROR: Wikipedia answered {(int)response.StatusCode} {response.ReasonPhrase}." };

        using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        JsonElement root = document.RootElement;
        // A disambiguation page describes no taxon.
        if (root.TryGetProperty("type", out JsonElement type) && type.GetString() == "disambiguation")
            return new WebLookupResult { Taxon = name };

        string? url = root.TryGetProperty("content_urls", out JsonElement urls) &&
                      urls.TryGetProperty("desktop", out JsonElement desktop) &&
                      desktop.TryGetProperty("page", out JsonElement page)
            ? page.GetString()
            : null;
        return new WebLookupResult
        {
            Taxon = name,
            GoogleEntityName = root.TryGetProperty("title", out JsonElement entity) ? entity.GetString() : null,
            GoogleShortDescription = root.TryGetProperty("description", out JsonElement shortDescription) ? shortDescription.GetString() : null,
            Description = root.TryGetProperty("extract", out JsonElement extract) ? extract.GetString() : null,
            WikipediaUrl = url
        };
    }

    private async Task<WebLookupResult> LookupGoogleSafelyAsync(string taxonName, string query, CancellationToken cancellationToken)
    {
        string name = (taxonName ?? string.Empty).Trim();
        try
        {
            return await LookupGoogleHtmlAsync(name, query, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return new WebLookupResult
            {
                Taxon = name,
                GoogleHtmlStatusMessage = "Google could not be reached: " + ex.Message,
                GoogleHtmlBlockedOrUnexpected = true
            };
        }
    }

    private async Task<WebLookupResult> LookupGoogleHtmlAsync(string name, string query, CancellationToken cancellationToken)
    {
        string url = "https://www.google.com/search?q=" + Uri.EscapeDataString(query ?? name) + "&hl=en";
        using HttpResponseMessage response = await _httpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);
        string html = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        bool verification = response.RequestMessage?.RequestUri?.AbsolutePath.StartsWith("/sorry", StringComparison.OrdinalIgnoreCase) == true ||
                            html.IndexOf("unusual traffic", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            html.IndexOf("recaptcha", StringComparison.OrdinalIgnoreCase) >= 0;
        if (!response.IsSuccessStatusCode || verification)
        {
            return new WebLookupResult
            {
                Taxon = name,
                GoogleHtmlBlockedOrUnexpected = true,
                GoogleUserVerificationRequired = verification,
                GoogleHtmlStatusMessage = verification
                    ? "Google asked for a human verification. Open the search in a browser instead."
                    : $"Google answered {(int)response.StatusCode} {response.ReasonPhrase}."
            };
        }

        // The overview block is marked with data-attrid="description" or a "kno-rdesc" wrapper.
        Match match = Regex.Match(html,
            "(?:data-attrid=\"description\"|class=\"kno-rdesc[^\"]*\")[^>]*>(?<body>.*?)</div>",
            RegexOptions.Singleline | RegexOptions.IgnoreCase, TimeSpan.FromSeconds(2));
        string? overview = match.Success
            ? System.Net.WebUtility.HtmlDecode(Regex.Replace(match.Groups["body"].Value, "<[^>]+>", " ")).Trim()
            : null;
        overview = string.IsNullOrWhiteSpace(overview) ? null : Regex.Replace(overview!, "\\s+", " ");
        return new WebLookupResult
        {
            Taxon = name,
            GoogleAiOverviewDescription = overview,
            GoogleHtmlBlockedOrUnexpected = overview == null,
            GoogleHtmlStatusMessage = overview == null
                ? "Google returned a results page without an overview that CalteMex can read."
                : "Overview read from the Google results page."
        };
    }
}
