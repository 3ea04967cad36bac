/*
 * Provides a WinForms editor for the acquisition details inside a specimen record's administration
 * section: collector, method and legal-status dropdowns, a checkable date picker and a multiline
 * notes box. The constructor reads layout and text settings from a section of the settings JSON
 * before building any controls, because every position, size and label comes from them.
 * RefreshEditorUiFromModel loads dropdown items lazily from a JSON file resolved for the current
 * record, then fills the controls while _loadingUi is set, so the change handlers do not queue
 * autosaves. SyncCustomUiStateToSection writes the controls back into the section, creating the
 * parent objects when they are missing.
 */
using CalteMex.Collections;
using CalteMex.Distribution;
using CalteMex.Entities;
using CalteMex.ProfileSupport;
using CalteMex.UI;
using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using System.Text.Json;
using WinFormsMdiPrototype;

namespace CalteMex.Controls {
    public class AdministratioControl : SectionEditorControlBase<MuseumSpecimenRecord, AdministrationDetails>, ISaveRequestingEditor<MuseumSpecimenRecord>, IJsonSectionEditor<MuseumSpecimenRecord> {

        /// <summary>
        /// Starts as defaults so the field is never null, and LoadRuntimeSettings later replaces it
        /// with the file-based values.
        /// </summary>
        private ControlSettings _runtimeSettings = ControlSettings.CreateDefault();

        private IContainer components = null;
        private BindingSource museumSpecimenRecordBindingSource;
        private BindingSource museumSpecimenRecordBindingSource1;
        private Label SectionTitle;
        private ToolTip warningToolTip;

        private Label lbl_Collector;
        private ComboBox cbo_Collector;
        private PictureBox picWarn_Collector;

        private Label lbl_Method;
        private ComboBox cbo_Method;
        private PictureBox picWarn_Method;

        private Label lbl_Date;
        private DateTimePicker dtp_Date;

        private Label lbl_LegalStatus;
        private ComboBox cbo_LegalStatus;
        private PictureBox picWarn_LegalStatus;

        private Label lbl_Notes;
        private TextBox val_Notes;

        /// <summary>
        /// True only while RefreshEditorUiFromModel writes into controls. The combo and date
        /// handlers return early while it is set, so loading a record does not look like a user
        /// edit and does not call QueueAutoSave.
        /// </summary>
        private bool _loadingUi = false;
        /// <summary>
        /// Cleared whenever the dropdown source or the resolved JSON path changes, so the next
        /// EnsureDynamicSourcesLoaded reloads all three combos instead of keeping stale items.
        /// </summary>
        private bool _dynamicSourcesLoaded = false;
        /// <summary>
        /// Holds the JSON path resolved during the previous SetModel. SetModel compares the new
        /// path with it case-insensitively to detect when another file now applies.
        /// </summary>
        private string? _lastDropdownJsonPath;
        /// <summary>
        /// Non-null only when the stored date parsed but lay outside the picker's range. It is
        /// written back unchanged while the picker stays unchecked.
        /// </summary>
        private string? _unshownStoredDate;

        public override bool IsEditorEnabled => base.IsEditorEnabled;

        protected override bool RefreshOnEnter => false;

        /// <summary>
        /// LoadRuntimeSettings must run before InitializeComponent, because the layout reads
        /// _runtimeSettings. A null record is replaced by an empty one, so Model is never null
        /// afterwards.
        /// </summary>
        public AdministratioControl(MuseumSpecimenRecord specimenRecord) {
            LoadRuntimeSettings();
            InitializeComponent();

            SetModel(specimenRecord ?? new MuseumSpecimenRecord());
        }

