/*
 * Builds and places the Field Collecting Session Manager window and checks the current session
 * before it is treated as complete. The constructor stores the host's callbacks, builds the
 * header, the sessions pane and five tabs, registers theming, loads data, and waits until the form
 * is shown to place itself. PositionBesideOwner may resize the owner window; it records the
 * owner's earlier state in fields that OnFormClosed reads to put the owner back. ValidateSession
 * gathers every problem into one list, so a single run reports all issues at once.
 */
using CalteMex.Entities;
using CalteMex.Help.WinForms;
using CalteMex.Theming;
using System.ComponentModel;
using System.Data;

namespace CalteMex.FieldSessions;

public sealed partial class FieldCollectingSessionManagerForm : Form
{
    /// <summary>
    /// Returns true only when no issue was found, and returns false at once when no session is
    /// loaded. The message box appears only when showMessage is true, so the method can also run
    /// silently.
    /// </summary>
    private bool ValidateSession(bool showMessage)
    {
        if (_current is null) return false;
        var issues = new List<string>();

        // A path counts only if the file still exists on disk; a stored but deleted Site record is
        // reported the same way as an empty path.
        if (string.IsNullOrWhiteSpace(_current.SiteRecordPath) || !File.Exists(_current.SiteRecordPath))
            issues.Add("No available Site record is selected.");
        if (string.IsNullOrWhiteSpace(_current.Collector)) issues.Add("Collector is not specified.");
        // Only calendar dates are compared, so a session that starts and ends on the same day
        // passes whatever the times are.
        if (_current.EndDate.Date < _current.StartDate.Date) issues.Add("End date is before start date.");
        if (_current.Specimens.Count == 0) issues.Add("No specimens are linked to the session.");

        // The lookup is built once here and reused by both FindRecordForLink counts below.
        var entries = GetEntryLookup();
        int unavailable = _current.Specimens.Count(l => FindRecordForLink(l, entries) is null);
        int missingField = _current.Specimens.Count(l => string.IsNullOrWhiteSpace(l.FieldNumber));
        // Station assignment is only required when the session defines stations. With no stations
        // this is 0 even if every specimen has a blank StationId.
        int missingStation = _current.Stations.Count == 0 ? 0 : _current.Specimens.Count(l => string.IsNullOrWhiteSpace(l.StationId));
        // A specimen counts here if its record can't be found, if no image path resolves, or if
        // the file at that path is missing. An unavailable specimen is therefore counted both here
        // and in the unavailable count above.
        int missingMedia = _current.Specimens.Count(l => !(FindRecordForLink(l, entries) is { } linkedEntry && ResolveImagePath(linkedEntry) is { } linkedImage && File.Exists(linkedImage)));
        if (unavailable > 0) issues.Add($"{unavailable} specimen record(s) are unavailable.");
        if (missingField > 0) issues.Add($"{missingField} specimen(s) have no field number.");
        if (missingStation > 0) issues.Add($"{missingStation} specimen(s) have no station/horizon assignment.");
        if (missingMedia > 0) issues.Add($"{missingMedia} specimen(s) have no available image.");

        // Validate every Field-session station against the current Site stratigraphic framework.
        var stratigraphy = LoadSiteRecord()
            ?.GeologyAndContext?.StratigraphicSections;
        // Only stations with a section id or a measured position are checked against the Site
        // stratigraphy; the others are skipped.
        foreach (var station in _current.Stations.Where(s => !string.IsNullOrWhiteSpace(s.StratigraphicSectionId)
            || s.PositionAboveBedBaseM.HasValue))
        {
            // Only the resolved bed is used from this call. The other outputs are discarded.
            if (!FieldSessionStratigraphicLinkService.TryResolveContext(
                    stratigraphy,
                    station,
                    out _,
                    out _,
                    out _,
                    out var bed,
                    out _))
            {
                issues.Add("Station " + station.DisplayName + " has a measured-section link that no longer resolves on the selected Site.");
                // Each continue keeps each station to at most one stratigraphy issue, so later
                // checks don't run against a link that failed.
                continue;
            }

            // This pattern is false when the position is null, so a station with only a section id
            // passes.
            if (station.PositionAboveBedBaseM is < 0)
            {
                issues.Add("Station " + station.DisplayName + " has a negative measured position within its bed.");
                continue;
            }

            // Both values must be positive. For example, with thickness 2.0 and position 2.5 an
            // issue is added, while a position of exactly 2.0 passes and a position of 0 is never
            // compared.
            if (bed?.ThicknessM is > 0 && station.PositionAboveBedBaseM is > 0)
            {
                var measured = station.PositionAboveBedBaseM.Value;
                var thickness = bed.ThicknessM.Value;
                if (measured > thickness)
                    issues.Add($"Station {station.DisplayName} lies above the recorded thickness of {bed.Name}.");
            }
        }

        var ok = issues.Count == 0;
        if (showMessage)
        {
            // With two issues the text ends in two lines, each starting with a bullet, joined by
            // newlines after the blank line.
            var content = ok
                ? "The field session passes the completion checks."
                : "Review these items before considering the session complete:\n\n• " + string.Join("\n• ", issues);
            MessageBox.Show(this, content, "Field session validation", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
        return ok;
    }
    private void OpenSelectedSiteRecord()
    {
        // The Site chosen in the combo box takes precedence over the path stored on the session,
        // so a selection that hasn't been saved yet is the one that opens.
        var path = ((_site.SelectedItem as SiteItem)?.Path) ?? _current?.SiteRecordPath;
        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) _openRecord(path);
    }

    /// <summary>
    /// Placement is tried in this order: another monitor, the space right of the owner, the space
    /// left of it, a side-by-side split on a wide screen, and finally a fixed size near the right
    /// edge of the owner's screen. Nothing happens without a live owner.
    /// </summary>
    public void PositionBesideOwner()
    {
        var owner = Owner;
        if (owner is null || owner.IsDisposed) return;

        // When the owner is maximized or minimized, its whole working area stands in for its
        // bounds.
        var ownerBounds = owner.WindowState == FormWindowState.Normal ? owner.Bounds : Screen.FromControl(owner).WorkingArea;
        var ownerScreen = Screen.FromControl(owner);
        var area = ownerScreen.WorkingArea;
        // Width is 42% of the working area, at least the minimum width and at most 1000. A
        // 1920-pixel area gives 806, which is raised to 820; a 2560-pixel area gives 1075, which
        // is capped at 1000.
        var preferredWidth = Math.Min(1000, Math.Max(MinimumSize.Width, area.Width * 42 / 100));
        // Height is at least 650, or the owner's height if that is larger, but never more than the
        // working area height less 16.
        var preferredHeight = Math.Min(Math.Max(650, ownerBounds.Height), area.Height - 16);

        // Picks the monitor whose left edge lies closest to a point 8 pixels past the owner
        // screen's right edge, which favours a monitor directly to the right. The distance is
        // absolute, so a monitor to the left can also win.
        var otherScreen = Screen.AllScreens
            .Where(screen => !screen.Bounds.Equals(ownerScreen.Bounds))
            .OrderBy(screen => Math.Abs(screen.WorkingArea.Left - (ownerScreen.WorkingArea.Right + 8)))
            .FirstOrDefault();
        if (otherScreen is not null)
        {
            var other = otherScreen.WorkingArea;
            var panelWidth = Math.Max(MinimumSize.Width, Math.Min(preferredWidth, other.Width - 16));
            // The second clamp keeps the panel within the other screen even when the minimum width
            // is larger than that screen allows.
            panelWidth = Math.Min(panelWidth, other.Width - 16);
            Bounds = new Rectangle(other.Left + 8, other.Top + 8, panelWidth, Math.Min(preferredHeight, other.Height - 16));
            return;
        }

        // Space to the right of the owner, less an 8-pixel gap.
        var rightSpace = area.Right - ownerBounds.Right - 8;
        if (rightSpace >= MinimumSize.Width)
        {
            Bounds = new Rectangle(ownerBounds.Right + 8, Math.Max(area.Top, ownerBounds.Top), Math.Min(preferredWidth, rightSpace), Math.Min(preferredHeight, area.Height));
            return;
        }

        var leftSpace = ownerBounds.Left - area.Left - 8;
        if (leftSpace >= MinimumSize.Width)
        {
            var panelWidth = Math.Min(preferredWidth, leftSpace);
            Bounds = new Rectangle(ownerBounds.Left - 8 - panelWidth, Math.Max(area.Top, ownerBounds.Top), panelWidth, Math.Min(preferredHeight, area.Height));
            return;
        }

        // Before the owner is touched, its state and bounds are saved and the flag is set, so
        // OnFormClosed can restore the owner.
        if (area.Width >= 1500 && owner is not null)
        {
            _ownerWindowStateBeforeArrange = owner.WindowState;
            _ownerBoundsBeforeArrange = owner.WindowState == FormWindowState.Normal ? owner.Bounds : area;
            _autoArrangedOwner = true;
            // For a 1920-wide area, 44% is 844, so the width stays at the preferred 820. The owner
            // then gets 1920 − 820 − 8 = 1092, which meets the 650 floor, and the split is
            // applied.
            var panelWidth = Math.Max(MinimumSize.Width, Math.Min(preferredWidth, area.Width * 44 / 100));
            var ownerWidth = area.Width - panelWidth - 8;
            if (ownerWidth >= 650)
            {
                // The owner is switched to Normal first so that the new bounds become its visible
                // size.
                owner.WindowState = FormWindowState.Normal;
                owner.Bounds = new Rectangle(area.Left, area.Top, ownerWidth, area.Height);
                Bounds = new Rectangle(area.Left + ownerWidth + 8, area.Top, panelWidth, area.Height);
                return;
            }
        }

        // Fallback width is 820, or the minimum width if larger, limited to the area width less
        // 16. The window is pinned 8 pixels from the right edge but never further left than 8
        // pixels inside the left edge.
        var right = Math.Min(Math.Max(MinimumSize.Width, 820), Math.Max(MinimumSize.Width, area.Width - 16));
        var height = Math.Min(Math.Max(MinimumSize.Height, 650), area.Height - 16);
        Bounds = new Rectangle(Math.Max(area.Left + 8, area.Right - right - 8), area.Top + 8, Math.Min(right, area.Width - 16), height);
    }

    /// <summary>
    /// Restore sets Normal, then the saved bounds, then the saved state. This way a maximized owner
    /// returns maximized with its earlier normal bounds. Any failure during restore is swallowed so
    /// closing still completes.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        if (_autoArrangedOwner)
        {
            var owner = Owner;
            if (owner is not null && !owner.IsDisposed)
            {
                try
                {
                    owner.WindowState = FormWindowState.Normal;
                    owner.Bounds = _ownerBoundsBeforeArrange;
                    owner.WindowState = _ownerWindowStateBeforeArrange;
                }
                catch
                {
                }
            }
        }

        base.OnFormClosed(e);
    }

