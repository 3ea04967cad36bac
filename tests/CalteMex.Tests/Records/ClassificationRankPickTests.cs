/*
 * Exercises the scientific classification window on record JC-1, whose taxonomy profile holds one
 * chain from Kingdom to Species. WriteRecord writes the profile and the record and makes the
 * collection's paths active; every test clears them again in finally. The tests pick ranks as a
 * user would, reload the record under a modal dialog, and load a taxon whose reference is null.
 * Results are read back from the saved JSON after the window's delayed save.
 */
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
        // No extra sections: the record starts with only its identity, so no rank is filled in.
        string path = WriteRecord(folder, "");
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
            // The combos are sorted by vertical position, which lines them up with the ranks
            // array.
            ComboBox[] combos = All(section).OfType<ComboBox>().OrderBy(combo => combo.Top).ToArray();
            for (int i = 0; i < ranks.Length; i++)
            {
                // Each rank must be open once its parent is picked.
                Assert.True(combos[i].Enabled, ranks[i] + " is locked");
                // As a user's pick in the list: the selection changes, then the pick is committed.
                combos[i].SelectedIndex = combos[i].FindStringExact(names[i]);
                // Setting SelectedIndex from code does not raise SelectionChangeCommitted, so the
                // protected raiser is invoked through reflection to mimic a user's pick.
                typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(combos[i], new object[] { EventArgs.Empty });
                Pump(TimeSpan.FromMilliseconds(200));
                // After rank i is picked, rank i + 2 must stay locked, so each pick opens only the
                // next rank. The bound skips the last two iterations.
                if (i + 2 < ranks.Length)
                    Assert.False(combos[i + 2].Enabled, ranks[i + 2] + " is open without a " + ranks[i + 1]);
            }
            Pump(TimeSpan.FromSeconds(3)); // the window saves two seconds after the last change

            string saved = File.ReadAllText(path);
            // Every picked name must appear in the saved file as a quoted JSON string.
            Assert.All(names, name => Assert.Contains("\"" + name + "\"", saved));
            form.Close();
        }
        finally
        {
            // Clears the paths WriteRecord made active, so later tests do not inherit them.
            CalteMex.Collections.CollectionDataPathProvider.Clear();
        }
    }

    /// <summary>
    /// As Record History's restore: the main window reloads the open record while its modal dialog
    /// is open (Mono disables the other windows then), and the next edit saves the record.
    /// </summary>
    [Fact]
    public void A_record_reloaded_under_a_modal_dialog_keeps_its_rank_certainties()
    {
        using var folder = new CollectionTestFolder();
        // The raw string starts with a comma because it is appended straight after the
        // record_identity object.
        string path = WriteRecord(folder, """
            , "taxonomy_and_identification": { "scientific_classification": { "kingdom": "Animalia", "kingdom_certainty": 100,
              "phylum": "Mollusca", "phylum_certainty": 100, "class": "Cephalopoda", "class_certainty": 100, "order": "Ammonitida",
              "order_certainty": 100, "family": "Hildoceratidae", "family_certainty": 90, "genus": "Hildoceras", "genus_certainty": 70,
              "species": "Hildoceras bifrons", "species_certainty": 50 } }
            """);
        try
        {
            using var form = new WinFormsMdiPrototype.ScientificClassificationViewForm(path);
            form.Show();
            form.LoadRecord(path);
            Pump(TimeSpan.FromSeconds(1.5));

            using var dialog = new Form();
            using var restore = new System.Windows.Forms.Timer { Interval = 100 };
            // The tick runs inside the dialog's modal loop. It stops the timer first so it fires
            // only once, reloads the record while the dialog is open, then closes the dialog.
            restore.Tick += (_, _) =>
            {
                restore.Stop();
                form.ReloadRecordFromDisk();
                Pump(TimeSpan.FromMilliseconds(500));
                dialog.Close();
            };
            restore.Start();
            dialog.ShowDialog();

            var section = All(form).OfType<WinFormsMdiPrototype.ScientificClassificationControl>().Single();
            // The certainty boxes are ordered top to bottom, like the ranks, and must keep the
            // values from the file after the reload.
            Assert.Equal(new[] { "100", "100", "100", "100", "90", "70", "50" },
                All(section).OfType<NumericUpDown>().OrderBy(box => box.Top).Select(box => box.Text));
            Label commonName = All(section).OfType<Label>().Single(label => label.Text == "Common name");
            // The Common name box is the visible text box within 10 pixels vertically of its
            // label. Typing into it is the edit that triggers the save.
            All(section).OfType<TextBox>().Single(box => box.Visible && Math.Abs(box.Top - commonName.Top) < 10).Text = "test";
            Pump(TimeSpan.FromSeconds(3)); // the window saves two seconds after the last change

            string saved = File.ReadAllText(path);
            Assert.Contains("\"common_name\": \"test\"", saved);
            // The saved file must still carry each rank's certainty, in the spaced "key": value
            // form the window writes.
            Assert.All(new[] { ("kingdom", 100), ("phylum", 100), ("class", 100), ("order", 100), ("family", 90), ("genus", 70), ("species", 50) },
                rank => Assert.Contains($"\"{rank.Item1}_certainty\": {rank.Item2}", saved));
            form.Close();
        }
        finally
        {
            CalteMex.Collections.CollectionDataPathProvider.Clear();
        }
    }

    [Fact]
    public void A_taxon_whose_reference_is_null_loads_with_no_references()
    {
        using var folder = new CollectionTestFolder();
        var paths = new CalteMex.Collections.CollectionPaths(folder.Combine("JC"));
        string profile = Path.Combine(paths.TaxonomyFolder, "Whitby Taxonomy.json");
        // An explicit null Reference must load without error.
        CollectionTestFolder.WriteFile(profile, """{ "Genera": [{ "Key": "G", "Name": "Hildoceras", "Reference": null }] }""");
        CalteMex.Collections.CollectionDataPathProvider.SetPaths(paths);
        try
        {
            CalteMex.Entities.TaxonItem genus = Assert.Single(CalteMex.Entities.TaxonomyJsonLoader.LoadRank(profile, "genus"));
            // A null reference gives an empty summary rather than null.
            Assert.Equal("", genus.ReferenceSummary);
        }
        finally
        {
            CalteMex.Collections.CollectionDataPathProvider.Clear();
        }
    }

    /// <summary>
    /// Writes the Whitby taxonomy and the record JC-1 (its identity, then the given sections) into
    /// the collection JC, whose paths become the active ones. Returns the record's path.
    /// </summary>
    private static string WriteRecord(CollectionTestFolder folder, string sections)
    {
        var paths = new CalteMex.Collections.CollectionPaths(folder.Combine("JC"));
        // Each rank's ParentKey names the key of the rank above, making one unbroken chain down to
        // the species.
        CollectionTestFolder.WriteFile(Path.Combine(paths.TaxonomyFolder, "Whitby Taxonomy.json"), """
            { "Kingdoms": [{ "Key": "K", "Name": "Animalia" }], "Phyla": [{ "Key": "P", "Name": "Mollusca", "ParentKey": "K" }],
              "Classes": [{ "Key": "C", "Name": "Cephalopoda", "ParentKey": "P" }], "Orders": [{ "Key": "O", "Name": "Ammonitida", "ParentKey": "C" }],
              "Families": [{ "Key": "F", "Name": "Hildoceratidae", "ParentKey": "O" }], "Genera": [{ "Key": "G", "Name": "Hildoceras", "ParentKey": "F" }],
              "Species": [{ "Key": "S", "Name": "Hildoceras bifrons", "ParentKey": "G" }] }
            """);
        string path = Path.Combine(paths.FossilsFolder, "JC-1.json");
        // taxonomy_profile names the profile by its file name without the .json extension.
        CollectionTestFolder.WriteFile(path, """{ "record_identity": { "inventory_number": "JC-1", "taxonomy_profile": "Whitby Taxonomy" } """ + sections + "}");
        // Makes these paths the active ones; callers clear them in their finally blocks.
        CalteMex.Collections.CollectionDataPathProvider.SetPaths(paths);
        return path;
    }
}
