/*
 * Builds the Field Sessions form's layout pieces, wires their events, and fills its dropdowns from
 * the Site record the session points at. The builder methods each create a panel, group or tab
 * page, attach the relevant click or selection handlers, and return the root control for the
 * caller to place. AddFormRow is the shared helper that lays out the station grid. PopulateChoices
 * supplies fixed vocabularies. FillFromSpecimenRecord rebuilds the collector, method and
 * legal-status lists from the Site record, which LoadSiteRecord reads from disk and caches by path
 * until ClearSiteRecordCache drops it.
 */
using System.Drawing;
using System.Windows.Forms;
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.Help.WinForms;
using CalteMex.Storage;
using System.Collections;
using System.IO;
using System.Text.Json;

namespace CalteMex.FieldSessions;

/// <summary>
/// Main Field Sessions workbench.
/// </summary>
public sealed partial class FieldCollectingSessionManagerForm : Form
{
    private readonly Func<IReadOnlyList<RecordEntry>> _entriesProvider;
    private readonly string _sessionsPath;
    private readonly string _sitesFolder;
    private readonly Func<FieldCollectingSessionDefinition, FieldSpecimenCreationRequest, string> _createSpecimen;
    private readonly Action<string> _openRecord;
    private readonly Action<string, FieldCollectingSessionDefinition, FieldSessionSpecimenLink> _attachExisting;
    private readonly Action<string> _recordChanged;
    private readonly Action<string, string> _detachExisting;
    public string SessionsPath => _sessionsPath;

    private FieldCollectingSessionDefinition? _current;
    private Dictionary<string, RecordEntry>? _entryLookupCache;
    private bool _loading;
    private bool _dirty;
    private bool _advancedLoading;
    private bool _autoArrangedOwner;
    private Rectangle _ownerBoundsBeforeArrange;
    private FormWindowState _ownerWindowStateBeforeArrange;


    /// <summary>
    /// The last deserialized Site record and the path it was read from. LoadSiteRecord reuses the
    /// record only while its resolved path equals this path, ignoring case. ClearSiteRecordCache
    /// resets both fields, and that is the only way to force a reread of an unchanged path.
    /// </summary>
    private MuseumSpecimenRecord? _siteRecordCache;
    private string? _siteRecordCachePath;

