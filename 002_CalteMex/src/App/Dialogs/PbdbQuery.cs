using System.Globalization;

namespace App.Dialogs;

/// <summary>How a missing intermediate rank is handled when a taxon's lineage has a gap.</summary>
internal enum UnassignedLocationHandling
{
    /// <summary>The taxon hangs from its nearest known ancestor.</summary>
    LinkToNearestParent,

    /// <summary>A synthetic "Unassigned" node fills the missing rank.</summary>
    BridgeWithUnassigned
}

/// <summary>How freely PBDB ranks outside the Linnean backbone are mapped into it.</summary>
internal enum MergeAggressiveness
{
    Conservative,
    Compatible,
    Aggressive
}

/// <summary>Where taxon descriptions and Wikipedia links are looked up.</summary>
internal enum TaxonInfoSourceKind
{
    None,
    Wikipedia,
    GoogleKnowledgeGraph,
    GoogleHtml
}

/// <summary>
/// Options of one PBDB taxonomy import: the occurrence query (place, age, taxon, stratigraphy),
/// how the taxonomy is built from it, the description lookup, and where the files go. Parse reads
/// them from command-line arguments of the form --name value.
/// </summary>
internal sealed class PbdbQuery
{
    public bool ShowHelp { get; set; }
    public string OutputFolder { get; set; } = Path.Combine(Environment.CurrentDirectory, "PbdbTaxonomy");
    public string SqlitePath { get; set; } = string.Empty;
    public string? CountryOrContinentCode { get; set; }
    public string? StateOrProvince { get; set; }
    public string? County { get; set; }

    /// <summary>PBDB order: lngmin,latmin,lngmax,latmax.</summary>
    public string? BoundingBox { get; set; }
    public string? Interval { get; set; }
    public double? MinMa { get; set; }
    public double? MaxMa { get; set; }
    public string? BaseName { get; set; }
    public string? StratigraphicName { get; set; }
    public string? Lithology { get; set; }
    public string? EnvironmentType { get; set; }
    public UnassignedLocationHandling MissingParentMode { get; set; } = UnassignedLocationHandling.BridgeWithUnassigned;
    public MergeAggressiveness RankMappingMode { get; set; } = MergeAggressiveness.Compatible;
    public bool ForceNonBasicRanksIntoBasicRanks { get; set; }
    public TaxonInfoSourceKind TaxonInfoSource { get; set; } = TaxonInfoSourceKind.None;
    public int TaxonInfoDelayMs { get; set; } = 1000;
    public int TaxonInfoLongDelayMs { get; set; } = 30000;
    public int TaxonInfoLongDelayEveryHtmlPages { get; set; } = 20;

    private static readonly (string Name, string Help)[] Options =
    {
        ("--output", "Output folder (default .\\PbdbTaxonomy)."),
        ("--sqlite", "SQLite file (default <output>\\taxonomy.sqlite)."),
        ("--cc", "Country or continent code, such as CA or NOA."),
        ("--state", "State or province."),
        ("--county", "County."),
        ("--bbox", "Bounding box lngmin,latmin,lngmax,latmax."),
        ("--interval", "Geological interval name, such as Ordovician."),
        ("--min-ma", "Youngest age in Ma."),
        ("--max-ma", "Oldest age in Ma."),
        ("--base-name", "Base taxon, such as Trilobita."),
        ("--strat", "Stratigraphic name (group, formation or member)."),
        ("--lithology", "Lithology."),
        ("--environment", "Environment type."),
        ("--missing-parent", "LinkToNearestParent or BridgeWithUnassigned."),
        ("--rank-mapping", "Conservative, Compatible or Aggressive."),
        ("--force-basic-ranks", "Map non-basic ranks into basic ranks (true/false)."),
        ("--taxon-info", "None, Wikipedia, GoogleKnowledgeGraph or GoogleHtml."),
        ("--taxon-info-delay", "Delay between lookups in ms."),
        ("--taxon-info-long-delay", "Longer pause in ms after a number of Google HTML pages."),
        ("--taxon-info-long-delay-every", "Number of Google HTML pages between longer pauses."),
        ("--help", "Show this help.")
    };

