/*
 * Edits the geological-age part of a museum specimen record: seven classified fields, eon through
 * stratigraphic age certainty, plus an integer minimum and maximum age. Layout, labels and JSON
 * property names come from a ControlSettings object, which is read once before the controls are
 * built. Each classified field is shown either as a dropdown filled from a JSON file chosen per
 * record, or as a plain text box. Two DropdownAndTextCache instances hold the values for both
 * modes, so switching modes loses nothing. Loading runs from the section to the caches to the
 * controls under a _loadingUi guard, and each user edit runs from the controls to the caches to
 * the section and then queues an autosave.
 */
using CalteMex.Collections;
using CalteMex.Distribution;
using CalteMex.Entities;
using CalteMex.ProfileSupport;
using CalteMex.UI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace WinFormsMdiPrototype
{
    /// <summary>
    /// Edits the GeologicalAge object reached through the record's GeologyAndContext; the binder
    /// setter and GetOrCreateSection add either level when it is absent.
    /// </summary>
    public class GeologicalAgeControl
        : SectionEditorControlBase<MuseumSpecimenRecord, GeologicalAge>,
          ISaveRequestingEditor<MuseumSpecimenRecord>,
          IJsonSectionEditor<MuseumSpecimenRecord>
    {
        /// <summary>
        /// Value store shared by both editing modes. The control keeps two instances:
        /// _dropdownCache uses only the DropdownValue2 properties and _textCache only the string
        /// ones. A dropdown choice and the typed text for the same field can therefore differ, and
        /// both survive a mode switch.
        /// </summary>
        private sealed class DropdownAndTextCache
        {
            public DropdownValue2 Eon { get; set; }
            public DropdownValue2 Era { get; set; }
            public DropdownValue2 Period { get; set; }
            public DropdownValue2 Epoch { get; set; }
            public DropdownValue2 AgeStage { get; set; }
            public DropdownValue2 RegionalStage { get; set; }
            public DropdownValue2 StratigraphicAgeCertainty { get; set; }
            /// <summary>
            /// Read only from _textCache. In dropdown mode a selection overwrites the matching
            /// string only when it is blank or still equals the previous selection's label, so text
            /// the user typed is kept.
            /// </summary>
            public string EonText { get; set; }
            public string EraText { get; set; }
            public string PeriodText { get; set; }
            public string EpochText { get; set; }
            public string AgeStageText { get; set; }
            public string RegionalStageText { get; set; }
            public string StratigraphicAgeCertaintyText { get; set; }
            /// <summary>
            /// The ages are loaded from the section into these strings, but on save they are parsed
            /// from the text boxes directly, not from these properties.
            /// </summary>
            public string AgeMinimumText { get; set; }
            public string AgeMaximumText { get; set; }
        }

        /// <summary>
        /// Layout, label and JSON-key settings. The property initializers give defaults for
        /// anything absent from the settings file, and ApplyDefaults repairs values that were
        /// present but null or out of range.
        /// </summary>
        private sealed class ControlSettings
        {
            public string DropdownJsonPath { get; set; } =
                CollectionDataPathProvider.DropdownFolder ?? string.Empty;

            public string ControlName { get; set; } = "GeologicalAgeControl";
            public int ControlWidth { get; set; } = 545;
            /// <summary>
            /// Height is computed from the rows unless the app's fixed-height setting is on; this
            /// padding is added after the last row.
            /// </summary>
            public int FinalHeightPadding { get; set; } = 1;

            public string SectionName { get; set; } = "GeologicalAge";
            public string SectionTitleText { get; set; } = "Geological Age";
            public string SectionTitleFontFamily { get; set; } = "Segoe UI";
            public float SectionTitleFontSize { get; set; } = 20f;
            /// <summary>
            /// Negative by default, so the title starts left of the label column; ApplyDefaults
            /// does not reset offsets, so negative values from the file are kept.
            /// </summary>
            public int SectionTitleXOffset { get; set; } = -10;
            public int SectionTitleY { get; set; } = 0;

            public string FreeTextCheckboxName { get; set; } = "chk_FreeTextMode";
            public string FreeTextCheckboxText { get; set; } = "Text mode";
            public string FreeTextCheckboxTooltip { get; set; } = "Switch between dropdown mode and free text mode.";
            public int FreeTextCheckboxX { get; set; } = 390;
            public int FreeTextCheckboxY { get; set; } = 12;

            /// <summary>
            /// Horizontal distance from the label column to the value column; with the defaults,
            /// the combos and text boxes start 110 pixels right of x_Label_Position.
            /// </summary>
            public int ValueXOffset { get; set; } = 110;
            public int StartY { get; set; } = 50;
            /// <summary>
            /// Each row advances y by RowHeight: with StartY 50 and RowHeight 34, the eight rows
            /// sit at y = 50, 84, 118, 152, 186, 220, 254 and 288.
            /// </summary>
            public int RowHeight { get; set; } = 34;
            public int ControlHeight { get; set; } = 27;

            /// <summary>
            /// The combo and the text box of a row share this width and the same location, and only
            /// one of them is visible at a time.
            /// </summary>
            public int SwitchableControlWidth { get; set; } = 370;
            public int ComboLabelYOffset { get; set; } = 3;

            /// <summary>
            /// The warning icon is first placed WarningIconSpacing pixels right of the combo's
            /// right edge and lowered by WarningIconYOffset; with the defaults that is at xValue +
            /// 370 + 6.
            /// </summary>
            public int WarningIconWidth { get; set; } = 18;
            public int WarningIconHeight { get; set; } = 18;
            public int WarningIconSpacing { get; set; } = 6;
            public int WarningIconYOffset { get; set; } = 4;

            public string LabelEon { get; set; } = "Eon";
            public string LabelEra { get; set; } = "Era";
            public string LabelPeriod { get; set; } = "Period";
            public string LabelEpoch { get; set; } = "Epoch";
            public string LabelAgeStage { get; set; } = "Age Stage";
            public string LabelRegionalStage { get; set; } = "Regional Stage";
            /// <summary>
            /// The embedded line break splits this label over two lines.
            /// </summary>
            public string LabelStratigraphicAgeCertainty { get; set; } = "Stratigraphic Age\r\n Certainty";

            public string LabelAgeMinimum { get; set; } = "Age Minimum";
            public string LabelAgeMaximum { get; set; } = "Age Maximum";
            public int AgeMinMaxBoxWidth { get; set; } = 100;
            /// <summary>
            /// Both offsets are measured from the value column: the minimum box spans xValue to
            /// xValue + 100, the maximum label starts at xValue + 120, and its box starts at xValue
            /// + 220.
            /// </summary>
            public int AgeMaximumLabelXOffset { get; set; } = 120;
            public int AgeMaximumBoxXOffset { get; set; } = 220;

            /// <summary>
            /// Keys looked up in the dropdown JSON, one per combo; the age stage uses the key
            /// Stage, not its label text.
            /// </summary>
            public string EonDropdownKey { get; set; } = "Eon";
            public string EraDropdownKey { get; set; } = "Era";
            public string PeriodDropdownKey { get; set; } = "Period";
            public string EpochDropdownKey { get; set; } = "Epoch";
            public string AgeStageDropdownKey { get; set; } = "Stage";
            public string RegionalStageDropdownKey { get; set; } = "RegionalStage";
            public string StratigraphicAgeCertaintyDropdownKey { get; set; } = "StratigraphicAgeCertainty";

            /// <summary>
            /// These names are handed to the loader through DropdownDataSourceOptions, so the JSON
            /// schema names can be changed in settings; GeologicalAgeRootKey becomes the
            /// NestedRootKey.
            /// </summary>
            public string DropdownsRootPropertyName { get; set; } = "Dropdowns";
            public string GeologicalAgeRootKey { get; set; } = "GeologicalAge";
            public string DropdownItemsPropertyName { get; set; } = "Items";
            public string DropdownIdPropertyName { get; set; } = "Id";
            public string DropdownLabelPropertyName { get; set; } = "Label";
            public string DropdownDescriptionPropertyName { get; set; } = "Description";
            public string DropdownFieldsPropertyName { get; set; } = "Fields";

            public string MissingDropdownItemDescription { get; set; } = "Missing dropdown item";
            /// <summary>
            /// The first format is set on each warning icon when its row is built and is given the
            /// row label. SyncComboFromCache and the selection handler replace it with the second
            /// format, which is given the selected item's label.
            /// </summary>
            public string MissingGuidTooltipFormat { get; set; } =
                "{0}: the saved GUID no longer exists in the dropdown. The original text is shown.";
            public string MissingValueTooltipFormat { get; set; } =
                "Saved value not found in dropdown list. Displayed text: \"{0}\"";

            /// <summary>
            /// Used as the field initializer and as the fallback whenever the settings file cannot
            /// be used.
            /// </summary>
            public static ControlSettings CreateDefault()
            {
                ControlSettings g = new ControlSettings();
                g.ApplyDefaults();
                return g;
            }

            /// <summary>
            /// Null strings get their default back. Sizes must be positive, while
            /// FinalHeightPadding and WarningIconSpacing only need to be non-negative, so a zero
            /// padding or spacing is kept.
            /// </summary>
            public void ApplyDefaults()
            {
                if (DropdownJsonPath == null) DropdownJsonPath = string.Empty;
                if (ControlName == null) ControlName = "GeologicalAgeControl";
                if (ControlWidth <= 0) ControlWidth = 545;
                if (FinalHeightPadding < 0) FinalHeightPadding = 1;

                if (SectionName == null) SectionName = "GeologicalAge";
                if (SectionTitleText == null) SectionTitleText = "Geological Age";
                if (SectionTitleFontFamily == null) SectionTitleFontFamily = "Segoe UI";
                if (SectionTitleFontSize <= 0) SectionTitleFontSize = 20f;

                if (FreeTextCheckboxName == null) FreeTextCheckboxName = "chk_FreeTextMode";
                if (FreeTextCheckboxText == null) FreeTextCheckboxText = "Text mode";
                if (FreeTextCheckboxTooltip == null) FreeTextCheckboxTooltip = "Switch between dropdown mode and free text mode.";
                if (ValueXOffset <= 0) ValueXOffset = 110;
                if (StartY <= 0) StartY = 50;
                if (RowHeight <= 0) RowHeight = 34;
                if (ControlHeight <= 0) ControlHeight = 27;
                if (SwitchableControlWidth <= 0) SwitchableControlWidth = 370;

                if (WarningIconWidth <= 0) WarningIconWidth = 18;
                if (WarningIconHeight <= 0) WarningIconHeight = 18;
                if (WarningIconSpacing < 0) WarningIconSpacing = 6;

                if (LabelEon == null) LabelEon = "Eon";
                if (LabelEra == null) LabelEra = "Era";
                if (LabelPeriod == null) LabelPeriod = "Period";
                if (LabelEpoch == null) LabelEpoch = "Epoch";
                if (LabelAgeStage == null) LabelAgeStage = "Age Stage";
                if (LabelRegionalStage == null) LabelRegionalStage = "Regional Stage";
                if (LabelStratigraphicAgeCertainty == null) LabelStratigraphicAgeCertainty = "Stratigraphic Age\r\n Certainty";

                if (LabelAgeMinimum == null) LabelAgeMinimum = "Age Minimum";
                if (LabelAgeMaximum == null) LabelAgeMaximum = "Age Maximum";
                if (AgeMinMaxBoxWidth <= 0) AgeMinMaxBoxWidth = 100;

                if (EonDropdownKey == null) EonDropdownKey = "Eon";
                if (EraDropdownKey == null) EraDropdownKey = "Era";
                if (PeriodDropdownKey == null) PeriodDropdownKey = "Period";
                if (EpochDropdownKey == null) EpochDropdownKey = "Epoch";
                if (AgeStageDropdownKey == null) AgeStageDropdownKey = "Stage";
                if (RegionalStageDropdownKey == null) RegionalStageDropdownKey = "RegionalStage";
                if (StratigraphicAgeCertaintyDropdownKey == null) StratigraphicAgeCertaintyDropdownKey = "StratigraphicAgeCertainty";

                if (DropdownsRootPropertyName == null) DropdownsRootPropertyName = "Dropdowns";
                if (GeologicalAgeRootKey == null) GeologicalAgeRootKey = "GeologicalAge";
                if (DropdownItemsPropertyName == null) DropdownItemsPropertyName = "Items";
                if (DropdownIdPropertyName == null) DropdownIdPropertyName = "Id";
                if (DropdownLabelPropertyName == null) DropdownLabelPropertyName = "Label";
                if (DropdownDescriptionPropertyName == null) DropdownDescriptionPropertyName = "Description";
                if (DropdownFieldsPropertyName == null) DropdownFieldsPropertyName = "Fields";

                if (MissingDropdownItemDescription == null) MissingDropdownItemDescription = "Missing dropdown item";
                if (MissingGuidTooltipFormat == null) MissingGuidTooltipFormat = "{0}: the saved GUID no longer exists in the dropdown. The original text is shown.";
                if (MissingValueTooltipFormat == null) MissingValueTooltipFormat = "Saved value not found in dropdown list. Displayed text: \"{0}\"";
            }
        }

        private IContainer components;
        private BindingSource museumSpecimenRecordBindingSource;
        private BindingSource museumSpecimenRecordBindingSource1;
        private Label SectionTitle;
        private ToolTip warningToolTip;

        /// <summary>
        /// Drives _isFreeTextMode through OnFreeTextModeChanged.
        /// </summary>
        private CheckBox chk_FreeTextMode;

        /// <summary>
        /// Each classified field has four controls: a label, a combo for dropdown mode, a text box
        /// at the same spot for free-text mode, and a warning icon shown when the selected combo
        /// item is marked missing.
        /// </summary>
        private Label lbl_Eon;
        private ComboBox cbo_Eon;
        private TextBox txt_Eon;
        private PictureBox picWarn_Eon;

        private Label lbl_Era;
        private ComboBox cbo_Era;
        private TextBox txt_Era;
        private PictureBox picWarn_Era;

        private Label lbl_Period;
        private ComboBox cbo_Period;
        private TextBox txt_Period;
        private PictureBox picWarn_Period;

        private Label lbl_Epoch;
        private ComboBox cbo_Epoch;
        private TextBox txt_Epoch;
        private PictureBox picWarn_Epoch;

        private Label lbl_AgeStage;
        private ComboBox cbo_AgeStage;
        private TextBox txt_AgeStage;
        private PictureBox picWarn_AgeStage;

        private Label lbl_AgeMinimum;
        /// <summary>
        /// The minimum and maximum ages are plain text boxes in both modes and are parsed to int?
        /// on save.
        /// </summary>
        private TextBox val_AgeMinimum;

        private Label lbl_AgeMaximum;
        private TextBox val_AgeMaximum;

        private Label lbl_RegionalStage;
        private ComboBox cbo_RegionalStage;
        private TextBox txt_RegionalStage;
        private PictureBox picWarn_RegionalStage;

        private Label lbl_StratigraphicAgeCertainty;
        private ComboBox cbo_StratigraphicAgeCertainty;
        private TextBox txt_StratigraphicAgeCertainty;
        private PictureBox picWarn_StratigraphicAgeCertainty;

        /// <summary>
        /// True while the controls are written from the caches; the change handlers return early
        /// when it is set, so these programmatic updates are not saved back.
        /// </summary>
        private bool _loadingUi;
        private bool _cachesInitialized;
        /// <summary>
        /// Chooses which cache SyncCachesToSection writes from and whether the combos or the text
        /// boxes are visible. It is re-derived from the section on each load and set from the
        /// checkbox by the user.
        /// </summary>
        private bool _isFreeTextMode;
        /// <summary>
        /// Cleared when the record's dropdown source or the resolved JSON path changes, so the next
        /// refresh refills all combos.
        /// </summary>
        private bool _dynamicSourcesLoaded;
        /// <summary>
        /// Path resolved for the last model, compared case-insensitively in SetModel. It starts
        /// null, so the constructor's first SetModel counts any non-null path as a change.
        /// </summary>
        private string _lastDropdownJsonPath;
        public override bool IsEditorEnabled => base.IsEditorEnabled;

        protected override bool RefreshOnEnter => false;

        /// <summary>
        /// Replaced by LoadRuntimeSettings in the constructor.
        /// </summary>
        private ControlSettings _runtimeSettings = ControlSettings.CreateDefault();

        /// <summary>
        /// LoadCachesFromSection replaces both caches with new instances each time it runs.
        /// </summary>
        private DropdownAndTextCache _dropdownCache = new DropdownAndTextCache();
        private DropdownAndTextCache _textCache = new DropdownAndTextCache();

        /// <summary>
        /// TracePerf writes only while this is true.
        /// </summary>
        private readonly bool _enablePerfTracing = true;

        /// <summary>
        /// Settings must load before InitializeComponent because the layout reads them. A null
        /// record is replaced by an empty one, so construction never hands SetModel a null.
        /// </summary>
        public GeologicalAgeControl(MuseumSpecimenRecord specimenRecord)
        {
            LoadRuntimeSettings();

            InitializeComponent();
            SetModel(specimenRecord ?? new MuseumSpecimenRecord());
        }

        protected override TextBoxBinder<MuseumSpecimenRecord, GeologicalAge> CreateBinder()
        {
            // The getter tolerates a missing GeologyAndContext; the setter creates one before
            // storing the section.
            return new TextBoxBinder<MuseumSpecimenRecord, GeologicalAge>(
                record => record.GeologyAndContext?.GeologicalAge,
                (record, section) =>
                {
                    if (record.GeologyAndContext == null)
                        record.GeologyAndContext = new GeologyAndContext();

                    record.GeologyAndContext.GeologicalAge = section;
                });
        }

        protected override void ConfigureBindings(TextBoxBinder<MuseumSpecimenRecord, GeologicalAge> binder)
        {
            // Manual binding in this control.
        }

        public override void SetModel(MuseumSpecimenRecord model)
        {
            // Captured before base.SetModel is called. When it is set, the loaded flag is cleared
            // first and this method makes no refresh call of its own.
            bool queueReloadDropdowns = CurrentRecordSourceChanges.DropdownSourceChanged;

            if (queueReloadDropdowns)
                _dynamicSourcesLoaded = false;

            base.SetModel(model);

            // Resolved after base.SetModel so that it reflects the new Model, which supplies the
            // profile and the locality used for the lookup.
            string newPath = ResolveDropdownJsonPath();

            bool jsonPathChanged =
                !string.Equals(
                    _lastDropdownJsonPath,
                    newPath,
                    StringComparison.OrdinalIgnoreCase);

            _lastDropdownJsonPath = newPath;

            // When the source-change flag was set, the loaded flag was already cleared above, so
            // only a path change with the flag unset needs the explicit refresh here.
            if (jsonPathChanged && !queueReloadDropdowns)
            {
                // The dropdown path changed with the model, so force sources to reload.
                _dynamicSourcesLoaded = false;
                this.SafeRefreshFromModel();
            }
        }

        protected override void RefreshEditorUiFromModel()
        {
            // Returns at design time, so no dropdown files are read and no caches are built in the
            // designer.
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
                return;

            // The order matters: the caches come from the section first, the combos are filled if
            // needed, and only then are the controls written, because SyncComboFromCache selects
            // among the items just loaded.
            LoadCachesFromSection();
            EnsureDynamicDropdownSourcesLoaded();
            EnsureCachesInitialized();
            RefreshUiFromCaches();
        }

        protected override void SyncCustomUiStateToSection()
        {
            // CommitUiChanges calls this after each user edit.
            SyncCachesToSection();
        }

        protected override GeologicalAge GetSectionOrNull()
        {
            return Model?.GeologyAndContext?.GeologicalAge;
        }

        /// <summary>
        /// Returns null only when there is no Model. Otherwise it creates any missing level, so a
        /// save in either mode has a section to write to.
        /// </summary>
        protected override GeologicalAge GetOrCreateSection()
        {
            if (Model == null)
                return null;

            Model.GeologyAndContext ??= new GeologyAndContext();
            Model.GeologyAndContext.GeologicalAge ??= new GeologicalAge();

            return Model.GeologyAndContext.GeologicalAge;
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing)
                components?.Dispose();

            base.Dispose(disposing);
        }

        /// <summary>
        /// A missing file, a missing GeologicalAgeControlSettings property, a null result or any
        /// exception leaves the defaults in place. System.Text.Json matches property names
        /// case-sensitively by default, and properties absent from the JSON keep their initializer
        /// values before ApplyDefaults repairs nulls and out-of-range numbers.
        /// </summary>
        private void LoadRuntimeSettings()
        {
            _runtimeSettings = ControlSettings.CreateDefault();

            try
            {
                string settingsPath = CalteMexPaths.SettingsFilePath;

                if (!File.Exists(settingsPath))
                    return;

                string json = File.ReadAllText(settingsPath);

                using JsonDocument document = JsonDocument.Parse(json);

                if (!document.RootElement.TryGetProperty("GeologicalAgeControlSettings", out JsonElement element))
                    return;

                ControlSettings loaded = JsonSerializer.Deserialize<ControlSettings>(element.GetRawText());

                if (loaded == null)
                    return;

                loaded.ApplyDefaults();
                _runtimeSettings = loaded;
            }
            catch
            {
                _runtimeSettings = ControlSettings.CreateDefault();
            }
        }

        /// <summary>
        /// Builds all controls from _runtimeSettings. AddDropdownRow and AddAgeRangeRow share the
        /// running y, and each adds RowHeight, so rows stack in call order: five dropdown rows, the
        /// age range row, then two more. With the defaults the final y is 50 + 8 × 34 = 322 and the
        /// height is 323, unless the fixed-height setting gives at least 220. In each dropdown row,
        /// the combo handler writes _dropdownCache only outside free-text mode and the text box
        /// handler writes _textCache only inside it. Tab indexes run from 1 to 9, and a row's combo
        /// and text box share one.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();

            museumSpecimenRecordBindingSource = new BindingSource(components);
            museumSpecimenRecordBindingSource1 = new BindingSource(components);
            warningToolTip = new ToolTip(components);

            SectionTitle = new Label();
            chk_FreeTextMode = new CheckBox();

            lbl_Eon = new Label();
            cbo_Eon = new ComboBox();
            txt_Eon = new TextBox();
            picWarn_Eon = new PictureBox();

            lbl_Era = new Label();
            cbo_Era = new ComboBox();
            txt_Era = new TextBox();
            picWarn_Era = new PictureBox();

            lbl_Period = new Label();
            cbo_Period = new ComboBox();
            txt_Period = new TextBox();
            picWarn_Period = new PictureBox();

            lbl_Epoch = new Label();
            cbo_Epoch = new ComboBox();
            txt_Epoch = new TextBox();
            picWarn_Epoch = new PictureBox();

            lbl_AgeStage = new Label();
            cbo_AgeStage = new ComboBox();
            txt_AgeStage = new TextBox();
            picWarn_AgeStage = new PictureBox();

            lbl_AgeMinimum = new Label();
            val_AgeMinimum = new TextBox();

            lbl_AgeMaximum = new Label();
            val_AgeMaximum = new TextBox();

            lbl_RegionalStage = new Label();
            cbo_RegionalStage = new ComboBox();
            txt_RegionalStage = new TextBox();
            picWarn_RegionalStage = new PictureBox();

            lbl_StratigraphicAgeCertainty = new Label();
            cbo_StratigraphicAgeCertainty = new ComboBox();
            txt_StratigraphicAgeCertainty = new TextBox();
            picWarn_StratigraphicAgeCertainty = new PictureBox();

            ((ISupportInitialize)museumSpecimenRecordBindingSource).BeginInit();
            ((ISupportInitialize)museumSpecimenRecordBindingSource1).BeginInit();
            ((ISupportInitialize)picWarn_Eon).BeginInit();
            ((ISupportInitialize)picWarn_Era).BeginInit();
            ((ISupportInitialize)picWarn_Period).BeginInit();
            ((ISupportInitialize)picWarn_Epoch).BeginInit();
            ((ISupportInitialize)picWarn_AgeStage).BeginInit();
            ((ISupportInitialize)picWarn_RegionalStage).BeginInit();
            ((ISupportInitialize)picWarn_StratigraphicAgeCertainty).BeginInit();

            SuspendLayout();

            museumSpecimenRecordBindingSource.DataSource = typeof(MuseumSpecimenRecord);
            museumSpecimenRecordBindingSource1.DataSource = typeof(MuseumSpecimenRecord);

            SectionTitle.AutoSize = true;
            SectionTitle.Font = new Font(_runtimeSettings.SectionTitleFontFamily, _runtimeSettings.SectionTitleFontSize);
            SectionTitle.Location = new Point(x_Label_Position + _runtimeSettings.SectionTitleXOffset, _runtimeSettings.SectionTitleY);
            SectionTitle.Name = _runtimeSettings.SectionName;
            SectionTitle.Text = _runtimeSettings.SectionTitleText;
            SetToolTip(components, SectionTitle, SectionTitle.Name);

            chk_FreeTextMode.AutoSize = true;
            chk_FreeTextMode.Location = new Point(_runtimeSettings.FreeTextCheckboxX, _runtimeSettings.FreeTextCheckboxY);
            chk_FreeTextMode.Name = _runtimeSettings.FreeTextCheckboxName;
            chk_FreeTextMode.Text = _runtimeSettings.FreeTextCheckboxText;
            chk_FreeTextMode.CheckedChanged += new EventHandler(this.OnFreeTextModeChanged);
            warningToolTip.SetToolTip(chk_FreeTextMode, ToolTipTextFormatter.Wrap(_runtimeSettings.FreeTextCheckboxTooltip, 72));

            int xLabel = x_Label_Position;
            int xValue = _runtimeSettings.ValueXOffset + x_Label_Position;
            int y = _runtimeSettings.StartY;
            int row = _runtimeSettings.RowHeight;
            Size textSize = new Size(_runtimeSettings.SwitchableControlWidth, _runtimeSettings.ControlHeight);
            Size comboSize = new Size(_runtimeSettings.SwitchableControlWidth, _runtimeSettings.ControlHeight);
            Size warningSize = new Size(_runtimeSettings.WarningIconWidth, _runtimeSettings.WarningIconHeight);

            void ConfigureWarningIcon(PictureBox pictureBox, string toolTip)
            {
                pictureBox.Size = warningSize;
                pictureBox.SizeMode = PictureBoxSizeMode.StretchImage;
                pictureBox.Image = SystemIcons.Warning.ToBitmap();
                pictureBox.Visible = false;
                pictureBox.Cursor = Cursors.Help;
                warningToolTip.SetToolTip(pictureBox, ToolTipTextFormatter.Wrap(toolTip, 72));
            }

            void AddDropdownRow(
                Label label,
                ComboBox cbo,
                TextBox txt,
                PictureBox picWarn,
                string text,
                int tabIndex,
                Func<DropdownAndTextCache, DropdownValue2> cacheGetter,
                Action<DropdownAndTextCache, DropdownValue2> cacheSetter,
                Func<DropdownAndTextCache, string> textGetter,
                Action<DropdownAndTextCache, string> textSetter)
            {
                label.AutoSize = true;
                label.Location = new Point(xLabel, y + _runtimeSettings.ComboLabelYOffset);
                label.Text = text;

                cbo.Location = new Point(xValue, y);
                cbo.Size = comboSize;
                cbo.TabIndex = tabIndex;
                cbo.DisplayMember = "Label";
                cbo.ValueMember = "Id";
                cbo.DropDownStyle = ComboBoxStyle.DropDownList;

                txt.Location = new Point(xValue, y);
                txt.Size = textSize;
                txt.TabIndex = tabIndex;
                txt.Visible = false;
                txt.TextChanged += Generic_TextBox_TextChanged;

                ConfigureWarningIcon(
                    picWarn,
                    string.Format(_runtimeSettings.MissingGuidTooltipFormat, text));

                picWarn.Location = new Point(cbo.Right + _runtimeSettings.WarningIconSpacing, y + _runtimeSettings.WarningIconYOffset);
                UpdateWarningLayout(cbo, picWarn, _runtimeSettings.SwitchableControlWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);

                cbo.SelectedIndexChanged += (_, __) =>
                {
                    if (_loadingUi || _isFreeTextMode)
                        return;

                    DropdownValue2 selected = DropdownUiHelper2.GetSelectedDropdownValue(cbo);
                    string previousLabel = cacheGetter(_dropdownCache)?.Label;
                    cacheSetter(_dropdownCache, CloneValue(selected));

                    if (string.IsNullOrWhiteSpace(textGetter(_textCache)) ||
                        string.Equals(textGetter(_textCache), previousLabel, StringComparison.Ordinal))
                        textSetter(_textCache, selected?.Label);

                    picWarn.Visible = cbo.SelectedItem is DropdownItem2 missingItem && missingItem.IsMissing;

                    if (picWarn.Visible)
                    {
                        DropdownItem2 selectedItem = cbo.SelectedItem as DropdownItem2;
                        if (selectedItem != null)
                        {
                            warningToolTip.SetToolTip(
                                picWarn,
                                ToolTipTextFormatter.Wrap(
                                    string.Format(_runtimeSettings.MissingValueTooltipFormat, selectedItem.Label), 72));
                        }
                    }

                    UpdateWarningLayout(cbo, picWarn, _runtimeSettings.SwitchableControlWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);

                    CommitUiChanges();
                };

                txt.TextChanged += (_, __) =>
                {
                    if (_loadingUi || !_isFreeTextMode)
                        return;

                    textSetter(_textCache, txt.Text);

                    if (cacheGetter(_dropdownCache) == null && !string.IsNullOrWhiteSpace(txt.Text))
                        cacheSetter(_dropdownCache, new DropdownValue2 { Id = null, Label = txt.Text });

                    CommitUiChanges();
                };

                Controls.Add(label);
                Controls.Add(cbo);
                Controls.Add(txt);
                Controls.Add(picWarn);

                y += row;
            }

            void AddAgeRangeRow(
                Label labelMin,
                TextBox valueMin,
                Label labelMax,
                TextBox valueMax,
                int tabIndexMin,
                int tabIndexMax)
            {
                labelMin.AutoSize = true;
                labelMin.Location = new Point(xLabel, y + _runtimeSettings.ComboLabelYOffset);
                labelMin.Text = _runtimeSettings.LabelAgeMinimum;

                valueMin.Location = new Point(xValue, y);
                valueMin.Size = new Size(_runtimeSettings.AgeMinMaxBoxWidth, _runtimeSettings.ControlHeight);
                valueMin.TabIndex = tabIndexMin;
                valueMin.TextChanged += Generic_TextBox_TextChanged;
                valueMin.TextChanged += (_, __) => { if (_loadingUi) return; CommitUiChanges(); };

                labelMax.AutoSize = true;
                labelMax.Location = new Point(xValue + _runtimeSettings.AgeMaximumLabelXOffset, y + _runtimeSettings.ComboLabelYOffset);
                labelMax.Text = _runtimeSettings.LabelAgeMaximum;

                valueMax.Location = new Point(xValue + _runtimeSettings.AgeMaximumBoxXOffset, y);
                valueMax.Size = new Size(_runtimeSettings.AgeMinMaxBoxWidth, _runtimeSettings.ControlHeight);
                valueMax.TabIndex = tabIndexMax;
                valueMax.TextChanged += Generic_TextBox_TextChanged;
                valueMax.TextChanged += (_, __) => { if (_loadingUi) return; CommitUiChanges(); };

                Controls.Add(labelMin);
                Controls.Add(valueMin);
                Controls.Add(labelMax);
                Controls.Add(valueMax);

                y += row;
            }

            AddDropdownRow(
                lbl_Eon,
                cbo_Eon,
                txt_Eon,
                picWarn_Eon,
                _runtimeSettings.LabelEon,
                1,
                cache => cache.Eon,
                (cache, value) => cache.Eon = value,
                cache => cache.EonText,
                (cache, value) => cache.EonText = value);

            AddDropdownRow(
                lbl_Era,
                cbo_Era,
                txt_Era,
                picWarn_Era,
                _runtimeSettings.LabelEra,
                2,
                cache => cache.Era,
                (cache, value) => cache.Era = value,
                cache => cache.EraText,
                (cache, value) => cache.EraText = value);

            AddDropdownRow(
                lbl_Period,
                cbo_Period,
                txt_Period,
                picWarn_Period,
                _runtimeSettings.LabelPeriod,
                3,
                cache => cache.Period,
                (cache, value) => cache.Period = value,
                cache => cache.PeriodText,
                (cache, value) => cache.PeriodText = value);

            AddDropdownRow(
                lbl_Epoch,
                cbo_Epoch,
                txt_Epoch,
                picWarn_Epoch,
                _runtimeSettings.LabelEpoch,
                4,
                cache => cache.Epoch,
                (cache, value) => cache.Epoch = value,
                cache => cache.EpochText,
                (cache, value) => cache.EpochText = value);

            AddDropdownRow(
                lbl_AgeStage,
                cbo_AgeStage,
                txt_AgeStage,
                picWarn_AgeStage,
                _runtimeSettings.LabelAgeStage,
                5,
                cache => cache.AgeStage,
                (cache, value) => cache.AgeStage = value,
                cache => cache.AgeStageText,
                (cache, value) => cache.AgeStageText = value);

            AddAgeRangeRow(
                lbl_AgeMinimum,
                val_AgeMinimum,
                lbl_AgeMaximum,
                val_AgeMaximum,
                tabIndexMin: 6,
                tabIndexMax: 7);

            AddDropdownRow(
                lbl_RegionalStage,
                cbo_RegionalStage,
                txt_RegionalStage,
                picWarn_RegionalStage,
                _runtimeSettings.LabelRegionalStage,
                8,
                cache => cache.RegionalStage,
                (cache, value) => cache.RegionalStage = value,
                cache => cache.RegionalStageText,
                (cache, value) => cache.RegionalStageText = value);

            AddDropdownRow(
                lbl_StratigraphicAgeCertainty,
                cbo_StratigraphicAgeCertainty,
                txt_StratigraphicAgeCertainty,
                picWarn_StratigraphicAgeCertainty,
                _runtimeSettings.LabelStratigraphicAgeCertainty,
                9,
                cache => cache.StratigraphicAgeCertainty,
                (cache, value) => cache.StratigraphicAgeCertainty = value,
                cache => cache.StratigraphicAgeCertaintyText,
                (cache, value) => cache.StratigraphicAgeCertaintyText = value);

            AutoScaleMode = AutoScaleMode.Font;

            AutoSize = false;
            Name = _runtimeSettings.ControlName;

            AppSettings appSettings = AppSettingsStore.Load();

            int controlHeight = appSettings.hiddenSettings.SectionFixHeight
                ? Math.Max(220, appSettings.hiddenSettings.SectionHeight)
                : y + _runtimeSettings.FinalHeightPadding;

            Size = new Size(_runtimeSettings.ControlWidth, controlHeight);

            Controls.Add(SectionTitle);
            Controls.Add(chk_FreeTextMode);

            ((ISupportInitialize)museumSpecimenRecordBindingSource).EndInit();
            ((ISupportInitialize)museumSpecimenRecordBindingSource1).EndInit();
            ((ISupportInitialize)picWarn_Eon).EndInit();
            ((ISupportInitialize)picWarn_Era).EndInit();
            ((ISupportInitialize)picWarn_Period).EndInit();
            ((ISupportInitialize)picWarn_Epoch).EndInit();
            ((ISupportInitialize)picWarn_AgeStage).EndInit();
            ((ISupportInitialize)picWarn_RegionalStage).EndInit();
            ((ISupportInitialize)picWarn_StratigraphicAgeCertainty).EndInit();

            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// The flag is set before loading, so a load that throws is not retried until SetModel
        /// clears the flag again. Layout stays suspended while all seven combos are refilled.
        /// </summary>
        private void EnsureDynamicDropdownSourcesLoaded()
        {
            if (_dynamicSourcesLoaded)
                return;

            Stopwatch stopwatch = Stopwatch.StartNew();
            TracePerf($"EnsureDynamicDropdownSourcesLoaded START");

            _dynamicSourcesLoaded = true;

            SuspendLayout();

            try
            {
                LoadComboItems(cbo_Eon, _runtimeSettings.EonDropdownKey, "Eon");
                LoadComboItems(cbo_Era, _runtimeSettings.EraDropdownKey, "Era");
                LoadComboItems(cbo_Period, _runtimeSettings.PeriodDropdownKey, "Period");
                LoadComboItems(cbo_Epoch, _runtimeSettings.EpochDropdownKey, "Epoch");
                LoadComboItems(cbo_AgeStage, _runtimeSettings.AgeStageDropdownKey, "AgeStage");
                LoadComboItems(cbo_RegionalStage, _runtimeSettings.RegionalStageDropdownKey, "RegionalStage");
                LoadComboItems(cbo_StratigraphicAgeCertainty, _runtimeSettings.StratigraphicAgeCertaintyDropdownKey, "StratigraphicAgeCertainty");
            }
            finally
            {
                ResumeLayout();
            }

            TracePerf($"EnsureDynamicDropdownSourcesLoaded END total={FormatElapsed(stopwatch)}");
        }

        /// <summary>
        /// Clears the combo and adds every item found under the key; BeginUpdate and EndUpdate stop
        /// it from repainting once per item. The selection is not restored here;
        /// RefreshUiFromCaches selects again from the cache afterwards.
        /// </summary>
        private void LoadComboItems(ComboBox cbo, string key, string debugName)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();

            List<DropdownItem2> items = LoadDropdownItems(key);

            cbo.BeginUpdate();

            try
            {
                cbo.Items.Clear();
                cbo.Items.AddRange(items.Cast<object>().ToArray());
            }
            finally
            {
                cbo.EndUpdate();
            }

            stopwatch.Stop();

            TracePerf($"LoadComboItems {debugName} key='{key}' count={items.Count} time={FormatElapsed(stopwatch)}");
        }

        /// <summary>
        /// On the first call it loads the caches from the section and marks them as done; later
        /// calls do nothing.
        /// </summary>
        private void EnsureCachesInitialized()
        {
            if (_cachesInitialized)
                return;

            LoadCachesFromSection();
            _cachesInitialized = true;
        }

        /// <summary>
        /// Builds fresh caches from the section and re-derives _isFreeTextMode. With no section,
        /// both caches stay empty and the mode flag keeps its previous value.
        /// </summary>
        private void LoadCachesFromSection()
        {
            _dropdownCache = new DropdownAndTextCache();
            _textCache = new DropdownAndTextCache();

            GeologicalAge section = GetSectionOrNull();

            if (section == null)
                return;

            _dropdownCache.Eon = CloneValue(section.Eon);
            _dropdownCache.Era = CloneValue(section.Era);
            _dropdownCache.Period = CloneValue(section.Period);
            _dropdownCache.Epoch = CloneValue(section.Epoch);
            _dropdownCache.AgeStage = CloneValue(section.AgeStage);
            _dropdownCache.RegionalStage = CloneValue(section.RegionalStage);
            _dropdownCache.StratigraphicAgeCertainty = CloneValue(section.StratigraphicAgeCertainty);

            _textCache.EonText = section.Eon?.Label;
            _textCache.EraText = section.Era?.Label;
            _textCache.PeriodText = section.Period?.Label;
            _textCache.EpochText = section.Epoch?.Label;
            _textCache.AgeStageText = section.AgeStage?.Label;
            _textCache.RegionalStageText = section.RegionalStage?.Label;
            _textCache.StratigraphicAgeCertaintyText = section.StratigraphicAgeCertainty?.Label;
            // The ages are kept as text so RefreshUiFromCaches can put them straight into the
            // boxes; a null age becomes an empty box.
            _textCache.AgeMinimumText = section.AgeMinimum?.ToString();
            _textCache.AgeMaximumText = section.AgeMaximum?.ToString();

            // The mode is not stored with the record. It is re-derived here on every load: free-text
            // mode saves every field without a dropdown id, so one id means dropdown mode.
            _isFreeTextMode =
                (IsFreeTextOnly(_dropdownCache.Eon, _textCache.EonText) ||
                IsFreeTextOnly(_dropdownCache.Era, _textCache.EraText) ||
                IsFreeTextOnly(_dropdownCache.Period, _textCache.PeriodText) ||
                IsFreeTextOnly(_dropdownCache.Epoch, _textCache.EpochText) ||
                IsFreeTextOnly(_dropdownCache.AgeStage, _textCache.AgeStageText) ||
                IsFreeTextOnly(_dropdownCache.RegionalStage, _textCache.RegionalStageText) ||
                IsFreeTextOnly(_dropdownCache.StratigraphicAgeCertainty, _textCache.StratigraphicAgeCertaintyText)) &&
                new[] { section.Eon, section.Era, section.Period, section.Epoch, section.AgeStage, section.RegionalStage, section.StratigraphicAgeCertainty }
                    .All(value => value?.Id == null);
        }

        /// <summary>
        /// Sets _loadingUi for the whole write and clears it in finally, even on an exception, so
        /// the checkbox, combo and text box handlers ignore these programmatic changes. The combos
        /// are synced before visibility is applied because the warning icons depend on the selected
        /// items.
        /// </summary>
        private void RefreshUiFromCaches()
        {
            Stopwatch totalStopwatch = Stopwatch.StartNew();

            TracePerf($"RefreshUiFromCaches START");

            _loadingUi = true;

            try
            {
                chk_FreeTextMode.Checked = _isFreeTextMode;

                Stopwatch comboStopwatch = Stopwatch.StartNew();

                SyncComboFromCache(cbo_Eon, picWarn_Eon, _dropdownCache.Eon);
                SyncComboFromCache(cbo_Era, picWarn_Era, _dropdownCache.Era);
                SyncComboFromCache(cbo_Period, picWarn_Period, _dropdownCache.Period);
                SyncComboFromCache(cbo_Epoch, picWarn_Epoch, _dropdownCache.Epoch);
                SyncComboFromCache(cbo_AgeStage, picWarn_AgeStage, _dropdownCache.AgeStage);
                SyncComboFromCache(cbo_RegionalStage, picWarn_RegionalStage, _dropdownCache.RegionalStage);
                SyncComboFromCache(cbo_StratigraphicAgeCertainty, picWarn_StratigraphicAgeCertainty, _dropdownCache.StratigraphicAgeCertainty);

                comboStopwatch.Stop();

                Stopwatch textStopwatch = Stopwatch.StartNew();

                // The text boxes receive the cached text even in dropdown mode, so they are ready
                // when the mode switches.
                txt_Eon.Text = _textCache.EonText ?? string.Empty;
                txt_Era.Text = _textCache.EraText ?? string.Empty;
                txt_Period.Text = _textCache.PeriodText ?? string.Empty;
                txt_Epoch.Text = _textCache.EpochText ?? string.Empty;
                txt_AgeStage.Text = _textCache.AgeStageText ?? string.Empty;
                txt_RegionalStage.Text = _textCache.RegionalStageText ?? string.Empty;
                txt_StratigraphicAgeCertainty.Text = _textCache.StratigraphicAgeCertaintyText ?? string.Empty;
                val_AgeMinimum.Text = _textCache.AgeMinimumText ?? string.Empty;
                val_AgeMaximum.Text = _textCache.AgeMaximumText ?? string.Empty;

                textStopwatch.Stop();

                Stopwatch visibilityStopwatch = Stopwatch.StartNew();

                ApplyModeVisibility();

                visibilityStopwatch.Stop();

                TracePerf(
                    $"RefreshUiFromCaches END total={FormatElapsed(totalStopwatch)} " +
                    $"syncCombos={FormatElapsed(comboStopwatch)} textAssign={FormatElapsed(textStopwatch)} visibility={FormatElapsed(visibilityStopwatch)}"
                );
            }
            finally
            {
                _loadingUi = false;
            }
        }

        /// <summary>
        /// Writes timing lines to System.Diagnostics.Trace, with a local wall-clock timestamp to
        /// the millisecond.
        /// </summary>
        private void TracePerf(string message)
        {
            if (!_enablePerfTracing)
                return;

            Trace.WriteLine($"[PERF][GeologicalAgeControl][{DateTime.Now:HH:mm:ss.fff}] {message}");
        }

        /// <summary>
        /// Formats milliseconds to one decimal place in the current culture, so an elapsed 12.345
        /// ms prints as 12.3 ms.
        /// </summary>
        private static string FormatElapsed(Stopwatch stopwatch)
        {
            return $"{stopwatch.Elapsed.TotalMilliseconds:N1} ms";
        }

        /// <summary>
        /// Shows either the combos or the text boxes, never both. A warning icon is visible only in
        /// dropdown mode, and only when the selected item is a DropdownItem2 marked missing; then
        /// each combo's layout is recomputed for its icon.
        /// </summary>
        private void ApplyModeVisibility()
        {
            bool freeText = _isFreeTextMode;

            cbo_Eon.Visible = !freeText;
            cbo_Era.Visible = !freeText;
            cbo_Period.Visible = !freeText;
            cbo_Epoch.Visible = !freeText;
            cbo_AgeStage.Visible = !freeText;
            cbo_RegionalStage.Visible = !freeText;
            cbo_StratigraphicAgeCertainty.Visible = !freeText;

            picWarn_Eon.Visible = !freeText && cbo_Eon.SelectedItem is DropdownItem2 eonItem && eonItem.IsMissing;
            picWarn_Era.Visible = !freeText && cbo_Era.SelectedItem is DropdownItem2 eraItem && eraItem.IsMissing;
            picWarn_Period.Visible = !freeText && cbo_Period.SelectedItem is DropdownItem2 periodItem && periodItem.IsMissing;
            picWarn_Epoch.Visible = !freeText && cbo_Epoch.SelectedItem is DropdownItem2 epochItem && epochItem.IsMissing;
            picWarn_AgeStage.Visible = !freeText && cbo_AgeStage.SelectedItem is DropdownItem2 ageStageItem && ageStageItem.IsMissing;
            picWarn_RegionalStage.Visible = !freeText && cbo_RegionalStage.SelectedItem is DropdownItem2 regionalStageItem && regionalStageItem.IsMissing;
            picWarn_StratigraphicAgeCertainty.Visible = !freeText && cbo_StratigraphicAgeCertainty.SelectedItem is DropdownItem2 certaintyItem && certaintyItem.IsMissing;

            txt_Eon.Visible = freeText;
            txt_Era.Visible = freeText;
            txt_Period.Visible = freeText;
            txt_Epoch.Visible = freeText;
            txt_AgeStage.Visible = freeText;
            txt_RegionalStage.Visible = freeText;
            txt_StratigraphicAgeCertainty.Visible = freeText;

            UpdateWarningLayout(cbo_Eon, picWarn_Eon, _runtimeSettings.SwitchableControlWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);
            UpdateWarningLayout(cbo_Era, picWarn_Era, _runtimeSettings.SwitchableControlWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);
            UpdateWarningLayout(cbo_Period, picWarn_Period, _runtimeSettings.SwitchableControlWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);
            UpdateWarningLayout(cbo_Epoch, picWarn_Epoch, _runtimeSettings.SwitchableControlWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);
            UpdateWarningLayout(cbo_AgeStage, picWarn_AgeStage, _runtimeSettings.SwitchableControlWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);
            UpdateWarningLayout(cbo_RegionalStage, picWarn_RegionalStage, _runtimeSettings.SwitchableControlWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);
            UpdateWarningLayout(cbo_StratigraphicAgeCertainty, picWarn_StratigraphicAgeCertainty, _runtimeSettings.SwitchableControlWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);
        }

        private void OnFreeTextModeChanged(object sender, EventArgs e)
        {
            // Ignored during RefreshUiFromCaches, which sets Checked itself.
            if (_loadingUi)
                return;

            _isFreeTextMode = chk_FreeTextMode.Checked;

            // Turning free text on fills only the text entries that are null, taking the current
            // dropdown label; an empty string or typed text stays. Turning it off leaves
            // _dropdownCache untouched, so the last dropdown choices come back.
            if (_isFreeTextMode)
            {
                _textCache.EonText ??= _dropdownCache.Eon?.Label;
                _textCache.EraText ??= _dropdownCache.Era?.Label;
                _textCache.PeriodText ??= _dropdownCache.Period?.Label;
                _textCache.EpochText ??= _dropdownCache.Epoch?.Label;
                _textCache.AgeStageText ??= _dropdownCache.AgeStage?.Label;
                _textCache.RegionalStageText ??= _dropdownCache.RegionalStage?.Label;
                _textCache.StratigraphicAgeCertaintyText ??= _dropdownCache.StratigraphicAgeCertainty?.Label;
            }

            // The refresh redraws the controls for the new mode before the commit writes the
            // section from the cache that is now active.
            RefreshUiFromCaches();
            CommitUiChanges();
        }

        /// <summary>
        /// Writes only the active mode's cache into the section, so the other mode's values are not
        /// saved. In free-text mode each field goes through ToFreeTextValue; in dropdown mode each
        /// goes through CloneValue.
        /// </summary>
        private void SyncCachesToSection()
        {
            GeologicalAge section = GetOrCreateSection();

            if (section == null)
                return;

            if (_isFreeTextMode)
            {
                section.Eon = ToFreeTextValue(_textCache.EonText);
                section.Era = ToFreeTextValue(_textCache.EraText);
                section.Period = ToFreeTextValue(_textCache.PeriodText);
                section.Epoch = ToFreeTextValue(_textCache.EpochText);
                section.AgeStage = ToFreeTextValue(_textCache.AgeStageText);
                section.RegionalStage = ToFreeTextValue(_textCache.RegionalStageText);
                section.StratigraphicAgeCertainty = ToFreeTextValue(_textCache.StratigraphicAgeCertaintyText);
            }
            else
            {
                section.Eon = CloneValue(_dropdownCache.Eon);
                section.Era = CloneValue(_dropdownCache.Era);
                section.Period = CloneValue(_dropdownCache.Period);
                section.Epoch = CloneValue(_dropdownCache.Epoch);
                section.AgeStage = CloneValue(_dropdownCache.AgeStage);
                section.RegionalStage = CloneValue(_dropdownCache.RegionalStage);
                section.StratigraphicAgeCertainty = CloneValue(_dropdownCache.StratigraphicAgeCertainty);
            }

            // The ages are read from the boxes at save time; text that is not a whole number saves
            // as null.
            section.AgeMinimum = ParseNullableInt(val_AgeMinimum.Text);
            section.AgeMaximum = ParseNullableInt(val_AgeMaximum.Text);
        }

        /// <summary>
        /// After the helper sets the selection and the icon, the icon's tooltip is replaced with
        /// the missing-value text naming the selected label. This happens only when the icon ended
        /// up visible.
        /// </summary>
        private void SyncComboFromCache(ComboBox cbo, PictureBox picWarn, DropdownValue2 value)
        {
            DropdownUiHelper2.SyncComboFromDropdownValue(
                cbo,
                picWarn,
                value,
                _runtimeSettings.SwitchableControlWidth,
                _runtimeSettings.WarningIconSpacing,
                _runtimeSettings.WarningIconWidth);

            if (!picWarn.Visible)
                return;

            if (cbo.SelectedItem is not DropdownItem2 selectedItem)
                return;

            warningToolTip.SetToolTip(
                picWarn,
                ToolTipTextFormatter.Wrap(
                    string.Format(_runtimeSettings.MissingValueTooltipFormat, selectedItem.Label), 72));
        }

        /// <summary>
        /// Resolves the file again on each call, so each of the seven keys triggers a fresh lookup
        /// for the current Model; a null path is passed on as an empty string.
        /// </summary>
        private List<DropdownItem2> LoadDropdownItems(string key)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();

            string path = ResolveDropdownJsonPath();

            List<DropdownItem2> items = GenericDropdownLoader.LoadDropdownItems(
                path ?? string.Empty,
                key,
                new DropdownDataSourceOptions
                {
                    DropdownsPropertyName = _runtimeSettings.DropdownsRootPropertyName,
                    ItemsPropertyName = _runtimeSettings.DropdownItemsPropertyName,
                    IdPropertyName = _runtimeSettings.DropdownIdPropertyName,
                    LabelPropertyName = _runtimeSettings.DropdownLabelPropertyName,
                    DescriptionPropertyName = _runtimeSettings.DropdownDescriptionPropertyName,
                    FieldsPropertyName = _runtimeSettings.DropdownFieldsPropertyName,
                    NestedRootKey = _runtimeSettings.GeologicalAgeRootKey
                });

            stopwatch.Stop();

            TracePerf($"LoadDropdownItems key='{key}' path='{path}' count={items.Count} time={FormatElapsed(stopwatch)}");

            return items;
        }

        /// <summary>
        /// Prefers the profile file for the current Model. Otherwise the locality label under
        /// Lithostratigraphy picks a file in the dropdown folder, and a null Model or a missing
        /// level gives a null locality code. Any exception returns null.
        /// </summary>
        private string ResolveDropdownJsonPath()
        {
            try
            {
                string bundledPath = ProfileAwareDropdownResolver.ResolveDropdownProfileFile(Model);

                if (!string.IsNullOrWhiteSpace(bundledPath))
                    return bundledPath;

                string localityCode = Model?.GeologyAndContext?.Lithostratigraphy?.Locality?.Label;

                return GenericDropdownLoader.ResolveDropdownJsonPath(
                    CollectionDataPathProvider.DropdownFolder,
                    localityCode);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Does nothing while the UI is loading. Otherwise it copies the active cache and the age
        /// boxes into the section, then queues an autosave.
        /// </summary>
        private void CommitUiChanges()
        {
            if (_loadingUi)
                return;

            SyncCustomUiStateToSection();
            QueueAutoSave(true);
        }

        /// <summary>
        /// Shared by row construction, each selection change and each visibility pass to place a
        /// combo's warning icon.
        /// </summary>
        private static void UpdateWarningLayout(ComboBox cbo, PictureBox picWarn, int switchableControlWidth, int warningIconSpacing, int warningIconWidth)
        {
            DropdownUiHelper2.UpdateComboWarningLayout(
                cbo,
                picWarn,
                switchableControlWidth,
                warningIconSpacing,
                warningIconWidth);
        }

        /// <summary>
        /// Dropdown values moving between the section, the dropdown cache and the combo selection
        /// pass through this helper.
        /// </summary>
        private static DropdownValue2 CloneValue(DropdownValue2 value)
        {
            return DropdownUiHelper2.CloneDropdownValue(value);
        }

        /// <summary>
        /// Applied to every classified field when saving in free-text mode.
        /// </summary>
        private static DropdownValue2 ToFreeTextValue(string value)
        {
            return DropdownUiHelper2.ToFreeTextDropdownValue(value);
        }

        /// <summary>
        /// Examples: " 42 " gives 42, "-5" gives -5, "4.5" and "abc" give null, and 3000000000 also
        /// gives null, because TryParse fails on overflow instead of throwing.
        /// </summary>
        private static int? ParseNullableInt(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            if (!int.TryParse(value.Trim(), out int parsed))
                return null;

            return parsed;
        }

        /// <summary>
        /// True when a field has text but no dropdown id.
        /// </summary>
        private static bool IsFreeTextOnly(DropdownValue2 value, string text)
        {
            // Example: a null Id with the label Jurassic gives true, a null Id with blank text
            // gives false, and any Id gives false. An all-empty section therefore loads in
            // dropdown mode.
            return value?.Id == null && !string.IsNullOrWhiteSpace(text);
        }
    }
}
