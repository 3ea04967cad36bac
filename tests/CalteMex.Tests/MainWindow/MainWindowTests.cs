/*
 * Drives the main window and its child windows on a throwaway data folder. Each test builds the
 * collection, site or image files it needs through CollectionTestFolder, shows real forms, and
 * lets Pump run the message loop for a set time while a Windows Forms Timer answers any modal box
 * that appears. Private members of MainForm, the site window and Windows Forms controls are
 * reached by reflection to act as the index or the user would. The constructor readies the folder
 * layout after the field initializer has pointed the data root at the temp folder, and Dispose
 * undoes that. Tests in the named xUnit collection do not run in parallel with each other.
 */
using System.Reflection;
using CalteMex.Collections;
using CalteMex.Collections.Setup;
using CalteMex.Collections.Structure;
using CalteMex.Distribution;
using CalteMex.Storage;
using WinFormsMdiPrototype;
using CalteMex.Tests.Collections;

using static CalteMex.Tests.WindowTestSupport;

namespace CalteMex.Tests.MainWindow;

/// <summary>The main window started on a temp data folder, like the portable program on first start.</summary>
[Collection("CalteMex data folder")]
public sealed class MainWindowTests : IDisposable
{
    /// <summary>
    /// The field initializer runs before the constructor body, so CalteMexPaths.DataRoot already
    /// points at the temp folder when the layout and storage checks below run.
    /// </summary>
    private readonly CollectionTestFolder _folder = new();

    public MainWindowTests()
    {
        // Fails with the layout's own error text as the message when the temp folder cannot be
        // laid out for writing.
        Assert.True(CalteMexPaths.TryEnsureWritableLayout(out string error), error);
        CalteMexStoragePaths.EnsureFreeLocalStorageReady();
    }

    public void Dispose()
    {
        // Clears the data root, reloads the storage paths and deletes the folder; IO and access
        // errors while deleting are swallowed there.
        _folder.Dispose();
    }

    [Fact]
    public void Each_top_menu_holds_its_items_and_every_command_has_a_handler()
    {
        using var form = new CalteMex.MainForm();
        // Top menu texts carry ampersand access-key markers, which are stripped so the keys read
        // as shown; ToDictionary throws if two top menus share a name.
        var menus = form.MainMenuStrip.Items.OfType<ToolStripMenuItem>().ToDictionary(item => item.Text.Replace("&", string.Empty));

        // Compared as a sequence, so the top menus must also come in this order.
        Assert.Equal(new[] { "File", "Collection", "Search", "View", "Tools", "Resources", "Window", "Help" }, menus.Keys);
        // AssertHolds only checks that each named item is present, so extra items in a menu do not
        // fail it.
        AssertHolds(menus["File"], "New specimen record...", "Import", "Export / Share", "Print", "Open selected JSON", "Delete selected specimens", "Exit");
        AssertHolds(menus["Collection"], "Select collection", "New Collection Wizard...", "Modify Collection...", "Collection Manager...", "Specimens", "Sites", "Sort index", "Backup & Restore");
        AssertHolds(menus["Search"], "Search collection...", "Full-text search...", "Find specimen by QR / Barcode (Camera)...");
        AssertHolds(menus["View"], "Profile", "Appearance", "Classification view", "Collection map...", "Collection Explorer...", "Collection Analytics & Health...");
        AssertHolds(menus["Tools"], "Data Managers", "Analysis", "Record History", "Options...");
        // Child finds the submenu by its exact text, with no ampersand stripping, and Single
        // throws if it is missing or doubled.
        AssertHolds(Child(menus["Tools"], "Data Managers"), "Taxonomy Manager...", "Taxon Key Builder (PBDB)...", "Dropdown Manager...", "Geological Information Manager...", "Inventory Manager...");
        AssertHolds(menus["Window"], "Cascade", "Tile Horizontal", "Tile Vertical", "Close all");
        AssertHolds(menus["Help"], "CalteMex Help", "Compare Free / Pro features...", "Check for signed updates...", "About");
        Assert.Contains(menus["Resources"].DropDownItems.OfType<ToolStripMenuItem>(), item => item.Text == "Manage resources...");

        // A command joined to no handler would do nothing when clicked.
        foreach (ToolStripMenuItem top in menus.Values)
            foreach (ToolStripMenuItem leaf in Leaves(top))
                Assert.True(HasClickHandler(leaf), "No handler for " + top.Text + " > " + leaf.Text);
    }

