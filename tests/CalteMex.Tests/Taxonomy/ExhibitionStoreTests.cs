/*
 * Saves an exhibition file to a unique temporary folder and loads it back, checking the nested
 * exhibition, section and specimen assignment. A second test checks that a missing file and null
 * or absent lists load as empty collections. Each test deletes its own folder in a finally block.
 */
using CalteMex.UI;

namespace CalteMex.Tests.Taxonomy;

public class ExhibitionStoreTests
{
    [Fact]
    public void ExhibitionIsSavedAndLoadedBack()
    {
        // The Exhibitions subfolder is never created by the test, so Save must create missing
        // folders itself.
        string folder = Path.Combine(Path.GetTempPath(), "p7-exh-" + Guid.NewGuid().ToString("N"));
        string path = Path.Combine(folder, "Exhibitions", "exhibitions.json");
        try
        {
            var data = new ExhibitionsFile();
            data.Exhibitions.Add(new ExhibitionDefinition
            {
                Name = "Jurassic Seas",
                Curator = "A. Curator",
                StartDate = new DateTime(2026, 3, 1),
                Status = "Planned",
                Sections =
                {
                    new ExhibitionSection
                    {
                        Title = "Ammonites",
                        UseExplicitSpecimens = true,
                        Specimens = { new ExhibitionSpecimenAssignment { RecordPath = "Fossils/A-1.json", DisplayCase = "Case 3", Installed = true } }
                    }
                }
            });

            ExhibitionsStore.Save(data, path);
            ExhibitionsFile loaded = ExhibitionsStore.Load(path);

            ExhibitionDefinition exhibition = Assert.Single(loaded.Exhibitions);
            Assert.Equal("Jurassic Seas", exhibition.Name);
            Assert.Equal(new DateTime(2026, 3, 1), exhibition.StartDate);
            // No end date was set, so it must come back as null rather than a default date.
            Assert.Null(exhibition.EndDate);
            ExhibitionSection section = Assert.Single(exhibition.Sections);
            Assert.True(section.UseExplicitSpecimens);
            ExhibitionSpecimenAssignment assignment = Assert.Single(section.Specimens);
            Assert.Equal("Fossils/A-1.json", assignment.RecordPath);
            Assert.Equal("Case 3", assignment.DisplayCase);
            Assert.True(assignment.Installed);
        }
        finally
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void MissingFileAndNullListsLoadAsEmpty()
    {
        string folder = Path.Combine(Path.GetTempPath(), "p7-exh-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            // A file that does not exist loads as an empty list rather than throwing.
            Assert.Empty(ExhibitionsStore.Load(Path.Combine(folder, "none.json")).Exhibitions);

            string path = Path.Combine(folder, "exhibitions.json");
            // The specimens list is an explicit null, and the excluded legacy paths are absent.
            File.WriteAllText(path, "{\"exhibitions\":[{\"name\":\"Old\",\"sections\":[{\"title\":\"A\",\"specimens\":null}]}]}");
            ExhibitionSection section = Assert.Single(Assert.Single(ExhibitionsStore.Load(path).Exhibitions).Sections);
            Assert.NotNull(section.Specimens);
            // Both a null list and an absent list must load as non-null collections.
            Assert.NotNull(section.ExcludedLegacyRecordPaths);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
