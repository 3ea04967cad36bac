/*
 * Edits the advanced georeference block stored under a specimen record's Provenance: uncertainty
 * radius, coordinate precision, who and when, protocol, sources, original coordinates and remarks.
 * The constructor builds either a reduced preview panel or the full editor, and the rest of the
 * class checks which one exists before touching controls. RefreshEditorUiFromModel copies the
 * model into the controls. While it runs, _refreshingUi is set, so SyncCustomUiStateToSection
 * returns early instead of writing half-filled values back. SyncCustomUiStateToSection builds a
 * new section from the controls. The Clear and copy-precision buttons ask for confirmation, change
 * the model and queue an auto-save.
 */
using System.ComponentModel;
using System.Globalization;
using CalteMex.Entities;
using CalteMex.Licensing;
using CalteMex.UI;
using FreePreview;

namespace WinFormsMdiPrototype;

public sealed class AdvancedGeoreferenceMetadataControl :
    SectionEditorControlBase<MuseumSpecimenRecord, AdvancedGeoreferenceMetadata>,
    ISaveRequestingEditor<MuseumSpecimenRecord>,
    IJsonSectionEditor<MuseumSpecimenRecord>
{
    private IContainer components;
    private Label SectionTitle;
    private Label _editionNote;
    private Label _gpsSummary;
    private NumericUpDown _uncertainty;
    private NumericUpDown _precision;
    private TextBox _georeferencedBy;
    private DateTimePicker _georeferencedDate;
    private ComboBox _protocol;
    private TextBox _sources;
    private TextBox _verbatimCoordinates;
    private ComboBox _verbatimSystem;
    private TextBox _remarks;
    private Button _btnCopyLegacyPrecision;
    private Button _btnClear;
    /// <summary>
    /// True only while RefreshEditorUiFromModel fills the controls. It makes
    /// SyncCustomUiStateToSection return early and IsEditorEnabled report false.
    /// </summary>
    private bool _refreshingUi;
    /// <summary>
    /// Fixed in the constructor. When true, only SectionTitle and _freePreview are created and
    /// every editor control field stays null.
    /// </summary>
    private readonly bool _useReducedFreePreview;
    private FreePreviewPanel _freePreview;

    /// <summary>
    /// Adds four more conditions to the base check: not preview mode, not mid-refresh, and the
    /// feature must be available.
    /// </summary>
    public override bool IsEditorEnabled =>
        !_useReducedFreePreview &&
        !_refreshingUi &&
        base.IsEditorEnabled &&
        FeatureManager.IsAvailable(CalteMexFeature.AdvancedGeoreferenceMetadata);

    public AdvancedGeoreferenceMetadataControl(MuseumSpecimenRecord specimenRecord)
    {
        // Must be decided before any UI is built, because the two initializers create different
        // sets of controls.
        _useReducedFreePreview = PreviewAccess.IsPreviewOnly(CalteMexFeature.AdvancedGeoreferenceMetadata);

        if (_useReducedFreePreview)
        {
            InitializeFreePreview();
        }
        else
        {
            InitializeComponent();
        }

        // A null record is replaced with an empty one, so Model is non-null after construction.
        SetModel(specimenRecord ?? new MuseumSpecimenRecord());
    }

    /// <summary>
    /// The setter creates a missing Provenance before assigning, so writing a section never fails
    /// on a record without provenance.
    /// </summary>
    protected override TextBoxBinder<MuseumSpecimenRecord, AdvancedGeoreferenceMetadata> CreateBinder() =>
        new(
            model => model.Provenance?.AdvancedGeoreference,
            (model, section) =>
            {
                model.Provenance ??= new Provenance();
                model.Provenance.AdvancedGeoreference = section;
            });

    /// <summary>
    /// Left empty; field values move only through RefreshEditorUiFromModel and
    /// SyncCustomUiStateToSection.
    /// </summary>
    protected override void ConfigureBindings(TextBoxBinder<MuseumSpecimenRecord, AdvancedGeoreferenceMetadata> binder)
    {
    }

    protected override AdvancedGeoreferenceMetadata GetSectionOrNull() =>
        Model?.Provenance?.AdvancedGeoreference;

    /// <summary>
    /// Returns null without a model. Otherwise it creates any missing Provenance or section, so
    /// repeated calls return the same instance.
    /// </summary>
    protected override AdvancedGeoreferenceMetadata GetOrCreateSection()
    {
        if (Model is null)
        {
            return null;
        }

        Model.Provenance ??= new Provenance();
        Model.Provenance.AdvancedGeoreference ??= new AdvancedGeoreferenceMetadata();
        return Model.Provenance.AdvancedGeoreference;
    }

    protected override void RefreshEditorUiFromModel()
    {
        if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
        {
            return;
        }

        if (_useReducedFreePreview)
        {
            // The preview panel receives the section itself, which may be null, and _refreshingUi
            // is never set in this mode.
            _freePreview?.ShowObject(GetSectionOrNull());
            return;
        }

        _refreshingUi = true;
        try
        {
            AdvancedGeoreferenceMetadata section = GetSectionOrNull();
            // Normalize runs on the model's own section, so displaying a record can change its
            // stored values.
            section?.Normalize();

            _gpsSummary.Text = BuildGpsSummary();
            // A missing or zero uncertainty shows as 0, which SyncCustomUiStateToSection turns
            // back into null.
            _uncertainty.Value = ToDecimalSafe(section?.CoordinateUncertaintyInMeters, _uncertainty.Maximum);
            _precision.Value = ToDecimalSafe(section?.CoordinatePrecisionDegrees, _precision.Maximum);
            _georeferencedBy.Text = section?.GeoreferencedBy ?? string.Empty;
            // The picker always needs a date, so today is shown when none is stored. The unchecked
            // box on the next line marks it as not recorded.
            _georeferencedDate.Value = section?.GeoreferencedDate?.Date ?? DateTime.Today;
            _georeferencedDate.Checked = section?.GeoreferencedDate.HasValue == true;
            SetComboValue(_protocol, section?.GeoreferenceProtocol);
            _sources.Text = section?.GeoreferenceSources ?? string.Empty;
            _verbatimCoordinates.Text = section?.VerbatimCoordinates ?? string.Empty;
            SetComboValue(_verbatimSystem, section?.VerbatimCoordinateSystem);
            _remarks.Text = section?.GeoreferenceRemarks ?? string.Empty;
            // Runs after the values are set, so enabled and read-only flags match the current
            // edition and collection state.
            UpdateEditorAccessState();
        }
        finally
        {
            _refreshingUi = false;
        }
    }

    protected override void SyncCustomUiStateToSection()
    {
        // Without the feature, sync stops here, so metadata shown read-only to a user without the
        // feature is never overwritten from the controls.
        if (_refreshingUi || Model is null || !FeatureManager.IsAvailable(CalteMexFeature.AdvancedGeoreferenceMetadata))
        {
            return;
        }

        // Starts from a new object rather than the existing section. A value of 0 in either
        // numeric box means not recorded and becomes null.
        AdvancedGeoreferenceMetadata section = new()
        {
            CoordinateUncertaintyInMeters = _uncertainty.Value > 0
                ? decimal.ToDouble(_uncertainty.Value)
                : null,
            CoordinatePrecisionDegrees = _precision.Value > 0
                ? decimal.ToDouble(_precision.Value)
                : null,
            GeoreferencedBy = NormalizeText(_georeferencedBy.Text),
            GeoreferencedDate = _georeferencedDate.Checked ? _georeferencedDate.Value.Date : null,
            GeoreferenceProtocol = NormalizeText(_protocol.Text),
            GeoreferenceSources = NormalizeText(_sources.Text),
            VerbatimCoordinates = NormalizeText(_verbatimCoordinates.Text),
            VerbatimCoordinateSystem = NormalizeText(_verbatimSystem.Text),
            GeoreferenceRemarks = NormalizeText(_remarks.Text)
        };

        section.Normalize();

        Model.Provenance ??= new Provenance();
        // A section without content is stored as null, so blanking every field removes the block,
        // although Provenance is still created.
        Model.Provenance.AdvancedGeoreference = section.HasContent ? section : null;
    }

    protected override void OnCollectionReadOnlyChanged(bool isReadOnly)
    {
        base.OnCollectionReadOnlyChanged(isReadOnly);

        // In preview mode the editor controls do not exist, so access state is only updated for
        // the full editor.
        if (!_useReducedFreePreview)
        {
            UpdateEditorAccessState();
        }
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
    /// Builds only the title and a FreePreviewPanel that fills the rest of the control.
    /// </summary>
    private void InitializeFreePreview()
    {
        SuspendLayout();

        SectionTitle = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI", 20F),
            Location = new Point(x_Label_Position - 10, 0),
            Name = "AdvancedGeoreferenceMetadata",
            Text = "Advanced Georeference Metadata [PRO]"
        };

        Controls.Add(SectionTitle);

        _freePreview = new FreePreviewPanel(CalteMexFeature.AdvancedGeoreferenceMetadata)
        {
            Location = new Point(0, 42),
            Size = new Size(520, 390),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom
        };

        Controls.Add(_freePreview);

        Name = nameof(AdvancedGeoreferenceMetadataControl);
        Size = new Size(520, 440);
        MinimumSize = new Size(440, 320);
        UserControlHeaderLayoutManager.Normalize(this, SectionTitle);
        ResumeLayout(false);
        PerformLayout();
    }

    /// <summary>
    /// Lays out rows top to bottom. Single-line rows advance y by 32 and multiline boxes by their
    /// height plus 6, while tab increments once per input.
    /// </summary>
    private void InitializeComponent()
    {
        components = new Container();
        SuspendLayout();

        SectionTitle = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI", 20F),
            Location = new Point(x_Label_Position - 10, 0),
            Name = "AdvancedGeoreferenceMetadata",
            Text = HeaderTitle
        };

        Controls.Add(SectionTitle);
        SetToolTip(components, SectionTitle, SectionTitle.Name);

        _btnClear = new Button
        {
            Name = "btnClearAdvancedGeoreference",
            Text = "Clear",
            AutoSize = false,
            Size = new Size(70, 30),
            Location = new Point(400, 6),
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            AccessibleName = "Clear Advanced Georeference Metadata"
        };
        _btnClear.Click += OnClearClick;
        Controls.Add(_btnClear);
        UserControlHeaderButtonStyleManager.ApplyToTitleBar(_btnClear, SectionTitle);

        _editionNote = new Label
        {
            Name = "lblAdvancedGeoreferenceEditionNote",
            AutoSize = false,
            Location = new Point(8, 40),
            Size = new Size(504, 34),
            ForeColor = SystemColors.GrayText,
            Text = "Document how the coordinates were established and how uncertain they are."
        };
        Controls.Add(_editionNote);

        int labelX = x_Label_Position;
        int controlX = x_Label_Position + 165;
        int y = 78;
        int tab = 0;

        AddLabel("Current GPS", labelX, y);
        _gpsSummary = new Label
        {
            Name = "lblAdvancedGeoreferenceGpsSummary",
            AutoSize = false,
            Location = new Point(controlX, y + 3),
            Size = new Size(327, 38),
            ForeColor = SystemColors.GrayText,
            Text = "(not recorded)"
        };
        Controls.Add(_gpsSummary);
        y += 44;

        AddLabel("Uncertainty radius (m)", labelX, y);
        _uncertainty = new NumericUpDown
        {
            Name = "nudCoordinateUncertaintyMeters",
            Minimum = 0,
            Maximum = 1000000000m,
            DecimalPlaces = 2,
            ThousandsSeparator = true,
            Location = new Point(controlX, y),
            Size = new Size(145, 27),
            TabIndex = ++tab
        };
        Controls.Add(_uncertainty);

        _btnCopyLegacyPrecision = new Button
        {
            Name = "btnCopyLegacyGpsPrecision",
            Text = "Copy GPS precision",
            Location = new Point(controlX + 153, y - 1),
            Size = new Size(174, 29),
            TabIndex = ++tab
        };
        _btnCopyLegacyPrecision.Click += OnCopyLegacyPrecisionClick;
        Controls.Add(_btnCopyLegacyPrecision);
        SetToolTipControl(
            components,
            _btnCopyLegacyPrecision,
            "Copy the existing GPS precision_m value only when you know it represents a geographic " +
            "uncertainty radius in metres. CalteMex never converts it automatically.");

        y += 32;
        AddLabel("Coordinate precision (°)", labelX, y);
        _precision = new NumericUpDown
        {
            Name = "nudCoordinatePrecisionDegrees",
            Minimum = 0,
            Maximum = 180,
            DecimalPlaces = 8,
            Increment = 0.000001m,
            Location = new Point(controlX, y),
            Size = new Size(160, 27),
            TabIndex = ++tab
        };
        Controls.Add(_precision);

        Label precisionHelp = new()
        {
            AutoSize = true,
            Location = new Point(controlX + 170, y + 4),
            Text = "0 = not recorded",
            ForeColor = SystemColors.GrayText
        };
        Controls.Add(precisionHelp);

        y += 32;
        _georeferencedBy = AddTextBox("Georeferenced by", "txtGeoreferencedBy", ref y, labelX, controlX, 327, 27, ++tab);

        AddLabel("Date georeferenced", labelX, y);
        _georeferencedDate = new DateTimePicker
        {
            Name = "dtpGeoreferencedDate",
            Format = DateTimePickerFormat.Short,
            ShowCheckBox = true,
            Location = new Point(controlX, y),
            Size = new Size(160, 27),
            TabIndex = ++tab
        };
        Controls.Add(_georeferencedDate);
        y += 32;

        AddLabel("Method / protocol", labelX, y);
        _protocol = new ComboBox
        {
            Name = "cboGeoreferenceProtocol",
            DropDownStyle = ComboBoxStyle.DropDown,
            Location = new Point(controlX, y),
            Size = new Size(327, 27),
            TabIndex = ++tab
        };
        _protocol.Items.AddRange(GeoreferenceProtocols.All.Cast<object>().ToArray());
        Controls.Add(_protocol);

        y += 32;
        _sources = AddMultilineTextBox(
            "Source(s)",
            "txtGeoreferenceSources",
            ref y,
            labelX,
            controlX,
            327,
            54,
            ++tab);
        SetToolTipControl(
            components,
            _sources,
            "Record field notes, map, gazetteer, publication, GIS layer, website, or other source " +
            "used to determine the coordinates.");

        _verbatimCoordinates = AddTextBox("Original coordinates", "txtVerbatimCoordinates", ref y, labelX, controlX, 327, 27, ++tab);

        AddLabel("Original coord. system", labelX, y);
        _verbatimSystem = new ComboBox
        {
            Name = "cboVerbatimCoordinateSystem",
            DropDownStyle = ComboBoxStyle.DropDown,
            Location = new Point(controlX, y),
            Size = new Size(327, 27),
            TabIndex = ++tab
        };
        _verbatimSystem.Items.AddRange(VerbatimCoordinateSystems.All.Cast<object>().ToArray());
        Controls.Add(_verbatimSystem);

        y += 32;
        _remarks = AddMultilineTextBox("Remarks", "txtGeoreferenceRemarks", ref y, labelX, controlX, 327, 72, ++tab);

        Name = nameof(AdvancedGeoreferenceMetadataControl);
        Size = new Size(520, _fix_Height ? _Height : y + 8);
        MinimumSize = new Size(440, 560);

        UserControlHeaderLayoutManager.Normalize(this, SectionTitle);
        ResumeLayout(false);
        PerformLayout();
    }

    private void UpdateEditorAccessState()
    {
        // _uncertainty is null when the preview layout was built instead of the editor.
        if (_uncertainty is null)
        {
            return;
        }

        bool allowed = FeatureManager.IsAvailable(CalteMexFeature.AdvancedGeoreferenceMetadata);
        bool editable = allowed && !IsCollectionReadOnly;

        _uncertainty.Enabled = editable;
        _precision.Enabled = editable;
        _georeferencedBy.ReadOnly = !editable;
        _georeferencedDate.Enabled = editable;
        _protocol.Enabled = editable;
        _sources.ReadOnly = !editable;
        _verbatimCoordinates.ReadOnly = !editable;
        _verbatimSystem.Enabled = editable;
        _remarks.ReadOnly = !editable;
        _btnClear.Enabled = editable;
        // The copy button also requires a parseable, positive legacy precision value.
        _btnCopyLegacyPrecision.Enabled = editable && TryGetLegacyPrecisionMeters(out _);

        _editionNote.Text = allowed
            ? "Latitude/longitude stay in GPS / Map. This panel records uncertainty, method, source and original coordinate evidence."
            : "[PRO] Existing advanced georeference metadata is preserved and shown read-only. Editing requires CalteMex Pro or Institutional.";
    }

    private void OnCopyLegacyPrecisionClick(object sender, EventArgs e)
    {
        // Rechecks every condition at click time and parses the legacy value again, rather than
        // relying on the button's enabled state.
        if (Model is null || IsCollectionReadOnly || !FeatureManager.IsAvailable(CalteMexFeature.AdvancedGeoreferenceMetadata) ||
            !TryGetLegacyPrecisionMeters(out double meters))
        {
            return;
        }

        DialogResult result = MessageBox.Show(
            this,
            "The older GPS precision field may describe numeric/display precision rather than " +
            "a true geographic uncertainty radius.\n\n" +
            "Copy it only if this value really means the radius, in metres, within which the " +
            "actual locality is expected to occur.\n\n" +
            $"Copy {meters:0.##} m as coordinate uncertainty?",
            "Copy GPS Precision",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);

        if (result != DialogResult.Yes)
        {
            return;
        }

        // Math.Min runs before the decimal cast, so a huge double cannot overflow it. For example,
        // 2e9 becomes 1000000000.
        decimal value = (decimal)Math.Min(meters, (double)_uncertainty.Maximum);
        _uncertainty.Value = Math.Max(_uncertainty.Minimum, value);
        SyncCustomUiStateToSection();
        QueueAutoSave();
    }

    /// <summary>
    /// Tries invariant culture first, then the current culture. For example, "12.5" parses under
    /// invariant culture. "12,5" fails there because NumberStyles.Float has no thousands separator,
    /// then parses as 12.5 under a culture whose decimal separator is a comma. Zero, negative, NaN
    /// and infinite results are rejected.
    /// </summary>
    private bool TryGetLegacyPrecisionMeters(out double meters)
    {
        meters = 0;
        string value = Model?.Provenance?.GpsCoordinates?.PrecisionM;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        if ((double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out meters) ||
             double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out meters)) &&
            meters > 0 && !double.IsNaN(meters) && !double.IsInfinity(meters))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// For example, latitude "10.5", an empty longitude and datum "WGS84" give "10.5  WGS84",
    /// because the trailing ", " is trimmed. A precision adds "  legacy precision: … m".
    /// </summary>
    private string BuildGpsSummary()
    {
        GpsCoordinates gps = Model?.Provenance?.GpsCoordinates;
        string latitude = gps?.Latitude?.Trim() ?? string.Empty;
        string longitude = gps?.Longitude?.Trim() ?? string.Empty;
        string datum = gps?.Datum?.Trim() ?? string.Empty;
        string precision = gps?.PrecisionM?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(latitude) && string.IsNullOrWhiteSpace(longitude))
        {
            return "(not recorded — enter coordinates in GPS / Map)";
        }

        string coords = (latitude + ", " + longitude).Trim(',', ' ');
        string suffix = string.IsNullOrWhiteSpace(datum) ? string.Empty : "  " + datum;

        if (!string.IsNullOrWhiteSpace(precision))
        {
            suffix += "  legacy precision: " + precision + " m";
        }

        return coords + suffix;
    }

    /// <summary>
    /// Runs through FeatureUiManager.Execute as a Delete entitlement operation, and the same guards
    /// are checked again inside the action.
    /// </summary>
    private void OnClearClick(object sender, EventArgs e) =>
        FeatureUiManager.Execute(
            this,
            CalteMexFeature.AdvancedGeoreferenceMetadata,
            () =>
            {
                if (Model is null || IsCollectionReadOnly ||
                    !FeatureManager.IsAvailable(CalteMexFeature.AdvancedGeoreferenceMetadata))
                {
                    return;
                }

                DialogResult result = MessageBox.Show(
                    this,
                    "Clear all Advanced Georeference Metadata for this specimen?\n\n" +
                    "Latitude, longitude, datum, the GPS map, and the Sensitive Locality setting are not changed.",
                    "Clear Advanced Georeference Metadata",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2);

                if (result != DialogResult.Yes)
                {
                    return;
                }

                // Only the advanced section is removed; GPS coordinates and the rest of Provenance
                // are left as they are.
                if (Model.Provenance is not null)
                {
                    Model.Provenance.AdvancedGeoreference = null;
                }

                QueueAutoSave();
                // Refreshing afterwards resets every control to its empty state from the
                // now-missing section.
                RefreshEditorUiFromModel();
            },
            null,
            EntitlementOperation.Delete);

    private void AddLabel(string text, int x, int y)
    {
        Controls.Add(new Label
        {
            AutoSize = true,
            Location = new Point(x, y + 4),
            Text = text
        });
    }

    private TextBox AddTextBox(
        string label,
        string name,
        ref int y,
        int labelX,
        int controlX,
        int width,
        int height,
        int tabIndex)
    {
        AddLabel(label, labelX, y);
        TextBox textBox = new()
        {
            Name = name,
            Location = new Point(controlX, y),
            Size = new Size(width, height),
            TabIndex = tabIndex
        };
        Controls.Add(textBox);
        y += 32;
        return textBox;
    }

    /// <summary>
    /// Unlike AddTextBox, this advances y by the box height plus 6 instead of a fixed 32.
    /// </summary>
    private TextBox AddMultilineTextBox(
        string label,
        string name,
        ref int y,
        int labelX,
        int controlX,
        int width,
        int height,
        int tabIndex)
    {
        AddLabel(label, labelX, y);
        TextBox textBox = new()
        {
            Name = name,
            Location = new Point(controlX, y),
            Size = new Size(width, height),
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            TabIndex = tabIndex
        };
        Controls.Add(textBox);
        y += height + 6;
        return textBox;
    }

    /// <summary>
    /// For example, an edition indicator of "PRO" yields "Advanced Georeference Metadata [PRO]". A
    /// blank indicator leaves the plain title.
    /// </summary>
    private static string HeaderTitle
    {
        get
        {
            string edition = FeatureManager.GetEditionIndicator(CalteMexFeature.AdvancedGeoreferenceMetadata);
            return string.IsNullOrWhiteSpace(edition)
                ? "Advanced Georeference Metadata"
                : "Advanced Georeference Metadata [" + edition + "]";
        }
    }

    /// <summary>
    /// Null, non-positive, NaN and infinite values give 0, the "not recorded" value. Values above
    /// the maximum are clamped, so 250 with a maximum of 180 gives 180. A double too large for
    /// decimal throws in the cast and is caught, which returns 0 rather than the maximum.
    /// </summary>
    private static decimal ToDecimalSafe(double? value, decimal maximum)
    {
        if (value is null || value <= 0 || double.IsNaN(value.Value) || double.IsInfinity(value.Value))
        {
            return 0;
        }

        try
        {
            decimal converted = (decimal)value.Value;
            return converted > maximum ? maximum : converted;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Maps blank or whitespace-only input to null so empty fields are stored as absent rather than
    /// as empty strings.
    /// </summary>
    private static string NormalizeText(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Selects an existing item by case-insensitive match on its trimmed text. If nothing matches,
    /// it clears the selection and shows the value as free text, and a null value shows as empty.
    /// </summary>
    private static void SetComboValue(ComboBox comboBox, string value)
    {
        string normalized = value?.Trim() ?? string.Empty;
        int existingIndex = -1;
        for (int i = 0; i < comboBox.Items.Count; i++)
        {
            if (string.Equals(comboBox.Items[i]?.ToString(), normalized, StringComparison.OrdinalIgnoreCase))
            {
                existingIndex = i;
                break;
            }
        }

        if (existingIndex >= 0)
        {
            comboBox.SelectedIndex = existingIndex;
            return;
        }

        comboBox.SelectedIndex = -1;
        comboBox.Text = normalized;
    }
}