    /// <summary>
    /// Returns the trimmed combo text, or null as TrimOrNull yields it.
    /// </summary>
    private static string? NormalizeComboText(ComboBox comboBox)
    {
        return TrimOrNull(comboBox.Text);
    }

    /// <summary>
    /// Every callback except recordChanged is required, and both folder paths are made absolute.
    /// Controls must be built before InitializeEditors and the disk reload populate them.
    /// Positioning waits for Shown because it reads Owner, which a caller can only set after
    /// construction.
    /// </summary>
    public FieldCollectingSessionManagerForm(
        Func<IReadOnlyList<RecordEntry>> entriesProvider,
        string sessionsPath,
        string sitesFolder,
        Func<FieldCollectingSessionDefinition, FieldSpecimenCreationRequest, string> createSpecimen,
        Action<string> openRecord,
        Action<string, FieldCollectingSessionDefinition, FieldSessionSpecimenLink> attachExisting,
        Action<string, string> detachExisting,
        Action<string>? recordChanged = null)
    {
        _entriesProvider = entriesProvider ?? throw new ArgumentNullException(nameof(entriesProvider));
        _sessionsPath = Path.GetFullPath(sessionsPath ?? throw new ArgumentNullException(nameof(sessionsPath)));
        _sitesFolder = Path.GetFullPath(sitesFolder ?? throw new ArgumentNullException(nameof(sitesFolder)));
        _createSpecimen = createSpecimen ?? throw new ArgumentNullException(nameof(createSpecimen));
        _openRecord = openRecord ?? throw new ArgumentNullException(nameof(openRecord));
        _attachExisting = attachExisting ?? throw new ArgumentNullException(nameof(attachExisting));
        _detachExisting = detachExisting ?? throw new ArgumentNullException(nameof(detachExisting));
        _recordChanged = recordChanged;

        Text = "Field Collecting Session Manager";
        StartPosition = FormStartPosition.Manual;
        // These minimum values are the same 820 and 650 that PositionBesideOwner falls back to.
        MinimumSize = new Size(820, 650);
        Size = new Size(1180, 860);
        // KeyPreview lets the form's KeyDown shortcut handler see keys before the focused control
        // does.
        KeyPreview = true;

        BuildHeaderLayout();
        HtmlHelpService.SetContext(this, HelpContextIds.FieldCollectingSessions);
        InitializeEditors();
        ApplicationThemeManager.Register(this);
        ReloadFromDisk();
        Shown += HandlePositionBesideOwner;
    }

