using System.Reflection;
using CalteMex.Tests.Collections;

using static CalteMex.Tests.WindowTestSupport;

namespace CalteMex.Tests.Records;

/// <summary>The taxonomy dropdowns of a new specimen, picked one rank after another by hand.</summary>
[Collection("CalteMex data folder")]
public class ClassificationRankPickTests
{
    [Fact]
    public void Each_rank_picked_by_hand_opens_the_next_and_all_are_saved()
    {
        using var folder = new CollectionTestFolder();
        var paths = new CalteMex.Collections.CollectionPaths(folder.Combine("JC"));
        CollectionTestFolder.WriteFile(Path.Combine(paths.TaxonomyFolder, "Whitby Taxonomy.json"), """
            { "Kingdoms": [{ "Key": "K", "Name": "Animalia" }], "Phyla": [{ "Key": "P", "Name": "Mollusca", "ParentKey": "K" }],
              "Classes": [{ "Key": "C", "Name": "Cephalopoda", "ParentKey": "P" }], "Orders": [{ "Key": "O", "Name": "Ammonitida", "ParentKey": "C" }],
              "Families": [{ "Key": "F", "Name": "Hildoceratidae", "ParentKey": "O" }], "Genera": [{ "Key": "G", "Name": "Hildoceras", "ParentKey": "F" }],
              "Species": [{ "Key": "S", "Name": "Hildoceras bifrons", "ParentKey": "G" }] }
            """);
        string path = Path.Combine(paths.FossilsFolder, "JC-1.json");
        CollectionTestFolder.WriteFile(path, """{ "record_identity": { "inventory_number": "JC-1", "taxonomy_profile": "Whitby Taxonomy" } }""");
        CalteMex.Collections.CollectionDataPathProvider.SetPaths(paths);
        try
        {
            using var form = new WinFormsMdiPrototype.ScientificClassificationViewForm(path);
            using var answer = RecordWindowTests.AnswerDialogs(form);
            form.Show();
            form.LoadRecord(path);
            Pump(TimeSpan.FromSeconds(1.5));

            string[] ranks = { "Kingdom", "Phylum", "Class", "Order", "Family", "Genus", "Species" };
            string[] names = { "Animalia", "Mollusca", "Cephalopoda", "Ammonitida", "Hildoceratidae", "Hildoceras", "Hildoceras bifrons" };
            var section = All(form).OfType<WinFormsMdiPrototype.ScientificClassificationControl>().Single();
            ComboBox[] combos = All(section).OfType<ComboBox>().OrderBy(combo => combo.Top).ToArray();
            for (int i = 0; i < ranks.Length; i++)
            {
                Assert.True(combos[i].Enabled, ranks[i] + " is locked");
                // As a user's pick in the list: the selection changes, then the pick is committed.
                combos[i].SelectedIndex = combos[i].FindStringExact(names[i]);
                typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(combos[i], new object[] { EventArgs.Empty });
                Pump(TimeSpan.FromMilliseconds(200));
                if (i + 2 < ranks.Length)
                    Assert.False(combos[i + 2].Enabled, ranks[i + 2] + " is open without a " + ranks[i + 1]);
            }
            Pump(TimeSpan.FromSeconds(3)); // the window saves two seconds after the last change

            string saved = File.ReadAllText(path);
            Assert.All(names, name => Assert.Contains("\"" + name + "\"", saved));
            form.Close();
        }
        finally
        {
            CalteMex.Collections.CollectionDataPathProvider.Clear();
        }
    }
}
