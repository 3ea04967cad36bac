/*
 * A WinForms section editor for the conservation recommendations part of a museum specimen record,
 * with four fixed-choice combo boxes (storage, temperature, humidity, handling) and a multiline
 * note. The constructor loads layout and text settings from the shared settings JSON first,
 * because the layout built afterwards reads them. Each refresh lazily fills the combos from a
 * dropdown JSON file chosen from the record's profile or locality, and fills them again after the
 * resolved file or the record source changes. Values flow model-to-UI in RefreshEditorUiFromModel
 * and UI-to-model in SyncCustomUiStateToSection. A saved value that is missing from the current
 * list shows a warning icon whose tooltip names the displayed text.
 */
using CalteMex.Distribution;
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.GeneralSettings2;
using CalteMex.ProfileSupport;
using CalteMex.UI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Drawing;
using System.Windows.Forms;

namespace WinFormsMdiPrototype
{
    /// <summary>
    /// The protected overrides below are hooks of SectionEditorControlBase, and the base class
    /// decides when each one runs.
    /// </summary>
    public class ConservationRecommendationsControl : SectionEditorControlBase<MuseumSpecimenRecord, ConservationRecommendations>, ISaveRequestingEditor<MuseumSpecimenRecord>, IJsonSectionEditor<MuseumSpecimenRecord>
    {
        private IContainer components = null;
        private BindingSource museumSpecimenRecordBindingSource;
        private BindingSource museumSpecimenRecordBindingSource1;
        private Label SectionTitle;
        private ToolTip warningToolTip;

        private Label lbl_Stockage;
        private ComboBox cbo_Stockage;
        private PictureBox picWarn_Stockage;

        private Label lbl_Temperature;
        private ComboBox cbo_Temperature;
        private PictureBox picWarn_Temperature;

        private Label lbl_Humidity;
        private ComboBox cbo_Humidity;
        private PictureBox picWarn_Humidity;

        private Label lbl_Manipulation;
        private ComboBox cbo_Manipulation;
        private PictureBox picWarn_Manipulation;

        private Label lbl_Note;
        private TextBox val_Note;

        /// <summary>
        /// Set only while RefreshEditorUiFromModel selects items from code, so the combo
        /// SelectedIndexChanged handlers skip warning updates and QueueAutoSave for those changes.
        /// </summary>
        private bool _loadingUi = false;
        /// <summary>
        /// Cache flag for EnsureDynamicDropdownSources. SetModel clears it when the record source
        /// or the resolved dropdown file changes, and the next refresh then rereads all four lists.
        /// </summary>
        private bool _dynamicSourcesLoaded = false;
        /// <summary>
        /// Dropdown file path resolved on the previous SetModel call. It is compared
        /// case-insensitively, so a change in letter case alone does not count as a new file.
        /// </summary>
        private string? _lastDropdownJsonPath;

        public override bool IsEditorEnabled => base.IsEditorEnabled;
        protected override bool RefreshOnEnter => false;

        /// <summary>
        /// Starts as defaults and is replaced in LoadRuntimeSettings before InitializeComponent
        /// reads it.
        /// </summary>
        private ControlSettings _runtimeSettings = ControlSettings.CreateDefault();

        /// <summary>
        /// Deserialized from the settings file. Property initializers supply the values for
        /// properties that are absent from the JSON.
        /// </summary>
        private sealed class ControlSettings
        {
            public string DropdownJsonPath { get; set; } = CollectionDataPathProvider.DropdownFolder ?? string.Empty;
            public string ControlName { get; set; } = "ConservationRecommendationsControl";
            public int ControlWidth { get; set; } = 520;
            /// <summary>
            /// Added to the final running y of the layout to give the control height, unless the
            /// base class fixes the height.
            /// </summary>
            public int FinalHeightPadding { get; set; } = 1;

