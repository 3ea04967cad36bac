/*
 * Edits one ExhibitLabel inside a MuseumSpecimenRecord's PublicExhibit list: the entry at the
 * configured index, which is 1 by default, through Title, Subtitle and multiline Text boxes. The
 * control reads its layout, texts and index from the "ChildrenExhibitLabelControlSettings" object
 * in the settings file, and falls back to built-in defaults. It lays the rows out from top to
 * bottom and sizes itself to fit them. Through the binder from CreateBinder, the boxes read from
 * and write to that list entry, and the list is grown on write if it is too short.
 */
using CalteMex.Entities;
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;
using CalteMex.Distribution;

namespace WinFormsMdiPrototype
{
    public class ChildrenExhibitLabelControl
        : SectionEditorControlBase<MuseumSpecimenRecord, ExhibitLabel>,
          ISaveRequestingEditor<MuseumSpecimenRecord>,
          IJsonSectionEditor<MuseumSpecimenRecord>
    {
        private IContainer components;
        private BindingSource museumSpecimenRecordBindingSource;
        private BindingSource museumSpecimenRecordBindingSource1;
        private Label SectionTitle;
        private Label lbl_Title;
        private TextBox val_Title;
        private Label lbl_Subtitle;
        private TextBox val_Subtitle;
        private Label lbl_Text;
        private TextBox val_Text;

        public override bool IsEditorEnabled => base.IsEditorEnabled;

        /// <summary>
        /// Starts with defaults so the field is never null, even before LoadRuntimeSettings runs.
        /// </summary>
        private ExhibitLabelSettings _runtimeSettings =
            ExhibitLabelSettings.CreateDefault();

        /// <summary>
        /// Settings must be loaded before InitializeComponent, because the layout reads positions,
        /// sizes and texts from _runtimeSettings.
        /// </summary>
        public ChildrenExhibitLabelControl(MuseumSpecimenRecord specimenRecord)
        {
            LoadRuntimeSettings();
            InitializeComponent();
        }

        /// <summary>
        /// The index is copied once, when the binder is created, so a later change to the settings
        /// does not move the binder to another list entry. Reading returns null when the list is
        /// missing or the index lies outside it.
        /// </summary>
        protected override TextBoxBinder<MuseumSpecimenRecord, ExhibitLabel> CreateBinder()
        {
            int index = _runtimeSettings.PublicExhibitIndex;

            return new TextBoxBinder<MuseumSpecimenRecord, ExhibitLabel>(
                specimen =>
                {
                    if (specimen.PublicExhibit == null)
                        return null;

                    if (index < 0 || index >= specimen.PublicExhibit.Count)
                        return null;

                    return specimen.PublicExhibit[index];
                },
                (specimen, exhibit) =>
                {
                    specimen.PublicExhibit ??= new System.Collections.Generic.List<ExhibitLabel>();

                    // Pads the list with blank labels so the index exists. With index 1 and an
                    // empty list, two labels are added and the one at position 1 is then replaced.
                    while (specimen.PublicExhibit.Count <= index)
                        specimen.PublicExhibit.Add(new ExhibitLabel());

                    specimen.PublicExhibit[index] = exhibit;
                });
        }

        protected override void ConfigureBindings(
            TextBoxBinder<MuseumSpecimenRecord, ExhibitLabel> binder)
        {
            binder.Bind(val_Title, s => s.Title);
            binder.Bind(val_Subtitle, s => s.Subtitle);
            binder.Bind(val_Text, s => s.Text);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                components?.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Any failure, such as a missing file, a missing property, invalid JSON or a null result
        /// from deserialization, leaves the defaults in place. A successful load is normalized
        /// before it is used.
        /// </summary>
        private void LoadRuntimeSettings()
        {
            _runtimeSettings = ExhibitLabelSettings.CreateDefault();

            try
            {
                string path = CalteMexPaths.SettingsFilePath;
                if (!File.Exists(path))
                    return;

                string json = File.ReadAllText(path);

                using JsonDocument doc = JsonDocument.Parse(json);

                // Only this named property of the root object is read. The default JsonSerializer
                // matching is case-sensitive, so property names must match exactly.
                if (!doc.RootElement.TryGetProperty(
                        "ChildrenExhibitLabelControlSettings",
                        out JsonElement controlElement))
                    return;

                ExhibitLabelSettings? settings =
                    JsonSerializer.Deserialize<ExhibitLabelSettings>(
                        controlElement.GetRawText());

                if (settings == null)
                    return;

                settings.Normalize();
                _runtimeSettings = settings;
            }
            catch
            {
                // An exception can strike after a partial read, so the defaults are rebuilt here.
                _runtimeSettings = ExhibitLabelSettings.CreateDefault();
            }
        }

        /// <summary>
        /// Builds the title and three label/box rows. With the defaults, y starts at 50, Title and
        /// Subtitle each add 32 (82, then 114), and Text at 114 adds 140 + 8, giving 262. The
        /// height is 263 after a padding of 1, unless _fix_Height is set, in which case _Height is
        /// used. Value boxes sit ValueXOffset (110) to the right of x_Label_Position. The title is
        /// drawn SectionTitleXOffset (-10) to the left of it, at SectionTitleY.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            museumSpecimenRecordBindingSource = new BindingSource(components);
            museumSpecimenRecordBindingSource1 = new BindingSource(components);
            SectionTitle = new Label();
            lbl_Title = new Label();
            val_Title = new TextBox();
            lbl_Subtitle = new Label();
            val_Subtitle = new TextBox();
            lbl_Text = new Label();
            val_Text = new TextBox();

            ((ISupportInitialize)museumSpecimenRecordBindingSource).BeginInit();
            ((ISupportInitialize)museumSpecimenRecordBindingSource1).BeginInit();
            SuspendLayout();

            museumSpecimenRecordBindingSource.DataSource = typeof(MuseumSpecimenRecord);
            museumSpecimenRecordBindingSource1.DataSource = typeof(MuseumSpecimenRecord);

            SectionTitle.AutoSize = true;
            SectionTitle.Font = new System.Drawing.Font(
                _runtimeSettings.SectionTitleFontFamily,
                _runtimeSettings.SectionTitleFontSize);
            SectionTitle.Location = new System.Drawing.Point(
                x_Label_Position + _runtimeSettings.SectionTitleXOffset,
                _runtimeSettings.SectionTitleY);
            SectionTitle.Name = _runtimeSettings.SectionName;
            SectionTitle.Text = _runtimeSettings.SectionTitleText;
            SetToolTip(components, SectionTitle, SectionTitle.Name);

            int xLabel = x_Label_Position;
            int xValue = _runtimeSettings.ValueXOffset + x_Label_Position;
            int y = _runtimeSettings.StartY;
            int row = _runtimeSettings.RowHeight;
            Size valueSize = new(
                _runtimeSettings.ValueWidth,
                _runtimeSettings.ValueHeight);

            AddLabelValue(
                lbl_Title, val_Title,
                _runtimeSettings.LabelTitle, 1,
                multiline: false,
                ref xLabel, ref y, ref xValue, ref valueSize, ref row);

            AddLabelValue(
                lbl_Subtitle, val_Subtitle,
                _runtimeSettings.LabelSubtitle, 2,
                multiline: false,
                ref xLabel, ref y, ref xValue, ref valueSize, ref row);

            AddLabelValue(
                lbl_Text, val_Text,
                _runtimeSettings.LabelText, 3,
                multiline: true,
                ref xLabel, ref y, ref xValue, ref valueSize, ref row,
                multilineHeight: _runtimeSettings.TextHeight);

            Controls.Add(SectionTitle);

            Name = _runtimeSettings.ControlName;
            Size = new System.Drawing.Size(
                _runtimeSettings.ControlWidth,
                _fix_Height ? _Height : y + _runtimeSettings.FinalHeightPadding);

            ((ISupportInitialize)museumSpecimenRecordBindingSource).EndInit();
            ((ISupportInitialize)museumSpecimenRecordBindingSource1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Of the ref parameters only y is changed: it moves down by row for a single-line box, or
        /// by multilineHeight plus MultilineBottomGap for a multiline one. Every box is hooked to
        /// Generic_TextBox_TextChanged.
        /// </summary>
        private void AddLabelValue(
            Label lbl, TextBox val,
            string labelText, int tabIndex,
            bool multiline,
            ref int xLabel, ref int y, ref int xValue, ref Size valueSize, ref int row,
            int multilineHeight = 27)
        {
            lbl.AutoSize = true;
            lbl.Location = new System.Drawing.Point(xLabel, y);
            lbl.Text = labelText;

            // The box is raised by ValueTopOffset (2 by default) so that its text lines up with
            // the label; at y 50 the box top is at 48.
            val.Location = new System.Drawing.Point(xValue, y - _runtimeSettings.ValueTopOffset);
            val.Size = multiline ? new System.Drawing.Size(valueSize.Width, multilineHeight) : valueSize;
            val.TabIndex = tabIndex;
            val.Multiline = multiline;
            val.TextChanged += Generic_TextBox_TextChanged;

            Controls.Add(lbl);
            Controls.Add(val);

            y += multiline
                ? multilineHeight + _runtimeSettings.MultilineBottomGap
                : row;
        }

        /// <summary>
        /// Layout and text settings for this control alone, filled from the settings file.
        /// Normalize repairs null or out-of-range values in the same way as the property defaults.
        /// </summary>
        private sealed class ExhibitLabelSettings
        {
            /// <summary>
            /// Not normalized, so it defaults to 0 and puts the section title at the top edge.
            /// </summary>
            public int SectionTitleY { get; set; }

            public static ExhibitLabelSettings CreateDefault()
            {
                var settings = new ExhibitLabelSettings();
                settings.Normalize();
                return settings;
            }

            public void Normalize()
            {
                ControlName ??= "ChildrenExhibitLabelControl";
                // Index 0 is allowed; only a negative index returns to 1.
                if (PublicExhibitIndex < 0) PublicExhibitIndex = 1;
                SectionName ??= "ChildrenExhibitLabel";
                SectionTitleText ??= "Children Exhibit Label";
                SectionTitleFontFamily ??= "Segoe UI";
                LabelTitle ??= "Title";
                LabelSubtitle ??= "Subtitle";
                LabelText ??= "Text";

                if (SectionTitleFontSize <= 0) SectionTitleFontSize = 20;
                if (ValueXOffset <= 0) ValueXOffset = 110;
                if (StartY <= 0) StartY = 50;
                if (RowHeight <= 0) RowHeight = 32;
                if (ValueWidth <= 0) ValueWidth = 370;
                if (ValueHeight <= 0) ValueHeight = 27;
                if (ValueTopOffset < 0) ValueTopOffset = 2;
                if (TextHeight <= 0) TextHeight = 140;
                if (MultilineBottomGap < 0) MultilineBottomGap = 8;
                if (ControlWidth <= 0) ControlWidth = 520;
                if (FinalHeightPadding < 0) FinalHeightPadding = 1;
            }

            public string ControlName { get; set; } = "ChildrenExhibitLabelControl";

            public int PublicExhibitIndex { get; set; } = 1;

            public string SectionName { get; set; } = "ChildrenExhibitLabel";

            public string SectionTitleText { get; set; } = "Children Exhibit Label";

            public string SectionTitleFontFamily { get; set; } = "Segoe UI";

            public float SectionTitleFontSize { get; set; } = 20;

            public int SectionTitleXOffset { get; set; } = -10;

            public int ValueXOffset { get; set; } = 110;

            public int StartY { get; set; } = 50;

            public int RowHeight { get; set; } = 32;

            public int ValueWidth { get; set; } = 370;

            public int ValueHeight { get; set; } = 27;

            public int ValueTopOffset { get; set; } = 2;

            public string LabelTitle { get; set; } = "Title";

            public string LabelSubtitle { get; set; } = "Subtitle";

            public string LabelText { get; set; } = "Text";

            public int TextHeight { get; set; } = 140;

            public int MultilineBottomGap { get; set; } = 8;

            public int ControlWidth { get; set; } = 520;

            public int FinalHeightPadding { get; set; } = 1;
        }
    }
}
