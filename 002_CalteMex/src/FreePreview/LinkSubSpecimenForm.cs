/*
 * Modal picker that lets the user choose one existing specimen record to link as a sub-specimen.
 * The constructor builds a filter box, a read-only single-row grid and Link/Cancel buttons, then
 * fills the grid from a private copy of the records. Each keystroke in the filter rebuilds the
 * grid, and each row carries its record in Tag. The caller reads SelectedRecord after the dialog
 * returns OK, either from the Link button or from a double-click on a row.
 */
using CalteMex.SpecimenStructures;
using CalteMex.Theming;

namespace FreePreview;

internal sealed class LinkSubSpecimenForm : Form
{
    private readonly List<SpecimenStructureRecordInfo> _all;
    private readonly DataGridView _grid = new();
    private readonly TextBox _filter = new();

    public LinkSubSpecimenForm(IEnumerable<SpecimenStructureRecordInfo> records)
    {
        // Copies the sequence once so later filtering works on a fixed list and the caller's
        // enumerable is enumerated only here.
        _all = records.ToList();
        Text = "Link Existing Specimen as Sub-specimen";
        StartPosition = FormStartPosition.CenterParent;
        Width = 820;
        Height = 560;
        MinimizeBox = false;
        ShowInTaskbar = false;
        TableLayoutPanel top = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 44,
            Padding = new Padding(10, 8, 10, 4),
            ColumnCount = 2
        };
        top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        top.Controls.Add(new Label
        {
            Text = "Find specimen",
            AutoSize = true,
            Anchor = AnchorStyles.Left
        }, 0, 0);
        _filter.Dock = DockStyle.Fill;
        _filter.PlaceholderText = "inventory number, taxon, file...";
        _filter.TextChanged += OnFilterTextChanged;
        top.Controls.Add(_filter, 1, 0);
        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.MultiSelect = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.RowHeadersVisible = false;
        _grid.AutoGenerateColumns = false;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Inventory", Width = 120 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Taxon", Width = 230 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "Record",
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            MinimumWidth = 250
        });
        _grid.CellDoubleClick += OnGridCellDoubleClick;
        FlowLayoutPanel buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 50,
            Padding = new Padding(8),
            FlowDirection = FlowDirection.RightToLeft
        };
        Button link = new Button
        {
            Text = "Link selected",
            DialogResult = DialogResult.OK,
            AutoSize = true
        };
        Button cancel = new Button
        {
            Text = "Cancel",
            DialogResult = DialogResult.Cancel,
            AutoSize = true
        };
        link.Click += OnLinkClick;
        buttons.Controls.Add(link);
        buttons.Controls.Add(cancel);
        // The fill-docked grid is added before the top and bottom panels so WinForms lays those
        // out first and the grid takes only the space left between them.
        Controls.Add(_grid);
        Controls.Add(top);
        Controls.Add(buttons);
        AcceptButton = link;
        CancelButton = cancel;
        // Fills the grid and preselects the first row before the dialog is shown.
        RefreshGrid();
        ApplicationThemeManager.Register(this);
    }

    /// <summary>
    /// Returns null unless exactly one row is selected, and takes the record straight from the
    /// row's Tag rather than matching the displayed text.
    /// </summary>
    public SpecimenStructureRecordInfo? SelectedRecord =>
        _grid.SelectedRows.Count == 1 ? _grid.SelectedRows[0].Tag as SpecimenStructureRecordInfo : null;

    private void RefreshGrid()
    {
        // Trimming means a whitespace-only filter shows every record.
        string filter = _filter.Text.Trim();
        IEnumerable<SpecimenStructureRecordInfo> items = _all;
        if (filter.Length > 0)
        {
            // Matches a case-insensitive substring against inventory number, taxon, display name
            // or file name, so text absent from the visible columns, such as part of DisplayName,
            // can still match.
            items = items.Where(record => record.InventoryNumber.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
                || record.Taxon.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
                || record.DisplayName.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
                || System.IO.Path.GetFileName(record.Path).Contains(filter, StringComparison.CurrentCultureIgnoreCase));
        }
        // Rows are rebuilt from scratch on every filter change, which also drops the previous
        // selection.
        _grid.Rows.Clear();
        foreach (SpecimenStructureRecordInfo item in items)
        {
            int row = _grid.Rows.Add(item.InventoryOrFile, item.Taxon, System.IO.Path.GetFileName(item.Path));
            _grid.Rows[row].Tag = item;
        }
        // Selecting the first match lets Enter, via AcceptButton, link the top result without a
        // click.
        if (_grid.Rows.Count > 0)
        {
            _grid.Rows[0].Selected = true;
        }
    }

    private void OnFilterTextChanged(object? sender, EventArgs e) => RefreshGrid();

    private void OnGridCellDoubleClick(object? sender, DataGridViewCellEventArgs e)
    {
        // Double-clicking the column header gives RowIndex -1 and is ignored.
        if (e.RowIndex >= 0)
        {
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    private void OnLinkClick(object? sender, EventArgs e)
    {
        // The button has already set the form's DialogResult to OK before Click fires, so
        // resetting it to None keeps the dialog open when no row is selected, for example when the
        // filter matches nothing.
        if (SelectedRecord == null)
        {
            DialogResult = DialogResult.None;
        }
    }
}
