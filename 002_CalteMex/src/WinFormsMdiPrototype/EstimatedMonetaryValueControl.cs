/*
 * Provides the WinForms editor for the estimated monetary value section of a specimen record:
 * amount, currency, usage, estimator, assessment date and note. Layout, texts, dropdown keys and
 * fallback lists live in a RuntimeSettings object, which an optional JSON block in the settings
 * file can override and which ApplyDefaults repairs. The three combo boxes are filled lazily from
 * a dropdown JSON file resolved from the record's profile or locality, or from hardcoded lists
 * when that yields nothing. RefreshEditorUiFromModel copies the section into the controls under
 * the _loadingUi flag so change handlers skip autosave. SyncCustomUiStateToSection copies control
 * values back into the section.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.UI;
using CalteMex.GeneralSettings2;
using System.Linq.Expressions;
using System.Text.Json;
using System.Text.Json.Nodes;
using CalteMex.Distribution;


namespace WinFormsMdiPrototype
{

    /// <summary>
    /// Edits the EstimatedMonetaryValue object nested under AdministrationAndValue; the overrides
    /// below tell the base class how to find, create, display and read back that section.
    /// </summary>
    public class EstimatedMonetaryValueControl
        : SectionEditorControlBase<MuseumSpecimenRecord, EstimatedMonetaryValue>,
          ISaveRequestingEditor<MuseumSpecimenRecord>,
          IJsonSectionEditor<MuseumSpecimenRecord>
    {
        /// <summary>
        /// Owns the binding sources and the warning tooltip; Dispose releases it.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.BindingSource museumSpecimenRecordBindingSource;
        private System.Windows.Forms.BindingSource museumSpecimenRecordBindingSource1;
        private System.Windows.Forms.Label SectionTitle;
        /// <summary>
        /// Shared by all three warning icons; a combo's handler rewrites its icon's text whenever
        /// the selected item is marked missing.
        /// </summary>
        private System.Windows.Forms.ToolTip warningToolTip;
        private System.Windows.Forms.Label lbl_Amount;
        /// <summary>
        /// Restricted to digits and a single decimal separator by NumericDecimalOnly_KeyPress and
        /// NumericDecimalOnly_TextChanged.
        /// </summary>
        private System.Windows.Forms.TextBox val_Amount;
        private System.Windows.Forms.Label lbl_Currency;
        private System.Windows.Forms.ComboBox cbo_Currency;
        /// <summary>
        /// Visible only while the currency combo shows an item whose IsMissing flag is set.
        /// </summary>
        private System.Windows.Forms.PictureBox picWarn_Currency;
        private System.Windows.Forms.Label lbl_Usage;
        private System.Windows.Forms.ComboBox cbo_Usage;
        private System.Windows.Forms.PictureBox picWarn_Usage;
        private System.Windows.Forms.Label lbl_EstimatedBy;
        private System.Windows.Forms.ComboBox cbo_EstimatedBy;
        private System.Windows.Forms.PictureBox picWarn_EstimatedBy;
        private System.Windows.Forms.Label lbl_AssessmentDate;
        /// <summary>
        /// The picker's checkbox means "no date": while it is unchecked, SyncCustomUiStateToSection
        /// stores null instead of the shown value.
        /// </summary>
        private System.Windows.Forms.DateTimePicker dtp_AssessmentDate;
        private System.Windows.Forms.Label lbl_Note;
        private System.Windows.Forms.TextBox val_Note;

        public override bool IsEditorEnabled => base.IsEditorEnabled;
        protected override bool RefreshOnEnter => false;


        /// <summary>
        /// Holds every layout number, caption, dropdown key and fallback list; the public setters
        /// let JsonSerializer fill it from the settings file, and ApplyDefaults repairs whatever
        /// the JSON nulled or set out of range.
        /// </summary>
        private sealed class RuntimeSettings
        {
            public string DropdownJsonPath { get; set; } = CollectionDataPathProvider.DropdownFolder ?? string.Empty;
            public string DefaultDropdownJsonPath { get; set; } = string.Empty;

            public string ControlName { get; set; } = "EstimatedMonetaryValueControl";
            public int ControlWidth { get; set; } = 520;
            public int FinalHeightPadding { get; set; } = 1;

            public string SectionName { get; set; } = "EstimatedMonetaryValue";
            public string SectionTitleText { get; set; } = "Estimated Monetary Value";
            public string SectionTitleFontFamily { get; set; } = "Segoe UI";
            public float SectionTitleFontSize { get; set; } = 20f;
            /// <summary>
            /// Relative to x_Label_Position, so the title starts 10 px left of the row labels.
            /// </summary>
            public int SectionTitleXOffset { get; set; } = -10;
            /// <summary>
            /// Defaults to 0 and is not checked by ApplyDefaults, so any value from JSON is used as
            /// is.
            /// </summary>
            public int SectionTitleY { get; set; }

            /// <summary>
            /// The value column starts this many pixels right of the label column; every row uses
            /// it as xValue.
            /// </summary>
            public int ValueXOffset { get; set; } = 110;
            public int StartY { get; set; } = 50;
            public int RowHeight { get; set; } = 32;
            public int ValueWidth { get; set; } = 370;
            public int ValueHeight { get; set; } = 27;
            public int ValueTopOffset { get; set; } = 2;
            public int MultilineBottomGap { get; set; } = 8;
            /// <summary>
            /// Pushes labels down so their text lines up with the taller text boxes and combos on
            /// the same row.
            /// </summary>
            public int ComboLabelYOffset { get; set; } = 3;

            public string LabelAmount { get; set; } = "Amount";
            public string LabelCurrency { get; set; } = "Currency";
            public string LabelUsage { get; set; } = "Usage";
            public string LabelEstimatedBy { get; set; } = "Estimated By";
            public string LabelAssessmentDate { get; set; } = "Assessment Date";
            public string LabelNote { get; set; } = "Note";

            public int AmountWidth { get; set; } = 150;
            /// <summary>
            /// Both currency offsets are measured from xValue: the amount box spans 0–150, the
            /// label starts at 165 and the combo at 235. With width 135 the combo ends at 370, the
            /// same right edge as the full-width rows.
            /// </summary>
            public int CurrencyLabelXOffset { get; set; } = 165;
            public int CurrencyComboXOffset { get; set; } = 235;
            public int CurrencyComboWidth { get; set; } = 135;
            public int DatePickerWidth { get; set; } = 220;
            public int NoteHeight { get; set; } = 100;

            /// <summary>
            /// These keys select a list inside the dropdown JSON, and LoadHardcodedFallback uses
            /// them to pick the matching fallback array.
            /// </summary>
            public string CurrencyDropdownKey { get; set; } = "Currency";
            public string UsageDropdownKey { get; set; } = "EstimationType";
            public string EstimatedByDropdownKey { get; set; } = "EstimatedBy";

            /// <summary>
            /// Dates are always written in this format. AcceptedDateFormats is only used for
            /// reading, and TryParseExact tries its entries in order, so "03/04/2021" matches
            /// MM/dd/yyyy first and becomes March 4.
            /// </summary>
            public string StorageDateFormat { get; set; } = "yyyy-MM-dd";
            /// <summary>
            /// Partial dates parse to their first day: "2020" becomes 2020-01-01, and that full
            /// date is what gets written back on the next sync.
            /// </summary>
            public string[] AcceptedDateFormats { get; set; } = new[]
            {
        "yyyy-MM-dd",
        "yyyy/MM/dd",
        "MM/dd/yyyy",
        "dd/MM/yyyy",
        "yyyy-MM",
        "yyyy"
    };

            /// <summary>
            /// These property names are passed to GenericDropdownLoader through
            /// DropdownDataSourceOptions to read the dropdown JSON.
            /// </summary>
            public string DropdownsRootPropertyName { get; set; } = "Dropdowns";
            public string DropdownItemsPropertyName { get; set; } = "Items";
            public string DropdownIdPropertyName { get; set; } = "Id";
            public string DropdownLabelPropertyName { get; set; } = "Label";
            public string DropdownDescriptionPropertyName { get; set; } = "Description";
            public string DropdownFieldsPropertyName { get; set; } = "Fields";

            /// <summary>
            /// Used by both amount filters; parsing in SyncCustomUiStateToSection converts only ','
            /// to '.' before reading the number with the invariant culture.
            /// </summary>
            public char[] AllowedDecimalSeparators { get; set; } = ['.', ','];

            /// <summary>
            /// Used when no dropdown file resolves, the file lacks the key, or loading throws.
            /// </summary>
            public FallbackDropdownItem[] CurrencyFallbackItems { get; set; } =
            [
                new FallbackDropdownItem { Id = "cad", Label = "CAD" },
        new FallbackDropdownItem { Id = "usd", Label = "USD" },
        new FallbackDropdownItem { Id = "eur", Label = "EUR" }
            ];

            public FallbackDropdownItem[] UsageFallbackItems { get; set; } =
            [
                new FallbackDropdownItem { Id = "insurance", Label = "Insurance" },
        new FallbackDropdownItem { Id = "sale", Label = "Sale / Market" },
        new FallbackDropdownItem { Id = "internal", Label = "Internal reference" }
            ];

            public FallbackDropdownItem[] EstimatedByFallbackItems { get; set; } =
            [
                new FallbackDropdownItem { Id = "self", Label = "Self" },
        new FallbackDropdownItem { Id = "dealer", Label = "Dealer" },
        new FallbackDropdownItem { Id = "museum", Label = "Museum / Institution" },
        new FallbackDropdownItem { Id = "expert", Label = "External expert" }
            ];

            public int WarningIconWidth { get; set; } = 18;
            public int WarningIconHeight { get; set; } = 18;
            public int WarningIconSpacing { get; set; } = 6;
            public int WarningIconYOffset { get; set; } = 4;

            /// <summary>
            /// Shown alone on a fresh icon; for a missing item, MissingValuePrefix and the item's
            /// label are added on a second line.
            /// </summary>
            public string WarningToolTipText { get; set; } = "Saved value not found in current dropdown list.";
            public string MissingValuePrefix { get; set; } = "Displayed text:";
            public string MissingDropdownItemDescription { get; set; } = "Missing dropdown item";

            /// <summary>
            /// Fresh properties already hold their initializer values, so ApplyDefaults changes
            /// nothing here; it keeps one construction path shared with the deserialized case.
            /// </summary>
            public static RuntimeSettings CreateDefault()
            {
                var settings = new RuntimeSettings();
                settings.ApplyDefaults();
                return settings;
            }

            /// <summary>
            /// Reference values are reset only when null; an empty string from JSON is kept. Sizes
            /// reset when &lt;= 0, while offsets and gaps reset only when negative, so zero is a
            /// legal offset.
            /// </summary>
            public void ApplyDefaults()
            {
                DropdownJsonPath ??= string.Empty;
                DefaultDropdownJsonPath ??= string.Empty;
                ControlName ??= "EstimatedMonetaryValueControl";
                SectionName ??= "EstimatedMonetaryValue";
                SectionTitleText ??= "Estimated Monetary Value";
                SectionTitleFontFamily ??= "Segoe UI";
                LabelAmount ??= "Amount";
                LabelCurrency ??= "Currency";
                LabelUsage ??= "Usage";
                LabelEstimatedBy ??= "Estimated By";
                LabelAssessmentDate ??= "Assessment Date";
                LabelNote ??= "Note";

                CurrencyDropdownKey ??= "Currency";
                UsageDropdownKey ??= "EstimationType";
                EstimatedByDropdownKey ??= "EstimatedBy";

                StorageDateFormat ??= "yyyy-MM-dd";
                AcceptedDateFormats ??= new[]
                {
            "yyyy-MM-dd",
            "yyyy/MM/dd",
            "MM/dd/yyyy",
            "dd/MM/yyyy",
            "yyyy-MM",
            "yyyy"
        };

                DropdownsRootPropertyName ??= "Dropdowns";
                DropdownItemsPropertyName ??= "Items";
                DropdownIdPropertyName ??= "Id";
                DropdownLabelPropertyName ??= "Label";
                DropdownDescriptionPropertyName ??= "Description";
                DropdownFieldsPropertyName ??= "Fields";

                AllowedDecimalSeparators ??= ['.', ','];

                CurrencyFallbackItems ??=
                    [
                        new() { Id = "cad", Label = "CAD" },
                new() { Id = "usd", Label = "USD" },
                new() { Id = "eur", Label = "EUR" }
                    ];

                UsageFallbackItems ??=
                    [
                        new() { Id = "insurance", Label = "Insurance" },
                new() { Id = "sale", Label = "Sale / Market" },
                new() { Id = "internal", Label = "Internal reference" }
                    ];

                EstimatedByFallbackItems ??=
                    [
                        new() { Id = "self", Label = "Self" },
                new() { Id = "dealer", Label = "Dealer" },
                new() { Id = "museum", Label = "Museum / Institution" },
                new() { Id = "expert", Label = "External expert" }
                    ];

                WarningToolTipText ??= "Saved value not found in current dropdown list.";
                MissingValuePrefix ??= "Displayed text:";
                MissingDropdownItemDescription ??= "Missing dropdown item";

                // For example, "ControlWidth": 0 in the JSON becomes 520, and
                // "FinalHeightPadding": -3 becomes 1.
                if (ControlWidth <= 0) ControlWidth = 520;
                if (FinalHeightPadding < 0) FinalHeightPadding = 1;

                if (SectionTitleFontSize <= 0) SectionTitleFontSize = 20f;

                if (ValueXOffset <= 0) ValueXOffset = 110;
                if (StartY <= 0) StartY = 50;
                if (RowHeight <= 0) RowHeight = 32;
                if (ValueWidth <= 0) ValueWidth = 370;
                if (ValueHeight <= 0) ValueHeight = 27;
                if (ValueTopOffset < 0) ValueTopOffset = 2;
                if (MultilineBottomGap < 0) MultilineBottomGap = 8;
                if (ComboLabelYOffset < 0) ComboLabelYOffset = 3;

                if (AmountWidth <= 0) AmountWidth = 150;
                if (CurrencyLabelXOffset < 0) CurrencyLabelXOffset = 165;
                if (CurrencyComboXOffset < 0) CurrencyComboXOffset = 235;
                if (CurrencyComboWidth <= 0) CurrencyComboWidth = 135;
                if (DatePickerWidth <= 0) DatePickerWidth = 220;
                if (NoteHeight <= 0) NoteHeight = 100;

                if (WarningIconWidth <= 0) WarningIconWidth = 18;
                if (WarningIconHeight <= 0) WarningIconHeight = 18;
                if (WarningIconSpacing < 0) WarningIconSpacing = 6;
                if (WarningIconYOffset < 0) WarningIconYOffset = 4;
            }
        }

        private sealed class FallbackDropdownItem
        {
            public string Id { get; set; } = string.Empty;
            public string Label { get; set; } = string.Empty;
        }

        /// <summary>
        /// Replaced in LoadRuntimeSettingsFromConfig before any control is built.
        /// </summary>
        private RuntimeSettings _runtimeSettings =
            RuntimeSettings.CreateDefault();

        /// <summary>
        /// True while RefreshEditorUiFromModel writes to the controls, so their change handlers
        /// return before queuing an autosave.
        /// </summary>
        private bool _loadingUi;
        /// <summary>
        /// Set after the combos are filled once; SetModel clears it when the dropdown source or
        /// resolved path changes, forcing a reload on the next refresh.
        /// </summary>
        private bool _dynamicSourcesLoaded;
        /// <summary>
        /// The dropdown path resolved for the previous model, used to detect when a new record
        /// points to another dropdown file.
        /// </summary>
        private string? _lastDropdownJsonPath;

        /// <summary>
        /// Settings must load before InitializeComponent because every position, size and caption
        /// it sets comes from _runtimeSettings; a null record becomes an empty one.
        /// </summary>
        public EstimatedMonetaryValueControl(MuseumSpecimenRecord specimenRecord)
        {
            LoadRuntimeSettingsFromConfig();
            InitializeComponent();
            SetModel(specimenRecord ?? new MuseumSpecimenRecord());
        }

        /// <summary>
        /// The getter returns null when AdministrationAndValue is absent, and the setter creates
        /// that parent before assigning the section.
        /// </summary>
        protected override TextBoxBinder<MuseumSpecimenRecord, EstimatedMonetaryValue> CreateBinder()
        {
            return new TextBoxBinder<MuseumSpecimenRecord, EstimatedMonetaryValue>(
                s => s.AdministrationAndValue?.EstimatedMonetaryValue,
                (s, e) =>
                {
                    s.AdministrationAndValue ??= new AdministrationAndValue();
                    s.AdministrationAndValue.EstimatedMonetaryValue = e;
                });
        }

        /// <summary>
        /// Only the note goes through the binder; amount, combos and date are handled in
        /// SyncCustomUiStateToSection and RefreshEditorUiFromModel.
        /// </summary>
        protected override void ConfigureBindings(TextBoxBinder<MuseumSpecimenRecord, EstimatedMonetaryValue> binder)
        {
            binder.Bind(val_Note, s => s.Note);
        }

        public override void SetModel(MuseumSpecimenRecord model)
        {
            // When the shared change flag reports a new dropdown source, the combos are marked
            // stale before base.SetModel runs.
            var dropdownSourceChanged = CurrentRecordSourceChanges.DropdownSourceChanged;
            if (dropdownSourceChanged)
            {
                _dynamicSourcesLoaded = false;
            }

            base.SetModel(model);

            var currentDropdownPath = GetResolvedDropdownJsonPath();
            // Compared case-insensitively, so paths differing only in letter case count as the
            // same file. On the first call _lastDropdownJsonPath is null, so any non-null path
            // counts as changed.
            var pathChanged = !string.Equals(_lastDropdownJsonPath, currentDropdownPath, StringComparison.OrdinalIgnoreCase);
            _lastDropdownJsonPath = currentDropdownPath;

            // When the flag was already handled, the extra refresh is skipped; otherwise a path
            // change forces a reload and a second refresh.
            if (pathChanged && !dropdownSourceChanged)
            {
                _dynamicSourcesLoaded = false;
                SafeRefreshFromModel();
            }
        }
        /// <summary>
        /// Does nothing in the designer. Combo items are loaded before any value is selected so the
        /// sync can match saved ids. _loadingUi is reset in finally so an exception cannot leave
        /// autosave suppressed.
        /// </summary>
        protected override void RefreshEditorUiFromModel()
        {
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime) return;

            EnsureDynamicSourcesLoaded();
            _loadingUi = true;

            try
            {
                var section = GetSectionOrNull();

                // Formatted with the invariant culture, so 1234.5 shows as "1234.5"; the
                // TextChanged filter still runs but queues no save while _loadingUi is set.
                val_Amount.Text = section?.Amount?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;

                // Each combo passes its own full width so the helper can shrink it to make room
                // for the warning icon.
                SyncComboFromDropdown(
                    cbo_Currency,
                    picWarn_Currency,
                    section?.Currency,
                    _runtimeSettings.CurrencyComboWidth);

                SyncComboFromDropdown(
                    cbo_Usage,
                    picWarn_Usage,
                    section?.Usage,
                    _runtimeSettings.ValueWidth);

                SyncComboFromDropdown(
                    cbo_EstimatedBy,
                    picWarn_EstimatedBy,
                    section?.EstimatedBy,
                    _runtimeSettings.ValueWidth);

                // A missing or unparseable stored date is shown as an unchecked picker, and the
                // next sync writes null over the old string.
                if (!string.IsNullOrWhiteSpace(section?.AssessmentDate)
                    && DateTime.TryParseExact(
                        section.AssessmentDate,
                        _runtimeSettings.AcceptedDateFormats,
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out var parsedDate))
                {
                    dtp_AssessmentDate.Checked = true;
                    dtp_AssessmentDate.Value = parsedDate;
                }
                else
                {
                    dtp_AssessmentDate.Value = DateTime.Today;
                    dtp_AssessmentDate.Checked = false;
                }
            }
            finally
            {
                _loadingUi = false;
            }
        }

        /// <summary>
        /// Copies every control back into the section, creating it if needed; with no model there
        /// is nothing to write.
        /// </summary>
        protected override void SyncCustomUiStateToSection()
        {
            var section = GetOrCreateSection();
            if (section == null) return;

            var rawAmount = (val_Amount.Text ?? string.Empty).Trim();
            // Blank text clears the amount. Text that fails to parse leaves the previous amount
            // untouched, so a bad entry never erases a stored value.
            if (string.IsNullOrWhiteSpace(rawAmount))
            {
                section.Amount = null;
            }
            else if (double.TryParse(
                         rawAmount.Replace(',', '.'),
                         NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
                         CultureInfo.InvariantCulture,
                         out var amount))
            {
                section.Amount = amount;
            }

            // The helper decides what a selection stores, including for items marked missing.
            section.Currency = DropdownUiHelper2.GetSelectedDropdownValue(cbo_Currency);
            section.Usage = DropdownUiHelper2.GetSelectedDropdownValue(cbo_Usage);
            section.EstimatedBy = DropdownUiHelper2.GetSelectedDropdownValue(cbo_EstimatedBy);

            // The format is set by StorageDateFormat, "yyyy-MM-dd" by default.
            section.AssessmentDate = dtp_AssessmentDate.Checked
                ? dtp_AssessmentDate.Value.ToString(_runtimeSettings.StorageDateFormat, CultureInfo.InvariantCulture)
                : null;

            section.Note = val_Note.Text;
        }

        protected override EstimatedMonetaryValue? GetSectionOrNull()
            => Model?.AdministrationAndValue?.EstimatedMonetaryValue;

        /// <summary>
        /// Creates AdministrationAndValue and the section as needed; returns null only when there
        /// is no model.
        /// </summary>
        protected override EstimatedMonetaryValue? GetOrCreateSection()
        {
            if (Model == null) return null;

            Model.AdministrationAndValue ??= new AdministrationAndValue();
            Model.AdministrationAndValue.EstimatedMonetaryValue ??= new EstimatedMonetaryValue();

            return Model.AdministrationAndValue.EstimatedMonetaryValue;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) components?.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Any missing step (no file, no EstimatedMonetaryValueControlSettings block, or a null
        /// result) keeps the defaults, and any exception, such as malformed JSON, restores them.
        /// Properties absent from the block keep their initializer values, and ApplyDefaults then
        /// repairs nulls and bad numbers.
        /// </summary>
        private void LoadRuntimeSettingsFromConfig()
        {
            _runtimeSettings = RuntimeSettings.CreateDefault();

            try
            {
                var path = CalteMexPaths.SettingsFilePath;
                if (!File.Exists(path))
                    return;

                using var doc = JsonDocument.Parse(File.ReadAllText(path));

                if (!doc.RootElement.TryGetProperty("EstimatedMonetaryValueControlSettings", out var root))
                    return;

                var loaded = JsonSerializer.Deserialize<RuntimeSettings>(root.GetRawText());
                if (loaded == null)
                    return;

                loaded.ApplyDefaults();
                _runtimeSettings = loaded;
            }
            catch
            {
                _runtimeSettings = RuntimeSettings.CreateDefault();
            }
        }

        /// <summary>
        /// Builds rows top-down with a running y that the local row builders capture and advance by
        /// RowHeight. With defaults (StartY 50, row 32) rows sit at 50, 82, 114 and 146 and the
        /// note at 178, so y ends at 178+100+8 = 286 and the height is 287 unless _fix_Height
        /// forces _Height. The tooltip is created before MakeWarningIcon, which writes to it. Tab
        /// order runs 1–6, and combo and date handlers queue autosave except while _loadingUi is
        /// set.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();

            this.museumSpecimenRecordBindingSource = new System.Windows.Forms.BindingSource(this.components);
            this.museumSpecimenRecordBindingSource1 = new System.Windows.Forms.BindingSource(this.components);
            this.warningToolTip = new System.Windows.Forms.ToolTip(this.components);

            this.SectionTitle = new System.Windows.Forms.Label();

            this.lbl_Amount = new System.Windows.Forms.Label();
            this.val_Amount = new System.Windows.Forms.TextBox();

            this.lbl_Currency = new System.Windows.Forms.Label();
            this.cbo_Currency = new System.Windows.Forms.ComboBox();
            this.picWarn_Currency = MakeWarningIcon();

            this.lbl_Usage = new System.Windows.Forms.Label();
            this.cbo_Usage = new System.Windows.Forms.ComboBox();
            this.picWarn_Usage = MakeWarningIcon();

            this.lbl_EstimatedBy = new System.Windows.Forms.Label();
            this.cbo_EstimatedBy = new System.Windows.Forms.ComboBox();
            this.picWarn_EstimatedBy = MakeWarningIcon();

            this.lbl_AssessmentDate = new System.Windows.Forms.Label();
            this.dtp_AssessmentDate = new System.Windows.Forms.DateTimePicker();

            this.lbl_Note = new System.Windows.Forms.Label();
            this.val_Note = new System.Windows.Forms.TextBox();

            ((System.ComponentModel.ISupportInitialize)this.museumSpecimenRecordBindingSource).BeginInit();
            ((System.ComponentModel.ISupportInitialize)this.museumSpecimenRecordBindingSource1).BeginInit();
            this.SuspendLayout();

            this.museumSpecimenRecordBindingSource.DataSource = typeof(MuseumSpecimenRecord);
            this.museumSpecimenRecordBindingSource1.DataSource = typeof(MuseumSpecimenRecord);

            this.SectionTitle.AutoSize = true;
            this.SectionTitle.Font = new System.Drawing.Font(_runtimeSettings.SectionTitleFontFamily, _runtimeSettings.SectionTitleFontSize);
            this.SectionTitle.Location = new System.Drawing.Point(x_Label_Position + _runtimeSettings.SectionTitleXOffset, _runtimeSettings.SectionTitleY);
            this.SectionTitle.Name = _runtimeSettings.SectionName;
            this.SectionTitle.Text = _runtimeSettings.SectionTitleText;
            SetToolTip(this.components, this.SectionTitle, this.SectionTitle.Name);

            int xLabel = x_Label_Position;
            int xValue = _runtimeSettings.ValueXOffset + x_Label_Position;
            int y = _runtimeSettings.StartY;
            int row = _runtimeSettings.RowHeight;
            var valueSize = new System.Drawing.Size(_runtimeSettings.ValueWidth, _runtimeSettings.ValueHeight);

            void AddAmountRow(Label labelAmount, TextBox txtAmount, Label labelCurrency, ComboBox cboCurrency, int amountTab, int currencyTab)
            {
                labelAmount.AutoSize = true;
                labelAmount.Location = new System.Drawing.Point(xLabel, y + _runtimeSettings.ComboLabelYOffset);
                labelAmount.Text = _runtimeSettings.LabelAmount;
                txtAmount.Location = new System.Drawing.Point(xValue, y);
                txtAmount.Size = new System.Drawing.Size(_runtimeSettings.AmountWidth, _runtimeSettings.ValueHeight);
                txtAmount.TabIndex = amountTab;
                txtAmount.KeyPress += NumericDecimalOnly_KeyPress;
                txtAmount.TextChanged += NumericDecimalOnly_TextChanged;

                labelCurrency.AutoSize = true;
                labelCurrency.Location = new System.Drawing.Point(xValue + _runtimeSettings.CurrencyLabelXOffset, y + _runtimeSettings.ComboLabelYOffset);
                labelCurrency.Text = _runtimeSettings.LabelCurrency;
                cboCurrency.Location = new System.Drawing.Point(xValue + _runtimeSettings.CurrencyComboXOffset, y);
                cboCurrency.Size = new System.Drawing.Size(_runtimeSettings.CurrencyComboWidth, _runtimeSettings.ValueHeight);
                cboCurrency.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
                cboCurrency.TabIndex = currencyTab;
                cboCurrency.DisplayMember = "Label";
                cboCurrency.ValueMember = "Id";
                cboCurrency.SelectedIndexChanged += (sender, args) =>
                {
                    if (_loadingUi)
                        return;

                    picWarn_Currency.Visible = cboCurrency.SelectedItem is DropdownItem2 selected && selected.IsMissing;
                    if (picWarn_Currency.Visible && cboCurrency.SelectedItem is DropdownItem2 missingItem)
                    {
                        warningToolTip.SetToolTip(
                            picWarn_Currency,
                            ToolTipTextFormatter.Wrap(
                                $"{_runtimeSettings.WarningToolTipText}{Environment.NewLine}{_runtimeSettings.MissingValuePrefix} {missingItem.Label}", 72));
                    }

                    UpdateComboWarningLayout(cboCurrency, picWarn_Currency, _runtimeSettings.CurrencyComboWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);
                    QueueAutoSave(true);
                };
                picWarn_Currency.Visible = false;
                UpdateComboWarningLayout(cboCurrency, picWarn_Currency, _runtimeSettings.CurrencyComboWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);

                Controls.Add(labelAmount);
                Controls.Add(txtAmount);
                Controls.Add(labelCurrency);
                Controls.Add(cboCurrency);
                Controls.Add(picWarn_Currency);
                y += row;
            }

            void AddComboRow(Label label, ComboBox combo, PictureBox warningIcon, string text, int tabIndex, int originalWidth)
            {
                label.AutoSize = true;
                label.Location = new System.Drawing.Point(xLabel, y + _runtimeSettings.ComboLabelYOffset);
                label.Text = text;

                combo.Location = new System.Drawing.Point(xValue, y);
                combo.Size = valueSize;
                combo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
                combo.TabIndex = tabIndex;
                combo.DisplayMember = "Label";
                combo.ValueMember = "Id";
                combo.SelectedIndexChanged += (sender, args) =>
                {
                    if (_loadingUi)
                        return;

                    warningIcon.Visible = combo.SelectedItem is DropdownItem2 selected && selected.IsMissing;
                    if (warningIcon.Visible && combo.SelectedItem is DropdownItem2 missingItem)
                    {
                        warningToolTip.SetToolTip(
                            warningIcon,
                            ToolTipTextFormatter.Wrap(
                                $"{_runtimeSettings.WarningToolTipText}{Environment.NewLine}{_runtimeSettings.MissingValuePrefix} {missingItem.Label}", 72));
                    }

                    UpdateComboWarningLayout(combo, warningIcon, originalWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);
                    QueueAutoSave(true);
                };

                warningIcon.Visible = false;
                UpdateComboWarningLayout(combo, warningIcon, originalWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);

                Controls.Add(label);
                Controls.Add(combo);
                Controls.Add(warningIcon);
                y += row;
            }

            void OnFieldChanged(object? sender, EventArgs e)
            {
                if (_loadingUi)
                    return;

                QueueAutoSave(true);
            }

            AddAmountRow(lbl_Amount, val_Amount, lbl_Currency, cbo_Currency, 1, 2);
            AddComboRow(lbl_Usage, cbo_Usage, picWarn_Usage, _runtimeSettings.LabelUsage, 3, _runtimeSettings.ValueWidth);
            AddComboRow(lbl_EstimatedBy, cbo_EstimatedBy, picWarn_EstimatedBy, _runtimeSettings.LabelEstimatedBy, 4, _runtimeSettings.ValueWidth);

            this.lbl_AssessmentDate.AutoSize = true;
            this.lbl_AssessmentDate.Location = new System.Drawing.Point(xLabel, y + _runtimeSettings.ComboLabelYOffset);
            this.lbl_AssessmentDate.Text = _runtimeSettings.LabelAssessmentDate;

            this.dtp_AssessmentDate.Location = new System.Drawing.Point(xValue, y);
            this.dtp_AssessmentDate.Size = new System.Drawing.Size(_runtimeSettings.DatePickerWidth, _runtimeSettings.ValueHeight);
            this.dtp_AssessmentDate.TabIndex = 5;
            this.dtp_AssessmentDate.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            this.dtp_AssessmentDate.ShowCheckBox = true;
            this.dtp_AssessmentDate.Checked = false;
            this.dtp_AssessmentDate.ValueChanged += OnFieldChanged;

            this.Controls.Add(this.lbl_AssessmentDate);
            this.Controls.Add(this.dtp_AssessmentDate);
            y += row;

            this.lbl_Note.AutoSize = true;
            this.lbl_Note.Location = new System.Drawing.Point(xLabel, y);
            this.lbl_Note.Text = _runtimeSettings.LabelNote;

            this.val_Note.Location = new System.Drawing.Point(xValue, y - _runtimeSettings.ValueTopOffset);
            this.val_Note.Size = new System.Drawing.Size(_runtimeSettings.ValueWidth, _runtimeSettings.NoteHeight);
            this.val_Note.TabIndex = 6;
            this.val_Note.Multiline = true;
            this.val_Note.TextChanged += Generic_TextBox_TextChanged;

            this.Controls.Add(this.lbl_Note);
            this.Controls.Add(this.val_Note);
            y += _runtimeSettings.NoteHeight + _runtimeSettings.MultilineBottomGap;

            this.Controls.Add(this.SectionTitle);
            this.Name = _runtimeSettings.ControlName;
            this.Size = new System.Drawing.Size(_runtimeSettings.ControlWidth, _fix_Height ? _Height : y + _runtimeSettings.FinalHeightPadding);

            ((System.ComponentModel.ISupportInitialize)this.museumSpecimenRecordBindingSource).EndInit();
            ((System.ComponentModel.ISupportInitialize)this.museumSpecimenRecordBindingSource1).EndInit();

            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Fills the three combos once; later calls do nothing until SetModel clears the flag.
        /// </summary>
        private void EnsureDynamicSourcesLoaded()
        {
            if (_dynamicSourcesLoaded)
                return;

            DropdownUiHelper2.ReloadComboItems(cbo_Currency, LoadDropdownValues(_runtimeSettings.CurrencyDropdownKey));
            DropdownUiHelper2.ReloadComboItems(cbo_Usage, LoadDropdownValues(_runtimeSettings.UsageDropdownKey));
            DropdownUiHelper2.ReloadComboItems(cbo_EstimatedBy, LoadDropdownValues(_runtimeSettings.EstimatedByDropdownKey));
            _dynamicSourcesLoaded = true;
        }

        /// <summary>
        /// Catches pasted or programmatic text that KeyPress never sees. It keeps digits and only
        /// the first allowed separator, so "1.2.3" becomes "1.23" and "-5" becomes "5". Assigning
        /// the cleaned text raises this handler again, but that pass finds nothing to change. The
        /// caret is clamped to the new length.
        /// </summary>
        private void NumericDecimalOnly_TextChanged(object? sender, EventArgs e)
        {
            if (sender is not TextBox textBox)
                return;

            var text = textBox.Text;
            if (string.IsNullOrEmpty(text))
                return;

            var separatorSeen = false;
            var kept = new List<char>();
            foreach (var c in text)
            {
                if (char.IsDigit(c))
                {
                    kept.Add(c);
                }
                else if (_runtimeSettings.AllowedDecimalSeparators.Contains(c) && !separatorSeen)
                {
                    kept.Add(c);
                    separatorSeen = true;
                }
            }

            var cleaned = new string(kept.ToArray());
            if (cleaned != text)
            {
                var caret = textBox.SelectionStart;
                textBox.Text = cleaned;
                textBox.SelectionStart = Math.Min(caret, textBox.Text.Length);
            }

            if (!_loadingUi)
                QueueAutoSave(true);
        }

        /// <summary>
        /// Control characters pass, so backspace and clipboard shortcuts work and pasted text is
        /// left to the TextChanged filter. A separator is rejected once any separator exists in the
        /// text, even if that separator is selected for replacement.
        /// </summary>
        private void NumericDecimalOnly_KeyPress(object? sender, KeyPressEventArgs e)
        {
            if (sender is not TextBox textBox)
                return;

            if (char.IsControl(e.KeyChar))
                return;

            if (char.IsDigit(e.KeyChar))
                return;

            if (_runtimeSettings.AllowedDecimalSeparators.Contains(e.KeyChar))
            {
                if (textBox.Text.IndexOfAny(_runtimeSettings.AllowedDecimalSeparators) >= 0)
                    e.Handled = true;

                return;
            }

            e.Handled = true;
        }

        /// <summary>
        /// Writes to warningToolTip, so it may only run after that tooltip exists. The icon starts
        /// hidden and out of the tab order.
        /// </summary>
        private PictureBox MakeWarningIcon()
        {
            var icon = new PictureBox
            {
                Size = new Size(_runtimeSettings.WarningIconWidth, _runtimeSettings.WarningIconHeight),
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = SystemIcons.Warning.ToBitmap(),
                Visible = false,
                TabStop = false
            };

            warningToolTip.SetToolTip(icon, ToolTipTextFormatter.Wrap(_runtimeSettings.WarningToolTipText, 72));
            return icon;
        }

        /// <summary>
        /// The helper selects the item, shows or hides the icon and adjusts the layout; when the
        /// icon is shown, the tooltip is extended with the missing item's label.
        /// </summary>
        private void SyncComboFromDropdown(ComboBox combo, PictureBox warning, DropdownValue2 value, int originalWidth)
        {
            DropdownUiHelper2.SyncComboFromDropdownValue(combo, warning, value, originalWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);
            if (warning.Visible)
            {
                var missingItem = combo.SelectedItem as DropdownItem2;
                if (missingItem != null)
                {
                    warningToolTip.SetToolTip(
                        warning,
                        ToolTipTextFormatter.Wrap(
                            $"{_runtimeSettings.WarningToolTipText}{Environment.NewLine}{_runtimeSettings.MissingValuePrefix} {missingItem.Label}", 72));
                }
            }
        }

        /// <summary>
        /// Returns the file's items for the key, or the hardcoded list when no path resolves, the
        /// file does not exist, the key yields no items, or loading throws.
        /// </summary>
        private List<DropdownItem2> LoadDropdownValues(string key)
        {
            try
            {
                var configuredPath = GetResolvedDropdownJsonPath();
                if (string.IsNullOrWhiteSpace(configuredPath) || !File.Exists(configuredPath))
                    return LoadHardcodedFallback(key);

                var options = new DropdownDataSourceOptions
                {
                    DropdownsPropertyName = _runtimeSettings.DropdownsRootPropertyName,
                    ItemsPropertyName = _runtimeSettings.DropdownItemsPropertyName,
                    IdPropertyName = _runtimeSettings.DropdownIdPropertyName,
                    LabelPropertyName = _runtimeSettings.DropdownLabelPropertyName,
                    DescriptionPropertyName = _runtimeSettings.DropdownDescriptionPropertyName,
                    FieldsPropertyName = _runtimeSettings.DropdownFieldsPropertyName
                };

                var values = GenericDropdownLoader.LoadDropdownItems(configuredPath, key, options);
                return values.Count > 0 ? values : LoadHardcodedFallback(key);
            }
            catch
            {
                return LoadHardcodedFallback(key);
            }
        }

        /// <summary>
        /// A profile-specific file wins; otherwise the locality label chooses a file in the
        /// dropdown folder. Any exception gives null, which LoadDropdownValues treats as "no file".
        /// </summary>
        private string? GetResolvedDropdownJsonPath()
        {
            try
            {
                var profileAwareDropdownFile = CalteMex.ProfileSupport.ProfileAwareDropdownResolver
                    .ResolveDropdownProfileFile(Model);
                if (!string.IsNullOrWhiteSpace(profileAwareDropdownFile))
                    return profileAwareDropdownFile;

                var locality = Model?.GeologyAndContext?.Lithostratigraphy?.Locality?.Label;
                return GenericDropdownLoader.ResolveDropdownJsonPath(
                    CollectionDataPathProvider.DropdownFolder,
                    locality);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Keys are matched case-insensitively against the three configured keys, and an unknown
        /// key yields an empty list. Items get OriginalId equal to Id and are never flagged
        /// missing.
        /// </summary>
        private List<DropdownItem2> LoadHardcodedFallback(string key)
        {
            var source = string.Equals(key, _runtimeSettings.CurrencyDropdownKey, StringComparison.OrdinalIgnoreCase)
                ? _runtimeSettings.CurrencyFallbackItems
                : string.Equals(key, _runtimeSettings.UsageDropdownKey, StringComparison.OrdinalIgnoreCase)
                    ? _runtimeSettings.UsageFallbackItems
                    : string.Equals(key, _runtimeSettings.EstimatedByDropdownKey, StringComparison.OrdinalIgnoreCase)
                        ? _runtimeSettings.EstimatedByFallbackItems
                        : Array.Empty<FallbackDropdownItem>();

            return source.Select(item => new DropdownItem2
            {
                Id = item.Id,
                OriginalId = item.Id,
                Label = item.Label,
                Description = string.Empty,
                IsMissing = false
            }).ToList();
        }
    }
}
