/*
 * Switches an inspection panel into a view-only mode and back, and provides a banner that
 * announces the mode. Apply walks the control tree. When locking, it records each control's
 * editable state once in a weak table keyed by the control, then locks the control according to
 * its type. When unlocking, it writes the recorded values back and drops the record. Buttons and
 * toolstrip buttons are sorted into editing or viewing actions by keywords found in their name and
 * text, unless MarkViewOnly flagged them beforehand. Snapshots stay in the table until Apply(root,
 * false) consumes them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Windows.Forms;

namespace CalteMex.UI
{
    /// <summary>
    /// Banner docked at the top of a collection's display area. Visible whenever the currently-inspected collection is read-only; hidden
    /// otherwise.
    /// </summary>
    public sealed class CollectionReadOnlyBanner : Panel {
        private readonly Label _messageLabel;

        public CollectionReadOnlyBanner() {
            Dock = DockStyle.Top;
            Height = 34;
            // Height 34 minus 7 px of padding top and bottom leaves a 20 px band for the label
            // that fills the panel.
            Padding = new Padding(10, 7, 10, 7);
            BackColor = SystemColors.Info;
            ForeColor = SystemColors.InfoText;
            // Starts hidden; only SetReadOnlyState makes it visible.
            Visible = false;

            // The label fills the padded area and is transparent so the panel's Info background
            // shows through; its bold font is built from the system message-box font.
            _messageLabel = new Label {
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold),
                BackColor = Color.Transparent,
                ForeColor = SystemColors.InfoText
            };
            Controls.Add(_messageLabel);
        }

        public void SetReadOnlyState(bool isReadOnly, string? message = null) {
            // A null, empty or whitespace message falls back to the built-in wording, and the text
            // is updated even when the banner is being hidden.
            _messageLabel.Text = string.IsNullOrWhiteSpace(message)
                ? "Read-only collection — record fields cannot be modified. Viewing, copying and navigation remain available."
                : message;
            Visible = isReadOnly;
            if (isReadOnly) {
                // Moves the banner to the front of its siblings' z-order each time it is shown.
                BringToFront();
            }
        }
    }

    /// <summary>
    /// Opt-in read-only enforcement for inspection panels. Fields remain displayed but cannot be edited, and editing buttons are disabled.
    /// View-specific actions (Open, Preview, Copy, Print, Fullscreen, Zoom, Layers, Browser, Website, Help, and navigation) are left usable.
    /// </summary>
    public static class CollectionReadOnlyUi {
        /// <summary>
        /// Pre-lock values of one control. The nullable members are null when the property does not
        /// apply to that control's type, and restoring skips them. ToolStripItemStates maps every
        /// item of a toolstrip to its Enabled value.
        /// </summary>
        private sealed class ControlSnapshot {
            public bool Enabled { get; init; }
            public bool TabStop { get; init; }
            public bool AllowDrop { get; init; }
            public Color BackColor { get; init; }
            public Color ForeColor { get; init; }
            public bool? TextReadOnly { get; init; }
            public bool? GridReadOnly { get; init; }
            public bool? GridAllowAdd { get; init; }
            public bool? GridAllowDelete { get; init; }
            public DataGridViewEditMode? GridEditMode { get; init; }
            public bool? ListViewCheckBoxes { get; init; }
            public bool? TreeViewCheckBoxes { get; init; }
            public bool? CustomReadOnly { get; init; }
            public Dictionary<ToolStripItem, bool>? ToolStripItemStates { get; init; }
        }

        /// <summary>
        /// Value type for ViewOnlyControls; only the presence of a key matters.
        /// </summary>
        private sealed class ViewOnlyMarker { }

        /// <summary>
        /// An entry lives only as long as its control, so discarded panels do not stay reachable
        /// through these maps.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, ControlSnapshot> Snapshots = new();
        private static readonly ConditionalWeakTable<Control, ViewOnlyMarker> ViewOnlyControls = new();

        /// <summary>
        /// Matched as plain substrings of the lowercased, separator-free name plus text, so a
        /// keyword also matches inside longer words.
        /// </summary>
        private static readonly string[] ViewOnlyButtonKeywords = { "open", "view", "preview", "print", "copy", "fullscreen", "zoom", "layer", "browser", "website", "help", "next", "previous", "prev", "first", "last", "back", "forward" };
        /// <summary>
        /// Checked before ViewOnlyButtonKeywords, so an identity containing both kinds of word
        /// counts as editing unless it already hit the priority list in IsViewOnlyAction.
        /// </summary>
        private static readonly string[] EditingButtonKeywords = { "add", "delete", "remove", "save", "edit", "browse", "select", "clear", "reset", "new", "apply", "update", "replace", "import", "color", "colour", "create", "insert", "attach", "detach", "taxonsearch", "searchtaxon", "go" };

        public static void MarkViewOnly(Control control) {
            ArgumentNullException.ThrowIfNull(control);
            // ConditionalWeakTable.Add throws when the key already exists, so the lookup makes
            // repeated marking harmless; a mark is never removed.
            if (!ViewOnlyControls.TryGetValue(control, out _)) {
                ViewOnlyControls.Add(control, new ViewOnlyMarker());
            }
        }

        /// <summary>
        /// Recursively applies or removes read-only enforcement to <paramref name="root"/> and every descendant control.
        /// </summary>
        public static void Apply(Control root, bool isReadOnly) {
            ArgumentNullException.ThrowIfNull(root);
            // true locks the tree, false restores whatever snapshots exist; unlocking a tree that
            // was never locked changes nothing, because controls without a snapshot are skipped.
            if (isReadOnly) {
                ApplyReadOnly(root, rootChangesOwnState: true);
            }
            else {
                RemoveReadOnly(root, rootChangesOwnState: true);
            }
        }

        private static void ApplyReadOnly(Control control, bool rootChangesOwnState) {
            // Children are handled before their parent so each child's Enabled is captured while
            // its ancestors are still enabled; WinForms reports Enabled as false for any control
            // under a disabled parent.
            foreach (Control child in control.Controls) {
                ApplyReadOnly(child, rootChangesOwnState: true);
            }

            if (rootChangesOwnState) {
                SetControlReadOnly(control);
            }
        }

        private static void RemoveReadOnly(Control control, bool rootChangesOwnState) {
            // Restoration runs parent first, the reverse of ApplyReadOnly, so ancestors are
            // enabled again before their descendants are restored.
            if (rootChangesOwnState) {
                RestoreControlState(control);
            }

            foreach (Control child in control.Controls) {
                RemoveReadOnly(child, rootChangesOwnState: true);
            }
        }

        private static void SetControlReadOnly(Control control) {
            // Captured before anything changes. On a second lock pass the earlier snapshot is
            // returned, so the values restored later are the ones from before the first lock.
            var snapshot = CaptureState(control);
            // Drag-and-drop is turned off for every control, whatever its type.
            if (control.AllowDrop) {
                control.AllowDrop = false;
            }

            switch (control) {
                case TextBoxBase textBox:
                    // ReadOnly instead of Enabled=false keeps the text selectable and copyable
                    // while blocking edits; the original colours come back from the snapshot.
                    textBox.ReadOnly = true;
                    textBox.TabStop = false;
                    textBox.BackColor = SystemColors.Control;
                    textBox.ForeColor = SystemColors.GrayText;
                    break;
                // CheckBox and RadioButton derive from ButtonBase; listing them here, ahead of the
                // ButtonBase case, disables them regardless of keywords.
                case ComboBox:
                case DateTimePicker:
                case NumericUpDown:
                case DomainUpDown:
                case CheckBox:
                case RadioButton:
                case TrackBar:
                case CheckedListBox:
                case MonthCalendar:
                case PropertyGrid:
                    DisableInput(control);
                    break;
                case DataGridView grid:
                    // The grid stays enabled for scrolling and selection, and TabStop is
                    // re-applied from the snapshot so keyboard access is unchanged.
                    grid.ReadOnly = true;
                    grid.AllowUserToAddRows = false;
                    grid.AllowUserToDeleteRows = false;
                    grid.EditMode = DataGridViewEditMode.EditProgrammatically;
                    grid.TabStop = snapshot.TabStop;
                    break;
                // Only lists and trees that show checkboxes are disabled; without checkboxes they
                // fall to the default case and stay usable for navigation.
                case ListView { CheckBoxes: true }:
                    DisableInput(control);
                    break;
                case TreeView { CheckBoxes: true }:
                    DisableInput(control);
                    break;
                case ButtonBase button:
                    if (!IsViewOnlyAction(button)) {
                        DisableInput(control);
                    }
                    break;
                case ToolStrip toolStrip:
                    // The toolstrip itself stays enabled; only individual buttons inside it are
                    // switched off.
                    SetToolStripReadOnly(toolStrip, snapshot);
                    break;
                default:
                    // Any other control, panels and labels included, gets a public bool ReadOnly
                    // set through reflection if it has a writable one; otherwise nothing changes.
                    SetCustomReadOnly(control, isReadOnly: true);
                    break;
            }
        }

        private static ControlSnapshot CaptureState(Control control) {
            // An existing snapshot wins, which keeps repeated locking from recording values that
            // are already locked.
            if (Snapshots.TryGetValue(control, out var existing)) {
                return existing;
            }

            // Every control gets the five common values; type-specific members are filled only for
            // matching types and stay null otherwise.
            var captured = new ControlSnapshot {
                Enabled = control.Enabled,
                TabStop = control.TabStop,
                AllowDrop = control.AllowDrop,
                BackColor = control.BackColor,
                ForeColor = control.ForeColor,
                TextReadOnly = control switch {
                    TextBoxBase textBox => textBox.ReadOnly,
                    _ => null
                },
                GridReadOnly = control switch {
                    DataGridView grid => grid.ReadOnly,
                    _ => null
                },
                GridAllowAdd = control switch {
                    DataGridView grid => grid.AllowUserToAddRows,
                    _ => null
                },
                GridAllowDelete = control switch {
                    DataGridView grid => grid.AllowUserToDeleteRows,
                    _ => null
                },
                GridEditMode = control switch {
                    DataGridView grid => grid.EditMode,
                    _ => null
                },
                ListViewCheckBoxes = control switch {
                    ListView listView => listView.CheckBoxes,
                    _ => null
                },
                TreeViewCheckBoxes = control switch {
                    TreeView treeView => treeView.CheckBoxes,
                    _ => null
                },
                CustomReadOnly = CaptureCustomReadOnly(control),
                ToolStripItemStates = control is ToolStrip toolStrip
                    ? toolStrip.Items.Cast<ToolStripItem>().ToDictionary(item => item, item => item.Enabled)
                    : null
            };
            Snapshots.Add(control, captured);
            return captured;
        }

        private static void RestoreControlState(Control control) {
            // Every control visited while locking gets a snapshot, so only controls never locked,
            // or already restored, return here.
            if (!Snapshots.TryGetValue(control, out var captured)) {
                return;
            }

            // Common properties are written back for every snapshotted control, including ones the
            // lock never changed.
            try {
                control.Enabled = captured.Enabled;
                control.TabStop = captured.TabStop;
                control.AllowDrop = captured.AllowDrop;
                control.BackColor = captured.BackColor;
                control.ForeColor = captured.ForeColor;

                if (control is TextBoxBase textBox && captured.TextReadOnly is not null) {
                    textBox.ReadOnly = captured.TextReadOnly.Value;
                }
                if (control is DataGridView grid) {
                    if (captured.GridReadOnly is not null) {
                        grid.ReadOnly = captured.GridReadOnly.Value;
                    }
                    if (captured.GridAllowAdd is not null) {
                        grid.AllowUserToAddRows = captured.GridAllowAdd.Value;
                    }
                    if (captured.GridAllowDelete is not null) {
                        grid.AllowUserToDeleteRows = captured.GridAllowDelete.Value;
                    }
                    if (captured.GridEditMode is not null) {
                        grid.EditMode = captured.GridEditMode.Value;
                    }
                }
                if (control is ListView listView && captured.ListViewCheckBoxes is not null) {
                    listView.CheckBoxes = captured.ListViewCheckBoxes.Value;
                }
                if (control is TreeView treeView && captured.TreeViewCheckBoxes is not null) {
                    treeView.CheckBoxes = captured.TreeViewCheckBoxes.Value;
                }
                // Uses the same reflection path as locking, so only controls with a readable and
                // writable bool ReadOnly are affected.
                if (captured.CustomReadOnly is not null) {
                    SetCustomReadOnly(control, captured.CustomReadOnly.Value);
                }
                // Each item recorded at lock time gets its own Enabled value back, including items
                // that were never disabled.
                if (control is ToolStrip && captured.ToolStripItemStates is not null) {
                    foreach (var (item, enabled) in captured.ToolStripItemStates) {
                        item.Enabled = enabled;
                    }
                }
            }
            finally {
                // Removed in finally so a throwing setter does not leave a stale snapshot that a
                // later lock would reuse instead of capturing fresh values.
                Snapshots.Remove(control);
            }
        }

        /// <summary>
        /// Used for controls without a read-only mode of their own; also takes them out of the tab
        /// order.
        /// </summary>
        private static void DisableInput(Control control) {
            control.Enabled = false;
            control.TabStop = false;
        }

        /// <summary>
        /// An explicit mark wins first. Then a short priority list keeps the button enabled,
        /// editing keywords disable it, and general view keywords enable it. A button matching none
        /// of these is disabled.
        /// </summary>
        private static bool IsViewOnlyAction(ButtonBase button) {
            if (ViewOnlyControls.TryGetValue(button, out _)) {
                return true;
            }

            // Name and Text are joined and stripped of spaces, underscores and hyphens. For
            // example, Name "btnSave_View" with Text "Save view" becomes "btnsaveviewsaveview".
            var identity = (button.Name + " " + button.Text)
                .Replace(" ", string.Empty, StringComparison.Ordinal)
                .Replace("_", string.Empty, StringComparison.Ordinal)
                .Replace("-", string.Empty, StringComparison.Ordinal)
                .ToLowerInvariant();
            // These words keep a button enabled even when editing keywords also appear, so
            // "btnopeneditor" stays enabled.
            if (identity.Contains("open", StringComparison.Ordinal)
                || identity.Contains("preview", StringComparison.Ordinal)
                || identity.Contains("copy", StringComparison.Ordinal)
                || identity.Contains("print", StringComparison.Ordinal)
                || identity.Contains("fullscreen", StringComparison.Ordinal)
                || identity.Contains("zoom", StringComparison.Ordinal)
                || identity.Contains("browser", StringComparison.Ordinal)
                || identity.Contains("layer", StringComparison.Ordinal)) {
                return true;
            }

            // In the example above nothing on the priority list matches but "save" does, so the
            // button is disabled despite containing "view".
            if (EditingButtonKeywords.Any(keyword => identity.Contains(keyword, StringComparison.Ordinal))) {
                return false;
            }

            // Reached only when no editing word matches; for example "btnnextnext" from a Next
            // button matches "next" and stays enabled.
            return ViewOnlyButtonKeywords.Any(keyword => identity.Contains(keyword, StringComparison.Ordinal));
        }

        /// <summary>
        /// Uses the same identity normalisation as IsViewOnlyAction but does not consult
        /// MarkViewOnly. Its priority list is shorter, so fullscreen and layer buttons stay enabled
        /// only through the general view list, after editing keywords have been ruled out.
        /// </summary>
        private static void SetToolStripReadOnly(ToolStrip toolStrip, ControlSnapshot captured) {
            foreach (var item in toolStrip.Items.Cast<ToolStripItem>()) {
                if (item is not ToolStripButton button) {
                    // Toolstrip buttons are fairly reliably command buttons, while comboboxes, labels, separators,
                    // dropdowns and split buttons are not consistently editing or benign-navigation controls.
                    continue;
                }
                var identity = (button.Name + " " + button.Text)
                    .Replace(" ", string.Empty, StringComparison.Ordinal)
                    .Replace("_", string.Empty, StringComparison.Ordinal)
                    .Replace("-", string.Empty, StringComparison.Ordinal)
                    .ToLowerInvariant();
                var viewOnly = identity.Contains("open", StringComparison.Ordinal)
                    || identity.Contains("preview", StringComparison.Ordinal)
                    || identity.Contains("copy", StringComparison.Ordinal)
                    || identity.Contains("print", StringComparison.Ordinal)
                    || identity.Contains("zoom", StringComparison.Ordinal)
                    || identity.Contains("browser", StringComparison.Ordinal)
                    || (!EditingButtonKeywords.Any(keyword => identity.Contains(keyword, StringComparison.Ordinal))
                        && ViewOnlyButtonKeywords.Any(keyword => identity.Contains(keyword, StringComparison.Ordinal)));
                // This method only disables; each item's original Enabled value comes from the
                // snapshot taken before this call.
                if (!viewOnly) {
                    button.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Text boxes and grids return null because their ReadOnly is captured in dedicated
        /// snapshot members; for other controls, a public instance bool ReadOnly property is read
        /// if present.
        /// </summary>
        private static bool? CaptureCustomReadOnly(Control control) {
            if (control is TextBoxBase or DataGridView) {
                return null;
            }

            try {
                var property = control.GetType().GetProperty("ReadOnly", BindingFlags.Instance | BindingFlags.Public);
                if (property is not null && property.CanRead && property.PropertyType == typeof(bool)) {
                    return (bool?)property.GetValue(control);
                }
            }
            catch {
                // A custom control whose read-only property cannot be read is treated as having none.
            }

            return null;
        }

        private static void SetCustomReadOnly(Control control, bool isReadOnly) {
            // Same exclusions as CaptureCustomReadOnly, so the reflection path never overrides the
            // typed handling of text boxes and grids.
            if (control is TextBoxBase or DataGridView) {
                return;
            }

            try {
                var property = control.GetType().GetProperty("ReadOnly", BindingFlags.Instance | BindingFlags.Public);
                if (property is not null && property.CanWrite && property.PropertyType == typeof(bool)) {
                    property.SetValue(control, isReadOnly);
                }
            }
            catch {
                // Some custom controls expose a read-only property with incomplete or opinionated behaviour. Ignore those here.
            }
        }
    }
}
