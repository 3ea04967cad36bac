/*
 * A modal WinForms dialog that adds or edits one taxonomic assignment: its type, rank, taxon,
 * optional certainty and notes. The constructor copies its inputs, builds the layout, fills the
 * lists and loads any existing assignment before it attaches the change handlers, so loading does
 * not trigger the type rules. Changing the type can pick a matching rank, and changing the rank
 * rebinds the taxon list to taxa of that normalized rank. OK runs Accept, which validates the
 * fields and stores a new TaxonomicAssignment in Assignment before closing with DialogResult.OK; a
 * failed check leaves the dialog open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using CalteMex.Entities;
using CalteMex.Help.WinForms;

namespace App.Dialogs;

internal sealed class TaxonomicAssignmentDialog : Form
{
    /// <summary>
    /// Results of Clone on every supplied rank, including disabled and core ranks that the rank
    /// list hides, so stored keys can still be matched to a label and sort order.
    /// </summary>
    private readonly List<TaxonomicRankDefinition> _rankDefinitions;
    private readonly List<TaxonItem> _taxa;
    /// <summary>
    /// Rank keys that already hold a formal assignment, matched case-insensitively; Accept consults
    /// it only for the FormalRank type.
    /// </summary>
    private readonly HashSet<string> _unavailableFormalRanks;
    /// <summary>
    /// Null when adding; otherwise it supplies the initial field values and the fallback SortOrder.
    /// </summary>
    private readonly TaxonomicAssignment? _original;
    private readonly ComboBox _typeCombo, _rankCombo, _taxonCombo;
    private readonly CheckBox _certaintySpecified;
    private readonly NumericUpDown _certainty;
    private readonly TextBox _notes;
    private readonly Button _okButton, _cancelButton;

    /// <summary>
    /// Stays null unless Accept passes every check.
    /// </summary>
    public TaxonomicAssignment? Assignment { get; private set; }

    public TaxonomicAssignmentDialog(
        TaxonomicAssignment? assignment,
        IEnumerable<TaxonomicRankDefinition> ranks,
        IEnumerable<TaxonItem> taxa,
        IEnumerable<string> unavailableFormalRanks)
    {
        _typeCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        // DropDown rather than DropDownList lets the user type a rank that is not listed; the
        // typed text is then normalized into the rank key.
        _rankCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown };
        _taxonCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown };
        _certaintySpecified = new CheckBox { Text = "Specify certainty" };
        _certainty = new NumericUpDown { Minimum = 0, Maximum = 100, Value = 100 };
        _notes = new TextBox { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical };
        // DialogResult.None keeps a click from closing the dialog before Accept has validated;
        // Accept sets OK itself.
        _okButton = new Button { Text = "OK", DialogResult = DialogResult.None, AutoSize = true };
        _cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        _original = assignment?.Clone();
        _rankDefinitions = ranks.Select(r => r.Clone()).ToList();
        _taxa = taxa.ToList();
        _unavailableFormalRanks = new HashSet<string>(unavailableFormalRanks, StringComparer.OrdinalIgnoreCase);
        Text = assignment == null ? "Add taxonomic assignment" : "Edit taxonomic assignment";
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
        AutoScaleMode = AutoScaleMode.Dpi; ClientSize = new System.Drawing.Size(620, 390); MinimumSize = new(560, 380);
        CreateLayout(); HtmlHelpService.SetContext(this, HelpContextIds.TaxonomicAssignmentEditor);
        PopulateCombos(); PopulateExisting();
        // Attached only after PopulateExisting, so the selections made while loading do not fire
        // ApplyTypeRules or a second refilter.
        _typeCombo.SelectedIndexChanged += (_, _) => ApplyTypeRules(); _rankCombo.SelectedIndexChanged += (_, _) => UpdateTaxaForSelectedRank(); _rankCombo.TextChanged += (_, _) => UpdateTaxaForSelectedRank();
        _certaintySpecified.CheckedChanged += (_, _) => _certainty.Enabled = _certaintySpecified.Checked;
        _okButton.Click += (_, _) => Accept(); AcceptButton = _okButton; CancelButton = _cancelButton;
    }

    private void CreateLayout()
    {
        // Six rows: type, rank and taxon combos, certainty, a notes row that takes the spare
        // height, and the button bar.
        var table = new TableLayoutPanel { Dock=DockStyle.Fill, Padding=new Padding(12), ColumnCount=2, RowCount=6 };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 36)); table.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 36)); table.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); table.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
        AddFormRow(table,0,"Assignment type:",_typeCombo); AddFormRow(table,1,"Rank or classification:",_rankCombo); AddFormRow(table,2,"Taxon name:",_taxonCombo);
        var certaintyPanel = new FlowLayoutPanel { Dock=DockStyle.Fill, FlowDirection=FlowDirection.LeftToRight, WrapContents=false };
        _certainty.Width=80; certaintyPanel.Controls.Add(_certaintySpecified); certaintyPanel.Controls.Add(_certainty); certaintyPanel.Controls.Add(new Label{Text="%",AutoSize=true,Margin=new Padding(3,7,3,3)});
        AddFormRow(table,3,"Certainty:",certaintyPanel);
        table.Controls.Add(new Label { Text="Notes:", AutoSize=true, Anchor=AnchorStyles.Top | AnchorStyles.Left, Margin=new Padding(3,7,3,3) },0,4);
        _notes.Dock=DockStyle.Fill; table.Controls.Add(_notes,1,4);
        var buttons = new FlowLayoutPanel { Dock=DockStyle.Fill, FlowDirection=FlowDirection.RightToLeft, WrapContents=false, Padding=new Padding(0,7,0,0) };
        // With right-to-left flow, Cancel, added first, sits at the right edge and OK sits to its
        // left.
        buttons.Controls.Add(_cancelButton); buttons.Controls.Add(_okButton);
        table.SetColumnSpan(buttons,2); table.Controls.Add(buttons,0,5); Controls.Add(table);
    }

    private static void AddFormRow(TableLayoutPanel table,int row,string label,Control control)
    {
        table.Controls.Add(new Label { Text=label, AutoSize=true, Anchor=AnchorStyles.Left, Margin=new Padding(3,3,3,3)},0,row);
        control.Dock=DockStyle.Fill; table.Controls.Add(control,1,row);
    }

    private void PopulateCombos()
    {
        _typeCombo.DataSource = Enum.GetValues<TaxonomicAssignmentType>();
        // Only enabled, non-core ranks are offered, ordered by SortOrder and then by label, for
        // example 10 "Subfamily" before 20 "Tribe".
        var ranks = _rankDefinitions.Where(r => r.IsEnabled && !r.IsCoreRank).OrderBy(r => r.SortOrder).ThenBy(r => r.DisplayLabel, StringComparer.OrdinalIgnoreCase).ToList();
        _rankCombo.DisplayMember = nameof(TaxonomicRankDefinition.DisplayLabel);
        _rankCombo.ValueMember = nameof(TaxonomicRankDefinition.Key);
        _rankCombo.DataSource = ranks;
        _rankCombo.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        _rankCombo.AutoCompleteSource = AutoCompleteSource.ListItems;
        _taxonCombo.DisplayMember = nameof(TaxonItem.Display);
        _taxonCombo.ValueMember = nameof(TaxonItem.Key);
        _taxonCombo.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        _taxonCombo.AutoCompleteSource = AutoCompleteSource.ListItems;
    }

    private void PopulateExisting()
    {
        var assignment = _original ?? new TaxonomicAssignment();
        _typeCombo.SelectedItem = assignment.AssignmentType;
        var rankKey = UnifiedTaxonomyDocument.NormalizeRankKey(assignment.RankKey);
        // Searches all definitions, not only the listed ones, so a hidden rank can still supply
        // its DisplayLabel when no label is stored.
        var rank = _rankDefinitions.FirstOrDefault(r => string.Equals(UnifiedTaxonomyDocument.NormalizeRankKey(r.Key), rankKey, StringComparison.OrdinalIgnoreCase));
        var rankItem = rank == null ? null : _rankCombo.Items.Cast<TaxonomicRankDefinition>().FirstOrDefault(r => string.Equals(r.Key, rank.Key, StringComparison.OrdinalIgnoreCase));
        // A stored RankLabel takes precedence; the definition's label is used only when the stored
        // one is blank.
        var rankText = string.IsNullOrWhiteSpace(assignment.RankLabel) ? rank?.DisplayLabel : assignment.RankLabel;
        if (rankItem != null)
            _rankCombo.SelectedItem = rankItem;
        else if (!string.IsNullOrWhiteSpace(rankText))
        {
            // A stored rank that is not listed is kept as text with no item selected; otherwise
            // the first listed rank would stay selected and be saved in its place.
            _rankCombo.SelectedIndex = -1;
            _rankCombo.Text = rankText;
        }
        // Called directly because the rank handlers are not attached yet; the taxon list must be
        // filtered before a taxon is selected in it.
        UpdateTaxaForSelectedRank();
        // Matches on the stored taxon key only. A blank key never matches, and then the stored
        // name is shown as free text.
        var taxon = _taxa.FirstOrDefault(t => !string.IsNullOrWhiteSpace(assignment.TaxonKey) && string.Equals(t.Key, assignment.TaxonKey, StringComparison.OrdinalIgnoreCase));
        if (taxon != null) _taxonCombo.SelectedItem = taxon; else _taxonCombo.Text = assignment.TaxonName;
        _certaintySpecified.Checked = assignment.Certainty.HasValue;
        _certainty.Enabled = assignment.Certainty.HasValue;
        // NumericUpDown rejects values outside its 0–100 range, so a stored 150 is shown as 100
        // and a missing certainty defaults to 100 with the box disabled.
        _certainty.Value = Math.Clamp(assignment.Certainty ?? 100, 0, 100);
        _notes.Text = assignment.Notes ?? string.Empty;
    }

    private void ApplyTypeRules()
    {
        if (_typeCombo.SelectedItem is not TaxonomicAssignmentType type) return;
        // Only Clade, InformalGroup and Unranked map to a rank key. FormalRank and any other type
        // leave the rank choice alone; Clade selects the "clade" rank only when it is listed.
        string desired = type switch { TaxonomicAssignmentType.Clade => "clade", TaxonomicAssignmentType.InformalGroup => "informal_group", TaxonomicAssignmentType.Unranked => "unranked", _ => string.Empty };
        if (string.IsNullOrWhiteSpace(desired)) return;
        var item = _rankCombo.Items.Cast<TaxonomicRankDefinition>().FirstOrDefault(r => string.Equals(r.Key, desired, StringComparison.OrdinalIgnoreCase));
        if (item != null) _rankCombo.SelectedItem = item;
    }

    private void UpdateTaxaForSelectedRank()
    {
        var rankKey = GetSelectedRankKeyOrNull();
        var currentText = _taxonCombo.Text;
        // Both sides pass through NormalizeRankKey, so a taxon's rank matches however the key was
        // written.
        var filtered = _taxa.Where(t => string.Equals(UnifiedTaxonomyDocument.NormalizeRankKey(t.RankKey), rankKey, StringComparison.OrdinalIgnoreCase)).OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
        _taxonCombo.DataSource = filtered;
        // Rebinding the list can replace the text; when the typed name matches none of the
        // filtered taxa, the typed name is put back.
        if (!filtered.Any(t => string.Equals(t.Name, currentText, StringComparison.OrdinalIgnoreCase))) _taxonCombo.Text = currentText;
    }

    /// <summary>
    /// A selected item yields its key; otherwise the typed rank text is normalized.
    /// </summary>
    private string? GetSelectedRankKeyOrNull()
        => UnifiedTaxonomyDocument.NormalizeRankKey(_rankCombo.SelectedItem is TaxonomicRankDefinition r ? r.Key : _rankCombo.Text);

    /// <summary>
    /// A blank rank entry gets the label "Additional rank"; typed text is trimmed.
    /// </summary>
    private string GetSelectedRankLabelOrNull()
        => _rankCombo.SelectedItem is TaxonomicRankDefinition r ? r.DisplayLabel : (string.IsNullOrWhiteSpace(_rankCombo.Text) ? "Additional rank" : _rankCombo.Text.Trim());

    private void Accept()
    {
        // With no type selected, FormalRank is assumed, which also makes the rank required.
        var type = _typeCombo.SelectedItem is TaxonomicAssignmentType selected ? selected : TaxonomicAssignmentType.FormalRank;
        var rankKey = GetSelectedRankKeyOrNull()!;
        var rankLabel = GetSelectedRankLabelOrNull();
        var taxonName = (_taxonCombo.Text ?? string.Empty).Trim();
        // The checks run in order: taxon name, a rank for FormalRank, primary ranks, then
        // duplicates. Each failure warns, focuses the field and returns, leaving Assignment
        // untouched.
        if (string.IsNullOrWhiteSpace(taxonName)) { MessageBox.Show("Enter a taxon name.", "Taxonomic assignment", MessageBoxButtons.OK, MessageBoxIcon.Warning); _taxonCombo.Focus(); return; }
        if (type == TaxonomicAssignmentType.FormalRank && string.IsNullOrWhiteSpace(rankKey)) { MessageBox.Show("Select or enter a formal rank.", "Taxonomic assignment", MessageBoxButtons.OK, MessageBoxIcon.Warning); _rankCombo.Focus(); return; }
        var primaryKeys = new[] { "kingdom", "phylum", "class", "order", "family", "genus", "species" };
        // This check applies to every assignment type, because the seven primary ranks belong in
        // the main classification fields.
        if (primaryKeys.Contains(rankKey, StringComparer.OrdinalIgnoreCase)) { MessageBox.Show($"{rankLabel} is a primary CalteMex rank. Enter it in the main Scientific Classification fields.", "Taxonomic assignment", MessageBoxButtons.OK, MessageBoxIcon.Warning); _rankCombo.Focus(); return; }
        // The duplicate check covers only formal ranks, so another clade or informal group under
        // an already used key is allowed.
        if (type == TaxonomicAssignmentType.FormalRank && _unavailableFormalRanks.Contains(rankKey)) { MessageBox.Show($"This specimen already has a {rankLabel} assignment.", "Taxonomic assignment", MessageBoxButtons.OK, MessageBoxIcon.Warning); _rankCombo.Focus(); return; }
        // TaxonKey is filled only when a list item is selected; a free-text name is saved with a
        // null key.
        var taxon = _taxonCombo.SelectedItem as TaxonItem;
        var rank = _rankDefinitions.FirstOrDefault(r => string.Equals(UnifiedTaxonomyDocument.NormalizeRankKey(r.Key), rankKey, StringComparison.OrdinalIgnoreCase));
        // SortOrder comes from the matching definition, else from the edited assignment, else 900.
        // A new assignment with a typed rank that has no definition therefore gets 900. Blank
        // notes are stored as null.
        Assignment = new TaxonomicAssignment
        {
            RankKey = rankKey,
            RankLabel = rankLabel,
            TaxonKey = taxon?.Key,
            TaxonName = taxonName,
            AssignmentType = type,
            Certainty = _certaintySpecified.Checked ? (int)_certainty.Value : null,
            SortOrder = rank?.SortOrder ?? _original?.SortOrder ?? 900,
            Notes = string.IsNullOrWhiteSpace(_notes.Text) ? null : _notes.Text.Trim()
        };
        // OK is set before Close so that ShowDialog returns OK and the caller reads Assignment.
        DialogResult = DialogResult.OK; Close();
    }
}
