/*
 * Provides the editor section for a specimen record's Preparation data. It has three dropdown
 * combos (preparator name, qualification, preparation method), an integer time-log text box and a
 * multiline note. Layout, captions and JSON property names come from a settings object, read from
 * application settings by reflection and then normalized. Dropdown items are read from a JSON file
 * chosen from the record's profile or locality, loaded once and loaded again when the record
 * source or resolved path changes. The UI is filled from the model while `_loadingUi` suppresses
 * combo handlers; edits go back through `SyncCustomUiStateToSection` and the note binding.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.GeneralSettings2;
using CalteMex.ProfileSupport;
using CalteMex.UI;

namespace WinFormsMdiPrototype
{
    /// <summary>
    /// Section editor over `MuseumSpecimenRecord.Preparation`; the base class drives binding,
    /// refresh and save, and this class supplies the custom combo and time-log handling.
    /// </summary>
    public class PreparationControl
        : SectionEditorControlBase<MuseumSpecimenRecord, CalteMex.Entities.Preparation>,
          ISaveRequestingEditor<MuseumSpecimenRecord>,
          IJsonSectionEditor<MuseumSpecimenRecord>
    {
        private IContainer components;
        private BindingSource museumSpecimenRecordBindingSource;
        private BindingSource museumSpecimenRecordBindingSource1;
        private Label SectionTitle;

        /// <summary>
        /// Layout, caption and JSON-key settings; `Normalize` repairs values read from
        /// configuration so that layout code can use them directly.
        /// </summary>
        public sealed class PreparationControlSettings
        {
            /// <summary>
            /// Has no initializer and `Normalize` does not touch it, so it is 0 unless
            /// configuration sets it, and any value, negative included, is kept.
            /// </summary>
            public int SectionTitleY { get; set; }
            /// <summary>
            /// Returns a fresh, already normalized instance, so callers never share defaults.
            /// </summary>
            public static PreparationControlSettings CreateDefault()
            {
                var settings = new PreparationControlSettings();
                settings.Normalize();
                return settings;
            }

            /// <summary>
            /// Null strings get their defaults. Sizes are reset when `&lt;= 0`, but offsets and
            /// gaps only when `&lt; 0`, so 0 is kept for those. For example, `ControlWidth = -5`
            /// becomes 520, while `TextBoxTopOffset = 0` stays 0. `SectionTitleXOffset` and
            /// `SectionTitleY` are never adjusted.
            /// </summary>
            public void Normalize()
            {
                // A null path becomes the empty string, not the `DropdownFolder` value used by the
                // initializer.
                DropdownJsonPath ??= string.Empty;

                ControlName ??= nameof(PreparationControl);
                if (ControlWidth <= 0)
                    ControlWidth = 520;

                if (FinalHeightPadding < 0)
                    FinalHeightPadding = 1;

                SectionName ??= "Preparation";
                SectionTitleText ??= "Preparation";
                SectionTitleFontFamily ??= "Segoe UI";
                if (SectionTitleFontSize <= 0)
                    SectionTitleFontSize = 20f;

                if (ValueXOffset <= 0)
                    ValueXOffset = 110;

                if (StartY <= 0)
                    StartY = 50;

                if (RowHeight <= 0)
                    RowHeight = 32;

                if (ValueWidth <= 0)
                    ValueWidth = 370;

                if (ControlHeight <= 0)
                    ControlHeight = 27;

                if (TextBoxTopOffset < 0)
                    TextBoxTopOffset = 2;

                if (ComboLabelYOffset < 0)
                    ComboLabelYOffset = 3;

                if (MultilineBottomGap < 0)
                    MultilineBottomGap = 8;

                if (NoteHeight <= 0)
                    NoteHeight = 100;

                LabelPreparatorName ??= "Preparator Name";
                LabelQualification ??= "Qualification";
                LabelPreparationMethod ??= "Preparation Method";
                LabelTimeLog ??= "Time Log (hours)";
                LabelNote ??= "Note";

                PreparatorNameDropdownKey ??= "PreparatorName";
                QualificationDropdownKey ??= "Qualification";
                PreparationMethodDropdownKey ??= "PreparationMethod";

                DropdownsRootPropertyName ??= "Dropdowns";
                DropdownItemsPropertyName ??= "Items";
                DropdownIdPropertyName ??= "Id";
                DropdownLabelPropertyName ??= "Label";
                DropdownDescriptionPropertyName ??= "Description";
                DropdownFieldsPropertyName ??= "Fields";

                if (WarningIconWidth <= 0)
                    WarningIconWidth = 18;

                if (WarningIconHeight <= 0)
                    WarningIconHeight = 18;

                if (WarningIconSpacing < 0)
                    WarningIconSpacing = 6;

                if (WarningIconYOffset < 0)
                    WarningIconYOffset = 4;

                WarningToolTipText ??= "Saved value not found in current dropdown list.";
                MissingValuePrefix ??= "Displayed text:";
                MissingDropdownItemDescription ??= "Missing dropdown item";
            }
            public string DropdownJsonPath { get; set; } = CollectionDataPathProvider.DropdownFolder ?? string.Empty;

            public string ControlName { get; set; } = nameof(PreparationControl);

            public int ControlWidth { get; set; } = 520;

            public int FinalHeightPadding { get; set; } = 1;

            public string SectionName { get; set; } = "Preparation";

            public string SectionTitleText { get; set; } = "Preparation";

            public string SectionTitleFontFamily { get; set; } = "Segoe UI";

            public float SectionTitleFontSize { get; set; } = 20f;

            /// <summary>
            /// The default is negative so the title sits left of the label column, and `Normalize`
            /// keeps any value.
            /// </summary>
            public int SectionTitleXOffset { get; set; } = -10;

            public int ValueXOffset { get; set; } = 110;

            public int StartY { get; set; } = 50;

            public int RowHeight { get; set; } = 32;

            public int ValueWidth { get; set; } = 370;

            public int ControlHeight { get; set; } = 27;

            public int TextBoxTopOffset { get; set; } = 2;

            public int ComboLabelYOffset { get; set; } = 3;

            public int MultilineBottomGap { get; set; } = 8;

            public int NoteHeight { get; set; } = 100;

            public string LabelPreparatorName { get; set; } = "Preparator Name";

            public string LabelQualification { get; set; } = "Qualification";

            public string LabelPreparationMethod { get; set; } = "Preparation Method";

            public string LabelTimeLog { get; set; } = "Time Log (hours)";

            public string LabelNote { get; set; } = "Note";

            public string PreparatorNameDropdownKey { get; set; } = "PreparatorName";

            public string QualificationDropdownKey { get; set; } = "Qualification";

            public string PreparationMethodDropdownKey { get; set; } = "PreparationMethod";

            /// <summary>
            /// These six names tell the dropdown loader and `GetLabel`/`GetDescription` which JSON
            /// properties to read, so they must match the dropdown file's schema.
            /// </summary>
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

            /// <summary>
            /// Base tooltip for a warning icon; when an item is missing, `MissingValuePrefix` and
            /// the shown label are added on a new line.
            /// </summary>
            public string WarningToolTipText { get; set; } = "Saved value not found in current dropdown list.";

            public string MissingValuePrefix { get; set; } = "Displayed text:";

            public string MissingDropdownItemDescription { get; set; } = "Missing dropdown item";
        }
        private Label lbl_PreparatorName;
        private ComboBox cbo_PreparatorName;
        private PictureBox picWarn_PreparatorName;
        private Label lbl_Qualification;
        private ComboBox cbo_Qualification;
        private PictureBox picWarn_Qualification;
        private Label lbl_PreparationMethod;
        private ComboBox cbo_PreparationMethod;
        private PictureBox picWarn_PreparationMethod;
        private Label lbl_TimeLog;
        private TextBox val_TimeLog;
        private Label lbl_Note;
        private TextBox val_Note;
        /// <summary>
        /// One tooltip component serves all three warning icons, with different text per icon.
        /// </summary>
        private ToolTip warningToolTip;
        /// <summary>
        /// True while `RefreshEditorUiFromModel` writes to the combos, so their
        /// `SelectedIndexChanged` handlers neither redraw warnings nor queue an autosave.
        /// </summary>
        private bool _loadingUi;
        /// <summary>
        /// Cache flag for `EnsureDropdownSourcesLoaded`; `SetModel` clears it when the dropdown
        /// source or path changes.
        /// </summary>
        private bool _dynamicSourcesLoaded;
        /// <summary>
        /// Last path from `ResolveDropdownJsonPath`, compared case-insensitively in `SetModel` to
        /// detect a switch to another dropdown file.
        /// </summary>
        private string? _lastDropdownJsonPath;
        public override bool IsEditorEnabled => base.IsEditorEnabled;
        protected override bool RefreshOnEnter => false;
        /// <summary>
        /// Replaced in the constructor; every layout and JSON lookup reads it.
        /// </summary>
        private PreparationControlSettings _runtimeSettings = PreparationControlSettings.CreateDefault();
        /// <summary>
        /// Order matters. Settings must load before `InitializeComponent`, because layout reads
        /// them, and the controls must exist before `SetModel` refreshes them. A null record is
        /// replaced by an empty one.
        /// </summary>
        public PreparationControl(MuseumSpecimenRecord specimenRecord)
        {
            LoadRuntimeSettingsFromConfigure();
            InitializeComponent();
            SetModel(specimenRecord ?? new MuseumSpecimenRecord());
        }
        /// <summary>
        /// The binder reads and writes the whole Preparation section of the record.
        /// </summary>
        protected override TextBoxBinder<MuseumSpecimenRecord, CalteMex.Entities.Preparation> CreateBinder()
        {
            return new TextBoxBinder<MuseumSpecimenRecord, CalteMex.Entities.Preparation>(
                m => m.Preparation,
                (m, s) => m.Preparation = s);
        }

        /// <summary>
        /// Only the note is bound here; combos and the time log are copied by hand in
        /// `RefreshEditorUiFromModel` and `SyncCustomUiStateToSection`.
        /// </summary>
        protected override void ConfigureBindings(
            TextBoxBinder<MuseumSpecimenRecord, CalteMex.Entities.Preparation> binder)
        {
            binder.Bind(val_Note, s => s.Note);
        }

        /// <summary>
        /// There are two triggers for reloading dropdowns. The record-source flag clears the cache
        /// before `base.SetModel`. A changed resolved path clears it afterwards and forces a
        /// refresh. On the first call `_lastDropdownJsonPath` is null, so any non-null path counts
        /// as changed; if both are null they compare equal and no extra refresh happens.
        /// </summary>
        public override void SetModel(MuseumSpecimenRecord model)
        {
            var shouldRefreshDropdownSources = CurrentRecordSourceChanges.DropdownSourceChanged;
            if (shouldRefreshDropdownSources)
                _dynamicSourcesLoaded = false;

            base.SetModel(model);

            var currentDropdownJsonPath = ResolveDropdownJsonPath();
            var dropdownSourcePathChanged =
                !string.Equals(
                    _lastDropdownJsonPath,
                    currentDropdownJsonPath,
                    StringComparison.OrdinalIgnoreCase);

            _lastDropdownJsonPath = currentDropdownJsonPath;

            // Skipped when the source flag was already set, because the cache was cleared before
            // `base.SetModel` ran.
            if (dropdownSourcePathChanged && !shouldRefreshDropdownSources)
            {
                _dynamicSourcesLoaded = false;
                SafeRefreshFromModel();
            }
        }

        protected override void RefreshEditorUiFromModel()
        {
            // Skips file access and combo filling while the form designer hosts the control.
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
                return;

            // Items must be present before syncing, so a saved value can match an existing item
            // instead of being shown as missing.
            EnsureDropdownSourcesLoaded();

            _loadingUi = true;
            try
            {
                var preparation = GetSectionOrNull();

                // `ValueWidth` is the full combo width; the helper narrows the combo from it when
                // the warning icon is shown.
                SyncComboFromValue(cbo_PreparatorName, picWarn_PreparatorName, preparation?.PreparatorName, _runtimeSettings.ValueWidth);
                SyncComboFromValue(cbo_Qualification, picWarn_Qualification, preparation?.Qualification, _runtimeSettings.ValueWidth);
                SyncComboFromValue(cbo_PreparationMethod, picWarn_PreparationMethod, preparation?.PreparationMethod, _runtimeSettings.ValueWidth);

                // A null section or null `TimeLog` shows an empty box.
                val_TimeLog.Text = preparation?.TimeLog?.ToString() ?? string.Empty;
            }
            finally
            {
                _loadingUi = false;
            }
        }

        /// <summary>
        /// Copies the non-bound UI state into the section, creating the section if the record has
        /// none.
        /// </summary>
        protected override void SyncCustomUiStateToSection()
        {
            var preparation = GetOrCreateSection();
            if (preparation == null)
                return;

            preparation.PreparatorName =
                DropdownUiHelper2.GetSelectedDropdownValue(cbo_PreparatorName);

            preparation.Qualification =
                DropdownUiHelper2.GetSelectedDropdownValue(cbo_Qualification);

            preparation.PreparationMethod =
                DropdownUiHelper2.GetSelectedDropdownValue(cbo_PreparationMethod);

            // Text is trimmed before parsing: "12" stores 12, and blank text stores null. Text
            // such as "abc" or "1.5" fails both tests, so the previous `TimeLog` is kept.
            if (int.TryParse(val_TimeLog.Text?.Trim(), out var timeLog))
                preparation.TimeLog = timeLog;
            else if (string.IsNullOrWhiteSpace(val_TimeLog.Text))
                preparation.TimeLog = null;

            // The note is also written here, alongside its binding, so this sync leaves the
            // section with the box's current text.
            preparation.Note = val_Note.Text;
        }
        protected override CalteMex.Entities.Preparation? GetSectionOrNull()
            => Model?.Preparation;
        /// <summary>
        /// Creates and attaches an empty Preparation when missing; returns null only when there is
        /// no model.
        /// </summary>
        protected override CalteMex.Entities.Preparation? GetOrCreateSection()
            => Model == null ? null : (Model.Preparation ??= new CalteMex.Entities.Preparation());
        /// <summary>
        /// `components` owns the two binding sources and the warning tooltip.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                components?.Dispose();

            base.Dispose(disposing);
        }

	/// <summary>
	/// Looks up `ControlSettings.PreparationControl` on the loaded app settings by reflection. It
	/// accepts either a typed settings object or a non-null `JsonElement` to deserialize. Any
	/// exception falls back to defaults, and the result is always normalized.
	/// </summary>
	private void LoadRuntimeSettingsFromConfigure()
	{
	    _runtimeSettings = PreparationControlSettings.CreateDefault();

	    try
	    {
		var appSettings = AppSettingsStore.Load();
		var controlSettingsRoot = appSettings?
		    .GetType()
		    .GetProperty(
			"ControlSettings",
			System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?
		    .GetValue(appSettings);

		if (controlSettingsRoot != null)
		{
		    var propertyInfo = controlSettingsRoot.GetType()
			.GetProperty(
			    "PreparationControl",
			    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
		    var rawSettings = propertyInfo?.GetValue(controlSettingsRoot);

		    if (rawSettings is PreparationControlSettings typedSettings)
		    {
			// The stored instance itself is kept, so the `Normalize` call below changes it in
			// place.
			_runtimeSettings = typedSettings;
		    }
		    else if (rawSettings is System.Text.Json.JsonElement json &&
			     json.ValueKind != System.Text.Json.JsonValueKind.Null)
		    {
			// Default serializer options match property names case-sensitively; properties absent
			// from the JSON keep their initializer values.
			var deserialized = System.Text.Json.JsonSerializer.Deserialize<PreparationControlSettings>(json.GetRawText());
			if (deserialized != null)
			    _runtimeSettings = deserialized;
		    }
		}
	    }
	    catch
	    {
		_runtimeSettings = PreparationControlSettings.CreateDefault();
	    }

	    _runtimeSettings.Normalize();
	}

        /// <summary>
        /// Replaces and normalizes the settings only; controls already created keep their positions
        /// and captions, while later dropdown loads and warning layouts use the new values.
        /// </summary>
        public void ApplySettings(PreparationControlSettings settings)
	{
	    _runtimeSettings = settings ?? PreparationControlSettings.CreateDefault();
	    _runtimeSettings.Normalize();
	}

	/// <summary>
	/// Returns the live instance, so changes by the caller affect this control's later reads.
	/// </summary>
	public PreparationControlSettings GetControlSettings()
	{
	    _runtimeSettings.Normalize();
	    return _runtimeSettings;
	}

        private void InitializeComponent()
        {
            var layout = new RowLayoutBuilder { Owner = this };
            components = new Container();
            museumSpecimenRecordBindingSource = new BindingSource(components);
            museumSpecimenRecordBindingSource1 = new BindingSource(components);
            warningToolTip = new ToolTip(components);

            SectionTitle = new Label();

            lbl_PreparatorName = new Label();
            cbo_PreparatorName = new ComboBox();
            picWarn_PreparatorName = CreateWarningIcon();

            lbl_Qualification = new Label();
            cbo_Qualification = new ComboBox();
            picWarn_Qualification = CreateWarningIcon();

            lbl_PreparationMethod = new Label();
            cbo_PreparationMethod = new ComboBox();
            picWarn_PreparationMethod = CreateWarningIcon();

            lbl_TimeLog = new Label();
            val_TimeLog = new TextBox();
            lbl_Note = new Label();
            val_Note = new TextBox();

            ((ISupportInitialize)museumSpecimenRecordBindingSource).BeginInit();
            ((ISupportInitialize)museumSpecimenRecordBindingSource1).BeginInit();
            SuspendLayout();

            museumSpecimenRecordBindingSource.DataSource = typeof(MuseumSpecimenRecord);
            museumSpecimenRecordBindingSource1.DataSource = typeof(MuseumSpecimenRecord);
	    // Configurable values: Preparation, Font("Segoe UI", 20F), Location new (x_Label_Position - 10, 0)
            SectionTitle.AutoSize = true;
            SectionTitle.Font = new Font(_runtimeSettings.SectionTitleFontFamily, _runtimeSettings.SectionTitleFontSize);
            SectionTitle.Location = new Point(x_Label_Position + _runtimeSettings.SectionTitleXOffset, _runtimeSettings.SectionTitleY);
            SectionTitle.Name = _runtimeSettings.SectionName;
            SectionTitle.Text = _runtimeSettings.SectionTitleText;
            SetToolTip(components, SectionTitle, SectionTitle.Name);

            layout.xLabel = x_Label_Position;
	    layout.xValue = _runtimeSettings.ValueXOffset + x_Label_Position;
	    layout.YCursor = _runtimeSettings.StartY;
	    layout.row = _runtimeSettings.RowHeight;
	    layout.valueSize = new Size(_runtimeSettings.ValueWidth, _runtimeSettings.ControlHeight);
            layout.AddComboRow(lbl_PreparatorName, cbo_PreparatorName, picWarn_PreparatorName, _runtimeSettings.LabelPreparatorName, 1, _runtimeSettings.ValueWidth);
            layout.AddComboRow(lbl_Qualification,  cbo_Qualification,  picWarn_Qualification,  _runtimeSettings.LabelQualification, 2, _runtimeSettings.ValueWidth);
            layout.AddComboRow(lbl_PreparationMethod, cbo_PreparationMethod, picWarn_PreparationMethod, _runtimeSettings.LabelPreparationMethod, 3, _runtimeSettings.ValueWidth);

            layout.AddTextRow(lbl_TimeLog, val_TimeLog, _runtimeSettings.LabelTimeLog, 4, false, 27);
            layout.AddTextRow(lbl_Note,    val_Note,    _runtimeSettings.LabelNote,    5, true, _runtimeSettings.NoteHeight);

            Controls.Add(SectionTitle);
            Name = _runtimeSettings.ControlName;
            Size = new Size(_runtimeSettings.ControlWidth, _fix_Height ? _Height : (layout.YCursor + _runtimeSettings.FinalHeightPadding));

            ((ISupportInitialize)museumSpecimenRecordBindingSource).EndInit();
            ((ISupportInitialize)museumSpecimenRecordBindingSource1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
        // 動態下拉來源初始化
        private void EnsureDropdownSourcesLoaded()
        {
            // Returns early once loaded; only `SetModel` clears the flag, so items are read from
            // disk once per dropdown source.
            if (_dynamicSourcesLoaded)
                return;

	    // Each combo reads its own key from the same resolved file; a missing file or any load
	    // failure yields an empty list.
	    DropdownUiHelper2.ReloadComboItems(cbo_PreparatorName, LoadDropdownItems(_runtimeSettings.PreparatorNameDropdownKey));
	    DropdownUiHelper2.ReloadComboItems(cbo_Qualification, LoadDropdownItems(_runtimeSettings.QualificationDropdownKey));
            DropdownUiHelper2.ReloadComboItems(cbo_PreparationMethod, LoadDropdownItems(_runtimeSettings.PreparationMethodDropdownKey));

            _dynamicSourcesLoaded = true;
        }
        /// <summary>
        /// Must run after `warningToolTip` is created, since it registers the tooltip. Icons start
        /// hidden and are skipped by Tab navigation.
        /// </summary>
        private PictureBox CreateWarningIcon()
        {
            var pic = new PictureBox
            {
                Size = new Size(_runtimeSettings.WarningIconWidth, _runtimeSettings.WarningIconHeight),
                SizeMode = PictureBoxSizeMode.StretchImage,
                Image = SystemIcons.Warning.ToBitmap(),
                Visible = false,
                TabStop = false
            };

	    // Tooltip text is wrapped at 72 characters.
	    warningToolTip.SetToolTip(pic, ToolTipTextFormatter.Wrap(_runtimeSettings.WarningToolTipText, 72));

            return pic;
        }

	/// <summary>
	/// The helper chooses the selection, shows or hides the icon and resizes the combo; afterwards,
	/// a visible icon gets a tooltip naming the missing item's label.
	/// </summary>
	private void SyncComboFromValue(ComboBox cbo, PictureBox picWarn, DropdownValue2 value, int originalWidth)
	{
	    DropdownUiHelper2.SyncComboFromDropdownValue(
		cbo,
		picWarn,
		value,
		originalWidth,
		_runtimeSettings.WarningIconSpacing,
		_runtimeSettings.WarningIconWidth);

	    if (!picWarn.Visible)
		return;

	    var selected = cbo.SelectedItem as DropdownItem2;
	    if (selected == null)
		return;

	    warningToolTip.SetToolTip(
		picWarn,
		ToolTipTextFormatter.Wrap(
		    $"{_runtimeSettings.WarningToolTipText}{Environment.NewLine}{_runtimeSettings.MissingValuePrefix} {selected.Label}", 72));
	}

        /// <summary>
        /// Places rows top to bottom by advancing `YCursor`. `Owner` must be set before any Add
        /// call, because both methods use it without a null check. With defaults, the combos go at
        /// y=50, 82 and 114 and the time log at 146, moving the cursor to 178. The note then adds
        /// 100+8, ending at 286, so the control is 287 high unless `_fix_Height` is set.
        /// </summary>
        private sealed class RowLayoutBuilder
        {
            public int xLabel;
            public int YCursor;
            public int xValue;
            public PreparationControl? Owner;
            public Size valueSize;
            public int row;

            /// <summary>
            /// The text box is raised by `TextBoxTopOffset` relative to its label. Single-line rows
            /// use `valueSize` (so the `height` argument is ignored) and advance by `row`;
            /// multiline rows use `height` and advance by `height + MultilineBottomGap`.
            /// </summary>
            public void AddTextRow(Label label, TextBox valueControl, string title, int tab, bool multiline = false, int height = 27)
            {
                label.AutoSize = true;
                label.Location = new Point(xLabel, YCursor);
                label.Text = title;

                valueControl.Location = new Point(xValue, YCursor - Owner._runtimeSettings.TextBoxTopOffset);
                valueControl.Size     = multiline ? new Size(valueSize.Width, height) : valueSize;
                valueControl.TabIndex = tab;
                valueControl.Multiline = multiline;
                // Text edits go to the owner's shared text-changed handler.
                valueControl.TextChanged += Owner.Generic_TextBox_TextChanged;

                Owner.Controls.Add(label);
                Owner.Controls.Add(valueControl);

                YCursor += multiline ? height + Owner._runtimeSettings.MultilineBottomGap : row;
            }

            /// <summary>
            /// Combos are selection-only; items are shown by `Label` and identified by `Id`.
            /// </summary>
            public void AddComboRow(Label label, ComboBox cbo, PictureBox picWarn, string title, int tab, int originalWidth)
            {
                label.AutoSize = true;
                label.Location = new Point(xLabel, YCursor + Owner._runtimeSettings.ComboLabelYOffset);
                label.Text = title;

                cbo.Location = new Point(xValue, YCursor);
                cbo.Size = valueSize;
                cbo.DropDownStyle = ComboBoxStyle.DropDownList;
                cbo.TabIndex = tab;
                cbo.DisplayMember = "Label";
                cbo.ValueMember = "Id";
                // Ignores changes made while `_loadingUi` is set. For user changes it shows the
                // icon when the chosen item is marked missing, updates its tooltip, re-fits the
                // width, then queues an autosave.
                cbo.SelectedIndexChanged += (_, __) =>
                {
                    if (Owner._loadingUi)
                        return;

                    picWarn.Visible = cbo.SelectedItem is DropdownItem2 item && item.IsMissing;

                    if (picWarn.Visible)
                    {
                        var selected = cbo.SelectedItem as DropdownItem2;
                        if (selected != null)
                        {
                            Owner.warningToolTip.SetToolTip(
                                picWarn,
				ToolTipTextFormatter.Wrap(
				    $"{Owner._runtimeSettings.WarningToolTipText}{Environment.NewLine}{Owner._runtimeSettings.MissingValuePrefix} {selected.Label}", 72));
                        }
                    }

                    UpdateComboWarningLayout(cbo, picWarn, originalWidth, warningSpacing: Owner._runtimeSettings.WarningIconSpacing, warningWidth: Owner._runtimeSettings.WarningIconWidth);
                    Owner.QueueAutoSave(true);
                };

                // Starts hidden, so the initial layout gives the combo its full `originalWidth`.
                picWarn.Visible = false;
                UpdateComboWarningLayout(cbo, picWarn, originalWidth, Owner._runtimeSettings.WarningIconSpacing, Owner._runtimeSettings.WarningIconWidth);

                Owner.Controls.Add(label);
                Owner.Controls.Add(cbo);
                Owner.Controls.Add(picWarn);

                YCursor += row;
            }
        }
        /// <summary>
        /// `BeginInvoke` defers icon alignment until the current message has been handled and
        /// layout has settled.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            BeginInvoke(new Action(AlignAllComboIconsToRightIfVisible));
        }

        private void AlignAllComboIconsToRightIfVisible()
        {
            AlignComboIconToRightIfVisible(cbo_PreparatorName, picWarn_PreparatorName);
            AlignComboIconToRightIfVisible(cbo_Qualification, picWarn_Qualification);
            AlignComboIconToRightIfVisible(cbo_PreparationMethod, picWarn_PreparationMethod);
        }

        /// <summary>
        /// Measures from `ValueWidth`, the same full width used when rows were built.
        /// </summary>
        private void AlignComboIconToRightIfVisible(ComboBox cbo, PictureBox picWarn)
        {
            UpdateComboWarningLayout(cbo, picWarn, _runtimeSettings.ValueWidth, warningSpacing: _runtimeSettings.WarningIconSpacing, warningWidth: _runtimeSettings.WarningIconWidth);
        }

        /// <summary>
        /// With the icon visible the combo shrinks by spacing plus icon width: 370 - 6 - 18 = 346.
        /// The icon always sits `warningSpacing` right of the combo, visible or not. It is centred
        /// vertically by integer division; a 27-pixel combo and 18-pixel icon give a 4-pixel
        /// offset, and `Math.Max` keeps a taller icon from rising above the combo top.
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
            picWarn.Top = cbo.Top + Math.Max(0, (cbo.Height - picWarn.Height) / 2);
            // Keeps the icon drawn above neighbouring controls it may overlap.
            picWarn.BringToFront();
        }
        // 動態讀取下拉表的 method
	private List<DropdownItem2> LoadDropdownItems(string dropdownPropertyName)
	{
            // Never throws; a blank or missing path, or any loader error, returns an empty list,
            // which leaves the combo empty.
            try
            {
                var jsonPath = ResolveDropdownJsonPath();
                if (string.IsNullOrWhiteSpace(jsonPath) || !File.Exists(jsonPath))
                    return new List<DropdownItem2>();

                return GenericDropdownLoader.LoadDropdownItems(
                    jsonPath,
                    dropdownPropertyName,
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
                return new List<DropdownItem2>();
            }
        }

        /// <summary>
        /// The record's profile file is tried first. Otherwise the locality label is passed as the
        /// country to pick a file in the dropdown folder. Any exception yields null, which
        /// `LoadDropdownItems` treats as no file.
        /// </summary>
        private string? ResolveDropdownJsonPath()
        {
            try
            {
                var dropdownProfilePath = ProfileAwareDropdownResolver.ResolveDropdownProfileFile(Model);
                if (!string.IsNullOrWhiteSpace(dropdownProfilePath))
                    return dropdownProfilePath;

                string? country = Model?.GeologyAndContext?.Lithostratigraphy?.Locality?.Label;
                return GenericDropdownLoader.ResolveDropdownJsonPath(
                    CollectionDataPathProvider.DropdownFolder,
                    country
                );
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns the first match: a top-level label, then a label inside the fields object, then
        /// all non-blank field values joined by " | ". For example, fields {"A":"x","B":"y"} give
        /// "x | y". Field values are read with `GetString`, which accepts only JSON strings or
        /// null.
        /// </summary>
        private string GetLabel(JsonElement valueSet)
	{
	    if (valueSet.TryGetProperty(_runtimeSettings.DropdownLabelPropertyName, out var label))
		return label.GetString() ?? string.Empty;

	    if (valueSet.TryGetProperty(_runtimeSettings.DropdownFieldsPropertyName, out var fields))
	    {
		if (fields.TryGetProperty(_runtimeSettings.DropdownLabelPropertyName, out var labelInFields))
		    return labelInFields.GetString() ?? string.Empty;

		var values = new List<string>();
		foreach (var p in fields.EnumerateObject())
		{
		    var v = p.Value.GetString();
		    if (!string.IsNullOrWhiteSpace(v))
			values.Add(v);
		}

		if (values.Count > 0)
		    return string.Join(" | ", values);
	    }

	    return string.Empty;
	}

	/// <summary>
	/// Looks for the description at top level, then inside the fields object; returns empty when
	/// neither exists.
	/// </summary>
	private string GetDescription(JsonElement valueSet)
	{
	    if (valueSet.TryGetProperty(_runtimeSettings.DropdownDescriptionPropertyName, out var description))
		return description.GetString() ?? string.Empty;

	    if (valueSet.TryGetProperty(_runtimeSettings.DropdownFieldsPropertyName, out var fields) &&
		fields.TryGetProperty(_runtimeSettings.DropdownDescriptionPropertyName, out var descriptionInFields))
	    {
		return descriptionInFields.GetString() ?? string.Empty;
	    }

	    return string.Empty;
	}
    }
}
