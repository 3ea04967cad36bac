/*
 * Models which specimen records a taxonomy profile change would affect, and shows that result in a
 * modal preview where the user chooses which records to update. ImpactAnalysis carries the
 * profile, shared provenance options, one SpecimenChange per affected specimen, and warnings for
 * files that could not be evaluated. ImpactPreviewForm shows each SpecimenChange as a grid row,
 * keeping the object in the row's Tag. It copies checkbox states back into SpecimenChange.Selected
 * only when Apply is clicked. After the dialog closes, callers read ApplyApproved and the Selected
 * flags; ApplyResult holds the counts and errors of an apply run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using CalteMex.Entities;
using CalteMex.Help.WinForms;
using CalteMex.Licensing;
using CalteMex.UI;

namespace TaxonomyImpact
{
    /// <summary>
    /// Source and Reason are shared by every specimen change and appear in the details pane for
    /// whichever row is current.
    /// </summary>
    internal sealed class ImpactOptions
    {
        public string Source { get; init; } = "Taxonomy profile";
        public string? Reference { get; init; }
        public string? ExternalId { get; init; }
        public string? ExternalUrl { get; init; }
        public string Reason { get; init; } = "Taxonomic classification updated from the taxonomy profile.";
    }

    internal sealed class ImpactAnalysis
    {
        public required string ProfilePath { get; init; }
        public required string ProfileName { get; init; }
        public required ImpactOptions Options { get; init; }
        public required IReadOnlyList<SpecimenChange> Items { get; init; }
        public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
        public int AffectedCount => Items.Count;
        /// <summary>
        /// Counts CanApply items whether or not they are selected; for example, 5 items with 3
        /// applicable give the summary "5 affected specimen(s) found; 3 can be updated
        /// automatically".
        /// </summary>
        public int ApplicableCount => Items.Count(item => item.CanApply);
    }

    internal sealed class SpecimenChange
    {
        public required string SpecimenPath { get; init; }
        public required string InventoryNumber { get; init; }
        public required string RecordTitle { get; init; }
        public required IdentificationRevisionSnapshot Before { get; init; }
        public required IdentificationRevisionSnapshot After { get; init; }
        public bool CanApply { get; init; }
        public string Status { get; init; } = string.Empty;
        public string ChangedRanks { get; init; } = string.Empty;
        /// <summary>
        /// Starts true and is the only mutable property; CommitGridEdit overwrites it from the
        /// grid, forcing false for items that cannot be applied.
        /// </summary>
        public bool Selected { get; set; } = true;
    }

    internal sealed class ApplyResult
    {
        public int Selected { get; init; }
        public int Updated { get; init; }
        public int Skipped { get; init; }
        public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();
    }

    internal sealed class ImpactPreviewForm : Form
    {
        /// <summary>
        /// The same context id is registered for the whole form and used by the "?" button, so both
        /// lead to the same help topic.
        /// </summary>
        private const int TaxonomyChangeImpactHelpContext = 9911;

        private readonly ImpactAnalysis _analysis;
        private readonly DataGridView _grid;
        private readonly TextBox _details;
        private readonly Label _summary;
        private readonly Button _apply;
        private readonly Button _cancel;
        private readonly Button _selectAll;
        private readonly Button _selectNone;
        private readonly Button _help;

        /// <summary>
        /// Only the Apply button sets this; Cancel or closing the window leaves it false.
        /// </summary>
        public bool ApplyApproved { get; private set; }

        public ImpactPreviewForm(ImpactAnalysis analysis)
        {
            _analysis = analysis ?? throw new ArgumentNullException(nameof(analysis));
            Text = "Taxonomy Change Impact Preview — PRO";
            StartPosition = FormStartPosition.CenterParent;
            Width = 1180; Height = 720; MinimumSize = new System.Drawing.Size(920, 580);
            ShowIcon = false; MinimizeBox = false; MaximizeBox = true;
            _grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells, BackgroundColor = SystemColors.Window };
            _details = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = SystemColors.Window };
            _summary = new Label { Dock = DockStyle.Top, AutoSize = true, Padding = new System.Windows.Forms.Padding(10, 8, 10, 8) };
            _apply = new Button { Text = "Apply profile + selected specimens", AutoSize = true };
            _cancel = new Button { Text = "Cancel", AutoSize = true };
            _selectAll = new Button { Text = "Select all", AutoSize = true };
            _selectNone = new Button { Text = "Select none", AutoSize = true };
            _help = new Button { Text = "?", AutoSize = true, Width = 34 };
            // BuildColumns must run before FillRows because Rows.Add passes six positional values
            // that must match the six columns. FillRows also replaces the Apply caption set in the
            // constructor.
            BuildLayout();
            BuildColumns();
            FillRows();
            FeatureUiManager.MarkButton(_apply, CalteMexFeature.TaxonomyImpactTracking);
            HtmlHelpService.SetContext(this, TaxonomyChangeImpactHelpContext);
        }

        private void BuildLayout()
        {
            // The warning suffix is appended to either summary text, so an empty result still
            // reports files that could not be checked.
            var warningText = _analysis.Warnings.Count == 0 ? string.Empty : $"  Warning: {_analysis.Warnings.Count:N0} specimen file(s) could not be evaluated; review the details before treating this as a complete impact list.";
            _summary.Text = _analysis.AffectedCount == 0
                ? "No specimen using taxonomy profile '" + _analysis.ProfileName + "' is affected by these taxonomy changes." + warningText
                : $"{_analysis.AffectedCount:N0} affected specimen(s) found; {_analysis.ApplicableCount:N0} can be updated automatically. Review and select the records to update before the taxonomy change is committed." + warningText;
            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 390 };
            split.Panel1.Controls.Add(_grid); split.Panel2.Controls.Add(_details);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new System.Windows.Forms.Padding(10), WrapContents = false };
            // With right-to-left flow the first control added sits rightmost: Cancel, then Apply,
            // "?", Select none, and Select all at the far left.
            buttons.Controls.Add(_cancel); buttons.Controls.Add(_apply); buttons.Controls.Add(_help); buttons.Controls.Add(_selectNone); buttons.Controls.Add(_selectAll);
            _selectAll.Click += (_, _) => SelectApplicable(true);
            _selectNone.Click += (_, _) => SelectApplicable(false);
            _help.Click += (_, _) => HtmlHelpService.ShowContext(this, TaxonomyChangeImpactHelpContext);
            _cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            // Without CommitGridEdit the items would keep their initial Selected values whatever
            // the user ticked.
            _apply.Click += (_, _) => { CommitGridEdit(); ApplyApproved = true; DialogResult = DialogResult.OK; Close(); };
            _grid.SelectionChanged += (_, _) => ShowSelectedDetails();
            // A checkbox edit stays pending until the cell loses focus; committing as soon as the
            // cell turns dirty puts the new value into the cell at once.
            _grid.CurrentCellDirtyStateChanged += (_, _) => { if (_grid.IsCurrentCellDirty) { _grid.CommitEdit(DataGridViewDataErrorContexts.Commit); } };
            // The Fill split is added first so that the later-added top summary and bottom button
            // bar claim their edges before the split fills the remaining space.
            Controls.Add(split); Controls.Add(buttons); Controls.Add(_summary);
            AcceptButton = _apply; CancelButton = _cancel;
        }

        private void BuildColumns()
        {
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Apply", Width = 52 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Specimen", Width = 110, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Current", Width = 230, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Proposed", Width = 230, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Changed ranks", Width = 160, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Status", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 180, ReadOnly = true });
        }

        private void FillRows()
        {
            _grid.Rows.Clear();
            foreach (var item in _analysis.Items)
            {
                // A row is pre-checked only when it can be applied and is still selected. The
                // values follow the column order from BuildColumns.
                var rowIndex = _grid.Rows.Add(item.CanApply && item.Selected, DisplayIdentity(item), item.Before.DisplayIdentification, item.After.DisplayIdentification, item.ChangedRanks, item.Status);
                var row = _grid.Rows[rowIndex]; row.Tag = item;
                // Rows that cannot be applied get a locked checkbox and grey text.
                // SelectApplicable and CommitGridEdit also ignore them.
                if (!item.CanApply) { row.Cells[0].ReadOnly = true; row.DefaultCellStyle.ForeColor = System.Drawing.Color.DimGray; }
            }
            // With no affected specimens, Apply commits only the profile change.
            _apply.Text = _analysis.AffectedCount == 0 ? "Apply taxonomy profile" : "Apply profile + selected specimens";
            // Selecting the first row fills the details pane straight away. With no rows,
            // ShowSelectedDetails shows either the prompt or the warning list.
            if (_grid.Rows.Count > 0) { _grid.Rows[0].Selected = true; }
            ShowSelectedDetails();
        }

        private void SelectApplicable(bool selected)
        {
            foreach (DataGridViewRow row in _grid.Rows)
            {
                // This changes only the cell values; the items' Selected flags are not touched
                // until Apply runs CommitGridEdit.
                if (row.Tag is SpecimenChange item && item.CanApply) { row.Cells[0].Value = selected; }
            }
        }

        private void CommitGridEdit()
        {
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (row.Tag is SpecimenChange item)
                {
                    // A null cell counts as unchecked. An item with CanApply false ends up false
                    // even if its cell held true.
                    item.Selected = item.CanApply && Convert.ToBoolean(row.Cells[0].Value ?? false);
                }
            }
        }

        private void ShowSelectedDetails()
        {
            var item = _grid.CurrentRow?.Tag as SpecimenChange;
            // At most 25 warnings are listed here, although the summary count includes all of
            // them.
            if (item is null) { _details.Text = _analysis.Warnings.Count == 0 ? "Select an affected specimen to compare its current and proposed classification." : "Specimen files that could not be evaluated:" + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, _analysis.Warnings.Take(25)); return; }
            var differences = IdentificationRevisionTrackingService.GetDifferences(item.Before, item.After);
            // If no field differences are found, the item's Status text is shown instead;
            // otherwise each field gets one line showing its old and new value.
            var impact = differences.Count == 0 ? item.Status : string.Join(Environment.NewLine, differences.Select(static value => $"{value.Field}:  {value.Before}  →  {value.After}"));
            _details.Text = $"Specimen: {DisplayIdentity(item)}{Environment.NewLine}Record: {item.RecordTitle}{Environment.NewLine}Source: {_analysis.Options.Source}{Environment.NewLine}Reason: {_analysis.Options.Reason}{Environment.NewLine}{Environment.NewLine}" + impact;
        }

        /// <summary>
        /// A blank inventory number falls back to the file name without extension; for example, a
        /// path ending in "A12.xml" displays as "A12".
        /// </summary>
        private static string DisplayIdentity(SpecimenChange item) => string.IsNullOrWhiteSpace(item.InventoryNumber) ? Path.GetFileNameWithoutExtension(item.SpecimenPath) : item.InventoryNumber;
    }
}
