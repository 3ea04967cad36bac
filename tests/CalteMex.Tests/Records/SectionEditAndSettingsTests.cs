/*
 * Drives single section controls hosted on a bare form and checks what reaches the record object
 * or its JSON file, then checks that application settings survive a save and a malformed file.
 * Record tests wire DataChanged to a save, mimicking the record windows, so each text change is
 * written to disk and read back through the loader. Private members are reached by reflection, so
 * renaming them breaks these tests. The culture test puts back the thread culture in a finally
 * block, so a failed assertion cannot leave later tests running under another culture.
 */
using CalteMex.Distribution;
using CalteMex.Entities;
using CalteMex.Tests.Collections;
using WinFormsMdiPrototype;

namespace CalteMex.Tests.Records;

[Collection("CalteMex data folder")]
public class SectionEditAndSettingsTests
{
    [Fact]
    public void An_edit_in_a_section_control_reaches_the_record_file_through_the_control_save_path()
    {
        using var folder = new CollectionTestFolder();
        string path = folder.Combine("Fossils", "AM-12.json");
        CollectionTestFolder.WriteFile(path, """
            {
              "record_identity": { "inventory_number": "AM-12" },
              "taphonomy_and_paleoecology": { "paleoecological_interpretation": { "Hypothesis": "Open shelf", "Note": "Kept" } }
            }
            """);
        // The record is loaded from the file first, so the control edits the same object that the
        // DataChanged handler later saves.
        MuseumSpecimenRecord record = MuseumJsonLoader.LoadFromFile(path);

        using var form = new Form();
        var control = new PaleoecologicalInterpretationControl(record);
        form.Controls.Add(control);
        form.Show();
        // The save handler is attached only after SetModel, so any change events raised while the
        // model is bound are not written to the file.
        control.SetModel(record);
        // The window saves the record whenever a section reports a change, as the record windows do.
        control.DataChanged += (_, _) => MuseumJsonLoader.SaveToFile(path, record);

        // The first box of the section is the one beside its "Hypothesis" label.
        control.Controls.OfType<TextBox>().First().Text = "Lagoon";

        // Reloading from disk proves the edit went through the save path, and the untouched Note
        // shows that saving one field keeps its siblings.
        PaleoecologicalInterpretation saved = MuseumJsonLoader.LoadFromFile(path).TaphonomyAndPaleoecology.PaleoecologicalInterpretation!;
        Assert.Equal("Lagoon", saved.Hypothesis);
        Assert.Equal("Kept", saved.Note);
    }

    [Fact]
    public void A_point_typed_as_decimal_mark_in_a_comma_culture_is_stored_as_that_decimal()
    {
        using var folder = new CollectionTestFolder();
        // The current culture is captured so the finally block can restore it.
        System.Globalization.CultureInfo culture = Thread.CurrentThread.CurrentCulture;
        Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            var record = new MuseumSpecimenRecord();
            using var form = new Form();
            var control = new MatrixDescription2Control(record);
            form.Controls.Add(control);
            form.Show();
            control.SetModel(record);
            // As the record windows do, the host takes each change at once.
            control.DataChanged += (_, _) => { };

            // The width box is a private field, so it is fetched by reflection under the name it
            // has in the control.
            var width = (TextBox)typeof(MatrixDescription2Control).GetField("val_MatrixWidth", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(control)!;
            width.Text = "2.5";

            // Under the German culture the comma is the decimal separator and the point groups
            // thousands, so a culture-bound parse would read "2.5" as 25. The assertion expects
            // 2.5, so the typed point must still be taken as the decimal mark.
            Assert.Equal(2.5, record.PhysicalDescription?.MatrixDescription2?.MatrixWidth);
        }
        finally
        {
            Thread.CurrentThread.CurrentCulture = culture;
        }
    }

    [Fact]
    public void An_acquisition_date_before_1753_opens_and_survives_an_edit_of_the_notes()
    {
        using var folder = new CollectionTestFolder();
        string path = folder.Combine("Fossils", "AM-13.json");
        CollectionTestFolder.WriteFile(path, """
            {
              "record_identity": { "inventory_number": "AM-13" },
              "administration_and_value": { "acquisition": { "date": "1700-05-01", "notes": "Cabinet" } }
            }
            """);
        MuseumSpecimenRecord record = MuseumJsonLoader.LoadFromFile(path);

        using var form = new Form();
        var control = new CalteMex.Controls.AdministratioControl(record);
        form.Controls.Add(control);
        form.Show();
        control.SetModel(record);
        control.DataChanged += (_, _) => MuseumJsonLoader.SaveToFile(path, record);

        // Single requires exactly one multiline box on the control, so a second multiline box
        // would make this lookup throw.
        control.Controls.OfType<TextBox>().Single(box => box.Multiline).Text = "Cabinet of curiosities";

        AdministrationDetails saved = MuseumJsonLoader.LoadFromFile(path).AdministrationAndValue.Acquisition!;
        Assert.Equal("Cabinet of curiosities", saved.Notes);
        // The stored date text must come back unchanged after a save that was triggered only by
        // the notes edit.
        Assert.Equal("1700-05-01", saved.Date);
    }

