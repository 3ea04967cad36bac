/*
 * Lets the user edit, in a grid, a list of external taxon search definitions held in a shared
 * settings object. The constructor makes sure the settings hold a search list, normalizes it and
 * binds clones of it to the grid. Add, edit, delete, reorder and restore then change only that
 * working copy, and each completed change calls the host's markDirty callback. Only SaveSearches
 * writes the list back to the settings, again as clones, followed by a second normalization. The
 * grid's current row decides which buttons are enabled, and the edit, delete and move actions act
 * on that row.
 */
using CalteMex;
using CalteMex.Taxonomy.Descriptions;
using FreePreview;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace PhoneScanner;

internal sealed class TaxonSearchOptionsPage : UserControl
{
    /// <summary>
    /// Shared with the host; only the constructor and SaveSearches change its search list.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly Action _markDirty;
    /// <summary>
    /// Working copy bound to the grid, so adds, removals and replacements here show in the grid
    /// without a manual refresh.
    /// </summary>
    private readonly BindingList<ExternalTaxonSearchDefinition> _items;

    private readonly DataGridView _grid = new();
    private readonly Button _btnAdd = new();
    private readonly Button _btnEdit = new();
    private readonly Button _btnDelete = new();
    private readonly Button _btnMoveUp = new();
    private readonly Button _btnMoveDown = new();
    private readonly Button _btnRestoreDefaults = new();

    public TaxonSearchOptionsPage(AppSettings settings, Action markDirty)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _markDirty = markDirty ?? throw new ArgumentNullException(nameof(markDirty));

        // Settings may have no search list yet; one is created before it is normalized and read.
        _settings.ExternalTaxonSearches ??= ExternalTaxonSearchSettings.CreateDefault();
        TaxonSearchUtilities.NormalizeSearches(_settings.ExternalTaxonSearches);
        // Clones keep the settings' own instances untouched if the page is closed without saving.
        _items = new BindingList<ExternalTaxonSearchDefinition>(
            _settings.ExternalTaxonSearches.Searches.Select(search => search.Clone()).ToList());

        Dock = DockStyle.Top;
        Height = 535;
        MinimumSize = new Size(720, 500);

