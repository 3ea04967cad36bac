/*
 * Shows and edits the identification history of a museum specimen record as a read-only grid with
 * a details box, and runs every row action through FeatureUiManager.Execute. The constructor picks
 * one of two layouts once: a preview panel that only displays the section, or the full grid with
 * buttons. Add, edit, delete and set-current change the section's Entries list directly, call
 * QueueAutoSave, and then rebuild the grid with RefreshEditorUiFromModel, because the binder has
 * no bindings. Each grid row holds its entry's Id in Tag, so a selection is always resolved back
 * to the model by Id.
 */
using App.Dialogs;
using CalteMex.Entities;
using CalteMex.Licensing;
using CalteMex.UI;
using FreePreview;

namespace WinFormsMdiPrototype;

/// <summary>
/// Identification history editor: users without the feature see a preview panel, and every
/// action is guarded with FeatureUiManager.Execute directly (view/edit/delete).
/// </summary>
public sealed class IdentificationHistoryControl : SectionEditorControlBase<MuseumSpecimenRecord, IdentificationHistory>, ISaveRequestingEditor<MuseumSpecimenRecord>, IJsonSectionEditor<MuseumSpecimenRecord>
{
    /// <summary>
    /// Container for the tooltip. Only the full layout creates it, and Dispose releases it.
    /// </summary>
    private System.ComponentModel.IContainer? components;
    private Label SectionTitle = null!;
    private Label _currentLabel = null!;
    private DataGridView _grid = null!;
    private TextBox _details = null!;
    private Button _btnAdd = null!;
    private Button _btnEdit = null!;
    private Button _btnDelete = null!;
    private Button _btnSetCurrent = null!;
    private Button _btnCompare = null!;
    /// <summary>
    /// True while RefreshEditorUiFromModel rebuilds the grid. While it is set,
    /// grid_SelectionChanged is ignored and IsEditorEnabled reports false.
    /// </summary>
    private bool _refreshingUi;

    /// <summary>
    /// Chosen once in the constructor. In preview mode the grid, labels and buttons are never
    /// created, so code that touches them checks this flag or _btnAdd first.
    /// </summary>
    private readonly bool _useReducedFreePreview;

    // Initialized in the preview initializer before anything can call RefreshEditorUiFromModel.
    private FreePreviewPanel _freePreview = null!;

    /// <summary>
    /// Entering the control does not refresh it. Each row action calls RefreshEditorUiFromModel
    /// itself.
    /// </summary>
    protected override bool RefreshOnEnter => false;

    public override bool IsEditorEnabled
    {
        get
        {
            // The preview layout has nothing editable, so it always reports disabled.
            if (_useReducedFreePreview)
            {
                return false;
            }

            // The editor also reports disabled during a grid rebuild, on top of the base class
            // rules.
            return base.IsEditorEnabled && !_refreshingUi;
        }
    }

    public IdentificationHistoryControl(MuseumSpecimenRecord specimenRecord)
    {
        // Evaluated before either initializer runs, because it decides which set of controls
        // exists.
        _useReducedFreePreview = PreviewAccess.IsPreviewOnly(CalteMexFeature.IdentificationHistory);

        if (_useReducedFreePreview)
        {
            InitializeFreeReducedPreview();
        }
        else
        {
            InitializeComponent();
        }

        // A null record is replaced by a new empty one, so the model is set in either case.
        SetModel(specimenRecord ?? new MuseumSpecimenRecord());
    }

    private void InitializeFreeReducedPreview()
    {
        SuspendLayout();

        // The preview title uses fixed text rather than BuildTitle.
        SectionTitle = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI", 20F),
            Location = new Point(x_Label_Position - 10, 0),
            Name = "IdentificationHistory",
            Text = "Identification History [PRO]"
        };
        Controls.Add(SectionTitle);

