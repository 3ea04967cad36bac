/*
 * Moves a UserControl out of its parent into a separate sizable dialog that it fills, then puts it
 * back exactly where it was. EnterFullscreen records the control's parent, child index, bounds,
 * dock, anchor, margin, size limits and any table cell or flow break. It leaves a disabled
 * PictureBox snapshot in the vacated slot, reparents the control into a new Form and queues
 * ShowDialog. Close attempts on the dialog, from the close box or Escape, are cancelled and routed
 * to exitRequested, which runs the caller's exit action if one was given and otherwise
 * ExitFullscreen. ExitFullscreen removes the placeholder, reinserts the control, reapplies the
 * recorded layout, ends the dialog and clears all captured state.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TaxonomyImpact
{
    /// <summary>
    /// Reusable UserControl full-screen coordinator. Hosting a control in a separate,
    /// sizable Form is based on WinForms Control.Parent and TopLevelControl
    /// relationships rather than concrete view types or control names.
    /// </summary>
    internal sealed class FullscreenHost
    {
        private readonly System.Windows.Forms.UserControl _control;
        private readonly string _windowTitle;
        private readonly System.Action _exitRequested;
        /// <summary>
        /// EnterFullscreen captures these values and RestoreControlLocation reapplies them.
        /// _originalParent also serves as the test ExitFullscreen uses, and it is cleared on exit.
        /// </summary>
        private Control _originalParent;
        private int _originalChildIndex;
        private Rectangle _originalBounds;
        private DockStyle _originalDock;
        private AnchorStyles _originalAnchor;
        private Padding _originalMargin;
        private Size _originalMinimumSize;
        private Size _originalMaximumSize;
        /// <summary>
        /// Null when the parent was not a TableLayoutPanel, so the cell and spans are not restored.
        /// Spans are clamped to at least 1 when reapplied.
        /// </summary>
        private TableLayoutPanelCellPosition? _originalTableCell;
        private int _originalTableRowSpan = 1;
        private int _originalTableColumnSpan = 1;
        /// <summary>
        /// Only written and read when the parent is a FlowLayoutPanel.
        /// </summary>
        private bool _originalFlowBreak;
        /// <summary>
        /// The host owns both of these. The placeholder is disposed when it is removed, and the
        /// bitmap by DiscardOriginalLocationSnapshot.
        /// </summary>
        private Control _originalLocationPlaceholder;
        private Bitmap _originalLocationSnapshot;
        private Form _modalForm;
        /// <summary>
        /// The form that held the control on entry. It owns the dialog, supplies the message loop
        /// for BeginInvoke and decides which screen is used.
        /// </summary>
        private Form _ownerForm;
        /// <summary>
        /// Set only for the duration of ExitFullscreen. OnModalFormClosing returns early while it
        /// is set.
        /// </summary>
        private bool _restoring;
        /// <summary>
        /// Prevents a second queued ShowDialog while one is already pending.
        /// </summary>
        private bool _modalShowScheduled;

        /// <summary>
        /// A null or blank w gives a default title; any other title is trimmed. When x is given, it
        /// replaces ExitFullscreen on user close, so x must end full screen itself, or the
        /// cancelled close leaves the dialog open.
        /// </summary>
        public FullscreenHost(System.Windows.Forms.UserControl control, string w = null, System.Action x = null)
        {
            _control = control ?? throw new System.ArgumentNullException(nameof(control));
            _windowTitle = string.IsNullOrWhiteSpace(w) ? "CalteMex - Full-screen view" : w.Trim();
            _exitRequested = x;
        }

        public bool IsFullscreen { get; private set; }

        public bool EnterFullscreen()
        {
            // Returns false instead of throwing when the control is already full screen, disposed
            // or has no parent.
            if (IsFullscreen || _control.IsDisposed || _control.Parent == null)
                return false;

            _originalParent = _control.Parent;
            _ownerForm = _control.FindForm();
            // The index is read before removal. For docked siblings it decides layout order, so
            // restoring it puts the control back in the same docking sequence.
            _originalChildIndex = _originalParent.Controls.GetChildIndex(_control);
            _originalBounds = _control.Bounds;
            _originalDock = _control.Dock;
            _originalAnchor = _control.Anchor;
            _originalMargin = _control.Margin;
            _originalMinimumSize = _control.MinimumSize;
            _originalMaximumSize = _control.MaximumSize;
            if (_originalParent is TableLayoutPanel table)
            {
                _originalTableCell = table.GetCellPosition(_control);
                _originalTableRowSpan = table.GetRowSpan(_control);
                _originalTableColumnSpan = table.GetColumnSpan(_control);
            }
            else
            {
                _originalTableCell = null;
            }

            if (_originalParent is FlowLayoutPanel flow)
                _originalFlowBreak = flow.GetFlowBreak(_control);

            // The form is created while the control still sits in its original form, so
            // CreateModalForm's FindForm sees the source form. Events are attached before the form
            // is shown.
            _modalForm = CreateModalForm(_windowTitle, _ownerForm, _control);
            _modalForm.FormClosing += OnModalFormClosing;
            _modalForm.Shown += OnModalFormShown;

            // Layout is suspended on both containers so neither lays out a half-moved state.
            _originalParent.SuspendLayout();
            _modalForm.SuspendLayout();
            try
            {
                // The snapshot must be drawn while the control still has its original size and
                // parent.
                CaptureOriginalLocationSnapshot();

                // Remove before adding so the relationship remains one-parent and
                // independent of the caller's concrete layout container. The original
                // parent keeps the generic snapshot placeholder instead of disappearing.
                _originalParent.Controls.Remove(_control);
                // The placeholder takes the count back to its previous value, so the recorded
                // index is valid again, along with the recorded table cell or flow break.
                if (_originalLocationPlaceholder != null)
                {
                    _originalParent.Controls.Add(_originalLocationPlaceholder);
                    RestoreOriginalLocationPlaceholder(_originalParent);
                }
                _modalForm.Controls.Add(_control);
                IsFullscreen = true;

                // Fill only the private host while preserving the control's own
                // internal layout, controls, and event handlers.
                _control.Margin = Padding.Empty;
                _control.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                _control.Dock = DockStyle.Fill;
                _control.MinimumSize = Size.Empty;
                _control.MaximumSize = Size.Empty;
                _control.BringToFront();
            }
            catch
            {
                // On failure the control is put back, the form is disposed and the exception is
                // rethrown. The finally block then resumes layout only on the original parent,
                // because _modalForm is already null.
                IsFullscreen = false;
                RestoreControlInOriginalParent();
                _modalForm.Dispose();
                _modalForm = null;
                throw;
            }
            finally
            {
                _modalForm?.ResumeLayout(true);
                _originalParent.ResumeLayout(true);
            }

            // Usually this only posts the show, so EnterFullscreen returns true before the dialog
            // appears. If neither the owner nor the control has a handle, ShowDialog runs here,
            // and this call blocks until the dialog ends.
            ScheduleModalShow();

            return true;
        }

        public bool ExitFullscreen()
        {
            if (!IsFullscreen || _control.IsDisposed || _originalParent == null)
                return false;

            _restoring = true;

            // Held in locals because the finally block below clears the fields before the form is
            // closed and layout is invalidated.
            Form modalForm = _modalForm;
            Control originalParent = _originalParent;
            modalForm?.SuspendLayout();
            originalParent.SuspendLayout();
            try
            {
                // WinForms refuses to insert the same control before it detaches, so
                // normalize the source parent first and then use WinForms' own
                // single-parent add operation.
                if (_control.Parent != null && _control.Parent != originalParent)
                    _control.Parent.Controls.Remove(_control);

                // The placeholder goes before the control is re-added, so the restored index is
                // measured against the original set of siblings.
                RemoveOriginalLocationPlaceholder(originalParent);

                // Skips the add when the control is already in the original parent, because
                // WinForms would otherwise move it to the end of the collection.
                if (_control.Parent != originalParent)
                    originalParent.Controls.Add(_control);

                RestoreControlLocation(originalParent);
                IsFullscreen = false;
            }
            finally
            {
                originalParent.ResumeLayout(true);
                modalForm?.ResumeLayout(true);
            }

            try
            {
                if (modalForm != null && !modalForm.IsDisposed)
                {
                    modalForm.FormClosing -= OnModalFormClosing;
                    modalForm.Shown -= OnModalFormShown;
                    // A visible form is inside ShowDialog, and setting DialogResult ends that
                    // loop. ShowModalViaCallback's finally block then disposes the form. The
                    // handlers were removed first so this close is not cancelled.
                    if (modalForm.Visible)
                    {
                        modalForm.DialogResult = DialogResult.Cancel;
                    }
                    else
                    {
                        // Close the private instance directly only before it ever
                        // enters the modal loop.
                        modalForm.Close();
                    }
                }
            }
            finally
            {
                // State is cleared even if closing throws. The placeholder, which referenced the
                // snapshot, was already disposed during restore.
                _restoring = false;
                _modalShowScheduled = false;
                _modalForm = null;
                _ownerForm = null;
                _originalParent = null;
                DiscardOriginalLocationSnapshot();
            }

            // Runs after all state is reset, and forces a synchronous relayout and full repaint of
            // the original parent and its children.
            InvalidateLayout(originalParent);
            return true;
        }

        public void ExitIfFullscreen()
        {
            if (IsFullscreen)
                ExitFullscreen();
        }

        private void ScheduleModalShow()
        {
            if (_modalForm == null || _modalShowScheduled)
                return;

            _modalShowScheduled = true;
            try
            {
                // The owner form's handle is preferred, then the control's handle. BeginInvoke
                // defers the blocking ShowDialog until the current message finishes.
                if (_ownerForm?.IsHandleCreated == true)
                    _ownerForm.BeginInvoke(new System.Action(this.ShowModalViaCallback));
                else if (_control.IsHandleCreated)
                    _control.BeginInvoke(new System.Action(this.ShowModalViaCallback));
                else
                    ShowModalViaCallback();
            }
            catch (InvalidOperationException)
            {
                // A caller disposed its owner handle before this asynchronous dialog loop
                // could start. ShowDialog must not run while that handle is destroyed.
                if (IsFullscreen)
                    exitRequested();
            }
        }

        /// <summary>
        /// Runs once the dialog is visible. PerformLayout lays the filled control out at the dialog
        /// size before FullscreenShown handlers run.
        /// </summary>
        private void OnModalFormShown(object sender, System.EventArgs e)
        {
            if (!IsFullscreen || _control.IsDisposed)
                return;

            _control.PerformLayout();
            FullscreenShown?.Invoke(this, System.EventArgs.Empty);
        }

        /// <summary>
        /// Raised after the private host is visible and the hosted control has completed
        /// its own synchronous full-screen layout.
        /// </summary>
        public event System.EventHandler FullscreenShown;

        /// <summary>
        /// Any close not started by ExitFullscreen is cancelled and turned into an exit request.
        /// </summary>
        private void OnModalFormClosing(object sender, FormClosingEventArgs e)
        {
            if (_restoring || !IsFullscreen)
                return;

            // Cancel the user interaction and perform the exit on the form message loop.
            e.Cancel = true;
            Form modalForm = sender as Form;
            try
            {
                // Posting lets the cancelled close finish before the control is moved back.
                // Without a handle, or if posting fails, the exit runs directly.
                if (modalForm?.IsHandleCreated == true)
                    modalForm.BeginInvoke(new System.Action(this.exitRequested));
                else
                    exitRequested();
            }
            catch (InvalidOperationException)
            {
                exitRequested();
            }
        }

        private void exitRequested()
        {
            if (!IsFullscreen)
                return;

            // When the hosted view supplies an exit action, invoke exactly that action.
            // Standalone callers restore directly.
            if (_exitRequested != null)
            {
                _exitRequested();
                return;
            }

            ExitFullscreen();
        }

        /// <summary>
        /// Used by EnterFullscreen's failure path. It does nothing when the parent or the control
        /// is disposed.
        /// </summary>
        private void RestoreControlInOriginalParent()
        {
            if (_originalParent == null || _originalParent.IsDisposed || _control.IsDisposed)
                return;

            RemoveOriginalLocationPlaceholder(_originalParent);
            if (_control.Parent != _originalParent)
            {
                _control.Parent?.Controls.Remove(_control);
                _originalParent.Controls.Add(_control);
            }
            RestoreControlLocation(_originalParent);
            DiscardOriginalLocationSnapshot();
        }

        private void CaptureOriginalLocationSnapshot()
        {
            DiscardOriginalLocationSnapshot();
            // The size is kept at least 1×1 because Bitmap rejects zero dimensions. If drawing
            // fails, the placeholder shows only the control's back colour.
            int width = Math.Max(1, _control.Width);
            int height = Math.Max(1, _control.Height);
            try
            {
                _originalLocationSnapshot = new Bitmap(width, height);
                _control.DrawToBitmap(_originalLocationSnapshot, new Rectangle(Point.Empty, _originalLocationSnapshot.Size));
            }
            catch
            {
                // The placeholder remains valid without private rendering details.
                DiscardOriginalLocationSnapshot();
            }

            // Carries the recorded dock, anchor, margin, size limits and bounds so it occupies the
            // same space. It is disabled and cannot take focus.
            _originalLocationPlaceholder = new PictureBox
            {
                Name = _control.Name + "ModalPlaceholder",
                Image = _originalLocationSnapshot,
                SizeMode = PictureBoxSizeMode.StretchImage,
                BackColor = _control.BackColor,
                Enabled = false,
                TabStop = false,
                Dock = _originalDock,
                Anchor = _originalAnchor,
                Margin = _originalMargin,
                MinimumSize = _originalMinimumSize,
                MaximumSize = _originalMaximumSize,
                Bounds = _originalBounds
            };
        }

        private void RestoreOriginalLocationPlaceholder(Control parent)
        {
            if (_originalLocationPlaceholder == null)
                return;

            // Clamps the index, for example a recorded 3 becomes 2 when the parent has 3 children.
            // After the swap the count matches the original, so the clamp normally keeps the
            // recorded value.
            int maxIndex = Math.Max(0, parent.Controls.Count - 1);
            parent.Controls.SetChildIndex(_originalLocationPlaceholder, Math.Clamp(_originalChildIndex, 0, maxIndex));
            if (parent is TableLayoutPanel table && _originalTableCell.HasValue)
            {
                table.SetCellPosition(_originalLocationPlaceholder, _originalTableCell.Value);
                table.SetRowSpan(_originalLocationPlaceholder, Math.Max(1, _originalTableRowSpan));
                table.SetColumnSpan(_originalLocationPlaceholder, Math.Max(1, _originalTableColumnSpan));
            }
            else if (parent is FlowLayoutPanel flow)
            {
                flow.SetFlowBreak(_originalLocationPlaceholder, _originalFlowBreak);
            }
        }

        private void RemoveOriginalLocationPlaceholder(Control fallbackParent)
        {
            // The field is cleared first, so a repeated call does nothing. Disposal runs even if
            // removal throws. The placeholder is removed from its actual parent, with
            // fallbackParent used only when it has none.
            Control placeholder = _originalLocationPlaceholder;
            _originalLocationPlaceholder = null;
            if (placeholder == null)
                return;

            try
            {
                if (placeholder.Parent != null)
                {
                    placeholder.Parent.Controls.Remove(placeholder);
                }
                else if (fallbackParent != null)
                {
                    fallbackParent.Controls.Remove(placeholder);
                }
            }
            finally
            {
                placeholder.Dispose();
            }
        }

        private void DiscardOriginalLocationSnapshot()
        {
            _originalLocationSnapshot?.Dispose();
            _originalLocationSnapshot = null;
        }

        private void RestoreControlLocation(Control parent)
        {
            int maxIndex = Math.Max(0, parent.Controls.Count - 1);
            // The same clamp as for the placeholder applies here, for example index 5 in a parent
            // with 4 children becomes 3.
            parent.Controls.SetChildIndex(_control, Math.Clamp(_originalChildIndex, 0, maxIndex));

            if (parent is TableLayoutPanel table && _originalTableCell.HasValue)
            {
                table.SetCellPosition(_control, _originalTableCell.Value);
                table.SetRowSpan(_control, Math.Max(1, _originalTableRowSpan));
                table.SetColumnSpan(_control, Math.Max(1, _originalTableColumnSpan));
            }
            else if (parent is FlowLayoutPanel flow)
            {
                flow.SetFlowBreak(_control, _originalFlowBreak);
            }

            _control.Dock = _originalDock;
            _control.Anchor = _originalAnchor;
            _control.Margin = _originalMargin;
            _control.MinimumSize = _originalMinimumSize;
            _control.MaximumSize = _originalMaximumSize;
            // Bounds is set last, after Dock and Anchor, so an undocked control gets back its
            // exact recorded position and size.
            _control.Bounds = _originalBounds;
        }

        private static Form CreateModalForm(string w, Form owner, Control control)
        {
            // KeyPreview lets the form see Escape before focused child controls do. The resulting
            // Close is then cancelled and routed to exit by OnModalFormClosing.
            Form form = new Form
            {
                Text = w,
                StartPosition = FormStartPosition.Manual,
                FormBorderStyle = FormBorderStyle.Sizable,
                MinimizeBox = false,
                MaximizeBox = true,
                ShowInTaskbar = false,
                KeyPreview = true,
                BackColor = SystemColors.Control,
                Tag = "CalteMex.NoFormHelpBadge"
            };

            Form sourceForm = control.FindForm() ?? owner;
            if (sourceForm != null)
            {
                // Copies the help context id resolved for the source control onto the dialog,
                // except when that id equals 1000.
                int contextId = CalteMex.Help.WinForms.HtmlHelpService.GetContextId(sourceForm, control);
                if (contextId != 1000)
                    CalteMex.Help.WinForms.HtmlHelpService.SetContext(form, contextId);
            }

            // Keep a bounded non-maximized window within the resolved screen working area.
            PositionModalForm(form, owner, control);

            form.KeyDown += delegate (object sender, KeyEventArgs e)
            {
                if (e.KeyCode != Keys.Escape)
                    return;
                e.Handled = true;
                form.Close();
            };
            return form;
        }

        /// <summary>
        /// With an owner of width 1400 on a 1920-wide working area, the target is max(1000, 1400) =
        /// 1400, min(1920, 1400) = 1400, min(1400, 1840) = 1400, and left = area.Left + 260.
        /// Without an owner the target is 1920×0.86 = 1651. The height is always the full
        /// working-area height, starting at its top.
        /// </summary>
        internal static void PositionModalForm(Form form, Form owner, Control sourceControl = null)
        {
            /* Prefer the resolved owner so keyboard focus cannot move this host to another
               display. Fall back to the source control and then the primary display for
               standalone hosts whose owner is unavailable. */
            Screen screen;
            if (owner != null && !owner.IsDisposed)
                screen = Screen.FromControl(owner);
            else if (sourceControl == null || sourceControl.IsDisposed)
                screen = Screen.PrimaryScreen ?? Screen.AllScreens[0];
            else
                screen = Screen.FromControl(sourceControl);

            Rectangle area = screen.WorkingArea;
            int targetWidth = (owner != null && !owner.IsDisposed)
                ? Math.Max(1000, owner.Width)
                : (int)Math.Round(area.Width * 0.86);
            int width = Math.Min(area.Width, targetWidth);

            // On ordinary displays reserve a small side margin so the window does not
            // touch the two screen edges.
            if (area.Width >= 1200)
                width = Math.Min(width, area.Width - 80);

            int left = area.Left + Math.Max(0, (area.Width - width) / 2);
            form.WindowState = FormWindowState.Normal;
            form.Bounds = new Rectangle(left, area.Top, width, area.Height);
            // The minimum size never exceeds the chosen width or the working-area height, for
            // example min(720, 700) on a 700-wide area.
            form.MinimumSize = new Size(Math.Min(720, width), Math.Min(480, area.Height));
        }

        /// <summary>
        /// Does nothing for a null or disposed root.
        /// </summary>
        private static void InvalidateLayout(Control root)
        {
            if (root == null || root.IsDisposed)
                return;

            root.PerformLayout();
            root.Invalidate(true);
            root.Update();
            root.Refresh();
        }

        private void ShowModalViaCallback()
        {
            // The flag is cleared first so a later ScheduleModalShow can queue again.
            _modalShowScheduled = false;
            Form modalForm = _modalForm;
            if (!IsFullscreen || modalForm == null || modalForm.IsDisposed)
                return;

            try
            {
                PositionModalForm(modalForm, _ownerForm, _control);

                if (_ownerForm != null && !_ownerForm.IsDisposed)
                {
                    modalForm.ShowDialog(_ownerForm);
                }
                else
                {
                    // Standalone hosts still use the identical fill host and callbacks.
                    modalForm.ShowDialog();
                }
            }
            finally
            {
                // If ShowDialog ended while still full screen, an exit is requested, which runs
                // the caller's action or ExitFullscreen. The form is disposed either way.
                if (IsFullscreen)
                    exitRequested();
                if (!modalForm.IsDisposed)
                    modalForm.Dispose();
            }
        }
    }
}
