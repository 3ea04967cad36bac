/*
 * Migrates the geology lists held in dropdown site profiles into a typed geology catalog, for one
 * profile or for every site file under a repository root. MigrateRepository finds the site files
 * and calls MigrateProfile for each one. MigrateProfile checks and hashes the source, loads both
 * files and can back them up. It then passes one catalog, one source record and one report through
 * the unit, age, lithology, environment and locality steps, then validates, saves and hashes the
 * source again. Each step matches an item by ID or legacy ID, then by normalized name, and
 * otherwise adds a record; it then links the record to the source and logs the mapping that feeds
 * the report counters.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using CalteMex.Geology.Domain;
using CalteMex.Geology.Persistence;
using CalteMex.Geology.Services;

namespace CalteMex.Geology.Migration;

using CalteMex.UI.Dropdowns;

/// <summary>
/// Conservatively migrates legacy CalteMex dropdown geology catalogs into the typed geology catalog.
/// 
/// The migration is idempotent: entries are matched first by legacy ID, then by normalized name and rank.
/// Non-destructive mode preserves the original dropdown lists for runtime backwards compatibility.
/// </summary>
public sealed class GeologyMigrationService
{
    /// <summary>
    /// Shared by the profile and repository reports: indented output, null properties left out, and
    /// enum values written as their names.
    /// </summary>
    private static readonly JsonSerializerOptions ReportJsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    /// <summary>
    /// Captures trailing parenthesized text that ends in "group" or "supergroup",
    /// case-insensitively. For example, "Alpha Formation (Beta Group)" gives parent "Beta Group",
    /// and the match index marks where the name is cut.
    /// </summary>
    private static readonly Regex ParentUnitRegex = new(
        @"\s*\((?<parent>[^()]*(?:supergroup|group))\)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches a trailing "(historical term)", "(historic term)" or "(obsolete term)", in any
    /// letter case, with surrounding whitespace.
    /// </summary>
    private static readonly Regex HistoricalTermRegex = new(
        @"\s*\((?:historical|historic|obsolete)\s+term\)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Reads the dropdown side: it discovers site files and loads dropdown roots.
    /// </summary>
    private readonly DropdownCatalogStore _dropdownStore;
    /// <summary>
    /// Loads and saves the target catalog and builds profile file paths from a repository root and
    /// a site name.
    /// </summary>
    private readonly IGeologyCatalogStore _geologyStore;
    /// <summary>
    /// Checks the merged catalog before it is saved; any issue of Error severity blocks the save.
    /// </summary>
    private readonly GeologyCatalogValidator _validator;

    /// <summary>
    /// A null argument is replaced by the default implementation, so a parameterless call gives a
    /// working service.
    /// </summary>
    public GeologyMigrationService(
        DropdownCatalogStore? dropdownStore = null,
        IGeologyCatalogStore? geologyStore = null,
        GeologyCatalogValidator? validator = null)
    {
        _dropdownStore = dropdownStore ?? new DropdownCatalogStore();
        _geologyStore = geologyStore ?? new JsonGeologyCatalogStore();
        _validator = validator ?? new GeologyCatalogValidator();
    }

    /// <summary>
    /// Walks every site file the dropdown store finds and migrates each into a matching geology
    /// profile path under the geology root. Returns one report with a profile report per file, and
    /// also writes that report to disk.
    /// </summary>
    public GeologyRepositoryMigrationReport MigrateRepository(
        string dropdownRepositoryRoot,
        string geologyRepositoryRoot,
        GeologyMigrationOptions? options = null)
    {
        options ??= new GeologyMigrationOptions();
        // Rejects options that would drop legacy lists before any folder or file is touched.
        EnforceNonDestructiveMode(options);

        var report = new GeologyRepositoryMigrationReport
        {
            DropdownRepositoryRoot = Path.GetFullPath(dropdownRepositoryRoot),
            GeologyRepositoryRoot = Path.GetFullPath(geologyRepositoryRoot)
        };

        // Creates the target root first, because the profile saves and the MigrationReports folder
        // are placed under it.
        Directory.CreateDirectory(report.GeologyRepositoryRoot);

        foreach (var dropdownFile in _dropdownStore.DiscoverSiteFiles(report.DropdownRepositoryRoot))
        {
            var geologyProfilePath = _geologyStore.BuildProfileFilePath(
                report.GeologyRepositoryRoot,
                dropdownFile.SiteName);

            // Exceptions raised in the migration steps are caught inside MigrateProfile, so a
            // failed profile shows up as a failed entry and the loop goes on.
            report.Profiles.Add(MigrateProfile(dropdownFile.FilePath, geologyProfilePath, options));
        }

        // Must be set before WriteRepositoryReport, because the report file names are stamped from
        // this value.
        report.CompletedAtUtc = DateTimeOffset.UtcNow;
        WriteRepositoryReport(report);
        return report;
    }

    /// <summary>
    /// Runs the full migration for one dropdown file into one geology file and always returns a
    /// report instead of throwing for migration failures. The geology file is written only when
    /// validation finds no errors.
    /// </summary>
    public GeologyMigrationProfileReport MigrateProfile(
        string dropdownProfilePath,
        string geologyProfilePath,
        GeologyMigrationOptions? options = null)
    {
        options ??= new GeologyMigrationOptions();
        EnforceNonDestructiveMode(options);

        // "SiteA.json" gives "SiteA". This name becomes the catalog profile name, the seed of the
        // source ID, and part of the backup and report folder names.
        var profileName = Path.GetFileNameWithoutExtension(dropdownProfilePath);
        var report = new GeologyMigrationProfileReport
        {
            ProfileName = profileName,
            DropdownFilePath = Path.GetFullPath(dropdownProfilePath),
            GeologyFilePath = Path.GetFullPath(geologyProfilePath),
            LegacyDropdownListsRetained = options.RetainLegacyDropdownLists
        };

        try
        {
            // Checks the structure with a separate tolerant parse before anything is hashed or
            // loaded. A missing file or a missing Dropdowns object throws here.
            EnsureSourceHasGeologyDropdowns(report.DropdownFilePath);
            // The hash taken before the run is compared after the save to detect writes to the
            // source while the migration ran.
            report.SourceSha256Before = ComputeFileSha256(report.DropdownFilePath);

            var dropdownRoot = _dropdownStore.Load(report.DropdownFilePath);
            var geologyLoad = _geologyStore.Load(report.GeologyFilePath);
            // A missing target is allowed and starts from the store's loaded catalog. An existing
            // file that is not valid JSON aborts the run so the file is left untouched.
            if (geologyLoad.FileExists && !geologyLoad.IsValidJson)
                throw new InvalidDataException(
                    $"The target geology profile is malformed and was not overwritten: {geologyLoad.ErrorMessage}");

            var catalog = geologyLoad.Catalog;
            catalog.Profile.Name = profileName;
            // Normalize runs before matching and again after all steps, so matching sees the
            // normalized catalog and the saved result is normalized too.
            catalog.Normalize(profileName);

            // Backups are taken before any step changes the catalog, so they hold the state from
            // before the migration.
            if (options.CreateBackups)
                report.BackupDirectory = WriteBackups(report.DropdownFilePath, report.GeologyFilePath, profileName);

            // One source record per profile is shared by every step, and each record it touches
            // gets a link to it.
            var source = EnsureMigrationSource(catalog, profileName, report.DropdownFilePath);
            // Units run first, and inside that step groups run before formations, so a formation
            // can infer a parent group added earlier in the same run.
            MigrateUnitLists(dropdownRoot, catalog, source, report);
            MigrateAgeLists(dropdownRoot, catalog, source, report);
            MigrateLithologies(dropdownRoot, catalog, source, report);
            MigrateEnvironments(dropdownRoot, catalog, source, report);
            MigrateLocalities(dropdownRoot, catalog, source, report);

            catalog.Normalize(profileName);
            var issues = _validator.Validate(catalog);
            // Every issue whose severity is not the enum's default value is copied into Warnings,
            // errors included, so the text report lists them even when the save is blocked.
            foreach (var issue in issues.Where(issue => issue.Severity != default))
            {
                report.Warnings.Add($"{issue.Severity}: {issue.Section} / {issue.RecordName}: {issue.Message}");
            }

            // Any error throws. The catch below turns it into a failed report before Save runs, so
            // the target file stays as it was.
            var errors = issues.Where(issue => issue.Severity == GeologyValidationSeverity.Error).ToList();
            if (errors.Count > 0)
            {
                throw new InvalidDataException(
                    $"Migration produced {errors.Count} catalog validation error(s). The geology file was not saved.");
            }

            // The store is asked to back up the existing target during the save, separately from
            // the optional migration backups.
            _geologyStore.Save(report.GeologyFilePath, catalog, createBackup: true);
            // If the source hash changed, the run is reported as failed even though the geology
            // file has already been saved.
            report.SourceSha256After = ComputeFileSha256(report.DropdownFilePath);
            if (!string.Equals(report.SourceSha256Before, report.SourceSha256After, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException(
                    "The source dropdown profile changed during migration. Review the source and migration backups before retrying.");
            }

            report.Succeeded = true;
        }
        catch (Exception exception)
        {
            // Every exception from the steps above ends up here; the message is kept and nothing
            // is rethrown.
            report.Succeeded = false;
            report.ErrorMessage = exception.Message;
        }
        finally
        {
            // Runs on success and on failure. The time is set before writing because the report
            // file names are stamped from it.
            report.CompletedAtUtc = DateTimeOffset.UtcNow;
            WriteProfileReport(report);
        }

        return report;
    }

    /// <summary>
    /// Removing the legacy dropdown lists is not supported; the migration always keeps them.
    /// </summary>
    private static void EnforceNonDestructiveMode(GeologyMigrationOptions options)
    {
        // Only the mode that keeps legacy lists is allowed. Any other setting throws before work
        // starts, from both public entry points.
        if (!options.RetainLegacyDropdownLists)
        {
            throw new NotSupportedException(
                "Removing legacy geology arrays is blocked until Request 4 redirects all specimen and site controls to the geology catalog.");
        }
    }

    /// <summary>
    /// Returns the file's SHA-256 as 64 lowercase hex characters. The comparison in MigrateProfile
    /// ignores case as well.
    /// </summary>
    private static string ComputeFileSha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Allows trailing commas and skips comments. A Dropdowns property is accepted at the root or
    /// inside an object property named CalteMex, with property names matched ignoring case. A parse
    /// error or a missing catalog throws, and MigrateProfile records it.
    /// </summary>
    private static void EnsureSourceHasGeologyDropdowns(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("The dropdown profile was not found.", path);

        using var document = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions
        {
            AllowTrailingCommas = true,
            CommentHandling = JsonCommentHandling.Skip
        });

        var hasDirectCatalog = TryGetPropertyIgnoreCase(document.RootElement, "Dropdowns", out _);
        var hasFossilCatalog = TryGetPropertyIgnoreCase(document.RootElement, "CalteMex", out var fossilElement)
                               && fossilElement.ValueKind == JsonValueKind.Object
                               && TryGetPropertyIgnoreCase(fossilElement, "Dropdowns", out _);

        if (!hasDirectCatalog && !hasFossilCatalog)
            throw new InvalidDataException("The source JSON does not contain a Dropdowns catalog.");
    }

    /// <summary>
    /// Scans the properties in order and returns the first whose name equals propertyName ignoring
    /// case. EnumerateObject throws if the element is not a JSON object, for example an array at
    /// the root.
    /// </summary>
    private static bool TryGetPropertyIgnoreCase(JsonElement element, string propertyName, out JsonElement value)
    {
        foreach (var property in element.EnumerateObject())
        {
            if (!string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                continue;

            value = property.Value;
            return true;
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Finds or creates the source record that stands for this profile's dropdown file, and returns
    /// it.
    /// </summary>
    private static GeologySource EnsureMigrationSource(GeologyCatalog catalog, string profileName, string dropdownFilePath)
    {
        // Takes the first 20 hex characters of the SHA-256 of the trimmed, upper-cased profile
        // name, in lowercase. " sitea" and "SiteA" therefore give the same ID, so a later run
        // finds the same record instead of adding another.
        var stableId = Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(profileName.Trim().ToUpperInvariant())))[..20]
            .ToLowerInvariant();
        var sourceId = "legacy-dropdown-" + stableId;
        // IsRecord also checks legacy IDs, so a source that carries this ID as a legacy ID is
        // reused.
        var source = catalog.Sources.FirstOrDefault(entry => GeologyMigrationService.IsRecord(entry, sourceId));

        if (source is null)
        {
            source = new GeologySource
            {
                Id = sourceId,
                Name = "Legacy CalteMex dropdown profile — " + profileName,
                Provider = "CalteMex",
                SourceType = GeologySourceType.LegacyDropdown,
                RetrievedAtUtc = DateTimeOffset.UtcNow,
                Notes = "Created by the Request 3 dropdown-to-geology migration. The original dropdown lists are retained temporarily for runtime compatibility."
            };
            catalog.Sources.Add(source);
        }
        else
        {
            // An existing source keeps its name, provider and notes; only its type and retrieval
            // time are refreshed.
            source.SourceType = GeologySourceType.LegacyDropdown;
            source.RetrievedAtUtc = DateTimeOffset.UtcNow;
        }

        // Set on every run, new or reused, to the full path of the dropdown file being migrated.
        source.ServiceUrl = dropdownFilePath;
        return source;
    }

    /// <summary>
    /// The order Group, Formation, Member, Bed matters: formation parent inference in
    /// AnalyzeUnitName only sees groups already present in the catalog.
    /// </summary>
    private static void MigrateUnitLists(
        SiteDropdownCatalogRoot dropdownRoot,
        GeologyCatalog catalog,
        GeologySource source,
        GeologyMigrationProfileReport report)
    {
        MigrateUnitList(dropdownRoot, catalog, source, report, "Group", GeologicalUnitRank.Group);
        MigrateUnitList(dropdownRoot, catalog, source, report, "Formation", GeologicalUnitRank.Formation);
        MigrateUnitList(dropdownRoot, catalog, source, report, "Member", GeologicalUnitRank.Member);
        MigrateUnitList(dropdownRoot, catalog, source, report, "Bed", GeologicalUnitRank.Bed);
    }

    /// <summary>
    /// Merges one dropdown unit list into GeologicalUnits at the given rank. Matching uses the item
    /// ID or a legacy ID, then the analyzed rank and name, and otherwise adds a unit. It then fills
    /// synonyms, description and parent, and links the unit to the source.
    /// </summary>
    private static void MigrateUnitList(
        SiteDropdownCatalogRoot dropdownRoot,
        GeologyCatalog catalog,
        GeologySource source,
        GeologyMigrationProfileReport report,
        string listName,
        GeologicalUnitRank rank)
    {
        // A list missing from the profile is skipped without a warning and gets no entry in
        // SourceItemsByList.
        if (!dropdownRoot.Dropdowns.TryGetValue(listName, out var definition))
            return;

        // Counts every item in the list, including the ones skipped below for having no label.
        report.SourceItemsByList[listName] = definition.Items.Count;
        foreach (var item in definition.Items)
        {
            var name = GetItemLabel(item);
            if (string.IsNullOrWhiteSpace(name))
            {
                report.Warnings.Add(listName + ": item '" + item.Id + "' has no label and was skipped.");
                continue;
            }

            // Analysis runs against the live catalog, so units added earlier in this run can serve
            // as parents.
            var analyzed = AnalyzeUnitName(name, rank, catalog.GeologicalUnits);
            // An ID match takes priority over name matching, so re-running a profile finds the
            // same records and reports them as Updated.
            var existing = FindById(catalog.GeologicalUnits, item.Id);
            GeologicalUnit target;
            MigrationAction action;

            if (existing is not null)
            {
                target = existing;
                // An existing unit keeps its name and rank; only a blank name is filled from the
                // analyzed name.
                if (string.IsNullOrWhiteSpace(target.Name))
                    target.Name = analyzed.Name;
                action = MigrationAction.Updated;
            }
            else
            {
                // Matching uses the analyzed rank, not the list's rank. A Formation item labelled
                // "Gamma (historical term)" therefore matches an Informal unit named "Gamma".
                target = catalog.GeologicalUnits.FirstOrDefault(unit =>
                    unit.Rank == analyzed.Rank && IsMatch(unit.Name, analyzed.Name))!;
                if (target is not null)
                {
                    // Keeping the item ID as a legacy ID lets the next run match it at the ID step
                    // and report it as Updated.
                    AddLegacyId(target, item.Id);
                    action = MigrationAction.Merged;
                }
                else
                {
                    // The item ID becomes the new unit's ID, or a new GUID when the item has no
                    // ID.
                    target = new GeologicalUnit
                    {
                        Id = StableId(item.Id),
                        Name = analyzed.Name,
                        Rank = analyzed.Rank,
                        IsActive = true
                    };
                    catalog.GeologicalUnits.Add(target);
                    action = MigrationAction.Added;
                }
            }

            // When the raw label differs from the stored name, for example "Alpha Formation (Beta
            // Group)" stored as "Alpha Formation", the raw label is kept as a synonym so later
            // name lookups still find the unit.
            if (!string.Equals(name, target.Name, StringComparison.OrdinalIgnoreCase))
                AddUniqueText(target.Synonyms, name);

            // A description from the dropdown only fills a blank description and never replaces
            // existing text.
            if (!string.IsNullOrWhiteSpace(GetItemDescription(item)) && string.IsNullOrWhiteSpace(target.Description))
                target.Description = GetItemDescription(item);

            // The historical note is applied only when the item had no description of its own
            // either.
            if (analyzed.IsHistorical && string.IsNullOrWhiteSpace(target.Description))
                target.Description = "Legacy historical lithostratigraphic term migrated from the dropdown catalog.";

            // The parent must already exist under that name or as a synonym. It is linked only
            // when the unit has no parent yet and the match is not the unit itself.
            var parent = FindUnitByName(catalog.GeologicalUnits, analyzed.ParentName);
            if (parent is not null && string.IsNullOrWhiteSpace(target.ParentUnitId) &&
                !IsRecord(target, parent.Id))
            {
                target.ParentUnitId = parent.Id;
            }

            AddOrTouchSourceLink(target.SourceLinks, source.Id, listName, item.Id);
            LogMapping(report, listName, item, nameof(catalog.GeologicalUnits), target.Id, action);
        }
    }

    /// <summary>
    /// Splits a unit label into a clean name, a rank, an optional parent name and a historical
    /// flag. For example, "Alpha Formation (Beta Group)" in the Formation list gives Name "Alpha
    /// Formation", Rank Formation and Parent "Beta Group". "Gamma (historical term)" gives Name
    /// "Gamma", Rank Informal and no parent.
    /// </summary>
    private static UnitAnalysis AnalyzeUnitName(
        string sourceName,
        GeologicalUnitRank rank,
        IEnumerable<GeologicalUnit> units)
    {
        var remaining = sourceName.Trim();
        var selectedRank = rank;
        string? parentName = null;
        // Tested on the full trimmed label, before any parent suffix is removed.
        var historical = HistoricalTermRegex.IsMatch(remaining);

        var parentMatch = ParentUnitRegex.Match(remaining);
        if (parentMatch.Success)
        {
            parentName = parentMatch.Groups["parent"].Value.Trim();
            // Everything from the start of the match onward is dropped, which removes the
            // parenthesized parent from the name.
            remaining = remaining[..parentMatch.Index].Trim();
        }

        if (historical)
        {
            remaining = HistoricalTermRegex.Replace(remaining, string.Empty).Trim();
            // Historical terms are always downgraded to Informal, whatever list they came from.
            selectedRank = GeologicalUnitRank.Informal;
        }

        // "undifferentiated" anywhere in the name, in any case, also makes the unit Informal.
        if (remaining.Contains("undifferentiated", StringComparison.OrdinalIgnoreCase))
            selectedRank = GeologicalUnitRank.Informal;

        // Inference runs only for Formation items with no explicit parent. Units named like an
        // unknown age are excluded. Candidates are tried longest name first, so for "Beta Lake
        // Shale", "Beta Lake Group" wins over "Beta Group".
        if (rank == GeologicalUnitRank.Formation && string.IsNullOrWhiteSpace(parentName))
        {
            // Infer the parent from the longest named group or supergroup whose name prefixes the formation name.
            var inferredParent = units
                .Where(unit => unit.Rank is GeologicalUnitRank.Group or GeologicalUnitRank.Supergroup && !IsUnknownAge(unit.Name))
                .OrderByDescending(unit => unit.Name.Length)
                .FirstOrDefault(unit => remaining.StartsWith(StripRankSuffix(unit.Name), StringComparison.OrdinalIgnoreCase));
            if (inferredParent is not null)
                parentName = inferredParent.Name;
        }

        return new UnitAnalysis(remaining, selectedRank, parentName, historical);
    }

    /// <summary>
    /// Removes a trailing "group" or "supergroup" word, in any case, so "Beta Group" and "Beta
    /// Supergroup" both become "Beta" for the prefix test.
    /// </summary>
    private static string StripRankSuffix(string value) =>
        Regex.Replace(value, @"\s+(supergroup|group)\s*$", string.Empty, RegexOptions.IgnoreCase).Trim();

    /// <summary>
    /// The canonical rank lists run first so that the two legacy lists can match by name against
    /// them. Hierarchy repair then runs over the whole age catalog, not only the records touched in
    /// this run.
    /// </summary>
    private static void MigrateAgeLists(
        SiteDropdownCatalogRoot dropdownRoot,
        GeologyCatalog catalog,
        GeologySource source,
        GeologyMigrationProfileReport report)
    {
        MigrateAgeList(dropdownRoot, catalog, source, report, "Eon", StratigraphicAgeRank.Eon);
        MigrateAgeList(dropdownRoot, catalog, source, report, "Era", StratigraphicAgeRank.Era);
        MigrateAgeList(dropdownRoot, catalog, source, report, "Period", StratigraphicAgeRank.Period);
        MigrateAgeList(dropdownRoot, catalog, source, report, "Epoch", StratigraphicAgeRank.Epoch);
        MigrateAgeList(dropdownRoot, catalog, source, report, "Stage", StratigraphicAgeRank.Stage);
        MigrateAgeList(dropdownRoot, catalog, source, report, "RegionalStage", StratigraphicAgeRank.RegionalStage);
        MigrateLegacyAgeList(dropdownRoot, catalog, source, report, "GeologicalPeriods", StratigraphicAgeRank.Period);
        MigrateLegacyAgeList(dropdownRoot, catalog, source, report, "GeologicalEpoch", null);
        RepairAmbiguousLegacyAges(catalog, report);
    }

    /// <summary>
    /// Merges one canonical age list at a fixed rank. Matching uses the ID or a legacy ID, then the
    /// same rank with an equal NormalizeName result, and otherwise adds an age. Unlike units,
    /// labels are stored as they are, and synonyms are neither searched nor added.
    /// </summary>
    private static void MigrateAgeList(
        SiteDropdownCatalogRoot dropdownRoot,
        GeologyCatalog catalog,
        GeologySource source,
        GeologyMigrationProfileReport report,
        string listName,
        StratigraphicAgeRank rank)
    {
        if (!dropdownRoot.Dropdowns.TryGetValue(listName, out var definition))
            return;

        report.SourceItemsByList[listName] = definition.Items.Count;
        foreach (var item in definition.Items)
        {
            var label = GetItemLabel(item);
            if (string.IsNullOrWhiteSpace(label))
            {
                report.Warnings.Add(listName + ": item '" + item.Id + "' has no label and was skipped.");
                continue;
            }

            var age = FindById(catalog.StratigraphicAges, item.Id);
            MigrationAction action;
            if (age is not null)
            {
                if (string.IsNullOrWhiteSpace(age.Name))
                    age.Name = label;
                action = MigrationAction.Updated;
            }
            else
            {
                age = catalog.StratigraphicAges.FirstOrDefault(candidate =>
                    candidate.Rank == rank && string.Equals(NormalizeName(candidate.Name), NormalizeName(label), StringComparison.OrdinalIgnoreCase));
                if (age is not null)
                {
                    AddLegacyId(age, item.Id);
                    action = MigrationAction.Merged;
                }
                else
                {
                    age = new StratigraphicAge
                    {
                        Id = StableId(item.Id),
                        Name = label,
                        Rank = rank,
                        IsRegional = rank == StratigraphicAgeRank.RegionalStage,
                        IsActive = true
                    };
                    catalog.StratigraphicAges.Add(age);
                    action = MigrationAction.Added;
                }
            }

            if (!string.IsNullOrWhiteSpace(GetItemDescription(item)) && string.IsNullOrWhiteSpace(age.Description))
                age.Description = GetItemDescription(item);

            AddOrTouchSourceLink(age.SourceLinks, source.Id, listName, item.Id);
            LogMapping(report, listName, item, nameof(catalog.StratigraphicAges), age.Id, action);
        }
    }

    /// <summary>
    /// Merges a legacy age list whose items may belong to several ranks. Name matching comes first,
    /// then ID, and an unmatched label is kept as a new age with a warning instead of being
    /// dropped. Items with a blank label are skipped without any warning.
    /// </summary>
    private static void MigrateLegacyAgeList(
        SiteDropdownCatalogRoot dropdownRoot,
        GeologyCatalog catalog,
        GeologySource source,
        GeologyMigrationProfileReport report,
        string listName,
        StratigraphicAgeRank? fixedRank)
    {
        if (!dropdownRoot.Dropdowns.TryGetValue(listName, out var definition))
            return;

        report.SourceItemsByList[listName] = definition.Items.Count;
        foreach (var item in definition.Items)
        {
            var label = GetItemLabel(item);
            if (string.IsNullOrWhiteSpace(label))
                continue;

            // Name wins over ID here, so a legacy label that matches a canonical age is attached
            // to that age even if another record carries the item's ID.
            var age = AgeByName(catalog.StratigraphicAges, label, fixedRank) ?? FindById(catalog.StratigraphicAges, item.Id);
            MigrationAction action;
            if (age is null)
            {
                age = new StratigraphicAge
                {
                    Id = StableId(item.Id),
                    Name = label,
                    Rank = fixedRank ?? StratigraphicAgeRank.Other,
                    IsRegional = fixedRank == StratigraphicAgeRank.RegionalStage,
                    IsActive = true,
                    Description = $"Legacy age value migrated from '{listName}' because no canonical age match was found."
                };
                catalog.StratigraphicAges.Add(age);
                action = MigrationAction.Added;
                report.Warnings.Add($"{listName}: '{label}' did not match a canonical age and was retained as {age.Rank}.");
            }
            else if (IsRecord(age, item.Id))
            {
                action = MigrationAction.Updated;
            }
            else
            {
                AddLegacyId(age, item.Id);
                // A differing label, such as "Upper Ordovician" matched to "Late Ordovician", is
                // kept as a synonym for later lookups.
                if (!string.Equals(label, age.Name, StringComparison.OrdinalIgnoreCase))
                    AddUniqueText(age.Synonyms, label);
                action = MigrationAction.Merged;
            }

            AddOrTouchSourceLink(age.SourceLinks, source.Id, listName, item.Id);
            LogMapping(report, listName, item, nameof(catalog.StratigraphicAges), age.Id, action);
        }
    }

    /// <summary>
    /// Finds an existing age by normalized name or synonym, searching one rank or, without a fixed
    /// rank, Epoch, then Stage, RegionalStage and Period, returning the first hit in that order.
    /// Two fallbacks follow. "Upper Ordovician" maps to the Late Ordovician epoch. Unknown-style
    /// labels map to an unknown-named age at the fixed rank or Epoch. Any other miss returns null.
    /// </summary>
    private static StratigraphicAge? AgeByName(
        IEnumerable<StratigraphicAge> ages,
        string label,
        StratigraphicAgeRank? fixedRank)
    {
        var normalized = NormalizeName(label);
        var candidateRanks = fixedRank is { } rank
            ? new[] { rank }
            : new[]
            {
                StratigraphicAgeRank.Epoch,
                StratigraphicAgeRank.Stage,
                StratigraphicAgeRank.RegionalStage,
                StratigraphicAgeRank.Period
            };

        foreach (var candidateRank in candidateRanks)
        {
            var match = ages.FirstOrDefault(age =>
                age.Rank == candidateRank &&
                (string.Equals(NormalizeName(age.Name), normalized, StringComparison.OrdinalIgnoreCase) ||
                 age.Synonyms.Any(synonym => string.Equals(NormalizeName(synonym), normalized, StringComparison.OrdinalIgnoreCase))));
            if (match is not null)
                return match;
        }

        if (string.Equals(normalized, NormalizeName("Upper Ordovician"), StringComparison.OrdinalIgnoreCase))
            return ages.FirstOrDefault(age => age.Rank == StratigraphicAgeRank.Epoch && string.Equals(NormalizeName(age.Name), NormalizeName("Late Ordovician"), StringComparison.OrdinalIgnoreCase));

        // With fixedRank Period, "Unspecified" matches a Period named "Unknown"; without a fixed
        // rank it looks among Epochs.
        return IsUnknownAge(label)
            ? ages.FirstOrDefault(age => age.Rank == (fixedRank ?? StratigraphicAgeRank.Epoch) && IsUnknownAge(age.Name))
            : null;
    }

    /// <summary>
    /// Gives parentless ages a parent from the fixed name table. Ages named like unknown and ages
    /// that already have a parent are left alone. If the table's parent name is not in the catalog,
    /// a warning is added and the child stays unlinked.
    /// </summary>
    private static void RepairAmbiguousLegacyAges(GeologyCatalog catalog, GeologyMigrationProfileReport report)
    {
        var parentByName = LegacyAgeParents();
        foreach (var child in catalog.StratigraphicAges.Where(age => !IsUnknownAge(age.Name)))
        {
            if (!string.IsNullOrWhiteSpace(child.ParentAgeId) ||
                !parentByName.TryGetValue(NormalizeName(child.Name), out var parentName))
                continue;

            // The parent is found by normalized name at any rank, ignoring synonyms, and the first
            // match wins.
            var parent = catalog.StratigraphicAges.FirstOrDefault(age =>
                string.Equals(NormalizeName(age.Name), NormalizeName(parentName), StringComparison.OrdinalIgnoreCase));
            if (parent is null)
            {
                report.Warnings.Add($"Age hierarchy: parent '{parentName}' for '{child.Name}' was not found.");
                continue;
            }

            // Guards against linking an age to itself when the parent lookup returns the same
            // record.
            if (!IsRecord(child, parent.Id))
                child.ParentAgeId = parent.Id;
        }
    }

    /// <summary>
    /// Builds a case-insensitive map from normalized child name to parent name across the eon, era,
    /// period, epoch and stage levels, including several regional stage names. A child added again
    /// later would replace the earlier parent.
    /// </summary>
    private static Dictionary<string, string> LegacyAgeParents()
    {
        var parents = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        AddParents(parents, "Archean", "Paleoarchean", "Mesoarchean", "Neoarchean");
        AddParents(parents, "Proterozoic", "Paleoproterozoic", "Mesoproterozoic", "Neoproterozoic");
        AddParents(parents, "Phanerozoic", "Paleozoic", "Mesozoic", "Cenozoic");
        AddParents(parents, "Paleozoic", "Cambrian", "Ordovician", "Silurian", "Devonian", "Carboniferous", "Permian");
        AddParents(parents, "Mesozoic", "Triassic", "Jurassic", "Cretaceous");
        AddParents(parents, "Cenozoic", "Paleogene", "Neogene", "Quaternary");
        AddParents(parents, "Cambrian", "Early Cambrian", "Middle Cambrian", "Late Cambrian");
        AddParents(parents, "Ordovician", "Early Ordovician", "Middle Ordovician", "Late Ordovician");
        AddParents(parents, "Silurian", "Llandovery", "Wenlock", "Ludlow", "Pridoli");
        AddParents(parents, "Devonian", "Early Devonian", "Middle Devonian", "Late Devonian");
        AddParents(parents, "Carboniferous", "Mississippian", "Pennsylvanian");
        AddParents(parents, "Triassic", "Early Triassic", "Middle Triassic", "Late Triassic");
        AddParents(parents, "Jurassic", "Early Jurassic", "Middle Jurassic", "Late Jurassic");
        AddParents(parents, "Cretaceous", "Early Cretaceous", "Late Cretaceous");
        AddParents(parents, "Paleogene", "Paleocene", "Eocene", "Oligocene");
        AddParents(parents, "Neogene", "Miocene", "Pliocene");
        AddParents(parents, "Quaternary", "Pleistocene", "Holocene");
        AddParents(parents, "Early Ordovician", "Tremadocian", "Floian", "Canadian Series");
        AddParents(parents, "Middle Ordovician", "Dapingian", "Darriwilian", "Whiterockian", "Blackriveran", "Chazyan");
        AddParents(parents, "Late Ordovician", "Sandbian", "Katian", "Hirnantian", "Mohawkian", "Cincinnatian", "Trentonian", "Richmondian", "Edenian", "Maysvillian", "Gamachian");
        AddParents(parents, "Llandovery", "Rhuddanian", "Aeronian", "Telychian");
        AddParents(parents, "Wenlock", "Sheinwoodian", "Homerian");
        AddParents(parents, "Ludlow", "Gorstian", "Ludfordian");
        AddParents(parents, "Early Devonian", "Lochkovian", "Pragian", "Emsian");
        AddParents(parents, "Middle Devonian", "Eifelian", "Givetian");
        AddParents(parents, "Late Devonian", "Frasnian", "Famennian");
        AddParents(parents, "Mississippian", "Tournaisian", "Visean", "Serpukhovian");
        AddParents(parents, "Pennsylvanian", "Bashkirian", "Moscovian", "Kasimovian", "Gzhelian");
        AddParents(parents, "Early Triassic", "Induan", "Olenekian");
        AddParents(parents, "Middle Triassic", "Anisian", "Ladinian");
        AddParents(parents, "Late Triassic", "Carnian", "Norian", "Rhaetian");
        AddParents(parents, "Early Jurassic", "Hettangian", "Sinemurian", "Pliensbachian", "Toarcian");
        AddParents(parents, "Middle Jurassic", "Aalenian", "Bajocian", "Bathonian", "Callovian");
        AddParents(parents, "Late Jurassic", "Oxfordian", "Kimmeridgian", "Tithonian");
        AddParents(parents, "Early Cretaceous", "Berriasian", "Valanginian", "Hauterivian", "Barremian", "Aptian", "Albian");
        AddParents(parents, "Late Cretaceous", "Cenomanian", "Turonian", "Coniacian", "Santonian", "Campanian", "Maastrichtian");
        AddParents(parents, "Paleocene", "Danian", "Selandian", "Thanetian");
        AddParents(parents, "Eocene", "Ypresian", "Lutetian", "Bartonian", "Priabonian");
        AddParents(parents, "Oligocene", "Rupelian", "Chattian");
        AddParents(parents, "Miocene", "Aquitanian", "Burdigalian", "Langhian", "Serravallian", "Tortonian", "Messinian");
        AddParents(parents, "Pliocene", "Zanclean", "Piacenzian");
        AddParents(parents, "Pleistocene", "Gelasian", "Calabrian", "Chibanian", "Late Pleistocene");
        AddParents(parents, "Holocene", "Greenlandian", "Northgrippian", "Meghalayan");
        return parents;
    }

    /// <summary>
    /// Keys are normalized child names, so "late  ordovician" and "Late Ordovician" share one
    /// entry. The parent is stored as given and normalized when it is looked up.
    /// </summary>
    internal static void AddParents(Dictionary<string, string> parents, string parent, params string[] children)
    {
        foreach (var child in children)
            parents[NormalizeName(child)] = parent;
    }

    /// <summary>
    /// Merges the RockType list into Lithologies, matching by ID or legacy ID, then by name alone,
    /// since lithologies have no rank. It then links three fixed child names to their parents.
    /// </summary>
    private static void MigrateLithologies(
        SiteDropdownCatalogRoot dropdownRoot,
        GeologyCatalog catalog,
        GeologySource source,
        GeologyMigrationProfileReport report)
    {
        if (!dropdownRoot.Dropdowns.TryGetValue("RockType", out var definition))
            return;

        report.SourceItemsByList["RockType"] = definition.Items.Count;
        foreach (var item in definition.Items)
        {
            var label = GetItemLabel(item);
            if (string.IsNullOrWhiteSpace(label))
                continue;

            var lithology = FindById(catalog.Lithologies, item.Id);
            MigrationAction action;
            if (lithology is not null)
            {
                if (string.IsNullOrWhiteSpace(lithology.Name)) lithology.Name = label;
                action = MigrationAction.Updated;
            }
            else
            {
                lithology = catalog.Lithologies.FirstOrDefault(candidate => IsMatch(candidate.Name, label));
                if (lithology is not null)
                {
                    AddLegacyId(lithology, item.Id);
                    action = MigrationAction.Merged;
                }
                else
                {
                    lithology = new Lithology
                    {
                        Id = StableId(item.Id),
                        Name = label,
                        IsActive = true
                    };
                    catalog.Lithologies.Add(lithology);
                    action = MigrationAction.Added;
                }
            }

            if (!string.IsNullOrWhiteSpace(GetItemDescription(item)) && string.IsNullOrWhiteSpace(lithology.Description))
                lithology.Description = GetItemDescription(item);

            AddOrTouchSourceLink(lithology.SourceLinks, source.Id, "RockType", item.Id);
            LogMapping(report, "RockType", item, nameof(catalog.Lithologies), lithology.Id, action);
        }

        // These links run after the loop, so they can use lithologies added in this run. They do
        // nothing when either name is missing.
        SetLithologyParent(catalog, "Argillaceous Limestone", "Limestone");
        SetLithologyParent(catalog, "Fossiliferous Limestone", "Limestone");
        SetLithologyParent(catalog, "Calcareous Shale", "Shale");
    }

    /// <summary>
    /// Links the first lithology named childName to the first named parentName, both by normalized
    /// name, only when the child has no parent yet.
    /// </summary>
    private static void SetLithologyParent(GeologyCatalog catalog, string childName, string parentName)
    {
        var child = catalog.Lithologies.FirstOrDefault(value => IsMatch(value.Name, childName));
        var parent = catalog.Lithologies.FirstOrDefault(value => IsMatch(value.Name, parentName));
        if (child is not null && parent is not null && string.IsNullOrWhiteSpace(child.ParentLithologyId))
            child.ParentLithologyId = parent.Id;
    }

    /// <summary>
    /// Merges the DepositionalEnvironment list into Environments, matching by ID or legacy ID, then
    /// by name, and otherwise adding. It also sets a Marine realm from keywords in the label.
    /// </summary>
    private static void MigrateEnvironments(
        SiteDropdownCatalogRoot dropdownRoot,
        GeologyCatalog catalog,
        GeologySource source,
        GeologyMigrationProfileReport report)
    {
        if (!dropdownRoot.Dropdowns.TryGetValue("DepositionalEnvironment", out var definition))
            return;

        report.SourceItemsByList["DepositionalEnvironment"] = definition.Items.Count;
        foreach (var item in definition.Items)
        {
            var label = GetItemLabel(item);
            if (string.IsNullOrWhiteSpace(label))
                continue;

            var environment = FindById(catalog.Environments, item.Id);
            MigrationAction action;
            if (environment is not null)
            {
                if (string.IsNullOrWhiteSpace(environment.Name)) environment.Name = label;
                action = MigrationAction.Updated;
            }
            else
            {
                environment = catalog.Environments.FirstOrDefault(candidate => IsMatch(candidate.Name, label));
                if (environment is not null)
                {
                    AddLegacyId(environment, item.Id);
                    action = MigrationAction.Merged;
                }
                else
                {
                    environment = new DepositionalEnvironment
                    {
                        Id = StableId(item.Id),
                        Name = label,
                        IsActive = true
                    };
                    catalog.Environments.Add(environment);
                    action = MigrationAction.Added;
                }
            }

            // The realm is set only when it is blank, and it is judged from this item's label, not
            // from the stored name.
            if (string.IsNullOrWhiteSpace(environment.Realm) && LooksMarine(label))
                environment.Realm = "Marine";
            if (!string.IsNullOrWhiteSpace(GetItemDescription(item)) && string.IsNullOrWhiteSpace(environment.Description))
                environment.Description = GetItemDescription(item);

            AddOrTouchSourceLink(environment.SourceLinks, source.Id, "DepositionalEnvironment", item.Id);
            LogMapping(report, "DepositionalEnvironment", item, nameof(catalog.Environments), environment.Id, action);
        }
    }

    /// <summary>
    /// Case-insensitive substring test. "Storm-dominated shelf" and "Submarine fan" both return
    /// true, the latter because it contains "MARINE".
    /// </summary>
    private static bool LooksMarine(string value)
    {
        var normalized = value.ToUpperInvariant();
        return normalized.Contains("MARINE") || normalized.Contains("SHELF") || normalized.Contains("SEAFLOOR") ||
               normalized.Contains("OFFSHORE") || normalized.Contains("STORM");
    }

    /// <summary>
    /// Locality runs before Region, and both write into the same Localities collection, told apart
    /// by Kind.
    /// </summary>
    private static void MigrateLocalities(
        SiteDropdownCatalogRoot dropdownRoot,
        GeologyCatalog catalog,
        GeologySource source,
        GeologyMigrationProfileReport report)
    {
        MigrateLocalityList(dropdownRoot, catalog, source, report, "Locality", GeologicalLocalityKind.Locality);
        MigrateLocalityList(dropdownRoot, catalog, source, report, "Region", GeologicalLocalityKind.Region);
    }

    /// <summary>
    /// Merges one locality list. Matching uses the ID or a legacy ID, then Kind plus name, and
    /// otherwise adds a record; the Region field of region records is filled from their name.
    /// </summary>
    private static void MigrateLocalityList(
        SiteDropdownCatalogRoot dropdownRoot,
        GeologyCatalog catalog,
        GeologySource source,
        GeologyMigrationProfileReport report,
        string listName,
        GeologicalLocalityKind kind)
    {
        if (!dropdownRoot.Dropdowns.TryGetValue(listName, out var definition))
            return;

        report.SourceItemsByList[listName] = definition.Items.Count;
        foreach (var item in definition.Items)
        {
            var label = GetItemLabel(item);
            if (string.IsNullOrWhiteSpace(label))
                continue;

            var locality = FindById(catalog.Localities, item.Id);
            MigrationAction action;
            if (locality is not null)
            {
                if (string.IsNullOrWhiteSpace(locality.Name)) locality.Name = label;
                action = MigrationAction.Updated;
            }
            else
            {
                // The name match requires the same Kind, so a locality and a region with the same
                // name remain separate records.
                locality = catalog.Localities.FirstOrDefault(candidate => candidate.Kind == kind && IsMatch(candidate.Name, label));
                if (locality is not null)
                {
                    AddLegacyId(locality, item.Id);
                    action = MigrationAction.Merged;
                }
                else
                {
                    locality = new GeologicalLocality
                    {
                        Id = StableId(item.Id),
                        Name = label,
                        Kind = kind,
                        Region = kind == GeologicalLocalityKind.Region ? label : null,
                        IsActive = true
                    };
                    catalog.Localities.Add(locality);
                    action = MigrationAction.Added;
                }
            }

            // Kind is reassigned even for ID matches, so a record matched from the Region list
            // becomes a Region whatever it was before.
            locality.Kind = kind;
            if (kind == GeologicalLocalityKind.Region && string.IsNullOrWhiteSpace(locality.Region))
                locality.Region = locality.Name;
            if (!string.IsNullOrWhiteSpace(GetItemDescription(item)) && string.IsNullOrWhiteSpace(locality.Description))
                locality.Description = GetItemDescription(item);

            AddOrTouchSourceLink(locality.SourceLinks, source.Id, listName, item.Id);
            LogMapping(report, listName, item, nameof(catalog.Localities), locality.Id, action);
        }
    }

    /// <summary>
    /// Copies the source, and the target if it exists, into MigrationBackups/&lt;safe profile
    /// name&gt;/&lt;local time to milliseconds&gt; next to the geology file, and returns that
    /// folder. With overwrite false, an existing file of the same name throws and fails the profile
    /// run.
    /// </summary>
    private static string WriteBackups(string dropdownPath, string geologyPath, string profileName)
    {
        var backupRoot = Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(geologyPath)) ?? AppContext.BaseDirectory,
            "MigrationBackups",
            SafeFileName(profileName),
            DateTime.Now.ToString("yyyyMMdd_HHmmssfff"));
        Directory.CreateDirectory(backupRoot);

        File.Copy(dropdownPath, Path.Combine(backupRoot, "Dropdown-source.json"), overwrite: false);
        if (File.Exists(geologyPath))
            File.Copy(geologyPath, Path.Combine(backupRoot, "Geology-before.json"), overwrite: false);

        return backupRoot;
    }

    /// <summary>
    /// Adds one to the counter for the action, keyed by catalog section such as "GeologicalUnits",
    /// and records the source list, ID and label together with the target ID.
    /// </summary>
    private static void LogMapping(
        GeologyMigrationProfileReport report,
        string sourceList,
        DropdownItem item,
        string targetSection,
        string targetId,
        MigrationAction action)
    {
        var counter = action == MigrationAction.Added ? report.AddedBySection
            : action == MigrationAction.Merged ? report.MergedBySection
            : report.UpdatedBySection;
        Increment(counter, targetSection);

        report.Mappings.Add(new GeologyMigrationMapping
        {
            SourceList = sourceList,
            SourceId = item.Id,
            SourceLabel = GetItemLabel(item),
            TargetSection = targetSection,
            TargetId = targetId,
            Action = action.ToString()
        });
    }

    /// <summary>
    /// A missing key starts at 1; an existing key is raised by one.
    /// </summary>
    private static void Increment(IDictionary<string, int> counter, string key)
    {
        counter[key] = counter.TryGetValue(key, out var count) ? count + 1 : 1;
    }

    /// <summary>
    /// A nonblank Label property wins; otherwise the "Label" field is used, trimmed in both cases.
    /// </summary>
    private static string GetItemLabel(DropdownItem item)
    {
        if (!string.IsNullOrWhiteSpace(item.Label)) return item.Label.Trim();
        return item.GetField("Label").Trim();
    }

    /// <summary>
    /// Blank or whitespace descriptions become null, so callers only need one null-or-whitespace
    /// check.
    /// </summary>
    private static string? GetItemDescription(DropdownItem item)
    {
        var value = item.GetField("Description");
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// A blank ID never matches, so items without IDs always fall through to name matching.
    /// </summary>
    private static T? FindById<T>(IEnumerable<T> records, string id) where T : GeologyRecordBase
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        return records.FirstOrDefault(record => IsRecord(record, id));
    }

    /// <summary>
    /// True when the ID equals the record's own ID or any of its legacy IDs, ignoring case. A blank
    /// ID is always false.
    /// </summary>
    private static bool IsRecord(GeologyRecordBase record, string id)
    {
        return !string.IsNullOrWhiteSpace(id) &&
               (string.Equals(record.Id, id, StringComparison.OrdinalIgnoreCase)
                || record.LegacyIds.Any(legacy => string.Equals(legacy, id, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Finds a unit whose normalized name or any synonym equals the normalized name, at any rank;
    /// null or blank returns null.
    /// </summary>
    private static GeologicalUnit? FindUnitByName(IEnumerable<GeologicalUnit> units, string? itemName)
    {
        if (string.IsNullOrWhiteSpace(itemName)) return null;
        var normalized = NormalizeName(itemName);
        return units.FirstOrDefault(unit =>
            string.Equals(NormalizeName(unit.Name), normalized, StringComparison.OrdinalIgnoreCase) ||
            unit.Synonyms.Any(synonym => string.Equals(NormalizeName(synonym), normalized, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Ignores blank IDs and the record's own ID, so a record never lists itself as a legacy alias.
    /// </summary>
    private static void AddLegacyId(GeologyRecordBase record, string? id)
    {
        if (string.IsNullOrWhiteSpace(id) || string.Equals(record.Id, id, StringComparison.OrdinalIgnoreCase)) return;
        AddUniqueText(record.LegacyIds, id.Trim());
    }

    /// <summary>
    /// Trims the value and adds it only if no entry is equal ignoring case; blank values are
    /// ignored.
    /// </summary>
    private static void AddUniqueText(ICollection<string> values, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        var trimmed = value.Trim();
        if (!values.Any(existing => string.Equals(existing, trimmed, StringComparison.OrdinalIgnoreCase)))
            values.Add(trimmed);
    }

    /// <summary>
    /// Links a record to a source under the external ID "&lt;list&gt;/&lt;item ID&gt;", for example
    /// "Formation/f-12". On a re-run only the sync time of the existing link changes, so no
    /// duplicate links appear.
    /// </summary>
    private static void AddOrTouchSourceLink(
        ICollection<ExternalSourceLink> links,
        string sourceId,
        string sourceList,
        string sourceItemId)
    {
        var externalId = sourceList + "/" + sourceItemId;
        var existing = links.FirstOrDefault(link =>
            string.Equals(link.SourceId, sourceId, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(link.ExternalId, externalId, StringComparison.OrdinalIgnoreCase));

        if (existing is null)
        {
            links.Add(new ExternalSourceLink
            {
                SourceId = sourceId,
                ExternalId = externalId,
                LastSynchronizedAtUtc = DateTimeOffset.UtcNow
            });
        }
        else
        {
            existing.LastSynchronizedAtUtc = DateTimeOffset.UtcNow;
        }
    }

    /// <summary>
    /// Keeps a legacy item ID, trimmed, as the new record's ID so later runs can match it; a blank
    /// ID gets a random GUID.
    /// </summary>
    private static string StableId(string? id)
    {
        return string.IsNullOrWhiteSpace(id) ? Guid.NewGuid().ToString("D") : id.Trim();
    }

    /// <summary>
    /// Trims, upper-cases, turns en and em dashes into hyphens and collapses runs of whitespace. "
    /// late  Ordovician " becomes "LATE ORDOVICIAN", and null becomes an empty string.
    /// </summary>
    private static string NormalizeName(string? value)
    {
        var normalized = (value ?? string.Empty)
            .Trim()
            .ToUpperInvariant()
            .Replace('–', '-')
            .Replace('—', '-');
        return Regex.Replace(normalized, "\\s+", " ");
    }

    /// <summary>
    /// Compares normalized forms, so two null or blank names count as a match.
    /// </summary>
    private static bool IsMatch(string? left, string? right)
    {
        return string.Equals(NormalizeName(left), NormalizeName(right), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True for "Unknown", "Unspecified" and "Not specified", in any case and spacing.
    /// </summary>
    private static bool IsUnknownAge(string? value)
    {
        return IsMatch(value, "Unknown") || IsMatch(value, "Unspecified") || IsMatch(value, "Not specified");
    }

    /// <summary>
    /// Replaces invalid file-name characters with '_', trims, and removes trailing dots. "A/B."
    /// becomes "A_B", and an empty result becomes "Geology".
    /// </summary>
    private static string SafeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(value.Select(character => invalid.Contains(character) ? '_' : character).ToArray()).Trim().TrimEnd('.');
        return string.IsNullOrWhiteSpace(safe) ? "Geology" : safe;
    }

    /// <summary>
    /// Writes a JSON and a text report into MigrationReports next to the geology file, named
    /// "&lt;profile&gt;_&lt;local completion time&gt;". The paths are set before serializing, so
    /// the JSON holds its own paths.
    /// </summary>
    private static void WriteProfileReport(GeologyMigrationProfileReport report)
    {
        var folder = Path.Combine(Path.GetDirectoryName(report.GeologyFilePath) ?? AppContext.BaseDirectory, "MigrationReports");
        Directory.CreateDirectory(folder);
        var stamp = report.CompletedAtUtc.ToLocalTime().ToString("yyyyMMdd_HHmmssfff");
        var safeName = SafeFileName(report.ProfileName) + "_" + stamp;
        report.JsonReportPath = Path.Combine(folder, safeName + ".json");
        report.TextReportPath = Path.Combine(folder, safeName + ".txt");
        File.WriteAllText(report.JsonReportPath, JsonSerializer.Serialize(report, ReportJsonOptions));
        File.WriteAllText(report.TextReportPath, BuildTextReport(report));
    }

    /// <summary>
    /// Builds the human-readable summary. Backup, error and warning lines appear only when they
    /// have content.
    /// </summary>
    private static string BuildTextReport(GeologyMigrationProfileReport report)
    {
        var lines = new List<string>
        {
            "CalteMex geology migration report",
            "Profile: " + report.ProfileName,
            "Status: " + (report.Succeeded ? "Succeeded" : "Failed"),
            $"Started (UTC): {report.StartedAtUtc:O}",
            $"Completed (UTC): {report.CompletedAtUtc:O}",
            "Dropdown source: " + report.DropdownFilePath,
            "Geology target: " + report.GeologyFilePath,
            $"Legacy dropdown lists retained: {report.LegacyDropdownListsRetained}",
            "Source SHA-256 before: " + report.SourceSha256Before,
            "Source SHA-256 after: " + report.SourceSha256After,
            $"Added: {report.AddedCount}",
            $"Merged as aliases: {report.MergedCount}",
            $"Updated/idempotent matches: {report.UpdatedCount}"
        };

        if (!string.IsNullOrWhiteSpace(report.BackupDirectory)) lines.Add("Backup directory: " + report.BackupDirectory);
        if (!string.IsNullOrWhiteSpace(report.ErrorMessage)) lines.Add("Error: " + report.ErrorMessage);
        if (report.Warnings.Count > 0)
        {
            lines.Add(string.Empty);
            lines.Add("Warnings:");
            lines.AddRange(report.Warnings.Select(warning => "- " + warning));
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Writes the repository summary into MigrationReports under the geology root. The JSON holds
    /// every nested profile report; the text lists the totals and one line per profile.
    /// </summary>
    private static void WriteRepositoryReport(GeologyRepositoryMigrationReport report)
    {
        var folder = Path.Combine(report.GeologyRepositoryRoot, "MigrationReports");
        Directory.CreateDirectory(folder);
        var stamp = report.CompletedAtUtc.ToLocalTime().ToString("yyyyMMdd_HHmmssfff");

        report.JsonReportPath = Path.Combine(folder, "RepositoryMigration_" + stamp + ".json");
        report.TextReportPath = Path.Combine(folder, "RepositoryMigration_" + stamp + ".txt");

        // Serialized before the text file is written, so the JSON holds both report paths.
        File.WriteAllText(report.JsonReportPath, JsonSerializer.Serialize(report, ReportJsonOptions));

        // A profile that did not succeed counts as failed, so the two figures always add up to the
        // number discovered.
        var succeeded = report.Profiles.Count(profile => profile.Succeeded);
        var failed = report.Profiles.Count - succeeded;
        var lines = new List<string>
        {
            "CalteMex repository geology migration",
            "Dropdown repository: " + report.DropdownRepositoryRoot,
            "Geology repository: " + report.GeologyRepositoryRoot,
            $"Profiles discovered: {report.Profiles.Count}",
            $"Succeeded: {succeeded}",
            $"Failed: {failed}",
            string.Empty
        };

        lines.AddRange(report.Profiles.Select(profile =>
            $"- {profile.ProfileName}: {(profile.Succeeded ? "Succeeded" : "Failed")}; added {profile.AddedCount}, merged {profile.MergedCount}, updated {profile.UpdatedCount}" +
            (string.IsNullOrWhiteSpace(profile.ErrorMessage) ? string.Empty : "; error: " + profile.ErrorMessage)));

        File.WriteAllText(report.TextReportPath, string.Join(Environment.NewLine, lines));
    }

    /// <summary>
    /// The result of AnalyzeUnitName: the name without parent or historical suffixes, the rank
    /// after any downgrade to Informal, the explicit or inferred parent name, and whether a
    /// historical suffix was present.
    /// </summary>
    private sealed record UnitAnalysis(
        string Name,
        GeologicalUnitRank Rank,
        string? ParentName,
        bool IsHistorical);

    /// <summary>
    /// Selects the report counter and becomes the Action text in each mapping.
    /// </summary>
    private enum MigrationAction
    {
        /// <summary>
        /// The item matched nothing and a new record was created.
        /// </summary>
        Added,
        /// <summary>
        /// Matched by name, and the item's ID was added to the record as a legacy ID.
        /// </summary>
        Merged,
        /// <summary>
        /// Matched by ID or legacy ID, as on a repeat run; existing values are only filled in where
        /// blank.
        /// </summary>
        Updated
    }
}
