/*
 * Provides a dialog for editing the Resources list: a grid of links with buttons to add, edit,
 * delete, reorder, open and reset them. The form works on its own copy of the stored links and
 * writes it back only through Save, which then reloads the normalized result. Adding, deleting,
 * moving and restoring all follow the same steps: change _items, Renumber, MarkDirty, then
 * RefreshGrid with the row to select. RefreshGrid rebuilds every row from _items and ends in
 * UpdateButtons, so after each refresh a row index equals a list index.
 */
using PhoneScanner;
using CalteMex;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CalteMex.OnlineResources
{
    public sealed partial class OnlineResourcesManagerForm : Form
    {
        /// <summary>
        /// Edits go to clones of the loaded links; if reading fails, LoadLinks has already
        /// substituted the defaults.
        /// </summary>
        private List<OnlineResourceLink> _items = OnlineResourceStore.LoadLinks().Select(link => link.Clone()).ToList();
        /// <summary>
        /// Set by MarkDirty and cleared only by a successful Save.
        /// </summary>
        private bool _dirty;
        /// <summary>
        /// True while RefreshGrid writes rows, so Grid_CellValueChanged ignores them.
        /// </summary>
        private bool _refreshingGrid;

        /// <summary>
        /// FullRowSelect without MultiSelect keeps at most one selected row, which SelectedIndex
        /// and SelectedItem rely on.
        /// </summary>
        private readonly DataGridView _grid = new() { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, ReadOnly = false, RowHeadersVisible = false, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoGenerateColumns = false };
        private readonly Button _add = new() { Text = "Add...", AutoSize = true };
        private readonly Button _edit = new() { Text = "Edit...", AutoSize = true };
        private readonly Button _delete = new() { Text = "Delete", AutoSize = true };
        private readonly Button _moveUp = new() { Text = "Move up", AutoSize = true };
        private readonly Button _moveDown = new() { Text = "Move down", AutoSize = true };
        private readonly Button _test = new() { Text = "Open / Test", AutoSize = true };
        private readonly Button _restore = new() { Text = "Restore defaults", AutoSize = true };
        private readonly Button _ok = new() { Text = "OK", AutoSize = true };
        private readonly Button _cancel = new() { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        private readonly Button _apply = new() { Text = "Apply", AutoSize = true, Enabled = false };
        private readonly Label _location = new() { AutoSize = true, AutoEllipsis = true, Dock = DockStyle.Fill };

        public OnlineResourcesManagerForm()
        {
            Text = "CalteMex — Resources";
            StartPosition = FormStartPosition.CenterParent;
            Width = 1120;
            Height = 680;
            MinimumSize = new Size(860, 500);
            ShowIcon = false;

            ConfigureGrid();
            BuildLayout();
            WireEvents();
            RefreshGrid();
            UpdateButtons();

            AcceptButton = _ok;
            CancelButton = _cancel;
            Theming.ApplicationThemeManager.Register(this);
        }

        private void ConfigureGrid()
        {
            // Enabled is the only editable column and is found by this name; the six columns match
            // the order of values RefreshGrid passes to Rows.Add.
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Enabled", HeaderText = "Enabled", Width = 70 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "Name", Width = 175, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Category", HeaderText = "Category", Width = 125, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Type", HeaderText = "Type", Width = 85, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Target", HeaderText = "Web address / Local file", Width = 310, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Description", HeaderText = "Description", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 200, ReadOnly = true });
        }

        private void BuildLayout()
        {
            var note = new Label
            {
                Dock = DockStyle.Top,
                Height = 70,
                Padding = new Padding(12, 10, 12, 6),
                Text = "Keep useful websites and local reference files together in the Resources menu. You can type your own category names (for example, Quebec Geology, Books, or Identification Guides), and local PDF books open in your normal PDF reader.",
                AutoEllipsis = true
            };

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 45, Padding = new Padding(8, 6, 8, 4), FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
            buttons.Controls.AddRange(new Control[] { _add, _edit, _delete, _moveUp, _moveDown, _test, _restore });

            var pathPanel = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 38, Padding = new Padding(10, 5, 10, 4), ColumnCount = 2 };
            pathPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            pathPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            pathPanel.Controls.Add(new Label { Text = "Saved in:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
            _location.Text = OnlineResourceStore.FilePath;
            _location.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            pathPanel.Controls.Add(_location, 1, 0);

            // RightToLeft flow puts the first-added Cancel at the far right, with OK and then
            // Apply to its left.
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 54, Padding = new Padding(10), FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            bottom.Controls.Add(_cancel);
            bottom.Controls.Add(_ok);
            bottom.Controls.Add(_apply);

            // Docking is applied from the last-added control inward: bottom takes the bottom edge,
            // pathPanel sits above it, note takes the top with buttons beneath, and the grid fills
            // the rest.
            Controls.Add(_grid);
            Controls.Add(buttons);
            Controls.Add(note);
            Controls.Add(pathPanel);
            Controls.Add(bottom);
        }

        private void WireEvents()
        {
            _grid.SelectionChanged += Grid_SelectionChanged;
            _grid.CurrentCellDirtyStateChanged += Grid_CurrentCellDirtyStateChanged;
            _grid.CellValueChanged += Grid_CellValueChanged;
            _grid.CellDoubleClick += Grid_CellDoubleClick;
            _add.Click += AddButton_Click;
            _edit.Click += EditButton_Click;
            _delete.Click += DeleteButton_Click;
            _moveUp.Click += MoveUpButton_Click;
            _moveDown.Click += MoveDownButton_Click;
            _test.Click += TestButton_Click;
            _restore.Click += RestoreButton_Click;
            _apply.Click += ApplyButton_Click;
            _ok.Click += OkButton_Click;
        }

        /// <summary>
        /// Null unless exactly one row is selected and its index lies within _items.
        /// </summary>
        private OnlineResourceLink? SelectedItem => _grid.SelectedRows.Count == 1 && _grid.SelectedRows[0].Index >= 0 && _grid.SelectedRows[0].Index < _items.Count ? _items[_grid.SelectedRows[0].Index] : null;
        /// <summary>
        /// Unlike SelectedItem this does not check the upper bound, so callers compare with
        /// _items.Count themselves.
        /// </summary>
        private int SelectedIndex => _grid.SelectedRows.Count == 1 ? _grid.SelectedRows[0].Index : -1;

        private void AddItem()
        {
            // Pre-fills the selected row's category and an order past the end, e.g. 40 with three
            // items; Renumber reassigns it after the dialog.
            var resource = new OnlineResourceLink { Category = CurrentCategoryForNewItem(), ResourceType = "Web", Enabled = true, SortOrder = (_items.Count + 1) * 10 };
            using var dialog = new ResourceEditForm(resource, ExistingCategories());
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            _items.Add(dialog.Resource);
            Renumber();
            MarkDirty();
            RefreshGrid(_items.Count - 1);
        }

        private void EditSelected()
        {
            var index = SelectedIndex;
            if (index < 0 || index >= _items.Count) return;
            using var dialog = new ResourceEditForm(_items[index], ExistingCategories());
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // The dialog's result takes the old SortOrder before replacing the entry, so the item
            // keeps its position and no Renumber is needed.
            dialog.Resource.SortOrder = _items[index].SortOrder;
            _items[index] = dialog.Resource;
            MarkDirty();
            RefreshGrid(index);
        }

        private void DeleteSelected()
        {
            var index = SelectedIndex;
            var item = SelectedItem;
            if (index < 0 || item == null) return;
            if (MessageBox.Show(this, "Remove '" + item.Name + "' from Resources?", "Resources", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            _items.RemoveAt(index);
            Renumber();
            MarkDirty();
            // Deleting index 2 of three leaves two items and selects Math.Min(2, 1) = 1; emptying
            // the list gives -1 and no row is selected.
            RefreshGrid(Math.Min(index, _items.Count - 1));
        }

        private void MoveSelected(int direction)
        {
            var index = SelectedIndex;
            var target = index + direction;
            // Moving the first row up gives target -1 and moving the last row down gives target
            // Count; both are ignored.
            if (index < 0 || target < 0 || target >= _items.Count) return;
            (_items[index], _items[target]) = (_items[target], _items[index]);
            Renumber();
            MarkDirty();
            RefreshGrid(target);
        }

        private void TestSelected()
        {
            var item = SelectedItem;
            if (item != null) ResourceTargetHelper.OpenResource(this, item);
        }

        private void RestoreDefaults()
        {
            if (MessageBox.Show(this, "Replace the current list with the CalteMex default resources? Your custom categories and local files will be removed from this list.", "Restore Resources", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Replaces the working list with newly built defaults; nothing is written until Save.
            _items = OnlineResourceStore.DefaultLinks();
            Renumber();
            MarkDirty();
            RefreshGrid(0);
        }

        private bool Save(bool showMessage)
        {
            // With no pending changes nothing is written and the call counts as success.
            if (!_dirty) return true;
            try
            {
                OnlineResourceStore.SaveLinks(_items);
                // Reloads what was written so the grid shows the store's normalized form, such as
                // trimmed text and "Other" for blank categories, rather than the values as typed.
                _items = OnlineResourceStore.LoadLinks().Select(link => link.Clone()).ToList();
                _dirty = false;
                _apply.Enabled = false;
                // With no selection SelectedIndex is -1, Math.Min keeps -1, and RefreshGrid then
                // selects the first row.
                RefreshGrid(Math.Min(SelectedIndex, _items.Count - 1));
                if (showMessage) MessageBox.Show(this, "Resources were saved.", "Resources", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including validation errors from SaveLinks, is shown with its
                // message; _dirty stays set so the list can be corrected and saved again.
                MessageBox.Show(this, "CalteMex could not save the Resources list.\r\n\r\n" + ex.Message, "Resources", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        private void RefreshGrid(int selectedIndex = -1)
        {
            // Reset in finally so a failure while filling rows cannot leave later checkbox edits
            // ignored.
            _refreshingGrid = true;
            try
            {
                _grid.Rows.Clear();
                foreach (var item in _items)
                {
                    // One row per item in list order; the Tag holds the item's Id.
                    var row = _grid.Rows.Add(item.Enabled, item.Name, item.Category, item.DisplayType, item.Target, item.Description);
                    _grid.Rows[row].Tag = item.Id;
                }
                if (_items.Count > 0)
                {
                    // An index past the end is clamped to the last row, and -1 selects the first
                    // row.
                    var index = selectedIndex >= 0 ? Math.Min(selectedIndex, _items.Count - 1) : 0;
                    _grid.ClearSelection();
                    _grid.Rows[index].Selected = true;
                    // Setting CurrentCell makes the row current as well as selected and scrolls it
                    // into view.
                    _grid.CurrentCell = _grid.Rows[index].Cells[1];
                }
            }
            finally
            {
                _refreshingGrid = false;
            }
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            var index = SelectedIndex;
            var hasSelection = index >= 0 && index < _items.Count;
            _edit.Enabled = hasSelection;
            _delete.Enabled = hasSelection;
            _test.Enabled = hasSelection;
            // Up is off on the first row and Down on the last, the same bounds MoveSelected
            // ignores.
            _moveUp.Enabled = hasSelection && index > 0;
            _moveDown.Enabled = hasSelection && index < _items.Count - 1;
        }

        private void MarkDirty()
        {
            _dirty = true;
            _apply.Enabled = true;
        }

        private void Renumber()
        {
            // Orders become 10, 20, 30 and so on, the same spacing NormalizeLinks writes.
            for (var i = 0; i < _items.Count; i++) _items[i].SortOrder = (i + 1) * 10;
        }

        /// <summary>
        /// Offers categories already in use followed by fixed suggestions, dropping blanks and
        /// names that differ only in letter case.
        /// </summary>
        private IEnumerable<string> ExistingCategories() => _items.Select(link => link.Category).Where(category => !string.IsNullOrWhiteSpace(category)).Concat(new[] { "CalteMex", "Paleontology", "Taxonomy", "Geology", "Literature", "Books", "Identification Guides", "Community", "Other" }).Distinct(StringComparer.CurrentCultureIgnoreCase);

        private string CurrentCategoryForNewItem()
        {
            var item = SelectedItem;
            // Falls back to "Paleontology" when no row is selected or its category is blank.
            return item != null && !string.IsNullOrWhiteSpace(item.Category) ? item.Category : "Paleontology";
        }
    }
}
