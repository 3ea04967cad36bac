/*
 * Builds a collection reorganization plan and then previews or executes it through
 * CollectionReorganizationService. The plan comes either from old-to-new location mappings in a
 * grid or, when specimen paths are passed in, from one chosen destination or a sequential spread
 * over leaf locations. BuildPlan reads the current form state into a CollectionReorganizationPlan
 * each time a dry run or execution starts. Adding, removing or importing mappings and choosing
 * destinations call InvalidatePreview, which drops the cached preview and disables Execute and
 * Export. Execute reruns the preview itself and proceeds only if that preview reports it can
 * execute and the user confirms. A read-only collection, from the constructor flag or the license
 * session, still allows preview but blocks execution.
 */
using System.Data;
using CalteMex.Entities;

using CalteMex.Collections;
using CalteMex.Licensing;
using CalteMex.Theming;
using PhoneScanner;

namespace CalteMex.LocationTracking;

/// <summary>Dry-run preview and execution console for mass storage and home-location reorganization.</summary>
public sealed class CollectionReorganizationForm : Form
{
    private readonly CollectionPaths _paths;
    private readonly CollectionLocationCatalog _locations;
    private readonly LocationTrackingConfiguration _configuration;
    /// <summary>
    /// True when the caller asks for read-only or the current license session cannot modify. Once
    /// set, Execute returns early and ShowPreview keeps the Execute button disabled.
    /// </summary>
    private readonly bool _readOnly;
    /// <summary>
    /// Normalized absolute specimen paths with blanks and case-insensitive duplicates removed. A
    /// non-empty list switches the form into search-selection mode, where the mapping grid is not
    /// used.
    /// </summary>
    private readonly List<string> _selectedSpecimenPaths;
    private readonly TextBox _txtTitle = new();
    private readonly TextBox _txtReason = new();
    private readonly ComboBox _cmbScope = new();
    private readonly DateTimePicker _dtpDate = new();
    private readonly DateTimePicker _dtpTime = new();
    private readonly DataGridView _gridMappings = new();
    private readonly ListView _previewList = new();
    private readonly TextBox _txtMessages = new();
    private readonly Label _lblSummary = new();
    private readonly Label _lblSelectedMode = new();
    private readonly Button _btnSelectedDestination = new();
    private readonly Button _btnDistribute = new();
    /// <summary>
    /// Per-specimen destinations filled by sequential distribution, keyed by full path and compared
    /// without regard to case. This is cleared whenever a single destination is chosen, so at most
    /// one of it and _selectedDestinationId is populated.
    /// </summary>
    private readonly Dictionary<string, Guid> _explicitDestinations = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The single destination for every selected specimen. It is reset to null when a sequential
    /// distribution replaces it.
    /// </summary>
    private Guid? _selectedDestinationId;
    private readonly Button _btnPreview = new();
    private readonly Button _btnExecute = new();
    private readonly Button _btnExportPreview = new();
    /// <summary>
    /// Result of the most recent dry run, or null after InvalidatePreview. ExportPreview writes
    /// from it and Execute checks its CanExecute flag.
    /// </summary>
    private CollectionReorganizationPreview? _lastPreview;

    public CollectionReorganizationForm(CollectionPaths paths, bool readOnly = false,
        IEnumerable<string>? selectedSpecimenPaths = null)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _readOnly = readOnly || !CalteMexLicenseSession.Current.CanModify;
        // The location catalog and tracking settings are loaded here, and the pickers, import
        // resolution and display paths all use these loaded copies.
        _locations = new CollectionLocationStore(paths).Load();
        _configuration = new LocationTrackingSettingsStore(paths).Load();
        // For example, the inputs " ", "a.txt" and "A.TXT" reduce to one full path, resolved
        // against the process's current directory, because blanks are dropped and Distinct ignores
        // case.
        _selectedSpecimenPaths = (selectedSpecimenPaths ?? Array.Empty<string>())
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        Text = "Collection Reorganization";
        Help.WinForms.HtmlHelpService.SetContext(this, Help.WinForms.HelpContextIds.CollectionReorganization);
        StartPosition = FormStartPosition.CenterParent;
        Width = 1220;
        Height = 820;
        MinimumSize = new(980, 680);

