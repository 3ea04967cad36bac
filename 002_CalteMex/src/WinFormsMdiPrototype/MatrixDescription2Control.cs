/*
 * Implements an editor section for the MatrixDescription2 part of a specimen record's physical
 * description. The layout is built in code from runtime settings read from the settings JSON file.
 * The measurement and note text boxes go through a binder. The five choice fields (rock type,
 * color, shape, unit of measure, weight unit) can be edited either as dropdowns filled from a
 * dropdown JSON file or as free text. UI events write into two per-mode caches, and
 * SyncCustomUiStateToSection copies the active cache back into the model. A refresh rebuilds the
 * caches from the model, loads dropdown items when flagged, and then fills the controls while
 * _loadingUi keeps the event handlers quiet.
 */
using CalteMex.Entities;
using CalteMex.UI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Text.Json;

namespace WinFormsMdiPrototype
{
    public class MatrixDescription2Control : SectionEditorControlBase<MuseumSpecimenRecord, MatrixDescription2>, ISaveRequestingEditor<MuseumSpecimenRecord>, IJsonSectionEditor<MuseumSpecimenRecord>
    {
        /// <summary>
        /// Set only inside PopulateFormFromData. Every combo, text and checkbox handler returns
        /// early while it is true, so filling controls from the caches does not write back into the
        /// caches or queue an autosave.
        /// </summary>
        private bool _loadingUi = false;
        /// <summary>
        /// LoadUiFromCache rebuilds both caches only while this is false. ReloadValuesFromModel
        /// clears it, so calls to LoadUiFromCache made elsewhere, such as from the checkbox
        /// handler, normally do nothing.
        /// </summary>
        private bool _cachesInitialized = false;
        /// <summary>
        /// Selects which cache is live: the text cache when true, the dropdown cache when false.
        /// LoadUiFromCache resets it to false on every rebuild, so each reload from the model
        /// starts in dropdown mode.
        /// </summary>
        private bool _isFreeTextMode = false;
        /// <summary>
        /// Guards ReloadDynamicDropdownSourcesIfNeeded. SetModel clears it when the source-override
        /// flag is set or when the resolved dropdown file path changes.
        /// </summary>
        private bool _dynamicSourcesLoaded = false;
        /// <summary>
        /// Last resolved dropdown file path. SetModel compares it case-insensitively with the newly
        /// resolved path to detect a change of dropdown location.
        /// </summary>
        private string? _lastDropdownJsonPath = null;
        /// <summary>
        /// Must hold usable values before InitializeComponent runs, because every position, size,
        /// label text and dropdown key used in layout comes from here.
        /// </summary>
        private MatrixDescription2ControlSettings _runtimeSettings = MatrixDescription2ControlSettings.CreateDefault();
        /// <summary>
        /// Dropdown-mode state per field. When a combo selection changes, the cloned selected value
        /// is stored here. The text-cache entry for that field follows the new label only if it was
        /// blank or still equal to the previous dropdown label. For example, text "Red" with
        /// previous label "Red" and a new pick of "Grey" becomes "Grey", but text "reddish" stays
        /// as it is.
        /// </summary>
        private MatrixDescription2ModeCache _dropdownCache = new MatrixDescription2ModeCache();
        /// <summary>
        /// Free-text-mode state per field. Typing in a free-text box stores the text here. If the
        /// matching dropdown-cache slot is still null and the text is not blank, it also gets an
        /// id-less DropdownValue2 holding that text.
        /// </summary>
        private MatrixDescription2ModeCache _textCache = new MatrixDescription2ModeCache();

        public override bool IsEditorEnabled
        {
            get { return base.IsEditorEnabled; }
        }

        protected override bool RefreshOnEnter
        {
            get { return false; }
        }

        /// <summary>
        /// Settings are read before InitializeComponent because the layout depends on them.
        /// SetModel runs last and replaces a null record with an empty one.
        /// </summary>
        public MatrixDescription2Control(MuseumSpecimenRecord? specimenRecord)
        {
            LoadRuntimeSettings();
            InitializeComponent();
            SetModel(specimenRecord ?? new MuseumSpecimenRecord());
        }

        /// <summary>
        /// The getter yields null when PhysicalDescription is missing. The setter creates the group
        /// on demand before assigning the section.
        /// </summary>
        protected override TextBoxBinder<MuseumSpecimenRecord, MatrixDescription2> CreateBinder()
        {
            return new TextBoxBinder<MuseumSpecimenRecord, MatrixDescription2>(
                s => s.PhysicalDescription?.MatrixDescription2,
                (s, value) =>
                {
                    s.PhysicalDescription ??= new PhysicalDescriptionGroup();
                    s.PhysicalDescription.MatrixDescription2 = value;
                });
        }

        /// <summary>
        /// Only the six plain text boxes are bound here. The five choice fields are not bound; they
        /// go through the caches and SaveTextBoxFromCache, which also copies val_Note.
        /// </summary>
        protected override void ConfigureBindings(TextBoxBinder<MuseumSpecimenRecord, MatrixDescription2> binder)
        {
            binder.Bind(val_MatrixWidth, s => s.MatrixWidth);
            binder.Bind(val_MatrixLength, s => s.MatrixLength);
            binder.Bind(val_MatrixThickness, s => s.MatrixThickness);
            binder.Bind(val_ApproximateVolume, s => s.ApproximateVolume);
            binder.Bind(val_Weight, s => s.Weight);
            binder.Bind(val_Note, s => s.Note);
        }

        public override void SetModel(MuseumSpecimenRecord? model)
        {
            // Read before base.SetModel. If overrides changed, the loaded flag is cleared first,
            // so any refresh during the base call reloads the combo items.
            bool sourceOverridesChanged = CurrentRecordSourceChanges.DropdownSourceChanged;
            if (sourceOverridesChanged)
            {
                _dynamicSourcesLoaded = false;
            }

            base.SetModel(model);

            string? newJsonPath = ResolveDropdownJsonPath();
            // string.Equals treats two nulls as equal. A first call that resolves to null
            // therefore counts as unchanged, while null followed by a real path counts as a
            // change.
            bool locationChanged = !string.Equals(_lastDropdownJsonPath, newJsonPath, StringComparison.OrdinalIgnoreCase);
            _lastDropdownJsonPath = newJsonPath;

            // The second refresh only runs when the override flag did not already cause the
            // reload. This avoids clearing the flag and refreshing twice for one model switch.
            if (locationChanged && !sourceOverridesChanged)
            {
                // Сохраняем путь до сброса флага, чтобы RefreshEditorUiFromModel
                // перезагрузил dropdown из новой локации.
                _dynamicSourcesLoaded = false;
                SafeRefreshFromModel();
            }
        }

