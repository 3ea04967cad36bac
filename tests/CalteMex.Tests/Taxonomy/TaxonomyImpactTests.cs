/*
 * Exercises the taxonomy impact flow. A profile file and records that name it are written to a
 * temporary collection, and a temporary copy of the profile is edited through TaxonomyStore.
 * BuildImpactPreview then compares the original with the copy against the records, and
 * ApplyPreview writes the chosen changes back. The copy must be saved before the preview is built,
 * and the preview must exist before apply. The first case covers a rename and a removal; the
 * second changes a record between preview and apply and expects apply to leave it alone.
 */
using CalteMex.Collections;
using CalteMex.UI;
using TaxonomyImpact;

namespace CalteMex.Tests.Taxonomy;

// Shares the process-wide collection paths and record cache with the other data-folder tests.
[Collection("CalteMex data folder")]
public class TaxonomyImpactTests
{
    /// <summary>
    /// A single lineage runs down to the order, which holds two families with one genus each; each
    /// row below kingdom links upward through ParentKey.
    /// </summary>
    private const string Profile =
        "{\"Kingdoms\":[{\"Key\":\"K1\",\"Name\":\"Animalia\"}]," +
        "\"Phyla\":[{\"Key\":\"P1\",\"Name\":\"Mollusca\",\"ParentKey\":\"K1\"}]," +
        "\"Classes\":[{\"Key\":\"C1\",\"Name\":\"Cephalopoda\",\"ParentKey\":\"P1\"}]," +
        "\"Orders\":[{\"Key\":\"O1\",\"Name\":\"Ammonitida\",\"ParentKey\":\"C1\"}]," +
        "\"Families\":[{\"Key\":\"F1\",\"Name\":\"Dactylioceratidae\",\"ParentKey\":\"O1\"},{\"Key\":\"F2\",\"Name\":\"Hildoceratidae\",\"ParentKey\":\"O1\"}]," +
        "\"Genera\":[{\"Key\":\"G1\",\"Name\":\"Dactylioceras\",\"ParentKey\":\"F1\"},{\"Key\":\"G2\",\"Name\":\"Hildoceras\",\"ParentKey\":\"F2\"}]}";

