using CalteMex.Analytics;
using CalteMex.Entities;
using CalteMex.Search;
using CalteMex.UI;

using static CalteMex.Tests.WindowTestSupport;

namespace CalteMex.Tests.Quality;

/// <summary>Each view reads the site a specimen is saved with (provenance.site_reference.site_name).</summary>
public class ExplorerSiteTests
{
    /// <summary>As File > New specimen record saves a specimen of the chosen site, with its locality as an {Id, Label} value.</summary>
    private static string SaveSpecimen(TempCollection collection, string inventory, string site)
    {
        var record = new MuseumSpecimenRecord
        {
            RecordIdentity = new RecordIdentity { InventoryNumber = inventory },
            TaxonomyAndIdentification = new TaxonomyAndIdentification { ScientificClassification = new ScientificClassification { Genus = "Dactylioceras" } },
            Provenance = new Provenance
            {
                Locality = new WinFormsMdiPrototype.DropdownValue2 { Id = "beach", Label = site + " beach" },
                GpsCoordinates = new GpsCoordinates { Latitude = "50.7", Longitude = "-2.9" },
                SiteReference = new SiteRecordReference { SiteUniqueId = Guid.NewGuid().ToString(), SiteName = site }
            }
        };
        string path = Path.Combine(collection.Paths.FossilsFolder, inventory + ".json");
        MuseumJsonLoader.SaveToFile(path, record);
        return path;
    }

    // Collection Explorer and Collection Matrix

    [Fact]
    public void A_specimen_saved_with_its_site_is_grouped_under_that_site()
    {
        using var collection = new TempCollection();
        SaveSpecimen(collection, "JC-9", "Charmouth");

        // The Collection Explorer's "Site" grouping and the matrix site filter read SiteCode.
        CollectionAnalyticsSnapshot snapshot = CollectionAnalyticsService.Analyze(collection.Definition, collection.Paths.FossilsFolder, null);

        Assert.Equal("Charmouth", Assert.Single(snapshot.Records).SiteCode);
    }

    // View > Collection map

    [Fact]
    public void The_collection_map_lists_both_sites_and_filters_by_one()
    {
        using var collection = new TempCollection();
        SaveSpecimen(collection, "JC-1", "Charmouth");
        SaveSpecimen(collection, "JC-2", "Kimmeridge");

        using var form = new AllFossilsMapForm(collection.Root);
        form.Show();
        ComboBox sites = All(form).OfType<ComboBox>().Single();
        Assert.Equal(new[] { "(All sites)", "Charmouth (1)", "Kimmeridge (1)" }, sites.Items.Cast<object>().Select(sites.GetItemText));

        sites.SelectedIndex = 2;
        All(form).OfType<TextBox>().Single().Text = "*";
        All(form).OfType<Button>().Single(button => button.Text == "Scan + Map").PerformClick();
        Pump(TimeSpan.FromMilliseconds(300));

        ListViewItem row = Assert.Single(All(form).OfType<ListView>().Single(list => list.Name == "CalteMexMapResultList").Items.Cast<ListViewItem>());
        Assert.Equal("Kimmeridge", row.SubItems[2].Text);
    }

    // Search > Search collection

    [Fact]
    public void The_search_preview_shows_the_site_of_a_specimen_saved_with_its_site()
    {
        using var collection = new TempCollection();
        string path = SaveSpecimen(collection, "JC-3", "Charmouth");

        // The main window reads each record into the metadata the Search collection window lists.
        FossilSearchMeta meta = FossilSearchMeta.FromJson(path, File.ReadAllText(path));

        Assert.Equal("Charmouth", meta.Site);
    }
}
