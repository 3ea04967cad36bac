/*
 * Edits the catalogue-metadata part of a specimen record in a WinForms control. The constructor
 * reads layout sizes, captions and dropdown property names from a section of the shared settings
 * JSON, then builds the rows. RefreshEditorUiFromModel copies the section into the UI and fills
 * the three combo boxes from a dropdown JSON file chosen per record, while
 * SyncCustomUiStateToSection writes the combo, date and note values back. The _loadingUi flag
 * keeps the change handlers quiet while the code itself sets values, so only user edits show
 * missing-value warnings or queue an auto-save. Image and video counts come from the folder that
 * holds the record's primary image.
 */
using CalteMex.Collections;
using CalteMex.Distribution;
using CalteMex.Entities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace WinFormsMdiPrototype
{
    /// <summary>
    /// The base class is typed with the whole record and the CatalogueMetadata section that sits
    /// under AdministrationAndValue.
    /// </summary>
    public class CatalogueMetadataControl
        : SectionEditorControlBase<MuseumSpecimenRecord, CatalogueMetadata>, ISaveRequestingEditor<MuseumSpecimenRecord>, IJsonSectionEditor<MuseumSpecimenRecord>
    {
        private System.ComponentModel.IContainer components;
        private BindingSource museumSpecimenRecordBindingSource;
        private BindingSource museumSpecimenRecordBindingSource1;

        private Label SectionTitle;
        private ToolTip warningToolTip;

        private Label lbl_CataloguedBy;
        private ComboBox cbo_CataloguedBy;
        private PictureBox picWarn_CataloguedBy;
        private Label lbl_CataloguingDate;
        private DateTimePicker dtp_CataloguingDate;
        private Label lbl_LastModifiedBy;
        private TextBox txt_LastModifiedBy;
        private Label lbl_LastModifiedDate;
        private TextBox txt_LastModifiedDate;
        private Label lbl_CataloguingInstitution;
        private ComboBox cbo_CataloguingInstitution;
        private PictureBox picWarn_CataloguingInstitution;
        private Label lbl_CatalogueVersion;
        private ComboBox cbo_CatalogueVersion;
        private PictureBox picWarn_CatalogueVersion;
        private Label lbl_NumberOfImages;
        private TextBox val_NumberOfImages;
        private Label lbl_NumberOfVideos;
        private TextBox val_NumberOfVideos;
        private Label lbl_Note;
        private TextBox val_Note;

        /// <summary>
        /// This is true only inside RefreshEditorUiFromModel. It stops the combo and date handlers
        /// from reacting to values set by code.
        /// </summary>
        private bool _loadingUi;
        /// <summary>
        /// Caches the combo item lists. SetModel clears it when the dropdown source or the resolved
        /// JSON path changes, so the next refresh reloads the items.
        /// </summary>
        private bool _dynamicSourcesLoaded;
        /// <summary>
        /// Holds the dropdown JSON path for the previous model. SetModel compares it without regard
        /// to case to detect a new dropdown file.
        /// </summary>
        private string _lastDropdownJsonPath;

        public override bool IsEditorEnabled => base.IsEditorEnabled;

        protected override bool RefreshOnEnter => false;

        private CatalogueMetadataControlSettings _runtimeSettings = CatalogueMetadataControlSettings.CreateDefault();

        public CatalogueMetadataControl(MuseumSpecimenRecord specimenRecord)
        {
            // Settings must be loaded before InitializeComponent because the layout reads every
            // size from _runtimeSettings. MediaRootPath is set after loading, so it replaces any
            // value from the file.
            LoadRuntimeSettings();
            _runtimeSettings.MediaRootPath = CollectionDataPathProvider.ImagesFolder ?? string.Empty;
            InitializeComponent();
            // A null record becomes an empty one, so the editor always has a model.
            SetModel(specimenRecord ?? new MuseumSpecimenRecord());
        }

        protected override TextBoxBinder<MuseumSpecimenRecord, CatalogueMetadata> CreateBinder()
        {
            return new TextBoxBinder<MuseumSpecimenRecord, CatalogueMetadata>(
                record => record.AdministrationAndValue?.CatalogueMetadata,
                (record, section) =>
                {
                    // The setter creates the parent object on demand so that binding can write to
                    // a record that has no administration data yet.
                    record.AdministrationAndValue ??= new AdministrationAndValue();
                    record.AdministrationAndValue.CatalogueMetadata = section;
                });
        }

        protected override void ConfigureBindings(TextBoxBinder<MuseumSpecimenRecord, CatalogueMetadata> binder)
        {
            // Only Note goes through the binder. The combos and the date picker are copied by hand
            // in SyncCustomUiStateToSection.
            binder.Bind(val_Note, s => s.Note);
        }

        public override void SetModel(MuseumSpecimenRecord model)
        {
            // The cache is cleared before base.SetModel, so any refresh that happens there reloads
            // the combo items for the new source.
            bool dropdownSourceChanged = CurrentRecordSourceChanges.DropdownSourceChanged;

            if (dropdownSourceChanged)
            {
                _dynamicSourcesLoaded = false;
            }

            base.SetModel(model);

            // The path depends on the new model's profile or locality. For example, moving to a
            // record whose locality resolves to another file sets pathChanged. The cache is then
            // cleared and the UI refreshed here, unless dropdownSourceChanged already forced a
            // reload.
            string currentPath = GetDropdownPath();
            bool pathChanged =
                !string.Equals(
                    _lastDropdownJsonPath,
                    currentPath,
                    StringComparison.OrdinalIgnoreCase);

            _lastDropdownJsonPath = currentPath;

            if (pathChanged && !dropdownSourceChanged)
            {
                _dynamicSourcesLoaded = false;
                SafeRefreshFromModel();
            }
        }

        protected override void RefreshEditorUiFromModel()
        {
            // The designer has no settings file or records, so it skips all loading.
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
            {
                return;
            }

            // Items must be present before the values are synced so that a stored value can be
            // matched to an item.
            EnsureDynamicSourcesLoaded();

            _loadingUi = true;
            try
            {
                var catalogueMetadata = GetSectionOrNull();

                UpdateComboField(
                    cbo_CataloguedBy,
                    picWarn_CataloguedBy,
                    catalogueMetadata?.CataloguedBy);

                UpdateComboField(
                    cbo_CataloguingInstitution,
                    picWarn_CataloguingInstitution,
                    catalogueMetadata?.Cataloguing_Institution);

                UpdateComboField(
                    cbo_CatalogueVersion,
                    picWarn_CatalogueVersion,
                    catalogueMetadata?.CatalogueVersion);

                // An empty or unparsable date shows today's date with the box unchecked. Because
                // it is unchecked, syncing writes null back instead of inventing a date.
                if (!string.IsNullOrWhiteSpace(catalogueMetadata?.CataloguingDate) &&
                    DateTime.TryParse(catalogueMetadata.CataloguingDate, out var parsedDate))
                {
                    dtp_CataloguingDate.Checked = true;
                    dtp_CataloguingDate.Value = parsedDate;
                }
                else
                {
                    dtp_CataloguingDate.Value = DateTime.Today;
                    dtp_CataloguingDate.Checked = false;
                }

                txt_LastModifiedBy.Text =
                    GetDisplayValue(catalogueMetadata?.LastModifiedBy);

                txt_LastModifiedDate.Text =
                    FormatAuditDate(catalogueMetadata?.LastModifiedDate);

                // Counts are read again from disk on every refresh.
                RefreshAssetCounts();
            }
            finally
            {
                _loadingUi = false;
            }
        }

        protected override void SyncCustomUiStateToSection()
        {
            // This creates the nested objects when needed. It returns null only when there is no
            // model.
            var catalogueMetadata = GetOrCreateSection();
            if (catalogueMetadata == null)
            {
                return;
            }

            catalogueMetadata.CataloguedBy =
                DropdownUiHelper2.GetSelectedDropdownValue(cbo_CataloguedBy);

            catalogueMetadata.Cataloguing_Institution =
                DropdownUiHelper2.GetSelectedDropdownValue(cbo_CataloguingInstitution);

            catalogueMetadata.CatalogueVersion =
                DropdownUiHelper2.GetSelectedDropdownValue(cbo_CatalogueVersion);

            // A checked picker is stored as year-month-day text. An unchecked one clears the
            // stored date.
            catalogueMetadata.CataloguingDate =
                dtp_CataloguingDate.Checked
                    ? dtp_CataloguingDate.Value.ToString("yyyy-MM-dd")
                    : null;

            // Note is written here as well as through the binder, so a sync always captures the
            // box's current text.
            catalogueMetadata.Note = val_Note.Text;
        }

        protected override CatalogueMetadata? GetSectionOrNull()
        {
            return Model?.AdministrationAndValue?.CatalogueMetadata;
        }

        protected override CatalogueMetadata GetOrCreateSection()
        {
            if (Model == null)
            {
                // Returns null despite the non-nullable signature. SyncCustomUiStateToSection
                // checks for it.
                return null!;
            }

            Model.AdministrationAndValue ??= new AdministrationAndValue();
            Model.AdministrationAndValue.CatalogueMetadata ??= new CatalogueMetadata();

            return Model.AdministrationAndValue.CatalogueMetadata;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                components?.Dispose();
            }

            base.Dispose(disposing);
        }

        private void LoadRuntimeSettings()
        {
            // Starts from defaults so that a missing file, a missing
            // "CatalogueMetadataControlSettings" section, a null deserialization result or any
            // exception leaves a complete default configuration.
            _runtimeSettings = CatalogueMetadataControlSettings.CreateDefault();

            try
            {
                var settingsPath = CalteMexPaths.SettingsFilePath;
                if (!File.Exists(settingsPath))
                {
                    return;
                }

                var json = File.ReadAllText(settingsPath);
                using var document = JsonDocument.Parse(json);

                if (!document.RootElement.TryGetProperty(
                        "CatalogueMetadataControlSettings",
                        out var section))
                {
                    return;
                }

                // Only this section's raw JSON is deserialized; the rest of the settings file is
                // ignored.
                var settings = JsonSerializer.Deserialize<CatalogueMetadataControlSettings>(section.GetRawText());
                if (settings == null)
                {
                    return;
                }

                settings.Normalize();
                _runtimeSettings = settings;
            }
            catch
            {
                _runtimeSettings = CatalogueMetadataControlSettings.CreateDefault();
            }
        }

        /// <summary>
        /// Builds the rows from top to bottom with local functions that share the cursor y. Each
        /// row moves y down by RowHeight, and the note row moves it by NoteHeight plus 8. For
        /// example, with StartY 10, RowHeight 30 and NoteHeight 60, seven rows bring y to 220, the
        /// note brings it to 288, and the control's height becomes 289 unless _fix_Height is set.
        /// The second pair column starts at the first value column plus PairValueWidth plus
        /// PairGap. warningToolTip must exist before CreateWarningPictureBox runs.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            museumSpecimenRecordBindingSource = new BindingSource(components);
            museumSpecimenRecordBindingSource1 = new BindingSource(components);
            warningToolTip = new ToolTip(components);

            SectionTitle = new Label();
            lbl_CataloguedBy = new Label();
            cbo_CataloguedBy = new ComboBox();
            picWarn_CataloguedBy = CreateWarningPictureBox();

            lbl_CataloguingDate = new Label();
            dtp_CataloguingDate = new DateTimePicker();

            lbl_LastModifiedBy = new Label();
            txt_LastModifiedBy = new TextBox();

            lbl_LastModifiedDate = new Label();
            txt_LastModifiedDate = new TextBox();

            lbl_CataloguingInstitution = new Label();
            cbo_CataloguingInstitution = new ComboBox();
            picWarn_CataloguingInstitution = CreateWarningPictureBox();

            lbl_CatalogueVersion = new Label();
            cbo_CatalogueVersion = new ComboBox();
            picWarn_CatalogueVersion = CreateWarningPictureBox();

            lbl_NumberOfImages = new Label();
            val_NumberOfImages = new TextBox();

            lbl_NumberOfVideos = new Label();
            val_NumberOfVideos = new TextBox();

            lbl_Note = new Label();
            val_Note = new TextBox();

            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource).BeginInit();
            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource1).BeginInit();
            SuspendLayout();

            museumSpecimenRecordBindingSource.DataSource = typeof(MuseumSpecimenRecord);
            museumSpecimenRecordBindingSource1.DataSource = typeof(MuseumSpecimenRecord);

            var xLabel = x_Label_Position;
            var xValue = _runtimeSettings.ValueXOffset + x_Label_Position;
            var y = _runtimeSettings.StartY;
            var row = _runtimeSettings.RowHeight;
            var valueSize = new Size(_runtimeSettings.ValueWidth, _runtimeSettings.ValueHeight);
            var pairLabelSize = _runtimeSettings.PairLabelWidth;
            var pairValueWidth = _runtimeSettings.PairValueWidth;
            var pairGap = _runtimeSettings.PairGap;
            var xPair1Label = xLabel;
            var xPair1Value = xValue;
            var xPair2Label = xPair1Value + pairValueWidth + pairGap;
            var xPair2Value = xPair2Label + pairLabelSize;

            void AddComboRow(Label label, ComboBox cbo, PictureBox picWarn, string captionText, int tabOrder)
            {
                label.AutoSize = true;
                label.Location = new Point(xLabel, y + 3);
                label.Text = captionText;

                cbo.Location = new Point(xValue, y);
                cbo.Size = valueSize;
                cbo.DropDownStyle = ComboBoxStyle.DropDownList;
                cbo.TabIndex = tabOrder;
                cbo.DisplayMember = nameof(DropdownItem2.Label);
                cbo.ValueMember = nameof(DropdownItem2.Id);
                cbo.SelectedIndexChanged += (s, e) =>
                {
                    if (_loadingUi) return;

                    picWarn.Visible =
                        cbo.SelectedItem is DropdownItem2 item && item.IsMissing;

                    if (picWarn.Visible && cbo.SelectedItem is DropdownItem2 item2)
                    {
                        warningToolTip.SetToolTip(
                            picWarn,
                            CalteMex.UI.ToolTipTextFormatter.Wrap($"{_runtimeSettings.WarningToolTipText}{Environment.NewLine}{_runtimeSettings.MissingValuePrefix} {item2.Label}", 72));
                    }

                    RepositionComboBoxWarning(cbo, picWarn);
                    QueueAutoSave(true);
                };

                picWarn.Location = new Point(cbo.Right + _runtimeSettings.WarningIconSpacing, y + _runtimeSettings.WarningIconYOffset);
                RepositionComboBoxWarning(cbo, picWarn);

                Controls.Add(label);
                Controls.Add(cbo);
                Controls.Add(picWarn);
                y += row;
            }

            void AddDateRow(Label label, DateTimePicker dtp, string captionText, int tabOrder)
            {
                label.AutoSize = true;
                label.Location = new Point(xLabel, y + 3);
                label.Text = captionText;

                dtp.Location = new Point(xValue, y);
                dtp.Size = new Size(_runtimeSettings.DatePickerWidth, _runtimeSettings.ValueHeight);
                dtp.TabIndex = tabOrder;
                dtp.Format = DateTimePickerFormat.Short;
                dtp.ShowCheckBox = true;
                dtp.Checked = false;
                dtp.ValueChanged += (s, e) =>
                {
                    if (_loadingUi) return;
                    QueueAutoSave(true);
                };

                Controls.Add(label);
                Controls.Add(dtp);
                y += row;
            }

            void AddReadOnlyRow(Label label, TextBox txt, string captionText, int tabOrder)
            {
                label.AutoSize = true;
                label.Location = new Point(xLabel, y + 3);
                label.Text = captionText;

                txt.Location = new Point(xValue, y);
                txt.Size = valueSize;
                txt.TabIndex = tabOrder;
                txt.ReadOnly = true;
                txt.BackColor = SystemColors.Window;
                txt.TabStop = false;

                Controls.Add(label);
                Controls.Add(txt);
                y += row;
            }

            void AddTextRow(Label label, TextBox txt, string captionText, int tabOrder, bool multiline = false, int multilineHeight = 27)
            {
                label.AutoSize = true;
                label.Location = new Point(xLabel, y + 0);
                label.Text = captionText;

                txt.Location = new Point(xValue, y - 2);
                txt.Size = multiline ? new Size(valueSize.Width, multilineHeight) : valueSize;
                txt.TabIndex = tabOrder;
                txt.Multiline = multiline;

                txt.TextChanged += Generic_TextBox_TextChanged;

                Controls.Add(label);
                Controls.Add(txt);
                y += multiline ? multilineHeight + 8 : row;
            }

            void AddPairRow(
                Label label1,
                TextBox txt1,
                string captionText1,
                Label label2,
                TextBox txt2,
                string captionText2)
            {
                label1.AutoSize = true;
                label1.Location = new Point(xPair1Label, y + 3);
                label1.Text = captionText1;

                txt1.Location = new Point(xPair1Value, y);
                txt1.Size = new Size(pairValueWidth, _runtimeSettings.ValueHeight);
                txt1.ReadOnly = true;
                txt1.TabStop = false;
                txt1.BackColor = SystemColors.Window;

                label2.AutoSize = true;
                label2.Location = new Point(xPair2Label, y + 3);
                label2.Text = captionText2;

                txt2.Location = new Point(xPair2Value, y);
                txt2.Size = new Size(pairValueWidth, _runtimeSettings.ValueHeight);
                txt2.ReadOnly = true;
                txt2.TabStop = false;
                txt2.BackColor = SystemColors.Window;

                Controls.Add(label1);
                Controls.Add(txt1);
                Controls.Add(label2);
                Controls.Add(txt2);
                y += row;
            }

            AddComboRow(lbl_CataloguedBy, cbo_CataloguedBy, picWarn_CataloguedBy, "Catalogued By", 1);
            AddDateRow(lbl_CataloguingDate, dtp_CataloguingDate, "Cataloguing Date", 2);
            AddReadOnlyRow(lbl_LastModifiedBy, txt_LastModifiedBy, "Last Modified By", 3);
            AddReadOnlyRow(lbl_LastModifiedDate, txt_LastModifiedDate, "Last Modified Date", 4);
            AddComboRow(lbl_CataloguingInstitution, cbo_CataloguingInstitution, picWarn_CataloguingInstitution, "Cataloguing\r\n Institution", 5);
            AddComboRow(lbl_CatalogueVersion, cbo_CatalogueVersion, picWarn_CatalogueVersion, "Catalogue Version", 6);
            AddPairRow(
                lbl_NumberOfImages, val_NumberOfImages, "Number of Images",
                lbl_NumberOfVideos, val_NumberOfVideos, "Number of Videos");
            AddTextRow(lbl_Note, val_Note, "Note", 7, multiline: true, multilineHeight: _runtimeSettings.NoteHeight);

            SectionTitle.AutoSize = true;
            SectionTitle.Font = new Font("Segoe UI", _runtimeSettings.SectionTitleFontSize);
            SectionTitle.Location = new Point(x_Label_Position + _runtimeSettings.SectionTitleXOffset, 0);
            SectionTitle.Name = nameof(CatalogueMetadata);
            SectionTitle.Text = _runtimeSettings.SectionTitleText;
            Controls.Add(SectionTitle);
            SetToolTip(components, SectionTitle, SectionTitle.Name);

            Name = nameof(CatalogueMetadata);
            Size = new Size(_runtimeSettings.ControlWidth, _fix_Height ? _Height : (y + 1));
            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource).EndInit();
            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// All three lists come from the same JSON file under different keys. The flag is set even
        /// when the lists are empty, so a missing file is not retried until SetModel clears the
        /// flag.
        /// </summary>
        private void EnsureDynamicSourcesLoaded()
        {
            if (_dynamicSourcesLoaded)
            {
                return;
            }

            DropdownUiHelper2.ReloadComboItems(cbo_CataloguedBy, LoadDropdownList("CataloguedBy"));
            DropdownUiHelper2.ReloadComboItems(cbo_CataloguingInstitution, LoadDropdownList("CataloguingInstitution"));
            DropdownUiHelper2.ReloadComboItems(cbo_CatalogueVersion, LoadDropdownList("CatalogueVersion"));

            _dynamicSourcesLoaded = true;
        }

        private void RefreshAssetCounts()
        {
            // Placeholders are set first so that an early return or an exception leaves the
            // default text rather than another record's counts.
            val_NumberOfImages.Text = _runtimeSettings.DefaultMediaCountText;
            val_NumberOfVideos.Text = _runtimeSettings.DefaultMediaCountText;

            if (Model == null) return;

            var assetFolderPath = NormalizeToSpecimenFolder(Model?.SourceAndAssets?.PrimaryImage?.ExtractedFile);
            if (string.IsNullOrWhiteSpace(assetFolderPath) || !Directory.Exists(assetFolderPath))
            {
                return;
            }

            try
            {
                // Only files directly in the folder are counted, and the sequence is enumerated
                // once for each count. A file whose extension is in neither list is not counted.
                var allFiles = Directory.EnumerateFiles(assetFolderPath, "*.*", SearchOption.TopDirectoryOnly);

                var imageCount = allFiles.Count(IsImageFile);
                var videoCount = allFiles.Count(IsVideoFile);

                val_NumberOfImages.Text = imageCount.ToString();
                val_NumberOfVideos.Text = videoCount.ToString();
            }
            catch
            {
                val_NumberOfImages.Text = _runtimeSettings.DefaultMediaCountText;
                val_NumberOfVideos.Text = _runtimeSettings.DefaultMediaCountText;
            }
        }

        /// <summary>
        /// Resolves the raw value against the images and data folders. A directory is returned as
        /// it is, an existing file gives its containing folder, and anything else gives null.
        /// </summary>
        private static string? NormalizeToSpecimenFolder(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;

            var path = CollectionDataPathProvider.ResolvePath(
                raw,
                CollectionDataPathProvider.ImagesFolder,
                CollectionDataPathProvider.DataFolder);

            if (string.IsNullOrWhiteSpace(path)) return null;

            if (Directory.Exists(path))
            {
                return path;
            }

            if (File.Exists(path))
            {
                return Path.GetDirectoryName(path);
            }

            return null;
        }

        /// <summary>
        /// The icon starts hidden with the general warning text. UpdateComboField and the combo
        /// handler add the missing item's label when they show it.
        /// </summary>
        private PictureBox CreateWarningPictureBox()
        {
            var pic = new PictureBox
            {
                Size = new Size(_runtimeSettings.WarningIconWidth, _runtimeSettings.WarningIconHeight),
                SizeMode = PictureBoxSizeMode.StretchImage,
                Image = SystemIcons.Warning.ToBitmap(),
                Visible = false,
                TabStop = false
            };

            warningToolTip.SetToolTip(
                pic,
                CalteMex.UI.ToolTipTextFormatter.Wrap(_runtimeSettings.WarningToolTipText, 72));

            return pic;
        }

        private void RepositionComboBoxWarning(ComboBox cbo, PictureBox picWarn)
        {
            DropdownUiHelper2.UpdateComboWarningLayout(
                cbo,
                picWarn,
                _runtimeSettings.ValueWidth,
                _runtimeSettings.WarningIconSpacing,
                _runtimeSettings.WarningIconWidth);
        }

        /// <summary>
        /// After the shared helper has set the selection and the icon's visibility, a visible icon
        /// gets a tooltip naming the missing label, wrapped at 72 characters.
        /// </summary>
        private void UpdateComboField(ComboBox cbo, PictureBox picWarn, DropdownValue2? value)
        {
            DropdownUiHelper2.SyncComboFromDropdownValue(
                cbo,
                picWarn,
                value,
                _runtimeSettings.ValueWidth,
                _runtimeSettings.WarningIconSpacing,
                _runtimeSettings.WarningIconWidth);

            if (picWarn.Visible)
            {
                if (cbo.SelectedItem is DropdownItem2 item)
                {
                    warningToolTip.SetToolTip(
                        picWarn,
                        CalteMex.UI.ToolTipTextFormatter.Wrap($"{_runtimeSettings.WarningToolTipText}{Environment.NewLine}{_runtimeSettings.MissingValuePrefix} {item.Label}", 72));
                }
            }
        }

        /// <summary>
        /// Prefers the label, then the id. A value that is only whitespace counts as absent, giving
        /// an empty string.
        /// </summary>
        private string GetDisplayValue(DropdownValue2? value)
        {
            if (value == null)
                return string.Empty;

            if (!string.IsNullOrWhiteSpace(value.Label))
                return value.Label;

            if (!string.IsNullOrWhiteSpace(value.Id))
                return value.Id;

            return string.Empty;
        }

        /// <summary>
        /// A parsable value is shown as year-month-day. Any other text is shown unchanged rather
        /// than dropped.
        /// </summary>
        private string FormatAuditDate(string? rawDate)
        {
            if (string.IsNullOrWhiteSpace(rawDate))
            {
                return string.Empty;
            }

            if (DateTime.TryParse(rawDate, out var parsedDate))
            {
                return parsedDate.ToString("yyyy-MM-dd");
            }

            return rawDate;
        }

        /// <summary>
        /// Returns an empty list when the path is blank, the file does not exist or loading throws.
        /// The JSON property names all come from the runtime settings.
        /// </summary>
        private List<DropdownItem2> LoadDropdownList(string key)
        {
            try
            {
                var jsonPath = GetDropdownPath();

                if (string.IsNullOrWhiteSpace(jsonPath))
                {
                    return new List<DropdownItem2>();
                }

                if (!File.Exists(jsonPath))
                {
                    return new List<DropdownItem2>();
                }

                return CalteMex.UI.GenericDropdownLoader.LoadDropdownItems(
                    jsonPath,
                    key,
                    new CalteMex.UI.DropdownDataSourceOptions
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
                return new List<DropdownItem2>();
            }
        }

        /// <summary>
        /// A profile-specific dropdown file takes precedence. Otherwise the locality label, which
        /// may be null, selects a file in the dropdown folder. Any exception gives an empty string,
        /// which LoadDropdownList treats as having no items.
        /// </summary>
        private string GetDropdownPath()
        {
            try
            {
                var profilePath = CalteMex.ProfileSupport.ProfileAwareDropdownResolver
                    .ResolveDropdownProfileFile(Model);

                if (!string.IsNullOrWhiteSpace(profilePath))
                {
                    return profilePath;
                }

                var locality = Model?.GeologyAndContext?.Lithostratigraphy?.Locality?.Label;

                return CalteMex.UI.GenericDropdownLoader.ResolveDropdownJsonPath(
                    CollectionDataPathProvider.DropdownFolder,
                    locality);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Path.GetExtension includes the leading dot, and the match ignores case, so an upper-case
        /// extension matches a lower-case entry in the settings.
        /// </summary>
        private bool IsImageFile(string file)
        {
            return _runtimeSettings.ImageExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase);
        }

        private bool IsVideoFile(string file)
        {
            return _runtimeSettings.VideoExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase);
        }
    }
}
