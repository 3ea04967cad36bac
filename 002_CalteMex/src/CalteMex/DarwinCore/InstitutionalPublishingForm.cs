/*
 * Gathers Darwin Core publishing metadata and package options for one collection, then runs
 * validation or a package build on a background task and lists the issues it reports. The
 * constructor fills the license and sensitive-locality lists, builds a three-tab layout and loads
 * saved metadata before it wires the button handlers. ReadMetadata and ReadOptions take a snapshot
 * of the controls on the UI thread, and only those snapshots reach Task.Run. Metadata is saved on
 * request, quietly before each build, and quietly when the form closes. A build stores its output
 * folder in _lastOutputFolder, which "Open last output" later opens.
 */
using System.Linq;
using CalteMex.Collections;
using CalteMex.Help.WinForms;

namespace CalteMex.DarwinCore;

public sealed class InstitutionalPublishingForm : Form
{
    private readonly CollectionDefinition _collection;
    private readonly CollectionPaths _paths;
    /// <summary>
    /// Validate and Build are called on this instance, while LoadMetadata, SaveMetadata and
    /// GetDefaultOutputRoot are called statically on the type.
    /// </summary>
    private readonly DarwinCoreDataPackageService _service = new();
    /// <summary>
    /// Stays null until a build returns a result, and OpenOutputFolder checks again that the folder
    /// still exists before it opens it.
    /// </summary>
    private string? _lastOutputFolder;

