/*
 * Edits the Avery 5267 label section of a specimen record: five text lines plus a background
 * colour and a font colour. Layout sizes and captions come from RuntimeSettings, which are loaded,
 * optionally from the JSON settings file, before any control is built. The binder maps each text
 * box to a section property. Each colour is bound through a hidden text box, and an editable combo
 * box mirrors that box both ways, with a per-colour flag that stops the two from re-triggering
 * each other.
 */
using CalteMex.Distribution;
using CalteMex.Entities;
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace WinFormsMdiPrototype
{
    public class LabelAvery5267Control : SectionEditorControlBase<MuseumSpecimenRecord, LabelAvery5267>, ISaveRequestingEditor<MuseumSpecimenRecord>, IJsonSectionEditor<MuseumSpecimenRecord>
    {
        private System.ComponentModel.IContainer components;
        private BindingSource museumSpecimenRecordBindingSource;
        private BindingSource museumSpecimenRecordBindingSource1;
        private Label SectionTitle;
            private Label lbl_Line1;
            private TextBox val_Line1;
            private Label lbl_Line2;
            private TextBox val_Line2;
            private Label lbl_Line3;
            private TextBox val_Line3;
            private Label lbl_Line4;
            private TextBox val_Line4;
            private Label lbl_Line5;
            private TextBox val_Line5;
            private Label lbl_BackGroundColor;
            private ComboBox val_BackGroundColorCombo;
            private Label lbl_FontColor;
            private ComboBox val_FontColorCombo;
            private TextBox val_BackGroundColor;
            private TextBox val_FontColor;
        /// <summary>
        /// Each flag is true while one side of its colour pair is being written from the other, so
        /// handlers that see it set return at once instead of echoing the change back.
        /// </summary>
        private bool _syncingBg;
        private bool _syncingFont;
        public override bool IsEditorEnabled => base.IsEditorEnabled;

        protected override bool RefreshOnEnter => false;

        /// <summary>
        /// The constructor replaces this value through LoadRuntimeSettings, so the initializer only
        /// guarantees a non-null value.
        /// </summary>
        private RuntimeSettings _runtimeSettings = RuntimeSettings.CreateDefault();

        public LabelAvery5267Control(MuseumSpecimenRecord specimenRecord)
        {
            // Settings must be loaded before InitializeComponent, because the layout reads them.
            // SetModel comes last so that the controls it binds already exist, and a null record
            // is swapped for an empty one.
            LoadRuntimeSettings();
            InitializeComponent();
            SetModel(specimenRecord ?? new MuseumSpecimenRecord());
        }

        /// <summary>
        /// The getter yields null while SourceAndAssets is missing. The setter creates
        /// SourceAndAssets first, so storing a section never dereferences null.
        /// </summary>
        protected override TextBoxBinder<MuseumSpecimenRecord, LabelAvery5267> CreateBinder() => new(
            src => src.SourceAndAssets?.labelAvery5267,
            (src, section) =>
            {
                src.SourceAndAssets ??= new SourceAndAssets();
                src.SourceAndAssets.labelAvery5267 = section;
            }
            );

        protected override void ConfigureBindings(TextBoxBinder<MuseumSpecimenRecord, LabelAvery5267> binder)
        {
            binder.Bind(val_Line1, p => p.line1);
            binder.Bind(val_Line2, p => p.line2);
            binder.Bind(val_Line3, p => p.line3);
            binder.Bind(val_Line4, p => p.line4);
            binder.Bind(val_Line5, p => p.line5);
            // Both colours are bound to hidden text boxes rather than to the combos.
            // ConfigureColorCombo, which is called afterwards, then connects each combo to its
            // hidden box.
            binder.Bind(val_BackGroundColor, p => p.backGroundColor);
            binder.Bind(val_FontColor, p => p.fontColor);
            ConfigureColorCombo(val_BackGroundColorCombo, val_BackGroundColor, getSyncFlag_BG, setSyncFlag_BG);
            ConfigureColorCombo(val_FontColorCombo, val_FontColor, getSyncFlag_Font, setSyncFlag_Font);
        }

        public override void SetModel(MuseumSpecimenRecord model) => base.SetModel(model);

        protected override void RefreshEditorUiFromModel()
        {
            // In the designer no model exists, so syncing the combos is skipped.
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
            {
                return;
            }

            var section = GetSectionOrNull();
            // A missing section gives an empty string, which clears the combo's selection and
            // text.
            SyncComboFromText(val_BackGroundColorCombo, section?.backGroundColor ?? string.Empty);
            SyncComboFromText(val_FontColorCombo, section?.fontColor ?? string.Empty);
        }

        protected override LabelAvery5267 GetSectionOrNull() => Model?.SourceAndAssets?.labelAvery5267;
        /// <summary>
        /// Returns null when there is no model. Otherwise it creates any missing SourceAndAssets or
        /// section, so repeated calls return the same instance.
        /// </summary>
        protected override LabelAvery5267 GetOrCreateSection()
        {
            if (Model == null)
            {
                return null;
            }

            Model.SourceAndAssets ??= new SourceAndAssets();
            Model.SourceAndAssets.labelAvery5267 ??= new LabelAvery5267();
            return Model.SourceAndAssets.labelAvery5267;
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
        /// Rows are stacked from StartY, and each row advances y by RowHeight. With the defaults
        /// the rows sit at y 50, 82, 114, 146, 178, 210 and 242, the final y is 274, and the height
        /// becomes 275 unless _fix_Height selects _Height. Value controls sit ValueXOffset to the
        /// right of the labels and ValueTopOffset above them. The two hidden colour boxes are
        /// invisible and skipped by Tab, and they exist only to carry the bound values.
        /// </summary>
        private void InitializeComponent()
        {
            var p = new LayoutState();
            components = new System.ComponentModel.Container();
            museumSpecimenRecordBindingSource = new BindingSource(components);
            museumSpecimenRecordBindingSource1 = new BindingSource(components);
            SectionTitle = new Label();
            lbl_Line1 = new Label();
            val_Line1 = new TextBox();
            lbl_Line2 = new Label();
            val_Line2 = new TextBox();
            lbl_Line3 = new Label();
            val_Line3 = new TextBox();
            lbl_Line4 = new Label();
            val_Line4 = new TextBox();
            lbl_Line5 = new Label();
            val_Line5 = new TextBox();
            lbl_BackGroundColor = new Label();
            val_BackGroundColorCombo = new ComboBox();
            lbl_FontColor = new Label();
            val_FontColorCombo = new ComboBox();
            val_BackGroundColor = new TextBox();
            val_FontColor = new TextBox();

            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource).BeginInit();
            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource1).BeginInit();
            SuspendLayout();

            museumSpecimenRecordBindingSource.DataSource = typeof(MuseumSpecimenRecord);
            museumSpecimenRecordBindingSource1.DataSource = typeof(MuseumSpecimenRecord);

            SectionTitle.AutoSize = true;
            SectionTitle.Font = new Font(_runtimeSettings.SectionTitleFontFamily, _runtimeSettings.SectionTitleFontSize);
            SectionTitle.Location = new Point(x_Label_Position + _runtimeSettings.SectionTitleXOffset, _runtimeSettings.SectionTitleY);
            SectionTitle.Name = _runtimeSettings.SectionName;
            SectionTitle.Text = _runtimeSettings.SectionTitleText;
            SetToolTip(components, SectionTitle, SectionTitle.Name);

            p.xLabel = x_Label_Position;
            p.xValue = _runtimeSettings.ValueXOffset + x_Label_Position;
            p.y = _runtimeSettings.StartY;
            p.row = _runtimeSettings.RowHeight;
            p.valueSize = new Size(_runtimeSettings.ValueWidth, _runtimeSettings.ValueHeight);
            AddRow(lbl_Line1, val_Line1, _runtimeSettings.LabelLine1, 1, false, 27, ref p);
            AddRow(lbl_Line2, val_Line2, _runtimeSettings.LabelLine2, 2, false, 27, ref p);
            AddRow(lbl_Line3, val_Line3, _runtimeSettings.LabelLine3, 3, false, 27, ref p);
            AddRow(lbl_Line4, val_Line4, _runtimeSettings.LabelLine4, 4, false, 27, ref p);
            AddRow(lbl_Line5, val_Line5, _runtimeSettings.LabelLine5, 5, false, 27, ref p);
            AddRow(lbl_BackGroundColor, val_BackGroundColorCombo, _runtimeSettings.LabelBackgroundColor, 6, ref p);
            AddRow(lbl_FontColor, val_FontColorCombo, _runtimeSettings.LabelFontColor, 7, ref p);
            val_BackGroundColor.Visible = false;
            val_FontColor.Visible = false;
            val_BackGroundColor.TabStop = false;
            val_FontColor.TabStop = false;
            Controls.Add(val_BackGroundColor);
            Controls.Add(val_FontColor);

            Controls.Add(SectionTitle);
            Name = _runtimeSettings.ControlName;
            Size = new Size(_runtimeSettings.ControlWidth, _fix_Height ? _Height : p.y + _runtimeSettings.FinalHeightPadding);

            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource).EndInit();
            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Holds layout and caption values with initializers as defaults. Deserialized JSON can
        /// still set nulls or bad numbers, which ApplyDefaults corrects.
        /// </summary>
        private sealed class RuntimeSettings
        {
            public string ControlName { get; set; } = "LabelAvery5267Control";
            public int ControlWidth { get; set; } = 520;
            public int FinalHeightPadding { get; set; } = 1;
            public string SectionName { get; set; } = "LabelAvery5267";
            public string SectionTitleText { get; set; } = "Label Avery 5267";
            public string SectionTitleFontFamily { get; set; } = "Segoe UI";
            public float SectionTitleFontSize { get; set; } = 20f;
            public int SectionTitleY { get; set; }
            public int SectionTitleXOffset { get; set; } = -10;
            public int ValueXOffset { get; set; } = 110;
            public int StartY { get; set; } = 50;
            public int RowHeight { get; set; } = 32;
            public int ValueWidth { get; set; } = 370;
            public int ValueHeight { get; set; } = 27;
            public int ValueTopOffset { get; set; } = 2;
            public int MultilineBottomGap { get; set; } = 16;
            public string LabelLine1 { get; set; } = "Line 1";
            public string LabelLine2 { get; set; } = "Line 2";
            public string LabelLine3 { get; set; } = "Line 3";
            public string LabelLine4 { get; set; } = "Line 4";
            public string LabelLine5 { get; set; } = "Line 5";
            public string LabelBackgroundColor { get; set; } = "Background color";
            public string LabelFontColor { get; set; } = "Font color";
            public ComboBoxStyle ColorComboDropDownStyle { get; set; } = ComboBoxStyle.DropDown;
            public AutoCompleteMode ColorComboAutoCompleteMode { get; set; } = AutoCompleteMode.SuggestAppend;
            public AutoCompleteSource ColorComboAutoCompleteSource { get; set; } = AutoCompleteSource.ListItems;
            public string[] ColorChoices { get; set; } = new[]
            {
                "Black", "White", "Gray", "DarkGray", "LightGray", "Red", "DarkRed", "Orange", "Gold", "Yellow", "Green", "DarkGreen", "Lime", "Cyan", "Turquoise", "Blue", "Navy", "Purple", "Magenta", "Brown",
                "#000000", "#FFFFFF", "#808080", "#FF0000", "#00FF00", "#0000FF", "#FFFF00", "#FFA500", "#00FFFF", "#FF00FF"
            };

            /// <summary>
            /// Runs ApplyDefaults even on fresh defaults, so both creation paths pass the same
            /// checks.
            /// </summary>
            public static RuntimeSettings CreateDefault()
            {
                var defaults = new RuntimeSettings();
                defaults.ApplyDefaults();
                return defaults;
            }

            /// <summary>
            /// Restores defaults for null strings and out-of-range numbers, so a JSON RowHeight of
            /// 0 becomes 32. Zero is kept for FinalHeightPadding, ValueTopOffset and
            /// MultilineBottomGap, which only reject negatives. SectionTitleY and the combo style
            /// settings are taken as given.
            /// </summary>
            public void ApplyDefaults()
            {
                ControlName ??= "LabelAvery5267Control";
                if (ControlWidth <= 0) ControlWidth = 520;
                if (FinalHeightPadding < 0) FinalHeightPadding = 1;
                SectionName ??= "LabelAvery5267";
                SectionTitleText ??= "Label Avery 5267";
                SectionTitleFontFamily ??= "Segoe UI";
                if (SectionTitleFontSize <= 0f) SectionTitleFontSize = 20f;
                if (ValueXOffset <= 0) ValueXOffset = 110;
                if (StartY <= 0) StartY = 50;
                if (RowHeight <= 0) RowHeight = 32;
                if (ValueWidth <= 0) ValueWidth = 370;
                if (ValueHeight <= 0) ValueHeight = 27;
                if (ValueTopOffset < 0) ValueTopOffset = 2;
                if (MultilineBottomGap < 0) MultilineBottomGap = 16;
                LabelLine1 ??= "Line 1";
                LabelLine2 ??= "Line 2";
                LabelLine3 ??= "Line 3";
                LabelLine4 ??= "Line 4";
                LabelLine5 ??= "Line 5";
                LabelBackgroundColor ??= "Background color";
                LabelFontColor ??= "Font color";
                ColorChoices ??= new[]
                {
                    "Black", "White", "Gray", "DarkGray", "LightGray", "Red", "DarkRed", "Orange", "Gold", "Yellow", "Green", "DarkGreen", "Lime", "Cyan", "Turquoise", "Blue", "Navy", "Purple", "Magenta", "Brown",
                    "#000000", "#FFFFFF", "#808080", "#FF0000", "#00FF00", "#0000FF", "#FFFF00", "#FFA500", "#00FFFF", "#FF00FF"
                };
            }
        }

        /// <summary>
        /// AddRow receives this by ref, so each call moves y forward for the next row.
        /// </summary>
        private struct LayoutState
        {
            public int xLabel;
            public int y;
            public int xValue;
            public Size valueSize;
            public int row;
        }

        /// <summary>
        /// Falls back to defaults when the file is absent, when the root has no
        /// LabelAvery5267ControlSettings property, or when deserialization yields null. Any
        /// exception, such as unreadable JSON or a type mismatch, also resets to defaults. With
        /// default serializer options, JSON property names must match the C# names exactly.
        /// </summary>
        private void LoadRuntimeSettings()
        {
            _runtimeSettings = RuntimeSettings.CreateDefault();
            try
            {
                var settingsPath = CalteMexPaths.SettingsFilePath;
                if (!File.Exists(settingsPath))
                {
                    return;
                }

                using var doc = JsonDocument.Parse(File.ReadAllText(settingsPath));
                if (!doc.RootElement.TryGetProperty("LabelAvery5267ControlSettings", out var section))
                {
                    return;
                }

                var loaded = JsonSerializer.Deserialize<RuntimeSettings>(section.GetRawText());
                if (loaded == null)
                {
                    return;
                }

                loaded.ApplyDefaults();
                _runtimeSettings = loaded;
            }
            catch
            {
                _runtimeSettings = RuntimeSettings.CreateDefault();
            }
        }

        /// <summary>
        /// Fills the combo from ColorChoices and wires three handlers around one shared flag. The
        /// closing call makes the combo reflect whatever the hidden box already holds.
        /// </summary>
        private void ConfigureColorCombo(ComboBox combo, TextBox hidden, Func<bool> getSyncFlag, Action<bool> setSyncFlag)
        {
            combo.DropDownStyle = _runtimeSettings.ColorComboDropDownStyle;
            combo.AutoCompleteMode = _runtimeSettings.ColorComboAutoCompleteMode;
            combo.AutoCompleteSource = _runtimeSettings.ColorComboAutoCompleteSource;
            combo.Items.Clear();
            combo.Items.AddRange(_runtimeSettings.ColorChoices);

            // Runs when the binder or any other code writes the hidden box. Setting the flag first
            // stops the combo's resulting TextChanged from writing back into the hidden box.
            hidden.TextChanged += (_, _) =>
            {
                if (getSyncFlag())
                {
                    return;
                }

                try
                {
                    setSyncFlag(true);
                    SyncComboFromText(combo, hidden.Text);
                }
                finally
                {
                    setSyncFlag(false);
                }
            };

            combo.SelectionChangeCommitted += (_, _) =>
            {
                SyncHiddenFromCombo(combo.SelectedItem as string ?? combo.Text);
            };

            // Typing writes every keystroke through to the hidden box, so free values such as hex
            // codes absent from the list still reach the model.
            combo.TextChanged += (_, _) =>
            {
                SyncHiddenFromCombo(combo.Text);
            };

            SyncComboFromText(combo, hidden.Text);
            return;

            // A local function that shares the pair's flag delegates. Setting the flag stops the
            // hidden box's TextChanged from re-syncing the combo mid-edit.
            void SyncHiddenFromCombo(string value)
            {
                if (getSyncFlag())
                {
                    return;
                }

                try
                {
                    setSyncFlag(true);
                    // A committed pick passes the selected item, as the text is not yet updated;
                    // typing passes the text, as an earlier selection may still be set.
                    var current = value ?? string.Empty;
                    hidden.Text = current;
                }
                finally
                {
                    setSyncFlag(false);
                }
            }
        }

        /// <summary>
        /// Matches list items case-insensitively and shows the list's spelling, so "navy" selects
        /// "Navy". Without a match, the selection is cleared and the text is kept as given. When
        /// this runs with the flag unset, as from RefreshEditorUiFromModel, the combo's own
        /// TextChanged can write the matched spelling back into the hidden box.
        /// </summary>
        private static void SyncComboFromText(ComboBox combo, string value)
        {
            value ??= string.Empty;
            var matched = combo.Items.OfType<string>().FirstOrDefault(item => string.Equals(item, value, StringComparison.OrdinalIgnoreCase));
            if (matched != null)
            {
                combo.SelectedItem = matched;
                combo.Text = matched;
                return;
            }

            combo.SelectedIndex = -1;
            combo.Text = value;
        }

        /// <summary>
        /// These accessors are passed as delegates so that one ConfigureColorCombo serves both
        /// pairs, each with its own flag.
        /// </summary>
        private bool getSyncFlag_BG() => _syncingBg;
        private void setSyncFlag_BG(bool value) => _syncingBg = value;
        private bool getSyncFlag_Font() => _syncingFont;
        private void setSyncFlag_Font(bool value) => _syncingFont = value;

        #region AddRows
        /// <summary>
        /// A single-line box takes valueSize and advances y by RowHeight. A multiline box takes
        /// height H and advances H plus MultilineBottomGap, with the defaults 27 + 16 = 43. Only
        /// boxes added here are hooked to Generic_TextBox_TextChanged.
        /// </summary>
        private void AddRow(Label label, TextBox control, string text, int tabIdx, bool multiline, int H, ref LayoutState p)
        {
            label.AutoSize = true;
            label.Location = new Point(p.xLabel, p.y);
            label.Text = text;

            control.Location = new Point(p.xValue, p.y - _runtimeSettings.ValueTopOffset);
            control.Size = multiline ? new Size(p.valueSize.Width, H) : p.valueSize;
            control.TabIndex = tabIdx;
            control.Multiline = multiline;
            control.TextChanged += Generic_TextBox_TextChanged;

            Controls.Add(label);
            Controls.Add(control);

            p.y += multiline ? H + _runtimeSettings.MultilineBottomGap : p.row;
        }

        /// <summary>
        /// Combo rows are not hooked to Generic_TextBox_TextChanged. Their values reach the model
        /// only through the hidden boxes wired in ConfigureColorCombo.
        /// </summary>
        private void AddRow(Label label, ComboBox combo, string text, int tabIdx, ref LayoutState p)
        {
            label.AutoSize = true;
            label.Location = new Point(p.xLabel, p.y);
            label.Text = text;

            combo.Location = new Point(p.xValue, p.y - _runtimeSettings.ValueTopOffset);
            combo.Size = p.valueSize;
            combo.TabIndex = tabIdx;

            Controls.Add(label);
            Controls.Add(combo);

            p.y += p.row;
        }
        #endregion
    }
}
