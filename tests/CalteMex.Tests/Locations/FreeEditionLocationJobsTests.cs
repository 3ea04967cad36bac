/*
 * Runs the location jobs the program offers against a temp collection: a shelf, a drawer inside it
 * and one specimen file stored on the shelf. Single moves, bulk reorganisation, specimen scans and
 * whole-collection baselines throw UnauthorizedAccessException and leave the files as they were.
 * Resolving location codes inside an inventory session still works. Two further tests open the
 * location manager and the loans preview to check their layout. The last drives the Audit History
 * button through a timer that acts as the user while a modal loop runs.
 */
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.Inventory;
using CalteMex.LocationTracking;
using static CalteMex.Tests.WindowTestSupport;

namespace CalteMex.Tests.Locations;

/// <summary>
/// This build is the FREE edition: movements, reorganisations and inventories are PRO or
/// Institutional jobs. These tests run them as the program does and check what the edition allows.
/// </summary>
public class FreeEditionLocationJobsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder and its own
    /// location and specimen ids.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "CalteMexLocationJobs-" + Guid.NewGuid().ToString("N"));
    private readonly CollectionPaths _paths;
    private readonly CollectionLocation _shelf = new() { Id = Guid.NewGuid(), Code = "S1", Name = "Shelf 1", Type = "Shelf" };
    private readonly CollectionLocation _drawer = new() { Id = Guid.NewGuid(), Code = "D1", Name = "Drawer 1", Type = "Drawer" };
    private readonly Guid _specimenId = Guid.NewGuid();
    private readonly string _specimenFile;

    public FreeEditionLocationJobsTests()
    {
        _paths = new CollectionPaths(_folder);
        // With the drawer inside the shelf, its display path comes out as "Shelf 1 › Drawer 1".
        _drawer.ParentId = _shelf.Id;
        // The test folder is never created directly, so this first save has to create it; the
        // fossils folder is made afterwards.
        new CollectionLocationStore(_paths).Save(new CollectionLocationCatalog { Locations = { _shelf, _drawer } });
        Directory.CreateDirectory(_paths.FossilsFolder);
        _specimenFile = Path.Combine(_paths.FossilsFolder, "P-1.json");
        // A minimal specimen record giving its id and inventory number, with both its home and its
        // current location on the shelf.
        File.WriteAllText(_specimenFile, "{\"record_identity\":{\"unique_id\":\"" + _specimenId + "\",\"inventory_number\":\"P-1\"}," +
            "\"location_tracking\":{\"home_location_id\":\"" + _shelf.Id + "\",\"current_location_id\":\"" + _shelf.Id + "\",\"status\":\"AtHomeLocation\"}}");
    }

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void Moving_a_specimen_is_refused_and_no_movement_is_logged()
    {
        var service = new SpecimenLocationMovementService(_paths, new CollectionLocationStore(_paths).Load());

        // The refusal comes back as an exception, not as a result value; the next assertion checks
        // that the movement log holds nothing for the specimen.
        Assert.Throws<UnauthorizedAccessException>(() => service.RecordMovement(
            new MuseumSpecimenRecord(),
            new LocationMovementRequest { DestinationLocationId = _drawer.Id, Reason = "Re-housed" }));

        Assert.Empty(new LocationMovementStore(_paths).GetForSpecimen(_specimenId));
    }

    [Fact]
    public void Reorganisation_preview_reports_bulk_moves_disabled_and_execution_is_refused()
    {
        var service = new CollectionReorganizationService(_paths);
        var plan = new CollectionReorganizationPlan
        {
            Title = "Move shelf 1 to drawer 1",
            PerformedAt = DateTimeOffset.Now,
            Mappings = { new ReorganizationLocationMapping { SourceLocationId = _shelf.Id, DestinationLocationId = _drawer.Id } }
        };
        // The file text is kept so the test can show that the refused execution rewrote nothing.
        string before = File.ReadAllText(_specimenFile);

        // Preview does not throw. It reports through CanExecute and Errors that the plan cannot
        // run.
        CollectionReorganizationPreview preview = service.Preview(plan);

        Assert.False(preview.CanExecute);
        Assert.Contains(preview.Errors, e => e.Contains("Bulk location operations are disabled"));
        Assert.Throws<UnauthorizedAccessException>(() => service.Execute(plan));
        Assert.Equal(before, File.ReadAllText(_specimenFile));
        // No reorganisation log file is written either.
        Assert.False(File.Exists(_paths.CollectionReorganizationsFile));
    }

    [Fact]
    public void Location_inventory_resolves_a_found_and_an_unknown_location_code()
    {
        // The scope is the shelf's subtree, so it lists both the shelf and the drawer.
        var session = new InventorySession { ScopeType = "LocationSubtree", ScopeLocationId = _shelf.Id, ScopeLocationIds = { _shelf.Id, _drawer.Id } };
        var scanner = new InventoryScanService(_paths);

        // A known code gives the drawer's id, its display path and a null error.
        Assert.True(scanner.TryResolveLocationCode(session, LocationScanCodeService.ForLocation(_drawer.Id), out Guid found, out string path, out string? error));
        Assert.Equal((_drawer.Id, "Shelf 1 › Drawer 1", (string?)null), (found, path, error));
        // A true result here only says the text is a location code; an unknown location still
        // returns true and is reported through the error text.
        Assert.True(scanner.TryResolveLocationCode(session, LocationScanCodeService.ForLocation(Guid.NewGuid()), out _, out _, out error));
        Assert.Contains("does not exist", error);
        // A specimen code is not a location code; it is handed on as a specimen scan, which this
        // edition does not record.
        Assert.False(scanner.TryResolveLocationCode(session, LocationScanCodeService.ForSpecimen(_specimenId), out _, out _, out _));
        // Recording the specimen scan that a specimen code would lead to is refused.
        Assert.Throws<UnauthorizedAccessException>(() => scanner.RecordSpecimenScan(session, LocationScanCodeService.ForSpecimen(_specimenId), _drawer.Id, "PcScanner"));
        // Creating a whole-collection baseline is refused as well.
        Assert.Throws<UnauthorizedAccessException>(() => new InventorySessionStore(_paths).CreateEntireCollectionBaseline("Spring check", string.Empty));
    }

    [Fact]
    public void Location_manager_and_loans_preview_show_their_lists_buttons_and_details_pane_whole()
    {
        using var manager = new CollectionLocationManagerForm(_paths);
        // What Loans... > Preview opens.
        using var loans = new LoanManagerForm(_paths, new CollectionLocationStore(_paths).Load(), null, null, true);
        foreach (Form form in new Form[] { manager, loans })
        {
            form.Show();
            Pump(TimeSpan.FromMilliseconds(300));

            // Each visible Fill-docked control is checked against every visible sibling. An
            // overlap means a strip or panel is drawn over part of the filled area.
            foreach (Control fill in All(form).Where(control => control.Dock == DockStyle.Fill && control.Visible))
                foreach (Control strip in fill.Parent!.Controls.Cast<Control>().Where(control => control != fill && control.Visible))
                    Assert.False(fill.Bounds.IntersectsWith(strip.Bounds), $"{form.Text}: the {fill.GetType().Name} lies under the {strip.GetType().Name} '{strip.Text}'");
            // Each visible button must lie wholly inside its parent's client area.
            foreach (Button button in All(form).OfType<Button>().Where(button => button.Visible))
                Assert.True(button.Parent!.ClientRectangle.Contains(button.Bounds), $"{form.Text}: the button '{button.Text}' is cut off");
            SplitContainer split = All(form).OfType<SplitContainer>().Single();
            // Wider than 200 px means the details pane has not been squeezed by the list.
            Assert.True(split.Panel2.Width > 200, $"{form.Text}: the details pane is {split.Panel2.Width} px wide");
            form.Close();
        }
    }

    [Fact]
    public void Audit_history_preview_opens_the_audit_history_window()
    {
        bool opened = false;
        using var manager = new CollectionLocationManagerForm(_paths);
        // A Windows Forms timer ticks on the UI thread, so it keeps firing inside the modal loop
        // that ShowDialog runs; its handler plays the user.
        using var user = new Timer { Interval = 200 };
        int step = 0;
        user.Tick += (_, _) =>
        {
            // step counts ticks; at 200 ms a tick, the 50-tick limit gives up after about 10
            // seconds.
            step++;
            // The last visible form in OpenForms is taken as the window currently on top.
            Form? top = Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Visible);
            // Reaching the audit history window is the success case; it is closed at once.
            if (top is LocationAuditHistoryForm history)
            {
                opened = true;
                history.Close();
            }
            else if (top != manager && top != null && All(top).OfType<Button>().FirstOrDefault(button => button.Text == "Preview") is Button preview)
                preview.PerformClick();
            else if (step == 3)
                // Clicked after the tick returns: the timer does not tick again while a handler waits in a dialog.
                manager.BeginInvoke(new Action(All(manager).OfType<Button>().Single(button => button.Text.StartsWith("Audit History...")).PerformClick));
            else if (opened || step > 50)
                foreach (Form form in Application.OpenForms.Cast<Form>().Reverse().ToList())
                    form.Close();
        };
        user.Start();
        // Blocks until the timer's handler closes every form, the manager included.
        manager.ShowDialog();
        user.Stop();

        Assert.True(opened);
    }
}
