/*
 * Modal dialog that lists fossil preview items in a grid with a thumbnail, inventory, GUID, taxon,
 * locality privacy and image status. The user checks the rows to send and chooses whether existing
 * fossils are replaced. Each row's Tag holds its item, and the two grid handlers copy each check
 * box change into that item's IsSelected as soon as it is clicked. Run closes the dialog with OK
 * unless BtnSend_Click resets DialogResult to None. After the dialog closes, the caller reads
 * OverwriteExisting and the items' IsSelected values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;

namespace CalteMex.UI
{
    public sealed class FossilMobileBatchPreviewForm : Form
    {
        /// <summary>
        /// List built from the constructor input; BtnSend_Click counts selections from it.
        /// </summary>
        private readonly List<FossilMobilePreviewItem> _items;
        /// <summary>
        /// When true, unchecked rows are described as deleted from FTP, and Run is accepted even
        /// with nothing checked.
        /// </summary>
        private readonly bool _allowDeleteOnlySubmit;

        /// <summary>
        /// Reads the check box state at the moment it is called, so it reflects the user's choice
        /// once the dialog has closed.
        /// </summary>
        public bool OverwriteExisting => _chkOverwrite.Checked;

        /// <summary>
        /// Shows no summary label, starts with overwrite unchecked, uses the default check box text
        /// and disables delete-only mode.
        /// </summary>
        public FossilMobileBatchPreviewForm(IReadOnlyList<FossilMobilePreviewItem> items)
            : this(items, null, false, null, false)
        {
        }

        private readonly DataGridView _grid = new DataGridView();
        private readonly CheckBox _chkOverwrite = new CheckBox();
        private readonly Button _btnSend = new Button();
        private readonly Button _btnCancel = new Button();

        public FossilMobileBatchPreviewForm(IReadOnlyList<FossilMobilePreviewItem> items, string? transferSummary, bool overwriteExistingDefault, string? overwriteLabel, bool allowDeleteOnlySubmit)
        {
            _items = items.ToList();
            _allowDeleteOnlySubmit = allowDeleteOnlySubmit;
            Text = "Preview before sending to Fossils Mobile";
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            Width = 1220;
            Height = 740;

            // The count in parentheses is the total number of items at construction and does not
            // change as rows are toggled.
            string transferInstructions = _allowDeleteOnlySubmit
                ? $"Review the fossils to process. Checked rows will be sent. Unchecked rows will be deleted from FTP. ({_items.Count} selected)"
                : $"Review the fossils to send. You can uncheck the ones you want to exclude. ({_items.Count} selected)";

            var lblInstructions = new Label
            {
                Dock = DockStyle.Top,
                Height = 58,
                Padding = new Padding(12, 12, 12, 0),
                Text = transferInstructions
            };

            // The summary label is created only for non-blank text; otherwise it is left out of
            // the layout.
            Label? lblTransfer = null;
            if (!string.IsNullOrWhiteSpace(transferSummary))
            {
                lblTransfer = new Label
                {
                    Dock = DockStyle.Top,
                    Height = 92,
                    Padding = new Padding(12, 6, 12, 6),
                    BorderStyle = BorderStyle.FixedSingle,
                    Text = transferSummary
                };
            }

            _grid.Dock = DockStyle.Fill;
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.AllowUserToResizeRows = false;
            _grid.MultiSelect = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            // A row height of 120 fits the 110-pixel thumbnails made below inside the 130-wide
            // image column.
            _grid.RowTemplate.Height = 120;
            _grid.AutoGenerateColumns = false;
            _grid.BackgroundColor = SystemColors.Window;
            _grid.BorderStyle = BorderStyle.FixedSingle;

            // Send must remain the first column, because both handlers check column index 0 to
            // track selection.
            var colSend = new DataGridViewCheckBoxColumn
            {
                Name = "colSend",
                HeaderText = "Send",
                Width = 70
            };

            var colImage = new DataGridViewImageColumn
            {
                Name = "colImage",
                HeaderText = "Image",
                Width = 130,
                ImageLayout = DataGridViewImageCellLayout.Zoom
            };

            var colInventory = new DataGridViewTextBoxColumn
            {
                Name = "colInventory",
                HeaderText = "Inventory",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells
            };

            var colGuid = new DataGridViewTextBoxColumn
            {
                Name = "colGuid",
                HeaderText = "GUID",
                Width = 245,
                ReadOnly = true,
                DefaultCellStyle = new DataGridViewCellStyle { WrapMode = DataGridViewTriState.False }
            };

            var colTaxon = new DataGridViewTextBoxColumn
            {
                Name = "colTaxon",
                HeaderText = "Taxon",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                DefaultCellStyle = new DataGridViewCellStyle { WrapMode = DataGridViewTriState.True }
            };

            var colPrivacy = new DataGridViewTextBoxColumn
            {
                Name = "colPrivacy",
                HeaderText = "Locality privacy",
                Width = 145,
                ReadOnly = true
            };

            var colStatus = new DataGridViewTextBoxColumn
            {
                Name = "colStatus",
                HeaderText = "Image status",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells
            };

            // The order in which columns are added must match the order of values in the array
            // passed to Rows.Add below.
            _grid.Columns.Add(colSend);
            _grid.Columns.Add(colImage);
            _grid.Columns.Add(colInventory);
            _grid.Columns.Add(colGuid);
            _grid.Columns.Add(colTaxon);
            _grid.Columns.Add(colPrivacy);
            _grid.Columns.Add(colStatus);

            foreach (var item in _items)
            {
                // The thumbnail is built before the row is added, so the image cell receives it.
                item.EnsureThumbnail(110);
                // Values follow the column order: check state, thumbnail, inventory, GUID text,
                // taxon, privacy label, image status.
                int rowIndex = _grid.Rows.Add(new object?[]
                {
                    item.IsSelected,
                    item.Thumbnail,
                    item.InventoryOrName,
                    item.UniqueId.ToString(),
                    item.Taxon,
                    item.SensitiveLocalityProtected ? "Protected" : "Normal",
                    item.ImageStatus
                });
                // The Tag is how the handlers find the item behind a row.
                _grid.Rows[rowIndex].Tag = item;
            }

            // A DataGridView keeps a check box edit uncommitted while the cell is in edit mode.
            // Committing on the dirty-state event makes CellValueChanged fire on each click.
            _grid.CurrentCellDirtyStateChanged += Grid_CurrentCellDirtyStateChanged;
            _grid.CellValueChanged += Grid_CellValueChanged;

            _chkOverwrite.AutoSize = true;
            _chkOverwrite.Text = string.IsNullOrWhiteSpace(overwriteLabel) ? "Replace the fossil if it already exists on the mobile site" : overwriteLabel;
            _chkOverwrite.Checked = overwriteExistingDefault;

            _btnSend.Text = "Run";
            _btnSend.Width = 120;
            _btnSend.Height = 34;
            // With DialogResult set on the button, the form closes with OK after Click runs,
            // unless the handler changes DialogResult.
            _btnSend.DialogResult = DialogResult.OK;
            _btnSend.Click += BtnSend_Click;

            _btnCancel.Text = "Cancel";
            _btnCancel.Width = 120;
            _btnCancel.Height = 34;
            _btnCancel.DialogResult = DialogResult.Cancel;

            var leftPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Left,
                Width = 650,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(10)
            };
            leftPanel.Controls.Add(_chkOverwrite);

            var buttonsPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                Width = 280,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(10)
            };
            buttonsPanel.Controls.Add(_btnCancel);
            buttonsPanel.Controls.Add(_btnSend);

            var footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 58
            };
            footer.Controls.Add(leftPanel);
            footer.Controls.Add(buttonsPanel);

            // Docked controls are laid out from the last one added to the first. Adding the grid
            // first lets it fill whatever space the footer and labels leave, and adding the
            // instructions label last puts it at the very top, above the summary.
            Controls.Add(_grid);
            Controls.Add(footer);
            if (lblTransfer != null)
                Controls.Add(lblTransfer);
            Controls.Add(lblInstructions);

            AcceptButton = _btnSend;
            CancelButton = _btnCancel;
        }

        /// <summary>
        /// Ignores header clicks (row index -1), other columns and rows without an item tag. A null
        /// or false cell value counts as unselected.
        /// </summary>
        private void Grid_CellValueChanged(object? sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex != 0)
                return;
            var row = _grid.Rows[e.RowIndex];
            if (row.Tag is not FossilMobilePreviewItem item)
                return;
            item.IsSelected = row.Cells[0].Value is bool selected && selected;
        }

        private void Grid_CurrentCellDirtyStateChanged(object? sender, EventArgs e)
        {
            if (_grid.IsCurrentCellDirty)
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        }

        /// <summary>
        /// Send count is the number of checked items, and delete count is the rest: 5 items with 2
        /// checked gives 2 to send and 3 to delete. In delete-only mode the dialog is held open
        /// only when both counts are zero, which means an empty list. Otherwise at least one
        /// checked row is required. Setting DialogResult to None keeps the form open after the
        /// message.
        /// </summary>
        private void BtnSend_Click(object? sender, EventArgs e)
        {
            int selectedToSend = _items.Count(x => x.IsSelected);
            int selectedToDelete = _items.Count - selectedToSend;

            if (_allowDeleteOnlySubmit)
            {
                if (selectedToSend == 0 && selectedToDelete == 0)
                {
                    MessageBox.Show(this, "There is no action to run.", "Fossils Mobile", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    DialogResult = DialogResult.None;
                }
                return;
            }

            if (selectedToSend == 0)
            {
                MessageBox.Show(this, "Select at least one fossil.", "Fossils Mobile", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.None;
            }
        }
    }
}
