using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalteMex.Collections;
using DataQualityForms;

namespace CalteMex.DarwinCore;

/// <summary>
/// Institutional publishing: keeps the collection's publishing metadata, validates every specimen
/// record mapped to Darwin Core, and writes a Darwin Core Data Package (CSV tables described by
/// datapackage.json), optionally a legacy Darwin Core Archive, a validation report and a transfer
/// ZIP. Records are only read; nothing in the collection is changed except the metadata file.
/// </summary>
public sealed class DarwinCoreDataPackageService
{
    /// <summary>
    /// JsonIgnoreCondition.Never writes null properties too, so saved metadata and the validation
    /// report always list every field.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };

    /// <summary>
    /// occurrenceID must stay first, because meta.xml declares index 0 as the core id.
    /// basisOfRecord is always "FossilSpecimen", whatever the record holds.
    /// </summary>
    private static readonly (string Name, Func<DarwinCoreMappedRecord, string> Value)[] OccurrenceColumns =
    {
        ("occurrenceID", r => r.OccurrenceId), ("materialEntityID", r => r.MaterialEntityId), ("eventID", r => r.EventId),
        ("catalogNumber", r => r.CatalogNumber), ("collectionCode", r => r.CollectionCode), ("institutionCode", r => r.InstitutionCode),
        ("institutionID", r => r.InstitutionId), ("collectionID", r => r.CollectionId), ("basisOfRecord", _ => "FossilSpecimen"),
        ("scientificName", r => r.ScientificName), ("verbatimIdentification", r => r.VerbatimIdentification), ("kingdom", r => r.Kingdom),
        ("phylum", r => r.Phylum), ("class", r => r.ClassName), ("order", r => r.Order), ("family", r => r.Family), ("genus", r => r.Genus),
        ("typeStatus", r => r.TypeStatus), ("recordedBy", r => r.RecordedBy), ("informationWithheld", r => r.InformationWithheld),
        ("dataGeneralizations", r => r.DataGeneralizations)
    };

    /// <summary>
    /// eventID must stay first. The legacy archive drops this first column with Skip(1), because
    /// the occurrence columns already carry eventID.
    /// </summary>
    private static readonly (string Name, Func<DarwinCoreMappedRecord, string> Value)[] EventColumns =
    {
        ("eventID", r => r.EventId), ("eventDate", r => r.EventDate), ("verbatimEventDate", r => r.VerbatimEventDate),
        ("recordedBy", r => r.RecordedBy), ("country", r => r.Country), ("countryCode", r => r.CountryCode),
        ("stateProvince", r => r.StateProvince), ("locality", r => r.Locality), ("verbatimLocality", r => r.VerbatimLocality),
        ("minimumElevationInMeters", r => r.ElevationMeters), ("decimalLatitude", r => r.DecimalLatitude),
        ("decimalLongitude", r => r.DecimalLongitude), ("geodeticDatum", r => r.GeodeticDatum),
        ("coordinateUncertaintyInMeters", r => r.CoordinateUncertaintyMeters), ("georeferencedBy", r => r.GeoreferencedBy),
        ("georeferencedDate", r => r.GeoreferencedDate), ("georeferenceProtocol", r => r.GeoreferenceProtocol),
        ("georeferenceSources", r => r.GeoreferenceSources), ("georeferenceRemarks", r => r.GeoreferenceRemarks)
    };

    private static readonly (string Name, Func<DarwinCoreMappedRecord, string> Value)[] MaterialColumns =
    {
        ("materialEntityID", r => r.MaterialEntityId), ("catalogNumber", r => r.CatalogNumber),
        ("verbatimLabel", r => r.OriginalLabelTranscription)
    };