    private readonly TextBox _title = Field();
    private readonly TextBox _description = Field(multiline: true);
    private readonly TextBox _datasetId = Field();
    private readonly TextBox _version = Field();
    private readonly TextBox _publisher = Field();
    private readonly TextBox _publisherId = Field();
    private readonly TextBox _contactName = Field();
    private readonly TextBox _contactEmail = Field();
    private readonly TextBox _creatorName = Field();
    private readonly TextBox _creatorEmail = Field();
    private readonly TextBox _metadataName = Field();
    private readonly TextBox _metadataEmail = Field();
    /// <summary>
    /// Holds LicenseOption records, whose ToString supplies the visible label. DropDownList stops
    /// free text, so the selected item is always one of the known URIs.
    /// </summary>
    private readonly ComboBox _license = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
    private readonly TextBox _citation = Field(multiline: true);
    private readonly TextBox _projectTitle = Field();
    private readonly TextBox _projectId = Field();
    private readonly TextBox _notes = Field(multiline: true);
    private readonly TextBox _output = Field();
    private readonly CheckBox _createDp = new() { Text = "Create Darwin Core Data Package (DwC-DP 1.0)", AutoSize = true, Checked = true };
    private readonly CheckBox _createDwca = new() { Text = "Create legacy Darwin Core Archive companion (DwC-A)", AutoSize = true, Checked = true };
    private readonly CheckBox _createTransferZip = new() { Text = "Create one ZIP transfer bundle", AutoSize = true, Checked = true };
    private readonly CheckBox _includeValidation = new() { Text = "Include validation reports", AutoSize = true, Checked = true };
    /// <summary>
    /// ReadOptions reads this list by position, with index 1 meaning withhold, so the order of the
    /// Items.Add calls in the constructor decides the mapping.
    /// </summary>
    private readonly ComboBox _sensitiveMode = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 360 };
    private readonly Label _summary = new() { AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold), Padding = new Padding(2, 5, 2, 5) };
    /// <summary>
    /// AutoGenerateColumns is off, so rows depend on the four columns that ConfigureIssuesGrid
    /// adds, in the order ShowValidation passes its values.
    /// </summary>
    private readonly DataGridView _issues = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoGenerateColumns = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false };
    private readonly Button _validate = new() { Text = "Validate", AutoSize = true };
    private readonly Button _build = new() { Text = "Build publishing package", AutoSize = true };
    private readonly Button _saveMetadata = new() { Text = "Save metadata", AutoSize = true };
    /// <summary>
    /// Starts disabled and is enabled only after a build whose output folder exists on disk.
    /// </summary>
    private readonly Button _openOutput = new() { Text = "Open last output", AutoSize = true, Enabled = false };
    private readonly Button _help = new() { Text = "?", Width = 36, Height = 30 };
    private readonly Button _close = new() { Text = "Close", AutoSize = true };

    public InstitutionalPublishingForm(CollectionDefinition collection, CollectionPaths paths)
    {
        // Both arguments are kept for the form's lifetime and passed to every load, save, validate
        // and build call, so null is rejected at once.
        _collection = collection ?? throw new ArgumentNullException(nameof(collection));
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        Text = "Institutional Publishing / Darwin Core Data Package";
        StartPosition = FormStartPosition.CenterParent;
        Width = 1120;
        Height = 780;
        MinimumSize = new Size(880, 620);
        ShowInTaskbar = false;
        HtmlHelpService.SetContext(this, HelpContextIds.InstitutionalDarwinCorePublishing);

        _license.Items.Add(new LicenseOption("CC0 1.0 — Public Domain Dedication", "https://creativecommons.org/publicdomain/zero/1.0/"));
        _license.Items.Add(new LicenseOption("CC BY 4.0 — Attribution", "https://creativecommons.org/licenses/by/4.0/"));
        // CC0 is the default, and LoadMetadata replaces it only when the saved license URI matches
        // one of these items.
        _license.SelectedIndex = 0;
        _sensitiveMode.Items.Add("Publish coordinates as recorded");
        _sensitiveMode.Items.Add("Withhold decimal coordinates from the public package");
        // Index 0 maps to SensitiveLocalityPublishingMode.Publish in ReadOptions.
        _sensitiveMode.SelectedIndex = 0;

        // The grid columns must exist before ShowValidation adds rows, and the fields are filled
        // before any click handler can read them.
        ConfigureIssuesGrid();
        CreateLayout();
        LoadMetadata();

        // These async lambdas run as fire-and-forget event handlers, so RunValidationAsync and
        // RunBuildAsync catch their own exceptions and show them instead of letting them escape.
        _validate.Click += async (_, _) => await RunValidationAsync();
        _build.Click += async (_, _) => await RunBuildAsync();
        _saveMetadata.Click += (_, _) => SaveMetadata(showMessage: true);
        _openOutput.Click += (_, _) => OpenOutputFolder();
        _help.Click += (_, _) => HtmlHelpService.ShowContext(this, HelpContextIds.InstitutionalDarwinCorePublishing);
        _close.Click += (_, _) => Close();
        // Uses showMessage false, so a failed write on close is ignored and the form still closes.
        FormClosing += (_, _) => SaveMetadata(showMessage: false);
    }

    private static TextBox Field(bool multiline = false)
    {
        // Multiline boxes get a vertical scroll bar and a 58-pixel minimum height; single-line
        // boxes get 24 pixels.
        var box = new TextBox { Dock = DockStyle.Fill, Multiline = multiline, ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None };
        box.MinimumSize = multiline ? new Size(200, 58) : new Size(200, 24);
        return box;
    }

    private void ConfigureIssuesGrid()
    {
        _issues.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Severity", Width = 85 });
        _issues.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Record", Width = 150 });
        _issues.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Term", Width = 165 });
        _issues.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Message", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
    }

    private void CreateLayout()
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 74, Padding = new Padding(12, 10, 12, 6) };
        var title = new Label
        {
            Text = "Institutional Publishing / DwC Data Package",
            Font = new Font("Segoe UI", 14F, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(12, 8)
        };
        var subtitle = new Label
        {
            Text = "Prepare a standards-oriented institutional package for review and publication. No data is uploaded automatically.",
            AutoSize = true,
            Location = new Point(14, 39)
        };
        _help.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // The first position uses the header's default width before it is docked. The Resize
        // handler below then keeps the button 12 pixels from the right edge: with a client width
        // of 1100 and a button width of 36, Left becomes 1100 - 36 - 12 = 1052.
        _help.Location = new Point(header.Width - 54, 12);
        header.Resize += (_, _) => _help.Left = header.ClientSize.Width - _help.Width - 12;
        header.Controls.Add(title);
        header.Controls.Add(subtitle);
        header.Controls.Add(_help);

        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(CreateMetadataTab());
        tabs.TabPages.Add(CreateOptionsTab());
        tabs.TabPages.Add(CreateValidationTab());

        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 48,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = new Padding(8, 8, 8, 6)
        };
        // With RightToLeft flow the first control added sits farthest right, so the buttons read
        // left to right as Save metadata, Validate, Build, Open last output, Close.
        footer.Controls.Add(_close);
        footer.Controls.Add(_openOutput);
        footer.Controls.Add(_build);
        footer.Controls.Add(_validate);
        footer.Controls.Add(_saveMetadata);

        // The Fill-docked tabs are added before the footer and header, so WinForms docks the edge
        // panels first and the tabs take only the space that is left.
        Controls.Add(tabs);
        Controls.Add(footer);
        Controls.Add(header);
        // Enter triggers a build and Escape triggers Close. The Cancel DialogResult also ends the
        // dialog when it is shown modally.
        AcceptButton = _build;
        _close.DialogResult = DialogResult.Cancel;
        CancelButton = _close;
    }

    private TabPage CreateMetadataTab()
    {
        var page = new TabPage("Dataset metadata");
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(12) };
        var table = FormTable();
        Add(table, "Dataset title *", _title);
        Add(table, "Description *", _description);
        Add(table, "Dataset identifier", _datasetId);
        Add(table, "Dataset version", _version);
        Add(table, "Publishing organization *", _publisher);
        Add(table, "Publisher identifier (ROR/other)", _publisherId);
        Add(table, "Contact name *", _contactName);
        Add(table, "Contact email *", _contactEmail);
        Add(table, "Creator name *", _creatorName);
        Add(table, "Creator email", _creatorEmail);
        Add(table, "Metadata provider *", _metadataName);
        Add(table, "Metadata provider email", _metadataEmail);
        Add(table, "License *", _license);
        Add(table, "Citation", _citation);
        Add(table, "Project title", _projectTitle);
        Add(table, "Project identifier", _projectId);
        Add(table, "Publishing notes", _notes);
        scroll.Controls.Add(table);
        page.Controls.Add(scroll);
        return page;
    }

    private TabPage CreateOptionsTab()
    {
        var page = new TabPage("Package options");
        // Uses the same 230-pixel label column as FormTable, so labels line up with the metadata
        // tab.
        var table = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(14) };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var folder = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2 };
        folder.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        folder.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var browse = new Button { Text = "Browse...", AutoSize = true };
        browse.Click += (_, _) => BrowseOutput();
        folder.Controls.Add(_output, 0, 0);
        folder.Controls.Add(browse, 1, 0);
        Add(table, "Output folder", folder);
        var outputs = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        outputs.Controls.Add(_createDp);
        outputs.Controls.Add(_createDwca);
        outputs.Controls.Add(_createTransferZip);
        outputs.Controls.Add(_includeValidation);
        Add(table, "Outputs", outputs);
        Add(table, "Sensitive locality", _sensitiveMode);
        var note = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(760, 0),
            Padding = new Padding(0, 8, 0, 0),
            Text = "DwC-DP is generated as an uncompressed folder with datapackage.json, EML and normalized CSV tables. The optional ZIP is only a convenient transport envelope; it does not replace the DwC-DP root folder."
        };
        // An empty label keeps the first column blank, so the note sits under the option controls.
        Add(table, "", note);
        page.Controls.Add(table);
        return page;
    }

    private TabPage CreateValidationTab()
    {
        var page = new TabPage("Validation / readiness");
        var top = new Panel { Dock = DockStyle.Top, Height = 43, Padding = new Padding(10, 4, 10, 2) };
        top.Controls.Add(_summary);
        _summary.Text = "Not validated yet.";
        // The grid is added before the Top panel for the same docking reason as in CreateLayout,
        // so the summary stays above the grid.
        page.Controls.Add(_issues);
        page.Controls.Add(top);
        return page;
    }

    private static TableLayoutPanel FormTable()
    {
        var table = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, GrowStyle = TableLayoutPanelGrowStyle.AddRows };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        return table;
    }

    private static void Add(TableLayoutPanel table, string label, Control control)
    {
        // The post-increment gives the current count as the row index and then raises RowCount.
        // The first call fills row 0 and leaves RowCount at 1, so rows stack in call order.
        var row = table.RowCount++;
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var l = new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Padding = new Padding(0, 7, 8, 7) };
        // Replaces whatever margin the control had, so every field in a table gets the same
        // spacing.
        control.Margin = new Padding(3, 4, 3, 6);
        table.Controls.Add(l, 0, row);
        table.Controls.Add(control, 1, row);
    }

    private void LoadMetadata()
    {
        var m = DarwinCoreDataPackageService.LoadMetadata(_collection, _paths);
        _title.Text = m.DatasetTitle; _description.Text = m.DatasetDescription; _datasetId.Text = m.DatasetIdentifier; _version.Text = m.DatasetVersion;
        _publisher.Text = m.PublisherOrganization; _publisherId.Text = m.PublisherIdentifier; _contactName.Text = m.ContactName; _contactEmail.Text = m.ContactEmail;
        _creatorName.Text = m.CreatorName; _creatorEmail.Text = m.CreatorEmail; _metadataName.Text = m.MetadataProviderName; _metadataEmail.Text = m.MetadataProviderEmail;
        _citation.Text = m.Citation; _projectTitle.Text = m.ProjectTitle; _projectId.Text = m.ProjectIdentifier; _notes.Text = m.PublicationNotes;
        // The output folder always starts at the service's default root and is not restored from
        // saved metadata.
        _output.Text = DarwinCoreDataPackageService.GetDefaultOutputRoot(_paths);
        // Compares license URIs without regard to case and stops at the first match. If the saved
        // URI matches no item, CC0 stays selected from the constructor.
        for (var i = 0; i < _license.Items.Count; i++)
        {
            if (_license.Items[i] is LicenseOption option && option.Uri.Equals(m.LicenseUri, StringComparison.OrdinalIgnoreCase))
            {
                _license.SelectedIndex = i;
                return;
            }
        }
    }

    private DarwinCorePublishingMetadata ReadMetadata()
    {
        // Falls back to the first item when nothing is selected, so the license label and URI are
        // never null here.
        var license = _license.SelectedItem as LicenseOption ?? (LicenseOption)_license.Items[0];
        // Every text value is trimmed, so whitespace-only input reaches the service as an empty
        // string.
        return new DarwinCorePublishingMetadata
        {
            DatasetTitle = _title.Text.Trim(),
            DatasetDescription = _description.Text.Trim(),
            DatasetIdentifier = _datasetId.Text.Trim(),
            DatasetVersion = string.IsNullOrWhiteSpace(_version.Text) ? "1.0" : _version.Text.Trim(),
            PublisherOrganization = _publisher.Text.Trim(),
            PublisherIdentifier = _publisherId.Text.Trim(),
            ContactName = _contactName.Text.Trim(),
            ContactEmail = _contactEmail.Text.Trim(),
            CreatorName = _creatorName.Text.Trim(),
            CreatorEmail = _creatorEmail.Text.Trim(),
            MetadataProviderName = _metadataName.Text.Trim(),
            MetadataProviderEmail = _metadataEmail.Text.Trim(),
            LicenseLabel = license.Label,
            LicenseUri = license.Uri,
            Citation = _citation.Text.Trim(),
            ProjectTitle = _projectTitle.Text.Trim(),
            ProjectIdentifier = _projectId.Text.Trim(),
            PublicationNotes = _notes.Text.Trim()
        };
    }

    private DarwinCorePublishingOptions ReadOptions() => new()
    {
        CreateDarwinCoreDataPackage = _createDp.Checked,
        CreateLegacyDarwinCoreArchive = _createDwca.Checked,
        CreateTransferZip = _createTransferZip.Checked,
        IncludeValidationReport = _includeValidation.Checked,
        SensitiveLocalityMode = _sensitiveMode.SelectedIndex == 1 ? SensitiveLocalityPublishingMode.WithholdCoordinates : SensitiveLocalityPublishingMode.Publish
    };

    /// <summary>
    /// Every exception is caught. With showMessage false, which is what the build and close paths
    /// pass, a failure is silent and the caller goes on.
    /// </summary>
    private void SaveMetadata(bool showMessage)
    {
        try
        {
            DarwinCoreDataPackageService.SaveMetadata(_paths, ReadMetadata());
            if (showMessage) MessageBox.Show(this, "Publishing metadata saved for this collection.", "Darwin Core Publishing", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            if (showMessage) MessageBox.Show(this, "Metadata could not be saved in the collection folder.\n\n" + ex.Message, "Darwin Core Publishing", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private async Task RunValidationAsync()
    {
        // The feature check runs before SetBusy, so an unavailable feature leaves the buttons and
        // summary unchanged.
        if (!InstitutionalPublishingFeature.IsAvailable(out var reason)) { ShowInstitutionalRequired(reason); return; }
        SetBusy(true, "Validating collection...");
        try
        {
            var metadata = ReadMetadata();
            var options = ReadOptions();
            // The closure uses only the metadata and options snapshots taken above, never the
            // controls. The continuation returns to the UI thread, so ShowValidation can update
            // the grid. The second output of Validate is discarded.
            var report = await Task.Run(() => _service.Validate(_collection, _paths, metadata, options, out _));
            ShowValidation(report);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Darwin Core validation", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { SetBusy(false); }
    }

    private async Task RunBuildAsync()
    {
        if (!InstitutionalPublishingFeature.IsAvailable(out var reason)) { ShowInstitutionalRequired(reason); return; }
        // At least one of the DwC-DP or DwC-A outputs is needed. The transfer ZIP and validation
        // report options alone do not count.
        if (!_createDp.Checked && !_createDwca.Checked)
        {
            MessageBox.Show(this, "Select at least one publishing output.", "Darwin Core Publishing", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Only blank text is rejected here; any other folder problem shows up as an exception from
        // Build.
        if (string.IsNullOrWhiteSpace(_output.Text))
        {
            MessageBox.Show(this, "Choose an output folder.", "Darwin Core Publishing", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Saves quietly first, so the fields typed in are kept even if the build then fails.
        SaveMetadata(showMessage: false);
        SetBusy(true, "Building package...");
        try
        {
            var metadata = ReadMetadata();
            var options = ReadOptions();
            // The path is trimmed and captured before the background task starts, so edits during
            // the build do not affect it.
            var outputRoot = _output.Text.Trim();
            var result = await Task.Run(() => _service.Build(_collection, _paths, metadata, options, outputRoot));
            _lastOutputFolder = result.OutputFolder;
            // _lastOutputFolder is set even if the folder does not exist, but the button is
            // enabled only when it does.
            _openOutput.Enabled = Directory.Exists(_lastOutputFolder);
            ShowValidation(result.Validation);
            // PublicationReady chooses both the wording and the icon. A package that is not ready
            // is still built and reported with its error and warning counts.
            var message = result.Validation.PublicationReady
                ? "The package passed CalteMex's publishing-readiness checks."
                : $"The package was created for review with {result.Validation.ErrorCount} error(s) and {result.Validation.WarningCount} warning(s). Review validation-report before publishing.";
            MessageBox.Show(this, message + "\n\nOutput:\n" + result.OutputFolder, "Darwin Core publishing package created", MessageBoxButtons.OK, result.Validation.PublicationReady ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Darwin Core Publishing", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { SetBusy(false); }
    }

    private void ShowValidation(DarwinCoreValidationReport report)
    {
        // Earlier results are cleared first, so the grid shows only the latest report.
        _issues.Rows.Clear();
        // Higher Severity enum values come first. Within one severity, records are ordered by
        // name, ignoring case.
        foreach (var i in report.Issues.OrderByDescending(x => x.Severity).ThenBy(x => x.Record, StringComparer.OrdinalIgnoreCase))
            _issues.Rows.Add(i.Severity.ToString(), i.Record, i.Term, i.Message);
        // READY shows the record and warning counts only, since a ready report has no errors.
        // REVIEW REQUIRED shows the error count as well.
        _summary.Text = report.PublicationReady
            ? $"READY — {report.MappedRecordCount} records, {report.WarningCount} warning(s), no errors."
            : $"REVIEW REQUIRED — {report.MappedRecordCount} records, {report.ErrorCount} error(s), {report.WarningCount} warning(s).";
    }

    private void BrowseOutput()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Choose where CalteMex should create the institutional publishing package.",
            ShowNewFolderButton = true,
            InitialDirectory = Directory.Exists(_output.Text) ? _output.Text : _paths.DocumentsFolder
        };
        // Cancelling the dialog leaves the output path as it was.
        if (dialog.ShowDialog(this) == DialogResult.OK) _output.Text = dialog.SelectedPath;
    }

    private void OpenOutputFolder()
    {
        // Returns without a message when no build has run or the folder has since been removed.
        if (string.IsNullOrWhiteSpace(_lastOutputFolder) || !Directory.Exists(_lastOutputFolder)) return;
        // UseShellExecute hands the folder path to the shell, which opens it with its default
        // handler rather than running it.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = _lastOutputFolder, UseShellExecute = true });
    }

    /// <summary>
    /// Disables Validate, Build, Save metadata and Close while a task runs. Open last output and
    /// help stay usable.
    /// </summary>
    private void SetBusy(bool busy, string? status = null)
    {
        UseWaitCursor = busy;
        _validate.Enabled = !busy;
        _build.Enabled = !busy;
        _saveMetadata.Enabled = !busy;
        _close.Enabled = !busy;
        // Only a non-blank status replaces the summary, so the call with busy false leaves the
        // current summary text unchanged.
        if (!string.IsNullOrWhiteSpace(status)) _summary.Text = status;
    }

    private void ShowInstitutionalRequired(string reason)
    {
        // The reason returned by the feature check comes first, followed by a note that help stays
        // available.
        MessageBox.Show(this, reason + "\n\nThe help page remains available so non-Institutional users can review what the feature provides.", "Institutional feature", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// A positional record compared by value. ToString returns Label so the combo box shows the
    /// readable name while the URI is stored.
    /// </summary>
    private sealed record LicenseOption(string Label, string Uri)
    {
        public override string ToString() => Label;
    }
}
