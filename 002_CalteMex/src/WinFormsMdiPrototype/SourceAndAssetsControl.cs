/*
 * Builds an editor panel for the SourceAndAssets section of a MuseumSpecimenRecord. The
 * constructor first fixes a settings object, then lays out a title and eight label/text-box rows
 * whose positions, texts and sizes all come from that object. CreateBinder tells the base class
 * how to read the section from a record and how to assign it back. ConfigureBindings ties four of
 * the text boxes to string properties inside the section, while every box reports edits through
 * Generic_TextBox_TextChanged from the base class. Settings are read only while
 * InitializeComponents runs, so they must be in place before that call.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using CalteMex.Entities;

namespace WinFormsMdiPrototype;
//-------------------------------------------------

    public class SourceAndAssetsControl : SectionEditorControlBase<MuseumSpecimenRecord, SourceAndAssets>
                                        , ISaveRequestingEditor<MuseumSpecimenRecord>
                                        , IJsonSectionEditor<MuseumSpecimenRecord>
{
private System.ComponentModel.IContainer components;

private BindingSource   museumSpecimenRecordBindingSource;
private BindingSource   museumSpecimenRecordBindingSource1;
private Label           SectionTitle;
private Label           lbl_SourceType;
private TextBox         val_SourceType;

private Label           lbl_SourceFileName;
private TextBox         val_SourceFileName;

private Label           lbl_SourcePrimaryId;
private TextBox         val_SourcePrimaryId;

private Label           lbl_ImageExtractedFile;
private TextBox         val_ImageExtractedFile;
private Label           lbl_ImageMimeType;
private TextBox         val_ImageMimeType;

private Label           lbl_ImageWidthPx;
private TextBox         val_ImageWidthPx;
private Label           lbl_ImageHeightPx;
private TextBox         val_ImageHeightPx;


private Label           lbl_EducationalComicStrip;
private TextBox         val_EducationalComicStrip;

/// <summary>
/// Holds every layout value and label text; it is not null after construction because
/// ApplySettingsCore substitutes defaults for null.
/// </summary>
private SourceAndAssetsControlSettings _controlSettings;

public override bool IsEditorEnabled => base.IsEditorEnabled;

    public SourceAndAssetsControl(MuseumSpecimenRecord specimenRecord)
    {
        // Must run before InitializeComponents, which dereferences _controlSettings for every
        // font, position and label; passing null installs a fresh default instance.
        ApplySettingsCore(null);
        InitializeComponents();
    }

    private void ApplySettingsCore(SourceAndAssetsControlSettings? e = null)
    {
        _controlSettings    = e ?? new SourceAndAssetsControlSettings(); 
    }

    /// <summary>
    /// Replaces the settings object only; the controls InitializeComponents already positioned
    /// during construction keep their layout and texts.
    /// </summary>
    public void ApplySettings(SourceAndAssetsControlSettings settings)
    {
        ApplySettingsCore(settings);
    }

    /// <summary>
    /// The two lambdas let the base binder fetch the record's SourceAndAssets section and assign a
    /// section back onto the record.
    /// </summary>
    protected override TextBoxBinder<MuseumSpecimenRecord, SourceAndAssets> CreateBinder()
        => new TextBoxBinder<MuseumSpecimenRecord, SourceAndAssets>(
            s => s.SourceAndAssets,
            (s, v) => s.SourceAndAssets = v
        );

    /// <summary>
    /// Each lambda becomes an expression tree whose result is string?.
    /// </summary>
    protected override void ConfigureBindings(TextBoxBinder<MuseumSpecimenRecord, SourceAndAssets> binder)  
    {
            // These four paths reach into the section's Source and Images members; the SourceType,
            // width, height and comic strip boxes receive no binding here.
            binder.Bind(val_SourceFileName,           s => s.Source.FileName);
            binder.Bind(val_SourcePrimaryId,          s => s.Source.PrimaryId);
            binder.Bind(val_ImageExtractedFile,       s => s.Images.ExtractedFile);
            binder.Bind(val_ImageMimeType,            s => s.Images.MimeType);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The container owns both BindingSources, which were constructed with it, so disposing
            // it releases them too.
            components?.Dispose();
        }

        base.Dispose(disposing);
    }

    private void InitializeComponents()
    {
        // Created first because the BindingSources and the SetToolTip call below receive it.
        components                          = new System.ComponentModel.Container();
        
        museumSpecimenRecordBindingSource   = new BindingSource(components);
        museumSpecimenRecordBindingSource1  = new BindingSource(components);
        SectionTitle                        = new Label();
        lbl_SourceType = new Label();
        val_SourceType = new TextBox();
        lbl_SourceFileName = new Label();
        val_SourceFileName = new TextBox();
        lbl_SourcePrimaryId = new Label();
        val_SourcePrimaryId = new TextBox();
        lbl_ImageExtractedFile = new Label();
        val_ImageExtractedFile = new TextBox();
        lbl_ImageMimeType = new Label();
        val_ImageMimeType = new TextBox();
        lbl_ImageWidthPx = new Label();
        val_ImageWidthPx = new TextBox();
        lbl_ImageHeightPx = new Label();
        val_ImageHeightPx = new TextBox();
        lbl_EducationalComicStrip = new Label();
        val_EducationalComicStrip = new TextBox();
        
        ((System.ComponentModel.ISupportInitialize)(museumSpecimenRecordBindingSource)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(museumSpecimenRecordBindingSource1)).BeginInit();
        // Layout is suspended while the rows are added and resumed at the end, so positions are
        // applied in one pass.
        SuspendLayout();

        //  Specimens.Data
        
        museumSpecimenRecordBindingSource.DataSource = typeof(MuseumSpecimenRecord);
        museumSpecimenRecordBindingSource1.DataSource = typeof(MuseumSpecimenRecord);
        
        //  Specimens.Data.SourceAndAssets
        
        SectionTitle.AutoSize   = true;
        SectionTitle.Font       = new Font(_controlSettings.SectionTitleFontFamily, _controlSettings.SectionTitleFontSize);
        // With default settings the title sits 10 px left of the label column at y = 0, since
        // SectionTitleY is never set.
        SectionTitle.Location   = new Point(x_Label_Position + _controlSettings.SectionTitleOffsetX, _controlSettings.SectionTitleY);
        SectionTitle.Name       = _controlSettings.SectionTitleName;
        SectionTitle.Text       = _controlSettings.SectionTitleText;
        SetToolTip(components, SectionTitle, SectionTitle.Name);

        int       xLabel            = x_Label_Position;
        // Value boxes start ValueLeftOffsetFromLabel to the right of the labels, which is 110 px
        // with default settings.
        int       xValue            = _controlSettings.ValueLeftOffsetFromLabel + x_Label_Position;
        // y is the layout cursor; AddRow captures it and moves it down, so the order of the AddRow
        // calls below fixes the vertical order of the rows.
        int       y                 = _controlSettings.StartY;
        int       row               = _controlSettings.RowHeight;

        var valueSize = new Size(_controlSettings.ValueWidth, _controlSettings.ValueHeight);

        // ---- Helper to make label+value rows consistently ----
        void AddRow(Label lbl, TextBox val,
                    string labelText, int tabIndex,
                    bool multiline = false, int multilineHeightOverride = 27)
        {
            lbl.AutoSize = true;
            lbl.Location = new Point(xLabel, y);
            lbl.Text = labelText;

            // ValueControlOffsetY is -2 by default, so each box starts 2 px above its label's top.
            val.Location = new Point(xValue, y + _controlSettings.ValueControlOffsetY);
            // Single-line rows use the shared valueSize; multiline rows keep the same width but
            // take their own height.
            val.Size = multiline ? new Size(valueSize.Width, multilineHeightOverride) : valueSize;
            val.TabIndex = tabIndex;
            val.Multiline = multiline;
            // Every box gets the same handler, so edits in unbound boxes reach the base class just
            // as edits in bound ones do.
            val.TextChanged += Generic_TextBox_TextChanged;

            Controls.Add(lbl);
            Controls.Add(val);

            // advance layout cursor
            y += multiline ? multilineHeightOverride + _controlSettings.MultilineExtraSpacing : row;
        }

        // With default settings the rows land at y = 50, 82, 150, 182, 250, 282, 314 and 346:
        // single rows advance 32, and each of the three multiline rows advances its 60 px height
        // plus 8. Tab order runs 1 to 8 in the same order.
        AddRow(lbl_SourceType,          val_SourceType,           _controlSettings.SourceTypeLabel,              1);
        AddRow(lbl_SourceFileName,      val_SourceFileName,       _controlSettings.SourceFileNameLabel,          2,  multiline: true,  multilineHeightOverride: _controlSettings.SourceFileNameHeight);
        AddRow(lbl_SourcePrimaryId,     val_SourcePrimaryId,      _controlSettings.SourcePrimaryIdLabel,         3);

        AddRow(lbl_ImageExtractedFile,  val_ImageExtractedFile,   _controlSettings.ImageExtractedFileLabel,      4,  multiline: true,  multilineHeightOverride: _controlSettings.ImageExtractedFileHeight);
        AddRow(lbl_ImageMimeType,       val_ImageMimeType,        _controlSettings.ImageMimeTypeLabel,           5);
        AddRow(lbl_ImageWidthPx,        val_ImageWidthPx,         _controlSettings.ImageWidthPxLabel,            6);
        AddRow(lbl_ImageHeightPx,       val_ImageHeightPx,        _controlSettings.ImageHeightPxLabel,           7);
        AddRow(lbl_EducationalComicStrip, val_EducationalComicStrip,_controlSettings.EducationalComicStripLabel,   8,  multiline: true,  multilineHeightOverride: _controlSettings.EducationalComicStripHeight);

        Controls.Add(SectionTitle);
        Name = _controlSettings.ControlName;

        // Unless _fix_Height selects the fixed _Height, the control ends at the cursor plus
        // ControlBottomPadding: with default settings that is 346 + 60 + 8 + 1 = 415 px tall and
        // 520 px wide.
        Size = new Size(_controlSettings.ControlWidth, _fix_Height? _Height : (y + _controlSettings.ControlBottomPadding));

        ((System.ComponentModel.ISupportInitialize)(museumSpecimenRecordBindingSource)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(museumSpecimenRecordBindingSource1)).EndInit();
        // false skips an immediate layout pass because PerformLayout follows directly.
        ResumeLayout(false);
        PerformLayout();
    }
}
