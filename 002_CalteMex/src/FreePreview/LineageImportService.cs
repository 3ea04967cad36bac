/*
 * Imports a WoRMS lineage in two steps. Preview loads the profile, cleans up the lineage rows,
 * appends the target taxon if it is missing, and records for each row whether a stored taxon
 * already matches; the profile is not written. Apply takes that plan, reloads the file and matches
 * every row again. It adds any unknown rank definitions, then walks the rows from the top rank
 * down, creating or filling in taxa while it tracks the parent keys. The file is saved only if
 * validation reports no errors beyond those already present. The two calls share no state except
 * the ImportPlan and the profile file.
 */
using CalteMex.Entities;
using CalteMex.UI;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace FreePreview;

/// <summary>
/// Imports a WoRMS taxon and its ancestors into the currently open CalteMex JSON profile.
/// Existing taxa are reused instead of duplicated and missing ancestors are created.
/// </summary>
internal sealed class LineageImportService
{
    /// <summary>
    /// Keys of the per-row ExtraJsonFields entries this import writes. The AphiaId entry is also
    /// what FindExistingTaxon matches on, which ties a stored row to a WoRMS taxon.
    /// </summary>
    private const string WoRmsAphiaIdField = "WoRmsAphiaId";
    private const string WoRmsRankField = "WoRmsRank";
    private const string WoRmsStatusField = "WoRmsStatus";
    private const string WoRmsValidAphiaIdField = "WoRmsValidAphiaId";
    private const string WoRmsValidNameField = "WoRmsValidName";
    private const string WoRmsLastSynchronizedUtcField = "WoRmsLastSynchronizedUtc";
    private const string WoRmsSourceQueryField = "WoRmsSourceQuery";

    /// <summary>
    /// Creates the exact taxonomy rows from the opened profile that would be imported, without writing the profile.
    /// </summary>
    public ImportPlan Preview(
        string profilePath,
        AphiaRecord searchResult,
        IReadOnlyList<ClassificationNode> lineage,
        string classificationRequestUrl,
        long effectiveAphiaId,
        string effectiveScientificName,
        string? effectiveAuthority,
        bool usesAcceptedTaxon)
    {
        // Even Preview goes through EnsureEditableOrMissing. A malformed profile is rejected
        // before anything is shown, and for a missing file its directory is created.
        string normalizedProfilePath = NormalizeProfilePath(profilePath);
        EnsureEditableOrMissing(normalizedProfilePath);

        var store = new TaxonomyStore();
        store.LoadFromPath(normalizedProfilePath);
        store.RebuildAllIndexes();

        // Drops rows with a non-positive AphiaId or a blank name and keeps only the first row for
        // each AphiaId, in the original order. Example: ids 2, 0, 51, 2 become 2, 51.
        List<ClassificationNode> normalizedRows = lineage
            .Where(static item => item.AphiaId > 0 && !string.IsNullOrWhiteSpace(item.ScientificName))
            .GroupBy(static item => item.AphiaId)
            .Select(static group => group.First())
            .ToList();

        // The target taxon is appended as the last, lowest row when the lineage lacks it. Its rank
        // falls back to "Unranked" when the search result has none.
        if (!normalizedRows.Any(item => item.AphiaId == effectiveAphiaId))
        {
            normalizedRows.Add(new ClassificationNode
            {
                AphiaId = effectiveAphiaId,
                ScientificName = effectiveScientificName,
                Rank = string.IsNullOrWhiteSpace(searchResult.Rank) ? "Unranked" : searchResult.Rank
            });
        }

        var items = new List<ImportRow>();

        for (int index = 0; index < normalizedRows.Count; index++)
        {
            ClassificationNode row = normalizedRows[index];
            // The normalised key drives matching and core-rank detection. The raw rank text is
            // kept for labels and metadata.
            string normalizedRank = UnifiedTaxonomyDocument.NormalizeRankKey(row.Rank);

            bool isCoreRank = TryGetCoreRank(normalizedRank, out _);
            // This lookup only informs the preview. Apply repeats it against a freshly loaded file
            // instead of trusting ExistingKey.
            TaxonRow? existing = FindExistingTaxon(store, row.AphiaId, normalizedRank, row.ScientificName);

            items.Add(new ImportRow
            {
                Position = index + 1,
                AphiaId = row.AphiaId,
                Rank = row.Rank,
                RankKey = normalizedRank,
                ScientificName = row.ScientificName,
                IsCoreRank = isCoreRank,
                ExistingKey = existing?.Key,
                ProposedAction = existing is null
                    ? isCoreRank ? "Add core taxon" : "Add intermediate rank"
                    : $"Use existing [{existing.Key}]"
            });
        }

        // The plan carries the resolved path and the target taxon's details, so Apply needs no
        // other input and writes to the same file that was previewed.
        return new ImportPlan
        {
            SearchResult = searchResult,
            Rows = items,
            ProfilePath = normalizedProfilePath,
            ClassificationRequestUrl = classificationRequestUrl,
            EffectiveAphiaId = effectiveAphiaId,
            EffectiveScientificName = effectiveScientificName,
            EffectiveAuthority = NormalizeNullableText(effectiveAuthority),
            UsesAcceptedTaxon = usesAcceptedTaxon
        };
    }