            public string SectionName { get; set; } = "ConservationRecommendations";
            public string SectionTitleText { get; set; } = "Conservation Recommendations";
            public string SectionTitleFontFamily { get; set; } = "Segoe UI";
            public float SectionTitleFontSize { get; set; } = 20f;
            public int SectionTitleXOffset { get; set; } = -10;
            /// <summary>
            /// No initializer, so the section title sits at y = 0 unless the settings set another
            /// value.
            /// </summary>
            public int SectionTitleY { get; set; }
            public int ValueXOffset { get; set; } = 110;
            public int StartY { get; set; } = 50;
            public int RowHeight { get; set; } = 32;
            public int ValueWidth { get; set; } = 370;
            public int ValueHeight { get; set; } = 27;
            public int ValueTopOffset { get; set; } = 2;
            public int MultilineBottomGap { get; set; } = 8;
            public int ComboLabelYOffset { get; set; } = 3;

            public string LabelStockage { get; set; } = "Stockage";
            public string LabelTemperature { get; set; } = "Temperature";
            public string LabelHumidity { get; set; } = "Humidity";
            public string LabelManipulation { get; set; } = "Manipulation";
            public string LabelNote { get; set; } = "Note";

            /// <summary>
            /// Keys looked up under the Dropdowns root in the dropdown JSON, e.g.
            /// Dropdowns.RecommendedStorage.Items[].
            /// </summary>
            public string StockageDropdownKey { get; set; } = "RecommendedStorage";
            public string TemperatureDropdownKey { get; set; } = "RecommendedTemperature";
            public string HumidityDropdownKey { get; set; } = "RecommendedHumidity";
            public string ManipulationDropdownKey { get; set; } = "RecommendedManipulation";
            public int NoteHeight { get; set; } = 100;
            public string DropdownsRootPropertyName { get; set; } = "Dropdowns";
            public string DropdownItemsPropertyName { get; set; } = "Items";
            public string DropdownIdPropertyName { get; set; } = "Id";
            public string DropdownLabelPropertyName { get; set; } = "Label";
            public string DropdownDescriptionPropertyName { get; set; } = "Description";
            public string DropdownFieldsPropertyName { get; set; } = "Fields";

            public int WarningIconWidth { get; set; } = 18;
            public int WarningIconHeight { get; set; } = 18;
            public int WarningIconSpacing { get; set; } = 6;
            public int WarningIconYOffset { get; set; } = 4;
            public string WarningToolTipText { get; set; } = "Saved value not found in current dropdown list.";
            public string MissingValuePrefix { get; set; } = "Displayed text:";
            public string MissingDropdownItemDescription { get; set; } = "Missing dropdown item";

            public static ControlSettings CreateDefault()
            {
                var settings = new ControlSettings();
                settings.ApplyDefaults();
                return settings;
            }

            /// <summary>
            /// Repairs values that JSON set explicitly to null or out of range. Sizes must be
            /// positive (a RowHeight of 0 becomes 32), while offsets and gaps only have to be
            /// non-negative (a MultilineBottomGap of 0 is kept). SectionTitleXOffset and
            /// SectionTitleY are not checked, so negative values pass through.
            /// </summary>
            public void ApplyDefaults()
            {
                // A null path here becomes empty, not the provider folder used by the initializer.
                DropdownJsonPath ??= string.Empty;
                ControlName ??= "ConservationRecommendationsControl";
                SectionName ??= "ConservationRecommendations";
                SectionTitleText ??= "Conservation Recommendations";
                SectionTitleFontFamily ??= "Segoe UI";
                LabelStockage ??= "Stockage";
                LabelTemperature ??= "Temperature";
                LabelHumidity ??= "Humidity";
                LabelManipulation ??= "Manipulation";
                LabelNote ??= "Note";
                StockageDropdownKey ??= "RecommendedStorage";
                TemperatureDropdownKey ??= "RecommendedTemperature";
                HumidityDropdownKey ??= "RecommendedHumidity";
                ManipulationDropdownKey ??= "RecommendedManipulation";
                DropdownsRootPropertyName ??= "Dropdowns";
                DropdownItemsPropertyName ??= "Items";
                DropdownIdPropertyName ??= "Id";
                DropdownLabelPropertyName ??= "Label";
                DropdownDescriptionPropertyName ??= "Description";
                DropdownFieldsPropertyName ??= "Fields";
                WarningToolTipText ??= "Saved value not found in current dropdown list.";
                MissingValuePrefix ??= "Displayed text:";
                MissingDropdownItemDescription ??= "Missing dropdown item";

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
                if (NoteHeight <= 0) NoteHeight = 100;
                if (WarningIconWidth <= 0) WarningIconWidth = 18;
                if (WarningIconHeight <= 0) WarningIconHeight = 18;
                if (WarningIconSpacing < 0) WarningIconSpacing = 6;
                if (WarningIconYOffset < 0) WarningIconYOffset = 4;
            }
        }