        // ConfigureMode runs after the layout so it can set the mode-dependent visibility, enabled
        // state and banner text on the controls that BuildLayout has placed.
        BuildLayout();
        ConfigureMode();
        ApplicationThemeManager.Register(this);
    }

    /// <summary>
    /// Search-selection mode depends only on whether any specimen paths survived normalization in
    /// the constructor.
    /// </summary>
    private bool IsSelectedSpecimenMode => _selectedSpecimenPaths.Count > 0;

    private void BuildLayout()
    {
        var top = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 154,
            ColumnCount = 4,
            RowCount = 4,
            Padding = new(12)
        };
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 115));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 125));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
        Controls.Add(top);

        var title = new Label
        {
            Text = "Mass Move & Collection Reorganization",
            Font = new("Segoe UI", 13, FontStyle.Bold),
            AutoSize = true
        };
        top.Controls.Add(title, 0, 0);
        top.SetColumnSpan(title, 4);

        _txtTitle.Text = "Collection storage reorganization";
        _txtTitle.Dock = DockStyle.Fill;
        AddTopRow(top, 1, "Title", _txtTitle, 0);

        _cmbScope.DropDownStyle = ComboBoxStyle.DropDownList;
        // Each option's Value is what BuildPlan passes as the plan scope, and Display is the text
        // the list shows.
        _cmbScope.Items.AddRange(new object[]
        {
            new ScopeOption("CurrentLocation", "Physical current locations"),
            new ScopeOption("HomeLocation", "Home storage assignments"),
            new ScopeOption("Both", "Both home and current locations")
        });
        _cmbScope.DisplayMember = nameof(ScopeOption.Display);
        // Index 0 is CurrentLocation, which is also the fallback BuildPlan uses if no option is
        // selected.
        _cmbScope.SelectedIndex = 0;
        AddTopRow(top, 1, "Change", _cmbScope, 2);

        _txtReason.Dock = DockStyle.Fill;
        AddTopRow(top, 2, "Reason", _txtReason, 0);

        var dateFlow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false
        };
        _dtpDate.Format = DateTimePickerFormat.Short;
        _dtpDate.Width = 120;
        _dtpTime.Format = DateTimePickerFormat.Time;
        _dtpTime.ShowUpDown = true;
        _dtpTime.Width = 105;
        dateFlow.Controls.Add(_dtpDate);
        dateFlow.Controls.Add(_dtpTime);
        AddTopRow(top, 2, "Effective at", dateFlow, 2);

        _lblSelectedMode.AutoSize = true;
        _lblSelectedMode.ForeColor = SystemColors.GrayText;
        top.Controls.Add(_lblSelectedMode, 0, 3);
        top.SetColumnSpan(_lblSelectedMode, 4);

        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            SplitterDistance = 330
        };
        Controls.Add(split);
        // BringToFront puts the fill-docked split at the front of the z-order. It is therefore
        // laid out after the top and bottom docked panels and takes only the space they leave.
        split.BringToFront();

        var mappingPanel = new Panel { Dock = DockStyle.Fill, Padding = new(10) };
        split.Panel1.Controls.Add(mappingPanel);

        var mappingButtons = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 42,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false
        };
        mappingPanel.Controls.Add(mappingButtons);

        var btnAdd = new Button { Text = "Add Mapping...", AutoSize = true };
        var btnRemove = new Button { Text = "Remove Mapping", AutoSize = true };
        var btnImport = new Button { Text = "Import Plan...", AutoSize = true };
        _btnSelectedDestination.Text = "Choose Destination...";
        _btnSelectedDestination.AutoSize = true;
        _btnDistribute.Text = "Distribute Across Locations...";
        _btnDistribute.AutoSize = true;
        var btnHistory = new Button { Text = "History / Rollback...", AutoSize = true };
        mappingButtons.Controls.Add(btnAdd);
        mappingButtons.Controls.Add(btnRemove);
        mappingButtons.Controls.Add(btnImport);
        mappingButtons.Controls.Add(_btnSelectedDestination);
        mappingButtons.Controls.Add(_btnDistribute);
        mappingButtons.Controls.Add(btnHistory);
        // In selection mode the mapping editors are hidden, because the destination comes from the
        // selection buttons instead.
        btnAdd.Visible = !IsSelectedSpecimenMode;
        btnRemove.Visible = !IsSelectedSpecimenMode;
        btnImport.Visible = !IsSelectedSpecimenMode;
        btnAdd.Click += (_, _) => AddMapping();
        btnRemove.Click += (_, _) => RemoveSelectedMappings();
        btnImport.Click += (_, _) => ImportMappings();
        _btnSelectedDestination.Click += (_, _) => ChooseSelectedDestination();
        _btnDistribute.Click += (_, _) => ChooseSequentialDistribution();
        btnHistory.Click += (_, _) => OpenHistory();

        _gridMappings.Dock = DockStyle.Fill;
        _gridMappings.AllowUserToAddRows = false;
        _gridMappings.AllowUserToDeleteRows = false;
        // Columns are defined by hand, and Rows.Add in AddMapping and ImportMappings passes values
        // in this column order: source, destination, include-descendants, preserve-hierarchy.
        _gridMappings.AutoGenerateColumns = false;
        _gridMappings.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _gridMappings.MultiSelect = true;
        _gridMappings.RowHeadersVisible = false;
        // The location text columns are display-only. The location ids the plan uses live in each
        // row's MappingTag, so only the two checkbox columns can be edited.
        _gridMappings.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Source",
            HeaderText = "Old / Source location",
            Width = 340,
            ReadOnly = true
        });
        _gridMappings.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Destination",
            HeaderText = "New / Destination location",
            Width = 340,
            ReadOnly = true
        });
        _gridMappings.Columns.Add(new DataGridViewCheckBoxColumn
        {
            Name = "IncludeDescendants",
            HeaderText = "Include descendants",
            Width = 120
        });
        _gridMappings.Columns.Add(new DataGridViewCheckBoxColumn
        {
            Name = "PreserveHierarchy",
            HeaderText = "Preserve hierarchy",
            Width = 120
        });
        mappingPanel.Controls.Add(_gridMappings);
        // Brings the fill-docked grid in front of the top-docked button strip so the strip keeps
        // its 42-pixel height.
        _gridMappings.BringToFront();

        var resultPanel = new Panel { Dock = DockStyle.Fill, Padding = new(10) };
        split.Panel2.Controls.Add(resultPanel);

        _lblSummary.Dock = DockStyle.Top;
        _lblSummary.Height = 28;
        _lblSummary.Text = "Preview has not been run.";
        resultPanel.Controls.Add(_lblSummary);

        _txtMessages.Dock = DockStyle.Bottom;
        _txtMessages.Height = 84;
        _txtMessages.Multiline = true;
        _txtMessages.ReadOnly = true;
        _txtMessages.ScrollBars = ScrollBars.Vertical;
        resultPanel.Controls.Add(_txtMessages);

        _previewList.Dock = DockStyle.Fill;
        _previewList.View = View.Details;
        _previewList.FullRowSelect = true;
        _previewList.Columns.Add("Specimen", 130);
        _previewList.Columns.Add("Old Home", 220);
        _previewList.Columns.Add("New Home", 220);
        _previewList.Columns.Add("Old Current", 240);
        _previewList.Columns.Add("New Current", 240);
        resultPanel.Controls.Add(_previewList);
        // The preview list fills the space between the summary label above it and the message box
        // below it.
        _previewList.BringToFront();

        var bottom = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 54,
            Padding = new(10),
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false
        };
        Controls.Add(bottom);
        var close = new Button { Text = "Close", Width = 95 };
        _btnExecute.Text = "Execute Reorganization";
        _btnExecute.Width = 165;
        _btnPreview.Text = "Preview / Dry Run";
        _btnPreview.Width = 130;
        _btnExportPreview.Text = "Export Preview...";
        _btnExportPreview.Width = 120;
        // Export stays disabled until ShowPreview has a preview with at least one item.
        _btnExportPreview.Enabled = false;
        bottom.Controls.Add(close);
        bottom.Controls.Add(_btnExecute);
        bottom.Controls.Add(_btnExportPreview);
        bottom.Controls.Add(_btnPreview);

        close.Click += (_, _) => Close();
        _btnPreview.Click += (_, _) => Preview();
        _btnExecute.Click += (_, _) => Execute();
        _btnExportPreview.Click += (_, _) => ExportPreview();
        // Pressing Enter runs a dry run, never an execution.
        AcceptButton = _btnPreview;
    }

    /// <summary>
    /// Places a caption in the given column and its control in the next one, so columns 0 and 2
    /// hold the fixed-width captions and columns 1 and 3 hold the stretching inputs.
    /// </summary>
    private static void AddTopRow(TableLayoutPanel top, int row, string label, Control control, int column)
    {
        top.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new(3, 7, 8, 3) },
            column, row);
        top.Controls.Add(control, column + 1, row);
    }

    private void ConfigureMode()
    {
        // Preview only needs bulk operations to be enabled, while execution also needs a writable
        // collection. When both notices apply, their texts are appended one after the other.
        var canExecute = _configuration.EnableBulkOperations && !_readOnly;
        _btnPreview.Enabled = _configuration.EnableBulkOperations;
        _btnExecute.Enabled = canExecute;
        _gridMappings.Enabled = !IsSelectedSpecimenMode;
        _btnSelectedDestination.Visible = IsSelectedSpecimenMode;
        _btnDistribute.Visible = IsSelectedSpecimenMode;
        _lblSelectedMode.Text = IsSelectedSpecimenMode
            ? $"Search-selection mode: {_selectedSpecimenPaths.Count:N0} specimen file(s). Choose one destination; mappings are not required."
            : "Location-mapping mode: map old storage locations to new locations. Descendants may be included and their matching sub-hierarchy preserved.";

        if (!_configuration.EnableBulkOperations)
        {
            _lblSelectedMode.Text += "  Bulk operations are disabled in the current Location Tracking Mode.";
            _lblSelectedMode.ForeColor = Color.DarkRed;
        }

        if (_readOnly)
        {
            _lblSelectedMode.Text += "  This collection is read-only; preview is available but execution is disabled.";
            _lblSelectedMode.ForeColor = Color.DarkRed;
        }
    }

    private void AddMapping()
    {
        // Both pickers must be confirmed with a location chosen; cancelling either one adds no
        // row.
        if (IsSelectedSpecimenMode) return;
        using var source = new CollectionLocationPickerDialog(_locations, null, "Select Old / Source Location");
        if (source.ShowDialog(this) != DialogResult.OK || source.SelectedLocation is null) return;
        using var destination = new CollectionLocationPickerDialog(_locations, null, "Select New / Destination Location");
        if (destination.ShowDialog(this) != DialogResult.OK || destination.SelectedLocation is null) return;

        // New rows default to including descendants and not preserving hierarchy, which matches
        // the defaults BuildPlan falls back on for empty cells.
        var index = _gridMappings.Rows.Add(
            CollectionLocationStore.GetDisplayPath(_locations, source.SelectedLocation.Id, " › "),
            CollectionLocationStore.GetDisplayPath(_locations, destination.SelectedLocation.Id, " › "),
            true, false);
        _gridMappings.Rows[index].Tag = new MappingTag(source.SelectedLocation.Id, destination.SelectedLocation.Id);
        InvalidatePreview();
    }

    private void RemoveSelectedMappings()
    {
        // OrderByDescending buffers the selected rows before any removal. Deleting from the
        // highest index down leaves the positions of rows not yet removed unchanged.
        foreach (var row in _gridMappings.SelectedRows.Cast<DataGridViewRow>().OrderByDescending(static row => row.Index))
            _gridMappings.Rows.RemoveAt(row.Index);
        InvalidatePreview();
    }

    private void ChooseSelectedDestination()
    {
        if (!IsSelectedSpecimenMode) return;
        // The current destination id is passed to the picker along with the catalog.
        using var picker = new CollectionLocationPickerDialog(_locations, _selectedDestinationId,
            "Select Destination for Selected Specimens");
        if (picker.ShowDialog(this) != DialogResult.OK || picker.SelectedLocation is null) return;
        _selectedDestinationId = picker.SelectedLocation.Id;
        // A single destination replaces any earlier sequential distribution, and the distribute
        // button's label is reset to match.
        _explicitDestinations.Clear();
        _btnDistribute.Text = "Distribute Across Locations...";
        _btnSelectedDestination.Text = "Destination: " + picker.SelectedLocation.Code;
        InvalidatePreview();
    }

    private void ChooseSequentialDistribution()
    {
        if (!IsSelectedSpecimenMode) return;
        using var area = new CollectionLocationPickerDialog(_locations, null, "Select Destination Area / Parent");
        if (area.ShowDialog(this) != DialogResult.OK || area.SelectedLocation is null) return;
        // Leaves are gathered beneath the chosen area, not from the area itself, so choosing a
        // location that has no children yields an empty list.
        var leaves = GetDistributableLeaves(area.SelectedLocation.Id);
        if (leaves.Count == 0)
        {
            MessageBox.Show(this,
                "The selected destination area has no active child/leaf locations available for distribution.",
                "Sequential Distribution", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var capacityDialog = new DistributionDialog(
            CollectionLocationStore.GetDisplayPath(_locations, area.SelectedLocation.Id, " › "),
            _selectedSpecimenPaths.Count, leaves.Count);
        if (capacityDialog.ShowDialog(this) != DialogResult.OK) return;

        var capacity = capacityDialog.CapacityPerLocation;
        // Multiplying as long keeps a large per-location capacity from overflowing. This method
        // runs only when at least one specimen is selected, so a zero or negative capacity fails
        // this check and never reaches the division below.
        var totalCapacity = (long)capacity * leaves.Count;
        if (totalCapacity < _selectedSpecimenPaths.Count)
        {
            MessageBox.Show(this,
                $"Capacity is insufficient.\r\n\r\nSelected specimens: {_selectedSpecimenPaths.Count:N0}\r\nAvailable capacity: {totalCapacity:N0}",
                "Sequential Distribution", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // A distribution replaces any single destination, so the two ways of choosing a
        // destination are never combined in a plan.
        _explicitDestinations.Clear();
        _selectedDestinationId = null;
        _btnSelectedDestination.Text = "Choose Destination...";

        // Specimens are assigned in selection order, filling each leaf up to capacity before
        // moving to the next. For example, 25 specimens with capacity 10 over 4 leaves gives i 0–9
        // to leaf 0, 10–19 to leaf 1 and 20–24 to leaf 2.
        var paths = _selectedSpecimenPaths.ToList();
        for (var i = 0; i < paths.Count; i++)
        {
            var leafIndex = i / capacity;
            _explicitDestinations[paths[i]] = leaves[leafIndex].Id;
        }

        // Ceiling division gives the number of leaves used. With 25 specimens and capacity 10, (25
        // + 9) / 10 = 3, and Math.Min keeps the result within the leaf count.
        var usedLeafCount = Math.Min(leaves.Count, (paths.Count + capacity - 1) / capacity);
        _btnDistribute.Text = $"Distributed: {paths.Count:N0} → {usedLeafCount:N0} location(s)";
        InvalidatePreview();
    }

    /// <summary>
    /// Walks the tree depth-first in GetChildren order, which sets the order in which leaves are
    /// filled during distribution.
    /// </summary>
    private List<CollectionLocation> GetDistributableLeaves(Guid rootId)
    {
        var result = new List<CollectionLocation>();
        foreach (var child in CollectionLocationStore.GetChildren(_locations, rootId, false))
            CollectLeaves(child.Id, result);
        return result;
    }

    /// <summary>
    /// Only locations without children are collected, and the Active flag is checked on those
    /// leaves alone, not on their ancestors.
    /// </summary>
    private void CollectLeaves(Guid locationId, List<CollectionLocation> result)
    {
        var children = CollectionLocationStore.GetChildren(_locations, locationId, false);
        if (children.Count == 0)
        {
            var location = CollectionLocationStore.Find(_locations, locationId);
            if (location is not null && location.Active) result.Add(location);
            return;
        }

        foreach (var child in children) CollectLeaves(child.Id, result);
    }

    private void ImportMappings()
    {
        if (IsSelectedSpecimenMode) return;
        using var dialog = new OpenFileDialog
        {
            Title = "Import location mapping plan",
            Filter = "Reorganization plans (*.csv;*.xlsx)|*.csv;*.xlsx|CSV files (*.csv)|*.csv|Excel workbooks (*.xlsx)|*.xlsx|All files (*.*)|*.*"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            var imported = 0;
            // Rows with fewer than two fields are skipped. A first field of "source" or
            // "source_code" marks a header row, which is also skipped.
            foreach (var fields in MappingPlanReader.ReadMappingRows(dialog.FileName))
            {
                if (fields.Length < 2) continue;
                if (fields[0].Equals("source", StringComparison.OrdinalIgnoreCase) ||
                    fields[0].Equals("source_code", StringComparison.OrdinalIgnoreCase)) continue;

                var source = ResolveLocation(fields[0]);
                var destination = ResolveLocation(fields[1]);
                // The first row that cannot be resolved throws and ends the import, and the catch
                // block shows its message.
                if (source is null || destination is null)
                    throw new InvalidDataException($"Could not resolve mapping: {fields[0]} → {fields[1]}");

                // Include-descendants is false only when a third field parses as false; a missing
                // field or text such as "no" leaves it true. Preserve-hierarchy is true only when
                // a fourth field parses as true.
                var includeDescendants = fields.Length < 3 || !bool.TryParse(fields[2], out var include) || include;
                var preserveHierarchy = fields.Length >= 4 && bool.TryParse(fields[3], out var preserve) && preserve;
                var index = _gridMappings.Rows.Add(
                        CollectionLocationStore.GetDisplayPath(_locations, source.Id, " › "),
                    CollectionLocationStore.GetDisplayPath(_locations, destination.Id, " › "),
                    includeDescendants, preserveHierarchy);
                _gridMappings.Rows[index].Tag = new MappingTag(source.Id, destination.Id);
                imported++;
            }

            MessageBox.Show(this, $"Imported {imported:N0} location mapping(s).\r\n\r\nCSV/Excel columns: source_code,destination_code,include_descendants,preserve_hierarchy",
                "Import Reorganization Plan", MessageBoxButtons.OK, MessageBoxIcon.Information);
            InvalidatePreview();
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "Import Reorganization Plan", MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Matches a location's code first and then its full display path joined with " › ", both
    /// ignoring case, and returns the first match or null. The path fallback builds a display path
    /// for every location in the catalog.
    /// </summary>
    private CollectionLocation? ResolveLocation(string key)
    {
        key = key.Trim();
        return _locations.Locations.FirstOrDefault(location => string.Equals(location.Code, key, StringComparison.OrdinalIgnoreCase))
               ?? _locations.Locations.FirstOrDefault(location => string.Equals(
                   CollectionLocationStore.GetDisplayPath(_locations, location.Id, " › "), key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A blank title becomes the default title, and a blank reason becomes null. The selection list
    /// and destination dictionary are copied so the plan does not share the form's own collections.
    /// </summary>
    private CollectionReorganizationPlan BuildPlan()
    {
        var plan = new CollectionReorganizationPlan
        {
            Title = string.IsNullOrWhiteSpace(_txtTitle.Text) ? "Collection storage reorganization" : _txtTitle.Text.Trim(),
            Reason = string.IsNullOrWhiteSpace(_txtReason.Text) ? null : _txtReason.Text.Trim(),
            Scope = (_cmbScope.SelectedItem as ScopeOption)?.Value ?? "CurrentLocation",
            PerformedAt = CombineDateAndTime(_dtpDate.Value, _dtpTime.Value),
            SelectedSpecimenPaths = _selectedSpecimenPaths.ToList(),
            SelectedDestinationLocationId = _selectedDestinationId,
            ExplicitDestinationBySpecimenPath = new(_explicitDestinations, StringComparer.OrdinalIgnoreCase)
        };

        foreach (DataGridViewRow row in _gridMappings.Rows)
        {
            // Rows without a MappingTag are skipped. Empty checkbox cells fall back to the same
            // defaults AddMapping uses: include descendants true, preserve hierarchy false.
            if (row.Tag is not MappingTag tag) continue;
            plan.Mappings.Add(new ReorganizationLocationMapping
            {
                SourceLocationId = tag.SourceId,
                DestinationLocationId = tag.DestinationId,
                IncludeDescendants = Convert.ToBoolean(row.Cells["IncludeDescendants"].Value ?? true),
                PreserveRelativeHierarchy = Convert.ToBoolean(row.Cells["PreserveHierarchy"].Value ?? false)
            });
        }

        return plan;
    }

    /// <summary>
    /// Takes the calendar date from the date picker and the hour, minute and second from the time
    /// picker, dropping milliseconds. The Local kind makes the result carry the machine's local UTC
    /// offset.
    /// </summary>
    private static DateTimeOffset CombineDateAndTime(DateTime date, DateTime time)
    {
        var local = new DateTime(date.Year, date.Month, date.Day, time.Hour, time.Minute, time.Second,
            DateTimeKind.Local);
        return new(local);
    }

    private void Preview()
    {
        try
        {
            // Each dry run uses a new service and a freshly built plan, so it reflects the form as
            // it stands now. Failures appear as a message box.
            var service = new CollectionReorganizationService(_paths);
            _lastPreview = service.Preview(BuildPlan());
            ShowPreview(_lastPreview);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "Reorganization Preview", MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    private void ShowPreview(CollectionReorganizationPreview preview)
    {
        _previewList.BeginUpdate();
        try
        {
            _previewList.Items.Clear();
            // Only the first 1,000 items are listed, and the summary notes when more exist.
            // BeginUpdate and EndUpdate in the finally block keep the list from redrawing during
            // the fill.
            foreach (var item in preview.Items.Take(1000))
            {
                var row = new ListViewItem(item.InventoryNumber);
                row.SubItems.Add(item.OldHomePath);
                row.SubItems.Add(item.NewHomePath);
                row.SubItems.Add(item.OldCurrentPath);
                row.SubItems.Add(item.NewCurrentPath);
                _previewList.Items.Add(row);
            }
        }
        finally
        {
            _previewList.EndUpdate();
        }

        _lblSummary.Text =
            $"Dry run: {preview.SpecimensAffected:N0} specimen(s), {preview.LocationsAffected:N0} location(s), {preview.Warnings.Count:N0} warning(s), {preview.Errors.Count:N0} error(s).";
        if (preview.Items.Count > 1000)
            _lblSummary.Text += " Showing first 1,000 changes.";

        var messages = new List<string>();
        // Errors are listed before warnings, and together they are capped at 100 lines in the
        // message box.
        messages.AddRange(preview.Errors.Select(value => "ERROR: " + value));
        messages.AddRange(preview.Warnings.Select(value => "WARNING: " + value));
        _txtMessages.Text = string.Join(Environment.NewLine, messages.Take(100));
        // Execution requires a writable collection, enabled bulk operations and a preview that
        // reports it can execute.
        _btnExecute.Enabled = !_readOnly && _configuration.EnableBulkOperations && preview.CanExecute;
        _btnExportPreview.Enabled = preview.Items.Count > 0;
    }

    private void ExportPreview()
    {
        // Nothing is exported without a cached preview that has items. The export writes every
        // item, not just the 1,000 shown in the list.
        if (_lastPreview is null || _lastPreview.Items.Count == 0) return;
        using var dialog = new SaveFileDialog
        {
            Title = "Export reorganization preview",
            Filter = "CSV files (*.csv)|*.csv",
            FileName = "CalteMex-Reorganization-Preview.csv"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var lines = new List<string> { "specimen,old_home,new_home,old_current,new_current" };
            lines.AddRange(_lastPreview.Items.Select(item => string.Join(",",
                QuoteCsv(item.InventoryNumber), QuoteCsv(item.OldHomePath), QuoteCsv(item.NewHomePath),
                QuoteCsv(item.OldCurrentPath), QuoteCsv(item.NewCurrentPath))));
            // Every field goes through QuoteCsv, and Encoding.UTF8 writes a byte-order mark at the
            // start of the file.
            File.WriteAllLines(dialog.FileName, lines, System.Text.Encoding.UTF8);
            MessageBox.Show(this, "Preview exported successfully.", "Reorganization Preview", MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "Reorganization Preview", MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    private void Execute()
    {
        if (_readOnly) return;
        // A fresh dry run always comes before execution, so the confirmation counts and the
        // CanExecute check describe the current form state.
        Preview();
        if (_lastPreview is null || !_lastPreview.CanExecute) return;

        var warningText = _lastPreview.Warnings.Count == 0
            ? string.Empty
            : $"\r\n\r\nWarnings: {_lastPreview.Warnings.Count:N0}. Review the dry-run messages before continuing.";
        if (MessageBox.Show(this,
                $"Execute this reorganization?\r\n\r\nSpecimens affected: {_lastPreview.SpecimensAffected:N0}\r\nLocations involved: {_lastPreview.LocationsAffected:N0}{warningText}\r\n\r\nA permanent grouped audit transaction will be created.",
                "Execute Collection Reorganization", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;

        try
        {
            var service = new CollectionReorganizationService(_paths);
            // The plan is rebuilt for execution. The modal confirmation blocks edits in between,
            // so it matches the plan just previewed.
            var result = service.Execute(BuildPlan());
            MessageBox.Show(this,
                $"Reorganization completed.\r\n\r\nTransaction: {result.OperationCode}\r\nSpecimens affected: {result.SpecimensAffected:N0}\r\nLocations involved: {result.LocationsAffected:N0}\r\n\r\nUse History / Rollback to review or safely reverse this operation.",
                "Collection Reorganization", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Clearing the preview after a successful run keeps the stale dry run from being
            // exported or executed.
            InvalidatePreview();
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "Collection Reorganization", MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    private void OpenHistory()
    {
        // The history dialog receives the same read-only state, which it can apply to its own
        // actions.
        using var dialog = new ReorganizationHistoryForm(_paths, _readOnly);
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Called after every change to mappings or destinations. It drops the cached preview and
    /// disables Execute and Export until Preview runs again.
    /// </summary>
    private void InvalidatePreview()
    {
        _lastPreview = null;
        _previewList.Items.Clear();
        _txtMessages.Clear();
        _lblSummary.Text = "Preview must be run again before execution.";
        _btnExecute.Enabled = false;
        _btnExportPreview.Enabled = false;
    }

    /// <summary>
    /// Wraps the value in double quotes and doubles any embedded quotes. For example, a"b becomes
    /// "a""b", and null becomes "".
    /// </summary>
    internal static string QuoteCsv(string? value) => "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Pairs the scope value stored in the plan with the text shown in the drop-down.
    /// </summary>
    private sealed record ScopeOption(string Value, string Display);

    /// <summary>
    /// Stored on each grid row so BuildPlan uses the location ids rather than the displayed path
    /// text.
    /// </summary>
    private sealed record MappingTag(Guid SourceId, Guid DestinationId);
}
