/*
 * Drives the real main window through File > Export / Share > Create Specimen Images Catalogue.
 * The test registers a collection as the active one in the collection store, writes two specimens
 * that each have a PNG image, shows MainForm and selects every index entry. It then clicks the
 * menu item. While the command runs, a 100 ms timer answers each modal dialog that appears. Last,
 * it checks that exactly one PNG page was written and that Open Folder was pressed without raising
 * anything.
 */
using System.Drawing;
using System.Drawing.Imaging;
using CalteMex.Collections;
using CalteMex.Distribution;
using CalteMex.Storage;
using CalteMex.Tests.Collections;

using static CalteMex.Tests.WindowTestSupport;

namespace CalteMex.Tests.Quality;

/// <summary>File &gt; Export / Share &gt; Create Specimen Images Catalogue in the main window of a FREE copy.</summary>
[Collection("CalteMex data folder")]
public sealed class SpecimenImagesCatalogueTests : IDisposable
{
    private readonly CollectionTestFolder _folder = new();

    public SpecimenImagesCatalogueTests()
    {
        // Fails with the reported error text if the data folder layout cannot be made writable.
        Assert.True(CalteMexPaths.TryEnsureWritableLayout(out string error), error);
        CalteMexStoragePaths.EnsureFreeLocalStorageReady();
    }

    public void Dispose()
    {
        _folder.Dispose();
    }

    [Fact]
    public void The_catalogue_of_two_selected_specimens_is_written_as_a_png_page_and_its_folder_button_answers()
    {
        string dataFolder = _folder.Combine("JC");
        var collection = new CollectionDefinition { Name = "Jurassic Coast", CollectionCode = "JC", DataFolder = dataFolder, OwnershipCategory = CollectionOwnershipCategory.Personal };
        var store = new CollectionStore();
        // The catalog is loaded, extended, pointed at the new collection and saved, so MainForm
        // opens with this collection active.
        CollectionCatalog catalog = store.Load();
        catalog.Collections.Add(collection);
        catalog.ActiveCollectionId = collection.Id;
        store.Save(catalog);
        string fossils = Path.Combine(dataFolder, CollectionPaths.FossilsDirectoryName);
        Directory.CreateDirectory(fossils);
        WriteSpecimen(fossils, "JC-1", "Dactylioceras");
        WriteSpecimen(fossils, "JC-2", "Hildoceras");

        using var form = new CalteMex.MainForm();
        using var answer = new Timer { Interval = 100 };
        var failures = new List<Exception>();
        bool folderPressed = false;
        // Each tick passes the flag in and stores the result, so Open Folder is pressed at most
        // once across ticks.
        answer.Tick += (_, _) => folderPressed = AnswerDialogs(form, failures, folderPressed);
        answer.Start();
        form.Show();
        // Gives the window time to load and fill its index list before items are selected.
        Pump(TimeSpan.FromSeconds(2));
        ListView index = All(form).OfType<ListView>().Single(list => list.Name == "CalteMexIndexList");
        // Selects both specimens, JC-1 and JC-2.
        foreach (ListViewItem item in index.Items)
            item.Selected = true;
        Pump(TimeSpan.FromSeconds(1));

        ToolStripMenuItem export = Item(Item(form.MainMenuStrip.Items, "File").DropDownItems, "Export / Share");
        // The command runs to completion inside this call. Its dialogs are answered by the timer
        // because their modal loops keep pumping messages.
        Item(export.DropDownItems, "Create Specimen Images Catalogue").PerformClick();
        answer.Stop();

        // Open Folder in the result box: where the shell cannot open folders the box says so.
        Assert.True(folderPressed);
        Assert.Empty(failures);

        // The catalogue is written under the collection's Images/SpecimenImagesCatalogue folder,
        // and exactly one page is expected for two specimens.
        string[] written = Directory.GetFiles(Path.Combine(dataFolder, "Images", "SpecimenImagesCatalogue"));
        string page = Assert.Single(written);
        Assert.Equal(".png", Path.GetExtension(page));
        using var image = Image.FromFile(page);
        // Checks the decoded image format, not just the file extension.
        Assert.Equal(ImageFormat.Png.Guid, image.RawFormat.Guid);
    }

    private static void WriteSpecimen(string fossils, string inventory, string genus)
    {
        // A blank 120 × 90 PNG beside the record; the record's extracted_file holds its full path.
        string picture = Path.Combine(fossils, inventory + ".png");
        using (var bitmap = new Bitmap(120, 90))
            bitmap.Save(picture, ImageFormat.Png);
        File.WriteAllText(Path.Combine(fossils, inventory + ".json"),
            "{\"record_identity\":{\"inventory_number\":\"" + inventory + "\"}," +
            "\"taxonomy_and_identification\":{\"scientific_classification\":{\"genus\":\"" + genus + "\"}}," +
            "\"source_and_assets\":{\"source\":{},\"images\":{\"extracted_file\":\"" + picture + "\"}}}");
    }

    /// <summary>
    /// Accepts the licence, presses Create in the catalogue options, presses Open Folder in the
    /// result box once, and closes the information boxes.
    /// </summary>
    private static bool AnswerDialogs(Form main, List<Exception> failures, bool folderPressed)
    {
        // The list is snapshotted with ToList because closing dialogs changes
        // Application.OpenForms during the loop.
        foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != main && f.Modal && f.Visible).ToList())
        {
            // Every checkbox is ticked before Accept is pressed.
            if (dialog is global::App.Dialogs.LicenseAcceptanceForm)
            {
                foreach (CheckBox box in All(dialog).OfType<CheckBox>())
                    box.Checked = true;
                All(dialog).OfType<Button>().Single(button => button.Text == "Accept").PerformClick();
            }
            else if (dialog.GetType().Name == "CatalogueOptionsForm")
                All(dialog).OfType<Button>().Single(button => button.Text == "Create").PerformClick();
            else if (!folderPressed && All(dialog).OfType<Button>().FirstOrDefault(button => button.Text == "Open Folder") is Button openFolder)
            {
                // The flag is set before the click is queued, so a later tick cannot queue it
                // again.
                folderPressed = true;
                // Pressed from the message loop, so the box it may show is answered by the next ticks.
                main.BeginInvoke(new Action(() =>
                {
                    // An exception from the click is collected instead of escaping the message
                    // loop; the test then asserts the list is empty.
                    try { openFolder.PerformClick(); }
                    catch (Exception error) { failures.Add(error); }
                }));
            }
            else if (dialog.Text != "Please wait")
                dialog.Close();
        }
        // Any other dialog is closed, except one titled "Please wait", which is left alone.
        return folderPressed;
    }

    private static ToolStripMenuItem Item(ToolStripItemCollection items, string text)
        => items.OfType<ToolStripMenuItem>().First(item => item.Text.Replace("&", string.Empty).StartsWith(text, StringComparison.Ordinal));
}