    /// <summary>
    /// lithostratigraphicTerms joins the non-blank levels with " | ". For example, Group "A", a
    /// blank Formation and Member "C" give "A | C".
    /// </summary>
    private static readonly (string Name, Func<DarwinCoreMappedRecord, string> Value)[] GeologyColumns =
    {
        ("geologicalContextID", r => r.GeologicalContextId), ("eventID", r => r.EventId), ("earliestEonOrLowestEonothem", r => r.Eon),
        ("earliestEraOrLowestErathem", r => r.Era), ("earliestPeriodOrLowestSystem", r => r.Period),
        ("earliestEpochOrLowestSeries", r => r.Epoch), ("earliestAgeOrLowestStage", r => r.Stage),
        ("lithostratigraphicTerms", r => string.Join(" | ", new[] { r.Group, r.Formation, r.Member, r.Bed }.Where(v => !string.IsNullOrWhiteSpace(v)))),
        ("group", r => r.Group), ("formation", r => r.Formation), ("member", r => r.Member), ("bed", r => r.Bed)
    };

    /// <summary>
    /// The metadata file lives in the same Publishing folder that GetDefaultOutputRoot returns, so
    /// builds land beside it by default.
    /// </summary>
    public static string GetMetadataPath(CollectionPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        return Path.Combine(paths.DocumentsFolder, "Publishing", "darwin_core_publishing_metadata.json");
    }

    public static string GetDefaultOutputRoot(CollectionPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        return Path.Combine(paths.DocumentsFolder, "Publishing");
    }

    /// <summary>
    /// Returns the saved metadata, or metadata seeded from the collection's own description when
    /// nothing has been saved yet.
    /// </summary>
    public static DarwinCorePublishingMetadata LoadMetadata(CollectionDefinition collection, CollectionPaths paths)
    {
        ArgumentNullException.ThrowIfNull(collection);
        string path = GetMetadataPath(paths);
        // A saved file wins as a whole, and seeded values are not merged into it. Unreadable JSON
        // throws here. A file holding only JSON null falls back to the seeded metadata.
        if (File.Exists(path))
        {
            DarwinCorePublishingMetadata? saved = JsonSerializer.Deserialize<DarwinCorePublishingMetadata>(File.ReadAllText(path), JsonOptions);
            if (saved != null)
                return saved;
        }

        // The seeded metadata is returned but not saved. Nothing is written until SaveMetadata is
        // called.
        return new DarwinCorePublishingMetadata
        {
            DatasetTitle = collection.DisplayName,
            DatasetDescription = collection.Description ?? string.Empty,
            DatasetIdentifier = "urn:uuid:" + collection.Id.ToString("D"),
            PublisherOrganization = collection.Institution ?? string.Empty,
            CreatorName = collection.Author ?? string.Empty,
            ContactName = collection.ContactInformation ?? string.Empty
        };
    }

