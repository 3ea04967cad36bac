/*
 * Runs the PBDB taxonomy import and the lineage import against temporary profile files, with no
 * network. Each PBDB importer wraps a PbdbTaxonomyClient over an HttpClient whose handler answers
 * from the canned JSON below. BuildPreviewAsync turns the occurrence rows into preview rows, each
 * with a proposed action. ApplyImport then writes the chosen keys into the profile, and a fresh
 * TaxonomyStore reloads the file to check keys, parent links and validation. Every test makes its
 * own temp folder and deletes it in a finally block.
 */
using System.Net;
using System.Text;
using App.Dialogs;
using CalteMex.Geology.Import;
using CalteMex.UI;
using FreePreview;

namespace CalteMex.Tests.PbdbImport;

public class PbdbTaxonomyImportTests
{
    /// <summary>
    /// One occurrence that names phylum through genus and an accepted species. Its accepted_no
    /// matches the taxon_no in Attributions, which is how the species gets its author. The row has
    /// no kingdom, yet the preview expects a Kingdom row, so the importer supplies that rank
    /// itself.
    /// </summary>
    private const string Occurrences =
        "{\"records\":[{\"occurrence_no\":1,\"collection_no\":7,\"accepted_name\":\"Tyrannosaurus rex\",\"accepted_rank\":\"species\",\"accepted_no\":54833," +
        "\"identified_name\":\"Tyrannosaurus rex\",\"identified_rank\":\"species\"," +
        "\"phylum\":\"Chordata\",\"phylum_no\":33815,\"class\":\"Reptilia\",\"class_no\":36322,\"order\":\"Saurischia\",\"order_no\":38513," +
        "\"family\":\"Tyrannosauridae\",\"family_no\":38606,\"genus\":\"Tyrannosaurus\",\"genus_no\":38613}]}";

    /// <summary>
    /// Keyed by the same number as accepted_no, so this attribution string lands on the species as
    /// its Author.
    /// </summary>
    private const string Attributions = "{\"records\":[{\"taxon_no\":54833,\"taxon_attr\":\"Osborn 1905\"}]}";

    /// <summary>
    /// Shared by every test. The country code reaches the request URL as cc=US. A PoliticalRegion
    /// query without a country is rejected, as the second test shows.
    /// </summary>
    private static readonly PbdbImportOptions Query = new()
    {
        Mode = PbdbImportMode.PoliticalRegion,
        CountryCode = "US",
        CountryName = "United States",
        StateProvince = "Montana"
    };

