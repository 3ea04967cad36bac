/*
 * Shows a modal form for choosing how to resolve one inventory exception and exposes the choice
 * through ResolutionAction, ResolutionNote and FoundAtLocationId for the caller to carry out. The
 * constructor builds several parts: a summary of the item, radio actions enabled by the item's
 * Status and the session's ScopeType, a found-at location list and a note box.
 * LoadMissingFoundLaterOptions runs before SelectDefaultAction, so a failed location load can
 * disable the found-later option before a default is picked. The form changes no item data itself:
 * Apply only checks the selection, sets DialogResult.OK and closes.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.Help.WinForms;
using CalteMex.LocationTracking;
using CalteMex.Theming;

namespace CalteMex.Inventory
{
    public sealed class InventoryExceptionResolutionDialog : Form
    {
        /// <summary>
        /// Session and item are only read here, for scope checks and the text shown; the form never
        /// writes to them.
        /// </summary>
        private readonly InventorySession _session;
        private readonly InventorySessionItem _item;
        private readonly RadioButton _flag = new();
        private readonly RadioButton _resolveNoChange = new();
        private readonly RadioButton _correctLocation = new();
        private readonly RadioButton _foundLater = new();
        private readonly RadioButton _clear = new();
        /// <summary>
        /// Holds FoundAtOption entries, so the selected item carries both the location id and its
        /// display path.
        /// </summary>
        private readonly ComboBox _foundAt = new();
        private readonly TextBox _note = new();

        public InventoryExceptionResolutionDialog(CollectionPaths paths, InventorySession session, InventorySessionItem item)
        {
            // Paths is checked but not stored; it is used once, by LoadMissingFoundLaterOptions at
            // the end of the constructor.
            ArgumentNullException.ThrowIfNull(paths);
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _item = item ?? throw new ArgumentNullException(nameof(item));

            Text = "Resolve Inventory Exception";
            HtmlHelpService.SetContext(this, HelpContextIds.InventoryExceptionResolution);
            StartPosition = FormStartPosition.CenterParent;
            Size = new System.Drawing.Size(720, 590);
            MinimumSize = new System.Drawing.Size(640, 540);
            MaximizeBox = false;
            MinimizeBox = false;

            // Seven rows top to bottom: summary, locations, actions, found-at, note label, note
            // box and buttons. Only the note row is percent-sized, so it alone grows or shrinks
            // when the form is resized.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 1, RowCount = 7 };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 86));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 170));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            Controls.Add(root);

            // A blank inventory-number snapshot falls back to the specimen Guid, so the header
            // never starts empty.
            string specimenNumber = string.IsNullOrWhiteSpace(item.InventoryNumberSnapshot) ? item.SpecimenId.ToString() : item.InventoryNumberSnapshot!;
            // An empty description is treated as no resolution yet and shown as "Open /
            // unresolved".
            string resolvedText = InventoryReportExporter.DescribeResolutionStatus(item.ExceptionResolutionStatus);
            root.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Text = specimenNumber + (string.IsNullOrWhiteSpace(item.RecordTitleSnapshot) ? string.Empty : " — " + item.RecordTitleSnapshot) +
                       "\r\nException: " + InventoryReportExporter.DescribeItemStatus(item.Status) +
                       "\r\nCurrent resolution: " + (resolvedText.Length > 0 ? resolvedText : "Open / unresolved"),
                Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold),
                AutoEllipsis = true
            }, 0, 0);
            root.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Text = "Expected: " + (item.ExpectedCurrentLocationPathSnapshot ?? "—") +
                       "\r\nObserved: " + (item.ObservedLocationPathSnapshot ?? "—") +
                       (string.IsNullOrWhiteSpace(item.ExceptionResolutionNote) ? string.Empty : "\r\nPrevious note: " + item.ExceptionResolutionNote),
                AutoEllipsis = true
            }, 0, 1);

            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            _correctLocation.Text = "Correct specimen Current Location to the observed location (records a movement)";
            _correctLocation.AutoSize = true;
            // Enabled only for a WrongLocation item that has an observed location id to move the
            // specimen to.
            _correctLocation.Enabled = item.Status == "WrongLocation" && item.ObservedLocationId.HasValue;
            actions.Controls.Add(_correctLocation);
            _foundLater.Text = "Resolve Missing as found later (preserve the original Missing evidence)";
            _foundLater.AutoSize = true;
            // Found later needs a location inventory because its destination list comes from the
            // session's scope locations. LoadMissingFoundLaterOptions may still disable it.
            _foundLater.Enabled = item.Status == "NotFound" && session.ScopeType == "LocationSubtree";
            _foundLater.CheckedChanged += OnFoundLaterChanged;
            actions.Controls.Add(_foundLater);
            _resolveNoChange.Text = "Mark reviewed/resolved — no specimen data change";
            _resolveNoChange.AutoSize = true;
            actions.Controls.Add(_resolveNoChange);
            _flag.Text = "Flag for investigation (keep exception open)";
            _flag.AutoSize = true;
            actions.Controls.Add(_flag);
            _clear.Text = "Clear resolution / reopen exception (does not undo a recorded movement)";
            _clear.AutoSize = true;
            // Reopening is offered only when the item already carries a resolution status.
            _clear.Enabled = !string.IsNullOrWhiteSpace(item.ExceptionResolutionStatus);
            actions.Controls.Add(_clear);
            root.Controls.Add(actions, 0, 2);

            var foundAtPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
            foundAtPanel.Controls.Add(new Label { Text = "Found later at", AutoSize = true, Margin = new Padding(3, 8, 8, 3) });
            _foundAt.DropDownStyle = ComboBoxStyle.DropDownList;
            _foundAt.Width = 520;
            // Starts disabled. OnFoundLaterChanged enables it whenever the found-later radio
            // becomes checked, including when SelectDefaultAction checks it.
            _foundAt.Enabled = false;
            foundAtPanel.Controls.Add(_foundAt);
            root.Controls.Add(foundAtPanel, 0, 3);

            root.Controls.Add(new Label { Text = "Resolution note", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.BottomLeft }, 0, 4);
            _note.Dock = DockStyle.Fill;
            _note.Multiline = true;
            _note.AcceptsReturn = true;
            _note.ScrollBars = ScrollBars.Vertical;
            // Prefills any earlier note, so applying again without editing keeps it.
            _note.Text = item.ExceptionResolutionNote ?? string.Empty;
            root.Controls.Add(_note, 0, 5);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            // Cancel closes through its DialogResult alone. Apply has none, so ApplyResolution can
            // keep the form open when validation fails.
            var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
            var apply = new Button { Text = "Apply", AutoSize = true };
            apply.Click += (_, _) => ApplyResolution();
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(apply);
            root.Controls.Add(buttons, 0, 6);
            AcceptButton = apply;
            CancelButton = cancel;

            // The order matters: loading can set _foundLater.Enabled to false, and
            // SelectDefaultAction reads that flag to choose the default.
            LoadMissingFoundLaterOptions(paths);
            SelectDefaultAction();
            ApplicationThemeManager.Register(this);
        }

        /// <summary>
        /// Holds the enum's default value until Apply succeeds. Callers should read it only after
        /// DialogResult.OK.
        /// </summary>
        public InventoryExceptionResolutionAction ResolutionAction { get; private set; }
        /// <summary>
        /// Whitespace-only text becomes null. Other text is trimmed at both ends.
        /// </summary>
        public string? ResolutionNote => string.IsNullOrWhiteSpace(_note.Text) ? null : _note.Text.Trim();
        /// <summary>
        /// Null when the list is empty or nothing is selected, for example for a non-location
        /// inventory.
        /// </summary>
        public Guid? FoundAtLocationId => _foundAt.SelectedItem is FoundAtOption option ? option.Id : null;

        private void LoadMissingFoundLaterOptions(CollectionPaths paths)
        {
            // Only location inventories can use found later, so other scopes leave the list empty.
            if (_session.ScopeType != "LocationSubtree")
                return;
            try
            {
                var catalog = new CollectionLocationStore(paths).Load();
                // Lists only locations inside the session's scope, sorted by their " › " display
                // path with case ignored under the current culture.
                foreach (var loc in catalog.Locations
                    .Where(location => _session.ScopeLocationIds.Contains(location.Id))
                    .OrderBy(location => CollectionLocationStore.GetDisplayPath(catalog, location.Id, " › "), StringComparer.CurrentCultureIgnoreCase))
                {
                    _foundAt.Items.Add(new FoundAtOption(loc.Id, CollectionLocationStore.GetDisplayPath(catalog, loc.Id, " › ")));
                }
                // Preselects the first path, so FoundAtLocationId has a value as soon as the
                // option is checked.
                if (_foundAt.Items.Count > 0)
                    _foundAt.SelectedIndex = 0;
            }
            catch
            {
                // Any failure while loading the catalog disables found later rather than showing
                // an error.
                _foundLater.Enabled = false;
            }
        }

        private void SelectDefaultAction()
        {
            // Picks the default in priority order: keep an existing flag, then correct location,
            // then found later, then the plain resolve option.
            if (_item.ExceptionResolutionStatus == "FlaggedForInvestigation")
                _flag.Checked = true;
            else if (_correctLocation.Enabled)
                _correctLocation.Checked = true;
            else if (_foundLater.Enabled)
                _foundLater.Checked = true;
            else
                _resolveNoChange.Checked = true;
        }

        private void ApplyResolution()
        {
            if (_correctLocation.Checked) ResolutionAction = InventoryExceptionResolutionAction.CorrectLocationToObserved;
            else if (_foundLater.Checked)
            {
                // Found later without a chosen location shows a message and returns, leaving the
                // form open and ResolutionAction unchanged.
                if (!FoundAtLocationId.HasValue)
                {
                    MessageBox.Show(this, "Select where the specimen was found.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                ResolutionAction = InventoryExceptionResolutionAction.MarkFoundLater;
            }
            else if (_resolveNoChange.Checked) ResolutionAction = InventoryExceptionResolutionAction.ResolveNoChange;
            else if (_flag.Checked) ResolutionAction = InventoryExceptionResolutionAction.FlagForInvestigation;
            else if (_clear.Checked) ResolutionAction = InventoryExceptionResolutionAction.ClearResolution;
            else
            {
                // Reached only if no radio is checked. The form stays open.
                MessageBox.Show(this, "Select a resolution action.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        private void OnFoundLaterChanged(object? sender, EventArgs e) => _foundAt.Enabled = _foundLater.Checked;

        /// <summary>
        /// ToString returns the display path because the ComboBox shows each entry through
        /// ToString.
        /// </summary>
        private sealed record FoundAtOption(Guid Id, string DisplayPath)
        {
            public override string ToString() => DisplayPath;
        }
    }
}
