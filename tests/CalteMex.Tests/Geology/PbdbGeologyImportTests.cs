/*
 * Tests two parts of PBDB geology import: merging a preview of downloaded collection records into
 * a catalog, and turning a site's region or coordinates into PBDB request URLs. The merge test
 * builds three Ordovician records from one template that differ only in id, name and
 * paleocoordinates. It selects two of them, merges twice, and checks that units, ages, localities,
 * paleocoordinates, sources and references are each added once. The second test compares the
 * collections request and the occurrences request built from the same site query, so that both
 * filter the same area.
 */
using CalteMex.Collections.Setup;
using CalteMex.Geology.Domain;
using CalteMex.Geology.Import;
using CalteMex.Geology.Services;
using CalteMex.Pbdb.Profiles;

namespace CalteMex.Tests.Geology;

public class PbdbGeologyImportTests
{
    [Fact]
    public void Pbdb_collections_merge_into_a_catalog_once_and_only_those_selected()
    {
        var preview = new PbdbImportPreview
        {
            Query = new PbdbImportQuery { Mode = PbdbImportMode.PoliticalRegion, CountryCode = "CA", CountryName = "Canada", StateProvince = "Ontario" },
            RequestUri = new Uri("https://paleobiodb.org/data1.2/colls/list.json?cc=CA"),
            Records = new[]
            {
                Collection("101", "Quarry A", paleo: true),
                Collection("102", "Quarry B", paleo: false),
                Collection("103", "Roadcut", paleo: false),
            }
        };
        var catalog = new GeologyCatalog();
        catalog.GeologicalUnits.Add(new GeologicalUnit { Id = "mine", Name = "verulam formation", Rank = GeologicalUnitRank.Formation });
        using var service = new PbdbGeologyImportService(null);

        PbdbImportResult first = service.MergeIntoCatalog(catalog, preview, new[] { "101", "102" });
        // The same selection is merged again to show that the merge adds nothing the first pass
        // already added.
        PbdbImportResult second = service.MergeIntoCatalog(catalog, preview, new[] { "101", "102" });

        // All three records count as downloaded, but only 101 and 102 are selected, so Roadcut
        // (103) gets no locality.
        Assert.Equal(3, first.DownloadedCollections);
        Assert.Equal(2, first.SelectedCollections);
        Assert.Equal(2, catalog.Localities.Count);
        Assert.DoesNotContain(catalog.Localities, locality => locality.Id == "pbdb-col-103");
        // The existing unit 'verulam formation' matches the records' Verulam Formation despite the
        // case difference. No second formation is added, and the imported group becomes its
        // parent.
        GeologicalUnit formation = Assert.Single(catalog.GeologicalUnits, unit => unit.Rank == GeologicalUnitRank.Formation);
        Assert.Equal("mine", formation.Id);
        GeologicalUnit group = Assert.Single(catalog.GeologicalUnits, unit => unit.Rank == GeologicalUnitRank.Group);
        Assert.Equal(group.Id, formation.ParentUnitId);
        // Both records share the Sandbian interval from 458.4 to 453 Ma, which gives one age of
        // Stage rank.
        StratigraphicAge age = Assert.Single(catalog.StratigraphicAges);
        Assert.Equal(StratigraphicAgeRank.Stage, age.Rank);
        Assert.Equal(458.4m, age.OlderBoundaryMa);
        // Only record 101 has a paleolatitude, paleolongitude and model, so it alone gets a
        // paleocoordinate record, linked to its locality and to the shared age.
        PaleocoordinateRecord paleo = Assert.Single(catalog.Paleocoordinates);
        Assert.Equal("pbdb-col-101", paleo.LocalityId);
        Assert.Equal(age.Id, paleo.StratigraphicAgeId);
        GeologicalLocality quarry = catalog.Localities.Single(locality => locality.Id == "pbdb-col-101");
        Assert.Equal(new[] { group.Id, formation.Id }, quarry.GeologicalUnitIds);
        Assert.Equal("Ontario", quarry.ProvinceStateCode);
        Assert.Equal(GeologySourceType.Pbdb, Assert.Single(catalog.Sources).SourceType);
        Assert.Equal(0, second.AddedCount);
        // Both selected records cite reference 7, so a single reference is kept.
        Assert.Single(catalog.References);
        Assert.DoesNotContain(new GeologyCatalogValidator().Validate(catalog), issue => issue.Severity == GeologyValidationSeverity.Error);
    }

    [Fact]
    public void A_sites_region_or_gps_box_reaches_the_collections_and_occurrences_requests()
    {
        // A site with a country and a province should filter by country code and state name.
        var region = PbdbProfileQuery.FromSite(new SiteSetupDefinition
        {
            FormationName = "Horseshoe Canyon Formation",
            Location = new SiteLocationSetup { Country = "Canada", ProvinceState = "Alberta" }
        });
        // A site with only coordinates should filter by a box around the point.
        var gps = PbdbProfileQuery.FromSite(new SiteSetupDefinition
        {
            FormationName = "Horseshoe Canyon Formation",
            Location = new SiteLocationSetup { Latitude = 51.45, Longitude = -112.7 }
        });

        string regionCollections = region.ToGeologyQuery().BuildUri(PbdbGeologyImportService.DefaultServiceRoot).Query;
        string regionOccurrences = App.Dialogs.PbdbTaxonomyClient.BuildOccurrencesListUrl(region.ToProfileQuery().BuildCommand());
        string gpsCollections = gps.ToGeologyQuery().BuildUri(PbdbGeologyImportService.DefaultServiceRoot).Query;
        string gpsOccurrences = App.Dialogs.PbdbTaxonomyClient.BuildOccurrencesListUrl(gps.ToProfileQuery().BuildCommand());

        foreach (string request in new[] { regionCollections, regionOccurrences })
        {
            Assert.Contains("cc=CA", request);
            Assert.Contains("state=Alberta", request);
        }
        // The expected bounds lie about 0.2245 degrees of latitude on each side of 51.45 and about
        // 0.36 degrees of longitude on each side of -112.7.
        foreach (string request in new[] { gpsCollections, gpsOccurrences })
            foreach (string bound in new[] { "latmin=51.2254", "latmax=51.6745", "lngmin=-113.06", "lngmax=-112.33" })
                Assert.Contains(bound, request);
    }

    /// <summary>
    /// Builds one Canadian collection record; only the id, the name and whether paleocoordinates
    /// and a model are present vary between calls.
    /// </summary>
    private static PbdbCollectionRecord Collection(string id, string name, bool paleo) => new()
    {
        CollectionId = id,
        CollectionName = name,
        CountryCode = "CA",
        StateProvince = "Ontario",
        Latitude = 44.6m,
        Longitude = -78.3m,
        Paleolatitude = paleo ? -20.5m : null,
        Paleolongitude = paleo ? -75.1m : null,
        PaleogeographicModel = paleo ? "GPlates" : null,
        OlderBoundaryMa = 458.4m,
        YoungerBoundaryMa = 453m,
        EarlyInterval = "Sandbian",
        GeologicalGroup = "Trenton Group",
        Formation = "Verulam Formation",
        PrimaryLithology = "limestone",
        Environment = "shallow subtidal",
        ReferenceId = "7",
        ReferenceAuthors = "Brett",
        ReferenceYear = 1999,
        ReferenceTitle = "Trenton limestones"
    };
}
