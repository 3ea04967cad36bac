/*
 * Exports readiness results as one flat CSV. Only results marked ready become rows. CreateColumns
 * derives the header from their mapped terms, and each row fills those columns from its own terms,
 * leaving gaps empty. The CSV is written before the optional report, which lists every evaluated
 * result, exported or blocked, together with its issues. The returned summary counts evaluated,
 * exported and blocked results from the same filtered set.
 */
using System.Text;

namespace CalteMex.DarwinCore;

/// <summary>
/// Writes ready specimens as a Simple Darwin Core CSV (one row per specimen, one column per mapped
/// term). Records with blocking readiness errors are left out and counted as blocked.
/// </summary>
public static class DarwinCoreCsvExporter
{
    /// <summary>The historical identification summary term, left out on request.</summary>
    public const string HistoricalIdentificationTerm = "previousIdentifications";

    /// <summary>
    /// Every term mapped for at least one record, in the order first met, occurrenceID first.
    /// Terms differing only in case share a column.
    /// </summary>
    public static string[] CreateColumns(IReadOnlyList<DarwinCoreReadinessResult> results, bool includeHistoricalIdentificationSummary)
    {
        // Uniqueness is case-insensitive, and the first spelling met names the column: the terms
        // "OccurrenceID" and then "occurrenceID" give one column, "OccurrenceID". Blank term names
        // never become columns.
        ArgumentNullException.ThrowIfNull(results);
        var columns = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (DarwinCoreMappedTerm term in results.SelectMany(result => result.Terms))
        {
            if (string.IsNullOrWhiteSpace(term.Term))
                continue;
            if (!includeHistoricalIdentificationSummary && string.Equals(term.Term, HistoricalIdentificationTerm, StringComparison.OrdinalIgnoreCase))
                continue;
            if (seen.Add(term.Term))
                columns.Add(term.Term);
        }

        int occurrence = columns.FindIndex(column => string.Equals(column, "occurrenceID", StringComparison.OrdinalIgnoreCase));
        // Moved only when found after the front: [basisOfRecord, occurrenceID, sex] becomes
        // [occurrenceID, basisOfRecord, sex]. When it is at index 0 or absent (-1), the order
        // stays.
        if (occurrence > 0)
        {
            string id = columns[occurrence];
            columns.RemoveAt(occurrence);
            columns.Insert(0, id);
        }

        return columns.ToArray();
    }

    public static DarwinCoreExportSummary Export(IReadOnlyList<DarwinCoreReadinessResult> results, string csvPath, DarwinCoreExportOptions options)
    {
        ArgumentNullException.ThrowIfNull(results);
        ArgumentException.ThrowIfNullOrWhiteSpace(csvPath);
        ArgumentNullException.ThrowIfNull(options);

        // Columns come from exported results only, so a term mapped only by blocked specimens gets
        // no column.
        DarwinCoreReadinessResult[] exported = results.Where(result => result.IsReady).ToArray();
        // Thrown before any folder or file is created.
        if (exported.Length == 0)
            throw new InvalidOperationException("No specimens without blocking Darwin Core readiness errors are available to export.");

        string[] columns = CreateColumns(exported, options.IncludeHistoricalIdentificationSummary);
        // A relative path resolves against the process's current directory. CreateDirectory does
        // nothing when the folder already exists.
        string path = Path.GetFullPath(csvPath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        var csv = new StringBuilder();
        csv.Append(string.Join(",", columns.Select(Quote))).Append("\r\n");
        foreach (DarwinCoreReadinessResult result in exported)
        {
            // The first value of a repeated term wins, as in the archive's occurrence file.
            Dictionary<string, string> values = result.Terms
                .Where(term => !string.IsNullOrWhiteSpace(term.Term))
                .GroupBy(term => term.Term, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First().Value ?? string.Empty, StringComparer.OrdinalIgnoreCase);
            // The lookup is case-insensitive, so a row's "OccurrenceID" fills the "occurrenceID"
            // column. A term the record lacks gives an empty cell, which keeps every row as wide
            // as the header.
            csv.Append(string.Join(",", columns.Select(column => Quote(values.TryGetValue(column, out string? value) ? value : string.Empty)))).Append("\r\n");
        }
        // Written as UTF-8 without a byte order mark; an existing file at the path is overwritten.
        File.WriteAllText(path, csv.ToString(), new UTF8Encoding(false));

        string? reportPath = null;
        if (options.IncludeExportReport)
        {
            // The report sits beside the CSV: "exports/fossils.csv" gives
            // "exports/fossils_report.txt".
            reportPath = Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path) + "_report.txt");
            var report = new StringBuilder();
            report.AppendLine("CalteMex Darwin Core export report");
            report.AppendLine($"Darwin Core mapping version: {DarwinCoreReadinessService.DarwinCoreVersion}");
            report.AppendLine($"Created: {DateTime.Now:yyyy-MM-dd HH:mm}");
            report.AppendLine($"Evaluated: {results.Count}  Exported: {exported.Length}  Blocked: {results.Count - exported.Length}");
            report.AppendLine();
            foreach (DarwinCoreReadinessResult result in results)
            {
                report.AppendLine($"{result.DisplaySpecimen} — {(result.IsReady ? "exported" : "blocked")} ({result.Status})");
                // Issues are sorted by Severity, highest value first.
                foreach (DarwinCoreReadinessIssue issue in result.Issues.OrderByDescending(issue => issue.Severity))
                    report.AppendLine($"    {issue.Severity}: {(string.IsNullOrWhiteSpace(issue.Term) ? string.Empty : issue.Term + " — ")}{issue.Message}");
            }
            File.WriteAllText(reportPath, report.ToString(), new UTF8Encoding(false));
        }

        return new DarwinCoreExportSummary
        {
            CsvPath = path,
            ReportPath = reportPath,
            EvaluatedCount = results.Count,
            ExportedCount = exported.Length,
            BlockedCount = results.Count - exported.Length,
            ExportedWithWarningsCount = exported.Count(result => result.WarningCount > 0),
            SensitiveLocalityProtectedCount = exported.Count(result => result.SensitiveLocalityProtected),
            ColumnCount = columns.Length
        };
    }

    /// <summary>
    /// CSV quoting: a value containing a comma, quote or line break is wrapped in quotes with its
    /// inner quotes doubled, so say "hi" becomes "say ""hi""". Other values, empty ones included,
    /// are written bare.
    /// </summary>
    private static string Quote(string? value)
    {
        string text = value ?? string.Empty;
        return text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
    }
}
