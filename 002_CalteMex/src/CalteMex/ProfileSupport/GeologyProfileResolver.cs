/*
 * Resolves a specimen record's geology profile to a JSON catalog file, loads and caches that
 * catalog, and turns its entries into dropdown lists, canonical dropdown values and filled-in
 * record sections. The profile name comes from the record's geology profile, falling back to its
 * dropdown profile, and is looked up as a bare file in the working directory and then by name in
 * the configured geology folder. LoadCatalog keeps one parsed catalog per full path in a shared
 * dictionary guarded by a lock, reusing it while the file's last-write time and length are
 * unchanged. Every list, canonicalize, find and apply method loads the catalog first, then matches
 * ids and legacy ids ordinally and names or synonyms with current-culture rules, ignoring case and
 * outer whitespace. ApplyLocalityContext uses these lookups to write provenance, stratigraphy,
 * age, paleocoordinate and reference fields from one chosen locality.
 */
using System.Globalization;
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.Geology.Domain;
using CalteMex.Geology.Persistence;
using WinFormsMdiPrototype;

namespace CalteMex.ProfileSupport;

public static class GeologyProfileResolver
{
    /// <summary>
    /// A parsed catalog plus the file's last-write time and length taken when it was stored; both
    /// must equal a fresh stat of the file for the entry to be reused.
    /// </summary>
    private sealed class CacheEntry
    {
        public DateTime LastWriteUtc { get; init; }
        public long FileLength { get; init; }
        public GeologyCatalog Catalog { get; init; } = new();
    }

    /// <summary>
    /// Guards every read and write of Cache. Keys are full paths compared ignoring case, so two
    /// spellings that differ only in case share one entry.
    /// </summary>
    private static readonly object CacheLock = new();
    private static readonly Dictionary<string, CacheEntry> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Prefers the explicit geology profile and uses the dropdown profile only when that normalizes
    /// to blank; a null record or identity yields null through the null-conditionals. For example,
    /// a geology profile of " \"Basin.json\" " gives "Basin".
    /// </summary>
    public static string GetGeologyProfileName(MuseumSpecimenRecord record)
    {
        var explicitName = NormalizeArtifactName(record?.RecordIdentity?.GeologyProfile);
        if (!string.IsNullOrWhiteSpace(explicitName))
            return explicitName;

        return NormalizeArtifactName(record?.RecordIdentity?.DropdownProfile);
    }

    public static string? ResolveGeologyProfileFile(MuseumSpecimenRecord record)
        => ResolveGeologyProfileFile(GetGeologyProfileName(record));

    /// <summary>
    /// Returns a full path, or null when the name is blank or no file is found. Lookup order is a
    /// bare file in the working directory, then "&lt;name&gt;.json" in each candidate folder, then
    /// a case-insensitive scan of that folder's JSON files.
    /// </summary>
    public static string? ResolveGeologyProfileFile(string? profileName)
    {
        var normalizedName = NormalizeArtifactName(profileName);
        if (string.IsNullOrWhiteSpace(normalizedName))
            return null;

        try
        {
            // Normalization has already removed any directory and extension, so this only finds an
            // extensionless file of that bare name relative to the current working directory.
            // Exceptions are swallowed so that the folder search still runs.
            if (File.Exists(normalizedName))
                return Path.GetFullPath(normalizedName);
        }
        catch { }

        foreach (var directory in DistinctExistingDirectories(GetCandidateDirectories()))
        {
            var filePath = Path.Combine(directory, normalizedName + ".json");
            if (File.Exists(filePath))
                return Path.GetFullPath(filePath);

            // This catches files whose stem differs from the name only in case, such as
            // "basin.JSON" for "Basin". The first match in enumeration order wins, and an
            // enumeration error skips that folder.
            try
            {
                foreach (var candidate in Directory.EnumerateFiles(directory, "*.json", SearchOption.TopDirectoryOnly))
                {
                    var candidateName = Path.GetFileNameWithoutExtension(candidate);
                    if (candidateName.Equals(normalizedName, StringComparison.OrdinalIgnoreCase))
                        return Path.GetFullPath(candidate);
                }
            }
            catch { }
        }

        return null;
    }