        /// <summary>
        /// Settings must load before InitializeComponent, which reads fonts, sizes and labels from
        /// them. A null record is replaced by an empty one, so Model is never null after
        /// construction.
        /// </summary>
        public ConservationRecommendationsControl(MuseumSpecimenRecord specimenRecord)
        {
            LoadRuntimeSettings();
            InitializeComponent();
            SetModel(specimenRecord ?? new MuseumSpecimenRecord());
        }

        protected override TextBoxBinder<MuseumSpecimenRecord, ConservationRecommendations>
            CreateBinder()
        {
            // The getter yields null when ConservationAndStorage is absent. The setter creates
            // that parent first, so assigning a section always succeeds.
            return new TextBoxBinder<MuseumSpecimenRecord, ConservationRecommendations>(
                specimen => specimen.ConservationAndStorage?.ConservationRecommendations,
                (specimen, section) =>
                {
                    specimen.ConservationAndStorage ??= new ConservationAndStorage();
                    specimen.ConservationAndStorage.ConservationRecommendations = section;
                });
        }

        protected override void ConfigureBindings(
            TextBoxBinder<MuseumSpecimenRecord, ConservationRecommendations> binder)
        {
            // Only the note goes through the binder. The combos are synced by hand because their
            // values are DropdownValue2 objects, not text.
            binder.Bind(val_Note, section => section.Note);
        }

        /// <summary>
        /// When CurrentRecordSourceChanges reports a dropdown source change, the cache is cleared
        /// before base.SetModel, and this method starts no refresh of its own in that case.
        /// Otherwise the dropdown path is resolved again, and if it differs from the last one
        /// (including the first call, where the last path is null and the new one is not), the
        /// cache is cleared and the UI refreshed explicitly.
        /// </summary>
        public override void SetModel(MuseumSpecimenRecord model)
        {
            bool sourceChanged = CurrentRecordSourceChanges.DropdownSourceChanged;

            if (sourceChanged)
            {
                _dynamicSourcesLoaded = false;
            }

            base.SetModel(model);

            // Resolved after base.SetModel because the path depends on the new Model's profile and
            // locality.
            var currentJsonPath = ResolveDropdownJsonPathSafe();

            bool jsonPathChanged =
                !string.Equals(_lastDropdownJsonPath, currentJsonPath, StringComparison.OrdinalIgnoreCase);

            _lastDropdownJsonPath = currentJsonPath;

            if (jsonPathChanged && !sourceChanged)
            {
                _dynamicSourcesLoaded = false;
                SafeRefreshFromModel();
            }
        }

