using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using CalteMex.UI;

namespace WinFormsMdiPrototype
{
    public sealed partial class SecondaryFossilsControl
    {
        private IContainer components;

        private Label SectionTitle;
        private DataGridView grid;
        private Button btnAdd;
        private Button btnRemove;
        private Button btnClear;
        private bool _refreshingUi;

        protected override bool RefreshOnEnter => false;

        public override bool IsEditorEnabled => !_refreshingUi && base.IsEditorEnabled;

        public SecondaryFossilsControl(CalteMex.Entities.MuseumSpecimenRecord specimenRecord)
        {
            InitializeComponent();
            SetModel(specimenRecord ?? new CalteMex.Entities.MuseumSpecimenRecord());
        }

        protected override TextBoxBinder<
            CalteMex.Entities.MuseumSpecimenRecord,
            CalteMex.Entities.SecondaryFossils> CreateBinder()
        {
            return new TextBoxBinder<
                CalteMex.Entities.MuseumSpecimenRecord,
                CalteMex.Entities.SecondaryFossils>(
                m => m.SecondaryFossils,
                (m, value) => m.SecondaryFossils = value);
        }

        protected override void ConfigureBindings(
            TextBoxBinder<
                CalteMex.Entities.MuseumSpecimenRecord,
                CalteMex.Entities.SecondaryFossils> binder)
        {
        }

        protected override CalteMex.Entities.SecondaryFossils GetSectionOrNull()
        {
            return Model?.SecondaryFossils;
        }

        protected override CalteMex.Entities.SecondaryFossils GetOrCreateSection()
        {
            if (Model == null)
            {
                return null;
            }

            Model.SecondaryFossils ??= new CalteMex.Entities.SecondaryFossils();
            return Model.SecondaryFossils;
        }

        protected override void RefreshEditorUiFromModel()
        {
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
            {
                return;
            }

            _refreshingUi = true;
            try
            {
                grid.Rows.Clear();
                foreach (CalteMex.Entities.SecondaryFossilEntry item in Model?.SecondaryFossils?.Items ?? Enumerable.Empty<CalteMex.Entities.SecondaryFossilEntry>())
                {
                    if (item == null)
                    {
                        continue;
                    }

                    grid.Rows.Add(
                        item.NameOrDescription ?? string.Empty,
                        FormatNumber(item.Length),
                        FormatNumber(item.Width),
                        NormalizeUnit(item.Unit));
                }

                RefreshActionState();
            }
            finally
            {
                _refreshingUi = false;
            }
        }

        protected override void SyncCustomUiStateToSection()
        {
            if (_refreshingUi || Model == null)
            {
                return;
            }

            List<CalteMex.Entities.SecondaryFossilEntry> items =
                new List<CalteMex.Entities.SecondaryFossilEntry>();

            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row.IsNewRow)
                {
                    continue;
                }

                string name = Convert.ToString(row.Cells[0].Value)?.Trim() ?? string.Empty;
                TryParseMeasurement(row.Cells[1].Value, out double? length);
                TryParseMeasurement(row.Cells[2].Value, out double? width);
                string unit = NormalizeUnit(Convert.ToString(row.Cells[3].Value));

                if (string.IsNullOrWhiteSpace(name) && !length.HasValue && !width.HasValue)
                {
                    continue;
                }

                items.Add(new CalteMex.Entities.SecondaryFossilEntry
                {
                    NameOrDescription = string.IsNullOrWhiteSpace(name) ? null : name,
                    Length = length,
                    Width = width,
                    Unit = unit
                });
            }

