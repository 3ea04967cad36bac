/*
 * Site-grid lookup lists, PBDB status text, per-site Geology/Taxonomy profile naming and the final
 * review summary for the new-collection wizard. Grid refreshes rebuild each combo cell's item list
 * from the country, state and formation option caches, keyed by the SiteRow bound to that grid
 * row. Profile names come from EnsureUniqueProfileNames unless the user renamed them, which sets
 * ProfileNamesCustomized. UpdateReviewSummary and BuildSetupPlan read the same _siteRows to build
 * the setup plan and describe it before creation. The status label is shared: while
 * _siteLookupBusy is set, UpdatePbdbQueryStatus leaves it alone so a busy message is not
 * overwritten.
 */
using System.Text;
using CalteMex.Geology.Import;

namespace CalteMex.Collections.Setup;

public sealed partial class NewCollectionWizardForm
{
    private void RefreshAllSiteGridLookups()
    {
        // With no columns the grid has not been built yet, so there are no combo cells to fill.
        if (_sitesGrid.Columns.Count == 0)
        {
            return;
        }

        foreach (var row in _siteRows)
        {
            RefreshSiteGridLookups(row);
        }
    }

    private void RefreshSiteGridLookups(SiteRow row)
    {
        // Rows are found by their bound object, so a SiteRow not shown in the grid gives -1 and
        // nothing is changed.
        int rowIndex = FindSiteRowIndex(row);

        if (rowIndex < 0 || rowIndex >= _sitesGrid.Rows.Count)
        {
            return;
        }

        // Countries use the name as both value and display text, so the cell stores the country
        // name.
        IEnumerable<LookupChoice> countries = _siteCountryOptions
            .Select(option => new LookupChoice { Value = option.Name, DisplayText = option.Name });

        SetComboCellItems(rowIndex, "Country", countries, row.Country);

        // State and formation lists are per row; a row with no cached options gets an empty list,
        // which still keeps its current value through SetComboCellItems.
        IEnumerable<LookupChoice> states = _siteStateOptions.TryGetValue(row, out var stateOptions)
            ? stateOptions.Select(option => new LookupChoice { Value = option.Value, DisplayText = option.DisplayText })
            : Array.Empty<LookupChoice>();

        SetComboCellItems(rowIndex, "ProvinceState", states, row.ProvinceState);

        IEnumerable<LookupChoice> formations = _siteFormationOptions.TryGetValue(row, out var formationOptions)
            ? formationOptions.Select(option => new LookupChoice { Value = option.Value, DisplayText = option.Value })
            : Array.Empty<LookupChoice>();

        SetComboCellItems(rowIndex, "Formation", formations, row.FormationName);
    }

    private void SetComboCellItems(
        int rowIndex,
        string columnName,
        IEnumerable<LookupChoice> choices,
        string currentValue)
    {
        // Missing columns or stale row indexes end the call silently, so callers may pass any row.
        if (!_sitesGrid.Columns.Contains(columnName) || rowIndex < 0 || rowIndex >= _sitesGrid.Rows.Count)
        {
            return;
        }

        var items = choices.ToList();
        var current = currentValue?.Trim() ?? string.Empty;

        // A combo cell's value must be among its items or the grid reports a data error, so a
        // current value not in the list is added at the top. Example: current "Texas" with choices
        // [Alberta] gives [Texas, Alberta]; "texas" against [Texas] adds nothing because the match
        // ignores case.
        if (!string.IsNullOrWhiteSpace(current) &&
            !items.Any(choice => string.Equals(choice.Value, current, StringComparison.OrdinalIgnoreCase)))
        {
            items.Insert(0, new LookupChoice { Value = current, DisplayText = current });
        }

        if (_sitesGrid.Rows[rowIndex].Cells[columnName] is not DataGridViewComboBoxCell cell)
        {
            return;
        }

        // The cell being edited is skipped, so its list is not replaced under the editing control;
        // it keeps its old items until a later refresh.
        if (_sitesGrid.IsCurrentCellInEditMode && ReferenceEquals(_sitesGrid.CurrentCell, cell))
        {
            return;
        }

        // The flag is true only while the binding properties are assigned, and the finally block
        // resets it even if the assignment throws.
        _updatingGridLookups = true;

        try
        {
            cell.DisplayMember = "DisplayText";
            cell.ValueMember = "Value";
            cell.DataSource = items;
        }
        finally
        {
            _updatingGridLookups = false;
        }
    }

