/*
 * Drives the Collection Manager window in process. The field initializer points the data root at a
 * temporary folder, and the constructor creates two collections with their standard folders, makes
 * the second one active and saves the registry through the default store. One test opens the
 * manager directly and checks its list selection, its name field and the width of its details
 * pane. The other opens the main window, reaches the manager through a non-public method, and uses
 * a timer to fill in and save the modal dialog, and to accept a license dialog if one appears,
 * then checks that the edit reached the window title and the main window's collection context.
 */
using System.Reflection;
using CalteMex.Collections;
using CalteMex.Distribution;
using CalteMex.Storage;

using static CalteMex.Tests.WindowTestSupport;

namespace CalteMex.Tests.Collections;

/// <summary>The Collection Manager with two registered collections, the second one active.</summary>
[Collection("CalteMex data folder")]
public sealed class CollectionManagerTests : IDisposable
{
    private readonly CollectionTestFolder _folder = new();
    private readonly CollectionCatalog _catalog = new();
    private readonly CollectionDefinition _active;

    public CollectionManagerTests()
    {
        // The layout must be writable before anything is saved; when it isn't, the error text
        // becomes the assertion message.
        Assert.True(CalteMexPaths.TryEnsureWritableLayout(out string error), error);
        CalteMexStoragePaths.EnsureFreeLocalStorageReady();
        foreach (string name in new[] { "Badlands", "Jurassic Coast" })
        {
            var collection = new CollectionDefinition { Name = name, DataFolder = _folder.Combine("Collections", name), Author = "First Author", OwnershipCategory = CollectionOwnershipCategory.Personal };
            new CalteMex.Collections.Setup.CollectionSetupService().EnsureStandardFolders(collection);
            _catalog.Collections.Add(collection);
        }
        _active = _catalog.Collections[1];
        _catalog.ActiveCollectionId = _active.Id;
        // A store built without a path saves to the default registry under the temporary data
        // root, the same kind of store the first test hands to the manager.
        new CollectionStore().Save(_catalog);
    }

    public void Dispose() => _folder.Dispose();

    [Fact]
    public void The_manager_opens_with_the_active_collection_alone_selected_and_its_details_shown()
    {
        var context = new CollectionContext();
        context.SelectCollection(_active);
        using var form = new CollectionManagerForm(new CollectionStore(), _catalog, context);
        form.Show();
        Pump(TimeSpan.FromSeconds(1));

        ListView list = All(form).OfType<ListView>().Single();
        // Only the active collection, the second of the two, is selected; each list item's Tag
        // holds the CollectionDefinition itself.
        Assert.Equal(new[] { _active }, list.SelectedItems.Cast<ListViewItem>().Select(item => item.Tag));
        Assert.Equal("Jurassic Coast", Field<TextBox>(form, "_name").Text);
        // The details pane keeps the width it is given, not the sliver left by a clamped splitter.
        Assert.True(All(form).OfType<SplitContainer>().Single().Panel2.Width > 400);
        form.Close();
    }

    [Fact]
    public void An_edit_of_the_active_collection_reaches_the_main_windows_title_and_the_collection_a_backup_takes()
    {
        using var form = new CalteMex.MainForm();
        // Modal dialogs are handled by this timer, whose ticks still arrive while a modal dialog
        // runs its own message loop.
        using var answer = new Timer { Interval = 100 };
        answer.Tick += (_, _) =>
        {
            // ToList takes a copy because closing a dialog changes Application.OpenForms while the
            // loop runs.
            foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != form && f.Modal).ToList())
            {
                if (dialog is CollectionManagerForm manager)
                {
                    Field<TextBox>(manager, "_name").Text = "Jurassic Coast West";
                    Field<TextBox>(manager, "_author").Text = "Second Author";
                    Field<Button>(manager, "_saveButton").PerformClick();
                }
                else if (dialog is global::App.Dialogs.LicenseAcceptanceForm)
                {
                    foreach (CheckBox box in All(dialog).OfType<CheckBox>())
                        box.Checked = true;
                    All(dialog).OfType<Button>().Single(button => button.Text == "Accept").PerformClick();
                    // continue skips the Close below and leaves it to the Accept click to end the
                    // license dialog.
                    continue;
                }
                // The manager is closed here after its save click, and so is any other modal
                // dialog.
                dialog.Close();
            }
        };
        answer.Start();
        form.Show();
        Pump(TimeSpan.FromSeconds(1));

        // OpenCollectionManager is non-public, so it is reached through reflection.
        typeof(CalteMex.MainForm).GetMethod("OpenCollectionManager", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, null);

        // The title carries the new collection name, showing that the main window picked up the
        // saved edit.
        Assert.Equal("CalteMex — Jurassic Coast West — Specimens", form.Text);
        // Collection > Backup current collection writes the session's active collection into the backup.
        Assert.Equal("Second Author", Field<CollectionContext>(form, "_collectionContext").ActiveCollection!.Author);
    }

    /// <summary>
    /// Reads a non-public instance field by name. A wrong name fails with NullReferenceException
    /// and a wrong type with InvalidCastException, not with an assertion message.
    /// </summary>
    private static T Field<T>(object owner, string name)
        => (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;
}