            if (items.Count == 0)
            {
                Model.SecondaryFossils = null;
            }
            else
            {
                GetOrCreateSection().Items = items;
            }
        }

        protected override void OnCollectionReadOnlyChanged(bool isReadOnly)
        {
            base.OnCollectionReadOnlyChanged(isReadOnly);
            grid.ReadOnly = isReadOnly;
            RefreshActionState();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                components?.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new Container();
            this.SuspendLayout();

            this.SectionTitle = new Label
            {
                AutoSize = true,
                Text = "Secondary Fossils",
                Font = new Font("Segoe UI", 20F),
                Location = new Point(x_Label_Position - 10, 0),
                Name = "SecondaryFossils"
            };
            Controls.Add(SectionTitle);
            this.SetToolTip(this.components, this.SectionTitle,
                ((Control)this.SectionTitle).Name);

            this.btnAdd = CreateActionButton(
                "btnAddSecondaryFossil",
                "Add",
                "Add a secondary fossil row.",
                260);
            this.btnRemove = CreateActionButton(
                "btnRemoveSecondaryFossil",
                "Remove",
                "Remove the selected secondary fossil row.",
                334);
            this.btnClear = CreateActionButton(
                "btnClearSecondaryFossils",
                "Clear",
                "Remove all secondary fossils from this specimen.",
                420);

            this.btnAdd.Click += OnAddClicked;
            this.btnRemove.Click += OnRemoveClicked;
            this.btnClear.Click += OnClearClicked;

            this.grid = new DataGridView
            {
                Name = "gridSecondaryFossils",
                Location = new Point(8, 43),
                Size = new Size(504, 232),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                AutoGenerateColumns = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false,
                BackgroundColor = SystemColors.Window,
                EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders
            };

            this.grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Fossil name / description",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                MinimumWidth = 210,
                SortMode = DataGridViewColumnSortMode.NotSortable,
                DefaultCellStyle = new DataGridViewCellStyle { WrapMode = DataGridViewTriState.True }
            });

            this.grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Length",
                Width = 78,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });

            this.grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Width",
                Width = 78,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });

            DataGridViewComboBoxColumn unitColumn = new DataGridViewComboBoxColumn
            {
                HeaderText = "Unit",
                Width = 64,
                FlatStyle = FlatStyle.Flat,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };

            unitColumn.Items.AddRange(new object[] { "mm", "cm", "in" });
            this.grid.Columns.Add(unitColumn);

            this.grid.CellValidating += OnMeasurementCellValidating;
            this.grid.CellEndEdit += OnMeasurementCellEndEdit;
            this.grid.CellValueChanged += OnGridCellValueChanged;
            this.grid.CurrentCellDirtyStateChanged += OnCurrentCellDirtyStateChanged;
            this.grid.SelectionChanged += OnSelectionChanged;
            this.grid.DataError += (_, e) => e.ThrowException = false;

            Controls.Add(this.grid);
            this.SetToolTipControl(this.components, this.grid,
                "Enter one row for each secondary fossil or fossil fragment present on the plate. " +
                "Length and Width are optional; select the appropriate unit for each row.");

            this.Name = "SecondaryFossilsControl";
            this.Size = new Size(520, _fix_Height ? _Height : 285);

            SectionTitle.BackColorChanged += OnHeaderBackColorChanged;
            SectionTitle.ForeColorChanged += OnHeaderForeColorChanged;

            ApplyActionButtonStyles();

            UserControlHeaderLayoutManager.Normalize(this, SectionTitle);

            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private Button CreateActionButton(
            string name,
            string text,
            string tooltip,
            int xPosition)
        {
            Button button = new Button
            {
                Name = name,
                Text = text,
                AutoSize = false,
                Size = new Size(text == "Remove" ? 80 : 68, 30),
                Location = new Point(xPosition, 6),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                AccessibleName = text + " Secondary Fossil"
            };

            Controls.Add(button);
            this.SetToolTipControl(this.components, button, tooltip);
            return button;
        }

        private void ApplyActionButtonStyles()
        {
            Button[] buttons = { btnAdd, btnRemove, btnClear };

            foreach (Button button in buttons)
            {
                if (button != null &&
                    !button.IsDisposed &&
                    SectionTitle != null &&
                    !SectionTitle.IsDisposed)
                {
                    UserControlHeaderButtonStyleManager.ApplyToTitleBar(button, SectionTitle);
                }
            }

            if (btnAdd != null)
            {
                btnAdd.Size = new Size(68, 30);
            }

            if (btnRemove != null)
            {
                btnRemove.Size = new Size(80, 30);
            }

            if (btnClear != null)
            {
                btnClear.Size = new Size(68, 30);
            }
        }

        private void AddRow()
        {
            if (IsCollectionReadOnly)
            {
                return;
            }

            int index;
            _refreshingUi = true;
            try
            {
                index = grid.Rows.Add(string.Empty, string.Empty, string.Empty, "mm");
            }
            finally
            {
                _refreshingUi = false;
            }

            grid.ClearSelection();
            DataGridViewRow row = grid.Rows[index];
            row.Selected = true;
            grid.CurrentCell = row.Cells[0];
            grid.BeginEdit(false);
            RefreshActionState();
        }

        private void RemoveSelectedRow()
        {
            if (IsCollectionReadOnly || grid.CurrentRow == null)
            {
                return;
            }

            int index = grid.CurrentRow.Index;
            if (index < 0 || index >= grid.Rows.Count)
            {
                return;
            }

            _refreshingUi = true;
            try
            {
                grid.Rows.RemoveAt(index);
            }
            finally
            {
                _refreshingUi = false;
            }

            QueueAutoSave(false);
            RefreshActionState();
        }

        private void ClearRows()
        {
            if (IsCollectionReadOnly || grid.Rows.Count == 0)
            {
                return;
            }

            _refreshingUi = true;
            try
            {
                grid.Rows.Clear();
            }
            finally
            {
                _refreshingUi = false;
            }

            QueueAutoSave(false);
            RefreshActionState();
        }

        private void RefreshActionState()
        {
            bool editable = !IsCollectionReadOnly;
            if (btnAdd != null) btnAdd.Enabled = editable;
            if (btnRemove != null) btnRemove.Enabled = editable && grid?.CurrentRow != null;
            if (btnClear != null) btnClear.Enabled = editable && grid != null && grid.Rows.Count > 0;
        }

        private void OnMeasurementCellValidating(
            object sender,
            DataGridViewCellValidatingEventArgs e)
        {
            if (_refreshingUi || e.RowIndex < 0 || (e.ColumnIndex != 1 && e.ColumnIndex != 2))
            {
                return;
            }

            if (TryParseMeasurement(e.FormattedValue, out _))
            {
                grid.Rows[e.RowIndex].Cells[e.ColumnIndex].ErrorText = string.Empty;
                return;
            }

            e.Cancel = true;
            grid.Rows[e.RowIndex].Cells[e.ColumnIndex].ErrorText =
                "Enter a positive number, or leave this measurement blank.";
        }

        private static bool TryParseMeasurement(object value, out double? number)
        {
            number = null;
            string text = Convert.ToString(value)?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(text))
            {
                return true;
            }

            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out double parsed) &&
                !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
            {
                return false;
            }

            if (parsed < 0 || double.IsNaN(parsed) || double.IsInfinity(parsed))
            {
                return false;
            }

            number = parsed;
            return true;
        }

        private static string FormatNumber(double? value)
        {
            return value?.ToString("0.###", CultureInfo.CurrentCulture) ?? string.Empty;
        }

        private static string NormalizeUnit(string unit)
        {
            string normalized = (unit ?? string.Empty).Trim().ToLowerInvariant();
            return normalized == "cm" || normalized == "in" ? normalized : "mm";
        }

        private void OnAddClicked(object sender, EventArgs e)
        {
            AddRow();
        }

        private void OnRemoveClicked(object sender, EventArgs e)
        {
            RemoveSelectedRow();
        }

        private void OnClearClicked(object sender, EventArgs e)
        {
            ClearRows();
        }

        private void OnMeasurementCellEndEdit(
            object sender,
            DataGridViewCellEventArgs e)
        {
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0)
            {
                grid.Rows[e.RowIndex].Cells[e.ColumnIndex].ErrorText = string.Empty;
            }
        }

        private void OnGridCellValueChanged(
            object sender,
            DataGridViewCellEventArgs e)
        {
            if (!_refreshingUi)
            {
                QueueAutoSave(false);
            }
        }

        private void OnCurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            if (grid.IsCurrentCellDirty && grid.CurrentCell is DataGridViewComboBoxCell)
            {
                grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }

        private void OnSelectionChanged(object sender, EventArgs e)
        {
            RefreshActionState();
        }

        private void OnHeaderBackColorChanged(object sender, EventArgs e)
        {
            ApplyActionButtonStyles();
        }

        private void OnHeaderForeColorChanged(object sender, EventArgs e)
        {
            ApplyActionButtonStyles();
        }
    }
}
