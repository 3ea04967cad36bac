/*
 * Opens record windows and record dialogs on records written to a test folder, as the user would.
 * Saved preferences choose which panels a window builds. Pump lets the windows load, lay out and
 * run their two-second delayed save, and polling timers answer or close the modal dialogs a window
 * raises so a test never blocks on one. The tests share the "CalteMex data folder" xUnit
 * collection, so they never run in parallel with other classes in that collection that use the
 * same data folder.
 */
using CalteMex.Tests.Collections;
using WinFormsMdiPrototype;

using static CalteMex.Tests.WindowTestSupport;

namespace CalteMex.Tests.Records;

/// <summary>The record windows as the user works in them: their menus and dialogs.</summary>
[Collection("CalteMex data folder")]
public class RecordWindowTests
{
    [Fact]
    public void The_site_window_panels_menu_names_each_panel_by_its_title()
    {
        using var folder = new CollectionTestFolder();
        string path = folder.Combine("Sites", "Charmouth.json");
        CollectionTestFolder.WriteFile(path, """{ "record_identity": { "inventory_number": "Charmouth" } }""");
        // Without this, the panel tour could open on top of the new window.
        DismissPanelTour();

        using var form = new FossilSiteViewForm(path);
        using var answer = AnswerDialogs(form);
        form.Show();
        // Half a second of message handling lets the window build its panels and context menu
        // before the menu is read.
        Pump(TimeSpan.FromMilliseconds(500));

        var panels = form.ContextMenuStrip!.Items.OfType<ToolStripMenuItem>().Single(item => item.Text == "Panels");
        string[] names = panels.DropDownItems.OfType<ToolStripMenuItem>().Select(item => item.Text).ToArray();
        Assert.Contains("Record Identity", names);
        // No entry may contain a semicolon, so each menu item holds a single panel title.
        Assert.DoesNotContain(names, name => name.Contains(';'));
    }

    [Fact]
    public void An_edit_not_yet_saved_survives_a_panel_turned_on_in_the_site_window()
    {
        using var folder = new CollectionTestFolder();
        string path = folder.Combine("Sites", "Charmouth.json");
        CollectionTestFolder.WriteFile(path, """{ "record_identity": { "inventory_number": "Charmouth" }, "administration_and_value": { "catalogue_metadata": {} } }""");
        // The Lithostratigraphic panel is switched on before the window opens, so the window
        // builds it and the text box below exists.
        var prefs = new CalteMex.UI.UserPreferences();
        prefs.EnabledSectionKeys.Add("Lithostratigraphic");
        CalteMex.UI.PreferencesStore.Save(prefs);
        DismissPanelTour();

        using var form = new FossilSiteViewForm(path);
        using var answer = AnswerDialogs(form);
        form.Show();
        Pump(TimeSpan.FromMilliseconds(500));
        LithostratigraphicControl section = All(form).OfType<LithostratigraphicControl>().Single();
        // The edit lands in the only visible text box, which starts the delayed save without
        // saving at once.
        section.Controls.OfType<TextBox>().Single(box => box.Visible).Text = "Blue Lias";
        // Within the two seconds before the save, the user turns on another panel in the preferences.
        prefs.EnabledSectionKeys.Add("SiteVisit");
        CalteMex.UI.PreferencesStore.Save(prefs);
        // Rebuilding the sections while the edit is still unsaved is the case under test: the
        // typed text must outlive the rebuilt panels.
        form.ReloadSectionsFromPreferences();
        Pump(TimeSpan.FromSeconds(3)); // the window saves two seconds after the last change

        // The quoted value must be in the saved JSON, not just on screen.
        Assert.Contains("\"Blue Lias\"", File.ReadAllText(path));
        form.Close();
    }

