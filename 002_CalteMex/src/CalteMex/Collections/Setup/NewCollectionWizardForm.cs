/*
 * Builds and drives a three-page wizard for creating a collection: collection details, a Sites
 * grid with PBDB lookups, and a review page. The Sites grid and the profiles grid are both bound
 * to the shared _siteRows list, so they show the same SiteRow objects. Navigation, finish and the
 * PBDB dialog commit pending cell edits before they read row values. Page changes go through
 * ShowPage, which turns the Finish button off; FinishWizard only builds SetupPlan and
 * ExecutionOptions if the button is enabled again after the review summary is refreshed. Row
 * fields are rewritten while _updatingGridLookups is set, and each row's cached state and
 * formation options are dropped so its lookups are rebuilt.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using CalteMex.Geology.Import;
using CalteMex.Help.WinForms;
using CalteMex.Pbdb.Profiles;

namespace CalteMex.Collections.Setup;

public sealed partial class NewCollectionWizardForm
{
    /// <summary>
    /// The review page is a single-column, three-row table: the summary text takes all remaining
    /// height, the warning notice sizes to its text, and the status line has a fixed 50 px row. The
    /// three controls are existing fields that are set up here, not new ones.
    /// </summary>
    private TabPage CreateReviewPage()
    {
        var page = CreateTabPage();
        var outer = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 3,
            ColumnCount = 1,
            Padding = new Padding(24, 12, 24, 18)
        };
        // Row styles are added in row order, so this percent row is row 0 (review text), the
        // AutoSize row is row 1 (notice) and the absolute row is row 2 (status).
        outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        outer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
        page.Controls.Add(outer);

        _reviewText.Dock = DockStyle.Fill;
        _reviewText.ReadOnly = true;
        _reviewText.BorderStyle = BorderStyle.FixedSingle;
        _reviewText.Font = new Font("Segoe UI", 9.2f);
        _reviewText.BackColor = SystemColors.Window;
        outer.Controls.Add(_reviewText, 0, 0);

        _reviewNotice.Dock = DockStyle.Fill;
        _reviewNotice.AutoSize = true;
        // A height of 0 in MaximumSize leaves the height unlimited, so the auto-sized label wraps
        // at 850 px and grows downward instead of getting wider.
        _reviewNotice.MaximumSize = new Size(850, 0);
        _reviewNotice.Padding = new Padding(6, 8, 6, 6);
        _reviewNotice.Margin = new Padding(0, 6, 0, 0);
        _reviewNotice.ForeColor = Color.Firebrick;
        // The bold font is derived from the form's own font, so it keeps the form's family and
        // size.
        _reviewNotice.Font = new Font(Font, FontStyle.Bold);
        // The notice stays hidden, and its AutoSize row collapses, until other code makes it
        // visible.
        _reviewNotice.Visible = false;
        outer.Controls.Add(_reviewNotice, 0, 1);

        _reviewStatus.Dock = DockStyle.Fill;
        _reviewStatus.Padding = new Padding(6, 12, 6, 4);
        _reviewStatus.TextAlign = ContentAlignment.MiddleLeft;
        outer.Controls.Add(_reviewStatus, 0, 2);
        return page;
    }

    /// <summary>
    /// The footer holds a right-docked flow panel that runs right to left, so the first button
    /// added sits furthest right. On screen, from left to right, the order is Help, Back, Next,
    /// Create Collection, Cancel. ShowPage shows either Next or Create Collection, never both, so
    /// the two take turns in the same slot.
    /// </summary>
    private Control CreateButtonBar()
    {
        var footer = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(20, 13, 24, 13),
            BackColor = SystemColors.Control
        };

        _cancelButton.Text = "Cancel";
        _cancelButton.Width = 100;
        _cancelButton.Height = 32;
        _cancelButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;

        _helpButton.Text = "?";
        _helpButton.Width = 38;
        _helpButton.Height = 32;
        // The help button is left out of the tab order and reached with the mouse only.
        _helpButton.TabStop = false;
        _helpButton.AccessibleName = "Help for the current New Collection Wizard step";
        // The tooltip shows the accessible name text. No container owns it, so it is disposed when
        // the help button is disposed.
        var helpToolTip = new ToolTip();
        helpToolTip.SetToolTip(_helpButton, CalteMex.UI.ToolTipTextFormatter.Wrap(
            _helpButton.AccessibleName, 72));
        _helpButton.Disposed += (_, _) => helpToolTip.Dispose();

        _finishButton.Text = "Create Collection";
        _finishButton.Width = 145;
        _finishButton.Height = 32;
        _finishButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;

        _nextButton.Text = "Next >";
        _nextButton.Width = 100;
        _nextButton.Height = 32;
        _nextButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;

        _backButton.Text = "< Back";
        _backButton.Width = 100;
        _backButton.Height = 32;
        _backButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            Width = 535,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = new Padding(0)
        };
        buttons.Controls.Add(_cancelButton);
        buttons.Controls.Add(_finishButton);
        buttons.Controls.Add(_nextButton);
        buttons.Controls.Add(_backButton);
        buttons.Controls.Add(_helpButton);
        footer.Controls.Add(buttons);
        return footer;
    }

    private void ConfigureSitesGrid()
    {
        _sitesGrid.Dock = DockStyle.Fill;
        _sitesGrid.AutoGenerateColumns = false;
        _sitesGrid.AllowUserToAddRows = false;
        _sitesGrid.AllowUserToDeleteRows = false;
        _sitesGrid.AllowUserToResizeRows = false;
        _sitesGrid.RowHeadersVisible = false;
        _sitesGrid.SelectionMode = DataGridViewSelectionMode.CellSelect;
        _sitesGrid.MultiSelect = false;
        _sitesGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _sitesGrid.DataSource = _siteRows;
        // Binding errors are swallowed and the change is cancelled, for example a combo box cell
        // whose bound value is not among its current items, so no default error dialog appears.
        _sitesGrid.DataError += (_, e) => { e.ThrowException = false; e.Cancel = true; };
        // Each selection change reloads the PBDB lists for the newly selected site. The work is
        // awaited inside the handler so the UI thread is not blocked.
        _sitesGrid.SelectionChanged += async (_, _) => await RefreshSelectedSitePbdbListsAsync();
        _sitesGrid.CurrentCellDirtyStateChanged += OnSitesGridDirtyChanged;
        _sitesGrid.CellValueChanged += async (_, e) => await OnCellValueChangedAsync(e);
        _sitesGrid.CellEndEdit += OnSiteCellValueChanged;
        _sitesGrid.DataBindingComplete += OnSitesDataBindingComplete;

        // In Fill mode, columns share the width in proportion to FillWeight. Here the weights add
        // up to 112, so the site name column gets 18/112, about 16%, of the width.
        AddTextColumn(_sitesGrid, "SiteName", "Site identification *", 18);
        // Combo columns are named by their Name (Country, ProvinceState, Formation), but the
        // Formation column binds to SiteRow.FormationName, so the column key and the property name
        // differ.
        _sitesGrid.Columns.Add(CreateComboBoxColumn("Country", nameof(SiteRow.Country), "Country", 15));
        _sitesGrid.Columns.Add(CreateComboBoxColumn(
            "ProvinceState", nameof(SiteRow.ProvinceState), "Province / State", 17));
        AddTextColumn(_sitesGrid, "Region", "Region", 10);
        AddTextColumn(_sitesGrid, "Locality", "Locality", 12);
        _sitesGrid.Columns.Add(CreateComboBoxColumn(
            "Formation", nameof(SiteRow.FormationName), "Formation", 18));
        // The status column is read-only and bound to GeologyTaxonomyStatus. It shows the per-site
        // summary and cannot be edited.
        _sitesGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "PbdbStatus",
            DataPropertyName = "GeologyTaxonomyStatus",
            HeaderText = "Geology & Taxonomy",
            ReadOnly = true,
            FillWeight = 22,
            SortMode = DataGridViewColumnSortMode.NotSortable
        });
    }

    /// <summary>
    /// No item source is set here. Whatever supplies a cell's items must expose DisplayText and
    /// Value properties, and the cell stores Value into the bound SiteRow property.
    /// </summary>
    private static DataGridViewComboBoxColumn CreateComboBoxColumn(
        string name, string property, string header, float fillWeight)
        => new()
        {
            Name = name,
            DataPropertyName = property,
            HeaderText = header,
            DisplayMember = "DisplayText",
            ValueMember = "Value",
            DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton,
            FlatStyle = FlatStyle.Flat,
            FillWeight = fillWeight,
            SortMode = DataGridViewColumnSortMode.NotSortable
        };

    /// <summary>
    /// The profiles grid binds to the same _siteRows list as the Sites grid, so a profile name
    /// typed here is stored on the same SiteRow objects that the Sites grid and validation use. The
    /// weights are 22 + 26 × 3 = 100, so each override column gets about a quarter of the width.
    /// </summary>
    private void ConfigureProfilesGrid()
    {
        _profilesGrid.Dock = DockStyle.Fill;
        _profilesGrid.AutoGenerateColumns = false;
        _profilesGrid.AllowUserToAddRows = false;
        _profilesGrid.AllowUserToDeleteRows = false;
        _profilesGrid.AllowUserToResizeRows = false;
        _profilesGrid.RowHeadersVisible = false;
        _profilesGrid.SelectionMode = DataGridViewSelectionMode.CellSelect;
        _profilesGrid.MultiSelect = false;
        _profilesGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _profilesGrid.DataSource = _siteRows;
        _profilesGrid.DataError += (_, e) => { e.ThrowException = false; e.Cancel = true; };
        // A selection change here goes to OnSiteRowsChanged, not to the PBDB list refresh used by
        // the Sites grid.
        _profilesGrid.SelectionChanged += OnSiteRowsChanged;
        _profilesGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(SiteRow.SiteName),
            HeaderText = "Site",
            ReadOnly = true,
            FillWeight = 22
        });
        AddTextColumn(_profilesGrid, nameof(SiteRow.DropdownProfile), "Dropdown override", 26);
        AddTextColumn(_profilesGrid, nameof(SiteRow.GeologyProfile), "Geology override", 26);
        AddTextColumn(_profilesGrid, nameof(SiteRow.TaxonomyProfile), "Taxonomy override", 26);
    }

    /// <summary>
    /// Name edits first suggest a data folder and then refresh the profile names, so
    /// SuggestProfileNamesFromFolders runs after the folder suggestion.
    /// </summary>
    private void WireEvents()
    {
        _backButton.Click += (_, _) => GoBack();
        _nextButton.Click += async (_, _) => await AdvanceWizardAsync();
        _finishButton.Click += (_, _) => FinishWizard();
        _cancelButton.Click += OnCancelClick;
        _helpButton.Click += OnHelpClick;
        _collectionName.TextChanged += (_, _) => { SuggestDataFolder(); OnCollectionNameChanged(); };
        _dataFolder.TextChanged += OnDataFolderEdited;
        FormClosing += OnFormClosing;
        FormClosed += OnFormClosed;
    }

    /// <summary>
    /// Seeds a fresh wizard with Personal ownership, Make active checked and one row called "Site
    /// 1". That row gets non-conflicting profile names before a data folder is suggested.
    /// </summary>
    private void AddDefaultSite()
    {
        _ownership.SelectedItem = CollectionOwnershipCategory.Personal;
        _makeActive.Checked = true;
        var row = new SiteRow { SiteName = "Site 1" };
        _siteRows.Add(row);
        EnsureUniqueProfileNames(row);
        SuggestDataFolder();
    }

    /// <summary>
    /// The index is clamped to 0–2, so GoBack from page 0 (index −1) stays on page 0 and the three
    /// text arrays are always read in range.
    /// </summary>
    private void ShowPage(int index)
    {
        index = Math.Clamp(index, 0, 2);
        _pages.SelectedIndex = index;
        string[] titles =
        {
            "Collection information",
            "Sites, formation and PBDB",
            "Review and create"
        };
        string[] descriptions =
        {
            "Define the collection identity and where its portable data structure will be stored.",
            "Add each collecting location and tell CalteMex what geological and fossil data should be used for it.",
            "Verify the collection and Site setup. No files are created until you choose Create Collection."
        };
        string[] instructions =
        {
            "QUICK INSTRUCTIONS\r\n\r\nEnter a collection name and choose its data folder. Add owner, institution and contact details if useful. CalteMex will create the standard collection folders when you finish the wizard.",
            "QUICK INSTRUCTIONS\r\n\r\nChoose Country and Province/State, then select a Formation when appropriate. Watch the PBDB counts: very large results may be too broad. If Formation is unknown, use Refine with PBDB to search by geological Period instead.",
            "QUICK INSTRUCTIONS\r\n\r\nReview the Site names, PBDB record/taxa counts and profile names before creating the collection. Large counts may be better narrowed on the Sites page. Choose Create Collection only when the scope looks appropriate."
        };
        _pageTitle.Text = titles[index];
        _pageDescription.Text = descriptions[index];
        _stepInstructions.Text = instructions[index];
        // The help context is set on both the help button and the tab control, so help opened from
        // either one matches the visible step.
        int helpKey = GetHelpContextId(index);
        HtmlHelpService.SetContext(_helpButton, helpKey);
        HtmlHelpService.SetContext(_pages, helpKey);
        // Only the step label at the current index is bold with a window background; every other
        // label is drawn regular on a transparent background.
        for (int i = 0; i < _stepLabels.Count; i++)
        {
            bool current = i == index;
            _stepLabels[i].Font = new Font(Font.FontFamily, 9.5f, current ? FontStyle.Bold : FontStyle.Regular);
            _stepLabels[i].BackColor = current ? SystemColors.Window : Color.Transparent;
        }
        _backButton.Enabled = index > 0;
        _nextButton.Visible = index < 2;
        _finishButton.Visible = index == 2;
        // Finish is switched off on every page change. On page 2, UpdateReviewSummary runs next,
        // and FinishWizard reads the Enabled state after calling it again.
        _finishButton.Enabled = false;
        // Entering the Sites page redraws the grid and reloads every row's lookups, so changes
        // made on other pages, such as new profile names, show up there.
        if (index == 1)
        {
            _sitesGrid.Refresh();
            RefreshAllSiteGridLookups();
            UpdatePbdbQueryStatus();
        }
        else if (index == 2)
            UpdateReviewSummary();
    }

    /// <summary>
    /// Maps a page index to its help topic. Any index outside 0–2 falls back to the general wizard
    /// topic.
    /// </summary>
    private static int GetHelpContextId(int pageIndex)
        => pageIndex switch
        {
            0 => HelpContextIds.NewCollectionWizardCollectionPage,
            1 => HelpContextIds.NewCollectionWizardSitesPage,
            2 => HelpContextIds.NewCollectionWizardReviewPage,
            _ => HelpContextIds.NewCollectionWizard
        };

    /// <summary>
    /// Pending cell edits are committed before leaving the page so the value being typed is not
    /// lost. Going back runs no validation.
    /// </summary>
    private void GoBack()
    {
        CommitPendingEdits();
        ShowPage(_pages.SelectedIndex - 1);
    }

    /// <summary>
    /// The summary is refreshed after committing edits so the Enabled check reflects the latest row
    /// values. When Finish stays disabled the method returns, the dialog stays open and no plan is
    /// built.
    /// </summary>
    private void FinishWizard()
    {
        CommitPendingEdits();
        UpdateReviewSummary();
        if (!_finishButton.Enabled)
            return;
        SetupPlan = BuildSetupPlan();
        ExecutionOptions = CreateExecutionOptions();
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Blank checks run first. The CollectionValidator only runs when both name and folder are
    /// filled in, so an empty name and an empty folder give exactly two messages. Path-format
    /// exceptions thrown while building or validating the definition become one "not valid"
    /// message, and the form does not crash. Passing false checks silently.
    /// </summary>
    private bool ValidateCollectionInfo(bool showMessage)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(_collectionName.Text))
            errors.Add("Enter a collection name.");
        if (string.IsNullOrWhiteSpace(_dataFolder.Text))
            errors.Add("Select a collection data folder.");
        if (errors.Count == 0)
        {
            try
            {
                var result = new CollectionValidator().Validate(
                    BuildCollectionDefinition(), _registeredCollections);
                errors.AddRange(result.Errors);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                errors.Add("The data folder is not valid: " + ex.Message);
            }
        }
        if (errors.Count > 0 && showMessage)
            ShowProblems("Collection information", errors);
        return errors.Count == 0;
    }

    /// <summary>
    /// Names are compared after trimming and ignoring case in the current culture, so "Site 1" and
    /// " site 1" count as duplicates. Each blank row adds its own copy of the same message and
    /// skips the remaining checks.
    /// </summary>
    private bool ValidateSites(bool showMessage)
    {
        var errors = new List<string>();
        var seen = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        foreach (var row in _siteRows)
        {
            string name = row.SiteName?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(name))
            {
                errors.Add("Every site row requires a site identification.");
                continue;
            }
            if (!seen.Add(name))
                errors.Add($"The site name '{name}' is used more than once.");
            bool hasLatitude = !string.IsNullOrWhiteSpace(row.Latitude);
            bool hasLongitude = !string.IsNullOrWhiteSpace(row.Longitude);
            // Coordinates must come as a pair. If only one is given, this error replaces the range
            // and PBDB checks for that row, so the row reports only this one problem.
            if (hasLatitude != hasLongitude)
                errors.Add($"Site '{name}' must provide both latitude and longitude, or leave both blank.");
            else
            {
                if (hasLatitude)
                {
                    // Both bounds are inclusive: 90 and −180 pass, while 90.5 or a string that
                    // cannot be parsed fails.
                    if (!TryParseDouble(row.Latitude, out var latitude)
                        || latitude < -90 || latitude > 90)
                        errors.Add($"Site '{name}' has an invalid latitude. Use a value from -90 to 90.");
                    if (!TryParseDouble(row.Longitude, out var longitude)
                        || longitude < -180 || longitude > 180)
                        errors.Add($"Site '{name}' has an invalid longitude. Use a value from -180 to 180.");
                }
                // A row without a PBDB query is not ready, for example one missing Country,
                // Province/State or Formation. When a query exists, its own Validate messages are
                // prefixed with the site name.
                if (row.PbdbProfileQuery is null)
                {
                    errors.Add($"Site '{name}' is not ready for PBDB generation. " +
                        "Select Country, Province/State and Formation, or use Refine with PBDB.");
                }
                else
                {
                    foreach (string error in row.PbdbProfileQuery.Validate())
                        errors.Add($"Site '{name}': {error}");
                    if (!row.PbdbGeneration.GenerateGeology || !row.PbdbGeneration.GenerateTaxonomy)
                    {
                        errors.Add($"Site '{name}' must generate both Geology and Taxonomy in the " +
                            "beginner wizard. Use Refine with PBDB if you need to change the search, " +
                            "then keep both profile types selected.");
                    }
                }
            }
        }
        if (errors.Count > 0 && showMessage)
            ShowProblems("Site information", errors);
        return errors.Count == 0;
    }

    /// <summary>
    /// Validation has side effects: it fills in default profile names and normalizes every row's
    /// override values before building the plan. This happens even when showMessage is false, and
    /// the profiles grid is redrawn to show the changes. The remaining errors come from the
    /// execution service preflight of the full plan.
    /// </summary>
    private bool ValidateProfiles(bool showMessage)
    {
        var errors = new List<string>();
        ApplyProfileDefault(_defaultDropdownProfile, "Dropdown_Profile");
        ApplyProfileDefault(_defaultGeologyProfile, "Geology_Profile");
        ApplyProfileDefault(_defaultTaxonomyProfile, "Taxonomy_Profile");
        foreach (var row in _siteRows)
        {
            row.DropdownProfile = NormalizeProfileValue(row.DropdownProfile, "Dropdown_Profile");
            row.GeologyProfile = NormalizeProfileValue(row.GeologyProfile, "Geology_Profile");
            row.TaxonomyProfile = NormalizeProfileValue(row.TaxonomyProfile, "Taxonomy_Profile");
        }
        _profilesGrid.Refresh();
        var plan = BuildSetupPlan();
        var preflight = _executionService.Preflight(plan, CreateExecutionOptions(), _registeredCollections);
        errors.AddRange(preflight.Errors);
        if (errors.Count > 0 && showMessage)
            ShowProblems("Profile setup", errors);
        return errors.Count == 0;
    }

    /// <summary>
    /// Default and folder-based profile names depend on the collection name, so both are suggested
    /// again on each name change before the profiles grid and PBDB status refresh.
    /// </summary>
    private void OnCollectionNameChanged()
    {
        SuggestDefaultProfileNames();
        SuggestProfileNamesFromFolders();
        _profilesGrid.Refresh();
        UpdatePbdbQueryStatus();
    }

    /// <summary>
    /// Opens the PBDB builder for the current site. An existing query is cloned so the dialog
    /// cannot change the row unless the user confirms. Otherwise a new query is built from the
    /// row's location fields.
    /// </summary>
    private void EditPbdbProfile()
    {
        CommitPendingEdits();
        var row = GetCurrentSiteRow();
        if (row is null)
        {
            MessageBox.Show(this,
                "Select a Site first. PBDB setup belongs to one Site because different locations can use different formations.",
                "PBDB Geology & Taxonomy", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var query = row.PbdbProfileQuery?.Clone()
            ?? PbdbProfileQuery.FromSite(new SiteSetupDefinition
            {
                SiteName = row.SiteName,
                FormationName = row.FormationName,
                Location = new SiteLocationSetup
                {
                    Country = row.Country,
                    ProvinceState = row.ProvinceState,
                    Region = row.Region,
                    Locality = row.Locality,
                    Latitude = ParseNullableDouble(row.Latitude),
                    Longitude = ParseNullableDouble(row.Longitude)
                }
            }, 25);
        // Stored generation options are reused only when they are enabled. Otherwise the dialog
        // starts with both Geology and Taxonomy selected.
        var generation = row.PbdbGeneration.IsEnabled
            ? row.PbdbGeneration.Clone()
            : new PbdbProfileGenerationOptions
            {
                GenerateGeology = true,
                GenerateTaxonomy = true
            };
        using var dialog = new PbdbProfileBuilderForm(query, generation);
        // On cancel, or when the dialog returns no query, the row is left exactly as it was.
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.SelectedQuery is null)
            return;
        row.PbdbProfileQuery = dialog.SelectedQuery.Clone();
        var selected = dialog.SelectedGenerationOptions?.Clone() ?? new PbdbProfileGenerationOptions();
        // Beginner safeguard: the setup wizard always adds both a Geology and
        // a Taxonomy profile for a new collection.
        selected.GenerateGeology = true;
        selected.GenerateTaxonomy = true;
        row.PbdbGeneration = selected;
        // The old preview counts no longer match the new query, so they are cleared before the row
        // fields are rewritten from it.
        ClearPbdbPreview(row);
        var selectedQuery = row.PbdbProfileQuery;
        // The flag is set while the query's values are copied into the row and is reset in finally
        // even if an assignment throws.
        _updatingGridLookups = true;
        try
        {
            row.FormationName = selectedQuery.Formation?.Trim() ?? string.Empty;
            // GPS mode clears the political fields and writes the coordinates with invariant
            // culture and up to 8 decimals, so 12.123456789 becomes "12.12345679" and 45.5 stays
            // "45.5".
            if (selectedQuery.LocationMode == PbdbProfileLocationMode.GpsRadius)
            {
                row.CountryCode = string.Empty;
                row.Country = string.Empty;
                row.ProvinceState = string.Empty;
                row.Latitude = selectedQuery.Latitude?.ToString("0.########", CultureInfo.InvariantCulture) ?? string.Empty;
                row.Longitude = selectedQuery.Longitude?.ToString("0.########", CultureInfo.InvariantCulture) ?? string.Empty;
            }
            else if (selectedQuery.LocationMode == PbdbProfileLocationMode.BoundingBox)
            {
                row.CountryCode = string.Empty;
                row.Country = string.Empty;
                row.ProvinceState = string.Empty;
            }
            else if (selectedQuery.LocationMode == PbdbProfileLocationMode.PoliticalRegion)
            {
                row.CountryCode = selectedQuery.ResolvedCountryCode;
                if (!string.IsNullOrWhiteSpace(selectedQuery.CountryName))
                    row.Country = selectedQuery.CountryName;
                else if (!string.IsNullOrWhiteSpace(selectedQuery.CountryCode))
                    row.Country = selectedQuery.CountryCode;
                if (!string.IsNullOrWhiteSpace(selectedQuery.StateProvince))
                    row.ProvinceState = selectedQuery.StateProvince;
            }
        }
        finally { _updatingGridLookups = false; }
        // Names the user has customized are kept. Only automatic names are regenerated to stay
        // unique.
        if (!row.ProfileNamesCustomized)
            EnsureUniqueProfileNames(row);
        row.LookupStatus = string.Empty;
        // Dropping this row's cached state and formation options makes RefreshSiteGridLookups
        // rebuild them for the new location.
        _siteStateOptions.Remove(row);
        _siteFormationOptions.Remove(row);
        _sitesGrid.Refresh();
        RefreshSiteGridLookups(row);
        UpdatePbdbQueryStatus();
        // The lookup is only queued when the Sites page is showing, countries are loaded and the
        // query uses a political region. BeginInvoke runs it after this handler returns.
        if (_pages.SelectedIndex == 1 && _siteCountriesLoaded
            && selectedQuery.LocationMode == PbdbProfileLocationMode.PoliticalRegion)
            BeginInvoke(new Action(async () => await LookupSiteAsync(row)));
    }

    /// <summary>
    /// Clears the political location, formation and PBDB query for the current site and resets its
    /// generation options. Region, Locality, Latitude and Longitude are left as they are.
    /// </summary>
    private void ClearSiteLocation()
    {
        var row = GetCurrentSiteRow();
        if (row is null)
            return;
        _updatingGridLookups = true;
        try
        {
            row.CountryCode = string.Empty;
            row.Country = string.Empty;
            row.ProvinceState = string.Empty;
            row.FormationName = string.Empty;
            row.PbdbProfileQuery = null;
            row.PbdbGeneration = new PbdbProfileGenerationOptions();
            ClearPbdbPreview(row);
        }
        finally { _updatingGridLookups = false; }
        if (!row.ProfileNamesCustomized)
            EnsureUniqueProfileNames(row);
        row.LookupStatus = string.Empty;
        _siteStateOptions.Remove(row);
        _siteFormationOptions.Remove(row);
        _sitesGrid.Refresh();
        RefreshSiteGridLookups(row);
        UpdatePbdbQueryStatus();
    }

    /// <summary>
    /// The row is found from the current row, then from the current cell's row. If neither gives
    /// one, a single-row list returns its only row. With several rows and no selection the result
    /// is null.
    /// </summary>
    private SiteRow? GetCurrentSiteRow()
    {
        if (_sitesGrid.CurrentRow?.DataBoundItem is SiteRow current)
            return current;
        if (_sitesGrid.CurrentCell?.OwningRow?.DataBoundItem is SiteRow fromCell)
            return fromCell;
        return _siteRows.Count == 1 ? _siteRows[0] : null;
    }

    /// <summary>
    /// A query is only built when a country option is found and both Province/State and Formation
    /// are filled in. Otherwise the query and generation options are reset, so ValidateSites
    /// reports the row as not ready.
    /// </summary>
    private void ApplyCountryLookup(SiteRow target)
    {
        PbdbCountryOption? country = FindCountryOption(target.CountryCode, target.Country);
        if (country is null || string.IsNullOrWhiteSpace(target.ProvinceState)
            || string.IsNullOrWhiteSpace(target.FormationName))
        {
            target.PbdbProfileQuery = null;
            target.PbdbGeneration = new PbdbProfileGenerationOptions();
            ClearPbdbPreview(target);
            UpdatePbdbQueryStatus();
            return;
        }
        // The new query always uses political-region mode, stores both the country code and name
        // from the matched option, and turns on both profile types.
        target.PbdbProfileQuery = new PbdbProfileQuery
        {
            LocationMode = PbdbProfileLocationMode.PoliticalRegion,
            CountryCode = country.Code,
            CountryName = country.Name,
            StateProvince = target.ProvinceState,
            Formation = target.FormationName
        };
        target.PbdbGeneration = new PbdbProfileGenerationOptions
        {
            GenerateGeology = true,
            GenerateTaxonomy = true
        };
        target.LookupStatus = string.Empty;
        ClearPbdbPreview(target);
        if (!target.ProfileNamesCustomized)
            EnsureUniqueProfileNames(target);
        InvalidateSiteRow(target);
        UpdatePbdbQueryStatus();
    }
}
