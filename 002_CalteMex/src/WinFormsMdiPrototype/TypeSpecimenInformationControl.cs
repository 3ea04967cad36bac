/*
 * Edits the type-specimen section of a specimen record in one of two layouts, chosen once in the
 * constructor: a reduced preview panel that only displays the section, or a full form of
 * checkboxes, a status combo box, a year spinner and text fields. In the full form,
 * RefreshEditorUiFromModel copies the model into the controls. It raises _refreshingUi while it
 * does so, so that the change handlers and SyncCustomUiStateToSection ignore those writes.
 * SyncCustomUiStateToSection goes the other way: it rebuilds a whole section from the controls and
 * stores it only if it has content. UpdateUiState derives enabled and read-only state and the
 * guidance text from the feature check, the collection read-only flag and the two checkboxes.
 */
using System;
using System.Linq;

namespace WinFormsMdiPrototype;

public sealed class TypeSpecimenInformationControl
    : SectionEditorControlBase<CalteMex.Entities.MuseumSpecimenRecord, CalteMex.Entities.TypeSpecimenInformation>,
      ISaveRequestingEditor<CalteMex.Entities.MuseumSpecimenRecord>,
      IJsonSectionEditor<CalteMex.Entities.MuseumSpecimenRecord>
{
    private System.ComponentModel.IContainer? components;
    private System.Windows.Forms.Label SectionTitle = null!;
    private System.Windows.Forms.Label _editionNote = null!;
    private System.Windows.Forms.CheckBox _isTypeMaterial = null!;
    private System.Windows.Forms.ComboBox _typeStatus = null!;
    private System.Windows.Forms.CheckBox _isFiguredSpecimen = null!;
    private System.Windows.Forms.TextBox _taxonName = null!;
    private System.Windows.Forms.TextBox _nameAuthorship = null!;
    private System.Windows.Forms.NumericUpDown _publicationYear = null!;
    private System.Windows.Forms.TextBox _publicationReference = null!;
    private System.Windows.Forms.TextBox _doi = null!;
    private System.Windows.Forms.TextBox _repository = null!;
    private System.Windows.Forms.TextBox _publishedCatalogNumber = null!;
    private System.Windows.Forms.TextBox _notes = null!;
    private System.Windows.Forms.Button _btnClear = null!;
    /// <summary>
    /// Set only inside RefreshEditorUiFromModel. While it is set, IsEditorEnabled reports false and
    /// the sync method and checkbox handlers do nothing.
    /// </summary>
    private bool _refreshingUi;
    /// <summary>
    /// Fixed in the constructor. When it is true, the field controls are never created and stay
    /// null, so any code that touches them must first check this flag or test a control for null.
    /// </summary>
    private readonly bool _useReducedFreePreview;
    /// <summary>
    /// Created only in the reduced layout and null in the full form.
    /// </summary>
    private FreePreview.FreePreviewPanel? _freePreview;

    public override bool IsEditorEnabled
    {
        get
        {
            // Editing is off in the preview layout, during a UI refresh, when the base disables
            // it, or when the feature is unavailable; any one of these is enough.
            return
                !_useReducedFreePreview &&
                !_refreshingUi &&
                base.IsEditorEnabled &&
                CalteMex.Licensing.FeatureManager.IsAvailable(CalteMex.Licensing.CalteMexFeature.TypeSpecimenInformation);
        }
    }

    public TypeSpecimenInformationControl(CalteMex.Entities.MuseumSpecimenRecord specimenRecord)
    {
        _useReducedFreePreview =
            FreePreview.PreviewAccess.IsPreviewOnly(CalteMex.Licensing.CalteMexFeature.TypeSpecimenInformation);

        if (_useReducedFreePreview)
            InitializeReducedFreePreview();
        else
            InitializeComponent();

        // A null record is replaced by a new empty record before it is handed to SetModel.
        SetModel(specimenRecord ?? new CalteMex.Entities.MuseumSpecimenRecord());
    }

    protected override TextBoxBinder<CalteMex.Entities.MuseumSpecimenRecord, CalteMex.Entities.TypeSpecimenInformation> CreateBinder()
    {
        return new TextBoxBinder<CalteMex.Entities.MuseumSpecimenRecord, CalteMex.Entities.TypeSpecimenInformation>(
            record => record.TypeSpecimenInformation,
            (record, section) => record.TypeSpecimenInformation = section);
    }

    /// <summary>
    /// The binder gets no bindings, so every field of this section moves only through
    /// RefreshEditorUiFromModel and SyncCustomUiStateToSection.
    /// </summary>
    protected override void ConfigureBindings(
        TextBoxBinder<CalteMex.Entities.MuseumSpecimenRecord, CalteMex.Entities.TypeSpecimenInformation> binder)
    {
        // Type/figured booleans and compound nullable fields are custom-managed below.
    }

    protected override CalteMex.Entities.TypeSpecimenInformation? GetSectionOrNull()
    {
        return Model?.TypeSpecimenInformation;
    }

    protected override CalteMex.Entities.TypeSpecimenInformation? GetOrCreateSection()
    {
        if (Model is null)
            return null;

        // Creates an empty section on demand, while GetSectionOrNull only reads and never creates
        // one.
        Model.TypeSpecimenInformation ??= new CalteMex.Entities.TypeSpecimenInformation();
        return Model.TypeSpecimenInformation;
    }

    protected override void RefreshEditorUiFromModel()
    {
        // Skipped in the designer, where there is no real model to show.
        if (System.ComponentModel.LicenseManager.UsageMode == System.ComponentModel.LicenseUsageMode.Designtime)
            return;

        if (_useReducedFreePreview)
        {
            _freePreview?.ShowObject(GetSectionOrNull());
            return;
        }

        _refreshingUi = true;
        try
        {
            var section = GetSectionOrNull();
            // Normalize is called on the model's own section object before display, not on a copy.
            section?.Normalize();

            _isTypeMaterial.Checked = section?.IsTypeMaterial == true;
            SelectTypeStatus(_typeStatus, section?.TypeStatus);
            _isFiguredSpecimen.Checked = section?.IsFiguredSpecimen == true;
            _taxonName.Text = section?.TypifiedScientificName ?? string.Empty;
            _nameAuthorship.Text = section?.NameAuthorship ?? string.Empty;
            // A missing year, or one outside 1500 to 2200, shows as 0, which the spinner labels as
            // not recorded; for example 1499 shows as 0 and 1850 shows as 1850.
            _publicationYear.Value = ToNumericValue(section?.PublicationYear);
            _publicationReference.Text = section?.PublicationReference ?? string.Empty;
            _doi.Text = section?.Doi ?? string.Empty;
            _repository.Text = section?.Repository ?? string.Empty;
            _publishedCatalogNumber.Text = section?.PublishedCatalogNumber ?? string.Empty;
            _notes.Text = section?.Notes ?? string.Empty;

            // This runs while _refreshingUi is still true. The checkbox handlers skip their
            // updates during the refresh, so this call is the only state update for it.
            UpdateUiState();
        }
        finally
        {
            _refreshingUi = false;
        }
    }

    protected override void SyncCustomUiStateToSection()
    {
        if (_refreshingUi || Model is null)
            return;

        if (!CalteMex.Licensing.FeatureManager.IsAvailable(CalteMex.Licensing.CalteMexFeature.TypeSpecimenInformation))
            return;

        // A fresh section is built rather than the stored one being edited. TypeStatus is kept
        // only while the type-material box is checked, so unchecking it drops any status text. A
        // spinner value of 0 becomes a null year, and 1999 becomes 1999.
        var uiValue = new CalteMex.Entities.TypeSpecimenInformation
        {
            IsTypeMaterial = _isTypeMaterial.Checked,
            TypeStatus = _isTypeMaterial.Checked ? NullIfWhiteSpace(_typeStatus.Text) : null,
            IsFiguredSpecimen = _isFiguredSpecimen.Checked,
            TypifiedScientificName = NullIfWhiteSpace(_taxonName.Text),
            NameAuthorship = NullIfWhiteSpace(_nameAuthorship.Text),
            PublicationYear = _publicationYear.Value <= 0m ? null : decimal.ToInt32(_publicationYear.Value),
            PublicationReference = NullIfWhiteSpace(_publicationReference.Text),
            Doi = NullIfWhiteSpace(_doi.Text),
            Repository = NullIfWhiteSpace(_repository.Text),
            PublishedCatalogNumber = NullIfWhiteSpace(_publishedCatalogNumber.Text),
            Notes = NullIfWhiteSpace(_notes.Text)
        };

        uiValue.Normalize();
        // A section that has no content after Normalize is stored as null rather than as an empty
        // object.
        Model.TypeSpecimenInformation = uiValue.HasContent ? uiValue : null;
    }

    protected override void OnCollectionReadOnlyChanged(bool isReadOnly)
    {
        base.OnCollectionReadOnlyChanged(isReadOnly);
        // The preview layout has no field controls whose state could change.
        if (!_useReducedFreePreview)
            UpdateUiState();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            components?.Dispose();

        base.Dispose(disposing);
    }

    private void InitializeReducedFreePreview()
    {
        SuspendLayout();

        // In preview mode the title carries a fixed edition tag instead of the one GetHeaderTitle
        // computes.
        SectionTitle = new System.Windows.Forms.Label
        {
            AutoSize = true,
            Font = new System.Drawing.Font("Segoe UI", 20F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point),
            Location = new System.Drawing.Point(x_Label_Position - 10, 0),
            Name = "TypeSpecimenInformation",
            Text = "Type Specimen Information [INSTITUTIONAL]"
        };
        Controls.Add(SectionTitle);

        _freePreview = new FreePreview.FreePreviewPanel(CalteMex.Licensing.CalteMexFeature.TypeSpecimenInformation)
        {
            Location = new System.Drawing.Point(0, 42),
            Size = new System.Drawing.Size(520, 390),
            Anchor = System.Windows.Forms.AnchorStyles.Top |
                     System.Windows.Forms.AnchorStyles.Bottom |
                     System.Windows.Forms.AnchorStyles.Left |
                     System.Windows.Forms.AnchorStyles.Right
        };

        Controls.Add(_freePreview);

        Name = nameof(TypeSpecimenInformationControl);
        Size = new System.Drawing.Size(520, 440);
        MinimumSize = new System.Drawing.Size(440, 320);

        CalteMex.UI.UserControlHeaderLayoutManager.Normalize(this, SectionTitle);

        ResumeLayout(performLayout: false);
        PerformLayout();
    }

    /// <summary>
    /// Lays out rows from y = 78. Checkbox, combo, spinner and single-line rows advance y by 32,
    /// and text areas advance it by their height plus 6. Tab indexes start at 1 and rise in the
    /// order the rows are built. The final height is y + 8 unless _fix_Height selects _Height.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();

        SuspendLayout();

        SectionTitle = new System.Windows.Forms.Label
        {
            AutoSize = true,
            Font = new System.Drawing.Font("Segoe UI", 20F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point),
            Location = new System.Drawing.Point(x_Label_Position - 10, 0),
            Name = "TypeSpecimenInformation",
            Text = GetHeaderTitle()
        };
        Controls.Add(SectionTitle);
        SetToolTip(components, SectionTitle, SectionTitle.Name);

        _btnClear = new System.Windows.Forms.Button
        {
            Name = "btnClearTypeSpecimenInformation",
            Text = "Clear",
            AutoSize = false,
            Size = new System.Drawing.Size(70, 30),
            Location = new System.Drawing.Point(400, 6),
            Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right,
            AccessibleName = "Clear Type Specimen Information"
        };
        _btnClear.Click += BtnClear_Click;
        Controls.Add(_btnClear);
        CalteMex.UI.UserControlHeaderButtonStyleManager.ApplyToTitleBar(_btnClear, SectionTitle);

        _editionNote = new System.Windows.Forms.Label
        {
            Name = "lblTypeSpecimenEditionNote",
            AutoSize = false,
            Location = new System.Drawing.Point(8, 40),
            Size = new System.Drawing.Size(504, 34),
            ForeColor = System.Drawing.SystemColors.GrayText,
            Text = "Institutional metadata for nomenclatural types and figured specimens."
        };
        Controls.Add(_editionNote);

        var labelX = x_Label_Position;
        var inputX = x_Label_Position + 150;
        var y = 78;
        var tabIndex = 0;

        _isTypeMaterial = new System.Windows.Forms.CheckBox
        {
            Name = "chkIsTypeMaterial",
            Text = "This specimen is nomenclatural type material",
            AutoSize = true,
            Location = new System.Drawing.Point(inputX, y + 3),
            TabIndex = ++tabIndex
        };
        AddLabel("Type material", labelX, y);
        Controls.Add(_isTypeMaterial);
        y += 32;

        _typeStatus = new System.Windows.Forms.ComboBox
        {
            Name = "cboTypeStatus",
            DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDown,
            Location = new System.Drawing.Point(inputX, y),
            Size = new System.Drawing.Size(342, 27),
            TabIndex = ++tabIndex
        };
        _typeStatus.Items.AddRange(CalteMex.Entities.TypeSpecimenStatuses.All.Cast<object>().ToArray());
        AddLabel("Type status", labelX, y);
        Controls.Add(_typeStatus);
        y += 32;

        _isFiguredSpecimen = new System.Windows.Forms.CheckBox
        {
            Name = "chkIsFiguredSpecimen",
            Text = "Published / figured specimen",
            AutoSize = true,
            Location = new System.Drawing.Point(inputX, y + 3),
            TabIndex = ++tabIndex
        };
        AddLabel("Publication status", labelX, y);
        Controls.Add(_isFiguredSpecimen);
        y += 32;

        _taxonName = AddTextBox("Taxon name", "txtTypifiedScientificName", ref y, labelX, inputX, 342, 27, ++tabIndex);
        SetToolTipControl(components, _taxonName, "Scientific name associated with the type designation or publication. Keep this independent of the specimen's current identification when historical nomenclature differs.");
        _nameAuthorship = AddTextBox("Name authorship", "txtTypeNameAuthorship", ref y, labelX, inputX, 342, 27, ++tabIndex);

        AddLabel("Publication year", labelX, y);
        _publicationYear = new System.Windows.Forms.NumericUpDown
        {
            Name = "nudTypePublicationYear",
            Minimum = 0m,
            Maximum = 2200m,
            Location = new System.Drawing.Point(inputX, y),
            Size = new System.Drawing.Size(110, 27),
            TabIndex = ++tabIndex
        };
        Controls.Add(_publicationYear);
        var publicationYearHint = new System.Windows.Forms.Label
        {
            AutoSize = true,
            Location = new System.Drawing.Point(inputX + 120, y + 4),
            Text = "0 = not recorded",
            ForeColor = System.Drawing.SystemColors.GrayText
        };
        Controls.Add(publicationYearHint);
        y += 32;

        _publicationReference = AddTextArea("Publication / citation", "txtTypePublicationReference", ref y, labelX, inputX, 342, 58, ++tabIndex);

        _doi = AddTextBox("DOI", "txtTypeDoi", ref y, labelX, inputX, 342, 27, ++tabIndex);
        SetToolTipControl(components, _doi, "Enter either a bare DOI such as 10.1234/example or a doi.org URL. CalteMex stores the normalized DOI.");
        _repository = AddTextBox("Repository", "txtTypeRepository", ref y, labelX, inputX, 342, 27, ++tabIndex);
        _publishedCatalogNumber = AddTextBox("Published catalogue #", "txtPublishedCatalogNumber", ref y, labelX, inputX, 342, 27, ++tabIndex);
        _notes = AddTextArea("Notes", "txtTypeSpecimenNotes", ref y, labelX, inputX, 342, 76, ++tabIndex);

        _isTypeMaterial.CheckedChanged += IsTypeMaterial_CheckedChanged;
        _isFiguredSpecimen.CheckedChanged += IsFiguredSpecimen_CheckedChanged;

        Name = nameof(TypeSpecimenInformationControl);
        Size = new System.Drawing.Size(
            520,
            _fix_Height ? _Height : y + 8);
        MinimumSize = new System.Drawing.Size(440, 470);

        CalteMex.UI.UserControlHeaderLayoutManager.Normalize(this, SectionTitle);

        ResumeLayout(performLayout: false);
        PerformLayout();
    }

    private void UpdateUiState()
    {
        // Returns when the full form was never built, as in the preview layout.
        if (_isTypeMaterial is null)
            return;

        var available = CalteMex.Licensing.FeatureManager.IsAvailable(CalteMex.Licensing.CalteMexFeature.TypeSpecimenInformation);
        var editable = available && !IsCollectionReadOnly;
        var hasTaxonomicStatus = _isTypeMaterial.Checked || _isFiguredSpecimen.Checked;

        _isTypeMaterial.Enabled = editable;
        _isFiguredSpecimen.Enabled = editable;
        // The status box is enabled only for type material; a figured specimen alone does not
        // enable it.
        _typeStatus.Enabled = editable && _isTypeMaterial.Checked;

        _taxonName.ReadOnly = !editable;
        _nameAuthorship.ReadOnly = !editable;
        _publicationYear.Enabled = editable;
        _publicationReference.ReadOnly = !editable;
        _doi.ReadOnly = !editable;
        _repository.ReadOnly = !editable;
        _publishedCatalogNumber.ReadOnly = !editable;
        _notes.ReadOnly = !editable;
        _btnClear.Enabled = editable;

        // The messages are checked in order: unavailability wins first, then having neither
        // checkbox set, then the explanation shown once either box is checked.
        if (!available)
        {
            _editionNote.Text = "[INSTITUTIONAL] Existing type-specimen data is preserved and shown read-only. Editing requires CalteMex Institutional.";
        }
        else if (!hasTaxonomicStatus)
        {
            _editionNote.Text = "Mark the specimen as type material and/or a published figured specimen, then record the supporting publication metadata.";
        }
        else
        {
            _editionNote.Text = "Type status is kept separate from figured status: publication alone does not make a specimen a nomenclatural type.";
        }
    }

    private void BtnClear_Click(object? sender, System.EventArgs e)
    {
        // ClearSection is passed to the feature UI manager as the action to run, tagged as a
        // Delete entitlement operation.
        CalteMex.UI.FeatureUiManager.Execute(
            this,
            CalteMex.Licensing.CalteMexFeature.TypeSpecimenInformation,
            ClearSection,
            null,
            CalteMex.Licensing.EntitlementOperation.Delete);
    }

    private void ClearSection()
    {
        // The guards are checked again here so the action does nothing without a model, on a
        // read-only collection, or when the feature is unavailable.
        if (Model is null || IsCollectionReadOnly ||
            !CalteMex.Licensing.FeatureManager.IsAvailable(CalteMex.Licensing.CalteMexFeature.TypeSpecimenInformation))
        {
            return;
        }

        // Button2 makes No the default, so pressing Enter does not clear the data.
        var answer = System.Windows.Forms.MessageBox.Show(
            this,
            "Clear all Type Specimen Information for this specimen?\n\nThis does not change the specimen's scientific classification or Identification History.",
            "Clear Type Specimen Information",
            System.Windows.Forms.MessageBoxButtons.YesNo,
            System.Windows.Forms.MessageBoxIcon.Question,
            System.Windows.Forms.MessageBoxDefaultButton.Button2);

        if (answer != System.Windows.Forms.DialogResult.Yes)
            return;

        // The model is cleared first, then the save is queued, then the controls are refreshed so
        // they show the now-empty section.
        Model.TypeSpecimenInformation = null;
        QueueAutoSave();
        RefreshEditorUiFromModel();
    }

    private void AddLabel(string text, int x, int y)
    {
        var label = new System.Windows.Forms.Label
        {
            AutoSize = true,
            Location = new System.Drawing.Point(x, y + 4),
            Text = text
        };
        Controls.Add(label);
    }

    private System.Windows.Forms.TextBox AddTextBox(
        string labelText,
        string name,
        ref int y,
        int labelX,
        int inputX,
        int width,
        int height,
        int tabIndex)
    {
        AddLabel(labelText, labelX, y);

        var textBox = new System.Windows.Forms.TextBox
        {
            Name = name,
            Location = new System.Drawing.Point(inputX, y),
            Size = new System.Drawing.Size(width, height),
            TabIndex = tabIndex
        };
        Controls.Add(textBox);

        // Single-line rows always advance by 32, whatever height was requested.
        y += 32;
        return textBox;
    }

    private System.Windows.Forms.TextBox AddTextArea(
        string labelText,
        string name,
        ref int y,
        int labelX,
        int inputX,
        int width,
        int height,
        int tabIndex)
    {
        AddLabel(labelText, labelX, y);

        var textBox = new System.Windows.Forms.TextBox
        {
            Name = name,
            Location = new System.Drawing.Point(inputX, y),
            Size = new System.Drawing.Size(width, height),
            Multiline = true,
            ScrollBars = System.Windows.Forms.ScrollBars.None,
            TabIndex = tabIndex
        };
        Controls.Add(textBox);

        // Text areas advance by their own height plus a 6-pixel gap; a 58-high area moves y by 64.
        y += height + 6;
        return textBox;
    }

    private static string GetHeaderTitle()
    {
        // A blank edition indicator gives the plain title with no bracketed tag.
        var edition = CalteMex.Licensing.FeatureManager.GetEditionIndicator(
            CalteMex.Licensing.CalteMexFeature.TypeSpecimenInformation);

        return string.IsNullOrWhiteSpace(edition)
            ? "Type Specimen Information"
            : $"Type Specimen Information [{edition}]";
    }

    private static decimal ToNumericValue(int? value)
    {
        // Uses the same 1500 to 2200 range described above, so a null value also gives 0.
        return value is >= 1500 and <= 2200 ? value.Value : 0m;
    }

    private static string? NullIfWhiteSpace(string? value)
    {
        // Non-blank text is returned trimmed, and empty or whitespace-only text becomes null.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private static void SelectTypeStatus(System.Windows.Forms.ComboBox comboBox, string? value)
    {
        // The value is trimmed and compared with each item's text, ignoring case. The first match
        // is selected. With no match, the selection is cleared and the trimmed text is placed in
        // the editable box so it is not lost; a null value clears the box.
        var normalized = value?.Trim() ?? string.Empty;
        var index = -1;

        for (var i = 0; i < comboBox.Items.Count; i++)
        {
            if (string.Equals(comboBox.Items[i]?.ToString(), normalized, StringComparison.OrdinalIgnoreCase))
            {
                index = i;
                break;
            }
        }

        if (index >= 0)
        {
            comboBox.SelectedIndex = index;
            return;
        }

        comboBox.SelectedIndex = -1;
        comboBox.Text = normalized;
    }

    /// <summary>
    /// Ignores the checks made by a refresh, which runs UpdateUiState itself when it ends.
    /// </summary>
    private void IsTypeMaterial_CheckedChanged(object? sender, System.EventArgs e)
    {
        if (!_refreshingUi)
            UpdateUiState();
    }

    /// <summary>
    /// Same guard as the type-material handler, so a refresh triggers only its own single state
    /// update.
    /// </summary>
    private void IsFiguredSpecimen_CheckedChanged(object? sender, System.EventArgs e)
    {
        if (!_refreshingUi)
            UpdateUiState();
    }
}
