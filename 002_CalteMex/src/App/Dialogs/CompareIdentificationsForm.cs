/*
 * Builds a read-only dialog that shows two identification history entries side by side in a
 * three-column grid: a field label, the older value and the newer value. The constructor creates
 * the columns and then adds one row per field through AddRow. AddRow normalizes each value with
 * DisplayValue and bolds rows whose normalized values differ. The column headers and the Date row
 * both come from FormatHistoryDate, and DescribeEntry adds a "Current" prefix for the live entry.
 * One Close button is both the accept and the cancel button, so Enter or Escape closes the dialog
 * with DialogResult.OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using CalteMex.Entities;

namespace App.Dialogs
{
    /// <summary>
    /// Side-by-side comparison of two identification history entries (current or superseded).
    /// </summary>
    internal sealed class CompareIdentificationsForm : Form
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CompareIdentificationsForm"/> class.
        /// </summary>
        /// <param name="older">The older identification snapshot.</param>
        /// <param name="newer">The newer identification snapshot (including current when applicable).</param>
        public CompareIdentificationsForm(IdentificationHistoryEntry older, IdentificationHistoryEntry newer)
        {
            // Both entries are read for the headers and every row below, so a null fails here
            // before any control is built.
            ArgumentNullException.ThrowIfNull(older);
            ArgumentNullException.ThrowIfNull(newer);

            Text = "Compare Identifications";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(760, 560);
            MinimumSize = new Size(620, 440);

            var grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                AutoGenerateColumns = false,
                RowHeadersVisible = false,
                BackgroundColor = SystemColors.Window,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
            };

            // The Field column has a fixed width. The two value columns split the remaining width
            // equally because each has a FillWeight of 50. They wrap long text, so the AllCells
            // row sizing makes rows taller instead of cutting text off.
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Field",
                Width = 125,
                SortMode = DataGridViewColumnSortMode.NotSortable,
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = DescribeEntry(older),
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                FillWeight = 50,
                SortMode = DataGridViewColumnSortMode.NotSortable,
                DefaultCellStyle = new DataGridViewCellStyle { WrapMode = DataGridViewTriState.True },
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = DescribeEntry(newer),
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                FillWeight = 50,
                SortMode = DataGridViewColumnSortMode.NotSortable,
                DefaultCellStyle = new DataGridViewCellStyle { WrapMode = DataGridViewTriState.True },
            });

            // The order of these calls is the order of the rows. Sorting is turned off on every
            // column, so this order never changes.
            AddRow(grid, "Identification", older.DisplayIdentification, newer.DisplayIdentification);
            AddRow(grid, "Date", FormatHistoryDate(older), FormatHistoryDate(newer));
            AddRow(grid, "Identified by", older.IdentifiedBy, newer.IdentifiedBy);
            AddRow(grid, "Confidence", older.Confidence, newer.Confidence);
            AddRow(grid, "Source", older.Source, newer.Source);
            AddRow(grid, "Kingdom", older.Kingdom, newer.Kingdom);
            AddRow(grid, "Phylum", older.Phylum, newer.Phylum);
            AddRow(grid, "Class", older.TaxonomicClass, newer.TaxonomicClass);
            AddRow(grid, "Order", older.Order, newer.Order);
            AddRow(grid, "Family", older.Family, newer.Family);
            AddRow(grid, "Genus", older.Genus, newer.Genus);
            AddRow(grid, "Species", older.Species, newer.Species);
            AddRow(grid, "Reason", older.Reason, newer.Reason);
            AddRow(grid, "Reference", older.Reference, newer.Reference);

            var closeButton = new Button
            {
                Text = "Close",
                DialogResult = DialogResult.OK,
                AutoSize = true,
                MinimumSize = new Size(90, 30),
            };

            var buttonPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 48,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(8),
            };
            buttonPanel.Controls.Add(closeButton);

            // WinForms lays out docked controls starting from the last one added. The bottom panel
            // therefore takes its strip first, and the filling grid gets the rest without going
            // under the button.
            Controls.Add(grid);
            Controls.Add(buttonPanel);
            AcceptButton = closeButton;
            CancelButton = closeButton;
        }

        private static string DescribeEntry(IdentificationHistoryEntry entry)
        {
            string dateText = FormatHistoryDate(entry);
            // The newer column reads "Current (yyyy-MM-dd)" only when that entry is flagged as
            // current. Otherwise the header is just the formatted date.
            return entry.IsCurrent ? $"Current ({dateText})" : dateText;
        }

        private static string FormatHistoryDate(IdentificationHistoryEntry entry)
        {
            // A stored approximate date is marked with "~"; an approximate entry without a date
            // shows "Date not recorded".
            if (entry.IdentificationDateIsApproximate)
                return entry.IdentificationDate != default ? "~" + entry.IdentificationDate.ToString("yyyy-MM-dd") : "Date not recorded";

            // A default DateTime counts as no date here and shows as a dash. An approximate entry
            // with no date shows "Date not recorded" instead.
            return entry.IdentificationDate != default
                ? entry.IdentificationDate.ToString("yyyy-MM-dd")
                : "—";
        }

        private static void AddRow(DataGridView grid, string label, string older, string newer)
        {
            var olderDisplay = DisplayValue(older);
            var newerDisplay = DisplayValue(newer);
            int rowIndex = grid.Rows.Add(label, olderDisplay, newerDisplay);

            // The strings compared are the ones already trimmed and with the dash filled in, and
            // case is ignored. A null value and a blank value both become "—", so that pair is not
            // bolded. In the Date row, a "~" marker on one side is enough to mark the row as
            // different.
            if (!string.Equals(olderDisplay, newerDisplay, StringComparison.OrdinalIgnoreCase))
            {
                // Each row that differs gets its own bold Font, built from the grid's current
                // font.
                grid.Rows[rowIndex].DefaultCellStyle.Font = new Font(
                    grid.Font,
                    FontStyle.Bold);
            }
        }

        private static string DisplayValue(string? text)
        {
            // Null, empty and whitespace-only text all show as an em dash. Any other text has its
            // surrounding whitespace removed.
            return string.IsNullOrWhiteSpace(text) ? "—" : text!.Trim();
        }
    }
}
