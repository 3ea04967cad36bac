/*
 * Lets the user look up a taxon name in WoRMS, pick one result, load its full classification as an
 * import plan and write that lineage into one taxonomy profile. Search results and the lineage
 * preview are bound to two grids, and the preview is discarded whenever the selected result
 * changes or a new search runs. Only one web request runs at a time: each new search or preview
 * cancels the previous token source before creating its own. Adding goes through a confirmation
 * and, when impact tracking is licensed and the profile file exists, a trial apply on a temporary
 * copy before the real profile is written.
 */
using System.Drawing;
using System.Globalization;
using CalteMex.Licensing;
using FreePreview;

namespace TaxonomyImpact;

/// <summary>
/// WoRMS import utility: search WoRMS by scientific name, preview its accepted
/// taxon and full basic lineage, then add only that lineage to an existing
/// taxonomy profile.
/// </summary>
internal sealed class LineageImportForm : Form
{
    /// <summary>
    /// Normalized in the constructor; both the preview and the final apply target this path.
    /// </summary>
    private readonly string _profilePath;
    private readonly string _profileName;
    private readonly WormsClient _client = new();
    private readonly LineageImportService _importService = new();
    /// <summary>
    /// Token source for the one search or lineage request in flight, replaced by each new request
    /// and cancelled on close or dispose.
    /// </summary>
    private CancellationTokenSource? _requestCancellation;
    /// <summary>
    /// While true, UpdateButtons disables every input so a second request or an add cannot start
    /// mid-operation.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// When true, the user can search and preview, but adding is blocked both by the disabled
    /// button and by an early return in AddLineage.
    /// </summary>
    private readonly bool _readOnlyPreview;
    /// <summary>
    /// Set only after the lineage has been applied to the real profile, just before the form closes
    /// with DialogResult.OK, so callers can read it once the dialog returns OK.
    /// </summary>
    public ImportResult? ImportResult { get; private set; }

    /// <summary>
    /// Plan from the last successful lineage preview; it is the only input AddLineage applies, and
    /// it is cleared whenever the result selection changes so a plan for one taxon is never added
    /// under another row.
    /// </summary>
    private ImportPlan? _preview;

    private readonly TextBox _searchText = new()
    {
        Width = 320,
        PlaceholderText = "e.g. Sowerbyella or Nautilus pompilius"
    };

    private readonly Button _searchButton = new()
    {
        Text = "Search WoRMS",
        AutoSize = true
    };

    private readonly DataGridView _resultsGrid = new()
    {
        Dock = DockStyle.Fill,
        AutoGenerateColumns = false,
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        ReadOnly = true,
        RowHeadersVisible = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        MultiSelect = false,
        BackgroundColor = SystemColors.Window
    };

    private readonly Button _previewButton = new()
    {
        Text = "Preview full lineage",
        AutoSize = true,
        Enabled = false
    };

    private readonly DataGridView _lineageGrid = new()
    {
        Dock = DockStyle.Fill,
        AutoGenerateColumns = false,
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        ReadOnly = true,
        RowHeadersVisible = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        MultiSelect = false,
        BackgroundColor = SystemColors.Window
    };

    private readonly Button _addLineageButton = new()
    {
        Text = "Add selected lineage",
        AutoSize = true,
        Enabled = false
    };

    private readonly Button _closeButton = new()
    {
        Text = "Close",
        AutoSize = true
    };

    private readonly ProgressBar _progress = new()
    {
        Style = ProgressBarStyle.Marquee,
        Width = 170,
        Visible = false
    };

    private readonly Label _status = new()
    {
        Dock = DockStyle.Fill,
        AutoEllipsis = true,
        TextAlign = ContentAlignment.MiddleLeft,
        Text = "Enter a scientific name and search WoRMS."
    };

    private readonly Label _lineageSummary = new()
    {
        AutoSize = true,
        Padding = new Padding(8, 5, 4, 4),
        Text = "No lineage preview loaded."
    };

