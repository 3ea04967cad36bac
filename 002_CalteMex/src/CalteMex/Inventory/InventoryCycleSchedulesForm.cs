using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.LocationTracking;

namespace CalteMex.Inventory;

/// <summary>
/// Lists the collection's inventory cycle schedules and edits them. "Start Inventory Now" creates
/// the inventory session of the selected schedule, moves its next due date on by its interval and
/// closes with StartedSessionId set.
/// </summary>
public sealed class InventoryCycleSchedulesForm : Form
{
    private readonly CollectionPaths _paths;
    private readonly InventoryCycleScheduleStore _store;
    private readonly ListView _list = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false };
    private InventoryCycleScheduleCatalog _catalog = new();

    public Guid? StartedSessionId { get; private set; }

    public InventoryCycleSchedulesForm(CollectionPaths paths)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _store = new InventoryCycleScheduleStore(paths);
        Text = "Inventory Cycle Schedules";
        Help.WinForms.HtmlHelpService.SetContext(this, Help.WinForms.HelpContextIds.InventoryCycleSchedules);
        StartPosition = FormStartPosition.CenterParent; Width = 900; Height = 520; MinimizeBox = false; ShowInTaskbar = false;
        _list.Columns.Add("Name", 200); _list.Columns.Add("Scope", 260); _list.Columns.Add("Every", 90);
        _list.Columns.Add("Next due", 110); _list.Columns.Add("Last inventory", 120); _list.Columns.Add("Enabled", 70);
        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 42, Padding = new Padding(6) };
        var add = new Button { Text = "Add...", AutoSize = true };
        var edit = new Button { Text = "Edit...", AutoSize = true };
        var remove = new Button { Text = "Delete", AutoSize = true };
        var start = new Button { Text = "Start Inventory Now", AutoSize = true };
        toolbar.Controls.AddRange(new Control[] { add, edit, remove, start });
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var close = new Button { Text = "Close", Width = 90, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(close);
        Controls.Add(_list); Controls.Add(toolbar); Controls.Add(buttons); _list.BringToFront();
        CancelButton = close;
        add.Click += (_, _) => Edit(null);
        edit.Click += (_, _) => { if (Selected is { } s) Edit(s); };
        _list.DoubleClick += (_, _) => { if (Selected is { } s) Edit(s); };
        remove.Click += (_, _) => Delete();
        start.Click += (_, _) => StartNow();
        LoadSchedules();
    }

    private InventoryCycleSchedule? Selected => _list.SelectedItems.Count == 0 ? null : _list.SelectedItems[0].Tag as InventoryCycleSchedule;

    private void LoadSchedules(Guid? select = null)
    {
        try { _catalog = _store.Load(); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); _catalog = new InventoryCycleScheduleCatalog(); }
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var schedule in _catalog.Schedules.OrderBy(s => s.NextDueAt))
        {
            var item = new ListViewItem(schedule.Name) { Tag = schedule };
            item.SubItems.Add(schedule.ScopeType == "LocationSubtree" ? schedule.LocationPathSnapshot ?? "Location" : "Entire collection");
            item.SubItems.Add($"{schedule.IntervalValue} {schedule.IntervalUnit.ToLowerInvariant()}");
            item.SubItems.Add(schedule.NextDueAt.LocalDateTime.ToString("yyyy-MM-dd"));
            item.SubItems.Add(schedule.LastInventoryNumber ?? string.Empty);
            item.SubItems.Add(schedule.Enabled ? "Yes" : "No");
            if (schedule.IsDue) item.ForeColor = Color.Firebrick;
            item.Selected = schedule.ScheduleId == select;
            _list.Items.Add(item);
        }
        _list.EndUpdate();
    }

    private void Save(Guid? select)
    {
        try { _store.Save(_catalog); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        LoadSchedules(select);
    }

    private void Edit(InventoryCycleSchedule? existing)
    {
        var schedule = existing ?? new InventoryCycleSchedule { CreatedBy = Security.CalteMexSession.CurrentUser?.UserId ?? Environment.UserName };
        using var dialog = new ScheduleEditor(_paths, schedule);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        schedule.ModifiedAt = DateTimeOffset.Now;
        if (existing is null) _catalog.Schedules.Add(schedule);
        Save(schedule.ScheduleId);
    }

    private void Delete()
    {
        if (Selected is not { } schedule) return;
        if (MessageBox.Show(this, $"Delete the schedule '{schedule.Name}'? Inventories already made are kept.", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        _catalog.Schedules.RemoveAll(s => s.ScheduleId == schedule.ScheduleId);
        Save(null);
    }

    private void StartNow()
    {
        if (Selected is not { } schedule) return;
        try
        {
            var store = new InventorySessionStore(_paths);
            var user = Security.CalteMexSession.CurrentUser?.UserId ?? Environment.UserName;
            var note = "Started from inventory cycle schedule '" + schedule.Name + "'.";
            var session = schedule.ScopeType == "LocationSubtree" && schedule.LocationId is { } locationId
                ? store.CreateLocationBaseline(schedule.Name, note, locationId, schedule.IncludeDescendants, user)
                : store.CreateEntireCollectionBaseline(schedule.Name, note, user);
            schedule.LastInventorySessionId = session.SessionId;
            schedule.LastInventoryNumber = session.InventoryNumber;
            schedule.NextDueAt = schedule.CalculateNextDue(DateTimeOffset.Now);
            schedule.ModifiedAt = DateTimeOffset.Now;
            _store.Save(_catalog);
            StartedSessionId = session.SessionId;
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>Edits one schedule's name, scope, interval, next due date and enabled flag.</summary>
    private sealed class ScheduleEditor : Form
    {
        private readonly InventoryCycleSchedule _schedule;
        private readonly CollectionLocationCatalog _locations;
        private readonly TextBox _name = new() { Dock = DockStyle.Fill };
        private readonly RadioButton _entire = new() { Text = "Entire collection", AutoSize = true };
        private readonly RadioButton _location = new() { Text = "One location", AutoSize = true };
        private readonly Label _locationPath = new() { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
        private readonly CheckBox _descendants = new() { Text = "Include sub-locations", AutoSize = true };
        private readonly NumericUpDown _interval = new() { Minimum = 1, Maximum = 120, Width = 70 };
        private readonly ComboBox _unit = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 100 };
        private readonly DateTimePicker _nextDue = new() { Format = DateTimePickerFormat.Short };
        private readonly CheckBox _enabled = new() { Text = "Enabled", AutoSize = true };
        private Guid? _locationId;

        public ScheduleEditor(CollectionPaths paths, InventoryCycleSchedule schedule)
        {
            _schedule = schedule;
            _locations = new CollectionLocationStore(paths).Load();
            Text = "Inventory Cycle Schedule";
            StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
            ClientSize = new Size(560, 300);
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 2, RowCount = 8 };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            var choose = new Button { Text = "Choose...", AutoSize = true };
            var scope = new FlowLayoutPanel { AutoSize = true };
            scope.Controls.AddRange(new Control[] { _entire, _location, choose });
            var every = new FlowLayoutPanel { AutoSize = true };
            every.Controls.AddRange(new Control[] { _interval, _unit });
            root.Controls.Add(new Label { Text = "Name", AutoSize = true }, 0, 0); root.Controls.Add(_name, 1, 0);
            root.Controls.Add(new Label { Text = "Scope", AutoSize = true }, 0, 1); root.Controls.Add(scope, 1, 1);
            root.Controls.Add(_locationPath, 1, 2); root.Controls.Add(_descendants, 1, 3);
            root.Controls.Add(new Label { Text = "Every", AutoSize = true }, 0, 4); root.Controls.Add(every, 1, 4);
            root.Controls.Add(new Label { Text = "Next due", AutoSize = true }, 0, 5); root.Controls.Add(_nextDue, 1, 5);
            root.Controls.Add(_enabled, 1, 6);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            var ok = new Button { Text = "OK", Width = 90 };
            var cancel = new Button { Text = "Cancel", Width = 90, DialogResult = DialogResult.Cancel };
            buttons.Controls.Add(cancel); buttons.Controls.Add(ok);
            root.Controls.Add(buttons, 0, 7); root.SetColumnSpan(buttons, 2);
            Controls.Add(root);
            AcceptButton = ok; CancelButton = cancel;

            _unit.Items.AddRange(new object[] { "Months", "Years" });
            _name.Text = schedule.Name;
            _entire.Checked = schedule.ScopeType != "LocationSubtree";
            _location.Checked = !_entire.Checked;
            _locationId = schedule.LocationId;
            _locationPath.Text = schedule.LocationPathSnapshot ?? string.Empty;
            _descendants.Checked = schedule.IncludeDescendants;
            _interval.Value = Math.Max(1, Math.Min(120, schedule.IntervalValue));
            _unit.SelectedItem = string.Equals(schedule.IntervalUnit, "Years", StringComparison.OrdinalIgnoreCase) ? "Years" : "Months";
            _nextDue.Value = schedule.NextDueAt.LocalDateTime;
            _enabled.Checked = schedule.Enabled;
            choose.Click += (_, _) =>
            {
                using var picker = new CollectionLocationPickerDialog(_locations, _locationId, "Select Inventory Location");
                if (picker.ShowDialog(this) != DialogResult.OK || picker.SelectedLocation is null) return;
                _locationId = picker.SelectedLocation.Id;
                _locationPath.Text = CollectionLocationStore.GetDisplayPath(_locations, _locationId);
                _location.Checked = true;
            };
            ok.Click += (_, _) => Accept();
        }

        private void Accept()
        {
            if (string.IsNullOrWhiteSpace(_name.Text))
            {
                MessageBox.Show(this, "Enter a name for the schedule.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (_location.Checked && _locationId is null)
            {
                MessageBox.Show(this, "Choose the location to inventory.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            _schedule.Name = _name.Text.Trim();
            _schedule.ScopeType = _location.Checked ? "LocationSubtree" : "EntireCollection";
            _schedule.LocationId = _location.Checked ? _locationId : null;
            _schedule.LocationPathSnapshot = _location.Checked ? _locationPath.Text : null;
            _schedule.IncludeDescendants = _location.Checked && _descendants.Checked;
            _schedule.IntervalValue = (int)_interval.Value;
            _schedule.IntervalUnit = _unit.SelectedItem as string ?? "Months";
            _schedule.NextDueAt = new DateTimeOffset(DateTime.SpecifyKind(_nextDue.Value.Date, DateTimeKind.Local));
            _schedule.Enabled = _enabled.Checked;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
