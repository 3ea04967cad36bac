/*
 * Builds the taxonomy section's child controls in code, positions them down a single column from
 * values in _runtimeSettings, and sizes the control to fit what it placed. BuildLayout creates
 * every control, then passes one ColumnLayout cursor by ref through LayoutRankRow and
 * LayoutLabelAndValue; each helper places one row and advances the cursor's Top, so the order of
 * those calls is the on-screen order. The rank handlers form a cascade: a change at one rank
 * refreshes the option list of the rank below it, unless _updatingHierarchy is set. Certainty and
 * percent handlers forward to TaxonFreeTextChanged or ScheduleSaveIfResolved.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using CalteMex.Entities;
using System.Text.Json;
using System.Windows.Forms.VisualStyles;
using CalteMex.Taxonomy;
using System.Net.Http;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using CalteMex.UI;

namespace WinFormsMdiPrototype
{
    public partial class ScientificClassificationControl : SectionEditorControlBase<MuseumSpecimenRecord, CalteMex.Entities.ScientificClassification>, ISaveRequestingEditor<MuseumSpecimenRecord>, IJsonSectionEditor<MuseumSpecimenRecord>
    {
        /// <summary>
        /// Creates and places every child control, then sets the control's own Size from how far
        /// the rows reached. The steps run in a fixed order: create, BeginInit, SuspendLayout,
        /// configure and add, size, EndInit, then resume layout. The BeginInit and EndInit lists
        /// name the same eighteen components.
        /// </summary>
        private void BuildLayout()
        {
            // The cursor starts from default and is passed by ref to the row helpers, so each
            // helper's change to Top carries over to the next call.
            ColumnLayout layout = default;
            layout.Owner = this;
            // Both binding sources are constructed with this container, so the container holds
            // them.
            components = new Container();
            museumSpecimenRecordBindingSource = new BindingSource(components);
            museumSpecimenRecordBindingSource1 = new BindingSource(components);
            SectionTitle = new Label();
            txtTaxonQuickSearch = new TextBox();
            _taxonSuggestionList = new ListBox();
            btnTaxonSearch = new Button();
            chk_FreeTextMode = new CheckBox();
            lbl_Kingdom = new Label();
            val_Kingdom = new ComboBox();
            txt_Kingdom = new TextBox();
            picWarn_Kingdom = new PictureBox();
            val_KingdomCertainty = new CertaintyBox();
            lbl_KingdomCertaintyPct = new Label();
            lbl_Phylum = new Label();
            val_Phylum = new ComboBox();
            txt_Phylum = new TextBox();
            picWarn_Phylum = new PictureBox();
            val_PhylumCertainty = new CertaintyBox();
            lbl_PhylumCertaintyPct = new Label();
            lbl_Class = new Label();
            val_Class = new ComboBox();
            txt_Class = new TextBox();
            picWarn_Class = new PictureBox();
            val_ClassCertainty = new CertaintyBox();
            lbl_ClassCertaintyPct = new Label();
            lbl_Order = new Label();
            val_Order = new ComboBox();
            txt_Order = new TextBox();
            picWarn_Order = new PictureBox();
            val_OrderCertainty = new CertaintyBox();
            lbl_OrderCertaintyPct = new Label();
            lbl_Family = new Label();
            val_Family = new ComboBox();
            txt_Family = new TextBox();
            picWarn_Family = new PictureBox();
            val_FamilyCertainty = new CertaintyBox();
            lbl_FamilyCertaintyPct = new Label();
            lbl_Genus = new Label();
            val_Genus = new ComboBox();
            txt_Genus = new TextBox();
            picWarn_Genus = new PictureBox();
            val_GenusCertainty = new CertaintyBox();
            lbl_GenusCertaintyPct = new Label();
            lbl_Species = new Label();
            val_Species = new ComboBox();
            txt_Species = new TextBox();
            picWarn_Species = new PictureBox();
            val_SpeciesCertainty = new CertaintyBox();
            lbl_SpeciesCertaintyPct = new Label();
            lbl_CommonName = new Label();
            val_CommonName = new TextBox();
            lbl_IdentifiedBy = new Label();
            val_IdentifiedBy = new TextBox();
            lbl_CertaintyLevel = new Label();
            val_CertaintyLevel = new TextBox();
            lbl_AdditionalTaxa = new Label();
            val_AdditionalTaxaSummary = new Label();
            btn_AdditionalTaxa = new Button();
            ((ISupportInitialize)museumSpecimenRecordBindingSource).BeginInit();
            ((ISupportInitialize)museumSpecimenRecordBindingSource1).BeginInit();
            ((ISupportInitialize)picWarn_Kingdom).BeginInit();
            ((ISupportInitialize)picWarn_Phylum).BeginInit();
            ((ISupportInitialize)picWarn_Class).BeginInit();
            ((ISupportInitialize)picWarn_Order).BeginInit();
            ((ISupportInitialize)picWarn_Family).BeginInit();
            ((ISupportInitialize)picWarn_Genus).BeginInit();
            ((ISupportInitialize)picWarn_Species).BeginInit();
            ((ISupportInitialize)val_KingdomCertainty).BeginInit();
            ((ISupportInitialize)val_PhylumCertainty).BeginInit();
            ((ISupportInitialize)val_ClassCertainty).BeginInit();
            ((ISupportInitialize)val_OrderCertainty).BeginInit();
            ((ISupportInitialize)val_FamilyCertainty).BeginInit();
            ((ISupportInitialize)val_GenusCertainty).BeginInit();
            ((ISupportInitialize)val_SpeciesCertainty).BeginInit();
            // Layout is suspended while dozens of positions and sizes are assigned;
            // ResumeLayout(false) and PerformLayout at the end apply the result in one pass.
            SuspendLayout();

            // Setting DataSource to a Type gives each binding source the MuseumSpecimenRecord
            // property schema with no items, so bindings can be described before a record is
            // supplied.
            museumSpecimenRecordBindingSource.DataSource = typeof(MuseumSpecimenRecord);
            museumSpecimenRecordBindingSource1.DataSource = typeof(MuseumSpecimenRecord);

            SectionTitle.AutoSize = true;
            // The title's font, position, name and text all come from _runtimeSettings; only the x
            // position also depends on x_Label_Position.
            SectionTitle.Font = new Font(_runtimeSettings.SectionTitleFontFamily, _runtimeSettings.SectionTitleFontSize);
            SectionTitle.Location = new Point(x_Label_Position + _runtimeSettings.SectionTitleOffsetX, _runtimeSettings.SectionTitleY);
            SectionTitle.Name = _runtimeSettings.SectionName;
            SectionTitle.Text = _runtimeSettings.SectionTitleText;
            // The tooltip shown on the title is the section name, not the title text.
            SetToolTip(components, SectionTitle, SectionTitle.Name);

            txtTaxonQuickSearch.Name = "txtTaxonQuickSearch";
            txtTaxonQuickSearch.Font = new Font("Segoe UI", 9f, FontStyle.Regular);
            txtTaxonQuickSearch.Size = new Size(_runtimeSettings.QuickSearchWidth, 28);
            txtTaxonQuickSearch.PlaceholderText = _runtimeSettings.QuickSearchPlaceholderText;
            // The header takes tab stops 0 to 2 (search box, search button, free-text checkbox);
            // the rank rows start at 3.
            txtTaxonQuickSearch.TabIndex = 0;

            _taxonSuggestionList.Name = "lstTaxonSuggestions";
            _taxonSuggestionList.Font = new Font("Segoe UI", 9f, FontStyle.Regular);
            // With IntegralHeight off, the list keeps the exact 180 px height set below instead of
            // being trimmed to whole items.
            _taxonSuggestionList.IntegralHeight = false;
            _taxonSuggestionList.HorizontalScrollbar = true;
            _taxonSuggestionList.TabStop = false;
            // The suggestion list starts hidden and is never reached by Tab; it is positioned
            // under the search box further down.
            _taxonSuggestionList.Visible = false;

            btnTaxonSearch.Text = "Search";
            btnTaxonSearch.Font = new Font("Segoe UI", 9f, FontStyle.Regular);
            btnTaxonSearch.Size = new Size(70, 28);
            btnTaxonSearch.FlatStyle = FlatStyle.Standard;
            btnTaxonSearch.Cursor = Cursors.Hand;
            btnTaxonSearch.TabIndex = 1;
            btnTaxonSearch.TabStop = true;
            btnTaxonSearch.UseVisualStyleBackColor = true;

            chk_FreeTextMode.AutoSize = true;
            chk_FreeTextMode.Name = _runtimeSettings.FreeTextCheckboxName;
            chk_FreeTextMode.Text = _runtimeSettings.FreeTextCheckboxText;
            chk_FreeTextMode.TabIndex = 2;
            chk_FreeTextMode.UseVisualStyleBackColor = true;
            // Tooltip text is passed through ToolTipTextFormatter.Wrap with 72, for both the
            // checkbox and the search button.
            _tip.SetToolTip(chk_FreeTextMode, ToolTipTextFormatter.Wrap(_runtimeSettings.FreeTextCheckboxToolTip, 72));
            chk_FreeTextMode.CheckedChanged += FreeTextModeChanged;
            _tip.SetToolTip(btnTaxonSearch, ToolTipTextFormatter.Wrap("Search taxonomy and auto-fill hierarchy", 72));

            // Both column x positions are offsets from x_Label_Position, so the labels and values
            // shift together with it.
            layout.xLabel = x_Label_Position + _runtimeSettings.LabelOffsetX;
            layout.xValue = x_Label_Position + _runtimeSettings.ValueOffsetX;
            layout.Top = _runtimeSettings.StartY;
            layout.row = _runtimeSettings.RowHeight;
            // iconSpace is the horizontal slot for a warning icon and its gap, taken out of the
            // combo width. Example: ComboWidth 300, WarningIconWidth 16, WarningIconSpacing 4
            // gives iconSpace 20 and a 280 px combo; a ComboWidth of 130 would give 110, which
            // Math.Max raises to 120.
            int iconSpace = _runtimeSettings.WarningIconWidth + _runtimeSettings.WarningIconSpacing;
            layout.valueSize = new Size(Math.Max(120, _runtimeSettings.ComboWidth - iconSpace), _runtimeSettings.ControlHeight);
            // The percent column starts after the combo, the icon slot and PercentSpacingX, so
            // every rank's certainty box lines up. Example: xValue 150, combo 280, iconSpace 20,
            // spacing 10 gives xPercent 460.
            layout.xPercent = layout.xValue + layout.valueSize.Width + iconSpace + _runtimeSettings.PercentSpacingX;
            layout.percentSize = new Size(_runtimeSettings.PercentWidth, _runtimeSettings.ControlHeight);

            // The search box and button sit 4 px above the checkbox's y, putting the taller 28 px
            // inputs on the same header line.
            int searchTop = _runtimeSettings.FreeTextCheckboxY - 4;
            // PreferredWidth is the width the title's text needs, so the search box starts just
            // past the title's text.
            int titleRight = SectionTitle.Left + SectionTitle.PreferredWidth;
            txtTaxonQuickSearch.Location = new Point(titleRight + _runtimeSettings.QuickSearchSpacingAfterTitle, searchTop);
            btnTaxonSearch.Location = new Point(txtTaxonQuickSearch.Right + _runtimeSettings.QuickSearchButtonSpacing, searchTop);
            // The list drops 2 px below the search box and spans at least the box plus the button.
            // Example: box left 200 and width 220, button right 498 gives a width of max(220, 298)
            // = 298.
            _taxonSuggestionList.Location = new Point(txtTaxonQuickSearch.Left, txtTaxonQuickSearch.Bottom + 2);
            _taxonSuggestionList.Width = Math.Max(txtTaxonQuickSearch.Width, btnTaxonSearch.Right - txtTaxonQuickSearch.Left);
            _taxonSuggestionList.Height = 180;
            chk_FreeTextMode.Location = new Point(btnTaxonSearch.Right + _runtimeSettings.FreeTextCheckboxSpacing, _runtimeSettings.FreeTextCheckboxY);

            // Each rank row uses two tab indices: the odd one is shared by its combo and free-text
            // box, the even one goes to its certainty box, running Kingdom 3/4 through Species
            // 15/16.
            LayoutRankRow(lbl_Kingdom, val_Kingdom, txt_Kingdom, picWarn_Kingdom, val_KingdomCertainty, lbl_KingdomCertaintyPct, _runtimeSettings.KingdomLabel, 3, 4, ref layout);
            LayoutRankRow(lbl_Phylum, val_Phylum, txt_Phylum, picWarn_Phylum, val_PhylumCertainty, lbl_PhylumCertaintyPct, _runtimeSettings.PhylumLabel, 5, 6, ref layout);
            LayoutRankRow(lbl_Class, val_Class, txt_Class, picWarn_Class, val_ClassCertainty, lbl_ClassCertaintyPct, _runtimeSettings.ClassLabel, 7, 8, ref layout);
            LayoutRankRow(lbl_Order, val_Order, txt_Order, picWarn_Order, val_OrderCertainty, lbl_OrderCertaintyPct, _runtimeSettings.OrderLabel, 9, 10, ref layout);
            LayoutRankRow(lbl_Family, val_Family, txt_Family, picWarn_Family, val_FamilyCertainty, lbl_FamilyCertaintyPct, _runtimeSettings.FamilyLabel, 11, 12, ref layout);
            LayoutRankRow(lbl_Genus, val_Genus, txt_Genus, picWarn_Genus, val_GenusCertainty, lbl_GenusCertaintyPct, _runtimeSettings.GenusLabel, 13, 14, ref layout);
            LayoutRankRow(lbl_Species, val_Species, txt_Species, picWarn_Species, val_SpeciesCertainty, lbl_SpeciesCertaintyPct, _runtimeSettings.SpeciesLabel, 15, 16, ref layout);
            // Three plain text rows follow the ranks, with tab indices 17 to 19.
            LayoutLabelAndValue(lbl_CommonName, val_CommonName, _runtimeSettings.CommonNameLabel, 17, ref layout);
            LayoutLabelAndValue(lbl_IdentifiedBy, val_IdentifiedBy, _runtimeSettings.IdentifiedByLabel, 18, ref layout);
            LayoutLabelAndValue(lbl_CertaintyLevel, val_CertaintyLevel, _runtimeSettings.CertaintyLevelLabel, 19, ref layout);

            // This label is fixed-size and two lines tall. It is at least 90 px wide and at least
            // 38 px high, and it is lifted 4 px so its taller box lines up with the single-height
            // summary row.
            lbl_AdditionalTaxa.AutoSize = false;
            lbl_AdditionalTaxa.Location = new Point(layout.xLabel, layout.Top - 4);
            lbl_AdditionalTaxa.Size = new Size(Math.Max(90, layout.xValue - layout.xLabel - 8), Math.Max(38, _runtimeSettings.ControlHeight + 10));
            lbl_AdditionalTaxa.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            lbl_AdditionalTaxa.Text = "Additional ranks\r\nand clades";

            // The summary and the button together take about TextBoxWidth. Example: TextBoxWidth
            // 400 gives a summary width of 400 − 120 − 8 = 272, and the button starts 8 px after
            // it; the summary never gets narrower than 160.
            int buttonWidth = 120;
            int gap = 8;
            val_AdditionalTaxaSummary.Location = new Point(layout.xValue, layout.Top);
            val_AdditionalTaxaSummary.Size = new Size(Math.Max(160, _runtimeSettings.TextBoxWidth - buttonWidth - gap), _runtimeSettings.ControlHeight);
            val_AdditionalTaxaSummary.BorderStyle = BorderStyle.FixedSingle;
            // AutoEllipsis cuts a long summary off with an ellipsis inside its fixed box instead
            // of letting it overflow.
            val_AdditionalTaxaSummary.AutoEllipsis = true;
            val_AdditionalTaxaSummary.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            val_AdditionalTaxaSummary.Padding = new Padding(4, 0, 4, 0);
            val_AdditionalTaxaSummary.Text = "None recorded";

            btn_AdditionalTaxa.Location = new Point(val_AdditionalTaxaSummary.Right + gap, layout.Top);
            btn_AdditionalTaxa.Size = new Size(buttonWidth, _runtimeSettings.ControlHeight);
            btn_AdditionalTaxa.Text = "View or edit...";
            btn_AdditionalTaxa.Name = "btnAdditionalTaxonomicRanks";
            btn_AdditionalTaxa.TabIndex = 20;
            btn_AdditionalTaxa.UseVisualStyleBackColor = true;

            Controls.Add(lbl_AdditionalTaxa);
            Controls.Add(val_AdditionalTaxaSummary);
            Controls.Add(btn_AdditionalTaxa);

            // This row is placed by hand, so the cursor is advanced here; contentHeight below then
            // includes it.
            layout.Top += layout.row;

            // The header controls are added after all the rows, with the suggestion list added
            // last.
            Controls.Add(SectionTitle);
            Controls.Add(txtTaxonQuickSearch);
            Controls.Add(btnTaxonSearch);
            Controls.Add(chk_FreeTextMode);
            Controls.Add(_taxonSuggestionList);

            // The right edge is the farther of two things: the end of the percent-label column or
            // the additional-taxa button. The percent column is measured with the Species percent
            // label's PreferredWidth.
            int contentRight = Math.Max(
                layout.xPercent + layout.percentSize.Width + _runtimeSettings.PercentLabelSpacingX + lbl_SpeciesCertaintyPct.PreferredWidth,
                btn_AdditionalTaxa.Right);
            int headerRight = chk_FreeTextMode.Right;
            Name = _runtimeSettings.ControlName;
            // Height is the cursor's final Top plus bottom padding. When _fix_Height is set,
            // _Height acts as a minimum, so the control can be taller than its rows but not
            // shorter.
            int contentHeight = layout.Top + _runtimeSettings.ControlBottomPadding;
            Size = new Size(
                Math.Max(contentRight, headerRight) + _runtimeSettings.ControlRightPadding,
                _fix_Height ? Math.Max(_Height, contentHeight) : contentHeight);

            ((ISupportInitialize)museumSpecimenRecordBindingSource).EndInit();
            ((ISupportInitialize)museumSpecimenRecordBindingSource1).EndInit();
            ((ISupportInitialize)picWarn_Kingdom).EndInit();
            ((ISupportInitialize)picWarn_Phylum).EndInit();
            ((ISupportInitialize)picWarn_Class).EndInit();
            ((ISupportInitialize)picWarn_Order).EndInit();
            ((ISupportInitialize)picWarn_Family).EndInit();
            ((ISupportInitialize)picWarn_Genus).EndInit();
            ((ISupportInitialize)picWarn_Species).EndInit();
            ((ISupportInitialize)val_KingdomCertainty).EndInit();
            ((ISupportInitialize)val_PhylumCertainty).EndInit();
            ((ISupportInitialize)val_ClassCertainty).EndInit();
            ((ISupportInitialize)val_OrderCertainty).EndInit();
            ((ISupportInitialize)val_FamilyCertainty).EndInit();
            ((ISupportInitialize)val_GenusCertainty).EndInit();
            ((ISupportInitialize)val_SpeciesCertainty).EndInit();
            // ResumeLayout(false) skips an immediate pass; the explicit PerformLayout that follows
            // does it once, after all EndInit calls.
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// This static cache is shared by every instance, and its keys match regardless of case.
        /// Each value is a Lazy wrapping a Task, so a key holds one deferred task that every reader
        /// of that entry shares.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Lazy<Task<PreparedChoices>>> TaxonomySearchDataCache =
            new(StringComparer.OrdinalIgnoreCase);

        private string GetCurrentTooltipText() => _currentTooltipText;

        /// <summary>
        /// Does nothing once the control is disposed or while no Model is set; otherwise it asks
        /// RefreshTaxonomyIfChanged with false.
        /// </summary>
        private void HandleModelChanged(object? sender, EventArgs e)
        {
            if (IsDisposed || Model == null)
                return;

            RefreshTaxonomyIfChanged(false);
        }

        /// <summary>
        /// Cascade step: a new kingdom rebuilds the phylum options. It is skipped while
        /// _updatingHierarchy is true, so changes made while that flag is set do not cascade.
        /// </summary>
        private void OnKingdomValueChanged(object? sender, EventArgs e)
        {
            if (_updatingHierarchy)
                return;

            RefreshPhylumOptions();
        }

        /// <summary>
        /// Cascade step from phylum to class, with the same _updatingHierarchy guard.
        /// </summary>
        private void OnPhylumValueChanged(object? sender, EventArgs e)
        {
            if (_updatingHierarchy)
                return;

            RefreshClassOptions();
        }

        /// <summary>
        /// Cascade step from class to order, with the same guard.
        /// </summary>
        private void OnClassValueChanged(object? sender, EventArgs e)
        {
            if (_updatingHierarchy)
                return;

            RefreshOrderOptions();
        }

        /// <summary>
        /// Cascade step from order to family, with the same guard.
        /// </summary>
        private void OnOrderValueChanged(object? sender, EventArgs e)
        {
            if (_updatingHierarchy)
                return;

            RefreshFamilyOptions();
        }

        /// <summary>
        /// Cascade step from family to genus, with the same guard.
        /// </summary>
        private void OnFamilyValueChanged(object? sender, EventArgs e)
        {
            if (_updatingHierarchy)
                return;

            RefreshGenusOptions();
        }

        /// <summary>
        /// Cascade step from genus to species. Species is the last rank, so the chain has no
        /// handler below it here.
        /// </summary>
        private void OnGenusValueChanged(object? sender, EventArgs e)
        {
            if (_updatingHierarchy)
                return;

            RefreshSpeciesOptions();
        }

        /// <summary>
        /// Produces a comparison key: null, empty or whitespace-only input gives "", otherwise
        /// trimmed invariant upper case. Example: "  Felidae " becomes "FELIDAE". Invariant casing
        /// keeps keys the same under any UI culture.
        /// </summary>
        internal static string NormalizeTaxonName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            return value.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Gives the same TaxonRank as GetRank for the same item.
        /// </summary>
        private TaxonRank MapTaxonItem(TaxonItem taxon)
        {
            return GetRank(taxon);
        }

        /// <summary>
        /// SelectionChangeCommitted fires only for user picks, while SelectedIndexChanged also
        /// fires for changes made in code, so hooking both syncs the legacy text either way. The
        /// lambdas capture this combo and are not unsubscribed here. The certainty state is
        /// refreshed once at bind time.
        /// </summary>
        private void BindRankCombo(
            ComboBox combo,
            CertaintyBox certainty)
        {
            combo.SelectionChangeCommitted += (_, _) => SyncLegacyRankTextFromCombo(combo);
            combo.SelectedIndexChanged += (_, _) => SyncLegacyRankTextFromCombo(combo);
            certainty.ValueChanged += (_, _) => ScheduleSaveIfResolved();
            RefreshCertaintyState(combo, certainty);
        }

        /// <summary>
        /// Unlike BindRankCombo, this hooks only user-committed selections, so selection changes
        /// made in code do not sync the legacy text.
        /// </summary>
        private void BindComboCommit(ComboBox combo)
        {
            combo.SelectionChangeCommitted += (_, _) => SyncLegacyRankTextFromCombo(combo);
        }

        /// <summary>
        /// Always passes the common-name box itself as the sender to the shared handler, whatever
        /// raised the event, and drops the original arguments.
        /// </summary>
        private void OnCommonNameChanged(object? sender, EventArgs e)
        {
            Generic_TextBox_TextChanged(val_CommonName, EventArgs.Empty);
        }

        /// <summary>
        /// Same forwarding pattern, for the identified-by box.
        /// </summary>
        private void OnIdentifiedByChanged(object? sender, EventArgs e)
        {
            Generic_TextBox_TextChanged(val_IdentifiedBy, EventArgs.Empty);
        }

        /// <summary>
        /// Same forwarding pattern, for the certainty-level box.
        /// </summary>
        private void OnCertaintyLevelChanged(object? sender, EventArgs e)
        {
            Generic_TextBox_TextChanged(val_CertaintyLevel, EventArgs.Empty);
        }

        /// <summary>
        /// Certainty changes at every rank take the same path as a free-text edit; the rank that
        /// changed is not passed on.
        /// </summary>
        private void OnKingdomCertaintyChanged(object? sender, EventArgs e)
        {
            TaxonFreeTextChanged();
        }

        private void OnPhylumCertaintyChanged(object? sender, EventArgs e)
        {
            TaxonFreeTextChanged();
        }

        private void OnClassCertaintyChanged(object? sender, EventArgs e)
        {
            TaxonFreeTextChanged();
        }

        private void OnOrderCertaintyChanged(object? sender, EventArgs e)
        {
            TaxonFreeTextChanged();
        }

        private void OnFamilyCertaintyChanged(object? sender, EventArgs e)
        {
            TaxonFreeTextChanged();
        }

        private void OnGenusCertaintyChanged(object? sender, EventArgs e)
        {
            TaxonFreeTextChanged();
        }

        private void OnSpeciesCertaintyChanged(object? sender, EventArgs e)
        {
            TaxonFreeTextChanged();
        }

        /// <summary>
        /// Percent changes at every rank go only through ScheduleSaveIfResolved.
        /// </summary>
        private void OnKingdomPercentChanged(object? sender, EventArgs e)
        {
            ScheduleSaveIfResolved();
        }

        private void OnPhylumPercentChanged(object? sender, EventArgs e)
        {
            ScheduleSaveIfResolved();
        }

        private void OnClassPercentChanged(object? sender, EventArgs e)
        {
            ScheduleSaveIfResolved();
        }

        private void OnOrderPercentChanged(object? sender, EventArgs e)
        {
            ScheduleSaveIfResolved();
        }

        private void OnFamilyPercentChanged(object? sender, EventArgs e)
        {
            ScheduleSaveIfResolved();
        }

        private void OnGenusPercentChanged(object? sender, EventArgs e)
        {
            ScheduleSaveIfResolved();
        }

        private void OnSpeciesPercentChanged(object? sender, EventArgs e)
        {
            ScheduleSaveIfResolved();
        }

        /// <summary>
        /// Places one label and value row at the cursor and then advances Top by one row height.
        /// The label is nudged down by LabelTopAdjust so its text lines up with the taller input.
        /// The value always gets TextBoxWidth × ControlHeight, whatever type of control it is.
        /// </summary>
        private void LayoutLabelAndValue(Label label, Control control, string labelName, int tabIndex, ref ColumnLayout pos)
        {
            label.AutoSize = true;
            label.Location = new Point(pos.xLabel, pos.Top + _runtimeSettings.LabelTopAdjust);
            label.Text = labelName;
            control.Location = new Point(pos.xValue, pos.Top);
            control.Size = new Size(_runtimeSettings.TextBoxWidth, _runtimeSettings.ControlHeight);
            control.TabIndex = tabIndex;

            Controls.Add(label);
            Controls.Add(control);

            pos.Top += pos.row;
        }

        /// <summary>
        /// Applies the percent range, precision and step from settings to one certainty box and
        /// sets its unit label's text. NumericUpDown clamps its current Value whenever Minimum or
        /// Maximum changes.
        /// </summary>
        private void ConfigurePercentInput(
            NumericUpDown number,
            Label percentLabel,
            ref ColumnLayout pos)
        {
            number.Minimum = _runtimeSettings.PercentMinimum;
            number.Maximum = _runtimeSettings.PercentMaximum;
            number.DecimalPlaces = _runtimeSettings.PercentDecimalPlaces;
            number.Increment = _runtimeSettings.PercentIncrement;
            number.ThousandsSeparator = false;
            number.TextAlign = HorizontalAlignment.Right;
            percentLabel.AutoSize = true;
            percentLabel.Text = _runtimeSettings.PercentLabelText;
        }

        /// <summary>
        /// Every warning icon starts hidden, uses the system warning icon stretched to the
        /// configured size, and shows a help cursor on hover.
        /// </summary>
        private void ConfigureWarningIcon(PictureBox icon, ref ColumnLayout pos)
        {
            icon.Size = new Size(_runtimeSettings.WarningIconWidth, _runtimeSettings.WarningIconHeight);
            icon.SizeMode = PictureBoxSizeMode.StretchImage;
            icon.Image = SystemIcons.Warning.ToBitmap();
            icon.Visible = false;
            icon.TabStop = false;
            icon.Cursor = Cursors.Help;
        }

        /// <summary>
        /// Places one taxonomic rank row. The combo and the free-text box get identical bounds and
        /// the same TabIndex, stacked in one slot; the free-text box starts hidden. The warning
        /// icon sits WarningIconSpacing past the combo, inside the slot reserved by iconSpace. The
        /// certainty box and its label go in the shared percent column, and the cursor then
        /// advances one row.
        /// </summary>
        private void LayoutRankRow(
            Label label,
            ComboBox combo,
            TextBox freeText,
            PictureBox warningIcon,
            NumericUpDown certainty,
            Label certaintyLabel,
            string labelText,
            int tabIndex,
            int certaintyTabIndex,
            ref ColumnLayout pos)
        {
            label.AutoSize = true;
            label.Location = new Point(pos.xLabel, pos.Top + _runtimeSettings.LabelTopAdjust);
            label.Text = labelText;
            combo.Location = new Point(pos.xValue, pos.Top);
            combo.Size = pos.valueSize;
            combo.TabIndex = tabIndex;
            freeText.Location = combo.Location;
            freeText.Size = combo.Size;
            freeText.TabIndex = tabIndex;
            freeText.Visible = false;
            ConfigureWarningIcon(warningIcon, ref pos);
            warningIcon.Location = new Point(
                combo.Right + _runtimeSettings.WarningIconSpacing,
                pos.Top + _runtimeSettings.WarningIconYOffset);
            certainty.Location = new Point(pos.xPercent, pos.Top);
            certainty.Size = pos.percentSize;
            certainty.TabIndex = certaintyTabIndex;
            ConfigurePercentInput(certainty, certaintyLabel, ref pos);
            certaintyLabel.Location = new Point(
                pos.xPercent + pos.percentSize.Width + _runtimeSettings.PercentLabelSpacingX,
                pos.Top + _runtimeSettings.PercentLabelTopAdjust);

            Controls.Add(label);
            Controls.Add(combo);
            Controls.Add(freeText);
            Controls.Add(warningIcon);
            Controls.Add(certainty);
            Controls.Add(certaintyLabel);

            pos.Top += pos.row;
        }

        /// <summary>
        /// Holds one nullable string for each of the seven main ranks, Kingdom through Species.
        /// </summary>
        private sealed class SuggestionCache
        {
            public string? Kingdom { get; set; }
            public string? Phylum { get; set; }
            public string? Class { get; set; }
            public string? Order { get; set; }
            public string? Family { get; set; }
            public string? Genus { get; set; }
            public string? Species { get; set; }
        }
    }
}