    /// <summary>
    /// Returns null when no file resolves, the file cannot be stat'ed or its JSON is invalid.
    /// Otherwise it returns the cached catalog when the stat matches, or parses, normalizes and
    /// caches a new one.
    /// </summary>
    public static GeologyCatalog? LoadCatalog(MuseumSpecimenRecord record)
    {
        var filePath = ResolveGeologyProfileFile(record);
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            return null;

        DateTime lastWriteUtc;
        long fileLength;
        // The file can vanish or become unreadable between the existence check and this stat; that
        // case returns null instead of throwing.
        try
        {
            var fileInfo = new FileInfo(filePath);
            lastWriteUtc = fileInfo.LastWriteTimeUtc;
            fileLength = fileInfo.Length;
        }
        catch
        {
            return null;
        }

        // The lock covers only the lookup and the store, so parsing never blocks other callers.
        // Two concurrent misses on the same file each parse it, and the later store replaces the
        // earlier entry.
        lock (CacheLock)
        {
            // Both values must match. An edit that changes the length but keeps the same timestamp
            // still forces a reload.
            if (Cache.TryGetValue(filePath, out var cached) &&
                cached.LastWriteUtc == lastWriteUtc &&
                cached.FileLength == fileLength)
            {
                return cached.Catalog;
            }
        }

        var result = new JsonGeologyCatalogStore().Load(filePath);
        // An invalid file returns null and leaves any older entry in place. Because its stat no
        // longer matches, the next call parses the file again.
        if (!result.IsValidJson)
            return null;

        // The file stem is passed to Normalize before the catalog is stored, so later cache hits
        // return this same already-normalized instance.
        result.Catalog.Normalize(Path.GetFileNameWithoutExtension(filePath));

        lock (CacheLock)
        {
            Cache[filePath] = new CacheEntry
            {
                LastWriteUtc = lastWriteUtc,
                FileLength = fileLength,
                Catalog = result.Catalog
            };
        }

        return result.Catalog;
    }

    /// <summary>
    /// Empties the cache, so the next LoadCatalog for each file parses it again even if the file is
    /// unchanged.
    /// </summary>
    public static void ClearCache()
    {
        lock (CacheLock)
        {
            Cache.Clear();
        }
    }

    /// <summary>
    /// Returns active units of the given rank sorted by name. The parent id is first mapped through
    /// ids and legacy ids to the current id. An unknown parent maps to null, which drops the parent
    /// filter and returns every unit of that rank.
    /// </summary>
    public static List<DropdownItem2> LoadGeologicalUnits(
        MuseumSpecimenRecord record,
        GeologicalUnitRank rank,
        string? parentId = null)
    {
        var catalog = LoadCatalog(record);
        if (catalog is null)
            return [];

        var canonicalParent = CanonicalizeUnitId(catalog, parentId);

        IEnumerable<GeologicalUnit> units = catalog.GeologicalUnits
            .Where(item => item.IsActive && item.Rank == rank);

        if (!string.IsNullOrWhiteSpace(canonicalParent))
            units = units.Where(item => NamesMatch(item.ParentUnitId, canonicalParent));

        return units
            .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(ToDropdownItem)
            .ToList();
    }

    /// <summary>
    /// Unlike units, a parent filter that matches nothing is discarded, so all ages of the rank are
    /// returned. Results sort oldest first by older boundary, with missing boundaries treated as
    /// -1. For example, 145, null and 66 order as 145, 66, null, and ties are ordered by name.
    /// </summary>
    public static List<DropdownItem2> LoadStratigraphicAges(
        MuseumSpecimenRecord record,
        StratigraphicAgeRank rank,
        string? parentId = null)
    {
        var catalog = LoadCatalog(record);
        if (catalog is null)
            return [];

        var canonicalParent = CanonicalizeAgeId(catalog, parentId);

        IEnumerable<StratigraphicAge> ages = catalog.StratigraphicAges
            .Where(item => item.IsActive && item.Rank == rank);

        if (!string.IsNullOrWhiteSpace(canonicalParent))
        {
            var filtered = ages.Where(item => NamesMatch(item.ParentAgeId, canonicalParent)).ToList();
            if (filtered.Count > 0)
                ages = filtered;
        }

        return ages
            .OrderByDescending(item => item.OlderBoundaryMa ?? -1m)
            .ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(ToDropdownItem)
            .ToList();
    }

    /// <summary>
    /// A missing catalog yields an empty list through the null-coalescing fallback, the same as
    /// LoadEnvironments below.
    /// </summary>
    public static List<DropdownItem2> LoadLithologies(MuseumSpecimenRecord record)
    {
        var catalog = LoadCatalog(record);

        return catalog?.Lithologies
            .Where(item => item.IsActive)
            .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(ToDropdownItem)
            .ToList() ?? new();
    }

