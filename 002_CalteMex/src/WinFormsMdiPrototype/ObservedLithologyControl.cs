/*
 * Edits the observed lithology part of a specimen record with two multiline text boxes and a
 * certainty combo box filled from a JSON dropdown file. The constructor reads section settings
 * from the application settings first, because the layout built by InitializeComponent uses them
 * for positions, sizes and labels. SetModel clears the dropdown-loaded flag when the base reports
 * a dropdown or geology source change. RefreshEditorUiFromModel then reloads the combo items if
 * needed and writes the section's values into the controls while _loadingUi is set.
 * SyncCustomUiStateToSection copies the controls back into the section, creating the
 * GeologyAndContext and ObservedLithology objects on demand. When the selected combo item is
 * marked missing, a warning icon appears and the combo narrows to make room for it.
 */
using CalteMex.Entities;
using System;
using System.Collections.Generic;
using System.Drawing;
using CalteMex.UI;
using System.IO;
using System.Windows.Forms;
using WinFormsMdiPrototype;

namespace WinFormsMdiPrototype
{
    /// <summary>
    /// Serializable UI configuration for the Observed Lithology detail section control.
    /// Controls section-specific dropdown sources, labels, layout, and warning display.
    /// </summary>
    public sealed class ObservedLithologyControlSettings
    {
        /// <summary>Dropdown JSON path; defaults to the collection dropdown folder.</summary>
        public string DropdownJsonPath { get; set; } =
            CalteMex.Collections.CollectionDataPathProvider.DropdownFolder ?? string.Empty;

        /// <summary>Alternative dropdown JSON path.</summary>
        public string DefaultDropdownJsonPath { get; set; } = string.Empty;

        /// <summary>Root JSON property containing dropdown definitions.</summary>
        public string DropdownsRootPropertyName { get; set; } = "Dropdowns";

        /// <summary>Dropdown item collection property.</summary>
        public string DropdownItemsPropertyName { get; set; } = "Items";

        /// <summary>Dropdown item Id property.</summary>
        public string DropdownIdPropertyName { get; set; } = "Id";

        /// <summary>Dropdown item display label property.</summary>
        public string DropdownLabelPropertyName { get; set; } = "Label";

        /// <summary>Dropdown item description property.</summary>
        public string DropdownDescriptionPropertyName { get; set; } = "Description";

        /// <summary>Dropdown item fields collection property.</summary>
        public string DropdownFieldsPropertyName { get; set; } = "Fields";

        /// <summary>Section title displayed at the top of the control.</summary>
        public string SectionTitleText { get; set; } = "Observed Lithology";

        /// <summary>Label shown beside Description.</summary>
        public string DescriptionLabelText { get; set; } = "Description";

        /// <summary>Label shown beside Interpretation.</summary>
        public string InterpretationLabelText { get; set; } = "Interpretation";

        /// <summary>Label shown beside Certainty.</summary>
        public string CertaintyLabelText { get; set; } = "Certainty";

        /// <summary>Dropdown group key used for Certainty values.</summary>
        public string CertaintyDropdownKey { get; set; } = "ObservedLithologyCertainty";

        /// <summary>Section title font size.</summary>
        public int SectionTitleFontSize { get; set; } = 20;

        /// <summary>
        /// Adjusts the section title horizontal position.
        /// </summary>
        public int SectionTitleLeftOffset { get; set; } = -10;

        /// <summary>X offset from label X position to value X position.</summary>
        public int XValueOffset { get; set; } = 110;

        /// <summary>Initial Y position for the first row.</summary>
        public int InitialY { get; set; } = 50;

        /// <summary>Standard row height.</summary>
        public int RowHeight { get; set; } = 32;

        /// <summary>Standard text input width.</summary>
        public int ValueWidth { get; set; } = 370;

        /// <summary>Standard single-line input height.</summary>
        public int SingleLineHeight { get; set; } = 27;

