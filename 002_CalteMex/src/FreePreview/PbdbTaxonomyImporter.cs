using System.Globalization;
using System.Text;
using System.Text.Json;
using App.Dialogs;
using CalteMex.Entities;
using CalteMex.UI;
using CountryPresets;

namespace FreePreview;

/// <summary>
/// One PBDB taxon of a preview, compared with the taxonomy profile it would be merged into.
/// </summary>
internal sealed class TaxonomyRow
{
    public required TaxonNode Taxon { get; init; }

    public string? ParentName { get; init; }

    public bool Selected { get; set; } = true;

    public string Status { get; init; } = string.Empty;

    public string ProposedAction { get; init; } = string.Empty;
}

/// <summary>
/// The PBDB occurrences of a query converted into taxa (Kingdom to Species), ready to be merged
/// into the taxonomy profile at <see cref="ProfilePath"/>. Nothing is written while building it.
/// </summary>
internal sealed class PbdbImportResult2
{
    public required PbdbImportOptions Query { get; init; }

    public required string ProfilePath { get; init; }

    public string RequestUrl { get; init; } = string.Empty;

    public DateTimeOffset RetrievedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    public required TaxonomyResult Conversion { get; init; }

    public IReadOnlyList<TaxonomyRow> Rows { get; init; } = [];

    public int OccurrenceCount { get; init; }
}

/// <summary>
/// What a PBDB taxonomy import did. When <see cref="Applied"/> is false the profile was not
/// written and <see cref="ValidationWarnings"/> holds the reasons.
/// </summary>
public sealed class TaxonomyImportSummary
{
    public bool Applied { get; init; }

    public string Summary { get; init; } = string.Empty;

    public IReadOnlyList<string> ValidationWarnings { get; init; } = [];

    public string? ReportPath { get; init; }

    public bool HasWarnings => ValidationWarnings.Count > 0;
}

/// <summary>
/// Downloads PBDB occurrences through <see cref="PbdbTaxonomyClient"/>, converts them into taxa
/// with <see cref="TaxonomyBuilder"/> and merges the selected taxa, with their ancestors, into a
/// CalteMex taxonomy profile. Existing taxa are reused and only blank fields are filled.
/// </summary>
internal sealed class PbdbTaxonomyImporter
{
    private const string PbdbTaxonNoField = "PbdbTaxonNo";
    private static readonly string[] CoreRanks = ["Kingdom", "Phylum", "Class", "Order", "Family", "Genus", "Species"];

    private readonly PbdbTaxonomyClient _client;

    public PbdbTaxonomyImporter()
        : this(new PbdbTaxonomyClient())
    {
    }

    internal PbdbTaxonomyImporter(PbdbTaxonomyClient client)
    {
        _client = client;
    }

    /// <summary>
    /// The full path of the profile file. A folder stands for the "&lt;folder name&gt;.json" inside it.
    /// </summary>
    public static string ResolveProfilePath(string profilePath)
    {
        if (string.IsNullOrWhiteSpace(profilePath))
            throw new ArgumentException("A taxonomy profile path is required.", nameof(profilePath));

        string fullPath = Path.GetFullPath(profilePath.Trim());
        if (Directory.Exists(fullPath))
        {
            string folder = fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return Path.Combine(folder, Path.GetFileName(folder) + ".json");
        }

        return fullPath;
    }

