/*
 * Queries the Google Knowledge Graph Search API for a taxon name and turns the best-ranked of up
 * to five returned entities into a WebLookupResult. LookupAsync makes one request with the escaped
 * name and key, deserializes the reply into the KnowledgeGraphResponse, SearchResultItem,
 * EntityResult and DetailedDescriptionBody classes, ranks the items and keeps a link only if it
 * points to Wikipedia. LookupManyAsync calls LookupAsync once per distinct name, one after
 * another, turning exceptions into error entries and pausing between calls. The HttpClient and key
 * given to the constructor are shared by every request.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CountryPresets
{
 
    internal sealed class TaxonEnricher
    {
        private readonly HttpClient _httpClient;
        private readonly string _apiKey;

        /// <summary>
        /// Rejects a null client and a blank key up front, so every later request has both.
        /// </summary>
        public TaxonEnricher(HttpClient httpClient, string apiKey)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _apiKey = !string.IsNullOrWhiteSpace(apiKey)
                ? apiKey
                : throw new ArgumentException("Google API key is required.", nameof(apiKey));
        }

               public async Task<WebLookupResult?> LookupAsync(string taxonName, CancellationToken cancellationToken = default)
                {
                        // A blank name returns null without a request; LookupManyAsync filters out
                        // blank names before calling, so null reaches only direct callers.
                        if (string.IsNullOrWhiteSpace(taxonName))
                        {
                                return null;
                        }

                        // Both the query and the key are escaped, so spaces or ampersands in a
                        // name cannot break the query string; limit=5 caps the candidates ranked
                        // below.
                        var url = $"https://kgsearch.googleapis.com/v1/entities:search?query={Uri.EscapeDataString(taxonName)}&key={Uri.EscapeDataString(_apiKey)}&limit=5&indent=false";

                        using var response = await _httpClient.GetAsync(url, cancellationToken);
                        // A non-success status throws here; LookupManyAsync records that as an
                        // error entry, but direct callers receive the exception.
                        response.EnsureSuccessStatusCode();

                        using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
                        var payload = await JsonSerializer.DeserializeAsync<KnowledgeGraphResponse?>(stream, JsonOptions, cancellationToken);

                        // Items whose name passes IsNameMatch come first, then higher resultScore,
                        // with a missing score counted as 0. For "Octopus", an item "Octopus
                        // vulgaris" scored 50 beats "Squid" scored 900. The sort is stable, so
                        // ties keep the API's order.
                        var bestMatch = (payload?.ItemListElement ?? [])
                                .Where(item => item.Result != null)
                                .OrderByDescending(item => IsNameMatch(taxonName, item.Result!.Name) ? 1 : 0)
                                .ThenByDescending(item => item.ResultScore ?? 0)
                                .FirstOrDefault();

                        // An empty or missing list, or items without a result, yields an entry
                        // carrying only the requested name.
                        if (bestMatch?.Result == null)
                        {
                                return new WebLookupResult
                                {
                                        Taxon = taxonName
                                };
                        }

                        var entity = bestMatch.Result;
                        // Description comes from the detailed article body, and the URL is kept
                        // only when it contains wikipedia.org.
                        return new WebLookupResult
                        {
                                Taxon = taxonName,
                                GoogleEntityName = entity.Name,
                                GoogleShortDescription = entity.Description,
                                Description = entity.DetailedDescription?.ArticleBody,
                                WikipediaUrl = NormalizeUrl(entity.DetailedDescription?.Url),
                                ResultScore = bestMatch.ResultScore
                        };
                }

        
        /// <summary>
        /// Skips blank names and drops case-insensitive duplicates, keeping the first spelling, so
        /// "Mollusca" and "mollusca" cause one request. Results follow the input order.
        /// </summary>
        public async Task<List<WebLookupResult>> LookupManyAsync(
                IEnumerable<string> taxonNames,
                int delayMsBetweenCalls = 250,
                IProgress<string>? progress = null,
                CancellationToken cancellationToken = default)
        {
            var results = new List<WebLookupResult>();

            foreach (var taxonName in taxonNames
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Any exception from a lookup is caught here, including a cancellation raised
                // during the request. The delay below sits outside the try, so a cancellation that
                // happens there propagates and ends the loop.
                try
                {
                    var result = await LookupAsync(taxonName, cancellationToken);
                    results.Add(result ?? new WebLookupResult
                    {
                        Taxon = taxonName
                    });

                    if (result?.Found == true)
                    {
                        progress?.Report($"Google Knowledge Graph found description/link for: {taxonName}");
                    }
                }
                catch (Exception ex)
                {
                    results.Add(new WebLookupResult
                    {
                        Taxon = taxonName,
                        Description = "ERROR: " + ex.Message
                    });

                    progress?.Report($"Google Knowledge Graph warning for {taxonName}: {ex.Message}");
                }

                // The pause follows every name, including the last and any that failed; zero or a
                // negative value skips it.
                if (delayMsBetweenCalls > 0)
                {
                    await Task.Delay(delayMsBetweenCalls, cancellationToken);
                }
            }

            return results;
        }

        /// <summary>
        /// Matches when the normalized names are equal or either contains the other, so "sea-star"
        /// matches "Sea star" and "Octopus" matches "Octopus vulgaris".
        /// </summary>
        private static bool IsNameMatch(string requestedName, string? googleName)
        {
            if (string.IsNullOrWhiteSpace(googleName))
            {
                return false;
            }

            var normalizedRequested = NormalizeName(requestedName);
            var normalizedGoogle = NormalizeName(googleName);

            return normalizedRequested == normalizedGoogle
                || normalizedGoogle.Contains(normalizedRequested, StringComparison.Ordinal)
                || normalizedRequested.Contains(normalizedGoogle, StringComparison.Ordinal);
        }

        /// <summary>
        /// Trims, lowercases with invariant rules, and turns underscores and hyphens into spaces
        /// before names are compared.
        /// </summary>
        private static string NormalizeName(string value)
        {
            return value
                .Trim()
                .ToLowerInvariant()
                .Replace("_", " ", StringComparison.Ordinal)
                .Replace("-", " ", StringComparison.Ordinal);
        }

        /// <summary>
        /// The check looks for wikipedia.org anywhere in the string, ignoring case, and does not
        /// parse the URL.
        /// </summary>
        private static string? NormalizeUrl(string? rawUrl)
        {
            if (string.IsNullOrWhiteSpace(rawUrl))
            {
                return null;
            }

            return rawUrl.Contains("wikipedia.org", StringComparison.OrdinalIgnoreCase)
                ? rawUrl
                : null;
        }

        /// <summary>
        /// Case-insensitive matching applies alongside the JsonPropertyName attributes on the
        /// response classes.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };
    }

    /// <summary>
    /// These classes mirror the response JSON. License is read but not used by the mapping above.
    /// </summary>
    internal sealed class KnowledgeGraphResponse
    {
        [JsonPropertyName("itemListElement")]
        public List<SearchResultItem>? ItemListElement { get; set; }
    }

    internal sealed class SearchResultItem
    {
        [JsonPropertyName("result")]
        public EntityResult? Result { get; set; }

        [JsonPropertyName("resultScore")]
        public double? ResultScore { get; set; }
    }

    internal sealed class EntityResult
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("description")]
        public string? Description { get; set; }

        [JsonPropertyName("detailedDescription")]
        public DetailedDescriptionBody? DetailedDescription { get; set; }
    }

    internal sealed class DetailedDescriptionBody
    {
        [JsonPropertyName("articleBody")]
        public string? ArticleBody { get; set; }

        [JsonPropertyName("url")]
        public string? Url { get; set; }

        [JsonPropertyName("license")]
        public string? License { get; set; }
    }
}