        /// <summary>Standard multiline input height.</summary>
        public int DescriptionHeight { get; set; } = 100;
        /// <summary>
        /// Height of the Interpretation multiline box; Normalize resets values of 30 or less to
        /// 100, the same as DescriptionHeight.
        /// </summary>
        public int InterpretationHeight { get; set; } = 100;

        /// <summary>Total control width.</summary>
        public int ControlWidth { get; set; } = 520;

        /// <summary>Height added below the final row.</summary>
        public int ControlBottomPadding { get; set; } = 1;

        /// <summary>Spacing added below multiline controls.</summary>
        public int MultilineSpacing { get; set; } = 8;

        /// <summary>Warning icon width.</summary>
        public int WarningIconWidth { get; set; } = 18;

        /// <summary>Warning icon height.</summary>
        public int WarningIconHeight { get; set; } = 18;

        /// <summary>Warning icon spacing from combo box.</summary>
        public int WarningIconSpacing { get; set; } = 6;

        /// <summary>Warning icon vertical offset inside combo row.</summary>
        public int WarningIconYOffset { get; set; } = 4;

        /// <summary>Tooltip text for saved value missing from current dropdown.</summary>
        public string WarningToolTipText { get; set; } = "Saved value not found in current dropdown list.";

        /// <summary>Prefix shown before missing displayed text.</summary>
        public string MissingValuePrefix { get; set; } = "Displayed text:";

        /// <summary>Missing dropdown item description.</summary>
        public string MissingDropdownItemDescription { get; set; } = "Missing dropdown item";


        /// <summary>
        /// Clamps invalid runtime settings to safe positive dimensions and non-null labels.
        /// </summary>
        public void Normalize()
        {
            // Settings deserialized from JSON can carry explicit nulls, so each string falls back
            // to the same default as its initializer.
            DropdownJsonPath ??= string.Empty;
            DefaultDropdownJsonPath ??= string.Empty;
            DropdownsRootPropertyName ??= "Dropdowns";
            DropdownItemsPropertyName ??= "Items";
            DropdownIdPropertyName ??= "Id";
            DropdownLabelPropertyName ??= "Label";
            DropdownDescriptionPropertyName ??= "Description";
            DropdownFieldsPropertyName ??= "Fields";
            SectionTitleText ??= "Observed Lithology";
            DescriptionLabelText ??= "Description";
            InterpretationLabelText ??= "Interpretation";
            CertaintyLabelText ??= "Certainty";
            CertaintyDropdownKey ??= "ObservedLithologyCertainty";
            WarningToolTipText ??= "Saved value not found in current dropdown list.";
            MissingValuePrefix ??= "Displayed text:";
            MissingDropdownItemDescription ??= "Missing dropdown item";

            // Each size has a floor; a value at or below it is replaced by the default. For
            // example, a ValueWidth of 40 becomes 370, while 51 is kept. InitialY, XValueOffset,
            // SectionTitleLeftOffset and ControlBottomPadding are not checked, so negative values
            // pass through.
            if (SectionTitleFontSize <= 0) SectionTitleFontSize = 20;
            if (ValueWidth <= 50) ValueWidth = 370;
            if (SingleLineHeight <= 18) SingleLineHeight = 27;
            if (DescriptionHeight <= 30) DescriptionHeight = 100;
            if (InterpretationHeight <= 30) InterpretationHeight = 100;
            if (RowHeight <= 20) RowHeight = 32;
            if (ControlWidth <= 200) ControlWidth = 520;
            if (MultilineSpacing <= 0) MultilineSpacing = 8;
            if (WarningIconWidth <= 0) WarningIconWidth = 18;
            if (WarningIconHeight <= 0) WarningIconHeight = 18;
            // The spacing and Y offset only reject negatives, so 0 is kept, while -1 becomes 6 or
            // 4.
            if (WarningIconSpacing < 0) WarningIconSpacing = 6;
            if (WarningIconYOffset < 0) WarningIconYOffset = 4;
        }
    }

