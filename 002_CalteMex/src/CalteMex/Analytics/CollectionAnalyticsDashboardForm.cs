/*
 * Scans one collection in the background and shows the result as metric cards, health and
 * rule-compliance bars, ranking grids and a filterable list of health issues with the specimens
 * each one affects. Showing the form starts RefreshAnalyticsAsync, which runs
 * CollectionAnalyticsService.Analyze on a worker thread, stores the result in _snapshot and passes
 * it to RenderSnapshot. The selector, filter, drill-down and export handlers all read that shared
 * snapshot afterwards. The layout has to be built before WireEvents runs, because the help and
 * close buttons are found by walking the control tree for their Tag strings. A preview flag
 * replaces record opening with a message, blocks export and opens every rule or exception dialog
 * read-only. Accepting a rule exception writes to the collection's exception store, may append an
 * institutional policy audit entry, and then triggers a rescan.
 */
using System.Globalization;
using CalteMex.Storage;
using System.Text;
using DataQualityForms;
using CalteMex.Collections;
using CalteMex.DataQuality;
using CalteMex.Help.WinForms;
using CalteMex.Licensing;
using CalteMex.Theming;
using CalteMex.UI;
using DataQualityForm = CalteMex.DataQuality.DataQualityRuleManagerForm;

namespace CalteMex.Analytics;

/// <summary>
/// Modeless-capable dialog bound to a single collection; all state it shows comes from the last
/// successful snapshot, and nothing is computed on the UI thread except rendering and filtering.
/// </summary>
public sealed class CollectionAnalyticsDashboardForm : Form
{
    /// <summary>
    /// Help topic ids handed to HtmlHelpService. ShowHelp picks one of the four tab ids by the
    /// selected tab's text and falls back to this dialog-wide id when the text matches no tab.
    /// </summary>
    private const int DialogHelpTopic = 9630;
    private const int OverviewHelpTopic = 9700;
    private const int TaxonomyHelpTopic = 9701;
    private const int GeologyProvenanceHelpTopic = 9702;
    private const int HealthIssuesHelpTopic = 9703;

