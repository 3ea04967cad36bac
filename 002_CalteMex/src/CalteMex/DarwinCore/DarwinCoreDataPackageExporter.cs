/*
 * Publishes the ready readiness results as a folder of CSV tables plus a datapackage.json
 * descriptor. For each entry of Tables, it picks the terms whose category belongs to that table,
 * writes one row per distinct key value, and records the table's schema and row count. The
 * descriptor then lists these resources along with the dataset metadata and licence. The
 * validation report, the legacy archive and the transfer ZIP follow in that order; the ZIP comes
 * last so that it contains everything else in the folder. The returned summary echoes the counts,
 * the paths (empty when a part is not made) and the dataset identity.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using CalteMex.Collections;
using DataQualityForms;

namespace CalteMex.DarwinCore;

/// <summary>
/// Writes the ready specimens of a readiness run as a Darwin Core Data Package: one CSV table per
/// Darwin Core class (event with its location, material, occurrence, identification, geological
/// context) described by datapackage.json, with an optional validation report, a legacy Darwin Core
/// Archive companion and a transfer ZIP. Blocked specimens are left out and counted.
/// </summary>
public static class DarwinCoreDataPackageExporter
{
    /// <summary>
    /// Each entry gives a file name, the column whose value identifies a row, and the term
    /// categories that feed its columns. geological-context.csv shares occurrence.csv's key, so it
    /// holds at most one row per occurrence.
    /// </summary>
    private static readonly (string File, string Key, string[] Categories)[] Tables =
    {
        ("event.csv", "eventID", new[] { "Event", "Location" }),
        ("material.csv", "materialEntityID", new[] { "Material Entity" }),
        ("occurrence.csv", "occurrenceID", new[] { "Occurrence", "Record" }),
        ("identification.csv", "identificationID", new[] { "Identification", "Taxon" }),
        ("geological-context.csv", "occurrenceID", new[] { "Geological Context" })
    };

    public static DarwinCoreDataPackageSummary Export(
        IReadOnlyList<DarwinCoreReadinessResult> results,
        CollectionDefinition? collection,
        string outputRoot,
        DarwinCoreDataPackageOptions options)
    {
        ArgumentNullException.ThrowIfNull(results);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputRoot);
        ArgumentNullException.ThrowIfNull(options);
        // The title is required because it also names the package folder.
        if (string.IsNullOrWhiteSpace(options.DatasetTitle))
            throw new InvalidOperationException("A dataset title is required for the data package.");

        DarwinCoreReadinessResult[] exported = results.Where(result => result.IsReady).ToArray();
        if (exported.Length == 0)
            throw new InvalidOperationException("No specimens without blocking Darwin Core readiness errors are available to publish.");

        // A collection with a non-empty Id gives the same identifier on every export; otherwise a
        // fresh random GUID is made on each call. The "D" format writes the GUID as 32 hex digits
        // in hyphenated groups.
        string datasetId = collection?.Id is { } id && id != Guid.Empty ? "urn:uuid:" + id.ToString("D") : "urn:uuid:" + Guid.NewGuid().ToString("D");
        // Characters invalid in file names, and spaces, become '_', so "Jurassic Coast / 2"
        // becomes "Jurassic_Coast___2". Then "_DwC-DP_" and the local time to the second are
        // appended.
        string folderName = string.Concat(options.DatasetTitle.Trim().Select(ch => Path.GetInvalidFileNameChars().Contains(ch) || ch == ' ' ? '_' : ch))
            + "_DwC-DP_" + DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
        string packageFolder = Path.Combine(Path.GetFullPath(outputRoot), folderName);
        Directory.CreateDirectory(packageFolder);

        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var resources = new List<object>();
        foreach (var table in Tables)
        {
            // The key column comes first; the rest are the terms of the table's categories, in the
            // order first met. Rows sharing a key (one event for several specimens) are written once.
            var columns = new List<string> { table.Key };
            foreach (DarwinCoreMappedTerm term in exported.SelectMany(result => result.Terms))
            {
                // The key is in the list from the start, so a term with the key's name is not
                // added twice, and a table with no matching terms still has its key column.
                if (table.Categories.Contains(term.Category, StringComparer.OrdinalIgnoreCase)
                    && !columns.Contains(term.Term, StringComparer.OrdinalIgnoreCase))
                    columns.Add(term.Term);
            }

            var rows = new List<string[]>();
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DarwinCoreReadinessResult result in exported)
            {
                // As in the flat CSV, the first value of a term repeated within one record wins.
                Dictionary<string, string> values = result.Terms
                    .GroupBy(term => term.Term, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(group => group.Key, group => group.First().Value ?? string.Empty, StringComparer.OrdinalIgnoreCase);
                // A record is skipped when its key value is missing or blank, or when an earlier
                // record already used that key. For example, two specimens with eventID "E1" give
                // one event row, taken from the first.
                if (!values.TryGetValue(table.Key, out string? key) || string.IsNullOrWhiteSpace(key) || !keys.Add(key))
                    continue;
                rows.Add(columns.Select(column => values.TryGetValue(column, out string? value) ? value : string.Empty).ToArray());
            }

            // The row count is kept per file name and read back by that name for the summary.
            counts[table.File] = rows.Count;
            var csv = new StringBuilder();
            csv.Append(string.Join(",", columns.Select(Quote))).Append("\r\n");
            foreach (string[] row in rows)
                csv.Append(string.Join(",", row.Select(Quote))).Append("\r\n");
            File.WriteAllText(Path.Combine(packageFolder, table.File), csv.ToString(), new UTF8Encoding(false));
            // Every column is declared as a string field, with the key column as the table's
            // primary key.
            resources.Add(new
            {
                name = Path.GetFileNameWithoutExtension(table.File),
                path = table.File,
                format = "csv",
                mediatype = "text/csv",
                encoding = "utf-8",
                schema = new { primaryKey = table.Key, fields = columns.Select(name => new { name, type = "string" }).ToArray() }
            });
        }

        // The licenses list is left empty when the chosen licence has no URL.
        var license = LicenseCatalog.GetLicenseDetails(options.License);
        var descriptor = new
        {
            profile = "tabular-data-package",
            id = datasetId,
            title = options.DatasetTitle,
            description = options.DatasetDescription,
            version = options.DatasetVersion,
            language = options.Language,
            created = DateTime.UtcNow.ToString("o"),
            licenses = license.Url is null ? Array.Empty<object>() : new object[] { new { name = license.Name, path = license.Url } },
            contributors = new[]
            {
                new { title = options.Creator, role = "author" },
                new { title = options.Publisher, role = "publisher" },
                new { title = options.Contact, role = "contact" }
            },
            resources
        };
        // Property names are written exactly as in the anonymous objects, since no naming policy
        // is set.
        File.WriteAllText(Path.Combine(packageFolder, "datapackage.json"), JsonSerializer.Serialize(descriptor, new JsonSerializerOptions { WriteIndented = true }));

        if (options.IncludeValidationReport)
        {
            var report = new StringBuilder();
            report.AppendLine("CalteMex Darwin Core Data Package validation report");
            report.AppendLine($"Dataset: {options.DatasetTitle} ({datasetId})");
            report.AppendLine($"Evaluated: {results.Count}  Exported: {exported.Length}  Blocked: {results.Count - exported.Length}");
            foreach (DarwinCoreReadinessResult result in results)
            {
                report.AppendLine($"{result.DisplaySpecimen} — {(result.IsReady ? "exported" : "blocked")} ({result.Status})");
                foreach (DarwinCoreReadinessIssue issue in result.Issues.OrderByDescending(issue => issue.Severity))
                    report.AppendLine($"    {issue.Severity}: {issue.Term} {issue.Message}".TrimEnd());
            }
            File.WriteAllText(Path.Combine(packageFolder, "validation-report.txt"), report.ToString(), new UTF8Encoding(false));
        }

        string legacyArchive = string.Empty;
        if (options.IncludeLegacyDarwinCoreArchive)
        {
            // Written inside the package folder, so the transfer ZIP includes it. It receives the
            // full results list, not only the ready results, with the package options mapped onto
            // archive options.
            legacyArchive = Path.Combine(packageFolder, "legacy-dwca.zip");
            DarwinCoreArchiveExporter.Export(results, collection, legacyArchive, new DarwinCoreArchiveOptions
            {
                DatasetTitle = options.DatasetTitle,
                DatasetDescription = options.DatasetDescription,
                Creator = options.Creator,
                Publisher = options.Publisher,
                Contact = options.Contact,
                Language = options.Language,
                License = options.License,
                IncludeExportReport = options.IncludeValidationReport,
                IncludeHistoricalIdentificationSummary = options.IncludeIdentificationHistory
            });
        }

        string transferZip = string.Empty;
        if (options.CreateTransferZip)
        {
            // The ZIP sits beside the folder, not inside it. An existing ZIP is deleted first
            // because CreateFromDirectory refuses to overwrite one.
            transferZip = packageFolder + ".zip";
            if (File.Exists(transferZip))
                File.Delete(transferZip);
            ZipFile.CreateFromDirectory(packageFolder, transferZip);
        }

        // Paths of parts that were not created are empty strings, not null.
        return new DarwinCoreDataPackageSummary
        {
            EvaluatedCount = results.Count,
            ExportedCount = exported.Length,
            BlockedCount = results.Count - exported.Length,
            ExportedWithWarningsCount = exported.Count(result => result.WarningCount > 0),
            SensitiveLocalityProtectedCount = exported.Count(result => result.SensitiveLocalityProtected),
            EventCount = counts["event.csv"],
            MaterialCount = counts["material.csv"],
            OccurrenceCount = counts["occurrence.csv"],
            IdentificationCount = counts["identification.csv"],
            GeologicalContextCount = counts["geological-context.csv"],
            IncludesValidationReport = options.IncludeValidationReport,
            IncludesLegacyArchive = options.IncludeLegacyDarwinCoreArchive,
            PackageFolder = packageFolder,
            TransferZipPath = transferZip,
            LegacyArchivePath = legacyArchive,
            DatasetTitle = options.DatasetTitle,
            DatasetId = datasetId,
            LicenseName = license.Name
        };
    }

    /// <summary>
    /// Same quoting as the flat CSV exporter: only values with a comma, quote or line break are
    /// quoted, with inner quotes doubled.
    /// </summary>
    private static string Quote(string? value)
    {
        string text = value ?? string.Empty;
        return text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
    }
}