    /// <summary>
    /// Places the participants summary in a stretching first column and the participants button in
    /// an auto-sized second column, so only the summary widens with the form. The button's Click
    /// handler is attached here.
    /// </summary>
    private Control BuildParticipantsRow()
    {
        _participantsSummary.Dock = DockStyle.Fill;
        _participantsSummary.TabStop = false;
        System.Windows.Forms.TableLayoutPanel grid = new System.Windows.Forms.TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2 };
        grid.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        grid.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        grid.Controls.Add(_participantsSummary, 0, 0); grid.Controls.Add(_participantsButton, 1, 0);
        _participantsButton.Click += OnParticipantsClick;
        return grid;
    }

    /// <summary>
    /// Lays out a four-column grid of auto-sized label columns alternating with two 50% field
    /// columns. Row 0 holds the temperature checkbox with its value, and the ground label with its
    /// combo. Row 1 holds the rain and auto-sync checkboxes, each spanning two columns.
    /// </summary>
    private Control BuildConditionsGroup()
    {
        System.Windows.Forms.GroupBox group = new System.Windows.Forms.GroupBox { Text = "Structured field conditions", Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(10) };
        System.Windows.Forms.TableLayoutPanel grid = new System.Windows.Forms.TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 4 };
        grid.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        grid.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
        grid.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        grid.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
        grid.Controls.Add(_temperatureKnown, 0, 0); grid.Controls.Add(_temperature, 1, 0);
        grid.Controls.Add(new System.Windows.Forms.Label { Text = "Ground / exposure", AutoSize = true, Anchor = AnchorStyles.Left }, 2, 0); _groundCondition.Dock = DockStyle.Fill; grid.Controls.Add(_groundCondition, 3, 0);
        grid.Controls.Add(_recentRain, 0, 1); grid.SetColumnSpan(_recentRain, 2);
        grid.Controls.Add(_autoSyncSiteVisit, 2, 1); grid.SetColumnSpan(_autoSyncSiteVisit, 2);
        group.Controls.Add(grid);
        return group;
    }

    private TabPage BuildSiteGeologyTab()
    {
        TabPage page = new TabPage("Site & Geology") { Padding = new Padding(8) };
        // CreateTabPanel returns the host panel for this tab's contents, so everything is added to
        // that panel rather than straight to the page.
        Panel tabHost = CreateTabPanel(page, "Site & Geology", HelpContextIds.FieldCollectingSiteGeologyTab);
        TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
        // Three rows: a fixed 230-pixel band for the inherited Site summary, an auto-sized toolbar
        // row, and a last row that takes all remaining height for the station list and editor.
        root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 230));
        root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100));

        GroupBox siteBox = new GroupBox { Text = "Inherited from selected Site", Dock = DockStyle.Fill, Padding = new Padding(8) };
        siteBox.Controls.Add(_siteSummaryBox);
        root.Controls.Add(siteBox, 0, 0);

        FlowLayoutPanel stationTools = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
        Button createStation = new System.Windows.Forms.Button { Text = "New station / horizon", AutoSize = true };
        Button duplicateStation = new System.Windows.Forms.Button { Text = "Duplicate", AutoSize = true };
        Button deleteStation = new System.Windows.Forms.Button { Text = "Delete", AutoSize = true };
        Button defaultStation = new System.Windows.Forms.Button { Text = "Set as default", AutoSize = true };
        Button openSite = new System.Windows.Forms.Button { Text = "Open Site record", AutoSize = true };
        createStation.Click += OnAddStationClick;
        duplicateStation.Click += OnDuplicateStationClick;
        deleteStation.Click += OnDeleteStationClick;
        defaultStation.Click += OnDefaultStationClick;
        openSite.Click += OnOpenSiteClick;
        stationTools.Controls.Add(createStation);
        stationTools.Controls.Add(duplicateStation);
        stationTools.Controls.Add(deleteStation);
        stationTools.Controls.Add(defaultStation);
        stationTools.Controls.Add(openSite);
        stationTools.Controls.Add(_defaultStationLabel);
        root.Controls.Add(stationTools, 0, 1);

        TableLayoutPanel split = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        // The station list keeps a fixed 235-pixel column, and the details editor absorbs any
        // extra width.
        split.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 235));
        split.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100));
        split.Controls.Add(_stationList, 0, 0);
        split.Controls.Add(BuildStationDetailsPanel(), 1, 0);
        root.Controls.Add(split, 0, 2);
        _stationList.SelectedIndexChanged += OnStationSelectionChanged;
        _stationChooseMeasuredPosition.Click += OnChooseMeasuredPositionClick;
        _stationClearMeasuredPosition.Click += OnClearMeasuredPositionClick;
        tabHost.Controls.Add(root);
        return page;
    }

    /// <summary>
    /// Builds the station editor as a four-column grid of label, field, label, field, with
    /// 145-pixel label columns and two 50% field columns. Row 0 carries the inherit hint across all
    /// four columns, and rows 1 to 13 are added through AddFormRow. The grid is top-docked and
    /// auto-sized, so it can grow taller than the panel; AutoScroll on the panel keeps the lower
    /// rows reachable.
    /// </summary>
    private Control BuildStationDetailsPanel()
    {
        Panel panel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(10, 0, 0, 0) };
        TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 4 };
        grid.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 145F));
        grid.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
        grid.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 145F));
        grid.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
        _stationInheritedHint.Text = "Leave an override blank to inherit the value from the Site record.";
        grid.Controls.Add(_stationInheritedHint, 0, 0); grid.SetColumnSpan(_stationInheritedHint, 4);

        AddFormRow(grid, 1, "Station code", _stationCode, "Name", _stationName);
        AddFormRow(grid, 2, "Latitude", _stationLatitude, "Longitude", _stationLongitude);
        AddFormRow(grid, 3, "Datum", _stationDatum, "Precision (m)", _stationPrecision);
        AddFormRow(grid, 4, "Elevation (m)", _stationElevation, "Group", _stationGroup);
        AddFormRow(grid, 5, "Formation", _stationFormation, "Member", _stationMember);
        AddFormRow(grid, 6, "Bed / horizon", _stationBed, "Environment", _stationEnvironment);
        // The measured-section value and its choose and clear buttons share one flow panel, so
        // AddFormRow treats them as a single cell.
        FlowLayoutPanel measuredSectionEditor = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Margin = Padding.Empty };
        measuredSectionEditor.Controls.Add(_stationMeasuredStratigraphy);
        measuredSectionEditor.Controls.Add(_stationChooseMeasuredPosition);
        measuredSectionEditor.Controls.Add(_stationClearMeasuredPosition);
        AddFormRow(grid, 7, "Measured section [PRO]", measuredSectionEditor, "Position in bed (m)", _stationPositionInBed);
        AddFormRow(grid, 8, "Observed lithology", _stationLithology, "Lithology certainty", _stationLithologyCertainty);
        AddFormRow(grid, 9, "Period", _stationPeriod, "Epoch", _stationEpoch);
        AddFormRow(grid, 10, "Stage", _stationStage, "Regional stage", _stationRegionalStage);
        AddFormRow(grid, 11, "Age certainty", _stationAgeCertainty, "Stratigraphic position", _stationStratPosition);
        AddFormRow(grid, 12, "Collection context", _stationCollectionContext, "Exposure type", _stationExposureType);
        // With fullWidth, the notes box spans columns 1 to 3 and no second label is drawn.
        AddFormRow(grid, 13, "Station notes", _stationNotes, null, null, fullWidth: true);
        panel.Controls.Add(grid);
        return panel;
    }

    /// <summary>
    /// Adds one labelled row, and optionally a second label and control pair, to a four-column grid
    /// at the given row index. A second pair is placed only when both label2 and control2 are
    /// non-null; passing only one of them leaves columns 2 and 3 empty. The first control gets a
    /// 10-pixel right margin to separate it from the second label.
    /// </summary>
    private static void AddFormRow(TableLayoutPanel grid, int row, string label, Control control, string? label2 = null, Control? control2 = null, bool fullWidth = false)
    {
        // Grows the grid until the row index exists, adding an auto-size style for each new row.
        // For example, with RowCount 0 and row 1, the loop runs twice and ends with RowCount 2; a
        // following call for row 2 adds one more row.
        while (grid.RowCount <= row) { grid.RowCount++; grid.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize)); }
        grid.Controls.Add(new System.Windows.Forms.Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 8, 6, 3) }, 0, row);
        control.Dock = DockStyle.Fill;
        control.Margin = new Padding(3, 4, 10, 4);
        grid.Controls.Add(control, 1, row);
        if (fullWidth) grid.SetColumnSpan(control, 3);
        else if (label2 is not null && control2 is not null)
        {
            grid.Controls.Add(new System.Windows.Forms.Label { Text = label2, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 8, 6, 3) }, 2, row);
            control2.Dock = DockStyle.Fill;
            control2.Margin = new Padding(3, 4, 3, 4);
            grid.Controls.Add(control2, 3, row);
        }
    }

    /// <summary>
    /// Builds the media tab: a fixed-height toolbar of add, edit, open and remove buttons plus the
    /// media summary, above a single-select details list. The list's five columns set which subitem
    /// shows under each heading, in the order Type, File, Scope, Caption, Date.
    /// </summary>
    private TabPage BuildFieldMediaTab()
    {
        TabPage page = new TabPage("Field Media") { Padding = new Padding(8) };
        Control tabHost = CreateTabPanel(page, "Field Media", HelpContextIds.FieldCollectingMediaTab);
        FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, WrapContents = false };
        Button photos = new System.Windows.Forms.Button { Text = "Add photographs...", AutoSize = true };
        Button documents = new System.Windows.Forms.Button { Text = "Add documents...", AutoSize = true };
        Button edit = new System.Windows.Forms.Button { Text = "Edit details...", AutoSize = true };
        Button open = new System.Windows.Forms.Button { Text = "Open", AutoSize = true };
        Button remove = new System.Windows.Forms.Button { Text = "Remove", AutoSize = true };
        photos.Click += AddPhotoMedia;
        documents.Click += AddDocumentMedia;
        edit.Click += OnEditMediaClick;
        open.Click += OnOpenMediaClick;
        remove.Click += OnRemoveMediaClick;
        buttons.Controls.Add(photos);
        buttons.Controls.Add(documents);
        buttons.Controls.Add(edit);
        buttons.Controls.Add(open);
        buttons.Controls.Add(remove);
        buttons.Controls.Add(_mediaSummary);
        _mediaList.Dock = DockStyle.Fill;
        _mediaList.View = View.Details;
        _mediaList.FullRowSelect = true;
        _mediaList.HideSelection = false;
        _mediaList.MultiSelect = false;
        _mediaList.Columns.Add("Type", 90);
        _mediaList.Columns.Add("File", 280);
        _mediaList.Columns.Add("Scope", 160);
        _mediaList.Columns.Add("Caption", 380);
        _mediaList.Columns.Add("Date", 120);
        _mediaList.DoubleClick += OnMediaListDoubleClick;
        // The Fill list is added before the Top toolbar because WinForms docks the last-added
        // control first. Added this way, the toolbar takes its 44-pixel strip and the list fills
        // the rest; in the reverse order the list would sit under the buttons.
        tabHost.Controls.Add(_mediaList);
        tabHost.Controls.Add(buttons);
        return page;
    }

    /// <summary>
    /// Builds the top-docked footer holding the two session action buttons and the completion
    /// summary. WrapContents lets the summary drop to a second line when the form is narrow.
    /// </summary>
    private Control BuildCompletionPanel()
    {
        FlowLayoutPanel footer = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 55, WrapContents = true, Padding = new Padding(0, 0, 0, 6) };
        Button validate = new System.Windows.Forms.Button { Text = "Validate session", AutoSize = true };
        Button sync = new System.Windows.Forms.Button { Text = "Sync Site Visit now", AutoSize = true };
        validate.Click += EnableEditing;
        sync.Click += SaveSession;
        footer.Controls.Add(validate);
        footer.Controls.Add(sync);
        footer.Controls.Add(_completionSummary);
        return footer;
    }

    /// <summary>
    /// Attaches change handlers to the session detail combos, the condition controls, and every
    /// station editor control.
    /// </summary>
    private void WireEvents()
    {
        // All five session-level combos share one TextChanged handler, so typing and picking from
        // the list are handled the same way.
        foreach (System.Windows.Forms.ComboBox combo in new[] { _collector, _method, _legalStatus, _weather, _datum }) combo.TextChanged += OnDetailsComboTextChanged;
        _site.SelectedIndexChanged += OnSiteChanged;
        _temperatureKnown.CheckedChanged += OnTemperatureKnownChanged;
        _temperature.ValueChanged += OnTemperatureChanged;
        _groundCondition.TextChanged += OnGroundConditionChanged;
        _recentRain.CheckedChanged += OnRecentRainChanged;
        _autoSyncSiteVisit.CheckedChanged += OnAutoSyncSiteVisitChanged;
        foreach (Control control in new Control[]
            {
                _stationCode, _stationName, _stationLatitude, _stationLongitude, _stationDatum, _stationPrecision,
                _stationElevation, _stationGroup, _stationFormation, _stationMember, _stationBed, _stationEnvironment,
                _stationLithology, _stationLithologyCertainty, _stationPeriod, _stationEpoch, _stationStage,
                _stationRegionalStage, _stationAgeCertainty, _stationStratPosition, _stationPositionInBed, _stationCollectionContext,
                _stationExposureType, _stationNotes
            })
        {
            // Station controls are routed by type: text boxes go to one handler and combos to
            // another. A control of neither type in the array would get no handler.
            if (control is TextBox textBox) textBox.TextChanged += OnStationTextChanged;
            if (control is System.Windows.Forms.ComboBox comboBox) comboBox.TextChanged += OnStationComboTextChanged;
        }
        // These five combos also get SelectedIndexChanged. A pick from the list changes Text as
        // well, so a single selection raises both the combo text handler and the matching
        // selection handler.
        _stationGroup.SelectedIndexChanged += OnStationGroupChanged;
        _stationFormation.SelectedIndexChanged += OnStationFormationChanged;
        _stationMember.SelectedIndexChanged += OnStationMemberChanged;
        _stationPeriod.SelectedIndexChanged += OnStationPeriodChanged;
        _stationEpoch.SelectedIndexChanged += OnStationEpochChanged;
    }

    /// <summary>
    /// Seeds the fixed vocabularies for weather, ground condition, both datum combos, collection
    /// context, exposure type and the two certainty scales. AddUniqueItems skips values already
    /// present, so running this again adds no duplicates.
    /// </summary>
    private void PopulateChoices()
    {
        AddUniqueItems(_weather, "Clear / sunny", "Partly cloudy", "Overcast", "Light rain", "Rain", "Windy", "Hot", "Cold", "Variable");
        AddUniqueItems(_groundCondition, "Dry", "Damp", "Wet", "Muddy", "Frozen", "Snow covered", "Wave-washed / beach", "Recently exposed");
        AddUniqueItems(_datum, "WGS84", "NAD83", "NAD27");
        AddUniqueItems(_stationDatum, "WGS84", "NAD83", "NAD27");
        AddUniqueItems(_stationCollectionContext, "In situ", "Surface find (float)", "Weathered material / float", "Talus / scree", "Beach accumulation", "Stream / river float", "Quarry spoil", "Excavated", "Unknown");
        AddUniqueItems(_stationExposureType, "Natural outcrop", "Riverbank exposure", "Beach / shoreline exposure", "Roadcut", "Quarry", "Construction excavation", "Stream bed", "Loose float", "Other");
        AddUniqueItems(_stationLithologyCertainty, "Certain", "High", "Moderate", "Low", "Uncertain");
        AddUniqueItems(_stationAgeCertainty, "Certain", "High", "Moderate", "Low", "Uncertain");
    }

    /// <summary>
    /// Appends each value unless an item with the same text already exists. The comparison is
    /// ordinal and ignores case, so an existing "wgs84" blocks "WGS84". Existing items are compared
    /// through ToString, and a null item never matches.
    /// </summary>
    private static void AddUniqueItems(System.Windows.Forms.ComboBox comboBox, params string[] values)
    {
        foreach (string value in values)
        {
            if (!comboBox.Items.Cast<object?>().Any(item => string.Equals(item?.ToString(), value, StringComparison.OrdinalIgnoreCase)))
                comboBox.Items.Add(value);
        }
    }

    /// <summary>
    /// Loads the Site record, which may be null when none is selected or it cannot be read, and
    /// passes it as is to the value readers and the geology dropdown loader. The collector list is
    /// drawn from three record fields: Collector, CatalogBy and PreparationBy.
    /// </summary>
    private void FillFromSpecimenRecord()
    {
        MuseumSpecimenRecord? site = LoadSiteRecord();
        FillComboBox(_collector, ReadRecordValues(site, "Collector", "CatalogBy", "PreparationBy"));
        FillComboBox(_method, ReadRecordValues(site, "AcquisitionMethod"));
        FillComboBox(_legalStatus, ReadRecordValues(site, "LegalStatus"));
        SyncParticipantsSummary();
        LoadGeologyDropdowns(site);
    }

    /// <summary>
    /// Replaces a combo's items with the non-blank, distinct values, comparing case-insensitively
    /// under the current culture, and keeps the first spelling seen. Updates are suspended between
    /// BeginUpdate and EndUpdate so the list redraws once. The finally block ends the update even
    /// if enumerating the values throws.
    /// </summary>
    private static void FillComboBox(System.Windows.Forms.ComboBox combo, IEnumerable<string> values)
    {
        string previous = combo.Text;
        combo.BeginUpdate();
        try
        {
            combo.Items.Clear();
            foreach (string value in values.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.CurrentCultureIgnoreCase)) combo.Items.Add(value);
        }
        finally { combo.EndUpdate(); }
        // Restores the text shown before the refresh, so a typed or previously chosen value
        // survives clearing the items even when it is not among the new values.
        combo.Text = previous;
    }

    /// <summary>
    /// Returns the deserialized Site record for the selected site, or null. The path comes from the
    /// selected SiteItem, falling back to the current session's SiteRecordPath. A blank path or a
    /// missing file yields null without touching the cache. A path that matches the cached one
    /// returns the cached object without reading the file again.
    /// </summary>
    private MuseumSpecimenRecord? LoadSiteRecord()
    {
        string? path = (_site.SelectedItem as SiteItem)?.Path ?? _current?.SiteRecordPath;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        if (_siteRecordCache is not null && string.Equals(_siteRecordCachePath, path, StringComparison.OrdinalIgnoreCase))
            return _siteRecordCache;

        // Any failure while reading or deserializing returns null. A failure leaves the previous
        // cache entry as it was.
        try
        {
            string json = SharedJsonFileStore.ReadText(path, false);
            json = PortableFilePathService.ResolveJsonPathsForRuntime(json, path);
            // If the JSON is the literal null, the cache record becomes null while the path is
            // stored. The next call then fails the cache check and reads the file again.
            _siteRecordCache = JsonSerializer.Deserialize<MuseumSpecimenRecord>(json);
            _siteRecordCachePath = path;
            return _siteRecordCache;
        }
        catch { return null; }
    }

    /// <summary>
    /// Drops the cached record and its path, so the next LoadSiteRecord call rereads the file even
    /// when the path is unchanged.
    /// </summary>
    private void ClearSiteRecordCache()
    {
        _siteRecordCache = null;
        _siteRecordCachePath = null;
    }
}