    public static void SaveMetadata(CollectionPaths paths, DarwinCorePublishingMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        string path = GetMetadataPath(paths);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(metadata, JsonOptions));
    }

    /// <summary>Maps every specimen record and reports what blocks or weakens publication.</summary>
    public DarwinCoreValidationReport Validate(
        CollectionDefinition collection,
        CollectionPaths paths,
        DarwinCorePublishingMetadata metadata,
        DarwinCorePublishingOptions options,
        out List<DarwinCoreMappedRecord> records)
    {
        ArgumentNullException.ThrowIfNull(collection);
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(metadata);
        ArgumentNullException.ThrowIfNull(options);

        var report = new DarwinCoreValidationReport();
        records = new List<DarwinCoreMappedRecord>();

        // Every check appends to the same report, and no check stops the run.
        void Issue(DarwinCoreValidationSeverity severity, string scope, string record, string term, string message)
            => report.Issues.Add(new DarwinCoreValidationIssue { Severity = severity, Scope = scope, Record = record, Term = term, Message = message });

        // Dataset-level errors are recorded, but the records are still mapped and checked.
        if (string.IsNullOrWhiteSpace(metadata.DatasetTitle))
            Issue(DarwinCoreValidationSeverity.Error, "Dataset", string.Empty, "title", "The dataset needs a title.");
        if (string.IsNullOrWhiteSpace(metadata.LicenseUri))
            Issue(DarwinCoreValidationSeverity.Error, "Dataset", string.Empty, "license", "Choose a licence for the dataset.");
        if (string.IsNullOrWhiteSpace(metadata.ContactName) && string.IsNullOrWhiteSpace(metadata.ContactEmail))
            Issue(DarwinCoreValidationSeverity.Warning, "Dataset", string.Empty, "contact", "No contact is given for the dataset.");
        if (string.IsNullOrWhiteSpace(metadata.PublisherOrganization))
            Issue(DarwinCoreValidationSeverity.Warning, "Dataset", string.Empty, "publisher", "No publishing organization is given.");

        // Sorting makes the mapping order stable across runs. That order decides which of two
        // records sharing an occurrenceID is flagged as the duplicate. A missing folder gives zero
        // files and no error.
        string[] files = Directory.Exists(paths.FossilsFolder)
            ? Directory.EnumerateFiles(paths.FossilsFolder, "*.json", SearchOption.AllDirectories).OrderBy(file => file, StringComparer.OrdinalIgnoreCase).ToArray()
            : Array.Empty<string>();
        report.SourceFileCount = files.Length;

        var occurrenceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string file in files)
        {
            string name = Path.GetFileNameWithoutExtension(file);
            DarwinCoreMappedRecord mapped;
            try
            {
                mapped = DarwinCoreRecordMapper.MapDarwinCoreRecord(file, collection, options.SensitiveLocalityMode);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                Issue(DarwinCoreValidationSeverity.Error, "Record", name, string.Empty, "The record could not be read: " + ex.Message);
                continue;
            }

            // Issues name the record by catalogue number, or by file name when there is none.
            string label = string.IsNullOrWhiteSpace(mapped.CatalogNumber) ? name : mapped.CatalogNumber;
            if (string.IsNullOrWhiteSpace(mapped.CatalogNumber))
                Issue(DarwinCoreValidationSeverity.Error, "Record", label, "catalogNumber", "The specimen has no inventory / catalogue number.");
            if (string.IsNullOrWhiteSpace(mapped.ScientificName))
                Issue(DarwinCoreValidationSeverity.Error, "Record", label, "scientificName", "The specimen has no scientific name.");
            // The identifier compare ignores case. The first record holding an id passes, and
            // every later one is flagged.
            if (string.IsNullOrWhiteSpace(mapped.OccurrenceId) || !occurrenceIds.Add(mapped.OccurrenceId))
                Issue(DarwinCoreValidationSeverity.Error, "Record", label, "occurrenceID", "The occurrence identifier is missing or used by another record.");
            if (string.IsNullOrWhiteSpace(mapped.EventDate))
                Issue(DarwinCoreValidationSeverity.Warning, "Record", label, "eventDate", "No collecting or acquisition date is recorded.");
            if (string.IsNullOrWhiteSpace(mapped.Country))
                Issue(DarwinCoreValidationSeverity.Warning, "Record", label, "country", "No country is recorded.");
            if (string.IsNullOrWhiteSpace(mapped.DecimalLatitude) || string.IsNullOrWhiteSpace(mapped.DecimalLongitude))
                Issue(DarwinCoreValidationSeverity.Warning, "Record", label, "decimalLatitude", "No published coordinates.");
            // Records with errors or warnings are still added. Only files that failed to read are
            // missing from records.
            records.Add(mapped);
        }

        report.MappedRecordCount = records.Count;
        return report;
    }

    /// <summary>Validates, then writes the selected outputs into a new dated folder under outputRoot.</summary>
    public DarwinCorePublishingResult Build(
        CollectionDefinition collection,
        CollectionPaths paths,
        DarwinCorePublishingMetadata metadata,
        DarwinCorePublishingOptions options,
        string outputRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputRoot);
        // Validation issues do not stop the build. Every mapped record is written, and the issues
        // only reach the report.
        DarwinCoreValidationReport report = Validate(collection, paths, metadata, options, out List<DarwinCoreMappedRecord> records);

        // The local timestamp uses the invariant culture, so the digits do not depend on the
        // user's locale. Builds in the same second share a folder.
        string folderName = SafeName(string.IsNullOrWhiteSpace(metadata.DatasetTitle) ? collection.DisplayName : metadata.DatasetTitle)
            + "_" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        string output = Path.Combine(outputRoot, folderName);
        Directory.CreateDirectory(output);
        var result = new DarwinCorePublishingResult { OutputFolder = output, Validation = report };

        if (options.CreateDarwinCoreDataPackage)
        {
            string package = Path.Combine(output, "dwc-dp");
            Directory.CreateDirectory(package);
            var resources = new List<object>();
            // One event row per EventId, taken from the first record with that id, in the order
            // the records were read.
            resources.Add(WriteTable(package, "event.csv", EventColumns, records.GroupBy(r => r.EventId).Select(g => g.First())));
            resources.Add(WriteTable(package, "material.csv", MaterialColumns, records));
            resources.Add(WriteTable(package, "occurrence.csv", OccurrenceColumns, records));
            resources.Add(WriteTable(package, "geological-context.csv", GeologyColumns, records));
            // Each identification history entry gives one row, so a record with an empty history
            // adds none.
            var identifications = records.SelectMany(r => r.IdentificationHistory.Select(row => (Record: r, Row: row))).ToList();
            resources.Add(WriteRows(package, "identification.csv",
                new[] { "identificationID", "occurrenceID", "scientificName", "identifiedBy", "dateIdentified", "identificationReferences", "typeStatus", "isCurrent" },
                identifications.Select(i => new[] { i.Row.IdentificationId, i.Record.OccurrenceId, i.Row.ScientificName, i.Row.IdentifiedBy, i.Row.DateIdentified, i.Row.References, i.Row.TypeStatus, i.Row.IsCurrent ? "true" : "false" })));
            var descriptor = new
            {
                profile = "tabular-data-package",
                name = SafeName(metadata.DatasetTitle).ToLowerInvariant(),
                id = metadata.DatasetIdentifier,
                title = metadata.DatasetTitle,
                description = metadata.DatasetDescription,
                version = metadata.DatasetVersion,
                created = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                licenses = new[] { new { name = metadata.LicenseLabel, path = metadata.LicenseUri } },
                contributors = new[]
                {
                    new { title = metadata.CreatorName, email = metadata.CreatorEmail, role = "author", organization = metadata.PublisherOrganization },
                    new { title = metadata.ContactName, email = metadata.ContactEmail, role = "contact", organization = metadata.PublisherOrganization },
                    new { title = metadata.MetadataProviderName, email = metadata.MetadataProviderEmail, role = "metadataProvider", organization = metadata.PublisherOrganization }
                },
                citation = metadata.Citation,
                project = new { title = metadata.ProjectTitle, identifier = metadata.ProjectIdentifier },
                resources
            };
            File.WriteAllText(Path.Combine(package, "datapackage.json"), JsonSerializer.Serialize(descriptor, JsonOptions));
            result.DataPackageFolder = package;
        }

        if (options.CreateLegacyDarwinCoreArchive)
        {
            string archive = Path.Combine(output, "dwca.zip");
            // The archive is only complete once the ZipArchive is disposed at the end of this
            // block.
            using (ZipArchive zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            {
                // Occurrence columns are followed by the event columns after eventID,
                // tab-separated. The same list drives the header, the row values and meta.xml, so
                // field indexes stay aligned.
                WriteEntry(zip, "occurrence.txt", Delimited(OccurrenceColumns.Concat(EventColumns.Skip(1)).Select(c => c.Name),
                    records.Select(r => OccurrenceColumns.Concat(EventColumns.Skip(1)).Select(c => c.Value(r))), '\t'));
                WriteEntry(zip, "meta.xml", MetaXml(OccurrenceColumns.Concat(EventColumns.Skip(1)).Select(c => c.Name).ToList()));
            }
            result.DarwinCoreArchiveFile = archive;
        }

        if (options.IncludeValidationReport)
        {
            result.ValidationReportFile = Path.Combine(output, "validation-report.json");
            File.WriteAllText(result.ValidationReportFile, JsonSerializer.Serialize(report, JsonOptions));
        }

        if (options.CreateTransferZip)
        {
            // The ZIP is placed beside the output folder so it does not contain itself.
            // ZipFile.CreateFromDirectory throws when the file exists, hence the delete.
            result.TransferZipFile = output + ".zip";
            if (File.Exists(result.TransferZipFile))
                File.Delete(result.TransferZipFile);
            ZipFile.CreateFromDirectory(output, result.TransferZipFile);
        }

        return result;
    }

    private static object WriteTable(string folder, string file, (string Name, Func<DarwinCoreMappedRecord, string> Value)[] columns, IEnumerable<DarwinCoreMappedRecord> records)
        => WriteRows(folder, file, columns.Select(c => c.Name).ToArray(), records.Select(r => columns.Select(c => c.Value(r))));

    /// <summary>
    /// Every field is declared as a string, and the table's CSV is written without a byte-order
    /// mark.
    /// </summary>
    private static object WriteRows(string folder, string file, string[] header, IEnumerable<IEnumerable<string>> rows)
    {
        File.WriteAllText(Path.Combine(folder, file), Delimited(header, rows, ','), new UTF8Encoding(false));
        return new
        {
            name = Path.GetFileNameWithoutExtension(file),
            path = file,
            format = "csv",
            mediatype = "text/csv",
            encoding = "utf-8",
            schema = new { fields = header.Select(name => new { name, type = "string" }).ToArray() }
        };
    }

    private static string Delimited(IEnumerable<string> header, IEnumerable<IEnumerable<string>> rows, char separator)
    {
        var builder = new StringBuilder();
        builder.Append(string.Join(separator.ToString(), header.Select(v => Quote(v, separator)))).Append("\r\n");
        foreach (IEnumerable<string> row in rows)
            builder.Append(string.Join(separator.ToString(), row.Select(v => Quote(v ?? string.Empty, separator)))).Append("\r\n");
        return builder.ToString();
    }

    /// <summary>
    /// Tab output is never quoted, because meta.xml declares no enclosing character. Tabs, CR and
    /// LF become spaces so each record stays on one line, for example "a&lt;TAB&gt;b" gives "a b".
    /// </summary>
    private static string Quote(string value, char separator)
    {
        if (separator == '\t')
            return value.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
    }

    private static string MetaXml(IReadOnlyList<string> columns)
    {
        var builder = new StringBuilder();
        builder.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        builder.AppendLine("<archive xmlns=\"http://rs.tdwg.org/dwc/text/\">");
        // These attributes must match Delimited: tab fields, CRLF lines, no enclosure and one
        // header line.
        builder.AppendLine("  <core encoding=\"UTF-8\" fieldsTerminatedBy=\"\\t\" linesTerminatedBy=\"\\r\\n\" fieldsEnclosedBy=\"\" ignoreHeaderLines=\"1\" rowType=\"http://rs.tdwg.org/dwc/terms/Occurrence\">");
        builder.AppendLine("    <files><location>occurrence.txt</location></files>");
        builder.AppendLine("    <id index=\"0\"/>");
        for (int i = 0; i < columns.Count; i++)
            builder.AppendLine($"    <field index=\"{i}\" term=\"http://rs.tdwg.org/dwc/terms/{columns[i]}\"/>");
        builder.AppendLine("  </core>");
        builder.AppendLine("</archive>");
        return builder.ToString();
    }

    private static void WriteEntry(ZipArchive zip, string name, string text)
    {
        ZipArchiveEntry entry = zip.CreateEntry(name);
        // Disposing the writer flushes the text into the entry without a byte-order mark.
        using var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false));
        writer.Write(text);
    }

    private static string SafeName(string? value)
    {
        // A blank value gives "dataset". Invalid file-name characters and spaces become '_'.
        string text = string.IsNullOrWhiteSpace(value) ? "dataset" : value!.Trim();
        foreach (char invalid in Path.GetInvalidFileNameChars())
            text = text.Replace(invalid, '_');
        return text.Replace(' ', '_');
    }
}
