/*
 * Edits the scientific-value section of a museum specimen record through three dropdowns
 * (rarity/locality, completeness/preservation, new species) and a multiline note. Settings are
 * applied before InitializeComponent because the layout reads them, and the record is loaded
 * afterwards. RefreshEditorUiFromModel fills the combos from a dropdown JSON file resolved per
 * record and selects the saved values; the item lists are loaded once and reloaded only when the
 * source or resolved path changes. SyncCustomUiStateToSection writes the selections and note back
 * into the section, creating it if needed. A warning icon marks a saved value missing from the
 * current list, and user selection changes queue an autosave.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq.Expressions;
using System.Windows.Forms;
using CalteMex.Entities;
using CalteMex.ProfileSupport;
using CalteMex.Collections;
using CalteMex.UI;

namespace WinFormsMdiPrototype;

public class ScientificValueControl
    : SectionEditorControlBase<MuseumSpecimenRecord, ScientificValue>, ISaveRequestingEditor<MuseumSpecimenRecord>, IJsonSectionEditor<MuseumSpecimenRecord>
{
    private IContainer components;
    private BindingSource museumSpecimenRecordBindingSource;
    private BindingSource museumSpecimenRecordBindingSource1;
    private Label SectionTitle;
    private ToolTip warningToolTip;
    private Label lbl_RarityLocality;
    private ComboBox cbo_RarityLocality;
    private PictureBox picWarn_RarityLocality;
    private Label lbl_CompletenessPreservation;
    private ComboBox cbo_CompletenessPreservation;
    private PictureBox picWarn_CompletenessPreservation;
    private Label lbl_NewSpecies;
    private ComboBox cbo_NewSpecies;
    private PictureBox picWarn_NewSpecies;
    private Label lbl_Note;
    private TextBox val_Note;

    /// <summary>
    /// Set while the combos are filled from the model, so their SelectedIndexChanged handlers skip
    /// warning updates and autosave.
    /// </summary>
    private bool _loadingUi;
    /// <summary>
    /// Cleared whenever the dropdown source or the resolved JSON path changes, which forces
    /// EnsureDynamicSourcesLoaded to reload all three lists.
    /// </summary>
    private bool _dynamicSourcesLoaded;
    private ScientificValueControlSettings _controlSettings;
    /// <summary>
    /// Path resolved on the previous SetModel; it is null before the first call.
    /// </summary>
    private string _lastDropdownJsonPath;

    public override bool IsEditorEnabled => base.IsEditorEnabled;




    protected override bool RefreshOnEnter => false;

    private ScientificValueControlSettings _runtimeSettings = ScientificValueControlSettings.CreateDefault();

    public ScientificValueControl(MuseumSpecimenRecord specimenRecord)
    {
        // Must precede InitializeComponent, which reads _controlSettings for fonts, positions and
        // sizes and would dereference null otherwise.
        ApplyLocalSettingsWithoutSaving();
        InitializeComponent();
        SetModel(specimenRecord ?? new MuseumSpecimenRecord());
    }
    private void ApplyLocalSettingsWithoutSaving(ScientificValueControlSettings settings = null)
    {
        _controlSettings = settings ?? ScientificValueControlSettings.CreateDefault();
        _controlSettings.Normalize();
        // After this, both fields refer to the same instance, and Normalize has modified the
        // passed object in place.
        _runtimeSettings = _controlSettings;
    }

    /// <summary>
    /// Only swaps the settings object, so controls already laid out keep their positions. Later
    /// reads, such as dropdown keys, value width and warning texts, use the new values.
    /// </summary>
    public void ApplySettings(ScientificValueControlSettings settings)
    {
        ApplyLocalSettingsWithoutSaving(settings);
    }

    /// <summary>
    /// Returns the live instance rather than a copy, so changes made by the caller affect the
    /// control's later reads.
    /// </summary>
    public ScientificValueControlSettings GetControlSettings()
    {
        _controlSettings.Normalize();
        return _controlSettings;
    }

    /// <summary>
    /// Reads tolerate a missing AdministrationAndValue by yielding null; writes create it first.
    /// </summary>
    protected override TextBoxBinder<MuseumSpecimenRecord, ScientificValue> CreateBinder()
    {
        return new TextBoxBinder<MuseumSpecimenRecord, ScientificValue>(
            record => record.AdministrationAndValue?.ScientificValue,
            (record, section) =>
            {
                record.AdministrationAndValue ??= new AdministrationAndValue();
                record.AdministrationAndValue.ScientificValue = section;
            });
    }

    protected override void ConfigureBindings(
        TextBoxBinder<MuseumSpecimenRecord, ScientificValue> binder)
    {
        // Only the note is bound; the combos are synced by hand in RefreshEditorUiFromModel and
        // SyncCustomUiStateToSection.
        binder.Bind(val_Note, s => s.Note);
    }

    public override void SetModel(MuseumSpecimenRecord model)
    {
        // Read before base.SetModel. When it is set, the lists are marked stale here, and the path
        // check below does not start a second refresh.
        var sourceChanged = CurrentRecordSourceChanges.DropdownSourceChanged;
        if (sourceChanged)
            _dynamicSourcesLoaded = false;

        base.SetModel(model);

        var newPath = GetDropdownJsonPath();
        // The comparison ignores case and treats two nulls as equal. On the first call, any
        // resolved path differs from the null initial value.
        var pathChanged = !string.Equals(_lastDropdownJsonPath, newPath, StringComparison.OrdinalIgnoreCase);
        _lastDropdownJsonPath = newPath;

        // A path change alone, such as a new locality resolving to another file, clears the loaded
        // flag and refreshes the UI immediately.
        if (pathChanged && !sourceChanged)
        {
            _dynamicSourcesLoaded = false;
            SafeRefreshFromModel();
        }
    }

    protected override void RefreshEditorUiFromModel()
    {
        // Skips file access and list loading when the control is hosted in the designer.
        if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
            return;

        EnsureDynamicSourcesLoaded();

        // Reset in finally, so an exception during loading cannot leave the handlers permanently
        // muted.
        _loadingUi = true;

        try
        {
            var record = GetSectionOrNull();

            // ValueWidth is passed as the base width from which the warning-icon layout is
            // computed.
            LoadDropdownControl(
                cbo_RarityLocality,
                picWarn_RarityLocality,
                record?.RarityLocality,
                _controlSettings.ValueWidth);

            LoadDropdownControl(
                cbo_CompletenessPreservation,
                picWarn_CompletenessPreservation,
                record?.CompletenessPreservation,
                _controlSettings.ValueWidth);

            LoadDropdownControl(
                cbo_NewSpecies,
                picWarn_NewSpecies,
                record?.NewSpecies,
                _controlSettings.ValueWidth);
        }
        finally
        {
            _loadingUi = false;
        }
    }

    protected override void SyncCustomUiStateToSection()
    {
        // Creates any missing AdministrationAndValue and ScientificValue objects; this returns
        // null only when there is no model.
        var record = GetOrCreateSection();

        if (record == null)
            return;

        record.RarityLocality =
            DropdownUiHelper2.GetSelectedDropdownValue(cbo_RarityLocality);

        record.CompletenessPreservation =
            DropdownUiHelper2.GetSelectedDropdownValue(cbo_CompletenessPreservation);

        record.NewSpecies =
            DropdownUiHelper2.GetSelectedDropdownValue(cbo_NewSpecies);

        record.Note = val_Note.Text;
    }

    protected override ScientificValue GetSectionOrNull()
    {
        return Model?.AdministrationAndValue?.ScientificValue;
    }

    protected override ScientificValue GetOrCreateSection()
    {
        if (Model == null)
            return null;

        Model.AdministrationAndValue ??= new AdministrationAndValue();

        Model.AdministrationAndValue.ScientificValue
            ??= new ScientificValue();

        return Model.AdministrationAndValue.ScientificValue;
    }

    protected override void Dispose(bool disposing)
    {
        // components owns the tooltip and both binding sources that were created with it.
        if (disposing)
            components?.Dispose();

        base.Dispose(disposing);
    }

    #region Designer

    /// <summary>
    /// Builds the controls top to bottom with a running y. With default settings, the combos sit at
    /// 50, 82 and 114; the note sits at 146 and advances y by 100 + 8 to 254; the control height
    /// becomes 254 + 1 = 255 unless _fix_Height selects _Height. The tooltip is created before the
    /// warning boxes because CreateWarningPictureBox registers on it. On user selection, each combo
    /// shows its icon for an item flagged IsMissing, updates the tooltip and layout, then calls
    /// QueueAutoSave(true).
    /// </summary>
    private void InitializeComponent()
    {
        components = new Container();

        museumSpecimenRecordBindingSource = new BindingSource(components);
        museumSpecimenRecordBindingSource1 = new BindingSource(components);

        warningToolTip = new ToolTip(components);
        SectionTitle = new Label();

        lbl_RarityLocality = new Label();
        cbo_RarityLocality = new ComboBox();
        picWarn_RarityLocality = CreateWarningPictureBox();

        lbl_CompletenessPreservation = new Label();
        cbo_CompletenessPreservation = new ComboBox();
        picWarn_CompletenessPreservation = CreateWarningPictureBox();

        lbl_NewSpecies = new Label();
        cbo_NewSpecies = new ComboBox();
        picWarn_NewSpecies = CreateWarningPictureBox();

        lbl_Note = new Label();
        val_Note = new TextBox();

        ((ISupportInitialize)museumSpecimenRecordBindingSource).BeginInit();
        ((ISupportInitialize)museumSpecimenRecordBindingSource1).BeginInit();
        SuspendLayout();

        // 
        // Designer data-source metadata.
        // 
        museumSpecimenRecordBindingSource.DataSource = typeof(MuseumSpecimenRecord);
        museumSpecimenRecordBindingSource1.DataSource = typeof(MuseumSpecimenRecord);

        // 
        // Section title.
        // 
        SectionTitle.AutoSize = true;
        SectionTitle.Font = new Font(
            _controlSettings.SectionTitleFontFamily,
            _controlSettings.SectionTitleFontSize
        );
        SectionTitle.Location = new Point(
            x_Label_Position + _controlSettings.SectionTitleOffsetX,
            _controlSettings.SectionTitleY
        );
        SectionTitle.Name = _controlSettings.SectionTitleName;
        SectionTitle.Text = _controlSettings.SectionTitleText;

        SetToolTip(
            components,
            SectionTitle,
            SectionTitle.Name
        );

        int xLabel = x_Label_Position;
        int y = _controlSettings.StartY;
        int xValue = _controlSettings.ValueLeftOffsetFromLabel + x_Label_Position;
        int row = _controlSettings.RowHeight;
        Size valueSize = new Size(_controlSettings.ValueWidth, _controlSettings.ValueHeight);

        LayoutComboRow(
            lbl_RarityLocality,
            cbo_RarityLocality,
            picWarn_RarityLocality,
            _controlSettings.RarityLocalityLabel,
            1,
            _controlSettings.ValueWidth
        );

        LayoutComboRow(
            lbl_CompletenessPreservation,
            cbo_CompletenessPreservation,
            picWarn_CompletenessPreservation,
            _controlSettings.CompletenessPreservationLabel,
            2,
            _controlSettings.ValueWidth
        );

        LayoutComboRow(
            lbl_NewSpecies,
            cbo_NewSpecies,
            picWarn_NewSpecies,
            _controlSettings.NewSpeciesLabel,
            3,
            _controlSettings.ValueWidth
        );

        LayoutTextRow(
            lbl_Note,
            val_Note,
            _controlSettings.NoteLabel,
            4,
            true,
            _controlSettings.NoteHeight
        );

        // 
        // Control.
        // 
        Controls.Add(SectionTitle);

        Name = _controlSettings.ControlName;
        Size = new Size(
            _controlSettings.ControlWidth,
            _fix_Height
                ? _Height
                : y + _controlSettings.ControlBottomPadding
        );

        ((ISupportInitialize)museumSpecimenRecordBindingSource).EndInit();
        ((ISupportInitialize)museumSpecimenRecordBindingSource1).EndInit();
        ResumeLayout(false);
        PerformLayout();

        void LayoutTextRow(Label label, TextBox textBox, string labelText, int tabIndex, bool multiline = false, int height = 27)
        {
            label.AutoSize = true;
            label.Location = new Point(xLabel, y);
            label.Text = labelText;

            textBox.Location = new Point(xValue, y + _controlSettings.ValueControlOffsetY);
            textBox.Size = multiline ? new Size(valueSize.Width, height) : valueSize;
            textBox.TabIndex = tabIndex;
            textBox.Multiline = multiline;
            textBox.TextChanged += Generic_TextBox_TextChanged;

            Controls.Add(label);
            Controls.Add(textBox);

            y += multiline ? height + _controlSettings.MultilineExtraSpacing : row;
        }

        void LayoutComboRow(Label label, ComboBox combo, PictureBox picWarn, string labelText, int tabIndex, int originalWidth)
        {
            label.AutoSize = true;
            label.Location = new Point(xLabel, y + _controlSettings.LabelComboOffsetY);
            label.Text = labelText;

            combo.Location = new Point(xValue, y);
            combo.Size = valueSize;
            combo.DropDownStyle = _controlSettings.ComboDropDownStyle;
            combo.TabIndex = tabIndex;
            combo.DisplayMember = "Label";
            combo.ValueMember = "Id";
            combo.SelectedIndexChanged += (sender, e) =>
            {
                if (_loadingUi)
                    return;

                picWarn.Visible = combo.SelectedItem is DropdownItem2 selectedItem && selectedItem.IsMissing;

                if (picWarn.Visible)
                {
                    if (combo.SelectedItem is DropdownItem2 missingItem)
                    {
                        warningToolTip.SetToolTip(
                            picWarn,
                            ToolTipTextFormatter.Wrap(
                                $"{_controlSettings.WarningToolTipText}{Environment.NewLine}{_controlSettings.MissingValuePrefix} {missingItem.Label}",
                                72
                            )
                        );
                    }
                }

                UpdateComboWarningLayout(
                    combo,
                    picWarn,
                    originalWidth,
                    _controlSettings.WarningIconSpacing,
                    _controlSettings.WarningIconWidth
                );

                QueueAutoSave(true);
            };

            picWarn.Visible = false;

            UpdateComboWarningLayout(
                combo,
                picWarn,
                originalWidth,
                _controlSettings.WarningIconSpacing,
                _controlSettings.WarningIconWidth
            );

            Controls.Add(label);
            Controls.Add(combo);
            Controls.Add(picWarn);

            y += row;
        }
    }

    /// <summary>
    /// Loads the dropdown options from the current dropdown JSON file.
    ///
    /// The items are loaded once and reloaded only after the dropdown
    /// source or the resolved JSON path has changed.
    /// </summary>
    private void EnsureDynamicSourcesLoaded()
    {
        // Returns at once after a successful load, so repeated refreshes reuse the current items.
        if (_dynamicSourcesLoaded)
            return;

        // Each LoadDropdownItems call resolves the JSON path again and yields an empty list on any
        // failure, so a missing file empties the list instead of throwing.
        DropdownUiHelper2.ReloadComboItems(
            cbo_RarityLocality,
            LoadDropdownItems(_controlSettings.RarityLocalityDropdownKey)
        );

        DropdownUiHelper2.ReloadComboItems(
            cbo_CompletenessPreservation,
            LoadDropdownItems(_controlSettings.CompletenessPreservationDropdownKey)
        );

        DropdownUiHelper2.ReloadComboItems(
            cbo_NewSpecies,
            LoadDropdownItems(_controlSettings.NewSpeciesDropdownKey)
        );

        // Set only after all three reloads; if one throws, the next refresh retries all of them.
        _dynamicSourcesLoaded = true;
    }

    #endregion
    #region UI helpers

    /// <summary>
    /// Creates the hidden error/warning icon used beside dropdown controls.
    ///
    /// Why this exists:
    /// If a saved value is not found in the current JSON dropdown list,
    /// we show a warning instead of silently selecting a fallback value.
    /// This prevents accidental overwrites in the fossil record.
    /// </summary>
    private PictureBox CreateWarningPictureBox()
    {
        // Reads _controlSettings and warningToolTip, so it can run only after the settings are
        // applied and the tooltip exists.
        var picWarn = new PictureBox
        {
            Size = new Size(_controlSettings.WarningIconWidth, _controlSettings.WarningIconHeight),
            SizeMode = PictureBoxSizeMode.StretchImage,
            Image = SystemIcons.Warning.ToBitmap(),
            Visible = false,
            TabStop = false
        };

        // Holds generic text until a missing item is selected, when the tooltip is rewritten with
        // that item's label.
        warningToolTip.SetToolTip(
            picWarn,
            ToolTipTextFormatter.Wrap(_controlSettings.WarningToolTipText, 72)
        );

        return picWarn;
    }

    /// <summary>
    /// Binds/selects a dropdown value from the underlying model.
    /// </summary>
    private void LoadDropdownControl(ComboBox combo, PictureBox picWarn, DropdownValue2 value, int originalWidth)
    {
        // The helper receives the same width and icon settings as the selection handler, so model
        // loads and user changes lay out the icon alike.
        DropdownUiHelper2.SyncComboFromDropdownValue(
            combo,
            picWarn,
            value,
            originalWidth,
            _controlSettings.WarningIconSpacing,
            _controlSettings.WarningIconWidth
        );

        // With the default texts, a missing item labelled X gets a tooltip of "Saved value not
        // found in current dropdown list.", a newline, then "Displayed text: X", wrapped by
        // ToolTipTextFormatter.Wrap.
        if (picWarn.Visible)
        {
            if (combo.SelectedItem is DropdownItem2 missingItem)
            {
                warningToolTip.SetToolTip(
                    picWarn,
                    ToolTipTextFormatter.Wrap(
                        $"{_controlSettings.WarningToolTipText}{Environment.NewLine}{_controlSettings.MissingValuePrefix} {missingItem.Label}",
                        72
                    )
                );
            }
        }
    }

    private List<DropdownItem2> LoadDropdownItems(string key)
    {
        try
        {
            var json = GetDropdownJsonPath();
            // A null path from GetDropdownJsonPath or a nonexistent file gives an empty list
            // without calling the loader.
            if (string.IsNullOrWhiteSpace(json) || !File.Exists(json))
                return new List<DropdownItem2>();

            // The loader receives the key together with the property names it should read from the
            // JSON file.
            return GenericDropdownLoader.LoadDropdownItems(
                json,
                key,
                new DropdownDataSourceOptions
                {
                    DropdownsPropertyName = "Dropdowns",
                    ItemsPropertyName = "Items",
                    IdPropertyName = "Id",
                    LabelPropertyName = "Label",
                    DescriptionPropertyName = "Description",
                    FieldsPropertyName = "Fields"
                }
            );
        }
        catch
        {
            // Any read or parse failure is swallowed, and the caller receives no items.
            return new List<DropdownItem2>();
        }
    }

    private string GetDropdownJsonPath()
    {
        try
        {
            // Prefer the dropdown bundle selected by the record/profile.
            var profileDropdownPathOrEmpty =
                ProfileAwareDropdownResolver.ResolveDropdownProfileFile(Model);

            // A non-blank profile path wins even if the file does not exist; LoadDropdownItems
            // then finds no file and returns no items.
            if (!string.IsNullOrWhiteSpace(profileDropdownPathOrEmpty))
                return profileDropdownPathOrEmpty;

            // Fallback resolves the dropdown file from the record's locality.
            var localityOrEmpty =
                Model?.GeologyAndContext?.Lithostratigraphy?.Locality?.Label;

            return GenericDropdownLoader.ResolveDropdownJsonPath(
                CollectionDataPathProvider.DropdownFolder,
                localityOrEmpty
            );
        }
        catch
        {
            // LoadDropdownItems treats null as no path, and SetModel's comparison treats it as
            // equal to a previous null.
            return null;
        }
    }

    #endregion
}
