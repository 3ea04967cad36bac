/*
 * Edits the MatrixDescription1 section of a MuseumSpecimenRecord: six fields that are each picked
 * from a JSON-loaded dropdown or, in free-text mode, typed into a text box, plus a multiline note
 * bound through the base binder. Two mode caches sit between the controls and the section:
 * _dropdownCache holds dropdown choices and _textCache holds typed text, and control events update
 * only these caches. A refresh rebuilds both caches from the section, fills the combos from the
 * dropdown file, and pushes the caches into the controls under the _loadingUi guard. When the base
 * asks for a sync, the cache of the active mode is written back into the section. The dropdown
 * file comes from a profile resolver when it returns a path, otherwise from the specimen's
 * locality label.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.ProfileSupport;
using CalteMex.UI;

namespace WinFormsMdiPrototype
{
    /// <summary>
    /// The base class drives binding, refresh and sync through the overrides below; this class adds
    /// the two-mode dropdown/text handling on top.
    /// </summary>
    public class MatrixDescription1Control :
        SectionEditorControlBase<MuseumSpecimenRecord, MatrixDescription1>,
        ISaveRequestingEditor<MuseumSpecimenRecord>,
        IJsonSectionEditor<MuseumSpecimenRecord>
    {
        public override bool IsEditorEnabled => base.IsEditorEnabled;

        protected override bool RefreshOnEnter => false;

        private IContainer components;

        private BindingSource museumSpecimenRecordBindingSource;
        private BindingSource museumSpecimenRecordBindingSource1;

        private Label SectionTitle;
        private ToolTip warningToolTip;
        private CheckBox chk_FreeTextMode;

        private Label lbl_FossilAssemblage;
        private ComboBox cbo_FossilAssemblage;
        private TextBox txt_FossilAssemblage;
        private PictureBox picWarn_FossilAssemblage;

        private Label lbl_FossilDensity;
        private ComboBox cbo_FossilDensity;
        private TextBox txt_FossilDensity;
        private PictureBox picWarn_FossilDensity;

        private Label lbl_SpeciesComposition;
        private ComboBox cbo_SpeciesComposition;
        private TextBox txt_SpeciesComposition;
        private PictureBox picWarn_SpeciesComposition;

        private Label lbl_PlateSurface;
        private ComboBox cbo_PlateSurface;
        private TextBox txt_PlateSurface;
        private PictureBox picWarn_PlateSurface;

        private Label lbl_Relief;
        private ComboBox cbo_Relief;
        private TextBox txt_Relief;
        private PictureBox picWarn_Relief;

        private Label lbl_Ornamentation;
        private ComboBox cbo_Ornamentation;
        private TextBox txt_Ornamentation;
        private PictureBox picWarn_Ornamentation;

        private Label lbl_Note;
        private TextBox val_Note;
        /// <summary>
        /// True while ApplyCustomUiState writes into the controls; the checkbox, combo and text
        /// handlers return early while it is set, so programmatic changes are not taken as user
        /// edits.
        /// </summary>
        private bool _loadingUi;
        /// <summary>
        /// Cleared by ResetUiCaches so the next EnsureCachesInitialized rebuilds both caches from
        /// the section.
        /// </summary>
        private bool _cachesInitialized;
        /// <summary>
        /// Selects which cache is shown and later written to the section; every cache rebuild sets
        /// it back to false, so a refresh always starts in dropdown mode.
        /// </summary>
        private bool _isFreeTextMode;
        /// <summary>
        /// Set once the six combos have been filled; SetModel clears it when the dropdown data or
        /// file changes so the next refresh reloads the items.
        /// </summary>
        private bool _dynamicSourcesLoaded;

        /// <summary>
        /// Supplies layout sizes, texts, dropdown keys and JSON property names; it must be set
        /// before InitializeComponent because the layout reads it.
        /// </summary>
        private MatrixDescription1ControlSettings _controlSettings;
        private MatrixDescription1ControlSettings _runtimeSettings = MatrixDescription1ControlSettings.CreateDefault();

        // JSON path the dropdown sources were loaded from; used to detect a switch of the dropdown file in play.
        private string _lastDropdownJsonPath;

        /// <summary>
        /// Per-field state for dropdown mode: the chosen value plus a text copy of its label.
        /// </summary>
        private MatrixDescription1ModeCache _dropdownCache = new MatrixDescription1ModeCache();
        /// <summary>
        /// Per-field state for free-text mode: the typed text plus a value that carries that text
        /// as its label and a null Id.
        /// </summary>
        private MatrixDescription1ModeCache _textCache = new MatrixDescription1ModeCache();

        /// <summary>
        /// Settings are set before InitializeComponent because the layout reads them, and SetModel
        /// comes last so the controls exist when the first refresh runs; a null record is replaced
        /// by an empty one.
        /// </summary>
        public MatrixDescription1Control(MuseumSpecimenRecord specimenRecord)
            : base()
        {
            Initialize_Base_Variables();
            InitializeComponent();

            SetModel(specimenRecord ?? new MuseumSpecimenRecord());
        }

        /// <summary>
        /// A null argument falls back to the defaults; the settings are normalized before anything
        /// reads them.
        /// </summary>
        private void Initialize_Base_Variables(MatrixDescription1ControlSettings settings = null)
        {
            _controlSettings = settings ?? MatrixDescription1ControlSettings.CreateDefault();
            _controlSettings.Normalize();
        }

        /// <summary>
        /// Only the settings object is replaced; controls already placed by InitializeComponent
        /// keep their positions, while later dropdown loads and tooltip formatting read the new
        /// values.
        /// </summary>
        public void ApplySettings(MatrixDescription1ControlSettings settings)
        {
            Initialize_Base_Variables(settings);
        }

        /// <summary>
        /// Returns the live settings instance after normalizing it, so changes made by the caller
        /// affect this control.
        /// </summary>
        public MatrixDescription1ControlSettings GetControlSettings()
        {
            _controlSettings.Normalize();
            return _controlSettings;
        }

        /// <summary>
        /// The getter yields null when PhysicalDescription is missing; the setter creates that
        /// group first so a section can always be attached.
        /// </summary>
        protected override TextBoxBinder<MuseumSpecimenRecord, MatrixDescription1> CreateBinder()
        {
            return new TextBoxBinder<MuseumSpecimenRecord, MatrixDescription1>(
                model => model.PhysicalDescription?.MatrixDescription1,
                (model, section) =>
                {
                    model.PhysicalDescription ??= new PhysicalDescriptionGroup();
                    model.PhysicalDescription.MatrixDescription1 = section;
                });
        }

        /// <summary>
        /// Only the note is bound here; the six dropdown fields are moved between controls and
        /// section through the mode caches instead.
        /// </summary>
        protected override void ConfigureBindings(TextBoxBinder<MuseumSpecimenRecord, MatrixDescription1> binder)
        {
            binder.Bind(
                val_Note,
                s => s.Note);
        }

        public override void SetModel(MuseumSpecimenRecord model)
        {
            // A wholesale dropdown-data switch makes the dropdown lists loaded for the previous dropdown
            // data stale. Force them to reload before the base binding refresh re-caches the dropdowns.
            bool dropdownSwitch = CurrentRecordSourceChanges.DropdownSourceChanged;
            // Clearing the flag before base.SetModel lets the refresh triggered from the base
            // reload the combos from the new dropdown data.
            if (dropdownSwitch)
            {
                _dynamicSourcesLoaded = false;
            }

            base.SetModel(model);

            // When the resolved dropdown JSON path changed (and no wholesale switch was flagged above),
            // reload the dynamic sources and refresh the UI from the model.
            string dropdownPath = GetJsonPathSetting();
            bool dropdownPathChanged = !string.Equals(_lastDropdownJsonPath, dropdownPath, StringComparison.OrdinalIgnoreCase);
            // The path is recorded in both branches, so a later SetModel that resolves to the same
            // file, compared case-insensitively, triggers no further reload.
            _lastDropdownJsonPath = dropdownPath;
            if (dropdownPathChanged && !dropdownSwitch)
            {
                _dynamicSourcesLoaded = false;
                SafeRefreshFromModel();
            }
        }

        /// <summary>
        /// The order matters: caches are rebuilt from the section, combos get their items, and only
        /// then are values selected, since a value cannot be selected in a combo that has no items
        /// yet.
        /// </summary>
        protected override void RefreshEditorUiFromModel()
        {
            // In the designer there is no model or dropdown file, so the refresh is skipped.
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
            {
                return;
            }

            ResetUiCaches();
            EnsureDynamicSourcesLoaded();
            // After the reset just above this is a no-op; it keeps the caches' precondition
            // explicit for ApplyCustomUiState.
            EnsureCachesInitialized();
            ApplyCustomUiState();
        }

        /// <summary>
        /// Writes the active mode's cache into the model's section, including the note text.
        /// </summary>
        protected override void SyncCustomUiStateToSection()
        {
            CaptureUiCachesToTextCache();
        }

        protected override MatrixDescription1 GetSectionOrNull()
        {
            return Model?.PhysicalDescription?.MatrixDescription1;
        }

        /// <summary>
        /// Returns null only when there is no model; otherwise any missing PhysicalDescription
        /// group or section is created, so a write never fails on a missing parent.
        /// </summary>
        protected override MatrixDescription1 GetOrCreateSection()
        {
            if (Model == null)
            {
                return null;
            }

            Model.PhysicalDescription ??= new PhysicalDescriptionGroup();
            Model.PhysicalDescription.MatrixDescription1 ??= new MatrixDescription1();

            return Model.PhysicalDescription.MatrixDescription1;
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
        /// Null becomes an empty string and surrounding whitespace is removed.
        /// </summary>
        private static string Normalize(string value)
        {
            return (value ?? string.Empty).Trim();
        }

        /// <summary>
        /// Lays out the title, the mode checkbox, six dropdown rows and the note row from top to
        /// bottom, with y as a running cursor: each dropdown row adds RowHeight and the multiline
        /// note adds NoteHeight plus MultilineExtraSpacing. For example, StartY 40, RowHeight 30,
        /// NoteHeight 60, spacing 10 and bottom padding 20 give y = 40 + 6×30 = 220 before the note
        /// and 290 after it, so the control is 310 high unless _fix_Height keeps _Height. Each
        /// dropdown row stacks a hidden text box on its combo and wires two handlers. A combo
        /// change stores the selection in _dropdownCache, copies its label to _textCache when that
        /// text was empty or still equal to the previous label, and shows the warning icon for
        /// missing items. A text change in free-text mode stores the text and, if the dropdown
        /// value is null, creates one with a null Id. Both handlers then queue an auto-save.
        /// </summary>
        private void InitializeComponent()
        {
            int xLabel = x_Label_Position;
            int xValue = _controlSettings.ValueLeftOffsetFromLabel + xLabel;

            int y = _controlSettings.StartY;
            int row = _controlSettings.RowHeight;
            var textSize = new System.Drawing.Size(_controlSettings.ValueWidth, _controlSettings.ValueHeight);
            var comboSize = new System.Drawing.Size(_controlSettings.ValueWidth, _controlSettings.ValueHeight);
            var warningSize = new System.Drawing.Size(_controlSettings.WarningIconWidth, _controlSettings.WarningIconHeight);

            components = new System.ComponentModel.Container();
            museumSpecimenRecordBindingSource = new System.Windows.Forms.BindingSource(components);
            museumSpecimenRecordBindingSource1 = new System.Windows.Forms.BindingSource(components);
            warningToolTip = new System.Windows.Forms.ToolTip(components);
            SectionTitle = new System.Windows.Forms.Label();
            chk_FreeTextMode = new System.Windows.Forms.CheckBox();
            lbl_FossilAssemblage = new Label();
            cbo_FossilAssemblage = new ComboBox();
            txt_FossilAssemblage = new TextBox();
            picWarn_FossilAssemblage = new PictureBox();

            lbl_FossilDensity = new Label();
            cbo_FossilDensity = new ComboBox();
            txt_FossilDensity = new TextBox();
            picWarn_FossilDensity = new PictureBox();

            lbl_SpeciesComposition = new Label();
            cbo_SpeciesComposition = new ComboBox();
            txt_SpeciesComposition = new TextBox();
            picWarn_SpeciesComposition = new PictureBox();

            lbl_PlateSurface = new Label();
            cbo_PlateSurface = new ComboBox();
            txt_PlateSurface = new TextBox();
            picWarn_PlateSurface = new PictureBox();

            lbl_Relief = new Label();
            cbo_Relief = new ComboBox();
            txt_Relief = new TextBox();
            picWarn_Relief = new PictureBox();

            lbl_Ornamentation = new Label();
            cbo_Ornamentation = new ComboBox();
            txt_Ornamentation = new TextBox();
            picWarn_Ornamentation = new PictureBox();

            lbl_Note = new Label();
            val_Note = new TextBox();

            ((System.ComponentModel.ISupportInitialize)(museumSpecimenRecordBindingSource)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(museumSpecimenRecordBindingSource1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(picWarn_FossilAssemblage)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(picWarn_FossilDensity)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(picWarn_SpeciesComposition)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(picWarn_PlateSurface)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(picWarn_Relief)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(picWarn_Ornamentation)).BeginInit();
            SuspendLayout();

            museumSpecimenRecordBindingSource.DataSource = typeof(CalteMex.Entities.MuseumSpecimenRecord);
            museumSpecimenRecordBindingSource1.DataSource = typeof(CalteMex.Entities.MuseumSpecimenRecord);
            SectionTitle.AutoSize = true;
            SectionTitle.Font = new System.Drawing.Font(_controlSettings.SectionTitleFontFamily, _controlSettings.SectionTitleFontSize);
            SectionTitle.Location = new System.Drawing.Point(x_Label_Position + _controlSettings.SectionTitleOffsetX, _controlSettings.SectionTitleY);
            SectionTitle.Name = _controlSettings.SectionTitleName;
            SectionTitle.Text = _controlSettings.SectionTitleText;
            this.SetToolTip(
                components,
                SectionTitle,
                SectionTitle.Name);

            chk_FreeTextMode.AutoSize = true;
            chk_FreeTextMode.Location = new System.Drawing.Point(_controlSettings.FreeTextModeCheckboxX, _controlSettings.FreeTextModeCheckboxY);
            chk_FreeTextMode.Name = _controlSettings.FreeTextModeCheckboxName;
            chk_FreeTextMode.Text = _controlSettings.FreeTextModeCheckboxText;
            chk_FreeTextMode.CheckedChanged += ChkFreeTextMode_CheckedChanged;
            warningToolTip.SetToolTip(
                chk_FreeTextMode,
                ToolTipTextFormatter.Wrap(_controlSettings.FreeTextModeCheckboxToolTip, 72));

            LayoutDropdownRow(
                lbl_FossilAssemblage,
                cbo_FossilAssemblage,
                txt_FossilAssemblage,
                picWarn_FossilAssemblage,
                _controlSettings.FossilAssemblageLabel,
                1,
                c => c.FossilAssemblage,
                (c, v) => c.FossilAssemblage = v,
                c => c.FossilAssemblageText,
                (c, v) => c.FossilAssemblageText = v);

            LayoutDropdownRow(
                lbl_FossilDensity,
                cbo_FossilDensity,
                txt_FossilDensity,
                picWarn_FossilDensity,
                _controlSettings.FossilDensityLabel,
                2,
                c => c.FossilDensity,
                (c, v) => c.FossilDensity = v,
                c => c.FossilDensityText,
                (c, v) => c.FossilDensityText = v);

            LayoutDropdownRow(
                lbl_SpeciesComposition,
                cbo_SpeciesComposition,
                txt_SpeciesComposition,
                picWarn_SpeciesComposition,
                _controlSettings.SpeciesCompositionLabel,
                3,
                c => c.SpeciesComposition,
                (c, v) => c.SpeciesComposition = v,
                c => c.SpeciesCompositionText,
                (c, v) => c.SpeciesCompositionText = v);

            LayoutDropdownRow(
                lbl_PlateSurface,
                cbo_PlateSurface,
                txt_PlateSurface,
                picWarn_PlateSurface,
                _controlSettings.PlateSurfaceLabel,
                4,
                c => c.PlateSurface,
                (c, v) => c.PlateSurface = v,
                c => c.PlateSurfaceText,
                (c, v) => c.PlateSurfaceText = v);

            LayoutDropdownRow(
                lbl_Relief,
                cbo_Relief,
                txt_Relief,
                picWarn_Relief,
                _controlSettings.ReliefLabel,
                5,
                c => c.Relief,
                (c, v) => c.Relief = v,
                c => c.ReliefText,
                (c, v) => c.ReliefText = v);

            LayoutDropdownRow(
                lbl_Ornamentation,
                cbo_Ornamentation,
                txt_Ornamentation,
                picWarn_Ornamentation,
                _controlSettings.OrnamentationLabel,
                6,
                c => c.Ornamentation,
                (c, v) => c.Ornamentation = v,
                c => c.OrnamentationText,
                (c, v) => c.OrnamentationText = v);

            LayoutTextRow(
                lbl_Note,
                val_Note,
                _controlSettings.NoteLabel,
                7,
                true,
                _controlSettings.NoteHeight);
            Controls.Add(SectionTitle);
            Controls.Add(chk_FreeTextMode);
            Name = _controlSettings.ControlName;
            Size = new System.Drawing.Size(
            _controlSettings.ControlWidth,
            _fix_Height ? _Height : (y + _controlSettings.ControlBottomPadding));
            ((System.ComponentModel.ISupportInitialize)(museumSpecimenRecordBindingSource)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(museumSpecimenRecordBindingSource1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(picWarn_FossilAssemblage)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(picWarn_FossilDensity)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(picWarn_SpeciesComposition)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(picWarn_PlateSurface)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(picWarn_Relief)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(picWarn_Ornamentation)).EndInit();
            ResumeLayout(false);
            PerformLayout();

            void ApplyWarningIcon(PictureBox picWarn, string missingGuidText)
            {
                picWarn.Size = warningSize;
                picWarn.SizeMode = PictureBoxSizeMode.StretchImage;
                picWarn.Image = System.Drawing.SystemIcons.Warning.ToBitmap();
                picWarn.Visible = false;
                picWarn.Cursor = Cursors.Help;
                warningToolTip.SetToolTip(
                    picWarn,
                    ToolTipTextFormatter.Wrap(missingGuidText, 72));
            }

            void LayoutTextRow(
                Label lblField,
                TextBox txtField,
                string labelText,
                int controlIndex,
                bool multiline = false,
                int multilineHeight = 27)
            {
                lblField.AutoSize = true;
                lblField.Location = new System.Drawing.Point(xLabel, y);
                lblField.Text = labelText;

                txtField.Location = new System.Drawing.Point(xValue, y + _controlSettings.ValueControlOffsetY);
                txtField.Size = multiline
                    ? new System.Drawing.Size(textSize.Width, multilineHeight)
                    : textSize;
                txtField.TabIndex = controlIndex;
                txtField.Multiline = multiline;
                txtField.TextChanged += Generic_TextBox_TextChanged;

                Controls.Add(lblField);
                Controls.Add(txtField);

                y += multiline ? multilineHeight + _controlSettings.MultilineExtraSpacing : row;
            }

            void LayoutDropdownRow(
                Label lblField,
                ComboBox cboField,
                TextBox txtField,
                PictureBox picWarn,
                string labelText,
                int controlIndex,
                Func<MatrixDescription1ModeCache, DropdownValue2> cacheGetter,
                Action<MatrixDescription1ModeCache, DropdownValue2> cacheSetter,
                Func<MatrixDescription1ModeCache, string> textGetter,
                Action<MatrixDescription1ModeCache, string> textSetter)
            {
                lblField.AutoSize = true;
                lblField.Location = new System.Drawing.Point(xLabel, y + _controlSettings.LabelComboOffsetY);
                lblField.Text = labelText;

                cboField.Location = new System.Drawing.Point(xValue, y);
                cboField.Size = comboSize;
                cboField.TabIndex = controlIndex;
                cboField.DisplayMember = nameof(DropdownItem2.Label);
                cboField.ValueMember = nameof(DropdownItem2.Id);
                cboField.DropDownStyle = _controlSettings.ComboDropDownStyle;

                txtField.Location = new System.Drawing.Point(xValue, y);
                txtField.Size = textSize;
                txtField.TabIndex = controlIndex;
                txtField.Visible = false;
                txtField.TextChanged += Generic_TextBox_TextChanged;

                ApplyWarningIcon(
                    picWarn,
                    String.Format(_controlSettings.MissingGuidToolTipFormat, labelText));

                picWarn.Location = new System.Drawing.Point(cboField.Right + _controlSettings.WarningIconSpacing, y + _controlSettings.WarningIconOffsetY);
                UpdateComboWarningLayout(cboField, picWarn, _controlSettings.ValueWidth, _controlSettings.WarningIconSpacing, _controlSettings.WarningIconWidth);

                cboField.SelectedIndexChanged += (_, __) =>
                {
                    if (_loadingUi || _isFreeTextMode)
                    {
                        return;
                    }

                    var selected = DropdownUiHelper2.GetSelectedDropdownValue(cboField);
                    var previousLabel = cacheGetter(_dropdownCache)?.Label;
                    cacheSetter(_dropdownCache, Clone(selected));

                    if (String.IsNullOrWhiteSpace(textGetter(_textCache)) ||
                        String.Equals(textGetter(_textCache), previousLabel, StringComparison.Ordinal))
                    {
                        textSetter(_textCache, selected?.Label);
                    }

                    picWarn.Visible = cboField.SelectedItem is DropdownItem2 item && item.IsMissing;

                    if (picWarn.Visible &&
                        cboField.SelectedItem is DropdownItem2 missingItem)
                    {
                        warningToolTip.SetToolTip(picWarn,
                            ToolTipTextFormatter.Wrap(String.Format(_controlSettings.MissingDropdownItemToolTipFormat,
                            missingItem.Label), 72));
                    }

                    UpdateComboWarningLayout(cboField, picWarn, _controlSettings.ValueWidth, _controlSettings.WarningIconSpacing, _controlSettings.WarningIconWidth);
                    QueueAutoSave(true);
                };

                txtField.TextChanged += (_, __) =>
                {
                    if (_loadingUi || !_isFreeTextMode)
                    {
                        return;
                    }

                    textSetter(_textCache, txtField.Text);

                    if (cacheGetter(_dropdownCache) == null &&
                        !String.IsNullOrWhiteSpace(txtField.Text))
                    {
                        cacheSetter(_dropdownCache, new DropdownValue2
                        {
                            Id = null,
                            Label = txtField.Text
                        });
                    }

                    QueueAutoSave(true);
                };

                Controls.Add(lblField);
                Controls.Add(cboField);
                Controls.Add(txtField);
                Controls.Add(picWarn);

                y += row;
            }
        }

        /// <summary>
        /// Each combo is filled from its own key in the dropdown file. A missing file or a load
        /// error yields an empty list, and the flag is still set, so nothing is retried until
        /// SetModel clears it.
        /// </summary>
        private void EnsureDynamicSourcesLoaded()
        {
            if (_dynamicSourcesLoaded)
            {
                return;
            }

            // A value is selected only later in ApplyCustomUiState, after every combo has its
            // items.
            DropdownUiHelper2.ReloadComboItems(
                cbo_FossilAssemblage,
                LoadDropdownItems(_controlSettings.FossilAssemblageDropdownKey)
            );
            DropdownUiHelper2.ReloadComboItems(
                cbo_FossilDensity,
                LoadDropdownItems(_controlSettings.FossilDensityDropdownKey)
            );
            DropdownUiHelper2.ReloadComboItems(
                cbo_SpeciesComposition,
                LoadDropdownItems(_controlSettings.SpeciesCompositionDropdownKey)
            );
            DropdownUiHelper2.ReloadComboItems(
                cbo_PlateSurface,
                LoadDropdownItems(_controlSettings.PlateSurfaceDropdownKey)
            );
            DropdownUiHelper2.ReloadComboItems(
                cbo_Relief,
                LoadDropdownItems(_controlSettings.ReliefDropdownKey)
            );
            DropdownUiHelper2.ReloadComboItems(
                cbo_Ornamentation,
                LoadDropdownItems(_controlSettings.OrnamentationDropdownKey)
            );
            _dynamicSourcesLoaded = true;
        }

        /// <summary>
        /// Toggles between dropdown and free-text entry: the cache of the mode being entered is
        /// filled from the other one, then the controls are switched and refilled from the caches,
        /// and an auto-save is queued.
        /// </summary>
        private void ChkFreeTextMode_CheckedChanged(object sender, EventArgs e)
        {
            if (_loadingUi)
            {
                return;
            }

            // Makes sure both caches exist before the hydrate methods read them.
            EnsureCachesInitialized();

            _isFreeTextMode = chk_FreeTextMode.Checked;

            if (_isFreeTextMode)
            {
                // For example, a FossilDensity chosen in the dropdown with label "Sparse" and no
                // typed text yields text "Sparse"; text already typed is kept.
                HydrateTextCachesFromDropdownCache();
            }
            else
            {
                // Typed text becomes a dropdown value with a null Id only for fields whose
                // dropdown value is still null.
                HydrateDropdownCachesFromTextCache();
            }

            ApplyModeToControls();
            // Refills the controls with _loadingUi set, so the text written into the boxes is not
            // taken as new user edits.
            ApplyCustomUiState();
            QueueAutoSave(true);
        }

        /// <summary>
        /// Forces a full rebuild of both caches from the current section, discarding unsaved cache
        /// state and the free-text mode.
        /// </summary>
        private void ResetUiCaches()
        {
            _cachesInitialized = false;
            EnsureCachesInitialized();
        }

        /// <summary>
        /// Both caches are built from the same section values: the dropdown cache gets each value
        /// through Clone together with its label, while the text cache gets each label as text and
        /// as a value with a null Id. A null section, or a null field, leaves the matching entries
        /// with null text and null labels.
        /// </summary>
        private void EnsureCachesInitialized()
        {
            if (_cachesInitialized) return;

            MatrixDescription1 section = GetSectionOrNull();

            _dropdownCache = new MatrixDescription1ModeCache
            {
                FossilAssemblage = Clone(section?.FossilAssemblage),
                FossilDensity = Clone(section?.FossilDensity),
                SpeciesComposition = Clone(section?.SpeciesComposition),
                PlateSurface = Clone(section?.PlateSurface),
                Relief = Clone(section?.Relief),
                Ornamentation = Clone(section?.Ornamentation),

                FossilAssemblageText = section?.FossilAssemblage?.Label,
                FossilDensityText = section?.FossilDensity?.Label,
                SpeciesCompositionText = section?.SpeciesComposition?.Label,
                PlateSurfaceText = section?.PlateSurface?.Label,
                ReliefText = section?.Relief?.Label,
                OrnamentationText = section?.Ornamentation?.Label
            };

            _textCache = new MatrixDescription1ModeCache
            {
                FossilAssemblageText = section?.FossilAssemblage?.Label,
                FossilDensityText = section?.FossilDensity?.Label,
                SpeciesCompositionText = section?.SpeciesComposition?.Label,
                PlateSurfaceText = section?.PlateSurface?.Label,
                ReliefText = section?.Relief?.Label,
                OrnamentationText = section?.Ornamentation?.Label,

                FossilAssemblage = new DropdownValue2 { Id = null, Label = section?.FossilAssemblage?.Label },
                FossilDensity = new DropdownValue2 { Id = null, Label = section?.FossilDensity?.Label },
                SpeciesComposition = new DropdownValue2 { Id = null, Label = section?.SpeciesComposition?.Label },
                PlateSurface = new DropdownValue2 { Id = null, Label = section?.PlateSurface?.Label },
                Relief = new DropdownValue2 { Id = null, Label = section?.Relief?.Label },
                Ornamentation = new DropdownValue2 { Id = null, Label = section?.Ornamentation?.Label }
            };

            _isFreeTextMode = false;
            _cachesInitialized = true;
        }

        /// <summary>
        /// The checkbox is set first; its CheckedChanged handler returns early because _loadingUi
        /// is set. The finally block clears the flag even if a combo sync throws, so later user
        /// edits are still handled.
        /// </summary>
        private void ApplyCustomUiState()
        {
            _loadingUi = true;

            try
            {
                chk_FreeTextMode.Checked = _isFreeTextMode;

                ApplyModeToControls();

                // Each combo selection comes from the dropdown cache, whichever mode is active.
                SetComboOrTextValue(
                    cbo_FossilAssemblage,
                    picWarn_FossilAssemblage,
                    _dropdownCache.FossilAssemblage);

                SetComboOrTextValue(
                    cbo_FossilDensity,
                    picWarn_FossilDensity,
                    _dropdownCache.FossilDensity);

                SetComboOrTextValue(
                    cbo_SpeciesComposition,
                    picWarn_SpeciesComposition,
                    _dropdownCache.SpeciesComposition);

                SetComboOrTextValue(
                    cbo_PlateSurface,
                    picWarn_PlateSurface,
                    _dropdownCache.PlateSurface);

                SetComboOrTextValue(
                    cbo_Relief,
                    picWarn_Relief,
                    _dropdownCache.Relief);

                SetComboOrTextValue(
                    cbo_Ornamentation,
                    picWarn_Ornamentation,
                    _dropdownCache.Ornamentation);

                // All text boxes are filled in both modes, hidden ones included, so switching mode
                // shows up-to-date text without another refresh.
                txt_FossilAssemblage.Text = _textCache.FossilAssemblageText ?? string.Empty;
                txt_FossilDensity.Text = _textCache.FossilDensityText ?? string.Empty;
                txt_SpeciesComposition.Text = _textCache.SpeciesCompositionText ?? string.Empty;
                txt_PlateSurface.Text = _textCache.PlateSurfaceText ?? string.Empty;
                txt_Relief.Text = _textCache.ReliefText ?? string.Empty;
                txt_Ornamentation.Text = _textCache.OrnamentationText ?? string.Empty;
            }
            finally
            {
                _loadingUi = false;
            }
        }

        /// <summary>
        /// Shows combos in dropdown mode and text boxes in free-text mode. Warning icons are hidden
        /// only in free-text mode; in dropdown mode their visibility stays as set by the combo sync
        /// or selection handler.
        /// </summary>
        private void ApplyModeToControls()
        {
            var visibleCombos = !_isFreeTextMode;

            cbo_FossilAssemblage.Visible = visibleCombos;
            cbo_FossilDensity.Visible = visibleCombos;
            cbo_SpeciesComposition.Visible = visibleCombos;
            cbo_PlateSurface.Visible = visibleCombos;
            cbo_Relief.Visible = visibleCombos;
            cbo_Ornamentation.Visible = visibleCombos;

            txt_FossilAssemblage.Visible = !visibleCombos;
            txt_FossilDensity.Visible = !visibleCombos;
            txt_SpeciesComposition.Visible = !visibleCombos;
            txt_PlateSurface.Visible = !visibleCombos;
            txt_Relief.Visible = !visibleCombos;
            txt_Ornamentation.Visible = !visibleCombos;

            if (!visibleCombos)
            {
                picWarn_FossilAssemblage.Visible = false;
                picWarn_FossilDensity.Visible = false;
                picWarn_SpeciesComposition.Visible = false;
                picWarn_PlateSurface.Visible = false;
                picWarn_Relief.Visible = false;
                picWarn_Ornamentation.Visible = false;
            }

            // Each combo is laid out again with its warning icon after the visibility changes.
            UpdateComboWarningLayout(cbo_FossilAssemblage, picWarn_FossilAssemblage, _controlSettings.ValueWidth, _controlSettings.WarningIconSpacing, _controlSettings.WarningIconWidth);
            UpdateComboWarningLayout(cbo_FossilDensity, picWarn_FossilDensity, _controlSettings.ValueWidth, _controlSettings.WarningIconSpacing, _controlSettings.WarningIconWidth);
            UpdateComboWarningLayout(cbo_SpeciesComposition, picWarn_SpeciesComposition, _controlSettings.ValueWidth, _controlSettings.WarningIconSpacing, _controlSettings.WarningIconWidth);
            UpdateComboWarningLayout(cbo_PlateSurface, picWarn_PlateSurface, _controlSettings.ValueWidth, _controlSettings.WarningIconSpacing, _controlSettings.WarningIconWidth);
            UpdateComboWarningLayout(cbo_Relief, picWarn_Relief, _controlSettings.ValueWidth, _controlSettings.WarningIconSpacing, _controlSettings.WarningIconWidth);
            UpdateComboWarningLayout(cbo_Ornamentation, picWarn_Ornamentation, _controlSettings.ValueWidth, _controlSettings.WarningIconSpacing, _controlSettings.WarningIconWidth);
        }

        /// <summary>
        /// Only blank text is replaced, taking the label of the dropdown value or null when there
        /// is none.
        /// </summary>
        private void HydrateTextCachesFromDropdownCache()
        {
            _textCache.FossilAssemblageText = String.IsNullOrWhiteSpace(_textCache.FossilAssemblageText) ? _dropdownCache.FossilAssemblage?.Label : _textCache.FossilAssemblageText;
            _textCache.FossilDensityText = String.IsNullOrWhiteSpace(_textCache.FossilDensityText) ? _dropdownCache.FossilDensity?.Label : _textCache.FossilDensityText;
            _textCache.SpeciesCompositionText = String.IsNullOrWhiteSpace(_textCache.SpeciesCompositionText) ? _dropdownCache.SpeciesComposition?.Label : _textCache.SpeciesCompositionText;
            _textCache.PlateSurfaceText = String.IsNullOrWhiteSpace(_textCache.PlateSurfaceText) ? _dropdownCache.PlateSurface?.Label : _textCache.PlateSurfaceText;
            _textCache.ReliefText = String.IsNullOrWhiteSpace(_textCache.ReliefText) ? _dropdownCache.Relief?.Label : _textCache.ReliefText;
            _textCache.OrnamentationText = String.IsNullOrWhiteSpace(_textCache.OrnamentationText) ? _dropdownCache.Ornamentation?.Label : _textCache.OrnamentationText;
        }

        /// <summary>
        /// Existing dropdown values are kept even if the typed text now differs; only a null value
        /// is created from non-blank text, with a null Id.
        /// </summary>
        private void HydrateDropdownCachesFromTextCache()
        {
            if (_dropdownCache.FossilAssemblage == null && !String.IsNullOrWhiteSpace(_textCache.FossilAssemblageText))
            {
                _dropdownCache.FossilAssemblage = new DropdownValue2
                {
                    Id = null,
                    Label = _textCache.FossilAssemblageText
                };
            }

            if (_dropdownCache.FossilDensity == null && !String.IsNullOrWhiteSpace(_textCache.FossilDensityText))
            {
                _dropdownCache.FossilDensity = new DropdownValue2
                {
                    Id = null,
                    Label = _textCache.FossilDensityText
                };
            }

            if (_dropdownCache.SpeciesComposition == null && !String.IsNullOrWhiteSpace(_textCache.SpeciesCompositionText))
            {
                _dropdownCache.SpeciesComposition = new DropdownValue2
                {
                    Id = null,
                    Label = _textCache.SpeciesCompositionText
                };
            }

            if (_dropdownCache.PlateSurface == null && !String.IsNullOrWhiteSpace(_textCache.PlateSurfaceText))
            {
                _dropdownCache.PlateSurface = new DropdownValue2
                {
                    Id = null,
                    Label = _textCache.PlateSurfaceText
                };
            }

            if (_dropdownCache.Relief == null && !String.IsNullOrWhiteSpace(_textCache.ReliefText))
            {
                _dropdownCache.Relief = new DropdownValue2
                {
                    Id = null,
                    Label = _textCache.ReliefText
                };
            }

            if (_dropdownCache.Ornamentation == null && !String.IsNullOrWhiteSpace(_textCache.OrnamentationText))
            {
                _dropdownCache.Ornamentation = new DropdownValue2
                {
                    Id = null,
                    Label = _textCache.OrnamentationText
                };
            }
        }

        /// <summary>
        /// Writes into the section, not into the text cache. In free-text mode each field becomes a
        /// value built from the typed text; otherwise each is taken from the dropdown cache through
        /// Clone. The note is read from its text box in both modes, and nothing is written when
        /// there is no model.
        /// </summary>
        private void CaptureUiCachesToTextCache()
        {
            MatrixDescription1 section = GetOrCreateSection();
            if (section == null) return;

            if (_isFreeTextMode)
            {
                section.FossilAssemblage = ToFreeTextValue(_textCache.FossilAssemblageText);
                section.FossilDensity = ToFreeTextValue(_textCache.FossilDensityText);
                section.SpeciesComposition = ToFreeTextValue(_textCache.SpeciesCompositionText);
                section.PlateSurface = ToFreeTextValue(_textCache.PlateSurfaceText);
                section.Relief = ToFreeTextValue(_textCache.ReliefText);
                section.Ornamentation = ToFreeTextValue(_textCache.OrnamentationText);
            }
            else
            {
                section.FossilAssemblage = Clone(_dropdownCache.FossilAssemblage);
                section.FossilDensity = Clone(_dropdownCache.FossilDensity);
                section.SpeciesComposition = Clone(_dropdownCache.SpeciesComposition);
                section.PlateSurface = Clone(_dropdownCache.PlateSurface);
                section.Relief = Clone(_dropdownCache.Relief);
                section.Ornamentation = Clone(_dropdownCache.Ornamentation);
            }

            section.Note = val_Note.Text;
        }

        /// <summary>
        /// The helper selects the value and sets the icon's visibility; when the icon is shown, its
        /// tooltip is reworded with the label of the selected item.
        /// </summary>
        private void SetComboOrTextValue(ComboBox combo, PictureBox warningIcon, DropdownValue2 value)
        {
            DropdownUiHelper2.SyncComboFromDropdownValue(combo, warningIcon, value, _controlSettings.ValueWidth, _controlSettings.WarningIconSpacing, _controlSettings.WarningIconWidth);

            if (warningIcon.Visible &&
                combo.SelectedItem is DropdownItem2 item)
            {
                warningToolTip.SetToolTip(warningIcon,
                    ToolTipTextFormatter.Wrap(String.Format(_controlSettings.MissingDropdownItemToolTipFormat,
                    item.Label), 72));
            }
        }

    /// <summary>
    /// Returns an empty list when there is no path, the file does not exist, or loading throws, so
    /// a combo is emptied rather than failing the refresh. The JSON property names for the root,
    /// items, id, label, description and fields come from the settings.
    /// </summary>
    private List<DropdownItem2> LoadDropdownItems(string dropdownKeyName)
    {
        try
        {
            var path = GetJsonPathSetting();

            if (String.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return new List<DropdownItem2>();
            }

            return GenericDropdownLoader.LoadDropdownItems(
                path,
                dropdownKeyName,
                new DropdownDataSourceOptions
                {
                    DropdownsPropertyName = _controlSettings.DropdownsRootPropertyName,
                    ItemsPropertyName = _controlSettings.DropdownItemsPropertyName,
                    IdPropertyName = _controlSettings.DropdownIdPropertyName,
                    LabelPropertyName = _controlSettings.DropdownLabelPropertyName,
                    DescriptionPropertyName = _controlSettings.DropdownDescriptionPropertyName,
                    FieldsPropertyName = _controlSettings.DropdownFieldsPropertyName
                }
            );
        }
        catch
        {
            return new List<DropdownItem2>();
        }
    }

    /// <summary>
    /// Any exception yields null, which LoadDropdownItems then treats as having no dropdown file.
    /// </summary>
    private string GetJsonPathSetting()
    {
        try
        {
            // Profile-aware seam: a model that opts in resolves its dropdown file from its own profile.
            // Other models return null and fall through to the locality-based resolution.
            var profileSpecificPath = ProfileAwareDropdownResolver.ResolveDropdownProfileFile(Model);

            if (!String.IsNullOrWhiteSpace(profileSpecificPath))
            {
                return profileSpecificPath;
            }

            // A missing locality passes null to the resolver.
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

    private static DropdownValue2 Clone(DropdownValue2 value)
    {
        return DropdownUiHelper2.CloneDropdownValue(value);
    }

    private static DropdownValue2 ToFreeTextValue(string text)
    {
        return DropdownUiHelper2.ToFreeTextDropdownValue(text);
    }

    private static void UpdateComboWarningLayout(ComboBox combo, PictureBox warningIcon, int valueWidth, int warningIconSpacing, int warningIconWidth)
    {
        DropdownUiHelper2.UpdateComboWarningLayout(combo, warningIcon, valueWidth, warningIconSpacing, warningIconWidth);
    }    
   }
}
