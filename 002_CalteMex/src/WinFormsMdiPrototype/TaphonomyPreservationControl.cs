/*
 * Provides an editor section for the taphonomy part of a museum specimen record, with seven
 * dropdowns: fragmentation, abrasion, compression, preferential orientation, 3D preservation, 2D
 * preservation and alteration. Settings are loaded before the layout is built, because the layout
 * code reads sizes, labels and dropdown keys from them. The dropdown items come from a JSON file
 * resolved from the record's profile or locality, and they are loaded lazily, once, until the
 * record's dropdown source changes. Refreshing copies section values into the combos under a
 * loading flag; user changes show missing-value warnings, resize the combo and queue an autosave;
 * syncing writes the selections back into the section.
 */
using System;

namespace WinFormsMdiPrototype;

public class TaphonomyPreservationControl : SectionEditorControlBase<CalteMex.Entities.MuseumSpecimenRecord, CalteMex.Entities.Taphonomy>, ISaveRequestingEditor<CalteMex.Entities.MuseumSpecimenRecord>, IJsonSectionEditor<CalteMex.Entities.MuseumSpecimenRecord>
{
    private System.ComponentModel.IContainer? components;
    private System.Windows.Forms.BindingSource museumSpecimenRecordBindingSource;
    private System.Windows.Forms.BindingSource museumSpecimenRecordBindingSource1;
    private System.Windows.Forms.Label SectionTitle;
    private System.Windows.Forms.ToolTip warningToolTip;
    private System.Windows.Forms.Label lbl_Fragmentation;
    private System.Windows.Forms.ComboBox cbo_Fragmentation;
    private System.Windows.Forms.PictureBox picWarn_Fragmentation;
    private System.Windows.Forms.Label lbl_Abrasion;
    private System.Windows.Forms.ComboBox cbo_Abrasion;
    private System.Windows.Forms.PictureBox picWarn_Abrasion;
    private System.Windows.Forms.Label lbl_Compression;
    private System.Windows.Forms.ComboBox cbo_Compression;
    private System.Windows.Forms.PictureBox picWarn_Compression;
    private System.Windows.Forms.Label lbl_PreferentialOrientation;
    private System.Windows.Forms.ComboBox cbo_PreferentialOrientation;
    private System.Windows.Forms.PictureBox picWarn_PreferentialOrientation;
    private System.Windows.Forms.Label lbl_Preservation3D;
    private System.Windows.Forms.ComboBox cbo_Preservation3D;
    private System.Windows.Forms.PictureBox picWarn_Preservation3D;
    private System.Windows.Forms.Label lbl_Preservation2D;
    private System.Windows.Forms.ComboBox cbo_Preservation2D;
    private System.Windows.Forms.PictureBox picWarn_Preservation2D;
    private System.Windows.Forms.Label lbl_Alteration;
    private System.Windows.Forms.ComboBox cbo_Alteration;
    private System.Windows.Forms.PictureBox picWarn_Alteration;

    /// <summary>
    /// True while RefreshEditorUiFromModel fills the combos, so the SelectedIndexChanged handlers
    /// skip warning updates and autosave for changes made by code.
    /// </summary>
    private bool _loadingUi;
    /// <summary>
    /// Set once EnsureDynamicSourcesLoaded has filled all seven combos; SetModel clears it when the
    /// dropdown source or the resolved JSON path changes, forcing a reload on the next refresh.
    /// </summary>
    private bool _dynamicSourcesLoaded;
    /// <summary>
    /// Same object as _runtimeSettings after loading or ApplySettings; the layout and dropdown code
    /// dereference it with the null-forgiving operator, so it must be set before
    /// InitializeRuntimeLayout runs.
    /// </summary>
    private TaphonomyPreservationControlSettings? _controlSettings;
    /// <summary>
    /// Last dropdown JSON path seen by SetModel, compared case-insensitively to detect a switch to
    /// a different dropdown file.
    /// </summary>
    private string? _lastDropdownJsonPath;

    public override bool IsEditorEnabled => base.IsEditorEnabled;
    protected override bool RefreshOnEnter => false;

    private TaphonomyPreservationControlSettings _runtimeSettings = TaphonomyPreservationControlSettings.CreateDefault();

