/*
 * Edits a record's site visits in a five-column grid. RefreshEditorUiFromModel fills the grid from
 * the model with _refreshingUi set, so the cell and row events this raises queue no save. User
 * edits go through GridChanged, which calls QueueAutoSave. SyncCustomUiStateToSection rebuilds the
 * whole list from the rows and replaces Model.SiteVisits with it. The fossil count is formatted
 * and parsed in the current culture, so a value round-trips the same way it was shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using CalteMex.Entities;

namespace WinFormsMdiPrototype
{
    /// <summary>
    /// The site visits of a record (Provenance &amp; Acquisition &gt; Fieldwork), one grid row per
    /// visit in the record's order. Every edit rebuilds the record's list from the rows; a row with
    /// every cell blank is not kept.
    /// </summary>
    public sealed class SiteVisitControl
        : SectionEditorControlBase<MuseumSpecimenRecord, List<SiteVisit>>,
          ISaveRequestingEditor<MuseumSpecimenRecord>,
          IJsonSectionEditor<MuseumSpecimenRecord>
    {
        private System.ComponentModel.IContainer components;
        private Label SectionTitle;
        private DataGridView _grid;
        /// <summary>
        /// True while the grid is being filled from the model or disposed; GridChanged and
        /// SyncCustomUiStateToSection both do nothing while it is set.
        /// </summary>
        private bool _refreshingUi;

        public SiteVisitControl(MuseumSpecimenRecord specimenRecord)
        {
            InitializeComponent();
            // A null record is replaced with an empty one, so Model is never null after
            // construction.
            SetModel(specimenRecord ?? new MuseumSpecimenRecord());
        }

        protected override TextBoxBinder<MuseumSpecimenRecord, List<SiteVisit>> CreateBinder() =>
            new TextBoxBinder<MuseumSpecimenRecord, List<SiteVisit>>(
                record => record.SiteVisits,
                (record, visits) => record.SiteVisits = visits);

        protected override void ConfigureBindings(TextBoxBinder<MuseumSpecimenRecord, List<SiteVisit>> binder)
        {
            // The grid is read and written by RefreshEditorUiFromModel and SyncCustomUiStateToSection.
        }

        protected override List<SiteVisit> GetSectionOrNull() => Model?.SiteVisits;

        protected override List<SiteVisit> GetOrCreateSection()
        {
            if (Model == null)
                return null;

            // Stores a new empty list on the record when it has none, so callers always get a list
            // they can add to.
            return Model.SiteVisits ??= new List<SiteVisit>();
        }

        protected override void RefreshEditorUiFromModel()
        {
            _refreshingUi = true;
            try
            {
                _grid.Rows.Clear();
                // Null entries in the record's list get no row, so the next sync drops them,
                // because the list is rebuilt from rows.
                foreach (SiteVisit visit in GetSectionOrNull() ?? new List<SiteVisit>())
                {
                    if (visit == null)
                        continue;

                    // The value order must match the column order built in InitializeComponent and
                    // the cell indices 0 to 4 read in SyncCustomUiStateToSection.
                    _grid.Rows.Add(
                        visit.VisitDate ?? string.Empty,
                        visit.VisitOutcome ?? string.Empty,
                        visit.ReturnVisitNeeded,
                        visit.NumberOfFossilsCollected?.ToString(CultureInfo.CurrentCulture) ?? string.Empty,
                        visit.Note ?? string.Empty);
                }
            }
            finally
            {
                _refreshingUi = false;
            }
        }

        protected override void SyncCustomUiStateToSection()
        {
            if (_refreshingUi || Model == null)
                return;

            var visits = new List<SiteVisit>();
            foreach (DataGridViewRow row in _grid.Rows)
            {
                // Skips the empty placeholder row the grid shows for adding entries.
                if (row.IsNewRow)
                    continue;

                // Only a boxed true sets ReturnVisitNeeded; a null or unset check cell gives
                // false, so a row with only the box ticked is still kept by the test below.
                var visit = new SiteVisit
                {
                    VisitDate = Clean(row.Cells[0].Value),
                    VisitOutcome = Clean(row.Cells[1].Value),
                    ReturnVisitNeeded = row.Cells[2].Value is bool needed && needed,
                    // A count that is not a whole number is not stored.
                    NumberOfFossilsCollected = int.TryParse(Clean(row.Cells[3].Value), NumberStyles.Integer, CultureInfo.CurrentCulture, out int count) ? count : null,
                    Note = Clean(row.Cells[4].Value)
                };

                // A row is kept when any field has a value; cells "", "  ", unchecked, "abc", ""
                // give all nulls and false, so that row is dropped.
                if (visit.VisitDate != null || visit.VisitOutcome != null || visit.ReturnVisitNeeded ||
                    visit.NumberOfFossilsCollected != null || visit.Note != null)
                {
                    visits.Add(visit);
                }
            }

            // A new list replaces the record's list rather than editing the old one in place.
            Model.SiteVisits = visits;
        }

        protected override void OnCollectionReadOnlyChanged(bool isReadOnly)
        {
            base.OnCollectionReadOnlyChanged(isReadOnly);
            // In read-only mode no cell can be edited, and no row can be added or deleted.
            _grid.ReadOnly = isReadOnly;
            _grid.AllowUserToAddRows = !isReadOnly;
            _grid.AllowUserToDeleteRows = !isReadOnly;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                components?.Dispose();

            // The grid removes its rows as it is disposed; that is no edit.
            _refreshingUi = true;
            base.Dispose(disposing);
        }

        private void GridChanged(object sender, EventArgs e)
        {
            if (!_refreshingUi)
                QueueAutoSave();
        }

        private static string Clean(object value)
        {
            // Convert.ToString turns a null cell into an empty string; blank text then becomes
            // null and other text is trimmed, so "  3 " gives "3".
            string text = Convert.ToString(value, CultureInfo.CurrentCulture);
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            SuspendLayout();

            SectionTitle = new Label
            {
                AutoSize = true,
                Font = new Font("Segoe UI", 20F, FontStyle.Regular, GraphicsUnit.Point),
                Location = new Point(x_Label_Position - 10, 0),
                Name = "SiteVisit",
                Text = "Site Visit"
            };
            Controls.Add(SectionTitle);
            SetToolTip(components, SectionTitle, SectionTitle.Name);

            _grid = new DataGridView
            {
                Name = "grdSiteVisits",
                Location = new Point(8, 44),
                Size = new Size(504, 220),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                AllowUserToAddRows = true,
                AllowUserToDeleteRows = true,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowHeadersWidth = 24,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect
            };
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "VisitDate", HeaderText = "Date", FillWeight = 18 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "VisitOutcome", HeaderText = "Outcome", FillWeight = 24 });
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "ReturnVisitNeeded", HeaderText = "Return?", FillWeight = 12 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "NumberOfFossilsCollected", HeaderText = "Fossils", FillWeight = 12 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Note", HeaderText = "Note", FillWeight = 34 });
            // A check box changes its value only when its edit is committed, so it is committed at once.
            _grid.CurrentCellDirtyStateChanged += (_, _) =>
            {
                if (_grid.IsCurrentCellDirty && _grid.CurrentCell is DataGridViewCheckBoxCell)
                    _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            _grid.CellValueChanged += (s, e) => GridChanged(s, e);
            // Mono raises no UserDeletedRow and removes its new row when the grid binds or gets its handle,
            // so only a removal made while the user is in the grid is an edit.
            _grid.RowsRemoved += (s, e) => { if (_grid.ContainsFocus) GridChanged(s, e); };
            Controls.Add(_grid);

            Name = nameof(SiteVisitControl);
            Size = new Size(520, _fix_Height ? _Height : 272);
            MinimumSize = new Size(440, 200);

            CalteMex.UI.UserControlHeaderLayoutManager.Normalize(this, SectionTitle);

            ResumeLayout(false);
            PerformLayout();
        }
    }
}
