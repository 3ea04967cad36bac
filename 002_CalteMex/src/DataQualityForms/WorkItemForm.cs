/*
 * A modal dialog that collects a WorkItem from the user, either as a new item or as an edit of an
 * existing one. The constructor settles on one seed, either the caller's or one copied from the
 * existing item, fills the controls from it, and lays them out in a two-column table. The OK
 * button runs Commit, which checks the task text, builds a new WorkItem and stores it in Result.
 * Commit then closes the dialog with DialogResult.OK. Result stays null unless Commit gets past
 * its check.
 */
namespace DataQualityForms;

/// <summary>
/// Dialog for creating or editing a <see cref="WorkItem"/>. The source panel field is
/// read-only and pre-filled by the caller; the specimen field can be locked by the caller.
/// The user picks a category, task description, priority, due date, status, and can add
/// notes / description.
/// </summary>
internal sealed class WorkItemForm : Form
{
    private readonly ComboBox _category;
    private readonly TextBox _title;
    private readonly TextBox _specimen;
    private readonly TextBox _sourcePanel;
    private readonly TextBox _fieldOrSection;
    private readonly ComboBox _priority;
    private readonly TextBox _assignedTo;
    private readonly DateTimePicker _due;
    private readonly ComboBox _status;
    private readonly TextBox _description;
    private readonly TextBox _notes;
    /// <summary>
    /// Also carries RecordUniqueId, SourceRecordPath and PanelId, which have no control, so they
    /// pass from seed to Result unchanged.
    /// </summary>
    private readonly WorkItemSeed _seed;
    private readonly WorkItem? _existing;

    /// <summary>
    /// Set only by Commit, just before the dialog closes with OK.
    /// </summary>
    public WorkItem? Result { get; private set; }