        protected override void RefreshEditorUiFromModel()
        {
            // In the Visual Studio designer no settings or dropdown files are read.
            if (System.ComponentModel.LicenseManager.UsageMode == System.ComponentModel.LicenseUsageMode.Designtime)
                return;

            // Lists are filled before selecting, so a saved value can match an existing item.
            EnsureDynamicDropdownSources();

            // The try/finally ensures that an exception during sync cannot leave the change
            // handlers muted.
            _loadingUi = true;
            try
            {
                var section = GetSectionOrNull();
                // A missing section passes null for each value, which the helper treats as having
                // no saved value.
                SyncComboFromModel(cbo_Stockage, picWarn_Stockage, section?.Stockage);
                SyncComboFromModel(cbo_Temperature, picWarn_Temperature, section?.Temperature);
                SyncComboFromModel(cbo_Humidity, picWarn_Humidity, section?.Humidity);
                SyncComboFromModel(cbo_Manipulation, picWarn_Manipulation, section?.Manipulation);
            }
            finally
            {
                _loadingUi = false;
            }
        }

        /// <summary>
        /// Copies the UI state back into the model, creating the section chain if needed. It does
        /// nothing when there is no model.
        /// </summary>
        protected override void SyncCustomUiStateToSection()
        {
            var section = GetOrCreateSection();
            if (section == null)
                return;

            section.Stockage = DropdownUiHelper2.GetSelectedDropdownValue(cbo_Stockage);
            section.Temperature = DropdownUiHelper2.GetSelectedDropdownValue(cbo_Temperature);
            section.Humidity = DropdownUiHelper2.GetSelectedDropdownValue(cbo_Humidity);
            section.Manipulation = DropdownUiHelper2.GetSelectedDropdownValue(cbo_Manipulation);
            // The note is written here directly as well as through the binder, so a save without a
            // binder pass still carries it.
            section.Note = val_Note.Text;
        }

        protected override ConservationRecommendations? GetSectionOrNull()
        {
            return Model?.ConservationAndStorage?.ConservationRecommendations;
        }

        /// <summary>
        /// Creates missing parents in order: ConservationAndStorage first, then the recommendations
        /// section.
        /// </summary>
        protected override ConservationRecommendations? GetOrCreateSection()
        {
            if (Model == null)
                return null;

            Model.ConservationAndStorage ??= new ConservationAndStorage();
            Model.ConservationAndStorage.ConservationRecommendations ??= new ConservationRecommendations();
            return Model.ConservationAndStorage.ConservationRecommendations;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                components?.Dispose();

            base.Dispose(disposing);
        }

