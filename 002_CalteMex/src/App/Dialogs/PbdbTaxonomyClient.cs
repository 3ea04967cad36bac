using System.Globalization;
using System.Text.Json;
using CountryPresets;

namespace App.Dialogs;

/// <summary>
/// Reads the Paleobiology Database data service (version 1.2, PBDB vocabulary): the occurrence
/// list for a query, then taxon attributions for the taxa built from it.
/// </summary>
internal sealed class PbdbTaxonomyClient
{
    private static string ServiceRoot => CalteMex.Geology.Import.PbdbGeologyImportService.DefaultServiceRoot + "/";
    private const string TaxonPageRoot = "https://paleobiodb.org/classic/basicTaxonInfo?taxon_no=";

    private static readonly HttpClient SharedClient = CreateClient();

    private readonly HttpClient _httpClient;

    public PbdbTaxonomyClient(HttpClient? httpClient = null)
    {
        _httpClient = httpClient ?? SharedClient;
    }

    /// <summary>The occs/list.json request for the query; blank criteria are left out.</summary>
    public static string BuildOccurrencesListUrl(PbdbQuery options)
    {
        ArgumentNullException.ThrowIfNull(options);
        var parameters = new List<KeyValuePair<string, string>>();
        void Add(string name, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                parameters.Add(new KeyValuePair<string, string>(name, value!.Trim()));
        }

        Add("base_name", options.BaseName);
        Add("interval", options.Interval);
        Add("min_ma", options.MinMa?.ToString(CultureInfo.InvariantCulture));
        Add("max_ma", options.MaxMa?.ToString(CultureInfo.InvariantCulture));
        Add("cc", options.CountryOrContinentCode);
        Add("state", options.StateOrProvince);
        Add("county", options.County);
        if (!string.IsNullOrWhiteSpace(options.BoundingBox))
        {
            string[] box = options.BoundingBox!.Split(',');
            if (box.Length == 4)
            {
                Add("lngmin", box[0]);
                Add("latmin", box[1]);
                Add("lngmax", box[2]);
                Add("latmax", box[3]);
            }
        }

        Add("strat", options.StratigraphicName);
        Add("lithology", options.Lithology);
        Add("envtype", options.EnvironmentType);
        Add("show", "class,classext,coords,loc,strat,ref");
        Add("vocab", "pbdb");
        return ServiceRoot + "occs/list.json?" +
               string.Join("&", parameters.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value)));
    }

    public async Task<List<OccurrenceRecord2>> FetchTaxaAsync(PbdbQuery options, CancellationToken cancellationToken)
    {
        using JsonDocument document = await GetJsonAsync(BuildOccurrencesListUrl(options), cancellationToken).ConfigureAwait(false);
        return CalteMex.Geology.Import.PbdbGeologyImportService.Records(document).Select(OccurrenceRecord2.FromJson).ToList();
    }

    /// <summary>
    /// Adds the PBDB attribution and the taxon page, data and reference links to every taxon with
    /// a PBDB number, asking for <paramref name="batchSize"/> taxa per request.
    /// </summary>
    public async Task EnrichTaxaAsync(TaxonomyResult result, IProgress<string>? progress, int batchSize, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(result);
        List<TaxonNode> numbered = result.Taxa.Where(taxon => taxon.PbdbNo is > 0).ToList();
        foreach (TaxonNode taxon in numbered)
        {
            string id = taxon.PbdbNo!.Value.ToString(CultureInfo.InvariantCulture);
            taxon.PbdbTaxonPageUrl = TaxonPageRoot + id;
            taxon.PbdbTaxonDataUrl = ServiceRoot + "taxa/single.json?id=" + id + "&show=attr,app,parent&vocab=pbdb";
            taxon.PbdbTaxonReferencesUrl = ServiceRoot + "taxa/refs.json?id=" + id + "&show=both&vocab=pbdb";
        }

        var byNumber = numbered.GroupBy(taxon => taxon.PbdbNo!.Value).ToDictionary(group => group.Key, group => group.ToList());
        long[] numbers = byNumber.Keys.ToArray();
        int size = Math.Max(1, batchSize);
        for (int start = 0; start < numbers.Length; start += size)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string ids = string.Join(",", numbers.Skip(start).Take(size).Select(n => n.ToString(CultureInfo.InvariantCulture)));
            try
            {
                using JsonDocument document = await GetJsonAsync(ServiceRoot + "taxa/list.json?id=" + ids + "&show=attr&vocab=pbdb", cancellationToken).ConfigureAwait(false);
                foreach (JsonElement record in CalteMex.Geology.Import.PbdbGeologyImportService.Records(document))
                {
                    long? number = JsonPropertyReader.GetFirstLong(record, "taxon_no", "orig_no");
                    string? attribution = JsonPropertyReader.GetString(record, "taxon_attr");
                    if (number is { } key && byNumber.TryGetValue(key, out List<TaxonNode>? taxa) && !string.IsNullOrWhiteSpace(attribution))
                    {
                        foreach (TaxonNode taxon in taxa)
                            taxon.Author = attribution!.Trim();
                    }
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
            {
                progress?.Report("PBDB attribution lookup failed for a batch: " + ex.Message);
            }

            progress?.Report($"PBDB attributions: {Math.Min(start + size, numbers.Length)}/{numbers.Length}");
        }
    }

    private async Task<JsonDocument> GetJsonAsync(string url, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await _httpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);
        string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"PBDB answered {(int)response.StatusCode} {response.ReasonPhrase}: {body.Trim()}");
        return JsonDocument.Parse(body);
    }

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("CalteMex-PBDB-TaxonomyImporter/1.0");
        return client;
    }
}
