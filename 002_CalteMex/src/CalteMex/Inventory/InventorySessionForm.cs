/*
 * Shows one inventory session in a window where a user verifies specimens against the session's
 * expected baseline, records scans from a keyboard-style scanner, the PC camera or a phone, marks
 * items missing, resolves exceptions, exports reports, and pauses or completes the session. The
 * form keeps the loaded InventorySession in _session. Each action that changes it edits that
 * object, saves it through InventorySessionStore, then calls LoadSession, which reads the session
 * back from the store and rebuilds the list, counters and button states. Location-subtree sessions
 * also use InventoryLocationService and need a 'Found at' location before specimen scans are
 * accepted. When institutional inventory management is available, a 30-second timer reloads the
 * session whenever its file's write time is later than the one recorded at the last load.
 */
using DataQualityForms;
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.Licensing;
using CalteMex.LocationTracking;
using CalteMex.Security;
using CalteMex.UI;
using PhoneScanner;
using System.Windows.Forms;

namespace CalteMex.Inventory;

public sealed class InventorySessionForm : Form
{
    private readonly CollectionPaths _paths;
    private readonly InventorySessionStore _store;
    /// <summary>
    /// Identifies the session. LoadSession uses it to load the session, and the refresh timer uses
    /// it to find the session file whose write time is compared.
    /// </summary>
    private readonly Guid _sessionId;
    /// <summary>
    /// Read-only flag from the caller. IsEffectiveReadOnly can also make the form read-only for a
    /// location inventory when the location-management feature is missing.
    /// </summary>
    private readonly bool _readOnly;
    /// <summary>
    /// Receives a specimen file path. When it is null, Open Specimen stays disabled and
    /// double-clicking a row does nothing.
    /// </summary>
    private readonly Action<string>? _openSpecimen;
    /// <summary>
    /// Replaced on every LoadSession. BuildUi does not read it, and the constructor calls
    /// LoadSession before returning, so the null-forgiving initializer never reaches an event
    /// handler.
    /// </summary>
    private InventorySession _session = null!;
    /// <summary>
    /// Set in LoadSession for LocationSubtree sessions and null otherwise. The null-forgiving uses
    /// below sit in code paths that first check IsLocationInventory.
    /// </summary>
    private InventoryLocationService? _locationService;
    private readonly InventoryScanService _scanService;
    /// <summary>
    /// Holds at most one phone scanner window. It is cleared when that window closes or when this
    /// form is disposed.
    /// </summary>
    private PhoneScannerForm? _inventoryPhoneScanner;
    private readonly Label _heading = new();
    private readonly Label _status = new();
    private readonly Label _scope = new();
    private readonly Label _counts = new();
    private readonly ProgressBar _progress = new();
    private readonly TextBox _filter = new();
    private readonly CheckBox _exceptionsOnly = new();
    private readonly ListView _items = new();
    private readonly Button _verify = new();
    private readonly Button _unverify = new();
    private readonly Button _recordFound = new();
    private readonly Button _markMissing = new();
    private readonly Button _open = new();
    private readonly Button _pauseResume = new();
    private readonly Button _complete = new();
    private readonly Button _resolveException = new();
    private readonly Button _history = new();
    private readonly Button _export = new();
    private readonly Button _team = new();
    private readonly TextBox _scanInput = new();
    private readonly Button _scanProcess = new();
    private readonly Button _scanCamera = new();
    private readonly Button _scanPhone = new();
    private readonly ComboBox _observedLocation = new();
    private readonly Label _foundAtLabel = new();
    private readonly Label _scanStatus = new();
    /// <summary>
    /// Polls for saves made by other users. It is enabled at construction only if institutional
    /// inventory management is available.
    /// </summary>
    private readonly System.Windows.Forms.Timer _institutionalRefreshTimer = new()
    {
        Interval = 30_000
    };
    /// <summary>
    /// Session file write time recorded at the last successful LoadSession. If reading the time
    /// fails, it keeps its previous value.
    /// </summary>
    private DateTime _lastLoadedSessionWriteUtc = DateTime.MinValue;

    /// <summary>
    /// Most rows ever placed in the ListView. When more items match, the counters text tells the
    /// user to filter.
    /// </summary>
    private const int LargeInventoryDisplayLimit = 5_000;
    /// <summary>
    /// Written by RefreshItemsView and read by UpdateCounters, so RefreshItemsView has to run first
    /// for the notice to be correct.
    /// </summary>
    private bool _displayIsCapped;

    /// <summary>
    /// The order is required: services are built from paths, BuildUi creates every control, and
    /// LoadSession fills them. LoadSession throws InvalidOperationException when the store returns
    /// no session, so construction fails for an unknown session id.
    /// </summary>
    public InventorySessionForm(
        CollectionPaths paths,
        Guid sessionId,
        bool readOnly,
        Action<string>? openSpecimen = null)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _store = new InventorySessionStore(paths);
        _scanService = new InventoryScanService(paths);
        _sessionId = sessionId;
        _readOnly = readOnly;
        _openSpecimen = openSpecimen;