    [Fact]
    public void A_rank_added_in_the_additional_ranks_dialog_is_saved_to_the_specimen_file()
    {
        using var folder = new CollectionTestFolder();
        string path = folder.Combine("Fossils", "JC-1.json");
        CollectionTestFolder.WriteFile(path, """{ "record_identity": { "inventory_number": "JC-1" }, "taxonomy_and_identification": { "scientific_classification": { "genus": "Dactylioceras" } } }""");

        using var form = new ScientificClassificationViewForm(path);
        form.Show();
        // The user presses Add..., enters a superfamily, then OK in both dialogs.
        bool added = false;
        using var answer = new System.Windows.Forms.Timer { Interval = 100 };
        answer.Tick += (_, _) =>
        {
            // The list is copied first because closing or opening dialogs changes
            // Application.OpenForms during the loop.
            foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
            {
                if (dialog is TaxonomicLineageEditorForm lineage && !added)
                {
                    added = true;
                    // BeginInvoke queues the click until after the tick returns; clicking inline
                    // would open a modal dialog inside the handler, and the timer would not tick
                    // again while the handler waits in it.
                    lineage.BeginInvoke(new Action(() => Button(lineage, "Add...").PerformClick()));
                }
                else if (dialog is TaxonomicLineageEditorForm done)
                {
                    done.BeginInvoke(new Action(() => Button(done, "OK").PerformClick()));
                }
                else if (dialog.Text == "Add taxonomic assignment")
                {
                    // The boxes come in the depth-first order of All; the second and third are
                    // filled with the rank and the taxon name.
                    ComboBox[] combos = All(dialog).OfType<ComboBox>().ToArray();
                    combos[1].Text = "Superfamily";
                    combos[2].Text = "Eoderoceratoidea";
                    dialog.BeginInvoke(new Action(() => Button(dialog, "OK").PerformClick()));
                }
            }
        };
        answer.Start();

        Pump(TimeSpan.FromSeconds(3)); // the record's new unique id is written first
        // This click opens the lineage editor modally; the timer, already running, drives the
        // editor and the assignment dialog from inside that modal loop.
        Button(form, "View or edit...").PerformClick();
        Pump(TimeSpan.FromSeconds(3)); // the window saves two seconds after the last change

        Assert.Contains("\"Eoderoceratoidea\"", File.ReadAllText(path));
        form.Close();
    }

    [Fact]
    public void The_taxonomy_and_locality_dropdowns_stay_locked_in_a_read_only_collection()
    {
        using var folder = new CollectionTestFolder();
        string path = folder.Combine("Fossils", "JC-1.json");
        CollectionTestFolder.WriteFile(path, """
            {
              "record_identity": { "inventory_number": "JC-1" },
              "taxonomy_and_identification": { "scientific_classification": { "kingdom": "Animalia", "species": "commune" } },
              "geology_and_context": { "lithostratigraphy": { "locality": { "Label": "Charmouth" } } }
            }
            """);
        // Both panels are switched on so that their dropdowns are built and can be checked.
        var prefs = new CalteMex.UI.UserPreferences();
        prefs.EnabledSectionKeys.UnionWith(new[] { "ScientificClassification", "Lithostratigraphic" });
        CalteMex.UI.PreferencesStore.Save(prefs);

        // As the main window opens a record of a read-only collection.
        using var form = new ScientificClassificationViewForm(path);
        // Read-only mode is set before Show and LoadRecord, so the panels are created and filled
        // while the collection is already read-only.
        form.SetCollectionReadOnly(true);
        form.Show();
        form.LoadRecord(path);
        Pump(TimeSpan.FromSeconds(1.5));

        // Every dropdown that is shown must be disabled; a single visible, enabled one fails the
        // test.
        Assert.Empty(All(form).OfType<ComboBox>().Where(combo => combo.Visible && combo.Enabled));
        form.Close();
    }

    [Fact]
    public void A_site_shows_its_taxonomy_profile_named_as_the_collection_setup_stores_it()
    {
        using var folder = new CollectionTestFolder();
        // Collection paths are rooted at a "JC" folder inside the test folder, and the taxonomy
        // and sites folders are derived from that root.
        var paths = new CalteMex.Collections.CollectionPaths(folder.Combine("JC"));
        CollectionTestFolder.WriteFile(Path.Combine(paths.TaxonomyFolder, "Charmouth Taxonomy.json"), """{ "Kingdoms": [] }""");
        string path = Path.Combine(paths.SitesFolder, "Charmouth.json");
        // The record names its profile without the .json extension, whereas the file on disk has
        // one.
        CollectionTestFolder.WriteFile(path, """{ "record_identity": { "inventory_number": "Charmouth", "taxonomy_profile": "Charmouth Taxonomy" } }""");
        // Set globally so that the site window finds the taxonomy folder of this collection; the
        // finally block clears it again.
        CalteMex.Collections.CollectionDataPathProvider.SetPaths(paths);
        DismissPanelTour();
        try
        {
            using var form = new FossilSiteViewForm(path);
            using var answer = AnswerDialogs(form);
            form.Show();
            Pump(TimeSpan.FromMilliseconds(500));

            // The profile dropdown shows the file name, extension included.
            Assert.Contains(All(form).OfType<ComboBox>(), combo => combo.Text == "Charmouth Taxonomy.json");
        }
        finally
        {
            CalteMex.Collections.CollectionDataPathProvider.Clear();
        }
    }

