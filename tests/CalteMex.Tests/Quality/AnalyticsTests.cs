/*
 * Checks the collection analytics and the monetary value spreadsheet against records written into
 * a TempCollection. CollectionAnalyticsService.Analyze reads every file in the fossils folder into
 * a snapshot of counts, a health score, keyed health issues and per-rank distributions. The
 * spreadsheet test switches the current culture, shows the form so its rows load, and reads the
 * private row list by reflection.
 */
using System.Globalization;
using System.Reflection;
using CalteMex.Analytics;

namespace CalteMex.Tests.Quality;

public class AnalyticsTests
{
    [Fact]
    public void Analytics_scores_a_small_collection_and_reports_its_gaps()
    {
        using var collection = new TempCollection();
        collection.WriteRecord("A.json", "A-1", genus: "Isotelus", family: "Asaphidae", phylum: "Arthropoda", period: "Ordovician", locality: "Neuville");
        collection.WriteRecord("B.json", "A-1", genus: "Isotelus", phylum: "Arthropoda", period: "Ordovician");
        collection.WriteRecord("C.json", null, phylum: "Bryozoa");
        // D cannot be parsed, yet it still counts toward the total of 4 and scores zero.
        File.WriteAllText(Path.Combine(collection.Paths.FossilsFolder, "D.json"), "{ not json");

        CollectionAnalyticsSnapshot snapshot = CollectionAnalyticsService.Analyze(collection.Definition, collection.Paths.FossilsFolder, null);

        Assert.Equal(4, snapshot.TotalSpecimens);
        Assert.Equal(1, snapshot.UnreadableSpecimens);
        Assert.Equal(2, snapshot.RecordsWithGenusOrSpecies);
        Assert.Equal(1, snapshot.RecordsWithLocality);
        // A: 10+8+12+15+15, B: 10+8+12+15, C: 8, D: 0 — out of 4 × 100.
        Assert.Equal(28.2, snapshot.HealthScore);
        // A and B were both written with inventory A-1.
        Assert.Equal(2, Issue(snapshot, "duplicate-inventory").Records.Count);
        // C was written with a null inventory, so its JSON has no inventory_number at all.
        Assert.Equal("C", Path.GetFileNameWithoutExtension(Assert.Single(Issue(snapshot, "missing-inventory").Records).Path));
        Assert.Single(Issue(snapshot, "unreadable").Records);
        // The first listed issue must be Critical.
        Assert.Equal(AnalyticsIssueSeverity.Critical, snapshot.HealthIssues.First().Severity);

        IReadOnlyList<AnalyticsDistributionItem> phyla = snapshot.TaxonomyDistributions["Phylum"];
        // Arthropoda comes from A and B and Bryozoa from C. D adds nothing, and the larger count
        // is listed first.
        Assert.Equal(new[] { "Arthropoda", "Bryozoa" }, phyla.Select(item => item.Value));
        Assert.Equal(new[] { 2, 1 }, phyla.Select(item => item.Count));
    }

    [Fact]
    public void The_monetary_value_spreadsheet_reads_a_dot_decimal_amount_stored_as_text_under_a_comma_culture()
    {
        using var collection = new TempCollection();
        File.WriteAllText(Path.Combine(collection.Paths.FossilsFolder, "A.json"),
            "{\"administration_and_value\":{\"estimated_monetary_value\":{\"amount\":\"1.234\"}}}");
        CultureInfo culture = CultureInfo.CurrentCulture;
        // de-DE uses a comma as its decimal separator. The expected 1.234 therefore shows the
        // amount is read with a dot decimal, not by the current culture. The finally block
        // restores the culture for later tests.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            // The rows load when the window is shown.
            using var form = new CalteMex.MonetaryValueSpreadsheetForm(collection.Paths.FossilsFolder);
            form.Show();
            // The loaded rows are only held in a private field, so reflection reaches them by
            // name.
            var rows = (System.Collections.IList)typeof(CalteMex.MonetaryValueSpreadsheetForm).GetField("_allRows", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;
            object row = Assert.Single(rows.Cast<object>());
            Assert.Equal(1.234, (double?)row.GetType().GetProperty("Amount")!.GetValue(row));
            form.Close();
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    /// <summary>
    /// Single fails the test if the key is missing or appears more than once.
    /// </summary>
    private static AnalyticsHealthIssue Issue(CollectionAnalyticsSnapshot snapshot, string key)
        => snapshot.HealthIssues.Single(issue => issue.Key == key);
}
