/*
 * Edits one MuseumSpecimenRecord through eight label and text box pairs stacked top to bottom,
 * with the layout taken from settings that a JSON settings file may override. The constructor
 * loads those settings first, then builds the controls from them, then assigns the record.
 * SetModel and the refresh both fill in any missing nested objects so the bound property paths can
 * be reached. The record is both the model and the edited section. ConfigureField places each pair
 * and moves a shared vertical cursor kept in LayoutState, and that cursor's final value sets the
 * control's height.
 */
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
using CalteMex.Distribution;
using CalteMex.Entities;

namespace WinFormsMdiPrototype
{
    /// <summary>
    /// Section and model are the same type, so the section accessors below return the model object
    /// itself rather than a child of it.
    /// </summary>
    public class MuseumSpecimenRecordControl
        : SectionEditorControlBase<MuseumSpecimenRecord, MuseumSpecimenRecord>,
          ISaveRequestingEditor<MuseumSpecimenRecord>,
          IJsonSectionEditor<MuseumSpecimenRecord>
    {
        private IContainer components;
        private BindingSource museumSpecimenRecordBindingSource;
        private BindingSource museumSpecimenRecordBindingSource1;
        private Label SectionTitle;
        private Label lbl_RecordTitle;
        private TextBox val_RecordTitle;
        private Label lbl_InventoryNumber;
        private TextBox val_InventoryNumber;
        private Label lbl_Designation;
        private TextBox val_Designation;
        private Label lbl_SummaryDisplayLabelShort;
        private TextBox val_SummaryDisplayLabelShort;
        private Label lbl_SourceType;
        private TextBox val_SourceType;
        private Label lbl_SourceFileName;
        private TextBox val_SourceFileName;
        private Label lbl_ImageExtractedFile;
        private TextBox val_ImageExtractedFile;
        private Label lbl_EstimatedValue;
        private TextBox val_EstimatedValue;

        /// <summary>
        /// Read by InitializeComponent and ConfigureField; LoadRuntimeSettings replaces it before
        /// any control is placed.
        /// </summary>
        private LayoutSettings _runtimeSettings = LayoutSettings.CreateDefault();

        public override bool IsEditorEnabled => base.IsEditorEnabled;

        protected override bool RefreshOnEnter => false;

        /// <summary>
        /// The order matters: the layout reads _runtimeSettings, so settings must load before
        /// InitializeComponent. A null record is replaced by an empty one so the editor always
        /// holds a model.
        /// </summary>
        public MuseumSpecimenRecordControl(MuseumSpecimenRecord specimenRecord)
        {
            LoadRuntimeSettings();
            InitializeComponent();
            SetModel(specimenRecord ?? new MuseumSpecimenRecord());
        }

        protected override TextBoxBinder<MuseumSpecimenRecord, MuseumSpecimenRecord> CreateBinder()
        {
            // The section selector returns the record unchanged, and the second delegate ignores
            // both arguments and does nothing.
            return new TextBoxBinder<MuseumSpecimenRecord, MuseumSpecimenRecord>(s => s, (_, _) => { });
        }

        protected override void ConfigureBindings(TextBoxBinder<MuseumSpecimenRecord, MuseumSpecimenRecord> binder)
        {
            // These paths go through nested objects such as RecordIdentity and
            // SourceAndAssets.Source, which EnsureEditableGraph creates when they are missing.
            binder.Bind(val_RecordTitle, s => s.RecordIdentity.RecordTitle);
            binder.Bind(val_InventoryNumber, s => s.RecordIdentity.InventoryNumber);
            binder.Bind(val_Designation, s => s.RecordIdentity.Designation);
            binder.Bind(val_SummaryDisplayLabelShort, s => s.RecordIdentity.SummaryDisplayLabelShort);
            binder.Bind(val_SourceType, s => s.SourceAndAssets.Source.SourceType);
            binder.Bind(val_SourceFileName, s => s.SourceAndAssets.Source.FileName);
            binder.Bind(val_ImageExtractedFile, s => s.SourceAndAssets.Images.ExtractedFile);
            binder.Bind(val_EstimatedValue, s => s.AdministrationAndValue.EstimatedMonetaryValue.Amount);
        }

        public override void SetModel(MuseumSpecimenRecord model)
        {
            // The graph is filled before base.SetModel, so the base already receives a record
            // whose nested objects exist.
            EnsureEditableGraph(model);
            base.SetModel(model);
            SafeRefreshFromModel();
        }

        protected override void RefreshEditorUiFromModel()
        {
            // In the designer, no model is read and the text boxes keep their designer state.
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
                return;

            var specimenRecordSection = GetSectionOrNull();
            // The graph is filled again here because nested objects could have been cleared since
            // SetModel; the null-conditional chains below still cover a null section.
            EnsureEditableGraph(specimenRecordSection);

            val_RecordTitle.Text = specimenRecordSection?.RecordIdentity?.RecordTitle ?? string.Empty;
            val_InventoryNumber.Text = specimenRecordSection?.RecordIdentity?.InventoryNumber ?? string.Empty;
            val_Designation.Text = specimenRecordSection?.RecordIdentity?.Designation ?? string.Empty;
            val_SummaryDisplayLabelShort.Text = specimenRecordSection?.RecordIdentity?.SummaryDisplayLabelShort ?? string.Empty;
            val_SourceType.Text = specimenRecordSection?.SourceAndAssets?.Source?.SourceType ?? string.Empty;
            val_SourceFileName.Text = specimenRecordSection?.SourceAndAssets?.Source?.FileName ?? string.Empty;
            val_ImageExtractedFile.Text = specimenRecordSection?.SourceAndAssets?.PrimaryImage?.ExtractedFile ?? string.Empty;
            // A null Amount, or any missing link in the chain, shows as empty text.
            val_EstimatedValue.Text = specimenRecordSection?.AdministrationAndValue?.EstimatedMonetaryValue?.Amount?.ToString() ?? string.Empty;
        }

        protected override MuseumSpecimenRecord GetSectionOrNull() => Model;

        /// <summary>
        /// Returns null when there is no model instead of creating one; otherwise it fills the
        /// graph first so callers can write into nested objects.
        /// </summary>
        protected override MuseumSpecimenRecord GetOrCreateSection()
        {
            if (Model == null)
                return null;

            EnsureEditableGraph(Model);
            return Model;
        }

        /// <summary>
        /// Each ??= creates an object only when it is missing, so existing nested data is kept.
        /// GetOrCreateImage(1) is called only for its effect, and its result is discarded.
        /// </summary>
        private static void EnsureEditableGraph(MuseumSpecimenRecord specimenRecordSection)
        {
            if (specimenRecordSection == null)
                return;

            specimenRecordSection.RecordIdentity ??= new RecordIdentity();
            specimenRecordSection.SourceAndAssets ??= new SourceAndAssets();
            specimenRecordSection.SourceAndAssets.Source ??= new SourceInfo();
            specimenRecordSection.SourceAndAssets.Images ??= new ImageAssetCollection();
            specimenRecordSection.SourceAndAssets.GetOrCreateImage(1);
            specimenRecordSection.AdministrationAndValue ??= new AdministrationAndValue();

            if (specimenRecordSection.AdministrationAndValue.EstimatedMonetaryValue == null)
                specimenRecordSection.AdministrationAndValue.EstimatedMonetaryValue = new EstimatedMonetaryValue();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                components?.Dispose();

            base.Dispose(disposing);
        }

        /// <summary>
        /// Falls back to the defaults on every failure path: no file, no
        /// "MuseumSpecimenRecordControlSettings" property, a null deserialization result, or any
        /// exception while reading or parsing.
        /// </summary>
        private void LoadRuntimeSettings()
        {
            _runtimeSettings = LayoutSettings.CreateDefault();

            try
            {
                var settingsPath = CalteMexPaths.SettingsFilePath;
                if (!File.Exists(settingsPath))
                    return;

                var json = File.ReadAllText(settingsPath);
                using var document = JsonDocument.Parse(json);

                if (!document.RootElement.TryGetProperty("MuseumSpecimenRecordControlSettings", out var settingsElement))
                    return;

                // Properties missing from the JSON keep their initializer values. For example,
                // {"RowHeight": 0} leaves ValueWidth at 370, and ApplyDefaults then changes
                // RowHeight back to 32.
                var settings = JsonSerializer.Deserialize<LayoutSettings>(settingsElement.GetRawText());
                if (settings == null)
                    return;

                // Repairs out-of-range values read from the file before they reach the layout.
                settings.ApplyDefaults();
                _runtimeSettings = settings;
            }
            catch
            {
                _runtimeSettings = LayoutSettings.CreateDefault();
            }
        }

        /// <summary>
        /// A mutable struct passed by ref, so the CurrentY that each ConfigureField call advances
        /// is seen by the next call and by the final height calculation.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct LayoutState
        {
            public int xLabel;
            public int xValue;
            public int CurrentY;
            public Size valueSize;
            public int row;
        }

        private sealed class LayoutSettings
        {
            public string ControlName { get; set; } = "MuseumSpecimenRecordControl";
            public int ControlWidth { get; set; } = 520;
            public int FinalHeightPadding { get; set; } = 1;

            public string SectionName { get; set; } = "MuseumSpecimenRecord";
            public string SectionTitleText { get; set; } = "Museum Specimen Record";
            public string SectionTitleFontFamily { get; set; } = "Segoe UI";
            public float SectionTitleFontSize { get; set; } = 20;
            public int SectionTitleXOffset { get; set; } = -10;
            /// <summary>
            /// Defaults to 0 and is not checked by ApplyDefaults. SectionTitleXOffset and
            /// TextBoxTopOffset may also be negative.
            /// </summary>
            public int SectionTitleY { get; set; }

            public int ValueXOffset { get; set; } = 110;
            public int StartY { get; set; } = 50;
            public int RowHeight { get; set; } = 32;
            public int ValueWidth { get; set; } = 370;
            public int ControlHeight { get; set; } = 27;
            public int TextBoxTopOffset { get; set; } = 2;
            public int MultilineBottomGap { get; set; } = 8;

            public int RecordTitleHeight { get; set; } = 60;
            public int DesignationHeight { get; set; } = 80;
            public int SummaryShortHeight { get; set; } = 60;
            public int SourceFileNameHeight { get; set; } = 60;
            public int ImageExtractedFileHeight { get; set; } = 60;

            // Labels
            public string LabelRecordTitle { get; set; } = "Record title";
            public string LabelInventoryNumber { get; set; } = "Inventory number";
            public string LabelDesignation { get; set; } = "Designation";
            /// <summary>
            /// The \n splits this label across two lines.
            /// </summary>
            public string LabelSummaryDisplayLabelShort { get; set; } = "Summary label \n(short)";
            public string LabelSourceType { get; set; } = "Source type";
            public string LabelSourceFileName { get; set; } = "Source file name";
            public string LabelImageExtractedFile { get; set; } = "Image extracted file";
            public string LabelEstimatedValue { get; set; } = "Estimated monetary value";

            public static LayoutSettings CreateDefault()
            {
                var settings = new LayoutSettings();
                settings.ApplyDefaults();
                return settings;
            }

            /// <summary>
            /// Most sizes must be positive. FinalHeightPadding and MultilineBottomGap may be zero
            /// and are reset only when negative. Text values are reset only when null, so an empty
            /// string is kept.
            /// </summary>
            public void ApplyDefaults()
            {
                if (ControlName == null)
                    ControlName = "MuseumSpecimenRecordControl";
                if (ControlWidth <= 0)
                    ControlWidth = 520;
                if (FinalHeightPadding < 0)
                    FinalHeightPadding = 1;

                if (SectionName == null)
                    SectionName = "MuseumSpecimenRecord";
                if (SectionTitleText == null)
                    SectionTitleText = "Museum Specimen Record";
                if (SectionTitleFontFamily == null)
                    SectionTitleFontFamily = "Segoe UI";
                if (SectionTitleFontSize <= 0f)
                    SectionTitleFontSize = 20f;

                if (ValueXOffset <= 0)
                    ValueXOffset = 110;
                if (StartY <= 0)
                    StartY = 50;
                if (RowHeight <= 0)
                    RowHeight = 32;
                if (ValueWidth <= 0)
                    ValueWidth = 370;
                if (ControlHeight <= 0)
                    ControlHeight = 27;
                if (MultilineBottomGap < 0)
                    MultilineBottomGap = 8;

                if (RecordTitleHeight <= 0)
                    RecordTitleHeight = 60;
                if (DesignationHeight <= 0)
                    DesignationHeight = 80;
                if (SummaryShortHeight <= 0)
                    SummaryShortHeight = 60;
                if (SourceFileNameHeight <= 0)
                    SourceFileNameHeight = 60;
                if (ImageExtractedFileHeight <= 0)
                    ImageExtractedFileHeight = 60;

                if (LabelRecordTitle == null)
                    LabelRecordTitle = "Record title";
                if (LabelInventoryNumber == null)
                    LabelInventoryNumber = "Inventory number";
                if (LabelDesignation == null)
                    LabelDesignation = "Designation";
                if (LabelSummaryDisplayLabelShort == null)
                    LabelSummaryDisplayLabelShort = "Summary label \n(short)";
                if (LabelSourceType == null)
                    LabelSourceType = "Source type";
                if (LabelSourceFileName == null)
                    LabelSourceFileName = "Source file name";
                if (LabelImageExtractedFile == null)
                    LabelImageExtractedFile = "Image extracted file";
                if (LabelEstimatedValue == null)
                    LabelEstimatedValue = "Estimated monetary value";
            }
        }

        /// <summary>
        /// With the default settings the cursor starts at 50 and grows as follows: record title
        /// 60+8 to 118, inventory 32 to 150, designation 80+8 to 238, summary 60+8 to 306, source
        /// type 32 to 338, file name 60+8 to 406, image 60+8 to 474, value 32 to 506. Unless
        /// _fix_Height is set, the height is 506+1 = 507. Single-line rows pass 27, which
        /// ConfigureField ignores.
        /// </summary>
        private void InitializeComponent()
        {
            var layoutState = new LayoutState();
            
            components = new Container();
            museumSpecimenRecordBindingSource = new BindingSource(components);
            museumSpecimenRecordBindingSource1 = new BindingSource(components);
            SectionTitle = new Label();
            lbl_RecordTitle = new Label();
            val_RecordTitle = new TextBox();
            lbl_InventoryNumber = new Label();
            val_InventoryNumber = new TextBox();
            lbl_Designation = new Label();
            val_Designation = new TextBox();
            lbl_SummaryDisplayLabelShort = new Label();
            val_SummaryDisplayLabelShort = new TextBox();
            lbl_SourceType = new Label();
            val_SourceType = new TextBox();
            lbl_SourceFileName = new Label();
            val_SourceFileName = new TextBox();
            lbl_ImageExtractedFile = new Label();
            val_ImageExtractedFile = new TextBox();
            lbl_EstimatedValue = new Label();
            val_EstimatedValue = new TextBox();

            ((ISupportInitialize)museumSpecimenRecordBindingSource).BeginInit();
            ((ISupportInitialize)museumSpecimenRecordBindingSource1).BeginInit();
            SuspendLayout();

            museumSpecimenRecordBindingSource.DataSource = typeof(MuseumSpecimenRecord);
            museumSpecimenRecordBindingSource1.DataSource = typeof(MuseumSpecimenRecord);

            SectionTitle.AutoSize = true;
            SectionTitle.Font = new Font(_runtimeSettings.SectionTitleFontFamily, _runtimeSettings.SectionTitleFontSize);
            SectionTitle.Location = new Point(x_Label_Position + _runtimeSettings.SectionTitleXOffset, _runtimeSettings.SectionTitleY);
            SectionTitle.Name = _runtimeSettings.SectionName;
            SectionTitle.Text = _runtimeSettings.SectionTitleText;
            SetToolTip(components, SectionTitle, SectionTitle.Name);

            layoutState.xLabel = x_Label_Position;
            layoutState.xValue = _runtimeSettings.ValueXOffset + x_Label_Position;
            layoutState.CurrentY = _runtimeSettings.StartY;
            layoutState.row = _runtimeSettings.RowHeight;
            layoutState.valueSize = new Size(_runtimeSettings.ValueWidth, _runtimeSettings.ControlHeight);

            ConfigureField(lbl_RecordTitle, val_RecordTitle, _runtimeSettings.LabelRecordTitle, 1, true, _runtimeSettings.RecordTitleHeight, ref layoutState);
            ConfigureField(lbl_InventoryNumber, val_InventoryNumber, _runtimeSettings.LabelInventoryNumber, 2, false, 27, ref layoutState);
            ConfigureField(lbl_Designation, val_Designation, _runtimeSettings.LabelDesignation, 3, true, _runtimeSettings.DesignationHeight, ref layoutState);
            ConfigureField(lbl_SummaryDisplayLabelShort, val_SummaryDisplayLabelShort, _runtimeSettings.LabelSummaryDisplayLabelShort, 4, true, _runtimeSettings.SummaryShortHeight, ref layoutState);
            ConfigureField(lbl_SourceType, val_SourceType, _runtimeSettings.LabelSourceType, 5, false, 27, ref layoutState);
            ConfigureField(lbl_SourceFileName, val_SourceFileName, _runtimeSettings.LabelSourceFileName, 6, true, _runtimeSettings.SourceFileNameHeight, ref layoutState);
            ConfigureField(lbl_ImageExtractedFile, val_ImageExtractedFile, _runtimeSettings.LabelImageExtractedFile, 7, true, _runtimeSettings.ImageExtractedFileHeight, ref layoutState);
            ConfigureField(lbl_EstimatedValue, val_EstimatedValue, _runtimeSettings.LabelEstimatedValue, 8, false, 27, ref layoutState);

            Controls.Add(SectionTitle);
            Name = _runtimeSettings.ControlName;
            Size = new Size(_runtimeSettings.ControlWidth, _fix_Height ? _Height : layoutState.CurrentY + _runtimeSettings.FinalHeightPadding);

            ((ISupportInitialize)museumSpecimenRecordBindingSource).EndInit();
            ((ISupportInitialize)museumSpecimenRecordBindingSource1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// The label sits at the cursor, and the text box sits TextBoxTopOffset higher; with the
        /// defaults, a label at y=50 gets its box at y=48. Multiline boxes keep the shared width
        /// but use miltilineHeight and advance the cursor by that height plus MultilineBottomGap.
        /// Single-line boxes use valueSize and advance by the row height.
        /// </summary>
        private void ConfigureField(Label label, TextBox valueTextBox, string labelText, int tabIndex,
            bool multiline, int miltilineHeight, ref LayoutState layoutState)
        {
            label.AutoSize = true;
            label.Location = new Point(layoutState.xLabel, layoutState.CurrentY);
            label.Text = labelText;

            valueTextBox.Location = new Point(layoutState.xValue, layoutState.CurrentY - _runtimeSettings.TextBoxTopOffset);
            valueTextBox.Size = multiline ? new Size(layoutState.valueSize.Width, miltilineHeight) : layoutState.valueSize;
            valueTextBox.TabIndex = tabIndex;
            valueTextBox.Multiline = multiline;
            // Every text box shares one TextChanged handler.
            valueTextBox.TextChanged += Generic_TextBox_TextChanged;

            Controls.Add(label);
            Controls.Add(valueTextBox);

            // This runs after the controls are added, so the next pair starts below this one.
            layoutState.CurrentY += multiline ? miltilineHeight + _runtimeSettings.MultilineBottomGap : layoutState.row;
        }
    }
}
