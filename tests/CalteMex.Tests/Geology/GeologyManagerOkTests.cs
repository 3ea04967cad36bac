/*
 * Drives the Geological Information Manager window as a user would. A Windows Forms timer ticks
 * every 200 ms on the UI thread while the dialog runs modally. On each tick the test finds the top
 * visible form and then answers a child dialog, closes an unexpected one, or at a chosen step
 * posts a click on the manager's own controls. After 50 ticks every open form is closed so that a
 * stuck test still ends. The tests then check the profile file on disk: a new unit must be saved
 * without a save prompt, and a rename must leave an unparsable profile file untouched.
 */
using CalteMex.Collections;
using CalteMex.Collections.Setup;
using CalteMex.Distribution;
using CalteMex.Geology.Persistence;
using CalteMex.Storage;
using CalteMex.UI.Geology;
using CalteMex.Tests.Collections;

using static CalteMex.Tests.WindowTestSupport;

namespace CalteMex.Tests.Geology;

/// <summary>Tools > Data Managers > Geological Information Manager, used as the user does.</summary>
[Collection("CalteMex data folder")]
public sealed class GeologyManagerOkTests : IDisposable
{
    private readonly CollectionTestFolder _folder = new();

    /// <summary>
    /// Each test needs the data folder layout and free local storage to be ready before a
    /// collection is created.
    /// </summary>
    public GeologyManagerOkTests()
    {
        Assert.True(CalteMexPaths.TryEnsureWritableLayout(out string error), error);
        CalteMexStoragePaths.EnsureFreeLocalStorageReady();
    }

    public void Dispose()
    {
        // Clears the collection paths set by the test before the scratch folder is removed, so
        // later tests in the collection start without them.
        CollectionDataPathProvider.Clear();
        _folder.Dispose();
    }

    [Fact]
    public void Ok_saves_a_new_unit_without_asking_to_save_it()
    {
        CollectionSetupPlan plan = _folder.CreateJurassicCoast();
        CollectionDataPathProvider.SetPaths(new CollectionPaths(plan.Collection.DataFolder));
        string folder = CollectionDataPathProvider.GeologyFolder;

        var shown = new List<string>();
        using var dialog = new GeologyManagerForm(folder);
        using var user = new Timer { Interval = 200 };
        int step = 0;
        user.Tick += (_, _) =>
        {
            step++;
            // The last visible open form is taken as the one on top. The manager itself is also
            // visible, so a child dialog has to come after it in the list.
            Form? top = Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Visible);
            if (step > 50)
            {
                // Never wait forever on a dialog left open.
                shown.Add("still open: " + top?.Text);
                foreach (Form form in Application.OpenForms.Cast<Form>().Reverse().ToList())
                    form.Close();
            }
            else if (top is DynamicForm unit)
            {
                // Add geological unit: a name, then OK.
                All(unit).OfType<TextBox>().First().Text = "Charmouth Mudstone";
                All(unit).OfType<Button>().Single(button => button.Text == "OK").PerformClick();
            }
            else if (top != null && top != dialog)
            {
                // Any other window, such as a save prompt, is recorded here so that the assertion
                // on shown fails.
                shown.Add(top.Text);
                top.Close();
            }
            else if (step == 3)
            {
                // Clicked after the tick returns: the timer does not tick again while a handler waits in a dialog.
                dialog.BeginInvoke(new Action(All(dialog).OfType<ToolStrip>().SelectMany(strip => strip.Items.OfType<ToolStripButton>()).First(item => item.Text == "Add").PerformClick));
            }
            else if (step == 12)
            {
                dialog.BeginInvoke(new Action(All(dialog).OfType<Button>().Single(button => button.Text == "OK").PerformClick));
            }
        };
        user.Start();
        DialogResult result = dialog.ShowDialog();
        user.Stop();

        Assert.Empty(shown);
        Assert.Equal(DialogResult.OK, result);
        // The folder holds a single profile, and its file must now contain the unit name.
        string file = new JsonGeologyCatalogStore().DiscoverProfiles(folder).Single().FilePath;
        Assert.Contains("Charmouth Mudstone", File.ReadAllText(file));
    }

    [Fact]
    public void Rename_leaves_a_profile_file_that_could_not_be_parsed_on_disk()
    {
        CollectionSetupPlan plan = _folder.CreateJurassicCoast();
        CollectionDataPathProvider.SetPaths(new CollectionPaths(plan.Collection.DataFolder));
        string folder = CollectionDataPathProvider.GeologyFolder;
        string file = new JsonGeologyCatalogStore().DiscoverProfiles(folder).Single().FilePath;
        // The profile file is cut off mid-object so that it cannot be parsed.
        File.WriteAllText(file, "{ \"Profile\": ");

        GeologyManagerForm? dialog = null;
        using var user = new Timer { Interval = 200 };
        int step = 0;
        user.Tick += (_, _) =>
        {
            step++;
            Form? top = Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Visible);
            if (step > 50)
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().Reverse().ToList())
                    form.Close();
            }
            else if (top != null && top != dialog)
            {
                // The rename prompt gets a new name and OK; the load warning and any other message are closed.
                TextBox? name = All(top).OfType<TextBox>().FirstOrDefault();
                if (name == null)
                    top.Close();
                else
                {
                    name.Text = "Renamed";
                    All(top).OfType<Button>().Single(button => button.Text == "OK").PerformClick();
                }
            }
            else if (step == 5)
            {
                dialog!.BeginInvoke(new Action(All(dialog).OfType<ToolStrip>().SelectMany(strip => strip.Items.OfType<ToolStripButton>()).First(item => item.Text == "Rename").PerformClick));
            }
            else if (step == 15)
            {
                dialog!.Close();
            }
        };
        user.Start();
        // The load warning opens while the window is built, so the timer runs first.
        dialog = new GeologyManagerForm(folder);
        dialog.ShowDialog();
        user.Stop();
        dialog.Dispose();

        // The unparsed file must keep its exact text, so the rename may not rewrite, move or
        // replace it.
        Assert.Equal("{ \"Profile\": ", File.ReadAllText(file));
    }
}
