/*
 * Builds an editor for a specimen record's article or book references, with one source box and one
 * multiline note box per slot, and shows the first N slots as chosen by a count spinner. Layout,
 * fonts and count limits come from a settings object, which is read from the
 * ArticleOrBookReferencesControlSettings node of the shared JSON settings file and falls back to
 * built-in defaults. The model's reference list is padded to the maximum slot count before
 * anything indexes it. Text flows to the model through both per-index binder bindings and
 * SyncCustomUiStateToSection, and a count change queues an auto-save.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;
using CalteMex.Distribution;
using CalteMex.Entities;

namespace WinFormsMdiPrototype
{
    /// <summary>
    /// Every slot up to MaximumReferenceCount is created, bound and saved, and the count only
    /// decides which rows are visible, so text in hidden rows is kept in the model.
    /// </summary>
    public class ArticleOrBookReferencesControl : SectionEditorControlBase<MuseumSpecimenRecord, ReferencesSection>, ISaveRequestingEditor<MuseumSpecimenRecord>, IJsonSectionEditor<MuseumSpecimenRecord>
    {
        /// <summary>
        /// Properties missing from the JSON keep their initializer values, and ApplyDefaults then
        /// replaces nulls and out-of-range numbers, so a partial or sloppy settings node still
        /// yields usable values.
        /// </summary>
        private sealed class ReferencesControlSettings
        {
            public int SaveTimerInterval { get; set; } = 400;
            public string ControlName { get; set; } = "ArticleOrBookReferencesControl";
            public int ControlWidth { get; set; } = 520;
            public int ControlHeight { get; set; } = 600;
            public string SectionName { get; set; } = "References";
            public string SectionTitleText { get; set; } = "References";
            public string SectionTitleFontFamily { get; set; } = "Segoe UI";
            public float SectionTitleFontSize { get; set; } = 20F;
            public int SectionTitleX { get; set; } = 10;
            public int SectionTitleY { get; set; } = 6;
            public string TitleFontFamily { get; set; } = "Segoe UI";
            public float TitleFontSize { get; set; } = 14F;
            public string LabelFontFamily { get; set; } = "Segoe UI";
            public float LabelFontSize { get; set; } = 9F;
            public string InputFontFamily { get; set; } = "Segoe UI";
            public float InputFontSize { get; set; } = 9F;
            public string CountLabelText { get; set; } = "Count";
            public int CountLabelX { get; set; } = 12;
            public int CountLabelY { get; set; } = 44;
            public int CountNumericX { get; set; } = 62;
            public int CountNumericY { get; set; } = 40;
            public int CountNumericWidth { get; set; } = 70;
            public int CountNumericHeight { get; set; } = 28;
            public int MinimumReferenceCount { get; set; } = 4;
            public int MaximumReferenceCount { get; set; } = 10;
            public int CountIncrement { get; set; } = 4;
            public int DefaultReferenceCount { get; set; } = 4;
            public int ScrollPanelY { get; set; } = 70;
            public int ScrollPanelX { get; set; }
            public int ScrollPanelWidth { get; set; } = 520;
            public int ScrollPanelHeight { get; set; } = 530;
            public int IndexX { get; set; } = 8;
            public int ValueX { get; set; } = 26;
            public int ContentWidth { get; set; } = 480;
            public int ContentStartY { get; set; } = 6;
            public int IndexTopOffset { get; set; } = 3;
            public int SourceHeight { get; set; } = 22;
            public int NoteHeight { get; set; } = 42;
            public int SourceToNoteGap { get; set; } = 2;
            public int RowGap { get; set; } = 6;
            public int FinalHeightPadding { get; set; } = 1;
            public FontStyle TitleFontStyle { get; set; }
            public FontStyle LabelFontStyle { get; set; } = FontStyle.Regular;
            public FontStyle InputFontStyle { get; set; } = FontStyle.Regular;

            public static ReferencesControlSettings CreateDefault()
            {
                ReferencesControlSettings settings = new();
                settings.ApplyDefaults();
                return settings;
            }

            /// <summary>
            /// Count values are clamped so the default lies between minimum and maximum. For
            /// example, Min 4, Max 10 and Default 12 give a default of 10.
            /// </summary>
            public void ApplyDefaults()
            {
                ControlName ??= "ArticleOrBookReferencesControl";
                SectionName ??= "References";
                SectionTitleText ??= "References";
                SectionTitleFontFamily ??= "Segoe UI";
                TitleFontFamily ??= "Segoe UI";
                LabelFontFamily ??= "Segoe UI";
                InputFontFamily ??= "Segoe UI";
                CountLabelText ??= "Count";

                if (SaveTimerInterval <= 0) SaveTimerInterval = 400;
                if (ControlWidth <= 0) ControlWidth = 520;
                if (ControlHeight <= 0) ControlHeight = 600;
                if (SectionTitleFontSize <= 0) SectionTitleFontSize = 20F;
                if (TitleFontSize <= 0) TitleFontSize = 14F;
                if (LabelFontSize <= 0) LabelFontSize = 9F;
                if (InputFontSize <= 0) InputFontSize = 9F;
                if (CountNumericWidth < 70) CountNumericWidth = 70;
                if (CountNumericHeight <= 0) CountNumericHeight = 28;
                if (MinimumReferenceCount <= 0) MinimumReferenceCount = 4;
                if (MaximumReferenceCount < MinimumReferenceCount) MaximumReferenceCount = 10;
                if (CountIncrement <= 0) CountIncrement = 4;
                if (DefaultReferenceCount < MinimumReferenceCount) DefaultReferenceCount = MinimumReferenceCount;
                if (DefaultReferenceCount > MaximumReferenceCount) DefaultReferenceCount = MaximumReferenceCount;
                if (ScrollPanelWidth <= 0) ScrollPanelWidth = 520;
                if (ScrollPanelHeight <= 0) ScrollPanelHeight = 530;
                if (ContentWidth <= 0) ContentWidth = 480;
                if (SourceHeight <= 0) SourceHeight = 22;
                if (NoteHeight <= 0) NoteHeight = 42;
                if (SourceToNoteGap < 0) SourceToNoteGap = 2;
                if (RowGap < 0) RowGap = 6;
            }
        }

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.BindingSource museumSpecimenRecordBindingSource;
        private System.Windows.Forms.BindingSource museumSpecimenRecordBindingSource1;
        private System.Windows.Forms.Label SectionTitle;
        private System.Windows.Forms.Label lblCount;
        private System.Windows.Forms.NumericUpDown nudCount;
        /// <summary>
        /// Scrollable host for all reference rows, anchored on every side so it resizes with the
        /// control.
        /// </summary>
        private System.Windows.Forms.Panel _scroll;
        private Font _titleFont;
        private Font _labelFont;
        private Font _inputFont;
        /// <summary>
        /// Set while the model is pushed into the UI, so OnCountChanged ignores the spinner change
        /// this causes and queues no auto-save.
        /// </summary>
        private bool _loadingUi;

        public override bool IsEditorEnabled => base.IsEditorEnabled;

        protected override bool RefreshOnEnter => false;

        private ReferencesControlSettings _runtimeSettings = ReferencesControlSettings.CreateDefault();
        /// <summary>
        /// These three lists are filled in parallel by InitializeComponent, one entry per slot, and
        /// are indexed by slot number everywhere else.
        /// </summary>
        private readonly List<Label> _lblIdx = new();
        private readonly List<TextBox> _tbSource = new();
        private readonly List<TextBox> _tbNote = new();
        /// <summary>
        /// Number of visible rows, always kept between MinimumReferenceCount and
        /// MaximumReferenceCount.
        /// </summary>
        private int _referenceCount = 4;

        public ArticleOrBookReferencesControl(MuseumSpecimenRecord specimenRecord)
        {
            // Settings must be loaded before the fonts and InitializeComponent read them. This
            // call replaces the instance made by the field initializer.
            LoadSettingsFromConfig();

            _titleFont = new Font(_runtimeSettings.TitleFontFamily, _runtimeSettings.TitleFontSize, _runtimeSettings.TitleFontStyle);
            _labelFont = new Font(_runtimeSettings.LabelFontFamily, _runtimeSettings.LabelFontSize, _runtimeSettings.LabelFontStyle);
            _inputFont = new Font(_runtimeSettings.InputFontFamily, _runtimeSettings.InputFontSize, _runtimeSettings.InputFontStyle);
            _referenceCount = Math.Max(_runtimeSettings.MinimumReferenceCount, Math.Min(_runtimeSettings.DefaultReferenceCount, _runtimeSettings.MaximumReferenceCount));

            // This call builds the row lists that SetModel and the binder index into, so it must
            // run before SetModel.
            InitializeComponent();

            SetModel(specimenRecord ?? new MuseumSpecimenRecord());
        }

        protected override TextBoxBinder<MuseumSpecimenRecord, ReferencesSection> CreateBinder()
            => new(x => x.Reference, (x, v) => x.Reference = v);

        /// <summary>
        /// Binds source and note for every slot index, hidden ones included. This relies on
        /// GetOrCreateSection or EnsureCollections having padded the list, so that index i exists.
        /// </summary>
        protected override void ConfigureBindings(TextBoxBinder<MuseumSpecimenRecord, ReferencesSection> binder)
        {
            for (int i = 0; i < _runtimeSettings.MaximumReferenceCount; i++)
            {
                binder.BindListItem(_tbSource[i], x => x.ArticleOrBookReferences, i, x => x.SourceInfo);
                binder.BindListItem(_tbNote[i], x => x.ArticleOrBookReferences, i, x => x.Note);
            }
        }

        /// <summary>
        /// The visible count follows how many entries hold any text, or the default when none do,
        /// and is then clamped. Three filled entries with Min 4 give 4, six give 6, and zero fall
        /// back to DefaultReferenceCount, which is 4.
        /// </summary>
        public override void SetModel(MuseumSpecimenRecord model)
        {
            EnsureCollections(model, _runtimeSettings.MaximumReferenceCount);
            int populatedCount = CountPopulatedReferences(model.Reference?.ArticleOrBookReferences);
            _referenceCount = Math.Max(_runtimeSettings.MinimumReferenceCount, Math.Min(populatedCount > 0 ? populatedCount : _runtimeSettings.DefaultReferenceCount, _runtimeSettings.MaximumReferenceCount));
            base.SetModel(model);
        }

        protected override void RefreshEditorUiFromModel()
        {
            // The Visual Studio designer has no real model, so nothing is loaded at design time.
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
            {
                return;
            }

            var section = GetOrCreateSection();
            if (section == null) return;

            EnsureCollections(Model, _runtimeSettings.MaximumReferenceCount);

            _loadingUi = true;
            try
            {
                // Assigning only when the value differs avoids a ValueChanged event. Any event
                // that does fire is ignored because _loadingUi is set.
                if (nudCount.Value != _referenceCount) nudCount.Value = _referenceCount;

                for (int i = 0; i < _runtimeSettings.MaximumReferenceCount; i++)
                {
                    var item = section.ArticleOrBookReferences[i];
                    _tbSource[i].Text = item.SourceInfo ?? string.Empty;
                    _tbNote[i].Text = item.Note ?? string.Empty;
                }

                UpdateVisibility();
            }
            finally
            {
                _loadingUi = false;
            }
        }

        /// <summary>
        /// Writes every slot back to the model, hidden ones too. NormalizeOptional stores
        /// whitespace-only text as null and trims other text, so "  Smith 1990 " becomes "Smith
        /// 1990".
        /// </summary>
        protected override void SyncCustomUiStateToSection()
        {
            var section = GetOrCreateSection();
            if (section == null) return;

            section.ArticleOrBookReferences ??= new List<ArticleOrBookReference>();
            while (section.ArticleOrBookReferences.Count < _runtimeSettings.MaximumReferenceCount)
                section.ArticleOrBookReferences.Add(new ArticleOrBookReference());

            for (int i = 0; i < _runtimeSettings.MaximumReferenceCount; i++)
            {
                section.ArticleOrBookReferences[i].SourceInfo = NormalizeOptional(_tbSource[i].Text);
                section.ArticleOrBookReferences[i].Note = NormalizeOptional(_tbNote[i].Text);
            }
        }

        protected override ReferencesSection GetSectionOrNull() => Model?.Reference;

        /// <summary>
        /// Same padding as EnsureCollections, but it returns null instead of throwing when no model
        /// is set, so callers can skip their work.
        /// </summary>
        protected override ReferencesSection GetOrCreateSection()
        {
            if (Model == null) return null;

            Model.Reference ??= new ReferencesSection();
            Model.Reference.ArticleOrBookReferences ??= new List<ArticleOrBookReference>();
            while (Model.Reference.ArticleOrBookReferences.Count < _runtimeSettings.MaximumReferenceCount)
                Model.Reference.ArticleOrBookReferences.Add(new ArticleOrBookReference());

            return Model.Reference;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                components?.Dispose();
                _titleFont?.Dispose();
                _labelFont?.Dispose();
                _inputFont?.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Throws on a null record. Existing entries beyond the maximum are left in place.
        /// </summary>
        private static void EnsureCollections(MuseumSpecimenRecord record, int maximumReferenceCount)
        {
            if (record == null) throw new ArgumentNullException(nameof(record));

            record.Reference ??= new ReferencesSection();
            record.Reference.ArticleOrBookReferences ??= new List<ArticleOrBookReference>();
            while (record.Reference.ArticleOrBookReferences.Count < maximumReferenceCount)
                record.Reference.ArticleOrBookReferences.Add(new ArticleOrBookReference());
        }

        /// <summary>
        /// An entry counts when either field has non-whitespace text. All entries are scanned, so a
        /// list longer than the maximum can give a count above it, which the callers then clamp.
        /// </summary>
        private static int CountPopulatedReferences(List<ArticleOrBookReference> items)
        {
            if (items == null || items.Count == 0) return 0;
            int count = 0;
            foreach (var item in items)
            {
                if (!string.IsNullOrWhiteSpace(item?.SourceInfo) || !string.IsNullOrWhiteSpace(item?.Note))
                {
                    count++;
                }
            }

            return count;
        }

        private static string NormalizeOptional(string value)
            => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        /// <summary>
        /// The spinner value is clamped again before use. UpdateVisibility then shows or hides
        /// rows, and the change is queued for auto-save.
        /// </summary>
        private void OnCountChanged(object sender, EventArgs e)
        {
            if (_loadingUi) return;
            _referenceCount = Math.Max(_runtimeSettings.MinimumReferenceCount, Math.Min((int)nudCount.Value, _runtimeSettings.MaximumReferenceCount));
            UpdateVisibility();
            QueueAutoSave();
        }

        /// <summary>
        /// Rows with an index below _referenceCount are shown and the rest are hidden. With a count
        /// of 4, slots 0 to 3 are visible and slots 4 to 9 are hidden.
        /// </summary>
        private void UpdateVisibility()
        {
            for (int i = 0; i < _runtimeSettings.MaximumReferenceCount; i++)
            {
                bool visible = i < _referenceCount;
                _lblIdx[i].Visible = visible;
                _tbSource[i].Visible = visible;
                _tbNote[i].Visible = visible;
            }
        }

        /// <summary>
        /// Any failure, such as an unreadable file or malformed JSON, restores the defaults, so the
        /// constructor never throws because of settings. A missing file or node keeps the defaults
        /// too. JsonSerializer is called without options, so property names must match in case.
        /// </summary>
        private void LoadSettingsFromConfig()
        {
            _runtimeSettings = ReferencesControlSettings.CreateDefault();

            try
            {
                string settingsPath = CalteMexPaths.SettingsFilePath;
                if (!File.Exists(settingsPath))
                {
                    return;
                }

                string settingsJson = File.ReadAllText(settingsPath);
                using JsonDocument document = JsonDocument.Parse(settingsJson);
                if (!document.RootElement.TryGetProperty("ArticleOrBookReferencesControlSettings", out JsonElement controlElement))
                {
                    return;
                }

                ReferencesControlSettings? loaded = JsonSerializer.Deserialize<ReferencesControlSettings>(controlElement.GetRawText());
                if (loaded == null)
                {
                    return;
                }

                loaded.ApplyDefaults();
                _runtimeSettings = loaded;
            }
            catch
            {
                _runtimeSettings = ReferencesControlSettings.CreateDefault();
            }
        }

        /// <summary>
        /// Builds MaximumReferenceCount rows, each with an index label, a source box and a note
        /// box, stacked downward. Tab order runs source then note per row (1, 2, 3, …). The
        /// spinner's Value is assigned before its ValueChanged handler is attached, so setup queues
        /// no save. With default settings each row takes 22+2+42+6 = 72 pixels, and 10 rows
        /// starting at y=6 end at 726, giving a height of 727 after padding. When _fix_Height is
        /// true, _Height is used instead. UpdateVisibility then hides rows beyond the starting
        /// count.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            museumSpecimenRecordBindingSource = new System.Windows.Forms.BindingSource(components);
            museumSpecimenRecordBindingSource1 = new System.Windows.Forms.BindingSource(components);
            SectionTitle = new System.Windows.Forms.Label();
            lblCount = new System.Windows.Forms.Label();
            nudCount = new System.Windows.Forms.NumericUpDown();
            _scroll = new System.Windows.Forms.Panel();
            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource).BeginInit();
            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)nudCount).BeginInit();
            SuspendLayout();
            
            museumSpecimenRecordBindingSource.DataSource = typeof(CalteMex.Entities.MuseumSpecimenRecord);
            museumSpecimenRecordBindingSource1.DataSource = typeof(CalteMex.Entities.MuseumSpecimenRecord);
            
            Name = _runtimeSettings.ControlName;
            Size = new Size(_runtimeSettings.ControlWidth, _runtimeSettings.ControlHeight);
            
            SectionTitle.AutoSize = true;
            SectionTitle.Font = new Font(_runtimeSettings.SectionTitleFontFamily, _runtimeSettings.SectionTitleFontSize);
            SectionTitle.Location = new Point(_runtimeSettings.SectionTitleX, _runtimeSettings.SectionTitleY);
            SectionTitle.Name = _runtimeSettings.SectionName;
            SectionTitle.Text = _runtimeSettings.SectionTitleText;
            SetToolTip(components, SectionTitle, SectionTitle.Name);

            lblCount.AutoSize = true;
            lblCount.Font = _labelFont;
            lblCount.Location = new Point(_runtimeSettings.CountLabelX, _runtimeSettings.CountLabelY);
            lblCount.Text = _runtimeSettings.CountLabelText;

            nudCount.Font = _inputFont;
            nudCount.Location = new Point(_runtimeSettings.CountNumericX, _runtimeSettings.CountNumericY);
            nudCount.Minimum = _runtimeSettings.MinimumReferenceCount;
            nudCount.Maximum = _runtimeSettings.MaximumReferenceCount;
            nudCount.Increment = _runtimeSettings.CountIncrement;
            nudCount.Value = _referenceCount;
            nudCount.AutoSize = false;
            nudCount.TextAlign = HorizontalAlignment.Center;
            nudCount.Width = _runtimeSettings.CountNumericWidth;
            nudCount.Height = _runtimeSettings.CountNumericHeight;
            nudCount.ValueChanged += OnCountChanged;

            _scroll.Location = new Point(_runtimeSettings.ScrollPanelX, _runtimeSettings.ScrollPanelY);
            _scroll.Size = new Size(_runtimeSettings.ScrollPanelWidth, _runtimeSettings.ScrollPanelHeight);
            _scroll.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
            _scroll.AutoScroll = true;

            Controls.Add(SectionTitle);
            Controls.Add(lblCount);
            Controls.Add(nudCount);
            Controls.Add(_scroll);

            int y = _runtimeSettings.ContentStartY;
            int indexX = _runtimeSettings.IndexX;
            int valueX = _runtimeSettings.ValueX;
            int contentWidth = _runtimeSettings.ContentWidth;
            int sourceHeight = _runtimeSettings.SourceHeight;
            int noteHeight = _runtimeSettings.NoteHeight;
            int sourceToNoteGap = _runtimeSettings.SourceToNoteGap;
            int rowGap = _runtimeSettings.RowGap;

            for (int i = 0; i < _runtimeSettings.MaximumReferenceCount; i++)
            {
                var lbl = new Label
                {
                    AutoSize = true,
                    Font = _labelFont,
                    Location = new Point(indexX, y + _runtimeSettings.IndexTopOffset),
                    Text = $"{i + 1}."
                };

                var tbSource = new TextBox
                {
                    Font = _inputFont,
                    Location = new Point(valueX, y),
                    Size = new Size(contentWidth, sourceHeight),
                    TabIndex = i * 2 + 1
                };
                tbSource.TextChanged += Generic_TextBox_TextChanged;

                y += sourceHeight + sourceToNoteGap;

                var tbNote = new TextBox
                {
                    Font = _inputFont,
                    Location = new Point(valueX, y),
                    Size = new Size(contentWidth, noteHeight),
                    Multiline = true,
                    ScrollBars = ScrollBars.Vertical,
                    TabIndex = i * 2 + 2
                };
                tbNote.TextChanged += Generic_TextBox_TextChanged;

                y += noteHeight + rowGap;

                _lblIdx.Add(lbl);
                _tbSource.Add(tbSource);
                _tbNote.Add(tbNote);
                _scroll.Controls.Add(lbl);
                _scroll.Controls.Add(tbSource);
                _scroll.Controls.Add(tbNote);
            }

            Size = new Size(_runtimeSettings.ControlWidth, _fix_Height ? _Height : y + _runtimeSettings.FinalHeightPadding);

            UpdateVisibility();
            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource).EndInit();
            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource1).EndInit();
            ((System.ComponentModel.ISupportInitialize)nudCount).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
