/*
 * Checks that a FossilSearchIndex emptied through its Clear method drops what it held before. One
 * record is indexed and found, the index is cleared by reflection, and a second record is added;
 * afterwards only the second record is searchable and counted.
 */
using CalteMex.Search;

namespace CalteMex.Tests.Quality;

public class SearchIndexResetTests
{
    [Fact]
    public void The_index_cleared_as_the_main_window_clears_it_no_longer_finds_a_deleted_record()
    {
        var index = new FossilSearchIndex();
        index.AddOrUpdateDocument(@"C:\Collection\Fossils\JC-1.json", "{\"record_identity\":{\"inventory_number\":\"JC-1\"},\"notes\":\"pyritised ammonite\"}");
        Assert.Single(index.Search("pyritised"));

        // Reset index view and a collection switch clear the index by name, then read the
        // remaining records again.
        index.GetType().GetMethod("Clear")?.Invoke(index, null);
        index.AddOrUpdateDocument(@"C:\Collection\Fossils\JC-2.json", "{\"record_identity\":{\"inventory_number\":\"JC-2\"},\"notes\":\"crushed belemnite\"}");

        Assert.Empty(index.Search("pyritised"));
        Assert.Equal("JC-2", Assert.Single(index.Search("belemnite")).Inventory);
        // A count of one shows that the cleared document was not kept alongside the new one.
        Assert.Equal(1, index.DocumentCount);
    }
}
