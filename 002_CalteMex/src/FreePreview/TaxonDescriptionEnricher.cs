/*
 * Fills taxonomy descriptions from web lookups in two ways: it fetches a Google overview for one
 * taxon without touching any profile, and it fills placeholder descriptions in a saved taxonomy
 * profile with Wikipedia text. The bulk path loads the profile into a TaxonomyStore and keeps only
 * rows that have a name and an integer PBDB id. It groups the placeholder rows by trimmed name,
 * ignoring case, and looks up each name once, running at most four lookups at a time. Counters are
 * shared under a lock, and the file is written back only when at least one row changed.
 */
using System.Net.Http;
using System.Text.Json;
using App.Dialogs;
using CountryPresets;
using CalteMex.UI;

namespace FreePreview;

internal sealed class TaxonDescriptionEnricher
{
    /// <summary>
    /// Keys in each row's ExtraJsonFields; the PBDB id is only read, while the three description
    /// keys are written after a successful Wikipedia lookup.
    /// </summary>
    private const string PbdbTaxonIdField = "PbdbTaxonId";
    private const string DescriptionSourceField = "DescriptionSource";
    private const string DescriptionSourceUrlField = "DescriptionSourceUrl";
    private const string DescriptionRetrievedUtcField = "DescriptionRetrievedUtc";

    /// <summary>
    /// Looks up a Google overview for the supplied taxon. The profile is not changed.
    /// </summary>
    public async Task<AiOverviewResult> FetchOverviewForRankAsync(
        string taxonName,
        string? rank = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(taxonName)) throw new ArgumentException("A taxon name is required.", nameof(taxonName));
        string trimmedTaxonName = taxonName.Trim();
        // The query is the placeholder sentence, so for "Trilobita" it is "Trilobita is a
        // general-level taxon imported from PBDB. How can we recognize it?" whatever rank is
        // passed.
        string query = BuildPlaceholderDescription(trimmedTaxonName, rank);
        // The URL is built from the same query text so the returned result points at the search
        // that was sent.
        string searchUrl = BuildGoogleSearchUrl(query);

