/*
 * Shows a window that lists the inventory sessions kept by the session store for the given
 * collection paths, newest first, with a one-line summary of the counts above the list. From here
 * the user can create a new baseline, either for a location subtree or for the entire collection,
 * and then open or resume a session. When the institutional feature is available, the user can
 * also open the cycle schedule and analytics dialogs. Each child window is shown modally. The list
 * is rebuilt after the session, create and cycle-schedule flows so that its counts match the
 * store. The read-only flag blocks creation and schedule editing and is passed on to every session
 * window.
 */
using CalteMex.Collections;
using CalteMex.Licensing;

namespace CalteMex.Inventory;

public sealed class InventoryManagerForm : Form
{
    private readonly CollectionPaths _paths;
    private readonly InventorySessionStore _store;
    /// <summary>
    /// When set, disables New Inventory and Cycle Schedules, relabels the open button, appends
    /// "Read-only" to the summary and makes CreateInventory return at once; it is also handed to
    /// each InventorySessionForm.
    /// </summary>
    private readonly bool _readOnly;
    /// <summary>
    /// Callback passed unchanged to every InventorySessionForm; the constructor argument is
    /// optional, so this can hold null.
    /// </summary>
    private readonly Action<string> _openSpecimen;
    private readonly ListView _sessions = new();
    private readonly Label _summary = new();
    private readonly Button _newInventory = new();

    private readonly Button _openInventory = new();


    private readonly Button _cycles = new();

