/*
 * Adds collapse and expand behavior to WinForms user-control sections, but only when the loaded
 * settings enable collapsible panels. Panels that implement ICollapsibleSectionControl handle
 * collapsing themselves; this helper only wires up header layout and restores their remembered
 * state. Any other UserControl gets a synthetic collapsed-title label, an overlay toggle button
 * and a SectionCollapseController. That controller is kept in a weak table keyed by the panel and
 * hides the body by snapshotting and restoring child visibility and size limits. Restoring saved
 * state and normalizing the header are posted with BeginInvoke once the panel has a handle.
 * SetCollapsed and IsCollapsed only see a generic panel after InitializeSection has registered it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Text.Json;
using CalteMex.Help.WinForms;
using CalteMex.UI;
using WinFormsMdiPrototype;
using Button = System.Windows.Forms.Button;
using ListBox = System.Windows.Forms.ListBox;
using ToolTip = System.Windows.Forms.ToolTip;
using UserControl = System.Windows.Forms.UserControl;
using ComboBox = System.Windows.Forms.ComboBox;
using DataGridView = System.Windows.Forms.DataGridView;
using Label = System.Windows.Forms.Label;

namespace TaxonomyImpact
{
    internal static class CollapsibleSectionHelper
    {
        /// <summary>
        /// Controls are found by these names, compared case-insensitively, so a button or label
        /// left from an earlier setup is reused rather than duplicated.
        /// </summary>
        private const string CollapseButtonName = "btn_CollapseSection";
        private const string CollapsedTitleName = "CollapseGenericHeaderTitle";
        private const string FallbackTitleName = "CollapseSyntheticSectionTitle";

        /// <summary>
        /// The weak table ties each controller's lifetime to its panel without keeping the panel
        /// alive, and GetValue creates at most one controller per panel.
        /// </summary>
        private static readonly ConditionalWeakTable<UserControl, SectionCollapseController> GenericStates = new();
        /// <summary>
        /// Marks panels whose saved-state restore is already queued, so repeated initialization
        /// queues it only once on either path.
        /// </summary>
        private static readonly ConditionalWeakTable<UserControl, object> RememberedStateQueued = new();
        /// <summary>
        /// Marks buttons whose layout event handlers are already attached, so the handlers are not
        /// stacked on repeated calls.
        /// </summary>
        private static readonly ConditionalWeakTable<Button, object> OverlayGuardAttached = new();

        /// <summary>
        /// Settings are loaded on every call, and a null CollapsiblePanels section counts as
        /// disabled because the check is "!= true".
        /// </summary>
        public static void InitializeSection(UserControl panel, SectionDescriptor descriptor)
        {
            if (panel == null || descriptor == null || panel.IsDisposed)
                return;

            AppSettings settings = AppSettingsStore.Load();
            if (settings.UserControlPanels.CollapsiblePanels?.Enabled != true)
                return;

            // An existing title field or label is preferred; a synthetic title is created only
            // when neither is found.
            Label? titleLabel = GetSectionTitleLabel(panel) ?? CreateFallbackTitleLabel(panel, descriptor);
            // A control that implements the interface configures its own header; no overlay button
            // or controller is created for it here.
            if (panel is CalteMex.UI.ICollapsibleSectionControl collapsible)
            {
                collapsible.ConfigureCollapseHeader(titleLabel);
                AttachHeaderLayoutRefresh(panel, titleLabel);
                AttachCollapsiblePanelState(panel, collapsible, settings);
                return;
            }

            // On the generic path the collapsed title, not the original section title, is what
            // stays visible while the panel is collapsed.
            Label collapsedTitle = EnsureCollapsedTitle(panel, descriptor, titleLabel);
            // The factory runs only on the first call for a panel, so later calls reuse the
            // controller with its original labels and settings object.
            SectionCollapseController state = GenericStates.GetValue(panel, _ => new SectionCollapseController(panel, titleLabel, collapsedTitle, settings));
            AttachOverlayButton(panel, titleLabel, state.ToggleCollapsed);
            AttachHeaderLayoutRefresh(panel, titleLabel);
            AttachGenericPanelState(panel, state);
        }

        /// <summary>
        /// Returns true when some collapse mechanism handled the request, and false for null or
        /// disposed panels and for generic panels never passed to InitializeSection.
        /// </summary>
        public static bool SetCollapsed(UserControl panel, bool collapsed, bool persist = false)
        {
            if (panel == null || panel.IsDisposed)
                return false;

            if (panel is global::CollapsibleSections.CollapsibleSectionPanel sectionPanel)
            {
                sectionPanel.SetCollapsed(collapsed, persist);
                return true;
            }

            if (panel is CalteMex.UI.ICollapsibleSectionControl collapsibleSection)
            {
                collapsibleSection.SetSectionCollapsed(collapsed, persist);
                RefreshButtonState(panel);
                return true;
            }

            if (GenericStates.TryGetValue(panel, out SectionCollapseController? state))
            {
                state.ApplyCollapsed(collapsed, persist);
                RefreshButtonState(panel);
                return true;
            }

            return false;
        }

        /// <summary>
        /// For an unregistered generic panel this reports false, the same as expanded.
        /// </summary>
        public static bool IsCollapsed(Control control)
        {
            if (control is global::CollapsibleSections.CollapsibleSectionPanel sectionPanel)
                return sectionPanel.IsCollapsed;

            if (control is CalteMex.UI.ICollapsibleSectionControl collapsibleSection)
                return collapsibleSection.IsSectionCollapsed;

            return control is UserControl panel && GenericStates.TryGetValue(panel, out SectionCollapseController? state) && state.IsCollapsed;
        }

        /// <summary>
        /// Only re-forces the collapsed height limits on a UserControl that is already collapsed;
        /// an expanded or non-UserControl root is left untouched.
        /// </summary>
        public static void ApplyCollapsedState(Control? root)
        {
            if (root is UserControl panel && IsCollapsed(panel))
                SetCollapsedControlChromeVisible(panel, true);
        }


        /// <summary>
        /// Without force the method returns at once. With a title, the height is its bottom edge
        /// plus 2 (at least 20); for example, a title ending at y 30 gives 32, and a MaximumSize
        /// height of 0 (unlimited) is then capped to 32. Without a title, 34 is used.
        /// </summary>
        private static void SetCollapsedControlChromeVisible(UserControl panel, bool force = false)
        {
            if (!force)
                return;

            Label? titleLabel = GetSectionTitleLabel(panel);
            int collapsedHeight = titleLabel == null
                ? 34
                : GetCollapsedHeight(panel, titleLabel);

            // A minimum taller than the collapsed height would block the shrink, so only the
            // minimum height is cleared.
            if (panel.MinimumSize.Height > collapsedHeight)
                panel.MinimumSize = new Size(panel.MinimumSize.Width, 0);

            Size maximumSize = panel.MaximumSize;
            if (maximumSize.Height == 0 || maximumSize.Height > collapsedHeight)
            {
                maximumSize.Height = collapsedHeight;
                panel.MaximumSize = maximumSize;
            }

            panel.AutoSize = false;
            if (panel.Height != collapsedHeight)
                panel.Height = collapsedHeight;
        }

        /// <summary>
        /// The interface path restores state only if RememberState is already on at initialization;
        /// the generic path defers that check to RestoreFromSettings.
        /// </summary>
        private static void AttachCollapsiblePanelState(UserControl panel, CalteMex.UI.ICollapsibleSectionControl collapsible, AppSettings settings)
        {
            if (settings.UserControlPanels.CollapsiblePanels?.RememberState != true)
                return;

            if (RememberedStateQueued.TryGetValue(panel, out _))
                return;

            // The marker is added before queuing so that a second InitializeSection on the same
            // panel does not queue another restore.
            RememberedStateQueued.Add(panel, new object());
            QueueAfterHandle(panel, () =>
            {
                CollapsibleSpecimenPanelsSettings? liveSettings = settings.UserControlPanels.CollapsiblePanels;
                // RememberState is read again when the callback runs, so a change made in between
                // is honored; a panel with no saved entry is left as it is, and persist false
                // keeps the restore from writing back.
                if (liveSettings?.RememberState == true && liveSettings.CollapsedState.TryGetValue(PanelKey(panel), out bool collapsedState))
                    collapsible.SetSectionCollapsed(collapsedState, persist: false);
            });
        }

        /// <summary>
        /// The marker is shared with the interface path, so a panel is restored by only one route.
        /// </summary>
        private static void AttachGenericPanelState(UserControl panel, SectionCollapseController state)
        {
            // The control is not guaranteed to be hosted until after construction.
            // Defer the restore until its handle has been created.
            if (RememberedStateQueued.TryGetValue(panel, out _))
                return;

            RememberedStateQueued.Add(panel, new object());
            QueueAfterHandle(panel, state.RestoreFromSettings);
        }

        /// <summary>
        /// Posts the action straight away when the handle exists; otherwise it waits for
        /// HandleCreated, because BeginInvoke needs a window handle.
        /// </summary>
        private static void QueueAfterHandle(UserControl panel, Action action)
        {
            if (panel.IsHandleCreated)
            {
                QueueAfterHandleCore();
                return;
            }

            EventHandler registration = (_, _) => QueueAfterHandleCore();
            panel.HandleCreated += registration;

            void QueueAfterHandleCore()
            {
                if (panel.IsDisposed)
                    return;

                try
                {
                    // BeginInvoke puts the action on the UI message queue so it runs after the
                    // current construction or layout work, and disposal is checked again when it
                    // actually runs.
                    panel.BeginInvoke(new Action(() =>
                    {
                        if (!panel.IsDisposed)
                            action();
                    }));
                }
                catch (InvalidOperationException)
                {
                    // The control can be destroyed between the disposal check
                    // and BeginInvoke; the deferred action is then dropped.
                }
            }
        }

        /// <summary>
        /// FindHeaderButton searches all descendants, so a matching button nested deeper is moved
        /// to be a direct child of the panel before it is styled and positioned.
        /// </summary>
        private static void AttachOverlayButton(UserControl panel, Label titleLabel, Action toggle)
        {
            // Reuse an existing header button before creating a replacement.
            Button? cachedButton = FindHeaderButton(panel);
            if (cachedButton != null)
            {
                if (!ReferenceEquals(cachedButton.Parent, panel))
                {
                    cachedButton.Parent?.Controls.Remove(cachedButton);
                    panel.Controls.Add(cachedButton);
                }
                cachedButton.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                cachedButton.Visible = true;
                EnsureHeaderButtonOverlayGuard(panel, cachedButton);
                EnsureHeaderButtonUsesTitleHeight(panel, cachedButton);
                return;
            }

            // The button starts with the expanded glyph; SetButtonState at the end corrects it if
            // the panel is already collapsed.
            Button button = new()
            {
                Name = CollapseButtonName,
                Text = "▼",
                AccessibleName = "Expand or collapse panel",
                AccessibleDescription = "Expand or collapse this specimen panel.",
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                TabStop = false
            };
            // Styling follows the title label's colors and is applied again whenever those colors
            // change, as long as the button still exists.
            UserControlHeaderButtonStyleManager.ApplyToTitleBar(button, titleLabel);
            // The click toggles with persistence, then updates the glyph, then asks the parent to
            // re-lay out so sibling controls reflow around the new height.
            button.Click += (_, _) =>
            {
                toggle();
                SetButtonState(panel, button);
                RequestParentLayout(panel);
            };
            titleLabel.BackColorChanged += (_, _) =>
            {
                if (!button.IsDisposed)
                    UserControlHeaderButtonStyleManager.ApplyToTitleBar(button, titleLabel);
            };
            titleLabel.ForeColorChanged += (_, _) =>
            {
                if (!button.IsDisposed)
                    UserControlHeaderButtonStyleManager.ApplyToTitleBar(button, titleLabel);
            };
            // Each button owns its tooltip, which is disposed together with the button.
            ToolTip tip = new()
            {
                InitialDelay = 250,
                ReshowDelay = 100,
                AutoPopDelay = 6000,
                ShowAlways = true
            };
            tip.SetToolTip(button, ToolTipTextFormatter.Wrap("Expand or collapse this panel", 72));
            button.Disposed += (_, _) => tip.Dispose();
            panel.Controls.Add(button);
            EnsureHeaderButtonOverlayGuard(panel, button);
            EnsureHeaderButtonUsesTitleHeight(panel, button);
            SetButtonState(panel, button);
        }

        /// <summary>
        /// Re-places the button whenever the panel lays out, changes visibility or changes parent.
        /// The arranging flag blocks re-entry, because moving, resizing or reordering the button
        /// can raise Layout again while it is being placed.
        /// </summary>
        private static void EnsureHeaderButtonOverlayGuard(UserControl panel, Button button)
        {
            if (OverlayGuardAttached.TryGetValue(button, out _))
                return;

            OverlayGuardAttached.Add(button, new object());
            bool arranging = false;
            void ArrangeOverlay(object? _, EventArgs __)
            {
                if (arranging || panel.IsDisposed || button.IsDisposed)
                    return;

                arranging = true;
                try
                {
                    EnsureHeaderButtonUsesTitleHeight(panel, button);
                }
                finally
                {
                    arranging = false;
                }
            }

            panel.Layout += (_, _) => ArrangeOverlay(panel, EventArgs.Empty);
            panel.VisibleChanged += ArrangeOverlay;
            panel.ParentChanged += ArrangeOverlay;
        }

        /// <summary>
        /// The button is given the standard size and is vertically centered in a header at least 4
        /// pixels taller than the button. For example, with a header 34 high and a button 24 high
        /// it lands at (4, 5). Child index 0 keeps it in front of the title labels.
        /// </summary>
        private static void EnsureHeaderButtonUsesTitleHeight(UserControl panel, Button button)
        {
            if (panel.IsDisposed || button.IsDisposed)
                return;

            if (!ReferenceEquals(button.Parent, panel))
            {
                button.Parent?.Controls.Remove(button);
                panel.Controls.Add(button);
            }

            Size buttonSize = UserControlHeaderButtonStyleManager.StandardSize;
            if (button.Size != buttonSize)
                button.Size = buttonSize;

            int titleHeight = Math.Max(UserControlTitleBarStyleManager.GetEffectiveHeight(null), buttonSize.Height + 4);
            Point location = new(4, Math.Max(0, (titleHeight - buttonSize.Height) / 2));
            if (button.Location != location)
                button.Location = location;

            button.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            button.Visible = true;
            if (panel.Controls.GetChildIndex(button) != 0)
                panel.Controls.SetChildIndex(button, 0);
        }

        /// <summary>
        /// Does nothing when the panel has no header button, as with interface controls that draw
        /// their own header.
        /// </summary>
        private static void RefreshButtonState(UserControl panel)
        {
            Button? button = FindHeaderButton(panel);
            if (button != null)
                SetButtonState(panel, button);
        }
        /// <summary>
        /// ▶ marks a collapsed panel and ▼ an expanded one; the accessible name changes along with
        /// the glyph.
        /// </summary>
        private static void SetButtonState(UserControl panel, Button button)
        {
            bool collapsed = IsCollapsed(panel);
            button.Text = collapsed ? "▶" : "▼";
            button.AccessibleName = collapsed ? "Expand panel" : "Collapse panel";
        }

        /// <summary>
        /// The refresh is posted after the handle exists, so glyph sync and header normalization
        /// run once the control's layout has settled.
        /// </summary>
        private static void AttachHeaderLayoutRefresh(UserControl panel, Label titleLabel)
        {
            if (panel.IsHandleCreated)
            {
                panel.BeginInvoke(new Action(RefreshTitleLayout));
                return;
            }

            panel.HandleCreated += (_, _) => panel.BeginInvoke(new Action(RefreshTitleLayout));

            void RefreshTitleLayout()
            {
                if (panel.IsDisposed || titleLabel.IsDisposed)
                    return;

                Button? button = FindHeaderButton(panel);
                if (button != null)
                    SetButtonState(panel, button);
                UserControlHeaderLayoutManager.Normalize(panel, titleLabel);
            }
        }

        /// <summary>
        /// The parent layout is posted rather than done inline so it runs after the current height
        /// change completes, and it is skipped when there is no parent or handle.
        /// </summary>
        private static void RequestParentLayout(UserControl panel)
        {
            Control? parent = panel.Parent;
            if (parent is null || parent.IsDisposed || panel.IsDisposed || !panel.IsHandleCreated)
                return;
            try
            {
                panel.BeginInvoke(new Action(() =>
                {
                    if (!panel.IsDisposed && parent is not null && !parent.IsDisposed)
                        parent.PerformLayout();
                }));
            }
            catch (InvalidOperationException)
            {
                // The handle can be destroyed before the layout request is posted;
                // losing this one layout pass is harmless.
            }
        }

        /// <summary>
        /// Covers the title and the overlay button, both measured in panel coordinates, plus 2
        /// pixels, with a floor of 20. For example, a title ending at 30 and a button ending at 29
        /// give max(32, 31) = 32.
        /// </summary>
        private static int GetCollapsedHeight(UserControl panel, Label titleLabel)
        {
            Rectangle titleBounds = GetBoundsRelativeTo(panel, titleLabel);
            int height = Math.Max(20, titleBounds.Bottom + 2);

            Button? overlayButton = FindHeaderButton(panel);
            if (overlayButton != null && !overlayButton.IsDisposed)
            {
                Rectangle buttonBounds = GetBoundsRelativeTo(panel, overlayButton);
                height = Math.Max(height, buttonBounds.Bottom + 2);
            }

            return height;
        }

        /// <summary>
        /// Walks up the target's parent chain: true if the target is root or lies under root, false
        /// if the walk passes through permittedOverlay before reaching root or if the target is
        /// null or disposed.
        /// </summary>
        private static bool IsDescendantOf(Control? root, Control? target, Control? permittedOverlay)
        {
            if (target is null || target.IsDisposed)
                return false;
            if (ReferenceEquals(root, target))
                return true;

            for (Control? parent = target.Parent; parent is not null; parent = parent.Parent)
            {
                if (ReferenceEquals(parent, root))
                    return true;
                if (ReferenceEquals(parent, permittedOverlay))
                    break;
            }

            return false;
        }

        /// <summary>
        /// Any earlier snapshot is discarded, then each direct child's visibility is recorded
        /// before it is hidden. The overlay button and the given title are skipped, and nested
        /// controls keep their own flags but are hidden along with their parent.
        /// </summary>
        private static void HideCollapsedControlVariants(UserControl panel, Label titleLabel, Dictionary<Control, bool> visibility)
        {
            visibility.Clear();

            Button? overlayButton = panel.Controls.OfType<Button>().FirstOrDefault(b => string.Equals(b.Name, CollapseButtonName, StringComparison.OrdinalIgnoreCase));
            foreach (Control child in panel.Controls.Cast<Control>().ToArray())
            {
                if (child.IsDisposed || ReferenceEquals(child, overlayButton) || ReferenceEquals(child, titleLabel))
                    continue;

                visibility[child] = child.Visible;
                if (child.Visible)
                    child.Visible = false;
            }

            // The title is raised first and the button re-placed afterward, so the button ends up
            // in front of the title.
            titleLabel.Visible = true;
            titleLabel.BringToFront();
            if (overlayButton != null)
                EnsureHeaderButtonUsesTitleHeight(panel, overlayButton);
        }

        /// <summary>
        /// Disposed controls are skipped, and the snapshot is emptied so a later restore cannot
        /// apply stale values.
        /// </summary>
        private static void RestoreControlVisibility(Dictionary<Control, bool> visibility)
        {
            foreach (KeyValuePair<Control, bool> entry in visibility.ToArray())
            {
                if (!entry.Key.IsDisposed)
                    entry.Key.Visible = entry.Value;
            }
            visibility.Clear();
        }


        /// <summary>
        /// Uses the trimmed control Name, otherwise the type's full name, so two unnamed panels of
        /// the same type share one saved entry.
        /// </summary>
        private static string PanelKey(UserControl panel)
        {
            return !string.IsNullOrWhiteSpace(panel.Name)
                ? panel.Name.Trim()
                : (panel.GetType().FullName ?? panel.GetType().Name);
        }

        /// <summary>
        /// Reuses an existing collapsed title by name. Otherwise it creates one at least 34 high,
        /// copying the section title's colors and font, with text from the descriptor Tag or, if
        /// that is blank, its Name. The 48-pixel left padding keeps the text clear of the button
        /// placed at x 4, and the label stays hidden until the panel collapses.
        /// </summary>
        private static Label EnsureCollapsedTitle(UserControl panel, SectionDescriptor descriptor, Label sectionTitle)
        {
            Label? existing = panel.Controls.OfType<Label>().FirstOrDefault(l => string.Equals(l.Name, CollapsedTitleName, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
                return existing;

            int titleHeight = Math.Max(UserControlTitleBarStyleManager.GetEffectiveHeight(null), 34);
            Label collapsedTitle = new()
            {
                Name = CollapsedTitleName,
                Text = string.IsNullOrWhiteSpace(descriptor.Tag) ? descriptor.Name : descriptor.Tag,
                AutoSize = false,
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft,
                Location = Point.Empty,
                Size = new Size(Math.Max(1, panel.ClientSize.Width), titleHeight),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Padding = new Padding(48, 0, 4, 0),
                BackColor = sectionTitle.BackColor,
                ForeColor = sectionTitle.ForeColor,
                Font = sectionTitle.Font,
                Visible = false
            };
            panel.Controls.Add(collapsedTitle);
            return collapsedTitle;
        }

        /// <summary>
        /// Used only when no title label could be found; it is at least 30 high, takes the panel's
        /// colors and is brought to the front.
        /// </summary>
        private static Label CreateFallbackTitleLabel(UserControl panel, SectionDescriptor descriptor)
        {
            Label? existing = panel.Controls.OfType<Label>().FirstOrDefault(l => string.Equals(l.Name, FallbackTitleName, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
                return existing;

            Label title = new()
            {
                Name = FallbackTitleName,
                Text = string.IsNullOrWhiteSpace(descriptor.Tag) ? descriptor.Name : descriptor.Tag,
                AutoSize = false,
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft,
                Location = Point.Empty,
                Size = new Size(Math.Max(1, panel.ClientSize.Width), Math.Max(30, UserControlTitleBarStyleManager.GetEffectiveHeight(null))),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            };
            title.BackColor = panel.BackColor;
            title.ForeColor = panel.ForeColor;
            panel.Controls.Add(title);
            title.BringToFront();
            return title;
        }

        /// <summary>
        /// Converts through screen coordinates so a nested control is measured in the panel's
        /// client space. If that conversion throws, for example when the control has no parent, the
        /// control's own Bounds relative to its parent are returned.
        /// </summary>
        private static Rectangle GetBoundsRelativeTo(Control parent, Control control)
        {
            try
            {
                Point topLeft = parent.PointToClient(control.Parent!.PointToScreen(control.Location));
                return new Rectangle(topLeft, control.Size);
            }
            catch
            {
                return control.Bounds;
            }
        }

        /// <summary>
        /// Looks for a SectionTitle or _sectionTitle field on each type up the inheritance chain,
        /// since GetField does not return private fields declared on base types. Failing that, it
        /// scores labels with non-blank text and a height of at most 72: a name containing "Title"
        /// adds 1000, "Section" adds 500 and being visible adds 100. Ties go to the topmost label,
        /// then the widest. For example, a visible lblSectionTitle scores 1600 and beats a hidden
        /// lblTitle at 1000. Returns null when no label qualifies.
        /// </summary>
        private static Label? GetSectionTitleLabel(UserControl panel)
        {
            for (Type? type = panel.GetType(); type is not null; type = type.BaseType)
            {
                foreach (string fieldName in new[] { "SectionTitle", "_sectionTitle" })
                {
                    FieldInfo? field = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (field?.GetValue(panel) is Label label && !label.IsDisposed)
                        return label;
                }
            }

            return EnumerateDescendants(panel).OfType<Label>()
                .Where(l => !string.IsNullOrWhiteSpace(l.Text) && l.Height <= 72)
                .Select(l => new
                {
                    Label = l,
                    Bounds = GetBoundsRelativeTo(panel, l),
                    Score = (l.Name?.Contains("Title", StringComparison.OrdinalIgnoreCase) == true ? 1000 : 0)
                        + (l.Name?.Contains("Section", StringComparison.OrdinalIgnoreCase) == true ? 500 : 0)
                        + (l.Visible ? 100 : 0)
                })
                .OrderByDescending(x => x.Score)
                .ThenBy(x => x.Bounds.Top)
                .ThenByDescending(x => x.Bounds.Width)
                .Select(x => x.Label)
                .FirstOrDefault();
        }

        /// <summary>
        /// Returns the first match in depth-first order, searching the whole subtree.
        /// </summary>
        private static Button? FindHeaderButton(Control root)
        {
            return EnumerateDescendants(root).OfType<Button>().FirstOrDefault(b => string.Equals(b.Name, CollapseButtonName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Pre-order recursive walk: each child is yielded before its own descendants.
        /// </summary>
        private static IEnumerable<Control> EnumerateDescendants(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                if (child.HasChildren)
                {
                    foreach (Control descendant in EnumerateDescendants(child))
                        yield return descendant;
                }
            }
        }

        /// <summary>
        /// Keeps the panel's expanded size settings and the body's visibility snapshot so that
        /// expanding can undo everything collapsing changed.
        /// </summary>
        private sealed class SectionCollapseController
        {
            private readonly UserControl _panel;
            private readonly Label _titleLabel;
            private readonly Label _collapsedTitle;
            private readonly AppSettings _settings;
            private readonly Dictionary<Control, bool> _bodyVisibility = new();
            /// <summary>
            /// Set during a state change so that layout events fired by that change cannot start a
            /// nested change.
            /// </summary>
            private bool _changing;
            private int _expandedHeight;
            private Size _expandedMinimumSize;
            private Size _expandedMaximumSize;
            private bool _expandedAutoSize;

            public SectionCollapseController(UserControl panel, Label titleLabel, Label collapsedTitle, AppSettings settings)
            {
                _panel = panel;
                _titleLabel = titleLabel;
                _collapsedTitle = collapsedTitle;
                _settings = settings;
                // The initial expanded height is never below the configured fallback, even for a
                // panel that starts out small.
                _expandedHeight = Math.Max(panel.Height, settings.hiddenSettings.SectionExpandedHeightFallback);
                _expandedMinimumSize = panel.MinimumSize;
                _expandedMaximumSize = panel.MaximumSize;
                _expandedAutoSize = panel.AutoSize;
            }

            public bool IsCollapsed { get; private set; }

            /// <summary>
            /// Toggling from the button always persists; restores from settings never do.
            /// </summary>
            public void ToggleCollapsed() => ApplyCollapsed(!IsCollapsed, true);

            public void RestoreFromSettings()
            {
                CollapsibleSpecimenPanelsSettings? liveSettings = _settings.UserControlPanels.CollapsiblePanels;
                if (liveSettings?.RememberState != true)
                    return;

                if (liveSettings.CollapsedState.TryGetValue(PanelKey(_panel), out bool collapsed))
                    ApplyCollapsed(collapsed, false);
            }

            /// <summary>
            /// A re-entrant call, or a request for the state already in effect, only re-applies the
            /// collapsed height limits, which is a no-op when the panel is expanded. Collapsing
            /// first snapshots the current size settings, then hides the body.
            /// </summary>
            public void ApplyCollapsed(bool collapsed, bool persist)
            {
                if (_changing || IsCollapsed == collapsed)
                {
                    ReassertCollapsedChrome();
                    return;
                }

                _changing = true;
                try
                {
                    if (collapsed)
                    {
                        _expandedHeight = Math.Max(_panel.Height, _settings.hiddenSettings.SectionExpandedHeightFallback);
                        _expandedMinimumSize = _panel.MinimumSize;
                        _expandedMaximumSize = _panel.MaximumSize;
                        _expandedAutoSize = _panel.AutoSize;
                        IsCollapsed = true;
                        HideCollapsedControlVariants(_panel, _collapsedTitle, _bodyVisibility);
                        ApplyCollapsedControlChrome();
                    }
                    else
                    {
                        IsCollapsed = false;
                        // The collapsed height cap on MaximumSize is lifted before MinimumSize is
                        // restored, so the restored minimum does not clash with it.
                        _panel.MaximumSize = _expandedMaximumSize;
                        _panel.MinimumSize = _expandedMinimumSize;
                        _panel.AutoSize = _expandedAutoSize;
                        // If the remembered height would not be taller than the header, a fallback
                        // is used. For example, a remembered height of 34 with a collapsed height
                        // of 34 becomes max(134, the configured fallback).
                        int expanded = Math.Max(_expandedHeight, _panel.MinimumSize.Height);
                        int collapsedHeight = GetCollapsedHeight();
                        if (expanded <= collapsedHeight)
                            expanded = Math.Max(collapsedHeight + 100, _settings.hiddenSettings.SectionExpandedHeightFallback);
                        _panel.Height = expanded;
                        _collapsedTitle.Visible = false;
                        RestoreControlVisibility(_bodyVisibility);
                    }
                }
                finally
                {
                    _changing = false;
                }

                // Runs only after a real state change, with the guard already released, so the
                // button and the parent layout reflect the new state.
                RefreshButtonState(_panel);
                RequestParentLayout(_panel);
                // Written only when persistence is requested and RememberState is on; save
                // failures are swallowed so a toggle never throws.
                if (persist && (_settings.UserControlPanels.CollapsiblePanels?.RememberState ?? false))
                {
                    _settings.UserControlPanels.CollapsiblePanels.CollapsedState[PanelKey(_panel)] = IsCollapsed;
                    try { AppSettingsStore.Save(_settings, AppSettingsSaveOptions.PersistOnly); } catch { }
                }
            }

            /// <summary>
            /// Unlike the static GetCollapsedHeight, this uses the collapsed title's height rather
            /// than measured bounds.
            /// </summary>
            private int GetCollapsedHeight() => Math.Max(UserControlTitleBarStyleManager.GetEffectiveHeight(null), _collapsedTitle.Height);

            private void ReassertCollapsedChrome()
            {
                if (!IsCollapsed || _panel.IsDisposed)
                    return;

                ApplyCollapsedControlChrome();
            }

            /// <summary>
            /// Clears the minimum height and pins the maximum height to exactly the collapsed
            /// height, so outer layout cannot stretch the panel. It then shows the collapsed title
            /// and re-places the button in front of it.
            /// </summary>
            private void ApplyCollapsedControlChrome()
            {
                int collapsedHeight = GetCollapsedHeight();

                _panel.AutoSize = false;
                if (_panel.MinimumSize.Height > 0)
                    _panel.MinimumSize = new Size(_panel.MinimumSize.Width, 0);

                Size maximumSize = _panel.MaximumSize;
                if (maximumSize.Height != collapsedHeight)
                {
                    maximumSize.Height = collapsedHeight;
                    _panel.MaximumSize = maximumSize;
                }

                if (_panel.Height != collapsedHeight)
                    _panel.Height = collapsedHeight;

                _collapsedTitle.Visible = true;
                _collapsedTitle.BringToFront();
                Button? overlayButton = _panel.Controls.OfType<Button>().FirstOrDefault(b => string.Equals(b.Name, CollapseButtonName, StringComparison.OrdinalIgnoreCase));
                if (overlayButton != null)
                    EnsureHeaderButtonUsesTitleHeight(_panel, overlayButton);
            }
        }
    }
}