    [Fact]
    public void A_record_set_on_the_condition_panel_after_another_keeps_its_own_entries()
    {
        using var folder = new CollectionTestFolder();
        var first = new MuseumSpecimenRecord { ConservationAndStorage = new ConservationAndStorage { ConditionMonitoringList = { new() { Note = "Cracked" }, new() { Note = "Stable" } } } };
        var second = new MuseumSpecimenRecord { ConservationAndStorage = new ConservationAndStorage { ConditionMonitoringList = { new() { Note = "Glued" } } } };

        using var form = new Form();
        var control = new ConditionMonitoringControl(first);
        form.Controls.Add(control);
        form.Show();
        // The user steps to the second entry, then the window shows the next record.
        typeof(ConditionMonitoringControl).GetMethod("MoveNext", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(control, null);
        // The control still points at the second entry of the first record while it is given a
        // record with a single entry.
        control.SetModel(second);

        // The second record must keep exactly one entry, so the earlier position must not add a
        // blank entry to reach index one, and the shown text must be that record's own note.
        Assert.Single(second.ConservationAndStorage.ConditionMonitoringList);
        Assert.Contains(control.Controls.OfType<TextBox>(), box => box.Text == "Glued");
    }

    [Fact]
    public void A_record_set_on_the_stratigraphy_panel_after_another_keeps_its_own_locality()
    {
        using var folder = new CollectionTestFolder();
        MuseumSpecimenRecord Record(string locality) => new() { GeologyAndContext = new GeologyAndContext { Lithostratigraphy = new Lithostratigraphic { Locality = new DropdownValue2 { Label = locality } } } };
        MuseumSpecimenRecord first = Record("Charmouth"), second = Record("Lyme Regis");

        using var form = new Form();
        var control = new LithostratigraphicControl(first);
        form.Controls.Add(control);
        form.Show();
        control.SetModel(second);
        // A box's Visible reads true only once its form is shown, and Single needs exactly one
        // visible text box. Typing there raises a change after the second record is bound.
        control.Controls.OfType<TextBox>().Single(box => box.Visible).Text = "Blue Lias";

        // The locality of the second record must not be replaced by the first record's value
        // during that change.
        Assert.Equal("Lyme Regis", second.GeologyAndContext.Lithostratigraphy!.Locality!.Label);
    }

    [Fact]
    public void A_matrix_support_typed_over_a_stored_one_is_the_one_kept()
    {
        using var folder = new CollectionTestFolder();
        var record = new MuseumSpecimenRecord { ConservationAndStorage = new ConservationAndStorage { MatrixSupport = new MatrixSupport { Type = new DropdownValue2 { Label = "Field jacket" } } } };

        using var form = new Form();
        var control = new MatrixSupportControl(record);
        form.Controls.Add(control);
        form.Show();
        control.SetModel(record);
        // The user clears the first list's box and types another support.
        ComboBox type = control.Controls.OfType<ComboBox>().OrderBy(combo => combo.Top).First();
        // Clearing the selection first makes the following text a free entry rather than a pick
        // from the list.
        type.SelectedIndex = -1;
        type.Text = "Plaster jacket";

        // The typed text must replace the stored label rather than be overwritten by it.
        Assert.Equal("Plaster jacket", record.ConservationAndStorage.MatrixSupport!.Type!.Label);
    }

    [Fact]
    public void Settings_saved_are_read_back_with_missing_sections_restored()
    {
        using var folder = new CollectionTestFolder();
        AppSettings settings = AppSettingsStore.Reload();
        // 321 is only a marker value that shows the hidden settings section round-trips.
        settings.hiddenSettings.SectionHeight = 321;
        // Nulling the search list forces the reload to rebuild a section that is missing from the
        // saved file.
        settings.ExternalTaxonSearches = null!;

        AppSettingsStore.Save(settings, AppSettingsSaveOptions.PersistOnly);
        AppSettings reread = AppSettingsStore.Reload();

        Assert.True(File.Exists(CalteMexPaths.SettingsFilePath));
        Assert.Equal(321, reread.hiddenSettings.SectionHeight);
        // A non-empty search list after reload shows the missing section was restored rather than
        // left null.
        Assert.NotEmpty(reread.ExternalTaxonSearches.Searches);
    }

    [Fact]
    public void A_malformed_settings_file_reads_as_the_defaults()
    {
        using var folder = new CollectionTestFolder();
        // The file is cut off in the middle of an object, so it cannot be parsed as JSON.
        CollectionTestFolder.WriteFile(CalteMexPaths.SettingsFilePath, "{ \"hiddenSettings\": ");

        AppSettings settings = AppSettingsStore.Reload();

        // A fresh AppSettings supplies the expected default, so the test follows any change to
        // that default.
        Assert.Equal(new AppSettings().hiddenSettings.SectionHeight, settings.hiddenSettings.SectionHeight);
    }
}
