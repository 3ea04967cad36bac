/*
 * Edits the verbatim original-label section of a museum specimen record in a WinForms user
 * control, choosing one of two layouts once at construction: a preview panel when the feature is
 * preview-only, or a full set of text boxes. RefreshEditorUiFromModel copies the section into the
 * boxes while a flag is set, so SyncCustomUiStateToSection ignores those writes.
 * SyncCustomUiStateToSection later rebuilds the section from the boxes and stores it only when it
 * has content. ApplyReadOnlyState locks or unlocks the fields from feature availability and the
 * collection's read-only flag, and it runs after each refresh and each read-only change. Clearing
 * is gated by the feature, asks for confirmation, then queues an autosave and refreshes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using CalteMex.Entities;
using CalteMex.Licensing;
using CalteMex.UI;
using FreePreview;

namespace WinFormsMdiPrototype;

public sealed class VerbatimOriginalLabelInformationControl : SectionEditorControlBase<MuseumSpecimenRecord, VerbatimOriginalLabelInformation>, ISaveRequestingEditor<MuseumSpecimenRecord>, IJsonSectionEditor<MuseumSpecimenRecord>
{
   private System.ComponentModel.IContainer components;
   private Label SectionTitle;
   private Label _editionNote;
   private TextBox _originalIdentification;
   private TextBox _originalLocality;
   private TextBox _originalGeologicalContext;
   private TextBox _originalCoordinates;
   private TextBox _originalCollectionDate;
   private TextBox _originalCollector;
   private TextBox _originalFieldCatalogNumber;
   private TextBox _labelTranscription;
   private TextBox _remarks;
   private Button _btnClear;
   /// <summary>
   /// True only while RefreshEditorUiFromModel writes into the boxes; it makes
   /// SyncCustomUiStateToSection return early and IsEditorEnabled report false.
   /// </summary>
   private bool _refreshingUi;

   /// <summary>
   /// Fixed at construction; in preview mode only the title and preview panel are created, so every
   /// text box field and the clear button stay null.
   /// </summary>
   private readonly bool _useReducedFreePreview;
   private FreePreviewPanel? _freePreview;
   /// <summary>
   /// Preview mode, an in-progress refresh or an unavailable feature each disable the editor, on
   /// top of whatever the base class decides.
   /// </summary>
   public override bool IsEditorEnabled =>
      !_useReducedFreePreview
      && !_refreshingUi
      && base.IsEditorEnabled
      && FeatureManager.IsAvailable(CalteMexFeature.VerbatimOriginalLabelInformation);

   public VerbatimOriginalLabelInformationControl(MuseumSpecimenRecord specimenRecord)
   {
      _useReducedFreePreview = PreviewAccess.IsPreviewOnly(CalteMexFeature.VerbatimOriginalLabelInformation);
      if (_useReducedFreePreview)
         InitializeReducedPreviewComponent();
      else
         InitializeComponent();
      // A null record is replaced by an empty one, so the editor is always given a model.
      SetModel(specimenRecord ?? new MuseumSpecimenRecord());
   }

   protected override TextBoxBinder<MuseumSpecimenRecord, VerbatimOriginalLabelInformation> CreateBinder()
   {
      return new TextBoxBinder<MuseumSpecimenRecord, VerbatimOriginalLabelInformation>(
         static parent => parent.VerbatimOriginalLabelInformation,
         static (parent, section) => parent.VerbatimOriginalLabelInformation = section);
   }

   protected override void ConfigureBindings(TextBoxBinder<MuseumSpecimenRecord, VerbatimOriginalLabelInformation> binder)
   {
      // Maintained explicitly by SyncCustomUiStateToSection.
   }

   protected override VerbatimOriginalLabelInformation? GetSectionOrNull() => Model?.VerbatimOriginalLabelInformation;

   protected override VerbatimOriginalLabelInformation GetOrCreateSection()
   {
      // With no model there is nothing to attach to, so null is returned despite the non-nullable
      // signature.
      if (Model == null) return null!;

      Model.VerbatimOriginalLabelInformation ??= new VerbatimOriginalLabelInformation();
      return Model.VerbatimOriginalLabelInformation;
   }

   protected override void RefreshEditorUiFromModel()
   {
      // In the designer the refresh is skipped.
      if (System.ComponentModel.LicenseManager.UsageMode == System.ComponentModel.LicenseUsageMode.Designtime)
         return;

      if (_useReducedFreePreview)
      {
         // The preview panel receives the section as is, including null when the record has none.
         _freePreview?.ShowObject(GetSectionOrNull());
         return;
      }

      _refreshingUi = true;
      try
      {
         var section = GetSectionOrNull();
         // Normalizing first means the boxes show the same cleaned values that a later save would
         // produce.
         section?.Normalize();

         _originalIdentification.Text = section?.OriginalIdentification ?? string.Empty;
         _originalLocality.Text = section?.OriginalLocality ?? string.Empty;
         _originalGeologicalContext.Text = section?.OriginalGeologicalContext ?? string.Empty;
         _originalCoordinates.Text = section?.OriginalCoordinates ?? string.Empty;
         _originalCollectionDate.Text = section?.OriginalCollectionDate ?? string.Empty;
         _originalCollector.Text = section?.OriginalCollector ?? string.Empty;
         _originalFieldCatalogNumber.Text = section?.OriginalFieldCatalogNumber ?? string.Empty;
         _labelTranscription.Text = section?.LabelTranscription ?? string.Empty;
         _remarks.Text = section?.Remarks ?? string.Empty;

         ApplyReadOnlyState();
      }
      finally
      {
         // The finally block clears the flag even if a text setter throws, so later edits are not
         // silently ignored.
         _refreshingUi = false;
      }
   }

   protected override void SyncCustomUiStateToSection()
   {
      if (_refreshingUi || Model == null || !FeatureManager.IsAvailable(CalteMexFeature.VerbatimOriginalLabelInformation))
         return;

      // Each field is trimmed and blank becomes null, e.g. "  Hill 3 " becomes "Hill 3" and "   "
      // becomes null. LabelTranscription is kept exactly as typed unless it is all whitespace,
      // which preserves its line breaks and inner spacing.
      var section = new VerbatimOriginalLabelInformation
      {
         OriginalIdentification = Normalize(_originalIdentification.Text),
         OriginalLocality = Normalize(_originalLocality.Text),
         OriginalGeologicalContext = Normalize(_originalGeologicalContext.Text),
         OriginalCoordinates = Normalize(_originalCoordinates.Text),
         OriginalCollectionDate = Normalize(_originalCollectionDate.Text),
         OriginalCollector = Normalize(_originalCollector.Text),
         OriginalFieldCatalogNumber = Normalize(_originalFieldCatalogNumber.Text),
         LabelTranscription = string.IsNullOrWhiteSpace(_labelTranscription.Text) ? null : _labelTranscription.Text,
         Remarks = Normalize(_remarks.Text)
      };
      section.Normalize();
      // A section with no content is stored as null, so emptied boxes remove the section instead
      // of saving an empty object.
      Model.VerbatimOriginalLabelInformation = section.HasContent ? section : null;
   }

   protected override void OnCollectionReadOnlyChanged(bool isReadOnly)
   {
      base.OnCollectionReadOnlyChanged(isReadOnly);
      if (!_useReducedFreePreview)
         ApplyReadOnlyState();
   }

   protected override void Dispose(bool disposing)
   {
      // The components container is only created by the full layout, hence the null-conditional
      // call.
      if (disposing)
         components?.Dispose();
      base.Dispose(disposing);
   }

   /// <summary>
   /// Builds the preview-only layout with a fixed "[PRO]" title and a panel that stretches with the
   /// control; no tooltip container is created.
   /// </summary>
   private void InitializeReducedPreviewComponent()
   {
      SuspendLayout();
      SectionTitle = new Label
      {
         AutoSize = true,
         Font = new Font("Segoe UI", 20f),
         Location = new Point(x_Label_Position - 10, 0),
         Name = nameof(VerbatimOriginalLabelInformation),
         Text = "Verbatim Original Label Information [PRO]"
      };
      Controls.Add(SectionTitle);

      _freePreview = new FreePreviewPanel(CalteMexFeature.VerbatimOriginalLabelInformation)
      {
         Location = new Point(0, 42),
         Size = new Size(520, 390),
         Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom
      };
      Controls.Add(_freePreview);

      Name = "VerbatimOriginalLabelInformationControl";
      Size = new Size(520, 440);
      MinimumSize = new Size(440, 320);
      UserControlHeaderLayoutManager.Normalize(this, SectionTitle);
      ResumeLayout(false);
      PerformLayout();
   }

   /// <summary>
   /// Rows are stacked by passing y by reference: a single-line row adds 32 and a multi-line row
   /// adds its height plus 6. Starting at 86, the nine rows end at y = 562, so the height is 570
   /// unless _fix_Height selects _Height.
   /// </summary>
   private void InitializeComponent()
   {
      components = new System.ComponentModel.Container();
      SuspendLayout();

      SectionTitle = new Label
      {
         AutoSize = true,
         Font = new Font("Segoe UI", 20f),
         Location = new Point(x_Label_Position - 10, 0),
         Name = nameof(VerbatimOriginalLabelInformation),
         Text = BuildSectionTitle()
      };
      Controls.Add(SectionTitle);
      SetToolTip(components, SectionTitle, SectionTitle.Name);
      _btnClear = new Button
      {
         Name = "btnClearVerbatimOriginalLabelInformation",
         Text = "Clear",
         AutoSize = false,
         Size = new Size(70, 30),
         Location = new Point(400, 6),
         Anchor = AnchorStyles.Top | AnchorStyles.Right,
         AccessibleName = "Clear Verbatim / Original Label Information"
      };
      _btnClear.Click += OnClearButtonClick;
      Controls.Add(_btnClear);
      UserControlHeaderButtonStyleManager.ApplyToTitleBar(_btnClear, SectionTitle);

      _editionNote = new Label
      {
         Name = "lblVerbatimOriginalLabelEditionNote",
         AutoSize = false,
         Location = new Point(8, 40),
         Size = new Size(504, 40),
         ForeColor = SystemColors.GrayText,
         Text = "Preserve what the original label or source actually said; keep normalized values in the regular CalteMex panels."
      };
      Controls.Add(_editionNote);

      int labelX = x_Label_Position;
      int controlX = x_Label_Position + 158;
      int y = 86;
      int tabIndex = 0;
      _originalIdentification = AddSingleLine("Original identification", "txtVerbatimOriginalIdentification", ref y, labelX, controlX, 334, 27, ++tabIndex);
      _originalLocality = AddMultiLine("Original locality", "txtVerbatimOriginalLocality", ref y, labelX, controlX, 334, 52, ++tabIndex);
      _originalGeologicalContext = AddMultiLine("Original geological context", "txtVerbatimOriginalGeologicalContext", ref y, labelX, controlX, 334, 52, ++tabIndex);
      _originalCoordinates = AddSingleLine("Original coordinates", "txtVerbatimOriginalCoordinates", ref y, labelX, controlX, 334, 27, ++tabIndex);
      _originalCollectionDate = AddSingleLine("Original collection date", "txtVerbatimOriginalCollectionDate", ref y, labelX, controlX, 334, 27, ++tabIndex);
      SetToolTipControl(components, _originalCollectionDate, "Keep the original wording, including approximate values such as 'Summer 1968' or 'May 1921?'.");
      _originalCollector = AddSingleLine("Original collector", "txtVerbatimOriginalCollector", ref y, labelX, controlX, 334, 27, ++tabIndex);
      _originalFieldCatalogNumber = AddSingleLine("Original field / catalogue #", "txtVerbatimOriginalFieldCatalogNumber", ref y, labelX, controlX, 334, 27, ++tabIndex);
      _labelTranscription = AddMultiLine("Label transcription", "txtVerbatimLabelTranscription", ref y, labelX, controlX, 334, 112, ++tabIndex);
      SetToolTipControl(components, _labelTranscription, "Transcribe the label as faithfully as possible. CalteMex preserves line breaks and internal spacing in this field.");
      _remarks = AddMultiLine("Remarks", "txtVerbatimOriginalLabelRemarks", ref y, labelX, controlX, 334, 76, ++tabIndex);

      Name = "VerbatimOriginalLabelInformationControl";
      Size = new Size(520, _fix_Height ? _Height : y + 8);
      MinimumSize = new Size(440, 560);
      UserControlHeaderLayoutManager.Normalize(this, SectionTitle);
      ResumeLayout(false);
      PerformLayout();
   }

   private void ApplyReadOnlyState()
   {
      // In preview mode the text boxes were never created, so there is nothing to update.
      if (_originalIdentification == null)
         return;

      bool licensed = FeatureManager.IsAvailable(CalteMexFeature.VerbatimOriginalLabelInformation);
      // Editing needs both an available feature and a writable collection; an unavailable feature
      // still shows existing data, just read-only.
      bool editable = licensed && !IsCollectionReadOnly;
      foreach (var textBox in new[]
      {
         _originalIdentification, _originalLocality, _originalGeologicalContext, _originalCoordinates,
         _originalCollectionDate, _originalCollector, _originalFieldCatalogNumber, _labelTranscription, _remarks
      })
      {
         textBox.ReadOnly = !editable;
      }

      _btnClear.Enabled = editable;
      _editionNote.Text = licensed
         ? "Preserve the wording from the original label, field card, catalogue, or historical source. Normalized values remain in the regular specimen panels."
         : "[PRO] Existing verbatim/original-label data is preserved and shown read-only. Editing requires CalteMex Pro or Institutional.";
   }

   private void ClearSection()
   {
      // The same gates as the button are rechecked so the method does nothing for a read-only
      // collection or unavailable feature.
      if (Model == null || IsCollectionReadOnly || !FeatureManager.IsAvailable(CalteMexFeature.VerbatimOriginalLabelInformation))
         return;

      // Button2 makes "No" the default, so pressing Enter does not clear the data.
      DialogResult result = MessageBox.Show(
         this,
         "Clear all Verbatim / Original Label Information for this specimen?\n\nThis does not change the normalized locality, scientific classification, geological context, acquisition data, or Identification History.",
         "Clear Verbatim / Original Label Information",
         MessageBoxButtons.YesNo,
         MessageBoxIcon.Question,
         MessageBoxDefaultButton.Button2);
      if (result != DialogResult.Yes)
         return;

      // Only this section is removed; the record's other sections are left as they are. The
      // autosave is queued before the refresh empties the boxes and reapplies read-only state.
      Model.VerbatimOriginalLabelInformation = null;
      QueueAutoSave();
      RefreshEditorUiFromModel();
   }

   private void AddLabel(string text, int x, int y)
   {
      // The 4-pixel offset lines the label text up with the text box beside it.
      Controls.Add(new Label { AutoSize = true, Location = new Point(x, y + 4), Text = text });
   }

   private TextBox AddSingleLine(string label, string name, ref int y, int labelX, int controlX, int width, int height, int tabIndex)
   {
      AddLabel(label, labelX, y);
      var textBox = new TextBox
      {
         Name = name,
         Location = new Point(controlX, y),
         Size = new Size(width, height),
         TabIndex = tabIndex
      };
      Controls.Add(textBox);
      // Single-line rows advance a fixed 32 pixels regardless of the height argument.
      y += 32;
      return textBox;
   }

   private TextBox AddMultiLine(string label, string name, ref int y, int labelX, int controlX, int width, int height, int tabIndex)
   {
      AddLabel(label, labelX, y);
      var textBox = new TextBox
      {
         Name = name,
         Location = new Point(controlX, y),
         Size = new Size(width, height),
         Multiline = true,
         ScrollBars = ScrollBars.None,
         TabIndex = tabIndex
      };
      Controls.Add(textBox);
      // Multi-line rows advance by their own height plus a 6-pixel gap.
      y += height + 6;
      return textBox;
   }

   private static string BuildSectionTitle()
   {
      string edition = FeatureManager.GetEditionIndicator(CalteMexFeature.VerbatimOriginalLabelInformation);
      // The edition suffix is added only when the indicator is non-blank, e.g. "Verbatim /
      // Original Label Information [Pro]" versus the bare title.
      return string.IsNullOrWhiteSpace(edition)
         ? "Verbatim / Original Label Information"
         : $"Verbatim / Original Label Information [{edition}]";
   }

   /// <summary>
   /// Shared by most fields: whitespace-only or null input becomes null, and anything else is
   /// trimmed at both ends.
   /// </summary>
   private static string? Normalize(string? value) => string.IsNullOrWhiteSpace(value) ? null : value!.Trim();

   /// <summary>
   /// The click is routed through FeatureUiManager.Execute as a Delete operation, which receives
   /// ClearSection to run.
   /// </summary>
   private void OnClearButtonClick(object? sender, EventArgs e) =>
      FeatureUiManager.Execute(this, CalteMexFeature.VerbatimOriginalLabelInformation, ClearSection, operation: EntitlementOperation.Delete);
}