    /// <summary>
    /// The image list and tooltip are never added to Controls, so they are disposed here
    /// explicitly.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _galleryImages.Dispose();
            _tabHelpToolTip.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Field initializers run before the constructor body, so all of these controls exist by the
    /// time BuildHeaderLayout and InitializeEditors wire them up.
    /// </summary>
    private CheckBox _followSelectedSpecimen = new() { Text = "Follow selected specimen", AutoSize = true, Checked = true, Margin = new Padding(16, 8, 0, 0) };
    private ComboBox _selectedSpecimenStation = new() { DropDownStyle = ComboBoxStyle.DropDownList };

    // fields
    private TextBox _bagNumber = new();
    private TextBox _lotNumber = new();
    private TextBox _participantsSummary = new() { ReadOnly = true };
    private Button _participantsButton = new() { Text = "Choose...", AutoSize = true };
    /// <summary>
    /// Holds −80 to 80 with one decimal; the checkbox below records whether a temperature is given
    /// at all.
    /// </summary>
    private NumericUpDown _temperature = new() { DecimalPlaces = 1, Minimum = -80, Maximum = 80, Width = 90 };
    private CheckBox _temperatureKnown = new() { Text = "Record temperature", AutoSize = true };
    private ComboBox _groundCondition = new() { DropDownStyle = ComboBoxStyle.DropDown };
    private CheckBox _recentRain = new() { Text = "Recent rain", AutoSize = true };
    private CheckBox _autoSyncSiteVisit = new() { Text = "Automatically update Site Visit history when session is completed", AutoSize = true, Checked = true };
    private RichTextBox _siteSummaryBox = new() { ReadOnly = true, BorderStyle = BorderStyle.FixedSingle, Dock = DockStyle.Fill, DetectUrls = false };