    [Fact]
    public void A_site_opened_in_the_main_window_fills_it_with_its_record_and_saves_an_edit()
    {
        string sitePath = CreateCharmouthSite();
        DismissPanelTour();

        using var form = new CalteMex.MainForm();
        // A Windows Forms Timer ticks on the message loop that Pump runs, so the licence and
        // information boxes opened while the window starts are answered during the waits.
        using var answer = new Timer { Interval = 100 };
        answer.Tick += (_, _) => AnswerDialogs(form);
        answer.Start();
        form.Show();
        Pump(TimeSpan.FromSeconds(1));

        // OpenSite opens the window and then loads the record, as the index does.
        FossilSiteViewForm site = OpenSite(form, sitePath);
        Pump(TimeSpan.FromSeconds(1));

        // The site opens maximized as a child of the main window.
        Assert.Equal(FormWindowState.Maximized, site.WindowState);
        Assert.Contains(site, form.MdiChildren);
        TextBox designation = Designation(site);
        Assert.Equal("Charmouth", designation.Text);

        designation.Text = "Charmouth cliffs";
        Pump(TimeSpan.FromSeconds(3)); // the window saves two seconds after the last change
        // The saved JSON holds the new designation as a quoted string value.
        Assert.Contains("\"Charmouth cliffs\"", File.ReadAllText(sitePath));
        site.Close();
    }

    [Fact]
    public void The_panel_tour_of_the_first_site_window_opens_over_the_loaded_record_and_nothing_is_saved()
    {
        string sitePath = CreateCharmouthSite();
        // The file as created is kept so the last assert can show that nothing rewrote it.
        string created = File.ReadAllText(sitePath);
        // Panels whose first fill once started the window's two second save timer.
        var prefs = new CalteMex.UI.UserPreferences();
        prefs.EnabledSectionKeys.UnionWith(new[] { "RecordIdentity", "SiteVisit", "Lithostratigraphic" });
        CalteMex.UI.PreferencesStore.Save(prefs);
        TaxonomyImpact.CommonPanelTour.ResetSession();

        using var form = new CalteMex.MainForm();
        string? designationAtTour = null;
        int tourTicks = 0;
        var messages = new List<string>();
        using var answer = new Timer { Interval = 100 };
        // Ticks come every 100 ms; while the tour is up, ticks 1 to 29 only note the designation
        // and return, so the tour stays open about 2.9 seconds, and on tick 30 the handler falls
        // through and AnswerDialogs closes it.
        answer.Tick += (_, _) =>
        {
            // The tour stays up past the window's two second save timer; what the site window shows under it is noted.
            if (Application.OpenForms.OfType<CalteMex.AppInfrastructure.ControlsTourForm>().Any() && ++tourTicks < 30)
            {
                // ??= keeps the first reading, taken on the first tick the tour is seen over the
                // site window.
                designationAtTour ??= Designation(form.MdiChildren.OfType<FossilSiteViewForm>().Single()).Text;
                return;
            }
            // Once the site window is open, any box but the tour is a message to the user.
            if (form.MdiChildren.Length > 0)
                messages.AddRange(Application.OpenForms.Cast<Form>().Where(f => f != form && f.Modal && f is not CalteMex.AppInfrastructure.ControlsTourForm).Select(f => f.Text));
            // Closes every modal box but the main window, the tour included once its ticks are
            // spent, and accepts the licence.
            AnswerDialogs(form);
        };
        answer.Start();
        form.Show();
        Pump(TimeSpan.FromSeconds(1));

        OpenSite(form, sitePath);
        // Four seconds covers the tour's time and a two second save timer after it.
        Pump(TimeSpan.FromSeconds(4));

        Assert.Equal("Charmouth", designationAtTour);
        Assert.Empty(messages);
        // The record file must still match its created text exactly.
        Assert.Equal(created, File.ReadAllText(sitePath));
    }

