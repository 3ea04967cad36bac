/*
 * Hosts one site record's JSON file in a window made of section editors that a wrap panel lays out
 * as uniform tiles. The constructor loads the record before the UI exists, and InitializeComponent
 * then creates or reuses a control for each enabled section descriptor and binds it to the shared
 * MuseumSpecimenRecord. Editor change events mark the record dirty and restart a two-second timer
 * whose tick writes the JSON. Closing, collection switches and external restores either save or
 * discard through TrySaveRecord. Ctrl+Alt drags reorder the panels, and panel order and per-panel
 * visibility are kept in app settings. A context menu adds print, preview, DOCX export and the
 * stratigraphic column builder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CalteMex;
using CalteMex.Entities;
using CalteMex.Collections;
using CalteMex.ProfileSupport;
using CalteMex.UI;
using CalteMex.Licensing;
using CalteMex.Controls;
using CalteMex.Help.WinForms;
using CalteMex.Stratigraphy;
using TaxonomyImpact;
using Form = System.Windows.Forms.Form;

namespace WinFormsMdiPrototype
{
    /// <summary>
    /// Its public read-only and collection-switch methods let an outside caller change write
    /// permission or settle pending edits without rebuilding the sections.
    /// </summary>
    public class FossilSiteViewForm : Form, ICollectionSwitchAwareDocument, ICollectionReadOnlyAwareDocument
    {
        /// <summary>
        /// Maps each section's control type to its editor. Because it is keyed by type, each
        /// descriptor type has at most one entry, and a rebuild overwrites the earlier entry.
        /// </summary>
        readonly Dictionary<Type, ISaveRequestingEditor<MuseumSpecimenRecord>> _sectionMap = new();
        private int _widthMargin = 28;
        /// <summary>
        /// Master list of sections in default order. The third argument is the key used for the
        /// enabled-section preferences, the saved panel order, the visibility map and the
        /// UserControl.Name. The second argument is the tag text whose first ';' part becomes the
        /// Panels menu label. The two stratigraphic sections share a help id, and so do the two
        /// reference sections.
        /// </summary>
        private readonly List<SectionDescriptor> _sections = new()
        {            
            new(typeof(ImageSelectionControl), "Image Selection", "ImageSelection", HelpContextIds.SiteImageSelection),
            new(typeof(RecordIdentityControl), "Record Identity", "RecordIdentity", HelpContextIds.SiteRecordIdentity),
            new(typeof(ProvenanceControl), "Provenance", "Provenance", HelpContextIds.SiteProvenance),
            new(typeof(FormationDrawingControl), "Formation Drawing", "FormationDrawing", HelpContextIds.SiteFormationDrawing),
            new(typeof(LithostratigraphicControl), "Lithostratigraphic", "Lithostratigraphic", HelpContextIds.SiteLithostratigraphicInformation),
            new(typeof(StratigraphicColumnControl), "Stratigraphic Column", "StratigraphicColumn", HelpContextIds.SiteLithostratigraphicInformation),
            new(typeof(GpsMapControl2), "Gps Form", "GpsForm", HelpContextIds.SiteGpsMap),
            new(typeof(MacrostratMapSectionControl), "Macrostrat Geology Map", "MacrostratMap", HelpContextIds.MacrostratMap),
            new(typeof(ObservedLithologyControl), "Observed Lithology", "ObservedLithology", HelpContextIds.SiteObservedLithology),
            new(typeof(GeologicalAgeControl), "Geological Age", "GeologicalAge", HelpContextIds.SiteGeologicalAge),
            new(typeof(ArticleOrBookReferencesControl), "Article Or Book References", "ArticleOrBookReferences", HelpContextIds.SiteReferences),
            new(typeof(WebsiteOrLocaldocReferencesControl), "Website Or Localdoc References", "WebsiteOrLocaldocReferences", HelpContextIds.SiteReferences),
            new(typeof(SiteVisitControl), "Site Visit", "SiteVisit", HelpContextIds.SiteVisit),
        };
        /// <summary>
        /// Keys of the sections the user has enabled, compared case-insensitively.
        /// ApplySectionEnabledStateFromPreferences replaces the whole set each time it runs.
        /// </summary>
        private HashSet<string> _enabledSectionKeys =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Lookup from section key to descriptor, filled in InitializeComponent. It turns saved
        /// panel-order keys back into descriptors, and keys with no descriptor are skipped.
        /// </summary>
        readonly Dictionary<string, SectionDescriptor> _sectionsByKey =
            new(StringComparer.OrdinalIgnoreCase);

        #region VARIABLES

        /// <summary>
        /// Every section UserControl is a direct child of this host. Its child index order is what
        /// the saved panel order reads from and writes to.
        /// </summary>
        readonly WrapLayoutHost _wrap = new WrapLayoutHost();
        readonly CollectionReadOnlyBanner _readOnlyBanner = new();
        /// <summary>
        /// Replaced with a new instance on each print or preview capture.
        /// </summary>
        private PrintDocument _printDocument = new PrintDocument();
        /// <summary>
        /// Loaded once per form. Panel order and visibility changes are written back through this
        /// same instance.
        /// </summary>
        AppSettings _settings = AppSettingsStore.Load();
        /// <summary>
        /// Full path of the loaded JSON file. It stays empty until LoadRecord succeeds, and
        /// TrySaveRecord will not write while it is empty.
        /// </summary>
        string _jsonPath = string.Empty;
        /// <summary>
        /// Loading and save requests assign the same instance to both _data and _record. Newly
        /// created sections receive _record in their constructor and _data through SetModel.
        /// </summary>
        MuseumSpecimenRecord _data = new MuseumSpecimenRecord();
        ContextMenuStrip? _ctx;
        bool _contextMenuInitialized;
        /// <summary>
        /// Autosave timer. Each edit restarts it, so a save runs 2000 ms after the last change, and
        /// while it is running HasUnsavedChanges reports true.
        /// </summary>
        readonly System.Windows.Forms.Timer _debounce = new() { Interval = 2000 };
        MuseumSpecimenRecord _record = new MuseumSpecimenRecord();
        /// <summary>
        /// Snapshot of the wrap panel that OnPrintPage draws. It is replaced on each capture and
        /// disposed with the form.
        /// </summary>
        Bitmap? _printBitmap;
        bool _hasUnsavedChanges;
        /// <summary>
        /// Set when the owner asked to drop pending edits. The next close then skips both saving
        /// and the read-only prompt.
        /// </summary>
        bool _discardPendingChangesOnClose;
        bool _isCollectionReadOnly;
        /// <summary>
        /// Signature of the record's dropdown, geology and taxonomy sources as last pushed to the
        /// sections. The first load compares against its default value.
        /// </summary>
        private RecordSourceSignature _currentRecordSourceSignature;


        /// <summary>
        /// Drag state shared between BeginPanelDrag and the wrap's drag events. It is only
        /// meaningful while _panelDragInProgress is true.
        /// </summary>
        UserControl? _draggedControl;
        UserControl? _dropTargetControl;
        bool _insertBeforeTarget;
        bool _panelDragInProgress;
        // Controls that visually own their input events, for example ObservedLithologyControl
        // owning a nested DataGridView and ImageSelectionControl owning the thumbnail area.
        // These must still be able to start a site-panel drag, otherwise the control moves only
        // when the owner UserControl happens to be hit directly.
        readonly Dictionary<Control, UserControl> _panelDragOwners = new();
       
        #endregion VARIABLES

        #region KEYS
        // Note: Modifier keys (Ctrl + Alt) are detected at runtime, not here
        #endregion KEYS

        #region PROPERTIES

        /// <summary>Gets or sets the absolute file system path to the currently loaded JSON record.</summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string LoadedPath { get; set; }



        /// <summary>
        /// Path of the dataset document represented by this window. Site windows are typically
        /// registered under the dataset .json, while Matrix handles grid .csv/.xlsx files.
        /// </summary>
        public string CollectionDocumentPath => LoadedPath;
        /// <summary>
        /// Counts a running debounce timer as unsaved even when the flag is clear, so a save that
        /// is scheduled but not yet done still shows as pending work.
        /// </summary>
        public bool HasUnsavedChanges => _hasUnsavedChanges || _debounce.Enabled;
                /// <summary>
        /// True when the dataset is missing, unreadable, unwritable, or otherwise not editable.
        /// Read-only datasets use the same presentation as a normal dataset, while all write
        /// commands stay disabled.
        /// </summary>
        public bool IsCollectionReadOnly => _isCollectionReadOnly;

        #endregion PROPERTIES

        #region INITIALIZATION
        /// <summary>
        /// Builds the UI around a blank record with no path, so autosave has nowhere to write until
        /// LoadRecord is called.
        /// </summary>
        public FossilSiteViewForm()
        {
            InitializeComponent();
        }

        public FossilSiteViewForm(string sitePath)
        {
            LoadedPath = sitePath;
            // Runs before InitializeComponent, so _data already holds the file when the sections
            // are created. LoadRecord's own refresh and read-only sync find no child controls at
            // this point.
            LoadRecord(sitePath);
            InitializeComponent();
        }


        /// <summary>
        /// Configures the Form UI, sets default dimensions, wires layout events,
        /// and initializes child UserControls dynamically.
        /// </summary>
        private void InitializeComponent()
        {

            // Set form default properties
            Width = 600;
            Height = 450;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.SizableToolWindow;

            // Ensure the custom data model is initialized before UI setup
            _record = _data;

            // Layout calculation configurations
            _wrap.Dock = DockStyle.Fill;

            _wrap.UniformItemHeight = Math.Max(220, _settings.hiddenSettings.SectionHeight);
            _wrap.UniformItemWidth = 500;
            _wrap.CollapsedHeightThreshold = Math.Max(80, _settings.hiddenSettings.SectionCollapsedHeight + 20);
            _wrap.Padding = new Padding(0);
            _wrap.Margin = Padding.Empty;
            _wrap.AllowDrop = true;
            _wrap.DragEnter += Wrap_DragEnter;
            _wrap.DragOver += Wrap_DragOver;
            _wrap.DragDrop += Wrap_DragDrop;


            // Add to form
            Controls.Add(_wrap);
            Controls.Add(_readOnlyBanner);
            _readOnlyBanner.BringToFront();
            foreach (var s in _sections)
                _sectionsByKey[s.Name] = s;


            // Dynamically map child controls into local variables with pre-specified dimensions
            ApplySectionEnabledStateFromPreferences();
            CreateAndArrangeSections();

            ApplyPanelOrderFromSettings();
            RefreshRecordBackedSections(this);
            _debounce.Tick += Debounce_Tick;

            FormClosing += OnFormClosing;
        }


        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Posted, so the tour opens once the opener has loaded the record (Mono raises Shown inside Show).
            BeginInvoke(new Action(() => CommonPanelTour.ShowIfNeeded(this)));
        }
        #endregion INITIALIZATION

        /// <summary>
        /// Applies a shared collection write-permission state to every site editor and disables
        /// the page-level mutation commands. Existing controls are preserved so the window can be
        /// reconnected to a writable dataset without being rebuilt.
        /// </summary>
        public void SetCollectionReadOnly(bool isReadOnly)
        {
            _isCollectionReadOnly = isReadOnly;
            // Stops any scheduled autosave when switching to read-only. The dirty flag stays set,
            // so the close and collection-switch paths still see the edits.
            if (isReadOnly)
                _debounce.Stop();

            SyncCollectionReadOnlyState();
        }

        private void SyncCollectionReadOnlyState()
        {
            foreach (var child in _wrap.Controls.OfType<UserControl>())
            {
                // Sections that handle read-only state themselves receive the flag directly. All
                // other sections fall back to the generic CollectionReadOnlyUi.Apply.
                if (child is ICollectionReadOnlyAwareControl aware)
                {
                    aware.SetCollectionReadOnly(_isCollectionReadOnly);
                    continue;
                }

                CollectionReadOnlyUi.Apply(child, _isCollectionReadOnly);
            }

            _readOnlyBanner.SetReadOnlyState(_isCollectionReadOnly);

            // With a path, the title is rebuilt from the file name. Without one, the suffix is
            // stripped from the current Text so that repeated calls do not stack it. For example,
            // "site.json [Read-only]" becomes "site.json" when the collection becomes writable
            // again.
            string baseTitle = string.IsNullOrWhiteSpace(_jsonPath)
                ? Text.Replace(" [Read-only]", string.Empty, StringComparison.Ordinal)
                : Path.GetFileName(_jsonPath);

            Text = _isCollectionReadOnly ? $"{baseTitle} [Read-only]" : baseTitle;
        }
        private void ApplySectionEnabledStateFromPreferences()
        {
            // A null or empty saved list means the profile's default set, not an empty set of
            // sections.
            var prefs = PreferencesStore.LoadOrDefault();

            _enabledSectionKeys =
                prefs.EnabledSectionKeys is { Count: > 0 }
                ? new HashSet<string>(prefs.EnabledSectionKeys, StringComparer.OrdinalIgnoreCase)
                : SectionCatalog.DefaultSet(prefs.Profile);
        }
        /// <summary>
        /// Walks the descriptors in saved order, creates or reuses a control for each enabled key,
        /// wires its save request, then applies visibility. Disabled keys are skipped, but controls
        /// created earlier stay in the wrap, and the visibility step hides them.
        /// </summary>
        private void CreateAndArrangeSections()
        {
            foreach (var section in GetSectionsInSavedPanelOrder())
            {
                if (!_enabledSectionKeys.Contains(section.Name))
                    continue;

                var editor = CreateSection(section);

                // Removing before adding keeps exactly one SaveRequested handler on a reused
                // editor, which passes through here on every reload.
                editor.SaveRequested -= Child_SaveRequested;
                editor.SaveRequested += Child_SaveRequested;

                _sectionMap[section.ControlType] = editor;
            }

            ApplySectionVisibilityFromPreferences();
        }

        /// <summary>
        /// Returns the saved keys that match a descriptor, in saved order, followed by every other
        /// descriptor in default order. For example, a saved list of ["GpsForm", "Gone"] yields
        /// GpsForm, then ImageSelection, RecordIdentity and the rest, with "Gone" dropped.
        /// </summary>
        private IEnumerable<SectionDescriptor> GetSectionsInSavedPanelOrder()
        {
            var savedOrder = GetOrderedPanelKeys();
            if (savedOrder.Count == 0)
                return _sections;

            var ordered = new List<SectionDescriptor>();

            foreach (var key in savedOrder)
            {
                if (_sectionsByKey.TryGetValue(key, out var section))
                    ordered.Add(section);
            }

            foreach (var section in _sections)
            {
                if (!ordered.Any(s => s.Name.Equals(
                        section.Name,
                        StringComparison.OrdinalIgnoreCase)))
                {
                    ordered.Add(section);
                }
            }

            return ordered;
        }

        /// <summary>
        /// Shows exactly the enabled sections and resets their widths, which overrides any
        /// per-panel visibility. Only OnLoad reapplies the saved visibility map, so
        /// ReloadSectionsFromPreferences leaves every enabled panel visible.
        /// </summary>
        private void ApplySectionVisibilityFromPreferences()
        {
            foreach (var child in _wrap.Controls.OfType<UserControl>())
            {
                if (string.IsNullOrWhiteSpace(child.Name))
                    continue;

                child.Visible = _enabledSectionKeys.Contains(child.Name);

                // keep width synced to your uniform width policy
                child.Width = _wrap.UniformItemWidth;
            }

            _wrap.PerformLayout();
        }

        /// <summary>
        /// Rebuilds after a preference change in this order: recompute the enabled keys, create
        /// newly enabled sections, reorder, reapply read-only state, then replace the Panels
        /// submenu so its rows match the new set.
        /// </summary>
        public void ReloadSectionsFromPreferences()
        {
            ApplySectionEnabledStateFromPreferences();
            CreateAndArrangeSections();
            ApplyPanelOrderFromSettings();
            SyncCollectionReadOnlyState();

            // Before OnLoad has built the context menu there is no submenu to replace.
            if (!_contextMenuInitialized || _ctx is null)
                return;

            // Iterates backwards so that RemoveAt does not shift items that have not been checked
            // yet.
            for (int i = _ctx.Items.Count - 1; i >= 0; i--)
            {
                if (_ctx.Items[i] is ToolStripMenuItem item && item.Text == "Panels")
                    _ctx.Items.RemoveAt(i);
            }

            _ctx.Items.Add(BuildPanelsMenu());
        }

        #region LOADINGRECORDSANDIMPLEMENTICON        
        public void LoadRecord(string jsonPath)      // your code that opens/creates a site record
        {
            // A blank or nonexistent path returns without changing any state, so the previous
            // record stays loaded.
            if (string.IsNullOrWhiteSpace(jsonPath) || !File.Exists(jsonPath))
                return;

                // The full path is the key for the title and for saving. The dirty and discard
                // flags are reset because the file on disk is now the baseline.
                _jsonPath = Path.GetFullPath(jsonPath);
                LoadedPath = _jsonPath;
                _hasUnsavedChanges = false;
                _discardPendingChangesOnClose = false;
                Text = Path.GetFileName(_jsonPath);

                // Load the selected specimen JSON. New files are represented by a blank record in memory
                // and are written only when the site is saved.
                _data = JsonStore.LoadOrNew<MuseumSpecimenRecord>(_jsonPath);
                _record = _data;

                // Compares the loaded record's source signature with the previous one so that
                // sections can tell which dropdown, geology or taxonomy sources changed.
                var loadedSignature = RecordSourceSignature.Create(_data);
                var sourceChange = RecordSourceChangeInfo.Compare(
                    _currentRecordSourceSignature,
                    loadedSignature);
                _currentRecordSourceSignature = loadedSignature;
                RefreshRecordBackedSections(this, sourceChange);

                SyncCollectionReadOnlyState();
                // Passing true also invalidates the child controls, so every section repaints with
                // the new record.
                Invalidate(true);
        }


        /// <summary>
        /// Saves any pending edits before a collection-level Undo/Redo restores another
        /// version of this site's JSON record. Save failures are shown to the user.
        /// </summary>
        public bool TryPrepareForExternalRestore()
        {
            try
            {
                // Stopping the timer first makes the save below the only save. A read-only
                // collection reports success without writing anything.
                _debounce.Stop();
                if (_isCollectionReadOnly) return true;
                // TrySaveRecord(false) catches its own exceptions, so on failure the catch below
                // shows the generic message thrown by SaveRecordSynchronously, not the underlying
                // cause.
                SaveRecordSynchronously();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    "The open site record could not be saved before version recovery." +
                    Environment.NewLine + Environment.NewLine + ex.Message,
                    "Record recovery", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Reloads the selected JSON file after its version has been restored. This makes the
        /// restored state the unsaved baseline, so closing the site cannot overwrite the fix.
        /// </summary>
        public void ReloadRecordFromDisk()
        {
            if (string.IsNullOrWhiteSpace(_jsonPath) || !File.Exists(_jsonPath))
                return;

            // Stopping the timer keeps a pending autosave from overwriting the restored file.
            // LoadRecord then clears the dirty and discard flags.
            _debounce.Stop();
            LoadRecord(Path.GetFullPath(_jsonPath));
        }

        #endregion LOADINGRECORDSANDIMPLEMENTICON



        //################################################################        
        /// <summary>
        /// Dynamically instantiates user controls that implement ISaveRequestingEditor (UserControls inheriting the ISaveRequestingEditor interface), binds their model, attaches event listeners, and adds them to the view tree.
        /// Dynamically instantiates a registered UserControl section, wires its save and data-change events,
        /// applies the shared wrap-panel sizing rules, and adds it to the visible editor surface.
        /// </summary>
        /// <param name="section">The section descriptor that identifies the UserControl type.</param>
        /// <returns>The configured section editor.</returns>
        private ISaveRequestingEditor<MuseumSpecimenRecord> CreateSection(SectionDescriptor section)
        {
            // Guards the casts below. A descriptor type that does not implement the editor
            // interface throws instead of being added.
            if (!typeof(ISaveRequestingEditor<MuseumSpecimenRecord>).IsAssignableFrom(section.ControlType))
                throw new InvalidOperationException(
                    $"{section.ControlType.Name} must implement ISaveRequestingEditor<MuseumSpecimenRecord>");

            // Reuse path: a wrap child with the same Name (ignoring case) and the same type is
            // rebound to the current record, so a reload does not create a duplicate control.
            var existingControl = _wrap.Controls
                .OfType<UserControl>()
                .FirstOrDefault(c =>
                    string.Equals(c.Name, section.Name, StringComparison.OrdinalIgnoreCase) &&
                    section.ControlType.IsInstanceOfType(c));

            if (existingControl is not null)
            {
                var existingEditor = (ISaveRequestingEditor<MuseumSpecimenRecord>)existingControl;

                // Map sections are switched into site mode both when reused and when newly
                // created.
                if (existingEditor is GpsMapControl2 existingGpsMap)
                    existingGpsMap.IsSiteMapContext = true;

                existingEditor.SetModel(_data);

                // Tag and width are reapplied because the tag is derived from the descriptor and
                // the width from the wrap's uniform width.
                existingControl.Tag = BuildSectionTag(section);
                existingControl.Width = _wrap.UniformItemWidth;

                ContextualHelpBadge.Attach(existingControl, section.HelpContextId, this);
                SectionToolTipManager.Attach(
                    existingControl,
                    section.Name,
                    section.Tag,
                    section.HelpContextId);

                return existingEditor;
            }

            // The control type needs a constructor that takes the record, otherwise Activator
            // throws. The instance receives _record here and _data through SetModel below, and
            // these are the same instance after any load.
            var editor = (ISaveRequestingEditor<MuseumSpecimenRecord>)Activator.CreateInstance(
                section.ControlType,
                _record)!;

            // Casting through object turns the interface reference into the UserControl it must
            // also be.
            UserControl uc = (UserControl)(object)editor;

            if (editor is GpsMapControl2 gpsMap)
                gpsMap.IsSiteMapContext = true;

            // No docking, zero margin and padding, and a uniform width leave all placement to the
            // wrap host.
            uc.Dock = DockStyle.None;
            uc.Margin = Padding.Empty;
            uc.Padding = Padding.Empty;
            uc.Tag = BuildSectionTag(section);
            uc.Name = section.Name;
            uc.Width = _wrap.UniformItemWidth;
            uc.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            editor.SetModel(_data);

            // Drag sources are hooked on the control tree as it exists now. Children added to the
            // section later are not registered.
            RegisterPanelDrag(uc);
            _wrap.Controls.Add(uc);

            ContextualHelpBadge.Attach(uc, section.HelpContextId, this);
            SectionToolTipManager.Attach(
                uc,
                section.Name,
                section.Tag,
                section.HelpContextId);

            // Only newly created editors get a DataChanged handler, which keeps reused editors
            // from being subscribed twice.
            ConnectEditorEvents(editor);

            // A newly created section reloads the whole record from LoadedPath only when no edits
            // are pending. That replaces _data and _record, clears the unsaved and discard flags,
            // and pushes the fresh model to every section already in the wrap. With pending edits
            // the new section keeps the in-memory model it was given above.
            if (!string.IsNullOrWhiteSpace(LoadedPath) && !HasUnsavedChanges)
                LoadRecord(LoadedPath);

            return editor;
        }

        /// <summary>
        /// Builds "tag;marker[;marker]". The Panels menu shows the part before the first ';'. For
        /// example, a descriptor tag of "Formation Drawing" on the drawing section becomes
        /// "Formation Drawing;CalteMex.Theme.SectionPanel;CalteMex.Theme.NoPanelBorder". Every
        /// other section gets only the first marker.
        /// </summary>
        private static string BuildSectionTag(SectionDescriptor section)
        {
            var tag = section.Tag + ";CalteMex.Theme.SectionPanel";

            if (section.ControlType == typeof(FormationDrawingControl))
                tag += ";CalteMex.Theme.NoPanelBorder";

            return tag;
        }
        #region DRAGPANELMETHODS
        private void RegisterPanelDrag(UserControl panel)
        {
            // Remove-then-add keeps a single handler if the same panel is registered again.
            panel.MouseDown -= Panel_MouseDown;
            panel.MouseDown += Panel_MouseDown;

            RegisterPanelDragSources(panel, panel);
        }

        /// <summary>
        /// Recursively hooks every descendant and records its owning panel, so a Ctrl+Alt press on
        /// a nested grid cell or thumbnail still drags the whole section.
        /// </summary>
        private void RegisterPanelDragSources(
            Control parent,
            UserControl owner)
        {
            foreach (Control child in parent.Controls)
            {
                child.MouseDown -= Descendant_MouseDown;
                child.MouseDown += Descendant_MouseDown;

                _panelDragOwners[child] = owner;

                if (child.HasChildren)
                    RegisterPanelDragSources(child, owner);
            }
        }

        /// <summary>
        /// Drag is allowed only while Ctrl + Alt are physically held. That prevents accidental
        /// panel reordering during normal editing, especially when dropdowns, map controls and
        /// grids keep their existing mouse behavior.
        /// </summary>
        private static bool IsPanelDragModifierPressed()
        {
            // Both bits must be set, and extra modifiers are allowed. Ctrl+Alt+Shift passes, while
            // Ctrl alone or Alt alone fails.
            const Keys requiredModifiers = Keys.Control | Keys.Alt;

            return (Control.ModifierKeys & requiredModifiers)
                == requiredModifiers;
        }

        private void BeginPanelDrag(UserControl panel)
        {
            // Refuses a second drag while one is running, and refuses panels that are disposed or
            // no longer direct children of the wrap.
            if (_panelDragInProgress ||
                panel.IsDisposed ||
                panel.Parent != _wrap)
                return;

            _panelDragInProgress = true;
            _draggedControl = panel;
            _dropTargetControl = null;
            _insertBeforeTarget = false;

            try
            {
                // DoDragDrop blocks until drop or cancel. Meanwhile the wrap's DragOver and
                // DragDrop handlers read the fields set above, and the finally block resets them
                // even if a handler throws.
                panel.DoDragDrop(panel, DragDropEffects.Move);
            }
            finally
            {
                _draggedControl = null;
                _dropTargetControl = null;
                _insertBeforeTarget = false;
                _panelDragInProgress = false;
            }
        }

        private void Panel_MouseDown(
            object? sender,
            MouseEventArgs e)
        {
            // Only a left-button press with Ctrl+Alt held starts a drag. Every other click reaches
            // the panel's normal handling.
            if (e.Button != MouseButtons.Left)
                return;

            if (!IsPanelDragModifierPressed())
                return;

            if (sender is UserControl panel)
                BeginPanelDrag(panel);
        }

        private void Descendant_MouseDown(
            object? sender,
            MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
                return;

            if (!IsPanelDragModifierPressed())
                return;

            // Descendant clicks resolve to their owning panel through _panelDragOwners. Controls
            // that were never registered are ignored.
            if (sender is Control control &&
                _panelDragOwners.TryGetValue(control, out var owner))
            {
                BeginPanelDrag(owner);
            }
        }
        private Dictionary<string, bool> GetSavedPanelVisibilityMap()
        {
            // Returns a case-insensitive copy, so keys saved with different casing still match
            // section names. Missing storage gives an empty map.
            if (_settings.hiddenSettings.PanelVisibility is null)
                return new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

            return new Dictionary<string, bool>(
                _settings.hiddenSettings.PanelVisibility,
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Forces disabled sections hidden, gives enabled ones their saved flag, and leaves enabled
        /// ones without an entry as they are. An empty or null map changes nothing.
        /// </summary>
        private void ApplySavedPanelVisibility(Dictionary<string, bool> map)
        {
            if (map == null || map.Count == 0)
                return;

            foreach (var child in _wrap.Controls.OfType<UserControl>())
            {
                if (string.IsNullOrWhiteSpace(child.Name))
                    continue;

                if (!_enabledSectionKeys.Contains(child.Name))
                {
                    child.Visible = false;
                    continue;
                }

                if (map.TryGetValue(child.Name, out var isVisible))
                    child.Visible = isVisible;
            }

            _wrap.PerformLayout();
        }

        private void SavePanelVisibilityMap(Dictionary<string, bool> map)
        {
            // Replaces the whole stored map. The Panels menu passes only enabled panels, so
            // entries for currently disabled sections are dropped from settings.
            _settings.hiddenSettings.PanelVisibility = map;
            AppSettingsStore.Save(_settings, AppSettingsSaveOptions.PersistOnly);
        }

        private void ApplyPanelVisibilityFromSettings()
        {
            // Called from OnLoad after the panel order has been applied.
            ApplySavedPanelVisibility(GetSavedPanelVisibilityMap());
        }
        #endregion DRAGPANELMETHODS



        /// <summary>
        /// Pushes the newly loaded JSON model out to each child UserControl component
        /// via their shared interface implementation.
        /// </summary>
        private void RefreshRecordBackedSections(
            Control parent,
            RecordSourceChangeInfo? sourceChange = null)
        {
            // Recursive, so editors nested inside other controls are reached as well as direct
            // wrap children.
            foreach (Control child in parent.Controls)
            {
                if (child is IJsonSectionEditor<MuseumSpecimenRecord> section)
                {
                    // With change info, a refresh context is pushed around each SetModel call so
                    // the editor can read what changed. The context is disposed right after that
                    // call.
                    if (sourceChange.HasValue)
                    {
                        using var _ = RecordRefreshContext.Push(sourceChange.Value);
                        section.SetModel(_record);
                    }
                    else
                    {
                        section.SetModel(_record);
                    }
                }

                if (child.HasChildren)
                    RefreshRecordBackedSections(child, sourceChange);
            }
        }


        private void ConnectEditorEvents(IJsonSectionEditor<MuseumSpecimenRecord> editor)
        {
            // Every enabled editor's data change marks the record dirty and restarts the autosave
            // timer.
            editor.DataChanged += (_, _) =>
            {
                // A disposed temporary modal editor must not trigger a save.
                if (!editor.IsEditorEnabled) return;

                // Record identity edits can alter the record's sources, so the source-dependent
                // sections are rechecked before the save is scheduled.
                if (editor is RecordIdentityControl)
                    RefreshRecordBackedSections();

                MarkUnsavedChangesAndDebounce();
            };
        }

        private void RefreshRecordBackedSections()
        {
            // Recomputes the source signature from _data and returns early when the dropdown,
            // geology and taxonomy flags all report no change. That makes most identity edits cost
            // no rebinding.
            var signature = RecordSourceSignature.Create(_data);
            var change = RecordSourceChangeInfo.Compare(
                _currentRecordSourceSignature,
                signature);

            if (!change.DropdownSourceChanged &&
                !change.GeologySourceChanged &&
                !change.TaxonomySourceChanged)
            {
                return;
            }

            // Stored before rebinding, so the next comparison runs against what the sections are
            // about to show.
            _currentRecordSourceSignature = signature;

            foreach (var child in _wrap.Controls.OfType<UserControl>())
            {
                // Only these four section types are rebound when a source changes. Every other
                // section keeps its current binding.
                if (child is ProvenanceControl or
                    LithostratigraphicControl or
                    GeologicalAgeControl or
                    ObservedLithologyControl)
                {
                    if (child is IJsonSectionEditor<MuseumSpecimenRecord> editor)
                    {
                        using var _ = RecordRefreshContext.Push(change);
                        editor.SetModel(_data);
                    }
                }
            }
        }
        private void MarkUnsavedChangesAndDebounce()
        {
            _hasUnsavedChanges = true;
            // A fresh edit supersedes any earlier discard request, so the next close saves again.
            _discardPendingChangesOnClose = false;

            // Keep saving silent. Restart the timer after each change.
            _debounce.Stop();
            // Stop followed by Start restarts the full 2000 ms interval, so a burst of edits
            // produces a single save after the last one.
            _debounce.Start();
        }



        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Reapplies the saved order and, unlike the constructor path, the saved per-panel
            // visibility. The menu below is built only once per form, guarded by the flag.
            ApplyPanelOrderFromSettings();
            ApplyPanelVisibilityFromSettings();
            if (_contextMenuInitialized) return;
            _contextMenuInitialized = true;

            // Creates the right-click selection panel options when the window finishes mounting.

            _ctx = new ContextMenuStrip();
            var stratigraphicBuilderItem = new ToolStripMenuItem("Stratigraphic Column Builder…");
            // The click is routed through FeatureUiManager, which chooses between the read-write
            // and read-only builder.
            FeatureUiManager.MarkMenuItem(stratigraphicBuilderItem, CalteMexFeature.StratigraphicColumnBuilder);
            stratigraphicBuilderItem.Click += OpenStratigraphicColumnBuilder;
            var previewItem = new ToolStripMenuItem("Preview before printing…");
            previewItem.Click += PreviewItem_Click;
            var printItem = new ToolStripMenuItem("Print…");
            printItem.Click += PrintItem_Click;
            var exportDocxItem = new ToolStripMenuItem("Export to DOCX…");
            exportDocxItem.Click += ExportDocxItem_Click;
            _ctx.Items.Add(stratigraphicBuilderItem);
            _ctx.Items.Add(new ToolStripSeparator());
            _ctx.Items.Add(previewItem);
            _ctx.Items.Add(printItem);
            _ctx.Items.Add(new ToolStripSeparator());
            _ctx.Items.Add(exportDocxItem);
            _ctx.Items.Add(new ToolStripSeparator());
            // A hint row with no click handler.
            _ctx.Items.Add(
                new ToolStripMenuItem("Ctrl + Alt + Left Mouse = drag one panel"));

            _ctx.Items.Add(new ToolStripSeparator());
            // The Panels submenu is matched by its text when it is rebuilt later, so that text
            // must stay "Panels".
            _ctx.Items.Add(BuildPanelsMenu());
            ContextMenuStrip = _ctx;


        }

#region STRATIGRAPHIC_COLUMN_BUILDER
        private void OpenStratigraphicColumn(
             bool readOnly,
             StratigraphicSelectionTarget? target = null)
        {
            // When the form is not hosted in MainForm, every callback that needs MainForm is
            // passed as null.
            var mainForm = MdiParent as MainForm;

            // The dialog works on the live record. Read-only is forced whenever the collection is
            // read-only, even if the feature granted write access.
            using var dlg = new StratigraphicColumnBuilderForm(
                _record,
                readOnly || _isCollectionReadOnly,
                LoadedPath,
                path => mainForm?.OpenSpecimenRecordFromFeature(path, false, false),
                mainForm is null
                    ? null
                    : (path, position) => mainForm.PersistSpecimenStratigraphicPositionFromFeature(path, position),
                () =>
                {
                    // Marks dirty and stops the timer so that the immediate TrySaveRecord(true) is
                    // the only save. A null return signals success, and a message signals failure.
                    _hasUnsavedChanges = true;
                    _debounce.Stop();

                    // Saving is part of the dialog flow. If it cannot be confirmed, leaving the
                    // dialog as OK would invite another Choose and drop on top of unsaved in-memory
                    // changes. Cancel asks the dialog to roll back its in-memory model.
                    return TrySaveRecord(true) ? null : "The Site record could not be saved.";
                },
                target,
                mainForm is null
                    ? null
                    : (paths, sourceLabel) => mainForm.OpenCollectionExplorerScopeFromFeature(paths, sourceLabel),
                mainForm is null ? null : () => mainForm.OpenCollectionMatrixFromFeature());

            // There is nothing to refresh when the dialog was cancelled or reported no changes.
            if (dlg.ShowDialog(this) != DialogResult.OK || !dlg.HasChanges)
                return;

            // The dialog commits selected assignments directly to the open record. Refresh the
            // visible sections so they show the new assignments.
            RefreshRecordBackedSections(this);
        }

        /// <summary>
        /// Opens the Stratigraphic Column Builder, optionally at the given selection target.
        /// </summary>
        public void OpenStratigraphicColumnAt(
            StratigraphicSelectionTarget? target = null)
        {
            // FeatureUiManager chooses between the two actions for the View operation. The second
            // action opens the same builder read-only.
            FeatureUiManager.Execute(
                this,
                CalteMexFeature.StratigraphicColumnBuilder,
                () =>
                {
                    OpenStratigraphicColumn(false, target);
                },
                () =>
                {
                    OpenStratigraphicColumn(true, target);
                },
                EntitlementOperation.View);
        }

        private void OpenStratigraphicColumnBuilder(
            object? sender,
            EventArgs? e)
        
            => FeatureUiManager.Execute(
                this,
                CalteMexFeature.StratigraphicColumnBuilder,
                OpenReadWrite,
                OpenReadOnly,
                EntitlementOperation.View);

        private void OpenReadWrite()
        
            => OpenStratigraphicColumn(false);

        private void OpenReadOnly()
        
            => OpenStratigraphicColumn(true);
#endregion STRATIGRAPHIC_COLUMN_BUILDER



        /// <summary>
        /// Builds the Panels submenu. Each row toggles its panel immediately and persists
        /// the panel visibility.
        /// </summary>
        private ToolStripMenuItem BuildPanelsMenu()
        {
            // Lists enabled panels in wrap order, with each check state taken from the panel's
            // current visibility.
            var menu = new ToolStripMenuItem("Panels");

            foreach (var child in GetPanelMenuChildren())
            {
                // The label is the tag text before the first ';', falling back to the control name
                // and then to the type name.
                string label = (child.Tag as string)?.Split(';')[0] ?? child.Name ?? child.GetType().Name;

                var item = new ToolStripMenuItem(label)
                {
                    Checked = child.Visible,
                    CheckOnClick = true,
                    Tag = child
                };

                // Toggling updates the panel, lays out the wrap again, and persists the visibility
                // of all enabled panels at once.
                item.CheckedChanged += (_, _) =>
                {
                    ((Control)item.Tag!).Visible = item.Checked;
                    _wrap.PerformLayout();
                    SavePanelVisibilityMap(GetPanelVisibilityMap());
                };

                menu.DropDownItems.Add(item);
            }

            return menu;
        }

        private List<UserControl> GetPanelMenuChildren()
        {
            // Enabled sections in wrap child order, hidden ones included. This list drives the
            // menu, the drop targets and the saved order.
            return _wrap.Controls
                .OfType<UserControl>()
                .Where(IsEnabledPanelControl)
                .ToList();
        }

        private bool IsEnabledPanelControl(UserControl panel)
        {
            return !string.IsNullOrWhiteSpace(panel.Name) &&
                _enabledSectionKeys.Contains(panel.Name);
        }

        private Dictionary<string, bool> GetPanelVisibilityMap()
        {
            // Disabled and unnamed controls are left out of the map, so they never get a stored
            // visibility.
            var map = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

            foreach (Control child in _wrap.Controls)
            {
                if (child is not UserControl panel ||
                    string.IsNullOrWhiteSpace(panel.Name) ||
                    !_enabledSectionKeys.Contains(panel.Name))
                {
                    continue;
                }

                map[panel.Name] = child.Visible;
            }

            return map;
        }
        private void SavePanelOrderFromWrapLayout()
        {
            // Saves only enabled panel names. When a disabled section comes back, it is placed
            // after the saved keys.
            var keys = GetPanelMenuChildren()
                .Where(c => !string.IsNullOrWhiteSpace(c.Name))
                .Select(c => c.Name)
                .ToList();

            SavePanelOrder(keys);
        }

        /// <summary>
        /// Recreated after a drop so the submenu rows follow the new panel order.
        /// </summary>
        private void RebuildContextMenuPanels()
        {
            if (!_contextMenuInitialized || _ctx is null)
                return;

            for (int i = _ctx.Items.Count - 1; i >= 0; i--)
            {
                if (_ctx.Items[i] is ToolStripMenuItem item &&
                    item.Text == "Panels")
                {
                    _ctx.Items.RemoveAt(i);
                }
            }

            _ctx.Items.Add(BuildPanelsMenu());
        }
        
        private void Wrap_DragEnter(
            object? sender,
            DragEventArgs e)
        {
            // Accepts the drag only when the data is the panel this form started dragging.
            // Anything else gets None.
            if (_panelDragInProgress &&
                e.Data?.GetData(typeof(UserControl)) is UserControl panel &&
                panel == _draggedControl)
            {
                e.Effect = DragDropEffects.Move;
            }
            else
            {
                e.Effect = DragDropEffects.None;
            }
        }

        private void Wrap_DragOver(
            object? sender,
            DragEventArgs e)
        {
            // Tracks the insertion target on every move. The drop uses the last values stored here
            // rather than recomputing them.
            if (!_panelDragInProgress ||
                _draggedControl is null)
            {
                e.Effect = DragDropEffects.None;
                return;
            }

            e.Effect = DragDropEffects.Move;

            // The drag event gives screen coordinates, and panel bounds are relative to the wrap.
            Point p = _wrap.PointToClient(new Point(e.X, e.Y));

            var target = FindInsertTargetAndRelation(
                p,
                _draggedControl);

            _dropTargetControl = target.Control;
            _insertBeforeTarget = target.InsertBefore;
        }

        private void Wrap_DragDrop(
            object? sender,
            DragEventArgs e)
        {
            var panel = _draggedControl;

            if (!_panelDragInProgress || panel is null)
                return;

            // Hidden panels are in this list but disabled ones are not, so only enabled panels can
            // be reordered.
            if (!GetPanelMenuChildren().Contains(panel))
                return;

            // The order is saved and the menu rebuilt only when a move actually happened.
            if (RearrangePanels(panel, _dropTargetControl, _insertBeforeTarget))
            {
                SavePanelOrderFromWrapLayout();
                RebuildContextMenuPanels();
            }
        }

        /// <summary>
        /// Preserve grid size; change only WinForms stacking order.
        /// </summary>
        private bool RearrangePanels(
            UserControl dragged,
            UserControl? target,
            bool insertBefore)
        {
            // Works over all wrap children, not only enabled panels, so the indexes match what
            // SetChildIndex uses.
            var ordered = _wrap.Controls.Cast<Control>().ToList();

            int from = ordered.IndexOf(dragged);
            if (from < 0)
                return false;

            // Removing first makes the indexes describe the final list. For example, dragging A
            // after C in A,B,C,D leaves B,C,D with C at 1, so toIndex is 2 and the result is
            // B,C,A,D.
            ordered.RemoveAt(from);

            int toIndex;

            // A null target, or a target no longer in the list, appends the panel at the end.
            if (target is null)
            {
                toIndex = ordered.Count;
            }
            else
            {
                int targetIndex = ordered.IndexOf(target);

                if (targetIndex < 0)
                    toIndex = ordered.Count;
                else
                    toIndex = targetIndex + (insertBefore ? 0 : 1);
            }

            toIndex = Math.Clamp(toIndex, 0, ordered.Count);

            // An unchanged index means no visible move. For example, dropping B before C in A,B,C
            // leaves A,C with C at 1, giving toIndex 1, which equals from.
            if (toIndex == from)
                return false;

            // Layout is suspended so the index change and the relayout happen as a single step.
            _wrap.SuspendLayout();

            try
            {
                _wrap.Controls.SetChildIndex(dragged, toIndex);
            }
            finally
            {
                _wrap.ResumeLayout(performLayout: true);
            }

            return true;
        }

        /// <summary>
        /// Candidates are the enabled, visible panels other than the dragged one. With no
        /// candidates the result is (null, false), which RearrangePanels treats as an append.
        /// </summary>
        private (UserControl? Control, bool InsertBefore)
            FindInsertTargetAndRelation(
                Point dropPointInWrap,
                UserControl dragged)
        {
            List<UserControl> panels =
                GetPanelMenuChildren()
                    .Where(c => c != dragged && c.Visible)
                    .ToList();

            // First priority: direct hit.
            foreach (var candidate in panels)
            {
                Rectangle bounds = candidate.Bounds;

                if (bounds.Contains(dropPointInWrap))
                {
                    // The upper half of a panel means insert before it. For example, with Top 0
                    // and Height 220, Y values below 110 insert before and 110 or more insert
                    // after.
                    bool before =
                        dropPointInWrap.Y <
                        bounds.Top + bounds.Height / 2;

                    return (candidate, before);
                }
            }

            // If the pointer is in a gap, choose the nearest panel center.
            UserControl? best = null;
            double bestDistance = double.MaxValue;
            bool bestBefore = false;

            foreach (var candidate in panels)
            {
                Rectangle bounds = candidate.Bounds;

                Point center = new Point(
                    bounds.Left + bounds.Width / 2,
                    bounds.Top + bounds.Height / 2);

                double dx = dropPointInWrap.X - center.X;
                double dy = dropPointInWrap.Y - center.Y;
                // Squared distance ranks the panels the same way the true distance would, without
                // needing a square root.
                double distanceSquared = dx * dx + dy * dy;

                if (distanceSquared < bestDistance)
                {
                    bestDistance = distanceSquared;
                    best = candidate;
                    bestBefore =
                        dropPointInWrap.Y <
                        bounds.Top + bounds.Height / 2;
                }
            }

            return (best, bestBefore);
        }
        
        private List<string> GetOrderedPanelKeys()
        {
            // Null-safe read of the saved order with blanks removed and case-insensitive
            // duplicates collapsed to their first occurrence. For example, ["Gps", "", "gps",
            // "Provenance"] gives ["Gps", "Provenance"].
            return (_settings?.hiddenSettings?.SitePanelOrder ?? new List<string>())
                .Where(k => !string.IsNullOrWhiteSpace(k))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private void SavePanelOrder(List<string> keys)
        {
            var hs = _settings?.hiddenSettings;
            if (hs is null)
                return;

            // Normalises the keys the same way GetOrderedPanelKeys does. Settings are written only
            // when the order differs ignoring case, so a drop that changes nothing causes no
            // write.
            var normalized = keys
                .Where(k => !string.IsNullOrWhiteSpace(k))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if ((hs.SitePanelOrder ?? new List<string>())
                .SequenceEqual(normalized, StringComparer.OrdinalIgnoreCase))
            {
                return;
            }

            hs.SitePanelOrder = normalized;
            AppSettingsStore.Save(_settings!, AppSettingsSaveOptions.PersistOnly);
        }

        /// <summary>
        /// Reorders the enabled panels to match the saved panel order.
        /// </summary>
        private void ApplyPanelOrderFromSettings()
        {
            var saved = GetOrderedPanelKeys();
            if (saved.Count == 0)
                return;

            var current = GetPanelMenuChildren();
            if (current.Count == 0)
                return;

            var ordered = new List<UserControl>();

            // Saved keys come first. The remaining enabled panels follow in their current relative
            // order.
            foreach (var key in saved)
            {
                var match = current.FirstOrDefault(c =>
                    string.Equals(c.Name, key, StringComparison.OrdinalIgnoreCase));

                if (match is not null && !ordered.Contains(match))
                    ordered.Add(match);
            }

            foreach (var child in current)
            {
                if (!ordered.Contains(child))
                    ordered.Add(child);
            }

            ApplyPanelOrder(ordered);
        }

        private void ApplyPanelOrder(List<UserControl> ordered)
        {
            if (ordered is null || ordered.Count == 0)
                return;

            var currentOrder = GetPanelMenuChildren();
            // Compared by reference, so an unchanged order skips the relayout.
            if (currentOrder.SequenceEqual(ordered))
                return;

            _wrap.SuspendLayout();

            try
            {
                // The indexes count over all wrap children, so the enabled panels take slots 0 to
                // n-1 and any disabled controls shift after them.
                for (int i = 0; i < ordered.Count; i++)
                {
                    var child = ordered[i];

                    if (_wrap.Controls.GetChildIndex(child) != i)
                        _wrap.Controls.SetChildIndex(child, i);
                }
            }
            finally
            {
                _wrap.ResumeLayout(performLayout: true);
            }
        }

        #region SAVING
        private void Child_SaveRequested(object? sender, RecordChangedEventArgs e)
        {
            // Ignored in read-only mode, so the record is not replaced and nothing is scheduled.
            if (_isCollectionReadOnly)
                return;

            // The record carried by the event becomes both _data and _record, so the next save
            // writes the instance the editor sent.
            var record = e.Get<MuseumSpecimenRecord>();
            _data = record;
            _record = record;
            _hasUnsavedChanges = true;

            // A running timer is not restarted here, so repeated save requests do not keep pushing
            // the save back the way DataChanged does.
            if (!_debounce.Enabled)
                MarkUnsavedChangesAndDebounce();
        }

        private void OnFormClosing(object? sender, FormClosingEventArgs e)
        {
            // Stopping the timer first keeps a tick from firing while a close prompt is open.
            _debounce.Stop();

            if (_discardPendingChangesOnClose)
            {
                _hasUnsavedChanges = false;
                return;
            }

            // With pending edits the user must confirm the discard, with No as the default.
            // Declining cancels the close.
            if (_isCollectionReadOnly)
            {
                if (_hasUnsavedChanges)
                {
                    if (MessageBox.Show(this,
                            "This collection is read-only or unavailable, so the pending changes cannot be saved. Discard them and close the window?",
                            "Unsaved changes",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Warning,
                            MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    {
                        e.Cancel = true;
                        return;
                    }

                    _hasUnsavedChanges = false;
                }

                return;
            }

            // On a writable collection a failed save keeps the window open. TrySaveRecord has
            // already shown the reason.
            if (!TrySaveRecord(true))
                e.Cancel = true;
        }

        public bool TrySavePendingChangesForCollectionSwitch()
        {
            _debounce.Stop();
            // Returns true when nothing was pending or the save worked. False leaves the edits and
            // the dirty flag in place.
            return TrySaveRecord(true);
        }

        public void DiscardPendingChangesForCollectionSwitch()
        {
            _debounce.Stop();
            // The next close skips saving. A later edit, a successful save or a reload clears
            // this request.
            _discardPendingChangesOnClose = true;
            // Clearing the flag as well as stopping the timer makes HasUnsavedChanges report false
            // straight away.
            _hasUnsavedChanges = false;
        }

        private void SaveRecordSynchronously()
        {
            // Silent save that turns failure into an exception for callers that must not continue.
            if (!TrySaveRecord(false))
                throw new InvalidOperationException("The current site record could not be saved.");
        }

        private bool TrySaveRecord(bool showErrors)
        {
            if (_isCollectionReadOnly)
            {
                _debounce.Stop();

                // A read-only collection succeeds only when nothing is pending. Pending edits
                // there always count as a failure.
                if (!_hasUnsavedChanges)
                    return true;

                if (showErrors)
                {
                    MessageBox.Show(this,
                        "This site belongs to a read-only or unavailable collection. Reconnect the collection or discard the changes before continuing.",
                        "Read-only collection",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }

                return false;
            }

            // A clean record is not rewritten, so no metadata is stamped.
            if (!_hasUnsavedChanges)
                return true;

            try
            {
                // Throwing sends a missing path through the same catch and error dialog as an I/O
                // failure.
                if (string.IsNullOrWhiteSpace(_jsonPath))
                    throw new InvalidOperationException("No JSON file path is associated with this site record.");

                // Stamps the metadata before each write. CataloguedBy is filled from the OS user
                // name only when absent, and LastModifiedBy is overwritten with the current user
                // and a null id. The date uses the current culture's default format.
                var metadata = _data.AdministrationAndValue.CatalogueMetadata;

                if (metadata.CataloguedBy == null)
                    metadata.CataloguedBy = new DropdownValue2 { Id = null, Label = Environment.UserName };

                if (metadata.LastModifiedBy == null)
                    metadata.LastModifiedBy = new DropdownValue2();

                metadata.LastModifiedBy.Id = null;
                metadata.LastModifiedBy.Label = Environment.UserName;
                metadata.LastModifiedDate = DateTime.Now.ToString();

                JsonStore.Save(_jsonPath, _data);
                // The flags are cleared only after JsonStore.Save returns, so a throwing save
                // leaves the record dirty.
                _hasUnsavedChanges = false;
                _discardPendingChangesOnClose = false;
                return true;
            }
            catch (Exception ex)
            {
                if (showErrors)
                {
                    MessageBox.Show(this,
                        "The site record could not be saved." +
                        Environment.NewLine + Environment.NewLine +
                        "File:" + Environment.NewLine + _jsonPath +
                        Environment.NewLine + Environment.NewLine +
                        "Reason:" + Environment.NewLine + ex.Message +
                        Environment.NewLine + Environment.NewLine +
                        "The window will remain open so you can correct the problem.",
                        "Save site record",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }

                return false;
            }
        }

        private void Debounce_Tick(object? sender, EventArgs e)
        {
            // Stopping before saving makes each tick a single attempt, so a failed save shows its
            // message once instead of again every two seconds.
            _debounce.Stop();
            TrySaveRecord(true);
        }
        #endregion SAVING

        /// <summary>
        /// Preview before printing…
        /// </summary>
        private void PreviewItem_Click(object? sender, EventArgs e)
        {
            // Only the wrap panel is captured, so the read-only banner is not included.
            CaptureForPrint(_wrap, true);
        }

        /// <summary>
        /// Prints the visible site editor.
        /// </summary>
        private void PrintItem_Click(object? sender, EventArgs e)
        {
            CaptureForPrint(_wrap, false);
        }
        private void ExportDocxItem_Click(object? sender, EventArgs e)
        {
            using var sfd = new SaveFileDialog();
            sfd.Filter = "Word (*.docx)|*.docx";
            sfd.FileName = "identification_paleoecologie.docx";

            // The dialog starts in the collection documents folder only when that folder exists.
            var docsFolder = CollectionDataPathProvider.DocumentsFolder;

            if (!string.IsNullOrWhiteSpace(docsFolder) &&
                Directory.Exists(docsFolder))
            {
                sfd.InitialDirectory = docsFolder;
            }

            if (sfd.ShowDialog(this) != DialogResult.OK)
                return;

            // Only the file path is given to the exporter, and pending edits are not written
            // first.
            DocxExporter.ExportIdentificationEtPaleoecologie(_jsonPath, sfd.FileName);
        }

        /// <summary>
        /// Snapshots the control at its current size into _printBitmap, then builds a fresh
        /// PrintDocument whose page handler draws that bitmap. The previous bitmap and document are
        /// disposed first, and a zero-size control is skipped.
        /// </summary>
        private void CaptureForPrint(
             Control c,
             bool showPreview)
        {

            if (c == null) return;
            if (c.Width <= 0 || c.Height <= 0) return;

            _printBitmap?.Dispose();
            _printBitmap = new Bitmap(c.Width, c.Height);
            c.DrawToBitmap(_printBitmap, new Rectangle(0, 0, c.Width, c.Height));

            _printDocument?.Dispose();
            _printDocument = new PrintDocument();
            _printDocument.PrintPage += OnPrintPage;

            // Preview and print share the same document and bitmap. Only the dialog shown differs.
            if (showPreview)
            {
                using var preview = new PrintPreviewDialog
                {
                    Document = _printDocument,
                    Width = 1000,
                    Height = 800
                };
                preview.ShowDialog(this);
            }
            else
            {
                using var dlg = new PrintDialog
                {
                    Document = _printDocument
                };

                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    _printDocument.Print();
                }
            }
        }

        private void OnPrintPage(object? sender, PrintPageEventArgs e)
        {
            if (_printBitmap == null) return;

            Rectangle bounds = e.MarginBounds;

            // Scales uniformly with the smaller ratio so the whole snapshot fits inside the
            // margins, anchored at the top left. For example, a 500×1000 bitmap in a 650×900 box
            // gives min(1.3, 0.9) = 0.9 and is drawn at 450×900.
            float scale = Math.Min(
                (float)bounds.Width / _printBitmap.Width,
                (float)bounds.Height / _printBitmap.Height);

            int w = (int)(_printBitmap.Width * scale);
            int h = (int)(_printBitmap.Height * scale);

            e.Graphics.DrawImage(
                _printBitmap,
                bounds.Left,
                bounds.Top,
                w,
                h);

            // The snapshot always fits on one page, so no further pages are requested.
            e.HasMorePages = false;
        }

       

        #region STATICMETHODS
        /// <summary>
        /// Hosts any UserControl in a modal tool window. The control is docked to fill and added to
        /// the dialog, so it is reparented and disposed together with the dialog when the using
        /// block ends.
        /// </summary>
        public static DialogResult Show(UserControl control, string title, IWin32Window owner)
        {
            using var dlg = new Form
            {
                Text = title,
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.SizableToolWindow,
                Width = 600,
                Height = 400
            };

            // Propagate contextual help continuity from the opener.
            var ownerForm = control.FindForm() ?? owner as Form;
            if (ownerForm is not null)
            {
                // Copies the help context id taken from the control's current form, or from the
                // owner, onto the dialog unless the id is 1000.
                int ctx = CalteMex.Help.WinForms.HtmlHelpService.GetContextId(ownerForm, control);
                if (ctx != 1000)
                    CalteMex.Help.WinForms.HtmlHelpService.SetContext(dlg, ctx);
            }

            control.Dock = DockStyle.Fill;
            dlg.Controls.Add(control);

            return dlg.ShowDialog(owner);
        }

        protected override void Dispose(bool disposing)
        {
            // Releases the objects the form created outside its Controls collection. The wrap and
            // the banner are children and are disposed by base.Dispose.
            if (disposing)
            {
                _printBitmap?.Dispose();
                _printDocument?.Dispose();
                _ctx?.Dispose();
                _debounce?.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion STATICMETHODS

    }

}
