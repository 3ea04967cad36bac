/*
 * Edits the matrix-and-support part of a specimen record's conservation-and-storage section: three
 * dropdown fields (type, original lithology, storage) and a free-text note. The constructor reads
 * layout and label settings, builds every control in code, then hands the record to SetModel.
 * Dropdown lists are read lazily from a JSON file found through the record's profile or locality,
 * falling back to default lists from the settings. The lists stay cached until the record's
 * dropdown source or resolved path changes. A user selection writes into the model and queues an
 * auto-save, while programmatic refreshes raise _suppressDropdownEvents so they write nothing
 * back.
 */
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.Distribution;
using CalteMex.ProfileSupport;
using CalteMex.UI;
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
    /// The generic arguments tie the base editor to MuseumSpecimenRecord and its MatrixSupport
    /// section; the overrides below tell the base how that section is found, created, bound and
    /// refreshed.
    /// </summary>
    public class MatrixSupportControl : SectionEditorControlBase<MuseumSpecimenRecord, MatrixSupport>, ISaveRequestingEditor<MuseumSpecimenRecord>, IJsonSectionEditor<MuseumSpecimenRecord>
    {
        /// <summary>
        /// Starts with defaults so it is never null; LoadRuntimeSettings replaces it, and it must
        /// be filled before InitializeDynamicSupportControls reads fonts, positions and labels from
        /// it.
        /// </summary>
        private ControlSettings _runtimeSettings = ControlSettings.CreateDefault();

        /// <summary>
        /// True while code replaces combo items or selections, so the SelectedIndexChanged handlers
        /// return at once instead of writing the model and queuing an auto-save for a change the
        /// user did not make.
        /// </summary>
        private bool _suppressDropdownEvents;
        /// <summary>
        /// Cache flag for the three item lists: EnsureDynamicDropdownsLoaded sets it after a
        /// reload, and SetModel clears it when the dropdown source or the resolved JSON path
        /// changes.
        /// </summary>
        private bool _dynamicSourcesLoaded;
        /// <summary>
        /// Master item lists, rebuilt on each reload; the combos receive copies of these items,
        /// never the objects themselves.
        /// </summary>
        private readonly List<DropdownItem2> _typeItems = new();
        private readonly List<DropdownItem2> _originalLithologyItems = new();
        private readonly List<DropdownItem2> _storageItems = new();
        /// <summary>
        /// Holds the handler last attached to each combo, so rewiring after a reload can detach it
        /// first; without this every reload would add one more handler and a single selection would
        /// write the model and queue a save several times.
        /// </summary>
        private readonly Dictionary<ComboBox, EventHandler> _comboSelectionHandlers = new();

        private IContainer? components;
        private BindingSource museumSpecimenRecordBindingSource;
        private BindingSource museumSpecimenRecordBindingSource1;
        private Label SectionTitle;
        private ToolTip warningToolTip;
        private Label lbl_Type;
        private ComboBox cbo_Type;
        /// <summary>
        /// Hidden mirror of the combo: it holds the label of the current value, and its TextChanged
        /// goes to the base's generic text handler.
        /// </summary>
        private TextBox val_Type;
        private PictureBox picWarn_Type;
        private Label lbl_OriginalLithology;
        private ComboBox cbo_OriginalLithology;
        private TextBox val_OriginalLithology;
        private PictureBox picWarn_OriginalLithology;
        private Label lbl_Storage;
        private ComboBox cbo_Storage;
        private TextBox val_Storage;
        private PictureBox picWarn_Storage;
        private Label lbl_Note;
        private TextBox txt_Note;

        /// <summary>
        /// Dropdown JSON path resolved for the previous model; SetModel compares it
        /// case-insensitively with the new one to decide whether the lists must be reloaded.
        /// </summary>
        private string? _lastDropdownJsonPath;
        public override bool IsEditorEnabled => base.IsEditorEnabled;

        /// <summary>
        /// MatrixSupport consuma apenas uma fonte local (cache JSON + defaults hardcoded).
        /// Manter o refresh automático ao Enter reescreve cbo/txt sem alterar o modelo nem marcar o specimen como dirty,
        /// o que torna o Ctrl+S inefetivo. O sync explícito pelo editor deve permanecer determinístico e silencioso.
        /// </summary>
        protected override bool RefreshOnEnter => false;

        /// <summary>
        /// Order matters: settings first, because the layout reads them; controls next, because
        /// populating the UI from the model touches them. A null record is replaced by a new empty
        /// one.
        /// </summary>
        public MatrixSupportControl(MuseumSpecimenRecord specimenRecord)
        {
            LoadRuntimeSettings();
            InitializeDynamicSupportControls();

            SetModel(specimenRecord ?? new MuseumSpecimenRecord());
        }

        /// <summary>
        /// Two triggers reload the lists. A change reported by CurrentRecordSourceChanges clears
        /// the cache before base.SetModel, so any refresh the base runs reloads them. Otherwise the
        /// resolved path is compared afterwards, and a difference forces a reload and refresh here.
        /// The !dropdownSourceChanged guard keeps both triggers from reloading twice for one call.
        /// </summary>
        public override void SetModel(MuseumSpecimenRecord? model)
        {
            bool dropdownSourceChanged = CurrentRecordSourceChanges.DropdownSourceChanged;
            if (dropdownSourceChanged)
                _dynamicSourcesLoaded = false;

            base.SetModel(model);

            // The path depends on the model's profile and locality, so it can only be resolved
            // after base.SetModel has set the new model. On the first call both paths may be null,
            // and string.Equals treats that as unchanged.
            string? newDropdownPath = GetDropdownJsonPathSafe();
            bool dropdownPathChanged =
                !string.Equals(_lastDropdownJsonPath, newDropdownPath, StringComparison.OrdinalIgnoreCase);
            _lastDropdownJsonPath = newDropdownPath;

            if (dropdownPathChanged && !dropdownSourceChanged)
            {
                _dynamicSourcesLoaded = false;
                SafeRefreshFromModel();
            }
        }

        /// <summary>
        /// The getter yields null when ConservationAndStorage is missing; the setter creates the
        /// parent first, so assigning a section never fails on a record that has no conservation
        /// data.
        /// </summary>
        protected override TextBoxBinder<MuseumSpecimenRecord, MatrixSupport> CreateBinder()
        {
            return new TextBoxBinder<MuseumSpecimenRecord, MatrixSupport>(
                m => m.ConservationAndStorage?.MatrixSupport,
                (m, s) =>
                {
                    if (m.ConservationAndStorage == null)
                        m.ConservationAndStorage = new ConservationAndStorage();

                    m.ConservationAndStorage.MatrixSupport = s;
                });
        }

        /// <summary>
        /// Only the note goes through the binder; the three dropdowns write the model through
        /// ComboBox_SelectedIndexChanged and SyncCustomUiStateToSection instead.
        /// </summary>
        protected override void ConfigureBindings(TextBoxBinder<MuseumSpecimenRecord, MatrixSupport> binder)
        {
            binder.Bind(txt_Note, s => s.Note);

            val_Type.TextChanged += Generic_TextBox_TextChanged;
            val_OriginalLithology.TextChanged += Generic_TextBox_TextChanged;
            val_Storage.TextChanged += Generic_TextBox_TextChanged;
        }

        protected override void RefreshEditorUiFromModel()
        {
            // In the designer there is no record or data folder, so the file reads and population
            // are skipped.
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
                return;

            // Lists are loaded before the values are shown, so SyncDropdownUiWithValue can match
            // stored values against the current items.
            EnsureDynamicDropdownsLoaded();
            PopulateDynamicSupportControlsFromSection();
        }

        /// <summary>
        /// Explicit sync copies all four UI values into the section, creating it if needed. Unlike
        /// the selection handler, it skips the equality check and queues no save. Typed text that
        /// matches no item is stored with a null Id.
        /// </summary>
        protected override void SyncCustomUiStateToSection()
        {
            if (Model == null)
                return;

            EnsureMatrixSupport();

            // EnsureMatrixSupport has just created both levels for a non-null Model, so neither
            // can be null here.
            MatrixSupport matrix = Model.ConservationAndStorage!.MatrixSupport!;
            matrix.Type = ResolveComboValue(cbo_Type, val_Type);
            matrix.OriginalLithology = ResolveComboValue(cbo_OriginalLithology, val_OriginalLithology);
            matrix.Storage = ResolveComboValue(cbo_Storage, val_Storage);
            matrix.Note = txt_Note.Text;
        }

        /// <summary>
        /// Never creates anything; a record without conservation data yields null.
        /// </summary>
        protected override MatrixSupport? GetSectionOrNull()
            => Model?.ConservationAndStorage?.MatrixSupport;

        /// <summary>
        /// Creates the missing levels when needed; it returns null only when there is no model.
        /// </summary>
        protected override MatrixSupport? GetOrCreateSection()
        {
            if (Model == null)
                return null;

            EnsureMatrixSupport();
            return Model.ConservationAndStorage!.MatrixSupport!;
        }
        protected override void Dispose(bool disposing)
        {
            // components owns the binding sources and the tooltip; the child controls in Controls
            // are disposed by the base Control dispose.
            if (disposing) components?.Dispose();
            base.Dispose(disposing);
        }

        // ================================================================
        // Dynamic support-control initialization
        // ================================================================

        private void LoadRuntimeSettings()
        {
            // Reset first, so any early return or failure below leaves the defaults in place
            // rather than an earlier load.
            _runtimeSettings = ControlSettings.CreateDefault();

            try
            {
                string settingsPath = CalteMexPaths.SettingsFilePath;
                // No settings file, or no MatrixSupportControlSettings property in it, means the
                // defaults are kept.
                if (!File.Exists(settingsPath))
                    return;

                string json = File.ReadAllText(settingsPath);
                using JsonDocument document = JsonDocument.Parse(json);
                if (!document.RootElement.TryGetProperty("MatrixSupportControlSettings", out JsonElement settingsElement))
                    return;

                // Only that property's subtree is deserialized. Properties absent from the JSON
                // keep their initializer values in ControlSettings.
                ControlSettings? loaded = JsonSerializer.Deserialize<ControlSettings>(settingsElement.GetRawText());
                if (loaded == null)
                    return;

                // ApplyDefaults repairs explicit nulls and out-of-range numbers; for example
                // "RowHeight": 0 becomes 32.
                loaded.ApplyDefaults();
                _runtimeSettings = loaded;
            }
            catch
            {
                // Any read, parse or deserialize error ends in the defaults, so a damaged settings
                // file cannot stop the control from being built.
                _runtimeSettings = ControlSettings.CreateDefault();
            }
        }

        private void InitializeDynamicSupportControls()
        {
            // The container owns the binding sources and tooltip, and Dispose releases them
            // through it.
            components = new Container();
            museumSpecimenRecordBindingSource = new BindingSource(components);
            museumSpecimenRecordBindingSource1 = new BindingSource(components);
            warningToolTip = new ToolTip(components);
            SectionTitle = new Label();
            lbl_Type = new Label();
            cbo_Type = new ComboBox();
            val_Type = new TextBox();
            lbl_OriginalLithology = new Label();
            cbo_OriginalLithology = new ComboBox();
            val_OriginalLithology = new TextBox();
            lbl_Storage = new Label();
            cbo_Storage = new ComboBox();
            val_Storage = new TextBox();
            lbl_Note = new Label();
            txt_Note = new TextBox();
            ((ISupportInitialize)museumSpecimenRecordBindingSource).BeginInit();
            ((ISupportInitialize)museumSpecimenRecordBindingSource1).BeginInit();

            // Layout is suspended while controls are placed, so positions are computed once at
            // ResumeLayout and PerformLayout.
            SuspendLayout();

            museumSpecimenRecordBindingSource.DataSource = typeof(MuseumSpecimenRecord);
            museumSpecimenRecordBindingSource1.DataSource = typeof(MuseumSpecimenRecord);

            SectionTitle.AutoSize = true;
            SectionTitle.Font = new Font(_runtimeSettings.SectionTitleFontFamily, _runtimeSettings.SectionTitleFontSize, FontStyle.Regular);
            // x_Label_Position comes from the base; with the default SectionTitleXOffset of -10,
            // the title starts 10 pixels left of the label column.
            SectionTitle.Location = new Point(x_Label_Position + _runtimeSettings.SectionTitleXOffset, _runtimeSettings.SectionTitleY);
            SectionTitle.Name = _runtimeSettings.SectionName;
            SectionTitle.Text = _runtimeSettings.SectionTitleText;

            SetToolTip(components, SectionTitle, SectionTitle.Name);

            int xLabel = x_Label_Position;
            // The value column sits ValueXOffset to the right of the labels, 110 pixels by
            // default.
            int xValue = _runtimeSettings.ValueXOffset + x_Label_Position;
            int y = _runtimeSettings.StartY;
            int row = _runtimeSettings.RowHeight;
            Size valueSize = new Size(_runtimeSettings.ValueWidth, _runtimeSettings.ControlHeight);

            // The icons are created before the rows are laid out, and their visibility and
            // placement are set later through UpdateComboWarningLayout.
            picWarn_Type = CreateWarningIcon(cbo_Type);
            picWarn_OriginalLithology = CreateWarningIcon(cbo_OriginalLithology);
            picWarn_Storage = CreateWarningIcon(cbo_Storage);

            // y advances by row inside each call. With the defaults (StartY 50, RowHeight 32), the
            // rows sit at 50, 82 and 114, and the note label at 146. Each combo sits
            // ValueTopOffset (2) pixels higher than its label.
            AddDropdownRow(lbl_Type, cbo_Type, val_Type, picWarn_Type, _runtimeSettings.LabelType, 1, ref xLabel, ref xValue, ref y, ref row, valueSize);
            AddDropdownRow(lbl_OriginalLithology, cbo_OriginalLithology, val_OriginalLithology, picWarn_OriginalLithology, _runtimeSettings.LabelOriginalLithology, 2, ref xLabel, ref xValue, ref y, ref row, valueSize);
            AddDropdownRow(lbl_Storage, cbo_Storage, val_Storage, picWarn_Storage, _runtimeSettings.LabelStorage, 3, ref xLabel, ref xValue, ref y, ref row, valueSize);

            lbl_Note.AutoSize = true;
            lbl_Note.Location = new Point(xLabel, y);
            lbl_Note.Text = _runtimeSettings.LabelNote;

            // The note box is raised like the combos: 144 with the defaults, and 90 pixels tall.
            txt_Note.Location = new Point(xValue, y - _runtimeSettings.ValueTopOffset);
            txt_Note.Size = new Size(valueSize.Width, _runtimeSettings.NoteHeight);
            txt_Note.Multiline = true;
            txt_Note.ScrollBars = _runtimeSettings.NoteScrollBars;
            // Tab order runs Type 1, Original lithology 2, Storage 3, Note 4; the hidden mirrors
            // are out of the tab order.
            txt_Note.TabIndex = 4;
            txt_Note.TextChanged += Generic_TextBox_TextChanged;

            Controls.Add(lbl_Note);
            Controls.Add(txt_Note);
            // With the defaults y goes from 146 to 242, which sets the computed control height
            // below.
            y += _runtimeSettings.NoteRowAdvance;

            Controls.Add(SectionTitle);

            Name = _runtimeSettings.ControlName;
            // When _fix_Height is set, the base's _Height wins; otherwise the height is y plus
            // FinalHeightPadding, 243 with the defaults.
            Size = new Size(_runtimeSettings.ControlWidth, _fix_Height ? _Height : y + _runtimeSettings.FinalHeightPadding);
            ((ISupportInitialize)museumSpecimenRecordBindingSource).EndInit();
            ((ISupportInitialize)museumSpecimenRecordBindingSource1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Places one dropdown row: label, combo, hidden mirror text box and warning icon. Of the
        /// ref parameters, only y is changed, advanced by one row height.
        /// </summary>
        private void AddDropdownRow(
            Label label,
            ComboBox combo,
            TextBox hiddenTextBox,
            PictureBox picWarn,
            string text,
            int tabIndex,
            ref int xLabel,
            ref int xValue,
            ref int y,
            ref int row,
            Size valueSize)
        {
            label.AutoSize = true;
            label.Location = new Point(xLabel, y);
            label.Text = text;

            combo.Location = new Point(xValue, y - _runtimeSettings.ValueTopOffset);
            combo.Size = valueSize;
            combo.TabIndex = tabIndex;
            combo.DropDownStyle = _runtimeSettings.ComboDropDownStyle;
            combo.AutoCompleteMode = _runtimeSettings.ComboAutoCompleteMode;
            combo.AutoCompleteSource = _runtimeSettings.ComboAutoCompleteSource;
            // These names match DropdownItem2's properties, so a combo shows each item's Label and
            // uses its Id as the value.
            combo.DisplayMember = "Label";
            combo.ValueMember = "Id";

            // The mirror is added to Controls but stays invisible and out of the tab order.
            hiddenTextBox.Visible = false;
            hiddenTextBox.TabStop = false;

            Controls.Add(label);
            Controls.Add(combo);
            Controls.Add(hiddenTextBox);
            Controls.Add(picWarn);

            y += row;
        }

        /// <summary>
        /// All three lists reload together from the same dropdown key, each reading its own field
        /// name, and they fall back one by one.
        /// </summary>
        private void EnsureDynamicDropdownsLoaded()
        {
            if (_dynamicSourcesLoaded)
                return;

            _typeItems.Clear();
            _originalLithologyItems.Clear();
            _storageItems.Clear();

            LoadDynamicItems(_typeItems, _runtimeSettings.MatrixSupportDropdownKey, _runtimeSettings.TypeFieldName, _runtimeSettings.DefaultTypeItems);
            LoadDynamicItems(_originalLithologyItems, _runtimeSettings.MatrixSupportDropdownKey, _runtimeSettings.OriginalLithologyFieldName, _runtimeSettings.DefaultOriginalLithologyItems);
            LoadDynamicItems(_storageItems, _runtimeSettings.MatrixSupportDropdownKey, _runtimeSettings.StorageFieldName, _runtimeSettings.DefaultStorageItems);

            // The combos are rewired after every reload so they show the new lists; the cache flag
            // is set only once that has finished.
            ConfigureDynamicComboBoxes();
            _dynamicSourcesLoaded = true;
        }

        private void ConfigureDynamicComboBoxes()
        {
            WireDynamicCombo(cbo_Type, picWarn_Type, _typeItems, DropdownField.Type, val_Type);
            WireDynamicCombo(cbo_OriginalLithology, picWarn_OriginalLithology, _originalLithologyItems, DropdownField.OriginalLithology, val_OriginalLithology);
            WireDynamicCombo(cbo_Storage, picWarn_Storage, _storageItems, DropdownField.Storage, val_Storage);
        }

        /// <summary>
        /// Refills one combo with copies of the master items, hides its warning icon, and swaps its
        /// selection handler. The new handler captures this row's combo, icon, field and mirror, so
        /// one shared method can serve all three rows.
        /// </summary>
        private void WireDynamicCombo(ComboBox combo, PictureBox picWarn, List<DropdownItem2> items, DropdownField field, TextBox hiddenTextBox)
        {
            // Replacing items can raise SelectedIndexChanged, and without suppression that would
            // write an empty or changed value into the model during a reload.
            _suppressDropdownEvents = true;
            try
            {
                DropdownUiHelper2.ReloadComboItems(
                    combo,
                    items.Select(CloneItem).ToList());

                picWarn.Visible = false;
                UpdateComboWarningLayout(combo, picWarn, _runtimeSettings.ValueWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);
            }
            finally
            {
                _suppressDropdownEvents = false;
            }

            if (_comboSelectionHandlers.TryGetValue(combo, out EventHandler? previousHandler))
                combo.SelectedIndexChanged -= previousHandler;

            // The flag is checked when the event fires, not when the handler is attached, so later
            // refreshes are suppressed too.
            EventHandler handler = (s, e) =>
            {
                if (_suppressDropdownEvents) return;
                ComboBox_SelectedIndexChanged(combo, picWarn, field, hiddenTextBox);
            };

            _comboSelectionHandlers[combo] = handler;
            combo.SelectedIndexChanged += handler;
        }

        /// <summary>
        /// Expects root.Dropdowns.&lt;dropdownKey&gt;.Items as an array; the property names come
        /// from the settings. Each item's label is read from fieldName directly or under its Fields
        /// object, trimmed, and skipped when blank or already seen (first wins, ignoring case).
        /// Example: [{"Type":" Plaster "},{"Type":"plaster","Id":"p2"}] gives one item with Id and
        /// Label "Plaster".
        /// </summary>
        private void LoadDynamicItems(
            List<DropdownItem2> target,
            string dropdownKey,
            string fieldName,
            IEnumerable<DropdownEntry> fallbackItems)
        {
            target.Clear();

            try
            {
                string? jsonPath = GetDropdownJsonPathSafe();
                if (!string.IsNullOrWhiteSpace(jsonPath) && File.Exists(jsonPath))
                {
                    string json = File.ReadAllText(jsonPath);
                    using JsonDocument document = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                    JsonElement root = document.RootElement;

                    if (root.TryGetProperty(_runtimeSettings.DropdownsRootPropertyName, out JsonElement dropdowns) &&
                        dropdowns.TryGetProperty(dropdownKey, out JsonElement part) &&
                        part.TryGetProperty(_runtimeSettings.DropdownItemsPropertyName, out JsonElement items) &&
                        items.ValueKind == JsonValueKind.Array)
                    {
                        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                        foreach (JsonElement item in items.EnumerateArray())
                        {
                            string label = ReadString(item, fieldName);
                            if (string.IsNullOrWhiteSpace(label))
                                continue;

                            label = label.Trim();
                            if (!seen.Add(label))
                                continue;

                            // An item without an Id uses its label as both Id and OriginalId. A
                            // non-string Id makes GetString throw, which ends the read through the
                            // catch and keeps the items added so far.
                            string id = item.TryGetProperty(_runtimeSettings.DropdownIdPropertyName, out JsonElement idElement)
                                ? idElement.GetString() ?? string.Empty
                                : string.Empty;

                            string description = ReadDescription(item);

                            target.Add(new DropdownItem2
                            {
                                Id = string.IsNullOrWhiteSpace(id) ? label : id,
                                OriginalId = string.IsNullOrWhiteSpace(id) ? label : id,
                                Label = label,
                                Description = description,
                                IsMissing = false
                            });
                        }
                    }
                }
            }
            catch
            {
                // Solid resilience: fallback to hardcoded values.
            }

            // The fallback applies only when no item was read, whether from a missing file, a
            // wrong shape or an early exception. Fallback entries are copied as they are, with no
            // trimming or duplicate check.
            if (target.Count == 0)
            {
                target.AddRange(fallbackItems.Select(x => new DropdownItem2
                {
                    Id = x.Id,
                    OriginalId = x.Id,
                    Label = x.Label,
                    Description = string.Empty,
                    IsMissing = false
                }));
            }
        }

        /// <summary>
        /// The profile resolver wins when it returns a non-blank path; otherwise the path comes
        /// from the dropdown folder and the record's lithostratigraphy locality label, which may be
        /// null. Any exception yields null, which LoadDynamicItems treats as no file.
        /// </summary>
        private string? GetDropdownJsonPathSafe()
        {
            try
            {
                string? profileResolved =
                    ProfileAwareDropdownResolver.ResolveDropdownProfileFile(Model);

                if (!string.IsNullOrWhiteSpace(profileResolved))
                    return profileResolved;

                string? locality =
                    Model?.GeologyAndContext?.Lithostratigraphy?.Locality?.Label;

                return GenericDropdownLoader.ResolveDropdownJsonPath(CollectionDataPathProvider.DropdownFolder, locality);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A direct property wins over one nested under the Fields object, and the nested lookup
        /// needs Fields to be a JSON object. A present but non-string value throws from GetString,
        /// which the caller catches.
        /// </summary>
        private string ReadString(JsonElement item, string fieldName)
        {
            if (item.TryGetProperty(fieldName, out JsonElement direct))
                return direct.GetString() ?? string.Empty;

            if (item.TryGetProperty(_runtimeSettings.DropdownFieldsPropertyName, out JsonElement values) &&
                values.ValueKind == JsonValueKind.Object &&
                values.TryGetProperty(fieldName, out JsonElement nested))
            {
                return nested.GetString() ?? string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Uses the same lookup order as ReadString, with the description property name from the
        /// settings; a missing description becomes an empty string.
        /// </summary>
        private string ReadDescription(JsonElement item)
        {
            if (item.TryGetProperty(_runtimeSettings.DropdownDescriptionPropertyName, out JsonElement direct))
                return direct.GetString() ?? string.Empty;

            if (item.TryGetProperty(_runtimeSettings.DropdownFieldsPropertyName, out JsonElement values) &&
                values.TryGetProperty(_runtimeSettings.DropdownDescriptionPropertyName, out JsonElement nested))
            {
                return nested.GetString() ?? string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Shows the model's section in the UI under suppression, so nothing is written back. A
        /// record without a section clears all four values and hides the icons without creating the
        /// section.
        /// </summary>
        private void PopulateDynamicSupportControlsFromSection()
        {
            if (Model == null)
                return;

            MatrixSupport? matrix = Model.ConservationAndStorage?.MatrixSupport;

            if (matrix == null)
            {
                _suppressDropdownEvents = true;
                try
                {
                    cbo_Type.SelectedIndex = -1;
                    cbo_Type.Text = string.Empty;
                    val_Type.Text = string.Empty;
                    picWarn_Type.Visible = false;
                    UpdateComboWarningLayout(cbo_Type, picWarn_Type, _runtimeSettings.ValueWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);

                    cbo_OriginalLithology.SelectedIndex = -1;
                    cbo_OriginalLithology.Text = string.Empty;
                    val_OriginalLithology.Text = string.Empty;
                    picWarn_OriginalLithology.Visible = false;
                    UpdateComboWarningLayout(cbo_OriginalLithology, picWarn_OriginalLithology, _runtimeSettings.ValueWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);

                    cbo_Storage.SelectedIndex = -1;
                    cbo_Storage.Text = string.Empty;
                    val_Storage.Text = string.Empty;
                    picWarn_Storage.Visible = false;
                    UpdateComboWarningLayout(cbo_Storage, picWarn_Storage, _runtimeSettings.ValueWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);

                    txt_Note.Text = string.Empty;
                }
                finally
                {
                    _suppressDropdownEvents = false;
                }

                return;
            }

            _suppressDropdownEvents = true;
            try
            {
                SyncDropdownUiWithValue(cbo_Type, picWarn_Type, matrix.Type, val_Type);
                SyncDropdownUiWithValue(cbo_OriginalLithology, picWarn_OriginalLithology, matrix.OriginalLithology, val_OriginalLithology);
                SyncDropdownUiWithValue(cbo_Storage, picWarn_Storage, matrix.Storage, val_Storage);

                txt_Note.Text = matrix.Note ?? string.Empty;
            }
            finally
            {
                _suppressDropdownEvents = false;
            }
        }

        /// <summary>
        /// The helper selects the matching item, or handles a stored value absent from the list,
        /// and sets the icon's visibility. The mirror then takes the selected item's label, or the
        /// stored label when nothing ended up selected.
        /// </summary>
        private void SyncDropdownUiWithValue(ComboBox cboBox, PictureBox picWarn, DropdownValue2? value, TextBox hiddenTextBox)
        {
            DropdownUiHelper2.SyncComboFromDropdownValue(cboBox, picWarn, value, _runtimeSettings.ValueWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);

            if (cboBox.SelectedItem is DropdownItem2 selected)
                hiddenTextBox.Text = selected.Label ?? string.Empty;
            else
                hiddenTextBox.Text = value?.Label ?? string.Empty;

            // For a flagged value, the tooltip adds the displayed label under the warning text,
            // wrapped with a width of 72.
            if (picWarn.Visible)
            {
                if (cboBox.SelectedItem is DropdownItem2 missing)
                    warningToolTip.SetToolTip(picWarn, ToolTipTextFormatter.Wrap($"{_runtimeSettings.WarningToolTipText}{Environment.NewLine}{_runtimeSettings.MissingValuePrefix} {missing.Label}", 72));
            }
        }

        /// <summary>
        /// Creates the section if needed and resolves the combo's value. The icon shows only for an
        /// item marked IsMissing. The field's property is written only when the value differs under
        /// AreEqual; an unchanged value returns before the mirror update and the auto-save, so
        /// re-selecting the same item queues nothing.
        /// </summary>
        private void ComboBox_SelectedIndexChanged(ComboBox combo, PictureBox picWarn, DropdownField field, TextBox hiddenTextBox)
        {
            if (Model == null)
                return;

            EnsureMatrixSupport();

            MatrixSupport matrix = Model.ConservationAndStorage!.MatrixSupport!;
            DropdownValue2? resolved = ResolveComboValue(combo, hiddenTextBox);

            if (combo.SelectedItem is DropdownItem2 selected)
                picWarn.Visible = selected.IsMissing;
            else
                picWarn.Visible = false;

            UpdateComboWarningLayout(combo, picWarn, _runtimeSettings.ValueWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);

            switch (field)
            {
                case DropdownField.Type:
                    if (AreEqual(matrix.Type, resolved)) return;
                    matrix.Type = resolved;
                    break;

                case DropdownField.OriginalLithology:
                    if (AreEqual(matrix.OriginalLithology, resolved)) return;
                    matrix.OriginalLithology = resolved;
                    break;

                case DropdownField.Storage:
                    if (AreEqual(matrix.Storage, resolved)) return;
                    matrix.Storage = resolved;
                    break;
            }

            hiddenTextBox.Text = resolved?.Label ?? string.Empty;
            QueueAutoSave();
        }

        /// <summary>
        /// A selected item wins over typed text. A missing item keeps its OriginalId, so saving a
        /// flagged value does not replace its stored Id. Without a selection, the combo text
        /// becomes a value with a null Id. For example, "  Plaster jacket " gives Label "Plaster
        /// jacket", and whitespace gives null, which clears the field.
        /// </summary>
        private DropdownValue2? ResolveComboValue(ComboBox combo, TextBox hiddenTextBox)
        {
            if (combo.SelectedItem is DropdownItem2 selected)
            {
                return new DropdownValue2
                {
                    Id = selected.IsMissing ? selected.OriginalId : selected.Id,
                    Label = selected.Label
                };
            }

            string text = combo.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(text))
                return null;

            return new DropdownValue2
            {
                Id = null,
                Label = text
            };
        }

        /// <summary>
        /// Creates only the missing levels; an existing ConservationAndStorage or MatrixSupport is
        /// never replaced.
        /// </summary>
        private void EnsureMatrixSupport()
        {
            if (Model == null)
                return;

            Model.ConservationAndStorage ??= new ConservationAndStorage();
            Model.ConservationAndStorage.MatrixSupport ??= new MatrixSupport();
        }

        /// <summary>
        /// Each icon gets its own bitmap from the system warning icon, starts hidden, and carries
        /// the plain warning text, which SyncDropdownUiWithValue may extend for a flagged value.
        /// </summary>
        private PictureBox CreateWarningIcon(ComboBox combo)
        {
            PictureBox pb = new PictureBox
            {
                Size = new Size(_runtimeSettings.WarningIconWidth, _runtimeSettings.WarningIconHeight),
                Location = new Point(combo.Right + _runtimeSettings.WarningIconSpacing, combo.Location.Y + _runtimeSettings.WarningIconYOffset),
                SizeMode = PictureBoxSizeMode.StretchImage,
                Image = SystemIcons.Warning.ToBitmap(),
                Visible = false,
                TabStop = false
            };

            warningToolTip.SetToolTip(pb, ToolTipTextFormatter.Wrap(_runtimeSettings.WarningToolTipText, 72));
            return pb;
        }

        /// <summary>
        /// Compares Id and Label after trimming, ignoring case, with null treated as empty. For
        /// example {Id: null, Label: "Clay "} equals {Id: "", Label: "clay"}, so whitespace or case
        /// edits alone queue no save.
        /// </summary>
        private static bool AreEqual(DropdownValue2? a, DropdownValue2? b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a == null && b == null) return true;
            if (a == null || b == null) return false;

            return string.Equals(Normalize(a.Id), Normalize(b.Id), StringComparison.OrdinalIgnoreCase)
                && string.Equals(Normalize(a.Label), Normalize(b.Label), StringComparison.OrdinalIgnoreCase);
        }

        private static string Normalize(string? value)
            => (value ?? string.Empty).Trim();

        /// <summary>
        /// Copies all five properties, so a combo's items are separate objects from the master
        /// lists.
        /// </summary>
        private static DropdownItem2 CloneItem(DropdownItem2 item)
        {
            return new DropdownItem2
            {
                Id = item.Id,
                OriginalId = item.OriginalId,
                Label = item.Label,
                Description = item.Description,
                IsMissing = item.IsMissing
            };
        }

        /// <summary>
        /// Layout, text and JSON property names for the control, deserialized from the settings
        /// file's MatrixSupportControlSettings property. Sizes, counts and heights must be
        /// positive, while paddings, offsets and spacing may be zero but not negative.
        /// SectionTitleY and SectionTitleXOffset are never checked, and SectionTitleY defaults to
        /// 0.
        /// </summary>
        private sealed class ControlSettings
        {
            public int SectionTitleY { get; set; }

            /// <summary>
            /// Runs ApplyDefaults on a fresh instance, so its values match the loaded path after
            /// repair.
            /// </summary>
            public static ControlSettings CreateDefault()
            {
                ControlSettings settings = new ControlSettings();
                settings.ApplyDefaults();
                return settings;
            }

            /// <summary>
            /// Called after deserialization, because JSON can set a property to null or a number
            /// outside its range. Positive-only values use &lt;= 0 checks, and zero-allowed ones
            /// use &lt; 0.
            /// </summary>
            public void ApplyDefaults()
            {
                DropdownJsonPath ??= string.Empty;
                DefaultDropdownJsonPath ??= string.Empty;
                ControlName ??= "MatrixSupportControl";
                if (ControlWidth <= 0) ControlWidth = 520;
                if (FinalHeightPadding < 0) FinalHeightPadding = 1;
                SectionName ??= "MatrixSupport";
                SectionTitleText ??= "Matrix & Support";
                SectionTitleFontFamily ??= "Segoe UI";
                if (SectionTitleFontSize <= 0f) SectionTitleFontSize = 20f;
                if (ValueXOffset <= 0) ValueXOffset = 110;
                if (StartY <= 0) StartY = 50;
                if (RowHeight <= 0) RowHeight = 32;
                if (ValueWidth <= 0) ValueWidth = 370;
                if (ControlHeight <= 0) ControlHeight = 27;
                if (ValueTopOffset < 0) ValueTopOffset = 2;
                if (NoteHeight <= 0) NoteHeight = 90;
                if (NoteRowAdvance <= 0) NoteRowAdvance = 96;
                LabelType ??= "Type";
                LabelOriginalLithology ??= "Original lithology";
                LabelStorage ??= "Storage";
                LabelNote ??= "Note";
                MatrixSupportDropdownKey ??= "MatrixSupport";
                TypeFieldName ??= "Type";
                OriginalLithologyFieldName ??= "OriginalLithology";
                StorageFieldName ??= "Storage";
                MissingDropdownItemDescription ??= "Missing dropdown item";
                WarningToolTipText ??= "Saved value not found in current dropdown list.";
                MissingValuePrefix ??= "Displayed text:";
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
                // A null default list becomes empty; an empty list leaves that combo with no items
                // when the dropdown file gives none.
                DefaultTypeItems ??= new List<DropdownEntry>();
                DefaultOriginalLithologyItems ??= new List<DropdownEntry>();
                DefaultStorageItems ??= new List<DropdownEntry>();
            }

            public string DropdownJsonPath { get; set; } = CollectionDataPathProvider.DropdownFolder ?? string.Empty;
            public string DefaultDropdownJsonPath { get; set; } = string.Empty;
            public string ControlName { get; set; } = "MatrixSupportControl";
            public int ControlWidth { get; set; } = 520;
            public int FinalHeightPadding { get; set; } = 1;
            public string SectionName { get; set; } = "MatrixSupport";
            public string SectionTitleText { get; set; } = "Matrix & Support";
            public string SectionTitleFontFamily { get; set; } = "Segoe UI";
            public float SectionTitleFontSize { get; set; } = 20f;
            public int SectionTitleXOffset { get; set; } = -10;
            public int ValueXOffset { get; set; } = 110;
            public int StartY { get; set; } = 50;
            public int RowHeight { get; set; } = 32;
            public int ValueWidth { get; set; } = 370;
            public int ControlHeight { get; set; } = 27;
            public int ValueTopOffset { get; set; } = 2;
            public int NoteHeight { get; set; } = 90;
            public int NoteRowAdvance { get; set; } = 96;
            public ScrollBars NoteScrollBars { get; set; } = ScrollBars.Vertical;
            public ComboBoxStyle ComboDropDownStyle { get; set; } = ComboBoxStyle.DropDown;
            public AutoCompleteMode ComboAutoCompleteMode { get; set; } = AutoCompleteMode.SuggestAppend;
            public AutoCompleteSource ComboAutoCompleteSource { get; set; } = AutoCompleteSource.ListItems;
            public string LabelType { get; set; } = "Type";
            public string LabelOriginalLithology { get; set; } = "Original lithology";
            public string LabelStorage { get; set; } = "Storage";
            public string LabelNote { get; set; } = "Note";
            public string MatrixSupportDropdownKey { get; set; } = "MatrixSupport";
            public string TypeFieldName { get; set; } = "Type";
            public string OriginalLithologyFieldName { get; set; } = "OriginalLithology";
            public string StorageFieldName { get; set; } = "Storage";
            public string MissingDropdownItemDescription { get; set; } = "Missing dropdown item";
            public string WarningToolTipText { get; set; } = "Saved value not found in current dropdown list.";
            public string MissingValuePrefix { get; set; } = "Displayed text:";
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
            public List<DropdownEntry> DefaultTypeItems { get; set; } = new List<DropdownEntry>();
            public List<DropdownEntry> DefaultOriginalLithologyItems { get; set; } = new List<DropdownEntry>();
            public List<DropdownEntry> DefaultStorageItems { get; set; } = new List<DropdownEntry>();
        }

        /// <summary>
        /// Shape of a fallback item in the settings JSON; LoadDynamicItems turns each one into a
        /// DropdownItem2 with OriginalId equal to Id.
        /// </summary>
        private sealed class DropdownEntry
        {
            public string Id { get; set; } = string.Empty;
            public string Label { get; set; } = string.Empty;
        }

        /// <summary>
        /// Tells the shared selection handler which MatrixSupport property a combo writes.
        /// </summary>
        private enum DropdownField
        {
            Type = 0,
            OriginalLithology = 1,
            Storage = 2
        }
    }
}