        Text = "Inventory Session";
        CalteMex.Help.WinForms.HtmlHelpService.SetContext(this, CalteMex.Help.WinForms.HelpContextIds.InventorySession);
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1400, 820);
        MinimumSize = new Size(1040, 650);

        BuildUi();

        // The five scan controls share one help topic. The Found-at controls and each action
        // button point at their own topics.
        CalteMex.Help.WinForms.HtmlHelpService.SetContext(_scanInput, CalteMex.Help.WinForms.HelpContextIds.InventoryQrBarcodeScanning);
        CalteMex.Help.WinForms.HtmlHelpService.SetContext(_scanProcess, CalteMex.Help.WinForms.HelpContextIds.InventoryQrBarcodeScanning);
        CalteMex.Help.WinForms.HtmlHelpService.SetContext(_scanCamera, CalteMex.Help.WinForms.HelpContextIds.InventoryQrBarcodeScanning);
        CalteMex.Help.WinForms.HtmlHelpService.SetContext(_scanPhone, CalteMex.Help.WinForms.HelpContextIds.InventoryQrBarcodeScanning);
        CalteMex.Help.WinForms.HtmlHelpService.SetContext(_scanStatus, CalteMex.Help.WinForms.HelpContextIds.InventoryQrBarcodeScanning);
        CalteMex.Help.WinForms.HtmlHelpService.SetContext(_observedLocation, CalteMex.Help.WinForms.HelpContextIds.LocationInventory);
        CalteMex.Help.WinForms.HtmlHelpService.SetContext(_foundAtLabel, CalteMex.Help.WinForms.HelpContextIds.LocationInventory);
        CalteMex.Help.WinForms.HtmlHelpService.SetContext(_recordFound, CalteMex.Help.WinForms.HelpContextIds.RecordObservedInventorySpecimen);
        CalteMex.Help.WinForms.HtmlHelpService.SetContext(_markMissing, CalteMex.Help.WinForms.HelpContextIds.LocationInventory);
        CalteMex.Help.WinForms.HtmlHelpService.SetContext(_resolveException, CalteMex.Help.WinForms.HelpContextIds.InventoryExceptionResolution);
        CalteMex.Help.WinForms.HtmlHelpService.SetContext(_history, CalteMex.Help.WinForms.HelpContextIds.SpecimenInventoryHistory);
        CalteMex.Help.WinForms.HtmlHelpService.SetContext(_export, CalteMex.Help.WinForms.HelpContextIds.InventoryReports);
        CalteMex.Help.WinForms.HtmlHelpService.SetContext(_team, CalteMex.Help.WinForms.HelpContextIds.InventoryTeam);
        // The Tick handler checks the feature again, so it returns early even if the timer is
        // running while the feature is off.
        _institutionalRefreshTimer.Tick += RefreshInstitutionalInventoryIfChanged;
        _institutionalRefreshTimer.Enabled = FeatureManager.IsAvailable(CalteMexFeature.InstitutionalInventoryManagement);

        // Must follow BuildUi because LoadSession writes into the labels, list and combo box that
        // BuildUi configured.
        LoadSession();
        // Focus is moved on Shown because a control on a form that is not yet visible cannot take
        // focus.
        Shown += (_, _) => FocusScanInput();

        CalteMex.Theming.ApplicationThemeManager.Register(this);
    }

    /// <summary>
    /// Stops the polling timer so no tick reaches a disposing form, and closes a phone scanner
    /// window that is still open. Any exception from closing it is ignored, so base disposal still
    /// runs.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _institutionalRefreshTimer.Stop();
            _institutionalRefreshTimer.Dispose();

            if (_inventoryPhoneScanner is not null)
            {
                try
                {
                    _inventoryPhoneScanner.Close();
                }
                catch
                {
                }

                _inventoryPhoneScanner = null;
            }
        }

        base.Dispose(disposing);
    }


    /// <summary>
    /// Location inventories are recognised only by this ScopeType string. Every other scope is
    /// shown and handled as an entire-collection inventory.
    /// </summary>
    private bool IsLocationInventory =>
        _session.ScopeType == "LocationSubtree";

    /// <summary>
    /// A location inventory opens read-only when location management is unavailable, even if the
    /// caller allowed editing.
    /// </summary>
    private bool IsEffectiveReadOnly =>
        _readOnly || (IsLocationInventory && !FeatureManager.IsAvailable(CalteMexFeature.InventoryLocationManagement));

    /// <summary>
    /// Lays out seven rows from top to bottom: heading and status, scope, progress and counts, the
    /// two scan rows, the filter, the item list, and the action buttons.
    /// </summary>
    private void BuildUi()
    {
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(10),
            ColumnCount = 1,
            RowCount = 7
        };
        // The fixed rows total 58+36+48+84+36+84 = 346 pixels plus 20 of padding. Only the list
        // row (100 percent) stretches with the window.
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 84));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 84));
        Controls.Add(grid);

        var summary = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2
        };
        summary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        summary.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 300));

        _heading.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
        _heading.Dock = DockStyle.Fill;
        _heading.TextAlign = ContentAlignment.MiddleLeft;
        _status.Dock = DockStyle.Fill;
        _status.TextAlign = ContentAlignment.MiddleRight;
        summary.Controls.Add(_heading, 0, 0);
        summary.Controls.Add(_status, 1, 0);
        grid.Controls.Add(summary, 0, 0);

        _scope.Dock = DockStyle.Fill;
        _scope.TextAlign = ContentAlignment.MiddleLeft;
        _scope.AutoEllipsis = true;
        grid.Controls.Add(_scope, 0, 1);

        var metrics = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2
        };
        metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 520));
        _progress.Dock = DockStyle.Fill;
        _counts.Dock = DockStyle.Fill;
        _counts.TextAlign = ContentAlignment.MiddleRight;
        metrics.Controls.Add(_progress, 0, 0);
        metrics.Controls.Add(_counts, 1, 0);
        grid.Controls.Add(metrics, 0, 2);

        var scanPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = new Padding(0, 2, 0, 2)
        };
        // Scan row above and Found-at row below. 40+38 plus the 2-pixel top and bottom margins
        // gives 82, which fits the 84-pixel grid row.
        scanPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        scanPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));

        var scanRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false
        };
        scanRow.Controls.Add(new Label
        {
            Text = "QR / barcode [INSTITUTIONAL]",
            AutoSize = true,
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            Margin = new Padding(3, 9, 8, 3)
        });
        _scanInput.Width = 330;
        _scanInput.Font = new Font("Consolas", 10F);
        _scanInput.PlaceholderText = "Scan FCSPEC... / FCLOC... then Enter";
        // Enter in this box triggers the scan, so scanners that type the code and then Enter work
        // without a click.
        _scanInput.KeyDown += ScanInput_KeyDown;
        scanRow.Controls.Add(_scanInput);

        _scanProcess.Text = "Record Scan";
        _scanProcess.AutoSize = true;
        _scanProcess.Click += (_, _) => ProcessScanInput();
        scanRow.Controls.Add(_scanProcess);

        _scanCamera.Text = "PC Camera...";
        _scanCamera.AutoSize = true;
        _scanCamera.Click += (_, _) => ScanWithCameraOnPc();
        scanRow.Controls.Add(_scanCamera);

        _scanPhone.Text = "Phone Scanner...";
        _scanPhone.AutoSize = true;
        _scanPhone.Click += (_, _) => OpenPhoneScanner();
        scanRow.Controls.Add(_scanPhone);
        scanPanel.Controls.Add(scanRow, 0, 0);

        var locationRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false
        };
        _foundAtLabel.Text = "Found at (exact location)";
        _foundAtLabel.AutoSize = true;
        _foundAtLabel.Margin = new Padding(3, 8, 7, 3);
        locationRow.Controls.Add(_foundAtLabel);
        // DropDownList rejects typed text, so the selection is always one of the LocationChoice
        // entries or nothing.
        _observedLocation.DropDownStyle = ComboBoxStyle.DropDownList;
        _observedLocation.Width = 500;
        locationRow.Controls.Add(_observedLocation);
        _scanStatus.AutoSize = true;
        _scanStatus.Margin = new Padding(12, 8, 3, 3);
        _scanStatus.Text = "Ready.";
        locationRow.Controls.Add(_scanStatus);
        scanPanel.Controls.Add(locationRow, 0, 1);

        grid.Controls.Add(scanPanel, 0, 3);

        var filterRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false
        };
        filterRow.Controls.Add(new Label { Text = "Filter", AutoSize = true, Margin = new Padding(3, 8, 6, 3) });
        _filter.Width = 360;
        // Filter and Exceptions only rebuild the rows from the in-memory session. Nothing is
        // reloaded or saved.
        _filter.TextChanged += (_, _) => RefreshItemsView();
        filterRow.Controls.Add(_filter);
        _exceptionsOnly.Text = "Exceptions only";
        _exceptionsOnly.AutoSize = true;
        _exceptionsOnly.Margin = new Padding(14, 7, 3, 3);
        _exceptionsOnly.CheckedChanged += (_, _) => RefreshItemsView();
        filterRow.Controls.Add(_exceptionsOnly);
        grid.Controls.Add(filterRow, 0, 4);

        _items.Dock = DockStyle.Fill;
        _items.View = View.Details;
        _items.FullRowSelect = true;
        // Several rows can be selected for the verify, unverify and missing actions. History and
        // Resolve Exception need exactly one selected row.
        _items.MultiSelect = true;
        // Keeps selected rows highlighted while focus is in the scan box or on a button.
        _items.HideSelection = false;
        _items.ShowItemToolTips = true;
        _items.Columns.Add("Inventory", 120);
        _items.Columns.Add("Record title", 210);
        _items.Columns.Add("Expected?", 80);
        _items.Columns.Add("Status", 120);
        _items.Columns.Add("Expected location", 270);
        _items.Columns.Add("Observed location", 270);
        _items.Columns.Add("Checked at", 145);
        _items.Columns.Add("Checked by", 120);
        _items.Columns.Add("Scan source", 105);
        _items.Columns.Add("Exception resolution", 190);
        // Selection changes only re-evaluate the buttons that depend on a single selected item.
        _items.SelectedIndexChanged += (_, _) => UpdateExceptionActionState();
        _items.DoubleClick += (_, _) => OpenSelectedSpecimen();
        grid.Controls.Add(_items, 0, 5);

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true
        };
        _verify.Text = "Verify Selected";
        _verify.AutoSize = true;
        _verify.Click += (_, _) => VerifySelected(true);
        _unverify.Text = "Mark Not Checked";
        _unverify.AutoSize = true;
        _unverify.Click += (_, _) => VerifySelected(false);
        _recordFound.Text = "Record Found Specimen...";
        _recordFound.AutoSize = true;
        _recordFound.Click += (_, _) => RecordObservedSpecimen();
        _markMissing.Text = "Mark Missing";
        _markMissing.AutoSize = true;
        _markMissing.Click += (_, _) => MarkSelectedMissing();
        _open.Text = "Open Specimen";
        _open.AutoSize = true;
        _open.Click += (_, _) => OpenSelectedSpecimen();
        // Its text is set by UpdateActionState depending on whether the session is paused.
        _pauseResume.AutoSize = true;
        _pauseResume.Click += (_, _) => PauseResumeInventory();
        _complete.Text = "Complete Inventory";
        _complete.AutoSize = true;
        _complete.Click += (_, _) => CompleteInventory();
        _resolveException.Text = "Resolve Exception...";
        _resolveException.AutoSize = true;
        _resolveException.Click += (_, _) => ResolveSelectedException();
        _history.Text = "Inventory History...";
        _history.AutoSize = true;
        _history.Click += (_, _) => OpenSelectedHistory();
        _export.Text = "Export Report...";
        _export.AutoSize = true;
        _export.Click += (_, _) => ExportInventoryReport();
        _team.Text = "Team... [INSTITUTIONAL]";
        _team.AutoSize = true;
        _team.Click += (_, _) => ManageInventoryTeam();

        var close = new Button { Text = "Close", AutoSize = true };
        close.Click += (_, _) => Close();
        actions.Controls.Add(_verify);
        actions.Controls.Add(_unverify);
        actions.Controls.Add(_recordFound);
        actions.Controls.Add(_markMissing);
        actions.Controls.Add(_open);
        actions.Controls.Add(_resolveException);
        actions.Controls.Add(_history);
        actions.Controls.Add(_export);
        actions.Controls.Add(_team);
        actions.Controls.Add(_pauseResume);
        actions.Controls.Add(_complete);
        actions.Controls.Add(close);
        grid.Controls.Add(actions, 0, 6);
    }


    /// <summary>
    /// Reads the session again from the store and rebuilds everything derived from it. Callers use
    /// it after each save, so the window shows what was stored. The selected Found-at location is
    /// captured before the reload and passed back in, so it survives reloads as long as it is still
    /// in scope.
    /// </summary>
    private void LoadSession()
    {
        var preferredObservedLocationId = GetSelectedObservedLocationId();
        _session = _store.Load(_sessionId) ?? throw new InvalidOperationException("The inventory session could not be loaded.");
        // The write time is kept for the refresh timer. A failure to read it is ignored and leaves
        // the previous value in place.
        try { _lastLoadedSessionWriteUtc = File.GetLastWriteTimeUtc(_store.GetSessionFile(_sessionId)); } catch { }
        // Recreated on every load. It stays null for whole-collection sessions, which is why
        // location-only actions check IsLocationInventory first.
        _locationService = IsLocationInventory ? new InventoryLocationService(_paths) : null;
        LoadObservedLocations(preferredObservedLocationId);
        _heading.Text = $"{_session.InventoryNumber} — {_session.Title}";
        // Example with descendants included, institutional management on and three assigned users:
        // "Location scope: <path>  •  includes descendants  •  Team: 3 assigned  •  Shared
        // refresh: 30 s".
        _scope.Text = $"{(IsLocationInventory
            ? $"Location scope: {_session.ScopeLocationPathSnapshot ?? "Unknown location"}{(_session.IncludeDescendantLocations ? "  •  includes descendants" : "")}"
            : "Scope: Entire collection")}{(FeatureManager.IsAvailable(CalteMexFeature.InstitutionalInventoryManagement) ? $"  •  Team: {_session.AssignedUsers.Count:N0} assigned  •  Shared refresh: 30 s" : string.Empty)}";
        // Adds "[Read-only]" whenever IsEffectiveReadOnly is true, including the case where the
        // location feature is missing.
        _status.Text = FormatSessionStatus(_session.Status) + (IsEffectiveReadOnly ? "  [Read-only]" : string.Empty);
        // RefreshItemsView must come before UpdateCounters because it sets _displayIsCapped.
        RefreshItemsView();
        UpdateCounters();
        UpdateActionState();
    }

    /// <summary>
    /// Builds list rows from _session.Items. It first applies Exceptions only, then the filter
    /// text. The filter matches case-insensitively against the inventory number, title, displayed
    /// status, expected and observed paths, resolution text and resolution note.
    /// </summary>
    private void RefreshItemsView()
    {
        IEnumerable<InventorySessionItem> source = _session.Items;
        if (_exceptionsOnly.Checked)
            source = source.Where(item => item.HasException);

        var filter = _filter.Text.Trim();
        if (filter.Length > 0)
        {
            // Status is matched by its display text, so typing "Missing" finds items whose stored
            // status is NotFound.
            source = source.Where(item =>
                (item.InventoryNumberSnapshot ?? string.Empty).Contains(filter, StringComparison.OrdinalIgnoreCase)
                || (item.RecordTitleSnapshot ?? string.Empty).Contains(filter, StringComparison.OrdinalIgnoreCase)
                || FormatInventoryStatus(item.Status).Contains(filter, StringComparison.OrdinalIgnoreCase)
                || (item.ExpectedCurrentLocationPathSnapshot ?? string.Empty).Contains(filter, StringComparison.OrdinalIgnoreCase)
                || (item.ObservedLocationPathSnapshot ?? string.Empty).Contains(filter, StringComparison.OrdinalIgnoreCase)
                || FormatExceptionResolution(item).Contains(filter, StringComparison.OrdinalIgnoreCase)
                || (item.ExceptionResolutionNote ?? string.Empty).Contains(filter, StringComparison.OrdinalIgnoreCase));
        }

        // Rows are sorted by issue priority only when a filter or Exceptions only is active.
        // Otherwise they keep the session's own order, and the total is read from the item count
        // without running the query.
        var shouldOrder = _exceptionsOnly.Checked || filter.Length > 0;
        // With a filter, Count() runs the query here and it runs again when rows are built below.
        var totalMatching = shouldOrder ? source.Count() : _session.Items.Count;

        if (shouldOrder)
        {
            source = source
                .OrderBy(item => InventoryIssuePriority(item.Status))
                .ThenBy(item => item.InventoryNumberSnapshot, StringComparer.CurrentCultureIgnoreCase);
        }

        // Example: 12,000 items and no filter give totalMatching 12,000, so the cap flag is set
        // and only the first 5,000 rows are added.
        _displayIsCapped = totalMatching > LargeInventoryDisplayLimit;
        source = source.Take(LargeInventoryDisplayLimit);

        // Repainting is suspended while up to 5,000 rows are added. The finally block makes sure
        // EndUpdate runs even if building a row throws.
        _items.BeginUpdate();
        try
        {
            _items.Items.Clear();
            foreach (var item in source)
            {
                // The row's Tag holds the specimen id. Every selection helper uses it to find the
                // matching session item.
                var row = new ListViewItem(item.InventoryNumberSnapshot ?? string.Empty) { Tag = item.SpecimenId };
                row.SubItems.Add(item.RecordTitleSnapshot ?? string.Empty);
                row.SubItems.Add(item.IsExpected ? "Yes" : "No");
                row.SubItems.Add(FormatInventoryStatus(item.Status));
                row.SubItems.Add(item.ExpectedCurrentLocationPathSnapshot ?? string.Empty);
                row.SubItems.Add(item.ObservedLocationPathSnapshot ?? string.Empty);
                // Shown in local time. An item that was never checked gets an empty cell.
                row.SubItems.Add(item.VerifiedAt?.LocalDateTime.ToString("yyyy-MM-dd HH:mm") ?? string.Empty);
                row.SubItems.Add(item.VerifiedBy ?? string.Empty);
                row.SubItems.Add(FormatScanSource(item.LastScanSource));
                row.SubItems.Add(FormatExceptionResolution(item));
                // The resolution note becomes the row tooltip, wrapped at 72 characters.
                row.ToolTipText = ToolTipTextFormatter.Wrap(item.ExceptionResolutionNote ?? string.Empty, 72);
                _items.Items.Add(row);
            }
        }
        finally
        {
            _items.EndUpdate();
        }

        // The rows were replaced, so the single-selection buttons are re-evaluated.
        UpdateExceptionActionState();
    }

    /// <summary>
    /// Progress divides resolved expected items by the expected count. For example, 150 of 400
    /// gives 37.5, and Math.Round's default round-half-to-even turns it into 38. An empty baseline
    /// gives 0 instead of dividing by zero. Clamp keeps the bar value within 0 to 100.
    /// </summary>
    private void UpdateCounters()
    {
        var total = _session.ExpectedCount;
        var percent = total == 0 ? 0 : (int)Math.Round(_session.ResolvedExpectedCount * 100.0 / total);
        _progress.Minimum = 0;
        _progress.Maximum = 100;
        _progress.Value = Math.Clamp(percent, 0, 100);
        if (IsLocationInventory)
        {
            // The percentage in this text is the session's own ProgressPercent with one decimal,
            // not the bar's rounded value.
            _counts.Text =
                $"Verified {_session.VerifiedCount:N0} / {total:N0}" +
                $"   •   Remaining {_session.RemainingCount:N0}" +
                $"   •   Exceptions {_session.ExceptionCount:N0}" +
                $"   •   Open {_session.OpenExceptionCount:N0}" +
                $"   •   {_session.ProgressPercent:0.0}%" +
                (_displayIsCapped ? "   •   Display capped at 5,000 — use Filter" : string.Empty);
            return;
        }

        _counts.Text =
            $"Verified {_session.VerifiedCount:N0} / {total:N0}" +
            $"   •   Remaining {_session.RemainingCount:N0}" +
            $"   •   Exceptions {_session.ExceptionCount:N0}" +
            $"   •   Open {_session.OpenExceptionCount:N0}" +
            $"   •   {_session.ProgressPercent:0.0}%" +
            (_displayIsCapped ? "   •   Display capped at 5,000 — use Filter" : string.Empty);
    }

    /// <summary>
    /// Button state depends on three facts: effective read-only, Completed and Paused. "editable"
    /// (not read-only and not completed) enables Pause/Resume and Team. "active" (editable and not
    /// paused) also enables verifying, completing and, with the QR/barcode feature, scanning.
    /// </summary>
    private void UpdateActionState()
    {
        var completed = _session.Status == "Completed";
        var paused = _session.Status == "Paused";
        var editable = !IsEffectiveReadOnly && !completed;
        var active = editable && !paused;
        _verify.Enabled = active;
        _unverify.Enabled = active;
        // Record Found and Mark Missing only make sense for location inventories, so they are
        // hidden rather than just disabled for other sessions.
        _recordFound.Visible = IsLocationInventory;
        _recordFound.Enabled = active && IsLocationInventory;
        _markMissing.Visible = IsLocationInventory;
        _markMissing.Enabled = active && IsLocationInventory;
        _pauseResume.Enabled = editable;
        _pauseResume.Text = paused ? "Resume Inventory" : "Pause Inventory";
        _complete.Enabled = active;
        _open.Enabled = _openSpecimen is not null;
        _export.Enabled = true;
        _team.Visible = FeatureManager.IsAvailable(CalteMexFeature.InstitutionalInventoryManagement);
        _team.Enabled = _team.Visible && editable;
        UpdateExceptionActionState();

        // Scanning needs both the QR/barcode feature and an active session. The Found-at picker is
        // further limited to location inventories.
        var scanLicenced = FeatureManager.IsAvailable(CalteMexFeature.QrBarcodeTracking);
        var scanEnabled = active && scanLicenced;
        _scanInput.Enabled = scanEnabled;
        _scanProcess.Enabled = scanEnabled;
        _scanCamera.Enabled = scanEnabled;
        _scanPhone.Enabled = scanEnabled;
        _foundAtLabel.Visible = IsLocationInventory;
        _observedLocation.Visible = IsLocationInventory;
        _observedLocation.Enabled = scanEnabled && IsLocationInventory;
        // The status text is replaced only in the unlicensed and paused cases. Otherwise the
        // message from the last scan stays visible.
        if (!scanLicenced)
        {
            _scanStatus.Text = "QR/barcode inventory scanning requires INSTITUTIONAL.";
            _scanStatus.ForeColor = SystemColors.GrayText;
        }
        else if (!active && _session.Status == "Paused")
        {
            _scanStatus.Text = "Resume the inventory to scan specimens.";
            _scanStatus.ForeColor = SystemColors.GrayText;
        }
    }

    /// <summary>
    /// Applies a manual decision to the selected rows. With verified false, selected items outside
    /// the expected baseline are removed from the session, and the other selected items return to
    /// NotChecked with their observation and scan data cleared. With verified true, only expected
    /// items change and are marked as Manual. Location inventories go through the location service;
    /// other sessions are set to Verified directly.
    /// </summary>
    private void VerifySelected(bool verified)
    {
        // Returns silently unless the form is editable and the session is InProgress.
        if (IsEffectiveReadOnly || _session.Status != "InProgress")
            return;

        var specimenIds = GetSelectedSpecimenIds();
        if (specimenIds.Length == 0)
        {
            MessageBox.Show(this, "Select one or more specimens first.", "Inventory", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var user = CurrentUser();
        // All items in this batch share one user and one timestamp.
        var now = DateTimeOffset.Now;
        var selected = specimenIds.ToHashSet();
        if (!verified)
        {
            // The removal runs first, so the reset loop below only touches selected items that are
            // expected.
            _session.Items.RemoveAll(item => !item.IsExpected && selected.Contains(item.SpecimenId));
            foreach (var item in _session.Items.Where(item => selected.Contains(item.SpecimenId)))
            {
                item.Status = "NotChecked";
                item.VerifiedAt = null;
                item.VerifiedBy = null;
                item.ObservedLocationId = null;
                item.ObservedLocationPathSnapshot = null;
                item.LastScanSource = null;
                item.LastScannedCode = null;
                item.LastScanDevice = null;
            }
        }
        else if (IsLocationInventory)
        {
            foreach (var specimenId in specimenIds)
            {
                // A null result from FindItem counts as not expected, so ids missing from the
                // session are skipped along with unexpected finds.
                var isExpected = _session.FindItem(specimenId)?.IsExpected == true;
                if (!isExpected)
                    continue;

                var item = _locationService!.MarkExpectedFoundAtRecordedLocation(_session, specimenId, user, now);

                // These menu actions are safe manual reconciliations from the
                // frozen baseline. They are different from pressing Enter on
                // a normal QR/barcode scan field, so clear the scanner-source
                // metadata before recording the final inventory decision.
                item.LastScanSource = "Manual";
                item.LastScannedCode = null;
                item.LastScanDevice = null;
            }
        }
        else
        {
            // Whole-collection sessions set Verified, the time and the user directly on each
            // selected expected item.
            foreach (var item in _session.Items.Where(item => item.IsExpected && selected.Contains(item.SpecimenId)))
        {
            item.Status = "Verified";
            item.VerifiedAt = now;
            item.VerifiedBy = user;
            item.LastScanSource = "Manual";
            item.LastScannedCode = null;
            item.LastScanDevice = null;
        }
        }

        SaveAndReload();
    }

    /// <summary>
    /// Records a specimen found during a location inventory through RecordSpecimenFoundForm. When
    /// exactly one row is selected, its inventory number pre-fills the dialog. The location service
    /// decides the item's status; WrongLocation and Unexpected results are reported after the save
    /// and reload. An exception from the service or the save is shown in an error box and the
    /// session is not reloaded.
    /// </summary>
    private void RecordObservedSpecimen()
    {
        if (IsEffectiveReadOnly || !IsLocationInventory || _session.Status != "InProgress")
            return;

        string? typed = null;
        // With zero or several rows selected, typed stays null and the dialog starts empty.
        if (_items.SelectedItems.Count == 1 && _items.SelectedItems[0].Tag is Guid selectedId)
            typed = _session.FindItem(selectedId)?.InventoryNumberSnapshot;

        using var dialog = new RecordSpecimenFoundForm(_paths, _session, typed);
        CalteMex.Theming.ApplicationThemeManager.Register(dialog);
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        try
        {
            var item = _locationService!.RecordObservedSpecimen(
                _session,
                dialog.SpecimenIdentifier,
                dialog.ObservedLocationId,
                CurrentUser());
            item.LastScanSource = "Manual";
            item.LastScannedCode = null;
            item.LastScanDevice = null;

            // Saving must happen before LoadSession, because LoadSession replaces _session with
            // the stored copy and any unsaved change would be dropped.
            _store.Save(_session);
            LoadSession();
            // item still refers to the object from before the reload. It is only read for its id,
            // status and paths, which were already set before the save.
            SelectSpecimen(item.SpecimenId);

            if (item.Status == "WrongLocation")
            {
                MessageBox.Show(
                    this,
                    $"Location discrepancy recorded.{Environment.NewLine}{Environment.NewLine}Expected: {item.ExpectedCurrentLocationPathSnapshot ?? "No recorded location"}{Environment.NewLine}Found: {item.ObservedLocationPathSnapshot ?? "Unknown"}",
                    "Wrong Location",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            else if (item.Status == "Unexpected")
            {
                MessageBox.Show(
                    this,
                    "This specimen was not part of the frozen expected baseline and has been recorded as Unexpected. Its specimen location was not changed.",
                    "Unexpected Specimen",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Record Specimen Found", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Passes every selected id to the location service, which decides which of them become
    /// missing, then saves and reloads.
    /// </summary>
    private void MarkSelectedMissing()
    {
        if (IsEffectiveReadOnly || !IsLocationInventory || _session.Status != "InProgress")
            return;

        var specimenIds = GetSelectedSpecimenIds();
        if (specimenIds.Length == 0)
        {
            MessageBox.Show(this, "Select one or more expected specimens first.", "Inventory", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        _locationService!.MarkMissing(_session, specimenIds, CurrentUser());
        SaveAndReload();
    }

    /// <summary>
    /// Fills the Found-at picker with the session's scope locations, sorted by display path, and
    /// picks a default. The order of preference is the id passed in, then the single location when
    /// there is only one, then the scope root when descendants are excluded. An id that is not in
    /// the list leaves nothing selected.
    /// </summary>
    private void LoadObservedLocations(Guid? preferredLocationId)
    {
        _observedLocation.BeginUpdate();
        try
        {
            _observedLocation.Items.Clear();
            // Whole-collection sessions leave the picker empty. The early return still runs the
            // finally block, so EndUpdate always pairs with BeginUpdate.
            if (!IsLocationInventory || _locationService is null)
                return;

            var locations = _locationService.Catalog.Locations
                .Where(location => _session.ScopeLocationIds.Contains(location.Id))
                .Select(location => new LocationChoice(
                    location.Id,
                    CollectionLocationStore.GetDisplayPath(_locationService.Catalog, location.Id, " › ")))
                .OrderBy(location => location.DisplayPath, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            foreach (var location in locations)
                _observedLocation.Items.Add(location);

            var selectedId = preferredLocationId;
            // Example: a one-drawer scope with no earlier choice yields one location, so it is
            // selected by the count rule before the scope-root rule is tried.
            if (selectedId is null && locations.Count == 1)
                selectedId = locations[0].Id;
            else if (selectedId is null && !_session.IncludeDescendantLocations && _session.ScopeLocationId.HasValue)
                selectedId = _session.ScopeLocationId.Value;

            if (selectedId.HasValue)
            {
                for (var index = 0; index < _observedLocation.Items.Count; index++)
                {
                    if (_observedLocation.Items[index] is LocationChoice option && option.Id == selectedId.Value)
                    {
                        _observedLocation.SelectedIndex = index;
                        return;
                    }
                }
            }
        }
        finally
        {
            _observedLocation.EndUpdate();
        }
    }

    /// <summary>
    /// Null when nothing is selected. For location inventories, RecordCodeScan and
    /// EnsureObservedLocationSelected treat that as a missing Found-at location.
    /// </summary>
    private Guid? GetSelectedObservedLocationId() =>
        (_observedLocation.SelectedItem as LocationChoice)?.Id;

    /// <summary>
    /// Called after a location code is scanned. An id that is not in the picker leaves the current
    /// selection unchanged.
    /// </summary>
    private void SelectObservedLocation(Guid locationId)
    {
        for (var index = 0; index < _observedLocation.Items.Count; index++)
        {
            if (_observedLocation.Items[index] is LocationChoice option && option.Id == locationId)
            {
                _observedLocation.SelectedIndex = index;
                return;
            }
        }
    }

    /// <summary>
    /// Skipped when scanning is disabled, because a disabled text box cannot take focus.
    /// </summary>
    private void FocusScanInput()
    {
        if (_scanInput.Enabled)
            _scanInput.Focus();
    }

    /// <summary>
    /// Only Enter acts. SuppressKeyPress stops the key from being passed on to the single-line text
    /// box.
    /// </summary>
    private void ScanInput_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter)
            return;
        e.SuppressKeyPress = true;
        ProcessScanInput();
    }

    /// <summary>
    /// Handles one code typed or sent by a scanner. The box is cleared first, so the next scan
    /// starts empty even if this one fails. A code the scan service resolves as a location only
    /// changes the Found-at selection; any other code is recorded as a PC scanner specimen scan.
    /// Errors go to the status label with the Hand sound, and focus returns to the box afterwards.
    /// </summary>
    private void ProcessScanInput()
    {
        var raw = _scanInput.Text.Trim();
        _scanInput.Clear();
        if (raw.Length == 0)
            return;

        try
        {
            // A resolved location can still carry an error text. That case is thrown so it takes
            // the same error path as a failed specimen scan.
            if (_scanService.TryResolveLocationCode(_session, raw, out var resolvedLocationId, out var locationPath, out var locationError))
            {
                if (!string.IsNullOrWhiteSpace(locationError))
                    throw new InvalidOperationException(locationError);
                SelectObservedLocation(resolvedLocationId);
                SetScanStatus($"Scanning at: {locationPath}", false);
                // Asterisk marks success here and in RecordCodeScan, Exclamation marks a result
                // needing review, and Hand marks an error.
                System.Media.SystemSounds.Asterisk.Play();
                return;
            }

            RecordCodeScan(raw, "PcScanner", "Keyboard / USB / Bluetooth scanner");
        }
        catch (Exception ex)
        {
            SetScanStatus(ex.Message, true, true);
            System.Media.SystemSounds.Hand.Play();
        }
        finally
        {
            if (_scanInput.Enabled)
                _scanInput.Focus();
        }
    }

    /// <summary>
    /// Checks the feature, session state and Found-at choice up front with dialogs, then opens the
    /// camera dialog. Cancelling, or a result without a specimen id, records nothing. A scanned id
    /// is turned into a specimen code so it goes through the same RecordCodeScan path as typed
    /// codes.
    /// </summary>
    private void ScanWithCameraOnPc()
    {
        if (!EnsureCanAcceptScans(showDialog: true) || !EnsureObservedLocationSelected())
            return;

        try
        {
            using var scanner = new SpecimenScanDialog(
                "Inventory — Scan Specimen by QR / Barcode Camera",
                "Point the laptop/PC camera at a CalteMex specimen QR code or barcode. The scan will be recorded in the open inventory.");
            if (scanner.ShowDialog(this) != DialogResult.OK || scanner.ScannedSpecimenId is not Guid specimenId)
                return;
            RecordCodeScan(LocationTracking.LocationScanCodeService.ForSpecimen(specimenId), "PcCamera", "PC camera");
        }
        catch (Exception ex)
        {
            SetScanStatus(ex.Message, true, true);
            MessageBox.Show(this, ex.Message, "Inventory Camera Scan", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Brings an existing, undisposed phone scanner window forward instead of opening a second one.
    /// Otherwise it creates a window in inventory mode and subscribes to its scan and close events.
    /// </summary>
    private void OpenPhoneScanner()
    {
        if (!EnsureCanAcceptScans(showDialog: true) || !EnsureObservedLocationSelected())
            return;

        if (_inventoryPhoneScanner is not null && !_inventoryPhoneScanner.IsDisposed)
        {
            _inventoryPhoneScanner.Show();
            _inventoryPhoneScanner.BringToFront();
            _inventoryPhoneScanner.Activate();
            return;
        }

        try
        {
            _inventoryPhoneScanner = new PhoneScannerForm(
                inventoryMode: true,
                hideAfterSuccess: false);
            _inventoryPhoneScanner.SpecimenScanReceived += InventoryPhoneScanner_SpecimenScanReceived;
            _inventoryPhoneScanner.FormClosed += InventoryPhoneScannerClosed;
            // Showing it with this form as owner keeps the scanner window above the inventory
            // window.
            _inventoryPhoneScanner.Show(this);
        }
        catch (Exception ex)
        {
            SetScanStatus(ex.Message, true, true);
            MessageBox.Show(this, ex.Message, "Inventory Phone Scanner", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Unsubscribes both handlers and forgets the window, so the next Phone Scanner click creates a
    /// new one.
    /// </summary>
    private void InventoryPhoneScannerClosed(object? sender, FormClosedEventArgs e)
    {
        if (sender is PhoneScannerForm form)
        {
            form.SpecimenScanReceived -= InventoryPhoneScanner_SpecimenScanReceived;
            form.FormClosed -= InventoryPhoneScannerClosed;
        }
        _inventoryPhoneScanner = null;
    }

    /// <summary>
    /// Runs for each code the phone sends. The checks are repeated without dialogs because the
    /// session state may have changed since the window opened. Failures go back to the phone
    /// through MarkError. A recorded status is mapped to a short result type, and any status not
    /// listed is reported as "recorded".
    /// </summary>
    private void InventoryPhoneScanner_SpecimenScanReceived(object? sender, LookupRequest e)
    {
        try
        {
            if (!EnsureCanAcceptScans(showDialog: false))
            {
                e.MarkError("The inventory is not currently accepting scans. Resume the inventory on the CalteMex computer.");
                return;
            }
            if (!EnsureObservedLocationSelected(showDialog: false))
            {
                e.MarkError("Select the exact 'Found at' location in the Inventory Session on the CalteMex computer before scanning this location inventory.");
                return;
            }

            // Names the device "Phone " followed by the remote address when one is given, and
            // "Phone browser" otherwise.
            var device = string.IsNullOrWhiteSpace(e.RemoteAddress) ? "Phone browser" : "Phone " + e.RemoteAddress;
            var result = RecordCodeScan(e.RawCode, "Phone", device);
            var resultType = result.Status switch
            {
                "WrongLocation" => "wrong_location",
                "Unexpected" => "unexpected",
                "Verified" => "verified",
                _ => "recorded"
            };
            e.Complete(resultType, result.Message, result.DisplayName);
        }
        catch (Exception ex)
        {
            SetScanStatus(ex.Message, true, true);
            e.MarkError(ex.Message);
        }
    }

    /// <summary>
    /// Shared path for every specimen scan. It checks again that scans are accepted and, for
    /// location inventories, that a Found-at location is chosen. InventoryScanService then records
    /// the scan against the session, and the session is saved, reloaded, the scanned row selected
    /// and the result shown. WrongLocation and Unexpected show orange with the Exclamation sound;
    /// other results show green. Failures are thrown to the caller, which chooses how to report
    /// them.
    /// </summary>
    private InventoryScanResult RecordCodeScan(string rawCode, string sourceCode, string device)
    {
        if (!EnsureCanAcceptScans(showDialog: false))
            throw new InvalidOperationException("The inventory is not currently accepting scans.");

        // Whole-collection sessions pass no observed location to the scan service.
        var observedLocationId = IsLocationInventory ? GetSelectedObservedLocationId() : null;
        if (IsLocationInventory && !observedLocationId.HasValue)
            throw new InvalidOperationException("Select the exact 'Found at' location before scanning specimens in this location inventory.");

        var result = _scanService.RecordSpecimenScan(
            _session,
            rawCode,
            observedLocationId,
            sourceCode,
            device,
            CurrentUser());

        _store.Save(_session);
        LoadSession();
        SelectSpecimen(result.SpecimenId);

        var needsReview = result.Status is "WrongLocation" or "Unexpected";
        SetScanStatus(result.Message, needsReview);
        if (needsReview)
            System.Media.SystemSounds.Exclamation.Play();
        else
            System.Media.SystemSounds.Asterisk.Play();
        return result;
    }

    /// <summary>
    /// Applies two checks in order: the QR/barcode feature, then an editable InProgress session.
    /// Dialogs appear only when showDialog is true, so the phone path can report through the phone
    /// instead.
    /// </summary>
    private bool EnsureCanAcceptScans(bool showDialog)
    {
        if (!FeatureManager.IsAvailable(CalteMexFeature.QrBarcodeTracking))
        {
            if (showDialog)
                MessageBox.Show(this, "QR/barcode inventory scanning is an INSTITUTIONAL feature.", "Inventory Scanner", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
        if (IsEffectiveReadOnly || _session.Status != "InProgress")
        {
            if (showDialog)
                MessageBox.Show(this, "The inventory must be in progress and editable before specimen scans can be recorded.", "Inventory Scanner", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Always passes for whole-collection sessions. For location inventories it needs a picker
    /// selection.
    /// </summary>
    private bool EnsureObservedLocationSelected(bool showDialog = true)
    {
        if (!IsLocationInventory || GetSelectedObservedLocationId().HasValue)
            return true;

        if (showDialog)
            MessageBox.Show(
                this,
                "Choose the exact drawer, tray, box, cabinet, or other location in 'Found at' before scanning. This is how CalteMex detects wrong-location specimens.",
                "Select Found Location",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        return false;
    }

    /// <summary>
    /// Error takes precedence over warning: red for errors, orange for warnings, green otherwise.
    /// </summary>
    private void SetScanStatus(string message, bool warning, bool error = false)
    {
        _scanStatus.Text = message;
        _scanStatus.ForeColor = error ? Color.Firebrick : warning ? Color.DarkOrange : Color.ForestGreen;
    }

    /// <summary>
    /// Resolve Exception needs an editable form, exactly one selected item with an exception, no
    /// resolution movement already linked to that item, and a session that is not Cancelled.
    /// History needs exactly one selected item, and Open also needs the callback.
    /// </summary>
    private void UpdateExceptionActionState()
    {
        var selected = GetSelectedItem();
        _history.Enabled = selected is not null;
        _resolveException.Enabled = !IsEffectiveReadOnly && selected?.HasException == true && !selected.ExceptionResolutionMovementId.HasValue && _session.Status != "Cancelled";
        _open.Enabled = _openSpecimen is not null && selected is not null;
    }

    /// <summary>
    /// Returns null when zero or several rows are selected, when the row's Tag is not a Guid, or
    /// when the id is no longer in the session.
    /// </summary>
    private InventorySessionItem? GetSelectedItem()
    {
        if (_items.SelectedItems.Count != 1 || _items.SelectedItems[0].Tag is not Guid specimenId)
            return null;
        return _session.FindItem(specimenId);
    }


    /// <summary>
    /// Opens the resolution dialog for one exception item and applies the chosen action through
    /// InventoryExceptionResolutionService. Correcting the live location to the observed one needs
    /// an extra Yes/No confirmation whose text says a permanent location movement will be recorded.
    /// After any action the session is saved and reloaded, and the same specimen is selected again.
    /// Errors appear in a message box.
    /// </summary>
    private void ResolveSelectedException()
    {
        if (IsEffectiveReadOnly)
            return;
        var selected = GetSelectedItem();
        if (selected?.HasException != true)
        {
            MessageBox.Show(this, "Select one Missing, Unexpected, or Wrong location item first.", "Resolve Inventory Exception", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var dialog = new InventoryExceptionResolutionDialog(_paths, _session, selected);
        CalteMex.Theming.ApplicationThemeManager.Register(dialog);
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        if (dialog.ResolutionAction == InventoryExceptionResolutionAction.CorrectLocationToObserved)
        {
            var confirmation =
                "Correct the specimen's live Current Location to:" + Environment.NewLine + Environment.NewLine +
                (selected.ObservedLocationPathSnapshot ?? "Unknown") + Environment.NewLine + Environment.NewLine +
                "CalteMex will record a permanent location movement linked by reason to " + _session.InventoryNumber + ". " +
                "The original Wrong location inventory evidence will remain unchanged.";
            if (MessageBox.Show(this, confirmation, "Confirm Inventory Location Correction", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;
        }
        try
        {
            var service = new InventoryExceptionResolutionService(_paths);
            switch (dialog.ResolutionAction)
            {
                case InventoryExceptionResolutionAction.FlagForInvestigation:
                    service.FlagForInvestigation(_session, selected.SpecimenId, dialog.ResolutionNote, CurrentUser());
                    break;
                case InventoryExceptionResolutionAction.ResolveNoChange:
                    service.ResolveNoChange(_session, selected.SpecimenId, dialog.ResolutionNote, CurrentUser());
                    break;
                case InventoryExceptionResolutionAction.CorrectLocationToObserved:
                    service.CorrectLocationToObserved(_session, selected.SpecimenId, dialog.ResolutionNote, CurrentUser());
                    break;
                case InventoryExceptionResolutionAction.MarkFoundLater:
                    // Without a found-at location from the dialog, the throw happens before the
                    // service call, so the error is shown and nothing is saved.
                    service.MarkFoundLater(
                        _session,
                        selected.SpecimenId,
                        dialog.FoundAtLocationId ?? throw new InvalidOperationException("Select where the specimen was found."),
                        dialog.ResolutionNote,
                        CurrentUser());
                    break;
                case InventoryExceptionResolutionAction.ClearResolution:
                    service.ClearResolution(_session, selected.SpecimenId);
                    break;
            }
            // The id is copied before LoadSession replaces _session.
            var selectedId = selected.SpecimenId;
            _store.Save(_session);
            LoadSession();
            SelectSpecimen(selectedId);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Resolve Inventory Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Shows the inventory history dialog for the single selected item. Errors from building or
    /// showing it appear in a message box.
    /// </summary>
    private void OpenSelectedHistory()
    {
        var selected = GetSelectedItem();
        if (selected is null)
        {
            MessageBox.Show(this, "Select one specimen first.", "Inventory History", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            using var form = new SpecimenInventoryHistoryForm(_paths, selected);
            form.ShowDialog(this);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Inventory History", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Saves either a Word report or a CSV detail file. The chosen filter, not the typed extension,
    /// decides the format, and the extension is changed to match. For example, choosing CSV with
    /// the name report.docx writes report.csv.
    /// </summary>
    private void ExportInventoryReport()
    {
        using var dialog = new SaveFileDialog
        {
            Title = "Export Inventory Report",
            FileName = InventoryReportExporter.SuggestedBaseFileName(_session) + ".docx",
            Filter = "Word inventory report (*.docx)|*.docx|CSV inventory detail (*.csv)|*.csv",
            FilterIndex = 1,
            AddExtension = true,
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        try
        {
            var comparisonWorkbook = dialog.FilterIndex == 2;
            var outputPath = Path.ChangeExtension(dialog.FileName, comparisonWorkbook ? ".csv" : ".docx");
            if (comparisonWorkbook)
                InventoryReportExporter.ExportCsv(_session, outputPath);
            else
                InventoryReportExporter.ExportWordReport(_session, outputPath);
            MessageBox.Show(this, "Inventory report exported successfully." + Environment.NewLine + Environment.NewLine + outputPath, "Inventory Export", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Inventory Export", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Uses the exporter's description of the resolution status. An item with an exception and no
    /// described status shows "Open / unresolved"; an item without an exception shows whatever the
    /// exporter returns, which may be empty.
    /// </summary>
    private static string FormatExceptionResolution(InventorySessionItem item)
    {
        var status = InventoryReportExporter.DescribeResolutionStatus(item.ExceptionResolutionStatus);
        return item.HasException && string.IsNullOrWhiteSpace(status) ? "Open / unresolved" : status;
    }

    /// <summary>
    /// Timer handler. It skips when the feature is off or the form is disposed or hidden. Otherwise
    /// it reloads only if the session file changed since the last load, and selects the previously
    /// selected specimen again. LoadSession itself keeps the Found-at choice.
    /// </summary>
    private void RefreshInstitutionalInventoryIfChanged(object? sender, EventArgs e)
    {
        if (!FeatureManager.IsAvailable(CalteMexFeature.InstitutionalInventoryManagement) || IsDisposed || !Visible)
            return;
        try
        {
            var file = _store.GetSessionFile(_sessionId);
            // A save made by another user after the recorded time triggers a reload on the next
            // tick. An equal time skips, so this form's own saves, recorded by LoadSession right
            // after saving, do not cause a second reload.
            if (File.GetLastWriteTimeUtc(file) <= _lastLoadedSessionWriteUtc)
                return;

            // Only a single selection is restored. A multi-row selection is lost on reload.
            var selectedId = GetSelectedItem()?.SpecimenId;
            LoadSession();
            if (selectedId.HasValue)
                SelectSpecimen(selectedId.Value);
        }
        catch (Storage.SharedStorageUnavailableException)
        {
            // The owner is saving (the file is locked) or the share is briefly unreachable. Do not
            // disrupt an active scan or verification dialog; the next 30-second check will load
            // the completed shared file.
        }
        catch (Exception ex)
        {
            // Other failures are shown quietly in grey in the scan status line, and the next tick
            // tries again.
            _scanStatus.Text = "Shared refresh delayed: " + ex.Message;
            _scanStatus.ForeColor = SystemColors.GrayText;
        }
    }

    /// <summary>
    /// Edits the assigned user list in InventoryTeamForm. On OK the list is copied into the session
    /// and saved; cancelling leaves the session untouched.
    /// </summary>
    private void ManageInventoryTeam()
    {
        if (!FeatureManager.IsAvailable(CalteMexFeature.InstitutionalInventoryManagement))
            return;
        using var form = new InventoryTeamForm(_session);
        CalteMex.Theming.ApplicationThemeManager.Register(form);
        if (form.ShowDialog(this) != DialogResult.OK)
            return;
        _session.AssignedUsers = form.AssignedUsers.ToList();
        SaveAndReload();
    }

    /// <summary>
    /// Toggles between Paused and InProgress, setting PausedAt on pause and clearing it on resume.
    /// Completed and Cancelled sessions are left alone, and any other status is switched to Paused.
    /// </summary>
    private void PauseResumeInventory()
    {
        if (IsEffectiveReadOnly || _session.Status == "Completed" || _session.Status == "Cancelled")
            return;

        if (_session.Status == "Paused")
        {
            _session.Status = "InProgress";
            _session.PausedAt = null;
        }
        else
        {
            _session.Status = "Paused";
            _session.PausedAt = DateTimeOffset.Now;
        }
        SaveAndReload();
    }

    /// <summary>
    /// Location inventories can complete with unchecked items: after confirmation, those are marked
    /// missing through the location service. Whole-collection inventories refuse to complete while
    /// any item remains unchecked. In both cases the status becomes Completed with a timestamp and
    /// is saved.
    /// </summary>
    private void CompleteInventory()
    {
        if (IsEffectiveReadOnly || _session.Status != "InProgress")
            return;

        if (IsLocationInventory)
        {
            var remaining = _session.RemainingCount;
            // Example: 3 already missing plus 5 still unchecked shows "Missing after completion:
            // 8" with a warning icon.
            var missingAfterCompletion = _session.MissingCount + remaining;
            var remainingLine = remaining > 0
                ? $"\r\n\r\n{remaining:N0} expected specimen(s) are still not checked. Completing the inventory will record them as Missing."
                : string.Empty;
            var message =
                $"Complete this location inventory?\r\n\r\nVerified: {_session.VerifiedCount:N0}\r\n" +
                $"Missing after completion: {missingAfterCompletion:N0}\r\n" +
                $"Unexpected: {_session.UnexpectedCount:N0}\r\n" +
                $"Wrong location: {_session.WrongLocationCount:N0}" +
                remainingLine +
                "\r\n\r\nThe baseline and observation evidence will become read-only. Exceptions can still be reviewed/resolved afterward. No specimen locations will be changed automatically.";
            if (MessageBox.Show(this, message, "Complete Location Inventory", MessageBoxButtons.YesNo, remaining > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            // Marking happens only after the user confirms and before the status change, so one
            // save stores both.
            if (remaining > 0)
                _locationService!.MarkAllRemainingMissing(_session, CurrentUser());
        }
        else
        {
            if (_session.RemainingCount > 0)
            {
                MessageBox.Show(this, $"This inventory still has {_session.RemainingCount:N0} specimen(s) that have not been manually verified.\r\n\r\nEvery baseline specimen must be verified before completion.", "Complete Inventory", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show(this, "Complete this inventory? The baseline and verification evidence will become read-only. Inventory history and reports remain available.", "Complete Inventory", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
        }

        _session.Status = "Completed";
        _session.CompletedAt = DateTimeOffset.Now;
        SaveAndReload();
    }

    /// <summary>
    /// Uses the first selected row, looks up the specimen's file through FossilIndex and passes its
    /// path to the callback. A missing index entry or a missing file gives an information message
    /// instead.
    /// </summary>
    private void OpenSelectedSpecimen()
    {
        if (_openSpecimen is null || _items.SelectedItems.Count == 0 || _items.SelectedItems[0].Tag is not Guid specimenId)
            return;

        var entry = new FossilIndex(_paths).FindBySpecimenId(specimenId, true);
        if (entry is null || !File.Exists(entry.Path))
        {
            MessageBox.Show(this, "The specimen file is no longer available in the active collection.", "Inventory", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        _openSpecimen(entry.Path);
    }

    /// <summary>
    /// Saves first, then reloads, so the display matches the stored state. If the save fails, the
    /// reload is skipped and the error is shown, which leaves the in-memory changes unsaved.
    /// </summary>
    private void SaveAndReload()
    {
        try
        {
            _store.Save(_session);
            LoadSession();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Inventory", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Rows whose Tag is not a Guid are dropped. The order follows the ListView's selected items.
    /// </summary>
    private Guid[] GetSelectedSpecimenIds()
    {
        return _items.SelectedItems
            .Cast<ListViewItem>()
            .Select(item => item.Tag)
            .OfType<Guid>()
            .ToArray();
    }

    /// <summary>
    /// Deselects every other row while selecting, focusing and scrolling to the matching one. A
    /// specimen beyond the 5,000-row display cap ends up with nothing selected.
    /// </summary>
    private void SelectSpecimen(Guid specimenId)
    {
        foreach (ListViewItem item in _items.Items)
        {
            var selected = item.Tag is Guid id && id == specimenId;
            item.Selected = selected;
            if (selected)
            {
                item.Focused = true;
                item.EnsureVisible();
            }
        }
    }

    /// <summary>
    /// Without a signed-in CalteMex user, the Windows account name is recorded.
    /// </summary>
    private static string CurrentUser() =>
        CalteMexSession.CurrentUser?.UserId ?? Environment.UserName;

    /// <summary>
    /// Any status not listed is shown unchanged.
    /// </summary>
    private static string FormatSessionStatus(string status) => status switch
    {
        "InProgress" => "In progress",
        "Paused" => "Paused",
        "Completed" => "Completed",
        "Cancelled" => "Cancelled",
        _ => status
    };

    /// <summary>
    /// Null or empty becomes an empty cell, and any source not listed is shown unchanged.
    /// </summary>
    private static string FormatScanSource(string? source) => source switch
    {
        "Manual" => "Manual",
        "PcScanner" => "PC scanner",
        "PcCamera" => "PC camera",
        "Phone" => "Phone",
        null or "" => string.Empty,
        _ => source
    };

    /// <summary>
    /// This display text is also what the filter matches, so NotFound items are found by typing
    /// "Missing".
    /// </summary>
    private static string FormatInventoryStatus(string status) => status switch
    {
        "NotChecked" => "Not checked",
        "Verified" => "Verified",
        "NotFound" => "Missing",
        "WrongLocation" => "Wrong location",
        "Unexpected" => "Unexpected",
        "NotAccessible" => "Not accessible",
        "OnLoan" => "On loan",
        "InTransit" => "In transit",
        _ => status
    };

    /// <summary>
    /// Sort key for filtered views: wrong location first, then unexpected, missing and unchecked,
    /// with every other status last. RefreshItemsView breaks ties by inventory number.
    /// </summary>
    private static int InventoryIssuePriority(string status) => status switch
    {
        "WrongLocation" => 0,
        "Unexpected" => 1,
        "NotFound" => 2,
        "NotChecked" => 3,
        _ => 4
    };

    /// <summary>
    /// ToString supplies the combo box's display text. Selection code compares the Id values
    /// directly.
    /// </summary>
    private sealed record LocationChoice(Guid Id, string DisplayPath)
    {
        public override string ToString() => DisplayPath;
    }

}