        BuildLayout();
        // Runs after the grid is bound, so the starting button state follows whatever row is
        // current.
        UpdateButtons();
    }

    public void SaveSearches()
    {
        _settings.ExternalTaxonSearches ??= ExternalTaxonSearchSettings.CreateDefault();
        // Cloning again means later edits on the page do not change what was just saved;
        // normalization runs on the list as stored.
        _settings.ExternalTaxonSearches.Searches = _items.Select(search => search.Clone()).ToList();
        TaxonSearchUtilities.NormalizeSearches(_settings.ExternalTaxonSearches);
    }

    private void BuildLayout()
    {
        // Clearing first keeps a repeat call from stacking a second copy of the layout.
        Controls.Clear();

        Label title = new Label
        {
            Dock = DockStyle.Top,
            Height = 68,
            AutoSize = false,
            Text = "Configure the web searches available from Taxonomy Manager and Taxon Search. Use [taxon] in the Search string for the selected taxon's name. Use [search] in the URL where the generated search text should be inserted. Each search can URL-encode that text or keep reserved characters literal.",
            Padding = new Padding(0, 0, 0, 8)
        };

        ConfigureGrid();

        FlowLayoutPanel buttonPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 78,
            AutoSize = false,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Padding = new Padding(0, 10, 0, 0)
        };

        ConfigureButton(_btnAdd, "Add...", AddSearch);
        ConfigureButton(_btnEdit, "Edit...", EditSearch);
        ConfigureButton(_btnDelete, "Delete", DeleteSearch);
        ConfigureButton(_btnMoveUp, "Move Up", MoveUp);
        ConfigureButton(_btnMoveDown, "Move Down", MoveDown);
        ConfigureButton(_btnRestoreDefaults, "Restore CalteMex Defaults", RestoreDefaults, 205);

        buttonPanel.Controls.Add(_btnAdd);
        buttonPanel.Controls.Add(_btnEdit);
        buttonPanel.Controls.Add(_btnDelete);
        buttonPanel.Controls.Add(_btnMoveUp);
        buttonPanel.Controls.Add(_btnMoveDown);
        buttonPanel.Controls.Add(_btnRestoreDefaults);

        Panel gridHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 4, 0, 4) };
        gridHost.Controls.Add(_grid);

        // WinForms docks controls in reverse order of addition, so the title and button panel take
        // their edges first and the Fill host gets what remains.
        Controls.Add(gridHost);
        Controls.Add(buttonPanel);
        Controls.Add(title);
    }

    private void ConfigureGrid()
    {
        _grid.Dock = DockStyle.Fill;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AllowUserToResizeRows = true;
        // Only the five declared columns appear, each bound to a property by DataPropertyName.
        _grid.AutoGenerateColumns = false;
        _grid.BackgroundColor = SystemColors.Window;
        _grid.BorderStyle = BorderStyle.FixedSingle;
        _grid.MultiSelect = false;
        // Cells cannot be edited in place; every change goes through the dialog or the buttons.
        _grid.ReadOnly = true;
        _grid.RowHeadersVisible = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        // Fill weights are relative: 22, 31, 39, 8 and 8 sum to 108, so the URL column gets about
        // 31/108 of the width.
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;

        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = "Name",
            HeaderText = "Button name",
            FillWeight = 22f
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = "Url",
            HeaderText = "URL",
            FillWeight = 31f,
            DefaultCellStyle = new DataGridViewCellStyle { WrapMode = DataGridViewTriState.True }
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = "SearchString",
            HeaderText = "Search string",
            FillWeight = 39f,
            DefaultCellStyle = new DataGridViewCellStyle { WrapMode = DataGridViewTriState.True }
        });
        _grid.Columns.Add(new DataGridViewCheckBoxColumn
        {
            DataPropertyName = "EncodeSearchText",
            HeaderText = "Encode",
            FillWeight = 8f
        });
        _grid.Columns.Add(new DataGridViewCheckBoxColumn
        {
            DataPropertyName = "Enabled",
            HeaderText = "Enabled",
            FillWeight = 8f
        });

        _grid.DataSource = _items;
        _grid.SelectionChanged += Grid_SelectionChanged;
        _grid.CellDoubleClick += Grid_CellDoubleClick;
    }

    /// <summary>
    /// The lambda adapts a parameterless Action to the Click event; the Restore button passes 205
    /// because its text is longer than the 105 default allows.
    /// </summary>
    private static void ConfigureButton(Button button, string text, Action click, int width = 105)
    {
        button.Text = text;
        button.Width = width;
        button.Height = 30;
        button.Margin = new Padding(0, 0, 8, 6);
        button.Click += (object? _sender, EventArgs _e) => click();
    }

    /// <summary>
    /// Null when there is no current row or its bound item is not a search definition.
    /// </summary>
    private ExternalTaxonSearchDefinition? SelectedSearch => _grid.CurrentRow?.DataBoundItem as ExternalTaxonSearchDefinition;

    /// <summary>
    /// -1 means no current row; callers treat it as nothing selected.
    /// </summary>
    private int SelectedIndex => _grid.CurrentRow?.Index ?? -1;

    private void AddSearch()
    {
        // Prefilled template shown in the dialog; it is added only if the dialog returns OK with a
        // result.
        ExternalTaxonSearchDefinition criteria = new ExternalTaxonSearchDefinition
        {
            Name = "My Taxon Search",
            Url = "https://www.google.com/search?q=[search]",
            SearchString = "[taxon] fossil paleontology identification",
            EncodeSearchText = true,
            Enabled = true
        };

        using (TaxonSearchDialog edt = new TaxonSearchDialog(criteria, true))
        {
            // Cancel, or OK without a result, leaves the list unchanged and the page not dirty.
            if ((edt.ShowDialog(this) != DialogResult.OK) || (edt.Result == null))
            {
                return;
            }

            _items.Add(edt.Result);
            SelectRow(_items.Count - 1);
            _markDirty();
        }
    }

    private void EditSearch()
    {
        ExternalTaxonSearchDefinition? search = SelectedSearch;
        int index = SelectedIndex;

        if ((search == null) || (index < 0))
        {
            return;
        }

        // The dialog gets a clone, so cancelling leaves the bound item as it was.
        using (TaxonSearchDialog edt = new TaxonSearchDialog(search.Clone(), false))
        {
            if ((edt.ShowDialog(this) != DialogResult.OK) || (edt.Result == null))
            {
                return;
            }

            // Assigning by index replaces the item in place, keeping its position in the order.
            _items[index] = edt.Result;
            SelectRow(index);
            _markDirty();
        }
    }

    private void DeleteSearch()
    {
        ExternalTaxonSearchDefinition? search = SelectedSearch;
        int index = SelectedIndex;

        if ((search == null) || (index < 0))
        {
            return;
        }

        // Button2 makes No the default, so pressing Enter does not delete.
        if (MessageBox.Show(this, $"Delete the taxon search '{search.Name}'?",
                "External Taxon Searches", MessageBoxButtons.YesNo,
                MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }

        _items.RemoveAt(index);

        if (_items.Count > 0)
        {
            // Selects the row that moved into the gap, or the new last row: deleting index 4 of 5
            // leaves 4 items, and Min(4, 3) selects index 3.
            SelectRow(Math.Min(index, _items.Count - 1));
        }

        _markDirty();
        // Called directly because the list may now be empty with no row current.
        UpdateButtons();
    }

    /// <summary>
    /// Step is -1 or +1; a move past either end, such as index 0 with step -1 giving target -1,
    /// does nothing.
    /// </summary>
    private void MoveSelected(int _step)
    {
        int index = SelectedIndex;
        int target = index + _step;

        if ((index < 0) || (target < 0) || (target >= _items.Count))
        {
            return;
        }

        ExternalTaxonSearchDefinition search = _items[index];
        // Remove then insert: moving index 2 down gives target 3, and inserting at 3 into the
        // shortened list places it just after its former neighbour.
        _items.RemoveAt(index);
        _items.Insert(target, search);
        SelectRow(target);
        _markDirty();
    }

    private void RestoreDefaults()
    {
        DialogResult result = MessageBox.Show(this,
            "Restore the CalteMex default external taxon search?\r\n\r\nThis replaces the current list in this Options page. The change is not saved until you click Apply or OK.",
            "Restore CalteMex Defaults",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button2);

        if (result != DialogResult.Yes)
        {
            return;
        }

        // The working list is replaced outright; the settings change only when SaveSearches runs.
        _items.Clear();
        foreach (ExternalTaxonSearchDefinition search in ExternalTaxonSearchSettings.CreateDefaultSearches())
        {
            _items.Add(search);
        }

        if (_items.Count > 0)
        {
            SelectRow(0);
        }

        _markDirty();
        UpdateButtons();
    }

    /// <summary>
    /// Indexes outside the grid's rows are ignored, so callers can pass a computed index without
    /// checking it.
    /// </summary>
    private void SelectRow(int _index)
    {
        if ((_index < 0) || (_index >= _grid.Rows.Count))
        {
            return;
        }

        _grid.ClearSelection();
        _grid.Rows[_index].Selected = true;
        // Setting CurrentCell moves CurrentRow, which SelectedIndex and SelectedSearch read.
        _grid.CurrentCell = _grid.Rows[_index].Cells[0];
    }

    /// <summary>
    /// Add is never disabled. With 3 items and index 2 selected, Move Up is enabled and Move Down
    /// is not, since 2 is not below 3 - 1.
    /// </summary>
    private void UpdateButtons()
    {
        int index = SelectedIndex;
        bool selected = (index >= 0) && (index < _items.Count);

        _btnEdit.Enabled = selected;
        _btnDelete.Enabled = selected;
        _btnMoveUp.Enabled = selected && (index > 0);
        _btnMoveDown.Enabled = selected && (index >= 0) && (index < _items.Count - 1);
    }

    private void MoveUp()
    {
        MoveSelected(-1);
    }

    private void MoveDown()
    {
        MoveSelected(1);
    }

    private void Grid_SelectionChanged(object? _sender, EventArgs _e)
    {
        UpdateButtons();
    }

    private void Grid_CellDoubleClick(object? _sender, DataGridViewCellEventArgs _e)
    {
        // A header double-click has RowIndex -1 and is ignored.
        if (_e.RowIndex >= 0)
        {
            EditSearch();
        }
    }
}