    /// <summary>
    /// Detail editor for the Observed Lithology section of a museum specimen record.
    /// </summary>
    public class ObservedLithologyControl :
        SectionEditorControlBase<MuseumSpecimenRecord, ObservedLithology>,
        ISaveRequestingEditor<MuseumSpecimenRecord>,
        IJsonSectionEditor<MuseumSpecimenRecord>
    {
        public override bool IsEditorEnabled => base.IsEditorEnabled;

        protected override bool RefreshOnEnter => false;
        /// <summary>
        /// True while model values are being pushed into the controls; the combo's
        /// SelectedIndexChanged handler returns at once in that state, so loading skips the warning
        /// update and QueueAutoSave.
        /// </summary>
        private bool _loadingUi;
        /// <summary>
        /// Set once the certainty items have been loaded into the combo; SetModel clears it on
        /// source changes so the next refresh reloads them.
        /// </summary>
        private bool _dynamicSourcesLoaded;
        private ObservedLithologyControlSettings _runtimeSettings = new();
        private readonly AppSettings _appSettings;
        public ObservedLithologyControl(MuseumSpecimenRecord specimenRecord)
        {
            // The settings must be loaded before InitializeComponent, because the layout is
            // computed from _runtimeSettings. A null record is replaced with an empty one.
            _appSettings = AppSettingsStore.Load();
            LoadControlSettings();
            InitializeComponent();
            SetModel(specimenRecord ?? new MuseumSpecimenRecord());
        }

        private void LoadControlSettings()
        {
            // Starts from defaults, so a missing ControlSettings property, a missing
            // ObservedLithologyControl property or a null value leaves the defaults in place.
            _runtimeSettings = new ObservedLithologyControlSettings();

            try
            {
                // ControlSettings is looked up by reflection on the app settings object, so this
                // works whatever type that object has, provided it exposes a public instance
                // property with that name.
                var controlSettings = _appSettings?
                    .GetType()
                    .GetProperty("ControlSettings", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)?
                    .GetValue(_appSettings);

                if (controlSettings != null)
                {
                    var property = controlSettings
                        .GetType()
                        .GetProperty("ObservedLithologyControl", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);

                    // The value may already be a typed settings object. It may also be a raw
                    // JsonElement, which is re-serialized from its raw text with default
                    // System.Text.Json options; those options match JSON property names
                    // case-sensitively.
                    if (property?.GetValue(controlSettings) is ObservedLithologyControlSettings settings)
                    {
                        _runtimeSettings = settings;
                    }
                    else if (property?.GetValue(controlSettings) is System.Text.Json.JsonElement element &&
                             element.ValueKind != System.Text.Json.JsonValueKind.Null)
                    {
                        var parsed = System.Text.Json.JsonSerializer.Deserialize<ObservedLithologyControlSettings>(element.GetRawText());
                        if (parsed != null)
                        {
                            _runtimeSettings = parsed;
                        }
                    }
                }
            }
            catch
            {
                // Any reflection or deserialization error falls back to the defaults instead of
                // stopping construction.
                _runtimeSettings = new ObservedLithologyControlSettings();
            }

            // Runs on every path, so the layout never sees null labels or undersized dimensions.
            _runtimeSettings.Normalize();
        }

        /// <summary>
        /// Returns the current control configuration for common settings persistence or tuning tools.
        /// </summary>
        public ObservedLithologyControlSettings GetControlSettings()
        {
            // Returns the live instance, not a copy, so a caller's edits change what this control
            // reads from then on.
            _runtimeSettings.Normalize();
            return _runtimeSettings;
        }

        /// <summary>
        /// Applies section-specific dropdown and label settings.
        /// </summary>
        public void ApplyControlSettings(ObservedLithologyControlSettings settings)
        {
            // Only later reads see the new values, such as dropdown loading and warning text or
            // spacing. The layout was fixed in the constructor, and _dynamicSourcesLoaded is not
            // cleared, so a new dropdown key applies after the next source-change reload.
            _runtimeSettings = settings ?? new ObservedLithologyControlSettings();
            _runtimeSettings.Normalize();
        }

        /// <summary>
        /// Creates the binder for the Observed Lithology section.
        /// </summary>
        protected override TextBoxBinder<MuseumSpecimenRecord, ObservedLithology> CreateBinder()
        {
            // The getter yields null when GeologyAndContext is absent. The setter creates
            // GeologyAndContext first so the section has a parent to be stored on.
            return new TextBoxBinder<MuseumSpecimenRecord, ObservedLithology>(
                record => record.GeologyAndContext?.ObservedLithology,
                (record, section) =>
                {
                    record.GeologyAndContext ??= new GeologyAndContext();
                    record.GeologyAndContext.ObservedLithology = section;
                });
        }

        protected override void ConfigureBindings(
            TextBoxBinder<MuseumSpecimenRecord, ObservedLithology> binder)
        {
            // Text binding
            binder.Bind(val_Description, s => s.Description);
            // Only the two text boxes go through the binder; certainty is written back in
            // SyncCustomUiStateToSection.
            binder.Bind(val_Interpretation, s => s.Interpretation);
        }

        public override void SetModel(MuseumSpecimenRecord model)
        {
            if (CurrentRecordSourceChanges.DropdownSourceChanged ||
            CurrentRecordSourceChanges.GeologySourceChanged)
            {
                // The flag is cleared before the base call, so any refresh that follows reloads
                // the certainty items from the possibly different dropdown file.
                _dynamicSourcesLoaded = false;
            }

            base.SetModel(model);
        }

        protected override void RefreshEditorUiFromModel()
        {
            // In the designer this returns without reading dropdown files or changing control
            // values.
            if (System.ComponentModel.LicenseManager.UsageMode ==
                System.ComponentModel.LicenseUsageMode.Designtime)
            {
                return;
            }

            // The items must be in the combo before the saved value can be matched against them.
            EnsureDynamicSourcesLoaded();

            _loadingUi = true;
            try
            {
                var section = GetSectionOrNull();

                val_Description.Text = section?.Description ?? string.Empty;
                val_Interpretation.Text = section?.Interpretation ?? string.Empty;

                // A null Certainty is passed through when the section is missing, and
                // DropdownUiHelper2 decides the resulting selection.
                BindComboFromJson(
                    cbo_Certainty,
                    picWarn_Certainty,
                    section?.Certainty,
                    _runtimeSettings.ValueWidth);
            }
            finally
            {
                // Cleared in finally so an exception during loading cannot leave the combo handler
                // suppressed.
                _loadingUi = false;
            }
        }

        protected override void SyncCustomUiStateToSection()
        {
            // Returns early only when there is no model; otherwise the section chain is created so
            // that edits on a record without geology data are kept.
            var section = GetOrCreateSection();
            if (section == null)
            {
                return;
            }

            section.Description = val_Description.Text;
            section.Interpretation = val_Interpretation.Text;
            // Converts the selected combo item back to a DropdownValue2 through DropdownUiHelper2,
            // which also covers a missing saved item still shown in the list.
            section.Certainty = DropdownUiHelper2.GetSelectedDropdownValue(cbo_Certainty);
        }

        protected override ObservedLithology GetSectionOrNull()
        {
            return Model?.GeologyAndContext?.ObservedLithology;
        }

        protected override ObservedLithology GetOrCreateSection()
        {
            // Without a model there is nothing to attach a section to, so null is returned instead
            // of creating objects.
            if (Model == null)
            {
                return null;
            }

            Model.GeologyAndContext ??= new GeologyAndContext();
            Model.GeologyAndContext.ObservedLithology ??= new ObservedLithology();

            return Model.GeologyAndContext.ObservedLithology;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The container owns the binding sources and the tooltip created in
                // InitializeComponent.
                components?.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the rows from top to bottom with a running y. With defaults, y starts at 50.
        /// Description adds 100 plus 8 spacing, giving 158. Interpretation gives 266, and the combo
        /// row adds RowHeight 32, giving 298. The control height is then 298 + 1 = 299, unless
        /// _fix_Height is set, in which case _Height is used.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();

            museumSpecimenRecordBindingSource = new BindingSource(components);
            museumSpecimenRecordBindingSource1 = new BindingSource(components);
            warningToolTip = new ToolTip(components);

            SectionTitle = new Label();
            lbl_Description = new Label();
            val_Description = new TextBox();
            lbl_Interpretation = new Label();
            val_Interpretation = new TextBox();
            lbl_Certainty = new Label();
            cbo_Certainty = new ComboBox();
            picWarn_Certainty = CreateWarningIcon();

            int xLabel = x_Label_Position;
            int y = _runtimeSettings.InitialY;
            int xValue = _runtimeSettings.XValueOffset + xLabel;
            int row = _runtimeSettings.RowHeight;
            int single = _runtimeSettings.SingleLineHeight;
            Size valueSize = new Size(_runtimeSettings.ValueWidth, single);

            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource).BeginInit();
            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource1).BeginInit();
            SuspendLayout();

