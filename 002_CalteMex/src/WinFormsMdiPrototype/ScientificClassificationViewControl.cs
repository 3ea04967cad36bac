/*
 * Hosts the seven-rank scientific classification editor for a specimen record as a set of
 * cascading drop-downs, from Kingdom down to Species. The drop-downs are filled from one taxonomy
 * JSON file. That file is parsed into per-rank caches keyed by entry Key and into
 * parent-to-children indexes, and these are rebuilt only when a settings change or a profile
 * changes the path. Each drop-down carries entry keys, but the model stores display names.
 * Refreshing from the model therefore maps names back to keys rank by rank, and a user commit
 * writes the selected names back and queues an auto-save. A shared binding flag keeps commit
 * handlers quiet while the code fills or selects drop-downs itself.
 */
using CalteMex.Entities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace WinFormsMdiPrototype
{
    public class ScientificClassificationViewControl
        : SectionEditorControlBase<MuseumSpecimenRecord, ScientificClassification>,
          ISaveRequestingEditor<MuseumSpecimenRecord>,
          IJsonSectionEditor<MuseumSpecimenRecord>
    {
        /// <summary>
        /// Set while the code fills or selects drop-downs itself, so HandleComboChanged ignores
        /// those changes; always cleared in a finally block.
        /// </summary>
        private bool _isBinding;
        /// <summary>
        /// True once the caches reflect TaxonomyPath, even when that path is unusable and the
        /// caches are empty; ApplySettings clears it to force a reload.
        /// </summary>
        private bool _taxonomyLoaded;

        /// <summary>
        /// Container for designer components; disposed in Dispose.
        /// </summary>
        private IContainer components;
        private Label lblKingdom;
        private Label lblPhylum;
        private Label lblClass;
        private Label lblOrder;
        private Label lblFamily;
        private Label lblGenus;
        private Label lblSpecies;
        private ComboBox cboKingdom;
        private ComboBox cboPhylum;
        private ComboBox cboClass;
        private ComboBox cboOrder;
        private ComboBox cboFamily;
        private ComboBox cboGenus;
        private ComboBox cboSpecies;

        public override bool IsEditorEnabled => base.IsEditorEnabled;

        protected override bool RefreshOnEnter => false;
        /// <summary>
        /// Replaced by ApplySettingsCore. GetControlSettings hands out this same instance, so a
        /// caller who edits it changes the settings this control lays out from.
        /// </summary>
        private ScientificClassificationViewControlSettings _uiSettings =
            new ScientificClassificationViewControlSettings();

        /// <summary>
        /// This is the only path the loader reads. The per-rank paths below are always assigned the
        /// same value. The attributes hide them from the designer's property grid and keep them out
        /// of designer-generated code.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string TaxonomyPath { get; set; } = "";

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string KingdomsPath { get; set; } = "";

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string PhylaPath { get; set; } = "";

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string ClassesPath { get; set; } = "";

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string OrdersPath { get; set; } = "";

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string FamiliesPath { get; set; } = "";

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string GeneraPath { get; set; } = "";

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string SpeciesPath { get; set; } = "";
        // ---------- taxonomy caches ----------
        private readonly Dictionary<string, TaxonEntry> _kingdomByKey = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-rank caches from entry Key to entry. Keys are compared ignoring case, so two entries
        /// whose keys differ only by case collapse into one. LoadListSection fills them.
        /// </summary>
        private readonly Dictionary<string, TaxonEntry> _phylumByKey = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, TaxonEntry> _classByKey = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, TaxonEntry> _orderByKey = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, TaxonEntry> _familyByKey = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, TaxonEntry> _genusByKey = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, TaxonEntry> _speciesByKey = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Child lists keyed by the parent entry's key, such as phyla by kingdom key.
        /// BuildHierarchyIndexes fills them after all the per-rank caches are loaded.
        /// </summary>
        private readonly Dictionary<string, List<TaxonEntry>> _phylumByKingdom = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, List<TaxonEntry>> _classByPhylum = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, List<TaxonEntry>> _orderByClass = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, List<TaxonEntry>> _familyByOrder = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, List<TaxonEntry>> _genusByFamily = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, List<TaxonEntry>> _speciesByGenus = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A null record is replaced by a new empty one, so Model is set whenever construction
        /// succeeds.
        /// </summary>
        public ScientificClassificationViewControl(MuseumSpecimenRecord specimenRecord)
        {
            // Must run before InitializeComponent, because ApplyLayoutOnly, called from there,
            // reads _uiSettings for positions and label texts.
            ApplySettingsCore(null);
            // A taxonomy file resolved from the record's profile overrides the settings path. It
            // is not checked here; EnsureTaxonomyLoaded later ignores it unless it lies in the
            // taxonomy folder and exists.
            var profileTaxonomyPath = CalteMex.ProfileSupport.ProfileAwareDropdownResolver
                .ResolveTaxonomyProfileFile(specimenRecord);
            if (!string.IsNullOrWhiteSpace(profileTaxonomyPath))
            {
                TaxonomyPath = profileTaxonomyPath;
                KingdomsPath = PhylaPath = ClassesPath = OrdersPath = FamiliesPath = GeneraPath = SpeciesPath =
                    profileTaxonomyPath;
            }

            // Creates the labels and combos; every call to ConfigureCombo and every event hookup
            // below needs these instances to exist.
            InitializeComponent();
            // ---------- UI setup ----------

            ConfigureCombo(cboKingdom);
            // Every combo becomes a non-editable list that displays TaxonEntry.Name and yields
            // TaxonEntry.Key as its value.
            ConfigureCombo(cboPhylum);
            ConfigureCombo(cboClass);
            ConfigureCombo(cboOrder);
            ConfigureCombo(cboFamily);
            ConfigureCombo(cboGenus);
            ConfigureCombo(cboSpecies);

            // Only user commits are routed here; each handler passes its own rank so one method
            // drives the cascade.
            cboKingdom.SelectionChangeCommitted += (_, _) => HandleComboChanged(TaxonomicRank.Kingdom);
            cboPhylum.SelectionChangeCommitted += (_, _) => HandleComboChanged(TaxonomicRank.Phylum);
            cboClass.SelectionChangeCommitted += (_, _) => HandleComboChanged(TaxonomicRank.Class);
            cboOrder.SelectionChangeCommitted += (_, _) => HandleComboChanged(TaxonomicRank.Order);
            cboFamily.SelectionChangeCommitted += (_, _) => HandleComboChanged(TaxonomicRank.Family);
            cboGenus.SelectionChangeCommitted += (_, _) => HandleComboChanged(TaxonomicRank.Genus);
            cboSpecies.SelectionChangeCommitted += (_, _) => HandleComboChanged(TaxonomicRank.Species);

            // SetModel loads the taxonomy and fills the combos from the record's stored names.
            SetModel(specimenRecord ?? new MuseumSpecimenRecord());
        }

        /// <summary>
        /// The settings path is kept only when it lies inside the taxonomy folder and the file
        /// exists; otherwise TaxonomyPath becomes empty and EnsureTaxonomyLoaded leaves the caches
        /// empty.
        /// </summary>
        private void ApplySettingsCore(ScientificClassificationViewControlSettings settings = null)
        {
            // A null argument, as the constructor passes, selects the default settings; Normalize
            // runs on either result before any value is read.
            _uiSettings = settings ?? ScientificClassificationViewControlSettings.CreateDefault();
            _uiSettings.Normalize();

            var taxonomyPath = _uiSettings.TaxonomyPath ?? string.Empty;
            TaxonomyPath = CalteMex.Collections.CollectionDataPathProvider.IsWithinTaxonomyFolder(taxonomyPath) &&
                           File.Exists(taxonomyPath)
                ? Path.GetFullPath(taxonomyPath)
                : string.Empty;

            KingdomsPath = PhylaPath = ClassesPath = OrdersPath = FamiliesPath = GeneraPath = SpeciesPath =
                TaxonomyPath;
            // Keep these aligned because this control imports taxonomy from the root file.
        }

        /// <summary>
        /// Order matters. Settings are applied first, then the profile file may override their
        /// path, and then the loaded flag is cleared so the next EnsureTaxonomyLoaded reparses.
        /// Only a control with a window handle relays out and refreshes at once; otherwise the
        /// reload waits for the next SetModel, refresh or commit.
        /// </summary>
        public void ApplySettings(ScientificClassificationViewControlSettings settings)
        {
            ApplySettingsCore(settings);

            var profileTaxonomyPath = CalteMex.ProfileSupport.ProfileAwareDropdownResolver
                .ResolveTaxonomyProfileFile(Model);
            if (!string.IsNullOrWhiteSpace(profileTaxonomyPath))
            {
                TaxonomyPath = profileTaxonomyPath;
                KingdomsPath = PhylaPath = ClassesPath = OrdersPath = FamiliesPath = GeneraPath = SpeciesPath =
                    profileTaxonomyPath;
            }

            _taxonomyLoaded = false;
            if (IsHandleCreated)
            {
                ApplyLayoutOnly();
                ConfigureCombo(cboKingdom);
                ConfigureCombo(cboPhylum);
                ConfigureCombo(cboClass);
                ConfigureCombo(cboOrder);
                ConfigureCombo(cboFamily);
                ConfigureCombo(cboGenus);
                ConfigureCombo(cboSpecies);
                EnsureTaxonomyLoaded();
                SafeRefreshFromModel();
            }
        }

        /// <summary>
        /// Normalizes and returns the live settings object, not a copy.
        /// </summary>
        public ScientificClassificationViewControlSettings GetControlSettings()
        {
            _uiSettings.Normalize();
            return _uiSettings;
        }
        // ---------- binding boilerplate ----------

        protected override TextBoxBinder<MuseumSpecimenRecord, ScientificClassification> CreateBinder()
        {
            // Not really using any standard bindings, but reuse the section model.
            return new TextBoxBinder<MuseumSpecimenRecord, ScientificClassification>(
                m => m.TaxonomyAndIdentification?.ScientificClassification,
                (m, c) =>
                {
                    // Creates TaxonomyAndIdentification when it is missing, so writing a section
                    // never meets a null parent.
                    var t = m.TaxonomyAndIdentification ??= new TaxonomyAndIdentification();
                    t.ScientificClassification = c;
                });
        }

        /// <summary>
        /// Left empty on purpose: the combos are read and written by SetModelFromUi and
        /// BindTaxonomyUiFromModel rather than by the binder.
        /// </summary>
        protected override void ConfigureBindings(
            TextBoxBinder<MuseumSpecimenRecord, ScientificClassification> binder)
        {
            // No simple 1:1 property bindings here; everything goes through combos.
        }
        /// <summary>
        /// The model graph and taxonomy caches are prepared before base.SetModel, so any refresh
        /// the base class triggers finds non-null sections and loaded caches.
        /// </summary>
        public override void SetModel(MuseumSpecimenRecord model)
        {
            EnsureModelGraph(model);
            EnsureTaxonomyLoaded();
            base.SetModel(model);
            SafeRefreshFromModel();
        }
        /// <summary>
        /// Null when the record or either nested part is missing; GetOrCreateSection creates them
        /// instead.
        /// </summary>
        protected override ScientificClassification GetSectionOrNull()
            => Model?.TaxonomyAndIdentification?.ScientificClassification;

        /// <summary>
        /// Returns null only when there is no model; otherwise EnsureModelGraph guarantees a
        /// non-null section.
        /// </summary>
        protected override ScientificClassification GetOrCreateSection()
        {
            if (Model == null)
                return null;
            EnsureModelGraph(Model);
            return Model.TaxonomyAndIdentification.ScientificClassification;
        }
        // ---------- model <-> UI refresh ----------
        protected override void RefreshEditorUiFromModel()
        {
            // Skips work in the designer, where no record or taxonomy file should be touched.
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
                return;
            if (Model == null)
                return;

            EnsureModelGraph(Model);
            EnsureTaxonomyLoaded();

            // Filling and selecting combos below must not be taken for user commits.
            _isBinding = true;
            try
            {
                // Refilling kingdoms first clears every selection at that rank, so
                // BindTaxonomyUiFromModel starts from a clean top level.
                PopulateKingdomCombo();
                BindTaxonomyUiFromModel(Model);
            }
            finally
            {
                _isBinding = false;
            }
        }

        /// <summary>
        /// Copies the current combo selections into the section as names; EnsureModelGraph makes
        /// sure the section exists first.
        /// </summary>
        protected override void SyncCustomUiStateToSection()
        {
            if (Model == null)
                return;

            EnsureModelGraph(Model);
            SetModelFromUi(Model);
        }
        // ---------- UI events ----------

        private void ApplyLayoutOnly()
        {
            // Row i (Kingdom is 0, Species is 6) sits at top + rowHeight * i, and each label is
            // moved down by labelVerticalOffset. For example, with top 10, rowHeight 30 and offset
            // 3, the Species combo is at y 190 and its label at y 193.
            var leftLabel = _uiSettings.LeftLabel;
            var leftCombo = _uiSettings.LeftCombo;
            var top = _uiSettings.Top;
            var rowHeight = _uiSettings.RowHeight;
            var comboWidth = _uiSettings.ComboWidth;
            var comboHeight = _uiSettings.ComboHeight;
            var labelVerticalOffset = _uiSettings.LabelVerticalOffset;

            lblKingdom.AutoSize = true;
            lblKingdom.Location = new Point(leftLabel, top + labelVerticalOffset);
            lblKingdom.Text = _uiSettings.KingdomLabelText;

            lblPhylum.AutoSize = true;
            lblPhylum.Location = new Point(leftLabel, top + rowHeight + labelVerticalOffset);
            lblPhylum.Text = _uiSettings.PhylumLabelText;

            lblClass.AutoSize = true;
            lblClass.Location = new Point(leftLabel, top + rowHeight * 2 + labelVerticalOffset);
            lblClass.Text = _uiSettings.ClassLabelText;

            lblOrder.AutoSize = true;
            lblOrder.Location = new Point(leftLabel, top + rowHeight * 3 + labelVerticalOffset);
            lblOrder.Text = _uiSettings.OrderLabelText;

            lblFamily.AutoSize = true;
            lblFamily.Location = new Point(leftLabel, top + rowHeight * 4 + labelVerticalOffset);
            lblFamily.Text = _uiSettings.FamilyLabelText;

            lblGenus.AutoSize = true;
            lblGenus.Location = new Point(leftLabel, top + rowHeight * 5 + labelVerticalOffset);
            lblGenus.Text = _uiSettings.GenusLabelText;

            lblSpecies.AutoSize = true;
            lblSpecies.Location = new Point(leftLabel, top + rowHeight * 6 + labelVerticalOffset);
            lblSpecies.Text = _uiSettings.SpeciesLabelText;

            cboKingdom.Location = new Point(leftCombo, top);
            cboKingdom.Size = new Size(comboWidth, comboHeight);

            cboPhylum.Location = new Point(leftCombo, top + rowHeight);
            cboPhylum.Size = new Size(comboWidth, comboHeight);

            cboClass.Location = new Point(leftCombo, top + rowHeight * 2);
            cboClass.Size = new Size(comboWidth, comboHeight);

            cboOrder.Location = new Point(leftCombo, top + rowHeight * 3);
            cboOrder.Size = new Size(comboWidth, comboHeight);

            cboFamily.Location = new Point(leftCombo, top + rowHeight * 4);
            cboFamily.Size = new Size(comboWidth, comboHeight);

            cboGenus.Location = new Point(leftCombo, top + rowHeight * 5);
            cboGenus.Size = new Size(comboWidth, comboHeight);

            cboSpecies.Location = new Point(leftCombo, top + rowHeight * 6);
            cboSpecies.Size = new Size(comboWidth, comboHeight);

            // The whole control takes its size from the settings rather than from its contents.
            Size = new Size(_uiSettings.ControlWidth, _uiSettings.ControlHeight);
        }

        /// <summary>
        /// Handles a user commit at one rank. When every other rank is empty and the changed rank
        /// is below Kingdom, it fills all the ancestors from the chosen entry's parent chain.
        /// Otherwise it refills only the next rank down and clears the ones below it. Either way it
        /// then writes names to the model and queues an auto-save.
        /// </summary>
        private void HandleComboChanged(TaxonomicRank changedLevel)
        {
            if (_isBinding)
                return;
            if (Model == null)
                return;

            EnsureModelGraph(Model);
            EnsureTaxonomyLoaded();

            // Checked before anything is repopulated, because the cascade below changes other
            // combos' selections.
            var otherRanksEmpty = AreOtherRanksEmpty(changedLevel);
            var selectedKey = GetSelectedValue(GetCombo(changedLevel));
            // A blank selection returns here, before the model is written or a save is queued.
            if (string.IsNullOrWhiteSpace(selectedKey))
                return;

            // Example: the user picks a genus while all other combos are empty. Its ParentKey
            // chain gives the family, order, class, phylum and kingdom, those six combos are
            // filled and selected, and Species is cleared.
            if (otherRanksEmpty && changedLevel != TaxonomicRank.Kingdom)
            {
                var lineage = ResolveLineageFromCombo(changedLevel, selectedKey);
                // When no kingdom can be reached through the parent chain, the UI is left
                // unchanged, but the current selections are still synced and saved below.
                if (lineage != null)
                {
                    _isBinding = true;
                    try
                    {
                        ApplyLineageToUi(lineage, changedLevel);
                    }
                    finally
                    {
                        _isBinding = false;
                    }
                }
            }
            else
            {
                // Covers any commit at Kingdom, and any commit while another rank already has a
                // selection.
                PopulateChildrenFromCombo(changedLevel);
            }

            SyncCustomUiStateToSection();
            QueueAutoSave(true);
        }

        /// <summary>
        /// Rebuilds the combos from Kingdom down to changedLevel. Each lower combo gets the
        /// children of the key just chosen above it, or an empty disabled list when that key is
        /// blank. The walk stops at changedLevel and clears the ranks below it, so those ranks are
        /// never filled from the lineage.
        /// </summary>
        private void ApplyLineageToUi(LineageKeys lineage, TaxonomicRank changedLevel)
        {
            PopulateKingdomCombo();
            // Starts each rank unselected, so a key that is not found leaves the rank at index -1
            // instead of keeping the first item.
            ResetSelectionIfBound(cboKingdom);
            SetComboByKey(cboKingdom, lineage.KingdomKey);

            if (changedLevel == TaxonomicRank.Kingdom)
            {
                ResetDependentCombos(TaxonomicRank.Kingdom);
                return;
            }

            // A blank ancestor key gives the child combo an empty, disabled list instead of
            // looking up children under an empty key.
            if (!string.IsNullOrWhiteSpace(lineage.KingdomKey))
                PopulatePhylaForKingdom(lineage.KingdomKey);
            else
                SetComboSource(cboPhylum, new List<TaxonEntry>(), false);

            ResetSelectionIfBound(cboPhylum);
            SetComboByKey(cboPhylum, lineage.PhylumKey);

            if (changedLevel == TaxonomicRank.Phylum)
            {
                ResetDependentCombos(TaxonomicRank.Phylum);
                return;
            }

            if (!string.IsNullOrWhiteSpace(lineage.PhylumKey))
                PopulateClassesForPhylum(lineage.PhylumKey);
            else
                SetComboSource(cboClass, new List<TaxonEntry>(), false);

            ResetSelectionIfBound(cboClass);
            SetComboByKey(cboClass, lineage.ClassKey);

            if (changedLevel == TaxonomicRank.Class)
            {
                ResetDependentCombos(TaxonomicRank.Class);
                return;
            }

            if (!string.IsNullOrWhiteSpace(lineage.ClassKey))
                PopulateOrdersForClass(lineage.ClassKey);
            else
                SetComboSource(cboOrder, new List<TaxonEntry>(), false);

            ResetSelectionIfBound(cboOrder);
            SetComboByKey(cboOrder, lineage.OrderKey);

            if (changedLevel == TaxonomicRank.Order)
            {
                ResetDependentCombos(TaxonomicRank.Order);
                return;
            }

            if (!string.IsNullOrWhiteSpace(lineage.OrderKey))
                PopulateFamiliesForOrder(lineage.OrderKey);
            else
                SetComboSource(cboFamily, new List<TaxonEntry>(), false);

            ResetSelectionIfBound(cboFamily);
            SetComboByKey(cboFamily, lineage.FamilyKey);

            if (changedLevel == TaxonomicRank.Family)
            {
                ResetDependentCombos(TaxonomicRank.Family);
                return;
            }

            if (!string.IsNullOrWhiteSpace(lineage.FamilyKey))
                PopulateGenusForFamily(lineage.FamilyKey);
            else
                SetComboSource(cboGenus, new List<TaxonEntry>(), false);

            ResetSelectionIfBound(cboGenus);
            SetComboByKey(cboGenus, lineage.GenusKey);

            if (changedLevel == TaxonomicRank.Genus)
            {
                ResetDependentCombos(TaxonomicRank.Genus);
                return;
            }

            if (!string.IsNullOrWhiteSpace(lineage.GenusKey))
                PopulateSpeciesForGenus(lineage.GenusKey);
            else
                SetComboSource(cboSpecies, new List<TaxonEntry>(), false);

            ResetSelectionIfBound(cboSpecies);
            SetComboByKey(cboSpecies, lineage.SpeciesKey);
        }

        /// <summary>
        /// A blank key, or one not present in the combo's list, leaves the combo with no selection.
        /// </summary>
        private void SetComboByKey(ComboBox combo, string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                combo.SelectedIndex = -1;
                return;
            }

            if (!TrySelectByKey(combo, key))
            {
                combo.SelectedIndex = -1;
            }
        }

        /// <summary>
        /// First tries the binding's own SelectedValue match. If the resulting value does not equal
        /// the key ignoring case, it scans the items for a TaxonEntry whose Key matches ignoring
        /// case. It returns false, with nothing selected, when the combo has no data source or no
        /// entry matches.
        /// </summary>
        private bool TrySelectByKey(ComboBox combo, string key)
        {
            if (combo.DataSource == null)
            {
                combo.SelectedIndex = -1;
                return false;
            }

            combo.SelectedValue = key;
            // The comparison reads SelectedValue back rather than trusting the assignment, so a
            // silent miss falls through to the manual scan.
            if (!string.Equals(combo.SelectedValue?.ToString(), key, StringComparison.OrdinalIgnoreCase))
            {
                for (var i = 0; i < combo.Items.Count; i++)
                {
                    if (combo.Items[i] is TaxonEntry n &&
                        string.Equals(n.Key, key, StringComparison.OrdinalIgnoreCase))
                    {
                        combo.SelectedIndex = i;
                        return true;
                    }
                }

                combo.SelectedIndex = -1;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Refills only the rank directly below changedLevel with the children of the newly
        /// selected key, then clears every rank below that one. For example, a new Class refills
        /// Orders and clears Family, Genus and Species. A blank selection clears everything below
        /// the changed rank instead.
        /// </summary>
        private void PopulateChildrenFromCombo(TaxonomicRank changedLevel)
        {
            switch (changedLevel)
            {
                case TaxonomicRank.Kingdom:
                {
                    var kingdomKey = GetSelectedValue(cboKingdom);
                    if (string.IsNullOrWhiteSpace(kingdomKey))
                    {
                        ResetDependentCombos(TaxonomicRank.Kingdom);
                        break;
                    }

                    PopulatePhylaForKingdom(kingdomKey);
                    ResetDependentCombos(TaxonomicRank.Phylum);
                    break;
                }
                case TaxonomicRank.Phylum:
                {
                    var phylumKey = GetSelectedValue(cboPhylum);
                    if (string.IsNullOrWhiteSpace(phylumKey))
                    {
                        ResetDependentCombos(TaxonomicRank.Phylum);
                        break;
                    }

                    PopulateClassesForPhylum(phylumKey);
                    ResetDependentCombos(TaxonomicRank.Class);
                    break;
                }
                case TaxonomicRank.Class:
                {
                    var classKey = GetSelectedValue(cboClass);
                    if (string.IsNullOrWhiteSpace(classKey))
                    {
                        ResetDependentCombos(TaxonomicRank.Class);
                        break;
                    }

                    PopulateOrdersForClass(classKey);
                    ResetDependentCombos(TaxonomicRank.Order);
                    break;
                }
                case TaxonomicRank.Order:
                {
                    var orderKey = GetSelectedValue(cboOrder);
                    if (string.IsNullOrWhiteSpace(orderKey))
                    {
                        ResetDependentCombos(TaxonomicRank.Order);
                        break;
                    }

                    PopulateFamiliesForOrder(orderKey);
                    ResetDependentCombos(TaxonomicRank.Family);
                    break;
                }
                case TaxonomicRank.Family:
                {
                    var familyKey = GetSelectedValue(cboFamily);
                    if (string.IsNullOrWhiteSpace(familyKey))
                    {
                        ResetDependentCombos(TaxonomicRank.Family);
                        break;
                    }

                    PopulateGenusForFamily(familyKey);
                    ResetDependentCombos(TaxonomicRank.Genus);
                    break;
                }
                case TaxonomicRank.Genus:
                {
                    var genusKey = GetSelectedValue(cboGenus);
                    if (string.IsNullOrWhiteSpace(genusKey))
                    {
                        ResetDependentCombos(TaxonomicRank.Genus);
                        break;
                    }

                    PopulateSpeciesForGenus(genusKey);
                    ResetDependentCombos(TaxonomicRank.Species);
                    break;
                }
                // Species has no child rank, so a commit there changes no other combo.
                case TaxonomicRank.Species:
                    break;
            }
        }

        /// <summary>
        /// Clears and disables every combo strictly below fromLevel; Species has nothing below it
        /// and so has no case.
        /// </summary>
        private void ResetDependentCombos(TaxonomicRank fromLevel)
        {
            switch (fromLevel)
            {
                case TaxonomicRank.Kingdom:
                    ClearCombo(cboPhylum);
                    ClearCombo(cboClass);
                    ClearCombo(cboOrder);
                    ClearCombo(cboFamily);
                    ClearCombo(cboGenus);
                    ClearCombo(cboSpecies);
                    break;
                case TaxonomicRank.Phylum:
                    ClearCombo(cboClass);
                    ClearCombo(cboOrder);
                    ClearCombo(cboFamily);
                    ClearCombo(cboGenus);
                    ClearCombo(cboSpecies);
                    break;
                case TaxonomicRank.Class:
                    ClearCombo(cboOrder);
                    ClearCombo(cboFamily);
                    ClearCombo(cboGenus);
                    ClearCombo(cboSpecies);
                    break;
                case TaxonomicRank.Order:
                    ClearCombo(cboFamily);
                    ClearCombo(cboGenus);
                    ClearCombo(cboSpecies);
                    break;
                case TaxonomicRank.Family:
                    ClearCombo(cboGenus);
                    ClearCombo(cboSpecies);
                    break;
                case TaxonomicRank.Genus:
                    ClearCombo(cboSpecies);
                    break;
            }
        }

        /// <summary>
        /// True when every combo other than the changed one has SelectedIndex below zero. For
        /// example, with only Genus selected and Genus as the changed rank, each check passes and
        /// the result is true.
        /// </summary>
        private bool AreOtherRanksEmpty(TaxonomicRank changedLevel)
        {
            if (changedLevel != TaxonomicRank.Kingdom && !IsNothingSelected(cboKingdom)) return false;
            if (changedLevel != TaxonomicRank.Phylum && !IsNothingSelected(cboPhylum)) return false;
            if (changedLevel != TaxonomicRank.Class && !IsNothingSelected(cboClass)) return false;
            if (changedLevel != TaxonomicRank.Order && !IsNothingSelected(cboOrder)) return false;
            if (changedLevel != TaxonomicRank.Family && !IsNothingSelected(cboFamily)) return false;
            if (changedLevel != TaxonomicRank.Genus && !IsNothingSelected(cboGenus)) return false;
            return changedLevel == TaxonomicRank.Species || IsNothingSelected(cboSpecies);
        }
        // ---------- helpers ----------

        private ComboBox GetCombo(TaxonomicRank level) => level switch
        {
            TaxonomicRank.Kingdom => cboKingdom,
            TaxonomicRank.Phylum => cboPhylum,
            TaxonomicRank.Class => cboClass,
            TaxonomicRank.Order => cboOrder,
            TaxonomicRank.Family => cboFamily,
            TaxonomicRank.Genus => cboGenus,
            TaxonomicRank.Species => cboSpecies,
            _ => cboKingdom
        };

        /// <summary>
        /// Returns the bound entry Key, or null when nothing is selected.
        /// </summary>
        private static string GetSelectedValue(ComboBox combo) =>
            combo.SelectedValue?.ToString();

        /// <summary>
        /// Returns the entry's display Name, which is what the model stores; null when nothing is
        /// selected.
        /// </summary>
        private static string GetSelectedText(ComboBox combo) =>
            (combo.SelectedItem as TaxonEntry)?.Name;

        /// <summary>
        /// Looks up the selected entry in its rank's cache, then follows ParentKey one rank up at a
        /// time to Kingdom. A missing link makes every rank above it null, and the result is null
        /// unless a kingdom is reached. Ranks below the selected one stay null, and SpeciesKey is
        /// set only when a species was chosen.
        /// </summary>
        private LineageKeys ResolveLineageFromCombo(TaxonomicRank level, string selectedKey)
        {
            TaxonEntry selectedNode = null;
            TaxonEntry genus = null;
            TaxonEntry family = null;
            TaxonEntry order = null;
            TaxonEntry @class = null;
            TaxonEntry phylum = null;
            TaxonEntry kingdom = null;

            switch (level)
            {
                case TaxonomicRank.Species:
                {
                    _speciesByKey.TryGetValue(selectedKey, out selectedNode);
                    genus = ResolveNodeByParentKey(_genusByKey, selectedNode?.ParentKey);
                    family = ResolveNodeByParentKey(_familyByKey, genus?.ParentKey);
                    order = ResolveNodeByParentKey(_orderByKey, family?.ParentKey);
                    @class = ResolveNodeByParentKey(_classByKey, order?.ParentKey);
                    phylum = ResolveNodeByParentKey(_phylumByKey, @class?.ParentKey);
                    kingdom = ResolveNodeByParentKey(_kingdomByKey, phylum?.ParentKey);
                    break;
                }
                case TaxonomicRank.Genus:
                {
                    _genusByKey.TryGetValue(selectedKey, out genus);
                    family = ResolveNodeByParentKey(_familyByKey, genus?.ParentKey);
                    order = ResolveNodeByParentKey(_orderByKey, family?.ParentKey);
                    @class = ResolveNodeByParentKey(_classByKey, order?.ParentKey);
                    phylum = ResolveNodeByParentKey(_phylumByKey, @class?.ParentKey);
                    kingdom = ResolveNodeByParentKey(_kingdomByKey, phylum?.ParentKey);
                    break;
                }
                case TaxonomicRank.Family:
                {
                    _familyByKey.TryGetValue(selectedKey, out family);
                    order = ResolveNodeByParentKey(_orderByKey, family?.ParentKey);
                    @class = ResolveNodeByParentKey(_classByKey, order?.ParentKey);
                    phylum = ResolveNodeByParentKey(_phylumByKey, @class?.ParentKey);
                    kingdom = ResolveNodeByParentKey(_kingdomByKey, phylum?.ParentKey);
                    break;
                }
                case TaxonomicRank.Order:
                {
                    _orderByKey.TryGetValue(selectedKey, out order);
                    @class = ResolveNodeByParentKey(_classByKey, order?.ParentKey);
                    phylum = ResolveNodeByParentKey(_phylumByKey, @class?.ParentKey);
                    kingdom = ResolveNodeByParentKey(_kingdomByKey, phylum?.ParentKey);
                    break;
                }
                case TaxonomicRank.Class:
                {
                    _classByKey.TryGetValue(selectedKey, out @class);
                    phylum = ResolveNodeByParentKey(_phylumByKey, @class?.ParentKey);
                    kingdom = ResolveNodeByParentKey(_kingdomByKey, phylum?.ParentKey);
                    break;
                }
                case TaxonomicRank.Phylum:
                {
                    _phylumByKey.TryGetValue(selectedKey, out phylum);
                    kingdom = ResolveNodeByParentKey(_kingdomByKey, phylum?.ParentKey);
                    break;
                }
                case TaxonomicRank.Kingdom:
                {
                    _kingdomByKey.TryGetValue(selectedKey, out kingdom);
                    break;
                }
            }

            if (kingdom == null)
                return null;

            return new LineageKeys
            {
                KingdomKey = kingdom.Key,
                PhylumKey = phylum?.Key,
                ClassKey = @class?.Key,
                OrderKey = order?.Key,
                FamilyKey = family?.Key,
                GenusKey = genus?.Key,
                SpeciesKey = selectedNode?.Key
            };
        }

        /// <summary>
        /// Trims the parent key before the lookup and returns null for a blank key, so a broken
        /// chain simply ends.
        /// </summary>
        private static TaxonEntry ResolveNodeByParentKey(
            Dictionary<string, TaxonEntry> byKey,
            string parentKey)
        {
            if (string.IsNullOrWhiteSpace(parentKey))
                return null;
            byKey.TryGetValue(parentKey.Trim(), out var node);
            return node;
        }

        /// <summary>
        /// Writes display names, not keys, for all seven ranks; an unselected rank overwrites the
        /// stored value with null. The caller must run EnsureModelGraph first so the section is not
        /// null.
        /// </summary>
        private void SetModelFromUi(MuseumSpecimenRecord model)
        {
            var sc = model.TaxonomyAndIdentification.ScientificClassification;
            sc.Kingdom = GetSelectedText(cboKingdom);
            sc.Phylum = GetSelectedText(cboPhylum);
            sc.Class = GetSelectedText(cboClass);
            sc.Order = GetSelectedText(cboOrder);
            sc.Family = GetSelectedText(cboFamily);
            sc.Genus = GetSelectedText(cboGenus);
            sc.Species = GetSelectedText(cboSpecies);
        }

        /// <summary>
        /// Matches the kingdom by name among all kingdoms, and each lower rank by name among the
        /// children of the key already resolved above it. At the first rank whose stored name does
        /// not match, it clears every rank below that one and stops. That rank keeps its freshly
        /// filled list with nothing selected. The kingdom list must already be filled, as
        /// RefreshEditorUiFromModel does before calling this.
        /// </summary>
        private void BindTaxonomyUiFromModel(MuseumSpecimenRecord model)
        {
            var sc = model.TaxonomyAndIdentification.ScientificClassification;

            // 1) Kingdom
            var kingdomKey = ResolveKeyByName(_kingdomByKey, sc.Kingdom);
            // An unknown or blank kingdom name leaves the whole classification unselected, and
            // every lower combo is cleared and disabled.
            if (string.IsNullOrWhiteSpace(kingdomKey))
            {
                ResetDependentCombos(TaxonomicRank.Kingdom);
                cboKingdom.SelectedIndex = -1;
                return;
            }

            SetComboByKey(cboKingdom, kingdomKey);
            PopulatePhylaForKingdom(kingdomKey);

            // 2) Phylum
            var phylumKey = ResolveChildKeyByName(_phylumByKingdom, kingdomKey, sc.Phylum);
            if (string.IsNullOrWhiteSpace(phylumKey))
            {
                ResetDependentCombos(TaxonomicRank.Phylum);
                return;
            }

            SetComboByKey(cboPhylum, phylumKey);
            PopulateClassesForPhylum(phylumKey);

            // 3) Class
            var classKey = ResolveChildKeyByName(_classByPhylum, phylumKey, sc.Class);
            if (string.IsNullOrWhiteSpace(classKey))
            {
                ResetDependentCombos(TaxonomicRank.Class);
                return;
            }

            SetComboByKey(cboClass, classKey);
            PopulateOrdersForClass(classKey);

            // 4) Order
            var orderKey = ResolveChildKeyByName(_orderByClass, classKey, sc.Order);
            if (string.IsNullOrWhiteSpace(orderKey))
            {
                ResetDependentCombos(TaxonomicRank.Order);
                return;
            }

            SetComboByKey(cboOrder, orderKey);
            PopulateFamiliesForOrder(orderKey);

            // 5) Family
            var familyKey = ResolveChildKeyByName(_familyByOrder, orderKey, sc.Family);
            if (string.IsNullOrWhiteSpace(familyKey))
            {
                ResetDependentCombos(TaxonomicRank.Family);
                return;
            }

            SetComboByKey(cboFamily, familyKey);
            PopulateGenusForFamily(familyKey);

            // 6) Genus
            var genusKey = ResolveChildKeyByName(_genusByFamily, familyKey, sc.Genus);
            if (string.IsNullOrWhiteSpace(genusKey))
            {
                ResetDependentCombos(TaxonomicRank.Genus);
                return;
            }

            SetComboByKey(cboGenus, genusKey);
            PopulateSpeciesForGenus(genusKey);

            // 7) Species
            var speciesKey = ResolveChildKeyByName(_speciesByGenus, genusKey, sc.Species);
            // The last rank needs no further filling; a null key from an unmatched name leaves
            // Species unselected.
            SetComboByKey(cboSpecies, speciesKey);
        }

        private static string ResolveKeyByName(
            Dictionary<string, TaxonEntry> byKey,
            string desiredName)
        {
            // A blank stored name resolves to no key.
            if (string.IsNullOrWhiteSpace(desiredName))
                return null;

            var normalized = desiredName.Trim();
            // When two entries share a name, whichever the dictionary yields first is used. Only
            // kingdoms, which have no parent, are resolved here; the lower ranks go through
            // ResolveChildKeyByName, so the same species name under two genera finds the right one.
            return byKey.Values
                .FirstOrDefault(n => string.Equals(n.Name, normalized, StringComparison.OrdinalIgnoreCase))
                ?.Key;
        }
        /// <summary>
        /// Matches on the display Name among the children of parentKey only, ignoring case and
        /// surrounding spaces.
        /// </summary>
        private static string ResolveChildKeyByName(
            Dictionary<string, List<TaxonEntry>> byParent,
            string parentKey,
            string desiredName)
        {
            // Returns null for a blank name, a blank parent key or a parent with no listed
            // children.
            if (string.IsNullOrWhiteSpace(desiredName) || string.IsNullOrWhiteSpace(parentKey) ||
                !byParent.TryGetValue(parentKey, out var list))
                return null;

            var normalized = desiredName.Trim();
            // The first match in the child list wins, and that list is in the order entries were
            // indexed, not the sorted display order.
            return list
                .FirstOrDefault(n => string.Equals(n.Name, normalized, StringComparison.OrdinalIgnoreCase))
                ?.Key;
        }

        /// <summary>
        /// Creates any missing nested parts of the record and keeps existing ones, so the code
        /// after it can reach ScientificClassification without null checks.
        /// </summary>
        private static void EnsureModelGraph(MuseumSpecimenRecord model)
        {
            model.TaxonomyAndIdentification ??= new CalteMex.Entities.TaxonomyAndIdentification();
            model.TaxonomyAndIdentification.ScientificClassification ??= new ScientificClassification();
            model.TaxonomyAndIdentification.TaxonomicIdentification ??=
                new CalteMex.Entities.TaxonomicIdentification();
        }

        /// <summary>
        /// DropDownList stops free text, so every selection is a TaxonEntry from the data source.
        /// The height and item-count options come from the current settings, which is why
        /// ApplySettings runs this again.
        /// </summary>
        private void ConfigureCombo(ComboBox combo)
        {
            combo.DropDownStyle = ComboBoxStyle.DropDownList;
            combo.DisplayMember = nameof(TaxonEntry.Name);
            combo.ValueMember = nameof(TaxonEntry.Key);
            combo.IntegralHeight = _uiSettings.ComboIntegralHeight;
            combo.MaxDropDownItems = _uiSettings.ComboMaxDropDownItems;
        }

        /// <summary>
        /// Kingdoms are sorted by Name and the combo is always enabled, even when the taxonomy is
        /// empty.
        /// </summary>
        private void PopulateKingdomCombo()
        {
            var list = _kingdomByKey.Values.OrderBy(k => k.Name).ToList();
            SetComboSource(cboKingdom, list, true);
        }

        /// <summary>
        /// A kingdom with no indexed phyla gives an empty, disabled combo; the same rule holds for
        /// each Populate method below.
        /// </summary>
        private void PopulatePhylaForKingdom(string kingdom)
        {
            List<TaxonEntry> list;
            if (!_phylumByKingdom.TryGetValue(kingdom, out list)) list = new List<TaxonEntry>();
            SetComboSource(cboPhylum, list.OrderBy(p => p.Name).ToList(), list.Count > 0);
        }

        private void PopulateClassesForPhylum(string phylum)
        {
            List<TaxonEntry> list;
            if (!_classByPhylum.TryGetValue(phylum, out list)) list = new List<TaxonEntry>();
            SetComboSource(cboClass, list.OrderBy(c => c.Name).ToList(), list.Count > 0);
        }

        private void PopulateOrdersForClass(string className)
        {
            List<TaxonEntry> list;
            if (!_orderByClass.TryGetValue(className, out list)) list = new List<TaxonEntry>();
            SetComboSource(cboOrder, list.OrderBy(o => o.Name).ToList(), list.Count > 0);
        }

        private void PopulateFamiliesForOrder(string order)
        {
            List<TaxonEntry> list;
            if (!_familyByOrder.TryGetValue(order, out list)) list = new List<TaxonEntry>();
            SetComboSource(cboFamily, list.OrderBy(f => f.Name).ToList(), list.Count > 0);
        }

        private void PopulateGenusForFamily(string family)
        {
            List<TaxonEntry> list;
            if (!_genusByFamily.TryGetValue(family, out list)) list = new List<TaxonEntry>();
            SetComboSource(cboGenus, list.OrderBy(g => g.Name).ToList(), list.Count > 0);
        }

        private void PopulateSpeciesForGenus(string genus)
        {
            List<TaxonEntry> list;
            if (!_speciesByGenus.TryGetValue(genus, out list)) list = new List<TaxonEntry>();
            SetComboSource(cboSpecies, list.OrderBy(s => s.Name).ToList(), list.Count > 0);
        }

        /// <summary>
        /// DataSource is cleared before Items.Clear because WinForms does not allow the item list
        /// to be changed while a data source is set. Binding a list selects its first item, so the
        /// index is reset to -1 afterwards. BeginUpdate and EndUpdate keep the combo from
        /// repainting during the swap.
        /// </summary>
        private void SetComboSource(ComboBox combo, List<TaxonEntry> nodes, bool enabled)
        {
            combo.BeginUpdate();
            try
            {
                combo.DataSource = null;
                combo.Items.Clear();
                combo.DisplayMember = nameof(TaxonEntry.Name);
                combo.ValueMember = nameof(TaxonEntry.Key);
                combo.DataSource = nodes;
                combo.SelectedIndex = -1;
                combo.Enabled = enabled;
            }
            finally
            {
                combo.EndUpdate();
            }
        }

        /// <summary>
        /// Runs once per path change. It clears the caches, loads all seven sections into the
        /// per-rank caches, then builds the parent indexes, which need every rank present first. If
        /// parsing throws, the flag stays false and the next call clears the caches and tries
        /// again.
        /// </summary>
        private void EnsureTaxonomyLoaded()
        {
            if (_taxonomyLoaded)
                return;

            ClearTaxonomyCaches();

            // A path outside the taxonomy folder or a missing file counts as loaded with empty
            // caches, so later calls do not retry until ApplySettings clears the flag.
            if (!CalteMex.Collections.CollectionDataPathProvider.IsWithinTaxonomyFolder(TaxonomyPath) ||
                !File.Exists(TaxonomyPath))
            {
                _taxonomyLoaded = true;
                return;
            }

            // Each call reads and parses the whole file again and keeps only its named section.
            LoadListSection(TaxonomyPath, "Kingdoms", _kingdomByKey);
            LoadListSection(TaxonomyPath, "Phyla", _phylumByKey);
            LoadListSection(TaxonomyPath, "Classes", _classByKey);
            LoadListSection(TaxonomyPath, "Orders", _orderByKey);
            LoadListSection(TaxonomyPath, "Families", _familyByKey);
            LoadListSection(TaxonomyPath, "Genera", _genusByKey);
            LoadListSection(TaxonomyPath, "Species", _speciesByKey);

            BuildHierarchyIndexes(_phylumByKey, _phylumByKingdom);
            BuildHierarchyIndexes(_classByKey, _classByPhylum);
            BuildHierarchyIndexes(_orderByKey, _orderByClass);
            BuildHierarchyIndexes(_familyByKey, _familyByOrder);
            BuildHierarchyIndexes(_genusByKey, _genusByFamily);
            BuildHierarchyIndexes(_speciesByKey, _speciesByGenus);

            _taxonomyLoaded = true;
        }

        /// <summary>
        /// Empties all fourteen dictionaries so that a reload cannot mix entries from an old file
        /// with entries from a new one.
        /// </summary>
        private void ClearTaxonomyCaches()
        {
            _kingdomByKey.Clear();
            _phylumByKey.Clear();
            _classByKey.Clear();
            _orderByKey.Clear();
            _familyByKey.Clear();
            _genusByKey.Clear();
            _speciesByKey.Clear();

            _phylumByKingdom.Clear();
            _classByPhylum.Clear();
            _orderByClass.Clear();
            _familyByOrder.Clear();
            _genusByFamily.Clear();
            _speciesByGenus.Clear();
        }

        // ---------- JSON parsing ----------
        //
        // Structure (per root JSON file):
        // {
        //   "Kingdoms": [ { "Key": ..., "Name": ..., "ParentKey": ..., "Author": ..., "Reference": ... }, ... ],
        //   "Phyla":    [ ... ParentKey = kingdom key ... ],
        //   "Classes":  [ ... ParentKey = phylum key ... ],
        //   "Orders":   [ ... ParentKey = class key ... ],
        //   "Families": [ ... ParentKey = order key ... ],
        //   "Genera":   [ ... ParentKey = family key ... ],
        //   "Species":  [ ... ParentKey = genus key ... ]
        // }

        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        /// <summary>
        /// Fills byKey from one top-level array of the JSON file. A missing section, or a section
        /// that is not an array, adds nothing. Entries with a blank Key are skipped. Key and Name
        /// are trimmed, a null Name becomes empty, and a blank ParentKey becomes null. A repeated
        /// key, even one differing only by case, overwrites the earlier entry.
        /// </summary>
        private static void LoadListSection(
            string filePath,
            string sectionName,
            Dictionary<string, TaxonEntry> byKey)
        {
            // This method rejects the same paths that EnsureTaxonomyLoaded screens out, but it
            // throws FileNotFoundException instead of returning.
            if (!CalteMex.Collections.CollectionDataPathProvider.IsWithinTaxonomyFolder(filePath) ||
                !File.Exists(filePath))
            {
                throw new FileNotFoundException(
                    "Taxonomy file is unavailable in the active collection: " + filePath,
                    filePath);
            }
            // Comments and trailing commas are accepted here, as they are in JsonOpts, so the
            // document and its sections parse under the same rules.
            using var doc = JsonDocument.Parse(File.ReadAllText(filePath),
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            if (!doc.RootElement.TryGetProperty(sectionName, out var arr) ||
                arr.ValueKind != JsonValueKind.Array)
                return;

            // The section is serialized back to raw text and deserialized with case-insensitive
            // property names, so "key" and "Key" both fill TaxonEntry.Key.
            var nodes = JsonSerializer.Deserialize<List<TaxonEntry>>(arr.GetRawText(), JsonOpts)
                        ?? new List<TaxonEntry>();

            foreach (var node in nodes)
            {
                if (string.IsNullOrWhiteSpace(node.Key))
                    continue;

                node.Key = node.Key.Trim();
                node.Name = (node.Name ?? "").Trim();
                node.ParentKey = string.IsNullOrWhiteSpace(node.ParentKey)
                    ? null
                    : node.ParentKey.Trim();

                // The dictionary's comparer ignores case, so entries "K1" and "k1" share one slot
                // and the later one is kept.
                byKey[node.Key] = node;
            }
        }

        // parentDict[parentKey] == list of child nodes
        private static void BuildHierarchyIndexes(
            Dictionary<string, TaxonEntry> byKey,
            Dictionary<string, List<TaxonEntry>> parentDict)
        {
            // Groups entries by ParentKey, skipping those without one. Children of a parent key
            // that no entry carries are still indexed, but no parent selection reaches them. Child
            // order follows dictionary enumeration, and the Populate methods sort it for display.
            foreach (var node in byKey.Values)
            {
                if (string.IsNullOrWhiteSpace(node.ParentKey))
                    continue;

                if (!parentDict.TryGetValue(node.ParentKey, out var list))
                {
                    list = new List<TaxonEntry>();
                    parentDict[node.ParentKey] = list;
                }

                list.Add(node);
            }
        }

        /// <summary>
        /// Clears the selection only when a list is bound; an unbound combo is left as it is.
        /// </summary>
        internal static void ResetSelectionIfBound(ComboBox combo)
        {
            if (combo.DataSource != null)
                combo.SelectedIndex = -1;
        }

        /// <summary>
        /// Unbinds, empties and disables the combo, so a rank below an unresolved parent cannot be
        /// picked.
        /// </summary>
        internal static void ClearCombo(ComboBox combo)
        {
            combo.DataSource = null;
            combo.Items.Clear();
            combo.SelectedIndex = -1;
            combo.Enabled = false;
        }

        /// <summary>
        /// True for index -1, which every reset in this class uses to mean no selection.
        /// </summary>
        internal static bool IsNothingSelected(ComboBox combo) => combo.SelectedIndex < 0;

        // ---------- shared taxonomy node ----------

        private sealed class TaxonEntry
        {
            // unified shape for all sections
            public string Key { get; set; } = "";
            /// <summary>
            /// Display text in the combo and the value written to the model; it is matched ignoring
            /// case when names are mapped back to keys.
            /// </summary>
            public string Name { get; set; } = "";
            /// <summary>
            /// Key of the entry's parent at the rank above; null once loaded when the JSON leaves
            /// it blank.
            /// </summary>
            public string ParentKey { get; set; }
            public string Author { get; set; }
            public string Reference { get; set; }

            /// <summary>
            /// Returns Name, so the entry shows its name wherever it is displayed without a
            /// DisplayMember.
            /// </summary>
            public override string ToString() => Name;
        }
        public sealed record TaxonLineage(
            string Kingdom,
            string Phylum,
            string Class,
            string Order,
            string Family,
            string Genus,
            string Species);

        /// <summary>
        /// Keys for one lineage, filled from the chosen entry upward; ranks below the chosen one
        /// stay null.
        /// </summary>
        private sealed class LineageKeys
        {
            public string KingdomKey;
            public string PhylumKey;
            public string ClassKey;
            public string OrderKey;
            public string FamilyKey;
            public string GenusKey;
            public string SpeciesKey;
        }

        public interface ITaxonomyLookup
        {
            TaxonLineage ResolveLineage(string rank, string value);
        }
        /// <summary>
        /// Ranks from top to bottom. Each switch in this class names its cases explicitly instead
        /// of relying on the numeric order.
        /// </summary>
        private enum TaxonomicRank
        {
            Kingdom,
            Phylum,
            Class,
            Order,
            Family,
            Genus,
            Species
        }
        /// <summary>
        /// Creates the labels and combos and places them through ApplyLayoutOnly. Every rank below
        /// Kingdom starts disabled until a parent is chosen.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            lblKingdom = new Label();
            lblPhylum = new Label();
            lblClass = new Label();
            lblOrder = new Label();
            lblFamily = new Label();
            lblGenus = new Label();
            lblSpecies = new Label();
            cboKingdom = new ComboBox();
            cboPhylum = new ComboBox();
            cboClass = new ComboBox();
            cboOrder = new ComboBox();
            cboFamily = new ComboBox();
            cboGenus = new ComboBox();
            cboSpecies = new ComboBox();
            SuspendLayout();
            // 
            // lblKingdom
            // 
            ApplyLayoutOnly();
            // 
            // cboPhylum
            // 
            cboPhylum.Enabled = false;
            // 
            // cboClass
            // 
            cboClass.Enabled = false;
            // 
            // cboOrder
            // 
            cboOrder.Enabled = false;
            // 
            // cboFamily
            // 
            cboFamily.Enabled = false;
            // 
            // cboGenus
            // 
            cboGenus.Enabled = false;
            // 
            // cboSpecies
            // 
            cboSpecies.Enabled = false;
            // 
            // ScientificClassificationViewControl
            // 
            Controls.Add(lblKingdom);
            Controls.Add(lblPhylum);
            Controls.Add(lblClass);
            Controls.Add(lblOrder);
            Controls.Add(lblFamily);
            Controls.Add(lblGenus);
            Controls.Add(lblSpecies);
            Controls.Add(cboKingdom);
            Controls.Add(cboPhylum);
            Controls.Add(cboClass);
            Controls.Add(cboOrder);
            Controls.Add(cboFamily);
            Controls.Add(cboGenus);
            Controls.Add(cboSpecies);
            Name = "ScientificClassificationViewControl";
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Disposes the designer container when disposing is true; the base call then handles the
        /// control and its child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                components?.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