        /// <summary>
        /// The getter yields null when AdministrationAndValue is missing. The setter creates that
        /// parent first, so assigning a section never fails on a new record.
        /// </summary>
        protected override TextBoxBinder<MuseumSpecimenRecord, AdministrationDetails> CreateBinder() {
            return new TextBoxBinder<MuseumSpecimenRecord, AdministrationDetails>(
                model => model.AdministrationAndValue?.Acquisition,
                (model, section) => {
                    if (model.AdministrationAndValue == null)
                        model.AdministrationAndValue = new AdministrationAndValue();
                    model.AdministrationAndValue.Acquisition = section;
                });
        }

        protected override void ConfigureBindings(TextBoxBinder<MuseumSpecimenRecord, AdministrationDetails> binder) {
            // Only Notes goes through the binder. The combos and the date picker are copied in
            // SyncCustomUiStateToSection instead.
            binder.Bind(val_Notes, s => s.Notes);
        }

        /// <summary>
        /// The dropdown-source flag is checked before base.SetModel, so a refresh reached from that
        /// call already reloads the items. The path check runs afterwards because the path depends
        /// on the new Model's profile and locality.
        /// </summary>
        public override void SetModel(MuseumSpecimenRecord model) {
            bool dropdownSourceChanged = CurrentRecordSourceChanges.DropdownSourceChanged;
            if (dropdownSourceChanged) {
                _dynamicSourcesLoaded = false;
            }

            base.SetModel(model);

            string? currentPath = GetCurrentDropdownJsonPath();
            bool pathChanged = !string.Equals(_lastDropdownJsonPath, currentPath, StringComparison.OrdinalIgnoreCase);
            _lastDropdownJsonPath = currentPath;

            // Only do the safety refresh if this is not already a full source refresh.
            if (pathChanged && !dropdownSourceChanged) {
                _dynamicSourcesLoaded = false;
                SafeRefreshFromModel();
            }
        }

        /// <summary>
        /// The designer skips this work so that no settings or dropdown files are read at design
        /// time.
        /// </summary>
        protected override void RefreshEditorUiFromModel() {
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
                return;

            EnsureDynamicSourcesLoaded();

            _loadingUi = true;
            try {
                var section = GetSectionOrNull();

                // Each combo is matched against its stored dropdown value. The helper shows the
                // warning icon when the saved value is not among the loaded items.
                SyncComboFromDropdownValue(cbo_Collector, picWarn_Collector, section?.Collector, _runtimeSettings.ValueWidth);
                SyncComboFromDropdownValue(cbo_Method, picWarn_Method, section?.Method, _runtimeSettings.ValueWidth);
                SyncComboFromDropdownValue(cbo_LegalStatus, picWarn_LegalStatus, section?.LegalStatus, _runtimeSettings.ValueWidth);

                DateTime parsedDate = default;
                // Formats are tried in the listed order, so "03/04/2001" parses as 4 March through
                // MM/dd/yyyy. "13/04/2001" fails that format and parses as 13 April through
                // dd/MM/yyyy. "1987" parses as 1 January 1987.
                bool parsed = !string.IsNullOrWhiteSpace(section?.Date) &&
                    DateTime.TryParseExact(section.Date,
                        _runtimeSettings.AcceptedDateFormats,
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out parsedDate);
                // A date outside the picker's range (before 1753) cannot be shown, so its stored
                // text is kept and written back unchanged while the picker stays unchecked.
                _unshownStoredDate = parsed && (parsedDate < dtp_Date.MinDate || parsedDate > dtp_Date.MaxDate)
                    ? section!.Date
                    : null;
                if (parsed && _unshownStoredDate == null) {
                    dtp_Date.Checked = true;
                    dtp_Date.Value = parsedDate;
                }
                else {
                    // An empty, unparseable or out-of-range date leaves the picker unchecked. Today is only a
                    // display value and is not saved while unchecked.
                    dtp_Date.Value = DateTime.Today;
                    // Setting Value and Checked raises ValueChanged, and the handler ignores it
                    // because _loadingUi is still true.
                    dtp_Date.Checked = false;
                }
            }
            finally {
                // Resetting the flag in finally matters: if a sync step throws and the flag stays
                // set, every later user edit would skip autosave.
                _loadingUi = false;
            }
        }