            museumSpecimenRecordBindingSource.DataSource = typeof(MuseumSpecimenRecord);
            museumSpecimenRecordBindingSource1.DataSource = typeof(MuseumSpecimenRecord);

            SectionTitle.AutoSize = true;
            SectionTitle.Font = new Font("Segoe UI", _runtimeSettings.SectionTitleFontSize);
            SectionTitle.Location = new Point(
                x_Label_Position + _runtimeSettings.SectionTitleLeftOffset,
                0);
            SectionTitle.Name = "ObservedLithology";
            SectionTitle.Text = _runtimeSettings.SectionTitleText;
            SetToolTip(components, SectionTitle, SectionTitle.Name);

            void AddTextRow(Label lbl, TextBox val, string text, int tab, bool multiline = false, int height = 27)
            {
                lbl.AutoSize = true;
                lbl.Location = new Point(xLabel, y);
                lbl.Text = text;

                val.Location = new Point(xValue, y - 2);
                val.Size = multiline ? new Size(valueSize.Width, height) : valueSize;
                val.TabIndex = tab;
                val.Multiline = multiline;
                val.TextChanged += Generic_TextBox_TextChanged;

                Controls.Add(lbl);
                Controls.Add(val);

                y += multiline ? height + _runtimeSettings.MultilineSpacing : row;
            }