        /// <summary>
        /// Order matters here. The caches are rebuilt from the model first. The combo items are
        /// loaded next, so that a cached value can be matched against real items. Only then are the
        /// controls filled.
        /// </summary>
        protected override void RefreshEditorUiFromModel()
        {
            // In the designer, no model or files are read, so the design surface renders without
            // touching disk.
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime) return;

            ReloadValuesFromModel();
            ReloadDynamicDropdownSourcesIfNeeded();
            // Directly after ReloadValuesFromModel, the caches are already initialized, so this
            // call returns immediately.
            LoadUiFromCache();
            PopulateFormFromData();
        }

        /// <summary>
        /// Pushes whichever cache is active into the model section, along with the note text.
        /// </summary>
        protected override void SyncCustomUiStateToSection()
        {
            SaveTextBoxFromCache();
        }

        /// <summary>
        /// Read-only lookup that never creates objects. LoadUiFromCache uses it, so simply
        /// displaying a record does not add an empty section to it.
        /// </summary>
        protected override MatrixDescription2? GetSectionOrNull()
        {
            return Model?.PhysicalDescription?.MatrixDescription2;
        }

        /// <summary>
        /// Returns null only when there is no model. Otherwise it creates the missing
        /// PhysicalDescription and section so that a save always has a target.
        /// </summary>
        protected override MatrixDescription2? GetOrCreateSection()
        {
            if (Model == null) return null;

            Model.PhysicalDescription ??= new PhysicalDescriptionGroup();
            Model.PhysicalDescription.MatrixDescription2 ??= new MatrixDescription2();

            return Model.PhysicalDescription.MatrixDescription2;
        }

