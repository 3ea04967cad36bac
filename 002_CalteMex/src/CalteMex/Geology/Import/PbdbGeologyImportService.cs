using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using CalteMex.Geology.Domain;
using CalteMex.Geology.Services;

namespace CalteMex.Geology.Import;

/// <summary>
/// Reads the Paleobiology Database (PBDB) data service: the country, state and formation
/// vocabularies for the query form, and the collections list whose geology (units, ages,
/// lithologies, environments, localities, paleocoordinates, references) is merged into a geology
/// catalog. Vocabularies are cached for the service's lifetime.
/// </summary>
public sealed class PbdbGeologyImportService : IDisposable
{
    /// <summary>The PBDB data service root: CALTEMEX_PBDB_URL where it is set, else the public service.</summary>
    public static string DefaultServiceRoot => (Environment.GetEnvironmentVariable("CALTEMEX_PBDB_URL") ?? "https://paleobiodb.org/data1.2").TrimEnd('/');

    /// <summary>
    /// The same value names the source record and every link this importer writes. Changing it
    /// makes later imports miss earlier links and add a second source.
    /// </summary>
    private const string SourceId = "pbdb-collections";

    private readonly HttpClient _httpClient;
    private readonly bool _ownsHttpClient;
    private readonly string _serviceRoot;
    /// <summary>
    /// Values of different list types share this map and are cast back in CachedAsync. Keys ignore
    /// case.
    /// </summary>
    private readonly Dictionary<string, object> _lookupCache = new(StringComparer.OrdinalIgnoreCase);

    public PbdbGeologyImportService(HttpClient? httpClient, string? serviceRoot = null)
    {
        // Dispose releases only a client created here. A caller's client, and its timeout, are
        // left alone.
        _ownsHttpClient = httpClient is null;
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        _serviceRoot = string.IsNullOrWhiteSpace(serviceRoot) ? DefaultServiceRoot : serviceRoot.TrimEnd('/');
    }

    public void ClearLookupCache()
    {
        lock (_lookupCache)
            _lookupCache.Clear();
    }

