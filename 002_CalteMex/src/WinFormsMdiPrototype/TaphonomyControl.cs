/*
 * Edits the taphonomy section of a museum specimen record through a summary text box and a set of
 * drop-down fields whose choices come from a JSON file picked by the record's profile or locality.
 * Settings are read before the layout is built, because every position, label and optional-row
 * flag comes from them. A refresh loads the drop-down lists once per source and then pushes the
 * section's values into the controls while handlers are muted. A user's pick shows a warning icon
 * when the stored value is missing from the list, and then queues an autosave. A save copies the
 * combo values back, skipping rows that settings hide.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.ProfileSupport;
using CalteMex.UI;

namespace WinFormsMdiPrototype
{
    public class TaphonomyControl :
        SectionEditorControlBase<MuseumSpecimenRecord, Taphonomy>,
        ISaveRequestingEditor<MuseumSpecimenRecord>,
        IJsonSectionEditor<MuseumSpecimenRecord>
    {
        /// <summary>
        /// Owns the binding sources and the tooltip created with it, and is disposed in Dispose.
        /// </summary>
        private IContainer components;
        private BindingSource museumSpecimenRecordBindingSource;
        private BindingSource museumSpecimenRecordBindingSource1;
        private Label SectionTitle;
        /// <summary>
        /// One tooltip is shared by every warning icon; each icon's text is replaced whenever its
        /// combo shows a missing value.
        /// </summary>
        private ToolTip warningToolTip;
        private Label lbl_Summary;
        private TextBox val_Summary;
        private Label lbl_Evaluator;
        private ComboBox cbo_Evaluator;
        private PictureBox picWarn_Evaluator;
        private Label lbl_TransportOrigin;
        private ComboBox cbo_TransportOrigin;
        private PictureBox picWarn_TransportOrigin;
        private Label lbl_OccurrencePosition;
        private ComboBox cbo_OccurrencePosition;
        private PictureBox picWarn_OccurrencePosition;
        private Label lbl_Articulation;
        private ComboBox cbo_Articulation;
        private PictureBox picWarn_Articulation;
        private Label lbl_Fragmentation;
        private ComboBox cbo_Fragmentation;
        private PictureBox picWarn_Fragmentation;
        private Label lbl_Abrasion;
        private ComboBox cbo_Abrasion;
        private PictureBox picWarn_Abrasion;
        private Label lbl_Compression;
        private ComboBox cbo_Compression;
        private PictureBox picWarn_Compression;
        private Label lbl_PreferentialOrientation;
        private ComboBox cbo_PreferentialOrientation;
        private PictureBox picWarn_PreferentialOrientation;
        private Label lbl_Preservation3D;
        private ComboBox cbo_Preservation3D;
        private PictureBox picWarn_Preservation3D;
        private Label lbl_Preservation2D;
        private ComboBox cbo_Preservation2D;
        private PictureBox picWarn_Preservation2D;
        private Label lbl_Alteration;
        private ComboBox cbo_Alteration;
        private PictureBox picWarn_Alteration;

        /// <summary>
        /// Set during programmatic refreshes so combo SelectedIndexChanged handlers do not redraw
        /// warnings or queue autosaves for values the code itself set.
        /// </summary>
        private bool _loadingUi = false;
        /// <summary>
        /// Caches the drop-down lists; SetModel clears it when the source or the resolved JSON path
        /// changes, forcing the next refresh to reread the file.
        /// </summary>
        private bool _dynamicSourcesLoaded = false;

        private TaphonomyControlSettings _runtimeSettings =
            TaphonomyControlSettings.CreateDefault();

        /// <summary>
        /// Refers to the same instance as _runtimeSettings after loading or ApplySettings, so both
        /// names always read the same values.
        /// </summary>
        private TaphonomyControlSettings _controlSettings;

        public override bool IsEditorEnabled => base.IsEditorEnabled;
        /// <summary>
        /// Returns false to the base class, so entering the control does not by itself repopulate
        /// the fields.
        /// </summary>
        protected override bool RefreshOnEnter => false;

        /// <summary>
        /// The last resolved drop-down file path, compared in SetModel to detect a switch to
        /// another file.
        /// </summary>
        private string _lastDropdownJsonPath;

        public TaphonomyControl(MuseumSpecimenRecord specimenRecord)
        {
            // Must run before InitializeComponent, which reads _controlSettings for fonts,
            // positions, labels and the Show flags.
            LoadRuntimeSettingsFromAppSettings();
            InitializeComponent();
            // A null record is replaced by an empty one, so the editor always has a model.
            SetModel(specimenRecord ?? new MuseumSpecimenRecord());
        }

        /// <summary>
        /// Reads this control's settings from app settings by reflection, through a public
        /// ControlSettings object and its TaphonomyControl property. The property value is used
        /// directly if it is already typed, or deserialized if it arrived as a raw JsonElement.
        /// </summary>
        private void LoadRuntimeSettingsFromAppSettings()
        {
            _runtimeSettings = TaphonomyControlSettings.CreateDefault();

            try
            {
                var appSettings = AppSettingsStore.Load();

                object? controlSettingsObject = appSettings?
                    .GetType()
                    .GetProperty("ControlSettings", BindingFlags.Public | BindingFlags.Instance)?
                    .GetValue(appSettings);

                if (controlSettingsObject != null)
                {
                    PropertyInfo? taphonomyProperty = controlSettingsObject
                        .GetType()
                        .GetProperty("TaphonomyControl", BindingFlags.Public | BindingFlags.Instance);

                    var typedSettings = taphonomyProperty?
                        .GetValue(controlSettingsObject) as TaphonomyControlSettings;

                    if (typedSettings != null)
                    {
                        // A typed value is used as is, with no copy, so Normalize below also
                        // changes the object held by the app settings.
                        _runtimeSettings = typedSettings;
                    }
                    else
                    {
                        object? rawSettings = taphonomyProperty?.GetValue(controlSettingsObject);

                        if (rawSettings is JsonElement jsonElement &&
                            jsonElement.ValueKind != JsonValueKind.Null)
                        {
                            TaphonomyControlSettings? deserialized =
                                JsonSerializer.Deserialize<TaphonomyControlSettings>(
                                    jsonElement.GetRawText());

                            if (deserialized != null)
                            {
                                _runtimeSettings = deserialized;
                            }
                        }
                    }
                }
            }
            catch
            {
                // Any failure in loading, reflection or deserializing falls back to defaults
                // rather than stopping construction.
                _runtimeSettings = TaphonomyControlSettings.CreateDefault();
            }

            // Runs on every path, defaults included, so later code can rely on normalized values.
            _runtimeSettings.Normalize();
            _controlSettings = _runtimeSettings;
        }

        /// <summary>
        /// Null gives defaults. Only the settings fields change here; later refreshes, saves and
        /// warning layouts read the new values.
        /// </summary>
        public void ApplySettings(TaphonomyControlSettings settings)
        {
            _runtimeSettings = settings ?? TaphonomyControlSettings.CreateDefault();
            _runtimeSettings.Normalize();
            _controlSettings = _runtimeSettings;
        }

        /// <summary>
        /// Returns the live instance, not a copy, so a caller's changes affect this control.
        /// </summary>
        public TaphonomyControlSettings GetControlSettings()
        {
            _runtimeSettings.Normalize();
            return _runtimeSettings;
        }

        /// <summary>
        /// The binder reads the section without creating it, and creates the parent
        /// TaphonomyAndPaleoecology only when it has to attach a new section.
        /// </summary>
        protected override TextBoxBinder<MuseumSpecimenRecord, Taphonomy> CreateBinder()
        {
            return new TextBoxBinder<MuseumSpecimenRecord, Taphonomy>(
                getSection: model => model.TaphonomyAndPaleoecology?.Taphonomy,
                setSectionIfMissing: (model, section) =>
                {
                    if (model.TaphonomyAndPaleoecology == null)
                        model.TaphonomyAndPaleoecology = new TaphonomyAndPaleoecology();

                    model.TaphonomyAndPaleoecology.Taphonomy = section;
                });
        }

        protected override void ConfigureBindings(TextBoxBinder<MuseumSpecimenRecord, Taphonomy> binder)
        {
            // Only the summary goes through the binder; the combos are written in
            // SyncCustomUiStateToSection.
            binder.Bind(val_Summary, s => s.Summary);
        }

        public override void SetModel(MuseumSpecimenRecord model)
        {
            // Read before base.SetModel, so clearing the cache first lets any refresh during the
            // base call reload the lists.
            bool sourceChanged = CurrentRecordSourceChanges.DropdownSourceChanged;

            if (sourceChanged)
            {
                _dynamicSourcesLoaded = false;
            }

            base.SetModel(model);

            string newDropdownJsonPath = GetDynamicJsonPath();

            // Compared case-insensitively. On the first call the stored path is null, so a
            // non-null new path counts as a change; two nulls compare equal and do not.
            bool folderChanged =
                !string.Equals(
                    _lastDropdownJsonPath,
                    newDropdownJsonPath,
                    StringComparison.OrdinalIgnoreCase);

            _lastDropdownJsonPath = newDropdownJsonPath;

            // If the source flag already forced a reload, this second refresh is skipped.
            if (folderChanged && !sourceChanged)
            {
                _dynamicSourcesLoaded = false;
                SafeRefreshFromModel();
            }
        }

        protected override void RefreshEditorUiFromModel()
        {
            // Stops the designer from reading files or settings while the control is drawn at
            // design time.
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
                return;

            // Does nothing when the lists are cached, so most refreshes only resync values.
            LoadDynamicDropdownSources();

            // Raised before any combo is touched and lowered in finally, so an exception cannot
            // leave user changes ignored.
            _loadingUi = true;
            try
            {
                var section = GetSectionOrNull();

                val_Summary.Text = section?.Summary ?? string.Empty;

                // The first four rows are always present; the rest are synced only when their Show
                // flag is on, matching the rows InitializeComponent added.
                SyncComboFromDropdownValue(
                    cbo_Evaluator,
                    picWarn_Evaluator,
                    section?.Evaluator,
                    _controlSettings.ValueWidth);

                SyncComboFromDropdownValue(
                    cbo_TransportOrigin,
                    picWarn_TransportOrigin,
                    section?.TransportOrigin,
                    _controlSettings.ValueWidth);

                SyncComboFromDropdownValue(
                    cbo_OccurrencePosition,
                    picWarn_OccurrencePosition,
                    section?.OccurrencePosition,
                    _controlSettings.ValueWidth);

                SyncComboFromDropdownValue(
                    cbo_Articulation,
                    picWarn_Articulation,
                    section?.Articulation,
                    _controlSettings.ValueWidth);

                if (_controlSettings.ShowFragmentation)
                {
                    SyncComboFromDropdownValue(
                        cbo_Fragmentation,
                        picWarn_Fragmentation,
                        section?.Fragmentation,
                        _controlSettings.ValueWidth);
                }

                if (_controlSettings.ShowAbrasion)
                {
                    SyncComboFromDropdownValue(
                        cbo_Abrasion,
                        picWarn_Abrasion,
                        section?.Abrasion,
                        _controlSettings.ValueWidth);
                }

                if (_controlSettings.ShowCompression)
                {
                    SyncComboFromDropdownValue(
                        cbo_Compression,
                        picWarn_Compression,
                        section?.Compression,
                        _controlSettings.ValueWidth);
                }

                if (_controlSettings.ShowPreferentialOrientation)
                {
                    SyncComboFromDropdownValue(
                        cbo_PreferentialOrientation,
                        picWarn_PreferentialOrientation,
                        section?.PreferentialOrientation,
                        _controlSettings.ValueWidth);
                }

                if (_controlSettings.ShowPreservation3D)
                {
                    SyncComboFromDropdownValue(
                        cbo_Preservation3D,
                        picWarn_Preservation3D,
                        section?.Preservation3D,
                        _controlSettings.ValueWidth);
                }

                if (_controlSettings.ShowPreservation2D)
                {
                    SyncComboFromDropdownValue(
                        cbo_Preservation2D,
                        picWarn_Preservation2D,
                        section?.Preservation2D,
                        _controlSettings.ValueWidth);
                }

                if (_controlSettings.ShowAlteration)
                {
                    SyncComboFromDropdownValue(
                        cbo_Alteration,
                        picWarn_Alteration,
                        section?.Alteration,
                        _controlSettings.ValueWidth);
                }
            }
            finally
            {
                _loadingUi = false;
            }
        }

        /// <summary>
        /// Hidden rows are not written, so values already stored for those fields stay in the
        /// record unchanged.
        /// </summary>
        protected override void SyncCustomUiStateToSection()
        {
            var section = GetOrCreateSection();
            // GetOrCreateSection returns null only when there is no model.
            if (section == null) return;

            section.Summary = val_Summary.Text;

            section.Evaluator = cbo_Evaluator.GetSelectedDropdownValue();
            section.TransportOrigin = cbo_TransportOrigin.GetSelectedDropdownValue();
            section.OccurrencePosition = cbo_OccurrencePosition.GetSelectedDropdownValue();
            section.Articulation = cbo_Articulation.GetSelectedDropdownValue();

            if (_controlSettings.ShowFragmentation)
                section.Fragmentation = cbo_Fragmentation.GetSelectedDropdownValue();

            if (_controlSettings.ShowAbrasion)
                section.Abrasion = cbo_Abrasion.GetSelectedDropdownValue();

            if (_controlSettings.ShowCompression)
                section.Compression = cbo_Compression.GetSelectedDropdownValue();

            if (_controlSettings.ShowPreferentialOrientation)
                section.PreferentialOrientation = cbo_PreferentialOrientation.GetSelectedDropdownValue();

            if (_controlSettings.ShowPreservation3D)
                section.Preservation3D = cbo_Preservation3D.GetSelectedDropdownValue();

            if (_controlSettings.ShowPreservation2D)
                section.Preservation2D = cbo_Preservation2D.GetSelectedDropdownValue();

            if (_controlSettings.ShowAlteration)
                section.Alteration = cbo_Alteration.GetSelectedDropdownValue();
        }

        protected override Taphonomy GetSectionOrNull()
        {
            return Model?.TaphonomyAndPaleoecology?.Taphonomy;
        }

        protected override Taphonomy GetOrCreateSection()
        {
            // With no model there is nothing to attach to; the null! return is checked by
            // SyncCustomUiStateToSection.
            if (Model == null) return null!;

            // Creates the missing parent and section in order, so the returned section is always
            // attached to the model.
            Model.TaphonomyAndPaleoecology ??= new TaphonomyAndPaleoecology();
            Model.TaphonomyAndPaleoecology.Taphonomy ??= new Taphonomy();

            return Model.TaphonomyAndPaleoecology.Taphonomy;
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
        /// Builds the layout once from _controlSettings, with a running y that each row advances:
        /// the multiline summary by SummaryHeight plus MultilineExtraSpacing, and each combo by
        /// RowHeight. For example, with StartY 40, SummaryHeight 60, extra spacing 10, RowHeight 30
        /// and only the four fixed combos, y ends at 40 + 70 + 120 = 230, and the height is 230
        /// plus ControlBottomPadding unless _fix_Height picks _Height. Optional rows are still
        /// constructed but added to Controls only when their Show flag is on. warningToolTip is
        /// created before the icons because CreateWarningPictureBox uses it.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();

            museumSpecimenRecordBindingSource =
                new BindingSource(components);
            museumSpecimenRecordBindingSource1 =
                new BindingSource(components);
            warningToolTip = new ToolTip(components);

            SectionTitle = new Label();
            lbl_Summary = new Label();
            val_Summary = new TextBox();
            lbl_Evaluator = new Label();
            cbo_Evaluator = new ComboBox();
            picWarn_Evaluator = CreateWarningPictureBox();
            lbl_TransportOrigin = new Label();
            cbo_TransportOrigin = new ComboBox();
            picWarn_TransportOrigin = CreateWarningPictureBox();
            lbl_OccurrencePosition = new Label();
            cbo_OccurrencePosition = new ComboBox();
            picWarn_OccurrencePosition = CreateWarningPictureBox();
            lbl_Articulation = new Label();
            cbo_Articulation = new ComboBox();
            picWarn_Articulation = CreateWarningPictureBox();
            lbl_Fragmentation = new Label();
            cbo_Fragmentation = new ComboBox();
            picWarn_Fragmentation = CreateWarningPictureBox();
            lbl_Abrasion = new Label();
            cbo_Abrasion = new ComboBox();
            picWarn_Abrasion = CreateWarningPictureBox();
            lbl_Compression = new Label();
            cbo_Compression = new ComboBox();
            picWarn_Compression = CreateWarningPictureBox();
            lbl_PreferentialOrientation = new Label();
            cbo_PreferentialOrientation = new ComboBox();
            picWarn_PreferentialOrientation = CreateWarningPictureBox();
            lbl_Preservation3D = new Label();
            cbo_Preservation3D = new ComboBox();
            picWarn_Preservation3D = CreateWarningPictureBox();
            lbl_Preservation2D = new Label();
            cbo_Preservation2D = new ComboBox();
            picWarn_Preservation2D = CreateWarningPictureBox();
            lbl_Alteration = new Label();
            cbo_Alteration = new ComboBox();
            picWarn_Alteration = CreateWarningPictureBox();

            ((ISupportInitialize)museumSpecimenRecordBindingSource).BeginInit();
            ((ISupportInitialize)museumSpecimenRecordBindingSource1).BeginInit();
            SuspendLayout();

            museumSpecimenRecordBindingSource.DataSource = typeof(MuseumSpecimenRecord);
            museumSpecimenRecordBindingSource1.DataSource = typeof(MuseumSpecimenRecord);

            SectionTitle.AutoSize = true;
            SectionTitle.Font = new Font(
                _controlSettings.SectionTitleFontFamily,
                _controlSettings.SectionTitleFontSize);
            SectionTitle.Location = new Point(
                x_Label_Position + _controlSettings.SectionTitleOffsetX,
                _controlSettings.SectionTitleY);
            SectionTitle.Name = _controlSettings.SectionTitleName;
            SectionTitle.Text = _controlSettings.SectionTitleText;

            SetToolTip(components!, SectionTitle, SectionTitle.Name);

            int xLabel = x_Label_Position;
            int xValue = _controlSettings.ValueLeftOffsetFromLabel + x_Label_Position;
            int y = _controlSettings.StartY;
            int row = _controlSettings.RowHeight;
            var comboSize = new Size(
                _controlSettings.ValueWidth,
                _controlSettings.ValueHeight);

            void AddTextLine(
                Label label,
                TextBox textbox,
                string labelText,
                int tabIndex,
                bool multiline = false,
                int textBoxHeight = 27)
            {
                label.AutoSize = true;
                label.Location = new Point(xLabel, y);
                label.Text = labelText;

                textbox.Location = new Point(
                    xValue,
                    y + _controlSettings.ValueControlOffsetY);

                textbox.Size = multiline
                    ? new Size(comboSize.Width, textBoxHeight)
                    : comboSize;

                textbox.TabIndex = tabIndex;
                textbox.Multiline = multiline;
                textbox.TextChanged += Generic_TextBox_TextChanged;

                Controls.Add(label);
                Controls.Add(textbox);

                y += multiline
                    ? textBoxHeight + _controlSettings.MultilineExtraSpacing
                    : row;
            }

            void AddComboLine(
                Label label,
                ComboBox combo,
                PictureBox picWarn,
                string labelText,
                int tabIndex,
                int originalWidth)
            {
                label.AutoSize = true;
                label.Location = new Point(
                    xLabel,
                    y + _controlSettings.LabelComboOffsetY);
                label.Text = labelText;

                combo.Location = new Point(xValue, y);
                combo.Size = comboSize;
                combo.DropDownStyle = _controlSettings.ComboDropDownStyle;
                combo.TabIndex = tabIndex;
                combo.DisplayMember = "Label";
                combo.ValueMember = "Id";

                combo.SelectedIndexChanged += (_, _) =>
                {
                    if (_loadingUi) return;

                    picWarn.Visible =
                        combo.SelectedItem is DropdownItem2 item &&
                        item.IsMissing;

                    if (picWarn.Visible)
                    {
                        if (combo.SelectedItem is DropdownItem2 selectedItem)
                        {
                            warningToolTip.SetToolTip(
                                picWarn,
                                ToolTipTextFormatter.Wrap(
                                    _controlSettings.WarningToolTipText +
                                    Environment.NewLine +
                                    _controlSettings.MissingValuePrefix +
                                    " " +
                                    selectedItem.Label,
                                    72));
                        }
                    }

                    UpdateComboWarningLayout(
                        combo,
                        picWarn,
                        originalWidth,
                        _controlSettings.WarningIconSpacing,
                        _controlSettings.WarningIconWidth);
                    QueueAutoSave();
                };

                picWarn.Visible = false;
                UpdateComboWarningLayout(
                    combo,
                    picWarn,
                    originalWidth,
                    _controlSettings.WarningIconSpacing,
                    _controlSettings.WarningIconWidth);

                Controls.Add(label);
                Controls.Add(combo);
                Controls.Add(picWarn);

                y += row;
            }

            AddTextLine(
                lbl_Summary,
                val_Summary,
                _controlSettings.SummaryLabel,
                1,
                multiline: true,
                textBoxHeight: _controlSettings.SummaryHeight);

            AddComboLine(
                lbl_Evaluator,
                cbo_Evaluator,
                picWarn_Evaluator,
                _controlSettings.EvaluatorLabel,
                2,
                _controlSettings.ValueWidth);

            AddComboLine(
                lbl_TransportOrigin,
                cbo_TransportOrigin,
                picWarn_TransportOrigin,
                _controlSettings.TransportOriginLabel,
                10,
                _controlSettings.ValueWidth);

            AddComboLine(
                lbl_OccurrencePosition,
                cbo_OccurrencePosition,
                picWarn_OccurrencePosition,
                _controlSettings.OccurrencePositionLabel,
                20,
                _controlSettings.ValueWidth);

            AddComboLine(
                lbl_Articulation,
                cbo_Articulation,
                picWarn_Articulation,
                _controlSettings.ArticulationLabel,
                30,
                _controlSettings.ValueWidth);

            if (_controlSettings.ShowFragmentation)
            {
                AddComboLine(
                    lbl_Fragmentation,
                    cbo_Fragmentation,
                    picWarn_Fragmentation,
                    _controlSettings.FragmentationLabel,
                    31,
                    _controlSettings.ValueWidth);
            }

            if (_controlSettings.ShowAbrasion)
            {
                AddComboLine(
                    lbl_Abrasion,
                    cbo_Abrasion,
                    picWarn_Abrasion,
                    _controlSettings.AbrasionLabel,
                    32,
                    _controlSettings.ValueWidth);
            }

            if (_controlSettings.ShowCompression)
            {
                AddComboLine(
                    lbl_Compression,
                    cbo_Compression,
                    picWarn_Compression,
                    _controlSettings.CompressionLabel,
                    33,
                    _controlSettings.ValueWidth);
            }

            if (_controlSettings.ShowPreferentialOrientation)
            {
                AddComboLine(
                    lbl_PreferentialOrientation,
                    cbo_PreferentialOrientation,
                    picWarn_PreferentialOrientation,
                    _controlSettings.PreferentialOrientationLabel,
                    34,
                    _controlSettings.ValueWidth);
            }

            if (_controlSettings.ShowPreservation3D)
            {
                AddComboLine(
                    lbl_Preservation3D,
                    cbo_Preservation3D,
                    picWarn_Preservation3D,
                    _controlSettings.Preservation3DLabel,
                    35,
                    _controlSettings.ValueWidth);
            }

            if (_controlSettings.ShowPreservation2D)
            {
                AddComboLine(
                    lbl_Preservation2D,
                    cbo_Preservation2D,
                    picWarn_Preservation2D,
                    _controlSettings.Preservation2DLabel,
                    36,
                    _controlSettings.ValueWidth);
            }

            if (_controlSettings.ShowAlteration)
            {
                AddComboLine(
                    lbl_Alteration,
                    cbo_Alteration,
                    picWarn_Alteration,
                    _controlSettings.AlterationLabel,
                    37,
                    _controlSettings.ValueWidth);
            }

            Controls.Add(SectionTitle);

            Name = _controlSettings.ControlName;
            Size = new Size(
                _controlSettings.ControlWidth,
                _fix_Height
                    ? _Height
                    : y + _controlSettings.ControlBottomPadding);

            ((ISupportInitialize)museumSpecimenRecordBindingSource).EndInit();
            ((ISupportInitialize)museumSpecimenRecordBindingSource1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Fetches every needed list before reloading any combo, so a failed read yields empty
        /// lists instead of half-filled controls. Hidden fields are neither fetched nor reloaded.
        /// </summary>
        private void LoadDynamicDropdownSources()
        {
            if (_dynamicSourcesLoaded)
                return;

            // Each call resolves the JSON path again and reads the file with its own section key.
            var evaluatorItems =
                GetDropdownItems(_controlSettings.EvaluatorDropdownKey);

            var transportOriginItems =
                GetDropdownItems(_controlSettings.TransportOriginDropdownKey);

            var occurrencePositionItems =
                GetDropdownItems(_controlSettings.OccurrencePositionDropdownKey);

            var articulationItems =
                GetDropdownItems(_controlSettings.ArticulationDropdownKey);

            List<DropdownItem2>? fragmentationItems =
                _controlSettings.ShowFragmentation
                    ? GetDropdownItems(_controlSettings.FragmentationDropdownKey)
                    : null;

            List<DropdownItem2>? abrasionItems =
                _controlSettings.ShowAbrasion
                    ? GetDropdownItems(_controlSettings.AbrasionDropdownKey)
                    : null;

            List<DropdownItem2>? compressionItems =
                _controlSettings.ShowCompression
                    ? GetDropdownItems(_controlSettings.CompressionDropdownKey)
                    : null;

            List<DropdownItem2>? preferentialOrientationItems =
                _controlSettings.ShowPreferentialOrientation
                    ? GetDropdownItems(_controlSettings.PreferentialOrientationDropdownKey)
                    : null;

            List<DropdownItem2>? preservation3DItems =
                _controlSettings.ShowPreservation3D
                    ? GetDropdownItems(_controlSettings.Preservation3DDropdownKey)
                    : null;

            List<DropdownItem2>? preservation2DItems =
                _controlSettings.ShowPreservation2D
                    ? GetDropdownItems(_controlSettings.Preservation2DDropdownKey)
                    : null;

            List<DropdownItem2>? alterationItems =
                _controlSettings.ShowAlteration
                    ? GetDropdownItems(_controlSettings.AlterationDropdownKey)
                    : null;

            cbo_Evaluator.ReloadComboItems(evaluatorItems);
            cbo_TransportOrigin.ReloadComboItems(transportOriginItems);
            cbo_OccurrencePosition.ReloadComboItems(occurrencePositionItems);
            cbo_Articulation.ReloadComboItems(articulationItems);

            if (_controlSettings.ShowFragmentation && fragmentationItems != null)
                cbo_Fragmentation.ReloadComboItems(fragmentationItems);

            if (_controlSettings.ShowAbrasion && abrasionItems != null)
                cbo_Abrasion.ReloadComboItems(abrasionItems);

            if (_controlSettings.ShowCompression && compressionItems != null)
                cbo_Compression.ReloadComboItems(compressionItems);

            if (_controlSettings.ShowPreferentialOrientation && preferentialOrientationItems != null)
                cbo_PreferentialOrientation.ReloadComboItems(preferentialOrientationItems);

            if (_controlSettings.ShowPreservation3D && preservation3DItems != null)
                cbo_Preservation3D.ReloadComboItems(preservation3DItems);

            if (_controlSettings.ShowPreservation2D && preservation2DItems != null)
                cbo_Preservation2D.ReloadComboItems(preservation2DItems);

            if (_controlSettings.ShowAlteration && alterationItems != null)
                cbo_Alteration.ReloadComboItems(alterationItems);

            // Set even when lists came back empty, so an unreadable file is not retried until
            // SetModel clears the flag.
            _dynamicSourcesLoaded = true;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Deferred with BeginInvoke so icon positions use the combos' sizes after the handle
            // exists and the first layout pass has run.
            BeginInvoke(new Action(() =>
            {
                UpdateComboWarningLayout(cbo_Evaluator, picWarn_Evaluator);
                UpdateComboWarningLayout(cbo_TransportOrigin, picWarn_TransportOrigin);
                UpdateComboWarningLayout(cbo_OccurrencePosition, picWarn_OccurrencePosition);
                UpdateComboWarningLayout(cbo_Articulation, picWarn_Articulation);

                if (_controlSettings.ShowFragmentation)
                    UpdateComboWarningLayout(cbo_Fragmentation, picWarn_Fragmentation);

                if (_controlSettings.ShowAbrasion)
                    UpdateComboWarningLayout(cbo_Abrasion, picWarn_Abrasion);

                if (_controlSettings.ShowCompression)
                    UpdateComboWarningLayout(cbo_Compression, picWarn_Compression);

                if (_controlSettings.ShowPreferentialOrientation)
                    UpdateComboWarningLayout(cbo_PreferentialOrientation, picWarn_PreferentialOrientation);

                if (_controlSettings.ShowPreservation3D)
                    UpdateComboWarningLayout(cbo_Preservation3D, picWarn_Preservation3D);

                if (_controlSettings.ShowPreservation2D)
                    UpdateComboWarningLayout(cbo_Preservation2D, picWarn_Preservation2D);

                if (_controlSettings.ShowAlteration)
                    UpdateComboWarningLayout(cbo_Alteration, picWarn_Alteration);
            }));
        }

        /// <summary>
        /// Uses ValueWidth as the full width, the same width each combo got in InitializeComponent.
        /// </summary>
        private void UpdateComboWarningLayout(ComboBox cbo, PictureBox picWarn)
        {
            TaphonomyControl.UpdateComboWarningLayout(
                cbo,
                picWarn,
                _controlSettings.ValueWidth,
                _controlSettings.WarningIconSpacing,
                _controlSettings.WarningIconWidth);
        }

        /// <summary>
        /// Icons start hidden and out of the tab order. Their default tooltip has no value name;
        /// one is added when a missing value is shown.
        /// </summary>
        private PictureBox CreateWarningPictureBox()
        {
            var picBox = new PictureBox
            {
                Size = new Size(
                    _controlSettings.WarningIconWidth,
                    _controlSettings.WarningIconHeight),
                SizeMode = PictureBoxSizeMode.StretchImage,
                Image = SystemIcons.Warning.ToBitmap(),
                Visible = false,
                TabStop = false
            };

            // The same wrap width of 72 is used for every warning tooltip in this control.
            warningToolTip.SetToolTip(
                    picBox,
                    ToolTipTextFormatter.Wrap(_controlSettings.WarningToolTipText,
                    72));

            return picBox;
        }

        private void SyncComboFromDropdownValue(
            ComboBox cbo,
            PictureBox picWarn,
            DropdownValue2? value,
            int originalWidth)
        {
            // The extension call picks the item for the stored value, sets the icon's visibility
            // and resizes the combo; this wrapper then puts the missing value's label in the
            // tooltip.
            cbo.SyncComboFromDropdownValue(
                picWarn,
                value,
                originalWidth,
                _controlSettings.WarningIconSpacing,
                _controlSettings.WarningIconWidth);

            if (picWarn.Visible)
            {
                if (cbo.SelectedItem is DropdownItem2 selectedItem)
                {
                    warningToolTip.SetToolTip(
                        picWarn,
                        ToolTipTextFormatter.Wrap(
                            _controlSettings.WarningToolTipText +
                            Environment.NewLine +
                            _controlSettings.MissingValuePrefix +
                            " " +
                            selectedItem.Label,
                            72));
                }
            }
        }

        /// <summary>
        /// Never returns null: a blank path, a missing file or any load error all yield an empty
        /// list. Property names for the JSON layout come from settings.
        /// </summary>
        private List<DropdownItem2> GetDropdownItems(string sectionName)
        {
            try
            {
                string jsonPath = GetDynamicJsonPath();

                if (string.IsNullOrWhiteSpace(jsonPath) || !File.Exists(jsonPath))
                    return new List<DropdownItem2>();

                return GenericDropdownLoader.LoadDropdownItems(
                    jsonPath,
                    sectionName,
                    new DropdownDataSourceOptions
                    {
                        DropdownsPropertyName = _controlSettings.DropdownsRootPropertyName,
                        ItemsPropertyName = _controlSettings.DropdownItemsPropertyName,
                        IdPropertyName = _controlSettings.DropdownIdPropertyName,
                        LabelPropertyName = _controlSettings.DropdownLabelPropertyName,
                        DescriptionPropertyName = _controlSettings.DropdownDescriptionPropertyName,
                        FieldsPropertyName = _controlSettings.DropdownFieldsPropertyName
                    });
            }
            catch
            {
                return new List<DropdownItem2>();
            }
        }

        /// <summary>
        /// A profile-specific file takes priority; otherwise the path is resolved in the shared
        /// drop-down folder from the record's locality label, which may be null. Any error gives
        /// null, which GetDropdownItems treats as no file.
        /// </summary>
        private string? GetDynamicJsonPath()
        {
            try
            {
                string? explicitPath =
                    ProfileAwareDropdownResolver.ResolveDropdownProfileFile(Model);

                if (!string.IsNullOrWhiteSpace(explicitPath))
                    return explicitPath;

                string? locality =
                    Model?.GeologyAndContext?.Lithostratigraphy?.Locality?.Label;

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
        /// Narrows the combo to make room for a visible icon and restores its full width otherwise,
        /// then places the icon to its right. For example, with width 200, spacing 4 and icon width
        /// 16, a visible icon leaves the combo 180 wide and starts 4 pixels after its right edge.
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
                cbo.Width = originalWidth - warningSpacing - warningWidth;
            }
            else
            {
                cbo.Width = originalWidth;
            }

            picWarn.Left = cbo.Right + warningSpacing;
            // Centers the icon vertically; Math.Max keeps it from rising above the combo when it
            // is taller, e.g. a 24-high combo and a 16-high icon give an offset of 4.
            picWarn.Top = cbo.Top + Math.Max(0, (cbo.Height - picWarn.Height) / 2);
            // Keeps the icon above the combo if they overlap.
            picWarn.BringToFront();
        }
    }
}
