/*
 * Editor control for a record's identity section, made up of four text boxes and three profile
 * combo boxes stacked in rows whose sizes and labels come from runtime settings. The constructor
 * loads settings from the shared settings file, builds the layout, fills the profile lists and
 * then sets the model. The text boxes are bound to the section through a TextBoxBinder, while the
 * combos are written by the change handlers. Each UI refresh decides from the host form's type
 * name, or failing that the record's title and designation, whether this is a site editor. Only a
 * site editor gets the site title and enabled profile combos. Two flags mark updates made in code
 * so the handlers ignore them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Forms;
using CalteMex.Controls;
using CalteMex.Entities;
using CalteMex.Distribution;
using CalteMex.Collections;
using CalteMex.ProfileSupport;

namespace WinFormsMdiPrototype
{
    /// <summary>
    /// Reusable editor control for the composite RecordIdentity section.
    /// </summary>
    public partial class RecordIdentityControl : SectionEditorControlBase<MuseumSpecimenRecord, RecordIdentity>,
        ISaveRequestingEditor<MuseumSpecimenRecord>,
        IJsonSectionEditor<MuseumSpecimenRecord>
    {
        /// <summary>
        /// Container handed to the tooltip helpers and disposed together with the control.
        /// </summary>
        private IContainer components;

        private Label SectionTitle;

        private Label lbl_RecordTitle;
        private TextBox val_RecordTitle;

        private Label lbl_InventoryNumber;
        private TextBox val_InventoryNumber;

        private Label lbl_Designation;
        private TextBox val_Designation;

        private Label lbl_SummaryDisplayLabelShort;
        private TextBox val_SummaryDisplayLabelShort;

        private Label lbl_DropdownProfile;
        private ComboBox val_DropdownProfile;

        private Label lbl_GeologyProfile;
        private ComboBox val_GeologyProfile;

        private Label lbl_TaxonomyProfile;
        private ComboBox val_TaxonomyProfile;

        /// <summary>
        /// True while combos are refilled or reselected in code; the profile handlers return early
        /// when it is set.
        /// </summary>
        private bool _loadingProfileValues;
        /// <summary>
        /// This flag and the next are reset when the collection generation changes, which forces
        /// the next guarded load to rebuild that list.
        /// </summary>
        private bool _profileComboValuesLoaded;
        private bool _taxonomyComboValuesLoaded;
        /// <summary>
        /// True only inside RefreshEditorUiFromModel. It suppresses the taxonomy handler and the
        /// inventory-number propagation.
        /// </summary>
        private bool _refreshingIdentityUi;
        /// <summary>
        /// Folder captured at the last taxonomy list load; normalization and display paths resolve
        /// against it.
        /// </summary>
        private string _taxonomyFolder;
        /// <summary>
        /// Selection to fall back to when a chosen taxonomy file fails validation; null after the
        /// blank item is selected.
        /// </summary>
        private string _lastValidTaxonomyPath;

        public override bool IsEditorEnabled => Enabled && Visible;
        protected override bool RefreshOnEnter => false;

        #region Runtime settings

        /// <summary>
        /// Combo item pairing display text with a full path. ToString returns the display text,
        /// which is what the combo shows. Empty has a blank FullPath, which GetSelectedTaxonomyPath
        /// reports as null.
        /// </summary>
        private sealed class TaxonomyItem
        {
            public TaxonomyItem(string displayName, string fullPath)
            {
                DisplayName = displayName ?? string.Empty;
                FullPath = fullPath ?? string.Empty;
            }

            public string DisplayName { get; }
            public string FullPath { get; }

            public override string ToString()
            {
                return DisplayName;
            }

            public static TaxonomyItem Empty { get; } = new TaxonomyItem(string.Empty, string.Empty);
        }

        /// <summary>
        /// Layout and label settings. Initializers supply the defaults, and ApplyDefaults repairs
        /// values left null or out of range after deserialization.
        /// </summary>
        private sealed class RecordIdentitySettings2
        {
            public int SectionTitleY { get; set; }
            public int LabelOffsetX { get; set; } = 0;

            public int ValueTopAdjust { get; set; }

            public static RecordIdentitySettings2 CreateDefault()
            {
                RecordIdentitySettings2 settings = new RecordIdentitySettings2();
                settings.ApplyDefaults();
                return settings;
            }

            /// <summary>
            /// Replaces null strings and non-positive sizes. It also remaps specific numbers,
            /// StartY 50 to 46, RowHeight 32 to 29 and MultilineSpacing 8 to 4, so a settings file
            /// carrying those values gets the current layout. The offsets and top adjustments are
            /// not checked, so zero or negative values are kept.
            /// </summary>
            public void ApplyDefaults()
            {
                ControlName ??= "RecordIdentityControl";
                if (ControlWidth <= 0) ControlWidth = 520;
                if (FinalHeightPadding < 0) FinalHeightPadding = 1;

                SectionName ??= "RecordIdentity";
                SectionTitleText ??= "Record Identity";
                SiteSectionTitleText ??= "Site identity & configuration";
                SectionTitleFontFamily ??= "Segoe UI";
                if (SectionTitleFontSize <= 0) SectionTitleFontSize = 20;
                if (ValueOffsetX <= 0) ValueOffsetX = 110;
                if (StartY <= 0 || StartY == 50) StartY = 46;
                if (RowHeight <= 0 || RowHeight == 32) RowHeight = 29;
                if (ValueWidth <= 0) ValueWidth = 370;
                if (ControlHeight <= 0) ControlHeight = 27;
                if (MultilineSpacing < 0 || MultilineSpacing == 8) MultilineSpacing = 4;

                RecordTitleLabel ??= "Record title";
                if (RecordTitleHeight <= 0) RecordTitleHeight = 60;

                InventoryNumberLabel ??= "Inventory number";

                DesignationLabel ??= "Designation";
                if (DesignationHeight <= 0) DesignationHeight = 80;

                SummaryDisplayLabelShortLabel ??= "Summary label\r\n (short)";
                if (SummaryDisplayLabelShortHeight <= 0) SummaryDisplayLabelShortHeight = 60;

                DropdownProfileLabel ??= "Dropdown profile";
                GeologyProfileLabel ??= "Geology profile";
                TaxonomyProfileLabel ??= "Taxonomy JSON file";
                InvalidTaxonomyFileTitle ??= "Invalid taxonomy file";
            }

            public string ControlName { get; set; } = "RecordIdentityControl";
            public int ControlWidth { get; set; } = 520;
            public int FinalHeightPadding { get; set; } = 1;

            public string SectionName { get; set; } = "RecordIdentity";
            public string SectionTitleText { get; set; } = "Record Identity";
            public string SiteSectionTitleText { get; set; } = "Site identity & configuration";
            public string SectionTitleFontFamily { get; set; } = "Segoe UI";
            public float SectionTitleFontSize { get; set; } = 20f;
            public int SectionTitleOffsetX { get; set; } = -10;

            public int ValueOffsetX { get; set; } = 110;
            public int StartY { get; set; } = 46;
            public int RowHeight { get; set; } = 29;

            public int ValueWidth { get; set; } = 370;
            public int ControlHeight { get; set; } = 27;
            public int LabelTopAdjust { get; set; } = 5;
            public int MultilineSpacing { get; set; } = 4;

            public string RecordTitleLabel { get; set; } = "Record title";
            public int RecordTitleHeight { get; set; } = 60;

            public string InventoryNumberLabel { get; set; } = "Inventory number";

            public string DesignationLabel { get; set; } = "Designation";
            public int DesignationHeight { get; set; } = 80;

            public string SummaryDisplayLabelShortLabel { get; set; } = "Summary label\r\n (short)";
            public int SummaryDisplayLabelShortHeight { get; set; } = 60;

            public string DropdownProfileLabel { get; set; } = "Dropdown profile";
            public string GeologyProfileLabel { get; set; } = "Geology profile";
            public string TaxonomyProfileLabel { get; set; } = "Taxonomy JSON file";
            public string InvalidTaxonomyFileTitle { get; set; } = "Invalid taxonomy file";
        }

        /// <summary>
        /// Defaults are in place even before LoadRuntimeSettings runs.
        /// </summary>
        private RecordIdentitySettings2 _runtimeSettings = RecordIdentitySettings2.CreateDefault();
        /// <summary>
        /// -1 forces the first RefreshProfileControlsFromModel call to load both lists.
        /// </summary>
        private long _profileCatalogGeneration = -1;

        #endregion Runtime settings

        #region Constructor and Lifecycle

        /// <summary>
        /// Initializes a new instance of the <see cref="RecordIdentityControl"/> class.
        /// </summary>
        /// <param name="specimenRecord">The specimen record containing the section to display and edit.</param>
        public RecordIdentityControl(MuseumSpecimenRecord specimenRecord)
        {
            // Settings must be loaded before InitializeComponent, because every position, size and
            // label in the layout reads them.
            LoadRuntimeSettings();
            InitializeComponent();

            HandleCreated += RecordIdentityControl_HandleCreated;
            // The lists are filled before any model is set, so no stored value is preselected yet.
            // A null record is replaced by an empty one so the editor always has a model.
            RefreshProfileControlsFromModel();

            SetModel(specimenRecord ?? new MuseumSpecimenRecord());
        }

        #endregion Constructor and Lifecycle

        #region Binding

        /// <inheritdoc/>
        protected override TextBoxBinder<MuseumSpecimenRecord, RecordIdentity> CreateBinder()
        {
            // Getter and setter pair that lets the binder read the section and replace it on the
            // record.
            return new TextBoxBinder<MuseumSpecimenRecord, RecordIdentity>(
                specimen => specimen.RecordIdentity,
                (specimen, section) => specimen.RecordIdentity = section);
        }

        /// <inheritdoc/>
        protected override void ConfigureBindings(TextBoxBinder<MuseumSpecimenRecord, RecordIdentity> binder)
        {
            // Only the four text boxes are bound; the profile combos are written by their handlers
            // instead.
            binder.Bind(val_RecordTitle, s => s.RecordTitle);
            binder.Bind(val_InventoryNumber, s => s.InventoryNumber);
            binder.Bind(val_Designation, s => s.Designation);
            binder.Bind(val_SummaryDisplayLabelShort, s => s.SummaryDisplayLabelShort);
        }

        #endregion Binding

        /// <inheritdoc/>
        public override void SetModel(MuseumSpecimenRecord model)
        {
            base.SetModel(model);
        }

        #region UI Refresh

        /// <inheritdoc/>
        protected override void RefreshEditorUiFromModel()
        {
            // Skipped in the designer, where file and settings access would run inside the design
            // surface.
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime) return;

            _refreshingIdentityUi = true;
            try
            {
                RecordIdentity section = GetSectionOrNull();
                // The site decision is made again on every refresh, so moving the control to
                // another host form changes the title and combo enablement.
                bool site = IsFossilSiteEditor(section);

                SectionTitle.Text = site
                    ? _runtimeSettings.SiteSectionTitleText
                    : _runtimeSettings.SectionTitleText;

                ConfigureVocabularyProfilesForSiteEditor(site);

                val_RecordTitle.Text = section?.RecordTitle ?? string.Empty;
                val_InventoryNumber.Text = section?.InventoryNumber ?? string.Empty;
                val_Designation.Text = section?.Designation ?? string.Empty;
                val_SummaryDisplayLabelShort.Text = section?.SummaryDisplayLabelShort ?? string.Empty;
                // Set around the list refresh and reselection, then reset to false in the finally
                // block.
                _loadingProfileValues = true;
                try
                {
                    // Because of the generation cache, the lists may not be reloaded here. The
                    // explicit selections below still apply the current record's values, appending
                    // any value that is not listed.
                    RefreshProfileControlsFromModel();

                    string effectiveGeology = GetEffectiveGeologyProfileName(section);
                    SelectProfileValue(val_DropdownProfile, section?.DropdownProfile, allowBlank: false);
                    SelectProfileValue(val_GeologyProfile, effectiveGeology, allowBlank: false);
                    SelectTaxonomyProfileValue(section?.TaxonomyProfile);
                }
                finally
                {
                    _loadingProfileValues = false;
                }
            }
            finally
            {
                _refreshingIdentityUi = false;
            }
        }

        #endregion UI Refresh

        #region Gets/Adds Missing Elements

        /// <inheritdoc/>
        protected override RecordIdentity GetSectionOrNull()
        {
            return Model?.RecordIdentity;
        }

        /// <inheritdoc/>
        protected override RecordIdentity GetOrCreateSection()
        {
            // Returns null without a model. Otherwise it creates the section on demand so the
            // handlers always have something to write to.
            if (Model == null) return null;

            if (Model.RecordIdentity == null)
            {
                Model.RecordIdentity = new RecordIdentity();
            }

            return Model.RecordIdentity;
        }

        #endregion Gets/Adds Missing Elements

        #region Geology profile commit

        /// <summary>
        /// The host form's type name decides first: a name equal to or containing "SiteView" means
        /// site, and a specimen or classification name means not a site. Only when neither matches
        /// does the record text decide. Example: a host named "SpecimenEditForm" gives false even
        /// if the title contains "Site". With no form the name is empty, so title and designation
        /// decide.
        /// </summary>
        private bool IsFossilSiteEditor(RecordIdentity section)
        {
            string host = FindForm()?.GetType().Name ?? string.Empty;
            if (host.Equals("FossilSiteViewForm", StringComparison.OrdinalIgnoreCase)
                || host.Contains("SiteView", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (host.Equals("ScientificClassificationViewForm", StringComparison.OrdinalIgnoreCase)
                || host.Contains("Specimen", StringComparison.OrdinalIgnoreCase)
                || host.Contains("Classification", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string title = section?.RecordTitle ?? string.Empty;
            string designation = section?.Designation ?? string.Empty;
            return title.Contains("SITE", StringComparison.OrdinalIgnoreCase)
                || title.Contains("FOSSIL SITE", StringComparison.OrdinalIgnoreCase)
                || designation.Contains("SITE", StringComparison.OrdinalIgnoreCase);
        }

        private void ConfigureVocabularyProfilesForSiteEditor(bool site)
        {
            ConfigureProfileComboBox(val_DropdownProfile, site);
            ConfigureProfileComboBox(val_GeologyProfile, site);
            ConfigureTaxonomyProfileComboBox(site);
        }

        /// <summary>
        /// A disabled combo gets the Control back color so it reads as inactive; the fore color
        /// stays WindowText.
        /// </summary>
        private static void ConfigureProfileComboBox(ComboBox comboBox, bool enabled)
        {
            if (comboBox == null || comboBox.IsDisposed) return;

            comboBox.Enabled = enabled;
            comboBox.BackColor = enabled ? SystemColors.Window : SystemColors.Control;
            comboBox.ForeColor = SystemColors.WindowText;
        }

        private void ConfigureTaxonomyProfileComboBox(bool enabled)
        {
            if (val_TaxonomyProfile == null || val_TaxonomyProfile.IsDisposed) return;

            // The taxonomy row is shared by both editor types, but it is active
            // only when the host form reports the site editor identity.
            val_TaxonomyProfile.Enabled = enabled;
            val_TaxonomyProfile.BackColor = enabled ? SystemColors.Window : SystemColors.Control;
            val_TaxonomyProfile.ForeColor = SystemColors.WindowText;
        }

        /// <summary>
        /// Runs only for site editors. It tells the first LithostratigraphicControl found on the
        /// form to reread site identity from this section.
        /// </summary>
        private void RefreshEnclosingSiteIdentityControls()
        {
            if (Model == null) return;

            RecordIdentity section = GetSectionOrNull();
            if (!IsFossilSiteEditor(section)) return;

            Control hostForm = FindForm() ?? Parent;
            if (hostForm == null) return;

            foreach (Control control in EnumerateControlsRecursive(hostForm))
            {
                if (control is LithostratigraphicControl lithostratigraphicControl)
                {
                    lithostratigraphicControl.RefreshSiteIdentityFromRecordIdentity();
                    return;
                }
            }
        }

        /// <summary>
        /// Depth-first pre-order traversal: each child comes before its descendants, and siblings
        /// keep their Controls order.
        /// </summary>
        private static IEnumerable<Control> EnumerateControlsRecursive(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control descendant in EnumerateControlsRecursive(child))
                {
                    yield return descendant;
                }
            }
        }

        #endregion Geology profile commit

        #region Runtime settings loading

        /// <summary>
        /// Starts from defaults and overlays the "RecordIdentityControlSettings" object from the
        /// settings file when that file and property exist. Any read, parse or deserialization
        /// failure falls back to the defaults.
        /// </summary>
        private void LoadRuntimeSettings()
        {
            _runtimeSettings = RecordIdentitySettings2.CreateDefault();

            try
            {
                string path = CalteMexPaths.SettingsFilePath;
                if (!File.Exists(path)) return;

                string json = File.ReadAllText(path);

                using (JsonDocument document = JsonDocument.Parse(json))
                {
                    if (!document.RootElement.TryGetProperty("RecordIdentityControlSettings", out JsonElement settingElement))
                        return;

                    // Properties absent from the JSON keep their initializer values, and
                    // ApplyDefaults then repairs invalid ones.
                    RecordIdentitySettings2? loaded = JsonSerializer.Deserialize<RecordIdentitySettings2>(settingElement.GetRawText());
                    if (loaded == null) return;

                    loaded.ApplyDefaults();
                    _runtimeSettings = loaded;
                }
            }
            catch
            {
                _runtimeSettings = RecordIdentitySettings2.CreateDefault();
            }
        }

        #endregion Runtime settings loading

        #region Designer Code

        /// <inheritdoc/>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                components?.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the controls and lets LayoutBuilder place them row by row, advancing y each
        /// time. The control height is the final y plus padding unless a fixed height applies. With
        /// the defaults: StartY 46, record title 60+4 gives 110, inventory 29 gives 139,
        /// designation 80+4 gives 223, summary 60+4 gives 287, and three combo rows give 374, for a
        /// height of 375.
        /// </summary>
        private void InitializeComponent()
        {
            LayoutBuilder state = new LayoutBuilder();
            state.Owner = this;
            components = new Container();

            SectionTitle = new Label();
            lbl_RecordTitle = new Label();
            val_RecordTitle = new TextBox();
            lbl_InventoryNumber = new Label();
            val_InventoryNumber = new TextBox();
            lbl_Designation = new Label();
            val_Designation = new TextBox();
            lbl_SummaryDisplayLabelShort = new Label();
            val_SummaryDisplayLabelShort = new TextBox();
            lbl_DropdownProfile = new Label();
            val_DropdownProfile = new ComboBox();
            lbl_GeologyProfile = new Label();
            val_GeologyProfile = new ComboBox();
            lbl_TaxonomyProfile = new Label();
            val_TaxonomyProfile = new ComboBox();
            SuspendLayout();

            SectionTitle.AutoSize = true;
            SectionTitle.Font = new Font(
                _runtimeSettings.SectionTitleFontFamily,
                _runtimeSettings.SectionTitleFontSize);
            SectionTitle.Location = new Point(x_Label_Position + _runtimeSettings.SectionTitleOffsetX, _runtimeSettings.SectionTitleY);
            SectionTitle.Name = _runtimeSettings.SectionName;
            SectionTitle.Text = _runtimeSettings.SectionTitleText;
            SetToolTip(components, SectionTitle, SectionTitle.Name);

            state.xLabel = x_Label_Position + _runtimeSettings.LabelOffsetX;
            state.xValue = x_Label_Position + _runtimeSettings.ValueOffsetX;
            state.y = _runtimeSettings.StartY;
            state.row = _runtimeSettings.RowHeight;
            state.valueSize = new Size(_runtimeSettings.ValueWidth, _runtimeSettings.ControlHeight);

            state.AddTextRow(lbl_RecordTitle, val_RecordTitle, _runtimeSettings.RecordTitleLabel, 1, true, _runtimeSettings.RecordTitleHeight);
            state.AddTextRow(lbl_InventoryNumber, val_InventoryNumber, _runtimeSettings.InventoryNumberLabel, 2, multiline: false, height: 27);
            val_InventoryNumber.TextChanged += state.OnSiteIdentityChanged;
            state.AddTextRow(lbl_Designation,val_Designation,_runtimeSettings.DesignationLabel,3, true, _runtimeSettings.DesignationHeight);
            state.AddTextRow(lbl_SummaryDisplayLabelShort, val_SummaryDisplayLabelShort, _runtimeSettings.SummaryDisplayLabelShortLabel, 4, true, _runtimeSettings.SummaryDisplayLabelShortHeight);
            state.AddDropdownRow(lbl_DropdownProfile, val_DropdownProfile, _runtimeSettings.DropdownProfileLabel, 5);
            state.AddDropdownRow(lbl_GeologyProfile, val_GeologyProfile, _runtimeSettings.GeologyProfileLabel, 6);
            val_GeologyProfile.Validating += GeologyProfile_Validating;
            state.AddTaxonomyRow(lbl_TaxonomyProfile,val_TaxonomyProfile,_runtimeSettings.TaxonomyProfileLabel,7);

            Controls.Add(SectionTitle);
            Name = _runtimeSettings.ControlName;
            Size = new Size(_runtimeSettings.ControlWidth, _fix_Height ? _Height : state.y + _runtimeSettings.FinalHeightPadding);
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// A full refresh once the window handle exists, so values appear even if the model was set
        /// before the handle was created.
        /// </summary>
        private void RecordIdentityControl_HandleCreated(object sender, EventArgs e)
        {
            SafeRefreshFromModel();
        }

        /// <summary>
        /// The display name is relative to the cached taxonomy folder, so load the folder before
        /// creating items.
        /// </summary>
        private TaxonomyItem CreateTaxonomyFileItem(string fullPath)
        {
            return new TaxonomyItem(GetTaxonomyDisplayPath(fullPath, _taxonomyFolder), fullPath);
        }

        #endregion Designer Code

        /// <summary>
        /// Row-placement helper. xLabel and xValue are the two columns, y is the top of the next
        /// row and row is the single-line step. Each Add method offsets the label down by
        /// LabelTopAdjust and the value up by ValueTopAdjust, wires the handlers, adds both
        /// controls to Owner and advances y.
        /// </summary>
        private sealed class LayoutBuilder
        {
            public int xLabel;
            public int y;
            public RecordIdentityControl Owner;
            public int xValue;
            public Size valueSize;
            public int row;

            public void AddTextRow(Label lbl, TextBox val, string labelText, int tabIndex, bool multiline = false, int height = 27)
            {
                lbl.AutoSize = true;
                lbl.Location = new Point(xLabel, y + Owner._runtimeSettings.LabelTopAdjust);
                lbl.Text = labelText;

                val.Location = new Point(xValue, y - Owner._runtimeSettings.ValueTopAdjust);
                val.Size = multiline ? new Size(valueSize.Width, height) : valueSize;
                val.TabIndex = tabIndex;
                val.Multiline = multiline;
                val.TextChanged += Owner.Generic_TextBox_TextChanged;

                Owner.Controls.Add(lbl);
                Owner.Controls.Add(val);

                // A multiline row advances by its own height plus spacing. A single-line row
                // advances by row whatever height was passed.
                y += multiline ? (height + Owner._runtimeSettings.MultilineSpacing) : row;
            }
            public void AddTaxonomyRow(Label lbl, ComboBox cbx, string labelText, int tabIndex)
            {
                lbl.AutoSize = true;
                lbl.Location = new Point(xLabel, y + Owner._runtimeSettings.LabelTopAdjust);
                lbl.Text = labelText;

                cbx.Location = new Point(xValue, y - Owner._runtimeSettings.ValueTopAdjust);
                cbx.Size = valueSize;
                cbx.TabIndex = tabIndex;
                // DropDownList blocks typing, so only listed items can be selected.
                cbx.DropDownStyle = ComboBoxStyle.DropDownList;
                cbx.DisplayMember = "DisplayName";
                cbx.SelectedIndexChanged += Owner.TaxonomyProfile_SelectedIndexChanged;
                // Each opening of the list rescans the taxonomy folder, bypassing the loaded flag,
                // so files added since the last load appear.
                cbx.DropDown += OnTaxonomyDropDown;

                Owner.Controls.Add(lbl);
                Owner.Controls.Add(cbx);

                y += row;
            }

            public void OnTaxonomyDropDown(object sender, EventArgs e)
            {
                Owner.LoadTaxonomyProfileValuesCore();
            }

            public void AddDropdownRow(Label lbl, ComboBox cbx, string labelText, int tabIndex)
            {
                lbl.AutoSize = true;
                lbl.Location = new Point(xLabel, y + Owner._runtimeSettings.LabelTopAdjust);
                lbl.Text = labelText;

                cbx.Location = new Point(xValue, y - Owner._runtimeSettings.ValueTopAdjust);
                cbx.Size = valueSize;
                cbx.TabIndex = tabIndex;
                cbx.DropDownStyle = ComboBoxStyle.DropDownList;
                cbx.AutoCompleteMode = AutoCompleteMode.None;
                cbx.AutoCompleteSource = AutoCompleteSource.ListItems;
                cbx.SelectedIndexChanged += Owner.ProfileCombo_SelectedIndexChanged;
                // Opening either combo reloads both the dropdown and geology lists, keeping the
                // current selection or the record's value.
                cbx.DropDown += OnDropdownSelectionChanged;

                Owner.Controls.Add(lbl);
                Owner.Controls.Add(cbx);

                y += row;
            }

            public void OnDropdownSelectionChanged(object sender, EventArgs e)
            {
                Owner.LoadProfileComboValuesFromCollectionCore();
            }

            /// <summary>
            /// Ignored while the record loads and during RefreshEditorUiFromModel, so only user edits
            /// to the inventory number reach the lithostratigraphic editor.
            /// </summary>
            public void OnSiteIdentityChanged(object sender, EventArgs e)
            {
                // Loading is checked alongside _refreshingIdentityUi so text set while a record
                // loads does not reach the lithostratigraphic editor.
                if (Owner._refreshingIdentityUi || Owner.Loading) return;

                Owner.RefreshEnclosingSiteIdentityControls();
            }
        }
    }
}
