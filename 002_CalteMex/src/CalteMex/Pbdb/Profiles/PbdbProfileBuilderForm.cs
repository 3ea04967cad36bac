/*
 * Dialog that builds a PBDB location-and-filter query, previews the Geology and Taxonomy data it
 * would match, and returns the query together with automatic-generation choices for a new Site.
 * The constructor lays out the controls, applies an initial query, applies the entitlement gate
 * and wires events. In political-region mode, country, province/state and formation lists load as
 * a cascade. Each step runs through RunManagedLookupAsync, which cancels the lookup before it and
 * drives the busy state. A preview runs separately with its own cancellation source, and both busy
 * paths end in UpdateVisibleControls. AcceptQuery closes with OK only after validation. When
 * automatic generation is checked, it also requires the last successful preview to match the
 * current draft field by field.
 */
using PhoneScanner;
using CalteMex.Collections.Setup;
using CalteMex.Geology.Import;
using CalteMex.Help.WinForms;
using CalteMex.Licensing;
using CalteMex.UI;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace CalteMex.Pbdb.Profiles
{
    /// <summary>
    /// Owns one lookup service and one preview service built on it, and disposes both when the form
    /// closes; callers read SelectedQuery and SelectedGenerationOptions after a DialogResult of OK.
    /// </summary>
    public sealed class PbdbProfileBuilderForm : Form
    {
        /// <summary>
        /// Help topic ids passed to HtmlHelpService.SetContext and ShowContext; each region of the
        /// form and its help button is mapped to one of these four.
        /// </summary>
        private const int OverviewHelpContext = 9950;
        private const int LocationHelpContext = 9951;
        private const int PreviewHelpContext = 9952;
        private const int AutomaticHelpContext = 9953;

        /// <summary>
        /// Shared with _previewService, which the constructor builds from it, so country, state and
        /// formation lookups and previews go through the same service instance.
        /// </summary>
        private readonly PbdbGeologyImportService _lookupService = new PbdbGeologyImportService(null);
        private readonly ComboBox _locationMode = new ComboBox();
        private readonly ComboBox _country = new ComboBox();
        private readonly ComboBox _stateProvince = new ComboBox();
        /// <summary>
        /// Coordinate inputs are range-limited by the control itself, so values outside ±90
        /// latitude or ±180 longitude can never reach CurrentQueryDraft.
        /// </summary>
        private readonly NumericUpDown _latitude = CreateCoordinateInput(-90, 90);
        private readonly NumericUpDown _longitude = CreateCoordinateInput(-180, 180);
        /// <summary>
        /// Radius runs from 0.1 to 1000 km in steps of 5 and starts at 25, the same fallback
        /// ApplyQuery uses when the query has no radius.
        /// </summary>
        private readonly NumericUpDown _radiusKm = new()
        {
            DecimalPlaces = 1,
            Minimum = 0.1M,
            Maximum = 1000,
            Value = 25,
            Increment = 5
        };
        /// <summary>
        /// Bounding-box edges; when the initial query leaves them empty, ApplyQuery fills them with
        /// -80/80 latitude and -120/-50 longitude.
        /// </summary>
        private readonly NumericUpDown _latMin = CreateCoordinateInput(-90, 90);
        private readonly NumericUpDown _latMax = CreateCoordinateInput(-90, 90);
        private readonly NumericUpDown _lngMin = CreateCoordinateInput(-180, 180);
        private readonly NumericUpDown _lngMax = CreateCoordinateInput(-180, 180);
        private readonly ComboBox _formation = new ComboBox();
        private readonly TextBox _interval = new TextBox();
        private readonly TextBox _baseTaxon = new TextBox();
        private readonly CheckBox _previewGeology = new CheckBox { Text = "Preview Geology", Checked = true, AutoSize = true };
        private readonly CheckBox _previewTaxonomy = new CheckBox { Text = "Preview Taxonomy", Checked = true, AutoSize = true };
        /// <summary>
        /// Starts checked, but the constructor unchecks and disables it when the PbdbAdvancedTools
        /// edit entitlement is missing; when checked, AcceptQuery demands a matching successful
        /// preview.
        /// </summary>
        private readonly CheckBox _automaticGeneration = new CheckBox
        {
            Text = "Automatically populate this Site's Geology / Taxonomy when the collection is created",
            Checked = true,
            AutoSize = true
        };
        /// <summary>
        /// Only usable when UpdateWikipediaChildControl finds both automatic generation and
        /// taxonomy enabled and checked under the entitlement.
        /// </summary>
        private readonly CheckBox _wikipediaDescriptions = new CheckBox
        {
            Text = "Fetch taxon descriptions from Wikipedia (slower; preserves curated descriptions)",
            Checked = false,
            AutoSize = true
        };
        private readonly PbdbPreviewService _previewService;
        private readonly Button _previewButton = new Button();
        private readonly Button _cancelPreviewButton = new Button();
        private readonly Button _useQueryButton = new Button();
        private readonly Button _closeButton = new Button();
        private readonly Button _helpButton = new Button();
        private readonly RichTextBox _results = new RichTextBox();
        private readonly Label _status = new Label();
        private readonly Label _lookupMessage = new Label();
        private readonly Panel _politicalPanel = new Panel();
        private readonly Panel _gpsPanel = new Panel();
        private readonly Panel _bboxPanel = new Panel();
        /// <summary>
        /// Non-null exactly while a preview is running; SetLookupBusy reads it so a finishing
        /// lookup does not re-enable Preview, Use and the mode selector mid-preview.
        /// </summary>
        private CancellationTokenSource? _previewCancellation;
        /// <summary>
        /// Clone of the query whose preview last succeeded; mode, country and province/state
        /// changes reset it to null, and AcceptQuery compares the draft against it.
        /// </summary>
        private PbdbProfileQuery? _lastSuccessfulPreviewQuery;
        /// <summary>
        /// Source of the lookup currently in flight; each new RunManagedLookupAsync cancels the one
        /// stored here before replacing it.
        /// </summary>
        private CancellationTokenSource? _lookupCancellation;
        private bool _lookupBusy;
        /// <summary>
        /// Set only after a country list has been filled, so a failed or cancelled first load
        /// leaves it false and the next switch to political mode retries.
        /// </summary>
        private bool _countriesLoaded;
        /// <summary>
        /// Location values from the initial query held until the Shown handler can load the lists
        /// they must be matched against, then cleared.
        /// </summary>
        private string _pendingCountry = string.Empty;
        private string _pendingStateProvince = string.Empty;
        private string _pendingFormation = string.Empty;

        /// <summary>
        /// Order matters: layout must exist before ApplyQuery can find the mode items, and events
        /// are wired only after ApplyQuery so its programmatic selections trigger no lookups;
        /// UpdateModeVisibility is then called by hand for the same reason.
        /// </summary>
        public PbdbProfileBuilderForm(PbdbProfileQuery? initialQuery = null,
            PbdbProfileGenerationOptions? initialGeneration = null)
        {
            _previewService = new PbdbPreviewService(_lookupService);
            Text = "PBDB Geology & Taxonomy Builder";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1080, 820);
            MinimumSize = new Size(940, 720);
            Font = new Font("Segoe UI", 9f);
            ShowIcon = false;
            KeyPreview = true;
            HtmlHelpService.SetContext(this, OverviewHelpContext);
            InitializeLayout();
            ApplyQuery(initialQuery ?? new PbdbProfileQuery());
            // Initial generation settings are honoured only when the options report IsEnabled;
            // otherwise the checkbox defaults from the field initializers stand.
            if (initialGeneration?.IsEnabled == true)
            {
                _previewGeology.Checked = initialGeneration.GenerateGeology;
                _previewTaxonomy.Checked = initialGeneration.GenerateTaxonomy;
                _automaticGeneration.Checked = true;
                _wikipediaDescriptions.Checked = initialGeneration.FetchWikipediaDescriptions;
            }
            // Runs after the initial generation settings so a missing entitlement overrides them,
            // forcing both automatic options off and disabled regardless of what the caller
            // passed.
            if (!EntitlementAuthorization
                .Evaluate(CalteMexFeature.PbdbAdvancedTools, EntitlementOperation.Edit)
                .IsAllowed)
            {
                _automaticGeneration.Checked = false;
                _automaticGeneration.Enabled = false;
                _automaticGeneration.Text =
                    "Automatically populate profiles when collection is created — PRO required";
                _wikipediaDescriptions.Checked = false;
                _wikipediaDescriptions.Enabled = false;
            }
            // The final two calls align panel visibility and the Wikipedia checkbox with the state
            // set above, since no change events fired while it was being set.
            WireEvents();
            UpdateModeVisibility();
            UpdateWikipediaChildControl();
        }

        /// <summary>
        /// Location and filters selected by the user.
        /// </summary>
        public PbdbProfileQuery? SelectedQuery { get; private set; }

        /// <summary>Automatic generation choices for a newly created Site.</summary>
        public PbdbProfileGenerationOptions? SelectedGenerationOptions { get; private set; }

        /// <summary>
        /// Six rows stacked top to bottom: hero text (78 px), location group (178), filter group
        /// (150), results box taking all remaining height, status line (42) and button bar (50).
        /// </summary>
        private void InitializeLayout()
        {
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 6,
                Padding = new Padding(16)
            };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 178));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 150));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            Controls.Add(root);

            var hero = BuildHero();
            var locationGroup = BuildLocationGroup();
            var filters = BuildFilterGroup();
            HtmlHelpService.SetContext(hero, OverviewHelpContext);
            HtmlHelpService.SetContext(locationGroup, LocationHelpContext);
            HtmlHelpService.SetContext(filters, PreviewHelpContext);
            root.Controls.Add(hero, 0, 0);
            root.Controls.Add(locationGroup, 0, 1);
            root.Controls.Add(filters, 0, 2);

            _results.Dock = DockStyle.Fill;
            _results.ReadOnly = true;
            _results.BackColor = SystemColors.Window;
            _results.Font = new Font("Consolas", 9f);
            // Placeholder guidance shown until the first preview replaces it with a summary, a
            // cancellation notice or an error.
            _results.Text = "Configure a PBDB search for this Site, preview the matching Geology and Taxonomy data, then select Use this query.\n\nPreview is read-only. The New Collection Wizard applies the reviewed query only after you choose Create Collection.";
            HtmlHelpService.SetContext(_results, PreviewHelpContext);
            root.Controls.Add(_results, 0, 3);

            _status.Dock = DockStyle.Fill;
            _status.TextAlign = ContentAlignment.MiddleLeft;
            _status.Padding = new Padding(4, 6, 4, 4);
            _status.Text = "Ready.";
            root.Controls.Add(_status, 0, 4);

            root.Controls.Add(BuildButtons(), 0, 5);
        }

        /// <summary>
        /// Informational banner; it holds no state and is only given the overview help context by
        /// InitializeLayout.
        /// </summary>
        private Control BuildHero()
        {
            var panel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(12, 8, 12, 8),
                BackColor = SystemColors.Info
            };
            var info = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Text = "Use this window to narrow or broaden the PBDB data used for this Site. Internet connection required. Downloads can take time for broad geographic, geological interval, formation, or taxon filters. If Wikipedia descriptions are selected, CalteMex also queries Wikipedia after taxonomy generation; no Wikipedia account or API key is required."
            };
            panel.Controls.Add(info);
            return panel;
        }

        /// <summary>
        /// Three rows: the mode selector with its help button, the three stacked location panels,
        /// and an italic message line shown while a lookup is busy.
        /// </summary>
        private Control BuildLocationGroup()
        {
            var group = new GroupBox { Dock = DockStyle.Fill, Text = "1. Location" };
            var panels = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(10, 6, 10, 8)
            };
            panels.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            panels.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
            panels.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            group.Controls.Add(panels);

            var top = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
            top.Controls.Add(new Label { Text = "Search by:", Width = 100, Height = 30, TextAlign = ContentAlignment.MiddleLeft });
            _locationMode.DropDownStyle = ComboBoxStyle.DropDownList;
            _locationMode.Width = 250;
            // The order here makes PoliticalRegion index 0, which ApplyQuery falls back to when
            // the initial query's mode has no item.
            _locationMode.Items.Add(new LocationModeItem(PbdbProfileLocationMode.PoliticalRegion, "Country / province"));
            _locationMode.Items.Add(new LocationModeItem(PbdbProfileLocationMode.GpsRadius, "GPS coordinates + radius"));
            _locationMode.Items.Add(new LocationModeItem(PbdbProfileLocationMode.BoundingBox, "Bounding box"));
            top.Controls.Add(_locationMode);
            var locationHelp = CreateHelpButton(LocationHelpContext,
                "PBDB location search help");
            top.Controls.Add(locationHelp);
            panels.Controls.Add(top, 0, 0);

            BuildPoliticalPanel();
            BuildGpsPanel();
            BuildBoundingBoxPanel();

            // All three panels fill the same container; UpdateModeVisibility shows exactly one of
            // them for the current mode.
            var lookupPanels = new Panel { Dock = DockStyle.Fill };
            lookupPanels.Controls.Add(_bboxPanel);
            lookupPanels.Controls.Add(_gpsPanel);
            lookupPanels.Controls.Add(_politicalPanel);
            panels.Controls.Add(lookupPanels, 0, 1);

            _lookupMessage.Dock = DockStyle.Fill;
            _lookupMessage.TextAlign = ContentAlignment.MiddleLeft;
            _lookupMessage.Padding = new Padding(4, 2, 4, 2);
            _lookupMessage.AutoEllipsis = true;
            _lookupMessage.Visible = false;
            _lookupMessage.Font = new Font(Font, FontStyle.Italic);
            panels.Controls.Add(_lookupMessage, 0, 2);

            return group;
        }

        /// <summary>
        /// Country and province/state are DropDownList, so the user can only pick values loaded
        /// from PBDB, not type their own.
        /// </summary>
        private void BuildPoliticalPanel()
        {
            _politicalPanel.Dock = DockStyle.Fill;
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(0, 8, 0, 0) };
            panel.Controls.Add(Label("Country", 76));
            _country.Width = 330;
            _country.DropDownStyle = ComboBoxStyle.DropDownList;
            panel.Controls.Add(_country);
            panel.Controls.Add(Label("Province/state", 112));
            _stateProvince.Width = 330;
            _stateProvince.DropDownStyle = ComboBoxStyle.DropDownList;
            panel.Controls.Add(_stateProvince);
            _politicalPanel.Controls.Add(panel);
        }

        /// <summary>
        /// The radius stays in the query as a value; the hint only tells the user how PBDB receives
        /// it, and no conversion happens in this form.
        /// </summary>
        private void BuildGpsPanel()
        {
            _gpsPanel.Dock = DockStyle.Fill;
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(0, 8, 0, 0) };
            panel.Controls.Add(Label("Latitude", 76));
            _latitude.Width = 150;
            panel.Controls.Add(_latitude);
            panel.Controls.Add(Label("Longitude", 84));
            _longitude.Width = 150;
            panel.Controls.Add(_longitude);
            panel.Controls.Add(Label("Radius (km)", 92));
            _radiusKm.Width = 120;
            panel.Controls.Add(_radiusKm);
            var hint = new Label { AutoSize = false, Width = 300, Height = 30, ForeColor = SystemColors.GrayText, TextAlign = ContentAlignment.MiddleLeft, Text = "GPS is converted to a PBDB bounding box." };
            panel.Controls.Add(hint);
            _gpsPanel.Controls.Add(panel);
        }

        /// <summary>
        /// Four labelled inputs in one row, each created by CreateCoordinateInput with the matching
        /// latitude or longitude range.
        /// </summary>
        private void BuildBoundingBoxPanel()
        {
            _bboxPanel.Dock = DockStyle.Fill;
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(0, 8, 0, 0) };
            AddNumeric(panel, "Lat min", _latMin, 70, 120);
            AddNumeric(panel, "Lat max", _latMax, 70, 120);
            AddNumeric(panel, "Lng min", _lngMin, 70, 120);
            AddNumeric(panel, "Lng max", _lngMax, 70, 120);
            _bboxPanel.Controls.Add(panel);
        }

        /// <summary>
        /// Five columns: two fixed label columns and three percentage columns; the interval box and
        /// the checkbox row each span the last two or three.
        /// </summary>
        private Control BuildFilterGroup()
        {
            var group = new GroupBox { Dock = DockStyle.Fill, Text = "2. Optional PBDB filters" };
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 2, Padding = new Padding(10, 8, 10, 8) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 82));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33));
            group.Controls.Add(layout);

            layout.Controls.Add(Label("Formation", 80), 0, 0);
            _formation.Dock = DockStyle.Fill;
            // Editable DropDown, unlike the location combos, so a formation not in the loaded list
            // can still be typed and CurrentQueryDraft reads it from Text.
            _formation.DropDownStyle = ComboBoxStyle.DropDown;
            layout.Controls.Add(_formation, 1, 0);
            layout.Controls.Add(Label("Interval / age", 96), 2, 0);
            _interval.Dock = DockStyle.Fill;
            _interval.PlaceholderText = "e.g. Katian or Ordovician";
            layout.Controls.Add(_interval, 3, 0);
            layout.SetColumnSpan(_interval, 2);

            layout.Controls.Add(Label("Base taxon", 80), 0, 1);
            _baseTaxon.Dock = DockStyle.Fill;
            _baseTaxon.PlaceholderText = "optional, e.g. Brachiopoda";
            layout.Controls.Add(_baseTaxon, 1, 1);

            var modes = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true
            };
            modes.Controls.Add(_previewGeology);
            modes.Controls.Add(_previewTaxonomy);
            var filtersHelp = CreateHelpButton(PreviewHelpContext, "PBDB filters and preview help");
            modes.Controls.Add(filtersHelp);
            modes.Controls.Add(_automaticGeneration);
            var automaticHelp = CreateHelpButton(AutomaticHelpContext,
                "Automatic PBDB profile generation help");
            modes.Controls.Add(automaticHelp);
            modes.Controls.Add(_wikipediaDescriptions);
            HtmlHelpService.SetContext(_previewGeology, PreviewHelpContext);
            HtmlHelpService.SetContext(_previewTaxonomy, PreviewHelpContext);
            HtmlHelpService.SetContext(_automaticGeneration, AutomaticHelpContext);
            HtmlHelpService.SetContext(_wikipediaDescriptions, AutomaticHelpContext);
            // The checkbox flow wraps, so the long automatic-generation and Wikipedia labels move
            // onto new lines inside the 150 px filter row.
            layout.Controls.Add(modes, 2, 1);
            layout.SetColumnSpan(modes, 3);

            return group;
        }

        /// <summary>
        /// The flow runs right to left, so Close, added first, ends up at the far right and the
        /// help button at the left of the group.
        /// </summary>
        private Control BuildButtons()
        {
            var panel = new Panel { Dock = DockStyle.Fill };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 585, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            _closeButton.Text = "Close";
            _closeButton.Width = 95;
            _useQueryButton.Text = "Use this query";
            _useQueryButton.Width = 120;
            _previewButton.Text = "Preview PBDB";
            _previewButton.Width = 120;
            _cancelPreviewButton.Text = "Cancel preview";
            _cancelPreviewButton.Width = 120;
            _cancelPreviewButton.Enabled = false;
            _helpButton.Text = "?";
            _helpButton.Width = 38;
            _helpButton.TabStop = false;
            _helpButton.AccessibleName = "PBDB Geology & Taxonomy Builder help";
            HtmlHelpService.SetContext(_helpButton, OverviewHelpContext);
            var helpToolTip = new ToolTip();
            helpToolTip.SetToolTip(_helpButton,
                ToolTipTextFormatter.Wrap("PBDB Geology & Taxonomy Builder help", 72));
            // The tooltip is not parented to any control, so it is disposed together with the
            // button it describes.
            _helpButton.Disposed += (_, _) => helpToolTip.Dispose();
            buttons.Controls.Add(_closeButton);
            buttons.Controls.Add(_useQueryButton);
            buttons.Controls.Add(_previewButton);
            buttons.Controls.Add(_cancelPreviewButton);
            buttons.Controls.Add(_helpButton);
            HtmlHelpService.SetContext(_previewButton, PreviewHelpContext);
            HtmlHelpService.SetContext(_cancelPreviewButton, PreviewHelpContext);
            panel.Controls.Add(buttons);
            return panel;
        }

        /// <summary>
        /// SelectedIndexChanged fires on any change, programmatic ones included, and only updates
        /// panel visibility; lookups hang off SelectionChangeCommitted, which WinForms raises only
        /// for user selections, so filling lists in code never restarts a lookup.
        /// </summary>
        private void WireEvents()
        {
            _locationMode.SelectedIndexChanged += (_, _) => UpdateModeVisibility();
            _locationMode.SelectionChangeCommitted += async (_, _) => await HandleModeChangedAsync();
            _country.SelectionChangeCommitted += async (_, _) => await HandleCountryChangedAsync();
            _stateProvince.SelectionChangeCommitted += async (_, _) => await HandleStateProvinceChangedAsync();
            _previewTaxonomy.CheckedChanged += (_, _) => UpdateWikipediaChildControl();
            _automaticGeneration.CheckedChanged += (_, _) => UpdateWikipediaChildControl();
            _previewButton.Click += async (_, _) => await RunPreviewAsync();
            // Cancellation only signals the token; RunPreviewAsync's catch and
            // SetPreviewBusy(false) do the cleanup.
            _cancelPreviewButton.Click += (_, _) => _previewCancellation?.Cancel();
            _useQueryButton.Click += (_, _) => AcceptQuery();
            _closeButton.Click += (_, _) => Close();
            _helpButton.Click += (_, _) =>
                HtmlHelpService.ShowContext(this, OverviewHelpContext);
            // List loading waits until the form is visible so the busy message and wait cursor are
            // seen, and so the pending initial values can be matched.
            Shown += async (_, _) => await LoadLookupListsForSelectedModeAsync();
            // Closing cancels any preview and lookup in flight; disposal waits for FormClosed. The
            // lookup source is disposed by the using block in RunManagedLookupAsync.
            FormClosing += (_, _) =>
            {
                _previewCancellation?.Cancel();
                _lookupCancellation?.Cancel();
            };
            FormClosed += (_, _) =>
            {
                _previewCancellation?.Dispose();
                _previewService.Dispose();
                _lookupService.Dispose();
            };
        }

        /// <summary>
        /// Switching back to political mode refreshes whatever stage of the cascade is current: the
        /// full initial load if no country list exists yet, formations if a province/state is
        /// selected, or states if a country is selected but its list is empty.
        /// </summary>
        private async Task HandleModeChangedAsync()
        {
            _lastSuccessfulPreviewQuery = null;
            SetLookupBusy(true);
            // Busy was set above even for other modes, so it must be cleared on this early exit;
            // RunManagedLookupAsync clears it in its own finally for the branches that await.
            if (CurrentLocationMode() != PbdbProfileLocationMode.PoliticalRegion)
            {
                SetLookupBusy(false);
                return;
            }
            if (!_countriesLoaded)
            {
                await LoadLookupListsForSelectedModeAsync();
                return;
            }
            if (_stateProvince.SelectedItem is PbdbLookupOption)
            {
                await RunManagedLookupAsync("Loading formations for the selected province/state...",
                    token => LoadFormationsAsync(string.Empty, token));
                return;
            }
            if (_country.SelectedItem is PbdbCountryOption country && _stateProvince.Items.Count == 0)
            {
                await RunManagedLookupAsync("Loading provinces/states for " + country.Name + "...",
                    token => LoadStatesAsync(country.Code, string.Empty, token));
                return;
            }
            SetLookupBusy(false);
        }

        /// <summary>
        /// A new country invalidates the state and formation lists, so both are emptied, typed
        /// formation text included, before states for the new code load with nothing preselected.
        /// </summary>
        private async Task HandleCountryChangedAsync()
        {
            if (_country.SelectedItem is not PbdbCountryOption country)
            {
                return;
            }
            _lastSuccessfulPreviewQuery = null;
            ClearStates();
            ClearFormationItems(false);
            SetLookupBusy(true);
            await RunManagedLookupAsync("Loading provinces/states for " + country.Name + "...",
                token => LoadStatesAsync(country.Code, string.Empty, token));
        }

        /// <summary>
        /// A cleared selection is ignored; only a real province/state item reloads formations, and
        /// the earlier formation choice is dropped because the desired value passed is empty.
        /// </summary>
        private async Task HandleStateProvinceChangedAsync()
        {
            if (_stateProvince.SelectedItem is not PbdbLookupOption)
            {
                return;
            }
            _lastSuccessfulPreviewQuery = null;
            SetLookupBusy(true);
            await RunManagedLookupAsync("Loading formations for the selected province/state...",
                token => LoadFormationsAsync(string.Empty, token));
        }

        /// <summary>
        /// Runs once per form until countries load. Each stage stops the chain when its desired
        /// value is missing from the list. For example, an initial query with country "Canada" and
        /// no province/state loads countries and provinces but no formations.
        /// </summary>
        private async Task LoadLookupListsForSelectedModeAsync()
        {
            if (CurrentLocationMode() != PbdbProfileLocationMode.PoliticalRegion || _countriesLoaded)
            {
                return;
            }
            // The pending values are copied before the await, and the fields are cleared after
            // RunManagedLookupAsync returns; it catches every exception, so the clearing also runs
            // after a failure.
            string desiredCountry = _pendingCountry;
            string desiredState = _pendingStateProvince;
            string desiredFormation = _pendingFormation;
            await RunManagedLookupAsync("Loading PBDB countries...", async token =>
            {
                PbdbCountryOption? country = await LoadCountriesAsync(desiredCountry, token);
                if (country is null)
                {
                    return;
                }
                PbdbLookupOption? state = await LoadStatesAsync(country.Code, desiredState, token);
                if (state is null)
                {
                    return;
                }
                await LoadFormationsAsync(desiredFormation, token);
            });
            _pendingCountry = string.Empty;
            _pendingStateProvince = string.Empty;
            _pendingFormation = string.Empty;
        }

        /// <summary>
        /// Fills the country combo and preselects the first entry whose code matches ordinally
        /// ignoring case, or whose name or display text matches under the current culture ignoring
        /// case; returns that entry or null.
        /// </summary>
        private async Task<PbdbCountryOption?> LoadCountriesAsync(
            string desiredCountry,
            CancellationToken cancellationToken)
        {
            SetStatus("Loading countries available in PBDB...");
            IReadOnlyList<PbdbCountryOption> countries = await _lookupService.GetCountriesAsync(
                forceRefresh: false,
                new Progress<string>(SetStatus),
                cancellationToken);
            // BeginUpdate/EndUpdate suppress repainting while the list is rebuilt; EndUpdate sits
            // in finally so a throwing add still leaves the combo drawing.
            _country.BeginUpdate();
            try
            {
                _country.Items.Clear();
                foreach (PbdbCountryOption value in countries)
                {
                    _country.Items.Add(value);
                }
            }
            finally
            {
                _country.EndUpdate();
            }
            // Marked only after the combo holds the list; an exception or cancellation from
            // GetCountriesAsync skips this line.
            _countriesLoaded = true;
            PbdbCountryOption? selected = countries.FirstOrDefault(value =>
                value.Code.Equals(desiredCountry, StringComparison.OrdinalIgnoreCase) ||
                value.Name.Equals(desiredCountry, StringComparison.CurrentCultureIgnoreCase) ||
                value.DisplayText.Equals(desiredCountry, StringComparison.CurrentCultureIgnoreCase));
            if (selected is not null)
            {
                _country.SelectedItem = selected;
            }
            else
            {
                // No match leaves no selection, so the cascade in
                // LoadLookupListsForSelectedModeAsync stops here.
                _country.SelectedIndex = -1;
            }
            _status.Text = selected is null
                ? $"Loaded {countries.Count:N0} PBDB countries/regions."
                : $"Loaded {countries.Count:N0} PBDB countries/regions. Selected {selected.Name}.";
            return selected;
        }

        /// <summary>
        /// Returns null without calling PBDB when the country code is blank; otherwise replaces the
        /// province/state list and preselects the entry whose Value equals desiredState ignoring
        /// case.
        /// </summary>
        private async Task<PbdbLookupOption?> LoadStatesAsync(
            string? countryCode,
            string desiredState,
            CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(countryCode))
            {
                return null;
            }
            SetStatus("Loading provinces/states from PBDB...");
            IReadOnlyList<PbdbLookupOption> states = await _lookupService.GetStateProvincesAsync(
                countryCode,
                forceRefresh: false,
                new Progress<string>(SetStatus),
                cancellationToken);
            _stateProvince.BeginUpdate();
            try
            {
                _stateProvince.Items.Clear();
                foreach (PbdbLookupOption value in states)
                {
                    _stateProvince.Items.Add(value);
                }
            }
            finally
            {
                _stateProvince.EndUpdate();
            }
            PbdbLookupOption? selected = states.FirstOrDefault(value =>
                value.Value.Equals(desiredState, StringComparison.CurrentCultureIgnoreCase));
            if (selected is not null)
            {
                _stateProvince.SelectedItem = selected;
            }
            else
            {
                _stateProvince.SelectedIndex = -1;
            }
            _status.Text = selected is null
                ? $"Loaded {states.Count:N0} province/state values. Select one to load formations automatically."
                : $"Loaded {states.Count:N0} province/state values. Selected {selected.Value}.";
            return selected;
        }

        /// <summary>
        /// Builds the formation list from the current draft, so it follows the selected location; a
        /// draft that fails Validate throws, and RunManagedLookupAsync turns that into a warning.
        /// </summary>
        private async Task<PbdbLookupOption?> LoadFormationsAsync(
            string desiredFormation,
            CancellationToken cancellationToken)
        {
            PbdbProfileQuery current = CurrentQueryDraft();
            IReadOnlyList<string> errors = current.Validate();
            if (errors.Count > 0)
            {
                throw new InvalidOperationException(string.Join(Environment.NewLine, errors));
            }

            SetStatus("Loading formations for the selected PBDB region...");
            // Formation and BaseTaxon are cleared on the lookup query so the list is not narrowed
            // by the formation being chosen or by the taxon filter.
            var lookupQuery = current.ToGeologyQuery();
            lookupQuery.Formation = null;
            lookupQuery.BaseTaxon = null;
            IReadOnlyList<PbdbLookupOption> formations = await _lookupService.GetFormationsAsync(
                lookupQuery,
                forceRefresh: false,
                new Progress<string>(SetStatus),
                cancellationToken);
            _formation.BeginUpdate();
            try
            {
                _formation.Items.Clear();
                foreach (PbdbLookupOption value in formations)
                {
                    _formation.Items.Add(value);
                }
            }
            finally
            {
                _formation.EndUpdate();
            }
            PbdbLookupOption? selected = formations.FirstOrDefault(value =>
                value.Value.Equals(desiredFormation, StringComparison.CurrentCultureIgnoreCase));
            // Three outcomes: a listed match is selected, a non-blank unmatched value stays as
            // typed text, and a blank value clears the combo. Calls from the change handlers pass
            // an empty string, so they always clear it.
            if (selected is not null)
            {
                _formation.SelectedItem = selected;
            }
            else if (!string.IsNullOrWhiteSpace(desiredFormation))
            {
                _formation.Text = desiredFormation;
            }
            else
            {
                _formation.SelectedIndex = -1;
            }
            // An empty result is not an error: the combo stays editable, and the status tells the
            // user formation is optional.
            _status.Text = formations.Count == 0
                ? "PBDB returned no formation values for the selected province/state. Formation remains optional."
                : $"Loaded {formations.Count:N0} formations for the selected province/state.";
            return selected;
        }

        /// <summary>
        /// Clearing the items leaves UpdateModeVisibility and UpdateVisibleControls with nothing to
        /// enable, so the province/state combo stays disabled until new states arrive.
        /// </summary>
        private void ClearStates()
        {
            _stateProvince.BeginUpdate();
            try
            {
                _stateProvince.Items.Clear();
                _stateProvince.SelectedIndex = -1;
            }
            finally
            {
                _stateProvince.EndUpdate();
            }
        }

        /// <summary>
        /// preserveText keeps whatever formation was typed or selected as plain text after the list
        /// is emptied; the country handler passes false, so the text goes too.
        /// </summary>
        private void ClearFormationItems(bool preserveText)
        {
            string text = preserveText ? _formation.Text : string.Empty;
            _formation.BeginUpdate();
            try
            {
                _formation.Items.Clear();
                _formation.SelectedIndex = -1;
                _formation.Text = text;
            }
            finally
            {
                _formation.EndUpdate();
            }
        }

        /// <summary>
        /// Also used as the IProgress callback for lookups, so a report can arrive after the form
        /// has begun disposing; the guard drops it then.
        /// </summary>
        private void SetStatus(string text)
        {
            if (IsDisposed || Disposing)
            {
                return;
            }
            _status.Text = text;
            _lookupMessage.Text = "Please wait — " + text;
            _lookupMessage.Visible = true;
        }

        /// <summary>
        /// Runs a lookup action with a fresh token, a busy UI and error reporting. Only
        /// cancellations of this call's own token count as a quiet cancel; any other exception,
        /// including an OperationCanceledException from another source, is shown as a warning.
        /// </summary>
        private async Task RunManagedLookupAsync(
            string initialMessage,
            Func<CancellationToken, Task> action)
        {
            // The previous lookup is only signalled here; its own call disposes its source when
            // its using block ends.
            _lookupCancellation?.Cancel();
            using var cancellation = new CancellationTokenSource();
            _lookupCancellation = cancellation;
            CancellationToken token = cancellation.Token;
            SetLookupBusy(true, initialMessage);
            try
            {
                await action(token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                if (!IsDisposed && !Disposing)
                {
                    _status.Text = "PBDB list loading cancelled.";
                }
            }
            catch (Exception exception)
            {
                if (!IsDisposed && !Disposing)
                {
                    ShowError("PBDB list lookup", exception);
                }
            }
            finally
            {
                if (!IsDisposed && !Disposing)
                {
                    SetLookupBusy(false);
                }
                // A newer lookup may already have replaced the field while this one awaited; only
                // the call that still owns it clears it, so the newer source stays cancellable.
                if (ReferenceEquals(_lookupCancellation, cancellation))
                {
                    _lookupCancellation = null;
                }
            }
        }

        /// <summary>
        /// Toggles the lookup busy state. The Preview, Use and mode controls stay disabled while a
        /// preview runs. When busy ends, the inputs are re-enabled only if no preview holds them.
        /// </summary>
        private void SetLookupBusy(bool busy, string? activityText = null)
        {
            _lookupBusy = busy;
            _previewButton.Enabled = !busy && _previewCancellation is null;
            _useQueryButton.Enabled = !busy && _previewCancellation is null;
            _locationMode.Enabled = !busy && _previewCancellation is null;
            if (busy)
            {
                UpdateVisibleControls(false);
                // Without activity text a generic message is shown, and the status line keeps its
                // current text.
                _lookupMessage.Text = "Please wait — " + (activityText ?? "Loading PBDB lists...");
                _lookupMessage.Visible = true;
                UseWaitCursor = true;
                if (!string.IsNullOrWhiteSpace(activityText))
                {
                    _status.Text = activityText;
                }
            }
            else
            {
                UseWaitCursor = false;
                _lookupMessage.Visible = false;
                if (_previewCancellation is null)
                {
                    UpdateVisibleControls(true);
                }
            }
        }

        /// <summary>
        /// Shows the panel for the current mode and enables inputs unless a preview is running,
        /// which the enabled Cancel button signals, or a lookup is busy. In political mode,
        /// province/state needs a country and loaded items, and formation needs a selected
        /// province/state; in other modes, formation needs neither.
        /// </summary>
        private void UpdateModeVisibility()
        {
            PbdbProfileLocationMode mode = CurrentLocationMode();
            bool enabled = !_cancelPreviewButton.Enabled && !_lookupBusy;
            _politicalPanel.Visible = mode == PbdbProfileLocationMode.PoliticalRegion;
            _gpsPanel.Visible = mode == PbdbProfileLocationMode.GpsRadius;
            _bboxPanel.Visible = mode == PbdbProfileLocationMode.BoundingBox;
            SetGroupEnabled(_politicalPanel, enabled && _politicalPanel.Visible);
            SetGroupEnabled(_gpsPanel, enabled && _gpsPanel.Visible);
            SetGroupEnabled(_bboxPanel, enabled && _bboxPanel.Visible);
            _stateProvince.Enabled = enabled && mode == PbdbProfileLocationMode.PoliticalRegion &&
                                     _country.SelectedItem is PbdbCountryOption &&
                                     _stateProvince.Items.Count > 0;
            _formation.Enabled = enabled &&
                                 (mode != PbdbProfileLocationMode.PoliticalRegion ||
                                  _stateProvince.SelectedItem is PbdbLookupOption);
        }

        /// <summary>
        /// Enables only the inputs that belong to the current mode, then defers to
        /// UpdateModeVisibility and UpdateWikipediaChildControl, which can narrow the result
        /// further from the busy flags and the checkbox state.
        /// </summary>
        private void UpdateVisibleControls(bool enabled)
        {
            PbdbProfileLocationMode mode = CurrentLocationMode();
            _locationMode.Enabled = enabled && !_lookupBusy;
            _country.Enabled = enabled && mode == PbdbProfileLocationMode.PoliticalRegion;
            _stateProvince.Enabled = enabled && mode == PbdbProfileLocationMode.PoliticalRegion &&
                                    _country.SelectedItem is PbdbCountryOption &&
                                    _stateProvince.Items.Count > 0;
            _latitude.Enabled = enabled && mode == PbdbProfileLocationMode.GpsRadius;
            _longitude.Enabled = enabled && mode == PbdbProfileLocationMode.GpsRadius;
            _radiusKm.Enabled = enabled && mode == PbdbProfileLocationMode.GpsRadius;
            _latMin.Enabled = enabled && mode == PbdbProfileLocationMode.BoundingBox;
            _latMax.Enabled = enabled && mode == PbdbProfileLocationMode.BoundingBox;
            _lngMin.Enabled = enabled && mode == PbdbProfileLocationMode.BoundingBox;
            _lngMax.Enabled = enabled && mode == PbdbProfileLocationMode.BoundingBox;
            _formation.Enabled = enabled &&
                                 (mode != PbdbProfileLocationMode.PoliticalRegion ||
                                  _stateProvince.SelectedItem is PbdbLookupOption);
            _interval.Enabled = enabled;
            _baseTaxon.Enabled = enabled;
            _previewGeology.Enabled = enabled;
            _previewTaxonomy.Enabled = enabled;
            // Re-enabled only under the entitlement, so the disabling done in the constructor is
            // never undone by a busy cycle.
            if (EntitlementAuthorization
                .Evaluate(CalteMexFeature.PbdbAdvancedTools, EntitlementOperation.Edit)
                .IsAllowed)
            {
                _automaticGeneration.Enabled = enabled;
            }
            UpdateModeVisibility();
            UpdateWikipediaChildControl();
        }

        /// <summary>
        /// The Wikipedia option is enabled only when entitled and when automatic generation and
        /// taxonomy are both enabled and checked. It is unchecked only when a prerequisite is
        /// actually unchecked or the entitlement is missing. Being disabled for a busy cycle alone
        /// keeps the user's choice.
        /// </summary>
        private void UpdateWikipediaChildControl()
        {
            bool allowed = EntitlementAuthorization
                .Evaluate(CalteMexFeature.PbdbAdvancedTools, EntitlementOperation.Edit)
                .IsAllowed;
            _wikipediaDescriptions.Enabled = allowed &&
                _automaticGeneration.Enabled && _automaticGeneration.Checked &&
                _previewTaxonomy.Enabled && _previewTaxonomy.Checked;
            if (!_wikipediaDescriptions.Enabled)
            {
                if (!_automaticGeneration.Checked || !_previewTaxonomy.Checked || !allowed)
                {
                    _wikipediaDescriptions.Checked = false;
                }
            }
        }

        /// <summary>
        /// With nothing selected, political region is assumed, matching item index 0.
        /// </summary>
        private PbdbProfileLocationMode CurrentLocationMode()
        {
            return _locationMode.SelectedItem is LocationModeItem option
                ? option.Mode
                : PbdbProfileLocationMode.PoliticalRegion;
        }

        /// <summary>
        /// Validates the draft and requires at least one of Geology or Taxonomy before touching any
        /// state, so an invalid search shows a warning without disturbing a running preview or the
        /// results box.
        /// </summary>
        private async Task RunPreviewAsync()
        {
            PbdbProfileQuery query;
            try
            {
                query = CurrentQueryDraft();
                IReadOnlyList<string> errors = query.Validate();
                if (errors.Count > 0)
                {
                    throw new InvalidOperationException(string.Join(Environment.NewLine, errors));
                }
                if (!_previewGeology.Checked && !_previewTaxonomy.Checked)
                {
                    throw new InvalidOperationException("Select Geology, Taxonomy, or both for preview/generation.");
                }
            }
            catch (Exception exception)
            {
                ShowError("PBDB Geology & Taxonomy Builder", exception);
                return;
            }

            // Any leftover source is disposed before the new one is created, so the field always
            // refers to the preview now starting.
            _previewCancellation?.Dispose();
            _previewCancellation = new CancellationTokenSource();
            SetPreviewBusy(true);
            _results.Text = "PBDB preview is running...";
            try
            {
                var progress = new Progress<PbdbProfileBuilderProgress>(value =>
                    _status.Text = value.Message);
                var request = new PbdbProfileRequest
                {
                    Query = query,
                    PreviewGeology = _previewGeology.Checked,
                    PreviewTaxonomy = _previewTaxonomy.Checked
                };
                PbdbProfilePreview result = await _previewService.ImportPreviewAsync(
                    request,
                    progress,
                    _previewCancellation.Token);
                // A copy is stored so AcceptQuery compares against exactly what was previewed. A
                // cancelled or failed run leaves the older successful preview in place.
                _lastSuccessfulPreviewQuery = query.Clone();
                _results.Text = result.BuildSummary();
                // Moves the caret to the start so the summary is shown from its top.
                _results.SelectionStart = 0;
                _results.SelectionLength = 0;
                _status.Text = "Preview complete. No CalteMex profile data was changed.";
            }
            catch (OperationCanceledException)
            {
                _results.Text = "PBDB preview cancelled. No CalteMex profile data was changed.";
                _status.Text = "Preview cancelled.";
            }
            catch (Exception exception)
            {
                // Unlike ShowError, failures are also written into the results box and shown with
                // an error icon rather than a warning.
                _results.Text = "PBDB preview failed.\n\n" + exception.Message;
                _status.Text = "PBDB preview failed.";
                MessageBox.Show(this, exception.Message, "PBDB Geology & Taxonomy Builder", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                SetPreviewBusy(false);
            }
        }

        /// <summary>
        /// The Cancel button is set before UpdateVisibleControls because UpdateModeVisibility reads
        /// it as the preview-running flag; on completion the source is disposed and nulled so
        /// SetLookupBusy stops treating a preview as active.
        /// </summary>
        private void SetPreviewBusy(bool busy)
        {
            _previewButton.Enabled = !busy;
            _cancelPreviewButton.Enabled = busy;
            _useQueryButton.Enabled = !busy;
            UpdateVisibleControls(!busy);
            if (!busy)
            {
                _previewCancellation?.Dispose();
                _previewCancellation = null;
            }
        }

        /// <summary>
        /// Reads every input into a new query whatever the mode, so hidden GPS or bounding-box
        /// values are carried too and take part in QueriesMatch.
        /// </summary>
        private PbdbProfileQuery CurrentQueryDraft()
        {
            PbdbProfileLocationMode mode = CurrentLocationMode();
            string country;
            string countryName = string.Empty;

            if (_country.SelectedItem is PbdbCountryOption selectedCountry)
            {
                country = selectedCountry.Code;
                countryName = selectedCountry.Name;
            }
            else
            {
                // Without a selected item the trimmed combo text is normalized to a code; the
                // typed text becomes CountryName only when normalization changed it beyond letter
                // case.
                string typed = _country.Text.Trim();
                country = PbdbProfileQuery.NormalizeCountryCode(typed);
                if (!typed.Equals(country, StringComparison.OrdinalIgnoreCase))
                {
                    countryName = typed;
                }
            }

            // A selected item contributes its Value rather than its display text; otherwise the
            // trimmed typed text is used.
            string stateProvince = _stateProvince.SelectedItem is PbdbLookupOption selectedState
                ? selectedState.Value
                : _stateProvince.Text.Trim();
            string formation = _formation.SelectedItem is PbdbLookupOption selectedFormation
                ? selectedFormation.Value
                : _formation.Text.Trim();

            return new PbdbProfileQuery
            {
                LocationMode = mode,
                CountryCode = country,
                CountryName = countryName,
                StateProvince = stateProvince,
                Latitude = (double?)_latitude.Value,
                Longitude = (double?)_longitude.Value,
                RadiusKm = (double)_radiusKm.Value,
                LatitudeMinimum = _latMin.Value,
                LatitudeMaximum = _latMax.Value,
                LongitudeMinimum = _lngMin.Value,
                LongitudeMaximum = _lngMax.Value,
                Formation = formation,
                Interval = _interval.Text.Trim(),
                BaseTaxon = _baseTaxon.Text.Trim()
            };
        }

        /// <summary>
        /// Pushes a query into the controls. Country, province/state and formation go into the
        /// pending fields, because their lists are empty until the Shown handler loads them. The
        /// country code is preferred over the name when both are present.
        /// </summary>
        private void ApplyQuery(PbdbProfileQuery query)
        {
            LocationModeItem? option = _locationMode.Items.OfType<LocationModeItem>()
                .FirstOrDefault(value => value.Mode == query.LocationMode);
            if (option is not null)
            {
                _locationMode.SelectedItem = option;
            }
            else if (_locationMode.Items.Count > 0)
            {
                _locationMode.SelectedIndex = 0;
            }
            _pendingCountry = !string.IsNullOrWhiteSpace(query.CountryCode)
                ? query.CountryCode
                : query.CountryName;
            _pendingStateProvince = query.StateProvince ?? string.Empty;
            _pendingFormation = query.Formation ?? string.Empty;
            // Each numeric input is clamped into its control's range, and missing values take the
            // fallbacks shown, such as 25 km for the radius.
            SetNumeric(_latitude, query.Latitude, 0M);
            SetNumeric(_longitude, query.Longitude, 0M);
            SetNumeric(_radiusKm, query.RadiusKm, 25M);
            SetNumeric(_latMin, query.LatitudeMinimum, -80M);
            SetNumeric(_latMax, query.LatitudeMaximum, 80M);
            SetNumeric(_lngMin, query.LongitudeMinimum, -120M);
            SetNumeric(_lngMax, query.LongitudeMaximum, -50M);
            // Formation is also written as plain text so it is visible before any formation list
            // has loaded.
            _formation.Text = query.Formation;
            _interval.Text = query.Interval;
            _baseTaxon.Text = query.BaseTaxon;
        }

        /// <summary>
        /// Validates the draft the same way as a preview. When automatic generation is checked, it
        /// also requires the last successful preview to equal this draft. A failure shows a warning
        /// and leaves the dialog open.
        /// </summary>
        private void AcceptQuery()
        {
            try
            {
                PbdbProfileQuery query = CurrentQueryDraft();
                IReadOnlyList<string> errors = query.Validate();
                if (errors.Count > 0)
                {
                    throw new InvalidOperationException(string.Join(Environment.NewLine, errors));
                }
                if (!_previewGeology.Checked && !_previewTaxonomy.Checked)
                {
                    throw new InvalidOperationException(
                        "Select Geology, Taxonomy, or both for preview.");
                }
                if (_automaticGeneration.Checked && !QueriesMatch(_lastSuccessfulPreviewQuery, query))
                {
                    throw new InvalidOperationException(
                        "Preview this exact PBDB search before enabling automatic profile generation. This lets you review the amount of data that will be downloaded and mapped.");
                }

                // Generation flags are gated on automatic generation: with it unchecked, geology,
                // taxonomy and Wikipedia are all false, and no preview was required. The Wikipedia
                // flag also needs taxonomy. SaveRawGeologyResponse is always false here.
                SelectedQuery = query;
                SelectedGenerationOptions = new PbdbProfileGenerationOptions
                {
                    GenerateGeology = _automaticGeneration.Checked && _previewGeology.Checked,
                    GenerateTaxonomy = _automaticGeneration.Checked && _previewTaxonomy.Checked,
                    SaveRawGeologyResponse = false,
                    FetchWikipediaDescriptions =
                        _automaticGeneration.Checked && _previewTaxonomy.Checked &&
                        _wikipediaDescriptions.Checked
                };
                // DialogResult is set before Close so the caller sees OK; the Close button leaves
                // the result unset and both properties null.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception exception)
            {
                ShowError("PBDB Geology & Taxonomy Builder", exception);
            }
        }

        /// <summary>
        /// A null left side means nothing has been previewed, so there is no match. Strings are
        /// compared trimmed and ignoring case, so " katian" equals "Katian". The radius, a double,
        /// allows a 0.000001 difference, and the other coordinates must be exactly equal.
        /// </summary>
        private static bool QueriesMatch(PbdbProfileQuery? left, PbdbProfileQuery right)
        {
            if (left is null)
            {
                return false;
            }
            return left.LocationMode == right.LocationMode &&
                   string.Equals(left.ResolvedCountryCode, right.ResolvedCountryCode,
                       StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(left.CountryName?.Trim(), right.CountryName?.Trim(),
                       StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(left.StateProvince?.Trim(), right.StateProvince?.Trim(),
                       StringComparison.OrdinalIgnoreCase) &&
                   left.Latitude == right.Latitude &&
                   left.Longitude == right.Longitude &&
                   Math.Abs(left.RadiusKm - right.RadiusKm) < 0.000001 &&
                   left.LatitudeMinimum == right.LatitudeMinimum &&
                   left.LatitudeMaximum == right.LatitudeMaximum &&
                   left.LongitudeMinimum == right.LongitudeMinimum &&
                   left.LongitudeMaximum == right.LongitudeMaximum &&
                   string.Equals(left.Formation?.Trim(), right.Formation?.Trim(),
                       StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(left.Interval?.Trim(), right.Interval?.Trim(),
                       StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(left.BaseTaxon?.Trim(), right.BaseTaxon?.Trim(),
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Used for validation and lookup failures; the message goes to both the status line and a
        /// warning box.
        /// </summary>
        private void ShowError(string title, Exception exception)
        {
            _status.Text = exception.Message;
            MessageBox.Show(this, exception.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Pairs a mode with its label; ToString supplies the combo's display text, and the mode is
        /// read back by CurrentLocationMode.
        /// </summary>
        private sealed record LocationModeItem(PbdbProfileLocationMode Mode, string Label)
        {
            public override string ToString()
            {
                return Label;
            }
        }

        /// <summary>
        /// Sets the container and its direct children only; controls nested deeper are not visited.
        /// </summary>
        private static void SetGroupEnabled(Control group, bool enabled)
        {
            group.Enabled = enabled;
            foreach (Control control in group.Controls)
            {
                control.Enabled = enabled;
            }
        }

        // NumericUpDown values must stay within Minimum/Maximum. Always clamp
        // when we populate them.
        private static void SetNumeric(NumericUpDown control, double? value, decimal fallback)
        {
            // A present double is converted to decimal before clamping; for example, a latitude of
            // 95.0 lands on the control's maximum of 90.
            decimal raw = value.HasValue ? (decimal)value.Value : fallback;
            control.Value = Math.Clamp(raw, control.Minimum, control.Maximum);
        }

        /// <summary>
        /// Decimal variant used for the bounding-box edges; a null value takes the fallback, which
        /// is then clamped like any other value.
        /// </summary>
        private static void SetNumeric(NumericUpDown control, decimal? value, decimal fallback)
        {
            decimal raw = value ?? fallback;
            control.Value = Math.Clamp(raw, control.Minimum, control.Maximum);
        }

        /// <summary>
        /// Six decimal places with a 0.01 step; the control's default value of 0 lies inside both
        /// coordinate ranges.
        /// </summary>
        private static NumericUpDown CreateCoordinateInput(decimal minimum, decimal maximum)
        {
            return new NumericUpDown
            {
                DecimalPlaces = 6,
                Minimum = minimum,
                Maximum = maximum,
                Increment = 0.01M,
                ThousandsSeparator = false
            };
        }

        /// <summary>
        /// The click and the F1 context both point at the same topic; the tooltip text is wrapped
        /// at 72 characters and also serves as the accessible name.
        /// </summary>
        private Button CreateHelpButton(int contextId, string tooltip)
        {
            var button = new Button
            {
                Text = "?",
                Width = 34,
                Height = 28,
                TabStop = false,
                AccessibleName = tooltip
            };
            button.Click += (_, _) => HtmlHelpService.ShowContext(this, contextId);
            var toolTip = new ToolTip();
            toolTip.SetToolTip(button, ToolTipTextFormatter.Wrap(tooltip, 72));
            button.Disposed += (_, _) => toolTip.Dispose();
            HtmlHelpService.SetContext(button, contextId);
            return button;
        }

        /// <summary>
        /// Fixed 28 px height with a caller-chosen width, so labels line up with the inputs in the
        /// flow rows.
        /// </summary>
        private static Label Label(string text, int width)
        {
            return new Label { Text = text, Width = width, Height = 28, TextAlign = ContentAlignment.MiddleLeft };
        }

        /// <summary>
        /// Places the label and then the input in the panel, in that order, and sets only the
        /// input's width.
        /// </summary>
        private static void AddNumeric(FlowLayoutPanel panel, string labelText, NumericUpDown numeric, int width, int numericWidth)
        {
            panel.Controls.Add(Label(labelText, width));
            numeric.Width = numericWidth;
            panel.Controls.Add(numeric);
        }
    }
}
