/*
 * Routes grid and button events to the form's list-editing methods, so each user action ends in
 * one of them. The only direct grid edit is the Enabled checkbox, which is copied into the
 * matching _items entry and marks the list changed.
 */
using System;
using System.Windows.Forms;

namespace CalteMex.OnlineResources
{
    public sealed partial class OnlineResourcesManagerForm
    {
        private void Grid_SelectionChanged(object? sender, EventArgs e) => UpdateButtons();

        /// <summary>
        /// Commits a checkbox toggle at once so CellValueChanged fires now rather than when the
        /// cell loses focus.
        /// </summary>
        private void Grid_CurrentCellDirtyStateChanged(object? sender, EventArgs e)
        {
            if (_grid.IsCurrentCellDirty && _grid.CurrentCell is DataGridViewCheckBoxCell)
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        }

        private void Grid_CellValueChanged(object? sender, DataGridViewCellEventArgs e)
        {
            // Ignores rows written by RefreshGrid, header cells, out-of-range rows and every
            // column but Enabled.
            if (_refreshingGrid || e.RowIndex < 0 || e.RowIndex >= _items.Count || e.ColumnIndex != _grid.Columns["Enabled"]?.Index)
                return;

            _items[e.RowIndex].Enabled = _grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value is bool enabled && enabled;
            MarkDirty();
        }

        private void Grid_CellDoubleClick(object? sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex >= 0) EditSelected();
        }

        private void AddButton_Click(object? sender, EventArgs e) => AddItem();
        private void EditButton_Click(object? sender, EventArgs e) => EditSelected();
        private void DeleteButton_Click(object? sender, EventArgs e) => DeleteSelected();
        private void MoveUpButton_Click(object? sender, EventArgs e) => MoveSelected(-1);
        private void MoveDownButton_Click(object? sender, EventArgs e) => MoveSelected(1);
        private void TestButton_Click(object? sender, EventArgs e) => TestSelected();
        private void RestoreButton_Click(object? sender, EventArgs e) => RestoreDefaults();
        private void ApplyButton_Click(object? sender, EventArgs e) => Save(false);

        /// <summary>
        /// OK closes only when Save succeeds, so a failed save keeps the dialog open.
        /// </summary>
        private void OkButton_Click(object? sender, EventArgs e)
        {
            if (Save(false))
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        }
    }
}