        /// <summary>
        /// The settings live under a property of the settings file's root named after the settings
        /// class. A missing file, missing property, null result or any parse or read exception
        /// leaves the defaults in place.
        /// </summary>
        private void LoadRuntimeSettings()
        {
            _runtimeSettings = MatrixDescription2ControlSettings.CreateDefault();

            try
            {
                string settingsPath = CalteMex.Distribution.CalteMexPaths.SettingsFilePath;
                if (!File.Exists(settingsPath))
                {
                    return;
                }

                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(settingsPath));
                if (!document.RootElement.TryGetProperty(nameof(MatrixDescription2ControlSettings), out JsonElement settingsElement))
                {
                    return;
                }

                MatrixDescription2ControlSettings? settings = JsonSerializer.Deserialize<MatrixDescription2ControlSettings>(settingsElement.GetRawText());
                if (settings == null)
                {
                    return;
                }

                // The deserialized settings are normalized before they replace the defaults.
                settings.Normalize();
                _runtimeSettings = settings;
            }
            catch
            {
                _runtimeSettings = MatrixDescription2ControlSettings.CreateDefault();
            }
        }

        /// <summary>
        /// Maps null to an empty string and trims the value. For example, "  Basalt " becomes
        /// "Basalt".
        /// </summary>
        private static string Normalize(string? value)
        {
            return (value ?? string.Empty).Trim();
        }

        #region UI InitialiZation
        /// <summary>
        /// Owns the binding sources and the tooltip, which Dispose releases through this container.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private BindingSource museumSpecimenRecordBindingSource;
        private BindingSource museumSpecimenRecordBindingSource1;
        private Label SectionTitle;
        private ToolTip warningToolTip;
        private CheckBox chk_FreeTextMode;
        private Label lbl_RockType;
        private ComboBox cbo_RockType;
        private TextBox txt_RockType;
        private PictureBox picWarn_RockType;
        private Label lbl_Color;
        private ComboBox cbo_Color;
        private TextBox txt_Color;
        private PictureBox picWarn_Color;
        private Label lbl_Shape;
        private ComboBox cbo_Shape;
        private TextBox txt_Shape;
        private PictureBox picWarn_Shape;
        private Label lbl_UnitOfMeasure;
        private ComboBox cbo_UnitOfMeasure;
        private TextBox txt_UnitOfMeasure;
        private PictureBox picWarn_UnitOfMeasure;
        private Label lbl_MatrixWidth;
        private TextBox val_MatrixWidth;
        private Label lbl_MatrixLength;
        private TextBox val_MatrixLength;
        private Label lbl_MatrixThickness;
        private TextBox val_MatrixThickness;
        private Label lbl_ApproximateVolume;
        private TextBox val_ApproximateVolume;
        private Label lbl_Weight;
        private TextBox val_Weight;
        private Label lbl_WeightUnit;
        private ComboBox cbo_WeightUnit;
        private TextBox txt_WeightUnit;
        private PictureBox picWarn_WeightUnit;
        private Label lbl_Note;
        private TextBox val_Note;

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                components?.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out rows top to bottom with a running y that starts at StartY. Each row helper adds
        /// RowHeight, and the multiline note adds its height plus MultilineExtraSpacing. Paired
        /// rows compute their x positions as xPair1Value = xValue + PairLabelWidth, xPair2Label =
        /// xPair1Value + PairTextWidth + PairGap, and xPair2Value = xPair2Label + PairLabelWidth.
        /// For example, with values 150, 60, 80 and 20, those positions are 210, 310 and 370. Each
        /// choice field gets a combo and a hidden text box at the same spot. Width, length,
        /// thickness, volume and weight get the decimal filters; the note does not.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            
            this.museumSpecimenRecordBindingSource = new System.Windows.Forms.BindingSource(this.components);
            this.museumSpecimenRecordBindingSource1 = new System.Windows.Forms.BindingSource(this.components);
            
            warningToolTip = new System.Windows.Forms.ToolTip(components);
            SectionTitle = new Label();
            chk_FreeTextMode = new CheckBox();
            lbl_RockType = new Label();
            cbo_RockType = new ComboBox();
            txt_RockType = new TextBox();
            picWarn_RockType = new PictureBox();
            lbl_Color = new Label();
            cbo_Color = new ComboBox();
            txt_Color = new TextBox();
            picWarn_Color = new PictureBox();
            lbl_Shape = new Label();
            cbo_Shape = new ComboBox();
            txt_Shape = new TextBox();
            picWarn_Shape = new PictureBox();
            lbl_UnitOfMeasure = new Label();
            cbo_UnitOfMeasure = new ComboBox();
            txt_UnitOfMeasure = new TextBox();
            picWarn_UnitOfMeasure = new PictureBox();
            lbl_MatrixWidth = new Label();
            val_MatrixWidth = new TextBox();
            lbl_MatrixLength = new Label();
            val_MatrixLength = new TextBox();
            lbl_MatrixThickness = new Label();
            val_MatrixThickness = new TextBox();
            lbl_ApproximateVolume = new Label();
            val_ApproximateVolume = new TextBox();
            lbl_Weight = new Label();
            val_Weight = new TextBox();
            lbl_WeightUnit = new Label();
            cbo_WeightUnit = new ComboBox();
            txt_WeightUnit = new TextBox();
            picWarn_WeightUnit = new PictureBox();
            lbl_Note = new Label();
            val_Note = new TextBox();

            ((System.ComponentModel.ISupportInitialize)(this.museumSpecimenRecordBindingSource)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.museumSpecimenRecordBindingSource1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picWarn_RockType)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picWarn_Color)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picWarn_Shape)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picWarn_UnitOfMeasure)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picWarn_WeightUnit)).BeginInit();
            this.SuspendLayout();

            // museumSpecimenRecordBindingSource
            this.museumSpecimenRecordBindingSource.DataSource = typeof(MuseumSpecimenRecord);
            this.museumSpecimenRecordBindingSource1.DataSource = typeof(MuseumSpecimenRecord);

            // SectionTitle
            SectionTitle.AutoSize = true;
            SectionTitle.Font = new Font(_runtimeSettings.SectionTitleFontFamily, _runtimeSettings.SectionTitleFontSize);
            SectionTitle.Location = new Point((x_Label_Position + _runtimeSettings.SectionTitleXOffset), _runtimeSettings.SectionTitleY);
            SectionTitle.Name = _runtimeSettings.SectionName;
            SectionTitle.Text = _runtimeSettings.SectionTitleText;
            SetToolTip(components, SectionTitle, SectionTitle.Name);

            // chk_FreeTextMode
            chk_FreeTextMode.AutoSize = true;
            chk_FreeTextMode.Location = new Point(_runtimeSettings.FreeTextCheckboxX, _runtimeSettings.FreeTextCheckboxY);
            chk_FreeTextMode.Name = _runtimeSettings.FreeTextCheckboxName;
            chk_FreeTextMode.Text = _runtimeSettings.FreeTextCheckboxText;
            chk_FreeTextMode.CheckedChanged += new System.EventHandler(chk_FreeTextMode_CheckedChanged);
            warningToolTip.SetToolTip(chk_FreeTextMode, ToolTipTextFormatter.Wrap(_runtimeSettings.FreeTextCheckboxToolTip, 72));

            // Текущие координаты
            int xLabel = x_Label_Position;
            int xValue = _runtimeSettings.ValueXOffset + x_Label_Position;
            int y = _runtimeSettings.StartY;

            int row = _runtimeSettings.RowHeight;
            Size comboSize = new Size(_runtimeSettings.ComboWidth, _runtimeSettings.ControlHeight);
            Size textSize = new Size(_runtimeSettings.TextBoxWidth, _runtimeSettings.ControlHeight);
            Size warningSize = new Size(_runtimeSettings.WarningIconWidth, _runtimeSettings.WarningIconHeight);

            int pairLabelWidth = _runtimeSettings.PairLabelWidth;
            int pairTextWidth = _runtimeSettings.PairTextWidth;
            int pairGap = _runtimeSettings.PairGap;

            int xPair1Label = xValue;
            int xPair1Value = xPair1Label + pairLabelWidth;
            int xPair2Label = xPair1Value + pairTextWidth + pairGap;
            int xPair2Value = xPair2Label + pairLabelWidth;
            int pair2TextWidth = _runtimeSettings.Pair2TextWidth;
            // ===== РЯДЫ ПАР =====

            // RockType + Color
            AddComboRow(
                lbl_RockType, cbo_RockType, txt_RockType, picWarn_RockType,
                _runtimeSettings.LabelRockType, 1,
                cacheGetter: c => c.RockType,
                cacheSetter: (c, v) => c.RockType = v,
                textGetter: c => c.RockTypeText,
                textSetter: (c, v) => c.RockTypeText = v
            );

            AddComboRow(
                lbl_Color, cbo_Color, txt_Color, picWarn_Color,
                _runtimeSettings.LabelColor, 2,
                cacheGetter: c => c.Color,
                cacheSetter: (c, v) => c.Color = v,
                textGetter: c => c.ColorText,
                textSetter: (c, v) => c.ColorText = v
            );

            // Shape + UnitOfMeasure
            AddComboRow(
                lbl_Shape, cbo_Shape, txt_Shape, picWarn_Shape,
                _runtimeSettings.LabelShape, 3,
                cacheGetter: c => c.Shape,
                cacheSetter: (c, v) => c.Shape = v,
                textGetter: c => c.ShapeText,
                textSetter: (c, v) => c.ShapeText = v
            );

            AddComboRow(
                lbl_UnitOfMeasure, cbo_UnitOfMeasure, txt_UnitOfMeasure, picWarn_UnitOfMeasure,
                _runtimeSettings.LabelUnitOfMeasure, 4,
                cacheGetter: c => c.UnitOfMeasure,
                cacheSetter: (c, v) => c.UnitOfMeasure = v,
                textGetter: c => c.UnitOfMeasureText,
                textSetter: (c, v) => c.UnitOfMeasureText = v
            );

            // MatrixWidth + MatrixLength
            AddPairedTextRow(
                lbl_MatrixWidth, val_MatrixWidth, _runtimeSettings.LabelMatrixWidth, 5,
                lbl_MatrixLength, val_MatrixLength, _runtimeSettings.LabelMatrixLength, 6
            );

            // MatrixThickness + ApproximateVolume
            AddPairedTextRow(
                lbl_MatrixThickness, val_MatrixThickness, _runtimeSettings.LabelMatrixThickness, 7,
                lbl_ApproximateVolume, val_ApproximateVolume, _runtimeSettings.LabelApproximateVolume, 8
            );

            // Weight + WeightUnit
            AddPairedComboRow(
                lbl_Weight, val_Weight, _runtimeSettings.LabelWeight, 9,
                lbl_WeightUnit, cbo_WeightUnit, txt_WeightUnit, picWarn_WeightUnit, _runtimeSettings.LabelWeightUnit, 10,
                cacheGetter: c => c.WeightUnit,
                cacheSetter: (c, v) => c.WeightUnit = v,
                textGetter: c => c.WeightUnitText,
                textSetter: (c, v) => c.WeightUnitText = v
            );

            // ===== ОДИНОЧНЫЙ РЯД =====

            AddLabeledTextBox(
                lbl_Note, val_Note, _runtimeSettings.LabelNote, 11, multiline: true, height: _runtimeSettings.NoteHeight
            );
            Controls.Add(this.SectionTitle);
            Controls.Add(chk_FreeTextMode);
            Name = _runtimeSettings.ControlName;
            Size = new Size(_runtimeSettings.ControlWidth, _fix_Height ? _Height : (y + _runtimeSettings.FinalHeightPadding));

            ((System.ComponentModel.ISupportInitialize)(this.museumSpecimenRecordBindingSource)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.museumSpecimenRecordBindingSource1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picWarn_RockType)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picWarn_Color)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picWarn_Shape)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picWarn_UnitOfMeasure)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picWarn_WeightUnit)).EndInit();

            this.ResumeLayout(false);
            this.PerformLayout();

            void ApplyWarningIcon(PictureBox picWarn, string tooltipText)
            {
                picWarn.Size = warningSize;
                picWarn.SizeMode = PictureBoxSizeMode.StretchImage;
                picWarn.Image = SystemIcons.Warning.ToBitmap();
                picWarn.Visible = false;
                picWarn.Cursor = Cursors.Help;
                warningToolTip.SetToolTip(picWarn, ToolTipTextFormatter.Wrap(tooltipText, 72));
            }

            void AddLabeledTextBox(Label label, TextBox txtBox, string labelText, int tabIndex, bool multiline = false, int height = 27)
            {
                label.AutoSize = true;
                label.Location = new Point(xLabel, y);
                label.Text = labelText;

                txtBox.Location = new Point(xValue, y + _runtimeSettings.ValueControlOffsetY);
                txtBox.Size = multiline ? new Size(textSize.Width, height) : textSize;
                txtBox.TabIndex = tabIndex;
                txtBox.Multiline = multiline;

                // events
                txtBox.TextChanged += new System.EventHandler(Generic_TextBox_TextChanged);

                Controls.Add(label);
                Controls.Add(txtBox);

                y += multiline ? (height + _runtimeSettings.MultilineExtraSpacing) : row;
            }

            void WireTextBoxEvents(TextBox txt)
            {
                txt.KeyPress += new KeyPressEventHandler(MatrixDescription2Control_DecimalOnly);
                txt.TextChanged += new System.EventHandler(MatrixDescription2Control_RemoveExtraSymbols);
                txt.TextChanged += new System.EventHandler(Generic_TextBox_TextChanged);
            }

            void AddComboRow(Label label, ComboBox cbo, TextBox txt, PictureBox picWarn, string labelText, int tabIndex, Func<MatrixDescription2ModeCache, DropdownValue2?> cacheGetter, Action<MatrixDescription2ModeCache, DropdownValue2?> cacheSetter, Func<MatrixDescription2ModeCache, string?> textGetter, Action<MatrixDescription2ModeCache, string?> textSetter)
            {
                label.AutoSize = true;
                label.Location = new Point(xLabel, y + _runtimeSettings.ComboLabelYOffset);
                label.Text = labelText;

                cbo.Location = new Point(xValue, y);
                cbo.Size = comboSize;
                cbo.DropDownStyle = ComboBoxStyle.DropDownList;
                cbo.TabIndex = tabIndex;
                cbo.DisplayMember = "Label";
                cbo.ValueMember = "Id";

                txt.Location = new Point(xValue, y);
                txt.Size = textSize;
                txt.TabIndex = tabIndex;
                txt.Visible = false;
                txt.TextChanged += new EventHandler(Generic_TextBox_TextChanged);

                ApplyWarningIcon(picWarn, string.Format(_runtimeSettings.MissingGuidTooltipFormat, labelText));
                picWarn.Location = new Point(cbo.Right + _runtimeSettings.WarningIconSpacing, y + _runtimeSettings.WarningIconYOffset);

                UpdateComboWarningLayout(cbo, picWarn, _runtimeSettings.ComboWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);

                cbo.SelectedIndexChanged += (s, e) =>
                {
                    if (_loadingUi || _isFreeTextMode) return;

                    DropdownValue2? newValue = DropdownUiHelper2.GetSelectedDropdownValue(cbo);
                    string? previousLabel = cacheGetter(_dropdownCache)?.Label;
                    cacheSetter(_dropdownCache, Clone(newValue));
                    if (string.IsNullOrWhiteSpace(textGetter(_textCache)) ||
                        string.Equals(textGetter(_textCache), previousLabel, StringComparison.Ordinal))
                    {
                        textSetter(_textCache, newValue?.Label);
                    }

                    picWarn.Visible = cbo.SelectedItem is DropdownItem2 item && item.IsMissing;
                    if (picWarn.Visible && cbo.SelectedItem is DropdownItem2 missingItem)
                    {
                        warningToolTip.SetToolTip(picWarn, ToolTipTextFormatter.Wrap(string.Format(_runtimeSettings.MissingValueTooltipFormat, missingItem.Label), 72));
                    }

                    UpdateComboWarningLayout(cbo, picWarn, _runtimeSettings.ComboWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);
                    QueueAutoSave(true);
                };

                txt.TextChanged += (s, e) =>
                {
                    if (_loadingUi || !_isFreeTextMode) return;
                    textSetter(_textCache, txt.Text);
                    if (cacheGetter(_dropdownCache) == null && !string.IsNullOrWhiteSpace(txt.Text))
                    {
                        cacheSetter(_dropdownCache, new DropdownValue2 { Id = null, Label = txt.Text });
                    }
                    QueueAutoSave(true);
                };

                Controls.Add(label);
                Controls.Add(cbo);
                Controls.Add(txt);
                Controls.Add(picWarn);

                y += row;
            }

            void AddPairedTextRow(Label leftLabel, TextBox leftTextBox, string leftLabelText, int leftTabIndex, Label rightLabel, TextBox rightTextBox, string rightLabelText, int rightTabIndex)
            {
                leftLabel.AutoSize = true;
                leftLabel.Location = new Point(xLabel + _runtimeSettings.PairLeftLabelXOffset, y + _runtimeSettings.ComboLabelYOffset);
                leftLabel.Text = leftLabelText;

                leftTextBox.Location = new Point(xPair1Value, y);
                leftTextBox.Size = new Size(pairTextWidth, _runtimeSettings.ControlHeight);
                leftTextBox.TabIndex = leftTabIndex;
                WireTextBoxEvents(leftTextBox);

                rightLabel.AutoSize = true;
                rightLabel.Location = new Point(xPair2Label, y + _runtimeSettings.ComboLabelYOffset);
                rightLabel.Text = rightLabelText;

                rightTextBox.Location = new Point(xPair2Value, y);
                rightTextBox.Size = new Size(pair2TextWidth, _runtimeSettings.ControlHeight);
                rightTextBox.TabIndex = rightTabIndex;
                WireTextBoxEvents(rightTextBox);

                Controls.Add(leftLabel);
                Controls.Add(leftTextBox);

                Controls.Add(rightLabel);
                Controls.Add(rightTextBox);

                y += row;
            }

            void AddPairedComboRow(Label leftLabel, TextBox leftTextBox, string leftLabelText, int leftTabIndex, Label rightLabel, ComboBox rightCombo, TextBox rightTextBox, PictureBox picWarn, string rightLabelText, int rightTabIndex, Func<MatrixDescription2ModeCache, DropdownValue2?> cacheGetter, Action<MatrixDescription2ModeCache, DropdownValue2?> cacheSetter, Func<MatrixDescription2ModeCache, string?> textGetter, Action<MatrixDescription2ModeCache, string?> textSetter)
            {
                leftLabel.AutoSize = true;
                leftLabel.Location = new Point(xLabel + _runtimeSettings.PairLeftLabelXOffset, y + _runtimeSettings.ComboLabelYOffset);
                leftLabel.Text = leftLabelText;

                leftTextBox.Location = new Point(xPair1Value, y);
                leftTextBox.Size = new Size(pairTextWidth, _runtimeSettings.ControlHeight);
                leftTextBox.TabIndex = leftTabIndex;
                WireTextBoxEvents(leftTextBox);

                rightLabel.AutoSize = true;
                rightLabel.Location = new Point(xPair2Label, y + _runtimeSettings.ComboLabelYOffset);
                rightLabel.Text = rightLabelText;

                rightCombo.Location = new Point(xPair2Value, y);
                rightCombo.Size = new Size(_runtimeSettings.SmallComboWidth, _runtimeSettings.ControlHeight);
                rightCombo.DropDownStyle = ComboBoxStyle.DropDownList;
                rightCombo.TabIndex = rightTabIndex;
                rightCombo.DisplayMember = "Label";
                rightCombo.ValueMember = "Id";

                rightTextBox.Location = new Point(xPair2Value, y);
                rightTextBox.Size = new Size(_runtimeSettings.SmallComboWidth, _runtimeSettings.ControlHeight);
                rightTextBox.TabIndex = rightTabIndex;
                rightTextBox.Visible = false;
                rightTextBox.TextChanged += new EventHandler(Generic_TextBox_TextChanged);

                ApplyWarningIcon(picWarn, string.Format(_runtimeSettings.MissingGuidTooltipFormat, rightLabelText));
                picWarn.Location = new Point(rightCombo.Right + _runtimeSettings.WarningIconSpacing, y + _runtimeSettings.WarningIconYOffset);

                UpdateComboWarningLayout(rightCombo, picWarn, _runtimeSettings.SmallComboWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);

                rightCombo.SelectedIndexChanged += (s, e) =>
                {
                    if (_loadingUi || _isFreeTextMode) return;

                    DropdownValue2? newValue = DropdownUiHelper2.GetSelectedDropdownValue(rightCombo);
                    string? previousLabel = cacheGetter(_dropdownCache)?.Label;
                    cacheSetter(_dropdownCache, Clone(newValue));
                    if (string.IsNullOrWhiteSpace(textGetter(_textCache)) ||
                        string.Equals(textGetter(_textCache), previousLabel, StringComparison.Ordinal))
                    {
                        textSetter(_textCache, newValue?.Label);
                    }

                    picWarn.Visible = rightCombo.SelectedItem is DropdownItem2 item && item.IsMissing;
                    if (picWarn.Visible && rightCombo.SelectedItem is DropdownItem2 missingItem)
                    {
                        warningToolTip.SetToolTip(picWarn, ToolTipTextFormatter.Wrap(string.Format(_runtimeSettings.MissingValueTooltipFormat, missingItem.Label), 72));
                    }

                    UpdateComboWarningLayout(rightCombo, picWarn, _runtimeSettings.SmallComboWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);
                    QueueAutoSave(true);
                };

                rightTextBox.TextChanged += (s, e) =>
                {
                    if (_loadingUi || !_isFreeTextMode) return;
                    textSetter(_textCache, rightTextBox.Text);
                    if (cacheGetter(_dropdownCache) == null && !string.IsNullOrWhiteSpace(rightTextBox.Text))
                    {
                        cacheSetter(_dropdownCache, new DropdownValue2 { Id = null, Label = rightTextBox.Text });
                    }
                    QueueAutoSave(true);
                };

                Controls.Add(leftLabel);
                Controls.Add(leftTextBox);
                Controls.Add(rightLabel);
                Controls.Add(rightCombo);
                Controls.Add(rightTextBox);
                Controls.Add(picWarn);

                y += row;
            }
        }

        /// <summary>
        /// Each LoadDropdownItems call resolves the path and parses the file again, so one reload
        /// reads the file five times. The flag is set even when every list comes back empty, so
        /// there is no retry until SetModel clears it.
        /// </summary>
        private void ReloadDynamicDropdownSourcesIfNeeded()
        {
            if (_dynamicSourcesLoaded) return;

            DropdownUiHelper2.ReloadComboItems(cbo_RockType,
                LoadDropdownItems(_runtimeSettings.RockTypeDropdownKey));

            DropdownUiHelper2.ReloadComboItems(cbo_Color,
                LoadDropdownItems(_runtimeSettings.MatrixColorDropdownKey));

            DropdownUiHelper2.ReloadComboItems(cbo_Shape,
                LoadDropdownItems(_runtimeSettings.MatrixShapeDropdownKey));

            DropdownUiHelper2.ReloadComboItems(cbo_UnitOfMeasure,
                LoadDropdownItems(_runtimeSettings.MatrixUnitOfMeasureDropdownKey));

            DropdownUiHelper2.ReloadComboItems(cbo_WeightUnit,
                LoadDropdownItems(_runtimeSettings.WeightUnitDropdownKey));

            _dynamicSourcesLoaded = true;
        }

        /// <summary>
        /// Ignored while PopulateFormFromData sets Checked. The LoadUiFromCache call ensures the
        /// caches exist before the mode flips. The caches are converted in the direction of the new
        /// mode, then visibility and control values are refreshed and an autosave is queued.
        /// </summary>
        private void chk_FreeTextMode_CheckedChanged(object? sender, EventArgs e)
        {
            if (_loadingUi) return;

            LoadUiFromCache();
            _isFreeTextMode = chk_FreeTextMode.Checked;

            if (_isFreeTextMode)
                ConvertDropdownCacheToTextCache();
            else
                SyncTextCacheBackToDropdownCache();

            ApplyModeVisibility();
            PopulateFormFromData();
            QueueAutoSave(true);
        }

        #endregion

        #region Population

        // on update
        void ReloadValuesFromModel()
        {
            // Clearing the flag forces a full rebuild. Any unsaved cache state from the previous
            // record is discarded, and the mode goes back to dropdown.
            _cachesInitialized = false;
            LoadUiFromCache();
        }

        private void LoadUiFromCache()
        {
            if (_cachesInitialized) return;

            MatrixDescription2? matrix = GetSectionOrNull();

            // Both the selected values and their labels are seeded from the model, so the dropdown
            // cache starts consistent with what was last saved.
            _dropdownCache = new MatrixDescription2ModeCache
            {
                RockType = Clone(matrix?.RockType),
                Color = Clone(matrix?.Color),
                Shape = Clone(matrix?.Shape),
                UnitOfMeasure = Clone(matrix?.UnitOfMeasure),
                WeightUnit = Clone(matrix?.WeightUnit),

                RockTypeText = matrix?.RockType?.Label,
                ColorText = matrix?.Color?.Label,
                ShapeText = matrix?.Shape?.Label,
                UnitOfMeasureText = matrix?.UnitOfMeasure?.Label,
                WeightUnitText = matrix?.WeightUnit?.Label
            };

            // Every slot gets a non-null DropdownValue2 with a null Id, even when the model label
            // is null. The free-text slots are therefore never null after a rebuild.
            _textCache = new MatrixDescription2ModeCache
            {
                RockTypeText = matrix?.RockType?.Label,
                ColorText = matrix?.Color?.Label,
                ShapeText = matrix?.Shape?.Label,
                UnitOfMeasureText = matrix?.UnitOfMeasure?.Label,
                WeightUnitText = matrix?.WeightUnit?.Label,

                RockType = new DropdownValue2 { Id = null, Label = matrix?.RockType?.Label },
                Color = new DropdownValue2 { Id = null, Label = matrix?.Color?.Label },
                Shape = new DropdownValue2 { Id = null, Label = matrix?.Shape?.Label },
                UnitOfMeasure = new DropdownValue2 { Id = null, Label = matrix?.UnitOfMeasure?.Label },
                WeightUnit = new DropdownValue2 { Id = null, Label = matrix?.WeightUnit?.Label }
            };

            _isFreeTextMode = false;
            _cachesInitialized = true;
        }

        /// <summary>
        /// The try/finally guarantees that _loadingUi is cleared even if filling a control throws.
        /// Otherwise all later user edits would be ignored.
        /// </summary>
        private void PopulateFormFromData()
        {
            _loadingUi = true;

            try
            {
                chk_FreeTextMode.Checked = _isFreeTextMode;
                ApplyModeVisibility();

                FillComboBoxWithCacheValue(cbo_RockType, picWarn_RockType, _dropdownCache.RockType);
                FillComboBoxWithCacheValue(cbo_Color, picWarn_Color, _dropdownCache.Color);
                FillComboBoxWithCacheValue(cbo_Shape, picWarn_Shape, _dropdownCache.Shape);
                FillComboBoxWithCacheValue(cbo_UnitOfMeasure, picWarn_UnitOfMeasure, _dropdownCache.UnitOfMeasure);
                // The weight-unit combo sits in a paired row, so its warning layout uses the
                // narrower SmallComboWidth.
                FillComboBoxWithCacheValue(cbo_WeightUnit, picWarn_WeightUnit, _dropdownCache.WeightUnit, isSmallCombo: true);

                txt_RockType.Text = _textCache.RockTypeText ?? string.Empty;
                txt_Color.Text = _textCache.ColorText ?? string.Empty;
                txt_Shape.Text = _textCache.ShapeText ?? string.Empty;
                txt_UnitOfMeasure.Text = _textCache.UnitOfMeasureText ?? string.Empty;
                txt_WeightUnit.Text = _textCache.WeightUnitText ?? string.Empty;
            }
            finally
            {
                _loadingUi = false;
            }
        }

        /// <summary>
        /// In free-text mode all warning icons are hidden. In dropdown mode their visibility is
        /// left as set by FillComboBoxWithCacheValue or the selection handlers, and only their
        /// layout is recomputed.
        /// </summary>
        private void ApplyModeVisibility()
        {
            bool useDropdown = !_isFreeTextMode;

            cbo_RockType.Visible = useDropdown;
            cbo_Color.Visible = useDropdown;
            cbo_Shape.Visible = useDropdown;
            cbo_UnitOfMeasure.Visible = useDropdown;
            cbo_WeightUnit.Visible = useDropdown;

            txt_RockType.Visible = !useDropdown;
            txt_Color.Visible = !useDropdown;
            txt_Shape.Visible = !useDropdown;
            txt_UnitOfMeasure.Visible = !useDropdown;
            txt_WeightUnit.Visible = !useDropdown;

            if (!useDropdown)
            {
                picWarn_RockType.Visible = false;
                picWarn_Color.Visible = false;
                picWarn_Shape.Visible = false;
                picWarn_UnitOfMeasure.Visible = false;
                picWarn_WeightUnit.Visible = false;
            }

            UpdateComboWarningLayout(cbo_RockType, picWarn_RockType, _runtimeSettings.ComboWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);
            UpdateComboWarningLayout(cbo_Color, picWarn_Color, _runtimeSettings.ComboWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);
            UpdateComboWarningLayout(cbo_Shape, picWarn_Shape, _runtimeSettings.ComboWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);
            UpdateComboWarningLayout(cbo_UnitOfMeasure, picWarn_UnitOfMeasure, _runtimeSettings.ComboWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);
            UpdateComboWarningLayout(cbo_WeightUnit, picWarn_WeightUnit, _runtimeSettings.SmallComboWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);
        }

        /// <summary>
        /// Only blank text entries take the dropdown label; text already typed is kept. For
        /// example, empty ColorText with a dropdown Color labelled "Grey" becomes "Grey".
        /// </summary>
        private void ConvertDropdownCacheToTextCache()
        {
            _textCache.RockTypeText = string.IsNullOrWhiteSpace(_textCache.RockTypeText) ? _dropdownCache.RockType?.Label : _textCache.RockTypeText;
            _textCache.ColorText = string.IsNullOrWhiteSpace(_textCache.ColorText) ? _dropdownCache.Color?.Label : _textCache.ColorText;
            _textCache.ShapeText = string.IsNullOrWhiteSpace(_textCache.ShapeText) ? _dropdownCache.Shape?.Label : _textCache.ShapeText;
            _textCache.UnitOfMeasureText = string.IsNullOrWhiteSpace(_textCache.UnitOfMeasureText) ? _dropdownCache.UnitOfMeasure?.Label : _textCache.UnitOfMeasureText;
            _textCache.WeightUnitText = string.IsNullOrWhiteSpace(_textCache.WeightUnitText) ? _dropdownCache.WeightUnit?.Label : _textCache.WeightUnitText;
        }

        /// <summary>
        /// Only empty dropdown slots receive an id-less value built from the text. An existing
        /// selection wins: a dropdown RockType "Basalt" stays even if the free text reads "Basaltic
        /// tuff".
        /// </summary>
        private void SyncTextCacheBackToDropdownCache()
        {
            if (_dropdownCache.RockType == null && !string.IsNullOrWhiteSpace(_textCache.RockTypeText))
                _dropdownCache.RockType = new DropdownValue2 { Id = null, Label = _textCache.RockTypeText };

            if (_dropdownCache.Color == null && !string.IsNullOrWhiteSpace(_textCache.ColorText))
                _dropdownCache.Color = new DropdownValue2 { Id = null, Label = _textCache.ColorText };

            if (_dropdownCache.Shape == null && !string.IsNullOrWhiteSpace(_textCache.ShapeText))
                _dropdownCache.Shape = new DropdownValue2 { Id = null, Label = _textCache.ShapeText };

            if (_dropdownCache.UnitOfMeasure == null && !string.IsNullOrWhiteSpace(_textCache.UnitOfMeasureText))
                _dropdownCache.UnitOfMeasure = new DropdownValue2 { Id = null, Label = _textCache.UnitOfMeasureText };

            if (_dropdownCache.WeightUnit == null && !string.IsNullOrWhiteSpace(_textCache.WeightUnitText))
                _dropdownCache.WeightUnit = new DropdownValue2 { Id = null, Label = _textCache.WeightUnitText };
        }

        /// <summary>
        /// In free-text mode each field is written from its text through ToFreeTextDropdownValue.
        /// In dropdown mode the cached dropdown values are written through Clone. The note is
        /// copied in both modes.
        /// </summary>
        private void SaveTextBoxFromCache()
        {
            MatrixDescription2? matrix = GetOrCreateSection();
            if (matrix == null) return;

            if (_isFreeTextMode)
            {
                matrix.RockType = CreateTextOnlyDropdownValue(_textCache.RockTypeText);
                matrix.Color = CreateTextOnlyDropdownValue(_textCache.ColorText);
                matrix.Shape = CreateTextOnlyDropdownValue(_textCache.ShapeText);
                matrix.UnitOfMeasure = CreateTextOnlyDropdownValue(_textCache.UnitOfMeasureText);
                matrix.WeightUnit = CreateTextOnlyDropdownValue(_textCache.WeightUnitText);
            }
            else
            {
                matrix.RockType = Clone(_dropdownCache.RockType);
                matrix.Color = Clone(_dropdownCache.Color);
                matrix.Shape = Clone(_dropdownCache.Shape);
                matrix.UnitOfMeasure = Clone(_dropdownCache.UnitOfMeasure);
                matrix.WeightUnit = Clone(_dropdownCache.WeightUnit);
            }

            matrix.Note = val_Note.Text;
        }

        #endregion

        #region Events

        /// <summary>
        /// Blocks typed keys other than control keys, digits and a single '.' or ','. A second
        /// separator is refused when the current text already contains either one. Pasted text does
        /// not raise KeyPress, which is why the TextChanged cleanup below exists.
        /// </summary>
        private void MatrixDescription2Control_DecimalOnly(object? sender, KeyPressEventArgs e)
        {
            if (sender is not TextBox txt) return;

            // Разрешаем служебные клавиши (Backspace, Delete, стрелки и т.д.)
            if (char.IsControl(e.KeyChar)) return;

            // Разрешаем цифры
            if (char.IsDigit(e.KeyChar)) return;

            // Разрешаем только ОДИН разделитель
            if (e.KeyChar == '.' || e.KeyChar == ',')
            {
                string currentText = txt.Text;

                // Если разделитель уже есть — блокируем ввод
                if (currentText.Contains('.') || currentText.Contains(','))
                {
                    e.Handled = true;
                    return;
                }

                // Если разделителя нет — разрешаем ввод
                return;
            }

            // Все остальные символы блокируем
            e.Handled = true;
        }

        /// <summary>
        /// Keeps digits and only the first '.' or ',' and drops everything else. For example,
        /// "1,2.3a4" becomes "1,234". Assigning Text raises TextChanged again, but that second pass
        /// finds nothing to change and stops. The caret is clamped to the new length.
        /// </summary>
        private void MatrixDescription2Control_RemoveExtraSymbols(object? sender, EventArgs e)
        {
            if (sender is not TextBox txt) return;
            string text = txt.Text;
            if (string.IsNullOrEmpty(text)) return;

            bool separatorUsed = false;
            List<char> cleanedChars = new List<char>();

            // Проходим по каждому символу введённого текста
            foreach (char c in text)
            {
                if (char.IsDigit(c))
                {
                    cleanedChars.Add(c);
                }
                else if (c == '.' || c == ',')
                {
                    // Добавляем разделитель только один раз
                    if (!separatorUsed)
                    {
                        cleanedChars.Add(c);
                        separatorUsed = true;
                    }
                    // Если разделитель уже был — блокируем (не добавляем)
                }
                // Все остальные символы (буквы, пробелы, символы) — игнорируем (не добавляем)
            }

            string cleanedText = new string(cleanedChars.ToArray());

            // Проверяем, изменился ли текст после очистки
            if (cleanedText != text)
            {
                // Сохраняем текущую позицию курсора, чтобы он не прыгал
                int selStart = txt.SelectionStart;
                txt.Text = cleanedText;

                // Коррекция позиции курсора после замены текста
                txt.SelectionStart = Math.Min(selStart, txt.Text.Length);
            }
        }
        #endregion

        #region Support Functions

        /// <summary>
        /// The helper selects the cached value and decides whether the warning icon is shown. When
        /// it is shown, the tooltip is rewritten to name the selected item's label using
        /// MissingValueTooltipFormat.
        /// </summary>
        private void FillComboBoxWithCacheValue(ComboBox cbo, PictureBox picWarn, DropdownValue2? value, bool isSmallCombo = false)
        {
            DropdownUiHelper2.SyncComboFromDropdownValue(
                cbo,
                picWarn,
                value,
                isSmallCombo ? _runtimeSettings.SmallComboWidth : _runtimeSettings.ComboWidth,
                _runtimeSettings.WarningIconSpacing,
                _runtimeSettings.WarningIconWidth);

            if (picWarn.Visible && cbo.SelectedItem is DropdownItem2 missingItem)
            {
                warningToolTip.SetToolTip(picWarn, ToolTipTextFormatter.Wrap(string.Format(_runtimeSettings.MissingValueTooltipFormat, missingItem.Label), 72));
            }
        }

        #endregion

        #region Supporting Methods

        /// <summary>
        /// Parses the file with comments skipped and trailing commas allowed. It walks from the
        /// dropdowns root property to the key, and from there to its items array. A missing file,
        /// property or array gives an empty list. A non-string id, label or description makes
        /// GetString throw, and the catch then returns an empty list for the whole key.
        /// </summary>
        private List<DropdownItem2> LoadDropdownItems(string key)
        {
            try
            {
                string? jsonPath = ResolveDropdownJsonPath();

                if (string.IsNullOrWhiteSpace(jsonPath) || !File.Exists(jsonPath))
                {
                    return new List<DropdownItem2>();
                }

                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(jsonPath), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });

                if (!document.RootElement.TryGetProperty(_runtimeSettings.DropdownsRootPropertyName, out JsonElement dropdowns))
                {
                    return new List<DropdownItem2>();
                }

                if (!dropdowns.TryGetProperty(key, out JsonElement dropdownElement))
                {
                    return new List<DropdownItem2>();
                }

                if (!dropdownElement.TryGetProperty(_runtimeSettings.DropdownItemsPropertyName, out JsonElement itemsElement) ||
                    itemsElement.ValueKind != JsonValueKind.Array)
                {
                    return new List<DropdownItem2>();
                }

                var result = new List<DropdownItem2>();

                foreach (JsonElement item in itemsElement.EnumerateArray())
                {
                    // An item without an id property gets an empty id rather than being dropped.
                    string id = item.TryGetProperty(_runtimeSettings.DropdownIdPropertyName, out JsonElement idElement) ? Normalize(idElement.GetString()) : string.Empty;
                    string label = ExtractLabel(key, item);
                    string description = ExtractDescription(key, item);

                    // Items whose label resolves to blank are skipped, since a combo entry needs
                    // something to display.
                    if (string.IsNullOrWhiteSpace(label))
                    {
                        continue;
                    }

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
        /// A profile-specific dropdown file is preferred when the resolver returns one. Otherwise
        /// the file is chosen from the dropdown folder by the record's locality label, which may be
        /// null. Any exception yields null, which LoadDropdownItems treats as no file.
        /// </summary>
        private string? ResolveDropdownJsonPath()
        {
            try
            {
                string? formScopedPath = CalteMex.ProfileSupport.ProfileAwareDropdownResolver.ResolveDropdownProfileFile(Model);

                if (!string.IsNullOrWhiteSpace(formScopedPath))
                    return formScopedPath;

                // Dropdown-файл ищется по Locality, а не по формации/автору.
                string? locality = Model?.GeologyAndContext?.Lithostratigraphy?.Locality?.Label;

                return CalteMex.UI.GenericDropdownLoader.ResolveDropdownJsonPath(
                    CalteMex.Collections.CollectionDataPathProvider.DropdownFolder,
                    locality);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// For the color key, a non-blank label assembled from the fields object comes first. After
        /// that come the top-level label property and then the label nested in fields. An empty
        /// result causes the item to be skipped.
        /// </summary>
        private string ExtractLabel(string key, JsonElement item)
        {
            if (string.Equals(key, _runtimeSettings.MatrixColorDropdownKey, StringComparison.OrdinalIgnoreCase) && item.TryGetProperty(_runtimeSettings.DropdownFieldsPropertyName, out JsonElement colorFieldsElement))
            {
                string assembledColor = AssembleColorLabel(colorFieldsElement);
                if (!string.IsNullOrWhiteSpace(assembledColor))
                {
                    return assembledColor;
                }
            }

            if (item.TryGetProperty(_runtimeSettings.DropdownLabelPropertyName, out JsonElement labelElement))
            {
                return Normalize(labelElement.GetString());
            }

            if (item.TryGetProperty(_runtimeSettings.DropdownFieldsPropertyName, out JsonElement fieldsElement) &&
                fieldsElement.TryGetProperty(_runtimeSettings.DropdownLabelPropertyName, out JsonElement nestedLabelElement))
            {
                return Normalize(nestedLabelElement.GetString());
            }

            return string.Empty;
        }

        /// <summary>
        /// Checks the top-level description first, then the nested one. For the color key only, it
        /// finally falls back to the configured comment field inside fields.
        /// </summary>
        private string ExtractDescription(string key, JsonElement item)
        {
            if (item.TryGetProperty(_runtimeSettings.DropdownDescriptionPropertyName, out JsonElement descriptionElement))
            {
                return Normalize(descriptionElement.GetString());
            }

            if (item.TryGetProperty(_runtimeSettings.DropdownFieldsPropertyName, out JsonElement fieldsElement))
            {
                if (fieldsElement.TryGetProperty(_runtimeSettings.DropdownDescriptionPropertyName, out JsonElement nestedDescriptionElement))
                {
                    return Normalize(nestedDescriptionElement.GetString());
                }

                if (string.Equals(key, _runtimeSettings.MatrixColorDropdownKey, StringComparison.OrdinalIgnoreCase) && fieldsElement.TryGetProperty(_runtimeSettings.MatrixColorCommentField, out JsonElement colorCommentElement))
                {
                    return Normalize(colorCommentElement.GetString());
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Blank parts are dropped. Primary and secondary are joined with the left separator, and
        /// pattern and tone with the right one. The middle separator is added only when both sides
        /// are non-empty. For example, "grey", "", "mottled", "dark" gives "grey" + middle +
        /// "mottled" + right + "dark", while "", "", "mottled", "" gives just "mottled".
        /// </summary>
        private string AssembleColorLabel(JsonElement fieldsElement)
        {
            string main = ReadValueFromFields(fieldsElement, _runtimeSettings.MatrixColorPrimaryField);
            string to = ReadValueFromFields(fieldsElement, _runtimeSettings.MatrixColorSecondaryField);
            string pattern = ReadValueFromFields(fieldsElement, _runtimeSettings.MatrixColorPatternField);
            string tone = ReadValueFromFields(fieldsElement, _runtimeSettings.MatrixColorToneField);

            var leftParts = new List<string>();
            if (!string.IsNullOrWhiteSpace(main))
            {
                leftParts.Add(main);
            }

            if (!string.IsNullOrWhiteSpace(to))
            {
                leftParts.Add(to);
            }

            var rightParts = new List<string>();
            if (!string.IsNullOrWhiteSpace(pattern))
            {
                rightParts.Add(pattern);
            }

            if (!string.IsNullOrWhiteSpace(tone))
            {
                rightParts.Add(tone);
            }

            string leftText = string.Join(_runtimeSettings.MatrixColorLeftSeparator, leftParts);
            string rightText = string.Join(_runtimeSettings.MatrixColorRightSeparator, rightParts);

            if (string.IsNullOrWhiteSpace(leftText))
            {
                return rightText;
            }

            if (string.IsNullOrWhiteSpace(rightText))
            {
                return leftText;
            }

            return leftText + _runtimeSettings.MatrixColorMiddleSeparator + rightText;
        }

        /// <summary>
        /// Returns an empty string when fields is not an object or lacks the property. This guards
        /// the TryGetProperty call, which requires an object element.
        /// </summary>
        private static string ReadValueFromFields(JsonElement fieldsElement, string propertyName)
        {
            if (fieldsElement.ValueKind != JsonValueKind.Object)
            {
                return string.Empty;
            }

            if (!fieldsElement.TryGetProperty(propertyName, out JsonElement valueElement))
            {
                return string.Empty;
            }

            return Normalize(valueElement.GetString());
        }

        private static DropdownValue2? Clone(DropdownValue2? source) => DropdownUiHelper2.CloneDropdownValue(source);

        private static DropdownValue2? CreateTextOnlyDropdownValue(string? text)
            => DropdownUiHelper2.ToFreeTextDropdownValue(text);

        /// <summary>
        /// Forwards the configured widths to the shared helper, which places the warning icon next
        /// to the combo.
        /// </summary>
        private static void UpdateComboWarningLayout(ComboBox combo, PictureBox picWarn, int comboWidth, int iconSpacing, int iconWidth)
        {
            DropdownUiHelper2.UpdateComboWarningLayout(
                combo,
                picWarn,
                comboWidth,
                iconSpacing,
                iconWidth);
        }

        #endregion
    }
}