    public WorkItemForm(WorkItemSeed? seed = null, WorkItem? existing = null, bool specimenLocked = false)
    {
        _category = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        _title = new TextBox();
        _specimen = new TextBox();
        _sourcePanel = new TextBox { ReadOnly = true };
        _fieldOrSection = new TextBox();
        _priority = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        _assignedTo = new TextBox();
        _due = new DateTimePicker { ShowCheckBox = true };
        _status = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        _description = new TextBox { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical };
        _notes = new TextBox { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical };
        _existing = existing;
        // A caller-supplied seed wins over the existing item for every seeded field. Description,
        // notes, status and due date still come from the existing item, because the seed has no
        // such fields.
        _seed = seed ?? (existing is null ? new WorkItemSeed() : new WorkItemSeed
        {
            Category = existing.Category,
            Title = existing.Title,
            SpecimenInventoryNumber = existing.SpecimenInventoryNumber,
            RecordUniqueId = existing.RecordUniqueId,
            SourceRecordPath = existing.SourceRecordPath,
            PanelId = existing.PanelId,
            PanelDisplayName = existing.PanelDisplayName,
            FieldOrSection = existing.FieldOrSection,
            Priority = existing.Priority,
            AssignedTo = existing.AssignedTo,
            CreatedBy = existing.CreatedBy
        });

        Text = existing is null ? "Add Work Item" : "Edit Work Item";
        StartPosition = FormStartPosition.CenterParent;
        Width = 650;
        Height = 650;
        MinimumSize = new Size(610, 590);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;

        _category.Items.AddRange(WorkItemCategories.All.Cast<object>().ToArray());
        // A null category becomes an empty string, which is not in the list, so it falls back to
        // "Cataloguing", just as any unknown category does.
        _category.SelectedItem = WorkItemCategories.All.Contains(_seed.Category ?? string.Empty)
            ? _seed.Category
            : "Cataloguing";

        _priority.Items.AddRange(WorkItemPriorities.All.Cast<object>().ToArray());
        _priority.SelectedItem = WorkItemPriorities.All.Contains(_seed.Priority ?? string.Empty) ? _seed.Priority : "Normal";

        _status.Items.AddRange(WorkItemStatuses.All.Cast<object>().ToArray());
        // Status is not part of the seed. A new item always starts as "Planned", and an edited
        // item keeps its status only if it is still a known value.
        var selectedStatus = existing?.Status ?? "Planned";
        _status.SelectedItem = WorkItemStatuses.All.Contains(selectedStatus) ? selectedStatus : "Planned";

        // The picker's checkbox stands for "has a due date". Commit turns an unchecked picker into
        // a null DueDate, whatever date is showing.
        if (existing?.DueDate is { } due)
        {
            _due.Value = due.Date;
            _due.Checked = true;
        }
        else
        {
            _due.Checked = false;
        }

        _title.Text = _seed.Title ?? string.Empty;
        _specimen.Text = _seed.SpecimenInventoryNumber ?? string.Empty;
        // Locking only blocks editing. The shown value is still written back through Blank in
        // Commit.
        if (specimenLocked) _specimen.ReadOnly = true;
        _sourcePanel.Text = _seed.PanelDisplayName ?? string.Empty;
        _fieldOrSection.Text = _seed.FieldOrSection ?? string.Empty;
        _assignedTo.Text = _seed.AssignedTo ?? string.Empty;
        _description.Text = existing?.Description ?? string.Empty;
        _notes.Text = existing?.Notes ?? string.Empty;

        // Rows 0–10 hold the fields and row 11 holds the buttons, hence twelve rows.
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(12),
            ColumnCount = 2,
            RowCount = 12
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Controls.Add(panel);

        AddRow(panel, 0, "Category", _category);
        AddRow(panel, 1, "Task", _title);
        AddRow(panel, 2, "Specimen / inventory #", _specimen);
        AddRow(panel, 3, "Source panel", _sourcePanel);
        AddRow(panel, 4, "Specific field / section", _fieldOrSection);
        AddRow(panel, 5, "Priority", _priority);
        AddRow(panel, 6, "Assigned to", _assignedTo);
        AddRow(panel, 7, "Due date", _due);
        AddRow(panel, 8, "Status", _status);
        AddRow(panel, 9, "Description", _description, 82);
        AddRow(panel, 10, "Notes", _notes, 82);

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft
        };
        // DialogResult.None keeps a click, or Enter through AcceptButton, from closing the dialog
        // before Commit has checked the input. Commit sets OK itself.
        var ok = new Button { Text = existing is null ? "Add" : "Save", Width = 90, DialogResult = DialogResult.None };
        var cancel = new Button { Text = "Cancel", Width = 90, DialogResult = DialogResult.Cancel };
        ok.Click += (_, _) => Commit();
        buttons.Controls.Add(ok);
        buttons.Controls.Add(cancel);
        panel.Controls.Add(buttons, 1, 11);
        // This style is added after the eleven AddRow calls, so it is the twelfth RowStyle and
        // lines up with the button row at index 11.
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));

        AcceptButton = ok;
        CancelButton = cancel;

        CalteMex.Theming.ApplicationThemeManager.Register(this);
    }

    /// <summary>
    /// Each call appends a RowStyle, so styles match rows by position. Calls must therefore go in
    /// row order starting at 0, or heights land on the wrong rows.
    /// </summary>
    private static void AddRow(TableLayoutPanel panel, int row, string label, Control input, int rowHeight = 36)
    {
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, rowHeight));
        panel.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, row);
        input.Dock = DockStyle.Fill;
        panel.Controls.Add(input, 1, row);
    }

    private void Commit()
    {
        // A blank or whitespace-only task leaves the dialog open with focus on the task box, and
        // Result is left unset.
        if (string.IsNullOrWhiteSpace(_title.Text))
        {
            MessageBox.Show(this, "Enter a task description.", "Work Item", MessageBoxButtons.OK, MessageBoxIcon.Information);
            _title.Focus();
            return;
        }

        // Reusing the existing Id and CreatedAt lets an edit stand for the same item. A new item
        // gets a fresh Guid and the current time.
        var item = new WorkItem
        {
            Id = _existing?.Id ?? Guid.NewGuid(),
            Category = _category.SelectedItem?.ToString() ?? "Other",
            Title = _title.Text.Trim(),
            SpecimenInventoryNumber = Blank(_specimen.Text),
            RecordUniqueId = _seed.RecordUniqueId,
            SourceRecordPath = Blank(_seed.SourceRecordPath),
            PanelId = Blank(_seed.PanelId),
            PanelDisplayName = Blank(_sourcePanel.Text),
            FieldOrSection = Blank(_fieldOrSection.Text),
            Priority = _priority.SelectedItem?.ToString() ?? "Normal",
            AssignedTo = Blank(_assignedTo.Text),
            DueDate = _due.Checked ? _due.Value.Date : null,
            Status = _status.SelectedItem?.ToString() ?? "Planned",
            Description = Blank(_description.Text),
            Notes = Blank(_notes.Text),
            CreatedBy = Blank(_existing?.CreatedBy ?? _seed.CreatedBy),
            CreatedAt = _existing?.CreatedAt ?? DateTimeOffset.Now
        };

        Result = item;
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Turns blank input into null and trims the rest. For example, "  A12 " becomes "A12", and "
    /// " becomes null.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