    // station
    private ListBox _stationList = new() { Dock = DockStyle.Fill, IntegralHeight = false };
    private Label _stationInheritedHint = new() { AutoSize = true, ForeColor = SystemColors.GrayText };
    private TextBox _stationCode = new(), _stationName = new(), _stationLatitude = new(), _stationLongitude = new();
    private ComboBox _stationDatum = new() { DropDownStyle = ComboBoxStyle.DropDown };
    private TextBox _stationPrecision = new(), _stationElevation = new();
    private ComboBox _stationGroup = new() { DropDownStyle = ComboBoxStyle.DropDown }, _stationFormation = new() { DropDownStyle = ComboBoxStyle.DropDown }, _stationMember = new() { DropDownStyle = ComboBoxStyle.DropDown }, _stationBed = new() { DropDownStyle = ComboBoxStyle.DropDown };
    private ComboBox _stationEnvironment = new() { DropDownStyle = ComboBoxStyle.DropDown }, _stationLithology = new() { DropDownStyle = ComboBoxStyle.DropDown }, _stationLithologyCertainty = new() { DropDownStyle = ComboBoxStyle.DropDown }, _stationPeriod = new() { DropDownStyle = ComboBoxStyle.DropDown }, _stationEpoch = new() { DropDownStyle = ComboBoxStyle.DropDown }, _stationStage = new() { DropDownStyle = ComboBoxStyle.DropDown }, _stationRegionalStage = new() { DropDownStyle = ComboBoxStyle.DropDown }, _stationAgeCertainty = new() { DropDownStyle = ComboBoxStyle.DropDown };
    private TextBox _stationStratPosition = new();
    private Label _stationMeasuredStratigraphy = new() { AutoSize = true, ForeColor = SystemColors.ControlText, Margin = new Padding(0, 7, 8, 0) };
    private Button _stationChooseMeasuredPosition = new() { Text = "Choose...", AutoSize = true };
    private Button _stationClearMeasuredPosition = new() { Text = "Clear link", AutoSize = true };
    private TextBox _stationPositionInBed = new();
    private ComboBox _stationCollectionContext = new() { DropDownStyle = ComboBoxStyle.DropDown }, _stationExposureType = new() { DropDownStyle = ComboBoxStyle.DropDown };
    private TextBox _stationNotes = new() { Multiline = true, ScrollBars = ScrollBars.Vertical, Height = 80 };
    private Label _defaultStationLabel = new() { AutoSize = true };
    private ListView _mediaList = new();

