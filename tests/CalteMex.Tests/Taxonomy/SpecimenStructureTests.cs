/*
 * Builds a small collection on disk and runs the structure audit over it. The collection holds one
 * main specimen, one sub-specimen linked to it and one sub-specimen whose parent is absent. The
 * process-wide data path is pointed at the temporary folder only after the files exist, and it is
 * cleared in finally so later tests do not read this folder.
 */
using CalteMex.Collections;
using CalteMex.SpecimenStructures;

namespace CalteMex.Tests.Taxonomy;

// Shares the process-wide collection paths and record cache with the other data-folder tests.
[Collection("CalteMex data folder")]
public class SpecimenStructureTests
{
    /// <summary>
    /// Fixed GUIDs let the child name its parent by unique_id; the orphan instead gets a fresh GUID
    /// that no record holds.
    /// </summary>
    private static readonly Guid MainId = new("11111111-1111-1111-1111-111111111111");
    private static readonly Guid ChildId = new("22222222-2222-2222-2222-222222222222");
    private static readonly Guid OrphanId = new("33333333-3333-3333-3333-333333333333");

    [Fact]
    public void AuditReportsBrokenParentLinkAndCountsHierarchy()
    {
        string folder = Path.Combine(Path.GetTempPath(), "p7-struct-" + Guid.NewGuid().ToString("N"));
        var paths = new CollectionPaths(folder);
        Directory.CreateDirectory(paths.FossilsFolder);
        try
        {
            Write(paths, "M-1", MainId, null, "MainSpecimen");
            Write(paths, "M-1a", ChildId, MainId, "SubSpecimen");
            // Its main specimen is not in the collection.
            Write(paths, "X-9", OrphanId, Guid.NewGuid(), "SubSpecimen");
            CollectionDataPathProvider.SetPaths(paths);

            SpecimenStructureAuditResult audit = SpecimenStructureService.Audit(forceRefresh: true);

            // Three records split into 1 main and 2 sub, with the orphan still counted as a
            // sub-specimen; the valid child link raises no issue, leaving only the missing parent.
            Assert.Equal(3, audit.RecordCount);
            Assert.Equal(1, audit.MainSpecimenCount);
            Assert.Equal(2, audit.SubSpecimenCount);
            SpecimenStructureIssue issue = Assert.Single(audit.Issues);
            Assert.Equal(SpecimenStructureIssueKind.MissingParent, issue.Kind);
            Assert.Equal(SpecimenStructureIssueSeverity.Error, issue.Severity);
            // The issue identifies the record by its inventory number rather than by its file
            // name.
            Assert.Equal("X-9", issue.InventoryOrFile);
            Assert.True(issue.CanAutoRepair);
            Assert.False(audit.IsHealthy);
        }
        finally
        {
            CollectionDataPathProvider.Clear();
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// Writes a record file named after the inventory number; parent_specimen_unique_id is written
    /// only when a parent is given, and the GUID interpolates in its default hyphenated form.
    /// </summary>
    private static void Write(CollectionPaths paths, string inventory, Guid id, Guid? parent, string role)
    {
        string structure = parent.HasValue
            ? $"\"specimen_structure\":{{\"role\":\"{role}\",\"parent_specimen_unique_id\":\"{parent}\"}}"
            : $"\"specimen_structure\":{{\"role\":\"{role}\"}}";
        File.WriteAllText(Path.Combine(paths.FossilsFolder, inventory + ".json"),
            $"{{\"record_identity\":{{\"inventory_number\":\"{inventory}\",\"unique_id\":\"{id}\"}},{structure}}}");
    }
}