    [Fact]
    public void The_image_panel_shows_its_browse_clear_and_default_controls()
    {
        using var folder = new CollectionTestFolder();
        string path = folder.Combine("Fossils", "JC-1.json");
        CollectionTestFolder.WriteFile(path, """{ "record_identity": { "inventory_number": "JC-1" } }""");
        var prefs = new CalteMex.UI.UserPreferences();
        prefs.EnabledSectionKeys.Add("ImageSelection");
        CalteMex.UI.PreferencesStore.Save(prefs);
        DismissPanelTour();

        using var form = new ScientificClassificationViewForm(path);
        using var answer = AnswerDialogs(form);
        form.Show();
        form.LoadRecord(path);
        Pump(TimeSpan.FromSeconds(1));

        ImageSelectionControl panel = All(form).OfType<ImageSelectionControl>().Single();
        // Each of the three named child controls must lie wholly inside the panel's client area;
        // the message reports both rectangles when one does not.
        foreach (string name in new[] { "btnBrowseImage", "btnClearImage", "chkDefaultImage" })
            Assert.True(panel.ClientRectangle.Contains(panel.Controls[name]!.Bounds), $"{name} {panel.Controls[name]!.Bounds} outside {panel.ClientRectangle}");
        form.Close();
    }

    [Fact]
    public void An_assignment_whose_rank_is_switched_off_keeps_that_rank_when_edited()
    {
        // Superfamily is switched off in the rank list that the dialog is given, while Tribe stays
        // on.
        var ranks = new[]
        {
            new CalteMex.Entities.TaxonomicRankDefinition { Key = "tribe", Label = "Tribe", SortOrder = 10 },
            new CalteMex.Entities.TaxonomicRankDefinition { Key = "superfamily", Label = "Superfamily", SortOrder = 5, IsEnabled = false }
        };
        var stored = new CalteMex.Entities.TaxonomicAssignment { RankKey = "superfamily", RankLabel = "Superfamily", TaxonName = "Eoderoceratoidea" };
        using var dialog = new App.Dialogs.TaxonomicAssignmentDialog(stored, ranks, Array.Empty<CalteMex.Entities.TaxonItem>(), Array.Empty<string>());
        using var answer = AnswerDialogs(dialog);
        dialog.Show();

        // Confirming without changes must keep the stored rank even though the list no longer
        // offers it.
        Button(dialog, "OK").PerformClick();

        // A null Assignment also fails here, since null differs from "superfamily".
        Assert.Equal("superfamily", dialog.Assignment?.RankKey);
    }

    [Fact]
    public void An_identification_with_an_approximate_date_shows_that_date_when_compared()
    {
        // The earlier identification carries an approximate date, the later one an exact date and
        // the current flag.
        var approximate = new CalteMex.Entities.IdentificationHistoryEntry { Identification = "Dactylioceras", IdentificationDate = new DateTime(1998, 6, 1), IdentificationDateIsApproximate = true };
        var current = new CalteMex.Entities.IdentificationHistoryEntry { Identification = "Dactylioceras commune", IdentificationDate = new DateTime(2020, 3, 4), IsCurrent = true };

        using var compare = new App.Dialogs.CompareIdentificationsForm(approximate, current);
        compare.Show();

        DataGridView grid = All(compare).OfType<DataGridView>().Single();
        // The tilde before the yyyy-MM-dd date marks it as approximate, both in the column header
        // and in the Date row.
        Assert.Equal("~1998-06-01", grid.Columns[1].HeaderText);
        Assert.Equal("~1998-06-01", grid.Rows.Cast<DataGridViewRow>().Single(row => (string)row.Cells[0].Value == "Date").Cells[1].Value);
    }

    /// <summary>
    /// First throws if no button under the parent has that text, so a missing button fails the test
    /// at once.
    /// </summary>
    private static Button Button(Control parent, string text) => All(parent).OfType<Button>().First(button => button.Text == text);

    /// <summary>Closes any modal box the window opens, so a test never waits on one.</summary>
    internal static System.Windows.Forms.Timer AnswerDialogs(Form owner)
    {
        // Polls every 100 ms, so a modal box stays open for at most about that long.
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            // The owner is left out so that the window under test stays open; the list is copied
            // because Close changes Application.OpenForms.
            foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != owner && f.Modal).ToList())
                dialog.Close();
        };
        timer.Start();
        // Returned to the caller, whose using disposes the timer and so ends the polling when the
        // test finishes.
        return timer;
    }
}
