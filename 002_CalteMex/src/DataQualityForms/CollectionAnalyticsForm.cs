/*
 * A dialog lists the records behind one analytics metric in a read-only grid sorted by display
 * name, and stores each summary in its row's Tag. A double-click on a row or the Open specimen
 * button recovers the summary from that Tag. OpenRecord then checks that the file still exists
 * before handing its path to the caller's callback, so the form itself never opens a record. Close
 * dismisses the form through its DialogResult.
 */
using CalteMex.Analytics;
using CalteMex.Theming;

namespace DataQualityForms
{
    /// <summary>
    /// Displays compact, per-record detail for one selected analytics metric.
    /// </summary>
    internal sealed class CollectionAnalyticsForm : Form
    {
        /// <summary>
        /// Receives record.Path, and is called only after File.Exists has confirmed the file is
        /// present.
        /// </summary>
        private readonly Action<string> _openRecord;
        private readonly DataGridView _grid = new();

        public CollectionAnalyticsForm(
            string title,
            IReadOnlyList<AnalyticsRecordSummary> records,
            Action<string> openRecord)
        {
            _openRecord = openRecord;
            Text = $"Collection Analytics — {title}";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(780, 480);
            Size = new Size(980, 620);

            _grid.Dock = DockStyle.Fill;
            _grid.ReadOnly = true;
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.MultiSelect = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.RowHeadersVisible = false;
            _grid.AutoGenerateColumns = false;
            // Column order must match the argument order passed to Rows.Add below.
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Inventory", Width = 190 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Taxon", Width = 220 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Formation", Width = 220 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Locality", Width = 180 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Record file", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 220 });

            // Sorts by DisplayName using the current culture and ignoring case, so the inventory
            // numbers and file-name fallbacks are ordered together.
            foreach (var record in records.OrderBy(static x => x.DisplayName, StringComparer.CurrentCultureIgnoreCase))
            {
                var rowIndex = _grid.Rows.Add(
                    record.DisplayName,
                    record.Taxon,
                    record.Formation,
                    record.Locality,
                    Path.GetFileName(record.Path));
                // The Tag keeps the whole summary, so the open handlers get Path without parsing
                // the displayed cells.
                _grid.Rows[rowIndex].Tag = record;
            }

            // Header double-clicks report RowIndex -1, and OpenRow's bounds check ignores them.
            _grid.CellDoubleClick += (_, e) => OpenRow(e.RowIndex);

            // RightToLeft flow puts the first-added Close button at the far right, with Open to
            // its left.
            var footer = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 48,
                Padding = new Padding(8),
                FlowDirection = FlowDirection.RightToLeft
            };
            var close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
            var open = new Button { Text = "Open specimen", AutoSize = true };
            open.Click += (_, _) => OpenSelectedRecord();
            footer.Controls.Add(close);
            footer.Controls.Add(open);

            // The footer is added after the grid, so docking reserves the bottom strip for it and
            // the filled grid takes the rest.
            Controls.Add(_grid);
            Controls.Add(footer);
            ApplicationThemeManager.Register(this);
        }

        private void OpenSelectedRecord()
        {
            // Acts only when exactly one row is selected; with MultiSelect off, that means any
            // selected row.
            if (_grid.SelectedRows.Count == 1 && _grid.SelectedRows[0].Tag is AnalyticsRecordSummary record)
                OpenRecord(record);
        }

        private void OpenRow(int rowIndex)
        {
            if (rowIndex >= 0 && rowIndex < _grid.Rows.Count && _grid.Rows[rowIndex].Tag is AnalyticsRecordSummary record)
                OpenRecord(record);
        }

        private void OpenRecord(AnalyticsRecordSummary record)
        {
            // The file may have been moved or deleted since the scan; the user is warned and the
            // callback is skipped.
            if (!File.Exists(record.Path))
            {
                MessageBox.Show(this, "The record file is no longer available:\n\n" + record.Path, "Collection Analytics", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _openRecord(record.Path);
        }
    }
}