    public async Task<IReadOnlyList<PbdbCountryOption>> GetCountriesAsync(
        bool forceRefresh,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        return await CachedAsync("countries", forceRefresh, async () =>
        {
            progress?.Report("Loading the PBDB country list...");
            var uri = PbdbImportQuery.BuildRequestUri(_serviceRoot, "config.json", new[]
            {
                new KeyValuePair<string, string>("show", "countries"),
                new KeyValuePair<string, string>("vocab", "pbdb")
            });
            using JsonDocument document = await GetJsonAsync(uri, cancellationToken).ConfigureAwait(false);
            // Blank codes are dropped. When a code repeats (ignoring case), the first entry is
            // kept. The list is sorted by name in the current culture.
            return (IReadOnlyList<PbdbCountryOption>)Records(document)
                .Select(record => new PbdbCountryOption
                {
                    Code = Text(record, "country_code", "cc2", "cc") ?? string.Empty,
                    Name = Text(record, "country_name", "nam", "name") ?? string.Empty
                })
                .Where(option => !string.IsNullOrWhiteSpace(option.Code))
                .GroupBy(option => option.Code, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .OrderBy(option => option.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }).ConfigureAwait(false);
    }

    /// <summary>States and provinces that hold PBDB collections in the country, with their counts.</summary>
    public async Task<IReadOnlyList<PbdbLookupOption>> GetStateProvincesAsync(
        string countryCode,
        bool forceRefresh,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // A blank country returns an empty list with no request and nothing cached.
        if (string.IsNullOrWhiteSpace(countryCode))
            return Array.Empty<PbdbLookupOption>();

        // Upper-casing makes "ca" and "CA" send the same request and share one cache entry.
        string code = countryCode.Trim().ToUpperInvariant();
        return await CachedAsync("states:" + code, forceRefresh, async () =>
        {
            progress?.Report($"Loading PBDB states and provinces for {code}...");
            var uri = PbdbImportQuery.BuildRequestUri(_serviceRoot, "colls/list.json", new[]
            {
                new KeyValuePair<string, string>("cc", code),
                new KeyValuePair<string, string>("show", "loc"),
                new KeyValuePair<string, string>("vocab", "pbdb"),
                new KeyValuePair<string, string>("limit", "all")
            });
            using JsonDocument document = await GetJsonAsync(uri, cancellationToken).ConfigureAwait(false);
            return (IReadOnlyList<PbdbLookupOption>)Counted(Records(document).Select(record => Text(record, "state")));
        }).ConfigureAwait(false);
    }

    /// <summary>Formations named by the PBDB collections of the query's area, with their counts.</summary>
    public async Task<IReadOnlyList<PbdbLookupOption>> GetFormationsAsync(
        PbdbImportQuery locationQuery,
        bool forceRefresh,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        if (locationQuery is null)
            throw new ArgumentNullException(nameof(locationQuery));

        // Queries with the same LocationKey share one cached formation list.
        return await CachedAsync("formations:" + locationQuery.LocationKey, forceRefresh, async () =>
        {
            progress?.Report("Loading PBDB formations for " + locationQuery.DisplayName + "...");
            var parameters = new List<KeyValuePair<string, string>>
            {
                new("show", "strat"),
                new("vocab", "pbdb"),
                new("limit", "all")
            };
            locationQuery.AddParameters(parameters);
            var uri = PbdbImportQuery.BuildRequestUri(_serviceRoot, "colls/list.json", parameters);
            using JsonDocument document = await GetJsonAsync(uri, cancellationToken).ConfigureAwait(false);
            return (IReadOnlyList<PbdbLookupOption>)Counted(Records(document).Select(record => Text(record, "formation")));
        }).ConfigureAwait(false);
    }

    /// <summary>Downloads the collections the query selects, without changing any catalog.</summary>
    public async Task<PbdbImportPreview> PreviewAsync(
        PbdbImportQuery query,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        if (query is null)
            throw new ArgumentNullException(nameof(query));

        Uri uri = query.BuildUri(_serviceRoot);
        progress?.Report("Downloading PBDB collections for " + query.DisplayName + "...");
        // The answer is kept as text so the preview can carry it and it can be saved with the
        // import artifacts.
        string json = await GetTextAsync(uri, cancellationToken).ConfigureAwait(false);
        using JsonDocument document = JsonDocument.Parse(json);

        var warnings = new List<string>();
        var records = new List<PbdbCollectionRecord>();
        foreach (JsonElement record in Records(document))
        {
            string? id = Text(record, "collection_no", "oid");
            // Each collection without a number is skipped with its own warning.
            if (string.IsNullOrWhiteSpace(id))
            {
                warnings.Add("A PBDB collection without a collection number was skipped.");
                continue;
            }

            records.Add(ToRecord(record, id!));
        }

        // When records_found is missing or not an Int32, the count falls back to the kept records,
        // which excludes any skipped collections.
        int serverCount = document.RootElement.TryGetProperty("records_found", out JsonElement found) && found.TryGetInt32(out int count)
            ? count
            : records.Count;
        progress?.Report($"{records.Count} PBDB collection(s) downloaded.");
        return new PbdbImportPreview
        {
            Query = query,
            RequestUri = uri,
            RetrievedAtUtc = DateTimeOffset.UtcNow,
            RawJson = json,
            ServerRecordCount = serverCount,
            Records = records,
            Warnings = warnings
        };
    }

    /// <summary>
    /// Merges the previewed collections (all, or those whose IDs are given) into the catalog.
    /// Records already in the catalog are matched by ID, then by name; nothing is removed.
    /// </summary>
    public PbdbImportResult MergeIntoCatalog(
        GeologyCatalog catalog,
        PbdbImportPreview preview,
        IEnumerable<string>? selectedCollectionIds)
    {
        if (catalog is null)
            throw new ArgumentNullException(nameof(catalog));
        if (preview is null)
            throw new ArgumentNullException(nameof(preview));

        // Normalizing before matching makes names and IDs compare trimmed. The second pass at the
        // end cleans the lists grown during the merge.
        catalog.Normalize(catalog.Profile.Name);
        // A null selection takes every collection. An empty one takes none.
        HashSet<string>? selected = selectedCollectionIds is null
            ? null
            : new HashSet<string>(selectedCollectionIds, StringComparer.OrdinalIgnoreCase);
        List<PbdbCollectionRecord> records = preview.Records
            .Where(record => selected is null || selected.Contains(record.CollectionId))
            .ToList();

        var result = new PbdbImportResult
        {
            ProfileName = catalog.Profile.Name,
            QueryDescription = preview.Query.DisplayName,
            RequestUrl = preview.RequestUri.AbsoluteUri,
            DownloadedCollections = preview.Records.Count,
            SelectedCollections = records.Count
        };
        result.Warnings.AddRange(preview.Warnings);

        // The source is found by its fixed ID or created. Its URL and retrieval time are
        // overwritten on every merge, and Updated is counted even right after Added.
        GeologySource source = catalog.Sources.FirstOrDefault(item => Same(item.Id, SourceId)) ?? Add(catalog.Sources, new GeologySource
        {
            Id = SourceId,
            Name = "Paleobiology Database collections",
            Provider = "Paleobiology Database",
            SourceType = GeologySourceType.Pbdb,
            License = "CC BY 4.0"
        }, result.Sources);
        source.ServiceUrl = _serviceRoot;
        source.RetrievedAtUtc = preview.RetrievedAtUtc;
        result.Sources.Updated++;

        foreach (PbdbCollectionRecord record in records)
        {
            // For example, collection 123 gives "col:123", which ties every record it touches back
            // to it.
            string externalId = "col:" + record.CollectionId;
            // Group, then formation, then member, so each unit gets the one above it as its parent
            // candidate.
            GeologicalUnit? group = Unit(catalog, record.GeologicalGroup, GeologicalUnitRank.Group, null, externalId, result);
            GeologicalUnit? formation = Unit(catalog, record.Formation, GeologicalUnitRank.Formation, group, externalId, result);
            GeologicalUnit? member = Unit(catalog, record.Member, GeologicalUnitRank.Member, formation, externalId, result);
            // The early age falls back to stage, epoch and then period. Only the first non-null
            // one is used.
            StratigraphicAge? early = Age(catalog, record.EarlyInterval ?? record.Stage ?? record.Epoch ?? record.Period, record, externalId, result);
            StratigraphicAge? late = Age(catalog, record.LateInterval, record, externalId, result);
            Lithology? primary = Named(catalog.Lithologies, record.PrimaryLithology, name => new Lithology { Id = NewId("lith", name), Name = name }, x => x.Name, x => x.SourceLinks, externalId, result.Lithologies);
            Lithology? secondary = Named(catalog.Lithologies, record.SecondaryLithology, name => new Lithology { Id = NewId("lith", name), Name = name }, x => x.Name, x => x.SourceLinks, externalId, result.Lithologies);
            DepositionalEnvironment? environment = Named(catalog.Environments, record.Environment, name => new DepositionalEnvironment { Id = NewId("env", name), Name = name }, x => x.Name, x => x.SourceLinks, externalId, result.Environments);
            GeologicalReference? reference = Reference(catalog, record, externalId, result);

            // These queries are deferred and run again on each AddIds call. The values they read
            // no longer change here.
            var unitIds = new[] { group, formation, member }.Where(unit => unit is not null).Select(unit => unit!.Id);
            var ageIds = new[] { early, late }.Where(age => age is not null).Select(age => age!.Id);
            var lithologyIds = new[] { primary, secondary }.Where(item => item is not null).Select(item => item!.Id);
            // Every unit of the collection gets all of its ages, lithologies, environment and
            // reference, not only the lowest unit.
            foreach (GeologicalUnit unit in new[] { group, formation, member }.OfType<GeologicalUnit>())
            {
                AddIds(unit.StratigraphicAgeIds, ageIds);
                AddIds(unit.LithologyIds, lithologyIds);
                if (environment is not null)
                    AddIds(unit.EnvironmentIds, new[] { environment.Id });
                if (reference is not null)
                    AddIds(unit.ReferenceIds, new[] { reference.Id });
            }

            // The ID comes from the collection number, so a re-import updates the same locality
            // instead of adding one.
            string localityId = "pbdb-col-" + record.CollectionId;
            GeologicalLocality? locality = catalog.Localities.FirstOrDefault(item => Same(item.Id, localityId));
            if (locality is null)
            {
                locality = Add(catalog.Localities, new GeologicalLocality { Id = localityId, Kind = GeologicalLocalityKind.CollectingSite }, result.Localities);
            }
            else
            {
                result.Localities.Updated++;
            }

            // The name is overwritten on every import and falls back to the ID when PBDB gives
            // none.
            locality.Name = string.IsNullOrWhiteSpace(record.CollectionName) ? localityId : record.CollectionName;
            // A missing incoming value keeps the stored one. A present one overwrites it.
            locality.CountryCode = record.CountryCode ?? locality.CountryCode;
            locality.ProvinceStateCode = record.StateProvince ?? locality.ProvinceStateCode;
            locality.Region = record.County ?? locality.Region;
            locality.Latitude = record.Latitude ?? locality.Latitude;
            locality.Longitude = record.Longitude ?? locality.Longitude;
            // The description is only filled while empty. Later imports never replace it.
            locality.Description ??= JoinText(record.StratigraphicComments, record.GeologyComments, record.LithologyDescription);
            AddIds(locality.GeologicalUnitIds, unitIds);
            AddIds(locality.StratigraphicAgeIds, ageIds);
            AddIds(locality.LithologyIds, lithologyIds);
            if (environment is not null)
                AddIds(locality.EnvironmentIds, new[] { environment.Id });
            if (reference is not null)
                AddIds(locality.ReferenceIds, new[] { reference.Id });
            Link(locality.SourceLinks, externalId);

            // A paleocoordinate needs both coordinates and an early age, because each one is keyed
            // to an age.
            if (record.Paleolatitude.HasValue && record.Paleolongitude.HasValue && early is not null)
            {
                string paleoId = "pbdb-paleo-" + record.CollectionId;
                PaleocoordinateRecord? paleo = catalog.Paleocoordinates.FirstOrDefault(item => Same(item.Id, paleoId));
                if (paleo is null)
                    paleo = Add(catalog.Paleocoordinates, new PaleocoordinateRecord { Id = paleoId }, result.Paleocoordinates);
                else
                    result.Paleocoordinates.Updated++;

                paleo.LocalityId = locality.Id;
                paleo.StratigraphicAgeId = early.Id;
                paleo.Paleolatitude = record.Paleolatitude;
                paleo.Paleolongitude = record.Paleolongitude;
                paleo.ReconstructionModel = string.IsNullOrWhiteSpace(record.PaleogeographicModel) ? "PBDB default model" : record.PaleogeographicModel!;
                paleo.PlateId = record.PlateId ?? paleo.PlateId;
                if (reference is not null)
                    AddIds(paleo.ReferenceIds, new[] { reference.Id });
                Link(paleo.SourceLinks, externalId);
            }
        }

        catalog.Normalize(catalog.Profile.Name);
        return result;
    }

    /// <summary>
    /// Writes the import report (JSON and text) and, when asked, the raw PBDB response into a
    /// new dated folder under the root; returns that folder.
    /// </summary>
    public string SaveImportArtifacts(string artifactRoot, PbdbImportPreview preview, PbdbImportResult result, bool saveRawResponse)
    {
        if (string.IsNullOrWhiteSpace(artifactRoot))
            throw new ArgumentNullException(nameof(artifactRoot));

        // The local-time stamp includes milliseconds, so two saves within one second still get
        // separate folders.
        string folder = Path.Combine(artifactRoot, DateTime.Now.ToString("yyyyMMdd_HHmmssfff", CultureInfo.InvariantCulture) + "_" + SafeName(result.ProfileName));
        Directory.CreateDirectory(folder);
        // This is set before serializing, so the JSON report holds its own folder.
        result.ArtifactDirectory = folder;
        File.WriteAllText(Path.Combine(folder, "import-report.json"), JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
        File.WriteAllText(Path.Combine(folder, "import-summary.txt"), result.ToSummaryText());
        File.WriteAllText(Path.Combine(folder, "query.txt"), preview.RequestUri.AbsoluteUri + Environment.NewLine + preview.Query.DisplayName);
        if (saveRawResponse)
            File.WriteAllText(Path.Combine(folder, "pbdb-collections.json"), preview.RawJson);
        return folder;
    }

    public void Dispose()
    {
        if (_ownsHttpClient)
            _httpClient.Dispose();
    }

    /// <summary>
    /// The lock is not held while loading. Two concurrent misses both download, and the last one
    /// stored wins. forceRefresh skips the read but still stores the result.
    /// </summary>
    private async Task<T> CachedAsync<T>(string key, bool forceRefresh, Func<Task<T>> load)
    {
        lock (_lookupCache)
        {
            if (!forceRefresh && _lookupCache.TryGetValue(key, out object? cached))
                return (T)cached;
        }

        T value = await load().ConfigureAwait(false);
        lock (_lookupCache)
            _lookupCache[key] = value!;
        return value;
    }

    private async Task<JsonDocument> GetJsonAsync(Uri uri, CancellationToken cancellationToken) =>
        JsonDocument.Parse(await GetTextAsync(uri, cancellationToken).ConfigureAwait(false));

    private async Task<string> GetTextAsync(Uri uri, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await _httpClient.GetAsync(uri, cancellationToken).ConfigureAwait(false);
        string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"PBDB answered {(int)response.StatusCode} {response.ReasonPhrase} for {uri.AbsoluteUri}.");
        return text;
    }

    /// <summary>The "records" array of a PBDB answer; empty when it has none.</summary>
    internal static IEnumerable<JsonElement> Records(JsonDocument document) =>
        document.RootElement.ValueKind == JsonValueKind.Object &&
        document.RootElement.TryGetProperty("records", out JsonElement records) &&
        records.ValueKind == JsonValueKind.Array
            ? records.EnumerateArray()
            : Enumerable.Empty<JsonElement>();

    /// <summary>
    /// Values are trimmed and grouped ignoring case, keeping the first spelling. Example: ["Utah",
    /// " utah", "Texas"] gives Texas 1, Utah 2.
    /// </summary>
    private static List<PbdbLookupOption> Counted(IEnumerable<string?> values) =>
        values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .GroupBy(value => value!.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(group => new PbdbLookupOption { Value = group.Key, RecordCount = group.Count() })
            .OrderBy(option => option.Value, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>
    /// The first name with a non-blank value wins, trimmed. When none has one, the result is null.
    /// </summary>
    private static string? Text(JsonElement record, params string[] names)
    {
        foreach (string name in names)
        {
            if (!record.TryGetProperty(name, out JsonElement value))
                continue;
            // Numbers come back as their raw JSON text, so 12.50 stays "12.50". Booleans, arrays,
            // objects and null count as missing, and the next name is tried.
            string? text = value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Number => value.GetRawText(),
                _ => null
            };
            if (!string.IsNullOrWhiteSpace(text))
                return text!.Trim();
        }

        return null;
    }

    /// <summary>
    /// Invariant culture makes "." the decimal separator. Exponent forms parse. Text that does not
    /// parse gives null.
    /// </summary>
    private static decimal? Number(JsonElement record, string name) =>
        decimal.TryParse(Text(record, name), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal value) ? value : null;

    /// <summary>
    /// Each field tries the long field name first, then the compact one.
    /// </summary>
    private static PbdbCollectionRecord ToRecord(JsonElement record, string id) => new()
    {
        CollectionId = id,
        CollectionName = Text(record, "collection_name", "nam") ?? string.Empty,
        CountryCode = Text(record, "cc", "cc2"),
        StateProvince = Text(record, "state", "stp"),
        County = Text(record, "county", "cny"),
        Latitude = Number(record, "lat"),
        Longitude = Number(record, "lng"),
        Paleolatitude = Number(record, "paleolat"),
        Paleolongitude = Number(record, "paleolng"),
        PaleogeographicModel = Text(record, "paleomodel", "pm1"),
        PlateId = Text(record, "geoplate", "gpl"),
        OlderBoundaryMa = Number(record, "max_ma"),
        YoungerBoundaryMa = Number(record, "min_ma"),
        EarlyInterval = Text(record, "early_interval", "oei"),
        LateInterval = Text(record, "late_interval", "oli"),
        GeologicalGroup = Text(record, "geological_group", "sgr"),
        Formation = Text(record, "formation", "sfm"),
        Member = Text(record, "member", "smb"),
        PrimaryLithology = Text(record, "lithology1", "lt1"),
        SecondaryLithology = Text(record, "lithology2", "lt2"),
        LithologyDescription = Text(record, "lithdescript", "ldc"),
        Environment = Text(record, "environment", "env"),
        StratigraphicComments = Text(record, "stratcomments", "scm"),
        GeologyComments = Text(record, "geocomments", "gcm"),
        ReferenceId = Text(record, "reference_no", "rid"),
        ReferenceAuthors = Text(record, "ref_author", "aut"),
        ReferenceYear = int.TryParse(Text(record, "ref_pubyr", "pby"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int year) ? year : null,
        ReferenceTitle = Text(record, "ref_title", "tit"),
        FormattedReference = Text(record, "primary_reference", "ref")
    };

    /// <summary>
    /// Candidates are filtered by rank, so a formation and a member with the same name stay
    /// separate. New units still go into the full list.
    /// </summary>
    private static GeologicalUnit? Unit(GeologyCatalog catalog, string? name, GeologicalUnitRank rank, GeologicalUnit? parent, string externalId, PbdbImportResult result)
    {
        GeologicalUnit? unit = Named(
            catalog.GeologicalUnits.Where(item => item.Rank == rank).ToList(),
            name,
            value => new GeologicalUnit { Id = NewId(rank.ToString().ToLowerInvariant(), value), Name = value, Rank = rank },
            item => item.Name,
            item => item.SourceLinks,
            externalId,
            result.Units,
            catalog.GeologicalUnits);
        // An existing parent is never replaced, and a unit is never made its own parent.
        if (unit is not null && parent is not null && string.IsNullOrWhiteSpace(unit.ParentUnitId) && !Same(unit.Id, parent.Id))
            unit.ParentUnitId = parent.Id;
        return unit;
    }

    private static StratigraphicAge? Age(GeologyCatalog catalog, string? name, PbdbCollectionRecord record, string externalId, PbdbImportResult result)
    {
        StratigraphicAge? age = Named(
            catalog.StratigraphicAges,
            name,
            value => new StratigraphicAge
            {
                Id = NewId("age", value),
                Name = value,
                Rank = StratigraphicAgeClassificationService.InferRank(value)
            },
            item => item.Name,
            item => item.SourceLinks,
            externalId,
            result.Ages);
        // Boundaries are copied only when the collection spans one interval: no late interval, the
        // same one, or both null. Boundaries already stored are kept.
        if (age is not null && string.Equals(record.EarlyInterval, record.LateInterval ?? record.EarlyInterval, StringComparison.OrdinalIgnoreCase))
        {
            age.OlderBoundaryMa ??= record.OlderBoundaryMa;
            age.YoungerBoundaryMa ??= record.YoungerBoundaryMa;
        }

        return age;
    }

    private static GeologicalReference? Reference(GeologyCatalog catalog, PbdbCollectionRecord record, string externalId, PbdbImportResult result)
    {
        if (string.IsNullOrWhiteSpace(record.ReferenceId))
            return null;

        // References match by ID only. Once a reference exists, its authors, year and title are
        // never updated.
        string id = "pbdb-ref-" + record.ReferenceId;
        GeologicalReference? reference = catalog.References.FirstOrDefault(item => Same(item.Id, id));
        if (reference is null)
        {
            reference = Add(catalog.References, new GeologicalReference
            {
                Id = id,
                Authors = record.ReferenceAuthors ?? string.Empty,
                Year = record.ReferenceYear,
                Title = record.ReferenceTitle ?? record.FormattedReference ?? ("PBDB reference " + record.ReferenceId),
                Notes = record.FormattedReference
            }, result.References);
        }
        else
        {
            // A reuse counts as Matched, not Updated.
            result.References.Matched++;
        }

        // Reference links use "ref:" plus the reference number, while the other records use the
        // "col:" ID.
        Link(reference.SourceLinks, "ref:" + record.ReferenceId);
        return reference;
    }

    /// <summary>Finds a record by name or synonym (ignoring case) or adds a new one.</summary>
    private static T? Named<T>(
        IList<T> candidates,
        string? name,
        Func<string, T> create,
        Func<T, string> nameOf,
        Func<T, List<ExternalSourceLink>> linksOf,
        string externalId,
        PbdbSectionChange change,
        IList<T>? addTo = null)
        where T : GeologyRecordBase
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;

        string trimmed = name!.Trim();
        // Only the name is compared, trimmed and ignoring case. The first match wins.
        T? match = candidates.FirstOrDefault(item => string.Equals(nameOf(item)?.Trim(), trimmed, StringComparison.OrdinalIgnoreCase));
        if (match is null)
        {
            // addTo lets a caller search a filtered copy while adding to the real list.
            match = Add(addTo ?? candidates, create(trimmed), change);
        }
        else
        {
            change.Matched++;
        }

        Link(linksOf(match), externalId);
        return match;
    }

    private static T Add<T>(IList<T> list, T item, PbdbSectionChange change)
    {
        list.Add(item);
        change.Added++;
        return item;
    }

    private static void Link(List<ExternalSourceLink> links, string externalId)
    {
        // There is one link per source and external ID. Linking again only refreshes its time.
        ExternalSourceLink? link = links.FirstOrDefault(item => Same(item.SourceId, SourceId) && Same(item.ExternalId, externalId));
        if (link is null)
        {
            link = new ExternalSourceLink { SourceId = SourceId, ExternalId = externalId };
            links.Add(link);
        }

        link.LastSynchronizedAtUtc = DateTimeOffset.UtcNow;
    }

    private static void AddIds(List<string> target, IEnumerable<string> ids)
    {
        foreach (string id in ids)
        {
            // The match ignores case, and the existing order is kept.
            if (!target.Any(existing => Same(existing, id)))
                target.Add(id);
        }
    }

    /// <summary>
    /// Example: prefix "formation" with "Green River" gives "pbdb-formation-green-river". Dash runs
    /// are not collapsed, so names that differ only in punctuation can share an ID, and an
    /// all-punctuation name leaves only the prefix.
    /// </summary>
    private static string NewId(string prefix, string name) =>
        "pbdb-" + prefix + "-" + new string(name.ToLowerInvariant().Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray()).Trim('-');

    private static bool Same(string? left, string? right) => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    private static string? JoinText(params string?[] parts)
    {
        string text = string.Join(Environment.NewLine, parts.Where(part => !string.IsNullOrWhiteSpace(part)));
        return text.Length == 0 ? null : text;
    }

    private static string SafeName(string value)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        // Invalid file-name characters become '_', and trailing dots are removed. A name left
        // empty falls back to "Geology".
        string safe = new string((value ?? string.Empty).Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim().TrimEnd('.');
        return safe.Length == 0 ? "Geology" : safe;
    }
}
