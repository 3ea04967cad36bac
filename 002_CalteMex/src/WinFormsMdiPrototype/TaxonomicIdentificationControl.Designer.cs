using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.UI;
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using TaxonomyImpact;

namespace WinFormsMdiPrototype
{
    public class TaxonomicIdentificationControl :
    SectionEditorControlBase<MuseumSpecimenRecord, TaxonomicIdentification>,
    ISaveRequestingEditor<MuseumSpecimenRecord>,
    IJsonSectionEditor<MuseumSpecimenRecord>
    {
        private readonly TextBoxBinder<MuseumSpecimenRecord, TaxonomicIdentification> _binder;
        private System.ComponentModel.IContainer components;

        private readonly System.Windows.Forms.Timer _saveTimer = new()
        {
            Interval = 400
        };

        private System.Windows.Forms.BindingSource museumSpecimenRecordBindingSource;
        private System.Windows.Forms.BindingSource museumSpecimenRecordBindingSource1;
        private System.Windows.Forms.Label SectionTitle;
        private System.Windows.Forms.Button btn_VerifyWithWoRms;
        private System.Windows.Forms.Label lbl_Text;
        private System.Windows.Forms.TextBox val_Text;
        private System.Windows.Forms.Label lbl_AttributionSupportedBy;
        private System.Windows.Forms.TextBox val_AttributionSupportedBy;
        private System.Windows.Forms.Label lbl_SpeciesLevelRequires;
        private System.Windows.Forms.TextBox val_SpeciesLevelRequires;
        private TaxonomicIdentificationControlSettings _controlSettings;
        public override bool IsEditorEnabled => base.IsEditorEnabled;

        /// <summary>
        /// Initializes a new instance of the taxonomic identification editor.
        /// </summary>
        /// <param name="specimenRecord">The museum specimen record.</param>
        public TaxonomicIdentificationControl(MuseumSpecimenRecord specimenRecord)
        {
            ApplyControlSettings();
            InitializeComponent();
            ConfigureUserControl();
        }

        private void ApplyControlSettings(TaxonomicIdentificationControlSettings settings = null)
        {
            _controlSettings = settings ?? new TaxonomicIdentificationControlSettings();
        }

        public void ApplySettings(TaxonomicIdentificationControlSettings settings)
        {
            ApplyControlSettings(settings);
            RefreshLayoutFromSettings();
        }

        private void RefreshLayoutFromSettings()
        {
            SuspendLayout();
            SectionTitle.Font = new System.Drawing.Font(_controlSettings.SectionTitleFontFamily, _controlSettings.SectionTitleFontSize);
            SectionTitle.Location = new System.Drawing.Point(x_Label_Position + _controlSettings.SectionTitleOffsetX, _controlSettings.SectionTitleY);
            SectionTitle.Name = _controlSettings.SectionTitleName;
            SectionTitle.Text = _controlSettings.SectionTitleText;
            LayoutCursor sLayout;
            sLayout.xLabel = x_Label_Position;
            sLayout.xValue = _controlSettings.ValueLeftOffsetFromLabel + x_Label_Position;
            sLayout.y = _controlSettings.StartY;
            sLayout.row = _controlSettings.RowHeight;
            sLayout.valueSize = new System.Drawing.Size(_controlSettings.ValueWidth, _controlSettings.ValueHeight);
            AddFieldRow(lbl_Text, val_Text, _controlSettings.TextLabel, 1, true, _controlSettings.TextHeight, ref sLayout);
            AddFieldRow(lbl_AttributionSupportedBy, val_AttributionSupportedBy, _controlSettings.AttributionSupportedByLabel, 2, true, _controlSettings.AttributionSupportedByHeight, ref sLayout);
            AddFieldRow(lbl_SpeciesLevelRequires, val_SpeciesLevelRequires, _controlSettings.SpeciesLevelRequiresLabel, 3, true, _controlSettings.SpeciesLevelRequiresHeight, ref sLayout);
            Name = _controlSettings.ControlName;
            Size = new System.Drawing.Size(_controlSettings.ControlWidth, _fix_Height ? _Height : sLayout.y + _controlSettings.ControlBottomPadding);
            UserControlHeaderLayoutManager.Normalize(this, SectionTitle);
            ResumeLayout(false);
            PerformLayout();
        }

        protected override TextBoxBinder<MuseumSpecimenRecord, TaxonomicIdentification> CreateBinder() =>
            new TextBoxBinder<MuseumSpecimenRecord, TaxonomicIdentification>(GetIdentification, SetIdentification);

        private static TaxonomicIdentification GetIdentification(MuseumSpecimenRecord specimen) =>
            specimen.TaxonomyAndIdentification?.TaxonomicIdentification;

        private static void SetIdentification(MuseumSpecimenRecord specimen, TaxonomicIdentification identification)
        {
            specimen.TaxonomyAndIdentification ??= new TaxonomyAndIdentification();
            specimen.TaxonomyAndIdentification.TaxonomicIdentification = identification;
        }

        protected override void ConfigureBindings(TextBoxBinder<MuseumSpecimenRecord, TaxonomicIdentification> binder)
        {
            binder.Bind(val_Text, static s => s.Text);
            binder.Bind(val_AttributionSupportedBy, static s => s.AttributionSupportedBy);
            binder.Bind(val_SpeciesLevelRequires, static s => s.SpeciesLevelRequires);
        }
        #region Generated Code
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                components?.Dispose();
            }
            base.Dispose(disposing);
        }

        private static string NormalizeText(string value)
        {
            return (value ?? string.Empty).Trim();
        }

        private void ConfigureUserControl()
        {
            WireButtonClicks();
            WireGlobalControlEvents();
        }

        private void WireButtonClicks()
        {
            btn_VerifyWithWoRms.Click -= BtnVerifyWithWoRms_Click;
            btn_VerifyWithWoRms.Click += BtnVerifyWithWoRms_Click;
            CollectionReadOnlyUi.MarkViewOnly(btn_VerifyWithWoRms);
            SetToolTipControl(components, btn_VerifyWithWoRms, "Verify the specimen's current scientific classification against WoRMS. This is read-only and does not change the specimen.");
        }

        private void WireGlobalControlEvents()
        {
            SectionTitle.BackColorChanged += SectionTitle_BackColorChanged;
            SectionTitle.ForeColorChanged += SectionTitle_ForeColorChanged;

            FeatureUiManager.MarkButton(btn_VerifyWithWoRms, CalteMex.Licensing.CalteMexFeature.WormsIntegration);
            SectionTitle_ColorChanged();
            UserControlHeaderLayoutManager.Normalize(this, SectionTitle);
        }

        private void SectionTitle_BackColorChanged(object sender, EventArgs e)
        {
            SectionTitle_ColorChanged();
        }

        private void SectionTitle_ForeColorChanged(object sender, EventArgs e)
        {
            SectionTitle_ColorChanged();
        }

        private void SectionTitle_ColorChanged()
        {
            if (btn_VerifyWithWoRms == null || btn_VerifyWithWoRms.IsDisposed)
                return;

            if (SectionTitle == null || SectionTitle.IsDisposed)
                return;

            UserControlHeaderButtonStyleManager.ApplyToTitleBar(btn_VerifyWithWoRms, SectionTitle);
            var buttonWidth = CalteMex.Licensing.FeatureManager.ShouldShowEditionIndicator(CalteMex.Licensing.CalteMexFeature.WormsIntegration)
                ? 168
                : 128;
            btn_VerifyWithWoRms.Size = new System.Drawing.Size(buttonWidth, 30);
        }

        private void BtnVerifyWithWoRms_Click(object sender, EventArgs e)
        {
            if (Model == null)
            {
                System.Windows.Forms.MessageBox.Show(
                    this.FindForm(),
                    "No specimen is currently loaded.",
                    "Verify with WoRMS",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            FeatureUiManager.Execute(
                this.FindForm(),
                CalteMex.Licensing.CalteMexFeature.WormsIntegration,
                () => ShowWormsVerificationDialog(Model),
                () => ShowWormsVerificationDialog(Model),
                CalteMex.Licensing.EntitlementOperation.View);
        }

        private void ShowWormsVerificationDialog(MuseumSpecimenRecord specimen)
        {
            using var dialog = new VerifyTaxonomyForm(specimen);
            dialog.ShowDialog(this.FindForm());
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            museumSpecimenRecordBindingSource = new System.Windows.Forms.BindingSource(components);
            museumSpecimenRecordBindingSource1 = new System.Windows.Forms.BindingSource(components);
            SectionTitle = new System.Windows.Forms.Label();
            btn_VerifyWithWoRms = new System.Windows.Forms.Button();
            lbl_Text = new System.Windows.Forms.Label();
            val_Text = new System.Windows.Forms.TextBox();
            lbl_AttributionSupportedBy = new System.Windows.Forms.Label();
            val_AttributionSupportedBy = new System.Windows.Forms.TextBox();
            lbl_SpeciesLevelRequires = new System.Windows.Forms.Label();
            val_SpeciesLevelRequires = new System.Windows.Forms.TextBox();
            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource).BeginInit();
            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource1).BeginInit();
            SuspendLayout();
            // 
            // museumSpecimenRecordBindingSource
            // 
            museumSpecimenRecordBindingSource.DataSource = typeof(MuseumSpecimenRecord);
            // 
            // museumSpecimenRecordBindingSource1
            // 
            museumSpecimenRecordBindingSource1.DataSource = typeof(MuseumSpecimenRecord);
            // 
            // SectionTitle
            // 
            SectionTitle.AutoSize = true;
            SectionTitle.Font = new System.Drawing.Font(_controlSettings.SectionTitleFontFamily, _controlSettings.SectionTitleFontSize);
            SectionTitle.Location = new System.Drawing.Point(x_Label_Position + _controlSettings.SectionTitleOffsetX, _controlSettings.SectionTitleY);
            SectionTitle.Name = _controlSettings.SectionTitleName;
            SectionTitle.Text = _controlSettings.SectionTitleText;
            SetToolTip(components, SectionTitle, SectionTitle.Name);
            btn_VerifyWithWoRms.AccessibleName = "Verify taxonomic identification with WoRMS";
            btn_VerifyWithWoRms.AutoSize = false;
            btn_VerifyWithWoRms.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            btn_VerifyWithWoRms.Location = new System.Drawing.Point(370, 6);
            btn_VerifyWithWoRms.Name = "btnVerifyTaxonomicIdentificationWithWoRms";
            btn_VerifyWithWoRms.Size = new System.Drawing.Size(128, 30);
            btn_VerifyWithWoRms.TabStop = false;
            btn_VerifyWithWoRms.Text = "Verify with WoRMS";
            Controls.Add(btn_VerifyWithWoRms);
            LayoutCursor sLayout;
            sLayout.xLabel = x_Label_Position;
            sLayout.xValue = _controlSettings.ValueLeftOffsetFromLabel + x_Label_Position;
            sLayout.y = _controlSettings.StartY;
            sLayout.row = _controlSettings.RowHeight;
            sLayout.valueSize = new System.Drawing.Size(_controlSettings.ValueWidth, _controlSettings.ValueHeight);
            AddFieldRow(lbl_Text, val_Text, _controlSettings.TextLabel, 1, true, _controlSettings.TextHeight, ref sLayout);
            AddFieldRow(lbl_AttributionSupportedBy, val_AttributionSupportedBy, _controlSettings.AttributionSupportedByLabel, 2, true, _controlSettings.AttributionSupportedByHeight, ref sLayout);
            AddFieldRow(lbl_SpeciesLevelRequires, val_SpeciesLevelRequires, _controlSettings.SpeciesLevelRequiresLabel, 3, true, _controlSettings.SpeciesLevelRequiresHeight, ref sLayout);
            Controls.Add(SectionTitle);
            Name = _controlSettings.ControlName;
            Size = new System.Drawing.Size(_controlSettings.ControlWidth, _fix_Height ? _Height : sLayout.y + _controlSettings.ControlBottomPadding);
            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource).EndInit();
            ((System.ComponentModel.ISupportInitialize)museumSpecimenRecordBindingSource1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        private void AddFieldRow(System.Windows.Forms.Label label, System.Windows.Forms.TextBox valueControl, string text, int tabIndex, bool multiline, int multilineHeight, ref LayoutCursor layout)
        {
            label.AutoSize = true;
            label.Location = new System.Drawing.Point(layout.xLabel, layout.y);
            label.Text = NormalizeText(text);
            valueControl.Location = new System.Drawing.Point(layout.xValue, layout.y + _controlSettings.ValueControlOffsetY);
            valueControl.Size = multiline ? new System.Drawing.Size(layout.valueSize.Width, multilineHeight) : layout.valueSize;
            valueControl.TabIndex = tabIndex;
            valueControl.Multiline = multiline;
            valueControl.ScrollBars = _controlSettings.TextBoxScrollBars;
            valueControl.TextChanged -= Generic_TextBox_TextChanged;
            valueControl.TextChanged += Generic_TextBox_TextChanged;
            Controls.Add(label);
            Controls.Add(valueControl);
            layout.y += multiline ? multilineHeight + _controlSettings.MultilineExtraSpacing : layout.row;
        }

        private struct LayoutCursor
        {
            public int xLabel;
            public int y;
            public int xValue;
            public System.Drawing.Size valueSize;
            public int row;
        }
        #endregion
    }
}
