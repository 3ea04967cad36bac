/*
 * Edits the PhysicalDescription section of a MuseumSpecimenRecord through two multiline text
 * boxes, one for the assemblage description and one for associated fossils. The constructor first
 * loads layout settings from the shared settings JSON file, then builds and positions the controls
 * from those settings, and only then attaches the record. The binder maps each text box to a
 * section property, and the section is created on the record only when GetOrCreateSection is
 * called. InitializeComponent reads _runtimeSettings, so settings must be loaded before it runs.
 */
using CalteMex.Distribution;
using CalteMex.Entities;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;

namespace WinFormsMdiPrototype
{
    /// <summary>
    /// Editor for the PhysicalDescriptionGroup section.
    /// </summary>
    public class PhysicalDescriptionGroupControl
        : SectionEditorControlBase<MuseumSpecimenRecord, PhysicalDescriptionGroup>,
          ISaveRequestingEditor<MuseumSpecimenRecord>,
          IJsonSectionEditor<MuseumSpecimenRecord>
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.BindingSource museumSpecimenRecordBindingSource;
        private System.Windows.Forms.BindingSource museumSpecimenRecordBindingSource1;
        private System.Windows.Forms.Label SectionTitle;
        private System.Windows.Forms.Label lbl_AssemblageDescription;
        private System.Windows.Forms.TextBox val_AssemblageDescription;
        private System.Windows.Forms.Label lbl_AssociatedFossils;
        private System.Windows.Forms.TextBox val_AssociatedFossils;

        public override bool IsEditorEnabled => base.IsEditorEnabled;

        protected override bool RefreshOnEnter => false;

        /// <summary>
        /// Starts as defaults so the field is never null, even before LoadRuntimeSettings runs or
        /// if it fails.
        /// </summary>
        private PhysicalDescriptionSettings _runtimeSettings = PhysicalDescriptionSettings.CreateDefault();

        public PhysicalDescriptionGroupControl(MuseumSpecimenRecord specimenRecord)
        {
            // Must come before InitializeComponent; otherwise the layout would be built from
            // defaults and the file's values ignored.
            LoadRuntimeSettings();
            InitializeComponent();
            // A null record is replaced by an empty one, so Model is set from here on.
            SetModel(specimenRecord ?? new MuseumSpecimenRecord());
        }

        protected override TextBoxBinder<MuseumSpecimenRecord, PhysicalDescriptionGroup> CreateBinder()
        {
            // The getter and setter let the binder read the PhysicalDescription section and
            // replace it on the host record.
            return new TextBoxBinder<MuseumSpecimenRecord, PhysicalDescriptionGroup>(
                host => host.PhysicalDescription,
                (host, section) => host.PhysicalDescription = section);
        }

        protected override void ConfigureBindings(TextBoxBinder<MuseumSpecimenRecord, PhysicalDescriptionGroup> binder)
        {
            // Each text box is tied to one string property of the section.
            binder.Bind(val_AssemblageDescription, static s => s.AssemblageDescription);
            binder.Bind(val_AssociatedFossils, static s => s.AssociatedFossils);
        }

        public override void SetModel(MuseumSpecimenRecord model)
        {
            base.SetModel(model);
        }

        protected override void RefreshEditorUiFromModel()
        {
            // In the designer, the text set up by InitializeComponent is left as it is.
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
                return;

            // A missing section shows two empty boxes and is not created here; creation is left to
            // GetOrCreateSection.
            var section = GetSectionOrNull();
            val_AssemblageDescription.Text = section?.AssemblageDescription ?? string.Empty;
            val_AssociatedFossils.Text = section?.AssociatedFossils ?? string.Empty;
        }

        protected override PhysicalDescriptionGroup GetSectionOrNull()
        {
            return Model?.PhysicalDescription;
        }

        protected override PhysicalDescriptionGroup GetOrCreateSection()
        {
            if (Model == null)
                return null;

            // The first call stores a new group on the record, so later calls return that same
            // instance; null comes back only when there is no model.
            return Model.PhysicalDescription ??= new PhysicalDescriptionGroup();
        }

