/*
 * Keeps an editable list of extra taxonomic assignments for one specimen, apart from the caller's
 * data. SetData loads cloned rows plus the rank definitions, taxa and suggested lineage that the
 * editing dialog and the lineage button draw on, and GetAssignments returns clones again. Add,
 * Edit and double-click go through EditRow, which opens TaxonomicAssignmentDialog with the formal
 * ranks other rows already use. Remove and Add from lineage change _rows directly. After each
 * change RefreshList rebuilds the ListView from _rows, so item i shows _rows[i], and UpdateButtons
 * derives the button states from read-only mode, the selection and the lineage.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using App.Dialogs;
using CalteMex.Entities;

namespace WinFormsMdiPrototype;

/// <summary>
/// The list of a specimen's additional ranks, clades and informal groups. Rows are edited one at a
/// time in TaxonomicAssignmentDialog; GetAssignments hands the edited rows back as copies.
/// </summary>
public sealed class AdditionalTaxonomicAssignmentsControl : UserControl
{
    /// <summary>
    /// Ranks that belong in the main classification fields. After NormalizeRankKey, and ignoring
    /// case, ValidateAssignments rejects rows with these keys and AddFromLineage skips them.
    /// </summary>
    private static readonly string[] PrimaryRankKeys = { "kingdom", "phylum", "class", "order", "family", "genus", "species" };

    private readonly ListView _list = new()
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        HideSelection = false,
        MultiSelect = false
    };
    private readonly Button _addButton = new() { Text = "Add...", AutoSize = true };
    private readonly Button _editButton = new() { Text = "Edit...", AutoSize = true };
    private readonly Button _removeButton = new() { Text = "Remove", AutoSize = true };
    private readonly Button _lineageButton = new() { Text = "Add from lineage", AutoSize = true };

    /// <summary>
    /// The working rows. Their order is both the display order and the order GetAssignments
    /// returns, and their indexes match ListView item indexes.
    /// </summary>
    private readonly List<TaxonomicAssignment> _rows = new();
    private List<TaxonomicRankDefinition> _ranks = new();
    private List<TaxonItem> _taxa = new();
    private List<TaxonItem> _suggestedLineage = new();
    /// <summary>
    /// Set by SetData. When true, each editing entry point returns early and UpdateButtons disables
    /// all four buttons.
    /// </summary>
    private bool _readOnly;

    public AdditionalTaxonomicAssignmentsControl()
    {
        Dock = DockStyle.Fill;
        Padding = new Padding(12, 0, 12, 0);

        _list.Columns.Add("Type", 120);
        _list.Columns.Add("Rank or classification", 190);
        _list.Columns.Add("Taxon", 250);
        _list.Columns.Add("Certainty", 80);
        _list.Columns.Add("Notes", 260);

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            Width = 150,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(8, 0, 0, 0)
        };
        foreach (var button in new[] { _addButton, _editButton, _removeButton, _lineageButton })
        {
            button.MinimumSize = new Size(130, 0);
            buttons.Controls.Add(button);
        }

        Controls.Add(_list);
        Controls.Add(buttons);

        _addButton.Click += (_, _) => EditRow(-1);
        _editButton.Click += (_, _) => EditRow(SelectedIndex);
        _list.DoubleClick += (_, _) => EditRow(SelectedIndex);
        _removeButton.Click += (_, _) => RemoveSelected();
        _lineageButton.Click += (_, _) => AddFromLineage();
        _list.SelectedIndexChanged += (_, _) => UpdateButtons();
    }

    /// <summary>
    /// First selected index, or -1 with no selection; MultiSelect is off, so at most one item is
    /// selected.
    /// </summary>
    private int SelectedIndex => _list.SelectedIndices.Count == 0 ? -1 : _list.SelectedIndices[0];

    /// <summary>Loads working copies of the assignments; the caller's list is never changed here.</summary>
    public void SetData(
        IEnumerable<TaxonomicAssignment> assignments,
        IEnumerable<TaxonomicRankDefinition> ranks,
        IEnumerable<TaxonItem> taxa,
        IEnumerable<TaxonItem> suggestedLineage,
        bool readOnly)
    {
        _rows.Clear();
        // Null lists become empty and null rows are dropped, so _rows holds no null entries.
        _rows.AddRange((assignments ?? Enumerable.Empty<TaxonomicAssignment>()).Where(a => a != null).Select(a => a.Clone()));
        _ranks = (ranks ?? Enumerable.Empty<TaxonomicRankDefinition>()).ToList();
        _taxa = (taxa ?? Enumerable.Empty<TaxonItem>()).ToList();
        _suggestedLineage = (suggestedLineage ?? Enumerable.Empty<TaxonItem>()).Where(t => t != null).ToList();
        _readOnly = readOnly;
        RefreshList();
    }

    /// <summary>
    /// False with a message when a row has no taxon name, names a primary rank, is a formal rank
    /// without a rank, or repeats a formal rank.
    /// </summary>
    public bool ValidateAssignments(out string message)
    {
        // Normalized keys of the formal-rank rows seen so far, compared case-insensitively, so two
        // formal rows whose keys differ only in case count as a repeat.
        var formalRanks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Rows are checked in list order and the first failure supplies the message. The
        // primary-rank check applies to every assignment type, while the missing-rank and repeat
        // checks apply only to formal ranks.
        foreach (var row in _rows)
        {
            var rankKey = UnifiedTaxonomyDocument.NormalizeRankKey(row.RankKey);
            var label = string.IsNullOrWhiteSpace(row.RankLabel) ? rankKey : row.RankLabel.Trim();
            if (string.IsNullOrWhiteSpace(row.TaxonName))
            {
                message = $"The {label} assignment has no taxon name.";
                return false;
            }

            if (PrimaryRankKeys.Contains(rankKey, StringComparer.OrdinalIgnoreCase))
            {
                message = $"{label} is a primary CalteMex rank. Enter it in the main Scientific Classification fields.";
                return false;
            }

            if (row.AssignmentType == TaxonomicAssignmentType.FormalRank)
            {
                if (string.IsNullOrWhiteSpace(rankKey))
                {
                    message = $"{row.TaxonName} is a formal rank assignment without a rank.";
                    return false;
                }

                if (!formalRanks.Add(rankKey))
                {
                    message = $"The specimen has more than one {label} assignment.";
                    return false;
                }
            }
        }

        message = string.Empty;
        return true;
    }

    /// <summary>The edited rows, in order, as copies.</summary>
    public IReadOnlyList<TaxonomicAssignment> GetAssignments() => _rows.Select(r => r.Clone()).ToList();

    private void EditRow(int index)
    {
        // An index of -1 means a new row and is refused when Add is disabled. An index past the
        // end of _rows is ignored.
        if (_readOnly || (index < 0 && !_addButton.Enabled) || index >= _rows.Count)
            return;

        // original is the row being edited, or null for a new row. Excluding it by reference lets
        // an edited row keep its own formal rank.
        var original = index >= 0 ? _rows[index] : null;
        // A formal rank already used by another row may not be chosen again.
        var usedFormalRanks = _rows
            .Where(r => !ReferenceEquals(r, original) && r.AssignmentType == TaxonomicAssignmentType.FormalRank)
            .Select(r => UnifiedTaxonomyDocument.NormalizeRankKey(r.RankKey))
            .Where(k => !string.IsNullOrWhiteSpace(k));

        // The used ranks are turned into a list before the dialog opens. On OK the dialog's
        // Assignment object replaces the row rather than updating it.
        using var dialog = new TaxonomicAssignmentDialog(original, _ranks, _taxa, usedFormalRanks.ToList());
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK || dialog.Assignment == null)
            return;

        // An edited row keeps its position. A new row goes to the end and is selected at index
        // _rows.Count - 1 after the Add.
        if (index >= 0)
            _rows[index] = dialog.Assignment;
        else
            _rows.Add(dialog.Assignment);

        RefreshList(index >= 0 ? index : _rows.Count - 1);
    }

    private void RemoveSelected()
    {
        var index = SelectedIndex;
        if (_readOnly || index < 0)
            return;

        _rows.RemoveAt(index);
        // The following row moves into the removed index and becomes selected. Removing the last
        // of three rows (index 2) selects index 1, and removing the only row gives -1, leaving
        // nothing selected.
        RefreshList(Math.Min(index, _rows.Count - 1));
    }

    /// <summary>
    /// Adds a formal-rank row for each taxon of the suggested lineage whose rank is not primary and
    /// not already recorded.
    /// </summary>
    private void AddFromLineage()
    {
        if (_readOnly)
            return;

        // Rows added here are already in _rows for later iterations, so if two lineage taxa share
        // a rank, only the first is added.
        foreach (var taxon in _suggestedLineage)
        {
            var rankKey = UnifiedTaxonomyDocument.NormalizeRankKey(taxon.RankKey);
            if (string.IsNullOrWhiteSpace(rankKey) || PrimaryRankKeys.Contains(rankKey, StringComparer.OrdinalIgnoreCase))
                continue;

            // A suggestion is blocked when any row, of any assignment type, already has the same
            // rank, or when a row's TaxonKey matches the taxon.
            if (_rows.Any(r => string.Equals(UnifiedTaxonomyDocument.NormalizeRankKey(r.RankKey), rankKey, StringComparison.OrdinalIgnoreCase)
                               || (!string.IsNullOrWhiteSpace(r.TaxonKey) && taxon.KeyEquals(r.TaxonKey))))
                continue;

            // Without a matching rank definition, the label falls back to the key and SortOrder to
            // 900.
            var rank = _ranks.FirstOrDefault(r => string.Equals(UnifiedTaxonomyDocument.NormalizeRankKey(r.Key), rankKey, StringComparison.OrdinalIgnoreCase));
            _rows.Add(new TaxonomicAssignment
            {
                RankKey = rankKey,
                RankLabel = rank?.DisplayLabel ?? rankKey,
                TaxonKey = taxon.Key,
                TaxonName = taxon.Name,
                AssignmentType = TaxonomicAssignmentType.FormalRank,
                SortOrder = rank?.SortOrder ?? 900
            });
        }

        RefreshList();
    }

    private void RefreshList(int selectIndex = -1)
    {
        // BeginUpdate suspends redraw during the rebuild; the finally ensures EndUpdate runs even
        // if adding an item throws.
        _list.BeginUpdate();
        try
        {
            _list.Items.Clear();
            foreach (var row in _rows)
            {
                // Cell order must match the five columns added in the constructor. A Certainty of
                // 75 shows as "75%", and no certainty shows as an empty cell.
                _list.Items.Add(new ListViewItem(new[]
                {
                    row.AssignmentType.ToString(),
                    string.IsNullOrWhiteSpace(row.RankLabel) ? row.RankKey : row.RankLabel,
                    row.TaxonName,
                    row.Certainty.HasValue ? row.Certainty.Value + "%" : string.Empty,
                    row.Notes ?? string.Empty
                }));
            }

            if (selectIndex >= 0 && selectIndex < _list.Items.Count)
                _list.Items[selectIndex].Selected = true;
        }
        finally
        {
            _list.EndUpdate();
        }

        // Called here as well as from SelectedIndexChanged, so button states also follow the
        // read-only flag and lineage that SetData changes.
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        var hasSelection = SelectedIndex >= 0;
        _addButton.Enabled = !_readOnly;
        _editButton.Enabled = !_readOnly && hasSelection;
        _removeButton.Enabled = !_readOnly && hasSelection;
        // Stays enabled while suggestions exist, even when every suggestion would be skipped.
        _lineageButton.Enabled = !_readOnly && _suggestedLineage.Count > 0;
    }
}
