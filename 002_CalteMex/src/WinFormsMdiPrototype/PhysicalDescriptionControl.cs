/*
 * Provides an editor for the physical-description section of a specimen record, with six labelled
 * text boxes for represented part, estimated size, color, shape, ornamentation and main
 * characteristics. Layout values and captions come from a settings object, read from the shared
 * settings file when it can be and from built-in defaults otherwise. The constructor loads the
 * settings before building the controls, then attaches the model. A depth counter marks when the
 * control is writing model values into the boxes, and during that time text changes are not
 * forwarded as user edits.
 */
using System.ComponentModel;
using System.Text.Json;
using CalteMex.Distribution;
using CalteMex.Entities;

namespace WinFormsMdiPrototype
{
    public class PhysicalDescriptionControl
        : SectionEditorControlBase<MuseumSpecimenRecord, PhysicalDescription>,
        ISaveRequestingEditor<MuseumSpecimenRecord>,
            IJsonSectionEditor<MuseumSpecimenRecord>
    {
        /// <summary>
        /// Counts open refresh scopes instead of holding a flag, so nested Begin/End pairs keep the
        /// control in refresh mode until the outermost scope ends.
        /// </summary>
        private int _modelRefreshDepth;
        private IContainer? components;
        private Label SectionTitle;
        private Label lbl_RepresentedPart;
        private TextBox val_RepresentedPart;
        private Label lbl_EstimatedSize;
        private TextBox val_EstimatedSize;
        private Label lbl_Color;
        private TextBox val_Color;
        private Label lbl_Shape;
        private TextBox val_Shape;
        private Label lbl_Ornamentation;
        private TextBox val_Ornamentation;
        private Label lbl_MainCharacteristics;
        private TextBox val_MainCharacteristics;
        private ControlSettings _runtimeSettings = ControlSettings.CreateDefault();
        /// <summary>
        /// Holds the layout numbers and captions; property names match the JSON keys used when
        /// loading.
        /// </summary>
        private sealed class ControlSettings
        {
            public string ControlName { get; set; } = "PhysicalDescriptionControl";
            public int ControlWidth { get; set; } = 520;
            public int FinalHeightPadding { get; set; } = 1;

            public string SectionName { get; set; } = "PhysicalDescription";
            public string SectionTitleText { get; set; } = "Physical Description";
            public string SectionTitleFontFamily { get; set; } = "Segoe UI";
            public float SectionTitleFontSize { get; set; } = 20F;
            public int SectionTitleXOffset { get; set; } = -10;
            public int SectionTitleY { get; set; }

            public int ValueXOffset { get; set; } = 110;
            public int StartY { get; set; } = 50;
            public int RowHeight { get; set; } = 32;
            public int ValueWidth { get; set; } = 370;
            public int ControlHeight { get; set; } = 27;
            public int TextBoxTopOffset { get; set; } = 2;
            public int MultilineBottomGap { get; set; } = 8;

            public int OrnamentationHeight { get; set; } = 70;
            public int MainCharacteristicsHeight { get; set; } = 100;

            public string LabelRepresentedPart { get; set; } = "Represented part";
            public string LabelEstimatedSize { get; set; } = "Estimated size";
            public string LabelColor { get; set; } = "Color";
            public string LabelShape { get; set; } = "Shape";
            public string LabelOrnamentation { get; set; } = "Ornamentation";
            public string LabelMainCharacteristics { get; set; } = "Main characteristics";

            public static ControlSettings CreateDefault()
            {
                ControlSettings settings = new ControlSettings();
                settings.ApplyDefaults();
                return settings;
            }

            /// <summary>
            /// Repairs values that deserialization may leave null or out of range: for example
            /// ControlWidth 0 becomes 520 and FinalHeightPadding -3 becomes 1, while
            /// TextBoxTopOffset 0 is kept because only negatives are replaced. SectionTitleY has no
            /// check and keeps whatever was loaded.
            /// </summary>
            public void ApplyDefaults()
            {
                if (ControlName == null) ControlName = "PhysicalDescriptionControl";
                if (ControlWidth <= 0) ControlWidth = 520;
                if (FinalHeightPadding < 0) FinalHeightPadding = 1;

                if (SectionName == null) SectionName = "PhysicalDescription";
                if (SectionTitleText == null) SectionTitleText = "Physical Description";
                if (SectionTitleFontFamily == null) SectionTitleFontFamily = "Segoe UI";
                if (SectionTitleFontSize <= 0F) SectionTitleFontSize = 20F;

                if (ValueXOffset <= 0) ValueXOffset = 110;
                if (StartY <= 0) StartY = 50;
                if (RowHeight <= 0) RowHeight = 32;
                if (ValueWidth <= 0) ValueWidth = 370;
                if (ControlHeight <= 0) ControlHeight = 27;
                if (TextBoxTopOffset < 0) TextBoxTopOffset = 2;
                if (MultilineBottomGap < 0) MultilineBottomGap = 8;

                if (OrnamentationHeight <= 0) OrnamentationHeight = 70;
                if (MainCharacteristicsHeight <= 0) MainCharacteristicsHeight = 100;

                if (LabelRepresentedPart == null) LabelRepresentedPart = "Represented part";
                if (LabelEstimatedSize == null) LabelEstimatedSize = "Estimated size";
                if (LabelColor == null) LabelColor = "Color";
                if (LabelShape == null) LabelShape = "Shape";
                if (LabelOrnamentation == null) LabelOrnamentation = "Ornamentation";
                if (LabelMainCharacteristics == null) LabelMainCharacteristics = "Main characteristics";
            }
        }

        private bool IsRefreshingFromModel
        {
            get { return _modelRefreshDepth > 0; }
        }

        public override bool IsEditorEnabled
        {
            get { return base.IsEditorEnabled; }
        }

        protected override bool RefreshOnEnter
        {
            get { return false; }
        }

        /// <summary>
        /// Settings must load before InitializeComponent, because the layout reads
        /// _runtimeSettings; a null record is replaced with an empty one so the editor always has a
        /// model.
        /// </summary>
        public PhysicalDescriptionControl(MuseumSpecimenRecord specimenRecord)
        {
            LoadRuntimeSettings();
            InitializeComponent();
            SetModel(specimenRecord ?? new MuseumSpecimenRecord());
        }

        protected override TextBoxBinder<MuseumSpecimenRecord, PhysicalDescription> CreateBinder()
        {
            // The getter walks both nesting levels and yields null if the group is missing; the
            // setter creates the group first so the section can be stored.
            return new TextBoxBinder<MuseumSpecimenRecord, PhysicalDescription>(
                specimen => specimen.PhysicalDescription?.PhysicalDescription,
                (specimen, section) =>
                {
                    if (specimen.PhysicalDescription == null)
                        specimen.PhysicalDescription = new PhysicalDescriptionGroup();

                    specimen.PhysicalDescription.PhysicalDescription = section;
                });
        }

        protected override void ConfigureBindings(
            TextBoxBinder<MuseumSpecimenRecord, PhysicalDescription> binder)
        {
            binder.Bind(val_RepresentedPart, section => section.RepresentedPart);
            binder.Bind(val_EstimatedSize, section => section.EstimatedSize);
            binder.Bind(val_Color, section => section.Color);
            binder.Bind(val_Shape, section => section.Shape);
            binder.Bind(val_Ornamentation, section => section.Ornamentation);
            binder.Bind(val_MainCharacteristics, section => section.MainCharacteristics);
        }

        /// <summary>
        /// Wraps the base call in a refresh scope so that any text set while the model is attached
        /// is not forwarded as an edit.
        /// </summary>
        public override void SetModel(MuseumSpecimenRecord? model)
        {
            BeginModelRefresh();
            try
            {
                base.SetModel(model);
            }
            finally
            {
                EndModelRefresh();
            }
        }

        protected override void RefreshEditorUiFromModel()
        {
            // Skips filling the boxes when the control is shown in the designer.
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
            {
                return;
            }

            BeginModelRefresh();
            try
            {
                // A missing section clears every box to an empty string rather than leaving stale
                // text.
                PhysicalDescription? section = GetSectionOrNull();
                SetText(val_RepresentedPart, section?.RepresentedPart ?? string.Empty);
                SetText(val_EstimatedSize, section?.EstimatedSize ?? string.Empty);
                SetText(val_Color, section?.Color ?? string.Empty);
                SetText(val_Shape, section?.Shape ?? string.Empty);
                SetText(val_Ornamentation, section?.Ornamentation ?? string.Empty);
                SetText(val_MainCharacteristics, section?.MainCharacteristics ?? string.Empty);
            }
            finally
            {
                EndModelRefresh();
            }
        }

        protected override PhysicalDescription? GetSectionOrNull()
        {
            return Model?.PhysicalDescription?.PhysicalDescription;
        }

        /// <summary>
        /// Returns null only when there is no model; otherwise it builds any missing group and
        /// section in place, so callers get a section that is already attached to the record.
        /// </summary>
        protected override PhysicalDescription? GetOrCreateSection()
        {
            if (Model == null)
                return null;

            if (Model.PhysicalDescription == null)
                Model.PhysicalDescription = new PhysicalDescriptionGroup();

            if (Model.PhysicalDescription.PhysicalDescription == null)
                Model.PhysicalDescription.PhysicalDescription = new PhysicalDescription();

            return Model.PhysicalDescription.PhysicalDescription;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                components?.Dispose();

            base.Dispose(disposing);
        }

        private void BeginModelRefresh()
        {
            _modelRefreshDepth++;
        }

        private void EndModelRefresh()
        {
            // Never lets the counter drop below zero, so an unmatched End cannot leave refresh
            // mode stuck off for a later Begin.
            if (_modelRefreshDepth > 0)
                _modelRefreshDepth--;
        }

        private void FieldControl_TextChanged(object? sender, EventArgs e)
        {
            // Text written during a refresh is not passed to Generic_TextBox_TextChanged as though
            // it had been typed.
            if (IsRefreshingFromModel)
                return;

            Generic_TextBox_TextChanged(sender, e);
        }

        private static void SetText(TextBox textBox, string? value)
        {
            if (value == null)
                value = string.Empty;

            // Assigns only when the text differs by ordinal comparison, so an unchanged value
            // raises no TextChanged event.
            if (!string.Equals(textBox.Text, value, StringComparison.Ordinal))
                textBox.Text = value;
        }

        private void LoadRuntimeSettings()
        {
            _runtimeSettings = ControlSettings.CreateDefault();

            // Any failure, such as unreadable text or malformed JSON, resets to the defaults. A
            // missing file, a missing PhysicalDescriptionControlSettings property or a null result
            // also leaves the defaults in place.
            try
            {
                string settingsPath = CalteMexPaths.SettingsFilePath;
                if (!File.Exists(settingsPath))
                    return;

                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(settingsPath));
                if (!document.RootElement.TryGetProperty("PhysicalDescriptionControlSettings", out JsonElement settingsElement))
                    return;

                ControlSettings? loaded = JsonSerializer.Deserialize<ControlSettings>(settingsElement.GetRawText());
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
        /// PlaceRow puts each label at y and its text box TextBoxTopOffset pixels higher, then
        /// advances y by RowHeight, or by the row's height plus MultilineBottomGap for multiline
        /// boxes. With the defaults the four single-line rows start at y 50, 82, 114 and 146,
        /// Ornamentation at 178, which moves y to 256, and Main characteristics at 256, which moves
        /// y to 364. The control height is then 365 unless _fix_Height selects _Height. Tab order
        /// runs from 1 to 6, following the rows from top to bottom.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            SectionTitle = new Label();
            lbl_RepresentedPart = new Label();
            val_RepresentedPart = new TextBox();
            lbl_EstimatedSize = new Label();
            val_EstimatedSize = new TextBox();
            lbl_Color = new Label();
            val_Color = new TextBox();
            lbl_Shape = new Label();
            val_Shape = new TextBox();
            lbl_Ornamentation = new Label();
            val_Ornamentation = new TextBox();
            lbl_MainCharacteristics = new Label();
            val_MainCharacteristics = new TextBox();
            SuspendLayout();

            SectionTitle.AutoSize = true;
            SectionTitle.Font = new Font(_runtimeSettings.SectionTitleFontFamily, _runtimeSettings.SectionTitleFontSize);
            SectionTitle.Location = new Point(
                x_Label_Position + _runtimeSettings.SectionTitleXOffset,
                _runtimeSettings.SectionTitleY);
            SectionTitle.Name = _runtimeSettings.SectionName;
            SectionTitle.Text = _runtimeSettings.SectionTitleText;
            SetToolTip(components!, SectionTitle, SectionTitle.Name);

            int xLabel = x_Label_Position;
            int xValue = _runtimeSettings.ValueXOffset + x_Label_Position;
            int y = _runtimeSettings.StartY;
            int row = _runtimeSettings.RowHeight;

            Size valueSize = new Size(_runtimeSettings.ValueWidth, _runtimeSettings.ControlHeight);

            void PlaceRow(Label label, TextBox textBox, string caption, int tabIndex,
                bool multiline = false, int height = 27)
            {
                label.AutoSize = true;
                label.Location = new Point(xLabel, y);
                label.Text = caption;

                textBox.Location = new Point(xValue, y - _runtimeSettings.TextBoxTopOffset);
                textBox.Size = multiline ? new Size(valueSize.Width, height) : valueSize;
                textBox.TabIndex = tabIndex;
                textBox.Multiline = multiline;
                textBox.TextChanged += FieldControl_TextChanged;

                Controls.Add(label);
                Controls.Add(textBox);

                y += multiline ? height + _runtimeSettings.MultilineBottomGap : row;
            }

            PlaceRow(lbl_RepresentedPart, val_RepresentedPart, _runtimeSettings.LabelRepresentedPart, 1);
            PlaceRow(lbl_EstimatedSize, val_EstimatedSize, _runtimeSettings.LabelEstimatedSize, 2);
            PlaceRow(lbl_Color, val_Color, _runtimeSettings.LabelColor, 3);
            PlaceRow(lbl_Shape, val_Shape, _runtimeSettings.LabelShape, 4);
            PlaceRow(lbl_Ornamentation, val_Ornamentation, _runtimeSettings.LabelOrnamentation, 5,
                multiline: true, height: _runtimeSettings.OrnamentationHeight);
            PlaceRow(lbl_MainCharacteristics, val_MainCharacteristics, _runtimeSettings.LabelMainCharacteristics, 6,
                multiline: true, height: _runtimeSettings.MainCharacteristicsHeight);

            Controls.Add(SectionTitle);

            Name = _runtimeSettings.ControlName;
            Size = new Size(_runtimeSettings.ControlWidth, _fix_Height ? _Height : (y + _runtimeSettings.FinalHeightPadding));
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