        private void LoadRuntimeSettings()
        {
            // Resets to defaults first, so every early return below leaves defaults in place.
            _runtimeSettings = PhysicalDescriptionSettings.CreateDefault();

            try
            {
                string settingsPath = CalteMexPaths.SettingsFilePath;
                if (!File.Exists(settingsPath))
                    return;

                string json = File.ReadAllText(settingsPath);
                using JsonDocument doc = JsonDocument.Parse(json);

                JsonElement root = doc.RootElement;

                // Settings live under one property of the root object; if it is absent, defaults
                // stay.
                if (!root.TryGetProperty("PhysicalDescriptionGroupControlSettings", out JsonElement sectionSettings))
                    return;

                // A JSON null deserializes to null, which is handled below; properties missing
                // from the JSON keep their initializer values.
                PhysicalDescriptionSettings loaded = JsonSerializer.Deserialize<PhysicalDescriptionSettings>(sectionSettings.GetRawText());
                if (loaded == null)
                    return;

                // Repairs nulls and out-of-range numbers, for example RowHeight 0 becomes 32 and
                // TextBoxTopOffset -3 becomes 2.
                loaded.ApplyDefaults();
                _runtimeSettings = loaded;
            }
            catch
            {
                // Any failure, such as unreadable file, malformed JSON or a type mismatch, falls
                // back to defaults, so the control can still be built.
                _runtimeSettings = PhysicalDescriptionSettings.CreateDefault();
            }
        }

