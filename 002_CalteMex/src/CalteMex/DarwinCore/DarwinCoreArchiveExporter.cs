/*
 * Packages the specimens whose readiness results are ready into a zip archive. The archive holds a
 * tab-delimited occurrence table, a meta.xml descriptor that maps each column to a Darwin Core
 * term URI, an EML metadata document and, optionally, a plain-text export report. Export drives
 * the whole path: it validates the options and identifiers, writes every file into a fresh
 * temporary staging folder, parses both XML files again, zips the folder to a temporary archive
 * beside the destination, checks the zip's entries and then moves it over the destination. The one
 * column array built by Export is shared by the occurrence writer, the meta.xml writer and the
 * report, so the field indexes in meta.xml line up with the columns of occurrence.txt. The staging
 * folder and the temporary archive are removed in a finally block whether the export succeeds or
 * fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using DataQualityForms;
using CalteMex.Collections;

namespace CalteMex.DarwinCore;

/// <summary>Serializes ready specimens as a Darwin Core Archive (DwC-A).</summary>
public static class DarwinCoreArchiveExporter
{
    /// <summary>
    /// These names are used both to write the staging files and to check the zip entries, and
    /// meta.xml refers to the occurrence and EML files by them, so renaming one constant changes
    /// all three places together.
    /// </summary>
    public const string OccurrenceFileName = "occurrence.txt";
    public const string MetaFileName = "meta.xml";
    public const string EmlFileName = "eml.xml";
    public const string ReportFileName = "caltemex_export_report.txt";
    /// <summary>
    /// Serves as the XML namespace of every meta.xml element and as the first half of its
    /// schemaLocation value.
    /// </summary>
    public const string DarwinCoreTextNamespace = "http://rs.tdwg.org/dwc/text/";
    public const string OccurrenceRowType = "http://rs.tdwg.org/dwc/terms/Occurrence";
    /// <summary>
    /// Only the report prints this value; the EML schemaLocation string spells out its profile path
    /// separately.
    /// </summary>
    public const string GbifEmlProfileVersion = "1.1";

    /// <summary>
    /// Requires non-null results and options, a non-blank archive path, a title and a creator. It
    /// throws InvalidOperationException when nothing is ready, when no occurrenceID column exists
    /// or when identifiers are missing or duplicated. On success it returns counts taken from the
    /// same arrays that were written.
    /// </summary>
    public static DarwinCoreArchiveSummary Export(
        IReadOnlyList<DarwinCoreReadinessResult> results,
        CollectionDefinition? collection,
        string archivePath,
        DarwinCoreArchiveOptions options)
    {
        ArgumentNullException.ThrowIfNull(results);
        ArgumentException.ThrowIfNullOrWhiteSpace(archivePath);
        ArgumentNullException.ThrowIfNull(options);

        // The options are checked before any folder or file is created, so invalid metadata leaves
        // nothing on disk.
        if (string.IsNullOrWhiteSpace(options.DatasetTitle))
            throw new InvalidOperationException("A dataset title is required to create eml.xml.");
        if (string.IsNullOrWhiteSpace(options.Creator))
            throw new InvalidOperationException("A dataset creator or responsible organization is required to create eml.xml.");

        // Results that are not ready are counted as blocked rather than written; for example, with
        // 10 results of which 7 are ready, 7 are exported and BlockedCount is 3.
        var exportedResults = results.Where(static result => result.IsReady).ToArray();
        if (exportedResults.Length == 0)
            throw new InvalidOperationException("No specimens without blocking Darwin Core readiness errors are available to archive.");

        // The order of this array fixes the field index used in both occurrence.txt and meta.xml.
        var columns = DarwinCoreCsvExporter.CreateColumns(exportedResults, options.IncludeHistoricalIdentificationSummary);
        // The match ignores case, and the position found becomes the core id index in meta.xml; if
        // occurrenceID is the third column, the index is 2.
        int occurrenceIdIndex = Array.FindIndex(columns, static column => string.Equals(column, "occurrenceID", StringComparison.OrdinalIgnoreCase));
        if (occurrenceIdIndex < 0)
            throw new InvalidOperationException("A Darwin Core Archive requires a stable occurrenceID column, but no exportable occurrenceID was mapped.");

        // Runs before any writing so that a missing or repeated identifier aborts the export
        // without creating a staging folder.
        ValidateUniqueOccurrenceIds(exportedResults);

        // A relative path is resolved against the current directory, and the destination folder is
        // created if it is absent.
        var destinationPath = Path.GetFullPath(archivePath);
        string? outputDirectory = Path.GetDirectoryName(destinationPath);
        if (string.IsNullOrWhiteSpace(outputDirectory))
            throw new InvalidOperationException("The Darwin Core Archive output folder could not be determined.");
        Directory.CreateDirectory(outputDirectory);

        // Fresh GUIDs keep concurrent exports from sharing staging folders or temporary archives.
        // Because the temporary archive sits in the destination folder, the final move is a rename
        // within that folder.
        string stagingDirectory = Path.Combine(Path.GetTempPath(), "CalteMex_DwCA_" + Guid.NewGuid().ToString("N"));
        string temporaryArchive = destinationPath + ".tmp-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(stagingDirectory);

        // A collection with a set Id gives a stable dataset identifier across exports; otherwise
        // each export gets a new random one.
        string datasetId = collection?.Id is { } id && id != Guid.Empty
            ? "urn:uuid:" + id.ToString("D")
            : "urn:uuid:" + Guid.NewGuid().ToString("D");

        try
        {
            string occurrencePath = Path.Combine(stagingDirectory, OccurrenceFileName);
            string metaPath = Path.Combine(stagingDirectory, MetaFileName);
            string emlPath = Path.Combine(stagingDirectory, EmlFileName);

            // All files must exist in the staging folder before it is zipped, because
            // CreateFromDirectory captures whatever the folder holds at that moment.
            WriteOccurrenceFile(exportedResults, columns, occurrencePath);
            WriteMetaXml(columns, occurrenceIdIndex, metaPath);
            WriteEmlXml(options, datasetId, exportedResults.Length, emlPath);
            if (options.IncludeExportReport)
                WriteExportReport(results, exportedResults, columns, options, datasetId, Path.Combine(stagingDirectory, ReportFileName));

            // Both XML files are parsed back so that a malformed file throws here, before any
            // archive is built; the parsed documents themselves are not kept.
            XDocument.Load(metaPath, LoadOptions.PreserveWhitespace);
            XDocument.Load(emlPath, LoadOptions.PreserveWhitespace);

            // ZipFile.CreateFromDirectory throws if its target file already exists, so any file
            // left at this name is removed first.
            if (File.Exists(temporaryArchive))
                File.Delete(temporaryArchive);
            // With includeBaseDirectory false the files sit at the zip root, which is where
            // ValidateArchiveContents looks for them by bare name.
            ZipFile.CreateFromDirectory(stagingDirectory, temporaryArchive, CompressionLevel.Optimal, includeBaseDirectory: false);
            ValidateArchiveContents(temporaryArchive, options.IncludeExportReport);
            // An existing archive at the destination is replaced only after the new zip passes
            // validation, so a failed export leaves the previous file untouched.
            File.Move(temporaryArchive, destinationPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this deletion only
            // takes effect when an earlier step threw.
            if (File.Exists(temporaryArchive))
                File.Delete(temporaryArchive);
            // Failures while deleting the staging folder are swallowed so they cannot replace the
            // export's own outcome or exception.
            try
            {
                if (Directory.Exists(stagingDirectory))
                    Directory.Delete(stagingDirectory, recursive: true);
            }
            catch
            {
                // Keep the primary export result even if a temporary directory cannot be cleaned up.
            }
        }

        // The licence catalog is queried again here only for the summary's display name, which is
        // the first item of the returned pair.
        var license = LicenseCatalog.GetLicenseDetails(options.License);
        return new DarwinCoreArchiveSummary
        {
            ArchivePath = destinationPath,
            EvaluatedCount = results.Count,
            ExportedCount = exportedResults.Length,
            BlockedCount = results.Count - exportedResults.Length,
            ExportedWithWarningsCount = exportedResults.Count(static result => result.WarningCount > 0),
            SensitiveLocalityProtectedCount = exportedResults.Count(static result => result.SensitiveLocalityProtected),
            ColumnCount = columns.Length,
            IncludesReport = options.IncludeExportReport,
            DatasetTitle = options.DatasetTitle,
            DatasetId = datasetId,
            LicenseName = license.Item1
        };
    }

    /// <summary>
    /// The dictionary maps each trimmed identifier to the display name of the first specimen that
    /// used it, so the duplicate message can name both. Keys ignore case, so "ABC-1" and "abc-1"
    /// collide. Only the first occurrenceID term of each result is checked.
    /// </summary>
    private static void ValidateUniqueOccurrenceIds(IReadOnlyList<DarwinCoreReadinessResult> exportedResults)
    {
        var seen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var result in exportedResults)
        {
            // A missing term, a null value and a whitespace-only value all reach the same
            // exception below.
            string? occurrenceId = result.Terms
                .FirstOrDefault(static term => string.Equals(term.Term, "occurrenceID", StringComparison.OrdinalIgnoreCase))
                ?.Value?.Trim();
            if (string.IsNullOrWhiteSpace(occurrenceId))
                throw new InvalidOperationException($"Specimen {result.DisplaySpecimen} does not have a stable occurrenceID required by the archive core.");
            if (seen.TryGetValue(occurrenceId, out string? existing))
                throw new InvalidOperationException(
                    $"Duplicate occurrenceID '{occurrenceId}' was found for {existing} and {result.DisplaySpecimen}. " +
                    "Darwin Core Archive core identifiers must be unique.");
            seen.Add(occurrenceId, result.DisplaySpecimen);
        }
    }

    private static void WriteOccurrenceFile(
        IReadOnlyList<DarwinCoreReadinessResult> exportedResults,
        IReadOnlyList<string> columns,
        string path)
    {
        // UTF-8 without a byte-order mark and LF line endings, matching the encoding and
        // linesTerminatedBy that meta.xml declares for this file.
        using var writer = new StreamWriter(path, append: false, encoding: new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        writer.NewLine = "\n";
        // The header row is quoted like the data; meta.xml sets ignoreHeaderLines to 1 so readers
        // skip it.
        writer.WriteLine(string.Join("\t", columns.Select(QuoteField)));

        foreach (var result in exportedResults)
        {
            // Terms are grouped by name without regard to case, and the first value wins when a
            // name repeats; a null value becomes an empty string. A column with no matching term
            // is written as an empty quoted field, so every row has exactly one field per column.
            var values = result.Terms.GroupBy(static term => term.Term, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(static group => group.Key, static group => group.First().Value ?? string.Empty,
                    StringComparer.OrdinalIgnoreCase);
            writer.WriteLine(string.Join("\t", columns.Select(column => QuoteField(values.TryGetValue(column, out string? value) ? value : string.Empty))));
        }
    }

    /// <summary>
    /// Every value is wrapped in double quotes, and each embedded quote is doubled; for example, 5"
    /// core becomes "5"" core". A null value becomes "".
    /// </summary>
    internal static string QuoteField(string? value)
    {
        string safe = value ?? string.Empty;
        return "\"" + safe.Replace("\"", "\"\"") + "\"";
    }

    private static void WriteMetaXml(IReadOnlyList<string> columns, int coreIdIndex, string path)
    {
        XNamespace nsDwc = DarwinCoreTextNamespace;
        XNamespace nsXsi = "http://www.w3.org/2001/XMLSchema-instance";

        // The backslash sequences are the literal two-character escapes the text descriptor uses
        // for tab and newline. Together with the quote character, they describe exactly how
        // WriteOccurrenceFile and QuoteField format occurrence.txt.
        var core = new XElement(nsDwc + "core",
            new XAttribute("encoding", "UTF-8"),
            new XAttribute("fieldsTerminatedBy", "\\t"),
            new XAttribute("linesTerminatedBy", "\\n"),
            new XAttribute("fieldsEnclosedBy", "\""),
            new XAttribute("ignoreHeaderLines", "1"),
            new XAttribute("rowType", OccurrenceRowType),
            new XElement(nsDwc + "files",
                new XElement(nsDwc + "location", OccurrenceFileName)),
            new XElement(nsDwc + "id",
                new XAttribute("index", coreIdIndex.ToString(CultureInfo.InvariantCulture))));

        // Each field's index is its position in the column array, so a column list that differs
        // from the one passed to WriteOccurrenceFile would map terms to the wrong data.
        for (int i = 0; i < columns.Count; i++)
        {
            string column = columns[i];
            core.Add(new XElement(nsDwc + "field",
                new XAttribute("index", i.ToString(CultureInfo.InvariantCulture)),
                new XAttribute("term", ToDwcTermUri(column))));
        }

        // The metadata attribute on the root points readers to the EML file by its constant name.
        var document = new XDocument(
            new XDeclaration("1.0", "UTF-8", null),
            new XElement(nsDwc + "archive",
                new XAttribute(XNamespace.Xmlns + "xsi", nsXsi),
                new XAttribute(nsXsi + "schemaLocation", DarwinCoreTextNamespace + " http://rs.tdwg.org/dwc/text/tdwg_dwc_text.xsd"),
                new XAttribute("metadata", EmlFileName),
                core));

        SaveXml(document, path);
    }

    /// <summary>
    /// Rejects a blank name and appends the trimmed name to the Darwin Core terms namespace, so "
    /// basisOfRecord " ends in /basisOfRecord. Every column receives this same namespace.
    /// </summary>
    internal static string ToDwcTermUri(string term)
    {
        if (string.IsNullOrWhiteSpace(term))
            throw new ArgumentException("A Darwin Core term name is required.", nameof(term));
        return "http://rs.tdwg.org/dwc/terms/" + term.Trim();
    }

    private static void WriteEmlXml(DarwinCoreArchiveOptions options, string datasetId, int occurrenceCount, string emlPath)
    {
        XNamespace eml = "eml://ecoinformatics.org/eml-2.1.1";
        XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
        XNamespace xml = XNamespace.Xml;

        // Export has already ensured Creator is non-blank; Publisher and Contact are used as given
        // after trimming.
        string creator = options.Creator.Trim();
        string publisher = options.Publisher.Trim();
        string contact = options.Contact.Trim();
        // A blank description or language falls back to a fixed abstract sentence and to "en".
        string abstractText = string.IsNullOrWhiteSpace(options.DatasetDescription)
            ? "Paleontological specimen occurrence dataset exported from CalteMex."
            : options.DatasetDescription.Trim();
        string language = string.IsNullOrWhiteSpace(options.Language) ? "en" : options.Language.Trim();
        // A new packageId is generated on each call, so two exports of the same dataset still
        // carry distinct package identifiers.
        string packageId = Guid.NewGuid().ToString("D") + "/eml.xml";

        // Only the root element is namespaced; the dataset element and its children are written
        // without a namespace. The creator party never receives an email address, while
        // metadataProvider and contact may take one from the contact text.
        var dataset = new XElement("dataset",
            new XElement("alternateIdentifier", datasetId),
            new XElement("title", new XAttribute(xml + "lang", language), options.DatasetTitle.Trim()),
            BuildPartyElement("creator", creator, publisher, null),
            BuildPartyElement("metadataProvider", creator, publisher, contact),
            new XElement("pubDate", DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
            new XElement("language", language),
            new XElement("abstract", new XElement("para", abstractText)),
            new XElement("keywordSet",
                new XElement("keyword", "paleontology"),
                new XElement("keyword", "fossil specimens"),
                new XElement("keyword", "Darwin Core"),
                new XElement("keywordThesaurus", "CalteMex")),
            new XElement("additionalInfo",
                new XElement("para", "Generated by CalteMex as a Darwin Core Archive with " +
                    occurrenceCount.ToString(CultureInfo.InvariantCulture) + " occurrence record(s). " +
                    "Darwin Core vocabulary version 2026-05-26.")));

        // The intellectualRights element is added only when the catalog returns a non-blank URL
        // for the chosen licence.
        var (licenseName, licenseUrl) = LicenseCatalog.GetLicenseDetails(options.License);
        if (!string.IsNullOrWhiteSpace(licenseUrl))
        {
            dataset.Add(new XElement("intellectualRights",
                new XElement("para",
                    new XElement("ulink",
                        new XAttribute("url", licenseUrl),
                        new XElement("citetitle", licenseName)))));
        }

        // Appended after the optional rights element, so contact is always the last child of the
        // dataset.
        dataset.Add(BuildPartyElement("contact", creator, publisher, contact));

        var document = new XDocument(
            new XDeclaration("1.0", "UTF-8", null),
            new XElement(eml + "eml",
                new XAttribute("packageId", packageId),
                new XAttribute("scope", "system"),
                new XAttribute("system", "CalteMex"),
                new XAttribute(XNamespace.Xmlns + "eml", eml),
                new XAttribute(XNamespace.Xmlns + "xsi", xsi),
                new XAttribute(xsi + "schemaLocation", "eml://ecoinformatics.org/eml-2.1.1 http://rs.gbif.org/schema/eml-gbif-profile/1.1/eml.xsd"),
                dataset));

        SaveXml(document, emlPath);
    }

    /// <summary>
    /// Always adds an individual name built from the person text, adds the organization only when
    /// it is non-blank, and adds an email only when one can be found in the contact text.
    /// </summary>
    private static XElement BuildPartyElement(string elementName, string person, string organization, string? contact)
    {
        var party = new XElement(elementName);
        AddIndividualName(party, person);
        if (!string.IsNullOrWhiteSpace(organization))
            party.Add(new XElement("organizationName", organization));
        if (!string.IsNullOrWhiteSpace(contact))
        {
            // The first substring shaped like an email address is kept and the rest of the contact
            // text is dropped; when nothing matches, no email element is added.
            var email = Regex.Match(contact, @"[A-Z0-9._%+\-]+@[A-Z0-9.\-]+\.[A-Z]{2,}", RegexOptions.IgnoreCase);
            if (email.Success)
                party.Add(new XElement("electronicMailAddress", email.Value));
        }
        return party;
    }

    /// <summary>
    /// A comma after the first character splits "Surname, Given" into its two parts. Otherwise, the
    /// last space-separated word is the surname, so "Ana M. Ruiz" gives surname Ruiz and given name
    /// "Ana M.". A single word becomes the surname alone, and blank text adds nothing.
    /// </summary>
    private static void AddIndividualName(XElement parent, string value)
    {
        string text = value.Trim();
        if (text.Length == 0)
            return;

        string givenName = string.Empty;
        string surname = text;
        int comma = text.IndexOf(',');
        if (comma > 0)
        {
            surname = text[..comma].Trim();
            givenName = text[(comma + 1)..].Trim();
        }
        else
        {
            string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length > 1)
            {
                surname = words[^1];
                givenName = string.Join(" ", words, 0, words.Length - 1);
            }
        }

        var individual = new XElement("individualName");
        if (!string.IsNullOrWhiteSpace(givenName))
            individual.Add(new XElement("givenName", givenName));
        individual.Add(new XElement("surName", surname));
        parent.Add(individual);
    }

    /// <summary>
    /// Uses the same encoding and line endings as occurrence.txt. Its counts are computed the same
    /// way as the summary returned by Export, so the report and the summary agree.
    /// </summary>
    private static void WriteExportReport(
        IReadOnlyList<DarwinCoreReadinessResult> allResults,
        IReadOnlyList<DarwinCoreReadinessResult> exportedResults,
        IReadOnlyList<string> columns,
        DarwinCoreArchiveOptions options,
        string datasetId,
        string reportPath)
    {
        using var writer = new StreamWriter(reportPath, append: false, encoding: new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        writer.NewLine = "\n";
        writer.WriteLine("CalteMex Darwin Core Archive Export Report");
        writer.WriteLine("===========================================");
        writer.WriteLine("Darwin Core vocabulary: 2026-05-26");
        writer.WriteLine("Darwin Core Archive text format: occurrence core");
        writer.WriteLine("GBIF EML metadata profile: " + GbifEmlProfileVersion);
        writer.WriteLine($"Exported at (local): {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        writer.WriteLine("Dataset title: " + options.DatasetTitle);
        writer.WriteLine("Dataset ID: " + datasetId);
        writer.WriteLine("Dataset licence: " + LicenseCatalog.GetLicenseName(options.License));
        writer.WriteLine("Records evaluated: " + allResults.Count.ToString(CultureInfo.InvariantCulture));
        writer.WriteLine("Records exported: " + exportedResults.Count.ToString(CultureInfo.InvariantCulture));
        writer.WriteLine("Records blocked by readiness errors: " + (allResults.Count - exportedResults.Count).ToString(CultureInfo.InvariantCulture));
        writer.WriteLine("Exported with warnings: " + exportedResults.Count(static result => result.WarningCount > 0).ToString(CultureInfo.InvariantCulture));
        writer.WriteLine("Sensitive-locality records redacted: " + exportedResults.Count(static result => result.SensitiveLocalityProtected).ToString(CultureInfo.InvariantCulture));
        writer.WriteLine("occurrence.txt columns: " + columns.Count.ToString(CultureInfo.InvariantCulture));
        writer.WriteLine("Historical identification summary included: " + (options.IncludeHistoricalIdentificationSummary ? "Yes" : "No"));
        writer.WriteLine();
        writer.WriteLine("Archive contents");
        writer.WriteLine("----------------");
        writer.WriteLine("- occurrence.txt — tab-delimited UTF-8 occurrence core");
        writer.WriteLine("- meta.xml — Darwin Core Text descriptor and column-to-term mappings");
        writer.WriteLine("- eml.xml — dataset-level EML metadata");
        writer.WriteLine("- caltemex_export_report.txt — this report");
        // The warning section appears only when no licence was chosen.
        if (options.License == DarwinCoreArchiveLicense.None)
        {
            writer.WriteLine();
            writer.WriteLine("LICENCE WARNING: No dataset licence was selected. The archive can be used for private/internal exchange, but choose an explicit licence before public GBIF/IPT publication.");
        }

        writer.WriteLine();
        writer.WriteLine("Sensitive-locality policy");
        writer.WriteLine("---------------------------");
        writer.WriteLine("CalteMex's per-specimen sensitive-locality sharing policy is enforced before archive serialization. Exact protected locality, coordinates, georeference evidence and original-label locality evidence are not restored by the archive writer.");

        // Blocked records list only their Error issues, and archived records list only their
        // Warning issues, each prefixed by its term when one is present.
        var blocked = allResults.Where(static result => !result.IsReady).ToArray();
        if (blocked.Length > 0)
        {
            writer.WriteLine();
            writer.WriteLine("Blocked records (not archived)");
            writer.WriteLine("------------------------------");
            foreach (var result in blocked)
            {
                writer.WriteLine("- " + result.DisplaySpecimen);
                foreach (var issue in result.Issues.Where(static issue => issue.Severity == DarwinCoreReadinessSeverity.Error))
                    writer.WriteLine("    ERROR " + FormatIssueTerm(issue.Term) + issue.Message);
            }
        }

        var warnings = exportedResults.Where(static result => result.WarningCount > 0).ToArray();
        if (warnings.Length > 0)
        {
            writer.WriteLine();
            writer.WriteLine("Archived records with warnings");
            writer.WriteLine("------------------------------");
            foreach (var result in warnings)
            {
                writer.WriteLine("- " + result.DisplaySpecimen);
                foreach (var issue in result.Issues.Where(static issue => issue.Severity == DarwinCoreReadinessSeverity.Warning))
                    writer.WriteLine("    WARNING " + FormatIssueTerm(issue.Term) + issue.Message);
            }
        }
    }

    /// <summary>
    /// Produces a bracketed prefix such as "[eventDate] " from " eventDate", or nothing for a blank
    /// term, so the message follows directly.
    /// </summary>
    private static string FormatIssueTerm(string term)
    {
        return string.IsNullOrWhiteSpace(term) ? string.Empty : "[" + term.Trim() + "] ";
    }

    /// <summary>
    /// Writes indented XML with the declaration, LF newlines and UTF-8 without a byte-order mark.
    /// </summary>
    private static void SaveXml(XDocument document, string path)
    {
        var settings = new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            Indent = true,
            NewLineChars = "\n",
            NewLineHandling = NewLineHandling.Replace,
            OmitXmlDeclaration = false
        };
        using var xmlWriter = XmlWriter.Create(path, settings);
        document.Save(xmlWriter);
    }

    /// <summary>
    /// Entry names are compared without regard to case and must sit at the zip root, since a nested
    /// path would not match the bare file name. The report is required only when the caller asked
    /// for it.
    /// </summary>
    private static void ValidateArchiveContents(string archivePath, bool requireReport)
    {
        using var archive = ZipFile.OpenRead(archivePath);
        var entries = archive.Entries.Select(static entry => entry.FullName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        string[] required = [OccurrenceFileName, MetaFileName, EmlFileName];
        foreach (string name in required)
        {
            if (!entries.Contains(name))
                throw new InvalidOperationException($"Generated Darwin Core Archive is missing required file '{name}'.");
        }
        if (requireReport && !entries.Contains(ReportFileName))
            throw new InvalidOperationException("Generated Darwin Core Archive is missing the requested CalteMex export report.");
    }
}
