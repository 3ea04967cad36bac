/*
 * Checks the full-text search index and the collection matrix. The index is fed raw record JSON
 * under file paths and queried by word. The matrix builds grids from in-memory record summaries,
 * counting either specimens or distinct genera, with unassigned values either omitted or gathered
 * under one row. The Count helper looks cells up by their row and column labels.
 */
using CalteMex.Analytics;
using CalteMex.Explorer;
using CalteMex.Search;

namespace CalteMex.Tests.Quality;

public class SearchAndMatrixTests
{
    [Fact]
    public void Full_text_search_finds_a_record_by_a_word_of_its_text_and_nothing_for_an_absent_word()
    {
        var index = new FossilSearchIndex();
        index.AddOrUpdateDocument(@"C:\Collection\Fossils\A-1.json",
            "{\"record_identity\":{\"inventory_number\":\"A-1\"},\"taxonomy_and_identification\":{\"scientific_classification\":{\"genus\":\"Isotelus\",\"phylum\":\"Arthropoda\"}},\"provenance\":{\"locality\":\"Neuville quarry\"}}");
        index.AddOrUpdateDocument(@"C:\Collection\Fossils\B-2.json",
            "{\"record_identity\":{\"inventory_number\":\"B-2\"},\"taxonomy_and_identification\":{\"scientific_classification\":{\"genus\":\"Prasopora\",\"phylum\":\"Bryozoa\"}}}");

        // The lowercase query matches the capitalised "Neuville quarry" in A-1's locality, and B-2
        // has no locality.
        FossilSearchIndex.SearchHit hit = Assert.Single(index.Search("neuville"));
        Assert.Equal("A-1", hit.Inventory);
        // Contains is used rather than Equal, so the Taxon text may hold more than the genus.
        Assert.Contains("Isotelus", hit.Taxon);
        Assert.Empty(index.Search("ammonite"));
    }

    [Fact]
    public void Matrix_counts_specimens_and_distinct_taxa_by_period_and_phylum()
    {
        // Record 5 has an empty period; records 1 and 2 repeat the same genus.
        var records = new[]
        {
            Record("1", "Ordovician", "Arthropoda", "Isotelus"),
            Record("2", "Ordovician", "Arthropoda", "Isotelus"),
            Record("3", "Ordovician", "Bryozoa", "Prasopora"),
            Record("4", "Jurassic", "Arthropoda", "Eryon"),
            Record("5", "", "Mollusca", "Dactylioceras")
        };

        CollectionMatrixResult specimens = CollectionMatrixService.Build(records, CollectionMatrixDimension.Period, CollectionMatrixDimension.Phylum);

        // By default the empty-period record is left out: 4 included and 1 omitted.
        Assert.Equal(4, specimens.IncludedSpecimens);
        Assert.Equal(1, specimens.OmittedSpecimens);
        Assert.Equal(2, Count(specimens, "Ordovician", "Arthropoda"));
        Assert.Equal(1, Count(specimens, "Ordovician", "Bryozoa"));
        Assert.Equal(1, Count(specimens, "Jurassic", "Arthropoda"));
        // No Jurassic bryozoan exists, so this reads the zero cell.
        Assert.Equal(0, Count(specimens, "Jurassic", "Bryozoa"));
        Assert.Equal(4, specimens.GrandTotal);

        // In DistinctTaxa mode the two Isotelus specimens count once. IncludeUnassigned puts
        // record 5 in the UnassignedValue row instead of omitting it.
        CollectionMatrixResult taxa = CollectionMatrixService.Build(records, CollectionMatrixDimension.Period, CollectionMatrixDimension.Phylum,
            new CollectionMatrixBuildOptions { CountMode = CollectionMatrixCountMode.DistinctTaxa, IncludeUnassigned = true });

        Assert.Equal(1, Count(taxa, "Ordovician", "Arthropoda"));
        Assert.Equal(1, Count(taxa, CollectionMatrixService.UnassignedValue, "Mollusca"));
        // The same dimensions in the reverse order, Phylum for rows and Period for columns, are
        // rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => CollectionMatrixService.Build(records, CollectionMatrixDimension.Phylum, CollectionMatrixDimension.Period));
    }

    private static AnalyticsRecordSummary Record(string id, string period, string phylum, string genus) => new()
    {
        Path = @"C:\Collection\Fossils\" + id + ".json",
        InventoryNumber = id,
        Period = period,
        Phylum = phylum,
        Genus = genus
    };

    private static int Count(CollectionMatrixResult result, string row, string column)
    {
        // IndexOf returns -1 when a label is absent from the rows or the columns.
        int r = result.Rows.Select(item => item.Value).ToList().IndexOf(row);
        int c = result.Columns.Select(item => item.Value).ToList().IndexOf(column);
        // A missing row or column reads as 0 instead of calling GetCount with a negative index.
        return r < 0 || c < 0 ? 0 : result.GetCount(r, c);
    }
}