        /// <summary>
        /// Cleans up any resources being used.
        /// </summary>
        /// <param name="disposing">True if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The container was passed to both binding sources when they were created, so
                // disposing it releases them as well.
                components?.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            museumSpecimenRecordBindingSource = new System.Windows.Forms.BindingSource(components);
            museumSpecimenRecordBindingSource1 = new System.Windows.Forms.BindingSource(components);
            SectionTitle = new System.Windows.Forms.Label();
            lbl_AssemblageDescription = new System.Windows.Forms.Label();
            val_AssemblageDescription = new System.Windows.Forms.TextBox();
            lbl_AssociatedFossils = new System.Windows.Forms.Label();
            val_AssociatedFossils = new System.Windows.Forms.TextBox();
            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource).BeginInit();
            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource1).BeginInit();
            SuspendLayout();
            // 
            // museumSpecimenRecordBindingSource
            // 
            museumSpecimenRecordBindingSource.DataSource = typeof(MuseumSpecimenRecord);
            // 
            // museumSpecimenRecordBindingSource1
            // 
            museumSpecimenRecordBindingSource1.DataSource = typeof(MuseumSpecimenRecord);
            // 
            // SectionTitle
            // 
            SectionTitle.AutoSize = true;
            SectionTitle.Font = new System.Drawing.Font(_runtimeSettings.SectionTitleFontFamily, _runtimeSettings.SectionTitleFontSize);
            SectionTitle.Location = new System.Drawing.Point(x_Label_Position + _runtimeSettings.SectionTitleXOffset, _runtimeSettings.SectionTitleY);
            SectionTitle.Name = _runtimeSettings.SectionName;
            SectionTitle.Text = _runtimeSettings.SectionTitleText;
            SetToolTip(components, SectionTitle, SectionTitle.Name);
            // 
            // lbl_AssemblageDescription
            // 
            int currentY = _runtimeSettings.StartY;
            int xLabel = x_Label_Position;
            int xValue = _runtimeSettings.ValueXOffset + x_Label_Position;
            int row = _runtimeSettings.RowHeight;
            var valueSize = new System.Drawing.Size(_runtimeSettings.ValueWidth, _runtimeSettings.ControlHeight);

            AddLabeledControl(lbl_AssemblageDescription, val_AssemblageDescription,
                _runtimeSettings.LabelAssemblageDescription, 1, true, _runtimeSettings.AssemblageDescriptionHeight,
                ref currentY, xLabel, xValue, valueSize, row);
            AddLabeledControl(lbl_AssociatedFossils, val_AssociatedFossils,
                _runtimeSettings.LabelAssociatedFossils, 2, true, _runtimeSettings.AssociatedFossilsHeight,
                ref currentY, xLabel, xValue, valueSize, row);
            // 
            // PhysicalDescriptionGroupControl
            // 
            Controls.Add(SectionTitle);
            Name = _runtimeSettings.ControlName;
            Size = new System.Drawing.Size(_runtimeSettings.ControlWidth, _fix_Height ? _Height : currentY + _runtimeSettings.FinalHeightPadding);
            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource).EndInit();
            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Places a label and its text box at currentY, adds both to Controls and advances
        /// currentY. With defaults, StartY 50 puts the first box at y 48 with height 100, and
        /// currentY becomes 50+100+8=158. The second row then ends at 266, giving a control height
        /// of 267 unless _fix_Height is set.
        /// </summary>
        private void AddLabeledControl(Label label, TextBox valueBox, string text, int tabIndex,
                                       bool multiline, int controlHeightOverride,
                                       ref int currentY, int xLabel, int xValue, System.Drawing.Size valueSize, int row)
        {
            label.AutoSize = true;
            label.Location = new System.Drawing.Point(xLabel, currentY);
            label.Text = text;

            // The box sits TextBoxTopOffset pixels above the label's y, so the two line up.
            valueBox.Location = new System.Drawing.Point(xValue, currentY - _runtimeSettings.TextBoxTopOffset);
            // Multiline boxes keep the shared width but take their own height; single-line boxes
            // use valueSize unchanged.
            valueBox.Size = multiline ? new System.Drawing.Size(valueSize.Width, controlHeightOverride) : valueSize;
            valueBox.TabIndex = tabIndex;
            valueBox.Multiline = multiline;
            // Subscribes on every call, so calling this twice for the same box would fire the
            // handler twice.
            valueBox.TextChanged += Generic_TextBox_TextChanged;

            Controls.Add(label);
            Controls.Add(valueBox);

            // Multiline rows advance by their own height plus a gap; single-line rows advance by
            // the fixed row height.
            currentY += multiline
                ? controlHeightOverride + _runtimeSettings.MultilineBottomGap
                : row;
        }

        /// <summary>
        /// Property initializers supply values for keys the JSON omits, and ApplyDefaults covers
        /// explicit nulls and invalid numbers.
        /// </summary>
        private sealed class PhysicalDescriptionSettings
        {
            public string ControlName { get; set; } = "PhysicalDescriptionGroupControl";
            public int ControlWidth { get; set; } = 520;
            public int FinalHeightPadding { get; set; } = 1;

            public string SectionName { get; set; } = "PhysicalDescriptionGroup";
            public string SectionTitleText { get; set; } = "Physical Description (Group)";
            public string SectionTitleFontFamily { get; set; } = "Segoe UI";
            public float SectionTitleFontSize { get; set; } = 20f;
            public int SectionTitleXOffset { get; set; } = -10;
            /// <summary>
            /// Defaults to 0 and is not checked by ApplyDefaults, so any value, including a
            /// negative one, is kept.
            /// </summary>
            public int SectionTitleY { get; set; }
            public int SaveTimerIntervalMs { get; set; } = 400;

            public int ValueXOffset { get; set; } = 110;
            public int StartY { get; set; } = 50;
            public int RowHeight { get; set; } = 32;
            public int ValueWidth { get; set; } = 370;
            public int ControlHeight { get; set; } = 27;
            public int TextBoxTopOffset { get; set; } = 2;
            public int MultilineBottomGap { get; set; } = 8;
            public int AssemblageDescriptionHeight { get; set; } = 100;
            public int AssociatedFossilsHeight { get; set; } = 100;

            /// <summary>
            /// The newline splits the label text over two lines.
            /// </summary>
            public string LabelAssemblageDescription { get; set; } = "Assemblage\n description";
            public string LabelAssociatedFossils { get; set; } = "Associated fossils";

            public static PhysicalDescriptionSettings CreateDefault()
            {
                var settings = new PhysicalDescriptionSettings();
                settings.ApplyDefaults();
                return settings;
            }

            public void ApplyDefaults()
            {
                ControlName ??= "PhysicalDescriptionGroupControl";
                // Width, font size and the other sizes must be positive, but FinalHeightPadding,
                // TextBoxTopOffset and MultilineBottomGap use a less-than-zero test, so 0 is
                // accepted for them.
                ControlWidth = ControlWidth <= 0 ? 520 : ControlWidth;
                FinalHeightPadding = FinalHeightPadding < 0 ? 1 : FinalHeightPadding;

                SectionName ??= "PhysicalDescriptionGroup";
                SectionTitleText ??= "Physical Description (Group)";
                SectionTitleFontFamily ??= "Segoe UI";
                SectionTitleFontSize = SectionTitleFontSize <= 0 ? 20f : SectionTitleFontSize;
                SaveTimerIntervalMs = SaveTimerIntervalMs <= 0 ? 400 : SaveTimerIntervalMs;

                ValueXOffset = ValueXOffset <= 0 ? 110 : ValueXOffset;
                StartY = StartY <= 0 ? 50 : StartY;
                RowHeight = RowHeight <= 0 ? 32 : RowHeight;
                ValueWidth = ValueWidth <= 0 ? 370 : ValueWidth;
                ControlHeight = ControlHeight <= 0 ? 27 : ControlHeight;
                TextBoxTopOffset = TextBoxTopOffset < 0 ? 2 : TextBoxTopOffset;
                MultilineBottomGap = MultilineBottomGap < 0 ? 8 : MultilineBottomGap;
                AssemblageDescriptionHeight = AssemblageDescriptionHeight <= 0 ? 100 : AssemblageDescriptionHeight;
                AssociatedFossilsHeight = AssociatedFossilsHeight <= 0 ? 100 : AssociatedFossilsHeight;

                LabelAssemblageDescription ??= "Assemblage\n description";
                LabelAssociatedFossils ??= "Associated fossils";
            }
        }
    }
}