    /// <summary>
    /// Linear search by reference on DataBoundItem; returns -1 when the row is not bound to any
    /// grid row.
    /// </summary>
    private int FindSiteRowIndex(SiteRow row)
    {
        for (int i = 0; i < _sitesGrid.Rows.Count; i++)
        {
            if (ReferenceEquals(_sitesGrid.Rows[i].DataBoundItem, row))
            {
                return i;
            }
        }

        return -1;
    }

    private void InvalidateSiteRow(SiteRow row)
    {
        int rowIndex = FindSiteRowIndex(row);

        if (rowIndex >= 0 && rowIndex < _sitesGrid.Rows.Count)
        {
            _sitesGrid.InvalidateRow(rowIndex);
        }
    }

    private PbdbCountryOption? FindCountryOption(string code, string name)
    {
        // Matches on code or name, ignoring case; a blank code or name is skipped so it cannot
        // match an option whose own field is blank. The first match in option order wins.
        return _siteCountryOptions.FirstOrDefault(option =>
            (!string.IsNullOrWhiteSpace(code) &&
             string.Equals(option.Code, code, StringComparison.OrdinalIgnoreCase)) ||
            (!string.IsNullOrWhiteSpace(name) &&
             string.Equals(option.Name, name, StringComparison.OrdinalIgnoreCase)));
    }

    private static string FormatWithCount(string text, int count)
    {
        // Zero or negative counts leave the text bare. Example: ("North Ridge", 12500) gives
        // "North Ridge (12,500)" with the current culture's group separator.
        if (count <= 0)
        {
            return text;
        }

        return $"{text} ({count:N0})";
    }

    private void SetPleaseWaitStatus(string message)
    {
        // Status updates can arrive after the form starts closing, so a disposed form is left
        // untouched.
        if (IsDisposed || Disposing)
        {
            return;
        }

        string text = string.IsNullOrWhiteSpace(message) ? "Loading PBDB data..." : message.Trim();

        // The prefix is added only once. Example: "Loading states" becomes "Please wait — Loading
        // states", while "please wait..." is kept as it is.
        if (!text.StartsWith("Please wait", StringComparison.CurrentCultureIgnoreCase))
        {
            text = "Please wait — " + text;
        }

        _pbdbQueryStatus.Text = text;
    }

    private void SetLookupBusyState(bool busy, string message)
    {
        // The busy flag is set before the controls change, so UpdatePbdbQueryStatus stays silent
        // until it is cleared; callers must call it again after ending the busy state to restore
        // the normal text.
        _siteLookupBusy = busy;
        _sitesGrid.Enabled = !busy;
        _pbdbBuilderButton.Enabled = !busy;
        _renameSiteProfilesButton.Enabled = !busy && GetCurrentSiteRow() != null;
        // Clear is available only when idle and the current row has a PBDB query.
        _clearPbdbQueryButton.Enabled = !busy && GetCurrentSiteRow()?.PbdbProfileQuery != null;
        UseWaitCursor = busy;

        // The message is written only when entering the busy state; leaving it keeps the last text
        // until the status is rebuilt.
        if (busy && !string.IsNullOrWhiteSpace(message))
        {
            _pbdbQueryStatus.Text = message;
        }
    }

    /// <summary>
    /// Resetting all preview fields makes the status fall back to describing the query rather than
    /// showing stale counts or an old error.
    /// </summary>
    private static void ClearPbdbPreview(SiteRow row)
    {
        row.PbdbPreviewReady = false;
        row.PbdbGeologyCollections = 0;
        row.PbdbTaxonomyOccurrences = 0;
        row.PbdbTaxonomyTaxa = 0;
        row.PbdbPreviewError = string.Empty;
    }

