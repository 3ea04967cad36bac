/*
 * Edits the scientific classification section of a museum specimen record: seven taxonomic ranks,
 * each with a dropdown, a free-text box, a warning picture and a certainty box, plus common name,
 * identifier, certainty level and quick search. The record's taxonomy profile selects a JSON
 * taxonomy file. The file is resolved to a path and stamped by its last-write ticks and length,
 * then loaded into per-rank lists, key, rank and name indexes, and a search-choice list; a
 * prepared snapshot is cached under a key built from profile, file, stamp and data-root
 * generation. SetModel reloads the taxonomy when any of those differ, defers the hierarchy UI
 * restore to the message loop, and queues search-choice preparation. A 750 ms timer, becoming
 * visible and receiving focus re-run those checks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using CalteMex.Collections;
using CalteMex.Distribution;
using CalteMex.Entities;
using CalteMex.ProfileSupport;

namespace WinFormsMdiPrototype
{
    public partial class ScientificClassificationControl : SectionEditorControlBase<MuseumSpecimenRecord, ScientificClassification>, ISaveRequestingEditor<MuseumSpecimenRecord>, IJsonSectionEditor<MuseumSpecimenRecord>
    {
        /// <summary>
        /// Used both to test whether a candidate file is a taxonomy file and to append to a profile
        /// name that lacks it; every comparison against it ignores case.
        /// </summary>
        private const string TaxonomyFileExtension = ".json";
        private const string MissingTaxonKeyPrefix = "__missing_taxon__::";
        /// <summary>
        /// Falls back to an empty string when no folder is configured; then Directory.Exists fails
        /// and the name search returns null, so only rooted profile paths and the loader's own
        /// lookup can still find a file.
        /// </summary>
        private static string TaxonomyFolder => CollectionDataPathProvider.TaxonomyFolder ?? string.Empty;
        /// <summary>
        /// True only when the control is both enabled and visible.
        /// </summary>
        public bool IsEditorEnabled => Enabled && Visible;
        /// <summary>
        /// Replaced as a whole on every document load; it starts empty so lookups before the first
        /// load see no taxa.
        /// </summary>
        private UnifiedTaxonomyDocument _taxonomyDocument = new UnifiedTaxonomyDocument();
        /// <summary>
        /// These four fields describe the last document read from disk; LoadTaxonomyForRecord and
        /// IsTaxonomyFileStale compare them with the current profile, path and file stamp to decide
        /// whether to reload.
        /// </summary>
        private string _loadedTaxonomyFile;
        private string _loadedTaxonomyProfile;
        private long _loadedTaxonomyLastWriteUtcTicks;
        private long _loadedTaxonomyLength;
        /// <summary>
        /// Holds defaults until LoadRuntimeSettings replaces them with values from the settings
        /// file.
        /// </summary>
        private RuntimeSettings _runtimeSettings = RuntimeSettings.Create();
        private readonly ToolTip _tip = new ToolTip();
        private string _currentTooltipText;
        private System.ComponentModel.IContainer components;
        private BindingSource museumSpecimenRecordBindingSource;
        private BindingSource museumSpecimenRecordBindingSource1;
        private Label SectionTitle;
        private TextBox txtTaxonQuickSearch;
        private ListBox _taxonSuggestionList;
        private Button btnTaxonSearch;
        private CheckBox chk_FreeTextMode;
        private TextBox txt_Kingdom;
        private TextBox txt_Phylum;
        private TextBox txt_Class;
        private TextBox txt_Order;
        private TextBox txt_Family;
        private TextBox txt_Genus;
        private TextBox txt_Species;
        private PictureBox picWarn_Kingdom;
        private PictureBox picWarn_Phylum;
        private PictureBox picWarn_Class;
        private PictureBox picWarn_Order;
        private PictureBox picWarn_Family;
        private PictureBox picWarn_Genus;
        private PictureBox picWarn_Species;
        private Label lbl_Kingdom;
        private ComboBox val_Kingdom;
        private CertaintyBox val_KingdomCertainty;
        private Label lbl_KingdomCertaintyPct;
        private Label lbl_Phylum;
        private ComboBox val_Phylum;
        private CertaintyBox val_PhylumCertainty;
        private Label lbl_PhylumCertaintyPct;
        private Label lbl_Class;
        private ComboBox val_Class;
        private CertaintyBox val_ClassCertainty;
        private Label lbl_ClassCertaintyPct;
        private Label lbl_Order;
        private ComboBox val_Order;
        private CertaintyBox val_OrderCertainty;
        private Label lbl_OrderCertaintyPct;
        private Label lbl_Family;
        private ComboBox val_Family;
        private CertaintyBox val_FamilyCertainty;
        private Label lbl_FamilyCertaintyPct;
        private Label lbl_Genus;
        private ComboBox val_Genus;
        private CertaintyBox val_GenusCertainty;
        private Label lbl_GenusCertaintyPct;
        private Label lbl_Species;
        private ComboBox val_Species;
        private CertaintyBox val_SpeciesCertainty;
        private Label lbl_SpeciesCertaintyPct;
        private Label lbl_CommonName;
        private TextBox val_CommonName;
        private Label lbl_IdentifiedBy;
        private TextBox val_IdentifiedBy;
        private Label lbl_CertaintyLevel;
        private TextBox val_CertaintyLevel;
        private Label lbl_AdditionalTaxa;
        private Label val_AdditionalTaxaSummary;
        private Button btn_AdditionalTaxa;
        private List<TaxonItem> _kingdoms = new List<TaxonItem>();
        private List<TaxonItem> _phyla = new List<TaxonItem>();
        private List<TaxonItem> _classes = new List<TaxonItem>();
        private List<TaxonItem> _orders = new List<TaxonItem>();
        private List<TaxonItem> _families = new List<TaxonItem>();
        private List<TaxonItem> _genera = new List<TaxonItem>();
        private List<TaxonItem> _species = new List<TaxonItem>();
        /// <summary>
        /// Both maps are case-insensitive and are filled by IndexRankItems; if two ranks share a
        /// key, the rank indexed later overwrites the earlier entry.
        /// </summary>
        private readonly Dictionary<string, TaxonItem> _byKey = new Dictionary<string, TaxonItem>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, TaxonRank> _rankByKey = new Dictionary<string, TaxonRank>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One name index per rank, keyed by trimmed name and ignoring case; when names repeat, the
        /// last item with that name wins.
        /// </summary>
        private Dictionary<string, TaxonItem> _kingdomByName = new Dictionary<string, TaxonItem>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, TaxonItem> _phylumByName = new Dictionary<string, TaxonItem>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, TaxonItem> _classByName = new Dictionary<string, TaxonItem>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, TaxonItem> _orderByName = new Dictionary<string, TaxonItem>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, TaxonItem> _familyByName = new Dictionary<string, TaxonItem>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, TaxonItem> _genusByName = new Dictionary<string, TaxonItem>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, TaxonItem> _speciesByName = new Dictionary<string, TaxonItem>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Rebuilt from scratch on every index rebuild, ordered from kingdom down to species.
        /// </summary>
        private List<TaxonChoice> _searchChoices = new List<TaxonChoice>();
        private Task<PreparedChoices> _searchChoicesLoadTask;
        private ChoiceSearchSource _queuedSearchSource;
        private MuseumSpecimenRecord _queuedSearchModel;
        private RecordSourceChangeInfo _queuedSearchSourceChanges;
        private string _searchChoicesReadySourceKey;
        /// <summary>
        /// Increases on each queued request that gets past the same-source shortcut, and the number
        /// travels with the load task, so results from an older request can be told apart.
        /// </summary>
        private int _searchChoicesRequestGeneration;
        /// <summary>
        /// Starts at -1 so the first load treats the data-root generation as changed, unless the
        /// provider also reports -1.
        /// </summary>
        private long _collectionPathGeneration = -1;
        /// <summary>
        /// Set while ResetTaxonomyDropdowns fills the combos and cleared in a finally block, so it
        /// never stays set after an exception.
        /// </summary>
        private bool _updatingHierarchy;
        /// <summary>
        /// Guards ScheduleUiRestore so only one deferred restore is queued at a time.
        /// </summary>
        private bool _restorePending;
        /// <summary>
        /// While set, CaptureBeforeReload does nothing, so a half-loaded UI is not written back
        /// into the model.
        /// </summary>
        private bool _loadingUi;
        private bool _cachesInitialized;
        private bool _isFreeTextMode;
        private bool _applyingQuickTaxonSearch;
        private string _lastAppliedQuickTaxonKey;
        private SuggestionCache _dropdownCache = new SuggestionCache();
        private SuggestionCache _textCache = new SuggestionCache();
        private Timer _taxonQuickSearchTimer;
        private Timer _taxonomyProfileRefreshTimer;

        /// <summary>
        /// The layout is built before the taxonomy is loaded because loading fills val_Kingdom, and
        /// the event handlers are hooked only after that first fill. The constructor loads the
        /// taxonomy with the possibly null record, whose profile name is read null-safely, but
        /// binds a new empty record when none is given. The profile timer starts last.
        /// </summary>
        public ScientificClassificationControl(MuseumSpecimenRecord specimenRecord)
        {
            LoadRuntimeSettings();
            BuildLayout();
            ConfigureTooltip(_tip, 450, GetCurrentTooltipText);
            LoadTaxonomyForRecord(specimenRecord, true);
            WireHierarchyEvents();
            WireSearchButton();
            WireQuickSearch();
            HookInputHandlers();
            HookTextBoxHandlers();
            HookComboHandlers();
            ApplyAllCertaintyStates();
            ConfigureAdditionalTaxaButton();
            SetModel(specimenRecord ?? new MuseumSpecimenRecord());
            StartProfileRefreshTimer();
        }

        /// <summary>
        /// Owner drawing lets Popup size the tip from the text that getCurrentText returns,
        /// treating null as empty, wrapped to at most maxWidth pixels. Draw then paints the tip's
        /// own text with word breaks and no padding.
        /// </summary>
        private static void ConfigureTooltip(ToolTip tip, int maxWidth = 450, Func<string> getCurrentText = null)
        {
            tip.OwnerDraw = true;
            tip.BackColor = Color.LightYellow;
            tip.ForeColor = Color.Black;
            tip.UseAnimation = true;
            tip.UseFading = true;
            // A tip stays up for 15 seconds, appears after 400 ms, and reappears after 100 ms when
            // the pointer moves to another control.
            tip.AutoPopDelay = 15000;
            tip.InitialDelay = 400;
            tip.ReshowDelay = 100;
            tip.Popup += (_, e) =>
            {
                var text = getCurrentText?.Invoke();
                e.ToolTipSize = GetToolTipSize(text ?? string.Empty, maxWidth);
            };

            tip.Draw += (_, e) =>
            {
                e.DrawBackground();
                e.DrawBorder();
                TextRenderer.DrawText(e.Graphics, e.ToolTipText, e.Font, e.Bounds, tip.ForeColor,
                                      TextFormatFlags.Left | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            };
        }

        /// <summary>
        /// Resets to defaults first, so each early return leaves defaults in place: a missing file,
        /// a root without the ScientificClassificationControlSettings property, or a null
        /// deserialization result. Any read or parse exception also restores defaults.
        /// </summary>
        private void LoadRuntimeSettings()
        {
            _runtimeSettings = RuntimeSettings.Create();

            try
            {
                string settingsFile = CalteMexPaths.SettingsFilePath;

                if (!File.Exists(settingsFile))
                {
                    return;
                }

                string json = File.ReadAllText(settingsFile);

                using JsonDocument document = JsonDocument.Parse(json);

                if (!document.RootElement.TryGetProperty("ScientificClassificationControlSettings", out JsonElement settingsElement))
                {
                    return;
                }

                // Only the raw JSON of that one property is deserialized, so other sections of the
                // settings file are ignored.
                RuntimeSettings? settings = JsonSerializer.Deserialize<RuntimeSettings>(settingsElement.GetRawText());

                if (settings == null)
                {
                    return;
                }

                // ApplyDefaults runs on the deserialized settings before they replace the current
                // ones.
                settings.ApplyDefaults();
                _runtimeSettings = settings;
            }
            catch
            {
                _runtimeSettings = RuntimeSettings.Create();
            }
        }

        protected override TextBoxBinder<MuseumSpecimenRecord, ScientificClassification> CreateBinder()
        {
            // The setter uses "as", so a value that is not a ScientificClassification is stored as
            // null. The section lives under taxonomy_and_identification, created on demand.
            return new TextBoxBinder<MuseumSpecimenRecord, ScientificClassification>(r => r.TaxonomyAndIdentification?.ScientificClassification, (r, v) => (r.TaxonomyAndIdentification ??= new TaxonomyAndIdentification()).ScientificClassification = v as ScientificClassification);
        }

        /// <summary>
        /// Only the three plain text fields are bound through the binder; the rank fields and
        /// certainty boxes are not bound here, and a hierarchy restore is scheduled after binding.
        /// </summary>
        protected override void ConfigureBindings(TextBoxBinder<MuseumSpecimenRecord, ScientificClassification> binder)
        {
            binder.Bind(val_CommonName, s => s.CommonName);
            binder.Bind(val_IdentifiedBy, s => s.IdentifiedBy);
            binder.Bind(val_CertaintyLevel, s => s.CertaintyLevel);
            ScheduleUiRestore();
        }

        public override void SetModel(MuseumSpecimenRecord model)
        {
            // The base runs first so Model and CurrentRecordSourceChanges refer to the new record
            // before the taxonomy checks read them.
            base.SetModel(model);
            ClearCertaintyBindings();
            // Reloading is forced only when the taxonomy source changed; otherwise
            // LoadTaxonomyForRecord still reloads if the data-root generation, file, profile or
            // stamp differs.
            LoadTaxonomyForRecord(model, CurrentRecordSourceChanges.TaxonomySourceChanged);
            InitializeQuickSearchIfNeeded();
            ApplyTaxonomyEditMode();
            RestoreStructuredHierarchyUi();
            ScheduleUiRestore();
            RefreshAdditionalTaxaSummary();
            QueueSearchChoicesPreparation(model, CurrentRecordSourceChanges);
        }

        /// <summary>
        /// Removes every data binding from the seven certainty boxes so none stays attached to the
        /// previous record; boxes with no bindings are left alone.
        /// </summary>
        private void ClearCertaintyBindings()
        {
            foreach (Control control in new Control[]
            {
                val_KingdomCertainty,
                val_PhylumCertainty,
                val_ClassCertainty,
                val_OrderCertainty,
                val_FamilyCertainty,
                val_GenusCertainty,
                val_SpeciesCertainty
            })
            {
                if (control.DataBindings.Count > 0)
                {
                    control.DataBindings.Clear();
                }
            }
        }

        /// <summary>
        /// Public entry that forces a full reload and UI refresh even when the profile and file
        /// stamp are unchanged.
        /// </summary>
        public void RefreshTaxonomyProfileFromModel()
        {
            RefreshTaxonomyIfChanged(true);
        }

        /// <summary>
        /// Safe to call from any thread: off the UI thread it re-posts itself with BeginInvoke and
        /// silently drops the call if the handle cannot take it. A null model or a disposed control
        /// makes it a no-op.
        /// </summary>
        public void QueueSearchChoicesPreparation(MuseumSpecimenRecord model, RecordSourceChangeInfo sourceChanges)
        {
            if (model == null || IsDisposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                try
                {
                    BeginInvoke(new Action(() => QueueSearchChoicesPreparation(model, sourceChanges)));
                }
                catch (InvalidOperationException)
                {
                }

                return;
            }

            var source = BuildLoadRequest(model, sourceChanges);
            _queuedSearchModel = model;
            _queuedSearchSourceChanges = sourceChanges;

            // Same cache key as the queued request: the newer source object is kept, and the
            // method finishes early if choices are already current. It also finishes early if the
            // existing task succeeded, applying that result at once, or if the task is still
            // running, so it can complete. A faulted or canceled task falls through and is
            // restarted below.
            if (_queuedSearchSource != null &&
                string.Equals(_queuedSearchSource.CacheKey, source.CacheKey, StringComparison.OrdinalIgnoreCase))
            {
                _queuedSearchSource = source;

                if (IsSearchChoicesCurrentFor(source))
                {
                    UpdateQuickSearchPlaceholder(false, false);
                    return;
                }

                if (_searchChoicesLoadTask != null)
                {
                    if (_searchChoicesLoadTask.IsCompletedSuccessfully)
                    {
                        ApplySearchChoices(_searchChoicesLoadTask.Result, source);
                        return;
                    }

                    if (!_searchChoicesLoadTask.IsCompleted &&
                        !_searchChoicesLoadTask.IsCanceled &&
                        !_searchChoicesLoadTask.IsFaulted)
                    {
                        return;
                    }
                }
            }

            _queuedSearchSource = source;
            // The generation is taken before the currency check, so even a request that returns
            // early makes older pending loads outdated.
            int requestGeneration = ++_searchChoicesRequestGeneration;

            if (IsSearchChoicesCurrentFor(source))
            {
                UpdateQuickSearchPlaceholder(false, false);
                return;
            }

            var loadTask = GetSearchDataAsync(source);
            _searchChoicesLoadTask = loadTask;
            CompleteTaxonomyLoadAsync(source, requestGeneration, loadTask);
        }

        /// <summary>
        /// Prefers the last queued record together with its own change info; when none was queued,
        /// it falls back to the current Model and CurrentRecordSourceChanges.
        /// </summary>
        private void RequeueSearchChoices()
        {
            MuseumSpecimenRecord queuedModel = _queuedSearchModel ?? Model;

            if (queuedModel == null)
            {
                return;
            }

            RecordSourceChangeInfo queuedSourceChanges = _queuedSearchModel != null
                ? _queuedSearchSourceChanges
                : CurrentRecordSourceChanges;

            QueueSearchChoicesPreparation(queuedModel, queuedSourceChanges);
        }

        /// <summary>
        /// Created only once; its Tick runs HandleModelChanged every 750 ms for the control's
        /// lifetime.
        /// </summary>
        private void StartProfileRefreshTimer()
        {
            if (_taxonomyProfileRefreshTimer != null)
            {
                return;
            }

            _taxonomyProfileRefreshTimer = new Timer(components) { Interval = 750 };
            _taxonomyProfileRefreshTimer.Tick += HandleModelChanged;
            _taxonomyProfileRefreshTimer.Start();
        }

        /// <summary>
        /// Returns true only when it actually reloaded. It does nothing without a model, or while a
        /// search preparation is queued for a different record object. Unless forced, it also does
        /// nothing when the profile matches the loaded one and the file is not stale.
        /// </summary>
        private bool RefreshTaxonomyIfChanged(bool forceLoadUi = false)
        {
            if (Model is not MuseumSpecimenRecord record)
            {
                return false;
            }

            if (_queuedSearchModel != null && !ReferenceEquals(_queuedSearchModel, record))
            {
                return false;
            }

            string selectedProfile = GetTaxonomyProfileName(record);

            if (!forceLoadUi &&
                string.Equals(_loadedTaxonomyProfile, selectedProfile, StringComparison.OrdinalIgnoreCase) &&
                !IsTaxonomyFileStale())
            {
                return false;
            }

            // Edits are captured into the model before the reload so RefreshUiFromModel can show
            // them again against the new taxonomy.
            CaptureBeforeReload();
            LoadTaxonomyForRecord(record, true);
            InitializeQuickSearchIfNeeded();
            RefreshUiFromModel();
            // default change info is passed here, since this reload comes from a profile or file
            // check rather than a record switch.
            QueueSearchChoicesPreparation(record, default);
            return true;
        }

        /// <summary>
        /// In free-text mode the text boxes are synced; otherwise values are copied from the
        /// combos. In both cases the certainty values are then written to the model.
        /// </summary>
        private void CaptureBeforeReload()
        {
            if (Model == null)
            {
                return;
            }

            if (_loadingUi)
            {
                return;
            }

            RefreshCertaintyComboItemsForFreeText();

            if (_isFreeTextMode)
            {
                SyncFreeTextFields();
            }
            else
            {
                PopulateCheckBoxesFromCombos();
            }

            PersistCertaintyValuesToModel();
        }

        /// <summary>
        /// Becoming visible or receiving focus re-queues search preparation;
        /// QueueSearchChoicesPreparation returns early when choices are already current, so repeat
        /// calls are cheap.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);

            if (Visible)
            {
                RequeueSearchChoices();
            }
        }

        protected override void OnEnter(EventArgs e)
        {
            base.OnEnter(e);
            RequeueSearchChoices();
        }

        /// <summary>
        /// BeginInvoke needs a window handle, so before one exists the restore waits for
        /// HandleCreated, through a handler that unsubscribes itself after its single run. Once a
        /// handle exists, the restore is posted to run after the current message finishes.
        /// </summary>
        private void ScheduleUiRestore()
        {
            if (_restorePending)
            {
                return;
            }

            _restorePending = true;

            if (IsHandleCreated)
            {
                BeginInvoke(new Action(ApplyRestoreStructuredHierarchyUi));
                return;
            }

            EventHandler handler = null;

            handler = (_, __) =>
            {
                HandleCreated -= handler;
                ApplyRestoreStructuredHierarchyUi();
            };

            HandleCreated += handler;
        }

        /// <summary>
        /// Only the kingdom dropdown receives the full list; every lower rank starts empty.
        /// Fallback certainty values are then ensured for the selected taxa while the hierarchy
        /// flag is still set.
        /// </summary>
        private void ResetTaxonomyDropdowns()
        {
            _updatingHierarchy = true;

            try
            {
                ConfigureTaxonDropdown(val_Kingdom, _kingdoms);
                ConfigureTaxonDropdown(val_Phylum, Enumerable.Empty<TaxonItem>());
                ConfigureTaxonDropdown(val_Class, Enumerable.Empty<TaxonItem>());
                ConfigureTaxonDropdown(val_Order, Enumerable.Empty<TaxonItem>());
                ConfigureTaxonDropdown(val_Family, Enumerable.Empty<TaxonItem>());
                ConfigureTaxonDropdown(val_Genus, Enumerable.Empty<TaxonItem>());
                ConfigureTaxonDropdown(val_Species, Enumerable.Empty<TaxonItem>());
                EnsureFallbackCertaintyValuesForSelectedTaxa();
            }
            finally
            {
                _updatingHierarchy = false;
            }
        }

        /// <summary>
        /// A change in the data-root generation forces a reload and clears the remembered file and
        /// profile. Otherwise the method returns early only when the file, the profile and the
        /// stamp all match. For example, an edit that grows the file from 1200 to 1350 bytes
        /// changes the stamp and causes a reload even without forceReload.
        /// </summary>
        private void LoadTaxonomyForRecord(
            MuseumSpecimenRecord record,
            bool forceReload = false)
        {
            long currentGeneration = CollectionDataPathProvider.Generation;

            if (_collectionPathGeneration != currentGeneration)
            {
                _collectionPathGeneration = currentGeneration;

                // Invalidate cached profile state whenever the active data root changes.
                forceReload = true;
                _loadedTaxonomyFile = null;
                _loadedTaxonomyProfile = null;
                _cachesInitialized = false;
            }

            string requestedProfileIdentifier = GetTaxonomyProfileName(record);
            string taxonomyFile = ResolveTaxonomyFile(requestedProfileIdentifier);

            bool sameFile = string.Equals(
                _loadedTaxonomyFile,
                taxonomyFile,
                StringComparison.OrdinalIgnoreCase);

            bool sameProfile = string.Equals(
                _loadedTaxonomyProfile,
                requestedProfileIdentifier,
                StringComparison.OrdinalIgnoreCase);

            (long lastWriteUtcTicks, long length) = GetFileStamp(taxonomyFile);

            bool sameStamp =
                _loadedTaxonomyLastWriteUtcTicks == lastWriteUtcTicks &&
                _loadedTaxonomyLength == length;

            if (!forceReload && sameFile && sameProfile && sameStamp)
            {
                return;
            }

            var source = new ChoiceSearchSource(
                BuildCacheKey(requestedProfileIdentifier, taxonomyFile, lastWriteUtcTicks, length, currentGeneration),
                requestedProfileIdentifier,
                taxonomyFile,
                lastWriteUtcTicks,
                length,
                currentGeneration);
            // A cached snapshot for this exact key is applied instead of reading and indexing the
            // file again.
            if (TryGetCachedSearchData(source, out PreparedChoices preparedSnapshot))
            {
                ApplyTaxonomySnapshot(preparedSnapshot, source, true);
                return;
            }

            // On a cache miss, the fields are updated after the document loads, then the indexes
            // and dropdowns are rebuilt. The snapshot is cached under the same key and marked as
            // the ready search source.
            LoadTaxonomyDocument(taxonomyFile);

            _loadedTaxonomyFile = taxonomyFile;
            _loadedTaxonomyProfile = requestedProfileIdentifier;
            _loadedTaxonomyLastWriteUtcTicks = lastWriteUtcTicks;
            _loadedTaxonomyLength = length;

            RebuildLookupIndexes();
            ResetTaxonomyDropdowns();
            var prepared = CreateTaxonomySnapshot();
            CacheSearchData(source, prepared);
            _searchChoicesReadySourceKey = source.CacheKey;
        }

        /// <summary>
        /// Reports stale when the profile now resolves to a different path, or when the same path
        /// has a different write time or length. A file deleted after loading reads as (0, 0) and
        /// so counts as stale.
        /// </summary>
        private bool IsTaxonomyFileStale()
        {
            string requestedProfileIdentifier = GetTaxonomyProfileName(Model);
            string taxonomyFile = ResolveTaxonomyFile(requestedProfileIdentifier);

            if (!string.Equals(_loadedTaxonomyFile, taxonomyFile, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            (long lastWriteUtcTicks, long length) = GetFileStamp(taxonomyFile);

            return lastWriteUtcTicks != _loadedTaxonomyLastWriteUtcTicks ||
                   length != _loadedTaxonomyLength;
        }

        /// <summary>
        /// Returns (0, 0) for a blank path, a missing file or any I/O error, so two absent files
        /// always have equal stamps.
        /// </summary>
        private static (long lastWriteUtcTicks, long length) GetFileStamp(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return (0, 0);
            }

            try
            {
                FileInfo info = new FileInfo(filePath);

                return info.Exists
                    ? (info.LastWriteTimeUtc.Ticks, info.Length)
                    : (0, 0);
            }
            catch
            {
                return (0, 0);
            }
        }

        /// <summary>
        /// A blank or missing path yields an empty, normalized document and seven empty rank lists.
        /// Otherwise the document is normalized before the ranks are read by their lowercase names,
        /// and errors from TaxonomyJsonLoader are not caught here.
        /// </summary>
        private void LoadTaxonomyDocument(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                _taxonomyDocument = new UnifiedTaxonomyDocument();
                _taxonomyDocument.Normalize();
                _kingdoms = new List<TaxonItem>();
                _phyla = new List<TaxonItem>();
                _classes = new List<TaxonItem>();
                _orders = new List<TaxonItem>();
                _families = new List<TaxonItem>();
                _genera = new List<TaxonItem>();
                _species = new List<TaxonItem>();
                return;
            }

            UnifiedTaxonomyDocument doc = TaxonomyJsonLoader.LoadDocument(filePath);
            doc.Normalize();
            _taxonomyDocument = doc;

            _kingdoms = doc.GetRank("kingdom");
            _phyla = doc.GetRank("phylum");
            _classes = doc.GetRank("class");
            _orders = doc.GetRank("order");
            _families = doc.GetRank("family");
            _genera = doc.GetRank("genus");
            _species = doc.GetRank("species");
        }

        /// <summary>
        /// Resolution order: first the existing .json candidates built from the profile, then a
        /// name search of the taxonomy folder, and finally TaxonomyJsonLoader.FindProfileFile,
        /// which is also the only step tried when the profile is blank. Surrounding quotes are
        /// stripped first, so "\"Birds\"" is looked up as Birds.
        /// </summary>
        private static string ResolveTaxonomyFile(string specimenProfile)
        {
            string requested = NormalizeTaxonomyProfile(specimenProfile)?.Trim().Trim('"');

            if (!string.IsNullOrWhiteSpace(requested))
            {
                foreach (string candidate in EnumerateCandidateFiles(requested))
                {
                    if (IsTaxonomyJsonFile(candidate))
                    {
                        return Path.GetFullPath(candidate);
                    }
                }

                string discovered = FindTaxonomyFileByName(requested);

                if (!string.IsNullOrWhiteSpace(discovered))
                {
                    return discovered;
                }
            }

            return TaxonomyJsonLoader.FindProfileFile(TaxonomyFolder, requested);
        }

        /// <summary>
        /// A rooted path is the only candidate. For "Birds" the candidates are folder\Birds,
        /// folder\Birds\Birds, folder\Birds\Birds.json and folder\Birds.json, while "Birds.json"
        /// yields only folder\Birds.json. The sequence is lazy, so the caller stops at the first
        /// existing .json file.
        /// </summary>
        private static IEnumerable<string> EnumerateCandidateFiles(string requested)
        {
            if (Path.IsPathRooted(requested))
            {
                yield return requested;
                yield break;
            }

            yield return Path.Combine(TaxonomyFolder, requested);

            bool hasTaxonomyExtension = Path.GetExtension(requested)
                .Equals(TaxonomyFileExtension, StringComparison.OrdinalIgnoreCase);

            if (!hasTaxonomyExtension)
            {
                yield return Path.Combine(TaxonomyFolder, Path.GetFileNameWithoutExtension(requested), requested);
                yield return Path.Combine(TaxonomyFolder, Path.GetFileNameWithoutExtension(requested), requested + TaxonomyFileExtension);
                yield return Path.Combine(TaxonomyFolder, Path.GetFileNameWithoutExtension(requested) + TaxonomyFileExtension);
            }
        }

        /// <summary>
        /// First asks the loader to find the profile in a subfolder named after it, ignoring any
        /// error, then searches the folder tree recursively. A file matches when its own stem or
        /// its parent folder's name, both normalized, equals the requested stem. For example,
        /// "north-american birds" becomes NORTHAMERICANBIRDS and matches North_American_Birds.json.
        /// When several match, the first one the enumeration returns wins.
        /// </summary>
        private static string FindTaxonomyFileByName(string requested)
        {
            if (string.IsNullOrWhiteSpace(requested) || !Directory.Exists(TaxonomyFolder))
            {
                return null;
            }

            string requestedStem = NormalizeLookupKey(Path.GetFileNameWithoutExtension(requested));

            try
            {
                string directCandidate = TaxonomyJsonLoader.FindProfileFile(Path.Combine(TaxonomyFolder, requested), requested);

                if (!string.IsNullOrWhiteSpace(directCandidate))
                {
                    return directCandidate;
                }
            }
            catch
            {
            }

            try
            {
                var options = new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    IgnoreInaccessible = true
                };

                foreach (string candidate in Directory.EnumerateFiles(TaxonomyFolder, "*" + TaxonomyFileExtension, options))
                {
                    if (!IsTaxonomyJsonFile(candidate))
                    {
                        continue;
                    }

                    string candidateFileStem = NormalizeLookupKey(Path.GetFileNameWithoutExtension(candidate));
                    string parentDirectory = Path.GetDirectoryName(candidate);
                    string candidateParentStem = NormalizeLookupKey(
                        Path.GetFileName(parentDirectory));

                    if (candidateFileStem.Equals(requestedStem, StringComparison.OrdinalIgnoreCase) ||
                        candidateParentStem.Equals(requestedStem, StringComparison.OrdinalIgnoreCase))
                    {
                        return Path.GetFullPath(candidate);
                    }
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Requires an existing file whose extension is .json, ignoring case; a folder or a missing
        /// path fails.
        /// </summary>
        private static bool IsTaxonomyJsonFile(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return false;
            }

            string extension = Path.GetExtension(filePath);

            return extension.Equals(TaxonomyFileExtension, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Keeps only letters and digits, upper-cased invariantly, so "Birds v2" and "birds_V2"
        /// both become BIRDSV2. Blank input gives an empty string.
        /// </summary>
        private static string NormalizeLookupKey(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            return new string(value
                .Where(char.IsLetterOrDigit)
                .Select(char.ToUpperInvariant)
                .ToArray());
        }

        private static string GetTaxonomyProfileName(MuseumSpecimenRecord record)
        {
            return NormalizeTaxonomyProfile(record?.RecordIdentity?.TaxonomyProfile);
        }

        /// <summary>
        /// Ranks are indexed from kingdom down to species, which fixes the order of the search
        /// choices and means a key repeated at a lower rank overwrites the higher-rank entry.
        /// Autocomplete values are reset once all indexes are rebuilt.
        /// </summary>
        private void RebuildLookupIndexes()
        {
            _byKey.Clear();
            _rankByKey.Clear();
            _searchChoices = new List<TaxonChoice>();

            IndexRankItems(_kingdoms, TaxonRank.Kingdom);
            IndexRankItems(_phyla, TaxonRank.Phylum);
            IndexRankItems(_classes, TaxonRank.Class);
            IndexRankItems(_orders, TaxonRank.Order);
            IndexRankItems(_families, TaxonRank.Family);
            IndexRankItems(_genera, TaxonRank.Genus);
            IndexRankItems(_species, TaxonRank.Species);

            _kingdomByName = BuildNameIndex(_kingdoms);
            _phylumByName = BuildNameIndex(_phyla);
            _classByName = BuildNameIndex(_classes);
            _orderByName = BuildNameIndex(_orders);
            _familyByName = BuildNameIndex(_families);
            _genusByName = BuildNameIndex(_genera);
            _speciesByName = BuildNameIndex(_species);
            ApplyAutoCompleteValues(null);
        }

        /// <summary>
        /// Items that are null or have a blank key or name are skipped, so they never show up in
        /// key lookups or in the search choices.
        /// </summary>
        private void IndexRankItems(
            IEnumerable<TaxonItem> items,
            TaxonRank rank)
        {
            foreach (TaxonItem item in items)
            {
                if (item != null &&
                    !string.IsNullOrWhiteSpace(item.Key) &&
                    !string.IsNullOrWhiteSpace(item.Name))
                {
                    _byKey[item.Key] = item;
                    _rankByKey[item.Key] = rank;
                    _searchChoices.Add(new TaxonChoice(item, rank));
                }
            }
        }

        /// <summary>
        /// Items that are null or have a blank name are skipped. Names are trimmed before use as
        /// keys, so " Felidae" and "felidae" collide, and the later item wins.
        /// </summary>
        private static Dictionary<string, TaxonItem> BuildNameIndex(
            IEnumerable<TaxonItem> items)
        {
            var result =
                new Dictionary<string, TaxonItem>(
                    StringComparer.OrdinalIgnoreCase);

            foreach (TaxonItem item in items)
            {
                if (item == null ||
                    string.IsNullOrWhiteSpace(item.Name))
                {
                    continue;
                }

                result[item.Name.Trim()] = item;
            }

            return result;
        }
    }
}
