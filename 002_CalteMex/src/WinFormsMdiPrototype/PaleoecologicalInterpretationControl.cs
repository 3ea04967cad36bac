/*
 * Provides a WinForms editor for the paleoecological interpretation section of a museum specimen
 * record, with three multiline text boxes for hypothesis, certainty and note. Layout values,
 * texts, the control size and the save timer interval come from a RuntimeSettings object. That
 * object is read from one section of a JSON settings file, and built-in defaults are used whenever
 * the file is missing or cannot be read. The constructor order matters: settings load first
 * because InitializeComponent reads them, and the binder is created and wired only after the text
 * boxes exist.
 */
using CalteMex.Entities;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;

namespace WinFormsMdiPrototype
{
    public class PaleoecologicalInterpretationControl
        : SectionEditorControlBase<MuseumSpecimenRecord, PaleoecologicalInterpretation>,
          ISaveRequestingEditor<MuseumSpecimenRecord>,
          IJsonSectionEditor<MuseumSpecimenRecord>
    {
        /// <summary>
        /// Starts with defaults; LoadRuntimeSettings replaces this object before any layout code
        /// reads it.
        /// </summary>
        private RuntimeSettings _runtimeSettings =
            RuntimeSettings.CreateDefault();
        private readonly TextBoxBinder<MuseumSpecimenRecord, PaleoecologicalInterpretation> _binder;
        private readonly System.Windows.Forms.Timer _saveTimer = new System.Windows.Forms.Timer();

        private System.ComponentModel.IContainer components;
        private BindingSource museumSpecimenRecordBindingSource;
        private BindingSource museumSpecimenRecordBindingSource1;
        private Label SectionTitle;
        private Label lbl_Hypothesis;
        private TextBox val_Hypothesis;
        private Label lbl_Certainty;
        private TextBox val_Certainty;
        private Label lbl_Note;
        private TextBox val_Note;

        /// <summary>
        /// True only when the control is both enabled and visible.
        /// </summary>
        public bool IsEditorEnabled => Enabled && Visible;

        public PaleoecologicalInterpretationControl(MuseumSpecimenRecord specimenRecord)
        {
            // Must run before InitializeComponent, which reads fonts, positions, sizes and texts
            // from _runtimeSettings.
            LoadRuntimeSettings();
            InitializeComponent();
            _binder = CreateBinder();
            ConfigureBindings(_binder);
            _saveTimer.Interval = _runtimeSettings.SaveTimerIntervalMs;
        }

        /// <summary>
        /// The getter uses null-conditionals, so a record without TaphonomyAndPaleoecology yields
        /// null rather than throwing. The setter creates that parent object with ??= when it is
        /// missing and then stores the section in it.
        /// </summary>
        protected override TextBoxBinder<MuseumSpecimenRecord, PaleoecologicalInterpretation> CreateBinder() =>
            new TextBoxBinder<MuseumSpecimenRecord, PaleoecologicalInterpretation>(
                specimen => specimen?.TaphonomyAndPaleoecology?.PaleoecologicalInterpretation!,
                (specimen, section) => (specimen.TaphonomyAndPaleoecology ??= new TaphonomyAndPaleoecology()).PaleoecologicalInterpretation = section
            );

        /// <summary>
        /// Each text box is tied to one property of the section object.
        /// </summary>
        protected override void ConfigureBindings(TextBoxBinder<MuseumSpecimenRecord, PaleoecologicalInterpretation> binder)
        {
            binder.Bind(val_Hypothesis, s => s.Hypothesis);
            binder.Bind(val_Certainty, s => s.Certainty);
            binder.Bind(val_Note, s => s.Note);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                components?.Dispose();
            }

            base.Dispose(disposing);
        }

