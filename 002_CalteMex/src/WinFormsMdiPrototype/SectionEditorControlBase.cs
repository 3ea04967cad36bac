/*
 * Abstract Windows Forms editor base that shows and edits one section object of type TSection
 * inside a root model of type TRoot, using a TextBoxBinder for the field mapping. SetModel loads
 * the binder while the Loading flag is set. After that, input events wired across the whole
 * control tree go through SchedulePersist into QueueAutoSave. QueueAutoSave applies the binder to
 * the model and then either raises DataChanged at once or restarts a debounce timer, whose tick
 * applies the binder again and raises SaveRequested. The editor also turns its title label into a
 * collapsible header with a toggle button, which shrinks the panel to header height and can store
 * the state in the application settings. Reflection finds the section property on the root, looks
 * up tooltip texts by key, and finds a SectionTitle field when no title was registered.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CalteMex;
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.ProfileSupport;
using CalteMex.UI;

namespace WinFormsMdiPrototype
{
    /// <summary>
    /// Both type parameters are reference types so the reflection lookups can yield null, and
    /// TSection needs a public parameterless constructor so GetOrCreateSection can build a missing
    /// section.
    /// </summary>
    public abstract class SectionEditorControlBase<TRoot, TSection> : UserControl, IJsonSectionEditor<TRoot>, ICollectionReadOnlyAwareControl, ICollapsibleSectionControl
        where TRoot : class
        where TSection : class, new()
    {
        // Root properties whose type is TSection
        private static readonly PropertyInfo[] _rootSectionProps =
                typeof(TRoot).GetProperties(BindingFlags.Instance | BindingFlags.Public)
                    .Where(p => p.CanRead && typeof(TSection).IsAssignableFrom(p.PropertyType))
                    .ToArray();

        // String properties on the section type
        private static readonly PropertyInfo[] _sectionStringProps =
            typeof(TSection).GetProperties(BindingFlags.Instance | BindingFlags.Public)
                    .Where(p => p.CanRead && p.PropertyType == typeof(string))
                    .ToArray();

        /// <summary>Bound root model (non-null while editing).</summary>
        public TRoot Model { get; private set; }
        /// <summary>
        /// A Windows Forms timer, so its ticks run on the UI thread. QueueAutoSave restarts it on
        /// every accepted edit, which makes SaveRequested fire only after input has paused for one
        /// interval.
        /// </summary>
        private readonly Timer _saveTimer;
        /// <summary>
        /// Set while the binder or RefreshEditorUiFromModel writes into controls; every save path
        /// checks it so those writes are not taken for user edits.
        /// </summary>
        protected bool Loading { get; private set; }
        /// <summary>
        /// Set by an accepted edit and cleared once a save has been raised or handed to
        /// DataChanged; the timer tick does nothing while it is false.
        /// </summary>
        protected bool IsDirty { get; private set; }
        /// <summary>
        /// Null until EnsureInitialized runs outside design mode; after that it is never replaced.
        /// </summary>
        protected TextBoxBinder<TRoot, TSection> Binder { get; private set; }

        /// <summary>
        /// Designer TextBox bindings are cleared once per instance, on the first SetModel.
        /// </summary>
        private bool _designerBindingsCleared;
        /// <summary>
        /// Guards the recursive event wiring so EnsureInitialized and SetModel do not both walk the
        /// whole tree; controls added later are wired through ControlAdded instead.
        /// </summary>
        private bool _inputEventsWired;
        /// <summary>
        /// Records that a multiline TextBox changed while Loading, so one scrollbar pass can run
        /// after loading instead of one per change.
        /// </summary>
        private bool _textBoxScrollbarRefreshPending;

        /// <summary>True when <paramref name="target"/> is <paramref name="control"/> or lies inside it.</summary>
        private bool ContainsControl(Control control, Control target)
        {
            // A null or disposed target counts as not contained, so callers may pass the title
            // label or toggle button before either exists.
            if (target == null || target.IsDisposed)
                return false;

            if (ReferenceEquals(control, target))
                return true;

            // Walks the ancestors of target and stops at the editor itself, so containers outside
            // this editor never match. Example: a TextBox in a Panel in the editor, tested against
            // that Panel, returns true at the first step.
            for (Control current = target.Parent; current != null; current = current.Parent)
            {
                if (ReferenceEquals(current, control))
                    return true;

                if (ReferenceEquals(current, this))
                    break;
            }

            return false;
        }

        /// <summary>
        /// Converts the control's location to editor client coordinates through screen coordinates.
        /// If that throws, for example when the control has no parent, it falls back to Bounds,
        /// which is relative to the control's own parent.
        /// </summary>
        private Rectangle GetBoundsRelativeToEditor(Control control)
        {
            try
            {
                if (ReferenceEquals(control, this))
                    return ClientRectangle;

                Point location = PointToClient(control.Parent.PointToScreen(control.Location));
                return new Rectangle(location, control.Size);
            }
            catch
            {
                return control.Bounds;
            }
        }

        /// <summary>
        /// Puts each recorded control back to its saved Visible value, skipping disposed ones, and
        /// then empties the map so a later collapse starts fresh.
        /// </summary>
        private void RestoreCollapsedBodyVisibility()
        {
            if (_collapsedBodyVisibility == null)
                return;

            foreach (KeyValuePair<Control, bool> pair in _collapsedBodyVisibility.ToArray())
            {
                if (!pair.Key.IsDisposed)
                    pair.Key.Visible = pair.Value;
            }

            _collapsedBodyVisibility.Clear();
        }

        // Do NOT process SAVE in constructor

        // -------------------------
        // Extension points
        // -------------------------

        protected abstract TextBoxBinder<TRoot, TSection> CreateBinder();
        /// <summary>
        /// EnsureInitialized calls this once, right after CreateBinder and before the binder is
        /// stored in Binder, so all mappings must be registered here.
        /// </summary>
        protected abstract void ConfigureBindings(TextBoxBinder<TRoot, TSection> binder);

        /// <summary>
        /// Raised when a change queued by the save timer has been applied to the model.
        /// </summary>
        public event EventHandler<RecordChangedEventArgs> SaveRequested;

        /// <summary>
        /// Raised immediately after <see cref="QueueAutoSave"/> applied an edit, instead of starting the save timer.
        /// </summary>
        public event EventHandler DataChanged;

        /// <summary>
        /// When true, collections requested read-only cannot accept edits or saves.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool IsCollectionReadOnly { get; private set; }

        /// <summary>
        /// Default: enabled, visible and not read-only.
        /// </summary>
        public virtual bool IsEditorEnabled => Enabled && Visible && !IsCollectionReadOnly;

        /// <summary>
        /// Stopping the timer drops a pending queued save but leaves IsDirty as it is. While
        /// read-only, IsEditorEnabled is false, so neither QueueAutoSave nor the tick will save.
        /// </summary>
        public virtual void SetCollectionReadOnly(bool isReadOnly)
        {
            IsCollectionReadOnly = isReadOnly;
            if (isReadOnly)
                _saveTimer.Stop();

            CollectionReadOnlyUi.Apply(this, isReadOnly);
            OnCollectionReadOnlyChanged(isReadOnly);
        }

        /// <summary>
        /// Called after the read-only UI has been applied, so overrides see the controls already
        /// updated.
        /// </summary>
        protected virtual void OnCollectionReadOnlyChanged(bool isReadOnly)
        {
        }

        /// <summary>
        /// When false, <see cref="OnLoad"/> does not call <see cref="SafeRefreshFromModel"/>.
        /// </summary>
        protected virtual bool RefreshOnLoad => true;

        /// <summary>
        /// When false, <see cref="OnVisibleChanged"/> does not call <see cref="SafeRefreshFromModel"/>.
        /// Default true (refresh on becoming visible).
        /// </summary>
        protected virtual bool RefreshOnVisibleChanged => true;

        /// <summary>
        /// When true, <see cref="OnEnter"/> calls <see cref="SafeRefreshFromModel"/>. Default false.
        /// </summary>
        protected virtual bool RefreshOnEnter => false;

        /// <summary>When true, wired <see cref="TextBox"/>s toggle vertical scrollbars from content height. Override in sections that must manage scrollbars manually.</summary>
        protected virtual bool AutoManageTextBoxScrollbars => true;

        // -------------------------
        // Core lifecycle
        // -------------------------

        protected SectionEditorControlBase()
        {
            // The _settings field initializer runs before this constructor body, so the settings
            // are already loaded here.
            _activeBorder = _settings.hiddenSettings.SectionActiveBorder;
            x_Label_Position = _settings.hiddenSettings.SectionXLabelPosition;
            _fix_Height = _settings.hiddenSettings.SectionFixHeight;
            _Height = _settings.hiddenSettings.SectionHeight;
            _collapsedHeight = _settings.hiddenSettings.SectionCollapsedHeight;
            _expandedHeight = _settings.hiddenSettings.SectionExpandedHeightFallback;
            // Captures the size constraints before any derived constructor runs.
            // SetSectionCollapsed captures them again at the moment of collapsing, so these values
            // only matter if the panel starts collapsed.
            _expandedMinimumSize = MinimumSize;
            _expandedMaximumSize = MaximumSize;
            _expandedAutoSize = AutoSize;

            // Clamped to at least 1 because a Windows Forms Timer rejects an interval below 1
            // millisecond.
            _saveTimer = new Timer
            {
                Interval = Math.Max(1, _settings.hiddenSettings.SectionSaveTimerIntervalMs)
            };
            _saveTimer.Tick += SaveTimer_Tick;
            // Title registration waits for the handle, because derived controls only exist after
            // their own constructors have run.
            HandleCreated += OnEditorHandleCreated;
        }

        private readonly AppSettings _settings = AppSettingsStore.Load();

        /// <summary>
        /// LicenseManager covers constructor time, when DesignMode is still false even inside the
        /// designer.
        /// </summary>
        protected bool IsInDesignMode =>
            LicenseManager.UsageMode == LicenseUsageMode.Designtime ||
            DesignMode;

        /// <summary>
        /// When true, EnsureInitialized gives the editor a FixedSingle border.
        /// </summary>
        public bool _activeBorder;
        public int x_Label_Position;
        /// <summary>
        /// When true, expanding restores _Height instead of the height remembered at collapse time.
        /// </summary>
        public bool _fix_Height;
        public int _Height;
        public ToolTip _toolTip;
        /// <summary>
        /// Current collapse state. Collapsing clamps MaximumSize and Height; expanding restores the
        /// saved constraints.
        /// </summary>
        private bool _isCollapsed;
        private int _expandedHeight;
        private int _collapsedHeight;
        private Size _expandedMinimumSize;
        private Size _expandedMaximumSize;
        private bool _expandedAutoSize;
        private Label _titleLabel;
        private Button _collapseButton;
        /// <summary>
        /// Maps each hidden body control to its Visible value from before the snapshot, so
        /// restoring does not show controls that were hidden anyway.
        /// </summary>
        private Dictionary<Control, bool> _collapsedBodyVisibility;
        /// <summary>
        /// Re-entrancy guard: a SetSectionCollapsed call made while the height is changing only
        /// refreshes the button.
        /// </summary>
        private bool _collapseTransition;
        /// <summary>
        /// When set, this editor does not show its own toggle button.
        /// </summary>
        private bool _externalCollapseHostActive;
        private readonly RichToolTip _richTip = new RichToolTip();

        /// <summary>
        /// Uses a fixed collapsed height of 34 pixels, which EnableTitleCollapse may raise to the
        /// label height.
        /// </summary>
        public void ConfigureCollapseHeader(Label titleLabel)
        {
            EnableTitleCollapse(titleLabel, 34);
        }

        /// <summary>
        /// Can run more than once, from SetToolTip and from handle creation, so every subscription
        /// is removed before it is added again. A collapsedHeight of zero or less falls back to the
        /// configured value, and the result is at least 16.
        /// </summary>
        protected void EnableTitleCollapse(Label titleLabel, int collapsedHeight = 34)
        {
            if (titleLabel == null)
                throw new ArgumentNullException(nameof(titleLabel));

            _titleLabel = titleLabel;
            int configuredCollapsedHeight = collapsedHeight > 0
                ? collapsedHeight
                : _settings.hiddenSettings.SectionCollapsedHeight;
            _collapsedHeight = Math.Max(16, configuredCollapsedHeight);

            // Preserve designer/host height for persisted expand; hard-coded fallbacks shrink panels to header-ish after collapse/expand.
            _expandedHeight = _fix_Height ? _Height : Height;
            // A height of zero happens before layout has sized the control; the configured
            // fallback is used instead, and it is kept at least 1.
            if (_expandedHeight <= 0)
            {
                _expandedHeight = Math.Max(1, _settings.hiddenSettings.SectionExpandedHeightFallback);
            }

            // Double-click is always unhooked and only hooked again when the setting allows it, so
            // turning the option off takes effect on the next call.
            titleLabel.DoubleClick -= TitleLabel_DoubleClick;
            titleLabel.SizeChanged -= TitleLabel_SizeChanged;
            titleLabel.SizeChanged += TitleLabel_SizeChanged;

            CollapsibleSpecimenPanelsSettings col = _settings.UserControlPanels.CollapsiblePanels;
            // With collapsible panels off, the title stays a plain label and any existing button
            // is hidden; the SizeChanged hook stays in place.
            if (col == null || !col.Enabled)
            {
                titleLabel.Cursor = Cursors.Default;
                if (_collapseButton != null && !_collapseButton.IsDisposed)
                    _collapseButton.Visible = false;
                return;
            }

            if (col.DoubleClickTitleToToggle)
            {
                titleLabel.DoubleClick += TitleLabel_DoubleClick;
                titleLabel.Cursor = Cursors.Hand;
            }
            else
            {
                titleLabel.Cursor = Cursors.Default;
            }

            // The collapsed height never hides part of the title. Example: a configured 34 with a
            // 40-pixel label gives 40.
            _collapsedHeight = Math.Max(_collapsedHeight, titleLabel.Height);
            // The key is read here so SetSectionCollapsed can store the state under the same name.
            _collapseStateKey = GetCollapseStateKey();
            CreateCollapseButton(titleLabel);
            // Runs again after the button exists, so its glyph and visibility match _isCollapsed.
            ApplyCollapsedState(_isCollapsed);
        }

        private string _collapseStateKey = string.Empty;
        private bool AutoCollapseWhenSectionEmpty = true;

        /// <summary>
        /// Uses the control's Name, or the full type name when Name is blank, trimmed. Example:
        /// Name "  notes " gives "notes".
        /// </summary>
        private string GetCollapseStateKey()
        {
            string key = Name;
            if (string.IsNullOrWhiteSpace(key))
                key = GetType().FullName ?? GetType().Name;
            return key.Trim();
        }

        /// <summary>
        /// When an external host shows the toggle, the button is only hidden and never created.
        /// </summary>
        private void CreateCollapseButton(Label titleLabel)
        {
            if (_externalCollapseHostActive)
            {
                if (_collapseButton != null && !_collapseButton.IsDisposed)
                    _collapseButton.Visible = false;
                return;
            }

            // An existing button is reused so repeated EnableTitleCollapse calls do not add more
            // buttons.
            if (_collapseButton != null && !_collapseButton.IsDisposed)
            {
                _collapseButton.Visible = true;
                PositionCollapseButton();
                ApplyCollapsedState(_isCollapsed);
                return;
            }

            // TabStop is off so the header toggle stays out of the keyboard tab order.
            _collapseButton = new Button
            {
                Name = "btn_CollapseSection",
                AccessibleName = "Expand or collapse panel",
                AccessibleDescription = "Expand or collapse this specimen panel.",
                Anchor = AnchorStyles.Left | AnchorStyles.Top,
                TabStop = false
            };
            UserControlHeaderButtonStyleManager.ApplyToTitleBar(_collapseButton, titleLabel);
            PositionCollapseButton();
            _collapseButton.Click += delegate { ToggleCollapsed(); };
            // The button is styled again whenever the title colours change, so it follows theme
            // changes.
            titleLabel.BackColorChanged += delegate
            {
                if (_collapseButton != null && !_collapseButton.IsDisposed)
                    UserControlHeaderButtonStyleManager.ApplyToTitleBar(_collapseButton, titleLabel);
            };
            titleLabel.ForeColorChanged += delegate
            {
                if (_collapseButton != null && !_collapseButton.IsDisposed)
                    UserControlHeaderButtonStyleManager.ApplyToTitleBar(_collapseButton, titleLabel);
            };
            // This tooltip belongs to the button alone and is disposed together with it.
            ToolTip tip = new ToolTip
            {
                InitialDelay = 250,
                ReshowDelay = 100,
                AutoPopDelay = 6000,
                ShowAlways = true
            };
            tip.SetToolTip(_collapseButton, ToolTipTextFormatter.Wrap("Expand or collapse this panel", 72));
            _collapseButton.Disposed += delegate { tip.Dispose(); };

            // The button is added to the editor and brought to the front so it is drawn above the
            // title label it overlaps.
            Controls.Add(_collapseButton);
            _collapseButton.BringToFront();
            ApplyCollapsedState(_isCollapsed);

            // Header normalization is queued with BeginInvoke, which needs a handle; without one
            // it waits for HandleCreated and then queues itself the same way.
            if (IsHandleCreated)
                BeginInvoke(new Action(delegate
                {
                    if (!IsDisposed && titleLabel != null && !titleLabel.IsDisposed)
                        UserControlHeaderLayoutManager.Normalize(this, titleLabel);
                }));
            else
                HandleCreated += delegate
                {
                    BeginInvoke(new Action(delegate
                    {
                        if (!IsDisposed && titleLabel != null && !titleLabel.IsDisposed)
                            UserControlHeaderLayoutManager.Normalize(this, titleLabel);
                    }));
                };
        }

        /// <summary>
        /// Keeps the button at its standard size, 4 pixels from the left and centred vertically in
        /// the title bar height. That height is at least the button height plus 4. Example: a
        /// 30-pixel bar with a 22-pixel button gives y = 4.
        /// </summary>
        private void PositionCollapseButton()
        {
            if (_collapseButton == null || _collapseButton.IsDisposed)
                return;

            Size buttonSize = UserControlHeaderButtonStyleManager.StandardSize;
            // Values are assigned only when they differ, so a layout pass that calls back here
            // does not keep resetting the control.
            if (_collapseButton.Size != buttonSize)
                _collapseButton.Size = buttonSize;

            int titleHeight = Math.Max(
                UserControlTitleBarStyleManager.GetEffectiveHeight(null),
                buttonSize.Height + 4);
            Point location = new Point(4, Math.Max(0, (titleHeight - buttonSize.Height) / 2));
            if (_collapseButton.Location != location)
                _collapseButton.Location = location;

            // If another container has taken the button, it is moved back onto the editor.
            if (!ReferenceEquals(_collapseButton.Parent, this))
            {
                _collapseButton.Parent?.Controls.Remove(_collapseButton);
                Controls.Add(_collapseButton);
            }

            // Index 0 is the top of the z-order, which keeps the button above docked header
            // controls.
            if (Controls.GetChildIndex(_collapseButton) != 0)
                Controls.SetChildIndex(_collapseButton, 0);
        }

        /// <summary>
        /// Every layout pass puts the button back in place, but only when this editor owns the
        /// toggle and collapsing is enabled.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            if (!_externalCollapseHostActive &&
                _settings.UserControlPanels.CollapsiblePanels?.Enabled == true)
            {
                PositionCollapseButton();
            }
        }

        /// <summary>
        /// Only updates the button's glyph, accessible name and visibility; the height itself is
        /// changed in SetSectionCollapsed.
        /// </summary>
        private void ApplyCollapsedState(bool collapsed)
        {
            if (_collapseButton == null || _collapseButton.IsDisposed)
                return;

            _collapseButton.Text = collapsed ? "▶" : "▼";
            _collapseButton.AccessibleName = collapsed ? "Expand panel" : "Collapse panel";
            _collapseButton.Visible = !_externalCollapseHostActive &&
                                      _settings.UserControlPanels.CollapsiblePanels?.Enabled == true;
            PositionCollapseButton();
        }

        /// <summary>
        /// Text is wrapped at 72 characters before it is assigned.
        /// </summary>
        public void SetToolTipControl(IContainer components, Control control, string text)
        {
            EnsureToolTip(components);
            _toolTip.SetToolTip(control, ToolTipTextFormatter.Wrap(text, 72));
        }

        /// <summary>
        /// Creates one shared tooltip on the first call, owned by the given components container;
        /// negative delays from the settings are clamped to zero.
        /// </summary>
        private void EnsureToolTip(IContainer components)
        {
            if (_toolTip == null)
            {
                _toolTip = new ToolTip(components)
                {
                    AutoPopDelay = Math.Max(0, _settings.hiddenSettings.TooltipAutoPopDelayMs),
                    InitialDelay = Math.Max(0, _settings.hiddenSettings.TooltipInitialDelayMs),
                    ReshowDelay = Math.Max(0, _settings.hiddenSettings.TooltipReshowDelayMs),
                    ShowAlways = _settings.hiddenSettings.TooltipShowAlways
                };
            }
        }

        private void TitleLabel_DoubleClick(object sender, EventArgs e)
        {
            ToggleCollapsed();
        }

        /// <summary>
        /// The collapsed height only grows with the label, never shrinks, and stays at least 16.
        /// </summary>
        private void TitleLabel_SizeChanged(object sender, EventArgs e)
        {
            if (_titleLabel == null || _titleLabel.IsDisposed)
                return;
            _collapsedHeight = Math.Max(_collapsedHeight, Math.Max(16, _titleLabel.Height));
        }

        /// <summary>True while the panel is switching between collapsed and expanded height.</summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        protected bool IsCollapseTransition => _collapseTransition;

        /// <summary>
        /// Empties the map first, so only the current pass is recorded. Without a title label there
        /// is no header to keep, so nothing is hidden.
        /// </summary>
        private void SnapshotCollapsedBodyVisibility()
        {
            if (_titleLabel == null || _titleLabel.IsDisposed)
                return;

            if (_collapsedBodyVisibility == null)
                _collapsedBodyVisibility = new Dictionary<Control, bool>();

            _collapsedBodyVisibility.Clear();
            int collapsedBodyThreshold = GetCollapsedBodyTopThreshold();
            HideCollapsedBodyControls(this, collapsedBodyThreshold);
        }

        /// <summary>
        /// The header bottom is the largest of the collapsed height, the title bottom plus 2 and
        /// the button bottom plus 2, with at least 20. Example: collapsed 34, title bottom 30 and
        /// button bottom 27 give 34.
        /// </summary>
        private int GetCollapsedBodyTopThreshold()
        {
            int header = Math.Max(16, _collapsedHeight);
            if (_titleLabel != null && !_titleLabel.IsDisposed)
            {
                Rectangle titleBounds = GetBoundsRelativeToEditor(_titleLabel);
                header = Math.Max(header, titleBounds.Bottom + 2);
            }

            if (_collapseButton != null && !_collapseButton.IsDisposed)
            {
                Rectangle buttonBounds = GetBoundsRelativeToEditor(_collapseButton);
                header = Math.Max(header, buttonBounds.Bottom + 2);
            }

            return Math.Max(20, header);
        }

        /// <summary>
        /// Works on an array copy because changing visibility happens while walking the Controls
        /// collection.
        /// </summary>
        private void HideCollapsedBodyControls(Control parent, int collapsedBodyThreshold)
        {
            foreach (Control child in parent.Controls.Cast<Control>().ToArray())
            {
                if (child.IsDisposed)
                    continue;

                bool containsTitle = ContainsControl(child, _titleLabel);
                bool containsToggle = ContainsControl(child, _collapseButton);
                Rectangle bounds = GetBoundsRelativeToEditor(child);
                // A control counts as header when it starts above the threshold and ends at most 8
                // pixels below it. Example with a threshold of 34: bottom 40 stays visible, bottom
                // 45 is hidden.
                bool insideHeader = bounds.Top < collapsedBodyThreshold && bounds.Bottom <= collapsedBodyThreshold + 8;
                bool isHeaderControl = ReferenceEquals(child, _titleLabel) || ReferenceEquals(child, _collapseButton);

                if (isHeaderControl || insideHeader)
                    continue;

                // A container that holds the title or the toggle is not hidden itself; its
                // children are checked instead.
                if (containsTitle || containsToggle)
                {
                    HideCollapsedBodyControls(child, collapsedBodyThreshold);
                    continue;
                }

                // The original visibility is recorded even for controls that are already hidden.
                _collapsedBodyVisibility[child] = child.Visible;
                if (child.Visible)
                    child.Visible = false;
            }
        }

        /// <summary>
        /// Only changes the button's visibility; CreateCollapseButton and ApplyCollapsedState read
        /// the same flag later.
        /// </summary>
        public void SetExternalCollapseHost(bool active)
        {
            _externalCollapseHostActive = active;
            if (_collapseButton != null && !_collapseButton.IsDisposed)
            {
                _collapseButton.Visible = !active &&
                                          _settings.UserControlPanels.CollapsiblePanels?.Enabled == true;
            }
        }

        /// <summary>True when the editor is in shortened (collapsed) panel state.</summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool IsSectionCollapsed => _isCollapsed;

        /// <summary>Toggles the section between expanded and one-header collapsed height.</summary>
        public void ToggleCollapsed()
        {
            // The toggle is ignored in the designer and when collapsible panels are turned off.
            if (IsInDesignMode || _settings.UserControlPanels.CollapsiblePanels?.Enabled != true)
                return;

            SetSectionCollapsed(!_isCollapsed);
        }

        /// <summary>
        /// Collapses or expands this specimen panel. When collapsible panels are disabled in the settings the panel
        /// stays expanded; <paramref name="persist"/> stores the state when remembering is enabled.
        /// </summary>
        public void SetSectionCollapsed(bool collapsed, bool persist = true)
        {
            // A disabled setting forces expand, so a panel collapsed earlier reopens when the
            // feature is turned off.
            if (IsInDesignMode)
                return;

            if (_settings.UserControlPanels.CollapsiblePanels?.Enabled != true)
                collapsed = false;

            // No change, or a call during a transition, only re-syncs the button.
            if (collapsed == _isCollapsed || _collapseTransition)
            {
                ApplyCollapsedState(_isCollapsed);
                return;
            }

            // Layout of the parent and the editor is suspended so the size, minimum, maximum and
            // height changes apply as one batch; the finally block resumes both without a layout
            // pass.
            Control parent = Parent;
            _collapseTransition = true;
            parent?.SuspendLayout();
            SuspendLayout();
            try
            {
                if (collapsed)
                {
                    // Remembers the height to come back to; if Height is zero, it uses _Height or
                    // the configured fallback.
                    _expandedHeight = Height > 0
                        ? Height
                        : (_fix_Height ? _Height : _settings.hiddenSettings.SectionExpandedHeightFallback);
                    _expandedMinimumSize = MinimumSize;
                    _expandedMaximumSize = MaximumSize;
                    _expandedAutoSize = AutoSize;

                    _isCollapsed = true;
                    // The collapsed height also covers the header controls' real bottom edge.
                    _collapsedHeight = Math.Max(_collapsedHeight, GetCollapsedBodyTopThreshold());
                    // AutoSize is turned off, the minimum height is dropped to zero and the
                    // maximum height is pinned to the collapsed height, so neither auto-sizing nor
                    // the parent's layout can grow the panel again.
                    AutoSize = false;
                    if (MinimumSize.Height > 0)
                        MinimumSize = new Size(MinimumSize.Width, 0);
                    Size maximumSize = MaximumSize;
                    maximumSize.Height = _collapsedHeight;
                    MaximumSize = maximumSize;
                    Height = _collapsedHeight;
                }
                else
                {
                    _isCollapsed = false;
                    // The maximum size is always restored, but the minimum only when one was
                    // captured.
                    MaximumSize = _expandedMaximumSize;
                    if (_expandedMinimumSize != Size.Empty)
                        MinimumSize = _expandedMinimumSize;
                    AutoSize = _expandedAutoSize;

                    // A remembered height at or below the collapsed height would leave the panel
                    // looking collapsed, so 100 pixels are added. Example: collapsed 34 and
                    // remembered 30 give 134, then at least MinimumSize.Height.
                    int target = _fix_Height ? _Height : _expandedHeight;
                    if (target <= _collapsedHeight)
                        target = _collapsedHeight + 100;
                    target = Math.Max(target, MinimumSize.Height);
                    Height = target;
                }

                ApplyCollapsedState(_isCollapsed);
            }
            finally
            {
                ResumeLayout(performLayout: false);
                parent?.ResumeLayout(performLayout: false);
                _collapseTransition = false;
            }

            // The parent is laid out later, through the message queue, after both layouts have
            // been resumed.
            DeferParentLayoutAfterCollapse();

            // The state is stored under the collapse key only when persist is true and remembering
            // is enabled; the change is written with PersistOnly.
            CollapsibleSpecimenPanelsSettings col = _settings.UserControlPanels.CollapsiblePanels;
            if (persist && col != null && col.RememberState)
            {
                if (string.IsNullOrWhiteSpace(_collapseStateKey))
                    _collapseStateKey = GetCollapseStateKey();

                col.CollapsedState[_collapseStateKey] = _isCollapsed;
                try
                {
                    AppSettingsStore.Save(_settings, AppSettingsSaveOptions.PersistOnly);
                }
                catch
                {
                    // Session-only panel state still collapses even when the settings file is locked.
                }
            }
        }

        /// <summary>
        /// Queues PerformLayout on the parent so siblings move up or down after the height change;
        /// BeginInvoke's InvalidOperationException is ignored.
        /// </summary>
        private void DeferParentLayoutAfterCollapse()
        {
            Control parent = Parent;
            if (parent == null || parent.IsDisposed || !IsHandleCreated)
                return;

            try
            {
                BeginInvoke(new Action(delegate
                {
                    if (IsDisposed || parent == null || parent.IsDisposed)
                        return;
                    parent.PerformLayout();
                }));
            }
            catch (InvalidOperationException)
            {
            }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
        }

        // ------------------------------------------------------------
        // Section title bar tooltips — tooltip Message keyed by sectionKey (case-insensitive)
        // The rich tooltip shows text only when SectionToolTipDisplayMode.Large is set.
        // ------------------------------------------------------------
        public void SetToolTip(IContainer components, Label sectionTitle, string sectionKey)
        {
            // Also registers the title bar style and enables collapse at the title bar height, so
            // this call sets up the whole header.
            EnsureToolTip(components);
            UserControlTitleBarStyleManager.RegisterSection(this, sectionTitle, _settings.UserControlPanels.TitleBar);
            EnableTitleCollapse(sectionTitle, UserControlTitleBarStyleManager.GetEffectiveHeight(_settings.UserControlPanels.TitleBar));

            String tipContent;
            // Looks up the message by section key, then by the "Unknown" key, and otherwise uses a
            // fixed text.
            if (!TryGetTooltipMessage(_settings.Tooltip, sectionKey, out tipContent))
                if (!TryGetTooltipMessage(_settings.Tooltip, "Unknown", out tipContent))
                    tipContent = "No tooltip";

            // Text that already starts as an RTF document is used as it is; anything else is
            // wrapped by ToRtfDocument.
            String richText = tipContent.StartsWith("{\\rtf1", StringComparison.Ordinal)
                ? tipContent
                : ToRtfDocument(tipContent);
            // The provider loads the settings again each time it is asked, so switching the
            // display mode takes effect without attaching again; an empty string shows nothing.
            _richTip.Attach(sectionTitle, () =>
            {
                AppSettings live = AppSettingsStore.Load();
                return live.Tooltip.DisplayMode == SectionToolTipDisplayMode.Large
                    ? richText
                    : string.Empty;
            });
        }

        /// <summary>
        /// Backslashes are escaped first so the backslashes added later are not doubled, and CRLF
        /// is replaced before LF and CR so it becomes one break. Example: "a{b}" newline "c" gives
        /// {\rtf1\ansi\deff0 a\{b\}\line c}.
        /// </summary>
        private static string ToRtfDocument(string plainText)
        {
            string escaped = (plainText ?? string.Empty)
                .Replace(@"\", @"\\", StringComparison.Ordinal)
                .Replace("{", @"\{", StringComparison.Ordinal)
                .Replace("}", @"\}", StringComparison.Ordinal)
                .Replace("\r\n", @"\line ", StringComparison.Ordinal)
                .Replace("\n", @"\line ", StringComparison.Ordinal)
                .Replace("\r", @"\line ", StringComparison.Ordinal);
            return @"{\rtf1\ansi\deff0 " + escaped + @"}";
        }

        /// <summary>
        /// The key is matched case-insensitively against the public string properties of
        /// TooltipMessageSettings; a missing property, a non-string type or blank text all count as
        /// not found.
        /// </summary>
        private static bool TryGetTooltipMessage(TooltipSettings tooltip, string key, out string message)
        {
            message = string.Empty;

            if (tooltip?.Message == null || string.IsNullOrWhiteSpace(key))
                return false;

            PropertyInfo property = typeof(TooltipMessageSettings)
                .GetProperty(key, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);

            if (property == null || property.PropertyType != typeof(string))
                return false;

            message = (string)property.GetValue(tooltip.Message) ?? string.Empty;
            return !string.IsNullOrWhiteSpace(message);
        }

        // ------------------------------------------------------------
        // Generic binding + save timer
        // ------------------------------------------------------------

        public virtual void SetModel(TRoot model)
        {
            // A null model is rejected, so Model is non-null from here on.
            if (model == null) throw new ArgumentNullException(nameof(model));
            Model = model;

            // Normally already done at handle creation; here it covers a SetModel call made before
            // the handle exists.
            EnsureInitialized(); // creates binder, size defaults, optional wiring

            // Loading stays set through the binder load and the subclass hook, so the TextChanged
            // and CheckedChanged events they cause do not queue saves.
            Loading = true;
            try
            {
                // Designer DataBindings are cleared before the first load so they do not write
                // into the same TextBoxes as the binder.
                if (!_designerBindingsCleared)
                {
                    ClearDesignerBindings(this);
                    _designerBindingsCleared = true;
                }

                Binder.Load(model);
                OnAfterModelLoaded();
            }
            finally { Loading = false; }

            // Subclass UI that the binder does not map is refreshed after the binder load, again
            // under Loading.
            SafeRefreshFromModel();

            // Runs the one scrollbar pass deferred by Generic_TextBox_TextChanged while the
            // controls were being filled.
            LayoutTextBoxScrollbars();

            if (!_inputEventsWired)
            {
                WireApplyOnInputChanged(this);
                WireDynamicControlTracking(this);
                _inputEventsWired = true;
            }
            // Any edit flag from before the load is cleared; a tick already queued then finds
            // IsDirty false and does nothing.
            IsDirty = false;
        }

        /// <summary>
        /// Change payload for the current programmatic refresh.
        /// Null outside programmatic refresh or when the pass had no change context.
        /// </summary>
        protected RecordSourceChangeInfo CurrentRecordSourceChanges => RecordRefreshContext.Current;

        /// <summary>Called after <see cref="Binder"/> has loaded the model, while <see cref="Loading"/> is still true; apply type-specific picklist loads here.</summary>
        protected virtual void OnAfterModelLoaded()
        {
        }

        /// <summary>Derived sections can override to (re)read model → controls without re-running binder.</summary>
        protected virtual void RefreshEditorUiFromModel()
        {
        }

        /// <summary>Runs before <see cref="TextBoxBinder{TRoot,TSection}.Apply"/> in <see cref="QueueAutoSave"/>.
        /// Sync non-binder UI here — e.g. radio-driven text boxes.</summary>
        protected virtual void BeforeApplyFromUi()
        {
            // By default both pre-apply hooks call the same sync method, so overriding
            // SyncCustomUiStateToSection covers immediate applies and timed saves.
            SyncCustomUiStateToSection();
        }

        /// <summary>Runs before the save timer applies the binder to the model.</summary>
        protected virtual void BeforeQueuedSave()
        {
            SyncCustomUiStateToSection();
        }

        protected virtual void SyncCustomUiStateToSection()
        {
        }

        // Recursively clear all TextBox.DataBindings.
        protected virtual void ClearDesignerBindings(Control root)
        {
            // Only TextBox bindings are removed; other controls keep their DataBindings. The
            // method recurses into every child container.
            foreach (var tb in root.Controls.OfType<TextBox>())
                tb.DataBindings.Clear();

            foreach (Control child in root.Controls)
                ClearDesignerBindings(child);
        }

        /// <summary>
        /// Ensures <see cref="Binder"/> exists and defaults are applied. Call before any control events may fire
        /// (e.g. DataBindings during designer setup). Only <see cref="SetModel"/> populates bound data.
        /// </summary>
        protected void EnsureInitialized()
        {
            // Runs at most once per instance, because a non-null Binder ends it, and never in the
            // designer. Margin, padding and Dock are reset here and override designer values.
            if (IsInDesignMode)
                return;

            if (Binder != null)
                return;

            TextBoxBinder<TRoot, TSection> binder = CreateBinder();
            ConfigureBindings(binder);
            Binder = binder;

            if (_activeBorder)
                BorderStyle = BorderStyle.FixedSingle;

            Margin = new Padding(0);
            Padding = Padding.Empty;
            Dock = DockStyle.None;

            // Wiring here, before any model exists, is harmless because every handler returns
            // early while Model is null.
            if (!_inputEventsWired)
            {
                WireApplyOnInputChanged(this);
                WireDynamicControlTracking(this);
                _inputEventsWired = true;
            }
        }

        /// <summary>Hooks ControlAdded on every container so TextBoxes that appear after load (e.g. a [+] that adds a text row)
        /// are still wired through <see cref="WireApplyOnInputChanged"/>, <see cref="Generic_TextBox_TextChanged"/>, etc.
        /// Safe to run repeatedly — subscribes are removed before Add.</summary>
        private void WireDynamicControlTracking(Control root)
        {
            // Unhooked before hooking so a second walk over the same tree does not add a second
            // handler.
            root.ControlAdded -= Control_Added_Track;
            root.ControlAdded += Control_Added_Track;
            foreach (Control child in root.Controls)
                WireDynamicControlTracking(child);
        }

        /// <summary>
        /// A control added at runtime gets the same treatment as the original tree: designer
        /// bindings cleared, input handlers hooked and tracking for its own children.
        /// </summary>
        private void Control_Added_Track(object sender, ControlEventArgs e)
        {
            if (e.Control == null)
                return;
            ClearDesignerBindings(e.Control);
            WireApplyOnInputChanged(e.Control);
            WireDynamicControlTracking(e.Control);
        }

        /// <summary>
        /// When no title was registered, it looks for an instance field named SectionTitle from the
        /// runtime type up through its base types, because GetField with NonPublic does not return
        /// private fields declared in a base class.
        /// </summary>
        private void TryRegisterSectionTitleCollapse()
        {
            Label sectionTitle = _titleLabel;
            if (sectionTitle == null || sectionTitle.IsDisposed)
            {
                for (Type editorType = GetType(); editorType != null; editorType = editorType.BaseType)
                {
                    Label labelField = editorType
                        .GetField("SectionTitle", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        ?.GetValue(this) as Label;
                    if (labelField != null)
                    {
                        sectionTitle = labelField;
                        break;
                    }
                }
            }

            if (sectionTitle == null || sectionTitle.IsDisposed)
                return;

            _titleLabel = sectionTitle;
            UserControlTitleBarStyleManager.RegisterSection(this, sectionTitle, _settings.UserControlPanels.TitleBar);
            EnableTitleCollapse(sectionTitle, UserControlTitleBarStyleManager.GetEffectiveHeight(_settings.UserControlPanels.TitleBar));
        }

        /// <summary>
        /// Only multiline TextBoxes are handled; single-line boxes never need a vertical scrollbar.
        /// </summary>
        protected void Generic_TextBox_TextChanged(object sender, EventArgs e)
        {
            if (!(sender is TextBox textBox) || !textBox.Multiline)
                return;

            // Programmatic fills run while Loading; one synchronous pass after Load is cheaper than per-char measure under Loading==false.
            if (Loading)
            {
                _textBoxScrollbarRefreshPending = true;
                return;
            }

            ApplyTextBoxScrollbars(textBox);
        }

        /// <summary>
        /// The pending flag is cleared before the visibility check, so a pass skipped while hidden
        /// is not repeated by this method.
        /// </summary>
        private void LayoutTextBoxScrollbars()
        {
            if (!AutoManageTextBoxScrollbars || !_textBoxScrollbarRefreshPending)
                return;

            _textBoxScrollbarRefreshPending = false;
            if (!Visible || IsDisposed)
                return;

            foreach (TextBox textBox in GetTextBoxesRecursive(this))
            {
                if (textBox.Multiline && textBox.Visible && !textBox.IsDisposed)
                    ApplyTextBoxScrollbars(textBox);
            }
        }

        /// <summary>
        /// Depth-first and lazy; it also finds TextBoxes nested inside other controls.
        /// </summary>
        private static IEnumerable<TextBox> GetTextBoxesRecursive(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                if (c is TextBox tb)
                    yield return tb;

                if (c.HasChildren)
                    foreach (var nested in GetTextBoxesRecursive(c))
                        yield return nested;
            }
        }

        /// <summary>
        /// Measures the text with word wrap at the box width and shows a vertical scrollbar only
        /// when it is taller than the box. Example: 75 pixels of text in a 60-pixel box gives
        /// Vertical. A box with no size is left alone.
        /// </summary>
        private static void ApplyTextBoxScrollbars(TextBox tb)
        {
            if (tb.Width <= 0 || tb.Height <= 0)
                return;

            Size preferred = TextRenderer.MeasureText(
                tb.Text,
                tb.Font,
                new Size(tb.Width, int.MaxValue),
                TextFormatFlags.WordBreak);

            ScrollBars needed = preferred.Height > tb.Height ? ScrollBars.Vertical : ScrollBars.None;
            if (tb.ScrollBars != needed)
                tb.ScrollBars = needed;
        }

        /// <summary>
        /// Explicit save for cases where automatic binder events are insufficient.
        /// Honors collection read-only and load guards.
        /// </summary>
        protected void QueueAutoSave(bool applyBinder = true)
        {
            // The first guards match SchedulePersist, so a direct call from a subclass gets the
            // same filtering.
            if (RecordRefreshContext.IsProgrammaticModelRefresh)
                return;

            if (Loading || Model == null || !IsEditorEnabled)
                return;

            // An exception from the hooks or from Apply drops this edit without marking the editor
            // dirty; the next valid change tries again.
            try
            {
                BeforeApplyFromUi();
                if (applyBinder)
                    Binder?.Apply(Model);

                MarkModelAsModified();
            }
            catch
            {
                // Invalid intermediate edits are expected (e.g. partial dates). Wait for a later valid change.
                return;
            }

            IsDirty = true;

            // When the host listens to DataChanged, notify it right away instead of starting the save timer.
            if (DataChanged != null)
            {
                // The timer is stopped so no later tick raises SaveRequested for an edit the host
                // has already received, and IsDirty is cleared for the same reason.
                _saveTimer.Stop();
                IsDirty = false;
                DataChanged(this, EventArgs.Empty);
                return;
            }

            // Stop and then Start restart the full interval, which debounces saves. Example: with
            // 500 ms, typing keeps resetting the timer and the save fires 500 ms after the last
            // keystroke.
            _saveTimer.Stop();
            _saveTimer.Start();
        }

        /// <summary>Hook TextChanged/SelectedIndexChanged/CheckedChanged on child controls. Override if needed.</summary>
        protected virtual void WireApplyOnInputChanged(Control root)
        {
            // Recurses through all containers. A ComboBox is hooked on three events, so one
            // selection may call QueueAutoSave several times; each call only reapplies and
            // restarts the timer.
            foreach (Control c in root.Controls)
            {
                // Use broad hooks, but always guard in the handlers.
                switch (c)
                {
                    case TextBox tb:
                        tb.TextChanged -= SchedulePersist;
                        tb.TextChanged += SchedulePersist;

                        if (AutoManageTextBoxScrollbars)
                        {
                            tb.TextChanged -= Generic_TextBox_TextChanged;
                            tb.TextChanged += Generic_TextBox_TextChanged;
                        }
                        break;
                    case ComboBox cbo:
                        cbo.SelectedIndexChanged -= SchedulePersist;
                        cbo.SelectedIndexChanged += SchedulePersist;
                        cbo.TextChanged -= SchedulePersist;
                        cbo.TextChanged += SchedulePersist;
                        cbo.SelectionChangeCommitted -= SchedulePersist;
                        cbo.SelectionChangeCommitted += SchedulePersist;
                        break;
                    case CheckBox chk:
                        chk.CheckedChanged -= SchedulePersist;
                        chk.CheckedChanged += SchedulePersist;
                        break;
                    case RadioButton rb:
                        rb.CheckedChanged -= SchedulePersist;
                        rb.CheckedChanged += SchedulePersist;
                        break;
                    case NumericUpDown nud:
                        nud.ValueChanged -= SchedulePersist;
                        nud.ValueChanged += SchedulePersist;
                        break;
                    case DateTimePicker dtp:
                        dtp.ValueChanged -= SchedulePersist;
                        dtp.ValueChanged += SchedulePersist;
                        break;
                    case TrackBar tr:
                        tr.ValueChanged -= SchedulePersist;
                        tr.ValueChanged += SchedulePersist;
                        break;
                }

                if (c.HasChildren) WireApplyOnInputChanged(c);
            }
        }

        /// <summary>
        /// Shared handler for every wired input event; the sender and event data are ignored and
        /// the whole binder is applied.
        /// </summary>
        private void SchedulePersist(object sender, EventArgs e)
        {
            if (RecordRefreshContext.IsProgrammaticModelRefresh)
                return;

            if (Loading || Model == null || !IsEditorEnabled)
                return;

            QueueAutoSave(applyBinder: true);
        }

        private void SaveTimer_Tick(object sender, EventArgs e)
        {
            // Stopped at once so one pause in typing produces at most one save.
            _saveTimer.Stop();

            // During a programmatic refresh the save is postponed by one more interval instead of
            // being dropped, as long as there is an unsaved, editable change.
            if (RecordRefreshContext.IsProgrammaticModelRefresh)
            {
                if (IsDirty && Model != null && IsEditorEnabled)
                    _saveTimer.Start();

                return;
            }

            if (Loading || Model == null || !IsEditorEnabled || !IsDirty)
                return;

            try
            {
                // The binder is applied again here, because controls may have changed since
                // QueueAutoSave applied it.
                BeforeQueuedSave();
                Binder?.Apply(Model);
                MarkModelAsModified();
            }
            catch
            {
                // Keep editing in-memory; next change re-queues without wiping widgets.
                return;
            }

            // IsDirty is cleared before the event is raised. If Apply fails, IsDirty stays true
            // but the timer is not restarted, so only a new edit queues the save again.
            IsDirty = false;
            SaveRequested?.Invoke(this, new RecordChangedEventArgs(Model));
        }

        /// <summary>
        /// Loading is set around the subclass refresh so the control events it fires are not taken
        /// as edits; the method does nothing without a model.
        /// </summary>
        protected void SafeRefreshFromModel()
        {
            if (IsInDesignMode) return;
            if (Model == null) return;

            Loading = true;
            try { RefreshEditorUiFromModel(); }
            finally { Loading = false; }
        }

        protected virtual TSection GetSectionOrNull()
        {
            if (Model == null) return null;

            if (TryGetSectionFromModel(Model, out var section))
                return section;

            return null;
        }

        /// <summary>
        /// Returns the existing section or creates a new TSection and attaches it to the root;
        /// returns null when there is no model or no writable section property.
        /// </summary>
        protected virtual TSection GetOrCreateSection()
        {
            var section = GetSectionOrNull();
            if (section != null) return section;

            if (Model == null) return null;

            var created = new TSection();

            if (!TrySetSectionOnModel(Model, created))
                return null;

            return created;
        }

        /// <summary>
        /// Assigns the section to the first writable matching property, in the order reflection
        /// returned them, and stops there.
        /// </summary>
        protected virtual bool TrySetSectionOnModel(TRoot model, TSection section)
        {
            foreach (var p in _rootSectionProps)
            {
                if (!p.CanWrite) continue;
                if (!typeof(TSection).IsAssignableFrom(p.PropertyType)) continue;

                p.SetValue(model, section);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first non-null value among the root's readable properties whose type can
        /// hold TSection.
        /// </summary>
        protected virtual bool TryGetSectionFromModel(TRoot model, out TSection section)
        {
            section = null;

            foreach (var p in _rootSectionProps)
            {
                var val = p.GetValue(model) as TSection;
                if (val != null)
                {
                    section = val;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A section type without string properties is treated as not empty. Otherwise the section
        /// is empty only when every string is null or whitespace. Example: Name "" and Notes " "
        /// give true.
        /// </summary>
        protected virtual bool IsSectionStringsEmpty(TSection section)
        {
            if (_sectionStringProps.Length == 0)
                return false;

            foreach (var p in _sectionStringProps)
            {
                if (!string.IsNullOrWhiteSpace((string)p.GetValue(section)))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Only collapses: a non-empty section keeps its current state. ToggleCollapsed also stores
        /// the new state when remembering is enabled.
        /// </summary>
        protected void AutoCollapseOrExpandIfNeeded()
        {
            if (!AutoCollapseWhenSectionEmpty) return;
            if (IsInDesignMode) return;
            if (Loading) return;
            if (Model == null) return;

            if (!TryGetSectionFromModel(Model, out var section))
                return;

            if (section == null) return;

            if (IsSectionStringsEmpty(section))
            {
                if (!_isCollapsed)
                    ToggleCollapsed();
            }
        }

        /// <summary>
        /// Copies Id and Label into a new instance, so later edits to the copy do not reach the
        /// source; null gives null.
        /// </summary>
        protected static DropdownValue CloneDropdownValue(DropdownValue value)
        {
            if (value == null)
                return null;

            return new DropdownValue
            {
                Id = value.Id,
                Label = value.Label
            };
        }

        protected static DropdownValue2 CloneDropdownValue(DropdownValue2 value)
        {
            if (value == null)
                return null;

            return new DropdownValue2
            {
                Id = value.Id,
                Label = value.Label
            };
        }

        /// <summary>
        /// Blank text gives null. Other text becomes a value with no Id and the text as Label,
        /// unchanged and untrimmed.
        /// </summary>
        protected static DropdownValue2 ToFreeTextDropdownValue(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;

            return new DropdownValue2
            {
                Id = null,     // minimal record style
                Label = text
            };
        }

        /// <summary>
        /// The combo shrinks by the icon and its spacing only while the warning icon is visible.
        /// Example: full width 200, spacing 4 and icon 16 give 180, with the icon 4 pixels past the
        /// combo and centred vertically.
        /// </summary>
        protected void UpdateComboWarningLayout(ComboBox cbo, PictureBox picWarn, int fullWidth, int iconSpacing, int iconWidth)
        {
            if (picWarn.Visible)
            {
                cbo.Width = fullWidth - iconSpacing - iconWidth;
            }
            else
            {
                cbo.Width = fullWidth;
            }

            picWarn.Left = cbo.Right + iconSpacing;
            int top = cbo.Top + Math.Max(0, (cbo.Height - picWarn.Height) / 2);
            picWarn.Top = top;
            picWarn.BringToFront();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Refreshes the editor UI from the model when the control first loads, unless a
            // subclass turns this off.
            if (!IsInDesignMode && RefreshOnLoad)
                SafeRefreshFromModel();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);

            // Runs only when the control becomes visible, not when it is hidden.
            if (!IsInDesignMode && Visible && RefreshOnVisibleChanged)
                SafeRefreshFromModel();
        }

        protected override void OnEnter(EventArgs e)
        {
            base.OnEnter(e);

            if (!IsInDesignMode && RefreshOnEnter)
                SafeRefreshFromModel();
        }

        /// <summary>
        /// Unhooks and disposes the timer so a pending tick cannot run after disposal, then
        /// disposes both tooltips.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_titleLabel != null)
                    _titleLabel.DoubleClick -= TitleLabel_DoubleClick;

                _saveTimer.Tick -= SaveTimer_Tick;
                _saveTimer.Dispose();
                _richTip.Dispose();

                if (_toolTip != null)
                    _toolTip.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Subscribed in the constructor and run on each handle creation; EnsureInitialized does
        /// nothing after its first run.
        /// </summary>
        private void OnEditorHandleCreated(object sender, EventArgs e)
        {
            // Must run after subclass constructors / InitializeComponent so
            // descendants' SectionTitle fields are non-null.
            EnsureInitialized();
            TryRegisterSectionTitleCollapse();
        }

        /// <summary>
        /// Only a MuseumSpecimenRecord root is flagged; any other TRoot is left unchanged, and
        /// nothing is flagged during a programmatic refresh.
        /// </summary>
        protected virtual void MarkModelAsModified()
        {
            if (RecordRefreshContext.IsProgrammaticModelRefresh)
                return;

            if (Model is MuseumSpecimenRecord r)
                r.LastModification = true;
        }

    }
}