        /// <summary>
        /// Reads the ConservationRecommendationsControlSettings object from the settings file. A
        /// missing file, a missing object, malformed JSON or a type mismatch all fall back to
        /// defaults. JsonSerializer matches property names case-sensitively by default, so keys
        /// must be spelled like RowHeight, and unknown keys are ignored.
        /// </summary>
        private void LoadRuntimeSettings()
        {
            _runtimeSettings = ControlSettings.CreateDefault();

            try
            {
                var path = CalteMexPaths.SettingsFilePath;
                if (!File.Exists(path))
                    return;

                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                if (!doc.RootElement.TryGetProperty("ConservationRecommendationsControlSettings", out var element))
                    return;

                var loaded = JsonSerializer.Deserialize<ControlSettings>(element.GetRawText());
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

        #region Component Designer generated code

        /// <summary>
        /// Lays out rows with a running y cursor that the local functions capture and advance: each
        /// combo row adds RowHeight and the note adds NoteHeight plus MultilineBottomGap. With
        /// defaults the combos sit at 50, 82, 114 and 146, the note at 178, the final y is 286 and
        /// the height is 287. Combo labels drop by ComboLabelYOffset and text boxes rise by
        /// ValueTopOffset to align text. Each combo handler shows the warning icon for a missing
        /// item, rewrites its tooltip with the item label, resizes the combo beside the icon and
        /// queues an autosave. The warning tooltip is created before CreateWarningIcon runs,
        /// because that method uses it.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            museumSpecimenRecordBindingSource = new BindingSource(components);
            museumSpecimenRecordBindingSource1 = new BindingSource(components);
            warningToolTip = new ToolTip(components);

            SectionTitle = new Label();

            lbl_Stockage = new Label();
            cbo_Stockage = new ComboBox();
            picWarn_Stockage = CreateWarningIcon();

            lbl_Temperature = new Label();
            cbo_Temperature = new ComboBox();
            picWarn_Temperature = CreateWarningIcon();

            lbl_Humidity = new Label();
            cbo_Humidity = new ComboBox();
            picWarn_Humidity = CreateWarningIcon();

            lbl_Manipulation = new Label();
            cbo_Manipulation = new ComboBox();
            picWarn_Manipulation = CreateWarningIcon();

            lbl_Note = new Label();
            val_Note = new TextBox();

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

            int xLabel = x_Label_Position;
            int xValue = _runtimeSettings.ValueXOffset + x_Label_Position;
            int y = _runtimeSettings.StartY;
            int row = _runtimeSettings.RowHeight;

            var valueSize = new Size(_runtimeSettings.ValueWidth, _runtimeSettings.ValueHeight);

            ConfigureCombo(lbl_Stockage, cbo_Stockage, picWarn_Stockage, _runtimeSettings.LabelStockage, 1, _runtimeSettings.ValueWidth);
            ConfigureCombo(lbl_Temperature, cbo_Temperature, picWarn_Temperature, _runtimeSettings.LabelTemperature, 2, _runtimeSettings.ValueWidth);
            ConfigureCombo(lbl_Humidity, cbo_Humidity, picWarn_Humidity, _runtimeSettings.LabelHumidity, 3, _runtimeSettings.ValueWidth);
            ConfigureCombo(lbl_Manipulation, cbo_Manipulation, picWarn_Manipulation, _runtimeSettings.LabelManipulation, 4, _runtimeSettings.ValueWidth);
            ConfigureText(lbl_Note, val_Note, _runtimeSettings.LabelNote, 5, multiline: true, height: _runtimeSettings.NoteHeight);

            Controls.Add(SectionTitle);

            Name = _runtimeSettings.ControlName;
            Size = new Size(_runtimeSettings.ControlWidth, _fix_Height ? _Height : y + _runtimeSettings.FinalHeightPadding);

            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource).EndInit();
            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource1).EndInit();
            ResumeLayout(false);
            PerformLayout();

            void ConfigureText(
                Label label,
                TextBox textBox,
                string labelText,
                int tabIndex,
                bool multiline = false,
                int height = 27)
            {
                label.AutoSize = true;
                label.Location = new Point(xLabel, y);
                label.Text = labelText;

                textBox.Location = new Point(xValue, y - _runtimeSettings.ValueTopOffset);
                textBox.Size = multiline ? new Size(valueSize.Width, height) : valueSize;
                textBox.TabIndex = tabIndex;
                textBox.Multiline = multiline;
                textBox.TextChanged += Generic_TextBox_TextChanged;

                Controls.Add(label);
                Controls.Add(textBox);

                y += multiline ? height + _runtimeSettings.MultilineBottomGap : row;
            }