    [Fact]
    public async Task PreviewFromPbdbRowsMergesSelectedSpeciesWithAncestorsIntoProfile()
    {
        string folder = NewFolder();
        try
        {
            string profile = Path.Combine(folder, "Dinosaurs.json");
            File.WriteAllText(profile, "{\"Genera\":[{\"Key\":\"G_TYR\",\"Name\":\"Tyrannosaurus\",\"Description\":\"curated\"}]}");
            var importer = new PbdbTaxonomyImporter(new PbdbTaxonomyClient(new HttpClient(new PbdbHandler(HttpStatusCode.OK))));

            PbdbImportResult2 preview = await importer.BuildPreviewAsync(Query, profile, null, CancellationToken.None);

            Assert.Equal(1, preview.OccurrenceCount);
            Assert.Contains("cc=US", preview.RequestUrl);
            // Seven rows, ordered from the root down: the canned kingdom-less row still yields a
            // full chain from Kingdom to Species.
            Assert.Equal(new[] { "Kingdom", "Phylum", "Class", "Order", "Family", "Genus", "Species" }, preview.Rows.Select(row => row.Taxon.Rank));
            // The profile already holds a genus with this name, so the preview reuses key G_TYR
            // instead of proposing a duplicate.
            Assert.Equal("Use existing [G_TYR]", preview.Rows.Single(row => row.Taxon.Rank == "Genus").ProposedAction);
            TaxonomyRow species = preview.Rows.Single(row => row.Taxon.Rank == "Species");
            Assert.Equal("Tyrannosaurus", species.ParentName);

            // Only the species key is selected, yet seven taxa end up stored, so applying a
            // species also brings in its missing ancestors.
            TaxonomyImportSummary summary = importer.ApplyImport(preview, new[] { species.Taxon.Key }, true);

            Assert.True(summary.Applied, summary.Summary + string.Join("\n", summary.ValidationWarnings));
            Assert.True(File.Exists(summary.ReportPath));
            var store = new TaxonomyStore();
            store.LoadFromPath(profile);
            // Kingdom, Phylum, Class, Order, Family, Genus and Species give 7. The genus is
            // counted once because the curated entry was reused.
            Assert.Equal(7, store.EnumerateAllTaxa().Count());
            TaxonRow genus = store.GetAll(TaxonomyLevel.Genus).Single();
            Assert.Equal("G_TYR", genus.Key);
            // The merge keeps the existing genus's fields and only links it into the new chain, as
            // the next assertion checks.
            Assert.Equal("curated", genus.Description);
            Assert.Equal(store.GetAll(TaxonomyLevel.Family).Single().Key, genus.ParentKey);
            TaxonRow rex = store.GetAll(TaxonomyLevel.Species).Single();
            Assert.Equal("G_TYR", rex.ParentKey);
            Assert.Equal("Osborn 1905", rex.Author);
            // The top of the imported chain is stored as a root with no parent.
            Assert.Null(store.GetAll(TaxonomyLevel.Kingdom).Single().ParentKey);
            Assert.Empty(store.Validate());

            // A second run finds every taxon already in the profile and adds nothing.
            PbdbImportResult2 again = await importer.BuildPreviewAsync(Query, profile, null, CancellationToken.None);
            // Re-running against the updated profile matches every row, which makes the import
            // idempotent for this data.
            Assert.All(again.Rows, row => Assert.StartsWith("Use existing", row.ProposedAction));
            importer.ApplyImport(again, again.Rows.Select(row => row.Taxon.Key).ToList(), false);
            store.LoadFromPath(profile);
            Assert.Equal(7, store.EnumerateAllTaxa().Count());
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task FailedRequestOrMalformedProfileChangesNothing()
    {
        string folder = NewFolder();
        try
        {
            string profile = Path.Combine(folder, "New.json");
            var failing = new PbdbTaxonomyImporter(new PbdbTaxonomyClient(new HttpClient(new PbdbHandler(HttpStatusCode.InternalServerError))));
            // The 500 answer surfaces as HttpRequestException before any profile is written.
            await Assert.ThrowsAsync<HttpRequestException>(() => failing.BuildPreviewAsync(Query, profile, null, CancellationToken.None));
            await Assert.ThrowsAsync<InvalidOperationException>(() => failing.BuildPreviewAsync(new PbdbImportOptions { Mode = PbdbImportMode.PoliticalRegion }, profile, null, CancellationToken.None));

            var importer = new PbdbTaxonomyImporter(new PbdbTaxonomyClient(new HttpClient(new PbdbHandler(HttpStatusCode.OK))));
            PbdbImportResult2 preview = await importer.BuildPreviewAsync(Query, profile, null, CancellationToken.None);
            // The profile is corrupted after the preview is built, so ApplyImport has to re-read
            // it from disk.
            File.WriteAllText(profile, "{ not json");

            // The failed apply must leave the bad text untouched and create no report or other
            // file beside it; the folder holds exactly the one profile.
            Assert.Throws<InvalidOperationException>(() => importer.ApplyImport(preview, preview.Rows.Select(row => row.Taxon.Key).ToList(), true));
            Assert.Equal("{ not json", File.ReadAllText(profile));
            Assert.Single(Directory.GetFiles(folder));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void LineagePreviewFromGivenRowsIsAppliedWithIntermediateRank()
    {
        string folder = NewFolder();
        try
        {
            string profile = Path.Combine(folder, "Marine.json");
            // Subphylum sits between Phylum and Class, so it is an intermediate rank, not one of
            // the core ranks.
            var lineage = new List<ClassificationNode>
            {
                new() { AphiaId = 2, ScientificName = "Animalia", Rank = "Kingdom" },
                new() { AphiaId = 51, ScientificName = "Mollusca", Rank = "Phylum" },
                new() { AphiaId = 1381349, ScientificName = "Conchifera", Rank = "Subphylum" },
                new() { AphiaId = 105, ScientificName = "Bivalvia", Rank = "Class" }
            };
            var service = new LineageImportService();
            ImportPlan plan = service.Preview(profile, new AphiaRecord { AphiaId = 105, ScientificName = "Bivalvia", Rank = "Class" },
                lineage, "https://example.invalid/classification/105", 105, "Bivalvia", "Linnaeus, 1758", false);

            // Kingdom, Phylum and Class are the core rows; Conchifera is not counted.
            Assert.Equal(3, plan.Rows.Count(row => row.IsCoreRank));
            ImportResult result = service.Apply(plan);

            // Three core taxa plus the one intermediate Subphylum.
            Assert.Equal(3, result.CreatedCoreTaxa);
            Assert.Equal(1, result.CreatedIntermediateTaxa);
            var store = new TaxonomyStore();
            store.LoadFromPath(profile);
            TaxonRow bivalvia = store.GetAll(TaxonomyLevel.Class).Single();
            // ParentKey skips the intermediate rank and points at the nearest core rank, while
            // LineageParentKey keeps the direct parent from the lineage.
            Assert.Equal("MOLLUSCA", bivalvia.ParentKey);
            Assert.Equal("CONCHIFERA", bivalvia.LineageParentKey);
            Assert.Equal("Linnaeus, 1758", bivalvia.Author);
            Assert.Empty(store.Validate());
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    private static string NewFolder()
    {
        // The "N" format gives 32 hex digits with no dashes, so each call gets a fresh, unique
        // folder name.
        string folder = Path.Combine(Path.GetTempPath(), "p9-pbdb-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Answers the PBDB occurrence and attribution requests from memory.</summary>
    private sealed class PbdbHandler(HttpStatusCode status) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Any non-OK status answers every request with a plain error body. With OK, the URL
            // path alone picks the reply: occurrence list requests get Occurrences and all others
            // get Attributions, so the order of requests does not matter.
            string body = status != HttpStatusCode.OK ? "server error"
                : request.RequestUri!.AbsolutePath.EndsWith("occs/list.json") ? Occurrences
                : Attributions;
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }
}
