/*
 * Edits the handling and transport section of a museum specimen record: weight, weight unit,
 * fragility level, handling instructions and a note. The constructor loads settings from the
 * shared settings file, builds the layout from those values, then binds the record. Later calls to
 * SetModel do the same binding. RefreshEditorUiFromModel copies the section into the controls
 * while _loadingUi is set, so change handlers do not queue an autosave. SyncCustomUiStateToSection
 * writes the controls back into the section and creates the section if needed. Two of the combos
 * are filled from a dropdown JSON file chosen per record and reloaded only when that file or the
 * record's source changes.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;
using CalteMex;
using CalteMex.Entities;
using CalteMex.UI;

namespace WinFormsMdiPrototype
{
    /// <summary>
    /// Only the note is bound through the binder; the weight, unit and both dynamic combos are
    /// copied by hand in RefreshEditorUiFromModel and SyncCustomUiStateToSection.
    /// </summary>
    public class HandlingAndTransportControl : SectionEditorControlBase<MuseumSpecimenRecord, HandlingAndTransport>, ISaveRequestingEditor<MuseumSpecimenRecord>, IJsonSectionEditor<MuseumSpecimenRecord>
    {
        /// <summary>
        /// Holds layout, label and JSON-key values that can be overridden from the settings file,
        /// with built-in values used when they are absent.
        /// </summary>
        private sealed class HandlingAndTransportSettings
        {
            public string DropdownJsonPath { get; set; } = CalteMex.Collections.CollectionDataPathProvider.DropdownFolder ?? string.Empty;

            public string ControlName { get; set; } = "HandlingAndTransportControl";
            public int ControlWidth { get; set; } = 520;
            public int FinalHeightPadding { get; set; } = 1;

            public string SectionName { get; set; } = "HandlingAndTransport";
            public string SectionTitleText { get; set; } = "Handling and Transport";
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

            public string LabelWeight { get; set; } = "Weight";
            public string LabelUnit { get; set; } = "Unit";
            public string LabelFragilityLevel { get; set; } = "Fragility Level";
            public string LabelHandlingInstruction { get; set; } = "Handling Instructio.";
            public string LabelNote { get; set; } = "Note";

            public int WeightTextBoxWidth { get; set; } = 120;
            public int UnitLabelXOffset { get; set; } = 126;
            public int UnitComboXOffset { get; set; } = 130;
            public int UnitComboWidth { get; set; } = 110;
            public int NoteHeight { get; set; } = 100;

            /// <summary>
            /// A stored weight equal to this value is shown as an empty box, and an empty box is
            /// saved as this value, so 0 and "no weight" look the same.
            /// </summary>
            public int EmptyWeightValue { get; set; } = 0;

            public string DefaultWeightUnitId { get; set; } = "kg";
            public string DefaultWeightUnitLabel { get; set; } = "Kilogram";

            public string WeightUnit1Id { get; set; } = "kg";
            public string WeightUnit1Label { get; set; } = "Kilogram";
            public string WeightUnit2Id { get; set; } = "g";
            public string WeightUnit2Label { get; set; } = "Gram";

            public string FragilityLevelDropdownKey { get; set; } = "FragilityLevel";
            public string HandlingInstructionsDropdownKey { get; set; } = "HandlingInstructionsForTransport";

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

            public static HandlingAndTransportSettings CreateDefault()
            {
                var settings = new HandlingAndTransportSettings();
                settings.ApplyDefaults();
                return settings;
            }

            /// <summary>
            /// Repairs a deserialized instance: null strings fall back to their built-ins. Sizes
            /// that must be positive reset when &lt;= 0, while offsets, gaps and padding reset only
            /// when &lt; 0, so 0 stays valid for them. For example, RowHeight 0 becomes 32, but
            /// ValueTopOffset 0 is kept. SectionTitleXOffset, SectionTitleY and EmptyWeightValue
            /// are not checked.
            /// </summary>
            public void ApplyDefaults()
            {
                DropdownJsonPath ??= string.Empty;

                ControlName ??= nameof(HandlingAndTransportControl);
                if (ControlWidth <= 0) ControlWidth = 520;
                if (FinalHeightPadding < 0) FinalHeightPadding = 1;

                SectionName ??= "HandlingAndTransport";
                SectionTitleText ??= "Handling and Transport";
                SectionTitleFontFamily ??= "Segoe UI";
                if (SectionTitleFontSize <= 0f) SectionTitleFontSize = 20f;

                if (ValueXOffset <= 0) ValueXOffset = 110;
                if (StartY <= 0) StartY = 50;
                if (RowHeight <= 0) RowHeight = 32;
                if (ValueWidth <= 0) ValueWidth = 370;
                if (ValueHeight <= 0) ValueHeight = 27;
                if (ValueTopOffset < 0) ValueTopOffset = 2;
                if (MultilineBottomGap < 0) MultilineBottomGap = 8;
                if (ComboLabelYOffset < 0) ComboLabelYOffset = 3;

                LabelWeight ??= "Weight";
                LabelUnit ??= "Unit";
                LabelFragilityLevel ??= "Fragility Level";
                LabelHandlingInstruction ??= "Handling Instruction";
                LabelNote ??= "Note";

                if (WeightTextBoxWidth <= 0) WeightTextBoxWidth = 120;
                if (UnitLabelXOffset < 0) UnitLabelXOffset = 126;
                if (UnitComboXOffset <= 0) UnitComboXOffset = 130;
                if (UnitComboWidth <= 0) UnitComboWidth = 110;
                if (NoteHeight <= 0) NoteHeight = 100;

                DefaultWeightUnitId ??= "kg";
                DefaultWeightUnitLabel ??= "Kilogram";

                WeightUnit1Id ??= "kg";
                WeightUnit1Label ??= "Kilogram";
                WeightUnit2Id ??= "g";
                WeightUnit2Label ??= "Gram";

                FragilityLevelDropdownKey ??= "FragilityLevel";
                HandlingInstructionsDropdownKey ??= "HandlingInstructionsForTransport";

                DropdownsRootPropertyName ??= "Dropdowns";
                DropdownItemsPropertyName ??= "Items";
                DropdownIdPropertyName ??= "Id";
                DropdownLabelPropertyName ??= "Label";
                DropdownDescriptionPropertyName ??= "Description";
                DropdownFieldsPropertyName ??= "Fields";

                if (WarningIconWidth <= 0) WarningIconWidth = 18;
                if (WarningIconHeight <= 0) WarningIconHeight = 18;
                if (WarningIconSpacing < 0) WarningIconSpacing = 6;
                if (WarningIconYOffset < 0) WarningIconYOffset = 4;
                WarningToolTipText ??= "Saved value not found in current dropdown list.";
                MissingValuePrefix ??= "Displayed text:";
                MissingDropdownItemDescription ??= "Missing dropdown item";
            }
        }

        private HandlingAndTransportSettings _runtimeSettings = HandlingAndTransportSettings.CreateDefault();
        /// <summary>
        /// Reads the "HandlingAndTransportControlSettings" object from the settings file. A missing
        /// file, missing key, null result or any parse or type error leaves the defaults in place.
        /// </summary>
        private void LoadSettings()
        {
            _runtimeSettings = HandlingAndTransportSettings.CreateDefault();

            try
            {
                string settingsPath = CalteMex.Distribution.CalteMexPaths.SettingsFilePath;
                if (!File.Exists(settingsPath)) return;

                using var document = JsonDocument.Parse(File.ReadAllText(settingsPath));
                // Only this named sub-object is deserialized, so other controls' settings in the
                // same file are ignored here.
                if (!document.RootElement.TryGetProperty(nameof(HandlingAndTransportControl) + "Settings", out var settingsElement))
                    return;

                var loaded = JsonSerializer.Deserialize<HandlingAndTransportSettings>(settingsElement.GetRawText());
                if (loaded == null) return;

                // Properties absent from the JSON keep their initializer values, but explicit
                // nulls or out-of-range numbers in the file are corrected here.
                loaded.ApplyDefaults();
                _runtimeSettings = loaded;
            }
            catch
            {
                _runtimeSettings = HandlingAndTransportSettings.CreateDefault();
            }
        }
        private IContainer components;
        private BindingSource museumSpecimenRecordBindingSource;
        private BindingSource museumSpecimenRecordBindingSource1;
        private Label SectionTitle;
        private ToolTip warningToolTip; 
        private Label lbl_Weight;
        private TextBox val_Weight;
        private Label lbl_Unit;
        private ComboBox cbo_Unit;
        private PictureBox picWarn_Unit;
        private Label lbl_FragilityLevel;
        private ComboBox cbo_FragilityLevel;
        private PictureBox picWarn_FragilityLevel;
        private Label lbl_HandlingInstructionsForTransport;
        private ComboBox cbo_HandlingInstructionsForTransport;
        private PictureBox picWarn_HandlingInstructionsForTransport;
        private Label lbl_Note;
        private TextBox val_Note;
        /// <summary>
        /// Set while model values are pushed into the controls, so TextChanged and
        /// SelectedIndexChanged handlers neither show warnings nor queue autosaves for programmatic
        /// changes.
        /// </summary>
        private bool _loadingUi;
        /// <summary>
        /// When true, EnsureDynamicDropdownSources skips rereading the dropdown file; SetModel
        /// clears it when the source or resolved path changes.
        /// </summary>
        private bool _dynamicSourcesLoaded = false;
        /// <summary>
        /// Last resolved dropdown file path, compared case-insensitively in SetModel to detect that
        /// a new record uses a different dropdown file.
        /// </summary>
        private string _lastDropdownJsonPath;

        public override bool IsEditorEnabled => base.IsEditorEnabled;
        protected override bool RefreshOnEnter => false;

        /// <summary>
        /// LoadSettings must run before InitializeComponent, because the layout, labels, tooltip
        /// texts and the static unit list all read _runtimeSettings. A null record is replaced by
        /// an empty one.
        /// </summary>
        public HandlingAndTransportControl(MuseumSpecimenRecord specimenRecord)
        {
            LoadSettings();
            InitializeComponent();
            SetModel(specimenRecord ?? new MuseumSpecimenRecord());
        }

        /// <summary>
        /// The getter yields null when ConservationAndStorage is missing; the setter creates that
        /// parent first so assigning a section never fails on a fresh record.
        /// </summary>
        protected override TextBoxBinder<MuseumSpecimenRecord, HandlingAndTransport> CreateBinder()
        {
            return new TextBoxBinder<MuseumSpecimenRecord, HandlingAndTransport>(
                model => model.ConservationAndStorage?.HandlingAndTransport,
                (model, section) =>
                {
                    if (model.ConservationAndStorage == null)
                        model.ConservationAndStorage = new ConservationAndStorage();
                    model.ConservationAndStorage.HandlingAndTransport = section;
                });
        }

        protected override void ConfigureBindings(TextBoxBinder<MuseumSpecimenRecord, HandlingAndTransport> binder)
        {
            binder.Bind(val_Note, s => s.Note);
        }

        /// <summary>
        /// Two triggers reload the dynamic combos. If the record's dropdown source is flagged as
        /// changed, the cache flag is cleared before base.SetModel so its refresh path reloads.
        /// Otherwise a change in the resolved file path clears the flag and forces a refresh here.
        /// On the first call _lastDropdownJsonPath is null, so any non-null path counts as changed.
        /// </summary>
        public override void SetModel(MuseumSpecimenRecord model)
        {
            bool dropdownSourceChanged = CurrentRecordSourceChanges.DropdownSourceChanged;

            if (dropdownSourceChanged)
            {
                _dynamicSourcesLoaded = false;
            }

            base.SetModel(model);

            var currentDropdownJsonPath = ResolveDropdownJsonPath();
            bool dropdownPathChanged = !string.Equals(
                _lastDropdownJsonPath,
                currentDropdownJsonPath,
                StringComparison.OrdinalIgnoreCase);

            _lastDropdownJsonPath = currentDropdownJsonPath;

            // The !dropdownSourceChanged test avoids a second refresh when the flag was already
            // cleared before base.SetModel.
            if (dropdownPathChanged && !dropdownSourceChanged)
            {
                _dynamicSourcesLoaded = false;
                SafeRefreshFromModel();               
            }
        }
        /// <summary>
        /// The design-time check returns early because the designer has no record or dropdown files
        /// to load.
        /// </summary>
        protected override void RefreshEditorUiFromModel()
        {
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
                return;

            EnsureDynamicDropdownSources();

            _loadingUi = true;
            try
            {
                var section = GetSectionOrNull();

                // Example: Weight null or 0 shows "", Weight 12 shows "12".
                val_Weight.Text = (section?.Weight == null || section.Weight == _runtimeSettings.EmptyWeightValue)
                    ? string.Empty
                    : section.Weight.ToString();
                SyncComboWithWarning(cbo_Unit, picWarn_Unit, section?.Unit, _runtimeSettings.UnitComboWidth);
                SyncComboWithWarning(cbo_FragilityLevel, picWarn_FragilityLevel, section?.FragilityLevel, _runtimeSettings.ValueWidth);
                SyncComboWithWarning(cbo_HandlingInstructionsForTransport, picWarn_HandlingInstructionsForTransport, section?.HandlingInstructionsForTransport, _runtimeSettings.ValueWidth);
            }
            finally
            {
                _loadingUi = false;
            }
        }

        /// <summary>
        /// Weight parsing: "12" stores 12; empty or whitespace stores EmptyWeightValue (0); text
        /// that is not an integer, such as "12.5" or "abc", leaves the stored weight unchanged.
        /// </summary>
        protected override void SyncCustomUiStateToSection()
        {
            var section = GetOrCreateSection();
            if (section == null) return;

            if (int.TryParse(val_Weight.Text.Trim(), out int parsedWeight))
                section.Weight = parsedWeight;
            else if (string.IsNullOrWhiteSpace(val_Weight.Text))
                section.Weight = _runtimeSettings.EmptyWeightValue;

            // The three dropdowns are written from whatever the combos currently select, including
            // an item shown as missing.
            section.Unit = DropdownUiHelper2.GetSelectedDropdownValue(cbo_Unit);
            section.FragilityLevel = DropdownUiHelper2.GetSelectedDropdownValue(cbo_FragilityLevel);
            section.HandlingInstructionsForTransport = DropdownUiHelper2.GetSelectedDropdownValue(cbo_HandlingInstructionsForTransport);
            section.Note = val_Note.Text;
        }

        protected override HandlingAndTransport GetSectionOrNull()
        {
            return Model?.ConservationAndStorage?.HandlingAndTransport;
        }

        /// <summary>
        /// Returns null when no record is set. A newly created section starts with the default unit
        /// (kg / Kilogram), so a first save never leaves the unit empty.
        /// </summary>
        protected override HandlingAndTransport GetOrCreateSection()
        {
            if (Model == null) return null;
            Model.ConservationAndStorage ??= new ConservationAndStorage();
            Model.ConservationAndStorage.HandlingAndTransport ??= new HandlingAndTransport
            {
                Unit = new DropdownValue2
                {
                    Id = _runtimeSettings.DefaultWeightUnitId,
                    Label = _runtimeSettings.DefaultWeightUnitLabel
                }
            };
            return Model.ConservationAndStorage.HandlingAndTransport;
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
        /// warningToolTip is created before the warning picture boxes because
        /// CreateWarningPictureBox sets a tooltip on it. Weight and unit share the first row; with
        /// defaults the unit label sits 236 and its combo 366 pixels right of x_Label_Position. y
        /// then grows per row: 50 → 82 after weight, 114 after fragility, 146 after handling
        /// instructions, and 146 + 100 + 8 = 254 after the multiline note. The control height
        /// becomes 255 unless _fix_Height is set. The note label uses plain y while combo labels
        /// add ComboLabelYOffset.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            museumSpecimenRecordBindingSource = new BindingSource(components);
            museumSpecimenRecordBindingSource1 = new BindingSource(components);
            warningToolTip = new ToolTip(components);
            SectionTitle = new Label();
            lbl_Weight = new Label();
            val_Weight = new TextBox();
            lbl_Unit = new Label();
            cbo_Unit = new ComboBox();
            picWarn_Unit = CreateWarningPictureBox();
            lbl_FragilityLevel = new Label();
            cbo_FragilityLevel = new ComboBox();
            picWarn_FragilityLevel = CreateWarningPictureBox();
            lbl_HandlingInstructionsForTransport = new Label();
            cbo_HandlingInstructionsForTransport = new ComboBox();
            picWarn_HandlingInstructionsForTransport = CreateWarningPictureBox();
            lbl_Note = new Label();
            val_Note = new TextBox();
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
            SectionTitle.Font = new Font(_runtimeSettings.SectionTitleFontFamily, _runtimeSettings.SectionTitleFontSize);
            SectionTitle.Location = new Point(x_Label_Position + _runtimeSettings.SectionTitleXOffset, _runtimeSettings.SectionTitleY);
            SectionTitle.Name = _runtimeSettings.SectionName;
                                                  SectionTitle.Text = _runtimeSettings.SectionTitleText;
                                                  SetToolTip(components,SectionTitle, SectionTitle.Name);
            int xLabel = x_Label_Position;
            int xValue = _runtimeSettings.ValueXOffset + x_Label_Position;
            int y = _runtimeSettings.StartY;
            int row = _runtimeSettings.RowHeight;
            var valueSize = new Size(_runtimeSettings.ValueWidth, _runtimeSettings.ValueHeight);
            // Weight
            lbl_Weight.AutoSize = true;
            lbl_Weight.Location = new Point(xLabel, y + _runtimeSettings.ComboLabelYOffset);
            lbl_Weight.Text = _runtimeSettings.LabelWeight;
            val_Weight.Location = new Point(xValue, y);
            val_Weight.Size = new Size(_runtimeSettings.WeightTextBoxWidth, _runtimeSettings.ValueHeight);
            val_Weight.TabIndex = 1;
            val_Weight.TextChanged += (s, e) =>
            {
                if (_loadingUi) return;
                QueueAutoSave(true);
            };
            // Unit
            lbl_Unit.AutoSize = true;
            lbl_Unit.Location = new Point(xValue + _runtimeSettings.UnitLabelXOffset, y + _runtimeSettings.ComboLabelYOffset);
            lbl_Unit.Text = _runtimeSettings.LabelUnit;
            cbo_Unit.Location = new Point(lbl_Unit.Location.X + _runtimeSettings.UnitComboXOffset, y);
            cbo_Unit.Size = new Size(_runtimeSettings.UnitComboWidth, _runtimeSettings.ValueHeight);
            cbo_Unit.DropDownStyle = ComboBoxStyle.DropDownList;
            cbo_Unit.TabIndex = 2;
            cbo_Unit.DisplayMember = nameof(DropdownItem2.Label);
            cbo_Unit.ValueMember = nameof(DropdownItem2.Id);
            DropdownUiHelper2.ReloadComboItems(cbo_Unit, BuildStaticWeightUnits());
            cbo_Unit.SelectedIndexChanged += (s, e) =>
            {
                if (_loadingUi) return;
                picWarn_Unit.Visible = cbo_Unit.SelectedItem is DropdownItem2 item && item.IsMissing;
                if (picWarn_Unit.Visible)
                {
                    if (cbo_Unit.SelectedItem is DropdownItem2 item2)
                        warningToolTip.SetToolTip(
                            picWarn_Unit,
                            CalteMex.UI.ToolTipTextFormatter.Wrap(
                                $"{_runtimeSettings.WarningToolTipText}{Environment.NewLine}{_runtimeSettings.MissingValuePrefix} {item2.Label}",
                                72));
                }
                UpdateComboWarningLayout(cbo_Unit, picWarn_Unit, _runtimeSettings.UnitComboWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);
                QueueAutoSave(true);
            };
            picWarn_Unit.Visible = false;
            UpdateComboWarningLayout(cbo_Unit, picWarn_Unit, _runtimeSettings.UnitComboWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);
            Controls.Add(lbl_Weight);
            Controls.Add(val_Weight);
            Controls.Add(lbl_Unit);
            Controls.Add(cbo_Unit);
            Controls.Add(picWarn_Unit);
            y += row;

            LayoutComboRow(
                labelControl: lbl_FragilityLevel,
                comboControl: cbo_FragilityLevel,
                warningControl: picWarn_FragilityLevel,
                text: _runtimeSettings.LabelFragilityLevel,
                tabIndex: 3,
                items: LoadDropdownItems(_runtimeSettings.FragilityLevelDropdownKey),
                originalWidth: _runtimeSettings.ValueWidth);

            LayoutComboRow(
                labelControl: lbl_HandlingInstructionsForTransport,
                comboControl: cbo_HandlingInstructionsForTransport,
                warningControl: picWarn_HandlingInstructionsForTransport,
                text: _runtimeSettings.LabelHandlingInstruction,
                tabIndex: 4,
                items: LoadDropdownItems(_runtimeSettings.HandlingInstructionsDropdownKey),
                originalWidth: _runtimeSettings.ValueWidth);
           
            LayoutTextRow(
                labelControl: lbl_Note,
                valueControl: val_Note,
                text: _runtimeSettings.LabelNote,
                tabIndex: 5,
                multiline: true, 
                controlHeight: _runtimeSettings.NoteHeight);
            val_Note.TextChanged += Generic_TextBox_TextChanged;
            Controls.Add(SectionTitle);
            Name = _runtimeSettings.ControlName;
            Size = new Size(_runtimeSettings.ControlWidth, _fix_Height ? _Height : y + _runtimeSettings.FinalHeightPadding);
            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource).EndInit();
            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource1).EndInit();
            ResumeLayout(false);
            PerformLayout();

            void LayoutTextRow(Label labelControl, TextBox valueControl, string text, int tabIndex, bool multiline = false, int controlHeight = 27)
            {
                labelControl.AutoSize = true;
                labelControl.Location = new Point(xLabel, y);
                labelControl.Text = text;
                valueControl.Location = new Point(xValue, y - _runtimeSettings.ValueTopOffset);
                valueControl.Size = multiline ? new Size(valueSize.Width, controlHeight) : valueSize;
                valueControl.TabIndex = tabIndex;
                valueControl.Multiline = multiline;
                Controls.Add(labelControl);
                Controls.Add(valueControl);
                y += multiline ? controlHeight + _runtimeSettings.MultilineBottomGap : row;
            }

            void LayoutComboRow(Label labelControl, ComboBox comboControl, PictureBox warningControl, string text, int tabIndex, IEnumerable<DropdownItem2> items, int originalWidth)
            {
                labelControl.AutoSize = true;
                labelControl.Location = new Point(xLabel, y + _runtimeSettings.ComboLabelYOffset);
                labelControl.Text = text;
                comboControl.Location = new Point(xValue, y);
                comboControl.Size = new Size(originalWidth, _runtimeSettings.ValueHeight);
                comboControl.DropDownStyle = ComboBoxStyle.DropDownList;
                comboControl.TabIndex = tabIndex;
                comboControl.DisplayMember = nameof(DropdownItem2.Label);
                comboControl.ValueMember = nameof(DropdownItem2.Id);
                DropdownUiHelper2.ReloadComboItems(comboControl, items.ToList());
                comboControl.SelectedIndexChanged += (s, e) =>
                {
                    if (_loadingUi) return;
                    warningControl.Visible = comboControl.SelectedItem is DropdownItem2 item && item.IsMissing;
                    if (warningControl.Visible)
                    {
                        if (comboControl.SelectedItem is DropdownItem2 item2)
                            warningToolTip.SetToolTip(
                                warningControl,
                                CalteMex.UI.ToolTipTextFormatter.Wrap(
                                    $"{_runtimeSettings.WarningToolTipText}{Environment.NewLine}{_runtimeSettings.MissingValuePrefix} {item2.Label}",
                                    72));
                    }
                    UpdateComboWarningLayout(comboControl, warningControl, originalWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);
                    QueueAutoSave(true);
                };
                warningControl.Visible = false;
                UpdateComboWarningLayout(comboControl, warningControl, originalWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);
                Controls.Add(labelControl);
                Controls.Add(comboControl);
                Controls.Add(warningControl);
                y += row;
            }
        }
        
        /// <summary>
        /// Only the fragility and handling-instruction combos come from the file; the unit combo
        /// keeps its static two-item list. The flag is set even when loading returns an empty list,
        /// so a missing file is not retried until SetModel clears the flag.
        /// </summary>
        private void EnsureDynamicDropdownSources()
        {
            if (_dynamicSourcesLoaded) return;

            DropdownUiHelper2.ReloadComboItems(
                cbo_FragilityLevel,
                LoadDropdownItems(_runtimeSettings.FragilityLevelDropdownKey));

            DropdownUiHelper2.ReloadComboItems(
                cbo_HandlingInstructionsForTransport,
                LoadDropdownItems(_runtimeSettings.HandlingInstructionsDropdownKey));

            _dynamicSourcesLoaded = true;
        }

        /// <summary>
        /// Each icon starts hidden and outside the tab order, with a generic tooltip; the
        /// value-specific text is added later when a missing item is selected.
        /// </summary>
        private PictureBox CreateWarningPictureBox()
        {
            var pb = new PictureBox
            {
                Size = new Size(_runtimeSettings.WarningIconWidth, _runtimeSettings.WarningIconHeight),
                SizeMode = PictureBoxSizeMode.StretchImage,
                Image = SystemIcons.Warning.ToBitmap(),
                Visible = false,
                TabStop = false
            };

            warningToolTip.SetToolTip(
                pb,
                CalteMex.UI.ToolTipTextFormatter.Wrap(_runtimeSettings.WarningToolTipText, 72));

            return pb;
        }

        /// <summary>
        /// When the helper leaves the icon visible and a DropdownItem2 is selected, the tooltip is
        /// replaced with the generic warning plus the saved label, so the user sees which stored
        /// text is absent from the list.
        /// </summary>
        private void SyncComboWithWarning(ComboBox combo, PictureBox warning, DropdownValue2 value, int originalWidth)
        {
            DropdownUiHelper2.SyncComboFromDropdownValue(combo, warning, value, originalWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);

            if (warning.Visible)
            {
                var item = combo.SelectedItem as DropdownItem2;
                if (item != null)
                {
                    warningToolTip.SetToolTip(
                        warning,
                        CalteMex.UI.ToolTipTextFormatter.Wrap(
                            $"{_runtimeSettings.WarningToolTipText}{Environment.NewLine}{_runtimeSettings.MissingValuePrefix} {item.Label}",
                            72));
                }
            }
        }

        /// <summary>
        /// Id and OriginalId are equal because these items come straight from settings rather than
        /// from a saved record.
        /// </summary>
        private List<DropdownItem2> BuildStaticWeightUnits()
        {
            return new List<DropdownItem2>
            {
                new() 
                { 
                    Id = _runtimeSettings.WeightUnit1Id,
                    OriginalId = _runtimeSettings.WeightUnit1Id,
                    Label = _runtimeSettings.WeightUnit1Label, 
                    Description = string.Empty,
                    IsMissing = false
                },
                new() 
                { 
                    Id = _runtimeSettings.WeightUnit2Id,
                    OriginalId = _runtimeSettings.WeightUnit2Id,
                    Label = _runtimeSettings.WeightUnit2Label, 
                    Description = string.Empty,
                    IsMissing = false
                }
            };
        }

        /// <summary>
        /// Expects { "Dropdowns": { &lt;key&gt;: { "Items": [ { "Id", "Label" or "Fields",
        /// "Description" } ] } } }, with the property names taken from settings. Comments and
        /// trailing commas are tolerated. Any missing level, a non-array Items, or any exception
        /// yields an empty list. Because one try covers the loop, a single item whose Id or label
        /// value is not a JSON string makes GetString throw and empties the whole list.
        /// </summary>
        private List<DropdownItem2> LoadDropdownItems(string dropdownKey)
        {
            try
            {
                var dropdownJsonPath = ResolveDropdownJsonPath();
                if (string.IsNullOrWhiteSpace(dropdownJsonPath) || !File.Exists(dropdownJsonPath))
                    return new List<DropdownItem2>();

                using var doc = JsonDocument.Parse(File.ReadAllText(dropdownJsonPath), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                var root = doc.RootElement;

                if (!root.TryGetProperty(_runtimeSettings.DropdownsRootPropertyName, out var dropdowns))
                    return new List<DropdownItem2>();

                if (!dropdowns.TryGetProperty(dropdownKey, out var dropdownSection))
                    return new List<DropdownItem2>();

                if (!dropdownSection.TryGetProperty(_runtimeSettings.DropdownItemsPropertyName, out var itemsElement) ||
                    itemsElement.ValueKind != JsonValueKind.Array)
                    return new List<DropdownItem2>();

                var result = new List<DropdownItem2>();

                foreach (var item in itemsElement.EnumerateArray())
                {
                    var id = item.TryGetProperty(_runtimeSettings.DropdownIdPropertyName, out var idElement)
                        ? idElement.GetString() ?? string.Empty
                        : string.Empty;

                    var label = GetDropdownItemLabel(item);
                    var description = GetDropdownItemDescription(item);

                    // Items without a usable label are dropped, while a missing Id only becomes an
                    // empty string.
                    if (string.IsNullOrWhiteSpace(label)) continue;

                    result.Add(new DropdownItem2
                    {
                        Id = id,
                        OriginalId = id,
                        Label = label,
                        Description = description,
                        IsMissing = false
                    });
                }

                return result;
            }
            catch
            {
                return new List<DropdownItem2>();
            }
        }

        /// <summary>
        /// A profile-specific file wins when the resolver returns a non-blank path. Otherwise the
        /// file is chosen from DropdownFolder by the record's locality label, which may be null.
        /// Any exception returns null, which LoadDropdownItems treats as no file.
        /// </summary>
        private string ResolveDropdownJsonPath()
        {
            try
            {
                var profilePath = CalteMex.ProfileSupport.ProfileAwareDropdownResolver.ResolveDropdownProfileFile(Model);
                if (!string.IsNullOrWhiteSpace(profilePath))
                    return profilePath;

                var localityLabel = Model?.GeologyAndContext?.Lithostratigraphy?.Locality?.Label;
                return GenericDropdownLoader.ResolveDropdownJsonPath(
                    CalteMex.Collections.CollectionDataPathProvider.DropdownFolder,
                    localityLabel);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Label lookup order: a direct Label, then Fields.Label, then all non-blank Fields values
        /// joined with " | ". For example, Fields { "a": "Crate", "b": "Upright" } gives "Crate |
        /// Upright". An empty result causes the item to be skipped by the caller.
        /// </summary>
        private string GetDropdownItemLabel(JsonElement item)
        {
            if (item.TryGetProperty(_runtimeSettings.DropdownLabelPropertyName, out var labelElement))
                return labelElement.GetString() ?? string.Empty;

            if (item.TryGetProperty(_runtimeSettings.DropdownFieldsPropertyName, out var fieldsElement))
            {
                if (fieldsElement.TryGetProperty(_runtimeSettings.DropdownLabelPropertyName, out var fieldLabelElement))
                    return fieldLabelElement.GetString() ?? string.Empty;

                var parts = new List<string>();
                foreach (var prop in fieldsElement.EnumerateObject())
                {
                    var value = prop.Value.GetString();
                    if (!string.IsNullOrWhiteSpace(value))
                        parts.Add(value);
                }

                if (parts.Count > 0)
                    return string.Join(" | ", parts);
            }

            return string.Empty;
        }

        /// <summary>
        /// Same two-level lookup as the label but with no joined fallback; an absent description
        /// becomes an empty string rather than null.
        /// </summary>
        private string GetDropdownItemDescription(JsonElement item)
        {
            if (item.TryGetProperty(_runtimeSettings.DropdownDescriptionPropertyName, out var descElement))
                return descElement.GetString() ?? string.Empty;

            if (item.TryGetProperty(_runtimeSettings.DropdownFieldsPropertyName, out var fieldsElement) &&
                fieldsElement.TryGetProperty(_runtimeSettings.DropdownDescriptionPropertyName, out var fieldDescElement))
                return fieldDescElement.GetString() ?? string.Empty;

            return string.Empty;
        }
    }
}
