/*
 * Edits the Provenance section of a MuseumSpecimenRecord in a WinForms panel. Country,
 * province/state, site type, region and locality can each be picked from a combo box or typed into
 * a text box, and a checkbox switches between the two. Two ValueCache objects hold the value for
 * each mode, so switching modes does not lose the other mode's entries. A refresh rebuilds both
 * caches from the model, loads the combo lists from dropdown JSON (with geology localities merged
 * in), and pushes the cached values into the controls. A save writes the active mode's cache back
 * into the section. Layout and captions come from ControlSettings, which can be overridden from
 * the settings file.
 */
using CalteMex.Entities;
using CalteMex.Collections;
using CalteMex.Distribution;
using CalteMex.ProfileSupport;
using CalteMex.UI;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Text.Json;
using WinFormsMdiPrototype;

namespace CalteMex.Controls
{
    /// <summary>
    /// Hooks into SectionEditorControlBase through its overrides. SetModel and
    /// RefreshEditorUiFromModel load the section into the UI, and SyncCustomUiStateToSection writes
    /// the custom state back. The binder from CreateBinder covers only the two plain text boxes.
    /// </summary>
    public class ProvenanceControl :
        SectionEditorControlBase<MuseumSpecimenRecord, Provenance>,
        ISaveRequestingEditor<MuseumSpecimenRecord>,
        IJsonSectionEditor<MuseumSpecimenRecord>
    {
        /// <summary>
        /// Settings for layout, captions, tooltips, JSON property names and dropdown keys. Property
        /// initializers supply the defaults. ApplyDefaults repairs values that came out of a JSON
        /// override invalid.
        /// </summary>
        private sealed class ControlSettings
        {
            public string DropdownJsonPath { get; set; } = CollectionDataPathProvider.DropdownFolder ?? string.Empty;
            public string ControlName { get; set; } = nameof(ProvenanceControl);
            /// <summary>
            /// The control's height is derived from the final row position unless _fix_Height is
            /// set. With the defaults, Y starts at 50 and seven rows of 34 (five dropdowns, the
            /// hide checkbox, land owner) bring it to 288. The access description adds 94 for 382,
            /// and the padding of 1 gives 383.
            /// </summary>
            public int ControlWidth { get; set; } = 545;
            public int FinalHeightPadding { get; set; } = 1;

            public string SectionName { get; set; } = nameof(Provenance);
            public string SectionTitleText { get; set; } = nameof(Provenance);
            public string SectionTitleFontFamily { get; set; } = "Segoe UI";
            public float SectionTitleFontSize { get; set; } = 20f;
            public int SectionTitleY { get; set; } = 0;
            /// <summary>
            /// A negative offset puts the title 10 px left of the label column that starts at
            /// x_Label_Position.
            /// </summary>
            public int SectionTitleOffsetX { get; set; } = -10;
            public string FreeTextModeControlName { get; set; } = "chk_FreeTextMode";
            public string FreeTextModeText { get; set; } = "Text mode";
            public string FreeTextModeToolTip { get; set; } = "Switch between dropdown mode and free text mode.";
            public int FreeTextModeX { get; set; } = 390;
            public int FreeTextModeY { get; set; } = 12;

            /// <summary>
            /// Every value control starts at x_Label_Position plus this offset, so all rows line up
            /// in one column.
            /// </summary>
            public int ValueXOffset { get; set; } = 110;
            public int StartY { get; set; } = 50;
            public int RowHeight { get; set; } = 34;
            public int ControlHeight { get; set; } = 27;
            /// <summary>
            /// Each row's combo box and text box both use this width. This lets them sit exactly on
            /// top of each other, with only one visible depending on the mode. The same width also
            /// feeds UpdateComboWarningLayout.
            /// </summary>
            public int SwitchableControlWidth { get; set; } = 370;
            public int LabelYOffset { get; set; } = 3;
            public int WarningIconWidth { get; set; } = 18;
            public int WarningIconHeight { get; set; } = 18;
            public int WarningIconSpacing { get; set; } = 6;
            public int WarningIconYOffset { get; set; } = 4;
            /// <summary>
            /// The multiline box is 88 px tall but the layout advances 94, which leaves a 6 px gap
            /// below it before the final padding.
            /// </summary>
            public int AccessDescriptionHeight { get; set; } = 88;
            public int AccessDescriptionAdvance { get; set; } = 94;

            /// <summary>
            /// At layout time each warning tooltip reads "&lt;row label&gt;: " followed by this
            /// suffix. When a missing item is selected, the tooltip is replaced by
            /// MissingValueToolTipPrefix plus the quoted label.
            /// </summary>
            public string MissingGuidToolTipSuffix { get; set; } = "the saved GUID no longer exists in the dropdown. The original text is shown.";
            public string MissingValueToolTipPrefix { get; set; } = "Saved value not found in dropdown list. Displayed text:";
            public string MissingDropdownItemDescription { get; set; } = "Missing dropdown item";

            /// <summary>
            /// These names are passed to GenericDropdownLoader through DropdownDataSourceOptions,
            /// so the JSON property names the loader looks up can be changed here.
            /// </summary>
            public string DropdownsPropertyName { get; set; } = "Dropdowns";
            public string ItemsPropertyName { get; set; } = "Items";
            public string IdPropertyName { get; set; } = "Id";
            public string LabelPropertyName { get; set; } = "Label";
            public string DescriptionPropertyName { get; set; } = "Description";
            public string FieldsPropertyName { get; set; } = "Fields";

            public string LabelCountry { get; set; } = "Country";
            public string LabelProvinceState { get; set; } = "Province / State";
            public string LabelSiteType { get; set; } = "Site type";
            public string LabelRegion { get; set; } = "Region";
            public string LabelLocality { get; set; } = "Locality";
            public string HideSensitiveLocalityText { get; set; } = "Hide sensitive locality data when sharing";
            public string HideSensitiveLocalityToolTip { get; set; } = "Keep the full locality inside CalteMex, but remove exact locality, elevation, land owner/access details, GPS coordinates, and map data from public/mobile transfer copies.";
            public string LabelLandOwner { get; set; } = "Land owner";
            public string LabelAccessDescription { get; set; } = "Access description";

            /// <summary>
            /// Each key picks one list from the dropdown file. The Region and Locality keys also
            /// decide, by a case-insensitive match, which list gets geology localities merged in.
            /// </summary>
            public string DropdownKeyCountry { get; set; } = "Country";
            public string DropdownKeyProvinceState { get; set; } = "ProvinceState";
            public string DropdownKeySiteType { get; set; } = "SiteType";
            public string DropdownKeyRegion { get; set; } = "Region";
            public string DropdownKeyLocality { get; set; } = "Locality";

            public static ControlSettings CreateDefault()
            {
                ControlSettings settings = new ControlSettings();
                settings.ApplyDefaults();
                return settings;
            }

            /// <summary>
            /// Strings are reset only when null, so an empty string from JSON is kept. Sizes are
            /// reset when zero or negative. LabelYOffset, FinalHeightPadding and the warning
            /// spacing and offset are reset only when negative, so zero is allowed for them.
            /// SectionTitleY, SectionTitleOffsetX and the free-text checkbox position are not
            /// checked, so any value from JSON is kept.
            /// </summary>
            public void ApplyDefaults()
            {
                if (DropdownJsonPath == null) { DropdownJsonPath = string.Empty; }
                if (ControlName == null) { ControlName = nameof(ProvenanceControl); }
                if (ControlWidth <= 0) { ControlWidth = 545; }
                if (FinalHeightPadding < 0) { FinalHeightPadding = 1; }
                if (SectionName == null) { SectionName = nameof(Provenance); }
                if (SectionTitleText == null) { SectionTitleText = nameof(Provenance); }
                if (SectionTitleFontFamily == null) { SectionTitleFontFamily = "Segoe UI"; }
                if (SectionTitleFontSize <= 0f) { SectionTitleFontSize = 20f; }
                if (FreeTextModeControlName == null) { FreeTextModeControlName = "chk_FreeTextMode"; }
                if (FreeTextModeText == null) { FreeTextModeText = "Text mode"; }
                if (FreeTextModeToolTip == null) { FreeTextModeToolTip = "Switch between dropdown mode and free text mode."; }
                if (HideSensitiveLocalityText == null) { HideSensitiveLocalityText = "Hide sensitive locality data when sharing"; }
                if (HideSensitiveLocalityToolTip == null) { HideSensitiveLocalityToolTip = "Keep the full locality inside CalteMex, but remove exact locality, elevation, land owner/access details, GPS coordinates, and map data from public/mobile transfer copies."; }
                if (ValueXOffset <= 0) { ValueXOffset = 110; }
                if (StartY <= 0) { StartY = 50; }
                if (RowHeight <= 0) { RowHeight = 34; }
                if (ControlHeight <= 0) { ControlHeight = 27; }
                if (SwitchableControlWidth <= 0) { SwitchableControlWidth = 370; }
                if (LabelYOffset < 0) { LabelYOffset = 3; }
                if (WarningIconWidth <= 0) { WarningIconWidth = 18; }
                if (WarningIconHeight <= 0) { WarningIconHeight = 18; }
                if (WarningIconSpacing < 0) { WarningIconSpacing = 6; }
                if (WarningIconYOffset < 0) { WarningIconYOffset = 4; }
                if (AccessDescriptionHeight <= 0) { AccessDescriptionHeight = 88; }
                if (AccessDescriptionAdvance <= 0) { AccessDescriptionAdvance = 94; }
                if (MissingGuidToolTipSuffix == null) { MissingGuidToolTipSuffix = "the saved GUID no longer exists in the dropdown. The original text is shown."; }
                if (MissingValueToolTipPrefix == null) { MissingValueToolTipPrefix = "Saved value not found in dropdown list. Displayed text:"; }
                if (MissingDropdownItemDescription == null) { MissingDropdownItemDescription = "Missing dropdown item"; }
                if (DropdownsPropertyName == null) { DropdownsPropertyName = "Dropdowns"; }
                if (ItemsPropertyName == null) { ItemsPropertyName = "Items"; }
                if (IdPropertyName == null) { IdPropertyName = "Id"; }
                if (LabelPropertyName == null) { LabelPropertyName = "Label"; }
                if (DescriptionPropertyName == null) { DescriptionPropertyName = "Description"; }
                if (FieldsPropertyName == null) { FieldsPropertyName = "Fields"; }
                if (LabelCountry == null) { LabelCountry = "Country"; }
                if (LabelProvinceState == null) { LabelProvinceState = "Province / State"; }
                if (LabelSiteType == null) { LabelSiteType = "Site type"; }
                if (LabelRegion == null) { LabelRegion = "Region"; }
                if (LabelLocality == null) { LabelLocality = "Locality"; }
                if (LabelLandOwner == null) { LabelLandOwner = "Land owner"; }
                if (LabelAccessDescription == null) { LabelAccessDescription = "Access description"; }
                if (DropdownKeyCountry == null) { DropdownKeyCountry = "Country"; }
                if (DropdownKeyProvinceState == null) { DropdownKeyProvinceState = "ProvinceState"; }
                if (DropdownKeySiteType == null) { DropdownKeySiteType = "SiteType"; }
                if (DropdownKeyRegion == null) { DropdownKeyRegion = "Region"; }
                if (DropdownKeyLocality == null) { DropdownKeyLocality = "Locality"; }
            }
        }

        /// <summary>
        /// Starts with defaults and is replaced in the constructor by LoadRuntimeSettings. That
        /// call must run before InitializeComponent, because the layout reads these values.
        /// </summary>
        private ControlSettings _runtimeSettings = ControlSettings.CreateDefault();

        public override bool IsEditorEnabled
        {
            get
            {
                return base.IsEditorEnabled;
            }
        }

        /// <summary>
        /// Shared shape for the two mode caches. _dropdownCache holds the selected values, with Id
        /// and Label, plus their label text. _textCache holds the typed text, plus values whose Id
        /// is null.
        /// </summary>
        private sealed class ValueCache
        {
            public DropdownValue2 Country { get; set; }
            public DropdownValue2 ProvinceState { get; set; }
            public DropdownValue2 SiteType { get; set; }
            public DropdownValue2 Region { get; set; }
            public DropdownValue2 Locality { get; set; }
            public string CountryText { get; set; }
            public string ProvinceStateText { get; set; }
            public string SiteTypeText { get; set; }
            public string RegionText { get; set; }
            public string LocalityText { get; set; }
        }

        private IContainer components;
        private BindingSource museumSpecimenRecordBindingSource;
        private BindingSource museumSpecimenRecordBindingSource1;
        private Label SectionTitle;
        private ToolTip warningToolTip;
        private CheckBox chk_FreeTextMode;
        private Label lbl_Country;
        private ComboBox cbo_Country;
        private TextBox txt_Country;
        private PictureBox picWarn_Country;
        private Label lbl_ProvinceState;
        private ComboBox cbo_ProvinceState;
        private TextBox txt_ProvinceState;
        private PictureBox picWarn_ProvinceState;
        private Label lbl_SiteType;
        private ComboBox cbo_SiteType;
        private TextBox txt_SiteType;
        private PictureBox picWarn_SiteType;
        private Label lbl_Region;
        private ComboBox cbo_Region;
        private TextBox txt_Region;
        private PictureBox picWarn_Region;
        private Label lbl_Locality;
        private ComboBox cbo_Locality;
        private TextBox txt_Locality;
        private PictureBox picWarn_Locality;
        private CheckBox chk_HideSensitiveLocalityData;
        private Label lbl_LandOwner;
        private TextBox val_LandOwner;
        private Label lbl_AccessDescription;
        private TextBox val_AccessDescription;

        /// <summary>
        /// Set while PopulateUiFromCaches writes to the controls, so the combo, text box and mode
        /// checkbox handlers ignore those programmatic changes.
        /// </summary>
        private bool _loadingUi;
        /// <summary>
        /// Gate for EnsureCachesFromModel. Once set, the caches keep unsaved edits until
        /// ReloadCachesFromModel clears it.
        /// </summary>
        private bool _cachesInitialized;
        private bool _isFreeTextMode;
        /// <summary>
        /// Set once the combo lists are filled. SetModel clears it so the lists are reloaded from
        /// the new record's dropdown source.
        /// </summary>
        private bool _dynamicSourcesLoaded;
        private ValueCache _dropdownCache = new ValueCache();
        private ValueCache _textCache = new ValueCache();

        protected override bool RefreshOnEnter => false;

        /// <summary>
        /// A null record is replaced by an empty MuseumSpecimenRecord, so Model is not null after
        /// construction.
        /// </summary>
        public ProvenanceControl(MuseumSpecimenRecord specimenRecord)
        {
            LoadRuntimeSettings();
            InitializeComponent();
            SetModel(specimenRecord ?? new MuseumSpecimenRecord());
        }

        protected override TextBoxBinder<MuseumSpecimenRecord, Provenance> CreateBinder()
        {
            return new TextBoxBinder<MuseumSpecimenRecord, Provenance>(
                r => r.Provenance,
                (r, value) => r.Provenance = value);
        }

        /// <summary>
        /// Only land owner and access description go through the binder. The five switchable fields
        /// and the hide checkbox are written by SaveUiStateToModel.
        /// </summary>
        protected override void ConfigureBindings(TextBoxBinder<MuseumSpecimenRecord, Provenance> binder)
        {
            binder.Bind(val_LandOwner, s => s.LandOwner);
            binder.Bind(val_AccessDescription, s => s.AccessDescription);
        }

        /// <summary>
        /// The combo lists are reloaded on the next refresh when the control sits on a site view
        /// form, or when the current record's dropdown or geology source changed. Otherwise the
        /// lists already loaded are kept.
        /// </summary>
        public override void SetModel(MuseumSpecimenRecord model)
        {
            if (IsSiteProfile() || CurrentRecordSourceChanges.DropdownSourceChanged || CurrentRecordSourceChanges.GeologySourceChanged)
            {
                _dynamicSourcesLoaded = false;
            }

            base.SetModel(model);
        }

        /// <summary>
        /// Returns early in the designer, so no files are read there. Otherwise the caches are
        /// rebuilt from the model first, which also resets the view to dropdown mode. The lists are
        /// loaded next, so that PopulateUiFromCaches can select cached values in filled combo
        /// boxes.
        /// </summary>
        protected override void RefreshEditorUiFromModel()
        {
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
            {
                return;
            }

            ReloadCachesFromModel();
            EnsureDynamicSourcesLoaded();
            EnsureCachesFromModel();
            PopulateUiFromCaches();
        }

        protected override void SyncCustomUiStateToSection()
        {
            SaveUiStateToModel();
        }

        protected override Provenance GetSectionOrNull()
        {
            return Model?.Provenance;
        }

        /// <summary>
        /// Creates an empty Provenance on the model when the record has none, so a save always has
        /// a section to write into. With no model it returns null and the save does nothing.
        /// </summary>
        protected override Provenance GetOrCreateSection()
        {
            if (Model == null)
            {
                return null;
            }

            Model.Provenance ??= new Provenance();
            return Model.Provenance;
        }

        /// <summary>
        /// Lays out the rows top to bottom with a running Y. Each dropdown row puts a combo box and
        /// a hidden text box at the same spot with the same tab index. In dropdown mode, choosing
        /// an item updates _dropdownCache and copies the label into _textCache only if the text was
        /// blank or still matched the previous label. For example, with text "Sonora" and old label
        /// "Sonora", choosing "Chihuahua" updates the text too, but hand-typed text is kept. Typing
        /// in free-text mode updates _textCache, and adds an Id-less value to _dropdownCache only
        /// when that slot is empty.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();

            museumSpecimenRecordBindingSource = new BindingSource(components);
            museumSpecimenRecordBindingSource1 = new BindingSource(components);
            warningToolTip = new ToolTip(components);

            SectionTitle = new Label();
            chk_FreeTextMode = new CheckBox();

            lbl_Country = new Label();
            cbo_Country = new ComboBox();
            txt_Country = new TextBox();
            picWarn_Country = new PictureBox();

            lbl_ProvinceState = new Label();
            cbo_ProvinceState = new ComboBox();
            txt_ProvinceState = new TextBox();
            picWarn_ProvinceState = new PictureBox();

            lbl_SiteType = new Label();
            cbo_SiteType = new ComboBox();
            txt_SiteType = new TextBox();
            picWarn_SiteType = new PictureBox();

            lbl_Region = new Label();
            cbo_Region = new ComboBox();
            txt_Region = new TextBox();
            picWarn_Region = new PictureBox();

            lbl_Locality = new Label();
            cbo_Locality = new ComboBox();
            txt_Locality = new TextBox();
            picWarn_Locality = new PictureBox();
            chk_HideSensitiveLocalityData = new CheckBox();

            lbl_LandOwner = new Label();
            val_LandOwner = new TextBox();

            lbl_AccessDescription = new Label();
            val_AccessDescription = new TextBox();

            ((ISupportInitialize)museumSpecimenRecordBindingSource).BeginInit();
            ((ISupportInitialize)museumSpecimenRecordBindingSource1).BeginInit();
            ((ISupportInitialize)picWarn_Country).BeginInit();
            ((ISupportInitialize)picWarn_ProvinceState).BeginInit();
            ((ISupportInitialize)picWarn_SiteType).BeginInit();
            ((ISupportInitialize)picWarn_Region).BeginInit();
            ((ISupportInitialize)picWarn_Locality).BeginInit();
            SuspendLayout();

            museumSpecimenRecordBindingSource.DataSource = typeof(MuseumSpecimenRecord);
            museumSpecimenRecordBindingSource1.DataSource = typeof(MuseumSpecimenRecord);

            SectionTitle.AutoSize = true;
            SectionTitle.Font = new Font(_runtimeSettings.SectionTitleFontFamily, _runtimeSettings.SectionTitleFontSize);
            SectionTitle.Location = new Point(x_Label_Position + _runtimeSettings.SectionTitleOffsetX, _runtimeSettings.SectionTitleY);
            SectionTitle.Name = _runtimeSettings.SectionName;
            SectionTitle.Text = _runtimeSettings.SectionTitleText;
            SetToolTip(components, SectionTitle, SectionTitle.Name);

            chk_FreeTextMode.AutoSize = true;
            chk_FreeTextMode.Location = new Point(_runtimeSettings.FreeTextModeX, _runtimeSettings.FreeTextModeY);
            chk_FreeTextMode.Name = _runtimeSettings.FreeTextModeControlName;
            chk_FreeTextMode.Text = _runtimeSettings.FreeTextModeText;
            chk_FreeTextMode.CheckedChanged += chk_FreeTextMode_CheckedChanged;
            warningToolTip.SetToolTip(chk_FreeTextMode, ToolTipTextFormatter.Wrap(_runtimeSettings.FreeTextModeToolTip));

            int MyLabelXPosition = x_Label_Position;
            int MyValueXPosition = _runtimeSettings.ValueXOffset + x_Label_Position;
            int MyStartYPosition = _runtimeSettings.StartY;
            int MyRowHeight = _runtimeSettings.RowHeight;

            Size MyTextSize = new Size(_runtimeSettings.SwitchableControlWidth, _runtimeSettings.ControlHeight);
            Size MyComboSize = new Size(_runtimeSettings.SwitchableControlWidth, _runtimeSettings.ControlHeight);
            Size MyWarningSize = new Size(_runtimeSettings.WarningIconWidth, _runtimeSettings.WarningIconHeight);

            void ConfigureWarningIcon(PictureBox warningBox, string toolTipText)
            {
                warningBox.Size = MyWarningSize;
                warningBox.SizeMode = PictureBoxSizeMode.StretchImage;
                warningBox.Image = SystemIcons.Warning.ToBitmap();
                warningBox.Visible = false;
                warningBox.Cursor = Cursors.Help;
                warningToolTip.SetToolTip(warningBox, ToolTipTextFormatter.Wrap(toolTipText));
            }

            void AddTextRow(Label label, TextBox textBox, string labelText, int tabIndex)
            {
                label.AutoSize = true;
                label.Location = new Point(MyLabelXPosition, MyStartYPosition + _runtimeSettings.LabelYOffset);
                label.Text = labelText;

                textBox.Location = new Point(MyValueXPosition, MyStartYPosition);
                textBox.Size = MyTextSize;
                textBox.TabIndex = tabIndex;
                textBox.TextChanged += Generic_TextBox_TextChanged;

                Controls.Add(label);
                Controls.Add(textBox);
                MyStartYPosition += MyRowHeight;
            }

            void AddDropdownRow(
                Label label, ComboBox combo, TextBox textBox, PictureBox warningBox,
                string labelText, int tabIndex,
                Func<ValueCache, DropdownValue2> cacheGetter, Action<ValueCache, DropdownValue2> cacheSetter,
                Func<ValueCache, string> textGetter, Action<ValueCache, string> textSetter)
            {
                label.AutoSize = true;
                label.Location = new Point(MyLabelXPosition, MyStartYPosition + _runtimeSettings.LabelYOffset);
                label.Text = labelText;

                combo.Location = new Point(MyValueXPosition, MyStartYPosition);
                combo.Size = MyComboSize;
                combo.TabIndex = tabIndex;
                combo.DisplayMember = "Label";
                combo.ValueMember = "Id";
                combo.DropDownStyle = ComboBoxStyle.DropDownList;

                textBox.Location = new Point(MyValueXPosition, MyStartYPosition);
                textBox.Size = MyTextSize;
                textBox.TabIndex = tabIndex;
                textBox.Visible = false;
                textBox.TextChanged += Generic_TextBox_TextChanged;

                ConfigureWarningIcon(warningBox, labelText + ": " + _runtimeSettings.MissingGuidToolTipSuffix);
                warningBox.Location = new Point(combo.Right + _runtimeSettings.WarningIconSpacing, MyStartYPosition + _runtimeSettings.WarningIconYOffset);
                UpdateComboWarningLayout(combo, warningBox, _runtimeSettings.SwitchableControlWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);

                combo.SelectedIndexChanged += (sender, e) =>
                {
                    if (_loadingUi || _isFreeTextMode)
                    {
                        return;
                    }

                    DropdownValue2 selected = DropdownUiHelper2.GetSelectedDropdownValue(combo);
                    string previousLabel = cacheGetter(_dropdownCache)?.Label;
                    cacheSetter(_dropdownCache, CloneDropdownValue(selected));

                    if (string.IsNullOrWhiteSpace(textGetter(_textCache)) ||
                        string.Equals(textGetter(_textCache), previousLabel, StringComparison.Ordinal))
                    {
                        textSetter(_textCache, selected?.Label);
                    }

                    DropdownItem2 selectedItem = combo.SelectedItem as DropdownItem2;
                    warningBox.Visible = selectedItem != null && selectedItem.IsMissing;

                    if (warningBox.Visible)
                    {
                        var item = combo.SelectedItem as DropdownItem2;
                        if (item != null)
                        {
                            warningToolTip.SetToolTip(warningBox,
                                ToolTipTextFormatter.Wrap(
                                    $"{_runtimeSettings.MissingValueToolTipPrefix} \"{item.Label}\""));
                        }
                    }

                    UpdateComboWarningLayout(combo, warningBox, _runtimeSettings.SwitchableControlWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);
                };

                textBox.TextChanged += (sender, e) =>
                {
                    if (_loadingUi || !_isFreeTextMode)
                    {
                        return;
                    }

                    textSetter(_textCache, textBox.Text);

                    if (cacheGetter(_dropdownCache) == null && !string.IsNullOrWhiteSpace(textBox.Text))
                    {
                        cacheSetter(_dropdownCache, new DropdownValue2 { Id = null, Label = textBox.Text });
                    }
                };

                Controls.Add(label);
                Controls.Add(combo);
                Controls.Add(textBox);
                Controls.Add(warningBox);
                MyStartYPosition += MyRowHeight;
            }

            AddDropdownRow(
                lbl_Country, cbo_Country, txt_Country, picWarn_Country,
                _runtimeSettings.LabelCountry, 1,
                c => c.Country, (c, v) => c.Country = v,
                c => c.CountryText, (c, v) => c.CountryText = v);

            AddDropdownRow(
                lbl_ProvinceState, cbo_ProvinceState, txt_ProvinceState, picWarn_ProvinceState,
                _runtimeSettings.LabelProvinceState, 2,
                c => c.ProvinceState, (c, v) => c.ProvinceState = v,
                c => c.ProvinceStateText, (c, v) => c.ProvinceStateText = v);

            AddDropdownRow(
                lbl_SiteType, cbo_SiteType, txt_SiteType, picWarn_SiteType,
                _runtimeSettings.LabelSiteType, 3,
                c => c.SiteType, (c, v) => c.SiteType = v,
                c => c.SiteTypeText, (c, v) => c.SiteTypeText = v);

            AddDropdownRow(
                lbl_Region, cbo_Region, txt_Region, picWarn_Region,
                _runtimeSettings.LabelRegion, 4,
                c => c.Region, (c, v) => c.Region = v,
                c => c.RegionText, (c, v) => c.RegionText = v);

            AddDropdownRow(
                lbl_Locality, cbo_Locality, txt_Locality, picWarn_Locality,
                _runtimeSettings.LabelLocality, 5,
                c => c.Locality, (c, v) => c.Locality = v,
                c => c.LocalityText, (c, v) => c.LocalityText = v);

            chk_HideSensitiveLocalityData.AutoSize = true;
            chk_HideSensitiveLocalityData.Location = new Point(MyValueXPosition, MyStartYPosition + _runtimeSettings.LabelYOffset);
            chk_HideSensitiveLocalityData.Name = "chk_HideSensitiveLocalityData";
            chk_HideSensitiveLocalityData.Text = _runtimeSettings.HideSensitiveLocalityText;
            chk_HideSensitiveLocalityData.TabIndex = 6;
            warningToolTip.SetToolTip(chk_HideSensitiveLocalityData, ToolTipTextFormatter.Wrap(_runtimeSettings.HideSensitiveLocalityToolTip));
            Controls.Add(chk_HideSensitiveLocalityData);
            MyStartYPosition += MyRowHeight;

            AddTextRow(lbl_LandOwner, val_LandOwner, _runtimeSettings.LabelLandOwner, 7);

            lbl_AccessDescription.AutoSize = true;
            lbl_AccessDescription.Location = new Point(MyLabelXPosition, MyStartYPosition + _runtimeSettings.LabelYOffset);
            lbl_AccessDescription.Text = _runtimeSettings.LabelAccessDescription;

            val_AccessDescription.Location = new Point(MyValueXPosition, MyStartYPosition);
            val_AccessDescription.Size = new Size(_runtimeSettings.SwitchableControlWidth, _runtimeSettings.AccessDescriptionHeight);
            val_AccessDescription.Multiline = true;
            val_AccessDescription.ScrollBars = ScrollBars.Vertical;
            val_AccessDescription.AcceptsReturn = true;
            val_AccessDescription.TabIndex = 8;
            val_AccessDescription.TextChanged += Generic_TextBox_TextChanged;

            Controls.Add(lbl_AccessDescription);
            Controls.Add(val_AccessDescription);

            MyStartYPosition += _runtimeSettings.AccessDescriptionAdvance;

            Controls.Add(SectionTitle);
            Controls.Add(chk_FreeTextMode);

            Name = _runtimeSettings.ControlName;
            Size = new Size(_runtimeSettings.ControlWidth, _fix_Height ? _Height : MyStartYPosition + _runtimeSettings.FinalHeightPadding);

            ((ISupportInitialize)museumSpecimenRecordBindingSource).EndInit();
            ((ISupportInitialize)museumSpecimenRecordBindingSource1).EndInit();
            ((ISupportInitialize)picWarn_Country).EndInit();
            ((ISupportInitialize)picWarn_ProvinceState).EndInit();
            ((ISupportInitialize)picWarn_SiteType).EndInit();
            ((ISupportInitialize)picWarn_Region).EndInit();
            ((ISupportInitialize)picWarn_Locality).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Each of the five lists resolves the dropdown file path separately through
        /// GetDynamicDropdownItems. The flag is set afterwards, so later refreshes skip the reload
        /// until SetModel clears it again.
        /// </summary>
        private void EnsureDynamicSourcesLoaded()
        {
            if (_dynamicSourcesLoaded)
            {
                return;
            }

            cbo_Country.ReloadComboItems(GetDynamicDropdownItems(_runtimeSettings.DropdownKeyCountry));
            cbo_ProvinceState.ReloadComboItems(GetDynamicDropdownItems(_runtimeSettings.DropdownKeyProvinceState));
            cbo_SiteType.ReloadComboItems(GetDynamicDropdownItems(_runtimeSettings.DropdownKeySiteType));
            cbo_Region.ReloadComboItems(GetDynamicDropdownItems(_runtimeSettings.DropdownKeyRegion));
            cbo_Locality.ReloadComboItems(GetDynamicDropdownItems(_runtimeSettings.DropdownKeyLocality));

            _dynamicSourcesLoaded = true;
        }

        /// <summary>
        /// Ignored while PopulateUiFromCaches sets the checkbox. Otherwise the caches are built if
        /// needed, and the blanks in the target mode's cache are filled from the other cache before
        /// the UI is redrawn. PopulateUiFromCaches sets Checked again, but _loadingUi stops that
        /// from re-entering this handler.
        /// </summary>
        private void chk_FreeTextMode_CheckedChanged(object sender, EventArgs e)
        {
            if (_loadingUi)
            {
                return;
            }

            EnsureCachesFromModel();

            _isFreeTextMode = chk_FreeTextMode.Checked;

            if (_isFreeTextMode)
            {
                CopyDropdownCacheToTextCache();
            }
            else
            {
                CopyTextCacheToDropdownCache();
            }

            ApplyModeToUi();
            PopulateUiFromCaches();
        }

        /// <summary>
        /// Starts from defaults. A missing settings file, a missing "ProvenanceControlSettings"
        /// property or a JSON null leaves the defaults in place. Any exception during reading or
        /// parsing also falls back to fresh defaults.
        /// </summary>
        private void LoadRuntimeSettings()
        {
            _runtimeSettings = ControlSettings.CreateDefault();

            try
            {
                string settingsPath = CalteMexPaths.SettingsFilePath;

                if (!File.Exists(settingsPath))
                {
                    return;
                }

                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(settingsPath));

                if (!document.RootElement.TryGetProperty("ProvenanceControlSettings", out JsonElement controlElement))
                {
                    return;
                }

                // Properties absent from the JSON keep their initializer values, while an explicit
                // null overrides them and is repaired by ApplyDefaults below.
                ControlSettings settings = JsonSerializer.Deserialize<ControlSettings>(controlElement.GetRawText());

                if (settings == null)
                {
                    return;
                }

                settings.ApplyDefaults();
                _runtimeSettings = settings;
            }
            catch
            {
                _runtimeSettings = ControlSettings.CreateDefault();
            }
        }