            void AddComboRow(Label lbl, ComboBox cbo, PictureBox picWarn, string text, int tab, int originalWidth)
            {
                lbl.AutoSize = true;
                lbl.Location = new Point(xLabel, y + 3);
                lbl.Text = text;

                cbo.Location = new Point(xValue, y);
                cbo.Size = valueSize;
                cbo.DropDownStyle = ComboBoxStyle.DropDownList;
                cbo.TabIndex = tab;
                cbo.DisplayMember = "Label";
                cbo.ValueMember = "Id";
                cbo.SelectedIndexChanged += (_, __) =>
                {
                    if (_loadingUi)
                    {
                        return;
                    }

                    picWarn.Visible = cbo.SelectedItem is DropdownItem2 valueItem && valueItem.IsMissing;

                    if (picWarn.Visible)
                    {
                        if (cbo.SelectedItem is DropdownItem2 missingItem)
                        {
                            string helpText =
                                $"{_runtimeSettings.WarningToolTipText}{Environment.NewLine}" +
                                $"{_runtimeSettings.MissingValuePrefix} {missingItem.Label}";

                            warningToolTip.SetToolTip(
                                picWarn,
                                ToolTipTextFormatter.Wrap(
                                    helpText,
                                    72));
                        }
                    }

                    UpdateComboWarningLayout(
                        cbo,
                        picWarn,
                        originalWidth,
                        _runtimeSettings.WarningIconSpacing,
                        _runtimeSettings.WarningIconWidth);

                    QueueAutoSave(true);
                };

                picWarn.Visible = false;
                UpdateComboWarningLayout(
                    cbo,
                    picWarn,
                    originalWidth,
                    _runtimeSettings.WarningIconSpacing,
                    _runtimeSettings.WarningIconWidth);

                Controls.Add(lbl);
                Controls.Add(cbo);
                Controls.Add(picWarn);

                y += row;
            }

