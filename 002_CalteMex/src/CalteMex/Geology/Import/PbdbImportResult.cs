using System.Text.Json.Serialization;

namespace CalteMex.Geology.Import;

/// <summary>
///     Result of merging selected PBDB source rows into the existing CalteMex CSV
///     profile contract.
/// </summary>
public sealed class PbdbImportResult
{
    /// <summary>Profile receiving the normalized import data.</summary>
    public string ProfileName { get; init; } = string.Empty;

    /// <summary>User-visible description of the PBDB query.</summary>
    public string QueryDescription { get; init; } = string.Empty;

    /// <summary>Complete PBDB request URL recorded for provenance.</summary>
    public string RequestUrl { get; init; } = string.Empty;

    /// <summary>Directory retaining the timestamped JSON/query snapshot when configured.</summary>
    public string? ArtifactDirectory { get; set; }

    /// <summary>UTC completion time.</summary>
    public DateTimeOffset ImportedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>Number of collections returned by PBDB.</summary>
    public int DownloadedCollections { get; init; }

    /// <summary>Number of unique collections selected for import.</summary>
    public int SelectedCollections { get; init; }

    /// <summary>Changes to the formal source records.</summary>
    public PbdbSectionChange Sources { get; init; } = new();

    /// <summary>Changes to geological units.</summary>
    public PbdbSectionChange Units { get; init; } = new();

    /// <summary>Changes to stratigraphic ages.</summary>
    public PbdbSectionChange Ages { get; init; } = new();

    /// <summary>Changes to lithology rows.</summary>
    public PbdbSectionChange Lithologies { get; init; } = new();

    /// <summary>Changes to environment rows.</summary>
    public PbdbSectionChange Environments { get; init; } = new();

    /// <summary>Changes to fossil site/collection localities.</summary>
    public PbdbSectionChange Localities { get; init; } = new();

    /// <summary>Changes to paleogeographic coordinates.</summary>
    public PbdbSectionChange Paleocoordinates { get; init; } = new();

    /// <summary>Changes to normalized PBDB references.</summary>
    public PbdbSectionChange References { get; init; } = new();

    /// <summary>Non-fatal normalization warnings.</summary>
    public List<string> Warnings { get; init; } = new();

    /// <summary>Total new records across all normalized PBDB sections.</summary>
    [JsonIgnore]
    public int AddedCount => Sources.Added + Units.Added + Ages.Added + Lithologies.Added +
                             Environments.Added + Localities.Added + Paleocoordinates.Added +
                             References.Added;

    /// <summary>Total updated records across all normalized PBDB sections.</summary>
    [JsonIgnore]
    public int UpdatedCount => Sources.Updated + Units.Updated + Ages.Updated + Lithologies.Updated +
                               Environments.Updated + Localities.Updated +
                               Paleocoordinates.Updated + References.Updated;

    /// <summary>Concise user-facing summary of the merge.</summary>
    public string ToSummaryText()
    {
        var builder = new System.Text.StringBuilder();
        builder.AppendLine("PBDB geological import completed.");
        builder.AppendLine();
        builder.AppendLine($"Profile: {ProfileName}");
        builder.AppendLine($"Query: {QueryDescription}");
        builder.AppendLine($"Collections downloaded: {DownloadedCollections}");
        builder.AppendLine($"Collections imported: {SelectedCollections}");
        // These totals exclude Matched, so an import whose rows all matched existing data reports
        // zero added and zero updated.
        builder.AppendLine($"Records added: {AddedCount}");
        builder.AppendLine($"Records updated: {UpdatedCount}");
        builder.AppendLine();
        // Sections print in this fixed order, with Sources last even though the totals above sum
        // it first. Each line reads like "Localities: 3 added, 1 updated, 5 existing matches".
        AppendSection(builder, "Geological units", Units);
        AppendSection(builder, "Stratigraphic ages", Ages);
        AppendSection(builder, "Lithologies", Lithologies);
        AppendSection(builder, "Environments", Environments);
        AppendSection(builder, "Localities", Localities);
        AppendSection(builder, "Paleocoordinates", Paleocoordinates);
        AppendSection(builder, "References", References);
        AppendSection(builder, "Sources", Sources);
        // The warnings block and its blank separator appear only when there is at least one
        // warning.
        if (Warnings.Count > 0)
        {
            builder.AppendLine();
            builder.AppendLine("Warnings:");
            foreach (var warning in Warnings)
            {
                builder.AppendLine("- " + warning);
            }
        }

        // The artifact line is left out when no directory was recorded or the value is blank.
        if (!string.IsNullOrWhiteSpace(ArtifactDirectory))
        {
            builder.AppendLine();
            builder.AppendLine("Import files: " + ArtifactDirectory);
        }

        // TrimEnd drops the newline left by the last AppendLine, so the text never ends with a
        // blank line.
        return builder.ToString().TrimEnd();
    }

    private static void AppendSection(System.Text.StringBuilder builder, string name,
        PbdbSectionChange change)
    {
        builder.AppendLine(
            $"{name}: {change.Added} added, {change.Updated} updated, {change.Matched} existing matches");
    }
}
