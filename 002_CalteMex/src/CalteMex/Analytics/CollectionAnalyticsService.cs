/*
 * Scans every JSON specimen record under a collection's fossils folder and condenses them into one
 * CollectionAnalyticsSnapshot. The snapshot holds completeness counts, a weighted health score,
 * value distributions for taxonomy, geology and provenance, rule compliance figures and grouped
 * health issues. Analyze reads each file once and pulls fields through First and TryReadPath,
 * which walk dotted paths case-insensitively and prefer the is_default entry inside arrays. Each
 * record's fields feed distribution groups, duplicate-detection dictionaries and built-in issue
 * accumulators during that pass. Data-quality rules run in a second pass over captured record
 * contexts, and duplicate issues are added only after every file has been read.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using CalteMex.Collections;
using CalteMex.DataQuality;
using CalteMex.Licensing;
using CalteMex.Storage;

namespace CalteMex.Analytics;

/// <summary>
/// Holds no static fields. Each Analyze call builds its own dictionaries, counters and
/// accumulators, so nothing carries over between scans.
/// </summary>
public static class CollectionAnalyticsService
{
    /// <summary>
    /// The nine weights add up to 100, so a record that has every scored field earns exactly 100
    /// points and HealthScore can divide by specimens times 100. GPS has no weight. For example, a
    /// record missing only its image and collector scores 100 - 15 - 7 = 78.
    /// </summary>
    private const double InventoryWeight = 10.0;
    private const double ImageWeight = 15.0;
    private const double PhylumWeight = 8.0;
    private const double GenusSpeciesWeight = 12.0;
    private const double GeologicalAgeWeight = 15.0;
    private const double FormationWeight = 10.0;
    private const double LocalityWeight = 15.0;
    private const double CollectorWeight = 7.0;
    private const double AcquisitionDateWeight = 8.0;

    /// <summary>
    /// Throws on a null collection, a blank or missing fossils folder, or an enumeration failure.
    /// Unreadable individual records are counted rather than thrown. Cancellation is checked before
    /// each file and before each record in the rule pass.
    /// </summary>
    public static CollectionAnalyticsSnapshot Analyze(
        CollectionDefinition collection,
        string fossilsFolder,
        string? sitesFolder,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(collection);
        ArgumentException.ThrowIfNullOrWhiteSpace(fossilsFolder);

        // Started before the folder check and enumeration, so ScanDuration includes file discovery
        // as well as parsing.
        var stopwatch = Stopwatch.StartNew();
        if (!Directory.Exists(fossilsFolder))
        {
            throw new DirectoryNotFoundException($"The active collection's Fossils folder is not available: {fossilsFolder}");
        }

        string[] files;
        try
        {
            // Materialised up front so that any enumeration error surfaces inside this try block
            // rather than partway through the loop. Subfolders are included.
            files = Directory.EnumerateFiles(fossilsFolder, "*.json", SearchOption.AllDirectories).ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Rewrapped with the folder path in the message; the original exception stays as the
            // inner exception.
            throw new IOException($"CalteMex could not enumerate the active collection for analytics: {fossilsFolder}", ex);
        }
        // Counts every file, including ones that later fail to parse. An unreadable file therefore
        // earns 0 points but still enlarges the denominators of the health score and of every
        // coverage percentage.
        var totalSpecimens = files.Length;
        // Sites are counted only by JSON file count. A blank, missing or inaccessible sites folder
        // gives 0 instead of an exception.
        var totalSites = string.IsNullOrWhiteSpace(sitesFolder)
            ? 0
            : EnumerateJsonFiles(sitesFolder).Count();

        var records = new List<AnalyticsRecordSummary>(totalSpecimens);
        // Rule contexts are kept until the first pass ends, so the cross-system resolver can index
        // the whole set before any rule is evaluated.
        var rawRuleRecords = new List<(DataQualityRecordContext Context, AnalyticsRecordSummary Summary)>();
        var issueGroups = BuildIssueGroups();
        // Disabled rules and rules that Validate rejects (anything other than a null or empty
        // result) are dropped before the Id grouping. A disabled policy copy therefore cannot hide
        // an enabled collection rule with the same Id. Within a group, true sorts above false, so
        // a copy flagged as policy with a PolicyId wins. Because the sort is stable, ties keep
        // load order: collection rules come first, then institutional ones.
        var enabledRules = LoadEnabledRules(collection)
            .Where(rule => rule.Enabled && string.IsNullOrEmpty(DataQualityRuleEngine.Validate(rule)))
            .GroupBy(rule => rule.Id)
            .Select(group => group.OrderByDescending(rule => rule.IsInstitutionalPolicy && rule.InstitutionalPolicyId.HasValue).First())
            .ToArray();
        // The Id grouping above keeps keys unique, so ToDictionary cannot hit a duplicate. Each
        // key is the Guid in 32-digit "N" form behind a fixed prefix. Policy titles get a
        // "[POLICY] " prefix, and a blank rule message falls back to a generic sentence.
        var ruleIssues = enabledRules.ToDictionary(
            rule => rule.Id,
            rule => new IssueAccumulator(
                "data-quality-rule:" + rule.Id.ToString("N"),
                ToSeverity(rule.Severity),
                rule.IsInstitutionalPolicy ? "[POLICY] " + rule.Name : rule.Name,
                string.IsNullOrWhiteSpace(rule.Message)
                    ? "This specimen matches the IF condition but does not satisfy the rule requirement."
                    : rule.Message,
                rule.Id,
                rule.Name,
                true));
        // The names passed here are the exact keys the indexers below look up
        // (case-insensitively). Renaming one on only one side raises KeyNotFoundException during
        // the scan.
        var taxonomyDistributions = CreateDistributionGroups("Kingdom", "Phylum", "Class", "Order", "Family", "Genus", "Species");
        var geologyDistributions = CreateDistributionGroups("Eon", "Era", "Period", "Epoch", "Stage", "Group", "Formation", "Member");
        var provenanceDistributions = CreateDistributionGroups("Country", "Province / State", "Region", "Locality", "Collector", "Acquisition year");
        // These three groupings detect duplicates. They compare case-insensitively, so "A-12" and
        // "a-12" count as the same inventory number.
        var inventoryGroups = new Dictionary<string, List<AnalyticsRecordSummary>>(StringComparer.OrdinalIgnoreCase);
        var uniqueIdGroups = new Dictionary<string, List<AnalyticsRecordSummary>>(StringComparer.OrdinalIgnoreCase);
        var imageGroups = new Dictionary<string, List<AnalyticsRecordSummary>>(StringComparer.OrdinalIgnoreCase);
        // Feeds DistinctTaxa. Entries are compared case-insensitively, so spelling variants that
        // differ only in case count once.
        var taxa = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Running totals for the coverage figures and for the rule and policy compliance scores;
        // all are filled in by the two passes below.
        var unreadable = 0;
        var withImage = 0;
        var withGenusOrSpecies = 0;
        var withAge = 0;
        var withFormation = 0;
        var withLocality = 0;
        var withCollector = 0;
        var withDate = 0;
        var withGps = 0;
        var withProvenance = 0;
        var scoreTotal = 0.0;
        var ruleEvaluations = 0;
        var ruleViolations = 0;
        var exceptions = 0;
        var policyEvaluations = 0;
        var policyViolations = 0;
        var policyExceptions = 0;
        // Counts records, not violations. A record that breaks three rules adds its path once.
        var violatingPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();

            JsonDocument document;
            try
            {
                // Trailing commas and comments are tolerated, so hand-edited records still parse.
                document = JsonDocument.Parse(
                    SharedJsonFileStore.ReadText(file, false),
                    new JsonDocumentOptions
                    {
                        AllowTrailingCommas = true,
                        CommentHandling = JsonCommentHandling.Skip,
                    });
            }
            catch (SharedStorageUnavailableException)
            {
                // Listed before the filtered catch, so whatever its base type it ends the whole
                // scan instead of marking one record unreadable.
                throw;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
            {
                // The placeholder summary takes its inventory number from the file name and is
                // listed under the unreadable issue. It gets no score, no distributions, no
                // duplicate grouping and no rule evaluation.
                unreadable++;
                var unreadableSummary = new AnalyticsRecordSummary
                {
                    Path = file,
                    InventoryNumber = Path.GetFileNameWithoutExtension(file),
                    Taxon = "(unreadable record)",
                };
                records.Add(unreadableSummary);
                AddIssue(issueGroups, "unreadable", unreadableSummary);
                continue;
            }

            // The JsonDocument is disposed when this block ends, so every JsonElement read from
            // root must be used inside it.
            using (document)
            {
                var root = document.RootElement;
                // Inventory number falls back through the three paths. First returns the first
                // non-blank value, trimmed, or an empty string.
                var identity = First(root, "record_identity.inventory_number", "record_identity.primary_id", "source_and_assets.source.primary_id");
                var uniqueId = First(root, "record_identity.unique_id");
                var kingdom = First(root, "taxonomy_and_identification.scientific_classification.kingdom");
                var phylum = First(root, "taxonomy_and_identification.scientific_classification.phylum");
                var className = First(root, "taxonomy_and_identification.scientific_classification.class");
                var order = First(root, "taxonomy_and_identification.scientific_classification.order");
                var family = First(root, "taxonomy_and_identification.scientific_classification.family");
                var genus = First(root, "taxonomy_and_identification.scientific_classification.genus");
                var species = First(root, "taxonomy_and_identification.scientific_classification.species");
                var additionalTaxonomy = ReadAdditionalTaxonomicAssignments(root);
                // Display taxon is the most specific non-blank rank, then the short display label,
                // then a literal placeholder, so Taxon is never empty.
                var taxon = FirstText(
                    species,
                    genus,
                    family,
                    order,
                    className,
                    phylum,
                    kingdom,
                    First(root, "record_identity.summary_display_label_short"),
                    "(not identified)");

                var eon = First(root, "geology_and_context.geological_age.eon");
                var era = First(root, "geology_and_context.geological_age.era");
                var period = First(root, "geology_and_context.geological_age.period");
                var epoch = First(root, "geology_and_context.geological_age.epoch");
                var stage = First(root, "geology_and_context.geological_age.stage");
                var formation = First(root, "geology_and_context.lithostratigraphy.formation", "geology_and_context.formation");
                var group = First(root, "geology_and_context.lithostratigraphy.group");
                var member = First(root, "geology_and_context.lithostratigraphy.member");

                var country = First(root, "provenance.country");
                var province = First(root, "provenance.province_state", "provenance.province", "provenance.state");
                var region = First(root, "provenance.region");
                var locality = First(root, "provenance.locality", "geology_and_context.lithostratigraphy.locality");
                var collector = First(root, "provenance.acquisition_details.collector", "administration_and_value.acquisition.collector");
                var acquisitionDate = First(root, "provenance.acquisition_details.date", "administration_and_value.acquisition.date");
                // Only the year is kept for the distribution. The full date text still decides
                // hasDate below.
                var acquisitionYear = ExtractYear(acquisitionDate);
                var siteCode = First(root, "ai_extensions.decoded_filename_fields.SiteCode", "ai_extensions.decoded_filename_fields.site_code", "provenance.site_code", "provenance.site_reference.site_name");
                var latitude = First(root, "provenance.gps_coordinates.latitude");
                var longitude = First(root, "provenance.gps_coordinates.longitude");
                // Both coordinates must be non-blank. Their values are not checked as numbers.
                var hasGps = !string.IsNullOrWhiteSpace(latitude) && !string.IsNullOrWhiteSpace(longitude);

                var imageReference = First(root, "source_and_assets.images.extracted_file", "source_and_assets.image.extracted_file", "source_and_assets.source.file_name");
                var hasImageReference = !string.IsNullOrWhiteSpace(imageReference);
                var resolvedImage = hasImageReference
                    ? PortableFilePathService.Resolve(imageReference, file, CollectionDataPathProvider.ImagesFolder, CollectionDataPathProvider.DataFolder)
                    : null;
                // An image counts only when the reference resolves to a non-blank path and that
                // file exists on disk now. A reference whose file cannot be found is treated
                // separately below as a broken image.
                var imageExists = !string.IsNullOrWhiteSpace(resolvedImage) && File.Exists(resolvedImage);

                // ImagePath stays empty unless the file was found, so consumers can test it
                // directly.
                var summary = new AnalyticsRecordSummary
                {
                    Path = file,
                    InventoryNumber = identity,
                    Taxon = taxon,
                    Formation = formation,
                    Locality = locality,
                    UniqueId = uniqueId,
                    ImagePath = imageExists ? resolvedImage! : string.Empty,
                    Kingdom = kingdom,
                    Phylum = phylum,
                    ClassName = className,
                    Order = order,
                    Family = family,
                    Genus = genus,
                    Species = species,
                    AdditionalTaxonomy = additionalTaxonomy,
                    Eon = eon,
                    Era = era,
                    Period = period,
                    Epoch = epoch,
                    Stage = stage,
                    Group = group,
                    Member = member,
                    Country = country,
                    ProvinceState = province,
                    Region = region,
                    SiteCode = siteCode,
                    AcquisitionYear = acquisitionYear,
                };
                records.Add(summary);
                // Contexts are captured only when at least one rule survived filtering. Capture
                // runs while the document is still open.
                if (enabledRules.Length > 0)
                {
                    rawRuleRecords.Add((DataQualityRecordContext.Capture(root, file, collection.DataFolder), summary));
                }

                // Blank values are skipped and the rest are trimmed, so these distributions count
                // only records that have the field.
                AddDistribution(taxonomyDistributions["Kingdom"], kingdom, summary);
                AddDistribution(taxonomyDistributions["Phylum"], phylum, summary);
                AddDistribution(taxonomyDistributions["Class"], className, summary);
                AddDistribution(taxonomyDistributions["Order"], order, summary);
                AddDistribution(taxonomyDistributions["Family"], family, summary);
                AddDistribution(taxonomyDistributions["Genus"], genus, summary);
                AddDistribution(taxonomyDistributions["Species"], species, summary);
                AddDistribution(geologyDistributions["Eon"], eon, summary);
                AddDistribution(geologyDistributions["Era"], era, summary);
                AddDistribution(geologyDistributions["Period"], period, summary);
                AddDistribution(geologyDistributions["Epoch"], epoch, summary);
                AddDistribution(geologyDistributions["Stage"], stage, summary);
                AddDistribution(geologyDistributions["Group"], group, summary);
                AddDistribution(geologyDistributions["Formation"], formation, summary);
                AddDistribution(geologyDistributions["Member"], member, summary);
                AddDistribution(provenanceDistributions["Country"], country, summary);
                AddDistribution(provenanceDistributions["Province / State"], province, summary);
                AddDistribution(provenanceDistributions["Region"], region, summary);
                AddDistribution(provenanceDistributions["Locality"], locality, summary);
                AddDistribution(provenanceDistributions["Collector"], collector, summary);
                AddDistribution(provenanceDistributions["Acquisition year"], acquisitionYear, summary);

                // With both genus and species present, genus X and species Y give "X Y". A species
                // alone is used as it stands. Otherwise the most specific of genus through phylum
                // is used. Kingdom is not considered, so a kingdom-only record adds nothing to
                // DistinctTaxa.
                var taxonomicEntity = !string.IsNullOrWhiteSpace(species)
                    ? (!string.IsNullOrWhiteSpace(genus) ? $"{genus} {species}" : species)
                    : FirstText(genus, family, order, className, phylum);
                if (!string.IsNullOrWhiteSpace(taxonomicEntity))
                {
                    taxa.Add(taxonomicEntity);
                }

                if (!string.IsNullOrWhiteSpace(identity))
                {
                    AddGroup(inventoryGroups, identity, summary);
                }

                if (!string.IsNullOrWhiteSpace(uniqueId))
                {
                    AddGroup(uniqueIdGroups, uniqueId, summary);
                }

                if (imageExists && !string.IsNullOrWhiteSpace(resolvedImage))
                {
                    // Grouped by full path, so different relative references that resolve to the
                    // same file are reported as a shared image.
                    AddGroup(imageGroups, Path.GetFullPath(resolvedImage), summary);
                }

                var hasInventory = !string.IsNullOrWhiteSpace(identity);
                var hasPhylum = !string.IsNullOrWhiteSpace(phylum);
                var hasTaxonBelowFamily = !string.IsNullOrWhiteSpace(genus) || !string.IsNullOrWhiteSpace(species);
                // Only period, epoch or stage count as an age; eon or era alone do not.
                var hasAge = !string.IsNullOrWhiteSpace(period) || !string.IsNullOrWhiteSpace(epoch) || !string.IsNullOrWhiteSpace(stage);
                var hasFormation = !string.IsNullOrWhiteSpace(formation);
                var hasLocality = !string.IsNullOrWhiteSpace(locality);
                var hasCollector = !string.IsNullOrWhiteSpace(collector);
                var hasDate = !string.IsNullOrWhiteSpace(acquisitionDate);

                if (imageExists) withImage++;
                if (hasTaxonBelowFamily) withGenusOrSpecies++;
                if (hasAge) withAge++;
                if (hasFormation) withFormation++;
                if (hasLocality) withLocality++;
                if (hasCollector) withCollector++;
                if (hasDate) withDate++;
                if (hasGps) withGps++;
                // Provenance coverage needs locality, collector and date together. GPS is not part
                // of it.
                if (hasLocality && hasCollector && hasDate) withProvenance++;

                // Each absent scored field both withholds its weight and files an issue. For
                // example, a record with inventory, phylum, genus, age and locality, but a broken
                // image reference and no formation, collector or date, scores 10 + 8 + 12 + 15 +
                // 15 = 60 and lands under broken-image rather than missing-image.
                var score = 0.0;
                if (hasInventory) score += InventoryWeight; else AddIssue(issueGroups, "missing-inventory", summary);
                if (imageExists) score += ImageWeight;
                else if (hasImageReference) AddIssue(issueGroups, "broken-image", summary);
                else AddIssue(issueGroups, "missing-image", summary);
                if (hasPhylum) score += PhylumWeight; else AddIssue(issueGroups, "missing-phylum", summary);
                if (hasTaxonBelowFamily) score += GenusSpeciesWeight; else AddIssue(issueGroups, "missing-genus", summary);
                if (hasAge) score += GeologicalAgeWeight; else AddIssue(issueGroups, "missing-age", summary);
                if (hasFormation) score += FormationWeight; else AddIssue(issueGroups, "missing-formation", summary);
                if (hasLocality) score += LocalityWeight; else AddIssue(issueGroups, "missing-locality", summary);
                if (hasCollector) score += CollectorWeight; else AddIssue(issueGroups, "missing-collector", summary);
                if (hasDate) score += AcquisitionDateWeight; else AddIssue(issueGroups, "missing-date", summary);
                // Missing GPS is reported as an issue but never changes the score.
                if (!hasGps) AddIssue(issueGroups, "missing-gps", summary);
                scoreTotal += score;
            }
        }

        // Second pass: it runs only when some rule is enabled and at least one record parsed.
        if (enabledRules.Length > 0 && rawRuleRecords.Count > 0)
        {
            var paths = new CollectionPaths(collection.DataFolder);
            // The resolver is loaded only when the rules need a cross-system scope. It receives
            // every captured context through PrepareSpecimenIndex before the first Enrich call,
            // and that order must be kept.
            var crossSystemScope = DataQualityRuleEngine.GetRequiredCrossSystemScope(enabledRules);
            var crossSystemResolver = crossSystemScope == DataQualityCrossSystemScope.None
                ? null
                : DataQualityCrossSystemResolver.Load(paths, crossSystemScope, cancellationToken);
            crossSystemResolver?.PrepareSpecimenIndex(rawRuleRecords.Select(record => record.Item1));
            // If the exception file fails to load, the list is empty and every violation counts.
            var exceptionDocument = LoadRuleExceptions(paths);
            foreach (var rawRecord in rawRuleRecords)
            {
                var (context, summary) = rawRecord;
                cancellationToken.ThrowIfCancellationRequested();
                crossSystemResolver?.Enrich(context);
                foreach (var rule in enabledRules)
                {
                    // A rule that does not apply is skipped without counting. An applicable rule
                    // always adds one evaluation. An excepted violation is counted as an
                    // exception, not a violation, so the compliance score treats it as a pass. For
                    // example, 10 applicable evaluations with 3 violations, 1 of them excepted,
                    // leave 2 violations and a compliance of (10 - 2) / 10 = 80.0.
                    var evaluation = DataQualityRuleEngine.EvaluateRule(rule, context);
                    if (!evaluation.Applies)
                    {
                        continue;
                    }

                    ruleEvaluations++;
                    if (rule.IsInstitutionalPolicy)
                    {
                        policyEvaluations++;
                    }

                    if (!evaluation.IsViolation)
                    {
                        continue;
                    }

                    if (DataQualityExceptionStore.IsExcepted(exceptionDocument, rule.Id, context))
                    {
                        exceptions++;
                        if (rule.IsInstitutionalPolicy)
                        {
                            policyExceptions++;
                        }
                        continue;
                    }

                    // ruleIssues was built from the same enabledRules array, so this lookup finds
                    // every rule evaluated here.
                    if (ruleIssues.TryGetValue(rule.Id, out var ruleIssue))
                    {
                        ruleViolations++;
                        if (rule.IsInstitutionalPolicy)
                        {
                            policyViolations++;
                        }

                        violatingPaths.Add(summary.Path);
                        ruleIssue.Records.Add(summary);
                    }
                }
            }
        }

        // Added only after every record is grouped, since a group needs all its members first.
        // Every record in a group of two or more is listed, so a duplicated pair puts both records
        // under the issue.
        AddDuplicateIssues(issueGroups, inventoryGroups, "duplicate-inventory");
        AddDuplicateIssues(issueGroups, uniqueIdGroups, "duplicate-unique-id");
        AddDuplicateIssues(issueGroups, imageGroups, "shared-image-reference");

        // Stopped before the snapshot is built, so the sorting and conversion below are not part
        // of ScanDuration.
        stopwatch.Stop();
        // HealthScore is total points over specimens times 100; two records scoring 100 and 60
        // give 160 / 200 = 80.0. Compliance scores stay null when nothing applied, which separates
        // "no rule applied" from 0%. HealthIssues merges built-in and rule groups and drops empty
        // ones. It then orders them by the severity enum's underlying order, then by record count
        // descending, then by title.
        var snapshot = new CollectionAnalyticsSnapshot
        {
            CollectionName = collection.DisplayName,
            CollectionFolder = collection.DataFolder,
            GeneratedUtc = DateTime.UtcNow,
            ScanDuration = stopwatch.Elapsed,
            TotalSpecimens = totalSpecimens,
            TotalSites = totalSites,
            UnreadableSpecimens = unreadable,
            DistinctTaxa = taxa.Count,
            HealthScore = Percentage(scoreTotal, totalSpecimens * 100.0),
            ImageCoverage = Percentage(withImage, totalSpecimens),
            TaxonomyCoverage = Percentage(withGenusOrSpecies, totalSpecimens),
            GeologyCoverage = Percentage(withAge, totalSpecimens),
            ProvenanceCoverage = Percentage(withProvenance, totalSpecimens),
            EnabledDataQualityRuleCount = enabledRules.Length,
            ApplicableRuleEvaluationCount = ruleEvaluations,
            RuleViolationCount = ruleViolations,
            AcceptedRuleExceptionCount = exceptions,
            RecordsWithRuleViolations = violatingPaths.Count,
            RuleComplianceScore = ruleEvaluations > 0
                ? Percentage(ruleEvaluations - ruleViolations, ruleEvaluations)
                : null,
            EnabledInstitutionalPolicyCount = enabledRules.Count(rule => rule.IsInstitutionalPolicy),
            ApplicableInstitutionalPolicyEvaluationCount = policyEvaluations,
            InstitutionalPolicyViolationCount = policyViolations,
            AcceptedInstitutionalPolicyExceptionCount = policyExceptions,
            InstitutionalPolicyComplianceScore = policyEvaluations > 0
                ? Percentage(policyEvaluations - policyViolations, policyEvaluations)
                : null,

            RecordsWithUsableImage = withImage,
            RecordsWithGenusOrSpecies = withGenusOrSpecies,
            RecordsWithGeologicalAge = withAge,
            RecordsWithFormation = withFormation,
            RecordsWithLocality = withLocality,
            RecordsWithCollector = withCollector,
            RecordsWithAcquisitionDate = withDate,
            RecordsWithGps = withGps,
            TaxonomyDistributions = Convert(taxonomyDistributions, totalSpecimens),
            GeologyDistributions = Convert(geologyDistributions, totalSpecimens),
            ProvenanceDistributions = Convert(provenanceDistributions, totalSpecimens),
            HealthIssues = issueGroups.Values
                .Concat(ruleIssues.Values)
                .Where(group => group.Records.Count > 0)
                .OrderBy(group => group.Severity)
                .ThenByDescending(group => group.Records.Count)
                .ThenBy(group => group.Title, StringComparer.CurrentCultureIgnoreCase)
                .Select(group => group.ToHealthIssue())
                .ToArray(),
            Records = records,
        };

        return snapshot;
    }

    /// <summary>
    /// One distribution dimension, mapping each value to its records case-insensitively. "Jurassic"
    /// and "jurassic" merge under whichever spelling was seen first.
    /// </summary>
    private sealed class RecordGroup
    {
        public Dictionary<string, List<AnalyticsRecordSummary>> Items { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Everything here is fixed at construction except Records, which the scan appends to. RuleName
    /// turns null into an empty string.
    /// </summary>
    private sealed class IssueAccumulator(
        string key,
        AnalyticsIssueSeverity severity,
        string title,
        string description,
        Guid? ruleId = null,
        string? ruleName = null,
        bool isCustomRule = false)
    {
        public string Key { get; } = key;
        public AnalyticsIssueSeverity Severity { get; } = severity;
        public string Title { get; } = title;
        public string Description { get; } = description;
        public Guid? RuleId { get; } = ruleId;
        public string RuleName { get; } = ruleName ?? string.Empty;
        public bool IsCustomRule { get; } = isCustomRule;
        public List<AnalyticsRecordSummary> Records { get; } = [];

        /// <summary>
        /// DistinctBy keeps the first entry per path, compared case-insensitively, so a record
        /// added twice to one issue is listed once.
        /// </summary>
        public AnalyticsHealthIssue ToHealthIssue() => new()
        {
            Key = Key,
            Severity = Severity,
            Title = Title,
            Description = Description,
            RuleId = RuleId,
            RuleName = RuleName,
            IsCustomRule = IsCustomRule,
            Records = Records.DistinctBy(record => record.Path, StringComparer.OrdinalIgnoreCase).ToArray(),
        };
    }

    /// <summary>
    /// Collection rules are added first, then institutional policies, and that order decides ties
    /// in the Id grouping in Analyze. A broken collection rule file yields no collection rules.
    /// Errors from the institutional store are not caught here and propagate out of Analyze.
    /// </summary>
    private static IReadOnlyList<DataQualityRule> LoadEnabledRules(CollectionDefinition collection)
    {
        var rules = new List<DataQualityRule>();
        try
        {
            var store = new DataQualityRuleStore(new CollectionPaths(collection.DataFolder));
            var document = store.Load();
            rules.AddRange(document.Rules);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            // A corrupted optional rule file should not prevent the ordinary record-health dashboard from rendering.
        }

        if (FeatureManager.IsAvailable(CalteMexFeature.InstitutionalDataQualityPolicy))
        {
            var institutionalStore = new InstitutionalDataQualityPolicyStore();
            foreach (var policy in institutionalStore.LoadApplicable(collection))
            {
                var rule = policy.Rule.Clone(newIdentity: false);
                // A policy's rule is enabled only when both the policy and its own rule are
                // enabled.
                rule.Enabled = policy.Enabled && rule.Enabled;
                rule.IsInstitutionalPolicy = true;
                rule.InstitutionalPolicyId = policy.PolicyId;
                rule.Locked = policy.Locked;
                rule.RequireExceptionApproval = policy.RequireExceptionApproval;
                rules.Add(rule);
            }
        }

        return rules;
    }

    /// <summary>
    /// A missing or corrupt exception file gives an empty list rather than failing the scan.
    /// </summary>
    private static IReadOnlyList<DataQualityRuleException> LoadRuleExceptions(CollectionPaths paths)
    {
        try
        {
            return new DataQualityExceptionStore(paths).Load().Exceptions;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            return Array.Empty<DataQualityRuleException>();
        }
    }

    /// <summary>
    /// Any severity other than Critical or Information becomes Warning.
    /// </summary>
    private static AnalyticsIssueSeverity ToSeverity(DataQualitySeverity severity) => severity switch
    {
        DataQualitySeverity.Critical => AnalyticsIssueSeverity.Critical,
        DataQualitySeverity.Information => AnalyticsIssueSeverity.Information,
        _ => AnalyticsIssueSeverity.Warning,
    };

    /// <summary>
    /// Returns an empty list for a blank or missing folder or an access error. ToArray inside the
    /// try forces enumeration here, so a lazy enumeration error cannot escape later in the caller's
    /// Count.
    /// </summary>
    private static IEnumerable<string> EnumerateJsonFiles(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            return Array.Empty<string>();
        }

        try
        {
            return Directory.EnumerateFiles(folder, "*.json", SearchOption.AllDirectories).ToArray();
        }
        catch (IOException)
        {
            return Array.Empty<string>();
        }
        catch (UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Names must be unique ignoring case, or ToDictionary throws.
    /// </summary>
    private static Dictionary<string, RecordGroup> CreateDistributionGroups(params string[] names) =>
        names.ToDictionary(name => name, _ => new RecordGroup(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Values are ordered by count descending, then by value in the current culture. Percentages
    /// are taken over all specimens, including unreadable ones and those lacking the field, so a
    /// dimension's percentages can add up to less than 100.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlyList<AnalyticsDistributionItem>> Convert(
        Dictionary<string, RecordGroup> groups,
        int total) =>
        groups.ToDictionary(
            pair => pair.Key,
            pair => (IReadOnlyList<AnalyticsDistributionItem>)pair.Value.Items
                .OrderByDescending(item => item.Value.Count)
                .ThenBy(item => item.Key, StringComparer.CurrentCultureIgnoreCase)
                .Select(item => new AnalyticsDistributionItem
                {
                    Value = item.Key,
                    Count = item.Value.Count,
                    Percentage = Percentage(item.Value.Count, total),
                    Records = item.Value.ToArray(),
                })
                .ToArray(),
            StringComparer.OrdinalIgnoreCase);

    private static void AddDistribution(RecordGroup group, string value, AnalyticsRecordSummary record)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        var key = value.Trim();
        if (!group.Items.TryGetValue(key, out var records))
        {
            records = [];
            group.Items[key] = records;
        }

        records.Add(record);
    }

    /// <summary>
    /// Keys are not trimmed here. Callers pass values that First has already trimmed.
    /// </summary>
    private static void AddGroup(
        Dictionary<string, List<AnalyticsRecordSummary>> groups,
        string key,
        AnalyticsRecordSummary record)
    {
        if (!groups.TryGetValue(key, out var records))
        {
            records = [];
            groups[key] = records;
        }

        records.Add(record);
    }

    /// <summary>
    /// Only groups with more than one record produce issues.
    /// </summary>
    private static void AddDuplicateIssues(
        Dictionary<string, IssueAccumulator> issues,
        Dictionary<string, List<AnalyticsRecordSummary>> groups,
        string key)
    {
        foreach (var duplicateRecords in groups.Values.Where(records => records.Count > 1))
        {
            foreach (var record in duplicateRecords)
            {
                AddIssue(issues, key, record);
            }
        }
    }

    /// <summary>
    /// These keys must match the strings passed to AddIssue, because AddIssue silently ignores any
    /// key that is not found here.
    /// </summary>
    private static Dictionary<string, IssueAccumulator> BuildIssueGroups()
    {
        return new[]
        {
            new IssueAccumulator("unreadable", AnalyticsIssueSeverity.Critical, "Unreadable specimen JSON", "The record could not be read or parsed. Check file availability, permissions, and JSON validity."),
            new IssueAccumulator("duplicate-inventory", AnalyticsIssueSeverity.Critical, "Duplicate inventory number", "Two or more specimen records use the same inventory number."),
            new IssueAccumulator("duplicate-unique-id", AnalyticsIssueSeverity.Critical, "Duplicate record unique ID", "Two or more specimen records use the same record_identity.unique_id."),
            new IssueAccumulator("broken-image", AnalyticsIssueSeverity.Critical, "Image reference cannot be resolved", "An image path is recorded, but CalteMex cannot find the referenced file."),
            new IssueAccumulator("missing-inventory", AnalyticsIssueSeverity.Warning, "Inventory number missing", "The specimen has no inventory/catalog number."),
            new IssueAccumulator("missing-image", AnalyticsIssueSeverity.Warning, "Primary image missing", "No primary specimen image is recorded."),
            new IssueAccumulator("missing-phylum", AnalyticsIssueSeverity.Warning, "Phylum not recorded", "The specimen has no phylum in its scientific classification."),
            new IssueAccumulator("missing-genus", AnalyticsIssueSeverity.Warning, "Identification below family/order not recorded", "Neither genus nor species is recorded. This may be intentional for unidentified material."),
            new IssueAccumulator("missing-age", AnalyticsIssueSeverity.Warning, "Geological age missing", "No period, epoch, or stage is recorded."),
            new IssueAccumulator("missing-formation", AnalyticsIssueSeverity.Information, "Formation missing", "No lithostratigraphic formation is recorded."),
            new IssueAccumulator("missing-locality", AnalyticsIssueSeverity.Warning, "Locality missing", "No specimen locality is recorded."),
            new IssueAccumulator("missing-collector", AnalyticsIssueSeverity.Information, "Collector missing", "No collector is recorded in provenance/acquisition details."),
            new IssueAccumulator("missing-date", AnalyticsIssueSeverity.Information, "Acquisition/collection date missing", "No acquisition or collecting date is recorded."),
            new IssueAccumulator("missing-gps", AnalyticsIssueSeverity.Information, "GPS coordinates not recorded", "Latitude/longitude are not recorded. GPS is optional and does not reduce the Health Score."),
            new IssueAccumulator("shared-image-reference", AnalyticsIssueSeverity.Information, "Image referenced by multiple specimens", "Two or more specimen records resolve to the same image file. This can be intentional; review when unexpected."),
        }.ToDictionary(group => group.Key, group => group, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An unknown key is a silent no-op rather than an error.
    /// </summary>
    private static void AddIssue(
        Dictionary<string, IssueAccumulator> issues,
        string key,
        AnalyticsRecordSummary record)
    {
        if (issues.TryGetValue(key, out var group))
        {
            group.Records.Add(record);
        }
    }

    /// <summary>
    /// Returns an empty list unless the path holds an array. Non-object entries and entries with a
    /// blank taxon_name are skipped, and missing text fields become empty strings.
    /// </summary>
    private static IReadOnlyList<AnalyticsTaxonomicAssignment> ReadAdditionalTaxonomicAssignments(JsonElement root)
    {
        if (!TryReadPath(
                root,
                "taxonomy_and_identification.scientific_classification.additional_taxonomic_assignments",
                out var assignments))
        {
            return Array.Empty<AnalyticsTaxonomicAssignment>();
        }

        if (assignments.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<AnalyticsTaxonomicAssignment>();
        }

        var result = new List<AnalyticsTaxonomicAssignment>();
        foreach (var assignment in assignments.EnumerateArray())
        {
            if (assignment.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            string taxonName;
            if (assignment.TryGetPropertyIgnoreCase("taxon_name", out var taxonNameElement))
            {
                taxonName = ReadText(taxonNameElement).Trim();
            }
            else
            {
                taxonName = string.Empty;
            }
            if (string.IsNullOrWhiteSpace(taxonName))
            {
                continue;
            }

            string rankKey;
            if (assignment.TryGetPropertyIgnoreCase("rank_key", out var rankKeyElement))
            {
                rankKey = ReadText(rankKeyElement).Trim();
            }
            else
            {
                rankKey = string.Empty;
            }
            string rankLabel;
            if (assignment.TryGetPropertyIgnoreCase("rank_label", out var rankLabelElement))
            {
                rankLabel = ReadText(rankLabelElement).Trim();
            }
            else
            {
                rankLabel = string.Empty;
            }
            string assignmentType;
            if (assignment.TryGetPropertyIgnoreCase("assignment_type", out var assignmentTypeElement))
            {
                assignmentType = ReadText(assignmentTypeElement).Trim();
            }
            else
            {
                assignmentType = string.Empty;
            }
            // sort_order may be a JSON number or a numeric string. Both TryGetInt32 and
            // int.TryParse leave 0 when they fail, as does an absent property.
            var sortOrder = 0;
            if (assignment.TryGetPropertyIgnoreCase("sort_order", out var sortOrderElement))
            {
                if (sortOrderElement.ValueKind == JsonValueKind.Number)
                {
                    sortOrderElement.TryGetInt32(out sortOrder);
                }
                else
                {
                    int.TryParse(
                        ReadText(sortOrderElement),
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out sortOrder);
                }
            }

            // Ranks are inferred from rank_key, or from rank_label when the key is blank. Only
            // unrecognised ranks (650) take sort_order, clamped to 0..49, so they stay between
            // subgenus (625) and species (700). For example, sort_order 3 gives 653 and sort_order
            // 80 gives 699.
            var order = InferSortOrder(
                string.IsNullOrWhiteSpace(rankKey) ? rankLabel : rankKey,
                assignmentType);
            if (order == 650 && sortOrder > 0)
            {
                order += Math.Clamp(sortOrder, 0, 49);
            }

            // A blank rank_label is replaced by one derived from the key or assignment type.
            result.Add(new AnalyticsTaxonomicAssignment
            {
                RankKey = rankKey,
                RankLabel = string.IsNullOrWhiteSpace(rankLabel) ? RankLabel(rankKey, assignmentType) : rankLabel,
                TaxonName = taxonName,
                AssignmentType = assignmentType,
                SortOrder = order,
            });
        }

        // Sorted by inferred order, then by label, then by name, so records with the same ranks
        // list them in a stable order.
        return result
            .OrderBy(assignment => assignment.SortOrder)
            .ThenBy(assignment => assignment.RankLabel, StringComparer.OrdinalIgnoreCase)
            .ThenBy(assignment => assignment.TaxonName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// The rank is trimmed, hyphens and spaces become underscores, and the result is lowercased, so
    /// "Informal Group" and "informal-group" both map to 825. An unrecognised rank falls back to
    /// the assignment type, compared case-insensitively, and otherwise to 650.
    /// </summary>
    private static int InferSortOrder(string? rank, string assignmentType) =>
        (rank ?? string.Empty).Trim().Replace("-", "_").Replace(" ", "_").ToLowerInvariant() switch
        {
            "domain" => 50,
            "superkingdom" => 75,
            "kingdom" => 100,
            "subkingdom" => 125,
            "superphylum" => 175,
            "phylum" => 200,
            "subphylum" => 225,
            "superclass" => 275,
            "class" => 300,
            "subclass" => 325,
            "infraclass" => 350,
            "superorder" => 375,
            "order" => 400,
            "suborder" => 425,
            "infraorder" => 440,
            "superfamily" => 450,
            "family" => 500,
            "subfamily" => 550,
            "tribe" => 575,
            "subtribe" => 590,
            "genus" => 600,
            "subgenus" => 625,
            "species" => 700,
            "subspecies" => 725,
            "variety" => 750,
            "form" => 775,
            "clade" => 800,
            "informal_group" => 825,
            "unranked" => 850,
            _ when assignmentType.Equals("Clade", StringComparison.OrdinalIgnoreCase) => 800,
            _ when assignmentType.Equals("InformalGroup", StringComparison.OrdinalIgnoreCase) => 825,
            _ => 650,
        };

    /// <summary>
    /// A rank key becomes title case with underscores and hyphens as spaces, so "informal_group"
    /// gives "Informal Group". Without a key, the assignment type is matched case-sensitively,
    /// unlike in InferSortOrder.
    /// </summary>
    private static string RankLabel(string rankKey, string assignmentType)
    {
        if (!string.IsNullOrWhiteSpace(rankKey))
        {
            var readable = rankKey.Trim().Replace('_', ' ').Replace('-', ' ');
            return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(readable.ToLowerInvariant());
        }

        return assignmentType switch
        {
            "Clade" => "Clade",
            "InformalGroup" => "Informal group",
            "Unranked" => "Unranked",
            _ => "Additional rank",
        };
    }

    /// <summary>
    /// Paths are tried in order, and the first one whose text is non-blank wins, trimmed. If none
    /// match, the result is an empty string, never null.
    /// </summary>
    private static string First(JsonElement root, params string[] paths)
    {
        foreach (var path in paths)
        {
            if (TryReadPath(root, path, out var value))
            {
                var text = ReadText(value);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text.Trim();
                }
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Segments are split on dots, trimmed, and empty ones dropped, so an empty path returns root.
    /// Each segment is always a property name. When the current value is an array, its object items
    /// carrying that property are searched. The first item whose is_default is JSON true wins,
    /// otherwise the first match. A numeric segment is looked up as a property, not as an index.
    /// </summary>
    private static bool TryReadPath(JsonElement root, string path, out JsonElement value)
    {
        value = root;
        foreach (var segment in path.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (value.ValueKind == JsonValueKind.Array)
            {
                JsonElement defaultMatch = default;
                var foundAny = false;
                var foundDefault = false;
                foreach (var item in value.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object || !item.TryGetPropertyIgnoreCase(segment, out var candidate))
                    {
                        continue;
                    }

                    if (!foundAny)
                    {
                        defaultMatch = candidate;
                        foundAny = true;
                    }

                    if (item.TryGetPropertyIgnoreCase("is_default", out var isDefault) && isDefault.ValueKind == JsonValueKind.True)
                    {
                        value = candidate;
                        foundDefault = true;
                        break;
                    }
                }

                if (!foundAny)
                {
                    return false;
                }

                if (!foundDefault)
                {
                    value = defaultMatch;
                }
            }
            else if (value.ValueKind != JsonValueKind.Object || !value.TryGetPropertyIgnoreCase(segment, out var child))
            {
                return false;
            }
            else
            {
                value = child;
            }
        }

        return true;
    }

    /// <summary>
    /// An exact-case lookup runs first, then a linear scan returns the first property in document
    /// order whose name matches ignoring case. It must be called only on objects, because
    /// TryGetProperty and EnumerateObject throw on other kinds; every caller checks ValueKind
    /// first.
    /// </summary>
    private static bool TryGetPropertyIgnoreCase(this JsonElement element, string name, out JsonElement value)
    {
        if (element.TryGetProperty(name, out value))
        {
            return true;
        }

        foreach (var property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Strings pass through, numbers and booleans use their element text, objects and arrays are
    /// searched recursively, and null or undefined give an empty string. The result is not trimmed;
    /// First and FirstText trim it.
    /// </summary>
    private static string ReadText(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString() ?? string.Empty,
        JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => value.ToString(),
        JsonValueKind.Object => ReadObjectText(value),
        JsonValueKind.Array => ReadArrayText(value),
        _ => string.Empty,
    };

    /// <summary>
    /// Returns the first non-blank value among label, name, value and text, in that order;
    /// {"name":"Jurassic","label":""} gives "Jurassic". Since lookups ignore case, each lowercase
    /// entry matches the same property as the capitalised one before it.
    /// </summary>
    private static string ReadObjectText(JsonElement value)
    {
        foreach (var preferred in new[] { "Label", "label", "Name", "name", "Value", "value", "Text", "text" })
        {
            if (value.TryGetPropertyIgnoreCase(preferred, out var item))
            {
                var text = ReadText(item);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text;
                }
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns the first item with non-blank text. Nested arrays and objects are searched through
    /// ReadText.
    /// </summary>
    private static string ReadArrayText(JsonElement value)
    {
        foreach (var item in value.EnumerateArray())
        {
            var text = ReadText(item);
            if (!string.IsNullOrWhiteSpace(text))
            {
                return text;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Nulls and blanks are skipped, and the chosen value is trimmed.
    /// </summary>
    private static string FirstText(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;

    /// <summary>
    /// Tries a full date parse in the invariant culture, then in the current culture. If both fail,
    /// it scans for the first run of four digits valued 1000 to 9999. NumberStyles.None rejects
    /// signs and spaces inside the window, and a run such as "0999" fails the range check, so
    /// scanning continues.
    /// </summary>
    private static string ExtractYear(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var parsed)
            || DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out parsed))
        {
            return parsed.Year.ToString(CultureInfo.InvariantCulture);
        }

        for (var index = 0; index <= value.Length - 4; index++)
        {
            var candidate = value.Substring(index, 4);
            if (int.TryParse(candidate, NumberStyles.None, CultureInfo.InvariantCulture, out var year)
                && year is >= 1000 and <= 9999)
            {
                return candidate;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Rounds to one decimal, so 2 of 3 gives 66.7. A zero or negative denominator gives 0 rather
    /// than NaN or infinity, which covers an empty collection.
    /// </summary>
    private static double Percentage(double numerator, double denominator) =>
        denominator <= 0 ? 0 : Math.Round(numerator * 100.0 / denominator, 1);
}
