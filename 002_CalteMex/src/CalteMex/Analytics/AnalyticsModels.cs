/*
 * Immutable, init-only models hold the result of one collection analytics scan.
 * AnalyticsRecordSummary describes a single record. AnalyticsDistributionItem and
 * AnalyticsHealthIssue group such summaries under a value or a finding.
 * CollectionAnalyticsSnapshot gathers the counts, coverage figures, distributions, issues and
 * records from a scan and derives its issue totals and text ratings from them. Every string and
 * collection property defaults to empty rather than null, so consumers test values with
 * IsNullOrWhiteSpace or Count.
 */
namespace CalteMex.Analytics
{
    /// <summary>
    /// One extra taxonomic entry beyond the fixed rank properties, held in
    /// AnalyticsRecordSummary.AdditionalTaxonomy; SortOrder is kept as data and nothing here sorts
    /// by it.
    /// </summary>
    public sealed class AnalyticsTaxonomicAssignment
    {
        public int SortOrder { get; init; }

        public string RankKey { get; init; } = string.Empty;

        public string RankLabel { get; init; } = string.Empty;

        public string TaxonName { get; init; } = string.Empty;

        public string AssignmentType { get; init; } = string.Empty;
    }

    /// <summary>
    /// Flattened view of one record, carrying its file Path plus descriptive, taxonomic, geological
    /// and provenance fields, all defaulting to empty strings.
    /// </summary>
    public sealed class AnalyticsRecordSummary
    {
        public string Path { get; init; } = string.Empty;

        public string InventoryNumber { get; init; } = string.Empty;

        public string Taxon { get; init; } = string.Empty;

        public string Formation { get; init; } = string.Empty;

        public string Locality { get; init; } = string.Empty;

        public string UniqueId { get; init; } = string.Empty;

        public string ImagePath { get; init; } = string.Empty;

        /// <summary>
        /// Uses "Genus Species" only when both are non-blank, and then trims each part. When Genus
        /// is blank it returns Taxon as is, even if Species is set; when only Genus is set it
        /// returns the trimmed genus. For example, Genus " Ammonites " with Species "" gives
        /// "Ammonites".
        /// </summary>
        public string ScientificName =>
            !string.IsNullOrWhiteSpace(Genus) && !string.IsNullOrWhiteSpace(Species)
                ? $"{Genus.Trim()} {Species.Trim()}"
                : string.IsNullOrWhiteSpace(Genus)
                    ? Taxon
                    : Genus.Trim();

        /// <summary>
        /// A blank InventoryNumber falls back to Path's file name without its extension, so
        /// "data/rec42.xml" shows as "rec42"; an empty Path gives an empty name.
        /// </summary>
        public string DisplayName =>
            string.IsNullOrWhiteSpace(InventoryNumber)
                ? System.IO.Path.GetFileNameWithoutExtension(Path)
                : InventoryNumber;

        public string Kingdom { get; init; } = string.Empty;

        public string Phylum { get; init; } = string.Empty;

        public string ClassName { get; init; } = string.Empty;

        public string Order { get; init; } = string.Empty;

        public string Family { get; init; } = string.Empty;

        public string Genus { get; init; } = string.Empty;

        public string Species { get; init; } = string.Empty;

        /// <summary>
        /// Defaults to a shared empty array, so enumerating it never needs a null check.
        /// </summary>
        public IReadOnlyList<AnalyticsTaxonomicAssignment> AdditionalTaxonomy { get; init; } =
            Array.Empty<AnalyticsTaxonomicAssignment>();

        public string Eon { get; init; } = string.Empty;

        public string Era { get; init; } = string.Empty;

        public string Period { get; init; } = string.Empty;

        public string Epoch { get; init; } = string.Empty;

        public string Stage { get; init; } = string.Empty;

        public string Group { get; init; } = string.Empty;

        public string Member { get; init; } = string.Empty;

        public string Country { get; init; } = string.Empty;

        public string ProvinceState { get; init; } = string.Empty;

        public string Region { get; init; } = string.Empty;

        public string SiteCode { get; init; } = string.Empty;

        public string AcquisitionYear { get; init; } = string.Empty;
    }

    /// <summary>
    /// One bucket of a distribution: the grouped Value, its stored Count and Percentage, and the
    /// records that fell into it; Count is set independently of Records here.
    /// </summary>
    public sealed class AnalyticsDistributionItem
    {
        public string Value { get; init; } = string.Empty;

        public int Count { get; init; }

        public double Percentage { get; init; }

        public IReadOnlyList<AnalyticsRecordSummary> Records { get; init; } =
            Array.Empty<AnalyticsRecordSummary>();
    }

    /// <summary>
    /// A finding that lists the records it affects; Severity and IsCustomRule decide which snapshot
    /// total it feeds.
    /// </summary>
    public sealed class AnalyticsHealthIssue
    {
        public string Key { get; init; } = string.Empty;

        public string Title { get; init; } = string.Empty;

        public string Description { get; init; } = string.Empty;

        public AnalyticsIssueSeverity Severity { get; init; }

        public IReadOnlyList<AnalyticsRecordSummary> Records { get; init; } =
            Array.Empty<AnalyticsRecordSummary>();

        /// <summary>
        /// Derived from Records, so an issue with no records contributes zero to every snapshot
        /// total.
        /// </summary>
        public int Count => Records.Count;

        /// <summary>
        /// Null when the issue is not tied to a rule; RuleName is then empty by default.
        /// </summary>
        public Guid? RuleId { get; init; }

        public string RuleName { get; init; } = string.Empty;

        public bool IsCustomRule { get; init; }
    }