    private Label _mediaSummary = new() { AutoSize = true };
    private Label _completionSummary = new() { AutoSize = true };
    private FieldCollectingSessionsFile _data = new();
    private ListBox _sessionList = new() { Dock = DockStyle.Fill, IntegralHeight = false };
    private Label _summary = new() { AutoSize = true };
    private Label _sessionMetrics = new() { AutoSize = true };
    private TextBox _name = new();
    private ComboBox _status = new() { DropDownStyle = ComboBoxStyle.DropDownList }, _site = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private DateTimePicker _startDate = new() { Format = DateTimePickerFormat.Short }, _endDate = new() { Format = DateTimePickerFormat.Short };
    private ComboBox _collector = new() { DropDownStyle = ComboBoxStyle.DropDown }, _method = new() { DropDownStyle = ComboBoxStyle.DropDown }, _legalStatus = new() { DropDownStyle = ComboBoxStyle.DropDown }, _weather = new() { DropDownStyle = ComboBoxStyle.DropDown };
    private TextBox _participants = new(), _latitude = new(), _longitude = new(), _precision = new(), _fieldNotes = new() { Multiline = true, ScrollBars = ScrollBars.Vertical };
    /// <summary>
    /// The datum combo starts with WGS84 as its text but still accepts free entry.
    /// </summary>
    private ComboBox _datum = new() { DropDownStyle = ComboBoxStyle.DropDown, Text = "WGS84" };
    /// <summary>
    /// With Normal size mode, an item width of 0 lets each tab size to its text while the height
    /// stays fixed at 34.
    /// </summary>
    private TabControl _tabs = new() { Dock = DockStyle.Fill, SizeMode = TabSizeMode.Normal, Multiline = false, Padding = new Point(14, 7), ItemSize = new Size(0, 34) };
    private ToolTip _tabHelpToolTip = new();

    // specimens
    private ListView _specimenGallery = new();
    private ImageList _galleryImages = new();
    private TextBox _fieldNumber = new(), _specimenNote = new() { Multiline = true, ScrollBars = ScrollBars.Vertical };
    private Label _specimenDetailsTitle = new() { AutoSize = true };