            void ConfigureCombo(
                Label label,
                ComboBox combo,
                PictureBox warningIcon,
                string labelText,
                int tabIndex,
                int originalWidth)
            {
                label.AutoSize = true;
                label.Location = new Point(xLabel, y + _runtimeSettings.ComboLabelYOffset);
                label.Text = labelText;

                combo.Location = new Point(xValue, y);
                combo.Size = valueSize;
                combo.DropDownStyle = ComboBoxStyle.DropDownList;
                combo.TabIndex = tabIndex;
                combo.DisplayMember = "Label";
                combo.ValueMember = "Id";
                combo.SelectedIndexChanged += (s, e) =>
                {
                    if (_loadingUi) return;
                    warningIcon.Visible = combo.SelectedItem is DropdownItem2 item && item.IsMissing;
                    if (warningIcon.Visible && combo.SelectedItem is DropdownItem2 selectedItem)
                    {
                        warningToolTip.SetToolTip(warningIcon, ToolTipTextFormatter.Wrap($"{_runtimeSettings.WarningToolTipText}{Environment.NewLine}{_runtimeSettings.MissingValuePrefix} {selectedItem.Label}", 72));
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
        }

        #endregion
        #region Generic UI

        /// <summary>
        /// Hidden by default. Its generic tooltip, wrapped at 72 characters, is replaced by one
        /// naming the displayed text when a missing item is selected.
        /// </summary>
        private PictureBox CreateWarningIcon()
        {
            var pb = new PictureBox
            {
                Size = new Size(_runtimeSettings.WarningIconWidth, _runtimeSettings.WarningIconHeight),
                SizeMode = PictureBoxSizeMode.StretchImage,
                Image = SystemIcons.Warning.ToBitmap(),
                Visible = false,
                TabStop = false
            };

            warningToolTip.SetToolTip(pb, ToolTipTextFormatter.Wrap(_runtimeSettings.WarningToolTipText, 72));
            return pb;
        }
        #endregion
        #region Dynamic Dropdowns

        /// <summary>
        /// Each call to LoadDropdown reads and parses the file again, so one reload parses it four
        /// times. The flag is set even when the lists came back empty because of errors, so a
        /// broken file is not retried until SetModel clears the flag.
        /// </summary>
        private void EnsureDynamicDropdownSources()
        {
            if (_dynamicSourcesLoaded)
                return;

            DropdownUiHelper2.ReloadComboItems(cbo_Stockage, LoadDropdown(_runtimeSettings.StockageDropdownKey));
            DropdownUiHelper2.ReloadComboItems(cbo_Temperature, LoadDropdown(_runtimeSettings.TemperatureDropdownKey));
            DropdownUiHelper2.ReloadComboItems(cbo_Humidity, LoadDropdown(_runtimeSettings.HumidityDropdownKey));
            DropdownUiHelper2.ReloadComboItems(cbo_Manipulation, LoadDropdown(_runtimeSettings.ManipulationDropdownKey));

            _dynamicSourcesLoaded = true;
        }

        /// <summary>
        /// The helper sizes the combo from ValueWidth and the icon settings and decides whether the
        /// icon is visible. The tooltip then gets the same detailed text the change handler builds.
        /// </summary>
        private void SyncComboFromModel(
            ComboBox combo,
            PictureBox warningIcon,
            DropdownValue2? value)
        {
            DropdownUiHelper2.SyncComboFromDropdownValue(
                combo,
                warningIcon,
                value,
                _runtimeSettings.ValueWidth,
                _runtimeSettings.WarningIconSpacing,
                _runtimeSettings.WarningIconWidth);

            if (warningIcon.Visible && combo.SelectedItem is DropdownItem2 selectedItem)
            {
                warningToolTip.SetToolTip(
                    warningIcon,
                    ToolTipTextFormatter.Wrap($"{_runtimeSettings.WarningToolTipText}{Environment.NewLine}{_runtimeSettings.MissingValuePrefix} {selectedItem.Label}", 72));
            }
        }

        /// <summary>
        /// Any missing piece (path, root, key, or an Items value that is not an array) yields an
        /// empty list, and so does any exception. Comments and trailing commas are accepted.
        /// GetString throws on a non-string Id such as a number, and the catch then empties the
        /// whole list, not just that item.
        /// </summary>
        private List<DropdownItem2> LoadDropdown(string dropdownKey)
        {
            try
            {
                var path = ResolveDropdownJsonPathSafe();
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    return new List<DropdownItem2>();

                using var doc = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                var root = doc.RootElement;

                if (!root.TryGetProperty(_runtimeSettings.DropdownsRootPropertyName, out var dropdownsElement))
                    return new List<DropdownItem2>();

                if (!dropdownsElement.TryGetProperty(dropdownKey, out var dropdownElement))
                    return new List<DropdownItem2>();

                if (!dropdownElement.TryGetProperty(_runtimeSettings.DropdownItemsPropertyName, out var itemsElement) ||
                    itemsElement.ValueKind != JsonValueKind.Array)
                {
                    return new List<DropdownItem2>();
                }

                var items = new List<DropdownItem2>();

                foreach (var itemElement in itemsElement.EnumerateArray())
                {
                    var id = itemElement.TryGetProperty(_runtimeSettings.DropdownIdPropertyName, out var idElement)
                        ? idElement.GetString() ?? string.Empty
                        : string.Empty;

                    var label = GetDropdownLabel(itemElement);
                    var description = GetDropdownDescription(itemElement);

                    // Items without a usable label are dropped. An item with a label but no Id is
                    // kept with an empty Id.
                    if (string.IsNullOrWhiteSpace(label))
                        continue;

                    items.Add(new DropdownItem2
                    {
                        Id = id,
                        OriginalId = id,
                        Label = label,
                        Description = description,
                        IsMissing = false
                    });
                }

                return items;
            }
            catch
            {
                return new List<DropdownItem2>();
            }
        }

        /// <summary>
        /// Tries the profile resolver first and falls back to a file chosen by the locality label
        /// under the dropdown folder. Any exception gives null, which makes LoadDropdown return
        /// empty lists.
        /// </summary>
        private string? ResolveDropdownJsonPathSafe()
        {
            try
            {
                var resolvedPath = ProfileAwareDropdownResolver.ResolveDropdownProfileFile(Model);
                if (!string.IsNullOrWhiteSpace(resolvedPath))
                    return resolvedPath;

                var locality = Model?.GeologyAndContext?.Lithostratigraphy?.Locality?.Label;
                return GenericDropdownLoader.ResolveDropdownJsonPath(CollectionDataPathProvider.DropdownFolder, locality);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Label lookup order: a top-level Label, then Fields.Label, then every non-blank string in
        /// Fields joined with " | "; e.g. Fields {"Code":"A","Name":"Dry"} gives "A | Dry". A
        /// non-string field value throws, and the catch in LoadDropdown handles it.
        /// </summary>
        private string GetDropdownLabel(JsonElement itemElement)
        {
            if (itemElement.TryGetProperty(_runtimeSettings.DropdownLabelPropertyName, out var labelElement))
                return labelElement.GetString() ?? string.Empty;

            if (itemElement.TryGetProperty(_runtimeSettings.DropdownFieldsPropertyName, out var fieldsElement))
            {
                if (fieldsElement.TryGetProperty(_runtimeSettings.DropdownLabelPropertyName, out var fieldLabelElement))
                    return fieldLabelElement.GetString() ?? string.Empty;

                var parts = new List<string>();
                foreach (var prop in fieldsElement.EnumerateObject())
                {
                    var value = prop.Value.GetString();
                    if (!string.IsNullOrWhiteSpace(value))
                        parts.Add(value!);
                }

                if (parts.Count > 0)
                    return string.Join(" | ", parts);
            }

            return string.Empty;
        }

        /// <summary>
        /// Looks for a top-level Description first, then Fields.Description, and otherwise returns
        /// an empty string.
        /// </summary>
        private string GetDropdownDescription(JsonElement itemElement)
        {
            if (itemElement.TryGetProperty(_runtimeSettings.DropdownDescriptionPropertyName, out var descriptionElement))
                return descriptionElement.GetString() ?? string.Empty;

            if (itemElement.TryGetProperty(_runtimeSettings.DropdownFieldsPropertyName, out var fieldsElement) &&
                fieldsElement.TryGetProperty(_runtimeSettings.DropdownDescriptionPropertyName, out var fieldDescriptionElement))
            {
                return fieldDescriptionElement.GetString() ?? string.Empty;
            }

            return string.Empty;
        }

        #endregion
    }
}