    public TaphonomyPreservationControl(CalteMex.Entities.MuseumSpecimenRecord? specimenRecord)
    {
        // Settings must be loaded first: InitializeRuntimeLayout and CreateWarningIcon read
        // _controlSettings without a null check.
        LoadRuntimeControlSettings();
        InitializeRuntimeLayout();
        SetModel(specimenRecord ?? new CalteMex.Entities.MuseumSpecimenRecord());
    }

    /// <summary>
    /// Looks up AppSettings.ControlSettings.TaphonomyPreservationControl by reflection and accepts
    /// either a typed settings object or a JsonElement holding one; anything else leaves the
    /// defaults in place.
    /// </summary>
    private void LoadRuntimeControlSettings()
    {
        _runtimeSettings = TaphonomyPreservationControlSettings.CreateDefault();

        try
        {
            // Any failure here, in the reflection lookup or in deserialization, lands in the catch
            // below and resets to defaults.
            var appSettings = AppSettingsStore.Load();
            object? controlsContainer = appSettings?
                .GetType()
                .GetProperty("ControlSettings", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?
                .GetValue(appSettings);

            if (controlsContainer != null)
            {
                var prop = controlsContainer
                    .GetType()
                    .GetProperty("TaphonomyPreservationControl", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                // Typed settings first
                var typed = prop?.GetValue(controlsContainer) as TaphonomyPreservationControlSettings;
                if (typed is not null)
                {
                    _runtimeSettings = typed;
                }
                else
                {
                    // Fallback: deserialize from JsonElement (common when ControlSettings is loaded from JSON)
                    object? raw = prop?.GetValue(controlsContainer);
                    // A JSON null, or a property that is neither typed nor a JsonElement, keeps
                    // the defaults set at the top of the method.
                    if (raw is System.Text.Json.JsonElement je && je.ValueKind != System.Text.Json.JsonValueKind.Null)
                    {
                        var fromJson = System.Text.Json.JsonSerializer.Deserialize<TaphonomyPreservationControlSettings>(je.GetRawText());
                        if (fromJson is not null)
                        {
                            _runtimeSettings = fromJson;
                        }
                    }
                }
            }
        }
        catch
        {
            _runtimeSettings = TaphonomyPreservationControlSettings.CreateDefault();
        }

        // Normalize runs on every path: loaded, deserialized or default.
        _runtimeSettings.Normalize();
        _controlSettings = _runtimeSettings;
    }

    /// <summary>
    /// A null argument falls back to defaults. The new settings only affect later refreshes and
    /// dropdown loads; the layout built in the constructor is not rebuilt.
    /// </summary>
    public void ApplySettings(TaphonomyPreservationControlSettings settings)
    {
        _runtimeSettings = settings ?? TaphonomyPreservationControlSettings.CreateDefault();
        _runtimeSettings.Normalize();
        _controlSettings = _runtimeSettings;
    }

    public TaphonomyPreservationControlSettings GetControlSettings()
    {
        _runtimeSettings.Normalize();
        return _runtimeSettings;
    }

    /// <summary>
    /// The getter returns null when the parent section is missing; the setter creates
    /// TaphonomyAndPaleoecology on demand before assigning the taphonomy section.
    /// </summary>
    protected override TextBoxBinder<CalteMex.Entities.MuseumSpecimenRecord, CalteMex.Entities.Taphonomy> CreateBinder()
    {
        return new TextBoxBinder<CalteMex.Entities.MuseumSpecimenRecord, CalteMex.Entities.Taphonomy>(
            e => e.TaphonomyAndPaleoecology?.Taphonomy,
            (e, v) =>
            {
                e.TaphonomyAndPaleoecology ??= new CalteMex.Entities.TaphonomyAndPaleoecology();
                e.TaphonomyAndPaleoecology.Taphonomy = v;
            });
    }

    protected override void ConfigureBindings(
        TextBoxBinder<CalteMex.Entities.MuseumSpecimenRecord, CalteMex.Entities.Taphonomy> binder)
    {
    }

    /// <summary>
    /// Dropdown items are reloaded in two cases: when the record reports a dropdown source change,
    /// and when the resolved JSON path differs from the previous one.
    /// </summary>
    public override void SetModel(CalteMex.Entities.MuseumSpecimenRecord model)
    {
        // The flag is cleared before base.SetModel so that any refresh reached through it reloads
        // the combo items.
        bool hasActualDropdownChange = CurrentRecordSourceChanges.DropdownSourceChanged;
        if (hasActualDropdownChange)
        {
            _dynamicSourcesLoaded = false;
        }

        base.SetModel(model);

        // Resolved after base.SetModel so the path reflects the new record's profile and locality.
        // On the first call _lastDropdownJsonPath is null, so any non-null path counts as a
        // change.
        string? resolvedDropdownPath = GetResolvedData2JsonPath();
        bool pathChanged = !string.Equals(_lastDropdownJsonPath, resolvedDropdownPath, StringComparison.OrdinalIgnoreCase);
        _lastDropdownJsonPath = resolvedDropdownPath;

        // A path change alone triggers the reload and refresh here. When the source-change flag
        // was already set, this block is skipped and no second refresh is forced.
        if (pathChanged && !hasActualDropdownChange)
        {
            _dynamicSourcesLoaded = false;
            SafeRefreshFromModel();
        }
    }


    protected override void RefreshEditorUiFromModel()
    {
        // Skipped in the designer, where settings files and dropdown JSON are not read.
        if (System.ComponentModel.LicenseManager.UsageMode == System.ComponentModel.LicenseUsageMode.Designtime)
            return;

        // Items must be present before SetDropdown, so that stored values can be matched to
        // entries.
        EnsureDynamicSourcesLoaded();
        _loadingUi = true;
        // The finally block clears _loadingUi even if a sync throws; otherwise later user
        // selections would neither autosave nor show warnings.
        try
        {
            // A missing section gives null for every value, which SetDropdown receives as a null
            // DropdownValue2.
            var s = GetSectionOrNull();

            SetDropdown(cbo_Fragmentation, picWarn_Fragmentation, s?.Fragmentation, _controlSettings!.ValueWidth);
            SetDropdown(cbo_Abrasion, picWarn_Abrasion, s?.Abrasion, _controlSettings.ValueWidth);
            SetDropdown(cbo_Compression, picWarn_Compression, s?.Compression, _controlSettings.ValueWidth);
            SetDropdown(cbo_PreferentialOrientation, picWarn_PreferentialOrientation, s?.PreferentialOrientation, _controlSettings.ValueWidth);
            SetDropdown(cbo_Preservation3D, picWarn_Preservation3D, s?.Preservation3D, _controlSettings.ValueWidth);
            SetDropdown(cbo_Preservation2D, picWarn_Preservation2D, s?.Preservation2D, _controlSettings.ValueWidth);
            SetDropdown(cbo_Alteration, picWarn_Alteration, s?.Alteration, _controlSettings.ValueWidth);
        }
        finally
        {
            _loadingUi = false;
        }
    }

    /// <summary>
    /// Writes all seven current selections back, creating the section and its parent when needed;
    /// with no model there is nothing to write and it returns.
    /// </summary>
    protected override void SyncCustomUiStateToSection()
    {
        var s = GetOrCreateSection();
        if (s == null)
            return;

        s.Fragmentation = DropdownUiHelper2.GetSelectedDropdownValue(cbo_Fragmentation);
        s.Abrasion = DropdownUiHelper2.GetSelectedDropdownValue(cbo_Abrasion);
        s.Compression = DropdownUiHelper2.GetSelectedDropdownValue(cbo_Compression);
        s.PreferentialOrientation = DropdownUiHelper2.GetSelectedDropdownValue(cbo_PreferentialOrientation);
        s.Preservation3D = DropdownUiHelper2.GetSelectedDropdownValue(cbo_Preservation3D);
        s.Preservation2D = DropdownUiHelper2.GetSelectedDropdownValue(cbo_Preservation2D);
        s.Alteration = DropdownUiHelper2.GetSelectedDropdownValue(cbo_Alteration);
    }

    protected override CalteMex.Entities.Taphonomy? GetSectionOrNull() => Model?.TaphonomyAndPaleoecology?.Taphonomy;
    /// <summary>
    /// Creates TaphonomyAndPaleoecology and then Taphonomy only when absent, so existing values are
    /// kept; returns null only when Model is null.
    /// </summary>
    protected override CalteMex.Entities.Taphonomy? GetOrCreateSection()
    {
        if (Model == null)
            return null;

        Model.TaphonomyAndPaleoecology ??= new CalteMex.Entities.TaphonomyAndPaleoecology();
        Model.TaphonomyAndPaleoecology.Taphonomy ??= new CalteMex.Entities.Taphonomy();
        return Model.TaphonomyAndPaleoecology.Taphonomy;
    }

    protected override void Dispose(bool disposing)
    {
        // components owns the two binding sources and the tooltip created in
        // InitializeRuntimeLayout.
        if (disposing)
            components?.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the controls in code from _controlSettings. The warningToolTip must exist before the
    /// CreateWarningIcon calls, because each icon registers its tooltip on it.
    /// </summary>
    private void InitializeRuntimeLayout()
    {
        components = new System.ComponentModel.Container();
        museumSpecimenRecordBindingSource = new System.Windows.Forms.BindingSource(components);
        museumSpecimenRecordBindingSource1 = new System.Windows.Forms.BindingSource(components);
        warningToolTip = new System.Windows.Forms.ToolTip(components);
        SectionTitle = new System.Windows.Forms.Label();

        lbl_Fragmentation = new System.Windows.Forms.Label();
        cbo_Fragmentation = new System.Windows.Forms.ComboBox();
        picWarn_Fragmentation = CreateWarningIcon();

        lbl_Abrasion = new System.Windows.Forms.Label();
        cbo_Abrasion = new System.Windows.Forms.ComboBox();
        picWarn_Abrasion = CreateWarningIcon();

        lbl_Compression = new System.Windows.Forms.Label();
        cbo_Compression = new System.Windows.Forms.ComboBox();
        picWarn_Compression = CreateWarningIcon();

        lbl_PreferentialOrientation = new System.Windows.Forms.Label();
        cbo_PreferentialOrientation = new System.Windows.Forms.ComboBox();
        picWarn_PreferentialOrientation = CreateWarningIcon();

        lbl_Preservation3D = new System.Windows.Forms.Label();
        cbo_Preservation3D = new System.Windows.Forms.ComboBox();
        picWarn_Preservation3D = CreateWarningIcon();

        lbl_Preservation2D = new System.Windows.Forms.Label();
        cbo_Preservation2D = new System.Windows.Forms.ComboBox();
        picWarn_Preservation2D = CreateWarningIcon();

        lbl_Alteration = new System.Windows.Forms.Label();
        cbo_Alteration = new System.Windows.Forms.ComboBox();
        picWarn_Alteration = CreateWarningIcon();

        ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource).BeginInit();
        ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource1).BeginInit();
        SuspendLayout();

        museumSpecimenRecordBindingSource.DataSource = typeof(CalteMex.Entities.MuseumSpecimenRecord);
        museumSpecimenRecordBindingSource1.DataSource = typeof(CalteMex.Entities.MuseumSpecimenRecord);

        SectionTitle.AutoSize = true;
        // The title is placed at x_Label_Position plus a configured offset; its Name also serves
        // as the text passed to SetToolTip.
        SectionTitle.Font = new System.Drawing.Font(_controlSettings!.SectionTitleFontFamily, _controlSettings.SectionTitleFontSize);
        SectionTitle.Location = new System.Drawing.Point(x_Label_Position + _controlSettings.SectionTitleOffsetX, _controlSettings.SectionTitleY);
        SectionTitle.Name = _controlSettings.SectionTitleName;
        SectionTitle.Text = _controlSettings.SectionTitleText;
        SetToolTip(components, SectionTitle, SectionTitle.Name);

        // xLabel, xValue, y, row and comboSize are captured by AddLabeledCombo. y advances one row
        // per call, so after the seven rows it marks the bottom of the last row.
        int xLabel = x_Label_Position;
        int xValue = _controlSettings.ValueLeftOffsetFromLabel + x_Label_Position;
        int y = _controlSettings.StartY;
        int row = _controlSettings.RowHeight;
        var comboSize = new System.Drawing.Size(_controlSettings.ValueWidth, _controlSettings.ValueHeight);

        // The tab indexes 1 to 7 follow the on-screen order. Each combo gets ValueWidth as its
        // original width, which the warning layout shrinks from.
        AddLabeledCombo(lbl_Fragmentation, cbo_Fragmentation, picWarn_Fragmentation, _controlSettings.FragmentationLabel, 1, _controlSettings.ValueWidth);
        AddLabeledCombo(lbl_Abrasion, cbo_Abrasion, picWarn_Abrasion, _controlSettings.AbrasionLabel, 2, _controlSettings.ValueWidth);
        AddLabeledCombo(lbl_Compression, cbo_Compression, picWarn_Compression, _controlSettings.CompressionLabel, 3, _controlSettings.ValueWidth);
        AddLabeledCombo(lbl_PreferentialOrientation, cbo_PreferentialOrientation, picWarn_PreferentialOrientation, _controlSettings.PreferentialOrientationLabel, 4, _controlSettings.ValueWidth);
        AddLabeledCombo(lbl_Preservation3D, cbo_Preservation3D, picWarn_Preservation3D, _controlSettings.Preservation3DLabel, 5, _controlSettings.ValueWidth);
        AddLabeledCombo(lbl_Preservation2D, cbo_Preservation2D, picWarn_Preservation2D, _controlSettings.Preservation2DLabel, 6, _controlSettings.ValueWidth);
        AddLabeledCombo(lbl_Alteration, cbo_Alteration, picWarn_Alteration, _controlSettings.AlterationLabel, 7, _controlSettings.ValueWidth);

        Controls.Add(SectionTitle);
        Name = _controlSettings.ControlName;
        // When _fix_Height is false, the height grows with the rows. Example: StartY 10, RowHeight
        // 30 and ControlBottomPadding 12 give y = 10 + 7*30 = 220, so the height is 232.
        Size = new System.Drawing.Size(_controlSettings.ControlWidth, _fix_Height ? _Height : y + _controlSettings.ControlBottomPadding);

        ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource).EndInit();
        ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource1).EndInit();
        ResumeLayout(false);
        PerformLayout();