    public LineageImportForm(string profilePath, string profileName,
        bool readOnlyPreview = false)
    {
        // Normalized before the name fallback below, so a blank display name is taken from the
        // normalized path, e.g. a path ending in "marine.json" shows as "marine".
        _profilePath = LineageImportService.NormalizeProfilePath(profilePath);
        _readOnlyPreview = readOnlyPreview;
        _profileName = string.IsNullOrWhiteSpace(profileName)
            ? Path.GetFileNameWithoutExtension(_profilePath)
            : profileName;

        Text = _readOnlyPreview
            ? "WoRMS Taxonomy — PRO PREVIEW"
            : "WoRMS Taxonomy — Search / Preview / Add Lineage";
        StartPosition = FormStartPosition.CenterParent;
        Width = 1240;
        Height = 820;
        MinimumSize = new Size(960, 650);
        ShowIcon = false;
        MinimizeBox = false;

        // Columns are added after the grids are placed, and UpdateButtons runs last so the initial
        // enabled states reflect _readOnlyPreview and the empty preview.
        BuildLayout();
        ConfigureResultsColumns();
        ConfigureLineageColumns();
        HookEvents();
        UpdateButtons();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Cancelling here stops a pending request from continuing after the form and its
            // client are gone.
            _requestCancellation?.Cancel();
            _requestCancellation?.Dispose();
            _client.Dispose();
        }