    public static List<DropdownItem2> LoadEnvironments(MuseumSpecimenRecord record)
    {
        var catalog = LoadCatalog(record);

        return catalog?.Environments
            .Where(item => item.IsActive)
            .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(ToDropdownItem)
            .ToList() ?? new();
    }

    /// <summary>
    /// regionsOnly selects Region and GeographicArea; otherwise CollectingSite, Outcrop and Other
    /// are returned. Any other kind appears in neither list.
    /// </summary>
    public static List<DropdownItem2> LoadLocalities(MuseumSpecimenRecord record, bool regionsOnly)
    {
        var catalog = LoadCatalog(record);
        if (catalog is null)
            return [];

        IEnumerable<GeologicalLocality> localities = catalog.Localities
            .Where(item => item.IsActive);

        localities = regionsOnly
            ? localities.Where(item => item.Kind is GeologicalLocalityKind.Region or GeologicalLocalityKind.GeographicArea)
            : localities.Where(item => item.Kind is GeologicalLocalityKind.CollectingSite or GeologicalLocalityKind.Outcrop or GeologicalLocalityKind.Other);

        return localities
            .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(ToDropdownItem)
            .ToList();
    }

    /// <summary>
    /// An optional rank narrows the candidates. A null value returns null, and a value with no
    /// match, or no catalog, comes back as a new value carrying the caller's id and label.
    /// </summary>
    public static DropdownValue2? CanonicalizeUnit(
        MuseumSpecimenRecord record,
        DropdownValue2? value,
        GeologicalUnitRank? expectedRank = null)
    {
        var catalog = LoadCatalog(record);
        var items = catalog?.GeologicalUnits ?? Enumerable.Empty<GeologicalUnit>();
        if (expectedRank.HasValue)
            items = items.Where(item => item.Rank == expectedRank.Value);

        return CanonicalizeReferenceValue(value, items, item => item.Name, item => item.Synonyms);
    }

    public static DropdownValue2? CanonicalizeAge(
        MuseumSpecimenRecord record,
        DropdownValue2? value,
        StratigraphicAgeRank? expectedRank = null)
    {
        var catalog = LoadCatalog(record);
        var items = catalog?.StratigraphicAges ?? Enumerable.Empty<StratigraphicAge>();
        if (expectedRank.HasValue)
            items = items.Where(item => item.Rank == expectedRank.Value);

        return CanonicalizeReferenceValue(value, items, item => item.Name, item => item.Synonyms);
    }

    public static DropdownValue2? CanonicalizeLithology(MuseumSpecimenRecord record, DropdownValue2? value)
    {
        var catalog = LoadCatalog(record);
        return CanonicalizeReferenceValue(
            value,
            catalog?.Lithologies ?? Enumerable.Empty<Lithology>(),
            item => item.Name,
            item => item.Synonyms);
    }

    public static DropdownValue2? CanonicalizeEnvironment(MuseumSpecimenRecord record, DropdownValue2? value)
    {
        var catalog = LoadCatalog(record);
        return CanonicalizeReferenceValue(
            value,
            catalog?.Environments ?? Enumerable.Empty<DepositionalEnvironment>(),
            item => item.Name,
            item => item.Synonyms);
    }

    /// <summary>
    /// Localities pass no synonyms, so label matching for them compares the name only.
    /// </summary>
    public static DropdownValue2? CanonicalizeLocality(MuseumSpecimenRecord record, DropdownValue2? value)
    {
        var catalog = LoadCatalog(record);
        return CanonicalizeReferenceValue(
            value,
            catalog?.Localities ?? Enumerable.Empty<GeologicalLocality>(),
            item => item.Name,
            _ => []);
    }

    /// <summary>
    /// Returns the catalog entry itself. Unlike the list methods, these finders do not filter on
    /// IsActive, so inactive entries still match.
    /// </summary>
    public static StratigraphicAge? FindAge(MuseumSpecimenRecord record, DropdownValue2? value)
    {
        var catalog = LoadCatalog(record);
        return FindReferenceValue(
            value,
            catalog?.StratigraphicAges ?? Enumerable.Empty<StratigraphicAge>(),
            item => item.Name,
            item => item.Synonyms);
    }

    public static GeologicalUnit? FindUnit(MuseumSpecimenRecord record, DropdownValue2? value)
    {
        var catalog = LoadCatalog(record);
        return FindReferenceValue(
            value,
            catalog?.GeologicalUnits ?? Enumerable.Empty<GeologicalUnit>(),
            item => item.Name,
            item => item.Synonyms);
    }