    [Fact]
    public void The_new_site_dialog_refuses_an_empty_site_name_and_stays_open_for_a_good_one()
    {
        // Unlike CreateJurassicCoast, this plan gives the site a dropdown profile, and the
        // collection is then saved in the catalog as its active collection.
        var plan = new CollectionSetupPlan
        {
            Collection = new CollectionDefinition { Name = "Jurassic Coast", CollectionCode = "JC", DataFolder = _folder.Combine("JC"), OwnershipCategory = CollectionOwnershipCategory.Personal },
            Sites = { new SiteSetupDefinition { SiteName = "Charmouth", DropdownProfile = "Dorset", GeologyProfile = "Dorset Geology" } }
        };
        new CollectionSetupExecutionService().Execute(plan, null, new List<CollectionDefinition>());
        var catalog = new CollectionCatalog { ActiveCollectionId = plan.Collection.Id };
        catalog.Collections.Add(plan.Collection);
        new CollectionStore().Save(catalog);

        using var form = new CalteMex.MainForm();
        var refusals = new List<string>();
        int step = 0;
        // The handler steps through the dialog: step counts only the ticks on which the site
        // dialog is the front form.
        using var answer = new Timer { Interval = 200 };
        answer.Tick += (_, _) =>
        {
            // The last visible open form is taken as the one in front.
            Form? top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
            // The site dialog is known by its title and by holding a text box.
            Form? site = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text == "New site record" && All(f).OfType<TextBox>().Any());
            if (site is null)
            {
                // Until the dialog opens, the licence and information boxes are answered as in the
                // other tests.
                AnswerDialogs(form);
            }
            else if (top != site)
            {
                // A message over the dialog: noted and closed.
                refusals.Add(top!.Text);
                // top is not null here, since the visible site dialog alone makes LastOrDefault
                // find a form.
                top.Close();
            }
            else if (++step > 50)
            {
                // Never wait forever on a dialog left open.
                site.Close();
            }
            else if (step == 3 || step == 10)
            {
                // Clicked after the tick returns: the timer does not tick again while a handler waits in a dialog.
                if (step == 10)
                    All(site).OfType<TextBox>().First(box => box.Visible).Text = "Lyme Regis";
                // Step 3 presses OK with the name still empty, which brings up the refusal noted
                // above; step 10 types a name first, so the dialog returns it.
                site.BeginInvoke(new Action(All(site).OfType<Button>().Single(button => button.Text == "OK").PerformClick));
            }
        };
        answer.Start();
        form.Show();
        // PromptSiteSetup below runs the dialog modally on this thread, and the dialog's message
        // loop keeps the timer ticking while Invoke waits.
        Pump(TimeSpan.FromSeconds(1));

        // File > New site record... asks for the site through this dialog.
        var setup = (SiteSetupDefinition?)typeof(CalteMex.MainForm).GetMethod("PromptSiteSetup", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(form, new object?[] { "New site record", string.Empty });

        // One message for the empty name; the dialog stayed open and took the good one.
        Assert.Single(refusals);
        // ?. lets a dialog closed without a site, as by the step 50 limit, fail this assert rather
        // than throw.
        Assert.Equal("Lyme Regis", setup?.SiteName);
    }

