/*
 * Opens a specimen record whose image list has a default picture in the first slot and empty
 * entries in the other three, enables the image section through saved user preferences, and shows
 * the record window with its dialogs answered. Clicking the second slot must leave the file box
 * empty, so an empty slot must not show the default slot's file name.
 */
using CalteMex.Tests.Collections;
using WinFormsMdiPrototype;

using static CalteMex.Tests.WindowTestSupport;

namespace CalteMex.Tests.Records;

/// <summary>The image panel of a specimen record with its four slots.</summary>
[Collection("CalteMex data folder")]
public class ImageSlotTests
{
    [Fact]
    public void Clicking_an_empty_image_slot_shows_that_slot()
    {
        using var folder = new CollectionTestFolder();
        string path = folder.Combine("Fossils", "DL-010.json");
        CollectionTestFolder.WriteFile(path, """{ "record_identity": { "inventory_number": "DL-010" }, "source_and_assets": { "images": [ { "extracted_file": "red.png", "is_default": true }, null, null, null ] } }""");
        var prefs = new CalteMex.UI.UserPreferences();
        prefs.EnabledSectionKeys.Add("ImageSelection");
        CalteMex.UI.PreferencesStore.Save(prefs);
        DismissPanelTour();

        using var form = new ScientificClassificationViewForm(path);
        using var answer = RecordWindowTests.AnswerDialogs(form);
        form.Show();
        form.LoadRecord(path);
        // Pumping messages for a second lets the window finish loading the record before the panel
        // is looked up.
        Pump(TimeSpan.FromSeconds(1));

        ImageSelectionControl panel = All(form).OfType<ImageSelectionControl>().Single();
        ((Button)panel.Controls["btnImageSlot2"]!).PerformClick();

        Assert.Equal(string.Empty, panel.Controls["txtImageFile"]!.Text);
        form.Close();
    }
}