    [Fact]
    public void RenamedTaxonReachesRecordsAndRemovedTaxonNeedsReview()
    {
        string root = Path.Combine(Path.GetTempPath(), "p7-impact-" + Guid.NewGuid().ToString("N"));
        var paths = new CollectionPaths(root);
        Directory.CreateDirectory(paths.FossilsFolder);
        Directory.CreateDirectory(paths.TaxonomyFolder);
        string profile = Path.Combine(paths.TaxonomyFolder, "Marine.json");
        File.WriteAllText(profile, Profile);
        // Both records set taxonomy_profile to Marine, the name of the profile file written above;
        // the path of A-1 is kept so its rewritten file can be checked.
        string dactylioceras = WriteRecord(paths, "A-1", "Dactylioceratidae", "Dactylioceras");
        WriteRecord(paths, "A-2", "Hildoceratidae", "Hildoceras");
        string edited = TaxonomyImpactAnalyzer.CreateTempCopy(profile);
        try
        {
            // The family of A-1 is renamed under the same key; the genus of A-2 is deleted.
            var store = new TaxonomyStore();
            store.LoadFromPath(edited);
            store.GetAll(TaxonomyLevel.Family).Single(row => row.Key == "F1").Name = "Dactylioceratinae";
            store.GetAll(TaxonomyLevel.Genus).RemoveAll(row => row.Key == "G2");
            store.SaveToPath(edited);

            ImpactAnalysis scan = TaxonomyImpactAnalyzer.BuildImpactPreview(profile, edited, new ImpactOptions());

            // Both records are affected: A-1 through its renamed family and A-2 through its
            // removed genus.
            Assert.Equal(2, scan.AffectedCount);
            SpecimenChange renamed = scan.Items.Single(item => item.InventoryNumber == "A-1");
            // The rename keeps key F1, so the genus below it is carried over unchanged and the
            // change can be applied.
            Assert.True(renamed.CanApply);
            Assert.Equal("Dactylioceratinae", renamed.After.Family);
            Assert.Equal("Dactylioceras", renamed.After.Genus);
            SpecimenChange removed = scan.Items.Single(item => item.InventoryNumber == "A-2");
            // A removed genus has no replacement, so the item is flagged for review and cannot be
            // applied.
            Assert.False(removed.CanApply);
            Assert.Contains("was removed", removed.Status);

            ApplyResult applied = TaxonomyImpactAnalyzer.ApplyPreview(scan);

            Assert.Equal(1, applied.Updated);
            // Items needing review start unselected, so only A-1 was applied.
            Assert.Equal(1, applied.Selected);
            // The new family name now appears as a quoted JSON string in the record file.
            Assert.Contains("\"Dactylioceratinae\"", File.ReadAllText(dactylioceras));
        }
        finally
        {
            TaxonomyImpactAnalyzer.DeleteTempCopy(edited);
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void IdentifiedByEditedAfterThePreviewIsNotOverwritten()
    {
        string root = Path.Combine(Path.GetTempPath(), "p7-impact-" + Guid.NewGuid().ToString("N"));
        var paths = new CollectionPaths(root);
        Directory.CreateDirectory(paths.FossilsFolder);
        Directory.CreateDirectory(paths.TaxonomyFolder);
        string profile = Path.Combine(paths.TaxonomyFolder, "Marine.json");
        File.WriteAllText(profile, Profile);
        string record = WriteRecord(paths, "A-1", "Dactylioceratidae", "Dactylioceras");
        string edited = TaxonomyImpactAnalyzer.CreateTempCopy(profile);
        try
        {
            var store = new TaxonomyStore();
            store.LoadFromPath(edited);
            store.GetAll(TaxonomyLevel.Family).Single(row => row.Key == "F1").Name = "Dactylioceratinae";
            store.SaveToPath(edited);
            // The preview is taken before the record file changes, so it reflects the record as it
            // was at that moment.
            ImpactAnalysis scan = TaxonomyImpactAnalyzer.BuildImpactPreview(profile, edited, new ImpactOptions());

            // The curator names the identifier while the preview is open.
            File.WriteAllText(record, File.ReadAllText(record).Replace("\"genus\":", "\"identified_by\":\"M. Arkell\",\"genus\":"));
            // Apply updates nothing once the file has changed since the preview, so the added
            // identified_by value stays in place.
            ApplyResult applied = TaxonomyImpactAnalyzer.ApplyPreview(scan);

            Assert.Equal(0, applied.Updated);
            Assert.Contains("M. Arkell", File.ReadAllText(record));
        }
        finally
        {
            TaxonomyImpactAnalyzer.DeleteTempCopy(edited);
            Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// Writes a record whose classification gives every rank from kingdom to genus by name rather
    /// than by key; the six closing braces in the interpolated string become three, closing
    /// scientific_classification, taxonomy_and_identification and the root object.
    /// </summary>
    private static string WriteRecord(CollectionPaths paths, string inventory, string family, string genus)
    {
        string path = Path.Combine(paths.FossilsFolder, inventory + ".json");
        File.WriteAllText(path,
            $"{{\"record_identity\":{{\"inventory_number\":\"{inventory}\",\"taxonomy_profile\":\"Marine\"}}," +
            "\"taxonomy_and_identification\":{\"scientific_classification\":{\"kingdom\":\"Animalia\",\"phylum\":\"Mollusca\",\"class\":\"Cephalopoda\",\"order\":\"Ammonitida\"," +
            $"\"family\":\"{family}\",\"genus\":\"{genus}\"}}}}}}");
        return path;
    }
}
