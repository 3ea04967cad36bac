/*
 * Main MDI window that loads the saved settings and the collection registry, resolves the active
 * collection's repository folders, and loads the record list from the folder that matches the
 * current kind. The constructor builds the menu, status strip, index panel and splitter in a fixed
 * order, then wires timers and events and refreshes the views. A registry load failure does not
 * stop startup: it leaves an empty catalog and shows the message in the status bar. Demo guidance
 * state (start time, collection id, shown-this-session flag and a 10-second timer) is shared by
 * StartDemoGuidanceTimer, OnLicenseStatusChanged and OnMdiChildActivated.
 */
using CalteMex.UI;
using CalteMex.Updates;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CalteMex
{
    public partial class MainForm : Form
    {
        internal const string CurrentLicenseVersion = "3.1 2026-09";

        #region Fields

        private bool _isOpeningIndexItem = false;
        private string _openingIndexItemPath;
        private string _pendingIndexOpenPath;
        private CollectionKind _pendingIndexOpenKind;
        private System.Threading.CancellationTokenSource _neighborSpecimenWarmupCts;
        private bool _indexNavigationKeyDown;
        private bool _indexSelectionInitiatedByUser;
        private bool _suppressIndexSelectionOpen;
        
        // === Onglets catalogue / index ===
        private CollectionKind _currentKind = CollectionKind.Specimens;
        private SortMode _currentSortMode;

        // Dossiers racine
        private string _specimensRepositoryRoot;
        private string _sitesRepositoryRoot;
        /// <summary>
        /// Set by ApplyActiveCollectionRoots to the specimens root when _currentKind is Specimens,
        /// otherwise to the sites root. The constructor loads entries from it only when it is
        /// non-blank and the directory exists.
        /// </summary>
        private string _currentRepositoryRoot;
        private string _dropdownRepositoryRoot;
        private string _geologyRepositoryRoot;
        /// <summary>
        /// Null means no subset is applied. IsSubsetView is true for any non-null set, including an
        /// empty one.
        /// </summary>
        private System.Collections.Generic.HashSet<string> _currentViewPaths = null;

        // === Forms non-MDI ===
        private MosaicGalleryForm _mosaic = null;
        /// <summary>
        /// These window references start as null and are not created by the constructor.
        /// </summary>
        private CalteMex.Analytics.CollectionAnalyticsDashboardForm _analyticsDashboard = null;
        private global::DataQualityForms.WorkDashboardForm _profileWorkDashboard = null;
        private CalteMex.Explorer.CollectionExplorerForm _collectionExplorer = null;
        private CalteMex.Explorer.CollectionMatrixForm _collectionMatrix = null;
        private CalteMex.SpecimenStructures.SpecimenStructureManagerForm _specimenStructureManager = null;
        private CalteMex.GraphicalCollection.GraphicalCollectionForm _graphicalCollection = null;
        private CalteMex.FieldSessions.FieldCollectingSessionManagerForm _fieldCollectingSessionManager = null;

        // === Utilitaires ===
        private bool IsSubsetView => _currentViewPaths != null;

        /// <summary>
        /// Assigned only in the constructor. The store produces the catalog, and the context is
        /// given the catalog's active collection, if there is one.
        /// </summary>
        private readonly Collections.CollectionStore _collectionStore;
        private readonly Collections.CollectionCatalog _collectionCatalog;
        private readonly Collections.CollectionContext _collectionContext;
        private readonly Collections.CollectionAccessEvaluator _collectionAccessEvaluator = new Collections.CollectionAccessEvaluator();
        /// <summary>
        /// Starts as NoCollection and is replaced on each ApplyActiveCollectionRoots call. Its
        /// IsAvailable and Paths decide whether the collection folders are applied or cleared.
        /// </summary>
        private Collections.CollectionAccessResult _activeCollectionAccess = Collections.CollectionAccessResult.NoCollection;
        private bool _startupCollectionStateHandled;
        /// <summary>
        /// Message of the exception thrown while loading the catalog. When it is non-blank, the
        /// constructor shows it in the status bar after building the UI.
        /// </summary>
        private string _collectionRegistryLoadError;
        /// <summary>
        /// UTC moment when demo guidance timing began for the active collection. It is null
        /// whenever the collection is not a demo or the create prompt is disabled.
        /// </summary>
        private DateTime? _demoGuidanceActiveSinceUtc;
        /// <summary>
        /// Collection the start time belongs to. A different active id restarts the clock, so
        /// switching from one demo collection to another starts the wait from zero.
        /// </summary>
        private Guid? _demoGuidanceCollectionId;
        /// <summary>
        /// Set just before the prompt is shown, which blocks further prompts. Only
        /// OnMdiChildActivated clears it again.
        /// </summary>
        private bool _demoGuidancePromptShownThisSession;

        // === File menu ===
        private int _docCount = 0;

        // marges / padding (tu peux les régler comme tu veux)
        private int _padding = 0;
        private int _margin = 0;

        // Menu
        private readonly MenuStrip _menu;
        private ToolStripMenuItem _miCollectionManager;
        private ToolStripMenuItem _miNewCollectionWizard;
        private ToolStripMenuItem _miModifyCollection;
        private ToolStripMenuItem _miCollectionStructureManager;
        private ToolStripMenuItem _miBackupCollection;
        private ToolStripMenuItem _miRestoreCollection;
        private ToolStripMenuItem _miBackupRestoreManager;
        private ToolStripMenuItem _miStorageMigration;
        private ToolStripMenuItem _miSelectCollection;
        private ToolStripMenuItem _miTaxonomyManager;
        private ToolStripMenuItem _miTaxonKeyBuilder;
        private global::App.Dialogs.TaxonKeyBuilderForm _taxonKeyBuilderForm;
        private ToolStripMenuItem _miExhibitionManager;
        private ToolStripMenuItem _miFieldSessionManager;
        private ToolStripMenuItem _miCollectionLocationManager;
        private ToolStripMenuItem _miCollectionReorganization;
        private ToolStripMenuItem _miLocationScanMove;
        private ToolStripMenuItem _miPhoneScanner;
        private ToolStripMenuItem _miLocationAnalytics;
        private ToolStripMenuItem _miLocationAuditHistory;
        private ToolStripMenuItem _miDropdownManager;
        private ToolStripMenuItem _miGeologyManager;
        private ToolStripMenuItem _miSortRoot;
        private ToolStripMenuItem _miSectionsRoot;
        private ToolStripMenuItem _miPreferences;
        private ToolStripMenuItem _miSearchRepository;
        private ToolStripMenuItem _miResetIndex;
        private ToolStripMenuItem _miSearchEngine;
        private ToolStripMenuItem _miOptions;
        private ToolStripMenuItem _miThemeSelector;
        private ToolStripMenuItem _miThemeDesigner;
        private ToolStripMenuItem _miUserAdministration;
        private ToolStripMenuItem _miModeSpecimens;
        private ToolStripMenuItem _miModeSites;
        private ToolStripMenuItem _miNewRecordMenu, _miAddFromExistingMenu, _miOpenJsonMenu, _miRevealMenu, _miCopyPathMenu;
        private ToolStripMenuItem _miAddFromExistingCtx, _miOpenJsonCtx, _miRevealCtx, _miCopyPathCtx;
        private AllFossilsMapForm _allFossilsMap;
        private global::PhoneScanner.PhoneScannerForm _phoneScannerForm;


        // Barre de statut
        private readonly StatusStrip _status;
        private readonly ToolStripStatusLabel _statusLabel;

        /// <summary>
        /// Hidden link label in the status strip. Clicking it raises OnUpdateNotificationClick.
        /// </summary>
        private ToolStripStatusLabel _signedUpdateNotification;
        private SignedUpdateManifest _verifiedAvailableUpdate;

        private readonly Collections.Setup.CollectionProfileSetupService _collectionProfileSetupService = new();
        private readonly System.Threading.CancellationTokenSource _automaticUpdateCheckCancellation = new();

        //================Index Panel==============
        private readonly Panel _indexPanel;
        private readonly Label _indexTitle;
        private readonly TextBox _indexFilter;
        /// <summary>
        /// Details view with Inventory, Taxon and File columns and multi-select. Its mouse, key,
        /// focus and selection events are wired in the constructor.
        /// </summary>
        private readonly ListView _indexList;
        private readonly ImageList _indexStructureImages;
        private readonly Button _btnClearFilter;
        private readonly ContextMenuStrip _indexContextMenu;



        // Splitter (on le rends épais + filet central "pro")
        private readonly Panel _splitter;

        // Conteneur MDI
        private MdiClient _mdiClient;

        // Largeurs (comme Sites but)
        private int _indexWidth = 420;
        /// <summary>
        /// The constructor clamps the saved splitter position to at least this value. For example,
        /// a saved 120 becomes 260 and a saved 500 stays 500.
        /// </summary>
        private const int IndexMinWidth = 260;
        private const int MdiMinWidth = 300;
        /// <summary>
        /// Width in pixels of the draggable panel between the index and the MDI area.
        /// </summary>
        private const int SplitterWidth = 6;


        // Helpers UI (WinForms pur)
        private readonly System.Windows.Forms.Timer _indexRefreshTimer = new System.Windows.Forms.Timer();

        /// <summary>
        /// Ticks OnIndexSelectionStateTick. The handler is wired in the constructor.
        /// </summary>
        private readonly System.Windows.Forms.Timer _indexSelectionStateTimer = new System.Windows.Forms.Timer { Interval = 60 };

        /// <summary>
        /// Ticks OnKeyboardOpenTimerTick. The handler is wired in the constructor.
        /// </summary>
        private readonly System.Windows.Forms.Timer _indexKeyboardOpenTimer = new System.Windows.Forms.Timer { Interval = 100 };

        /// <summary>
        /// Both maps compare paths ignoring case, so "A.json" and "a.json" share one entry.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, System.DateTime> _lastItemRefreshUtc = new System.Collections.Generic.Dictionary<string, System.DateTime>(System.StringComparer.OrdinalIgnoreCase);
        private readonly System.Collections.Generic.Dictionary<string, string> _pendingItemRefreshPaths = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

        private readonly System.Collections.Generic.Dictionary<string, Search.FossilSearchMeta> _searchMetaByPath = new System.Collections.Generic.Dictionary<string, Search.FossilSearchMeta>(System.StringComparer.OrdinalIgnoreCase);

        private readonly Search.FossilSearchIndex _searchIndex = new Search.FossilSearchIndex();

        /// <summary>
        /// Keyed by structure Guid, not by path.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<System.Guid> _indexStructureParentIds =
            new System.Collections.Generic.HashSet<System.Guid>();

        private readonly System.Collections.Generic.Dictionary<System.Guid, int> _indexStructureChildCounts =
            new System.Collections.Generic.Dictionary<System.Guid, int>();

        /// <summary>
        /// These path-keyed maps also ignore case, so one file reached with different casing maps
        /// to one form or entry.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, ChildDocumentForm> _openDocsByPath = new System.Collections.Generic.Dictionary<string, ChildDocumentForm>(System.StringComparer.OrdinalIgnoreCase);
        private readonly System.Collections.Generic.Dictionary<string, System.Windows.Forms.Form> _openByPath = new System.Collections.Generic.Dictionary<string, System.Windows.Forms.Form>(System.StringComparer.OrdinalIgnoreCase);
        private readonly System.Collections.Generic.Dictionary<string, IndexInfo> _indexInfoByPath = new System.Collections.Generic.Dictionary<string, IndexInfo>(System.StringComparer.OrdinalIgnoreCase);
        private readonly System.Drawing.Printing.PrintDocument _printDocument = new System.Drawing.Printing.PrintDocument();
        private System.Drawing.Bitmap _printBitmap;
        /// <summary>
        /// 300 ms timer whose Tick runs OnSettingsSaveTick.
        /// </summary>
        private readonly System.Windows.Forms.Timer _settingsSaveTimer = new System.Windows.Forms.Timer { Interval = 300 };
        /// <summary>
        /// 10-second timer whose Tick is wired to OnDeferredRefresh in the constructor.
        /// </summary>
        private readonly System.Windows.Forms.Timer _demoGuidanceTimer = new System.Windows.Forms.Timer { Interval = 10000 };
        /// <summary>
        /// Never null after construction: it is either the loaded entries or an empty list.
        /// </summary>
        private System.Collections.Generic.List<RecordEntry> _all = new System.Collections.Generic.List<RecordEntry>();
        private bool _deferStartupIndexSummary = true;
        private readonly object _anatomyMorphologyIndexSync = new();
        private Dictionary<string, AnatomyImageEntry> _anatomyMorphologyIndex = new(StringComparer.OrdinalIgnoreCase);
        private readonly System.Collections.Generic.HashSet<WinFormsMdiPrototype.ScientificClassificationViewForm> _comparisonForms =
            new System.Collections.Generic.HashSet<WinFormsMdiPrototype.ScientificClassificationViewForm>();
        private bool _comparisonLayoutActive = false;

        private WinFormsMdiPrototype.ScientificClassificationViewForm _classificationView;

        private ToolStripMenuItem _miRecordBackupMenu;
        private ToolStripMenuItem _miRecordRestoreMenu;
        private ToolStripMenuItem _miRecordBackupCtx;
        private ToolStripMenuItem _miRecordRestoreCtx;
        private ToolStripMenuItem _miStorageLocations;
        private ToolStripMenuItem _miAdministrationRoot;
        private ToolStripMenuItem _miPrintRoot;
        private ToolStripMenuItem _miDeleteRecordMenu, _miDeleteRecordCtx;
        private ToolStripMenuItem _miExportWordMenu, _miExportWordCtx;
        private ToolStripMenuItem _miDarwinCoreReadinessMenu, _miDarwinCoreReadinessCtx;
        private ToolStripMenuItem _miDarwinCoreExportMenu, _miDarwinCoreExportCtx;
        private ToolStripMenuItem _miDarwinCoreArchiveMenu, _miDarwinCoreArchiveCtx;
        private ToolStripMenuItem _miInstitutionalDarwinCorePublishingMenu, _miInstitutionalDarwinCorePublishingCtx;
        private ToolStripMenuItem _miCompareSelectedMenu, _miCompareSelectedCtx, _miBuildCompositeCtx;
        private ToolStripMenuItem _miShowClassifCtx;
        private ToolStripMenuItem _miAnatomyMorphologyMenu, _miAnatomyMorphologyCtx;
        private ToolStripMenuItem _miClassificationViewMenu;
        private string _currentAnatomyMorphologyImagePath;
        private string _currentAnatomyMorphologyTaxonLabel;
        private string _anatomyMorphologyIndexRoot;
        private bool _anatomyMorphologyIndexReady;
        /// <summary>
        /// DateTime.MinValue is earlier than any real build time, so it compares as older than
        /// every real timestamp.
        /// </summary>
        private DateTime _anatomyMorphologyIndexBuiltUtc = DateTime.MinValue;
        private System.Threading.Tasks.Task _anatomyMorphologyIndexBuildTask;
        private string _anatomyMorphologyIndexBuildRoot;
        private ToolStripMenuItem _miAppProperties;
        private ToolStripControlHost _comparisonScrollHost;
        private CheckBox _comparisonScrollCheckBox;
        private bool _applyingComparisonScroll = false;

        private bool _mosaicStartedByIdle = false;
        private ToolStripMenuItem _miSendToMobileMenu;
        private ToolStripMenuItem _miSendToMobileCtx;
        private ToolStripMenuItem _miPrintLabelMenu, _miPrintLabelCtx;
        private ToolStripMenuItem _miOpenRecordCtx;
        private ToolStripMenuItem _miBuildCompositeMenu;
        private ToolStripMenuItem _miReferenceCtxRoot;
        private ToolStripMenuItem _miExportPrintCtxRoot;
        private ToolStripMenuItem _miRecordHistoryCtxRoot;
        private readonly AppSettings _settings;
        private bool _pendingSettingsSave = false;
        private const int _WindowWidth = 700;
        private const int _WindowHeight = 400;

        private const int _ScreenSaverStartAfterMinutesInactivity = 2; // minutes

        /// <summary>
        /// Default of 2 × 60 × 1000 = 120000 ms. The constructor replaces it with the ScreenSaver
        /// setting, so a setting of 5 gives 300000 ms.
        /// </summary>
        private int IdleMsToStartMosaic = _ScreenSaverStartAfterMinutesInactivity * 60 * 1000;

        private DeferredStartupIndexSummary _deferredStartupIndexSummary;
        /// <summary>
        /// 2-second timer started at the end of the constructor, with OnQueueRefresh as its Tick
        /// handler.
        /// </summary>
        private readonly System.Windows.Forms.Timer _idleTimer = new System.Windows.Forms.Timer { Interval = 2000 };

        /// <summary>
        /// Maps a command name, ignoring case, to every menu item bound to it, so one name can
        /// drive several items.
        /// </summary>
        private readonly Dictionary<string, List<ToolStripMenuItem>> _menuCommandBindings =
            new Dictionary<string, List<ToolStripMenuItem>>(StringComparer.OrdinalIgnoreCase);
        #endregion

        /// <summary>
        /// Win32 call that fills the struct with the tick count of the last keyboard or mouse input
        /// to the session.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetLastInputInfo")]
        private static extern bool GetLastInputInfo(ref LastInputInfo info);

        /// <summary>
        /// Chains to the main constructor with no progress callback.
        /// </summary>
        public MainForm() : this(null)
        {
        }

        /// <summary>
        /// Startup order matters. Settings come first because sizes, idle time and column widths
        /// read them. The collection is selected before ApplyActiveCollectionRoots, which reads the
        /// context and _currentKind. reportProgress is only passed on to LoadEntries.
        /// </summary>
        internal MainForm(Action<int, int> reportProgress)
        {
            Text = "CalteMex — .NET 8 (MDI) — 🏛\uFE0F MUSEUM RECORD — PALEONTOLOGICAL SPECIMEN (COLLECTION)";
            StartPosition = FormStartPosition.CenterScreen;
            // Making the form an MDI container adds the MdiClient control that is fetched from
            // Controls further down.
            IsMdiContainer = true;

            _settings = AppSettingsStore.Load();
            _collectionStore = new Collections.CollectionStore();
            try
            {
                // Load can throw. The catch keeps the form usable with an empty catalog instead of
                // failing construction.
                _collectionCatalog = _collectionStore.Load();
            }
            catch (Exception ex)
            {
                _collectionCatalog = new Collections.CollectionCatalog();
                // Only the message is kept. It is shown in the status bar once the controls exist.
                _collectionRegistryLoadError = ex.Message;
            }

            _collectionContext = new Collections.CollectionContext();
            // ActiveCollection may be null. The context is then left with no selection, and the
            // roots are cleared.
            Collections.CollectionDefinition activeCollection = _collectionCatalog.ActiveCollection;
            if (activeCollection != null)
            {
                _collectionContext.SelectCollection(activeCollection);
            }

            _indexWidth = Math.Max(IndexMinWidth, _settings.hiddenSettings.SplitterLastPosition);
            _currentKind = CollectionKind.Specimens;
            // Runs after _currentKind is set to Specimens, so _currentRepositoryRoot ends up as
            // the specimens root or null.
            ApplyActiveCollectionRoots();

            // Converts minutes to milliseconds. For example, 3 gives 180000.
            IdleMsToStartMosaic = _settings.ScreenSaver.IdleMinToStartMosaic * 60 * 1000;
            Width = _settings.hiddenSettings.WindowWidth;
            Height = _settings.hiddenSettings.WindowHeight;
            if (_settings.hiddenSettings.WindowMaximize)
            {
                WindowState = FormWindowState.Maximized;
            }

            _indexRefreshTimer.Interval = 1000;
            _indexRefreshTimer.Tick += OnIndexRefreshTimerTick;

            // Menu
            _menu = BuildMenuStrip();
            // Assigning MainMenuStrip makes this the form's main menu, which WinForms uses when
            // merging MDI child menus.
            MainMenuStrip = _menu;
            Controls.Add(_menu);
            _menu.Dock = DockStyle.Top;

            // Subscription to a static event on the license session.
            CalteMex.Licensing.CalteMexLicenseSession.StatusChanged += OnRefreshRequested;
            MdiChildActivate += OnMenuRefresh;

            // Falls back to an empty list when the root is blank or missing, so later code never
            // receives null.
            _all = !string.IsNullOrWhiteSpace(_currentRepositoryRoot) && System.IO.Directory.Exists(_currentRepositoryRoot)
                ? LoadEntries(_currentRepositoryRoot, reportProgress)
                : new List<RecordEntry>();

            // Barre de statut
            _statusLabel = new ToolStripStatusLabel("Ready");
            _status = new StatusStrip();
            _status.Items.Add(_statusLabel);
            // The spring label takes the free width and pushes the update notice to the right end
            // of the strip.
            _status.Items.Add(new ToolStripStatusLabel { Spring = true, Text = string.Empty });

            // Hidden until shown elsewhere. It is a clickable link styled to stand out from the
            // plain status text.
            _signedUpdateNotification = new ToolStripStatusLabel
            {
                Name = "CalteMexSignedUpdateNotice",
                Text = "Update available",
                AccessibleName = "Signed CalteMex update available",
                ToolTipText = "Click to review the verified CalteMex update.",
                IsLink = true,
                LinkColor = Color.FromArgb(77, 46, 0),
                ActiveLinkColor = Color.FromArgb(38, 25, 0),
                BackColor = Color.FromArgb(255, 223, 139),
                BorderSides = ToolStripStatusLabelBorderSides.All,
                BorderStyle = Border3DStyle.Flat,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Padding = new Padding(8, 2, 8, 2),
                Margin = new Padding(4, 1, 10, 1),
                Visible = false
            };
            _signedUpdateNotification.Click += OnUpdateNotificationClick;
            _status.Items.Add(_signedUpdateNotification);
            Controls.Add(_status);
            _status.Dock = DockStyle.Bottom;

            //================Index Panel==============
            _indexPanel = new Panel
            {
                Name = "CalteMexIndexPanel",
                AccessibleName = "Specimen and site list panel",
                Dock = DockStyle.Left,
                Width = Math.Max(IndexMinWidth, _indexWidth),
                Padding = new Padding(_padding),
                Margin = new Padding(_margin)
            };

            _indexTitle = new Label
            {
                Name = "CalteMexIndexTitle",
                AccessibleName = "Specimen and site list title bar",
                Tag = "CalteMex.Theme.TitleSurface",
                Dock = DockStyle.Top,
                Height = 32,
                Text = "Index — Specimens",
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(10, 0, 8, 0),
                Margin = new Padding(0, 0, 0, 6),
                Font = new Font("Segoe UI", 10f, FontStyle.Bold)
            };

            _indexFilter = new TextBox { Dock = DockStyle.Top, PlaceholderText = "Filtrer..." };
            _indexFilter.TextChanged += OnIndexFilterChanged;

            _btnClearFilter = new Button { Dock = DockStyle.Top, Height = 28, Text = "Clear filter" };
            _btnClearFilter.Click += OnClearFilterClicked;

            // Used as the list's SmallImageList, so row images come from it.
            _indexStructureImages = CreateStructureImageList();

            _indexList = new ListView
            {
                Name = "CalteMexIndexList",
                AccessibleName = "Specimen and site list",
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                HideSelection = false,
                ShowItemToolTips = true,
                SmallImageList = _indexStructureImages
            };
            // Each saved column width is raised to at least 20. For example, a saved 0 becomes 20,
            // and 150 stays 150.
            _indexList.Columns.Add("Inventory", Math.Max(20, _settings.hiddenSettings.IndexColInventoryWidth));
            _indexList.Columns.Add("Taxon", Math.Max(20, _settings.hiddenSettings.IndexColTaxonWidth));
            _indexList.Columns.Add("File", Math.Max(20, _settings.hiddenSettings.IndexColFileWidth));
            _indexList.MultiSelect = true;

            // Single click, double click, key presses, focus loss and selection changes each go to
            // their own handler. The two index timers are wired here as well.
            _indexList.MouseDown += OnIndexListMouseDown;
            _indexList.MouseUp += OnIndexListMouseUp;
            _indexList.DoubleClick += OnIndexListActivated;
            _indexList.PreviewKeyDown += OnIndexPreviewKeyDown;
            _indexList.KeyDown += OnIndexKeyDown;
            _indexList.KeyUp += OnIndexKeyUp;
            _indexList.LostFocus += OnIndexSelectionIdle;
            _indexKeyboardOpenTimer.Tick += OnKeyboardOpenTimerTick;
            _indexList.SelectedIndexChanged += OnIndexSelectionSettled;
            _indexSelectionStateTimer.Tick += OnIndexSelectionStateTick;

            // The context menu is built and attached once, for all rows.
            _indexContextMenu = BuildContextMenu();
            _indexList.ContextMenuStrip = _indexContextMenu;

            var hint = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 36,
                Text = "Single-click: open / activate\nFilter = instant search",
                ForeColor = SystemColors.GrayText
            };

            // Docked controls are laid out from the last added to the first. The title therefore
            // sits at the very top, with the filter and clear button under it, the hint at the
            // bottom, and the list filling the rest. Changing the add order changes this stacking.
            _indexPanel.Controls.Add(_indexList);
            _indexPanel.Controls.Add(hint);
            _indexPanel.Controls.Add(_btnClearFilter);
            _indexPanel.Controls.Add(_indexFilter);
            _indexPanel.Controls.Add(_indexTitle);
            Controls.Add(_indexPanel);

            // Splitter
            _splitter = new Panel
            {
                Dock = DockStyle.Left,
                Width = SplitterWidth,
                Cursor = Cursors.VSplit,
                BackColor = SystemColors.ControlDark
            };
            Controls.Add(_splitter);
            AttachSplitterDrag();

            // The settings save timer is only wired here, not started.
            _settingsSaveTimer.Tick += OnSettingsSaveTick;
            FormClosing += OnMainFormClosing;

            // Conteneur MDI
            _mdiClient = Controls.OfType<MdiClient>().FirstOrDefault();
            if (_mdiClient != null)
            {
                // With docking off, the MDI client is not sized by the layout engine, so its
                // bounds must be set in code.
                _mdiClient.Dock = DockStyle.None;
            }

            FormClosed += OnMainFormClosed;
            _demoGuidanceTimer.Tick += OnDeferredRefresh;
            Shown += OnPostLoadRequested;
            Resize += OnWindowResized;

            // Runs only after every control above exists. It fills the index, applies Specimens
            // mode without the extra flag, and sets the record actions for no selection.
            RefreshIndexList(true);
            ApplyApplicationMode(CollectionKind.Specimens, false);
            UpdateRecordActions(null, true);
            RefreshCollectionView();

            // Reports the registry error from the catalog load above, now that the status label
            // exists.
            if (!string.IsNullOrWhiteSpace(_collectionRegistryLoadError))
            {
                SetStatus("Collection registry unavailable: " + _collectionRegistryLoadError);
            }

            // The idle timer starts last, once everything it may touch has been built. It is
            // stopped through a second FormClosing handler.
            _idleTimer.Tick += OnQueueRefresh;
            _idleTimer.Start();
            FormClosing += OnClosingStopIdleTimer;
        }

        /// <summary>
        /// Stops the timer and clears the clock when the active collection is not a demo or the
        /// prompt is disabled. It restarts the clock when none is recorded or the active collection
        /// id has changed. It starts the timer only if the prompt has not been shown this session
        /// and the timer is not already running.
        /// </summary>
        private void StartDemoGuidanceTimer()
        {
            Collections.CollectionDefinition activeCollection = _collectionContext.ActiveCollection;
            if (!global::TaxonomyImpact.OnboardingPrompts.IsDemoCollection(activeCollection)
                || !global::TaxonomyImpact.OnboardingPrompts.IsDemoCreatePromptEnabled(_settings))
            {
                _demoGuidanceTimer.Stop();
                _demoGuidanceActiveSinceUtc = null;
                _demoGuidanceCollectionId = null;
                return;
            }

            if (!_demoGuidanceActiveSinceUtc.HasValue || _demoGuidanceCollectionId != activeCollection?.Id)
            {
                _demoGuidanceActiveSinceUtc = DateTime.UtcNow;
                _demoGuidanceCollectionId = activeCollection?.Id;
            }

            if (!_demoGuidancePromptShownThisSession && !_demoGuidanceTimer.Enabled)
            {
                _demoGuidanceTimer.Start();
            }
        }

        /// <summary>
        /// Returns early when the form is disposed or hidden, and repeats the demo and enabled
        /// checks. The first call for a collection only records the start time. Later calls return
        /// until DemoGuidanceDelay has passed since then. After that, the prompt is shown at most
        /// once, and a true result starts CreateNewCollection.
        /// </summary>
        private void OnLicenseStatusChanged()
        {
            if (IsDisposed || !Visible)
            {
                return;
            }

            Collections.CollectionDefinition activeCollection = _collectionContext.ActiveCollection;
            if (!global::TaxonomyImpact.OnboardingPrompts.IsDemoCollection(activeCollection)
                || !global::TaxonomyImpact.OnboardingPrompts.IsDemoCreatePromptEnabled(_settings))
            {
                _demoGuidanceTimer.Stop();
                _demoGuidanceActiveSinceUtc = null;
                _demoGuidanceCollectionId = null;
                return;
            }

            if (_demoGuidancePromptShownThisSession)
            {
                _demoGuidanceTimer.Stop();
                return;
            }

            if (!_demoGuidanceActiveSinceUtc.HasValue || _demoGuidanceCollectionId != activeCollection?.Id)
            {
                _demoGuidanceActiveSinceUtc = DateTime.UtcNow;
                _demoGuidanceCollectionId = activeCollection?.Id;
                // Returning here means the delay is measured from this call, not from an earlier
                // one.
                return;
            }

            if (DateTime.UtcNow - _demoGuidanceActiveSinceUtc.Value < DemoGuidanceDelay)
            {
                return;
            }

            // The flag is set and the timer stopped before the modal prompt opens. A tick handled
            // while the dialog is open therefore cannot show a second prompt.
            _demoGuidancePromptShownThisSession = true;
            _demoGuidanceTimer.Stop();
            if (global::TaxonomyImpact.OnboardingPrompts.ShowDemoCreateCollectionPrompt(this, _settings))
            {
                CreateNewCollection();
            }
        }

        /// <summary>
        /// Clears all demo guidance state, including the shown-this-session flag, and then re-arms
        /// through StartDemoGuidanceTimer. After this, the prompt can appear again following a
        /// fresh delay.
        /// </summary>
        private void OnMdiChildActivated()
        {
            _demoGuidanceTimer.Stop();
            _demoGuidancePromptShownThisSession = false;
            _demoGuidanceActiveSinceUtc = null;
            _demoGuidanceCollectionId = null;
            StartDemoGuidanceTimer();
        }

        /// <summary>
        /// Re-evaluates access to the active collection. Its paths are applied only when access is
        /// available, and the roots are cleared otherwise. The current root is then picked by kind,
        /// and any kind other than Specimens uses the sites root.
        /// </summary>
        private void ApplyActiveCollectionRoots()
        {
            Collections.CollectionDefinition activeCollection = _collectionContext.ActiveCollection;
            _activeCollectionAccess = _collectionAccessEvaluator.Evaluate(activeCollection, true, null);

            Collections.CollectionPaths paths = _activeCollectionAccess.IsAvailable ? _activeCollectionAccess.Paths : null;
            if (paths != null)
            {
                ApplyCollectionPaths(paths);
            }
            else
            {
                ClearCollectionPaths();
            }

            _currentRepositoryRoot = _currentKind == CollectionKind.Specimens ? _specimensRepositoryRoot : _sitesRepositoryRoot;
        }

        /// <summary>
        /// Builds paths from the collection's DataFolder. Only ArgumentException,
        /// NotSupportedException and PathTooLongException are turned into false with their message,
        /// and any other exception propagates. The collection must not be null, because reading
        /// DataFolder on null throws NullReferenceException, which the filter does not catch.
        /// </summary>
        private static bool TryCreateCollectionPaths(Collections.CollectionDefinition collection, out Collections.CollectionPaths paths, out string error)
        {
            try
            {
                paths = new Collections.CollectionPaths(collection.DataFolder);
                error = null;
                return true;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is System.IO.PathTooLongException)
            {
                paths = null;
                error = ex.Message;
                return false;
            }
        }
    }
}