    /// <summary>
    /// Aggregated result of one scan, ready for display; its derived totals and ratings are
    /// recomputed on every read from the stored values.
    /// </summary>
    public sealed class CollectionAnalyticsSnapshot
    {
        public string CollectionName { get; init; } = string.Empty;

        public string CollectionFolder { get; init; } = string.Empty;

        public DateTime GeneratedUtc { get; init; }

        public TimeSpan ScanDuration { get; init; }

        public int TotalSpecimens { get; init; }

        public int TotalSites { get; init; }

        public int UnreadableSpecimens { get; init; }

        public int DistinctTaxa { get; init; }

        public double HealthScore { get; init; }

        public double ImageCoverage { get; init; }

        public double TaxonomyCoverage { get; init; }

        public double GeologyCoverage { get; init; }

        public double ProvenanceCoverage { get; init; }

        public int EnabledDataQualityRuleCount { get; init; }

        public int ApplicableRuleEvaluationCount { get; init; }

        public int RuleViolationCount { get; init; }

        public int AcceptedRuleExceptionCount { get; init; }

        public int RecordsWithRuleViolations { get; init; }

        /// <summary>
        /// Null when no rule evaluation produced a score, and RuleComplianceRating then explains
        /// why from EnabledDataQualityRuleCount.
        /// </summary>
        public double? RuleComplianceScore { get; init; }

        public int EnabledInstitutionalPolicyCount { get; init; }

        public int ApplicableInstitutionalPolicyEvaluationCount { get; init; }

        public int InstitutionalPolicyViolationCount { get; init; }

        public int AcceptedInstitutionalPolicyExceptionCount { get; init; }

        public double? InstitutionalPolicyComplianceScore { get; init; }

        public int RecordsWithUsableImage { get; init; }

        public int RecordsWithGenusOrSpecies { get; init; }

        public int RecordsWithGeologicalAge { get; init; }

        public int RecordsWithFormation { get; init; }

        public int RecordsWithLocality { get; init; }

        public int RecordsWithCollector { get; init; }

        public int RecordsWithAcquisitionDate { get; init; }

        public int RecordsWithGps { get; init; }

        /// <summary>
        /// Default dictionaries look up keys case-insensitively; a dictionary supplied through init
        /// keeps whatever comparer it was built with.
        /// </summary>
        public IReadOnlyDictionary<string, IReadOnlyList<AnalyticsDistributionItem>> TaxonomyDistributions { get; init; } =
            new Dictionary<string, IReadOnlyList<AnalyticsDistributionItem>>(StringComparer.OrdinalIgnoreCase);

        public IReadOnlyDictionary<string, IReadOnlyList<AnalyticsDistributionItem>> GeologyDistributions { get; init; } =
            new Dictionary<string, IReadOnlyList<AnalyticsDistributionItem>>(StringComparer.OrdinalIgnoreCase);

        public IReadOnlyDictionary<string, IReadOnlyList<AnalyticsDistributionItem>> ProvenanceDistributions { get; init; } =
            new Dictionary<string, IReadOnlyList<AnalyticsDistributionItem>>(StringComparer.OrdinalIgnoreCase);

        public IReadOnlyList<AnalyticsHealthIssue> HealthIssues { get; init; } = Array.Empty<AnalyticsHealthIssue>();

        /// <summary>
        /// Sums affected record counts, not issues. For example, two built-in critical issues with
        /// 3 and 5 records give 8, and a record that appears in both is counted twice. Custom-rule
        /// issues are left out here and counted by RuleCriticalViolationCount.
        /// </summary>
        public int CriticalIssueCount => HealthIssues
            .Where(x => !x.IsCustomRule && x.Severity == AnalyticsIssueSeverity.Critical)
            .Sum(x => x.Count);

        public int WarningIssueCount => HealthIssues
            .Where(x => !x.IsCustomRule && x.Severity == AnalyticsIssueSeverity.Warning)
            .Sum(x => x.Count);

        public int RuleCriticalViolationCount => HealthIssues
            .Where(x => x.IsCustomRule && x.Severity == AnalyticsIssueSeverity.Critical)
            .Sum(x => x.Count);

        public int RuleWarningViolationCount => HealthIssues
            .Where(x => x.IsCustomRule && x.Severity == AnalyticsIssueSeverity.Warning)
            .Sum(x => x.Count);

        /// <summary>
        /// An empty collection reports "No data" whatever HealthScore holds; otherwise the
        /// thresholds apply from the top, so 74.9 gives "Needs attention" and 90 gives "Excellent".
        /// </summary>
        public string HealthRating
        {
            get
            {
                if (TotalSpecimens == 0)
                    return "No data";
                return HealthScore switch
                {
                    >= 90 => "Excellent",
                    >= 75 => "Good",
                    >= 50 => "Needs attention",
                    _ => "Poor"
                };
            }
        }

        /// <summary>
        /// The relational patterns never match null, so the not-null arm catches every remaining
        /// score below 80. A null score gives "No enabled rules" when no rule is enabled, otherwise
        /// "No applicable records". For example, 96.2 gives "Good" and 79.99 gives "Poor".
        /// </summary>
        public string RuleComplianceRating => RuleComplianceScore switch
        {
            >= 99.5 => "Excellent",
            >= 95 => "Good",
            >= 80 => "Needs attention",
            not null => "Poor",
            _ when EnabledDataQualityRuleCount == 0 => "No enabled rules",
            _ => "No applicable records"
        };

        /// <summary>
        /// The full list of scanned record summaries, separate from the per-issue and per-bucket
        /// subsets.
        /// </summary>
        public IReadOnlyList<AnalyticsRecordSummary> Records { get; init; } = Array.Empty<AnalyticsRecordSummary>();
    }
}