    /// <summary>
    /// Writes the previewed lineage into the profile identified by the preview.
    /// Existing rows are reused and enriched where possible; missing rows are created and linked.
    /// </summary>
    public ImportResult Apply(ImportPlan preview)
    {
        ArgumentNullException.ThrowIfNull(preview);

        // An empty plan is rejected before the file is checked or loaded.
        if (preview.Rows.Count == 0)
        {
            throw new InvalidOperationException("There is no WoRMS lineage to import.");
        }

        EnsureEditableOrMissing(preview.ProfilePath);

        var store = new TaxonomyStore();
        store.LoadFromPath(preview.ProfilePath);
        store.RebuildAllIndexes();
        // Snapshot of the errors the profile already had. Later, only errors outside this set
        // block the save.
        var baselineValidation = store.Validate().ToHashSet(StringComparer.Ordinal);

        // Rank definitions are added before any taxa, so every new row's RankKey already has a
        // definition when validation runs.
        int addedRankDefinitions = EnsureRankDefinitions(store, preview.Rows);

        int createdCoreTaxa = 0;
        int createdIntermediateTaxa = 0;
        int matchedExistingTaxa = 0;
        int enrichedExistingTaxa = 0;
        var warnings = new List<string>();

        // parentKey is always the previous row's key, while lastCoreKey is the most recent
        // core-rank row. Example: Kingdom, Phylum, Subphylum, Class with Subphylum not core.
        // Subphylum gets ParentKey = Phylum, and Class gets ParentKey = Phylum with
        // LineageParentKey = Subphylum.
        string? parentKey = null;
        string? lastCoreKey = null;

        // Position follows top-down lineage order, and that order is what makes the parent
        // tracking correct.
        foreach (ImportRow item in preview.Rows.OrderBy(static item => item.Position))
        {
            // Matching is done again here, because the profile may have changed since the preview.
            TaxonRow? existing = FindExistingTaxon(
                store,
                item.AphiaId,
                item.RankKey,
                item.ScientificName);

            bool existedBefore = existing is not null;
            bool isEffectiveTaxon = item.AphiaId == preview.EffectiveAphiaId;
            bool rowWasEnriched = false;
            TaxonRow? created = null;

            if (existing is null)
            {
                // New keys are derived from the scientific name and checked against every existing
                // key.
                string key = GenerateStableTaxonKey(
                    store,
                    item.ScientificName,
                    item.AphiaId);

                // Core rows hang under the last core row, while intermediate rows hang under the
                // row directly above them. Only the target taxon receives the authority.
                created = new TaxonRow
                {
                    Key = key,
                    RankKey = item.RankKey,
                    ParentKey = item.IsCoreRank ? lastCoreKey : parentKey,
                    LineageParentKey = parentKey,
                    Name = item.ScientificName,
                    Author = isEffectiveTaxon ? preview.EffectiveAuthority : null,
                    Description = null,
                    AnatomyMorphologyImagePath = null,
                    Reference = null
                };

                if (item.IsCoreRank && TryGetCoreRank(item.RankKey, out TaxonomyLevel coreLevel))
                {
                    // A kingdom is always a root, so both of its parent links are cleared.
                    if (coreLevel == TaxonomyLevel.Kingdom)
                    {
                        created.ParentKey = null;
                        created.LineageParentKey = null;
                    }

                    // Core ranks are stored in their level's collection, and every other rank goes
                    // to the additional taxa.
                    store.GetAll(coreLevel).Add(created);
                    createdCoreTaxa++;
                }
                else
                {
                    store.AddAdditionalTaxon(created);
                    createdIntermediateTaxa++;
                }
            }
            else
            {
                matchedExistingTaxa++;

                // Existing links are never overwritten; only a blank ParentKey is filled. A
                // kingdom is never given a parent.
                if (string.IsNullOrWhiteSpace(existing.ParentKey))
                {
                    string? preferredParent = item.IsCoreRank ? lastCoreKey : parentKey;

                    if (!string.IsNullOrWhiteSpace(preferredParent)
                        && !item.RankKey.Equals("kingdom", StringComparison.OrdinalIgnoreCase))
                    {
                        existing.ParentKey = preferredParent;
                        rowWasEnriched = true;
                    }
                }

                // The lineage parent is filled under the same rule: only when it is blank, there
                // is a previous row and the row is not a kingdom.
                if (string.IsNullOrWhiteSpace(existing.LineageParentKey)
                    && !string.IsNullOrWhiteSpace(parentKey)
                    && !item.RankKey.Equals("kingdom", StringComparison.OrdinalIgnoreCase))
                {
                    existing.LineageParentKey = parentKey;
                    rowWasEnriched = true;
                }

                // The authority is added only to the target taxon, and only when the stored one is
                // blank.
                if (isEffectiveTaxon
                    && string.IsNullOrWhiteSpace(existing.Author)
                    && !string.IsNullOrWhiteSpace(preview.EffectiveAuthority))
                {
                    existing.Author = preview.EffectiveAuthority;
                    rowWasEnriched = true;
                }
            }

            // created is non-null whenever existing is null, so the ! is safe.
            TaxonRow persisted = existing ?? created!;

            // WoRMS metadata and the reference link are written to both new and matched rows.
            if (EnrichWithWormsMetadata(
                persisted,
                item,
                preview,
                isEffectiveTaxon))
            {
                rowWasEnriched = true;
            }

            // Only rows that existed before this import count as enriched. New rows are counted as
            // created instead.
            if (existedBefore && rowWasEnriched)
            {
                enrichedExistingTaxa++;
            }

            // Both trackers advance to this row's key, whether it was created or matched, so the
            // next row links to it.
            if (item.IsCoreRank)
            {
                lastCoreKey = persisted.Key;
            }

            parentKey = persisted.Key;
        }

        store.RebuildAllIndexes();
        // Indexes are rebuilt first so that validation sees the new rows. Errors that were already
        // present are filtered out.
        var validationErrors = store.Validate().Where(error => !baselineValidation.Contains(error)).ToList();

        if (validationErrors.Count > 0)
        {
            // At most 20 errors are listed. Example: 23 new errors give 20 lines plus "... and 3
            // more.".
            string shownErrors = string.Join(
                "\n",
                validationErrors.Take(20));

            if (validationErrors.Count > 20)
            {
                shownErrors += $"\n... and {validationErrors.Count - 20} more.";
            }

            // Throwing here means SaveToPath is never reached, so the file on disk stays
            // unchanged.
            throw new InvalidOperationException(
                "The WoRMS lineage was not saved because it would introduce taxonomy validation errors:" +
                "\n\n" + shownErrors);
        }

        // Errors that were already present do not stop the save but are reported as a warning.
        if (baselineValidation.Count > 0)
        {
            warnings.Add(
                $"The profile already contained {baselineValidation.Count} validation issue(s); the WoRMS import did not add new ones.");
        }

        store.SaveToPath(preview.ProfilePath);

        return new ImportResult
        {
            CreatedCoreTaxa = createdCoreTaxa,
            CreatedIntermediateTaxa = createdIntermediateTaxa,
            MatchedExistingTaxa = matchedExistingTaxa,
            EnrichedExistingTaxa = enrichedExistingTaxa,
            RankDefinitionsAdded = addedRankDefinitions,
            Warnings = warnings,
            ProfilePath = preview.ProfilePath
        };
    }