    [Fact]
    public void A_double_click_on_a_mosaic_gallery_tile_opens_its_record_and_a_single_press_still_closes_the_gallery()
    {
        string fossils = _folder.Combine("JC", "Fossils");
        Directory.CreateDirectory(fossils);
        string picture = Path.Combine(fossils, "JC-001.png");
        using (var bitmap = new Bitmap(120, 90))
            bitmap.Save(picture, System.Drawing.Imaging.ImageFormat.Png);
        string record = Path.Combine(fossils, "JC-001.json");
        // Backslashes in the image path are doubled so they stay escaped inside the JSON string.
        File.WriteAllText(record, "{\"taxonomy_and_identification\":{\"scientific_classification\":{\"genus\":\"Dactylioceras\"}}," +
            "\"source_and_assets\":{\"images\":{\"extracted_file\":\"" + picture.Replace("\\", "\\\\") + "\"}}}");
        var opened = new List<string>();
        // ShowGallery replaces the synchronization context, so the one in place is kept here and
        // put back in finally.
        SynchronizationContext? context = SynchronizationContext.Current;
        try
        {
            // The one record fills the only tile.
            using var doubleClicked = ShowGallery(fossils, opened);
            Control canvas = Canvas(doubleClicked);
            // The presses come as the system sends a double click: a down with one click, a down
            // with two clicks, then the double click itself.
            Press(canvas, "OnMouseDown", 1);
            Press(canvas, "OnMouseDown", 2);
            Press(canvas, "OnMouseDoubleClick", 2);
            // The wait runs past the system double-click time plus 300 ms, so whatever the gallery
            // does once that time passes has happened before the asserts.
            Pump(TimeSpan.FromMilliseconds(SystemInformation.DoubleClickTime + 300));

            // Exactly one open request, for the record's path.
            Assert.Equal(new[] { record }, opened);
            Assert.True(doubleClicked.IsDisposed);

            using var pressed = ShowGallery(fossils, opened);
            // A lone press closes the gallery without opening anything.
            Press(Canvas(pressed), "OnMouseDown", 1);
            Pump(TimeSpan.FromMilliseconds(SystemInformation.DoubleClickTime + 300));

            Assert.True(pressed.IsDisposed);
            // Still only the path from the double click.
            Assert.Single(opened);
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(context);
        }
    }

    /// <summary>
    /// Shows the gallery as the main window does, which hands LoadFileIfExists in as OpenRecordPath,
    /// and lets it load. Mono posts Windows Forms continuations to the first thread that used Windows
    /// Forms in the process (see PbdbServiceRootTests), so the gallery's load resumes on its own thread.
    /// </summary>
    private static CalteMex.UI.MosaicGalleryForm ShowGallery(string folder, List<string> opened)
    {
        // Each path the gallery asks to open is added to the list instead of opening a window.
        var gallery = new CalteMex.UI.MosaicGalleryForm(folder, false) { OpenRecordPath = opened.Add };
        // From here the gallery's awaited continuations are posted back to it through ResumeOn.
        SynchronizationContext.SetSynchronizationContext(new ResumeOn(gallery));
        gallery.Show();
        Pump(TimeSpan.FromSeconds(1));
        return gallery;
    }

    private sealed class ResumeOn(Control control) : SynchronizationContext
    {
        /// <summary>
        /// Only Post is overridden; Send is left to the base class, which runs the callback
        /// directly.
        /// </summary>
        public override void Post(SendOrPostCallback callback, object? state) => control.BeginInvoke(callback, state);
    }

    /// <summary>
    /// The canvas is the gallery's only control that is not a button; Single throws otherwise.
    /// </summary>
    private static Control Canvas(Form gallery)
        => gallery.Controls.Cast<Control>().Single(control => control is not Button);

    /// <summary>A left button press of the user on the gallery's canvas, raised through the canvas's own handlers.</summary>
    private static void Press(Control canvas, string handler, int clicks)
    {
        // The protected handler is called on the canvas itself, so its overrides and subscribers
        // run; the point 20, 20 lies in the one tile, which fills the canvas.
        typeof(Control).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(canvas, new object[] { new MouseEventArgs(MouseButtons.Left, clicks, 20, 20, 0) });
    }

    [Fact]
    public void The_starter_guide_that_the_Help_menu_opens_ships_beside_the_program()
    {
        // MainForm.OpenStarterGuide opens Help/CalteMex Starter Guide.pdf from the program's folder.
        string guide = Path.Combine(AppContext.BaseDirectory, "Help", "CalteMex Starter Guide.pdf");

        // The path is the failure message.
        Assert.True(File.Exists(guide), guide);
        // A PDF starts with the ASCII bytes %PDF-, which read the same under any text decoding.
        Assert.StartsWith("%PDF-", File.ReadAllText(guide));
    }

    /// <summary>
    /// The plan's collection is loaded back through the structure service, and the first site,
    /// Charmouth, gives its record file.
    /// </summary>
    private string CreateCharmouthSite()
        => new CollectionStructureService(null, null).Load(_folder.CreateJurassicCoast().Collection).Sites[0].FilePath;

