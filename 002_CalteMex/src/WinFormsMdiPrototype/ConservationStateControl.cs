/*
 * Edits the conservation-state part of a museum specimen record with five dropdowns and a
 * multiline note. Captions, sizes, dropdown keys and JSON property names come from a
 * "ConservationStateControlSettings" object in the shared settings file. These settings are read
 * before any control is built, and built-in defaults cover any gap or failure. Dropdown choices
 * come from a JSON file chosen by profile or locality. That file is read on the next refresh after
 * the control is created, after the resolved path changes, or after the record's dropdown source
 * changes. Refresh copies the model into the combos under a loading flag, and
 * SyncCustomUiStateToSection writes the combos and note back, creating the section objects when
 * they are missing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using CalteMex.Collections;
using CalteMex.Distribution;
using CalteMex.Entities;
using CalteMex.ProfileSupport;
using CalteMex.UI;

namespace WinFormsMdiPrototype
{
    public class ConservationStateControl :
        SectionEditorControlBase<MuseumSpecimenRecord, ConservationState>,
        ISaveRequestingEditor<MuseumSpecimenRecord>,
        IJsonSectionEditor<MuseumSpecimenRecord>
    {
        private IContainer components;
        private BindingSource museumSpecimenRecordBindingSource;
        private BindingSource museumSpecimenRecordBindingSource1;
        private Label SectionTitle;
        private ToolTip warningToolTip;

        /// <summary>
        /// Each dropdown field has three controls: a label, a DropDownList combo, and a warning
        /// icon that appears when the selected item is flagged as missing from the loaded list.
        /// </summary>
        private Label lbl_GeneralState;
        private ComboBox cbo_GeneralState;
        private PictureBox picWarn_GeneralState;

        private Label lbl_Integrity;
        private ComboBox cbo_Integrity;
        private PictureBox picWarn_Integrity;

        private Label lbl_Alterations;
        private ComboBox cbo_Alterations;
        private PictureBox picWarn_Alterations;

        private Label lbl_Stability;
        private ComboBox cbo_Stability;
        private PictureBox picWarn_Stability;

        private Label lbl_ScientificReadability;
        private ComboBox cbo_ScientificReadability;
        private PictureBox picWarn_ScientificReadability;

        private Label lbl_Note;
        private TextBox val_Note;

        public override bool IsEditorEnabled => base.IsEditorEnabled;
        protected override bool RefreshOnEnter => false;

        /// <summary>
        /// True while RefreshEditorUiFromModel sets combo selections, so the SelectedIndexChanged
        /// handlers return at once instead of redoing warnings and queuing an auto-save.
        /// </summary>
        private bool _loadingUi;
        /// <summary>
        /// Cleared whenever the dropdown source may have changed; EnsureDynamicSourcesLoaded
        /// rereads all five lists only while this is false.
        /// </summary>
        private bool _dynamicSourcesLoaded;
        /// <summary>
        /// Last path from GetResolvedDropdownJsonPath, compared case-insensitively in SetModel to
        /// detect a switch to another dropdown file. It starts as null, so the first resolved
        /// non-null path counts as a change.
        /// </summary>
        private string? _lastDropdownJsonPath;
        /// <summary>
        /// Holds defaults until LoadRuntimeSettings replaces it. It must be filled before
        /// InitializeComponent, which reads it for fonts, positions and warning icon sizes.
        /// </summary>
        private ControlSettings _runtimeSettings = ControlSettings.CreateDefault();

        public ConservationStateControl(MuseumSpecimenRecord specimenRecord)
        {
            // Settings load first because InitializeComponent and CreateWarningPictureBox read
            // _runtimeSettings. The model is set last, once every combo it fills exists. A null
            // record is swapped for an empty one.
            LoadRuntimeSettings();
            InitializeComponent();
            SetModel(specimenRecord ?? new MuseumSpecimenRecord());
        }

        /// <summary>
        /// The getter yields null when the record has no ConservationAndStorage yet. The setter
        /// creates that container before it assigns the section, so writing into an empty record
        /// cannot dereference null.
        /// </summary>
        protected override TextBoxBinder<MuseumSpecimenRecord, ConservationState> CreateBinder()
            => new TextBoxBinder<MuseumSpecimenRecord, ConservationState>(
                m => m.ConservationAndStorage?.ConservationState,
                (m, s) =>
                {
                    m.ConservationAndStorage ??= new ConservationAndStorage();
                    m.ConservationAndStorage.ConservationState = s;
                });

        /// <summary>
        /// Only the note text box goes through the binder. The five combos are moved by hand in
        /// RefreshEditorUiFromModel and SyncCustomUiStateToSection.
        /// </summary>
        protected override void ConfigureBindings(TextBoxBinder<MuseumSpecimenRecord, ConservationState> binder)
            => binder.Bind(val_Note, s => s.Note);

        public override void SetModel(MuseumSpecimenRecord model)
        {
            // The record's dropdown-source flag is read before base.SetModel runs. When it is set,
            // the lists are marked stale so the next refresh reloads them.
            var dropdownSourceChanged = CurrentRecordSourceChanges.DropdownSourceChanged;
            if (dropdownSourceChanged)
                _dynamicSourcesLoaded = false;

            base.SetModel(model);

            // The path is resolved after base.SetModel, because resolution depends on the new
            // Model's profile and locality.
            var resolvedPath = GetResolvedDropdownJsonPath();
            var sourceChanged = !string.Equals(_lastDropdownJsonPath, resolvedPath, StringComparison.OrdinalIgnoreCase);
            _lastDropdownJsonPath = resolvedPath;

            // A path change forces a reload and refresh here only when the source flag was not
            // already set. When the flag was set, the lists were marked stale before
            // base.SetModel.
            if (sourceChanged && !dropdownSourceChanged)
            {
                _dynamicSourcesLoaded = false;
                SafeRefreshFromModel();
            }
        }

        protected override void RefreshEditorUiFromModel()
        {
            // The designer never loads dropdown files or touches the model.
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
                return;

            EnsureDynamicSourcesLoaded();

            // Clearing the flag in finally keeps later user selections active even when a sync
            // throws.
            _loadingUi = true;
            try
            {
                // A missing section passes null for each value, which the helper gets to show as
                // no saved value.
                var section = GetSectionOrNull();
                SyncCombo(cbo_GeneralState, picWarn_GeneralState, section?.GeneralState);
                SyncCombo(cbo_Integrity, picWarn_Integrity, section?.Integrity);
                SyncCombo(cbo_Alterations, picWarn_Alterations, section?.Alterations);
                SyncCombo(cbo_Stability, picWarn_Stability, section?.Stability);
                SyncCombo(cbo_ScientificReadability, picWarn_ScientificReadability, section?.ScientificReadability);
            }
            finally
            {
                _loadingUi = false;
            }
        }

        protected override void SyncCustomUiStateToSection()
        {
            // Returns null only when Model is null. Otherwise the container and section are
            // created as needed, so every combo value and the note text land on the record.
            var section = GetOrCreateSection();
            if (section == null)
                return;

            section.GeneralState = DropdownUiHelper2.GetSelectedDropdownValue(cbo_GeneralState);
            section.Integrity = DropdownUiHelper2.GetSelectedDropdownValue(cbo_Integrity);
            section.Alterations = DropdownUiHelper2.GetSelectedDropdownValue(cbo_Alterations);
            section.Stability = DropdownUiHelper2.GetSelectedDropdownValue(cbo_Stability);
            section.ScientificReadability = DropdownUiHelper2.GetSelectedDropdownValue(cbo_ScientificReadability);
            section.Note = val_Note.Text;
        }

        protected override ConservationState? GetSectionOrNull()
            => Model?.ConservationAndStorage?.ConservationState;

        protected override ConservationState? GetOrCreateSection()
        {
            if (Model == null)
                return null;

            Model.ConservationAndStorage ??= new ConservationAndStorage();
            Model.ConservationAndStorage.ConservationState ??= new ConservationState();
            return Model.ConservationAndStorage.ConservationState;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                components?.Dispose();
            base.Dispose(disposing);
        }

        private void LoadRuntimeSettings()
        {
            _runtimeSettings = ControlSettings.CreateDefault();

            try
            {
                var settingsPath = CalteMexPaths.SettingsFilePath;
                if (!File.Exists(settingsPath))
                    return;

                // Any failure here, such as a missing file, bad JSON or a type mismatch, leaves
                // the defaults in place. Properties left out of the JSON keep their initializer
                // values. System.Text.Json matches property names case-sensitively by default.
                using var document = JsonDocument.Parse(File.ReadAllText(settingsPath));
                if (!document.RootElement.TryGetProperty("ConservationStateControlSettings", out var controlElement))
                    return;

                var settings = JsonSerializer.Deserialize<ControlSettings>(controlElement.GetRawText());
                if (settings == null)
                    return;

                // JSON can set strings to null or numbers to zero or below; ApplyDefaults repairs
                // both before the settings are used.
                settings.ApplyDefaults();
                _runtimeSettings = settings;
            }
            catch
            {
                _runtimeSettings = ControlSettings.CreateDefault();
            }
        }

        /// <summary>
        /// Builds the control top to bottom with a running y that the local row functions advance.
        /// The warning tooltip is created before the first CreateWarningPictureBox call, which
        /// needs it. With defaults, y starts at 50, and the five combo rows of 32 bring it to 210.
        /// The note box then sits at 208 because of ValueTopOffset 2, and y ends at 210 + 100 + 8 =
        /// 318. The height is 318 + 1 = 319 unless _fix_Height applies. Values start 110 pixels
        /// right of x_Label_Position. Each combo handler shows the warning icon and its text for a
        /// missing item, lays out the combo and icon again, and queues an auto-save.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            museumSpecimenRecordBindingSource = new BindingSource(components);
            museumSpecimenRecordBindingSource1 = new BindingSource(components);
            warningToolTip = new ToolTip(components);

            SectionTitle = new Label();
            lbl_GeneralState = new Label();
            cbo_GeneralState = new ComboBox();
            picWarn_GeneralState = CreateWarningPictureBox();

            lbl_Integrity = new Label();
            cbo_Integrity = new ComboBox();
            picWarn_Integrity = CreateWarningPictureBox();

            lbl_Alterations = new Label();
            cbo_Alterations = new ComboBox();
            picWarn_Alterations = CreateWarningPictureBox();

            lbl_Stability = new Label();
            cbo_Stability = new ComboBox();
            picWarn_Stability = CreateWarningPictureBox();

            lbl_ScientificReadability = new Label();
            cbo_ScientificReadability = new ComboBox();
            picWarn_ScientificReadability = CreateWarningPictureBox();

            lbl_Note = new Label();
            val_Note = new TextBox();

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

            int xLabel = x_Label_Position;
            int xValue = _runtimeSettings.ValueXOffset + x_Label_Position;
            int y = _runtimeSettings.StartY;
            int row = _runtimeSettings.RowHeight;
            var valueSize = new Size(_runtimeSettings.ValueWidth, _runtimeSettings.ValueHeight);

            AddComboRow(lbl_GeneralState, cbo_GeneralState, picWarn_GeneralState, _runtimeSettings.LabelGeneralState, 1, _runtimeSettings.ValueWidth);
            AddComboRow(lbl_Integrity, cbo_Integrity, picWarn_Integrity, _runtimeSettings.LabelIntegrity, 2, _runtimeSettings.ValueWidth);
            AddComboRow(lbl_Alterations, cbo_Alterations, picWarn_Alterations, _runtimeSettings.LabelAlterations, 3, _runtimeSettings.ValueWidth);
            AddComboRow(lbl_Stability, cbo_Stability, picWarn_Stability, _runtimeSettings.LabelStability, 4, _runtimeSettings.ValueWidth);
            AddComboRow(lbl_ScientificReadability, cbo_ScientificReadability, picWarn_ScientificReadability, _runtimeSettings.LabelScientificReadability, 5, _runtimeSettings.ValueWidth);
            AddTextRow(lbl_Note, val_Note, _runtimeSettings.LabelNote, 6, multiline: true, multilineHeight: _runtimeSettings.NoteHeight);

            Controls.Add(SectionTitle);

            Name = _runtimeSettings.ControlName;
            Size = new Size(_runtimeSettings.ControlWidth, _fix_Height ? _Height : (y + _runtimeSettings.FinalHeightPadding));

            void AddTextRow(Label label, TextBox textBox, string text, int tabIndex, bool multiline = false, int multilineHeight = 27)
            {
                label.AutoSize = true;
                label.Location = new Point(xLabel, y);
                label.Text = text;

                textBox.Location = new Point(xValue, y - _runtimeSettings.ValueTopOffset);
                textBox.Size = multiline
                    ? new Size(valueSize.Width, multilineHeight)
                    : valueSize;

                textBox.TabIndex = tabIndex;
                textBox.Multiline = multiline;
                textBox.TextChanged += Generic_TextBox_TextChanged;

                Controls.Add(label);
                Controls.Add(textBox);
                y += multiline ? (multilineHeight + _runtimeSettings.MultilineBottomGap) : row;
            }

            void AddComboRow(Label label, ComboBox comboBox, PictureBox warningPictureBox, string text, int tabIndex, int originalWidth)
            {
                label.AutoSize = true;
                label.Location = new Point(xLabel, y + _runtimeSettings.ComboLabelYOffset);
                label.Text = text;

                comboBox.Location = new Point(xValue, y);
                comboBox.Size = valueSize;
                comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
                comboBox.TabIndex = tabIndex;
                comboBox.DisplayMember = "Label";
                comboBox.ValueMember = "Id";
                comboBox.SelectedIndexChanged += (_, _) =>
                {
                    if (_loadingUi) return;
                    warningPictureBox.Visible = comboBox.SelectedItem is DropdownItem2 { IsMissing: true };
                    if (warningPictureBox.Visible && comboBox.SelectedItem is DropdownItem2 missingItem)
                    {
                        warningToolTip.SetToolTip(
                            warningPictureBox,
                            CalteMex.UI.ToolTipTextFormatter.Wrap($"{_runtimeSettings.WarningToolTipText}{Environment.NewLine}{_runtimeSettings.MissingValuePrefix} {missingItem.Label}", 72));
                    }
                    UpdateComboWarningLayout(comboBox, warningPictureBox, originalWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);
                    QueueAutoSave(true);
                };

                warningPictureBox.Visible = false;
                UpdateComboWarningLayout(comboBox, warningPictureBox, originalWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);

                Controls.Add(label);
                Controls.Add(comboBox);
                Controls.Add(warningPictureBox);
                y += row;
            }

            ((ISupportInitialize)museumSpecimenRecordBindingSource).EndInit();
            ((ISupportInitialize)museumSpecimenRecordBindingSource1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Each list is read with its own call, so the JSON file is parsed five times. A key that
        /// is absent gives an empty combo instead of an error. The flag is set only after all five
        /// calls finish.
        /// </summary>
        private void EnsureDynamicSourcesLoaded()
        {
            if (_dynamicSourcesLoaded)
                return;

            DropdownUiHelper2.ReloadComboItems(
                cbo_GeneralState,
                LoadDropdownItemsFromJson(_runtimeSettings.GeneralStateDropdownKey));

            DropdownUiHelper2.ReloadComboItems(
                cbo_Integrity,
                LoadDropdownItemsFromJson(_runtimeSettings.IntegrityDropdownKey));

            DropdownUiHelper2.ReloadComboItems(
                cbo_Alterations,
                LoadDropdownItemsFromJson(_runtimeSettings.AlterationsDropdownKey));

            DropdownUiHelper2.ReloadComboItems(
                cbo_Stability,
                LoadDropdownItemsFromJson(_runtimeSettings.StabilityDropdownKey));

            DropdownUiHelper2.ReloadComboItems(
                cbo_ScientificReadability,
                LoadDropdownItemsFromJson(_runtimeSettings.ScientificReadabilityDropdownKey));

            _dynamicSourcesLoaded = true;
        }

        /// <summary>
        /// Starts hidden and out of the tab order. Its tooltip holds only the general warning text,
        /// wrapped at 72 characters, until a missing value adds its displayed text.
        /// </summary>
        private PictureBox CreateWarningPictureBox()
        {
            var pb = new PictureBox
            {
                Size = new Size(_runtimeSettings.WarningIconWidth, _runtimeSettings.WarningIconHeight),
                SizeMode = PictureBoxSizeMode.StretchImage,
                Image = System.Drawing.SystemIcons.Warning.ToBitmap(),
                Visible = false,
                TabStop = false
            };

            warningToolTip.SetToolTip(
                pb,
                CalteMex.UI.ToolTipTextFormatter.Wrap(_runtimeSettings.WarningToolTipText, 72));
            return pb;
        }

        /// <summary>
        /// ValueWidth is passed as the original combo width, the same value AddComboRow uses, so
        /// both paths compute the same combo and icon layout.
        /// </summary>
        private void SyncCombo(ComboBox comboBox, PictureBox warningPictureBox, DropdownValue2? value)
        {
            DropdownUiHelper2.SyncComboFromDropdownValue(
                comboBox,
                warningPictureBox,
                value,
                _runtimeSettings.ValueWidth,
                _runtimeSettings.WarningIconSpacing,
                _runtimeSettings.WarningIconWidth);

            // The generic tooltip is replaced with one that also names the displayed text of the
            // missing value. A hidden icon keeps whatever tooltip it had before.
            if (warningPictureBox.Visible && comboBox.SelectedItem is DropdownItem2 selected)
            {
                warningToolTip.SetToolTip(
                    warningPictureBox,
                    CalteMex.UI.ToolTipTextFormatter.Wrap($"{_runtimeSettings.WarningToolTipText}{Environment.NewLine}{_runtimeSettings.MissingValuePrefix} {selected.Label}", 72));
            }
        }

        /// <summary>
        /// Walks Dropdowns → sectionKey → Items in the resolved file; JSON comments and trailing
        /// commas are accepted. For
        /// {"Dropdowns":{"ConservationStability":{"Items":[{"Id":"s1","Label":"Stable"}]}}} and the
        /// stability key, the result is one item with Id "s1" and label "Stable". Any missing level
        /// returns an empty list. An exception, such as GetString on a numeric Id, empties the
        /// whole list rather than skipping one item.
        /// </summary>
        private List<DropdownItem2> LoadDropdownItemsFromJson(string sectionKey)
        {
            try
            {
                var path = GetResolvedDropdownJsonPath();
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    return new List<DropdownItem2>();

                using var doc = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                if (!doc.RootElement.TryGetProperty(_runtimeSettings.DropdownsRootPropertyName, out var dropdowns))
                    return new List<DropdownItem2>();

                if (!dropdowns.TryGetProperty(sectionKey, out var section))
                    return new List<DropdownItem2>();

                if (!section.TryGetProperty(_runtimeSettings.DropdownItemsPropertyName, out var itemsElement) || itemsElement.ValueKind != JsonValueKind.Array)
                    return new List<DropdownItem2>();

                var items = new List<DropdownItem2>();
                foreach (var item in itemsElement.EnumerateArray())
                {
                    // A missing or null Id becomes an empty string. Id and OriginalId start equal
                    // for every loaded item.
                    var id = item.TryGetProperty(_runtimeSettings.DropdownIdPropertyName, out var idEl) ? idEl.GetString() ?? string.Empty : string.Empty;
                    var label = GetJsonItemLabel(item);
                    var description = GetJsonItemDescription(item);

                    // Items whose label resolves blank are dropped, so a list can be shorter than
                    // its JSON array.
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
        /// A profile-specific file wins. Otherwise the file is chosen from the dropdown folder and
        /// the record's locality label, which may be null. Any exception yields null, which
        /// LoadDropdownItemsFromJson treats as no file.
        /// </summary>
        private string GetResolvedDropdownJsonPath()
        {
            try
            {
                var preferred = ProfileAwareDropdownResolver.ResolveDropdownProfileFile(Model);
                if (!string.IsNullOrWhiteSpace(preferred))
                    return preferred;

                var locality = Model?.GeologyAndContext?.Lithostratigraphy?.Locality?.Label;
                var dir = CollectionDataPathProvider.DropdownFolder;
                return GenericDropdownLoader.ResolveDropdownJsonPath(dir, locality);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tries four label sources in order: a top-level Label, Fields.Label, a label built from
        /// the alteration fields, and finally every non-blank Fields string joined with " | ". An
        /// item matching none of them gets an empty label and is skipped by the caller.
        /// </summary>
        private string GetJsonItemLabel(JsonElement item)
        {
            if (item.TryGetProperty(_runtimeSettings.DropdownLabelPropertyName, out var labelElement))
                return labelElement.GetString() ?? string.Empty;

            if (item.TryGetProperty(_runtimeSettings.DropdownFieldsPropertyName, out var fields))
            {
                if (fields.TryGetProperty(_runtimeSettings.DropdownLabelPropertyName, out var labelEl))
                    return labelEl.GetString() ?? string.Empty;

                // With defaults, primary "Cracking", secondary "Flaking" and severity "High" give
                // "Cracking / Flaking (High)". A blank secondary or severity part is left out. A
                // blank primary with a secondary still gives " / Flaking".
                if (fields.TryGetProperty(_runtimeSettings.PrimaryAlterationPropertyName, out var pa))
                {
                    var primary = pa.GetString() ?? string.Empty;
                    var secondary = fields.TryGetProperty(_runtimeSettings.SecondaryAlterationPropertyName, out var sa) ? (sa.GetString() ?? string.Empty) : string.Empty;
                    var severity = fields.TryGetProperty(_runtimeSettings.SeverityPropertyName, out var sev) ? (sev.GetString() ?? string.Empty) : string.Empty;

                    var label = primary;
                    if (!string.IsNullOrWhiteSpace(secondary))
                        label += _runtimeSettings.AlterationSeparator + secondary;
                    if (!string.IsNullOrWhiteSpace(severity))
                        label += _runtimeSettings.SeverityPrefix + severity + _runtimeSettings.SeveritySuffix;

                    return label;
                }

                // Takes fields in document order. A number or object value makes GetString throw,
                // and the caller's catch then drops the entire list.
                var parts = new List<string>();
                foreach (var field in fields.EnumerateObject())
                {
                    var txt = field.Value.GetString();
                    if (!string.IsNullOrWhiteSpace(txt))
                        parts.Add(txt);
                }

                if (parts.Count > 0)
                    return string.Join(" | ", parts);
            }

            return string.Empty;
        }

        /// <summary>
        /// Follows the same top-level, then Fields order as the label. When Fields has no
        /// Description, a five-line block is always returned, joined with CRLF, with empty values
        /// after any missing labels, e.g. "Primary: Cracking\r\nSecondary: \r\n...".
        /// </summary>
        private string GetJsonItemDescription(JsonElement item)
        {
            if (item.TryGetProperty(_runtimeSettings.DropdownDescriptionPropertyName, out var descriptionElement))
                return descriptionElement.GetString() ?? string.Empty;

            if (item.TryGetProperty(_runtimeSettings.DropdownFieldsPropertyName, out var fields))
            {
                if (fields.TryGetProperty(_runtimeSettings.DropdownDescriptionPropertyName, out var descEl))
                    return descEl.GetString() ?? string.Empty;

                var primary = fields.TryGetProperty(_runtimeSettings.PrimaryAlterationPropertyName, out var pa) ? (pa.GetString() ?? string.Empty) : string.Empty;
                var secondary = fields.TryGetProperty(_runtimeSettings.SecondaryAlterationPropertyName, out var sa) ? (sa.GetString() ?? string.Empty) : string.Empty;
                var severity = fields.TryGetProperty(_runtimeSettings.SeverityPropertyName, out var sev) ? (sev.GetString() ?? string.Empty) : string.Empty;
                var activity = fields.TryGetProperty(_runtimeSettings.ActivityPropertyName, out var act) ? (act.GetString() ?? string.Empty) : string.Empty;
                var comment = fields.TryGetProperty(_runtimeSettings.CommentPropertyName, out var com) ? (com.GetString() ?? string.Empty) : string.Empty;

                return $"{_runtimeSettings.PrimaryLineLabel}{primary}\r\n{_runtimeSettings.SecondaryLineLabel}{secondary}\r\n{_runtimeSettings.SeverityLineLabel}{severity}\r\n{_runtimeSettings.ActivityLineLabel}{activity}\r\n{_runtimeSettings.CommentLineLabel}{comment}";
            }

            return string.Empty;
        }

        /// <summary>
        /// Deserialized from the settings file section; names must match the JSON property names.
        /// Defaults here are the values used when a property is absent from the JSON.
        /// </summary>
        private sealed class ControlSettings
        {
            public string DropdownJsonPath { get; set; } = CollectionDataPathProvider.DropdownFolder ?? string.Empty;
            public string ControlName { get; set; } = "ConservationStateControl";
            public int ControlWidth { get; set; } = 520;
            public int FinalHeightPadding { get; set; } = 1;
            public string SectionName { get; set; } = "ConservationState";
            public string SectionTitleText { get; set; } = "Conservation State";
            public string SectionTitleFontFamily { get; set; } = "Segoe UI";
            public float SectionTitleFontSize { get; set; } = 20f;
            public int SectionTitleXOffset { get; set; } = -10;
            public int SectionTitleY { get; set; }
            public int ValueXOffset { get; set; } = 110;
            public int StartY { get; set; } = 50;
            public int RowHeight { get; set; } = 32;
            public int ValueWidth { get; set; } = 370;
            public int ValueHeight { get; set; } = 27;
            public int ValueTopOffset { get; set; } = 2;
            public int MultilineBottomGap { get; set; } = 8;
            public int ComboLabelYOffset { get; set; } = 3;

            public string LabelGeneralState { get; set; } = "General State";
            public string LabelIntegrity { get; set; } = "Integrity";
            public string LabelAlterations { get; set; } = "Alterations";
            public string LabelStability { get; set; } = "Stability";
            /// <summary>
            /// The initializer gives "Sci. Readability" when the property is absent, while
            /// ApplyDefaults gives "Scientific Readability" only when the JSON sets it to null.
            /// </summary>
            public string LabelScientificReadability { get; set; } = "Sci. Readability";
            public string LabelNote { get; set; } = "Note";

            public string GeneralStateDropdownKey { get; set; } = "ConservationGeneralState";
            public string IntegrityDropdownKey { get; set; } = "ConservationIntegrity";
            public string AlterationsDropdownKey { get; set; } = "ConservationAlterations";
            public string StabilityDropdownKey { get; set; } = "ConservationStability";
            public string ScientificReadabilityDropdownKey { get; set; } = "ScientificReadability";
            public int NoteHeight { get; set; } = 100;

            public string DropdownsRootPropertyName { get; set; } = "Dropdowns";
            public string DropdownItemsPropertyName { get; set; } = "Items";
            public string DropdownIdPropertyName { get; set; } = "Id";
            public string DropdownLabelPropertyName { get; set; } = "Label";
            public string DropdownDescriptionPropertyName { get; set; } = "Description";
            public string DropdownFieldsPropertyName { get; set; } = "Fields";
            public string PrimaryAlterationPropertyName { get; set; } = "PrimaryAlteration";
            public string SecondaryAlterationPropertyName { get; set; } = "SecondaryAlteration";
            public string SeverityPropertyName { get; set; } = "Severity";
            public string ActivityPropertyName { get; set; } = "Activity";
            public string CommentPropertyName { get; set; } = "Comment";
            public string AlterationSeparator { get; set; } = " / ";
            public string SeverityPrefix { get; set; } = " (";
            public string SeveritySuffix { get; set; } = ")";
            public string PrimaryLineLabel { get; set; } = "Primary: ";
            public string SecondaryLineLabel { get; set; } = "Secondary: ";
            public string SeverityLineLabel { get; set; } = "Severity: ";
            public string ActivityLineLabel { get; set; } = "Activity: ";
            public string CommentLineLabel { get; set; } = "Comment: ";

            public int WarningIconWidth { get; set; } = 18;
            public int WarningIconHeight { get; set; } = 18;
            public int WarningIconSpacing { get; set; } = 6;
            public int WarningIconYOffset { get; set; } = 4;
            public string WarningToolTipText { get; set; } = "Saved value not found in current dropdown list.";
            public string MissingValuePrefix { get; set; } = "Displayed text:";
            public string MissingDropdownItemDescription { get; set; } = "Missing dropdown item";

            /// <summary>
            /// CreateDefault runs ApplyDefaults too, so defaults and loaded settings pass the same
            /// checks.
            /// </summary>
            public static ControlSettings CreateDefault()
            {
                var settings = new ControlSettings();
                settings.ApplyDefaults();
                return settings;
            }

            /// <summary>
            /// The null checks restore strings that the JSON set to null. Sizes must be positive,
            /// and gaps and offsets must not be negative. For example, RowHeight 0 becomes 32,
            /// while ValueTopOffset 0 is kept. SectionTitleXOffset and SectionTitleY are not
            /// checked, so any value from the file is used, negative ones included.
            /// </summary>
            public void ApplyDefaults()
            {
                DropdownJsonPath ??= string.Empty;
                ControlName ??= "ConservationStateControl";
                SectionName ??= "ConservationState";
                SectionTitleText ??= "Conservation State";
                SectionTitleFontFamily ??= "Segoe UI";
                LabelGeneralState ??= "General State";
                LabelIntegrity ??= "Integrity";
                LabelAlterations ??= "Alterations";
                LabelStability ??= "Stability";
                LabelScientificReadability ??= "Scientific Readability";
                LabelNote ??= "Note";
                GeneralStateDropdownKey ??= "ConservationGeneralState";
                IntegrityDropdownKey ??= "ConservationIntegrity";
                AlterationsDropdownKey ??= "ConservationAlterations";
                StabilityDropdownKey ??= "ConservationStability";
                ScientificReadabilityDropdownKey ??= "ScientificReadability";
                DropdownsRootPropertyName ??= "Dropdowns";
                DropdownItemsPropertyName ??= "Items";
                DropdownIdPropertyName ??= "Id";
                DropdownLabelPropertyName ??= "Label";
                DropdownDescriptionPropertyName ??= "Description";
                DropdownFieldsPropertyName ??= "Fields";
                PrimaryAlterationPropertyName ??= "PrimaryAlteration";
                SecondaryAlterationPropertyName ??= "SecondaryAlteration";
                SeverityPropertyName ??= "Severity";
                ActivityPropertyName ??= "Activity";
                CommentPropertyName ??= "Comment";
                AlterationSeparator ??= " / ";
                SeverityPrefix ??= " (";
                SeveritySuffix ??= ")";
                PrimaryLineLabel ??= "Primary: ";
                SecondaryLineLabel ??= "Secondary: ";
                SeverityLineLabel ??= "Severity: ";
                ActivityLineLabel ??= "Activity: ";
                CommentLineLabel ??= "Comment: ";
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
    }
}