        // Sits below the title and is anchored on all sides, so it resizes with the control.
        _freePreview = new FreePreviewPanel(CalteMexFeature.IdentificationHistory)
        {
            Location = new Point(0, 42),
            Size = new Size(520, 350),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom
        };
        Controls.Add(_freePreview);

        Name = "IdentificationHistoryControl";
        Size = new Size(520, 400);
        MinimumSize = new Size(440, 300);
        UserControlHeaderLayoutManager.Normalize(this, SectionTitle);
        ResumeLayout(performLayout: false);
        PerformLayout();
    }

    /// <summary>
    /// Builds the full layout with absolute positions: the title, five buttons in a row at y=42
    /// with 6 px gaps (Add spans 8–84, so Edit starts at 90), the current label, the grid and the
    /// details box. Every button is wired to a click handler and marked with the feature. Compare
    /// is also marked view-only.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        SuspendLayout();

        SectionTitle = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI", 20F),
            Location = new Point(x_Label_Position - 10, 0),
            Name = "IdentificationHistory",
            Text = BuildTitle()
        };
        Controls.Add(SectionTitle);
        SetToolTip(components, SectionTitle, SectionTitle.Name);

        _btnAdd = CreateFeatureButton("btnIdentificationHistoryAdd", "Add", 8, 42, 76);
        _btnEdit = CreateFeatureButton("btnIdentificationHistoryEdit", "Edit", 90, 42, 76);
        _btnDelete = CreateFeatureButton("btnIdentificationHistoryDelete", "Delete", 172, 42, 76);
        _btnSetCurrent = CreateFeatureButton("btnIdentificationHistorySetCurrent", "Set Current", 254, 42, 112);
        _btnCompare = CreateFeatureButton("btnIdentificationHistoryCompare", "Compare", 372, 42, 106);
        _btnAdd.Click += btnAdd_Click;
        _btnEdit.Click += btnEdit_Click;
        _btnDelete.Click += btnDelete_Click;
        _btnSetCurrent.Click += btnSetCurrent_Click;
        _btnCompare.Click += btnCompare_Click;
        CollectionReadOnlyUi.MarkViewOnly(_btnCompare);
        foreach (var button in new[] { _btnAdd, _btnEdit, _btnDelete, _btnSetCurrent, _btnCompare })
        {
            FeatureUiManager.MarkButton(button, CalteMexFeature.IdentificationHistory);
        }

        _currentLabel = new Label
        {
            Name = "lblIdentificationHistoryCurrent",
            Location = new Point(8, 78),
            Size = new Size(504, 22),
            AutoEllipsis = true,
            Text = "Current: —"
        };
        Controls.Add(_currentLabel);

        _grid = new DataGridView
        {
            Name = "gridIdentificationHistory",
            Location = new Point(8, 104),
            Size = new Size(504, 158),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            AutoGenerateColumns = false,
            MultiSelect = false,
            ReadOnly = true,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            BackgroundColor = SystemColors.Window,
            AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders
        };
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Date", Width = 84, SortMode = DataGridViewColumnSortMode.NotSortable });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "Identification",
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            MinimumWidth = 155,
            SortMode = DataGridViewColumnSortMode.NotSortable,
            DefaultCellStyle = new DataGridViewCellStyle { WrapMode = DataGridViewTriState.True }
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Confidence", Width = 88, SortMode = DataGridViewColumnSortMode.NotSortable });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Source", Width = 82, SortMode = DataGridViewColumnSortMode.NotSortable });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "Current",
            Width = 58,
            SortMode = DataGridViewColumnSortMode.NotSortable,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter }
        });
        _grid.SelectionChanged += grid_SelectionChanged;
        _grid.CellDoubleClick += grid_CellDoubleClick;
        Controls.Add(_grid);

        _details = new TextBox
        {
            Name = "txtIdentificationHistoryDetails",
            Location = new Point(8, 270),
            Size = new Size(504, 104),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BackColor = SystemColors.Window,
            TabStop = false
        };
        Controls.Add(_details);

        Name = "IdentificationHistoryControl";
        Size = new Size(520, 386);
        MinimumSize = new Size(420, 330);
        ResumeLayout(performLayout: false);
        PerformLayout();
    }

    /// <summary>
    /// Buttons are 29 px high, anchored top-left, and added to Controls here, so callers only
    /// attach click handlers.
    /// </summary>
    private Button CreateFeatureButton(string name, string text, int x, int y, int width)
    {
        var button = new Button
        {
            Name = name,
            Text = text,
            Location = new Point(x, y),
            Size = new Size(width, 29),
            Anchor = AnchorStyles.Top | AnchorStyles.Left
        };
        Controls.Add(button);
        return button;
    }

    /// <summary>
    /// Appends the edition indicator in brackets when it is not blank. For example, "PRO" gives
    /// "Identification History [PRO]", and a blank or null indicator gives the plain title.
    /// </summary>
    private static string BuildTitle()
    {
        var indicator = FeatureManager.GetEditionIndicator(CalteMexFeature.IdentificationHistory);
        return string.IsNullOrWhiteSpace(indicator)
            ? "Identification History"
            : $"Identification History [{indicator}]";
    }

    /// <summary>
    /// The getter yields null when TaxonomyAndIdentification is missing. The setter creates that
    /// parent before it assigns the history.
    /// </summary>
    protected override TextBoxBinder<MuseumSpecimenRecord, IdentificationHistory> CreateBinder()
    {
        return new TextBoxBinder<MuseumSpecimenRecord, IdentificationHistory>(
            record => record.TaxonomyAndIdentification?.IdentificationHistory,
            (record, history) =>
            {
                record.TaxonomyAndIdentification ??= new TaxonomyAndIdentification();
                record.TaxonomyAndIdentification.IdentificationHistory = history;
            });
    }

    protected override void ConfigureBindings(TextBoxBinder<MuseumSpecimenRecord, IdentificationHistory> binder)
    {
        // Read-only preview/history UI. Persistence is handled by the explicit row-based Add/Edit/Delete actions.
    }

    protected override IdentificationHistory GetSectionOrNull()
    {
        return Model?.TaxonomyAndIdentification?.IdentificationHistory;
    }

    /// <summary>
    /// Creates any missing parent and history objects on demand. When there is no model it returns
    /// null despite the non-null return type, so callers check Model first.
    /// </summary>
    protected override IdentificationHistory GetOrCreateSection()
    {
        if (Model == null)
        {
            return null!;
        }

        Model.TaxonomyAndIdentification ??= new TaxonomyAndIdentification();
        Model.TaxonomyAndIdentification.IdentificationHistory ??= new IdentificationHistory();
        return Model.TaxonomyAndIdentification.IdentificationHistory;
    }

    protected override void RefreshEditorUiFromModel()
    {
        // The designer never loads data.
        if (System.ComponentModel.LicenseManager.UsageMode == System.ComponentModel.LicenseUsageMode.Designtime)
        {
            return;
        }

        if (_useReducedFreePreview)
        {
            // Hands the raw section, which may be null, to the preview panel.
            _freePreview?.ShowObject(GetSectionOrNull());
            return;
        }

        _refreshingUi = true;
        try
        {
            // The selected Id is captured before Rows.Clear drops the selection, so the same entry
            // can be reselected after the rebuild.
            var selectedId = GetSelectedEntry()?.Id;
            _grid.Rows.Clear();

            var history = GetSectionOrNull();
            // A null history or null Entries list yields an empty grid. Rows are sorted newest
            // first by identification date, with ties broken by CreatedUtc.
            foreach (var entry in (history?.Entries ?? Enumerable.Empty<IdentificationHistoryEntry>())
                .OrderByDescending(x => x.IdentificationDate)
                .ThenByDescending(x => x.CreatedUtc))
            {
                var rowIndex = _grid.Rows.Add(
                    FormatDate(entry),
                    entry.DisplayIdentification,
                    entry.Confidence ?? string.Empty,
                    entry.Source ?? string.Empty,
                    entry.IsCurrent ? "★" : string.Empty);
                // GetSelectedEntry and SelectEntry find entries through this Tag.
                _grid.Rows[rowIndex].Tag = entry.Id;
            }

            if (selectedId.HasValue)
            {
                var row = _grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => r.Tag is Guid id && id == selectedId.Value);
                if (row != null) row.Selected = true;
            }

            // If the earlier entry is gone or nothing was selected, the top row is selected, which
            // is the newest entry.
            if (_grid.SelectedRows.Count == 0 && _grid.Rows.Count > 0)
            {
                _grid.Rows[0].Selected = true;
            }

            UpdateCurrentLabel();
            UpdateDetails();
            UpdateButtons();
        }
        finally
        {
            // Reset in finally, so selection events work again even if the rebuild throws.
            _refreshingUi = false;
        }
    }

    protected override void SyncCustomUiStateToSection()
    {
        // No-op for identification history. Row actions persist themselves explicitly.
    }

    protected override void OnCollectionReadOnlyChanged(bool isReadOnly)
    {
        base.OnCollectionReadOnlyChanged(isReadOnly);
        // The preview layout has no buttons to update.
        if (!_useReducedFreePreview)
        {
            UpdateButtons();
        }
    }

    private void AddEntry()
    {
        if (Model == null || IsCollectionReadOnly) return;

        var previous = GetSectionOrNull();
        var draft = CreateDraftFromCurrentClassification();
        // The draft is marked current only when no entry is current yet, which includes a missing
        // or empty history.
        draft.IsCurrent = previous == null || previous.Entries.Count == 0 || !previous.Entries.Any(x => x.IsCurrent);

        using var dialog = new IdentificationHistoryDialog(draft, true);
        // The section is created and changed only after OK, so a cancelled dialog leaves the model
        // untouched.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        var history = GetOrCreateSection();
        var entry = dialog.Result!;
        history.Entries.Add(entry);
        if (entry.IsCurrent) history.SetCurrent(entry.Id);
        history.NormalizeCurrentEntry();
        // The save is queued before the rebuild. SelectEntry then moves the selection to the new
        // row, overriding the selection the rebuild restored.
        QueueAutoSave();
        RefreshEditorUiFromModel();
        SelectEntry(entry.Id);
    }

    private void EditEntry()
    {
        if (Model == null || IsCollectionReadOnly) return;
        var existing = GetSelectedEntry();
        if (existing == null) return;

        using var dialog = new IdentificationHistoryDialog(existing, false);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        var history = GetOrCreateSection();
        var edited = dialog.Result!;
        // The lookup uses the Id of the entry that was selected, not the dialog result's Id. If
        // that entry disappeared while the dialog was open, index is -1 and nothing changes.
        var index = history.Entries.FindIndex(x => x.Id == existing.Id);
        if (index < 0) return;
        history.Entries[index] = edited;
        if (edited.IsCurrent)
        {
            history.SetCurrent(edited.Id);
        }
        else if (history.Entries.Count == 1)
        {
            history.Entries[0].IsCurrent = true;
        }
        history.NormalizeCurrentEntry();
        QueueAutoSave();
        RefreshEditorUiFromModel();
        SelectEntry(edited.Id);
    }

    private void DeleteEntry()
    {
        if (Model == null || IsCollectionReadOnly) return;
        var selected = GetSelectedEntry();
        var history = GetSectionOrNull();
        if (selected == null || history == null) return;

        // The warning about reassigning current is shown only when the current entry is deleted
        // and others remain.
        var currentSuffix = selected.IsCurrent && history.Entries.Count > 1
            ? "\n\nThe most recent remaining identification will become current."
            : string.Empty;
        // No is the default button, so pressing Enter does not delete.
        var result = MessageBox.Show(
            this,
            $"Delete the identification '{selected.DisplayIdentification}' dated {selected.IdentificationDate:yyyy-MM-dd}?{currentSuffix}",
            "Identification History",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);
        if (result != DialogResult.Yes) return;

        var wasCurrent = selected.IsCurrent;
        history.Entries.RemoveAll(x => x.Id == selected.Id);
        // Deleting the last entry removes the whole history section instead of leaving an empty
        // list.
        if (history.Entries.Count == 0)
        {
            if (Model.TaxonomyAndIdentification != null)
            {
                Model.TaxonomyAndIdentification.IdentificationHistory = null;
            }
        }
        else if (wasCurrent)
        {
            // The newest remaining entry, in the same order as the grid, becomes current, but only
            // if no other entry is already flagged current.
            if (!history.Entries.Any(x => x.IsCurrent))
            {
                var next = history.Entries.OrderByDescending(x => x.IdentificationDate).ThenByDescending(x => x.CreatedUtc).First();
                history.SetCurrent(next.Id);
            }
        }

        QueueAutoSave();
        RefreshEditorUiFromModel();
    }

    private void SetSelectedAsCurrent()
    {
        if (Model == null || IsCollectionReadOnly) return;
        var selected = GetSelectedEntry();
        var history = GetSectionOrNull();
        // Nothing is saved when the selected entry is already current.
        if (selected == null || history == null || selected.IsCurrent) return;

        history.SetCurrent(selected.Id);
        QueueAutoSave();
        RefreshEditorUiFromModel();
        SelectEntry(selected.Id);
    }

    private void ComparePreviousIdentification()
    {
        var history = GetSectionOrNull();
        var selected = GetSelectedEntry();
        // At least two entries are needed for a comparison.
        if (history?.Entries == null || selected == null || history.Entries.Count < 2) return;

        var current = history.Entries
            .Where(x => x.IsCurrent)
            .OrderByDescending(x => x.IdentificationDate)
            .ThenByDescending(x => x.CreatedUtc)
            .FirstOrDefault();
        // The selection is compared with the current entry. If the selection is itself current or
        // nothing is current, it is compared with the newest other entry instead.
        var other = current != null && current.Id != selected.Id ? current : history.Entries
            .Where(x => x.Id != selected.Id)
            .OrderByDescending(x => x.IdentificationDate)
            .ThenByDescending(x => x.CreatedUtc)
            .FirstOrDefault();
        if (other == null) return;

        // The older entry goes on the left. For example, a selected 2018 entry against a current
        // 2021 entry shows 2018 left and 2021 right. When both date and CreatedUtc are equal, the
        // selected entry is on the left.
        var leftEntry = Compare(selected, other) <= 0 ? selected : other;
        var rightEntry = Compare(selected, other) <= 0 ? other : selected;
        using var compare = new CompareIdentificationsForm(leftEntry, rightEntry);
        compare.ShowDialog(this);
    }

    private static int Compare(IdentificationHistoryEntry left, IdentificationHistoryEntry right)
    {
        // Orders by identification date, then by CreatedUtc, matching the grid's ordering in
        // reverse.
        var byDate = left.IdentificationDate.CompareTo(right.IdentificationDate);
        return byDate == 0 ? left.CreatedUtc.CompareTo(right.CreatedUtc) : byDate;
    }

    /// <summary>
    /// Prefills the draft from the record's scientific classification, with Class copied into
    /// TaxonomicClass. The date uses the local day, CreatedUtc uses UTC, and the draft gets a fresh
    /// Id.
    /// </summary>
    private IdentificationHistoryEntry CreateDraftFromCurrentClassification()
    {
        var scientific = Model?.TaxonomyAndIdentification?.ScientificClassification;
        var identification = BuildIdentificationText(scientific);
        return new IdentificationHistoryEntry
        {
            Id = Guid.NewGuid(),
            IdentificationDate = DateTime.Today,
            Identification = identification,
            IdentifiedBy = scientific?.IdentifiedBy,
            Confidence = scientific?.CertaintyLevel,
            Source = "Manual",
            Kingdom = scientific?.Kingdom,
            Phylum = scientific?.Phylum,
            TaxonomicClass = scientific?.Class,
            Order = scientific?.Order,
            Family = scientific?.Family,
            Genus = scientific?.Genus,
            Species = scientific?.Species,
            CreatedUtc = DateTime.UtcNow
        };
    }

    private static string BuildIdentificationText(ScientificClassification? classification)
    {
        if (classification == null)
        {
            return string.Empty;
        }

        var genus = classification.Genus?.Trim() ?? string.Empty;
        var species = classification.Species?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(genus) && !string.IsNullOrWhiteSpace(species))
        {
            // Avoids repeating the genus, compared case-insensitively. Genus "Quercus" with
            // species "robur" gives "Quercus robur", and species "Quercus robur" is returned as
            // is.
            return species.StartsWith(genus + " ", StringComparison.OrdinalIgnoreCase) ? species : $"{genus} {species}";
        }

        if (!string.IsNullOrWhiteSpace(species))
        {
            return species;
        }

        if (!string.IsNullOrWhiteSpace(genus))
        {
            return genus;
        }

        // Falls back to the most specific filled higher rank, from Family up to Kingdom. If every
        // rank is blank, the result is empty.
        return !string.IsNullOrWhiteSpace(classification.Family)
            ? classification.Family.Trim()
            : !string.IsNullOrWhiteSpace(classification.Order)
                ? classification.Order.Trim()
                : !string.IsNullOrWhiteSpace(classification.Class)
                    ? classification.Class.Trim()
                    : !string.IsNullOrWhiteSpace(classification.Phylum)
                        ? classification.Phylum.Trim()
                        : !string.IsNullOrWhiteSpace(classification.Kingdom)
                            ? classification.Kingdom.Trim()
                            : string.Empty;
    }

    private IdentificationHistoryEntry? GetSelectedEntry()
    {
        // Returns null when no row is selected or the row's Tag is not a Guid.
        if (_grid.SelectedRows.Count == 0 || _grid.SelectedRows[0].Tag is not Guid id)
        {
            return null;
        }

        // Resolved against the model, so a row whose entry no longer exists gives null.
        return GetSectionOrNull()?.Entries.FirstOrDefault(x => x.Id == id);
    }

    private void SelectEntry(Guid id)
    {
        foreach (DataGridViewRow row in _grid.Rows)
        {
            var select = row.Tag is Guid rowId && rowId == id;
            row.Selected = select;
            if (select)
            {
                // Moving CurrentCell keeps the grid's focus row in step with the selected row.
                _grid.CurrentCell = row.Cells[0];
                break;
            }
        }

        UpdateDetails();
        UpdateButtons();
    }

    private void UpdateCurrentLabel()
    {
        // If more than one entry is flagged current, the label shows the newest of them.
        var current = GetSectionOrNull()?.Entries.Where(x => x.IsCurrent)
            .OrderByDescending(x => x.IdentificationDate)
            .ThenByDescending(x => x.CreatedUtc)
            .FirstOrDefault();
        _currentLabel.Text = current == null ? "Current: —" : $"Current: {current.DisplayIdentification}";
    }

    private void UpdateDetails()
    {
        var entry = GetSelectedEntry();
        if (entry == null)
        {
            _details.Text = "No identification revision selected.";
            return;
        }

        var lines = new List<string>
        {
            $"Identification date: {FormatDate(entry)}",
            $"Identified by: {Display(entry.IdentifiedBy)}",
            $"Reason: {Display(entry.Reason)}",
            $"Reference: {Display(entry.Reference)}"
        };
        // The optional lines appear only when the entry has that data.
        if (entry.CapturedAutomatically)
        {
            lines.Add("Tracking: captured automatically by CalteMex");
        }
        if (!string.IsNullOrWhiteSpace(entry.ExternalId)) lines.Add($"External ID: {entry.ExternalId}");
        if (!string.IsNullOrWhiteSpace(entry.ExternalUrl)) lines.Add($"External URL: {entry.ExternalUrl}");
        _details.Text = string.Join(Environment.NewLine, lines);
    }

    private void UpdateButtons()
    {
        // In the preview layout no buttons exist.
        if (_btnAdd == null) return;
        var editable = !IsCollectionReadOnly;
        var selected = GetSelectedEntry();
        _btnAdd.Enabled = editable;
        _btnEdit.Enabled = editable && selected != null;
        _btnDelete.Enabled = editable && selected != null;
        _btnSetCurrent.Enabled = editable && selected != null && !selected.IsCurrent;
        // Compare ignores the read-only state. It uses the same two-entry and selection rule as
        // ComparePreviousIdentification.
        _btnCompare.Enabled = selected != null && (GetSectionOrNull()?.Entries.Count ?? 0) >= 2;
    }

    private static string FormatDate(IdentificationHistoryEntry entry)
    {
        // A stored approximate date is marked with "~"; an approximate entry without a date shows
        // "Not recorded". An unset date shows a dash.
        if (entry.IdentificationDateIsApproximate) return entry.IdentificationDate == default ? "Not recorded" : "~" + entry.IdentificationDate.ToString("yyyy-MM-dd");
        return entry.IdentificationDate == default ? "—" : entry.IdentificationDate.ToString("yyyy-MM-dd");
    }

    /// <summary>
    /// Blank or null values show as a dash, and other values are trimmed.
    /// </summary>
    private static string Display(string? value) => string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();

    private void btnAdd_Click(object? sender, EventArgs e) =>
        FeatureUiManager.Execute(this, CalteMexFeature.IdentificationHistory, AddEntry, null, EntitlementOperation.Create);

    private void btnEdit_Click(object? sender, EventArgs e) =>
        FeatureUiManager.Execute(this, CalteMexFeature.IdentificationHistory, EditEntry, null, EntitlementOperation.Edit);

    private void btnDelete_Click(object? sender, EventArgs e) =>
        FeatureUiManager.Execute(this, CalteMexFeature.IdentificationHistory, DeleteEntry, null, EntitlementOperation.Delete);

    private void btnSetCurrent_Click(object? sender, EventArgs e) =>
        FeatureUiManager.Execute(this, CalteMexFeature.IdentificationHistory, SetSelectedAsCurrent, null, EntitlementOperation.Edit);

    /// <summary>
    /// Compare runs as a View operation, matching its view-only button. It is the only action that
    /// passes its method as the fourth argument as well.
    /// </summary>
    private void btnCompare_Click(object? sender, EventArgs e) =>
        FeatureUiManager.Execute(this, CalteMexFeature.IdentificationHistory, ComparePreviousIdentification, ComparePreviousIdentification, EntitlementOperation.View);

    private void grid_SelectionChanged(object? sender, EventArgs e)
    {
        // The rebuild updates the details and buttons itself when it finishes.
        if (_refreshingUi) return;
        UpdateDetails();
        UpdateButtons();
    }

    private void grid_CellDoubleClick(object? sender, DataGridViewCellEventArgs e)
    {
        // Header double-clicks have RowIndex -1 and are ignored. A row double-click goes through
        // the same Edit entitlement as the Edit button.
        if (e.RowIndex >= 0)
        {
            FeatureUiManager.Execute(this, CalteMexFeature.IdentificationHistory, EditEntry, null, EntitlementOperation.Edit);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            components?.Dispose();
        }

        base.Dispose(disposing);
    }
}
