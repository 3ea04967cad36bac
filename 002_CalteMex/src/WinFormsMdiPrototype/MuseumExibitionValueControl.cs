/*
 * Edits the museum exhibition value section of a specimen record with three dropdowns (provenance,
 * aesthetic appeal, systematic collections) and a multiline note. The constructor loads settings
 * first because the layout code reads them, then builds the controls, then attaches the record.
 * Dropdown items come from a JSON file resolved for the current record and are cached across all
 * instances by file path and dropdown key. Items are reloaded lazily on the next UI refresh
 * whenever _dynamicSourcesLoaded is cleared. A saved value that is not in the loaded list shows a
 * warning icon with a tooltip, and edits are copied back to the record by
 * SyncCustomUiStateToSection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using CalteMex.Entities;
using CalteMex.Collections;
using CalteMex.UI;

namespace WinFormsMdiPrototype;

/// <summary>
/// Only the note text box goes through the binder; the three combo boxes are filled, read back and
/// warned about by the custom refresh and sync overrides.
/// </summary>
public class MuseumExibitionValueControl : SectionEditorControlBase<MuseumSpecimenRecord, MuseumExibitionValue>, ISaveRequestingEditor<MuseumSpecimenRecord>, IJsonSectionEditor<MuseumSpecimenRecord>
{
    private IContainer? components;
    private BindingSource? museumSpecimenRecordBindingSource;
    private BindingSource? museumSpecimenRecordBindingSource1;
    private Label? SectionTitle;
    private ToolTip? warningToolTip;
    private Label? lbl_Provenance;
    private ComboBox? cbo_Provenance;
    private PictureBox? picWarn_Provenance;
    private Label? lbl_AestheticAppeal;
    private ComboBox? cbo_AestheticAppeal;
    private PictureBox? picWarn_AestheticAppeal;
    private Label? lbl_SystematicCollections;
    private ComboBox? cbo_SystematicCollections;
    private PictureBox? picWarn_SystematicCollections;
    private Label? lbl_Note;
    private TextBox? val_Note;
    /// <summary>
    /// True while the refresh selects combo items from code, so the SelectedIndexChanged handlers
    /// skip warning updates and QueueAutoSave for those changes.
    /// </summary>
    private bool _loadingUi;
    /// <summary>
    /// Cleared by SetModel when the dropdown source changes; the next
    /// EnsureDynamicSourcesForCurrentFossil call then reloads all three combos.
    /// </summary>
    private bool _dynamicSourcesLoaded;
    private string? _lastResolvedDropdownJsonPath;
    public override bool IsEditorEnabled => base.IsEditorEnabled;
    protected override bool RefreshOnEnter => false;
    private static Bitmap? _sharedWarningBitmap;
    /// <summary>
    /// The dropdown JSON path resolved during the last SetModel call, compared case-insensitively
    /// with the next record's path.
    /// </summary>
    private string? _lastDropdownJsonPath;
    /// <summary>
    /// Keyed by "path||dropdownKey" with a case-insensitive comparer and shared by every instance;
    /// each entry is a copy of the loaded list.
    /// </summary>
    private static readonly Dictionary<string, List<DropdownItem2>> _dropdownItemsCache = new Dictionary<string, List<DropdownItem2>>(StringComparer.OrdinalIgnoreCase);
    private static readonly object _dropdownCacheLock = new object();
    /// <summary>
    /// Empties the shared cache; combos that are already filled keep their items until their own
    /// instance reloads.
    /// </summary>
    public static void ClearCollectionDropdownCache()
    {
        lock (_dropdownCacheLock) { _dropdownItemsCache.Clear(); }
    }
    private MuseumExibitionValueControlSettings _runtimeSettings = MuseumExibitionValueControlSettings.CreateDefault();
    private bool _enablePerfTracing = true;
    private void Perf(string m) { if (!_enablePerfTracing) return; System.Diagnostics.Trace.WriteLine($"[PERF][MuseumExibitionValueControl][{DateTime.Now:HH:mm:ss.fff}] {m}"); }
    private static string ElapsedText(System.Diagnostics.Stopwatch sw) => $"{sw.Elapsed.TotalMilliseconds:N1} ms";
    /// <summary>
    /// A null record is replaced with an empty one, so Model is not null after construction.
    /// </summary>
    public MuseumExibitionValueControl(MuseumSpecimenRecord specimenRecord)
    {
        LoadControlDefaults();
        InitializeComponent();
        SetModel(specimenRecord ?? new MuseumSpecimenRecord());
    }

    /// <summary>
    /// Looks up ControlSettings.MuseumExibitionValueControl on the loaded app settings by
    /// reflection, accepting either a typed settings object or a JsonElement; any exception falls
    /// back to defaults.
    /// </summary>
    private void LoadControlDefaults()
    {
        _runtimeSettings = MuseumExibitionValueControlSettings.CreateDefault();

        try
        {
            var appSettings = AppSettingsStore.Load();
            var controlSettings = appSettings?.GetType()
                .GetProperty("ControlSettings", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                ?.GetValue(appSettings);

            var typedProperty = controlSettings?.GetType()
                .GetProperty("MuseumExibitionValueControl", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

            var typed = typedProperty?.GetValue(controlSettings) as MuseumExibitionValueControlSettings;
            if (typed != null)
            {
                _runtimeSettings = typed;
                return;
            }

            // When the stored value is a JsonElement instead of a typed object, it is deserialized
            // from its raw text; a JSON null leaves the defaults in place.
            var raw = typedProperty?.GetValue(controlSettings);
            if (raw is System.Text.Json.JsonElement element &&
                element.ValueKind != System.Text.Json.JsonValueKind.Null)
            {
                var fromJson = System.Text.Json.JsonSerializer.Deserialize<MuseumExibitionValueControlSettings>(element.GetRawText());
                if (fromJson != null)
                {
                    _runtimeSettings = fromJson;
                }
            }
        }
        catch
        {
            _runtimeSettings = MuseumExibitionValueControlSettings.CreateDefault();
        }

        _runtimeSettings.Normalize();
    }

    /// <summary>
    /// Returns the live settings object, not a copy, so changes made by the caller affect this
    /// control.
    /// </summary>
    public MuseumExibitionValueControlSettings GetControlSettings()
    {
        _runtimeSettings.Normalize();
        return _runtimeSettings;
    }

    /// <summary>
    /// A null argument means defaults; controls that already exist keep their layout, and the new
    /// values apply only where later code reads them.
    /// </summary>
    public void ApplyControlSettings(MuseumExibitionValueControlSettings settings)
    {
        _runtimeSettings = settings ?? MuseumExibitionValueControlSettings.CreateDefault();
        _runtimeSettings.Normalize();
    }

    /// <summary>
    /// The setter creates AdministrationAndValue when it is missing before assigning the section.
    /// </summary>
    protected override TextBoxBinder<MuseumSpecimenRecord, MuseumExibitionValue> CreateBinder() =>
        new TextBoxBinder<MuseumSpecimenRecord, MuseumExibitionValue>(s => s.AdministrationAndValue?.MuseumExhibitionValue, (s, v) => { s.AdministrationAndValue ??= new(); s.AdministrationAndValue.MuseumExhibitionValue = v; });
    protected override void ConfigureBindings(TextBoxBinder<MuseumSpecimenRecord, MuseumExibitionValue> binder) { binder.Bind(val_Note, s => s.Note); }
    public override void SetModel(MuseumSpecimenRecord model)
    {
        // If the shared flag reports a changed dropdown source, the combos are marked for reload
        // before base.SetModel runs. Otherwise the newly resolved path is compared with the
        // previous one; for example, a switch from a.json to b.json clears the flag and calls
        // SafeRefreshFromModel. An unchanged path keeps the loaded items.
        bool drop=CurrentRecordSourceChanges.DropdownSourceChanged; if(drop) _dynamicSourcesLoaded=false; base.SetModel(model); var cur=ResolveCurrentDropdownJsonPath(); bool srcChanged=!string.Equals(_lastDropdownJsonPath,cur,StringComparison.OrdinalIgnoreCase); _lastDropdownJsonPath=cur; if(srcChanged&&!drop){_dynamicSourcesLoaded=false;SafeRefreshFromModel();}
    }
    /// <summary>
    /// Skipped in the designer. Dropdown sources are loaded before any selection is made, because
    /// selecting a saved value needs the current item list.
    /// </summary>
    protected override void RefreshEditorUiFromModel()
    {
        if (LicenseManager.UsageMode == LicenseUsageMode.Designtime) return;
        EnsureDynamicSourcesForCurrentFossil();
        _loadingUi = true;
        try {
            var mv = GetSectionOrNull();
            // A missing section passes null values through to the helper.
            WireComboWarningLogic(cbo_Provenance!, picWarn_Provenance!, mv?.Provenance, _runtimeSettings.ValueWidth);
            WireComboWarningLogic(cbo_AestheticAppeal!, picWarn_AestheticAppeal!, mv?.AestheticAppeal, _runtimeSettings.ValueWidth);
            WireComboWarningLogic(cbo_SystematicCollections!, picWarn_SystematicCollections!, mv?.SystematicCollections, _runtimeSettings.ValueWidth);
        }
        finally { _loadingUi = false; }
    }
    /// <summary>
    /// Creates the section if needed, then overwrites all four fields from the current UI state.
    /// </summary>
    protected override void SyncCustomUiStateToSection()
    {
        var sec = GetOrCreateSection(); if (sec == null) return;
        sec.Provenance = DropdownUiHelper2.GetSelectedDropdownValue(cbo_Provenance); sec.AestheticAppeal = DropdownUiHelper2.GetSelectedDropdownValue(cbo_AestheticAppeal); sec.SystematicCollections = DropdownUiHelper2.GetSelectedDropdownValue(cbo_SystematicCollections); sec.Note = val_Note!.Text;
    }
    protected override MuseumExibitionValue? GetSectionOrNull() => Model?.AdministrationAndValue?.MuseumExhibitionValue;
    /// <summary>
    /// Returns null only when there is no model; otherwise it creates the missing parent and
    /// section objects.
    /// </summary>
    protected override MuseumExibitionValue? GetOrCreateSection()
    {
        if (Model == null) return null;
        Model.AdministrationAndValue ??= new AdministrationAndValue();
        Model.AdministrationAndValue.MuseumExhibitionValue ??= new MuseumExibitionValue();
        return Model.AdministrationAndValue.MuseumExhibitionValue;
    }
    protected override void Dispose(bool disposing) { if (disposing) { components?.Dispose(); } base.Dispose(disposing); }
    /// <summary>
    /// A running y cursor lays out rows top to bottom: each combo row adds RowHeight, and the note
    /// adds NoteHeight plus MultilineSpacing. With the defaults the combos sit at 50, 82 and 114,
    /// the note at 146, and y ends at 254, so the height is 255 unless _fix_Height is set.
    /// warningToolTip is created before the warning picture boxes because CreateWarningPictureBox
    /// uses it.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        museumSpecimenRecordBindingSource = new BindingSource(components);
        museumSpecimenRecordBindingSource1 = new BindingSource(components);
        warningToolTip = new ToolTip(components);
        SectionTitle = new Label();
        lbl_Provenance = new Label();
        cbo_Provenance = new ComboBox();
        picWarn_Provenance = CreateWarningPictureBox();
        lbl_AestheticAppeal = new Label();
        cbo_AestheticAppeal = new ComboBox();
        picWarn_AestheticAppeal = CreateWarningPictureBox();
        lbl_SystematicCollections = new Label();
        cbo_SystematicCollections = new ComboBox();
        picWarn_SystematicCollections = CreateWarningPictureBox();
        lbl_Note = new Label();
        val_Note = new TextBox();
        ((ISupportInitialize)museumSpecimenRecordBindingSource!).BeginInit();
        ((ISupportInitialize)museumSpecimenRecordBindingSource1!).BeginInit();
        SuspendLayout();
        // museumSpecimenRecordBindingSource
        museumSpecimenRecordBindingSource.DataSource = typeof(MuseumSpecimenRecord);
        // museumSpecimenRecordBindingSource1
        museumSpecimenRecordBindingSource1.DataSource = typeof(MuseumSpecimenRecord);
        // SectionTitle
        SectionTitle.AutoSize = true;
        SectionTitle.Font = new Font("Segoe UI", _runtimeSettings.SectionTitleFontSize);
        SectionTitle.Location = new Point(x_Label_Position + _runtimeSettings.SectionTitleLeftOffset, 0);
        SectionTitle.Name = nameof(MuseumExibitionValue);
        SectionTitle.Text = _runtimeSettings.SectionTitleText;
        SetToolTip(components, SectionTitle, SectionTitle.Name);
        int y = _runtimeSettings.InitialY;
        int xValue = _runtimeSettings.XValueOffset + x_Label_Position;
        int row = _runtimeSettings.RowHeight;
        Size valueSize = new Size(_runtimeSettings.ValueWidth, _runtimeSettings.SingleLineHeight);

        void AddLabelAndText(Label label, TextBox textBox, string labelText, int tabIndex, bool multiline = false, int h = 27)
        {
            label.AutoSize = true; label.Location = new Point(x_Label_Position, y); label.Text = labelText;
            textBox.Location = new Point(xValue, y - 2);
            textBox.Size = multiline ? new Size(valueSize.Width, h) : valueSize;
            textBox.TabIndex = tabIndex; textBox.Multiline = multiline;
            textBox.TextChanged += Generic_TextBox_TextChanged;
            Controls.Add(label); Controls.Add(textBox);
            y += multiline ? h + _runtimeSettings.MultilineSpacing : row;
        }

        void AddComboAndWarning(Label label, ComboBox cbo, PictureBox picWarn, string labelText, int tabIndex, int originalWidth)
        {
            label.AutoSize = true; label.Location = new Point(x_Label_Position, y + 3); label.Text = labelText;
            cbo.Location = new Point(xValue, y);
            cbo.Size = valueSize;
            cbo.DropDownStyle = ComboBoxStyle.DropDownList; cbo.TabIndex = tabIndex;
            cbo.DisplayMember = nameof(DropdownItem2.Label);
            cbo.ValueMember = nameof(DropdownItem2.Id);
            cbo.SelectedIndexChanged += (_, _) =>
            {
                if (_loadingUi) return;
                picWarn.Visible = cbo.SelectedItem is DropdownItem2 { IsMissing: true };
                if (picWarn.Visible)
                {
                    var selected = cbo.SelectedItem as DropdownItem2;
                    if (selected != null)
                    {
                        warningToolTip!.SetToolTip(picWarn, ToolTipTextFormatter.Wrap($"{_runtimeSettings.WarningToolTipText}{Environment.NewLine}{_runtimeSettings.MissingValuePrefix} {selected.Label}", 72));
                    }
                }
                UpdateComboWarningLayout(cbo, picWarn, originalWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);
                QueueAutoSave(true);
            };
            picWarn.Visible = false; UpdateComboWarningLayout(cbo, picWarn, originalWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);
            Controls.Add(label); Controls.Add(cbo); Controls.Add(picWarn);
            y += row;
        }

        AddComboAndWarning(lbl_Provenance!, cbo_Provenance!, picWarn_Provenance!, _runtimeSettings.ProvenanceLabelText, 1, _runtimeSettings.ValueWidth);
        AddComboAndWarning(lbl_AestheticAppeal!, cbo_AestheticAppeal!, picWarn_AestheticAppeal!, _runtimeSettings.AestheticAppealLabelText, 2, _runtimeSettings.ValueWidth);
        AddComboAndWarning(lbl_SystematicCollections!, cbo_SystematicCollections!, picWarn_SystematicCollections!, _runtimeSettings.SystematicCollectionsLabelText, 3, _runtimeSettings.ValueWidth);
        AddLabelAndText(lbl_Note!, val_Note!, _runtimeSettings.NoteLabelText, 4, true, _runtimeSettings.NoteHeight);

        Controls.Add(SectionTitle);
        Name = nameof(MuseumExibitionValueControl);
        Size = new Size(_runtimeSettings.ControlWidth, _fix_Height ? _Height : y + _runtimeSettings.ControlBottomPadding);
        ((ISupportInitialize)museumSpecimenRecordBindingSource).EndInit();
        ((ISupportInitialize)museumSpecimenRecordBindingSource1).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
    /// <summary>
    /// Runs at most once until the flag is cleared again, and sets the flag only if all three
    /// reloads finish without throwing.
    /// </summary>
    private void EnsureDynamicSourcesForCurrentFossil()
    {
        if (_dynamicSourcesLoaded) return;
        SuspendLayout();
        try
        {
            ReloadComboFromJson(cbo_Provenance!, _runtimeSettings.ProvenanceDropdownKey, nameof(MuseumExibitionValue.Provenance));
            ReloadComboFromJson(cbo_AestheticAppeal!, _runtimeSettings.AestheticAppealDropdownKey, nameof(MuseumExibitionValue.AestheticAppeal));
            ReloadComboFromJson(cbo_SystematicCollections!, _runtimeSettings.SystematicCollectionsDropdownKey, nameof(MuseumExibitionValue.SystematicCollections));
            _dynamicSourcesLoaded = true;
        }
        finally { ResumeLayout(performLayout: false); }
    }
    /// <summary>
    /// BeginUpdate and EndUpdate wrap the refill; an unreadable source yields an empty combo.
    /// </summary>
    private void ReloadComboFromJson(ComboBox cbo, string sourceKey, string fallbackLabel)
    {
        var items = LoadGenericDropdownItems(sourceKey);
        cbo.BeginUpdate();
        try { DropdownUiHelper2.ReloadComboItems(cbo, items); }
        finally { cbo.EndUpdate(); }
    }
    /// <summary>
    /// The warning bitmap is created on first use and shared by every icon in every instance.
    /// </summary>
    private PictureBox CreateWarningPictureBox()
    {
        _sharedWarningBitmap ??= SystemIcons.Warning.ToBitmap();
        var picWarn = new PictureBox { Size = new Size(_runtimeSettings.WarningIconWidth, _runtimeSettings.WarningIconHeight), SizeMode = PictureBoxSizeMode.StretchImage, Image = _sharedWarningBitmap, Visible = false, TabStop = false };
        warningToolTip!.SetToolTip(picWarn, ToolTipTextFormatter.Wrap(_runtimeSettings.WarningToolTipText, 72));
        return picWarn;
    }
    /// <summary>
    /// The helper chooses the item and icon visibility; if the icon is shown, its tooltip adds the
    /// label of the selected missing item.
    /// </summary>
    private void WireComboWarningLogic(ComboBox cbo, PictureBox picWarn, DropdownValue2? value, int originalWidth)
    {
        DropdownUiHelper2.SyncComboFromDropdownValue(cbo, picWarn, value, originalWidth, _runtimeSettings.WarningIconSpacing, _runtimeSettings.WarningIconWidth);
        if (picWarn.Visible)
        {
            var selected = cbo.SelectedItem as DropdownItem2;
            if (selected != null) {
                warningToolTip!.SetToolTip(picWarn, ToolTipTextFormatter.Wrap($"{_runtimeSettings.WarningToolTipText}{Environment.NewLine}{_runtimeSettings.MissingValuePrefix} {selected.Label}", 72));
            }
        }
    }
    /// <summary>
    /// Resolves the path again for every key and returns an empty list when there is no path, the
    /// file is missing, or any exception occurs; nothing is cached in those cases.
    /// </summary>
    private List<DropdownItem2> LoadGenericDropdownItems(string dropdownSourceKey)
    {
        try
        {
            var jsonPath = _lastResolvedDropdownJsonPath = ResolveCurrentDropdownJsonPath();
            if (string.IsNullOrWhiteSpace(jsonPath) || !File.Exists(jsonPath)) return new List<DropdownItem2>();
            // A cache hit returns a new list, so changes made by callers never reach the cached
            // entry.
            string key = jsonPath + "||" + dropdownSourceKey; lock (_dropdownCacheLock) { if (_dropdownItemsCache.TryGetValue(key, out List<DropdownItem2>? c)) return new List<DropdownItem2>(c); }
            var items = CalteMex.UI.GenericDropdownLoader.LoadDropdownItems(jsonPath, dropdownSourceKey, new CalteMex.UI.DropdownDataSourceOptions { DropdownsPropertyName = "Dropdowns", ItemsPropertyName = "Items", IdPropertyName = "Id", LabelPropertyName = "Label", DescriptionPropertyName = "Description", FieldsPropertyName = "Fields" }); lock (_dropdownCacheLock) { _dropdownItemsCache[key] = new List<DropdownItem2>(items); }
            return items;
        }
        catch (Exception) { return new List<DropdownItem2>(); }
    }
    /// <summary>
    /// The profile-aware resolver is tried first; if it gives nothing, the locality label under
    /// lithostratigraphy selects a file in the dropdown folder. Any exception yields null.
    /// </summary>
    private string? ResolveCurrentDropdownJsonPath()
    {
        try {
            var resolved = CalteMex.ProfileSupport.ProfileAwareDropdownResolver.ResolveDropdownProfileFile(Model);
            if (!string.IsNullOrWhiteSpace(resolved)) {
                return resolved;
            }

            var lithostratigraphyLabel = Model?.GeologyAndContext?.Lithostratigraphy?.Locality?.Label;
            return CalteMex.UI.GenericDropdownLoader.ResolveDropdownJsonPath(CollectionDataPathProvider.DropdownFolder, lithostratigraphyLabel);
        }
        catch { return null; }
    }
}