    /// <summary>
    /// Preview stores the result in the plan, so Apply uses the resolved path without resolving it
    /// again.
    /// </summary>
    internal static string NormalizeProfilePath(string profilePath)
    {
        return PbdbTaxonomyImporter.ResolveProfilePath(profilePath);
    }

    private static void EnsureEditableOrMissing(string profilePath)
    {
        // A missing profile is acceptable and its folder is created. Only an existing file is
        // checked.
        if (!File.Exists(profilePath))
        {
            string? directory = Path.GetDirectoryName(profilePath);

            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            return;
        }

        // Only the JsonException is wrapped with the path. The non-object error and file read
        // errors propagate unchanged.
        try
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(profilePath));

            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidOperationException("The taxonomy JSON root must be an object.");
            }
        }
        catch (JsonException jsonException)
        {
            throw new InvalidOperationException(
                "The taxonomy profile is malformed and will not be modified:\n" +
                profilePath + "\n\n" + jsonException.Message,
                jsonException);
        }
    }

    private static int EnsureRankDefinitions(
        TaxonomyStore store,
        IReadOnlyList<ImportRow> rows)
    {
        // The definitions are cloned, so the store only sees changes through SetRankDefinitions.
        var definitions = store.GetRankDefinitions().Select(static item => item.Clone()).ToList();

        // Keys are normalised and compared case-insensitively. Two stored keys that normalise to
        // the same value make ToDictionary throw.
        var known = definitions
            .Where(static item => !string.IsNullOrWhiteSpace(item.Key))
            .ToDictionary(
                static item => UnifiedTaxonomyDocument.NormalizeRankKey(item.Key),
                static item => item,
                StringComparer.OrdinalIgnoreCase);

        int addedCount = 0;

        for (int index = 0; index < rows.Count; index++)
        {
            ImportRow row = rows[index];

            // Rows with a blank rank, or a rank that is already defined, including one added
            // earlier in this loop, are skipped.
            if (string.IsNullOrWhiteSpace(row.RankKey) || known.ContainsKey(row.RankKey))
            {
                continue;
            }

            // The label prefers the WoRMS rank text, trimmed, over a generated label. Added ranks
            // are never core ranks, never allow multiples and are enabled.
            var definition = new TaxonomicRankDefinition
            {
                Key = row.RankKey,
                Label = string.IsNullOrWhiteSpace(row.Rank)
                    ? UnifiedTaxonomyDocument.FriendlyRankLabel(row.RankKey)
                    : row.Rank.Trim(),
                SortOrder = CalculateUsefulSortOrder(rows, index, known),
                IsCoreRank = false,
                AllowMultiple = false,
                IsEnabled = true
            };

            definitions.Add(definition);
            // Registering the new definition at once lets later rows with the same rank skip it
            // and use its sort order as a neighbour.
            known[definition.Key] = definition;
            addedCount++;
        }

        // The definitions are written back only when something was added.
        if (addedCount > 0)
        {
            store.SetRankDefinitions(definitions);
        }

        return addedCount;
    }

    /// <summary>
    /// Places a new rank between the nearest known ranks above and below it in this lineage.
    /// </summary>
    private static int CalculateUsefulSortOrder(
        IReadOnlyList<ImportRow> rows,
        int currentIndex,
        IReadOnlyDictionary<string, TaxonomicRankDefinition> knownDefinitions)
    {
        int? previousSortOrder = null;
        int? nextSortOrder = null;

        for (int previousIndex = currentIndex - 1; previousIndex >= 0; previousIndex--)
        {
            if (knownDefinitions.TryGetValue(rows[previousIndex].RankKey, out TaxonomicRankDefinition? previous))
            {
                previousSortOrder = previous.SortOrder;
                break;
            }
        }

        for (int nextIndex = currentIndex + 1; nextIndex < rows.Count; nextIndex++)
        {
            if (knownDefinitions.TryGetValue(rows[nextIndex].RankKey, out TaxonomicRankDefinition? next))
            {
                nextSortOrder = next.SortOrder;
                break;
            }
        }

        // With a real gap the new rank goes halfway. Example: 300 above and 400 below give 350.
        // With 300 and 301 there is no room, so the next branch gives 310.
        if (previousSortOrder.HasValue && nextSortOrder.HasValue && nextSortOrder.Value > previousSortOrder.Value + 1)
        {
            return previousSortOrder.Value + Math.Max(
                1,
                (nextSortOrder.Value - previousSortOrder.Value) / 2);
        }

        if (previousSortOrder.HasValue)
        {
            // Only a known rank above: the new rank goes 10 after it.
            return previousSortOrder.Value + 10;
        }

        if (nextSortOrder.HasValue)
        {
            // Only a known rank below: the new rank goes 10 before it, but never under 1. Example:
            // 5 gives 1.
            return Math.Max(1, nextSortOrder.Value - 10);
        }

        // No known neighbours: a fallback based on position. Example: index 2 gives 870.
        return 850 + currentIndex * 10;
    }

    private static TaxonRow? FindExistingTaxon(
        TaxonomyStore store,
        long aphiaId,
        string normalizedRank,
        string scientificName)
    {
        // A stored AphiaId match takes priority over everything else. Otherwise the first row
        // without a stored AphiaId, with the same normalised rank and a case-insensitive name
        // match is used.
        foreach (TaxonRow row in store.EnumerateAllTaxa())
        {
            if (TryGetWormsAphiaId(row) == aphiaId)
            {
                return row;
            }
        }

        // The rank is normalised again, so callers may also pass a raw rank.
        string rankKey = UnifiedTaxonomyDocument.NormalizeRankKey(normalizedRank);

        // Rows tied to a different AphiaId never match by name, which keeps distinct WoRMS taxa
        // apart. The name comparison uses the current culture.
        return store.EnumerateAllTaxa().FirstOrDefault(row =>
            TryGetWormsAphiaId(row) is null
            && UnifiedTaxonomyDocument.NormalizeRankKey(row.RankKey)
                .Equals(rankKey, StringComparison.OrdinalIgnoreCase)
            && string.Equals(row.Name, scientificName, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// Returns true when the extra fields differ after writing, or when a reference link had to be
    /// added.
    /// </summary>
    private static bool EnrichWithWormsMetadata(
        TaxonRow row,
        ImportRow rankItem,
        ImportPlan preview,
        bool isEffectiveTaxon)
    {
        bool changed = false;

        // A serialised snapshot is compared afterwards, because SetExtraField overwrites entries
        // in place.
        string before = SerializeFields(row.ExtraJsonFields);

        SetExtraField(row, WoRmsAphiaIdField, rankItem.AphiaId);
        SetExtraField(row, WoRmsRankField, rankItem.Rank);
        // The "O" format stores a round-trippable UTC timestamp that does not depend on culture.
        SetExtraField(row, WoRmsLastSynchronizedUtcField, DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        SetExtraField(row, WoRmsSourceQueryField, preview.ClassificationRequestUrl);

        if (isEffectiveTaxon)
        {
            // When the accepted taxon is being imported, it describes itself as accepted.
            // Otherwise the search result's status and valid id and name are used.
            string? status = preview.UsesAcceptedTaxon
                ? "accepted"
                : preview.SearchResult.Status;

            long? validAphiaId = preview.UsesAcceptedTaxon
                ? preview.EffectiveAphiaId
                : preview.SearchResult.ValidAphiaId;

            string? validName = preview.UsesAcceptedTaxon
                ? preview.EffectiveScientificName
                : preview.SearchResult.ValidName;

            // Blank or missing values are skipped, so values stored by an earlier import stay.
            if (!string.IsNullOrWhiteSpace(status))
            {
                SetExtraField(row, WoRmsStatusField, status);
            }

            if (validAphiaId.HasValue)
            {
                SetExtraField(row, WoRmsValidAphiaIdField, validAphiaId.Value);
            }

            if (!string.IsNullOrWhiteSpace(validName))
            {
                SetExtraField(row, WoRmsValidNameField, validName);
            }
        }

        if (!SerializeFields(row.ExtraJsonFields).Equals(before, StringComparison.Ordinal))
        {
            changed = true;
        }

        // Builds one taxon page URL for each AphiaId.
        string taxonUrl = "https://www.marinespecies.org/aphia.php?p=taxdetails&id=" +
                          rankItem.AphiaId.ToString(CultureInfo.InvariantCulture);

        row.Reference ??= new List<TaxonReference>();

        // The link is added only once; an existing reference with the same URL, ignoring case,
        // counts as present.
        if (!row.Reference.Any(reference =>
                !string.IsNullOrWhiteSpace(reference.Url)
                && reference.Url.Equals(taxonUrl, StringComparison.OrdinalIgnoreCase)))
        {
            row.Reference.Add(new TaxonReference
            {
                Type = "WoRMS / marine taxonomy",
                Title = "World Register of Marine Species — " + rankItem.ScientificName,
                Url = taxonUrl,
                Use = "Taxonomic identity and classification imported on demand from WoRMS."
            });

            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Reads the AphiaId whether it was stored as a JSON number or a numeric string. Any other form
    /// counts as untagged.
    /// </summary>
    private static long? TryGetWormsAphiaId(TaxonRow row)
    {
        if (row.ExtraJsonFields is null
            || !row.ExtraJsonFields.TryGetValue(WoRmsAphiaIdField, out JsonElement value))
        {
            return null;
        }

        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out long number))
        {
            return number;
        }

        if (value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), out number))
        {
            return number;
        }

        return null;
    }

    private static void SetExtraField<T>(TaxonRow row, string fieldName, T value)
    {
        // A dictionary created here ignores case in field names.
        row.ExtraJsonFields ??= new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        row.ExtraJsonFields[fieldName] = JsonSerializer.SerializeToElement(value);
    }

    private static string SerializeFields(Dictionary<string, JsonElement>? fields)
    {
        // Null fields serialise to an empty string. A row with no extra fields therefore always
        // shows a change once fields are added.
        return fields is null ? string.Empty : JsonSerializer.Serialize(fields);
    }

    /// <summary>
    /// Example: "Homo sapiens" with id 123 gives "HOMO_SAPIENS". If that is taken it gives
    /// "HOMO_SAPIENS_WORMS_123", then "_2", "_3" and so on.
    /// </summary>
    private static string GenerateStableTaxonKey(
        TaxonomyStore store,
        string scientificName,
        long aphiaId)
    {
        // The set of keys is taken again on every call and ignores case, so keys that differ only
        // in case count as collisions.
        var existingKeys = store
            .EnumerateAllTaxa()
            .Where(static row => !string.IsNullOrWhiteSpace(row.Key))
            .Select(static row => row.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        string readableBase = SafeInternalId(scientificName);

        if (string.IsNullOrWhiteSpace(readableBase))
        {
            // Names without any letters or digits fall back to a fixed base.
            readableBase = "WORMS_TAXON";
        }

        if (!existingKeys.Contains(readableBase))
        {
            return readableBase;
        }

        string aphiaBased = readableBase + "_WORMS_" + aphiaId.ToString(CultureInfo.InvariantCulture);

        if (!existingKeys.Contains(aphiaBased))
        {
            return aphiaBased;
        }

        // Suffixes start at 2, with the unsuffixed aphiaBased key counting as the first.
        int counter = 2;

        while (existingKeys.Contains($"{aphiaBased}_{counter}"))
        {
            counter++;
        }

        return $"{aphiaBased}_{counter}";
    }

    /// <summary>
    /// Upper-cases the name, keeps letters and digits and collapses each run of other characters
    /// into one underscore. Example: " Abra alba (juv.) " gives "ABRA_ALBA_JUV".
    /// </summary>
    private static string SafeInternalId(string value)
    {
        var builder = new StringBuilder();

        foreach (char character in value.Trim().ToUpperInvariant())
        {
            if (char.IsLetterOrDigit(character))
            {
                builder.Append(character);
            }
            else if (builder.Length > 0 && builder[^1] != '_')
            {
                builder.Append('_');
            }
        }

        return builder.ToString().Trim('_');
    }

    private static bool TryGetCoreRank(string rankKey, out TaxonomyLevel level)
    {
        // A rank counts as core when its normalised key parses, ignoring case, as a TaxonomyLevel
        // name.
        return Enum.TryParse(UnifiedTaxonomyDocument.NormalizeRankKey(rankKey), true, out level);
    }

    private static string? NormalizeNullableText(string? value)
    {
        // Turns a blank authority into null, so the check for a blank author never copies
        // whitespace.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