        /// <summary>
        /// Uses the profile-specific dropdown file when one is resolved. Otherwise it picks a file
        /// from the dropdown folder using the geology locality label, which may be null. Any
        /// exception yields null, which GetDynamicDropdownItems turns into an empty path.
        /// </summary>
        private string ResolveDropdownPath()
        {
            try
            {
                string dropdownFile = ProfileAwareDropdownResolver.ResolveDropdownProfileFile(Model);
                if (!string.IsNullOrWhiteSpace(dropdownFile))
                {
                    return dropdownFile;
                }

                string localityLabel = Model?.GeologyAndContext?.Lithostratigraphy?.Locality?.Label;
                return GenericDropdownLoader.ResolveDropdownJsonPath(
                    CollectionDataPathProvider.DropdownFolder,
                    localityLabel);
            }
            catch
            {
                return null;
            }
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Forces a rebuild from the model, which discards cache edits not yet saved and returns
        /// the view to dropdown mode.
        /// </summary>
        private void ReloadCachesFromModel()
        {
            _cachesInitialized = false;
            EnsureCachesFromModel();
        }

        /// <summary>
        /// Both caches start from the same saved labels. The text cache's values carry a null Id,
        /// so switching to free-text mode shows the saved labels as plain text. _isFreeTextMode is
        /// reset to false, so a freshly loaded record always opens in dropdown mode.
        /// </summary>
        private void EnsureCachesFromModel()
        {
            if (_cachesInitialized)
            {
                return;
            }

            Provenance provenance = GetSectionOrNull();

            _dropdownCache = new ValueCache
            {
                Country = CloneDropdownValue(provenance?.Country),
                ProvinceState = CloneDropdownValue(provenance?.ProvinceState),
                SiteType = CloneDropdownValue(provenance?.SiteType),
                Region = CloneDropdownValue(provenance?.Region),
                Locality = CloneDropdownValue(provenance?.Locality),

                CountryText = provenance?.Country?.Label,
                ProvinceStateText = provenance?.ProvinceState?.Label,
                SiteTypeText = provenance?.SiteType?.Label,
                RegionText = provenance?.Region?.Label,
                LocalityText = provenance?.Locality?.Label
            };

            _textCache = new ValueCache
            {
                CountryText = provenance?.Country?.Label,
                ProvinceStateText = provenance?.ProvinceState?.Label,
                SiteTypeText = provenance?.SiteType?.Label,
                RegionText = provenance?.Region?.Label,
                LocalityText = provenance?.Locality?.Label,

                Country = new DropdownValue2 { Id = null, Label = provenance?.Country?.Label },
                ProvinceState = new DropdownValue2 { Id = null, Label = provenance?.ProvinceState?.Label },
                SiteType = new DropdownValue2 { Id = null, Label = provenance?.SiteType?.Label },
                Region = new DropdownValue2 { Id = null, Label = provenance?.Region?.Label },
                Locality = new DropdownValue2 { Id = null, Label = provenance?.Locality?.Label }
            };

            _isFreeTextMode = false;
            _cachesInitialized = true;
        }

        /// <summary>
        /// The finally block clears _loadingUi even if a selection throws, so the handlers are not
        /// left disabled. The hide checkbox, land owner and access description are read straight
        /// from the section rather than from the caches.
        /// </summary>
        private void PopulateUiFromCaches()
        {
            _loadingUi = true;
            try
            {
                chk_FreeTextMode.Checked = _isFreeTextMode;

                ApplyModeToUi();

                ApplyDropdownSelection(cbo_Country, picWarn_Country, _dropdownCache.Country);
                ApplyDropdownSelection(cbo_ProvinceState, picWarn_ProvinceState, _dropdownCache.ProvinceState);
                ApplyDropdownSelection(cbo_SiteType, picWarn_SiteType, _dropdownCache.SiteType);
                ApplyDropdownSelection(cbo_Region, picWarn_Region, _dropdownCache.Region);
                ApplyDropdownSelection(cbo_Locality, picWarn_Locality, _dropdownCache.Locality);

                txt_Country.Text = _textCache.CountryText ?? string.Empty;
                txt_ProvinceState.Text = _textCache.ProvinceStateText ?? string.Empty;
                txt_SiteType.Text = _textCache.SiteTypeText ?? string.Empty;
                txt_Region.Text = _textCache.RegionText ?? string.Empty;
                txt_Locality.Text = _textCache.LocalityText ?? string.Empty;

                Provenance provenance = GetSectionOrNull();
                chk_HideSensitiveLocalityData.Checked = provenance?.HideSensitiveLocalityData ?? false;
                val_LandOwner.Text = provenance?.LandOwner ?? string.Empty;
                val_AccessDescription.Text = provenance?.AccessDescription ?? string.Empty;
            }
            finally
            {
                _loadingUi = false;
            }
        }

        /// <summary>
        /// In free-text mode all warning icons are hidden. In dropdown mode their visibility is
        /// left to ApplyDropdownSelection and the combo handlers, and only their layout is updated
        /// here.
        /// </summary>
        private void ApplyModeToUi()
        {
            bool dropdownMode = !_isFreeTextMode;

            cbo_Country.Visible = dropdownMode;
            cbo_ProvinceState.Visible = dropdownMode;
            cbo_SiteType.Visible = dropdownMode;
            cbo_Region.Visible = dropdownMode;
            cbo_Locality.Visible = dropdownMode;

            txt_Country.Visible = !dropdownMode;
            txt_ProvinceState.Visible = !dropdownMode;
            txt_SiteType.Visible = !dropdownMode;
            txt_Region.Visible = !dropdownMode;
            txt_Locality.Visible = !dropdownMode;

            if (!dropdownMode)
            {
                picWarn_Country.Visible = false;
                picWarn_ProvinceState.Visible = false;
                picWarn_SiteType.Visible = false;
                picWarn_Region.Visible = false;
                picWarn_Locality.Visible = false;
            }

            UpdateComboWarningLayout(cbo_Country, picWarn_Country, _runtimeSettings.SwitchableControlWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);
            UpdateComboWarningLayout(cbo_ProvinceState, picWarn_ProvinceState, _runtimeSettings.SwitchableControlWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);
            UpdateComboWarningLayout(cbo_SiteType, picWarn_SiteType, _runtimeSettings.SwitchableControlWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);
            UpdateComboWarningLayout(cbo_Region, picWarn_Region, _runtimeSettings.SwitchableControlWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);
            UpdateComboWarningLayout(cbo_Locality, picWarn_Locality, _runtimeSettings.SwitchableControlWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);
        }

        /// <summary>
        /// Fills only blank text entries. For example, typed text "Baja" stays even if the dropdown
        /// holds "Sonora", while an empty Region text takes the dropdown label.
        /// </summary>
        private void CopyDropdownCacheToTextCache()
        {
            _textCache.CountryText = string.IsNullOrWhiteSpace(_textCache.CountryText) ? _dropdownCache.Country?.Label : _textCache.CountryText;
            _textCache.ProvinceStateText = string.IsNullOrWhiteSpace(_textCache.ProvinceStateText) ? _dropdownCache.ProvinceState?.Label : _textCache.ProvinceStateText;
            _textCache.SiteTypeText = string.IsNullOrWhiteSpace(_textCache.SiteTypeText) ? _dropdownCache.SiteType?.Label : _textCache.SiteTypeText;
            _textCache.RegionText = string.IsNullOrWhiteSpace(_textCache.RegionText) ? _dropdownCache.Region?.Label : _textCache.RegionText;
            _textCache.LocalityText = string.IsNullOrWhiteSpace(_textCache.LocalityText) ? _dropdownCache.Locality?.Label : _textCache.LocalityText;
        }

        /// <summary>
        /// Only empty dropdown slots get the typed text, wrapped as a value with a null Id. An
        /// existing selection is not replaced by text typed in free-text mode.
        /// </summary>
        private void CopyTextCacheToDropdownCache()
        {
            if (_dropdownCache.Country == null && !string.IsNullOrWhiteSpace(_textCache.CountryText))
            {
                _dropdownCache.Country = new DropdownValue2 { Id = null, Label = _textCache.CountryText };
            }

            if (_dropdownCache.ProvinceState == null && !string.IsNullOrWhiteSpace(_textCache.ProvinceStateText))
            {
                _dropdownCache.ProvinceState = new DropdownValue2 { Id = null, Label = _textCache.ProvinceStateText };
            }

            if (_dropdownCache.SiteType == null && !string.IsNullOrWhiteSpace(_textCache.SiteTypeText))
            {
                _dropdownCache.SiteType = new DropdownValue2 { Id = null, Label = _textCache.SiteTypeText };
            }

            if (_dropdownCache.Region == null && !string.IsNullOrWhiteSpace(_textCache.RegionText))
            {
                _dropdownCache.Region = new DropdownValue2 { Id = null, Label = _textCache.RegionText };
            }

            if (_dropdownCache.Locality == null && !string.IsNullOrWhiteSpace(_textCache.LocalityText))
            {
                _dropdownCache.Locality = new DropdownValue2 { Id = null, Label = _textCache.LocalityText };
            }
        }

        /// <summary>
        /// Writes only the active mode's cache. The other cache stays in memory but is not saved.
        /// The hide checkbox and the two text boxes are read directly from the controls in either
        /// mode.
        /// </summary>
        private void SaveUiStateToModel()
        {
            Provenance provenance = GetOrCreateSection();
            if (provenance == null)
            {
                return;
            }

            if (_isFreeTextMode)
            {
                provenance.Country = DropdownUiHelper2.ToFreeTextDropdownValue(_textCache.CountryText);
                provenance.ProvinceState = DropdownUiHelper2.ToFreeTextDropdownValue(_textCache.ProvinceStateText);
                provenance.SiteType = DropdownUiHelper2.ToFreeTextDropdownValue(_textCache.SiteTypeText);
                provenance.Region = DropdownUiHelper2.ToFreeTextDropdownValue(_textCache.RegionText);
                provenance.Locality = DropdownUiHelper2.ToFreeTextDropdownValue(_textCache.LocalityText);
            }
            else
            {
                provenance.Country = CloneDropdownValue(_dropdownCache.Country);
                provenance.ProvinceState = CloneDropdownValue(_dropdownCache.ProvinceState);
                provenance.SiteType = CloneDropdownValue(_dropdownCache.SiteType);
                provenance.Region = CloneDropdownValue(_dropdownCache.Region);
                provenance.Locality = CloneDropdownValue(_dropdownCache.Locality);
            }

            provenance.HideSensitiveLocalityData = chk_HideSensitiveLocalityData.Checked;
            provenance.LandOwner = val_LandOwner.Text;
            provenance.AccessDescription = val_AccessDescription.Text;
        }

        /// <summary>
        /// The combo extension selects the value and decides whether the warning icon shows. When
        /// it does, the tooltip is replaced by one that quotes the label of the selected missing
        /// item.
        /// </summary>
        private void ApplyDropdownSelection(ComboBox combo, PictureBox warningBox, DropdownValue2 value)
        {
            combo.SyncComboFromDropdownValue(warningBox, value, _runtimeSettings.SwitchableControlWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);

            if (warningBox.Visible)
            {
                var item = combo.SelectedItem as DropdownItem2;
                if (item != null)
                {
                    warningToolTip.SetToolTip(warningBox,
                        ToolTipTextFormatter.Wrap(
                            $"{_runtimeSettings.MissingValueToolTipPrefix} \"{item.Label}\""));
                }
            }
        }

        /// <summary>
        /// A failed path resolution becomes an empty path here, and
        /// GenericDropdownLoader.LoadDropdownItems is called with it.
        /// </summary>
        private List<DropdownItem2> GetDynamicDropdownItems(string key)
        {
            string dropdownFile = ResolveDropdownPath() ?? string.Empty;

            List<DropdownItem2> items = GenericDropdownLoader.LoadDropdownItems(
                dropdownFile,
                key,
                new DropdownDataSourceOptions
                {
                    DropdownsPropertyName = _runtimeSettings.DropdownsPropertyName,
                    ItemsPropertyName = _runtimeSettings.ItemsPropertyName,
                    IdPropertyName = _runtimeSettings.IdPropertyName,
                    LabelPropertyName = _runtimeSettings.LabelPropertyName,
                    DescriptionPropertyName = _runtimeSettings.DescriptionPropertyName,
                    FieldsPropertyName = _runtimeSettings.FieldsPropertyName
                });

            // Region lists the geology regions, while Locality lists the other localities. The key
            // match ignores case.
            if (string.Equals(key, _runtimeSettings.DropdownKeyRegion, StringComparison.OrdinalIgnoreCase))
            {
                MergeGeologyDropdownItems(items, GeologyProfileResolver.LoadLocalities(Model, regionsOnly: true));
            }
            else if (string.Equals(key, _runtimeSettings.DropdownKeyLocality, StringComparison.OrdinalIgnoreCase))
            {
                MergeGeologyDropdownItems(items, GeologyProfileResolver.LoadLocalities(Model, regionsOnly: false));
            }

            return items;
        }

        /// <summary>
        /// Labels are compared trimmed and case-insensitively, so items from the dropdown file take
        /// precedence. For example, a geology " sonora " is dropped when "Sonora" is already
        /// listed. Geology items with blank labels are skipped, but blank-label file items stay in
        /// the list. The whole list is then sorted by label.
        /// </summary>
        private static void MergeGeologyDropdownItems(List<DropdownItem2> items, IEnumerable<DropdownItem2> geologyItems)
        {
            HashSet<string> existingLabels = new HashSet<string>(
                items.Where(i => !string.IsNullOrWhiteSpace(i.Label)).Select(i => i.Label.Trim()),
                StringComparer.CurrentCultureIgnoreCase);

            foreach (DropdownItem2 geologyItem in geologyItems ?? Enumerable.Empty<DropdownItem2>())
            {
                if (geologyItem == null || string.IsNullOrWhiteSpace(geologyItem.Label))
                {
                    continue;
                }

                if (existingLabels.Add(geologyItem.Label.Trim()))
                {
                    items.Add(geologyItem);
                }
            }

            items.Sort((a, b) => StringComparer.CurrentCultureIgnoreCase.Compare(a?.Label, b?.Label));
        }
        /// <summary>
        /// Decides by the hosting form's type name. Before the control is placed on a form,
        /// FindForm returns null and the result is false.
        /// </summary>
        private bool IsSiteProfile()
        {
            string formTypeName = FindForm()?.GetType().Name ?? string.Empty;
            return formTypeName.Equals("FossilSiteViewForm", StringComparison.OrdinalIgnoreCase) ||
                   formTypeName.Contains("SiteView", StringComparison.OrdinalIgnoreCase);
        }

    }
}