    private readonly Button _analytics = new();
    public InventoryManagerForm(CollectionPaths paths, bool readOnly, Action<string>? openSpecimen = null)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _store = new InventorySessionStore(paths);
        _readOnly = readOnly;
        _openSpecimen = openSpecimen!;
        Text = "Inventory Manager";
        Help.WinForms.HtmlHelpService.SetContext(this, Help.WinForms.HelpContextIds.InventoryManager);
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1460, 650);
        MinimumSize = new Size(920, 500);
        // BuildUi adds the list columns and places the controls, and LoadSessions then fills them
        // and sets the summary and button state.
        BuildUi();
        LoadSessions();
        Theming.ApplicationThemeManager.Register(this);
    }

    private void BuildUi()
    {
        // Read once so that the row count and the row indexes used below agree. Without the banner
        // the rows are header, list and buttons (3); with it the banner takes row 1, the list
        // moves to row 2 and the buttons to row 3.
        var showIntro = UI.FeatureIntroductionBanner.ShouldShow;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(10), ColumnCount = 1, RowCount = showIntro ? 4 : 3 };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        if (showIntro) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        Controls.Add(layout);

        var header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 360));
        header.Controls.Add(new Label { Text = "Inventory Manager", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 12F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
        _summary.Dock = DockStyle.Fill;
        _summary.TextAlign = ContentAlignment.MiddleRight;
        header.Controls.Add(_summary, 1, 0);
        layout.Controls.Add(header, 0, 0);
        // The list goes into this row and the button bar into the next one, so the value must
        // already account for the banner.
        var row = 1;
        if (showIntro)
        {
            layout.Controls.Add(UI.FeatureIntroductionBanner.Create(
                "An inventory is more than a count—it is proof that the physical specimen was actually checked. CalteMex freezes an expected baseline, tracks progress and preserves history, giving PRO users a practical way to verify a serious collection without starting over after every interruption.",
                "PRO; INSTITUTIONAL adds team, cycle and analytics workflows"), 0, row);
            row = 2;
        }
        _sessions.Dock = DockStyle.Fill;
        _sessions.View = View.Details;
        _sessions.FullRowSelect = true;
        _sessions.MultiSelect = false;
        _sessions.HideSelection = false;
        _sessions.Columns.Add("Inventory", 135);
        _sessions.Columns.Add("Title", 300);
        _sessions.Columns.Add("Scope", 220);
        _sessions.Columns.Add("Status", 110);
        _sessions.Columns.Add("Expected", 80, HorizontalAlignment.Right);
        _sessions.Columns.Add("Verified", 80, HorizontalAlignment.Right);
        _sessions.Columns.Add("Missing", 75, HorizontalAlignment.Right);
        _sessions.Columns.Add("Unexpected", 85, HorizontalAlignment.Right);
        _sessions.Columns.Add("Wrong loc.", 85, HorizontalAlignment.Right);
        _sessions.Columns.Add("Exceptions", 80, HorizontalAlignment.Right);
        _sessions.Columns.Add("Open", 70, HorizontalAlignment.Right);
        _sessions.Columns.Add("Progress", 80, HorizontalAlignment.Right);
        _sessions.Columns.Add("Started", 130);
        _sessions.Columns.Add("Completed", 130);
        // Double-clicking a row has the same effect as pressing the open button.
        _sessions.DoubleClick += (_, _) => OpenSelectedSession();
        layout.Controls.Add(_sessions, 0, row);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        _newInventory.Text = "New Inventory...";
        _newInventory.AutoSize = true;
        _newInventory.Enabled = !_readOnly;
        _newInventory.Click += (_, _) => CreateInventory();
        _openInventory.Text = _readOnly ? "View Inventory..." : "Open / Resume...";
        _openInventory.AutoSize = true;
        _openInventory.Click += (_, _) => OpenSelectedSession();
                    _cycles.Text = "Cycle Schedules... [INSTITUTIONAL]";
        _cycles.AutoSize = true;
        // The cycle button appears only when the institutional feature is available, and it is
        // enabled only in that case and outside read-only mode.
        _cycles.Visible = FeatureManager.IsAvailable(CalteMexFeature.InstitutionalInventoryManagement);
        _cycles.Enabled = _cycles.Visible && !_readOnly;
        _cycles.Click += (_, _) => OpenCycleSchedules();

        _analytics.Text = "Inventory Analytics... [INSTITUTIONAL]";
        _analytics.AutoSize = true;
        // Analytics follows the cycle button's visibility but is not disabled in read-only mode.
        _analytics.Visible = _cycles.Visible;
        _analytics.Click += (_, _) => OpenAnalytics();
var refresh = new Button { Text = "Refresh", AutoSize = true }; refresh.Click += (_, _) => LoadSessions();
        var close = new Button { Text = "Close", AutoSize = true }; close.Click += (_, _) => Close();
        buttons.Controls.Add(_newInventory);
        buttons.Controls.Add(_openInventory);
                    buttons.Controls.Add(_cycles);
        buttons.Controls.Add(_analytics);
                buttons.Controls.Add(refresh);
        buttons.Controls.Add(close);
        layout.Controls.Add(buttons, 0, row + 1);
    }

    /// <summary>
    /// Reloads the session index from the store on every call, rebuilds all rows inside
    /// Begin/EndUpdate, then recomputes the summary text and the open button state.
    /// </summary>
    private void LoadSessions()
    {
        var index = _store.LoadIndex();
        _sessions.BeginUpdate();
        try
        {
            _sessions.Items.Clear();
            foreach (var session in index.Sessions.OrderByDescending(static s => s.StartedAt))
            {
                // Progress is resolved items as a percentage of expected items, rounded to one
                // decimal. For example, 7 resolved of 9 expected gives 77.77…, shown as 77.8%. A
                // session with no expected items shows 0.0% instead of dividing by zero.
                var progress = session.ExpectedCount == 0
                    ? 0m
                    : Math.Round(session.ResolvedCount * 100m / session.ExpectedCount, 1);

                // The session id is kept in Tag; OpenSelectedSession reads it back with a Guid
                // pattern match.
                var item = new ListViewItem(session.InventoryNumber)
                {
                    Tag = session.SessionId
                };
                item.SubItems.Add(session.Title);
                // Falls back to a readable form of the scope type when the session has no display
                // text for its scope.
                item.SubItems.Add(string.IsNullOrWhiteSpace(session.ScopeDisplay)
                    ? HumanizeScopeType(session.ScopeType)
                    : session.ScopeDisplay);
                item.SubItems.Add(HumanizeStatus(session.Status));
                item.SubItems.Add(session.ExpectedCount.ToString("N0"));
                item.SubItems.Add(session.VerifiedCount.ToString("N0"));
                item.SubItems.Add(session.MissingCount.ToString("N0"));
                item.SubItems.Add(session.UnexpectedCount.ToString("N0"));
                item.SubItems.Add(session.WrongLocationCount.ToString("N0"));
                item.SubItems.Add(session.ExceptionCount.ToString("N0"));
                item.SubItems.Add(session.OpenExceptionCount.ToString("N0"));
                item.SubItems.Add(progress.ToString("0.0") + "%");
                // Start and completion times are shown in local time; sessions that are not
                // completed get an empty cell.
                item.SubItems.Add(session.StartedAt.LocalDateTime.ToString("yyyy-MM-dd HH:mm"));
                item.SubItems.Add(session.CompletedAt?.LocalDateTime.ToString("yyyy-MM-dd HH:mm") ?? string.Empty);
                _sessions.Items.Add(item);
            }
        }
        finally
        {
            _sessions.EndUpdate();
        }

        // Sessions count as active when their raw status string is InProgress or Paused.
        var active = index.Sessions.Count(static s => s.Status is "InProgress" or "Paused");
        var openExceptions = index.Sessions.Sum(static s => s.OpenExceptionCount);

        var cycleSummary = string.Empty;
        if (FeatureManager.IsAvailable(CalteMexFeature.InstitutionalInventoryManagement))
        {
            try
            {
                // Counts enabled schedules whose next due time is on or before 30 days from now,
                // so overdue schedules are included. Any failure while loading is swallowed, and
                // the summary is then shown without the cycle part.
                var scheduleIndex = new InventoryCycleScheduleStore(_paths).Load();
                var upcomingCycles = scheduleIndex.Schedules.Count(static s => s.Enabled && s.NextDueAt <= DateTimeOffset.Now.AddDays(30));
                cycleSummary = $"   •   {upcomingCycles:N0} cycle(s) due ≤30d";
            }
            catch { }
        }

        _summary.Text =
            $"{index.Sessions.Count:N0} inventory session(s)   •   " +
            $"{active:N0} active   •   " +
            $"{openExceptions:N0} open exception(s)" +
            cycleSummary +
            (_readOnly ? "   •   Read-only" : string.Empty);
        // Opening is possible only when at least one row exists, including in read-only mode.
        _openInventory.Enabled = _sessions.Items.Count > 0;
    }

    private void OpenCycleSchedules()
    {
        // Re-checks the feature even though the button is hidden without it.
        if (!FeatureManager.IsAvailable(CalteMexFeature.InstitutionalInventoryManagement))
            return;

        using var form = new InventoryCycleSchedulesForm(_paths);
        Theming.ApplicationThemeManager.Register(form);
        form.ShowDialog(this);
        // The list is reloaded before opening the session, because the schedule dialog may have
        // started one; if it reports a started session id, that session is then opened.
        LoadSessions();

        if (form.StartedSessionId is { } sessionId)
            OpenSession(sessionId);
    }

    private void OpenAnalytics()
    {
        if (!FeatureManager.IsAvailable(CalteMexFeature.InstitutionalInventoryManagement))
            return;

        using var form = new InstitutionalInventoryAnalyticsForm(_paths);
        Theming.ApplicationThemeManager.Register(form);
        form.ShowDialog(this);
    }

    /// <summary>
    /// Shows the new-inventory dialog and, on OK, builds the baseline through the store, reports an
    /// empty or partial baseline, refreshes the list and opens the new session.
    /// </summary>
    private void CreateInventory()
    {
        if (_readOnly) return;
        using var form = new DataQualityForms.NewInventoryForm(_paths);
        Theming.ApplicationThemeManager.Register(form);
        if (form.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // Without a signed-in CalteMex user, the Windows account name is recorded instead.
            var performedBy = Security.CalteMexSession.CurrentUser?.UserId ?? Environment.UserName;
            // A location inventory uses the chosen location id, and the IncludeDescendants option
            // decides whether child locations are included; otherwise the baseline covers the
            // entire collection.
            var session = form.IsLocationInventory
                ? _store.CreateLocationBaseline(form.InventoryTitle, form.InventoryNote, form.SelectedLocationId!.Value, form.IncludeDescendants, performedBy)
                : _store.CreateEntireCollectionBaseline(form.InventoryTitle, form.InventoryNote, performedBy);
            // Both messages are informational only; the session is still opened afterwards.
            if (session.Items.Count == 0)
            {
                MessageBox.Show(this,
                    "The active collection contains no specimen records with a stable unique ID. The inventory was created with an empty baseline.",
                    "Inventory", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else if (session.BaselineSkippedCount > 0)
            {
                MessageBox.Show(this,
                    $"The inventory baseline contains {session.Items.Count:N0} specimen(s).\r\n\r\n" +
                    $"{session.BaselineSkippedCount:N0} JSON file(s) were skipped because they could not be read as valid specimen records with a stable unique ID.",
                    "Inventory Baseline", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // The list is refreshed before the modal session window opens, so the new session
            // already appears behind it.
            LoadSessions();
            OpenSession(session.SessionId);
        }
        catch (Exception ex)
        {
            // Any failure while creating the baseline is shown as an error, and no session is
            // opened.
            MessageBox.Show(this, ex.Message, "New Inventory", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void OpenSelectedSession()
    {
        if (_sessions.SelectedItems.Count == 0)
        {
            MessageBox.Show(this, "Select an inventory session first.", "Inventory", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Rows whose Tag is not a Guid are ignored without a message.
        if (_sessions.SelectedItems[0].Tag is Guid sessionId)
            OpenSession(sessionId);
    }

    private void OpenSession(Guid sessionId)
    {
        // The session window is modal; the reload after it closes picks up any counts changed
        // while working in it.
        using var form = new InventorySessionForm(_paths, sessionId, _readOnly, _openSpecimen);
        form.ShowDialog(this);
        LoadSessions();
    }

    /// <summary>
    /// Known scope types get readable labels; any other value is shown unchanged.
    /// </summary>
    private static string HumanizeScopeType(string value) => value switch
    {
        "LocationSubtree" => "Location / subtree",
        "EntireCollection" => "Entire collection",
        _ => value
    };

    /// <summary>
    /// Only InProgress reads differently; the other known statuses and any unknown value are
    /// returned as they are.
    /// </summary>
    private static string HumanizeStatus(string value) => value switch
    {
        "InProgress" => "In progress",
        "Paused" => "Paused",
        "Completed" => "Completed",
        "Cancelled" => "Cancelled",
        _ => value
    };
}