    /// <summary>
    /// Never null after construction; its DisplayName, DataFolder, Id and IsReadOnly drive titles,
    /// store paths, audit entries and whether exceptions can be edited.
    /// </summary>
    private readonly CollectionDefinition _collection;
    private readonly string _fossilsFolder;
    private readonly string _sitesFolder;
    /// <summary>
    /// Called with a record file path. In preview mode this holds OpenPreviewRecord instead of the
    /// caller's delegate, so every route that opens a record, including the drill-down dialog that
    /// receives this delegate, only shows a message.
    /// </summary>
    private readonly Action<string> _openRecord;
    /// <summary>
    /// Cancelled and disposed in Dispose; its token is passed both to Task.Run and into the
    /// analysis itself, so closing the dialog stops a running scan.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCancellation = new();
    private readonly Button _refreshButton = new() { Text = "Refresh", AutoSize = true };
    private readonly Button _rulesButton = new() { Text = "Data Quality Rules...", AutoSize = true };
    /// <summary>
    /// Starts disabled and is enabled only after a scan succeeds outside preview mode; each new
    /// scan disables it again until it finishes.
    /// </summary>
    private readonly Button _exportButton = new() { Text = "Export report...", AutoSize = true, Enabled = false };
    private readonly Label _subtitle = new() { AutoEllipsis = true };
    private readonly Label _status = new() { AutoEllipsis = true };
    /// <summary>
    /// Marquee bar shown only while RefreshAnalyticsAsync is running; the status label next to it
    /// carries the text.
    /// </summary>
    private readonly ProgressBar _busy = new()
    {
        Style = ProgressBarStyle.Marquee,
        MarqueeAnimationSpeed = 28,
        Visible = false
    };
    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Both progress bars use the 0 to 100 range; RenderSnapshot clamps the rounded scores into it
    /// before assigning Value.
    /// </summary>
    private readonly ProgressBar _healthProgress = new() { Minimum = 0, Maximum = 100 };
    private readonly Label _healthExplanation = new() { AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
    private readonly ProgressBar _ruleComplianceProgress = new() { Minimum = 0, Maximum = 100 };
    private readonly Label _ruleComplianceExplanation = new() { AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// Maps a card key such as "specimens" to its value and detail labels; filled by AddMetricCard
    /// and read by SetMetric, ignoring key case.
    /// </summary>
    private readonly Dictionary<string, MetricCard> _metrics = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Field initializers cannot call instance methods, which is why the grid factory is static;
    /// every ranking grid gets the same Value, Count and % columns.
    /// </summary>
    private readonly DataGridView _overviewTaxonomy = CreateRankingGrid();
    private readonly DataGridView _overviewGeology = CreateRankingGrid();
    private readonly DataGridView _overviewLocality = CreateRankingGrid();
    /// <summary>
    /// Each selector lists the group keys of one snapshot distribution dictionary; changing its
    /// selection re-renders the matching grid through PopulateRanking.
    /// </summary>
    private readonly ComboBox _taxonomySelector = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 };
    private readonly DataGridView _taxonomyGrid = CreateRankingGrid();
    private readonly ComboBox _geologySelector = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 };
    private readonly DataGridView _geologyGrid = CreateRankingGrid();
    private readonly ComboBox _provenanceSelector = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 };
    private readonly DataGridView _provenanceGrid = CreateRankingGrid();
    /// <summary>
    /// Issue and affected-record grids are created bare and configured later by BuildIssueGrid and
    /// BuildAffectedRecordsGrid.
    /// </summary>
    private readonly DataGridView _issuesGrid = new();
    private readonly DataGridView _affectedRecordsGrid = new();
    private readonly Label _affectedTitle = new() { AutoEllipsis = true };
    private readonly Button _acceptRuleExceptionButton = new() { Text = "Accept Exception...", AutoSize = true, Enabled = false };
    private readonly Button _manageRuleExceptionsButton = new() { Text = "Manage Exceptions...", AutoSize = true, Enabled = false };
    /// <summary>
    /// The three issue filters combine with AND in RenderIssueRecords; the rule filter's items are
    /// rebuilt from each snapshot.
    /// </summary>
    private readonly ComboBox _issueSourceFilter = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
    private readonly ComboBox _issueSeverityFilter = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 125 };
    private readonly ComboBox _issueRuleFilter = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    /// <summary>
    /// Null until the first scan completes; handlers that read it treat null as nothing to show.
    /// </summary>
    private CollectionAnalyticsSnapshot? _snapshot;
    /// <summary>
    /// Set for the whole duration of a scan so that F5, the Refresh button and follow-up refreshes
    /// cannot start a second overlapping scan.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// While true, ApplyIssueFilters returns at once, so programmatic changes to the filter combos
    /// do not trigger a re-render in the middle of an update.
    /// </summary>
    private bool _updatingIssueFilters;
    private readonly bool _previewMode;

    /// <summary>
    /// Collection, fossils folder and openRecord must not be null; the sites folder is stored as
    /// given and only passed on to the analysis.
    /// </summary>
    public CollectionAnalyticsDashboardForm(
        CollectionDefinition collection,
        string fossilsFolder,
        string sitesFolder,
        Action<string> openRecord,
        bool previewMode = false)
    {
        _collection = collection ?? throw new ArgumentNullException(nameof(collection));
        _fossilsFolder = fossilsFolder ?? throw new ArgumentNullException(nameof(fossilsFolder));
        _sitesFolder = sitesFolder;
        _previewMode = previewMode;
        // The caller's delegate is null-checked even in preview mode, where it is then replaced by
        // OpenPreviewRecord.
        var open = openRecord ?? throw new ArgumentNullException(nameof(openRecord));
        _openRecord = _previewMode ? OpenPreviewRecord : open;

        Text = _previewMode
            ? "Collection Analytics & Health — Pro Preview (read-only) — " + _collection.DisplayName
            : "Collection Analytics & Health — " + _collection.DisplayName;
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(1040, 680);
        Size = new Size(1280, 840);
        // KeyPreview lets the form's KeyDown handler see F1 and F5 before the focused grid or
        // combo box does.
        KeyPreview = true;
        HtmlHelpService.SetContext(this, DialogHelpTopic);

        // Order matters: BuildLayout creates the tagged help and close buttons that WireEvents
        // later finds by walking the control tree.
        BuildLayout();
        WireEvents();
        ApplicationThemeManager.Register(this);
    }

    public Guid CollectionId => _collection.Id;

    /// <summary>
    /// The first scan starts only once the window is visible, so the empty layout appears
    /// immediately; the returned task is discarded because RefreshAnalyticsAsync reports its own
    /// errors.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        _ = RefreshAnalyticsAsync();
    }

    /// <summary>
    /// Cancelling here stops a scan still running on the worker thread; the code after the await in
    /// RefreshAnalyticsAsync checks IsDisposed before touching any control.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _lifetimeCancellation.Cancel();
            _lifetimeCancellation.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the header, status bar and the four tab pages. The tab texts used here must stay
    /// identical to the keys given to ToolTabContextHelp and the cases in ShowHelp.
    /// </summary>
    private void BuildLayout()
    {
        var header = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 86,
            Padding = new Padding(14, 10, 14, 8),
            ColumnCount = 2,
            RowCount = 2
        };
        // Title and subtitle take the stretching first column; the button strip takes an
        // auto-sized second column and spans both header rows.
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        header.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        header.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var title = new Label
        {
            Text = "Collection Analytics & Health Dashboard",
            Dock = DockStyle.Fill,
            Font = new Font(Font.FontFamily, 13, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        };

        // The subtitle shows the collection name and data folder, prefixed with a read-only marker
        // in preview mode.
        _subtitle.Text = (_previewMode ? "PRO PREVIEW — read-only  •  " : string.Empty) + _collection.DisplayName + "  •  " + _collection.DataFolder;
        _subtitle.Dock = DockStyle.Fill;
        _subtitle.TextAlign = ContentAlignment.MiddleLeft;

        var actions = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Dock = DockStyle.Fill,
            Anchor = AnchorStyles.Right
        };
        actions.Controls.Add(_rulesButton);
        actions.Controls.Add(_refreshButton);
        actions.Controls.Add(_exportButton);
        // Marks the rules button as tied to the AdvancedDataQualityRules feature; what that mark
        // looks like is left to FeatureUiManager.
        FeatureUiManager.MarkButton(_rulesButton, CalteMexFeature.AdvancedDataQualityRules);
        // The Tag strings "help" and "close" are how WireEvents finds these two buttons, since no
        // field keeps a reference to them.
        actions.Controls.Add(new Button { Text = "?", AutoSize = true, MinimumSize = new Size(38, 30), AccessibleName = "Collection Analytics help", Tag = "help" });
        actions.Controls.Add(new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel, Tag = "close" });

        header.Controls.Add(title, 0, 0);
        header.Controls.Add(actions, 1, 0);
        header.SetRowSpan(actions, 2);
        header.Controls.Add(_subtitle, 0, 1);

        // WinForms docks controls in reverse order of addition, so adding the Fill-docked tab
        // control first lets the header and status bar claim their edges before the tabs fill the
        // rest.
        Controls.Add(_tabs);
        Controls.Add(BuildStatusBar());
        Controls.Add(header);

        BuildOverviewTab();
        AddRankingTab("Taxonomy", _taxonomySelector, _taxonomyGrid, "Choose a taxonomic rank. Double-click a row to see the matching specimens.");
        BuildGeologyAndProvenanceTab();
        BuildHealthIssuesTab();

        // Registers per-tab help topics keyed by tab text, ignoring case; the dictionary keys must
        // match the TabPage titles created above.
        ToolTabContextHelp.Configure(
            this,
            _tabs,
            new Dictionary<string, ToolTabContextHelp.TabHelp>(StringComparer.OrdinalIgnoreCase)
            {
                ["Overview"] = new(OverviewHelpTopic, "Overview"),
                ["Taxonomy"] = new(TaxonomyHelpTopic, "Taxonomy"),
                ["Geology & Locality"] = new(GeologyProvenanceHelpTopic, "Geology & Locality"),
                ["Health Issues"] = new(HealthIssuesHelpTopic, "Health Issues")
            });

        // Pressing Enter anywhere in the dialog clicks Refresh and starts a rescan.
        AcceptButton = _refreshButton;
    }

    /// <summary>
    /// Status bar with a stretching text column and a fixed 180-pixel column for the busy marquee.
    /// </summary>
    private Control BuildStatusBar()
    {
        var bar = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 32,
            Padding = new Padding(10, 3, 10, 3),
            ColumnCount = 2
        };
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));

        _status.Dock = DockStyle.Fill;
        _status.Text = "Ready.";
        _busy.Dock = DockStyle.Fill;
        bar.Controls.Add(_status, 0, 0);
        bar.Controls.Add(_busy, 1, 0);
        return bar;
    }

    /// <summary>
    /// Overview page in three rows: fixed-height metric cards, fixed-height health and compliance
    /// bars, and three top-10 ranking grids that take the remaining height.
    /// </summary>
    private void BuildOverviewTab()
    {
        var tab = new TabPage("Overview");
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(12),
            ColumnCount = 1,
            RowCount = 3
        };
        // Row heights are fixed so the cards and bars keep their size and only the rankings grow
        // when the dialog is resized.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 112));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 132));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var cards = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            WrapContents = false,
            FlowDirection = FlowDirection.LeftToRight,
            Padding = new Padding(2)
        };
        // The keys passed here are the ones RenderSnapshot uses in SetMetric; a key missing on
        // either side leaves a card showing its placeholder dash.
        AddMetricCard(cards, "specimens", "Specimens");
        AddMetricCard(cards, "health", "Health score");
        AddMetricCard(cards, "compliance", "Rule compliance");
        AddMetricCard(cards, "images", "Usable images");
        AddMetricCard(cards, "taxonomy", "Genus / species");
        AddMetricCard(cards, "geology", "Geological age");
        AddMetricCard(cards, "sites", "Sites");

        var healthPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 2,
            Padding = new Padding(6, 8, 6, 8)
        };
        // Progress bars sit in a fixed 290-pixel column and the explanation text gets the rest;
        // the two rows split the height evenly.
        healthPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 290));
        healthPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        healthPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        healthPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50));

        _healthProgress.Dock = DockStyle.Fill;
        _healthProgress.Margin = new Padding(3, 12, 12, 12);
        _healthExplanation.Dock = DockStyle.Fill;
        _ruleComplianceProgress.Dock = DockStyle.Fill;
        _ruleComplianceProgress.Margin = new Padding(3, 12, 12, 12);
        _ruleComplianceExplanation.Dock = DockStyle.Fill;

        healthPanel.Controls.Add(_healthProgress, 0, 0);
        healthPanel.Controls.Add(_healthExplanation, 1, 0);
        healthPanel.Controls.Add(_ruleComplianceProgress, 0, 1);
        healthPanel.Controls.Add(_ruleComplianceExplanation, 1, 1);

        var rankings = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1
        };
        // The three percentages add up to 100 so the columns fill the width exactly.
        rankings.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.34f));
        rankings.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
        rankings.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
        rankings.Controls.Add(CreateRankingPanel("Top genera", _overviewTaxonomy), 0, 0);
        rankings.Controls.Add(CreateRankingPanel("Geological periods", _overviewGeology), 1, 0);
        rankings.Controls.Add(CreateRankingPanel("Top localities", _overviewLocality), 2, 0);

        root.Controls.Add(cards, 0, 0);
        root.Controls.Add(healthPanel, 0, 1);
        root.Controls.Add(rankings, 0, 2);
        tab.Controls.Add(root);
        _tabs.TabPages.Add(tab);
    }

    /// <summary>
    /// Builds a tab with a group-by selector, a hint label and a ranking grid; only the Taxonomy
    /// tab is built this way.
    /// </summary>
    private void AddRankingTab(string title, ComboBox selector, DataGridView grid, string hint)
    {
        var tab = new TabPage(title);
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(12),
            ColumnCount = 1,
            RowCount = 2
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var controls = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Padding = new Padding(0, 7, 0, 0)
        };
        controls.Controls.Add(new Label { Text = "Group by:", AutoSize = true, Margin = new Padding(0, 7, 6, 0) });
        controls.Controls.Add(selector);
        controls.Controls.Add(new Label { Text = hint, AutoSize = true, Margin = new Padding(16, 7, 0, 0) });

        layout.Controls.Add(controls, 0, 0);
        layout.Controls.Add(grid, 0, 1);
        tab.Controls.Add(layout);
        _tabs.TabPages.Add(tab);
    }

    /// <summary>
    /// Places the geology and provenance rankings side by side, each half the width, inside its own
    /// group box.
    /// </summary>
    private void BuildGeologyAndProvenanceTab()
    {
        var tab = new TabPage("Geology & Locality");
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(12),
            ColumnCount = 2,
            RowCount = 1
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        layout.Controls.Add(CreateRankingBox("Geological distribution", _geologySelector, _geologyGrid), 0, 0);
        layout.Controls.Add(CreateRankingBox("Provenance / acquisition", _provenanceSelector, _provenanceGrid), 1, 0);
        tab.Controls.Add(layout);
        _tabs.TabPages.Add(tab);
    }

    /// <summary>
    /// Group box holding a group-by selector above a ranking grid, used for both halves of the
    /// Geology &amp; Locality tab.
    /// </summary>
    private Control CreateRankingBox(string title, ComboBox selector, DataGridView grid)
    {
        var box = new GroupBox { Text = title, Dock = DockStyle.Fill, Padding = new Padding(8) };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var controls = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        controls.Controls.Add(new Label { Text = "Group by:", AutoSize = true, Margin = new Padding(0, 7, 6, 0) });
        controls.Controls.Add(selector);
        layout.Controls.Add(controls, 0, 0);
        layout.Controls.Add(grid, 0, 1);
        box.Controls.Add(layout);
        return box;
    }

    /// <summary>
    /// Health Issues page: a header with help text and filters, the issue grid, a title row with
    /// the exception buttons, and the affected-records grid. The two grids split the remaining
    /// height 43 to 57.
    /// </summary>
    private void BuildHealthIssuesTab()
    {
        var tab = new TabPage("Health Issues");
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(12),
            ColumnCount = 1,
            RowCount = 4
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 43));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 57));
        var issueHeader = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        issueHeader.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        issueHeader.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        issueHeader.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = "Select an issue to see affected specimens. Custom rule violations are separate from the Health Score.",
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);
        // Filters are filled here, before any event is wired, so setting their initial selections
        // does not run ApplyIssueFilters.
        InitializeIssueFilters();
        var issueFilters = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        issueFilters.Controls.Add(new Label { Text = "Source:", AutoSize = true, Margin = new Padding(0, 7, 5, 0) });
        issueFilters.Controls.Add(_issueSourceFilter);
        issueFilters.Controls.Add(new Label { Text = "Severity:", AutoSize = true, Margin = new Padding(14, 7, 5, 0) });
        issueFilters.Controls.Add(_issueSeverityFilter);
        issueFilters.Controls.Add(new Label { Text = "Rule:", AutoSize = true, Margin = new Padding(14, 7, 5, 0) });
        issueFilters.Controls.Add(_issueRuleFilter);
        issueHeader.Controls.Add(issueFilters, 0, 1);
        BuildIssueGrid();
        BuildAffectedRecordsGrid();
        _affectedTitle.Dock = DockStyle.Fill;
        _affectedTitle.TextAlign = ContentAlignment.MiddleLeft;
        _affectedTitle.Font = new Font(Font, FontStyle.Bold);
        // The title label stretches while the two exception buttons take auto-sized columns on the
        // right.
        var affectedHeader = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 };
        affectedHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        affectedHeader.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        affectedHeader.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        affectedHeader.Controls.Add(_affectedTitle, 0, 0);
        affectedHeader.Controls.Add(_acceptRuleExceptionButton, 1, 0);
        affectedHeader.Controls.Add(_manageRuleExceptionsButton, 2, 0);

        layout.Controls.Add(issueHeader, 0, 0);
        layout.Controls.Add(_issuesGrid, 0, 1);
        layout.Controls.Add(affectedHeader, 0, 2);
        layout.Controls.Add(_affectedRecordsGrid, 0, 3);
        tab.Controls.Add(layout);
        _tabs.TabPages.Add(tab);
    }

    /// <summary>
    /// Connects buttons, keys, selectors and grids to their handlers; must run after BuildLayout,
    /// since it finds the tagged buttons by searching the built control tree.
    /// </summary>
    private void WireEvents()
    {
        _refreshButton.Click += async (_, _) => await RefreshAnalyticsAsync();
        // Passes two variants of the rules editor to FeatureUiManager.Execute, one opening it
        // normally and one in preview mode; which one runs for the View operation is decided by
        // FeatureUiManager.
        _rulesButton.Click += (_, _) => FeatureUiManager.Execute(this, CalteMexFeature.AdvancedDataQualityRules, () => EditDataQualityRules(false), () => EditDataQualityRules(true), EntitlementOperation.View);
        _exportButton.Click += (_, _) => ExportReport();
        // Flatten walks every control recursively, so the tagged buttons are found however deeply
        // they sit inside the header panels.
        foreach (var button in Controls.Cast<Control>().SelectMany(Flatten).OfType<Button>().Where(x => Equals(x.Tag, "help")))
            button.Click += (_, _) => ShowHelp();
        foreach (var button in Controls.Cast<Control>().SelectMany(Flatten).OfType<Button>().Where(x => Equals(x.Tag, "close")))
            button.Click += (_, _) => Close();
        // F1 shows help for the current tab and F5 starts a rescan; both mark the key handled so
        // the focused control does not also act on it.
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.F1) { ShowHelp(); e.Handled = true; }
            else if (e.KeyCode == Keys.F5) { _ = RefreshAnalyticsAsync(); e.Handled = true; }
        };

        // Each selector reads the current _snapshot when its selection changes; with no snapshot
        // yet, PopulateRanking just clears the grid.
        _taxonomySelector.SelectedIndexChanged += (_, _) => PopulateRanking(_taxonomySelector, _taxonomyGrid, _snapshot?.TaxonomyDistributions);
        _geologySelector.SelectedIndexChanged += (_, _) => PopulateRanking(_geologySelector, _geologyGrid, _snapshot?.GeologyDistributions);
        _provenanceSelector.SelectedIndexChanged += (_, _) => PopulateRanking(_provenanceSelector, _provenanceGrid, _snapshot?.ProvenanceDistributions);
        // Each lambda captures its own grid, because a foreach variable is a new variable on every
        // iteration, so a double-click always opens rows of the grid that was clicked.
        foreach (var grid in new[] { _overviewTaxonomy, _overviewGeology, _overviewLocality, _taxonomyGrid, _geologyGrid, _provenanceGrid })
        {
            grid.CellDoubleClick += (_, e) => OpenRankingRecords(grid, e.RowIndex);
        }
        // Selecting an issue fills the affected-records grid; selecting a record only refreshes
        // which exception buttons are enabled.
        _issuesGrid.SelectionChanged += (_, _) => ShowIssueRecords();
        _affectedRecordsGrid.CellDoubleClick += (_, e) => OpenAffectedRecord(_affectedRecordsGrid, e.RowIndex);
        _affectedRecordsGrid.SelectionChanged += (_, _) => RefreshRuleExceptionActions();
        _acceptRuleExceptionButton.Click += async (_, _) => await AcceptRuleExceptionAsync();
        _manageRuleExceptionsButton.Click += (_, _) => OpenExceptionManager();
        // All three filters share one handler, which re-applies every filter at once rather than
        // just the one that changed.
        _issueSourceFilter.SelectedIndexChanged += (_, _) => ApplyIssueFilters();
        _issueSeverityFilter.SelectedIndexChanged += (_, _) => ApplyIssueFilters();
        _issueRuleFilter.SelectedIndexChanged += (_, _) => ApplyIssueFilters();
    }

    /// <summary>
    /// Picks the help topic from the selected tab's text; a tab that matches none of the four
    /// names, or no selected tab, falls back to the dialog topic.
    /// </summary>
    private void ShowHelp()
    {
        var pageId = _tabs.SelectedTab?.Text switch
        {
            "Overview" => OverviewHelpTopic,
            "Taxonomy" => TaxonomyHelpTopic,
            "Geology & Locality" => GeologyProvenanceHelpTopic,
            "Health Issues" => HealthIssuesHelpTopic,
            _ => DialogHelpTopic
        };
        HtmlHelpService.ShowContext(this, pageId);
    }

    /// <summary>
    /// Runs one scan at a time: disables Refresh and Export, shows the marquee, analyzes on a
    /// worker thread, then renders the snapshot on the UI thread and restores the controls.
    /// </summary>
    private async Task RefreshAnalyticsAsync()
    {
        // A request that arrives during a running scan is dropped rather than queued.
        if (_refreshing)
            return;

        _refreshing = true;
        _refreshButton.Enabled = false;
        _exportButton.Enabled = false;
        _busy.Visible = true;
        _status.Text = "Analyzing collection records...";

        try
        {
            // RunAnalysis runs on the thread pool; the await resumes on the UI thread, so the
            // rendering that follows may touch controls.
            var snapshot = await Task.Run(RunAnalysis, _lifetimeCancellation.Token);
            // The dialog may have been closed while the scan ran; returning here avoids writing to
            // disposed controls.
            if (IsDisposed)
                return;
            // The snapshot is stored before rendering, because RenderSnapshot changes selector
            // selections whose handlers read _snapshot.
            _snapshot = snapshot;
            RenderSnapshot(snapshot);
            // Export stays disabled in preview mode even after a successful scan.
            _exportButton.Enabled = !_previewMode;
            // Counts use the N0 format of the current culture; for 1234 specimens, an English
            // culture shows "1,234".
            _status.Text = $"Analyzed {snapshot.TotalSpecimens:N0} specimens in {snapshot.ScanDuration.TotalSeconds:0.0} s • {snapshot.HealthIssues.Count:N0} issue categories." +
                (_previewMode ? "  •  Pro Preview: export and record editing are disabled." : string.Empty);
        }
        catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Any other failure leaves the previous snapshot and its rendering in place and shows
            // the exception message in a modal box.
            _status.Text = "Analytics scan failed.";
            MessageBox.Show(this, ex.Message, "Collection Analytics", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // The refreshing flag is reset only while the form still exists; once disposed, no
            // further scan can start anyway.
            if (!IsDisposed)
            {
                _busy.Visible = false;
                _refreshButton.Enabled = true;
                _refreshing = false;
            }
        }
    }

    /// <summary>
    /// Copies every part of the snapshot into the UI: cards, both bars with their explanations, the
    /// overview top-10 grids, the selectors, the rule filter list and the issue grid, in that
    /// order.
    /// </summary>
    private void RenderSnapshot(CollectionAnalyticsSnapshot snapshot)
    {
        SetMetric("specimens", snapshot.TotalSpecimens.ToString("N0"), $"{snapshot.DistinctTaxa:N0} distinct taxa");
        SetMetric("health", $"{snapshot.HealthScore:0.#}%", snapshot.HealthRating);
        // A null compliance score shows a dash instead of a percentage, while the rating text
        // still fills the detail line.
        SetMetric("compliance", snapshot.RuleComplianceScore is null ? "—" : $"{snapshot.RuleComplianceScore.Value:0.#}%", snapshot.RuleComplianceRating);
        SetMetric("images", $"{snapshot.ImageCoverage:0.#}%", $"{snapshot.RecordsWithUsableImage:N0} of {snapshot.TotalSpecimens:N0}");
        SetMetric("taxonomy", $"{snapshot.TaxonomyCoverage:0.#}%", $"{snapshot.RecordsWithGenusOrSpecies:N0} identified");
        SetMetric("geology", $"{snapshot.GeologyCoverage:0.#}%", $"{snapshot.RecordsWithGeologicalAge:N0} dated");
        SetMetric("sites", snapshot.TotalSites.ToString("N0"), $"{snapshot.ProvenanceCoverage:0.#}% provenance complete");

        // The score is rounded to the nearest integer and clamped, so 99.6 shows as 100 and
        // anything outside 0 to 100 is pinned to the nearer end.
        _healthProgress.Value = Math.Clamp((int)Math.Round(snapshot.HealthScore), 0, 100);
        _healthExplanation.Text = $"Health: {snapshot.HealthRating} • {snapshot.CriticalIssueCount:N0} critical findings • {snapshot.WarningIssueCount:N0} warnings. " +
            "The Health Score remains based on built-in completeness checks; custom rules do not change it.";
        // A null compliance score sets the bar to 0; the explanation text below tells that case
        // apart from real zero compliance.
        _ruleComplianceProgress.Value = snapshot.RuleComplianceScore is null ? 0 : Math.Clamp((int)Math.Round(snapshot.RuleComplianceScore.Value), 0, 100);
        // The policy part appears only when at least one institutional policy is enabled. Singular
        // and plural follow the counts, for example 1 violation and 0 approved exceptions.
        var policySummary = snapshot.EnabledInstitutionalPolicyCount <= 0
            ? string.Empty
            : $" • Institutional policy: {(snapshot.InstitutionalPolicyComplianceScore is null ? "—" : snapshot.InstitutionalPolicyComplianceScore.Value.ToString("0.#") + "%")} ({snapshot.InstitutionalPolicyViolationCount:N0} violation{(snapshot.InstitutionalPolicyViolationCount == 1 ? string.Empty : "s")}, {snapshot.AcceptedInstitutionalPolicyExceptionCount:N0} approved exception{(snapshot.AcceptedInstitutionalPolicyExceptionCount == 1 ? string.Empty : "s")})";
        // With no compliance score, only the rating and the enabled-rule count are shown;
        // otherwise violations, applicable evaluations, affected specimens and accepted exceptions
        // are listed, each pluralized by its own count.
        _ruleComplianceExplanation.Text = snapshot.RuleComplianceScore is null
            ? $"Rule compliance: {snapshot.RuleComplianceRating} • {snapshot.EnabledDataQualityRuleCount:N0} enabled rule{(snapshot.EnabledDataQualityRuleCount == 1 ? string.Empty : "s")}.{policySummary}"
            : $"Rule compliance: {snapshot.RuleComplianceScore.Value:0.#}% ({snapshot.RuleComplianceRating}) • {snapshot.RuleViolationCount:N0} violation{(snapshot.RuleViolationCount == 1 ? string.Empty : "s")} across " +
              $"{snapshot.ApplicableRuleEvaluationCount:N0} applicable evaluation{(snapshot.ApplicableRuleEvaluationCount == 1 ? string.Empty : "s")} • " +
              $"{snapshot.RecordsWithRuleViolations:N0} affected specimen{(snapshot.RecordsWithRuleViolations == 1 ? string.Empty : "s")} • " +
              $"{snapshot.AcceptedRuleExceptionCount:N0} accepted exception{(snapshot.AcceptedRuleExceptionCount == 1 ? string.Empty : "s")}." + policySummary;

        // The overview grids always use the fixed groups "Genus", "Period" and "Locality" and show
        // at most 10 rows; a group missing from the snapshot gives an empty grid.
        RenderRankingGrid(_overviewTaxonomy, Distribution(snapshot.TaxonomyDistributions, "Genus"), 10);
        RenderRankingGrid(_overviewGeology, Distribution(snapshot.GeologyDistributions, "Period"), 10);
        RenderRankingGrid(_overviewLocality, Distribution(snapshot.ProvenanceDistributions, "Locality"), 10);
        // Each selector keeps its earlier selection if the new snapshot still has that key,
        // otherwise prefers the named default; the resulting selection change fills the tab's grid
        // through PopulateRanking.
        RenderSelectorItems(_taxonomySelector, snapshot.TaxonomyDistributions.Keys, "Genus");
        RenderSelectorItems(_geologySelector, snapshot.GeologyDistributions.Keys, "Formation");
        RenderSelectorItems(_provenanceSelector, snapshot.ProvenanceDistributions.Keys, "Locality");
        // The rule filter list is rebuilt first, then the issue grid is rendered explicitly, since
        // the rebuild itself is kept from triggering ApplyIssueFilters.
        RenderHealthIssues(snapshot.HealthIssues);
        RenderIssueRecords(snapshot.HealthIssues);
        // The button state is refreshed last, after the grids hold the new rows and selection.
        RefreshRuleExceptionActions();
    }

    /// <summary>
    /// Creates a bordered card with title, value and detail labels and registers its value and
    /// detail labels under the key; a second call with the same key would replace the registered
    /// labels.
    /// </summary>
    private void AddMetricCard(FlowLayoutPanel panel, string key, string title)
    {
        var card = new Panel
        {
            Width = 185,
            Height = 94,
            Margin = new Padding(4),
            Padding = new Padding(10),
            BorderStyle = BorderStyle.FixedSingle
        };
        var titleLabel = new Label { Text = title, Dock = DockStyle.Top, Height = 22, AutoEllipsis = true };
        var valueLabel = new Label
        {
            Text = "—",
            Dock = DockStyle.Top,
            Height = 34,
            Font = new Font(Font.FontFamily, 15, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        };
        var detailLabel = new Label { Text = "", Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
        // Top-docked controls added later are docked first, so adding detail, value, title in this
        // order places the title at the top, the value below it, and lets the detail fill the
        // rest.
        card.Controls.Add(detailLabel);
        card.Controls.Add(valueLabel);
        card.Controls.Add(titleLabel);
        panel.Controls.Add(card);
        _metrics[key] = new MetricCard(valueLabel, detailLabel);
    }

    /// <summary>
    /// Unknown keys are ignored silently, so a mistyped key in RenderSnapshot only leaves a card
    /// unchanged.
    /// </summary>
    private void SetMetric(string key, string value, string detail)
    {
        if (!_metrics.TryGetValue(key, out var card))
            return;

        card.Value.Text = value;
        card.Detail.Text = detail;
    }

    /// <summary>
    /// Creates a read-only grid with Value, Count and % columns; rows added by RenderRankingGrid
    /// must pass the three cells in this order.
    /// </summary>
    private static DataGridView CreateRankingGrid()
    {
        var grid = CreateReadOnlyGrid();
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Value",
            HeaderText = "Value",
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            MinimumWidth = 140
        });
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Count",
            HeaderText = "Count",
            Width = 78,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight }
        });
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Percent",
            HeaderText = "%",
            Width = 72,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight }
        });
        return grid;
    }

    /// <summary>
    /// Shared grid settings: read-only, single full-row selection, no row headers and no generated
    /// columns.
    /// </summary>
    private static DataGridView CreateReadOnlyGrid()
    {
        return new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            RowHeadersVisible = false,
            AutoGenerateColumns = false,
            BorderStyle = BorderStyle.FixedSingle
        };
    }

    /// <summary>
    /// Source and severity lists are fixed; the severity list is "All" followed by the names of
    /// every AnalyticsIssueSeverity value. The rule list holds only "All rules" until a snapshot
    /// brings rule names.
    /// </summary>
    private void InitializeIssueFilters()
    {
        _issueSourceFilter.Items.Clear();
        _issueSourceFilter.Items.AddRange(new object[] { "All", "Built-in", "Rules" });
        _issueSourceFilter.SelectedIndex = 0;
        _issueSeverityFilter.Items.Clear();
        _issueSeverityFilter.Items.Add("All");
        foreach (var severity in Enum.GetValues<AnalyticsIssueSeverity>())
            _issueSeverityFilter.Items.Add(severity.ToString());
        _issueSeverityFilter.SelectedIndex = 0;
        _issueRuleFilter.Items.Clear();
        _issueRuleFilter.Items.Add("All rules");
        _issueRuleFilter.SelectedIndex = 0;
    }

    /// <summary>
    /// Configures the issue grid with Source, Severity, Issue, Records and Description columns;
    /// RenderIssueRecords adds its cells in the same order.
    /// </summary>
    private void BuildIssueGrid()
    {
        _issuesGrid.Dock = DockStyle.Fill;
        _issuesGrid.ReadOnly = true;
        _issuesGrid.AllowUserToAddRows = false;
        _issuesGrid.AllowUserToDeleteRows = false;
        _issuesGrid.AllowUserToResizeRows = false;
        _issuesGrid.MultiSelect = false;
        _issuesGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _issuesGrid.RowHeadersVisible = false;
        _issuesGrid.AutoGenerateColumns = false;
        _issuesGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Source", HeaderText = "Source", Width = 78 });
        _issuesGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Severity", HeaderText = "Severity", Width = 90 });
        _issuesGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Issue", HeaderText = "Issue", Width = 260 });
        _issuesGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Count", HeaderText = "Records", Width = 78 });
        _issuesGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Description",
            HeaderText = "Description",
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            MinimumWidth = 280
        });
    }

    /// <summary>
    /// Configures the affected-records grid; the last column shows only the record's file name,
    /// while the full path stays available through the row's Tag.
    /// </summary>
    private void BuildAffectedRecordsGrid()
    {
        _affectedRecordsGrid.Dock = DockStyle.Fill;
        _affectedRecordsGrid.ReadOnly = true;
        _affectedRecordsGrid.AllowUserToAddRows = false;
        _affectedRecordsGrid.AllowUserToDeleteRows = false;
        _affectedRecordsGrid.AllowUserToResizeRows = false;
        _affectedRecordsGrid.MultiSelect = false;
        _affectedRecordsGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _affectedRecordsGrid.RowHeadersVisible = false;
        _affectedRecordsGrid.AutoGenerateColumns = false;
        _affectedRecordsGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Inventory", HeaderText = "Inventory", Width = 190 });
        _affectedRecordsGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Taxon", HeaderText = "Taxon", Width = 210 });
        _affectedRecordsGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Formation", HeaderText = "Formation", Width = 210 });
        _affectedRecordsGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Locality", HeaderText = "Locality", Width = 180 });
        _affectedRecordsGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "File",
            HeaderText = "Record file",
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            MinimumWidth = 220
        });
    }

    /// <summary>
    /// Wraps a ranking grid in a titled group box for the overview page.
    /// </summary>
    private static Control CreateRankingPanel(string title, DataGridView grid)
    {
        return new GroupBox
        {
            Text = title,
            Dock = DockStyle.Fill,
            Padding = new Padding(7),
            Controls = { grid }
        };
    }

    /// <summary>
    /// Lazy depth-first walk that yields the root and then every descendant control, used to find
    /// the tagged header buttons.
    /// </summary>
    private static IEnumerable<Control> Flatten(Control root)
    {
        yield return root;
        foreach (Control child in root.Controls)
        {
            foreach (var descendant in Flatten(child))
                yield return descendant;
        }
    }

    /// <summary>
    /// Returns an empty list for a group the snapshot lacks, so callers can render without a null
    /// check.
    /// </summary>
    private static IReadOnlyList<AnalyticsDistributionItem> Distribution(
        IReadOnlyDictionary<string, IReadOnlyList<AnalyticsDistributionItem>> distributions,
        string key)
    {
        return distributions.TryGetValue(key, out var values) ? values : [];
    }

    /// <summary>
    /// Rebuilds the items from the snapshot's group keys, then chooses the selection: the
    /// previously selected key if it is still present, else the preferred key, else the first item.
    /// For example, with "Formation" selected before and present again, it stays selected even
    /// though "Genus" is preferred.
    /// </summary>
    private static void RenderSelectorItems(ComboBox selector, IEnumerable<string> keys, string preferred)
    {
        // Read before the items are cleared, because clearing discards the selection.
        var previous = selector.SelectedItem?.ToString();
        selector.BeginUpdate();
        selector.Items.Clear();
        foreach (var key in keys)
            selector.Items.Add(key);
        selector.EndUpdate();

        // Both comparisons ignore case, so a key that only changed its casing still counts as the
        // previous selection.
        var desired = selector.Items.Cast<object>().Select(x => x.ToString())
                          .FirstOrDefault(x => string.Equals(x, previous, StringComparison.OrdinalIgnoreCase))
                      ?? selector.Items.Cast<object>().Select(x => x.ToString())
                          .FirstOrDefault(x => string.Equals(x, preferred, StringComparison.OrdinalIgnoreCase));
        // With no items at all, nothing is selected and the tab's grid stays as PopulateRanking
        // left it.
        if (desired is not null)
            selector.SelectedItem = selector.Items.Cast<object>().First(x => string.Equals(x.ToString(), desired, StringComparison.OrdinalIgnoreCase));
        else if (selector.Items.Count > 0)
            selector.SelectedIndex = 0;
    }

    /// <summary>
    /// Renders the distribution for the selector's current key into the grid without a row limit;
    /// with no snapshot or no selection it only clears the grid.
    /// </summary>
    private static void PopulateRanking(
        ComboBox selector,
        DataGridView grid,
        IReadOnlyDictionary<string, IReadOnlyList<AnalyticsDistributionItem>>? distributions)
    {
        if (distributions is null || selector.SelectedItem is null)
        {
            grid.Rows.Clear();
            return;
        }

        // The key is the selected item's text; a key missing from the dictionary renders an empty
        // grid.
        var key = selector.SelectedItem.ToString() ?? string.Empty;
        RenderRankingGrid(grid, Distribution(distributions, key));
    }

    /// <summary>
    /// Refills the grid from the distribution items, keeping each item in its row's Tag for
    /// drill-down. A limit of 0 or less shows every item; the overview passes 10.
    /// </summary>
    private static void RenderRankingGrid(DataGridView grid, IReadOnlyList<AnalyticsDistributionItem> items, int limit = 0)
    {
        grid.Rows.Clear();
        // Items are shown in the order the snapshot gives them, so the overview's "top" rows are
        // the first 10 of that order.
        var rows = limit > 0 ? items.Take(limit) : items;
        foreach (var item in rows)
        {
            // Percentages use one decimal with the current culture's separator, so 12.5 may appear
            // as "12,5" under some cultures.
            var rowIndex = grid.Rows.Add(item.Value, item.Count.ToString("N0"), item.Percentage.ToString("0.0", CultureInfo.CurrentCulture));
            grid.Rows[rowIndex].Tag = item;
        }
        // Clears the grid's default first-row selection so nothing looks selected until the user
        // picks a row.
        if (grid.Rows.Count > 0)
            grid.ClearSelection();
    }

    /// <summary>
    /// Refills the rule filter with "All rules" plus each distinct custom rule name, sorted and
    /// compared ignoring case under the current culture, and keeps the previous choice when that
    /// rule is still present.
    /// </summary>
    private void RenderHealthIssues(IReadOnlyList<AnalyticsHealthIssue> issues)
    {
        // Remembered before clearing; with nothing selected, it defaults to "All rules".
        var previousRuleFilter = _issueRuleFilter.SelectedItem?.ToString() ?? "All rules";
        // The flag makes ApplyIssueFilters ignore the selection changes caused by clearing and
        // refilling the list; the finally block resets it even if filling throws.
        _updatingIssueFilters = true;
        try
        {
            _issueRuleFilter.Items.Clear();
            _issueRuleFilter.Items.Add("All rules");
            // Built-in issues and rules without a name are left out, so the list only holds names
            // that can match custom-rule issues.
            foreach (var ruleName in issues
                .Where(x => x.IsCustomRule && !string.IsNullOrWhiteSpace(x.RuleName))
                .Select(x => x.RuleName!)
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase))
                _issueRuleFilter.Items.Add(ruleName);
            // A rule that no longer has violations is gone from the list, and the filter falls
            // back to "All rules" at index 0.
            var previous = _issueRuleFilter.FindStringExact(previousRuleFilter);
            _issueRuleFilter.SelectedIndex = previous >= 0 ? previous : 0;
        }
        finally
        {
            _updatingIssueFilters = false;
        }
    }

    /// <summary>
    /// Handler for all three filter combos; it does nothing during a programmatic filter update or
    /// before the first snapshot exists.
    /// </summary>
    private void ApplyIssueFilters()
    {
        if (_updatingIssueFilters || _snapshot is null)
            return;
        // When only built-in issues are shown, the rule filter cannot match anything, so it is
        // disabled and reset to "All rules".
        var builtInOnly = string.Equals(_issueSourceFilter.SelectedItem?.ToString() ?? "All", "Built-in", StringComparison.OrdinalIgnoreCase);
        _issueRuleFilter.Enabled = !builtInOnly;
        // The reset runs under the update flag so that setting the index does not re-enter this
        // method; the one render below covers it.
        if (builtInOnly && _issueRuleFilter.SelectedIndex > 0)
        {
            _updatingIssueFilters = true;
            try { _issueRuleFilter.SelectedIndex = 0; }
            finally { _updatingIssueFilters = false; }
        }
        // Re-filters the stored snapshot's issues; no rescan takes place.
        RenderIssueRecords(_snapshot.HealthIssues);
    }

    /// <summary>
    /// Applies source, severity and rule filters in turn, refills the issue grid, and selects the
    /// first row, which in turn fills the affected-records grid through the SelectionChanged
    /// handler.
    /// </summary>
    private void RenderIssueRecords(IReadOnlyList<AnalyticsHealthIssue> issues)
    {
        IEnumerable<AnalyticsHealthIssue> filtered = issues;
        var source = _issueSourceFilter.SelectedItem?.ToString() ?? "All";
        // "All", or no selection, keeps both built-in issues and custom-rule issues.
        if (string.Equals(source, "Built-in", StringComparison.OrdinalIgnoreCase))
            filtered = filtered.Where(x => !x.IsCustomRule);
        else if (string.Equals(source, "Rules", StringComparison.OrdinalIgnoreCase))
            filtered = filtered.Where(x => x.IsCustomRule);
        // Severity filtering applies only when the selected text parses as an
        // AnalyticsIssueSeverity value; text that does not parse leaves severity unfiltered.
        if (Enum.TryParse<AnalyticsIssueSeverity>(_issueSeverityFilter.SelectedItem?.ToString() ?? "All", out var severity))
            filtered = filtered.Where(x => x.Severity == severity);
        var ruleName = _issueRuleFilter.SelectedItem?.ToString() ?? "All rules";
        // A specific rule keeps only custom-rule issues whose rule name matches, ignoring case
        // under the current culture as the list was built.
        if (!string.Equals(ruleName, "All rules", StringComparison.OrdinalIgnoreCase))
            filtered = filtered.Where(x => x.IsCustomRule && string.Equals(x.RuleName, ruleName, StringComparison.CurrentCultureIgnoreCase));
        _issuesGrid.Rows.Clear();
        foreach (var issue in filtered)
        {
            var rowIndex = _issuesGrid.Rows.Add(
                issue.IsCustomRule ? "Rule" : "Built-in",
                issue.Severity.ToString(),
                issue.Title,
                issue.Count.ToString("N0"),
                issue.Description);
            _issuesGrid.Rows[rowIndex].Tag = issue;
        }

        // Selection is cleared first, so selecting row 0 always counts as a change and
        // ShowIssueRecords runs for it.
        if (_issuesGrid.Rows.Count > 0)
        {
            _issuesGrid.ClearSelection();
            _issuesGrid.Rows[0].Selected = true;
        }
        else
        {
            // With no matching issue, no selection event fires, so the affected grid and its title
            // are reset here directly.
            _affectedTitle.Text = "No issues match the current filters.";
            _affectedRecordsGrid.Rows.Clear();
        }
    }

    /// <summary>
    /// Shows the specimens of the single selected issue; when the selection is empty or changing,
    /// the grid keeps its previous rows.
    /// </summary>
    private void ShowIssueRecords()
    {
        if (_issuesGrid.SelectedRows.Count != 1 || _issuesGrid.SelectedRows[0].Tag is not AnalyticsHealthIssue issue)
            return;

        // Title pluralizes by count: 1 gives "1 affected specimen", 3 gives "3 affected
        // specimens".
        _affectedTitle.Text = $"{issue.Title} — {issue.Count:N0} affected specimen{(issue.Count == 1 ? string.Empty : "s")}";
        RenderAffectedRecords(_affectedRecordsGrid, issue.Records);
        RefreshRuleExceptionActions();
    }

    /// <summary>
    /// Rows are sorted by display name, ignoring case under the current culture; each row's Tag
    /// keeps the full record summary used to open the record or accept an exception.
    /// </summary>
    private static void RenderAffectedRecords(DataGridView grid, IEnumerable<AnalyticsRecordSummary> records)
    {
        grid.Rows.Clear();
        foreach (var record in records.OrderBy(x => x.DisplayName, StringComparer.CurrentCultureIgnoreCase))
        {
            var rowIndex = grid.Rows.Add(
                record.DisplayName,
                record.Taxon,
                record.Formation,
                record.Locality,
                Path.GetFileName(record.Path));
            grid.Rows[rowIndex].Tag = record;
        }

        if (grid.Rows.Count > 0)
            grid.ClearSelection();
    }

    /// <summary>
    /// Double-clicking a ranking row opens a modal list of the records behind that value, passing
    /// along the record-opening delegate, which is the preview message in preview mode.
    /// </summary>
    private void OpenRankingRecords(DataGridView grid, int rowIndex)
    {
        // Header double-clicks arrive with row index -1 and rows without a distribution item are
        // ignored.
        if (rowIndex < 0 || rowIndex >= grid.Rows.Count || grid.Rows[rowIndex].Tag is not AnalyticsDistributionItem item)
            return;

        using var form = new CollectionAnalyticsForm(item.Value, item.Records, _openRecord);
        form.ShowDialog(this);
    }

    /// <summary>
    /// Opens the double-clicked affected record through _openRecord after checking that its file
    /// still exists; a missing file only raises a warning.
    /// </summary>
    private void OpenAffectedRecord(DataGridView grid, int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= grid.Rows.Count || grid.Rows[rowIndex].Tag is not AnalyticsRecordSummary record)
            return;

        // The snapshot can be older than the files on disk, so a record deleted since the scan is
        // caught here rather than handed to the editor.
        if (File.Exists(record.Path))
            _openRecord(record.Path);
        else
            MessageBox.Show(
                this,
                "The specimen record is no longer available:\n\n" + record.Path,
                "Collection Analytics",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Recomputes the enabled state of both exception buttons from preview mode, collection write
    /// access, entitlements and the current selections in both grids.
    /// </summary>
    private void RefreshRuleExceptionActions()
    {
        // Editing needs all three: not in preview, a writable collection, and the Edit operation
        // allowed for AdvancedDataQualityRules.
        var canEdit = !_previewMode &&
                      !_collection.IsReadOnly &&
                      EntitlementAuthorization.Evaluate(
                          CalteMexFeature.AdvancedDataQualityRules,
                          EntitlementOperation.Edit).IsAllowed;
        // Built-in issues have no rule, so their rows never enable Accept Exception.
        var issue = _issuesGrid.SelectedRows.Count == 1
            ? _issuesGrid.SelectedRows[0].Tag as AnalyticsHealthIssue
            : null;
        var recordIsSelected = _affectedRecordsGrid.SelectedRows.Count == 1 &&
                               _affectedRecordsGrid.SelectedRows[0].Tag is AnalyticsRecordSummary;
        // Accept is enabled only for a custom-rule issue with a RuleId and exactly one selected
        // affected record.
        _acceptRuleExceptionButton.Enabled = canEdit &&
                                             issue?.IsCustomRule == true &&
                                             issue.RuleId.HasValue &&
                                             recordIsSelected;
        // Managing exceptions needs View, or, in preview mode only, the Preview operation; the
        // manager itself then decides read-only mode.
        var canView = EntitlementAuthorization.Evaluate(
                          CalteMexFeature.AdvancedDataQualityRules,
                          EntitlementOperation.View).IsAllowed ||
                      (_previewMode && EntitlementAuthorization.Evaluate(
                          CalteMexFeature.AdvancedDataQualityRules,
                          EntitlementOperation.Preview).IsAllowed);
        _manageRuleExceptionsButton.Enabled = canView;
    }

    /// <summary>
    /// Records an exception that lets the selected record violate the selected custom rule, then
    /// rescans so the counts and grids reflect it.
    /// </summary>
    private async System.Threading.Tasks.Task AcceptRuleExceptionAsync()
    {
        // Repeats the button's enabling conditions, because the selection may have changed since
        // the button state was last refreshed.
        if (_issuesGrid.SelectedRows.Count != 1 ||
            _issuesGrid.SelectedRows[0].Tag is not AnalyticsHealthIssue issue ||
            !issue.IsCustomRule ||
            issue.RuleId is null ||
            _affectedRecordsGrid.SelectedRows.Count != 1 ||
            _affectedRecordsGrid.SelectedRows[0].Tag is not AnalyticsRecordSummary record)
            return;

        // Permission is checked again at action time rather than relying on the button's enabled
        // state.
        if (_previewMode || _collection.IsReadOnly || !EntitlementAuthorization.Evaluate(CalteMexFeature.AdvancedDataQualityRules, EntitlementOperation.Edit).IsAllowed)
            return;

        // Collects the reason and optional expiry from the user; cancelling the dialog changes
        // nothing.
        using var form = new AcceptExceptionForm(issue.RuleName, record.DisplayName);
        if (form.ShowDialog(this) != DialogResult.OK)
            return;

        try
        {
            // An unparsable record id or Guid.Empty becomes null, so the exception is tied to the
            // record only by its paths.
            Guid? uniqueId = Guid.TryParse(record.UniqueId, out var parsed) && parsed != Guid.Empty ? parsed : null;
            string relativePath;
            // Stores the path relative to the collection's data folder; if that cannot be
            // computed, the absolute path is stored instead.
            try { relativePath = Path.GetRelativePath(_collection.DataFolder, record.Path); }
            catch { relativePath = record.Path; }
            var context = new DataQualityRecordContext
            {
                RecordPath = record.Path,
                RelativeRecordPath = relativePath,
                UniqueId = uniqueId
            };
            // The exception store is opened from the collection's data folder, so the exception
            // belongs to this collection only.
            var exceptions = new DataQualityExceptionStore(new CollectionPaths(_collection.DataFolder));
            InstitutionalDataQualityPolicy? policy = null;
            // Policy lookup happens only when the institutional policy feature is available. On an
            // IO, access or format error the error is reported and no exception is added.
            try
            {
                if (FeatureManager.IsAvailable(CalteMexFeature.InstitutionalDataQualityPolicy))
                {
                    // Without a policy owning this rule, the exception needs no approval and
                    // carries no policy id.
                    var policies = new InstitutionalDataQualityPolicyStore(null, null);
                    policy = policies.FindPolicyByRule(issue.RuleId.Value);
                }
            }
            catch (Exception policyEx) when (policyEx is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                throw;
            }
            // The approval flag comes from the owning policy when there is one; the returned
            // status tells whether the exception is active at once or waits for approval.
            var exception = exceptions.Add(
                issue.RuleId.Value,
                context,
                record.InventoryNumber,
                form.Reason,
                ExceptionReviewForm.CurrentUserName(),
                form.ExpiresUtc,
                policy?.RequireExceptionApproval ?? false,
                policy?.PolicyId);
            // Only a pending exception under a policy produces an audit request entry; exceptions
            // accepted at once get only the "accepted" status text.
            if (exception.ApprovalStatus == DataQualityExceptionApprovalStatus.Pending && policy is not null)
            {
                // The exception is already stored at this point; any failure while appending the
                // audit entry is ignored, so the status update and rescan still happen.
                try
                {
                    var policies = new InstitutionalDataQualityPolicyStore(null, null);
                    policies.AppendAudit(new InstitutionalPolicyAuditEntry
                    {
                        Actor = ExceptionReviewForm.CurrentUserName(),
                        Action = InstitutionalPolicyAuditAction.ExceptionRequested,
                        PolicyId = policy.PolicyId,
                        RuleId = issue.RuleId.Value,
                        CollectionId = _collection.Id,
                        ExceptionId = exception.ExceptionId,
                        Details = form.Reason
                    });
                }
                catch
                {
                }
                _status.Text = "Institutional policy exception submitted for Administrator approval. Refreshing Analytics...";
            }
            else
            {
                _status.Text = "Data quality exception accepted. Refreshing Analytics...";
            }
            // The rescan is awaited so the new counts appear before this handler finishes; if a
            // scan is already running, this request is dropped by its guard.
            await RefreshAnalyticsAsync();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Store and policy read or write failures are shown to the user; the analytics view
            // keeps its old state.
            MessageBox.Show(this, ex.Message, "Data Quality Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Opens the rules editor for this collection, read-only when either this call or the dashboard
    /// is in preview mode.
    /// </summary>
    private void EditDataQualityRules(bool previewMode)
    {
        using var form = new DataQualityForm(_collection, _fossilsFolder, previewMode || _previewMode);
        form.ShowDialog(this);
        // A rescan follows only when both flags are false, so rules edited in the editor show up
        // in the compliance figures.
        if (!_previewMode && !previewMode)
            _ = RefreshAnalyticsAsync();
    }

    /// <summary>
    /// Builds the list of rules the exception reviewer should know about, the collection's own
    /// rules plus applicable institutional policy rules, and opens the reviewer, read-only when
    /// editing is not permitted.
    /// </summary>
    private void OpenExceptionManager()
    {
        try
        {
            var paths = new CollectionPaths(_collection.DataFolder);
            // Copies the loaded rules into a new list so the policy rules can be added without
            // changing the list the store returned.
            var rules = new List<DataQualityRule>(new DataQualityRuleStore(paths).Load().Rules);
            try
            {
                if (FeatureManager.IsAvailable(CalteMexFeature.InstitutionalDataQualityPolicy))
                {
                    var policyStore = new InstitutionalDataQualityPolicyStore(null, null);
                    foreach (var policy in policyStore.LoadApplicable(_collection))
                    {
                        // Each policy rule is cloned and marked with its policy id, lock and
                        // approval setting, so the reviewer can tell policy rules from ordinary
                        // ones; the policy's own rule object is not modified.
                        var rule = policy.Rule.Clone(false);
                        rule.IsInstitutionalPolicy = true;
                        rule.InstitutionalPolicyId = policy.PolicyId;
                        rule.Locked = policy.Locked;
                        rule.RequireExceptionApproval = policy.RequireExceptionApproval;
                        rules.Add(rule);
                    }
                }
            }
            catch
            {
                // Institutional policies are optional. The ordinary rules remain usable on any load failure.
            }
            // Read-only when in preview mode, when the collection is read-only, or when the Edit
            // operation is not allowed.
            bool isPreview = this._previewMode || this._collection.IsReadOnly ||
                !EntitlementAuthorization.Evaluate(CalteMexFeature.AdvancedDataQualityRules, EntitlementOperation.Edit).IsAllowed;
            using var form = new ExceptionReviewForm(paths, rules, isPreview);
            form.ShowDialog(this);
            // Only an editable reviewer can have changed exceptions, so only then is a rescan
            // started.
            if (!isPreview)
                _ = RefreshAnalyticsAsync();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            MessageBox.Show(this, ex.Message, "Data Quality Exceptions", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Stands in for the caller's open-record delegate in preview mode; the path argument is
    /// ignored and only an information box appears.
    /// </summary>
    private void OpenPreviewRecord(string recordPath)
    {
        MessageBox.Show(
            this,
            "Opening a specimen editor from Analytics is disabled in Pro Preview. You can inspect the analytics results, distributions, and health issues without changing your collection.",
            "Collection Analytics — Pro Preview",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }

    /// <summary>
    /// Runs on a worker thread through Task.Run, so it reads only readonly fields and touches no
    /// control; cancellation comes through the dialog's lifetime token.
    /// </summary>
    private CollectionAnalyticsSnapshot RunAnalysis()
    {
        return CollectionAnalyticsService.Analyze(
            _collection,
            _fossilsFolder,
            _sitesFolder,
            _lifetimeCancellation.Token);
    }

    /// <summary>
    /// Writes the current snapshot as a CSV report to a file the user picks; blocked in preview
    /// mode and a no-op before the first scan.
    /// </summary>
    private void ExportReport()
    {
        if (_previewMode)
        {
            MessageBox.Show(
                this,
                "Export is disabled in Pro Preview. The preview analyzes your collection without changing it or creating output files.",
                "Collection Analytics — Pro Preview",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        // Copied to a local so the report is built from the same snapshot even if a rescan
        // replaces the field while the save dialog is open.
        var snapshot = _snapshot;
        if (snapshot is null)
            return;

        // Uses the shared export folder, creating it if needed; if that fails, the dialog opens in
        // the user's Documents folder instead.
        var exportFolder = CalteMexStoragePaths.ExportRoot;
        try
        {
            if (!Directory.Exists(exportFolder))
                Directory.CreateDirectory(exportFolder);
        }
        catch
        {
            exportFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        // The suggested file name combines the collection name, with file-name-invalid characters
        // replaced, and the local time as yyyyMMdd_HHmm.
        using var dialog = new SaveFileDialog
        {
            Title = "Export Collection Analytics report",
            Filter = "CSV file (*.csv)|*.csv|All files (*.*)|*.*",
            DefaultExt = "csv",
            AddExtension = true,
            InitialDirectory = exportFolder,
            FileName = $"Collection_Analytics_{SafeFileComponent(snapshot.CollectionName)}_{DateTime.Now:yyyyMMdd_HHmm}.csv"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        try
        {
            // UTF8Encoding(true) writes a byte order mark, which lets spreadsheet programs detect
            // UTF-8 when opening the CSV.
            File.WriteAllText(dialog.FileName, BuildReport(snapshot), new UTF8Encoding(true));
            _status.Text = "Analytics report exported: " + dialog.FileName;
        }
        catch (Exception ex)
        {
            // Any write failure is reported and the status text keeps its earlier value.
            MessageBox.Show(this, ex.Message, "Export Collection Analytics", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Builds a seven-column CSV: summary rows, coverage rows, one row per distribution item of
    /// every group, and one row per health issue. Numbers use the invariant culture, so decimals
    /// always use a dot whatever the user's locale.
    /// </summary>
    private static string BuildReport(CollectionAnalyticsSnapshot snapshot)
    {
        var output = new StringBuilder();
        // Header order matches the parameter order of Add; every row fills the same seven fields,
        // and unused ones stay empty.
        output.AppendLine("Section,Metric,Value,Count,Percent,Severity,Description");
        Add(output, "Summary", "Collection", snapshot.CollectionName);
        Add(output, "Summary", "Specimens", snapshot.TotalSpecimens.ToString(CultureInfo.InvariantCulture));
        Add(output, "Summary", "Sites", snapshot.TotalSites.ToString(CultureInfo.InvariantCulture));
        Add(output, "Summary", "Distinct taxa", snapshot.DistinctTaxa.ToString(CultureInfo.InvariantCulture));
        // The health row puts the rating in Value and the score in Percent, leaving Count empty.
        Add(output, "Summary", "Health score", snapshot.HealthRating, string.Empty, snapshot.HealthScore.ToString("0.0", CultureInfo.InvariantCulture));
        // An absent compliance score leaves the Percent field empty; the description gathers the
        // rule counts into one text.
        Add(output, "Summary", "Rule compliance", snapshot.RuleComplianceRating, snapshot.RuleViolationCount.ToString(CultureInfo.InvariantCulture),
            snapshot.RuleComplianceScore?.ToString("0.0", CultureInfo.InvariantCulture) ?? string.Empty, string.Empty,
            $"{snapshot.EnabledDataQualityRuleCount} enabled rules; {snapshot.ApplicableRuleEvaluationCount} applicable evaluations; {snapshot.RecordsWithRuleViolations} affected specimens; {snapshot.AcceptedRuleExceptionCount} accepted exceptions");
        Add(output, "Summary", "Institutional policy compliance", snapshot.EnabledInstitutionalPolicyCount > 0 ? "Institutional policy" : "No institutional policies", snapshot.InstitutionalPolicyViolationCount.ToString(CultureInfo.InvariantCulture),
            snapshot.InstitutionalPolicyComplianceScore?.ToString("0.0", CultureInfo.InvariantCulture) ?? string.Empty, string.Empty,
            $"{snapshot.EnabledInstitutionalPolicyCount} enabled policies; {snapshot.ApplicableInstitutionalPolicyEvaluationCount} applicable evaluations; {snapshot.AcceptedInstitutionalPolicyExceptionCount} approved exceptions");
        Add(output, "Coverage", "Usable image", string.Empty, snapshot.RecordsWithUsableImage.ToString(CultureInfo.InvariantCulture), snapshot.ImageCoverage.ToString("0.0", CultureInfo.InvariantCulture));
        Add(output, "Coverage", "Genus/species", string.Empty, snapshot.RecordsWithGenusOrSpecies.ToString(CultureInfo.InvariantCulture), snapshot.TaxonomyCoverage.ToString("0.0", CultureInfo.InvariantCulture));
        Add(output, "Coverage", "Geological age", string.Empty, snapshot.RecordsWithGeologicalAge.ToString(CultureInfo.InvariantCulture), snapshot.GeologyCoverage.ToString("0.0", CultureInfo.InvariantCulture));
        // These coverage percentages are computed here from the counts; the ones above come
        // precomputed from the snapshot.
        Add(output, "Coverage", "Formation", string.Empty, snapshot.RecordsWithFormation.ToString(CultureInfo.InvariantCulture), Percent(snapshot.RecordsWithFormation, snapshot.TotalSpecimens));
        Add(output, "Coverage", "Locality", string.Empty, snapshot.RecordsWithLocality.ToString(CultureInfo.InvariantCulture), Percent(snapshot.RecordsWithLocality, snapshot.TotalSpecimens));
        Add(output, "Coverage", "Collector", string.Empty, snapshot.RecordsWithCollector.ToString(CultureInfo.InvariantCulture), Percent(snapshot.RecordsWithCollector, snapshot.TotalSpecimens));
        Add(output, "Coverage", "Acquisition date", string.Empty, snapshot.RecordsWithAcquisitionDate.ToString(CultureInfo.InvariantCulture), Percent(snapshot.RecordsWithAcquisitionDate, snapshot.TotalSpecimens));
        Add(output, "Coverage", "GPS (optional)", string.Empty, snapshot.RecordsWithGps.ToString(CultureInfo.InvariantCulture), Percent(snapshot.RecordsWithGps, snapshot.TotalSpecimens));

        AddDistributions(output, "Taxonomy", snapshot.TaxonomyDistributions);
        AddDistributions(output, "Geology", snapshot.GeologyDistributions);
        AddDistributions(output, "Provenance", snapshot.ProvenanceDistributions);
        // Issues are written in snapshot order, labeled by whether they come from a custom rule or
        // a built-in check.
        foreach (var issue in snapshot.HealthIssues)
        {
            Add(output, issue.IsCustomRule ? "Data quality rule" : "Health issue", issue.Title,
                string.Empty, issue.Count.ToString(CultureInfo.InvariantCulture), string.Empty,
                issue.Severity.ToString(), issue.Description);
        }

        return output.ToString();
    }

    /// <summary>
    /// Writes one row per item, with the section and group name joined, for example "Taxonomy -
    /// Genus", in the dictionary's enumeration order.
    /// </summary>
    private static void AddDistributions(
        StringBuilder output,
        string section,
        IReadOnlyDictionary<string, IReadOnlyList<AnalyticsDistributionItem>> distributions)
    {
        foreach (var (group, items) in distributions)
        {
            foreach (var item in items)
            {
                Add(output, $"{section} - {group}", item.Value, string.Empty,
                    item.Count.ToString(CultureInfo.InvariantCulture),
                    item.Percentage.ToString("0.0", CultureInfo.InvariantCulture));
            }
        }
    }

    /// <summary>
    /// Appends one CSV row; every field is quoted by Csv, so commas and line breaks inside values
    /// do not split fields.
    /// </summary>
    private static void Add(
        StringBuilder output,
        string section,
        string metric,
        string value = "",
        string count = "",
        string percent = "",
        string severity = "",
        string description = "")
    {
        output.Append(Csv(section)).Append(',')
              .Append(Csv(metric)).Append(',')
              .Append(Csv(value)).Append(',')
              .Append(Csv(count)).Append(',')
              .Append(Csv(percent)).Append(',')
              .Append(Csv(severity)).Append(',')
              .Append(Csv(description))
              .AppendLine();
    }

    /// <summary>
    /// Wraps the value in double quotes and doubles any inner quote, so a"b becomes "a""b"; null
    /// becomes an empty quoted field.
    /// </summary>
    private static string Csv(string? value)
    {
        return "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Percentage with one decimal in the invariant culture; for example 3 of 8 gives "37.5". A
    /// total of zero or less gives "0.0" instead of dividing by zero.
    /// </summary>
    private static string Percent(int value, int total)
    {
        return total <= 0 ? "0.0" : ((double)value * 100 / total).ToString("0.0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Replaces every character the platform forbids in file names with an underscore and trims
    /// spaces, so "Shells/Corals" becomes "Shells_Corals"; a result that is empty or blank becomes
    /// "Collection".
    /// </summary>
    private static string SafeFileComponent(string value)
    {
        var invalid = Path.GetInvalidFileNameChars().ToHashSet();
        var safe = new string(value.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(safe) ? "Collection" : safe;
    }

    /// <summary>
    /// Keeps the two labels of a metric card that change with each snapshot; the title label is set
    /// once and not stored.
    /// </summary>
    private sealed record MetricCard(Label Value, Label Detail);
}