    // integrity
    private DataGridView _checklist = new();
    private void BuildHeaderLayout()
    {
        // Two columns: the title and summary fill the left, and the auto-sized action buttons span
        // both rows on the right.
        var header = new TableLayoutPanel { Dock = DockStyle.Top, Height = 72, Padding = new Padding(12, 8, 12, 7), ColumnCount = 2, RowCount = 2 };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        header.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        header.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var title = new Label { Text = "Field Collecting Sessions", Dock = DockStyle.Fill, Font = new Font(Font.FontFamily, 14, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
        _summary.Dock = DockStyle.Fill; _summary.TextAlign = ContentAlignment.MiddleLeft; _summary.ForeColor = SystemColors.GrayText;
        var actions = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Dock = DockStyle.Fill, Anchor = AnchorStyles.Right };
        var save = new Button { Text = "Save", AutoSize = true }; var help = new Button { Text = "Help", AutoSize = true }; var close = new Button { Text = "Close", AutoSize = true };
        save.Click += OnSaveSessionsClick; help.Click += ShowSessionHelp; close.Click += CloseForm;
        actions.Controls.Add(save); actions.Controls.Add(help); actions.Controls.Add(close);
        header.Controls.Add(title, 0, 0); header.Controls.Add(_summary, 0, 1); header.Controls.Add(actions, 1, 0); header.SetRowSpan(actions, 2);

        var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(10, 0, 10, 10) };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 300));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        body.Controls.Add(BuildSessionsPane(), 0, 0);
        body.Controls.Add(BuildTabs(), 1, 0);
        // The header is added after the body so it sits lower in z-order and is docked first,
        // taking the top strip before the body fills the rest.
        Controls.Add(body);
        Controls.Add(header);
        FormClosing += ConfirmSaveOnClose;
        KeyDown += HandleShortcutKeys;
    }

    /// <summary>
    /// The list is added first, so the top label and bottom buttons dock before it and the list
    /// fills the space between them.
    /// </summary>
    private Control BuildSessionsPane()
    {
        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 0, 10, 0) };
        var label = new Label { Text = "Sessions", Dock = DockStyle.Top, Height = 34, Font = new Font(Font, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 78, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Padding = new Padding(0, 8, 0, 0) };
        var newButton = new Button { Text = "New", AutoSize = true }; var duplicate = new Button { Text = "Duplicate", AutoSize = true }; var delete = new Button { Text = "Delete", AutoSize = true };
        newButton.Click += OnNewSessionClick; duplicate.Click += OnDuplicateSessionClick; delete.Click += OnDeleteSessionClick;
        actions.Controls.Add(newButton); actions.Controls.Add(duplicate); actions.Controls.Add(delete);
        _sessionList.SelectedIndexChanged += OnSessionListSelectionChanged;
        panel.Controls.Add(_sessionList); panel.Controls.Add(actions); panel.Controls.Add(label);
        return panel;
    }

    /// <summary>
    /// Wraps a tab page in a 38-pixel heading row with a help button, and returns the empty host
    /// panel that receives the tab's content. The help id is stored in the page's Tag so
    /// SelectedTabHelpId can find it later.
    /// </summary>
    private Panel CreateTabPanel(TabPage page, string heading, int helpContextId)
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var header = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 38));
        header.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var headingLabel = new Label
        {
            Text = heading,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font(Font, FontStyle.Bold),
            Padding = new Padding(2, 0, 4, 0)
        };
        var helpButton = new Button
        {
            Text = "?",
            Dock = DockStyle.Fill,
            Margin = new Padding(3, 3, 3, 4),
            TabStop = false,
            AccessibleName = "Help for " + heading,
            AccessibleDescription = "Open Field Collecting Sessions help for the " + heading + " tab."
        };
        helpButton.Click += (_, _) => ShowFieldSessionHelp(helpContextId);
        // The tooltip text is wrapped at 72 characters.
        _tabHelpToolTip.SetToolTip(helpButton, CalteMex.UI.ToolTipTextFormatter.Wrap("Help for " + heading, 72));
        HtmlHelpService.SetContext(helpButton, helpContextId);
        HtmlHelpService.SetContext(page, helpContextId);
        page.Tag = helpContextId;
        header.Controls.Add(headingLabel, 0, 0);
        header.Controls.Add(helpButton, 1, 0);

        var host = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0), Padding = new Padding(0) };
        layout.Controls.Add(header, 0, 0);
        layout.Controls.Add(host, 0, 1);
        page.Controls.Add(layout);
        return host;
    }

    /// <summary>
    /// Falls back to the general session help id when no tab is selected or the tab's Tag isn't an
    /// int.
    /// </summary>
    private int SelectedTabHelpId()
    {
        return _tabs.SelectedTab?.Tag is int id ? id : HelpContextIds.FieldCollectingSessions;
    }

    /// <summary>
    /// The tabs are added in this fixed order, which is the order they appear in the window.
    /// </summary>
    private Control BuildTabs()
    {
        _tabs.TabPages.Add(CreateSessionTab());
        _tabs.TabPages.Add(BuildSiteGeologyTab());
        _tabs.TabPages.Add(CreateSpecimensTab());
        _tabs.TabPages.Add(BuildFieldMediaTab());
        _tabs.TabPages.Add(CreateChecklistTab());
        return _tabs;
    }
}