    /// <summary>As the index does: opens the site window, then loads the record into it.</summary>
    private static FossilSiteViewForm OpenSite(CalteMex.MainForm form, string sitePath)
    {
        // OpenSiteView takes a file name and its path and returns the new site window; the record
        // is loaded into it afterwards.
        var site = (FossilSiteViewForm)typeof(CalteMex.MainForm).GetMethod("OpenSiteView", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(form, new object?[] { "Charmouth.json", sitePath })!;
        site.LoadRecord(sitePath);
        return site;
    }

    /// <summary>
    /// val_Designation is a private field; Single needs exactly one record identity control in the
    /// window.
    /// </summary>
    private static TextBox Designation(FossilSiteViewForm site)
        => (TextBox)typeof(RecordIdentityControl).GetField("val_Designation", BindingFlags.Instance | BindingFlags.NonPublic)!
            .GetValue(All(site).OfType<RecordIdentityControl>().Single())!;

    /// <summary>Accepts the licence agreement as the user does and closes the information boxes.</summary>
    private static void AnswerDialogs(Form main)
    {
        // ToList takes a snapshot, since closing or accepting a box changes Application.OpenForms
        // during the loop.
        foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != main && f.Modal).ToList())
        {
            // Every check box is ticked before Accept is pressed.
            if (dialog is global::App.Dialogs.LicenseAcceptanceForm)
            {
                foreach (CheckBox box in All(dialog).OfType<CheckBox>())
                    box.Checked = true;
                // Single throws if the dialog has no Accept button or more than one.
                All(dialog).OfType<Button>().Single(button => button.Text == "Accept").PerformClick();
            }
            else
            {
                // Any other modal box is closed without an answer.
                dialog.Close();
            }
        }
    }

    private static void AssertHolds(ToolStripMenuItem menu, params string[] texts)
    {
        // A doubled ampersand is a literal one, turned to a single ampersand and then removed with
        // the markers, and text from three spaces and a bracket on is dropped; so "Backup &&
        // Restore" becomes "Backup  Restore", which is also what the expected "Backup & Restore"
        // becomes below.
        string[] present = menu.DropDownItems.OfType<ToolStripMenuItem>().Select(item => item.Text.Replace("&&", "&").Replace("&", string.Empty).Split(new[] { "   [" }, StringSplitOptions.None)[0]).ToArray();
        foreach (string text in texts)
            Assert.Contains(text.Replace("&", string.Empty), present);
    }

    /// <summary>
    /// Matched on the exact text, markers included.
    /// </summary>
    private static ToolStripMenuItem Child(ToolStripMenuItem menu, string text)
        => menu.DropDownItems.OfType<ToolStripMenuItem>().Single(item => item.Text == text);

    /// <summary>
    /// Walks the menu depth first; submenus are searched, not returned themselves.
    /// </summary>
    private static IEnumerable<ToolStripMenuItem> Leaves(ToolStripMenuItem menu)
    {
        foreach (ToolStripMenuItem item in menu.DropDownItems.OfType<ToolStripMenuItem>())
        {
            if (item.DropDownItems.Count > 0)
            {
                foreach (ToolStripMenuItem leaf in Leaves(item))
                    yield return leaf;
            }
            else if (item.Enabled && !item.CheckOnClick && item.Text != "Select collection")
            {
                // Check-on-click items act through CheckedChanged, and the collection list fills
                // itself when it opens.
                yield return item;
            }
        }
    }

    /// <summary>Reads the Click entry of the item's event list (.NET Framework and Mono name its key differently).</summary>
    private static bool HasClickHandler(ToolStripItem item)
    {
        // Component.Events is protected, so it is read by reflection.
        var events = (System.ComponentModel.EventHandlerList)typeof(System.ComponentModel.Component)
            .GetProperty("Events", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(item)!;
        foreach (string name in new[] { "EventClick", "ClickEvent" })
        {
            // ?. gives null when this runtime has no field by that name, and the next name is
            // tried.
            object? key = typeof(ToolStripItem).GetField(name, BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null);
            if (key != null)
                return events[key] != null;
        }
        // With neither key found the method answers false, so the menu test fails rather than
        // passing unchecked.
        return false;
    }
}