    private void UpdatePbdbQueryStatus()
    {
        // The checks run in a fixed order, and the first one that applies wins: lookup status,
        // preview error, preview counts, missing query, then configured query.
        if (_pbdbQueryStatus.IsDisposed || _siteLookupBusy)
        {
            return;
        }

        var row = GetCurrentSiteRow();

        if (row == null)
        {
            _pbdbQueryStatus.Text = "Select a Site row. Country, Province/State and Formation are edited directly in the grid.";
            _clearPbdbQueryButton.Enabled = false;
            _renameSiteProfilesButton.Enabled = false;
            return;
        }

        // Renaming is allowed for any selected row, even without a PBDB query.
        _renameSiteProfilesButton.Enabled = true;

        if (!string.IsNullOrWhiteSpace(row.LookupStatus))
        {
            _pbdbQueryStatus.Text = row.SiteName + ": " + row.LookupStatus;
            _clearPbdbQueryButton.Enabled = row.PbdbProfileQuery != null;
            return;
        }

        if (!string.IsNullOrWhiteSpace(row.PbdbPreviewError))
        {
            _pbdbQueryStatus.Text = row.SiteName + ": PBDB check failed — " + row.PbdbPreviewError;
            _clearPbdbQueryButton.Enabled = row.PbdbProfileQuery != null;
            return;
        }

        if (row.PbdbPreviewReady)
        {
            _pbdbQueryStatus.Text =
                $"{row.SiteName}: PBDB ready — {row.PbdbGeologyCollections:N0} geology record(s), " +
                $"{row.PbdbTaxonomyOccurrences:N0} taxonomy record(s), {row.PbdbTaxonomyTaxa:N0} taxon row(s).";
            _clearPbdbQueryButton.Enabled = true;
            return;
        }

        if (row.PbdbProfileQuery == null)
        {
            // Guides the user one field at a time: with no country it asks for a country, then for
            // a province/state, and only then for a formation.
            _pbdbQueryStatus.Text = string.IsNullOrWhiteSpace(row.Country)
                ? row.SiteName + ": choose a Country in the grid."
                : string.IsNullOrWhiteSpace(row.ProvinceState)
                    ? row.SiteName + ": choose a Province/State in the grid."
                    : row.SiteName + ": choose a Formation in the grid, or use Refine with PBDB for an advanced search.";
            _clearPbdbQueryButton.Enabled = false;
            return;
        }

        // The grid's formation takes priority over the one stored in the query; with neither, the
        // query is treated as an advanced search.
        string formation = !string.IsNullOrWhiteSpace(row.FormationName)
            ? row.FormationName.Trim()
            : row.PbdbProfileQuery.Formation?.Trim() ?? string.Empty;

        _pbdbQueryStatus.Text = string.IsNullOrWhiteSpace(formation)
            ? row.SiteName + ": advanced PBDB search configured. Click Next to check record counts and go to Review and Create."
            : row.SiteName + ": '" + formation + "' is ready. Click Next to check record counts and go to Review and Create.";
        _clearPbdbQueryButton.Enabled = true;
    }

    private void RenameSiteProfiles()
    {
        // Pending grid edits are committed first, so the row holds the values shown on screen
        // before names are derived.
        CommitPendingEdits();

        var row = GetCurrentSiteRow();

        if (row == null)
        {
            return;
        }

        // Giving a non-customized row its deduplicated default names first makes the dialog open
        // on the name CreateCollection would use.
        if (!row.ProfileNamesCustomized)
        {
            EnsureUniqueProfileNames(row);
        }

        string currentBaseName = ExtractProfileBaseName(row);
        string? baseName = PromptProfileBaseName(row, currentBaseName);

        if (baseName == null)
        {
            return;
        }

        // Both names are built from the already normalized base, so the entered text is normalized
        // once for the base and again with the suffix.
        string geology = _profileService.NormalizeProfileName(baseName + " Geology", "Geology_Profile");
        string taxonomy = _profileService.NormalizeProfileName(baseName + " Taxonomy", "Taxonomy_Profile");

        // Saving a name another Site already uses would make two Sites share a profile, so the
        // rename is refused and the row keeps its old names.
        if (ProfileNamesTaken(row, geology, taxonomy))
        {
            MessageBox.Show(
                this,
                "Another Site already uses one of those profile names. Choose a different base name so each Site keeps its own Geology/Taxonomy pair.",
                "Rename profiles",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        row.GeologyProfile = geology;
        row.TaxonomyProfile = taxonomy;
        // Marking the row as customized stops EnsureUniqueProfileNames and BuildSetupPlan from
        // overwriting the chosen names later.
        row.ProfileNamesCustomized = true;
        _sitesGrid.Refresh();
        UpdatePbdbQueryStatus();
    }

    private string? PromptProfileBaseName(SiteRow row, string currentBaseName)
    {
        // A small modal form is built in code; disposing it through using also disposes the
        // controls added to it.
        using var dialog = new Form
        {
            Text = "Rename Geology & Taxonomy profiles",
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowIcon = false,
            ClientSize = new Size(560, 230),
            Font = Font
        };

        var intro = new Label
        {
            Left = 18,
            Top = 16,
            Width = 520,
            Height = 48,
            Text = "CalteMex normally names this pair from the Site's formation. Change the base name only if you want a clearer internal name for '" + row.SiteName + "'."
        };

        var nameLabel = new Label { Left = 18, Top = 78, Width = 110, Text = "Profile base name" };
        var nameBox = new TextBox { Left = 135, Top = 74, Width = 400, Text = currentBaseName };
        var preview = new Label { Left = 18, Top = 112, Width = 520, Height = 52 };
        var okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 350, Top = 182, Width = 86 };
        var cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 449, Top = 182, Width = 86 };

        // Shows the two resulting names as the user types, before normalization.
        void UpdatePreview()
        {
            string baseName = nameBox.Text.Trim();
            preview.Text =
                "Geology profile: " + baseName + " Geology\r\n" +
                "Taxonomy profile: " + baseName + " Taxonomy";
        }

        nameBox.TextChanged += (_, _) => UpdatePreview();
        UpdatePreview();

        dialog.Controls.AddRange(new Control[] { intro, nameLabel, nameBox, preview, okButton, cancelButton });
        dialog.AcceptButton = okButton;
        dialog.CancelButton = cancelButton;

        // Cancel, closing the dialog, or a blank entry all return null, and the caller then leaves
        // the row unchanged.
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return null;
        }