            AddTextRow(lbl_Description, val_Description, _runtimeSettings.DescriptionLabelText, 1, multiline: true, height: _runtimeSettings.DescriptionHeight);
            AddTextRow(lbl_Interpretation, val_Interpretation, _runtimeSettings.InterpretationLabelText, 2, multiline: true, height: _runtimeSettings.InterpretationHeight);
            AddComboRow(lbl_Certainty, cbo_Certainty, picWarn_Certainty, _runtimeSettings.CertaintyLabelText, 3, _runtimeSettings.ValueWidth);

            Controls.Add(SectionTitle);

            Name = "ObservedLithologyControl";
            Size = new Size(_runtimeSettings.ControlWidth, _fix_Height ? _Height : y + _runtimeSettings.ControlBottomPadding);

            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource).EndInit();
            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        private System.ComponentModel.IContainer components;
        private Label SectionTitle;
        private BindingSource museumSpecimenRecordBindingSource;
        private BindingSource museumSpecimenRecordBindingSource1;
        private ToolTip warningToolTip;
        private Label lbl_Description;
        private TextBox val_Description;
        private Label lbl_Interpretation;
        private TextBox val_Interpretation;

        private Label lbl_Certainty;
        private ComboBox cbo_Certainty;
        private PictureBox picWarn_Certainty;

        /// <summary>
        /// Loads the certainty items at most once per source change, which avoids re-reading the
        /// JSON file on every refresh.
        /// </summary>
        private void EnsureDynamicSourcesLoaded()
        {
            if (_dynamicSourcesLoaded)
            {
                return;
            }

            // An empty list comes back when the file is missing or unreadable, which leaves the
            // combo with no items.
            DropdownUiHelper2.ReloadComboItems(cbo_Certainty, LoadDropdownItems(_runtimeSettings.CertaintyDropdownKey));
            _dynamicSourcesLoaded = true;
        }

        private PictureBox CreateWarningIcon()
        {
            // The icon starts hidden; it is shown and laid out only when a missing item is
            // selected.
            var pic = new PictureBox
            {
                Size = new Size(_runtimeSettings.WarningIconWidth, _runtimeSettings.WarningIconHeight),
                SizeMode = PictureBoxSizeMode.StretchImage,
                Image = SystemIcons.Warning.ToBitmap(),
                Visible = false,
                TabStop = false
            };

            // warningToolTip must already exist, which InitializeComponent ensures by creating it
            // before calling this method.
            warningToolTip.SetToolTip(
                pic,
                ToolTipTextFormatter.Wrap(
                    _runtimeSettings.WarningToolTipText,
                    72));

            return pic;
        }

        private void BindComboFromJson(ComboBox cbo, PictureBox picWarn, DropdownValue2 value, int originalWidth)
        {
            // The helper selects the matching item and sets the icon's visibility and layout. If
            // the icon ends up visible, the generic tooltip is replaced with one that also shows
            // the missing item's label.
            DropdownUiHelper2.SyncComboFromDropdownValue(
                cbo,
                picWarn,
                value,
                originalWidth,
                _runtimeSettings.WarningIconSpacing,
                _runtimeSettings.WarningIconWidth);

            if (picWarn.Visible && cbo.SelectedItem is DropdownItem2 item)
            {
                warningToolTip.SetToolTip(
                    picWarn,
                    ToolTipTextFormatter.Wrap(
                        $"{_runtimeSettings.WarningToolTipText}{Environment.NewLine}" +
                        $"{_runtimeSettings.MissingValuePrefix} {item.Label}",
                        72));
            }
        }

        private List<DropdownItem2> LoadDropdownItems(string key)
        {
            try
            {
                // A null path, from a failed resolve, is handled by the whitespace check below.
                var dropdownPath = ResolveDropdownJsonPath();

                if (string.IsNullOrWhiteSpace(dropdownPath) || !File.Exists(dropdownPath))
                {
                    return new List<DropdownItem2>();
                }

                // The JSON property names come from settings, so files with different field names
                // can be read without code changes.
                return GenericDropdownLoader.LoadDropdownItems(
                    dropdownPath,
                    key,
                    new DropdownDataSourceOptions
                    {
                        DropdownsPropertyName = _runtimeSettings.DropdownsRootPropertyName,
                        ItemsPropertyName = _runtimeSettings.DropdownItemsPropertyName,
                        IdPropertyName = _runtimeSettings.DropdownIdPropertyName,
                        LabelPropertyName = _runtimeSettings.DropdownLabelPropertyName,
                        DescriptionPropertyName = _runtimeSettings.DropdownDescriptionPropertyName,
                        FieldsPropertyName = _runtimeSettings.DropdownFieldsPropertyName
                    });
            }
            catch
            {
                // Any read or parse error yields an empty list instead of an exception during
                // refresh.
                return new List<DropdownItem2>();
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Queued with BeginInvoke so the layout pass runs on the UI thread after the
            // handle-creation call has returned.
            BeginInvoke(new Action(ApplyInitialWarningLayout));
        }

        private void ApplyInitialWarningLayout()
        {
            // Uses ValueWidth as the full width, matching the width passed when the combo row was
            // built.
            UpdateComboWarningLayout(
                cbo_Certainty,
                picWarn_Certainty,
                _runtimeSettings.ValueWidth,
                _runtimeSettings.WarningIconSpacing,
                _runtimeSettings.WarningIconWidth);
        }

        private string ResolveDropdownJsonPath()
        {
            try
            {
                // A profile-specific dropdown file takes priority over all others.
                string profileDropdownPath = CalteMex.ProfileSupport.ProfileAwareDropdownResolver.ResolveDropdownProfileFile(Model);
                if (!string.IsNullOrWhiteSpace(profileDropdownPath))
                {
                    return profileDropdownPath;
                }

                // Otherwise the path comes from the dropdown folder and the locality label, which
                // may be null when any link in the chain is missing.
                string localityLabel = Model?.GeologyAndContext?.Lithostratigraphy?.Locality?.Label;
                return GenericDropdownLoader.ResolveDropdownJsonPath(
                    CalteMex.Collections.CollectionDataPathProvider.DropdownFolder,
                    localityLabel);
            }
            catch
            {
                // A resolver exception becomes null, which LoadDropdownItems treats as no file.
                return null;
            }
        }


        /// <summary>
        /// Splits the original combo width between the combo and the icon. With 370 width, 6
        /// spacing and an 18-wide icon, a visible icon leaves the combo at 346 with the icon just
        /// to its right.
        /// </summary>
        public static void UpdateComboWarningLayout(
            ComboBox cbo,
            PictureBox picWarn,
            int originalWidth,
            int warningSpacing,
            int warningWidth)
        {
            if (picWarn.Visible)
            {
                // Spacing and icon width come out of the original width, so together the combo and
                // icon fill exactly the width of the combo alone.
                cbo.Width = originalWidth - warningSpacing - warningWidth;
            }
            else
            {
                cbo.Width = originalWidth;
            }

            // The icon is placed even when hidden, so it is already in position when it later
            // becomes visible.
            picWarn.Left = cbo.Right + warningSpacing;
            // Centres the icon on the combo's height with integer division; a 23-high combo and an
            // 18-high icon give an offset of 2. Math.Max keeps a taller icon from moving above the
            // combo's top.
            picWarn.Top = cbo.Top + Math.Max(0, (cbo.Height - picWarn.Height) / 2);
            picWarn.BringToFront();
        }
    }
}
