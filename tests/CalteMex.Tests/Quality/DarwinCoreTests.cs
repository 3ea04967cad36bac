/*
 * Follows records from file to Darwin Core archive: records written through TempCollection are
 * loaded and scored for readiness, the results go to the exporter, and the zip is unpacked so its
 * files and occurrence rows can be read back. Two more tests map one record each and check how its
 * acquisition date becomes the event date: kept at year and month, or read day first under a
 * British culture. ExtractZip reaches the zip class by assembly name.
 */
using System.Globalization;
using System.Reflection;
using CalteMex.DarwinCore;

namespace CalteMex.Tests.Quality;

public class DarwinCoreTests
{
    [Fact]
    public void Archive_is_written_for_the_ready_records_and_a_record_without_identification_is_reported()
    {
        using var collection = new TempCollection();
        string[] files =
        {
            collection.WriteRecord("A-1.json", "A-1", genus: "Isotelus", family: "Asaphidae", phylum: "Arthropoda", period: "Ordovician", locality: "Neuville"),
            collection.WriteRecord("B-2.json", "B-2", genus: "Prasopora", phylum: "Bryozoa", period: "Ordovician"),
            collection.WriteRecord("C-3.json", "C-3")
        };

        // As the Darwin Core readiness command does: each record loaded, then evaluated.
        List<DarwinCoreReadinessResult> results = files
            .Select(file => DarwinCoreReadinessService.Evaluate(MuseumJsonLoader.LoadFromFile(file), collection.Definition, null, file))
            .ToList();

        // B-2 has no family and is still ready; genus, phylum and period are enough here.
        Assert.True(results[0].IsReady);
        Assert.True(results[1].IsReady);
        // C-3 has no taxonomy at all.
        Assert.False(results[2].IsReady);
        // The missing identification is an error on the scientificName term.
        Assert.Contains(results[2].Issues, issue => issue.Severity == DarwinCoreReadinessSeverity.Error && issue.Term == "scientificName");

        string archive = Path.Combine(collection.Root, "export", "dwca.zip");
        DarwinCoreArchiveSummary summary = DarwinCoreArchiveExporter.Export(results, collection.Definition, archive,
            new DarwinCoreArchiveOptions { DatasetTitle = "Quality test fossils", Creator = "Test Museum" });

        // The two ready records are exported and the third is counted as blocked.
        Assert.Equal(2, summary.ExportedCount);
        Assert.Equal(1, summary.BlockedCount);
        string extracted = Path.Combine(collection.Root, "export", "dwca");
        ExtractZip(archive, extracted);
        // Ordinal sort keeps the expected order the same under any culture.
        Assert.Equal(new[] { "caltemex_export_report.txt", "eml.xml", "meta.xml", "occurrence.txt" },
            Directory.GetFiles(extracted).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
        // Empty lines are dropped, so three lines remain for two exported records: a header and
        // one row each.
        string[] occurrences = File.ReadAllText(Path.Combine(extracted, "occurrence.txt")).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(3, occurrences.Length);
        // The genus is matched only after an opening quote, so the field may hold more after it.
        Assert.Contains(occurrences, line => line.Contains("\"Isotelus") && line.Contains("\"A-1\""));
        Assert.DoesNotContain(occurrences, line => line.Contains("\"C-3\""));
    }

    [Fact]
    public void A_year_and_month_event_date_keeps_its_month_precision()
    {
        using var collection = new TempCollection();
        string file = Path.Combine(collection.Paths.FossilsFolder, "M-1.json");
        File.WriteAllText(file, "{\"record_identity\":{\"inventory_number\":\"M-1\"},\"provenance\":{\"acquisition_details\":{\"date\":\"2020-05\"}}}");

        DarwinCoreMappedRecord mapped = DataQualityForms.DarwinCoreRecordMapper.MapDarwinCoreRecord(file, collection.Definition, SensitiveLocalityPublishingMode.Publish);

        // The year and month stay as written, not widened to a full date.
        Assert.Equal("2020-05", mapped.EventDate);
    }

    [Fact]
    public void An_event_date_written_day_first_is_read_day_first_under_a_day_first_culture()
    {
        using var collection = new TempCollection();
        string file = Path.Combine(collection.Paths.FossilsFolder, "D-1.json");
        File.WriteAllText(file, "{\"record_identity\":{\"inventory_number\":\"D-1\"},\"provenance\":{\"acquisition_details\":{\"date\":\"03/04/2020\"}}}");
        CultureInfo culture = CultureInfo.CurrentCulture;
        // The culture is switched for this thread and put back in finally so later tests keep
        // theirs.
        CultureInfo.CurrentCulture = new CultureInfo("en-GB");
        try
        {
            // 3 April 2020, as a British collector writes it.
            Assert.Equal("2020-04-03", DataQualityForms.DarwinCoreRecordMapper.MapDarwinCoreRecord(file, collection.Definition, SensitiveLocalityPublishingMode.Publish).EventDate);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    /// <summary>The test project has no reference to System.IO.Compression, so the archive is unpacked through it by name.</summary>
    private static void ExtractZip(string archive, string folder)
    {
        // The .NET Framework strong name of the assembly; throwOnError makes a missing type fail
        // at once.
        Type zipFile = Assembly.Load("System.IO.Compression.FileSystem, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089")
            .GetType("System.IO.Compression.ZipFile", throwOnError: true)!;
        // The two string overload takes the archive and the target folder.
        zipFile.GetMethod("ExtractToDirectory", new[] { typeof(string), typeof(string) })!.Invoke(null, new object[] { archive, folder });
    }
}
