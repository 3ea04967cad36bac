/*
 * Imports a classification lineage into a taxonomy profile file and reloads the profile through
 * TaxonomyStore to check the result. Preview builds a plan from the profile, the search result and
 * the lineage, and Apply writes it back to the file. The tests cover reusing existing taxa, adding
 * an intermediate rank, repeating an import, and leaving a same-named taxon with another
 * identifier alone.
 */
using CalteMex.UI;
using FreePreview;

namespace CalteMex.Tests.Taxonomy;

// Shares the process-wide collection paths and record cache with the other data-folder tests.
[Collection("CalteMex data folder")]
public class LineageImportTests
{
    [Fact]
    public void LineageIsImportedIntoProfileReusingExistingTaxa()
    {
        string folder = Path.Combine(Path.GetTempPath(), "p7-lin-" + Guid.NewGuid().ToString("N"));
        string profile = Path.Combine(folder, "Taxonomy", "Marine.json");
        Directory.CreateDirectory(Path.GetDirectoryName(profile)!);
        try
        {
            // The profile starts with only an Animalia kingdom that has no identifier, so the
            // import must match it by name.
            File.WriteAllText(profile, "{\"Kingdoms\":[{\"Key\":\"ANIMALIA\",\"Name\":\"Animalia\"}]}");
            var lineage = new[]
            {
                new ClassificationNode { AphiaId = 2, ScientificName = "Animalia", Rank = "Kingdom" },
                new ClassificationNode { AphiaId = 51, ScientificName = "Mollusca", Rank = "Phylum" },
                new ClassificationNode { AphiaId = 11707, ScientificName = "Cephalopoda", Rank = "Class" },
                new ClassificationNode { AphiaId = 99001, ScientificName = "Neoammonoidea", Rank = "Parvclass" },
                new ClassificationNode { AphiaId = 99002, ScientificName = "Ammonitida", Rank = "Order" }
            };
            var searchResult = new AphiaRecord { AphiaId = 99002, ScientificName = "Ammonitida", Rank = "Order", Status = "accepted" };
            var service = new LineageImportService();

            ImportPlan plan = service.Preview(profile, searchResult, lineage, "https://example.org/classification/99002", 99002, "Ammonitida", "Zittel, 1884", false);
            // The first plan row is the kingdom, and it must propose reusing the existing key.
            Assert.Equal("Use existing [ANIMALIA]", plan.Rows[0].ProposedAction);

            ImportResult result = service.Apply(plan);

            // Of the five lineage nodes, Animalia is matched; Mollusca, Cephalopoda and Ammonitida
            // are created as core taxa; Neoammonoidea is created as an intermediate taxon; and its
            // Parvclass rank adds one rank definition.
            Assert.Equal(1, result.MatchedExistingTaxa);
            Assert.Equal(3, result.CreatedCoreTaxa);
            Assert.Equal(1, result.CreatedIntermediateTaxa);
            Assert.Equal(1, result.RankDefinitionsAdded);

            var store = new TaxonomyStore();
            store.LoadFromPath(profile);
            store.RebuildAllIndexes();
            Assert.Empty(store.Validate());
            TaxonRow order = Assert.Single(store.GetAll(TaxonomyLevel.Order));
            // Only the parvclass row carries that rank key, so Single picks the intermediate
            // taxon.
            TaxonRow intermediate = Assert.Single(store.EnumerateAllTaxa(), row => row.RankKey == "parvclass");
            // A core rank hangs under the nearest core rank; its lineage parent is the row just above it.
            Assert.Equal(store.GetAll(TaxonomyLevel.Class)[0].Key, order.ParentKey);
            Assert.Equal(intermediate.Key, order.LineageParentKey);
            Assert.Equal("Zittel, 1884", order.Author);

            // A second import of the same lineage adds nothing.
            ImportResult again = service.Apply(service.Preview(profile, searchResult, lineage, "https://example.org/classification/99002", 99002, "Ammonitida", "Zittel, 1884", false));
            // On the second import all five nodes match existing rows, so nothing new is created.
            Assert.Equal(5, again.MatchedExistingTaxa);
            Assert.Equal(0, again.CreatedCoreTaxa + again.CreatedIntermediateTaxa);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void A_homonym_already_tagged_with_another_AphiaId_is_not_taken_over()
    {
        string folder = Path.Combine(Path.GetTempPath(), "p7-lin-" + Guid.NewGuid().ToString("N"));
        string profile = Path.Combine(folder, "Taxonomy", "Marine.json");
        Directory.CreateDirectory(Path.GetDirectoryName(profile)!);
        try
        {
            // The profile holds a Nautilus genus tagged with identifier 111, while the kingdom
            // carries the same identifier as the lineage's Animalia.
            File.WriteAllText(profile, "{\"Kingdoms\":[{\"Key\":\"ANIMALIA\",\"Name\":\"Animalia\",\"WoRmsAphiaId\":2}],"
                + "\"Genera\":[{\"Key\":\"NAUTILUS\",\"Name\":\"Nautilus\",\"ParentKey\":\"ANIMALIA\",\"WoRmsAphiaId\":111}]}");
            var lineage = new[]
            {
                new ClassificationNode { AphiaId = 2, ScientificName = "Animalia", Rank = "Kingdom" },
                new ClassificationNode { AphiaId = 222, ScientificName = "Nautilus", Rank = "Genus" }
            };
            var searchResult = new AphiaRecord { AphiaId = 222, ScientificName = "Nautilus", Rank = "Genus", Status = "accepted" };
            var service = new LineageImportService();

            // The imported Nautilus has identifier 222, so it must not reuse the existing row with
            // the same name.
            service.Apply(service.Preview(profile, searchResult, lineage, "https://example.org/classification/222", 222, "Nautilus", null, false));

            var store = new TaxonomyStore();
            store.LoadFromPath(profile);
            // Two genera must remain, one per identifier. The ids are read from the extra JSON
            // fields and sorted so their order in the file does not matter.
            Assert.Equal(new[] { "111", "222" }, store.GetAll(TaxonomyLevel.Genus).Select(row => row.ExtraJsonFields!["WoRmsAphiaId"].ToString()).OrderBy(id => id));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