        /// <summary>
        /// GetOrCreateSection builds any missing parents, so this returns early only when there is
        /// no Model.
        /// </summary>
        protected override void SyncCustomUiStateToSection() {
            var section = GetOrCreateSection();

            if (section == null)
                return;

            // The selection of each combo is stored as the dropdown value the helper reads from
            // it. This also covers an item kept only because it was missing from the list.
            section.Collector = DropdownUiHelper2.GetSelectedDropdownValue(cbo_Collector);
            section.Method = DropdownUiHelper2.GetSelectedDropdownValue(cbo_Method);
            section.LegalStatus = DropdownUiHelper2.GetSelectedDropdownValue(cbo_LegalStatus);

            // A checked picker is written in StorageDateFormat, so a stored "1987" comes back as
            // "1987-01-01". An unchecked picker stores null, or the kept out-of-range date.
            section.Date = dtp_Date.Checked
                ? dtp_Date.Value.ToString(_runtimeSettings.StorageDateFormat, CultureInfo.InvariantCulture)
                : _unshownStoredDate;

            // Notes is copied here as well as through the binder, so a full sync always carries
            // the current text.
            section.Notes = val_Notes.Text;
        }

        protected override AdministrationDetails? GetSectionOrNull() {
            return Model?.AdministrationAndValue?.Acquisition;
        }

        protected override AdministrationDetails? GetOrCreateSection() {
            if (Model == null)
                return null;

            // Both levels use ??=, so existing objects and their other fields are kept, and only
            // missing ones are created.
            Model.AdministrationAndValue ??= new AdministrationAndValue();
            Model.AdministrationAndValue.Acquisition ??= new AdministrationDetails();

            return Model.AdministrationAndValue.Acquisition;
        }

        protected override void Dispose(bool disposing) {
            if (disposing)
                components?.Dispose();

            base.Dispose(disposing);
        }

        /// <summary>
        /// Missing file, missing section or a null deserialization leave the defaults, and any
        /// exception, such as malformed JSON, also falls back to them. Properties absent from the
        /// JSON keep their initializer values, and ApplyDefaults repairs explicit nulls and bad
        /// numbers, so "RowHeight": 0 becomes 32.
        /// </summary>
        private void LoadRuntimeSettings() {
            _runtimeSettings = ControlSettings.CreateDefault();

            try {
                string settingsPath = CalteMexPaths.SettingsFilePath;
                if (!File.Exists(settingsPath))
                    return;

                using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(settingsPath));
                // TryGetProperty matches the section name case-sensitively.
                if (!doc.RootElement.TryGetProperty("AdministratioControlSettings", out JsonElement section))
                    return;

                var loaded = JsonSerializer.Deserialize<ControlSettings>(section.GetRawText());
                if (loaded == null)
                    return;

                loaded.ApplyDefaults();
                _runtimeSettings = loaded;
            }
            catch {
                _runtimeSettings = ControlSettings.CreateDefault();
            }
        }