    public async Task<PbdbImportResult2> BuildPreviewAsync(
        PbdbImportOptions query,
        string profilePath,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(query);
        IReadOnlyList<string> errors = query.GetValidationErrors();
        if (errors.Count > 0)
            throw new InvalidOperationException(string.Join(Environment.NewLine, errors));

        string resolvedPath = ResolveProfilePath(profilePath);
        PbdbQuery pbdbQuery = query.BuildCommand();
        string requestUrl = PbdbTaxonomyClient.BuildOccurrencesListUrl(pbdbQuery);

        progress?.Report("Downloading PBDB occurrences for " + query.DisplayName + "...");
        List<OccurrenceRecord2> occurrences = await _client.FetchTaxaAsync(pbdbQuery, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        progress?.Report($"Converting {occurrences.Count:N0} PBDB occurrence(s) into taxa...");
        TaxonomyResult conversion = new TaxonomyBuilder(pbdbQuery).Resolve(occurrences);

        progress?.Report("Reading PBDB taxon attributions...");
        await _client.EnrichTaxaAsync(conversion, progress, 100, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        var store = LoadProfile(resolvedPath);
        Dictionary<string, TaxonNode> byKey = conversion.Taxa.ToDictionary(taxon => taxon.Key, StringComparer.OrdinalIgnoreCase);
        var rows = new List<TaxonomyRow>();
        foreach (TaxonNode taxon in OrderTopDown(conversion.Taxa))
        {
            TaxonRow? existing = FindExisting(store, taxon);
            rows.Add(new TaxonomyRow
            {
                Taxon = taxon,
                ParentName = taxon.ParentKey is not null && byKey.TryGetValue(taxon.ParentKey, out TaxonNode? parent) ? parent.Name : null,
                Status = existing is not null ? "In profile" : taxon.IsSynthetic ? "Placeholder" : "New",
                ProposedAction = existing is null ? "Add " + taxon.Rank.ToLowerInvariant() : $"Use existing [{existing.Key}]"
            });
        }

        progress?.Report($"{rows.Count:N0} taxa found in {occurrences.Count:N0} PBDB occurrence(s).");
        return new PbdbImportResult2
        {
            Query = query,
            ProfilePath = resolvedPath,
            RequestUrl = requestUrl,
            RetrievedAtUtc = DateTimeOffset.UtcNow,
            Conversion = conversion,
            Rows = rows,
            OccurrenceCount = occurrences.Count
        };
    }

    /// <summary>
    /// Merges the selected taxa and every ancestor they need into the preview's profile. A taxon
    /// whose parent could not be imported is skipped with a warning. When the merge would add
    /// validation errors to the profile, nothing is saved and the result is not applied.
    /// </summary>
    public TaxonomyImportSummary ApplyImport(PbdbImportResult2 preview, IReadOnlyCollection<string> selectedKeys, bool saveReport)
    {
        ArgumentNullException.ThrowIfNull(preview);
        ArgumentNullException.ThrowIfNull(selectedKeys);

        Dictionary<string, TaxonNode> byKey = preview.Rows.ToDictionary(row => row.Taxon.Key, row => row.Taxon, StringComparer.OrdinalIgnoreCase);
        var included = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string selected in selectedKeys)
        {
            // Missing ancestors are included automatically.
            string? key = selected;
            while (key is not null && byKey.TryGetValue(key, out TaxonNode? taxon) && included.Add(key))
                key = taxon.ParentKey;
        }

        if (included.Count == 0)
            throw new InvalidOperationException("None of the selected taxa is part of this PBDB preview.");

        TaxonomyStore store = LoadProfile(preview.ProfilePath);
        var baseline = store.Validate().ToHashSet(StringComparer.Ordinal);
        var warnings = new List<string>();
        var profileKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var imported = new List<string>();
        int created = 0, matched = 0, enriched = 0;

        foreach (TaxonNode taxon in OrderTopDown(byKey.Values.Where(taxon => included.Contains(taxon.Key))))
        {
            if (string.IsNullOrWhiteSpace(taxon.Name) || !Enum.TryParse(taxon.Rank, true, out TaxonomyLevel level))
            {
                warnings.Add($"PBDB {taxon.Rank} '{taxon.Name}' was skipped: it has no name or no core rank.");
                continue;
            }

            string? parentKey = null;
            if (level != TaxonomyLevel.Kingdom && !string.IsNullOrWhiteSpace(taxon.ParentKey)
                && !profileKeys.TryGetValue(taxon.ParentKey!, out parentKey))
            {
                warnings.Add($"PBDB {taxon.Rank} '{taxon.Name}' was skipped because its parent was not imported.");
                continue;
            }

            TaxonRow? existing = FindExisting(store, taxon);
            TaxonRow row;
            bool changed;
            if (existing is null)
            {
                row = new TaxonRow
                {
                    Key = GenerateKey(store, taxon),
                    RankKey = level.ToString().ToLowerInvariant(),
                    ParentKey = parentKey,
                    LineageParentKey = parentKey,
                    Name = taxon.Name.Trim(),
                    Author = string.IsNullOrWhiteSpace(taxon.Author) ? null : taxon.Author!.Trim()
                };
                store.GetAll(level).Add(row);
                store.RebuildAllIndexes();
                EnrichWithPbdb(row, taxon);
                created++;
                imported.Add($"Added {taxon.Rank} {row.Name} [{row.Key}]");
            }
            else
            {
                row = existing;
                matched++;
                // Curated values are never overwritten; only blank ones are filled.
                changed = false;
                if (string.IsNullOrWhiteSpace(row.ParentKey) && parentKey is not null)
                {
                    row.ParentKey = parentKey;
                    changed = true;
                }

                if (string.IsNullOrWhiteSpace(row.LineageParentKey) && parentKey is not null)
                {
                    row.LineageParentKey = parentKey;
                    changed = true;
                }

                if (string.IsNullOrWhiteSpace(row.Author) && !string.IsNullOrWhiteSpace(taxon.Author))
                {
                    row.Author = taxon.Author!.Trim();
                    changed = true;
                }

                if (EnrichWithPbdb(row, taxon) || changed)
                    enriched++;
                imported.Add($"Matched {taxon.Rank} {row.Name} [{row.Key}]");
            }

            profileKeys[taxon.Key] = row.Key;
        }

        store.RebuildAllIndexes();
        List<string> newErrors = store.Validate().Where(error => !baseline.Contains(error)).ToList();
        if (newErrors.Count > 0)
        {
            var rejected = new TaxonomyImportSummary
            {
                Applied = false,
                Summary = $"The PBDB taxonomy was not saved: it would add {newErrors.Count} validation error(s) to the profile.",
                ValidationWarnings = newErrors,
                ReportPath = saveReport ? WriteReport(preview, false, newErrors, imported) : null
            };
            return rejected;
        }

        if (baseline.Count > 0)
            warnings.Add($"The profile already contained {baseline.Count} validation issue(s); the PBDB import did not add new ones.");

        store.SaveToPath(preview.ProfilePath);
        string summary = $"PBDB taxonomy merged into the profile: {created:N0} taxa added, {matched:N0} existing taxa reused ({enriched:N0} enriched).";
        var result = new TaxonomyImportSummary
        {
            Applied = true,
            Summary = summary,
            ValidationWarnings = warnings,
            ReportPath = saveReport ? WriteReport(preview, true, warnings, imported.Prepend(summary)) : null
        };
        return result;
    }

    private static TaxonomyStore LoadProfile(string profilePath)
    {
        var store = new TaxonomyStore();
        try
        {
            store.LoadFromPath(profilePath);
        }
        catch (JsonException error)
        {
            throw new InvalidOperationException(
                "The taxonomy profile is malformed and will not be modified:\n" + profilePath + "\n\n" + error.Message, error);
        }

        return store;
    }

    /// <summary>Ranks from Kingdom down, so every parent comes before its children.</summary>
    private static IEnumerable<TaxonNode> OrderTopDown(IEnumerable<TaxonNode> taxa) =>
        taxa.OrderBy(taxon =>
            {
                int index = Array.FindIndex(CoreRanks, rank => rank.Equals(taxon.Rank, StringComparison.OrdinalIgnoreCase));
                return index < 0 ? CoreRanks.Length : index;
            })
            .ThenBy(taxon => taxon.Name, StringComparer.CurrentCultureIgnoreCase);

    /// <summary>
    /// A stored PBDB taxon number wins; otherwise the first taxon of the same rank and name.
    /// </summary>
    private static TaxonRow? FindExisting(TaxonomyStore store, TaxonNode taxon)
    {
        if (taxon.PbdbNo is long number)
        {
            TaxonRow? byNumber = store.EnumerateAllTaxa().FirstOrDefault(row => StoredPbdbNo(row) == number);
            if (byNumber is not null)
                return byNumber;
        }

        string rankKey = UnifiedTaxonomyDocument.NormalizeRankKey(taxon.Rank);
        return store.EnumerateAllTaxa().FirstOrDefault(row =>
            UnifiedTaxonomyDocument.NormalizeRankKey(row.RankKey).Equals(rankKey, StringComparison.OrdinalIgnoreCase)
            && string.Equals(row.Name?.Trim(), taxon.Name.Trim(), StringComparison.CurrentCultureIgnoreCase));
    }

    private static long? StoredPbdbNo(TaxonRow row)
    {
        if (row.ExtraJsonFields is null || !row.ExtraJsonFields.TryGetValue(PbdbTaxonNoField, out JsonElement value))
            return null;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out long number))
            return number;
        return value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), out number) ? number : null;
    }

    /// <summary>Adds the PBDB taxon number and the PBDB taxon page once; true when the row changed.</summary>
    private static bool EnrichWithPbdb(TaxonRow row, TaxonNode taxon)
    {
        bool changed = false;
        if (taxon.PbdbNo is long number && StoredPbdbNo(row) is null)
        {
            row.ExtraJsonFields ??= new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
            row.ExtraJsonFields[PbdbTaxonNoField] = JsonSerializer.SerializeToElement(number);
            changed = true;
        }

        if (!string.IsNullOrWhiteSpace(taxon.PbdbTaxonPageUrl))
        {
            row.Reference ??= new List<TaxonReference>();
            if (!row.Reference.Any(reference => string.Equals(reference.Url, taxon.PbdbTaxonPageUrl, StringComparison.OrdinalIgnoreCase)))
            {
                row.Reference.Add(new TaxonReference
                {
                    Type = "PBDB",
                    Title = "Paleobiology Database — " + taxon.Name,
                    Url = taxon.PbdbTaxonPageUrl,
                    Use = "Taxonomic classification imported from PBDB occurrences."
                });
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>"Tyrannosaurus rex" gives TYRANNOSAURUS_REX, then TYRANNOSAURUS_REX_PBDB_&lt;no&gt;, then _2, _3...</summary>
    private static string GenerateKey(TaxonomyStore store, TaxonNode taxon)
    {
        var builder = new StringBuilder();
        foreach (char character in taxon.Name.Trim().ToUpperInvariant())
        {
            if (char.IsLetterOrDigit(character))
                builder.Append(character);
            else if (builder.Length > 0 && builder[builder.Length - 1] != '_')
                builder.Append('_');
        }

        string key = builder.ToString().Trim('_');
        if (key.Length == 0)
            key = "PBDB_TAXON";
        if (store.FindByKey(key) is null)
            return key;

        string numbered = key + "_PBDB_" + (taxon.PbdbNo?.ToString(CultureInfo.InvariantCulture) ?? taxon.Rank.ToUpperInvariant());
        string candidate = numbered;
        for (int counter = 2; store.FindByKey(candidate) is not null; counter++)
            candidate = numbered + "_" + counter.ToString(CultureInfo.InvariantCulture);
        return candidate;
    }

    private static string WriteReport(PbdbImportResult2 preview, bool applied, IEnumerable<string> warnings, IEnumerable<string> lines)
    {
        string folder = Path.GetDirectoryName(preview.ProfilePath) ?? Environment.CurrentDirectory;
        string path = Path.Combine(
            folder,
            Path.GetFileNameWithoutExtension(preview.ProfilePath) + "_PBDB_Import_" +
            DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".txt");
        var report = new List<string>
        {
            "PBDB TAXONOMY IMPORT REPORT",
            "Profile: " + preview.ProfilePath,
            "Query: " + preview.Query.DisplayName,
            "Request: " + preview.RequestUrl,
            "Retrieved (UTC): " + preview.RetrievedAtUtc.ToString("u", CultureInfo.InvariantCulture),
            "Occurrences: " + preview.OccurrenceCount.ToString(CultureInfo.InvariantCulture),
            applied ? "Result: saved" : "Result: NOT saved (validation issues)",
            string.Empty
        };
        report.AddRange(lines);
        report.Add(string.Empty);
        report.AddRange(warnings.Select(warning => "Warning: " + warning));
        Directory.CreateDirectory(folder);
        File.WriteAllLines(path, report);
        return path;
    }
}