        using HttpClient httpClient = new();
        // Each call creates and disposes its own HttpClient, so the user agent has to be set again
        // on every call.
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("CalteMex/1.0 (taxon description lookup)");
        GoogleTaxonLookup client = new(httpClient);
        WebLookupResult result = await client.LookupTaxonGoogleOnlyAsync(trimmedTaxonName, query, cancellationToken).ConfigureAwait(false);
        return CreateOverviewResult(trimmedTaxonName, query, searchUrl, result);
    }

    /// <summary>
    /// Works like the rank variant, but the caller supplies the search text and the interactive
    /// lookup is used; both arguments must be non-blank and are trimmed.
    /// </summary>
    public async Task<AiOverviewResult> FetchOverviewForQueryAsync(
        string taxonName,
        string searchQuery,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(taxonName)) throw new ArgumentException("A taxon name is required.", nameof(taxonName));
        if (string.IsNullOrWhiteSpace(searchQuery)) throw new ArgumentException("A Google search query is required.", nameof(searchQuery));
        string trimmedTaxonName = taxonName.Trim();
        string trimmedSearchQuery = searchQuery.Trim();
        string searchUrl = BuildGoogleSearchUrl(trimmedSearchQuery);
        using HttpClient httpClient = new();
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("CalteMex/1.0 (taxon description lookup)");
        GoogleTaxonLookup client = new(httpClient);
        WebLookupResult result = await client.LookupTaxonInteractiveAsync(trimmedTaxonName, trimmedSearchQuery, cancellationToken).ConfigureAwait(false);
        return CreateOverviewResult(trimmedTaxonName, trimmedSearchQuery, searchUrl, result);
    }

    private static AiOverviewResult CreateOverviewResult(
        string taxonName,
        string searchQuery,
        string searchUrl,
        WebLookupResult result)
    {
        // A blank overview becomes null so callers can test one value, and RetrievedAtUtc records
        // when the result was mapped, not when the request began.
        return new AiOverviewResult
        {
            TaxonName = taxonName,
            SearchQuery = searchQuery,
            SearchUrl = searchUrl,
            OverviewText = string.IsNullOrWhiteSpace(result.GoogleAiOverviewDescription) ? null : result.GoogleAiOverviewDescription.Trim(),
            StatusMessage = result.GoogleHtmlStatusMessage,
            BlockedOrUnexpected = result.GoogleHtmlBlockedOrUnexpected,
            RequiresUserVerification = result.GoogleUserVerificationRequired,
            RetrievedAtUtc = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Fills placeholder descriptions of PBDB-imported rows from Wikipedia and
    /// saves the profile when at least one description was added.
    /// </summary>
    public async Task<ImportSummary> EnrichWikipediaDescriptionsAsync(
        string taxonomyProfilePath,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(taxonomyProfilePath))
            throw new ArgumentException("A taxonomy profile path is required.", nameof(taxonomyProfilePath));

        // The resolved full path is used for both loading and saving, so the file that is read is
        // the same file that is written.
        string fullPath = Path.GetFullPath(taxonomyProfilePath);
        if (!File.Exists(fullPath))
            throw new FileNotFoundException("The taxonomy profile could not be found.", fullPath);

        TaxonomyStore store = new();
        store.LoadFromPath(fullPath);
        store.RebuildAllIndexes();

        // Rows from every TaxonomyLevel are included; rows without a name or a PBDB id that parses
        // as a 64-bit integer are never counted or changed.
        List<TaxonRow> everybodyRows = Enum.GetValues<TaxonomyLevel>()
            .SelectMany(level => store.GetAll(level))
            .Where(row => row != null && !string.IsNullOrWhiteSpace(row.Name))
            .Where(HasPbdbTaxonId)
            .ToList();

        // Rows whose names differ only in case or surrounding spaces share one lookup, so one
        // Wikipedia result fills all of them; sorting by key fixes the order in which tasks start,
        // not the order in which they finish.
        List<IGrouping<string, TaxonRow>> candidateGroups = everybodyRows
            .Where(IsPlaceholderRow)
            .GroupBy(row => row.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // With 10 id-bearing rows, 7 of them placeholders spread over 5 names, candidateRows is 7,
        // preservedRows is 3, and 5 lookups run.
        int candidateRows = candidateGroups.Sum(group => group.Count());
        int preservedRows = everybodyRows.Count - candidateRows;

        // With no placeholders there is no network access and no save, and only the preserved
        // count is reported.
        if (candidateGroups.Count == 0)
        {
            return new ImportSummary
            {
                Candidates = 0,
                ExistingDescriptionsPreserved = Math.Max(0, preservedRows)
            };
        }

        progress?.Report($"Fetching Wikipedia descriptions for {candidateGroups.Count:N0} taxon name(s) " +
            $"covering {candidateRows:N0} imported taxonomy row(s)...");

        using HttpClient httpClient = new();
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(
            "CalteMex/1.0 (paleontology taxonomy description enrichment; support@mail.example)");
        GoogleTaxonLookup wikipediaClient = new(httpClient);

        List<string> warnings = [];
        int added = 0;
        int notFound = 0;
        int completed = 0;
        using SemaphoreSlim gate = new(initialCount: 4, maxCount: 4);
        // Guards the counters and the warnings list, because tasks resume on pool threads and
        // update them concurrently.
        object sync = new();

        Task[] tasks = candidateGroups.Select(async group =>
        {
            string taxonName = group.Key;
            // The wait sits outside the try block, so a cancelled wait never reaches the finally
            // block and never releases a slot it did not take.
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                WebLookupResult result = await wikipediaClient
                    .LookupTaxonAsync(taxonName, TaxonInfoSourceKind.Wikipedia, cancellationToken)
                    .ConfigureAwait(false);

                // The counters are per row, not per name: a miss adds the whole group's size to
                // notFound, and a hit adds one to added for each row it fills.
                lock (sync)
                {
                    completed++;
                    if (result == null || string.IsNullOrWhiteSpace(result.Description))
                    {
                        notFound += group.Count();
                    }
                    else
                    {
                        string description = result.Description.Trim();
                        // Every row in the group gets the same ISO 8601 round-trip timestamp.
                        string retrievedUtc = DateTimeOffset.UtcNow.ToString("O");
                        foreach (TaxonRow row in group)
                        {
                            row.Description = description;
                            ApplyOptionalWikipediaMetadata(row, result.WikipediaUrl);
                            SetExtraField(row, DescriptionSourceField, "Wikipedia");
                            if (!string.IsNullOrWhiteSpace(result.WikipediaUrl))
                                SetExtraField(row, DescriptionSourceUrlField, result.WikipediaUrl.Trim());
                            SetExtraField(row, DescriptionRetrievedUtcField, retrievedUtc);
                            added++;
                        }
                    }
                }

                progress?.Report($"Wikipedia descriptions: {completed:N0}/{candidateGroups.Count:N0} — {taxonName}");
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                lock (sync)
                {
                    completed++;
                    warnings.Add($"Wikipedia description for '{taxonName}' could not be retrieved: {ex.Message}");
                }
            }
            finally
            {
                // Releasing in finally frees the slot even when the lookup throws, so the
                // remaining tasks can still start.
                gate.Release();
            }
        }).ToArray();

        await Task.WhenAll(tasks).ConfigureAwait(false);
        // Cancellation that arrives after the lookups have finished still ends the method here,
        // before anything is saved.
        cancellationToken.ThrowIfCancellationRequested();

        // The profile is written only when a row changed, so a run that finds nothing leaves the
        // file untouched.
        if (added > 0)
        {
            store.SaveToPath(fullPath);
            progress?.Report($"Wikipedia descriptions saved: {added:N0}.");
        }
        else
        {
            progress?.Report("Wikipedia did not add any descriptions.");
        }

        return new ImportSummary
        {
            Candidates = candidateRows,
            DescriptionsAdded = added,
            ExistingDescriptionsPreserved = Math.Max(0, preservedRows),
            NotFound = notFound,
            Warnings = warnings
        };
    }

    internal static string BuildPlaceholderDescription(string taxonName)
    {
        // A null name yields a sentence that starts with " is a general-level taxon".
        string taxon = (taxonName ?? string.Empty).Trim();
        return $"{taxon} is a general-level taxon imported from PBDB. How can we recognize it?";
    }

    /// <summary>
    /// The rank is ignored; the text depends only on the taxon name.
    /// </summary>
    internal static string BuildPlaceholderDescription(string taxonName, string? rank)
    {
        return BuildPlaceholderDescription(taxonName);
    }

    /// <summary>
    /// Builds a public Google Search URL for the supplied query.
    /// </summary>
    internal static string BuildGoogleSearchUrl(string query)
        => "https://www.google.com/search?q=" + Uri.EscapeDataString(query ?? string.Empty) + "&hl=en";

    /// <summary>
    /// A row counts as a placeholder when its description is blank or contains one of the two
    /// generated PBDB phrases, compared without regard to case.
    /// </summary>
    internal static bool IsPlaceholderRow(TaxonRow row)
    {
        if (row == null) return false;
        if (string.IsNullOrWhiteSpace(row.Description)) return true;

        string description = row.Description.Trim();

        // PBDB basic import writes this explanation. It is not an edited
        // taxonomic description and should be eligible for enrichment.
        return description.Contains("imported from PBDB occurrence-derived taxonomy", StringComparison.OrdinalIgnoreCase)
            || description.Contains("generated from PBDB occurrence-derived taxonomy", StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasPbdbTaxonId(TaxonRow row)
    {
        if (row.ExtraJsonFields == null) return false;
        if (!row.ExtraJsonFields.TryGetValue(PbdbTaxonIdField, out JsonElement value)) return false;

        // Both forms are accepted: the string "12345" and the number 12345 pass, while 12.5 or
        // "abc" fail.
        return value.ValueKind switch
        {
            JsonValueKind.String => long.TryParse(value.GetString(), out _),
            JsonValueKind.Number => value.TryGetInt64(out _),
            _ => false
        };
    }

    private static void ApplyOptionalWikipediaMetadata(TaxonRow row, string? wikipediaUrl)
    {
        // A blank URL adds no reference, so a description can be saved without a link.
        if (string.IsNullOrWhiteSpace(wikipediaUrl)) return;
        string trimmedUrl = wikipediaUrl.Trim();
        row.Reference ??= new List<TaxonReference>();
        // An existing reference with the same URL, compared without regard to case, stops a
        // duplicate from being added when the enrichment runs again.
        if (row.Reference.Any(reference =>
            !string.IsNullOrWhiteSpace(reference.Url)
            && reference.Url.Equals(trimmedUrl, StringComparison.OrdinalIgnoreCase))) return;
        row.Reference.Add(new TaxonReference
        {
            Type = "Website / encyclopedia",
            Title = "Wikipedia — " + row.Name,
            Url = trimmedUrl,
            Use = "General descriptive overview. Verify diagnostic paleontological details against specialist literature before formal identification."
        });
    }

    private static void SetExtraField<T>(TaxonRow row, string key, T value)
    {
        // Keys are compared without regard to case only when the dictionary is created here; an
        // existing dictionary keeps its own comparer, and an existing value under the key is
        // overwritten.
        row.ExtraJsonFields ??= new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        row.ExtraJsonFields[key] = JsonSerializer.SerializeToElement(value);
    }
}