    public static PbdbQuery Parse(string[] args)
    {
        var query = new PbdbQuery();
        for (int i = 0; i < (args?.Length ?? 0); i++)
        {
            string name = args![i].Trim();
            if (name is "--help" or "-h" or "/?")
            {
                query.ShowHelp = true;
                continue;
            }

            if (!Options.Any(option => string.Equals(option.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException($"Unknown option '{name}'. Use --help for the list of options.");
            if (i + 1 >= args.Length)
                throw new ArgumentException($"Option '{name}' needs a value.");
            string value = args[++i];

            switch (name.ToLowerInvariant())
            {
                case "--output": query.OutputFolder = Path.GetFullPath(value); break;
                case "--sqlite": query.SqlitePath = Path.GetFullPath(value); break;
                case "--cc": query.CountryOrContinentCode = value; break;
                case "--state": query.StateOrProvince = value; break;
                case "--county": query.County = value; break;
                case "--bbox": query.BoundingBox = ParseBoundingBox(value); break;
                case "--interval": query.Interval = value; break;
                case "--min-ma": query.MinMa = ParseDouble(name, value); break;
                case "--max-ma": query.MaxMa = ParseDouble(name, value); break;
                case "--base-name": query.BaseName = value; break;
                case "--strat": query.StratigraphicName = value; break;
                case "--lithology": query.Lithology = value; break;
                case "--environment": query.EnvironmentType = value; break;
                case "--missing-parent": query.MissingParentMode = ParseEnum<UnassignedLocationHandling>(name, value); break;
                case "--rank-mapping": query.RankMappingMode = ParseEnum<MergeAggressiveness>(name, value); break;
                case "--force-basic-ranks": query.ForceNonBasicRanksIntoBasicRanks = bool.Parse(value); break;
                case "--taxon-info": query.TaxonInfoSource = ParseEnum<TaxonInfoSourceKind>(name, value); break;
                case "--taxon-info-delay": query.TaxonInfoDelayMs = ParseInt(name, value); break;
                case "--taxon-info-long-delay": query.TaxonInfoLongDelayMs = ParseInt(name, value); break;
                case "--taxon-info-long-delay-every": query.TaxonInfoLongDelayEveryHtmlPages = ParseInt(name, value); break;
            }
        }

        if (string.IsNullOrWhiteSpace(query.SqlitePath))
            query.SqlitePath = Path.Combine(query.OutputFolder, "taxonomy.sqlite");
        if (query.MinMa.HasValue && query.MaxMa.HasValue && query.MinMa > query.MaxMa)
            throw new ArgumentException("--min-ma must not be older than --max-ma.");
        return query;
    }

    public static void PrintHelp()
    {
        Console.WriteLine("CalteMex PBDB taxonomy importer");
        Console.WriteLine();
        foreach ((string name, string help) in Options)
            Console.WriteLine("  {0,-32} {1}", name, help);
    }

    private static string ParseBoundingBox(string value)
    {
        double[] parts = value.Split(',').Select(part => ParseDouble("--bbox", part.Trim())).ToArray();
        if (parts.Length != 4 || parts[0] >= parts[2] || parts[1] >= parts[3])
            throw new ArgumentException("--bbox needs lngmin,latmin,lngmax,latmax with each minimum below its maximum.");
        return string.Join(",", parts.Select(part => part.ToString(CultureInfo.InvariantCulture)));
    }

    private static double ParseDouble(string name, string value) =>
        double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double result)
            ? result
            : throw new ArgumentException($"Option '{name}' needs a number, not '{value}'.");

    private static int ParseInt(string name, string value) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result) && result >= 0
            ? result
            : throw new ArgumentException($"Option '{name}' needs a whole number, not '{value}'.");

    private static T ParseEnum<T>(string name, string value) where T : struct =>
        Enum.TryParse(value, true, out T result)
            ? result
            : throw new ArgumentException($"Option '{name}' does not accept '{value}'.");
}
