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
        MuseumSpecimenRecord record = MuseumJsonLoader.LoadFromFile(path);

        using var form = new Form();
        var control = new PaleoecologicalInterpretationControl(record);
        form.Controls.Add(control);
        form.Show();
        control.SetModel(record);
        // The window saves the record whenever a section reports a change, as the record windows do.
        control.DataChanged += (_, _) => MuseumJsonLoader.SaveToFile(path, record);

        // The first box of the section is the one beside its "Hypothesis" label.
        control.Controls.OfType<TextBox>().First().Text = "Lagoon";

        PaleoecologicalInterpretation saved = MuseumJsonLoader.LoadFromFile(path).TaphonomyAndPaleoecology.PaleoecologicalInterpretation!;
        Assert.Equal("Lagoon", saved.Hypothesis);
        Assert.Equal("Kept", saved.Note);
    }

    [Fact]
    public void Settings_saved_are_read_back_with_missing_sections_restored()
    {
        using var folder = new CollectionTestFolder();
        AppSettings settings = AppSettingsStore.Reload();
        settings.hiddenSettings.SectionHeight = 321;
        settings.ExternalTaxonSearches = null!;

        AppSettingsStore.Save(settings, AppSettingsSaveOptions.PersistOnly);
        AppSettings reread = AppSettingsStore.Reload();

        Assert.True(File.Exists(CalteMexPaths.SettingsFilePath));
        Assert.Equal(321, reread.hiddenSettings.SectionHeight);
        Assert.NotEmpty(reread.ExternalTaxonSearches.Searches);
    }

    [Fact]
    public void A_malformed_settings_file_reads_as_the_defaults()
    {
        using var folder = new CollectionTestFolder();
        CollectionTestFolder.WriteFile(CalteMexPaths.SettingsFilePath, "{ \"hiddenSettings\": ");

        AppSettings settings = AppSettingsStore.Reload();

        Assert.Equal(new AppSettings().hiddenSettings.SectionHeight, settings.hiddenSettings.SectionHeight);
    }
}
