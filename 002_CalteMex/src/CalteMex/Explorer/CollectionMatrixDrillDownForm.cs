/*
 * Shows the specimen summaries behind one Collection Matrix selection in a read-only grid and
 * routes them onward through caller-supplied callbacks. The constructor builds the header, grid
 * and toolbar, then fills one row per summary and keeps that summary in the row's Tag. Opening
 * reads the Tag of the current row and passes its path to the record callback. The Explorer and
 * Search hand-offs collect the distinct existing paths, close the dialog and pass those paths with
 * the scope title to the matching callback. A separate init-only type carries a collection name,
 * filter text, creation time and heat-map flag with defaults.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CalteMex.Analytics;
using CalteMex.Help.WinForms;
using CalteMex.Theming;

namespace CalteMex.Explorer;

public sealed class CollectionMatrixDrillDownForm : Form
{
    private const int HelpContextId = 9782;

    private readonly IReadOnlyList<AnalyticsRecordSummary> _records;
    private readonly Action<string> _openRecord;
    private readonly Action<IReadOnlyList<string>, string>? _openExplorer;
    private readonly Action<IReadOnlyList<string>, string>? _openSearch;
    private readonly string _scopeTitle;
    private readonly DataGridView _grid = new();
    private readonly Label _summary = new();

    public CollectionMatrixDrillDownForm(
        string scopeTitle,
        string countDescription,
        IReadOnlyList<AnalyticsRecordSummary> records,
        Action<string> openRecord,
        Action<IReadOnlyList<string>, string>? openExplorer,
        Action<IReadOnlyList<string>, string>? openSearch)
    {
        // A blank or whitespace title falls back to a fixed caption; otherwise the trimmed title
        // is used in the window text, the header label and both hand-off callbacks.
        _scopeTitle = string.IsNullOrWhiteSpace(scopeTitle) ? "Collection Matrix selection" : scopeTitle.Trim();
        // Records and the open-record callback are required; the two hand-off callbacks may be
        // null, which disables their buttons.
        _records = records ?? throw new ArgumentNullException(nameof(records));
        _openRecord = openRecord ?? throw new ArgumentNullException(nameof(openRecord));
        _openExplorer = openExplorer;
        _openSearch = openSearch;
        Text = "Collection Matrix Drill-down — " + _scopeTitle;
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(900, 500);
        Size = new Size(1180, 680);
        KeyPreview = true;
        HtmlHelpService.SetContext(this, HelpContextId);
        // Layout must run before PopulateRows, because the grid columns created in ConfigureGrid
        // must exist before Rows.Add is given six values.
        BuildLayout(countDescription);
        PopulateRows();
        ApplicationThemeManager.Register(this);
    }

    private void BuildLayout(string countDescription)
    {
        var header = new TableLayoutPanel { Dock = DockStyle.Top, Height = 84, Padding = new Padding(14, 10, 14, 6), ColumnCount = 1, RowCount = 2 };
        header.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        header.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        header.Controls.Add(new Label
        {
            Text = _scopeTitle,
            Dock = DockStyle.Fill,
            Font = new Font(Font.FontFamily, 13, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);
        _summary.Text = countDescription;
        _summary.Dock = DockStyle.Fill;
        _summary.TextAlign = ContentAlignment.MiddleLeft;
        _summary.AutoEllipsis = true;
        header.Controls.Add(_summary, 0, 1);
        ConfigureGrid();
        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(10, 7, 10, 5), FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        var open = new Button { Text = "Open Specimen", AutoSize = true };
        // Enabled state is decided once at build time: a callback must be present and at least one
        // record supplied.
        var openExplorer = new Button { Text = "Open in Collection Explorer", AutoSize = true, Enabled = _openExplorer != null && _records.Count > 0 };
        var openSearch = new Button { Text = "Open in Search Collection", AutoSize = true, Enabled = _openSearch != null && _records.Count > 0 };
        var help = new Button { Text = "?", AutoSize = true };
        var close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
        toolbar.Controls.Add(open);
        toolbar.Controls.Add(openExplorer);
        toolbar.Controls.Add(openSearch);
        toolbar.Controls.Add(help);
        toolbar.Controls.Add(close);
        open.Click += (_, _) => OpenSelected();
        openExplorer.Click += (_, _) => OpenInCollectionExplorer();
        openSearch.Click += (_, _) => OpenInSearchCollection();
        help.Click += (_, _) => HtmlHelpService.ShowContext(this, HelpContextId);
        // RowIndex is -1 for the column header, so this guard keeps a header double-click, which
        // sorts, from opening a record.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) OpenSelected(); };
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.F1)
            {
                HtmlHelpService.ShowContext(this, HelpContextId);
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Enter && !_grid.IsCurrentCellInEditMode)
            {
                OpenSelected();
                e.Handled = true;
            }
        };
        AcceptButton = open;
        // Escape triggers the Close button, whose Cancel DialogResult closes the form.
        CancelButton = close;
        // WinForms docks the last-added controls first, so the header and toolbar take their edges
        // and the Fill-docked grid gets the remaining space.
        Controls.Add(_grid);
        Controls.Add(toolbar);
        Controls.Add(header);
    }

    private void ConfigureGrid()
    {
        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AllowUserToResizeRows = false;
        _grid.MultiSelect = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.RowHeadersVisible = false;
        _grid.AutoGenerateColumns = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // The column order here is the positional order that PopulateRows passes to Rows.Add.
        AddColumn("Inventory", "Inventory", 110);
        AddColumn("Taxon", "Scientific name", 220);
        AddColumn("Period", "Period", 115);
        AddColumn("Formation", "Formation", 180);
        AddColumn("Locality", "Locality", 180);
        AddColumn("Site", "Site", 90);
    }

    private void AddColumn(string name, string header, int minWidth)
    {
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = name,
            HeaderText = header,
            ReadOnly = true,
            MinimumWidth = minWidth,
            SortMode = DataGridViewColumnSortMode.Automatic
        });
    }

    private void PopulateRows()
    {
        _grid.Rows.Clear();

        foreach (AnalyticsRecordSummary record in _records)
        {
            // Rows.Add returns the new row's index, which is used to attach the summary to that
            // row.
            int index = _grid.Rows.Add(
                record.InventoryNumber,
                record.ScientificName,
                record.Period,
                record.Formation,
                record.Locality,
                record.SiteCode);
            _grid.Rows[index].Tag = record;
        }

        if (_grid.Rows.Count > 0)
        {
            // Selects the first row so Enter works at once; with no records nothing is selected
            // and OpenSelected just returns.
            _grid.Rows[0].Selected = true;
        }
    }

    private void OpenSelected()
    {
        // With no current row, or a Tag that is not a summary, nothing happens.
        if (_grid.CurrentRow?.Tag is not AnalyticsRecordSummary record)
        {
            return;
        }

        // A blank path or a file missing from disk gives a warning, and the record callback is not
        // called.
        if (string.IsNullOrWhiteSpace(record.Path) || !File.Exists(record.Path))
        {
            MessageBox.Show(this, "The specimen record is no longer available:\n\n" + record.Path,
                "Collection Matrix", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        _openRecord(record.Path);
    }

    /// <summary>
    /// Drops blank and missing paths, then keeps the first of any case-insensitive duplicates, so
    /// "A.xml" and "a.xml" give one entry. The result can be empty even when the buttons are
    /// enabled.
    /// </summary>
    private IReadOnlyList<string> RecordPaths() =>
        _records.Select(r => r.Path)
            .Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    private void OpenInCollectionExplorer()
    {
        IReadOnlyList<string> paths = RecordPaths();
        // The path list is built before the dialog closes, and the callback runs only after Close.
        Close();
        _openExplorer?.Invoke(paths, _scopeTitle);
    }

    private void OpenInSearchCollection()
    {
        IReadOnlyList<string> paths = RecordPaths();
        Close();
        _openSearch?.Invoke(paths, _scopeTitle);
    }
}

/// <summary>
/// Presentation details for a matrix view, set only at initialisation; GeneratedAt defaults to
/// local time when the object is created.
/// </summary>
public sealed class CollectionMatrixPresentationContext
{
    public string CollectionName { get; init; } = string.Empty;
    public string FilterSummary { get; init; } = "None";
    public DateTime GeneratedAt { get; init; } = DateTime.Now;
    public bool HeatMapEnabled { get; init; }
}