    public static GeologicalLocality? FindLocality(MuseumSpecimenRecord record, DropdownValue2? value)
    {
        var catalog = LoadCatalog(record);
        return FindReferenceValue(
            value,
            catalog?.Localities ?? Enumerable.Empty<GeologicalLocality>(),
            item => item.Name,
            _ => []);
    }

    /// <summary>
    /// Throws only on a null record. Without a catalog or a matching locality it returns with the
    /// record untouched. Otherwise it overwrites locality, optional region and coordinates,
    /// stratigraphy, lithology, environment, age, paleocoordinate and references, using only what
    /// the catalog provides.
    /// </summary>
    public static void ApplyLocalityContext(MuseumSpecimenRecord record, DropdownValue2? selectedLocality)
    {
        ArgumentNullException.ThrowIfNull(record);

        var catalog = LoadCatalog(record);
        var locality = FindReferenceValue(
            selectedLocality,
            catalog?.Localities ?? Enumerable.Empty<GeologicalLocality>(),
            item => item.Name,
            _ => []);

        if (catalog is null || locality is null)
            return;

        record.Provenance ??= new Provenance();
        record.Provenance.Locality = new DropdownValue2 { Id = locality.Id, Label = locality.Name };

        // Region text is resolved to an active region or area locality by name; with no match, the
        // text is kept with a null id. When the locality has no region, the existing
        // Provenance.Region is left as it is.
        if (!string.IsNullOrWhiteSpace(locality.Region))
        {
            var regionMatch = catalog.Localities.FirstOrDefault(item =>
                item.IsActive &&
                (item.Kind is GeologicalLocalityKind.Region or GeologicalLocalityKind.GeographicArea) &&
                NamesOnlyMatch(item.Name, locality.Region));
            record.Provenance.Region = regionMatch is not null
                ? new DropdownValue2 { Id = regionMatch.Id, Label = regionMatch.Name }
                : new DropdownValue2 { Id = null, Label = locality.Region };
        }

        // Values are written in invariant culture with up to six decimals, so 12.3456789 becomes
        // "12.345679". A missing latitude or longitude keeps the old one, and uncertainty is
        // written only when at least one coordinate exists.
        if (locality.Latitude.HasValue || locality.Longitude.HasValue)
        {
            record.Provenance.GpsCoordinates ??= new GpsCoordinates();

            if (locality.Latitude.HasValue)
                record.Provenance.GpsCoordinates.Latitude = locality.Latitude.Value.ToString("0.######", CultureInfo.InvariantCulture);

            if (locality.Longitude.HasValue)
                record.Provenance.GpsCoordinates.Longitude = locality.Longitude.Value.ToString("0.######", CultureInfo.InvariantCulture);

            if (locality.CoordinateUncertaintyM.HasValue)
                record.Provenance.GpsCoordinates.PrecisionM = locality.CoordinateUncertaintyM.Value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        // The subsections are created on demand because the steps below write into them directly.
        record.GeologyAndContext ??= new GeologyAndContext();
        record.GeologyAndContext.Lithostratigraphy ??= new Lithostratigraphic();
        record.GeologyAndContext.ObservedLithology ??= new ObservedLithology();
        record.GeologyAndContext.GeologicalAge ??= new GeologicalAge();

        // The lithostratigraphic region is a separate copy of the provenance region, and a null
        // provenance region clears it.
        record.GeologyAndContext.Lithostratigraphy.Region = record.Provenance.Region is null
            ? null
            : new DropdownValue2 { Id = record.Provenance.Region.Id, Label = record.Provenance.Region.Label };

        // This overwrites Group, Formation, Member and Bed, setting to null any rank the
        // locality's unit chain does not contain.
        PopulateLithostratigraphy(catalog, record.GeologyAndContext.Lithostratigraphy, locality.GeologicalUnitIds);

        // Takes the first of the locality's lithology ids that resolves; when none resolves, the
        // record's current lithology is kept. Environment below follows the same rule.
        var lithology = FindReferenceValue(catalog.Lithologies, locality.LithologyIds);
        if (lithology is not null)
            record.GeologyAndContext.ObservedLithology.Lithology = new DropdownValue2 { Id = lithology.Id, Label = lithology.Name };

        var environment = FindReferenceValue(catalog.Environments, locality.EnvironmentIds);
        if (environment is not null)
            record.GeologyAndContext.Lithostratigraphy.DepositionalEnvironment = new DropdownValue2 { Id = environment.Id, Label = environment.Name };

        // Chooses the most specific resolvable age. The descending sort is stable, so equal ranks
        // keep the locality's id order. For example, a Period (3) and a Stage (5) give the Stage.
        var preferredAge = locality.StratigraphicAgeIds
            .Select(ageId => FindById(catalog.StratigraphicAges, ageId))
            .Where(age => age is not null)
            .Cast<StratigraphicAge>()
            .OrderByDescending(age => GetAgeRankSpecificity(age.Rank))
            .FirstOrDefault();

        if (preferredAge is not null)
            PopulateGeologicalAge(catalog, record.GeologyAndContext.GeologicalAge, preferredAge);

        // Prefers a row for this locality and the chosen age, otherwise the locality's first row.
        // With no row, the record's current paleocoordinate is kept.
        var paleoRecord = FindPaleocoordinateRecord(catalog, locality.Id, preferredAge?.Id);
        if (paleoRecord is not null)
        {
            record.GeologyAndContext.Paleocoordinate = new DropdownValue2
            {
                Id = paleoRecord.Id,
                Label = FormatPaleocoordinateLabel(paleoRecord)
            };
        }

        // Reference ids come from the locality and from each of its units, ages, lithologies and
        // environments. Duplicates are removed ignoring case while the first-seen order is kept.
        var referenceIds = locality.ReferenceIds
            .Concat(locality.GeologicalUnitIds.SelectMany(id => FindById(catalog.GeologicalUnits, id)?.ReferenceIds ?? Enumerable.Empty<string>()))
            .Concat(locality.StratigraphicAgeIds.SelectMany(id => FindById(catalog.StratigraphicAges, id)?.ReferenceIds ?? Enumerable.Empty<string>()))
            .Concat(locality.LithologyIds.SelectMany(id => FindById(catalog.Lithologies, id)?.ReferenceIds ?? Enumerable.Empty<string>()))
            .Concat(locality.EnvironmentIds.SelectMany(id => FindById(catalog.Environments, id)?.ReferenceIds ?? Enumerable.Empty<string>()))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The whole reference list is replaced. Ids with no catalog entry are dropped, so the list
        // can end up empty.
        record.GeologyAndContext.GeologicalReferences = referenceIds
            .Select(id => FindById(catalog.References, id))
            .Where(item => item is not null)
            .Cast<GeologicalReference>()
            .Select(item => new DropdownValue2 { Id = item.Id, Label = FormatReferenceLabel(item) })
            .ToList();
    }

    /// <summary>
    /// Writes rounded younger and older boundaries as the minimum and maximum age. A boundary the
    /// age lacks leaves the existing value, and an unknown age changes nothing.
    /// </summary>
    public static void ApplyAgeBounds(MuseumSpecimenRecord record, DropdownValue2? selectedAge)
    {
        var stratigraphicAge = FindAge(record, selectedAge);
        if (stratigraphicAge is null)
            return;

        record.GeologyAndContext ??= new GeologyAndContext();
        record.GeologyAndContext.GeologicalAge ??= new GeologicalAge();

        if (stratigraphicAge.YoungerBoundaryMa.HasValue)
            record.GeologyAndContext.GeologicalAge.AgeMinimum = RoundToInt(stratigraphicAge.YoungerBoundaryMa.Value);

        if (stratigraphicAge.OlderBoundaryMa.HasValue)
            record.GeologyAndContext.GeologicalAge.AgeMaximum = RoundToInt(stratigraphicAge.OlderBoundaryMa.Value);
    }

    /// <summary>
    /// Starts from the listed units in order, then climbs each unit's parent chain and appends
    /// ancestors not already present. The visited set stops a cyclic chain. For each rank the first
    /// unit wins; for example, Member M under Formation F under Group G fills all three and leaves
    /// Bed null.
    /// </summary>
    private static void PopulateLithostratigraphy(GeologyCatalog catalog, Lithostratigraphic target, IEnumerable<string> chain)
    {
        var selected = chain
            .Select(id => FindById(catalog.GeologicalUnits, id))
            .Where(item => item is not null)
            .Cast<GeologicalUnit>()
            .ToList();

        // The loop runs over a snapshot because the body appends to selected.
        foreach (var item in selected.ToList())
        {
            var current = item;
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { item.Id };
            while (!string.IsNullOrWhiteSpace(current?.ParentUnitId))
            {
                current = FindById(catalog.GeologicalUnits, current.ParentUnitId);
                if (current is null || !visited.Add(current.Id))
                    break;

                // Deduplicates by id ignoring case, so an ancestor already listed directly or
                // reached from another unit is not added twice.
                if (selected.All(existing => !NamesMatch(existing.Id, current.Id)))
                    selected.Add(current);
            }
        }

        target.Group = ToDropdownValue(selected.FirstOrDefault(item => item.Rank == GeologicalUnitRank.Group));
        target.Formation = ToDropdownValue(selected.FirstOrDefault(item => item.Rank == GeologicalUnitRank.Formation));
        target.Member = ToDropdownValue(selected.FirstOrDefault(item => item.Rank == GeologicalUnitRank.Member));
        target.Bed = ToDropdownValue(selected.FirstOrDefault(item => item.Rank == GeologicalUnitRank.Bed));
    }

    /// <summary>
    /// Builds the chain from the chosen age up through its parents, with the visited set ending
    /// cycles. Each rank slot takes the first chain entry of that rank or null, and Biozone entries
    /// fill no slot. The min and max come only from the chosen age.
    /// </summary>
    private static void PopulateGeologicalAge(GeologyCatalog catalog, GeologicalAge target, StratigraphicAge age)
    {
        var chain = new List<StratigraphicAge> { age };
        var current = age;
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { age.Id };

        while (!string.IsNullOrWhiteSpace(current.ParentAgeId))
        {
            current = FindById(catalog.StratigraphicAges, current.ParentAgeId);
            if (current is null || !visited.Add(current.Id))
                break;

            chain.Add(current);
        }

        target.Eon = ToDropdownValue(chain.FirstOrDefault(item => item.Rank == StratigraphicAgeRank.Eon));
        target.Era = ToDropdownValue(chain.FirstOrDefault(item => item.Rank == StratigraphicAgeRank.Era));
        target.Period = ToDropdownValue(chain.FirstOrDefault(item => item.Rank == StratigraphicAgeRank.Period));
        target.Epoch = ToDropdownValue(chain.FirstOrDefault(item => item.Rank == StratigraphicAgeRank.Epoch));
        target.AgeStage = ToDropdownValue(chain.FirstOrDefault(item => item.Rank == StratigraphicAgeRank.Stage));
        target.RegionalStage = ToDropdownValue(chain.FirstOrDefault(item => item.Rank == StratigraphicAgeRank.RegionalStage));

        if (age.YoungerBoundaryMa.HasValue)
            target.AgeMinimum = RoundToInt(age.YoungerBoundaryMa.Value);

        if (age.OlderBoundaryMa.HasValue)
            target.AgeMaximum = RoundToInt(age.OlderBoundaryMa.Value);
    }

    /// <summary>
    /// Rows are those whose locality id matches ignoring case. An exact age match wins, otherwise
    /// the first row; null when the locality has none.
    /// </summary>
    private static PaleocoordinateRecord? FindPaleocoordinateRecord(
        GeologyCatalog catalog,
        string localityId,
        string? preferredAgeId)
    {
        var rows = catalog.Paleocoordinates
            .Where(item => NamesMatch(item.LocalityId, localityId))
            .ToList();

        if (!string.IsNullOrWhiteSpace(preferredAgeId))
        {
            var exact = rows.FirstOrDefault(item => NamesMatch(item.StratigraphicAgeId, preferredAgeId));
            if (exact is not null)
                return exact;
        }

        return rows.FirstOrDefault();
    }

    /// <summary>
    /// Numbers are formatted in the current culture with up to two decimals. For example, model M
    /// at 12.345 and -3.1 gives "M — 12.35°, -3.1°".
    /// </summary>
    private static string FormatPaleocoordinateLabel(PaleocoordinateRecord record)
    {
        var coordinates = record.Paleolatitude.HasValue && record.Paleolongitude.HasValue
            ? $"{record.Paleolatitude.Value:0.##}°, {record.Paleolongitude.Value:0.##}°"
            : "coordinates unavailable";

        return $"{record.ReconstructionModel} — {coordinates}";
    }

    /// <summary>
    /// Blank parts get placeholders; for example, blank authors, no year and title " Rocks " give
    /// "Unknown author (n.d.). Rocks".
    /// </summary>
    private static string FormatReferenceLabel(GeologicalReference record)
    {
        var authors = string.IsNullOrWhiteSpace(record.Authors) ? "Unknown author" : record.Authors.Trim();
        var year = record.Year?.ToString(CultureInfo.InvariantCulture) ?? "n.d.";
        var title = string.IsNullOrWhiteSpace(record.Title) ? "Untitled" : record.Title.Trim();
        return $"{authors} ({year}). {title}";
    }

    /// <summary>
    /// Midpoints round away from zero, so 2.5 becomes 3 and -2.5 becomes -3.
    /// </summary>
    private static int RoundToInt(decimal value)
        => (int)Math.Round(value, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Higher numbers mean narrower ranks for choosing a locality's preferred age. RegionalStage
    /// and Biozone tie at 6, and any other rank scores 0.
    /// </summary>
    private static int GetAgeRankSpecificity(StratigraphicAgeRank rank) => rank switch
    {
        StratigraphicAgeRank.Eon => 1,
        StratigraphicAgeRank.Era => 2,
        StratigraphicAgeRank.Period => 3,
        StratigraphicAgeRank.Epoch => 4,
        StratigraphicAgeRank.Stage => 5,
        StratigraphicAgeRank.RegionalStage => 6,
        StratigraphicAgeRank.Biozone => 6,
        _ => 0,
    };

    /// <summary>
    /// The description joins only non-blank parts with " • "; for example, a Formation with no
    /// description gives "Formation". The other overloads below follow the same pattern.
    /// </summary>
    private static DropdownItem2 ToDropdownItem(GeologicalUnit item) => new()
    {
        Id = item.Id,
        OriginalId = item.Id,
        Label = item.Name,
        Description = string.Join(" • ", new[]
        {
            item.Rank.ToString(),
            item.Description
        }.Where(value => !string.IsNullOrWhiteSpace(value))),
        IsMissing = false
    };

    private static DropdownItem2 ToDropdownItem(StratigraphicAge item) => new()
    {
        Id = item.Id,
        OriginalId = item.Id,
        Label = item.Name,
        Description = BuildStratigraphicDescription(item),
        IsMissing = false
    };

    private static DropdownItem2 ToDropdownItem(Lithology item) => new()
    {
        Id = item.Id,
        OriginalId = item.Id,
        Label = item.Name,
        Description = string.Join(" • ", new[]
        {
            item.Category,
            item.Composition,
            item.GrainSize,
            item.Description
        }.Where(value => !string.IsNullOrWhiteSpace(value))),
        IsMissing = false
    };

    private static DropdownItem2 ToDropdownItem(DepositionalEnvironment item) => new()
    {
        Id = item.Id,
        OriginalId = item.Id,
        Label = item.Name,
        Description = string.Join(" • ", new[]
        {
            item.Realm,
            item.Description
        }.Where(value => !string.IsNullOrWhiteSpace(value))),
        IsMissing = false
    };

    private static DropdownItem2 ToDropdownItem(GeologicalLocality item) => new()
    {
        Id = item.Id,
        OriginalId = item.Id,
        Label = item.Name,
        Description = string.Join(" • ", new[]
        {
            item.Kind.ToString(),
            item.Region,
            item.Description
        }.Where(value => !string.IsNullOrWhiteSpace(value))),
        IsMissing = false
    };

    /// <summary>
    /// Both boundaries are needed for the range form, for example "Period • 201.4–145 Ma";
    /// otherwise only the rank is shown.
    /// </summary>
    private static string BuildStratigraphicDescription(StratigraphicAge item)
    {
        if (item.OlderBoundaryMa.HasValue && item.YoungerBoundaryMa.HasValue)
            return $"{item.Rank} • {item.OlderBoundaryMa:0.###}–{item.YoungerBoundaryMa:0.###} Ma";

        return item.Rank.ToString();
    }

    /// <summary>
    /// A match is rewritten to the catalog's current id and name; for example, a legacy id with an
    /// old label becomes the current id and name.
    /// </summary>
    private static DropdownValue2? CanonicalizeReferenceValue<T>(
        DropdownValue2? value,
        IEnumerable<T> items,
        Func<T, string> nameSelector,
        Func<T, IEnumerable<string>> synonymSelector)
        where T : GeologyRecordBase
    {
        if (value is null)
            return null;

        var match = FindReferenceValue(value, items, nameSelector, synonymSelector);
        return match is not null
            ? new DropdownValue2 { Id = match.Id, Label = nameSelector(match) }
            : new DropdownValue2 { Id = value.Id, Label = value.Label };
    }

    /// <summary>
    /// Tries the id against each item's id and legacy ids first, then the label against each name
    /// and synonym. A failed id match falls through to the label, and the first item in list order
    /// wins. Items are materialized once because they may be scanned twice.
    /// </summary>
    private static T? FindReferenceValue<T>(
        DropdownValue2? value,
        IEnumerable<T> items,
        Func<T, string> nameSelector,
        Func<T, IEnumerable<string>> synonymSelector)
        where T : GeologyRecordBase
    {
        if (value is null)
            return null;

        var list = items.ToList();

        if (!string.IsNullOrWhiteSpace(value.Id))
        {
            var byId = list.FirstOrDefault(item =>
                NamesMatch(item.Id, value.Id) ||
                (item.LegacyIds ?? new()).Any(legacy => NamesMatch(legacy, value.Id)));

            if (byId is not null)
                return byId;
        }

        if (!string.IsNullOrWhiteSpace(value.Label))
        {
            var byLabel = list.FirstOrDefault(item =>
                NamesOnlyMatch(nameSelector(item), value.Label) ||
                synonymSelector(item).Any(synonym => NamesOnlyMatch(synonym, value.Label)));

            if (byLabel is not null)
                return byLabel;
        }

        return null;
    }

    /// <summary>
    /// Maps a current or legacy unit id to the current id, or returns null when it is blank or
    /// unknown. CanonicalizeAgeId below does the same for ages.
    /// </summary>
    private static string? CanonicalizeUnitId(GeologyCatalog catalog, string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return null;

        return FindById(catalog.GeologicalUnits, id)?.Id;
    }

    private static string? CanonicalizeAgeId(GeologyCatalog catalog, string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return null;

        return FindById(catalog.StratigraphicAges, id)?.Id;
    }

    /// <summary>
    /// Returns the first item whose id or any legacy id equals the given id ordinally, ignoring
    /// case and outer whitespace; a blank id returns null.
    /// </summary>
    private static T? FindById<T>(IEnumerable<T> items, string? id)
        where T : GeologyRecordBase
    {
        if (string.IsNullOrWhiteSpace(id))
            return null;

        return items.FirstOrDefault(item =>
            NamesMatch(item.Id, id) ||
            (item.LegacyIds ?? new()).Any(legacy => NamesMatch(legacy, id)));
    }

    /// <summary>
    /// Tries each candidate id in order and returns the first that resolves, or null for no
    /// candidates or no matches.
    /// </summary>
    private static T? FindReferenceValue<T>(IEnumerable<T> items, IEnumerable<string>? candidates)
        where T : GeologyRecordBase
    {
        foreach (var candidate in candidates ?? Enumerable.Empty<string>())
        {
            var item = FindById(items, candidate);
            if (item is not null)
                return item;
        }

        return null;
    }

    private static DropdownValue2? ToDropdownValue(GeologicalUnit? item)
        => item is null ? null : new DropdownValue2 { Id = item.Id, Label = item.Name };

    private static DropdownValue2? ToDropdownValue(StratigraphicAge? item)
        => item is null ? null : new DropdownValue2 { Id = item.Id, Label = item.Name };

    /// <summary>
    /// Used for ids. It trims and compares ordinally ignoring case, and two null values count as
    /// equal.
    /// </summary>
    private static bool NamesMatch(string? left, string? right)
        => string.Equals(left?.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Used for display names and synonyms, so the comparison follows the current culture's case
    /// rules.
    /// </summary>
    private static bool NamesOnlyMatch(string? left, string? right)
        => string.Equals(left?.Trim(), right?.Trim(), StringComparison.CurrentCultureIgnoreCase);

    /// <summary>
    /// Trims whitespace and then double quotes before removing any directory and extension. For
    /// example, " \"Basin.json\" " gives "Basin".
    /// </summary>
    private static string? NormalizeArtifactName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var trimmed = value.Trim().Trim('\"');
        return Path.GetFileNameWithoutExtension(trimmed);
    }

    /// <summary>
    /// The configured geology folder is the only candidate, and a blank setting yields no folders.
    /// </summary>
    private static IEnumerable<string> GetCandidateDirectories()
    {
        var configured = CollectionDataPathProvider.GeologyFolder;
        if (!string.IsNullOrWhiteSpace(configured))
            yield return configured;
    }

    /// <summary>
    /// Candidates are trimmed, unquoted and made absolute before use. Invalid paths, duplicates
    /// ignoring case and folders that do not exist are skipped.
    /// </summary>
    private static IEnumerable<string> DistinctExistingDirectories(IEnumerable<string> values)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var value in values)
        {
            if (string.IsNullOrWhiteSpace(value))
                continue;

            string fullPath;
            try { fullPath = Path.GetFullPath(value.Trim().Trim('\"')); }
            catch { continue; }

            if (!seen.Add(fullPath))
                continue;

            if (Directory.Exists(fullPath))
                yield return fullPath;
        }
    }
}