        /// <summary>
        /// Rows are stacked from StartY, and SetupComboRow and the date row each advance y by
        /// RowHeight. With the defaults the rows sit at 50 (collector), 82 (method), 114 (date),
        /// 146 (legal status) and 178 (notes). NotesBottomIncrement then gives y = 272 and a height
        /// of 273 unless _fix_Height is set. The tooltip is created before the warning icons
        /// because CreateWarningIcon uses it. The combos are DropDownList, so users can only pick
        /// listed items. Picking a date clears the kept out-of-range date, and any pick queues an
        /// autosave.
        /// </summary>
        private void InitializeComponent() {
            components = new Container();

            museumSpecimenRecordBindingSource = new BindingSource(components);
            museumSpecimenRecordBindingSource1 = new BindingSource(components);
            warningToolTip = new ToolTip(components);

            lbl_Collector = new Label();
            cbo_Collector = new ComboBox();
            picWarn_Collector = CreateWarningIcon();
            lbl_Method = new Label();
            cbo_Method = new ComboBox();
            picWarn_Method = CreateWarningIcon();
            lbl_Date = new Label();
            dtp_Date = new DateTimePicker();
            lbl_LegalStatus = new Label();
            cbo_LegalStatus = new ComboBox();
            picWarn_LegalStatus = CreateWarningIcon();
            lbl_Notes = new Label();
            val_Notes = new TextBox();

            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource).BeginInit();
            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource1).BeginInit();
            SuspendLayout();

            museumSpecimenRecordBindingSource.DataSource = typeof(MuseumSpecimenRecord);
            museumSpecimenRecordBindingSource1.DataSource = typeof(MuseumSpecimenRecord);

            SectionTitle = new Label {
                AutoSize = true,
                Font = new System.Drawing.Font(_runtimeSettings.SectionTitleFontFamily, _runtimeSettings.SectionTitleFontSize),
                Location = new System.Drawing.Point(
                    x_Label_Position + _runtimeSettings.SectionTitleXOffset,
                    _runtimeSettings.SectionTitleY),
                Name = "AcquisitionDetails",
                Text = _runtimeSettings.SectionTitleText
            };
            SetToolTip(components, SectionTitle, SectionTitle.Name);

            int xLabel = x_Label_Position;
            int xValue = _runtimeSettings.ValueXOffset + x_Label_Position;
            int y = _runtimeSettings.StartY;
            int row = _runtimeSettings.RowHeight;
            Size valueSize = new Size(_runtimeSettings.ValueWidth, _runtimeSettings.ValueHeight);

            SetupComboRow(
                lbl_Collector, cbo_Collector, picWarn_Collector,
                _runtimeSettings.LabelCollector, 1,
                _runtimeSettings.ValueWidth);

            SetupComboRow(
                lbl_Method, cbo_Method, picWarn_Method,
                _runtimeSettings.LabelMethod, 2,
                _runtimeSettings.ValueWidth);

            lbl_Date.AutoSize = true;
            lbl_Date.Location = new System.Drawing.Point(xLabel, y + _runtimeSettings.ComboLabelYOffset);
            lbl_Date.Text = _runtimeSettings.LabelDate;

            dtp_Date.Location = new System.Drawing.Point(xValue, y - _runtimeSettings.ValueTopOffset);
            dtp_Date.Size = valueSize;
            dtp_Date.TabIndex = 3;
            dtp_Date.Format = DateTimePickerFormat.Short;
            dtp_Date.ShowCheckBox = true;
            dtp_Date.Checked = false;
            dtp_Date.ValueChanged += (_, _) => {
                if (_loadingUi)
                    return;

                // A date the user picks or clears replaces the kept out-of-range date.
                _unshownStoredDate = null;
                QueueAutoSave(true);
            };

            Controls.Add(lbl_Date);
            Controls.Add(dtp_Date);

            y += row;

            SetupComboRow(
                lbl_LegalStatus, cbo_LegalStatus, picWarn_LegalStatus,
                _runtimeSettings.LabelLegalStatus, 4,
                _runtimeSettings.ValueWidth);

            lbl_Notes.AutoSize = true;
            lbl_Notes.Location = new System.Drawing.Point(xLabel, y);
            lbl_Notes.Text = _runtimeSettings.LabelNotes;

            val_Notes.Location = new System.Drawing.Point(xValue, y - _runtimeSettings.ValueTopOffset);
            val_Notes.Size = new Size(_runtimeSettings.ValueWidth, _runtimeSettings.NotesHeight);
            val_Notes.Multiline = true;
            val_Notes.ScrollBars = ScrollBars.Vertical;
            val_Notes.AcceptsReturn = true;
            val_Notes.TabIndex = 5;
            val_Notes.TextChanged += Generic_TextBox_TextChanged;

            Controls.Add(lbl_Notes);
            Controls.Add(val_Notes);

            y += _runtimeSettings.NotesBottomIncrement;

            Controls.Add(SectionTitle);

            Name = "AcquisitionDetailsControl";
            Size = new System.Drawing.Size(_runtimeSettings.ControlWidth, _fix_Height ? (_Height) : y + 1);

            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource).EndInit();
            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource1).EndInit();

            ResumeLayout(false);
            PerformLayout();

            void SetupComboRow(
                Label label,
                ComboBox combo,
                PictureBox warningIcon,
                string text,
                int tabIndex,
                int originalWidth) {
                label.AutoSize = true;
                label.Location = new System.Drawing.Point(xLabel, y + _runtimeSettings.ComboLabelYOffset);
                label.Text = text;

                combo.Location = new System.Drawing.Point(xValue, y - _runtimeSettings.ValueTopOffset);
                combo.Size = valueSize;
                combo.DropDownStyle = ComboBoxStyle.DropDownList;
                combo.TabIndex = tabIndex;
                combo.DisplayMember = "Label";
                combo.ValueMember = "Id";
                combo.SelectedIndexChanged += (_, _) => {
                    if (_loadingUi)
                        return;

                    warningIcon.Visible = combo.SelectedItem is DropdownItem2 selected && selected.IsMissing;

                    // Tooltip text update
                    if (warningIcon.Visible) {
                        var item = combo.SelectedItem as DropdownItem2;
                        if (item != null) {
                            warningToolTip.SetToolTip(warningIcon, ToolTipTextFormatter.Wrap(
                                _runtimeSettings.WarningToolTipText + Environment.NewLine + _runtimeSettings.MissingValuePrefix + " " + item.Label, 72));
                        }
                    }

                    UpdateComboWarningLayout(
                        combo,
                        warningIcon,
                        originalWidth,
                        _runtimeSettings.WarningIconSpacing,
                        _runtimeSettings.WarningIconWidth);

                    QueueAutoSave(true);
                };

                warningIcon.Visible = false;

                UpdateComboWarningLayout(
                    combo,
                    warningIcon,
                    originalWidth,
                    _runtimeSettings.WarningIconSpacing,
                    _runtimeSettings.WarningIconWidth);

                Controls.Add(label);
                Controls.Add(combo);
                Controls.Add(warningIcon);

                y += row;
            }
        }

        /// <summary>
        /// The flag is set even when every list comes back empty, so a failed load is not retried
        /// until SetModel clears the flag.
        /// </summary>
        private void EnsureDynamicSourcesLoaded() {
            if (_dynamicSourcesLoaded)
                return;

            DropdownUiHelper2.ReloadComboItems(cbo_Collector, LoadDropdownEntriesWithFallback(_runtimeSettings.CollectorPrimaryKey));
            DropdownUiHelper2.ReloadComboItems(cbo_Method, LoadDropdownEntriesWithFallback(_runtimeSettings.MethodPrimaryKey));
            DropdownUiHelper2.ReloadComboItems(cbo_LegalStatus, LoadDropdownEntriesWithFallback(_runtimeSettings.LegalStatusPrimaryKey));

            _dynamicSourcesLoaded = true;
        }

        /// <summary>
        /// The icon starts hidden and outside the tab order, with only the generic warning text
        /// wrapped at 72 characters. Its tooltip gains the displayed label once a missing value is
        /// selected.
        /// </summary>
        private PictureBox CreateWarningIcon() {
            var box = new PictureBox {
                Size = new System.Drawing.Size(_runtimeSettings.WarningIconWidth, _runtimeSettings.WarningIconHeight),
                SizeMode = PictureBoxSizeMode.StretchImage,
                Image = System.Drawing.SystemIcons.Warning.ToBitmap(),
                Visible = false,
                TabStop = false
            };

            warningToolTip.SetToolTip(box, ToolTipTextFormatter.Wrap(_runtimeSettings.WarningToolTipText, 72));
            return box;
        }

        /// <summary>
        /// After the helper has synced the combo, the tooltip is rebuilt with the label of the
        /// selected missing item, so the user sees which saved text could not be matched.
        /// </summary>
        private void SyncComboFromDropdownValue(ComboBox combo, PictureBox warningIcon, DropdownValue2? value, int originalWidth) {
            DropdownUiHelper2.SyncComboFromDropdownValue(
                combo,
                warningIcon,
                value,
                originalWidth,
                _runtimeSettings.WarningIconSpacing,
                _runtimeSettings.WarningIconWidth);

            // Update warning ToolTip to show actual saved (possibly unmapped) value after load
            if (warningIcon.Visible) {
                var item = combo.SelectedItem as DropdownItem2;
                if (item != null) {
                    warningToolTip.SetToolTip(warningIcon, ToolTipTextFormatter.Wrap(
                        _runtimeSettings.WarningToolTipText + Environment.NewLine + _runtimeSettings.MissingValuePrefix + " " + item.Label, 72));
                }
            }
        }

        /// <summary>
        /// The path is resolved once per call, and then the primary key and its fallbacks are tried
        /// in order. The first non-empty list wins, so if "Collector" has no items but "CatalogBy"
        /// does, the CatalogBy items are used. Any exception, or no match at all, yields an empty
        /// list.
        /// </summary>
        private List<DropdownItem2> LoadDropdownEntriesWithFallback(string key) {
            try {
                string? jsonPath = GetCurrentDropdownJsonPath();
                var options = new DropdownDataSourceOptions {
                    DropdownsPropertyName = _runtimeSettings.DropdownsRootPropertyName,
                    ItemsPropertyName = _runtimeSettings.DropdownItemsPropertyName,
                    IdPropertyName = _runtimeSettings.DropdownIdPropertyName,
                    LabelPropertyName = _runtimeSettings.DropdownLabelPropertyName,
                    DescriptionPropertyName = _runtimeSettings.DropdownDescriptionPropertyName,
                    FieldsPropertyName = _runtimeSettings.DropdownFieldsPropertyName
                };

                foreach (string candidateKey in GetDropdownCandidateKeys(key)) {
                    var loaded = GenericDropdownLoader.LoadDropdownItems(jsonPath, candidateKey, options);
                    if (loaded.Count > 0)
                        return loaded;
                }

                return new List<DropdownItem2>();
            }
            catch {
                return new List<DropdownItem2>();
            }
        }

        private string? GetCurrentDropdownJsonPath() {
            try {
                // A profile-specific dropdown file takes precedence. Only when none resolves is
                // the file chosen by the record's locality label.
                string? profileDropdownFile = ProfileAwareDropdownResolver.ResolveDropdownProfileFile(Model);
                if (!string.IsNullOrWhiteSpace(profileDropdownFile))
                    return profileDropdownFile;

                string? localityName =
                    Model?.GeologyAndContext?.Lithostratigraphy?.Locality?.Label;

                return GenericDropdownLoader.ResolveDropdownJsonPath(
                    CollectionDataPathProvider.DropdownFolder,
                    localityName);
            }
            catch {
                return null;
            }
        }

        /// <summary>
        /// The key is matched case-insensitively against the three configured primary keys. An
        /// unknown key is tried on its own with no fallbacks.
        /// </summary>
        private IEnumerable<string> GetDropdownCandidateKeys(string key) {
            if (string.Equals(key, _runtimeSettings.CollectorPrimaryKey, StringComparison.OrdinalIgnoreCase))
                return new[] { _runtimeSettings.CollectorPrimaryKey }.Concat(_runtimeSettings.CollectorFallbackKeys);

            if (string.Equals(key, _runtimeSettings.MethodPrimaryKey, StringComparison.OrdinalIgnoreCase))
                return new[] { _runtimeSettings.MethodPrimaryKey }.Concat(_runtimeSettings.MethodFallbackKeys);

            if (string.Equals(key, _runtimeSettings.LegalStatusPrimaryKey, StringComparison.OrdinalIgnoreCase))
                return new[] { _runtimeSettings.LegalStatusPrimaryKey }.Concat(_runtimeSettings.LegalStatusFallbackKeys);

            return new[] { key };
        }

        /// <summary>
        /// Deserialized from the "AdministratioControlSettings" JSON section. The initializers give
        /// values for absent properties, and ApplyDefaults corrects explicit nulls and out-of-range
        /// numbers.
        /// </summary>
        private sealed class ControlSettings {
            /// <summary>
            /// Has no initializer and no ApplyDefaults rule, so it stays 0 unless the JSON sets it.
            /// </summary>
            public int SectionTitleY { get; set; }

            public string DropdownJsonPath { get; set; } = CollectionDataPathProvider.DropdownFolder ?? string.Empty;
            public string DefaultDropdownJsonPath { get; set; } = string.Empty;

            public string DropdownsRootPropertyName { get; set; } = "Dropdowns";
            public string DropdownItemsPropertyName { get; set; } = "Items";
            public string DropdownIdPropertyName { get; set; } = "Id";
            public string DropdownLabelPropertyName { get; set; } = "Label";
            public string DropdownDescriptionPropertyName { get; set; } = "Description";
            public string DropdownFieldsPropertyName { get; set; } = "Fields";

            public string SectionTitleText { get; set; } = "Acquisition Details";
            public string SectionTitleFontFamily { get; set; } = "Segoe UI";
            public float SectionTitleFontSize { get; set; } = 20;
            public int SectionTitleXOffset { get; set; } = -10;

            public int ValueXOffset { get; set; } = 110;
            public int StartY { get; set; } = 50;
            public int RowHeight { get; set; } = 32;
            public int ValueWidth { get; set; } = 370;
            public int ValueHeight { get; set; } = 27;
            public int ValueTopOffset { get; set; } = 2;
            public int ComboLabelYOffset { get; set; } = 3;

            public int NotesHeight { get; set; } = 88;
            public int NotesBottomIncrement { get; set; } = 94;

            public int ControlWidth { get; set; } = 520;

            public string LabelCollector { get; set; } = "Collector";
            public string LabelMethod { get; set; } = "Acquisition method";
            public string LabelDate { get; set; } = "Date";
            public string LabelLegalStatus { get; set; } = "Legal status";
            public string LabelNotes { get; set; } = "Notes";

            public string StorageDateFormat { get; set; } = "yyyy-MM-dd";
            /// <summary>
            /// The order decides ambiguous day/month input, because MM/dd/yyyy is tried before
            /// dd/MM/yyyy.
            /// </summary>
            public string[] AcceptedDateFormats { get; set; } = new[] {
                "yyyy-MM-dd",
                "yyyy/MM/dd",
                "MM/dd/yyyy",
                "dd/MM/yyyy",
                "yyyy-MM",
                "yyyy"
            };

            public string CollectorPrimaryKey { get; set; } = "Collector";
            /// <summary>
            /// Tried in this order after "Collector" when that key yields no items.
            /// </summary>
            public string[] CollectorFallbackKeys { get; set; } = new[] {
                "CatalogBy",
                "PreparationBy"
            };

            public string MethodPrimaryKey { get; set; } = "AcquisitionMethod";
            public string[] MethodFallbackKeys { get; set; } = Array.Empty<string>();

            public string LegalStatusPrimaryKey { get; set; } = "LegalStatus";
            public string[] LegalStatusFallbackKeys { get; set; } = Array.Empty<string>();

            public int WarningIconWidth { get; set; } = 18;
            public int WarningIconHeight { get; set; } = 18;
            public int WarningIconSpacing { get; set; } = 6;
            public int WarningIconYOffset { get; set; } = 4;

            public string WarningToolTipText { get; set; } = "Saved value not found in current dropdown list.";
            public string MissingValuePrefix { get; set; } = "Displayed text:";
            public string MissingDropdownItemDescription { get; set; } = "Missing dropdown item";

            /// <summary>
            /// Runs ApplyDefaults too, so defaults and loaded settings pass through the same repair
            /// step.
            /// </summary>
            public static ControlSettings CreateDefault() {
                var settings = new ControlSettings();
                settings.ApplyDefaults();
                return settings;
            }

            /// <summary>
            /// Sizes must be positive, while offsets and spacing only reject negatives. So
            /// ValueTopOffset = 0 is kept, but ValueWidth = 0 becomes 370.
            /// </summary>
            public void ApplyDefaults() {
                DropdownJsonPath ??= string.Empty;
                DefaultDropdownJsonPath ??= string.Empty;

                DropdownsRootPropertyName ??= "Dropdowns";
                DropdownItemsPropertyName ??= "Items";
                DropdownIdPropertyName ??= "Id";
                DropdownLabelPropertyName ??= "Label";
                DropdownDescriptionPropertyName ??= "Description";
                DropdownFieldsPropertyName ??= "Fields";

                SectionTitleText ??= "Acquisition Details";
                SectionTitleFontFamily ??= "Segoe UI";
                if (SectionTitleFontSize <= 0)
                    SectionTitleFontSize = 20;

                if (ValueXOffset <= 0)
                    ValueXOffset = 110;
                if (StartY <= 0)
                    StartY = 50;
                if (RowHeight <= 0)
                    RowHeight = 32;
                if (ValueWidth <= 0)
                    ValueWidth = 370;
                if (ValueHeight <= 0)
                    ValueHeight = 27;
                if (ValueTopOffset < 0)
                    ValueTopOffset = 2;
                if (ComboLabelYOffset < 0)
                    ComboLabelYOffset = 3;
                if (NotesHeight <= 0)
                    NotesHeight = 88;
                if (NotesBottomIncrement <= 0)
                    NotesBottomIncrement = 94;
                if (ControlWidth <= 0)
                    ControlWidth = 520;

                LabelCollector ??= "Collector";
                LabelMethod ??= "Acquisition method";
                LabelDate ??= "Date";
                LabelLegalStatus ??= "Legal status";
                LabelNotes ??= "Notes";

                StorageDateFormat ??= "yyyy-MM-dd";
                AcceptedDateFormats ??= new[] {
                    "yyyy-MM-dd",
                    "yyyy/MM/dd",
                    "MM/dd/yyyy",
                    "dd/MM/yyyy",
                    "yyyy-MM",
                    "yyyy"
                };

                CollectorPrimaryKey ??= "Collector";
                CollectorFallbackKeys ??= new[] {
                    "CatalogBy",
                    "PreparationBy"
                };

                MethodPrimaryKey ??= "AcquisitionMethod";
                MethodFallbackKeys ??= Array.Empty<string>();

                LegalStatusPrimaryKey ??= "LegalStatus";
                LegalStatusFallbackKeys ??= Array.Empty<string>();

                if (WarningIconWidth <= 0)
                    WarningIconWidth = 18;
                if (WarningIconHeight <= 0)
                    WarningIconHeight = 18;
                if (WarningIconSpacing < 0)
                    WarningIconSpacing = 6;
                if (WarningIconYOffset < 0)
                    WarningIconYOffset = 4;

                WarningToolTipText ??= "Saved value not found in current dropdown list.";
                MissingValuePrefix ??= "Displayed text:";
                MissingDropdownItemDescription ??= "Missing dropdown item";
            }
        }

        private sealed class DropdownEntry {
            public string Id { get; set; } = string.Empty;
            public string Label { get; set; } = string.Empty;
        }
    }
}
