using CalteMex.Analytics;
using CalteMex.Entities;

namespace CalteMex.Tests.Quality;

public class ExplorerSiteTests
{
    [Fact]
    public void A_specimen_saved_with_its_site_is_grouped_under_that_site()
    {
        using var collection = new TempCollection();
        // As File > New specimen record saves a specimen of the chosen site.
        var record = new MuseumSpecimenRecord
        {
            RecordIdentity = new RecordIdentity { InventoryNumber = "JC-9" },
            Provenance = new Provenance { SiteReference = new SiteRecordReference { SiteUniqueId = Guid.NewGuid().ToString(), SiteName = "Charmouth" } }
        };
        MuseumJsonLoader.SaveToFile(Path.Combine(collection.Paths.FossilsFolder, "JC-9.json"), record);

        // The Collection Explorer's "Site" grouping and the matrix site filter read SiteCode.
        CollectionAnalyticsSnapshot snapshot = CollectionAnalyticsService.Analyze(collection.Definition, collection.Paths.FossilsFolder, null);

        Assert.Equal("Charmouth", Assert.Single(snapshot.Records).SiteCode);
    }
}