        string entered = nameBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(entered))
        {
            MessageBox.Show(
                this,
                "Enter a profile base name.",
                "Rename profiles",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return null;
        }

        return _profileService.NormalizeProfileName(entered, "Site_Profile");
    }

    /// <summary>
    /// Tries the default base first, then "&lt;base&gt; - &lt;site&gt;", then "&lt;base&gt; -
    /// &lt;site&gt; 3", "4" and so on until neither name clashes with another row. Example:
    /// formation Hell Creek, site North Ridge: "Hell Creek", then "Hell Creek - North Ridge", then
    /// "Hell Creek - North Ridge 3".
    /// </summary>
    private void EnsureUniqueProfileNames(SiteRow row)
    {
        if (row.ProfileNamesCustomized)
        {
            return;
        }

        string defaultBaseName = BuildDefaultProfileBaseName(row);
        string baseName = defaultBaseName;
        // The counter starts at 2 because the first retry adds only the site name, and numbering
        // begins with the retry after that.
        int attempt = 2;

        while (true)
        {
            string geology = _profileService.NormalizeProfileName(baseName + " Geology", "Geology_Profile");
            string taxonomy = _profileService.NormalizeProfileName(baseName + " Taxonomy", "Taxonomy_Profile");

            if (!ProfileNamesTaken(row, geology, taxonomy))
            {
                row.GeologyProfile = geology;
                row.TaxonomyProfile = taxonomy;
                return;
            }

            // A blank site name is replaced by "Site" so the suffix is never empty.
            string siteName = string.IsNullOrWhiteSpace(row.SiteName) ? "Site" : row.SiteName.Trim();

            baseName = attempt == 2
                ? defaultBaseName + " - " + siteName
                : defaultBaseName + " - " + siteName + " " + attempt.ToString();

            attempt++;
        }
    }

    private string BuildDefaultProfileBaseName(SiteRow row)
    {
        // The formation from the grid comes first, then the one in the PBDB query.
        string formation = row.FormationName?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(formation))
        {
            formation = row.PbdbProfileQuery?.Formation?.Trim() ?? string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(formation))
        {
            return _profileService.NormalizeProfileName(formation, "Formation");
        }

        // For the state, the order is reversed: the query's state/province is tried before the
        // grid's Province/State.
        string state = row.PbdbProfileQuery?.StateProvince?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(state))
        {
            state = row.ProvinceState?.Trim() ?? string.Empty;
        }

        string siteName = string.IsNullOrWhiteSpace(row.SiteName) ? "Site" : row.SiteName.Trim();

        if (!string.IsNullOrWhiteSpace(state))
        {
            // A state-based name includes the site name, since several Sites can share one state.
            // Example: "Alberta - North Ridge".
            return _profileService.NormalizeProfileName(state + " - " + siteName, "Site_Profile");
        }

        return _profileService.NormalizeProfileName(siteName, "Site_Profile");
    }

    /// <summary>
    /// Reverses the "&lt;base&gt; Geology" / "&lt;base&gt; Taxonomy" pattern so the dialog shows
    /// only the base. It uses the geology name first, then the taxonomy name, then the formation,
    /// then the site name.
    /// </summary>
    private static string ExtractProfileBaseName(SiteRow row)
    {
        string geology = row.GeologyProfile?.Trim() ?? string.Empty;

        if (geology.EndsWith(" Geology", StringComparison.CurrentCultureIgnoreCase))
        {
            // The suffix match ignores case, but the base keeps the text exactly as stored.
            return geology.Substring(0, geology.Length - " Geology".Length);
        }

        string taxonomy = row.TaxonomyProfile?.Trim() ?? string.Empty;

        if (taxonomy.EndsWith(" Taxonomy", StringComparison.CurrentCultureIgnoreCase))
        {
            return taxonomy.Substring(0, taxonomy.Length - " Taxonomy".Length);
        }

        if (!string.IsNullOrWhiteSpace(row.FormationName))
        {
            return row.FormationName;
        }

        return row.SiteName;
    }

    /// <summary>
    /// The row itself is excluded, so reusing its own current names is not a clash. Geology names
    /// are compared only with geology names, and taxonomy names only with taxonomy names, ignoring
    /// case.
    /// </summary>
    private bool ProfileNamesTaken(SiteRow row, string geology, string taxonomy)
    {
        return _siteRows.Any(other =>
            !ReferenceEquals(other, row) &&
            (string.Equals(other.GeologyProfile, geology, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(other.TaxonomyProfile, taxonomy, StringComparison.OrdinalIgnoreCase)));
    }

    private void SuggestDefaultProfileNames()
    {
        // Runs once per wizard, so later changes to the code or name do not rename the defaults.
        if (_profileDefaultsSuggested)
        {
            return;
        }

        // The collection code is preferred over the name; if both are blank, the base is
        // "Collection".
        string baseName = !string.IsNullOrWhiteSpace(_collectionCode.Text)
            ? _collectionCode.Text.Trim()
            : _collectionName.Text.Trim();

        if (string.IsNullOrWhiteSpace(baseName))
        {
            baseName = "Collection";
        }

        // Only empty boxes are filled, so anything the user typed is kept.
        if (string.IsNullOrWhiteSpace(_defaultDropdownProfile.Text))
        {
            _defaultDropdownProfile.Text = _profileService.NormalizeProfileName(baseName + " Dropdown", "Dropdown_Profile");
        }

        if (string.IsNullOrWhiteSpace(_defaultGeologyProfile.Text))
        {
            _defaultGeologyProfile.Text = _profileService.NormalizeProfileName(baseName + " Geology", "Geology_Profile");
        }

        if (string.IsNullOrWhiteSpace(_defaultTaxonomyProfile.Text))
        {
            _defaultTaxonomyProfile.Text = _profileService.NormalizeProfileName(baseName + " Taxonomy", "Taxonomy_Profile");
        }

        _profileDefaultsSuggested = true;
    }

    private void SuggestProfileNamesFromFolders()
    {
        if (string.IsNullOrWhiteSpace(_dataFolder.Text))
        {
            return;
        }

        // Any failure while reading the folders is ignored, leaving the combos with whatever items
        // were already filled before the failure.
        try
        {
            var paths = new CollectionPaths(_dataFolder.Text.Trim());
            FillComboItems(_defaultDropdownProfile, ListProfileNames(paths.DropdownFolder));
            FillComboItems(_defaultGeologyProfile, ListProfileNames(paths.GeologyFolder));
            FillComboItems(_defaultTaxonomyProfile, ListProfileNames(paths.TaxonomyFolder));
        }
        catch
        {
        }
    }

    private void UpdateReviewSummary()
    {
        // The large-download notice is hidden first and shown again only if this pass finds a
        // large site.
        _reviewNotice.Visible = false;
        _reviewNotice.Text = string.Empty;

        // If validation fails, no plan is built and Finish stays disabled.
        if (!ValidateCollectionInfo(false) || !ValidateSites(false))
        {
            _reviewText.Text = "Return to the previous pages and correct the required collection/site information.";
            _reviewStatus.Text = "The wizard is not ready to create the collection.";
            _reviewStatus.ForeColor = Color.Firebrick;
            _finishButton.Enabled = false;
            return;
        }

        var plan = BuildSetupPlan();
        var options = CreateExecutionOptions();
        var preflight = _executionService.Preflight(plan, options, _registeredCollections);

        var summary = new StringBuilder();
        var collection = plan.Collection;

        summary.AppendLine($"Ready to create: {collection.DisplayName}");
        // The underline is sized to the heading: 17 is the length of "Ready to create: ", with a
        // minimum of 24. Example: "Big Bend" (8 characters) gives 25 '=' characters.
        summary.AppendLine(new string('=', Math.Max(24, collection.DisplayName.Length + 17)));
        summary.AppendLine();
        summary.AppendLine("CalteMex will:");
        summary.AppendLine("  • Create the collection folders and Site records.");
        summary.AppendLine("  • Create the standard CalteMex paleontology Dropdown lists for the collection.");
        summary.AppendLine("  • Create a separate Geology profile and Taxonomy profile for each Site.");
        summary.AppendLine("  • Download the PBDB records shown below and use them to populate those Site profiles.");

        if (MakeCollectionActive)
        {
            summary.AppendLine("  • Make the new collection active when creation is complete.");
        }

        summary.AppendLine();
        summary.AppendLine($"Collection folder: {collection.DataFolder}");
        summary.AppendLine();
        summary.AppendLine($"SITE SUMMARY ({plan.Sites.Count:N0})");
        summary.AppendLine();

        int geologyTotal = 0;
        int occurrenceTotal = 0;
        int taxaTotal = 0;
        var largeSites = new List<SiteRow>();

        foreach (var siteDefinition in plan.Sites)
        {
            var setupService = new CollectionSetupService();
            var site = setupService.ResolveSiteDefinition(plan, siteDefinition);
            // Plan sites are matched back to rows by trimmed site name, ignoring case; with
            // duplicate names, the first row supplies the counts.
            var row = _siteRows.FirstOrDefault(candidate =>
                string.Equals(candidate.SiteName?.Trim(), site.SiteName, StringComparison.OrdinalIgnoreCase));

            string heading = string.IsNullOrWhiteSpace(site.FormationName)
                ? site.SiteName
                : site.SiteName + " — " + site.FormationName;

            summary.AppendLine(heading);

            string location = FormatLocationSummary(site.Location);

            if (!string.IsNullOrWhiteSpace(location))
            {
                summary.AppendLine($"  Location: {location}");
            }

            // Only rows with a finished preview add to the totals and can trigger the
            // large-download notice; the others are listed as having no counts.
            if (row?.PbdbPreviewReady == true)
            {
                int expected = row.ExpectedPbdbRecordCount;
                geologyTotal += row.PbdbGeologyCollections;
                occurrenceTotal += row.PbdbTaxonomyOccurrences;
                taxaTotal += row.PbdbTaxonomyTaxa;

                summary.AppendLine($"  Geology:  {row.PbdbGeologyCollections:N0} PBDB collection record(s)");
                summary.AppendLine($"  Taxonomy: {row.PbdbTaxonomyOccurrences:N0} PBDB occurrence record(s) ({row.PbdbTaxonomyTaxa:N0} taxon row(s))");
                summary.AppendLine($"  Total expected PBDB records: {expected:N0}");

                if (expected > LargePbdbRecordWarningThreshold)
                {
                    largeSites.Add(row);
                }
            }
            else
            {
                summary.AppendLine("  PBDB record counts are not available yet.");
            }

            summary.AppendLine();
        }

        if (plan.Sites.Count > 0)
        {
            summary.AppendLine("COLLECTION PBDB TOTALS");
            summary.AppendLine($"  Geology collection records: {geologyTotal:N0}");
            summary.AppendLine($"  Taxonomy occurrence records: {occurrenceTotal:N0}");
            summary.AppendLine($"  Taxon rows: {taxaTotal:N0}");
            // The combined figure adds geology and occurrence records only; taxon rows are counted
            // separately and not included.
            summary.AppendLine($"  Combined expected PBDB records: {geologyTotal + occurrenceTotal:N0}");
        }

        // Blank warnings are dropped, so the NOTES heading appears only when at least one warning
        // has text.
        var notes = preflight.Warnings
            .Where(warning => !string.IsNullOrWhiteSpace(warning))
            .ToList();

        if (notes.Count > 0)
        {
            summary.AppendLine();
            summary.AppendLine("NOTES");

            foreach (var note in notes)
            {
                summary.AppendLine("  • " + note);
            }
        }

        if (preflight.Errors.Count > 0)
        {
            summary.AppendLine();
            summary.AppendLine("PROBLEMS TO CORRECT");

            foreach (var error in preflight.Errors)
            {
                summary.AppendLine("  • " + error);
            }
        }

        _reviewText.Text = summary.ToString();
        // Resetting the selection keeps the text box showing the start of the summary.
        _reviewText.SelectionStart = 0;
        _reviewText.SelectionLength = 0;

        if (largeSites.Count > 0)
        {
            // Lists each large site with its expected count, e.g. "North Ridge (12,500), Big Bend
            // (9,800)".
            string siteList = string.Join(
                ", ",
                largeSites.Select(site => FormatWithCount(site.SiteName, site.ExpectedPbdbRecordCount)));

            _reviewNotice.Text =
                $"Large PBDB download notice: {siteList}. A Site with more than {LargePbdbRecordWarningThreshold:N0} expected records can take some time to download and process. " +
                "You may prefer to click Back and use Refine with PBDB to narrow the location, geological interval, formation or taxon selection before creating the collection.";
            _reviewNotice.Visible = true;
        }

        // Finish is enabled only when preflight reports the plan as valid; warnings alone do not
        // block it.
        if (preflight.IsValid)
        {
            _reviewStatus.Text = "Ready. Choose Create Collection when this summary looks correct.";
            _reviewStatus.ForeColor = SystemColors.ControlText;
            _finishButton.Enabled = true;
            return;
        }

        _reviewStatus.Text = "The collection cannot be created until the problems shown above are corrected.";
        _reviewStatus.ForeColor = Color.Firebrick;
        _finishButton.Enabled = false;
    }

    private CollectionSetupPlan BuildSetupPlan()
    {
        // Non-customized rows get deduplicated names first, because the plan copies each row's
        // profile names as they are.
        foreach (var row in _siteRows)
        {
            if (!row.ProfileNamesCustomized)
            {
                EnsureUniqueProfileNames(row);
            }
        }

        // The collection-level geology and taxonomy defaults are left empty, because each Site
        // carries its own pair; only the Dropdown profile is shared.
        var plan = new CollectionSetupPlan
        {
            Collection = BuildCollectionDefinition(),
            Defaults = new CollectionSetupDefaults
            {
                DropdownProfile = _profileService.NormalizeProfileName(DefaultDropdownProfileName, "Dropdown_Profile"),
                GeologyProfile = string.Empty,
                TaxonomyProfile = string.Empty
            }
        };

        foreach (var row in _siteRows)
        {
            // Latitude and longitude grid text is turned into nullable numbers, so a blank cell
            // can stay unset instead of becoming zero.
            double? latitude = ParseNullableDouble(row.Latitude);
            double? longitude = ParseNullableDouble(row.Longitude);

            // Text fields are trimmed and nulls become empty strings, so the plan holds no null
            // strings for names or location parts.
            plan.Sites.Add(new SiteSetupDefinition
            {
                SiteName = row.SiteName?.Trim() ?? string.Empty,
                FormationName = row.FormationName?.Trim() ?? string.Empty,
                DropdownProfile = string.Empty,
                GeologyProfile = NormalizeProfileValue(row.GeologyProfile, "Geology_Profile"),
                TaxonomyProfile = NormalizeProfileValue(row.TaxonomyProfile, "Taxonomy_Profile"),
                Location = new SiteLocationSetup
                {
                    Country = row.Country?.Trim() ?? string.Empty,
                    ProvinceState = row.ProvinceState?.Trim() ?? string.Empty,
                    Region = row.Region?.Trim() ?? string.Empty,
                    Locality = row.Locality?.Trim() ?? string.Empty,
                    Latitude = latitude,
                    Longitude = longitude
                },
                PbdbProfileQuery = row.PbdbProfileQuery?.Clone(),
                PbdbGeneration = row.PbdbGeneration.Clone()
            });
        }

        return plan;
    }
}