        // Lays out one row (label, combo and warning icon) at the current y, wires the change
        // handler, and then advances y by one row height.
        void AddLabeledCombo(System.Windows.Forms.Label lbl, System.Windows.Forms.ComboBox cbo, System.Windows.Forms.PictureBox picWarn, string text, int tabIndex, int originalWidth)
        {
            lbl.AutoSize = true;
            lbl.Location = new System.Drawing.Point(xLabel, y + _controlSettings!.LabelComboOffsetY);
            lbl.Text = text;

            cbo.Location = new System.Drawing.Point(xValue, y + _controlSettings.ValueControlOffsetY);
            cbo.Size = comboSize;
            cbo.DropDownStyle = _controlSettings.ComboDropDownStyle;
            cbo.TabIndex = tabIndex;
            // Combos bind to DropdownItem2 objects, showing the Label and using Id as the value.
            cbo.DisplayMember = "Label";
            cbo.ValueMember = "Id";
            cbo.SelectedIndexChanged += (sender, args) =>
            {
                if (_loadingUi)
                    return;

                // The icon shows only when the selected DropdownItem2 is flagged IsMissing. An
                // empty selection or any other item type hides it.
                picWarn.Visible = cbo.SelectedItem is DropdownItem2 current && current.IsMissing;
                if (picWarn.Visible)
                {
                    var selected = cbo.SelectedItem as DropdownItem2;
                    if (selected != null)
                    {
                        // The tooltip text is the base warning, then a new line with the
                        // configured prefix and the missing item's label, wrapped at 72
                        // characters. Example: a missing item labelled "X" gives "warning" +
                        // newline + "prefix X".
                        warningToolTip.SetToolTip(
                            picWarn,
                            CalteMex.UI.ToolTipTextFormatter.Wrap(
                                $"{_controlSettings!.WarningToolTipText}{Environment.NewLine}{_controlSettings.MissingValuePrefix} {selected.Label}", 72));
                    }
                }

                // The combo is resized and the icon repositioned every time, so hiding the warning
                // restores the full width.
                UpdateComboWarningLayout(cbo, picWarn, originalWidth, _controlSettings!.WarningIconSpacing, _controlSettings.WarningIconWidth);
                // Only user-driven changes reach this point, because changes made during a refresh
                // return early on _loadingUi.
                QueueAutoSave(true);
            };

            // Each icon starts hidden, so the initial layout gives the combo its full original
            // width.
            picWarn.Visible = false;
            UpdateComboWarningLayout(cbo, picWarn, originalWidth, _controlSettings.WarningIconSpacing, _controlSettings.WarningIconWidth);

            Controls.Add(lbl);
            Controls.Add(cbo);
            Controls.Add(picWarn);
            y += row;
        }
    }
    /// <summary>
    /// Each combo gets its own load call, and each call resolves the JSON path again. A failed or
    /// missing file leaves that combo with an empty item list, and the flag is still set.
    /// </summary>
    private void EnsureDynamicSourcesLoaded()
    {
        if (_dynamicSourcesLoaded) return;
        DropdownUiHelper2.ReloadComboItems(cbo_Fragmentation, LoadDynamicDropdownItems(_controlSettings!.FragmentationDropdownKey));
        DropdownUiHelper2.ReloadComboItems(cbo_Abrasion, LoadDynamicDropdownItems(_controlSettings.AbrasionDropdownKey));
        DropdownUiHelper2.ReloadComboItems(cbo_Compression, LoadDynamicDropdownItems(_controlSettings.CompressionDropdownKey));
        DropdownUiHelper2.ReloadComboItems(cbo_PreferentialOrientation, LoadDynamicDropdownItems(_controlSettings.PreferentialOrientationDropdownKey));
        DropdownUiHelper2.ReloadComboItems(cbo_Preservation3D, LoadDynamicDropdownItems(_controlSettings.Preservation3DDropdownKey));
        DropdownUiHelper2.ReloadComboItems(cbo_Preservation2D, LoadDynamicDropdownItems(_controlSettings.Preservation2DDropdownKey));
        DropdownUiHelper2.ReloadComboItems(cbo_Alteration, LoadDynamicDropdownItems(_controlSettings.AlterationDropdownKey));
        _dynamicSourcesLoaded = true;
    }

    /// <summary>
    /// Each icon is sized from the settings and stretches the system warning icon to fit. TabStop
    /// is off so keyboard focus passes from combo to combo.
    /// </summary>
    private System.Windows.Forms.PictureBox CreateWarningIcon()
    {
        var pic = new System.Windows.Forms.PictureBox
        {
            Size = new System.Drawing.Size(_controlSettings!.WarningIconWidth, _controlSettings.WarningIconHeight),
            SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage,
            Image = System.Drawing.SystemIcons.Warning.ToBitmap(),
            Visible = false,
            TabStop = false
        };
        warningToolTip.SetToolTip(pic, CalteMex.UI.ToolTipTextFormatter.Wrap(_controlSettings.WarningToolTipText, 72));
        return pic;
    }

    /// <summary>
    /// The shared helper selects the item for the stored value and decides the icon's visibility
    /// and layout. This method only replaces the tooltip with the text naming the missing label.
    /// </summary>
    private void SetDropdown(System.Windows.Forms.ComboBox cbo, System.Windows.Forms.PictureBox picWarn, DropdownValue2? value, int originalWidth)
    {
        DropdownUiHelper2.SyncComboFromDropdownValue(
            cbo,
            picWarn,
            value,
            originalWidth,
            _controlSettings!.WarningIconSpacing,
            _controlSettings.WarningIconWidth);

        if (picWarn.Visible)
        {
            var selected = cbo.SelectedItem as DropdownItem2;
            if (selected != null)
            {
                warningToolTip.SetToolTip(
                    picWarn,
                    CalteMex.UI.ToolTipTextFormatter.Wrap(
                        $"{_controlSettings.WarningToolTipText}{Environment.NewLine}{_controlSettings.MissingValuePrefix} {selected.Label}", 72));
            }
        }
    }

    /// <summary>
    /// Returns an empty list when the path is blank, the file does not exist or loading throws, so
    /// a combo without data still works.
    /// </summary>
    private System.Collections.Generic.List<DropdownItem2> LoadDynamicDropdownItems(string key)
    {
        try
        {
            string? jsonPath = GetResolvedData2JsonPath();
            if (string.IsNullOrWhiteSpace(jsonPath) || !System.IO.File.Exists(jsonPath))
                return new System.Collections.Generic.List<DropdownItem2>();

            // The option names tell the loader which JSON properties hold the dropdown
            // collections, item arrays, ids, labels, descriptions and fields.
            return CalteMex.UI.GenericDropdownLoader.LoadDropdownItems(
                jsonPath,
                key,
                new CalteMex.UI.DropdownDataSourceOptions
                {
                    DropdownsPropertyName = _controlSettings!.DropdownsRootPropertyName,
                    ItemsPropertyName = _controlSettings.DropdownItemsPropertyName,
                    IdPropertyName = _controlSettings.DropdownIdPropertyName,
                    LabelPropertyName = _controlSettings.DropdownLabelPropertyName,
                    DescriptionPropertyName = _controlSettings.DropdownDescriptionPropertyName,
                    FieldsPropertyName = _controlSettings.DropdownFieldsPropertyName
                });
        }
        catch
        {
            return new System.Collections.Generic.List<DropdownItem2>();
        }
    }

    /// <summary>
    /// Posting the layout pass with BeginInvoke runs it after handle creation finishes, when
    /// control sizes are final, so each icon is centred against the combo's real height.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        BeginInvoke((Action)(() =>
        {
            UpdateAllComboWarningLayouts();
        }));
    }

    /// <summary>
    /// Uses ValueWidth as every combo's original width, the same value the rows were built with.
    /// </summary>
    private void UpdateAllComboWarningLayouts()
    {
        UpdateComboWarningLayout(cbo_Fragmentation, picWarn_Fragmentation);
        UpdateComboWarningLayout(cbo_Abrasion, picWarn_Abrasion);
        UpdateComboWarningLayout(cbo_Compression, picWarn_Compression);
        UpdateComboWarningLayout(cbo_PreferentialOrientation, picWarn_PreferentialOrientation);
        UpdateComboWarningLayout(cbo_Preservation3D, picWarn_Preservation3D);
        UpdateComboWarningLayout(cbo_Preservation2D, picWarn_Preservation2D);
        UpdateComboWarningLayout(cbo_Alteration, picWarn_Alteration);
    }

    private void UpdateComboWarningLayout(System.Windows.Forms.ComboBox cbo, System.Windows.Forms.PictureBox picWarn)
    {
        UpdateComboWarningLayout(
            cbo,
            picWarn,
            _controlSettings!.ValueWidth,
            _controlSettings.WarningIconSpacing,
            _controlSettings.WarningIconWidth);
    }

    /// <summary>
    /// A profile-specific dropdown file takes precedence. Otherwise the path comes from the
    /// dropdown folder and the record's locality label, which may be null. Any exception yields
    /// null, and LoadDynamicDropdownItems then returns empty lists.
    /// </summary>
    private string? GetResolvedData2JsonPath()
    {
        try
        {
            var profilePath = CalteMex.ProfileSupport.ProfileAwareDropdownResolver.ResolveDropdownProfileFile(Model);
            if (!string.IsNullOrWhiteSpace(profilePath))
                return profilePath;

            var locality = Model?.GeologyAndContext?.Lithostratigraphy?.Locality?.Label;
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
    /// Example: originalWidth 200, spacing 4 and icon width 16 with the warning visible give a
    /// combo width of 180 and an icon left edge at cbo.Right + 4. With the warning hidden the combo
    /// is 200 wide.
    /// </summary>
    public static void UpdateComboWarningLayout(System.Windows.Forms.ComboBox cbo, System.Windows.Forms.PictureBox picWarn, int originalWidth, int warningSpacing, int warningWidth)
    {
        if (picWarn.Visible)
            cbo.Width = originalWidth - warningSpacing - warningWidth;
        else
            cbo.Width = originalWidth;

        picWarn.Left = cbo.Right + warningSpacing;
        // The icon is centred vertically on the combo. A 23-pixel combo and a 16-pixel icon give
        // an offset of (23 - 16) / 2 = 3; Math.Max stops an icon taller than the combo from being
        // shifted above it.
        picWarn.Top = cbo.Top + Math.Max(0, (cbo.Height - picWarn.Height) / 2);
        // Brought to the front so the icon is not hidden behind the combo.
        picWarn.BringToFront();
    }

}