        private void LoadRuntimeSettings()
        {
            // Every early return below leaves these defaults in place.
            _runtimeSettings = RuntimeSettings.CreateDefault();

            try
            {
                string settingsPath = CalteMex.Distribution.CalteMexPaths.SettingsFilePath;
                if (!File.Exists(settingsPath))
                {
                    return;
                }

                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(settingsPath));
                // Only this named property of the root object is read; all other keys in the file
                // are ignored.
                if (!document.RootElement.TryGetProperty("PaleoecologicalInterpretationControlSettings", out JsonElement root))
                {
                    return;
                }

                // Properties absent from the JSON keep their initializer values, but an explicit
                // JSON null for a string sets it to null, which ApplyDefaults then repairs.
                RuntimeSettings? settings = JsonSerializer.Deserialize<RuntimeSettings>(
                    root.GetRawText());

                if (settings == null)
                {
                    return;
                }

                settings.ApplyDefaults();
                _runtimeSettings = settings;
            }
            catch
            {
                // Any failure, such as an unreadable file, malformed JSON or a wrong value type,
                // falls back to defaults instead of failing construction.
                _runtimeSettings = RuntimeSettings.CreateDefault();
            }
        }

        /// <summary>
        /// With default settings, rows stack from StartY 50: the hypothesis label is at 50 and its
        /// box at 48. Then y becomes 160 for certainty, with its box at 158, and 254 for note. The
        /// control height is 254 + 80 + 1 = 335 unless _fix_Height selects _Height.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            museumSpecimenRecordBindingSource = new BindingSource(components);
            museumSpecimenRecordBindingSource1 = new BindingSource(components);
            SectionTitle = new Label();
            lbl_Hypothesis = new Label();
            val_Hypothesis = new TextBox();
            lbl_Certainty = new Label();
            val_Certainty = new TextBox();
            lbl_Note = new Label();
            val_Note = new TextBox();
            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource).BeginInit();
            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource1).BeginInit();
            SuspendLayout();
            museumSpecimenRecordBindingSource.DataSource = typeof(MuseumSpecimenRecord);
            museumSpecimenRecordBindingSource1.DataSource = typeof(MuseumSpecimenRecord);
            SectionTitle.AutoSize = true;
            SectionTitle.Font = new Font(
                _runtimeSettings.SectionTitleFontFamily,
                _runtimeSettings.SectionTitleFontSize);
            SectionTitle.Location = new Point(x_Label_Position + _runtimeSettings.SectionTitleXOffset, _runtimeSettings.SectionTitleY);
            SectionTitle.Name = _runtimeSettings.SectionName;
            SectionTitle.Text = _runtimeSettings.SectionTitleText;
            SetToolTip(components, SectionTitle, SectionTitle.Name);
            int labelX = x_Label_Position;
            int valueX = _runtimeSettings.ValueXOffset + x_Label_Position;
            int y = _runtimeSettings.StartY;
            lbl_Hypothesis.AutoSize = true;
            lbl_Hypothesis.Location = new Point(labelX, y);
            lbl_Hypothesis.Text = _runtimeSettings.LabelHypothesis;
            val_Hypothesis.Location = new Point(valueX, y - _runtimeSettings.TextBoxTopOffset);
            val_Hypothesis.Multiline = true;
            val_Hypothesis.Size = new Size(_runtimeSettings.ValueWidth, _runtimeSettings.HypothesisHeight);
            y += _runtimeSettings.HypothesisRowAdvance;
            lbl_Certainty.AutoSize = true;
            lbl_Certainty.Location = new Point(labelX, y);
            lbl_Certainty.Text = _runtimeSettings.LabelCertainty;
            val_Certainty.Location = new Point(valueX, y - _runtimeSettings.TextBoxTopOffset);
            val_Certainty.Multiline = true;
            val_Certainty.Size = new Size(_runtimeSettings.ValueWidth, _runtimeSettings.CertaintyHeight);
            val_Certainty.ScrollBars = ScrollBars.Vertical;
            y += _runtimeSettings.CertaintyRowAdvance;
            lbl_Note.AutoSize = true;
            lbl_Note.Location = new Point(labelX, y);
            lbl_Note.Text = _runtimeSettings.LabelNote;
            val_Note.Location = new Point(valueX, y - _runtimeSettings.TextBoxTopOffset);
            val_Note.Multiline = true;
            val_Note.Size = new Size(_runtimeSettings.ValueWidth, _runtimeSettings.NoteHeight);
            Controls.AddRange(new Control[]
            {
                SectionTitle,
                lbl_Hypothesis,
                val_Hypothesis,
                lbl_Certainty,
                val_Certainty,
                lbl_Note,
                val_Note
            });
            Name = _runtimeSettings.ControlName;
            Size = new Size(
                _runtimeSettings.ControlWidth,
                _fix_Height ? _Height : y + _runtimeSettings.NoteHeight + _runtimeSettings.FinalHeightPadding);
            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource).EndInit();
            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Holds layout and text values, all with initializers, so a partial JSON section only
        /// overrides the keys it names.
        /// </summary>
        private sealed class RuntimeSettings
        {
            public string ControlName { get; set; } = "PaleoecologicalInterpretationControl";
            public int ControlWidth { get; set; } = 520;
            public int FinalHeightPadding { get; set; } = 1;

            public string SectionName { get; set; } = "PaleoecologicalInterpretation";
            public string SectionTitleText { get; set; } = "Paleoecological Interpretation";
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
            public int ValueWidth { get; set; } = 320;
            /// <summary>
            /// Used only as the basis for the CertaintyHeight fallback.
            /// </summary>
            public int SingleLineHeight { get; set; } = 27;
            public int TextBoxTopOffset { get; set; } = 2;
            public int HypothesisHeight { get; set; } = 90;
            public int CertaintyHeight { get; set; } = 81;
            public int NoteHeight { get; set; } = 80;
            public int HypothesisRowAdvance { get; set; } = 110;
            public int CertaintyRowAdvance { get; set; } = 94;
            public string LabelHypothesis { get; set; } = "Hypothesis";
            public string LabelCertainty { get; set; } = "Certainty";
            public string LabelNote { get; set; } = "Note";

            public static RuntimeSettings CreateDefault()
            {
                RuntimeSettings settings = new();
                settings.ApplyDefaults();
                return settings;
            }

            /// <summary>
            /// Replaces null strings and out-of-range numbers with defaults. Most numbers must be
            /// positive, but FinalHeightPadding and TextBoxTopOffset may be zero, and StartY cannot
            /// be zero.
            /// </summary>
            public void ApplyDefaults()
            {
                ControlName ??= nameof(PaleoecologicalInterpretationControl);
                if (ControlWidth <= 0) ControlWidth = 520;
                if (FinalHeightPadding < 0) FinalHeightPadding = 1;

                SectionName ??= "PaleoecologicalInterpretation";
                SectionTitleText ??= "Paleoecological Interpretation";
                SectionTitleFontFamily ??= "Segoe UI";
                if (SectionTitleFontSize <= 0) SectionTitleFontSize = 20f;

                if (SaveTimerIntervalMs <= 0) SaveTimerIntervalMs = 400;
                if (ValueXOffset <= 0) ValueXOffset = 110;
                if (StartY <= 0) StartY = 50;
                if (ValueWidth <= 0) ValueWidth = 320;
                if (SingleLineHeight <= 0) SingleLineHeight = 27;
                if (TextBoxTopOffset < 0) TextBoxTopOffset = 2;
                if (HypothesisHeight <= 0) HypothesisHeight = 90;
                // SingleLineHeight is fixed first, so the fallback is 27 * 3 = 81 with defaults,
                // the same as the initializer.
                if (CertaintyHeight <= 0) CertaintyHeight = SingleLineHeight * 3;
                if (NoteHeight <= 0) NoteHeight = 80;
                if (HypothesisRowAdvance <= 0) HypothesisRowAdvance = 110;
                // Runs after CertaintyHeight is corrected so the derived advance is never based on
                // a bad height: 81 + 13 = 94 by default.
                if (CertaintyRowAdvance <= 0) CertaintyRowAdvance = CertaintyHeight + 13;
                LabelHypothesis ??= "Hypothesis";
                LabelCertainty ??= "Certainty";
                LabelNote ??= "Note";
            }
        }
    }
}