        base.Dispose(disposing);
    }

    private void BuildLayout()
    {
        var header = new Label
        {
            Text = "Target taxonomy profile: " + _profileName,
            Dock = DockStyle.Top,
            AutoSize = true,
            Font = new Font(Font, FontStyle.Bold),
            Padding = new Padding(10, 9, 10, 3)
        };

        var description = new Label
        {
            Text = "WoRMS is queried only on demand; CalteMex does not download the WoRMS database. Search for one taxon, preview its complete WoRMS classification (including intermediate ranks), then add only that lineage to the current taxonomy profile.",
            Dock = DockStyle.Top,
            AutoSize = true,
            MaximumSize = new Size(1200, 0),
            Padding = new Padding(10, 2, 10, 8)
        };

        // Holds the search box and both search and preview buttons; it wraps when the window is
        // narrow.
        var searchPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Padding = new Padding(8, 6, 8, 6)
        };
        searchPanel.Controls.Add(new Label
        {
            Text = "Scientific name:",
            AutoSize = true,
            Padding = new Padding(0, 6, 3, 0)
        });
        searchPanel.Controls.Add(_searchText);
        searchPanel.Controls.Add(_searchButton);
        searchPanel.Controls.Add(_previewButton);

        var searchGroup = new GroupBox
        {
            Text = "1. Search WoRMS — select the correct taxon",
            Dock = DockStyle.Fill,
            Padding = new Padding(8)
        };
        searchGroup.Controls.Add(_resultsGrid);
        // WinForms docks the last-added control first, so adding the panel after the grid docks
        // the panel at the top and the grid fills the rest of the group.
        searchGroup.Controls.Add(searchPanel);

        var lineagePanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true
        };
        lineagePanel.Controls.Add(_lineageSummary);

        var lineageGroup = new GroupBox
        {
            Text = "2. Preview full lineage — core and intermediate ranks",
            Dock = DockStyle.Fill,
            Padding = new Padding(8)
        };
        lineageGroup.Controls.Add(_lineageGrid);
        lineageGroup.Controls.Add(lineagePanel);

        // Single-column table splitting the height between search results (48%) and lineage
        // preview (52%).
        var splitContent = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Padding = new Padding(8, 0, 8, 0)
        };
        splitContent.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        splitContent.RowStyles.Add(new RowStyle(SizeType.Percent, 48f));
        splitContent.RowStyles.Add(new RowStyle(SizeType.Percent, 52f));
        splitContent.Controls.Add(searchGroup, 0, 0);
        splitContent.Controls.Add(lineageGroup, 0, 1);

        var buttonPanel = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false
        };
        buttonPanel.Controls.Add(_addLineageButton);
        buttonPanel.Controls.Add(_closeButton);

        // The 100% first column takes leftover width for the status text, while the progress bar
        // and buttons keep their natural sizes on the right.
        var footer = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 58,
            ColumnCount = 3,
            Padding = new Padding(10, 8, 10, 8)
        };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        footer.Controls.Add(_status, 0, 0);
        footer.Controls.Add(_progress, 1, 0);
        footer.Controls.Add(buttonPanel, 2, 0);

        // Docking is processed from the last-added control inward: the footer claims the bottom,
        // then the header and description stack at the top, and splitContent fills what remains.
        Controls.Add(splitContent);
        Controls.Add(description);
        Controls.Add(header);
        Controls.Add(footer);

        // Enter triggers search and Escape triggers Close unless a focused control handles the key
        // first.
        AcceptButton = _searchButton;
        CancelButton = _closeButton;
    }

    private void ConfigureResultsColumns()
    {
        // Each DataPropertyName must match a property of the bound AphiaRecord items;
        // AutoGenerateColumns is off, so only these columns appear.
        _resultsGrid.Columns.Add(CreateTextColumn("ScientificName", "Scientific name", 230));
        _resultsGrid.Columns.Add(CreateTextColumn("Authority", "Authority", 210));
        _resultsGrid.Columns.Add(CreateTextColumn("Rank", "Rank", 110));
        _resultsGrid.Columns.Add(CreateTextColumn("Status", "Status", 105));
        _resultsGrid.Columns.Add(CreateTextColumn("AcceptedDisplay", "Accepted name (if different)", 260));
        _resultsGrid.Columns.Add(CreateTextColumn("AphiaId", "AphiaID", 90));
        _resultsGrid.Columns.Add(CreateTextColumn("ExtinctDisplay", "Extinct", 70));
    }

    private void ConfigureLineageColumns()
    {
        // Property names here bind to the rows of ImportPlan.Rows; the last column fills the
        // remaining width.
        _lineageGrid.Columns.Add(CreateTextColumn("Position", "#", 42));
        _lineageGrid.Columns.Add(CreateTextColumn("Rank", "Rank", 130));
        _lineageGrid.Columns.Add(CreateTextColumn("ScientificName", "Scientific name", 280));
        _lineageGrid.Columns.Add(CreateTextColumn("AphiaId", "AphiaID", 90));
        _lineageGrid.Columns.Add(CreateTextColumn("TypeDisplay", "CalteMex rank type", 135));
        _lineageGrid.Columns.Add(CreateTextColumn(
            "ProposedAction",
            "Action",
            260,
            DataGridViewAutoSizeColumnMode.Fill));
    }

    private static DataGridViewTextBoxColumn CreateTextColumn(
        string dataPropertyName,
        string headerText,
        int width,
        DataGridViewAutoSizeColumnMode autoSizeMode = DataGridViewAutoSizeColumnMode.None)
    {
        // Name equals DataPropertyName so a column can be found by the property it shows, and
        // automatic sorting lets the user sort by any column.
        return new DataGridViewTextBoxColumn
        {
            DataPropertyName = dataPropertyName,
            Name = dataPropertyName,
            HeaderText = headerText,
            Width = width,
            AutoSizeMode = autoSizeMode,
            SortMode = DataGridViewColumnSortMode.Automatic
        };
    }

    private void HookEvents()
    {
        _searchButton.Click += async (_, _) => await SearchAsync();
        _previewButton.Click += async (_, _) => await PreviewLineageAsync();
        _addLineageButton.Click += (_, _) => AddLineage();
        _closeButton.Click += (_, _) => Close();

        // Enter in the search box starts a search directly; SuppressKeyPress stops the key from
        // being processed further as a key press.
        _searchText.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            await SearchAsync();
        };

        // Any change of the selected result invalidates the previous plan, so the lineage grid,
        // summary and add button are reset before another preview can be loaded.
        _resultsGrid.SelectionChanged += (_, _) =>
        {
            _preview = null;
            _lineageGrid.DataSource = null;
            _lineageSummary.Text = "No lineage preview loaded.";
            UpdateButtons();
        };

        _resultsGrid.CellDoubleClick += async (_, e) =>
        {
            // RowIndex is -1 for the header row, so double-clicking a header sorts rather than
            // previews.
            if (e.RowIndex >= 0) await PreviewLineageAsync();
        };

        FormClosing += (_, _) => _requestCancellation?.Cancel();
    }

    private async Task SearchAsync()
    {
        // The text is trimmed before the empty check, so a name made only of spaces is rejected
        // with a message and no request is sent.
        var term = _searchText.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(term))
        {
            MessageBox.Show(
                this,
                "Enter a scientific name to search WoRMS.",
                "WoRMS search",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            _searchText.Focus();
            return;
        }

        // Cancels any earlier search or preview before the new token is created, so a slower older
        // response cannot overwrite this one.
        CancelActiveRequest();
        _requestCancellation = new CancellationTokenSource();
        SetBusy(true, $"Searching WoRMS for '{term}'...");

        try
        {
            IReadOnlyList<AphiaRecord> results = await _client.SearchByNameAsync(
                term,
                _requestCancellation.Token);

            // Binds a list copy of the results; resetting the preview afterwards means no stale
            // lineage stays on screen for the new result set.
            _resultsGrid.DataSource = results.ToList();
            _preview = null;
            _lineageGrid.DataSource = null;
            _lineageSummary.Text = "No lineage preview loaded.";

            if (results.Count == 0)
            {
                SetStatus($"No WoRMS records found for '{term}'.");
            }
            else
            {
                if (_resultsGrid.Rows.Count > 0)
                {
                    // Selecting and focusing the first row makes Preview usable right away without
                    // a click.
                    _resultsGrid.ClearSelection();
                    _resultsGrid.Rows[0].Selected = true;
                    _resultsGrid.CurrentCell = _resultsGrid.Rows[0].Cells[0];
                }

                SetStatus($"Found {results.Count} WoRMS record(s). Select the correct taxon, then preview its lineage.");
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled search leaves the new, possibly partial grid state as set above and only
            // updates the status line.
            SetStatus("WoRMS search cancelled.");
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                "The WoRMS search could not be completed.\n\n" + ex.Message,
                "WoRMS search",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            SetStatus("WoRMS search failed.");
        }
        finally
        {
            // Runs on success, failure and cancellation, so the form is always re-enabled.
            SetBusy(false);
        }
    }

    private async Task PreviewLineageAsync()
    {
        AphiaRecord? selected = SelectedResult();
        // Nothing happens when no result row is selected or bound.
        if (selected is null) return;

        long aphiaId = selected.AphiaId;
        string scientificName = selected.ScientificName;
        string? authority = selected.Authority;
        bool usingAcceptedTaxon = false;

        // Only an unaccepted record that also carries an accepted AphiaID offers the switch; an
        // unaccepted record without one is previewed as it stands.
        if (selected.IsUnaccepted && selected.ValidAphiaId.HasValue)
        {
            // The label falls back to the ID when the accepted name is blank, e.g. a ValidAphiaId
            // of 123 and no ValidName shows "AphiaID 123".
            string acceptedLabel = !string.IsNullOrWhiteSpace(selected.ValidName)
                ? selected.ValidName!
                : "AphiaID " + selected.ValidAphiaId.Value;

            DialogResult choice = MessageBox.Show(
                this,
                $"WoRMS marks '{selected.ScientificName}' as {selected.Status}.\n\n" +
                $"Accepted name: {acceptedLabel}\n\n" +
                "Preview the accepted taxon's lineage?\n\n" +
                "Yes = accepted taxon   No = selected name   Cancel = stop",
                "WoRMS accepted name",
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Question);

            // Cancel aborts before any request; No keeps the selected record's own ID, name and
            // authority set above.
            if (choice == DialogResult.Cancel) return;
            if (choice == DialogResult.Yes)
            {
                aphiaId = selected.ValidAphiaId.Value;
                scientificName = selected.ValidName ?? selected.ScientificName;
                authority = selected.ValidAuthority;
                usingAcceptedTaxon = true;
            }
        }

        CancelActiveRequest();
        _requestCancellation = new CancellationTokenSource();
        SetBusy(true, $"Loading the complete WoRMS lineage for {scientificName}...");

        try
        {
            (IReadOnlyList<ClassificationNode> lineage, string classificationUrl)
                = await _client.GetClassificationAsync(aphiaId, _requestCancellation.Token);

            // The plan receives both the original search record and the effective ID, name and
            // authority, which differ from the record's own values only when the accepted taxon
            // was chosen.
            _preview = _importService.Preview(
                _profilePath,
                selected,
                lineage,
                classificationUrl,
                aphiaId,
                scientificName,
                authority,
                usingAcceptedTaxon);

            _lineageGrid.DataSource = _preview.Rows.ToList();
            // For example, 12 ranks with 3 intermediate, 5 new and 7 existing reads "12 lineage
            // rank(s): 3 intermediate; 5 new, 7 already represented in this profile."
            _lineageSummary.Text =
                $"{_preview.Rows.Count} lineage rank(s): {_preview.IntermediateRankCount} intermediate; " +
                $"{_preview.NewCount} new, {_preview.ExistingCount} already represented in this profile.";
            SetStatus(usingAcceptedTaxon
                ? $"Previewing accepted WoRMS taxon '{scientificName}'. Review the lineage, then add it if correct."
                : $"Full WoRMS lineage loaded for '{scientificName}'. Review it, then add it if correct.");
        }
        catch (OperationCanceledException)
        {
            SetStatus("WoRMS lineage request cancelled.");
        }
        catch (Exception ex)
        {
            // On failure the plan is dropped so the add button cannot apply a lineage the user has
            // not seen.
            _preview = null;
            _lineageGrid.DataSource = null;
            _lineageSummary.Text = "No lineage preview loaded.";
            MessageBox.Show(
                this,
                "The WoRMS lineage could not be loaded.\n\n" + ex.Message,
                "WoRMS lineage",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            SetStatus("WoRMS lineage request failed.");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void AddLineage()
    {
        if (_readOnlyPreview)
        {
            MessageBox.Show(
                this,
                "This is a read-only WoRMS Pro Preview. You can search and inspect the complete lineage, but adding it to the taxonomy profile requires CalteMex Pro.",
                "WoRMS — Pro Preview",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        // Adding needs a loaded plan; the button is disabled without one, so this guards calls
        // that bypass it.
        if (_preview is null) return;

        string taxonName = _preview.EffectiveScientificName;
        int newCount = _preview.NewCount;
        int intermediateCount = _preview.IntermediateRankCount;

        // The user must confirm with the rank and new-entry counts before anything is written.
        DialogResult confirmation = MessageBox.Show(
            this,
            $"Add the WoRMS lineage for '{taxonName}' to taxonomy profile '{_profileName}'?\n\n" +
            $"Lineage ranks: {_preview.Rows.Count}\n" +
            $"New taxonomy entries: {newCount}\n" +
            $"Intermediate ranks in lineage: {intermediateCount}\n\n" +
            "Existing matching taxa are reused rather than duplicated.",
            "Add WoRMS lineage",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);

        if (confirmation != DialogResult.Yes) return;

        SetBusy(true, "Adding the WoRMS lineage for " + taxonName + "...");
        // Declared outside the try so the finally block can remove the temporary copy on every
        // exit path, including the early return after a declined impact preview.
        string? workingProfilePath = null;
        ImpactAnalysis? impactPreview = null;
        try
        {
            // Taxonomy import may add or change parents that affect specimen finalised names.
            // Preview and apply specimen changes as a separate taxonomy impact step.
            if (CalteMex.Licensing.FeatureManager.IsAvailable(CalteMex.Licensing.CalteMexFeature.TaxonomyImpactTracking) &&
                File.Exists(_profilePath))
            {
                // The trial apply writes only to this temporary copy of the profile, leaving the
                // real file untouched until the user approves.
                workingProfilePath = TaxonomyImpactAnalyzer.CreateTempCopy(_profilePath);
                // Same plan pointed at the copy; the original _preview still targets the real
                // profile for the final apply.
                var workingPreview = PreviewForProfile(_preview, workingProfilePath);

                // Apply the lineage to a working copy of the profile first, then
                // preview specimens that would be affected. Nothing is committed until
                // Apply is clicked.
                _importService.Apply(workingPreview);

                // Compares the original profile with the changed copy to find affected specimens,
                // and records WoRMS as source with the classification request URL and AphiaID as
                // references.
                impactPreview = TaxonomyImpactAnalyzer.BuildImpactPreview(
                    _profilePath,
                    workingProfilePath,
                    new ImpactOptions
                    {
                        Source = "WoRMS",
                        Reason = "Taxonomic classification updated from WoRMS lineage import for '" + taxonName + "'.",
                        Reference = _preview.ClassificationRequestUrl,
                        ExternalId = _preview.EffectiveAphiaId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ExternalUrl = _preview.SearchResult.WoRmsUrl ??
                                      "https://www.marinespecies.org/aphia.php?p=taxdetails&id=" +
                                      _preview.EffectiveAphiaId.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    });

                // The review dialog appears only when at least one specimen is affected or a
                // warning exists; otherwise the import goes ahead without it.
                if (impactPreview.AffectedCount > 0 || impactPreview.Warnings.Count > 0)
                {
                    SetBusy(false, "WoRMS taxonomy impact preview ready.");
                    using var previewForm = new ImpactPreviewForm(impactPreview);
                    // Closing the dialog without OK, or without approving, returns before the real
                    // profile is modified; the finally block still cleans up and re-enables the
                    // form.
                    if (previewForm.ShowDialog(this) != DialogResult.OK || !previewForm.ApplyApproved)
                    {
                        SetStatus("WoRMS lineage changes were cancelled before the taxonomy profile was modified.");
                        return;
                    }
                    SetBusy(true, "Adding WoRMS lineage and updating selected specimens for " + taxonName + "...");
                }
            }

            // Applies the plan to the real profile; this runs both after an approved impact review
            // and directly when impact tracking is unavailable or the profile file does not exist.
            ImportResult = _importService.Apply(_preview);

            // Specimen updates run only for impact items the user left selected, and only after
            // the taxonomy itself was written.
            if (impactPreview is not null && impactPreview.Items.Any(i => i.Selected))
            {
                var applyResult = TaxonomyImpactAnalyzer.ApplyPreview(impactPreview);
                if (applyResult.Errors.Count > 0)
                {
                    // At most the first 12 error messages are listed, with updated and skipped
                    // counts formatted with thousands separators.
                    MessageBox.Show(
                        this,
                        $"The WoRMS lineage was added and {applyResult.Updated:N0} affected specimen(s) were updated. {applyResult.Skipped:N0} specimen(s) were skipped.\r\n\r\n" +
                        string.Join("\r\n", applyResult.Errors.Take(12)),
                        "WoRMS specimen updates completed with warnings",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }

            MessageBox.Show(
                this,
                "The WoRMS lineage was added successfully.\n\n" + ImportResult.Summary,
                "WoRMS lineage added",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);

            // Setting OK before Close is how the caller knows ImportResult is populated.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            // Any exception from the copy, impact analysis or apply steps lands here and the form
            // stays open so the user can retry.
            MessageBox.Show(
                this,
                "The WoRMS lineage was not saved.\n\n" + ex.Message,
                "WoRMS import",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            SetStatus("WoRMS lineage was not saved.");
        }
        finally
        {
            // Runs after success, failure and cancellation alike; workingProfilePath is still null
            // when no copy was made.
            TaxonomyImpactAnalyzer.DeleteTempCopy(workingProfilePath);
            SetBusy(false);
        }
    }

    /// <summary>
    /// Builds a plan identical in the listed values to the given one except for ProfilePath, so
    /// Apply writes to another file; the same Rows object is assigned, not a copy.
    /// </summary>
    private static ImportPlan PreviewForProfile(ImportPlan preview, string profilePath)
    {
        return new ImportPlan
        {
            SearchResult = preview.SearchResult,
            Rows = preview.Rows,
            ProfilePath = profilePath,
            ClassificationRequestUrl = preview.ClassificationRequestUrl,
            EffectiveAphiaId = preview.EffectiveAphiaId,
            EffectiveScientificName = preview.EffectiveScientificName,
            EffectiveAuthority = preview.EffectiveAuthority,
            UsesAcceptedTaxon = preview.UsesAcceptedTaxon
        };
    }

    private AphiaRecord? SelectedResult()
    {
        // The current row is preferred; the first selected row is the fallback, and null is
        // returned when neither is bound to an AphiaRecord.
        if (_resultsGrid.CurrentRow?.DataBoundItem is AphiaRecord direct)
        {
            return direct;
        }

        return _resultsGrid.SelectedRows.Count > 0
            ? _resultsGrid.SelectedRows[0].DataBoundItem as AphiaRecord
            : null;
    }

    private void SetBusy(bool busy, string? status = null)
    {
        _busy = busy;
        _progress.Visible = busy;
        // A blank status leaves the previous message in place, so SetBusy(false) keeps the result
        // or error text just shown.
        if (!string.IsNullOrWhiteSpace(status)) SetStatus(status);
        UpdateButtons();
        // Wait cursor follows the busy flag so the user sees that input is blocked.
        UseWaitCursor = busy;
    }

    private void UpdateButtons()
    {
        _searchText.Enabled = !_busy;
        _searchButton.Enabled = !_busy;
        _resultsGrid.Enabled = !_busy;
        // Preview needs an idle form and a bound selected record.
        _previewButton.Enabled = !_busy && SelectedResult() is not null;
        _lineageGrid.Enabled = !_busy;
        // Add needs write mode, an idle form and a preview with at least one rank; for example, a
        // loaded preview with zero rows keeps the button disabled.
        _addLineageButton.Enabled = !_readOnlyPreview && !_busy && _preview is not null && _preview.Rows.Count > 0;
        _addLineageButton.Text = _readOnlyPreview ? "Add selected lineage [PRO]" : "Add selected lineage";
        _closeButton.Enabled = !_busy;
    }

    private void SetStatus(string text)
    {
        _status.Text = text;
    }

    private void CancelActiveRequest()
    {
        if (_requestCancellation is null) return;
        // Exceptions from Cancel are swallowed so disposal and the reset to null below always
        // happen.
        try
        {
            _requestCancellation.Cancel();
        }
        catch
        {
        }
        _requestCancellation.Dispose();
        // Clearing the field lets Dispose and FormClosing skip an already disposed source.
        _requestCancellation = null;
    }
}
