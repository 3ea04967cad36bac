/*
 * Runs a full-text query against a fossil search index and lists the matches, so the user can open
 * one by its path. The constructor builds the whole form: a top row with the query box, a Search
 * button and a help button, then a status label, then a results list filling the rest. Pressing
 * Enter in the query box or clicking Search calls Search, which fills the list and stores each
 * hit's path in its row's Tag. Double-clicking a row or pressing Enter in the list calls
 * OpenSelected, which reads that Tag back and passes it to the openPath callback supplied by the
 * caller.
 */
using System;
using CalteMex.Help.WinForms;
using System.Windows.Forms;
using CalteMex.Search;

namespace CalteMex.UI;

public sealed class SearchEngineForm : Form
{
    private readonly FossilSearchIndex _index;
    /// <summary>
    /// Callback that receives the path of the chosen hit; the form itself never opens anything.
    /// </summary>
    private readonly Action<string> _openPath;

    private readonly TextBox _query = new();
    private readonly Button _btnSearch = new();
    private readonly Button _btnHelp = new();
    private readonly ListView _list = new();
    private readonly Label _lbl = new();

    public SearchEngineForm(FossilSearchIndex index, Action<string> openPath)
    {
        _index = index;
        _openPath = openPath;

        Text = "Search engine — CalteMex";
        Width = 1050;
        Height = 700;
        StartPosition = FormStartPosition.CenterParent;
        // KeyPreview lets the form's own KeyDown handler see F1 before the focused child control
        // does.
        KeyPreview = true;
        HtmlHelpService.SetContext(this, HelpContextIds.FullTextSearchEngine);
        Tag = "CalteMex.NoFormHelpBadge";

        var top = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 50,
            Padding = new Padding(10, 9, 10, 7),
            ColumnCount = 3,
            RowCount = 1,
            Margin = Padding.Empty
        };
        // The query box takes whatever width is left after the fixed 140-pixel Search column and
        // 44-pixel help column.
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 44));
        top.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        _query.Dock = DockStyle.Fill;
        _query.PlaceholderText = "Rechercher (taxon, inventaire, géologie, localité, notes...)";
        _query.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Suppressing the key press stops the Enter character from reaching the
                // single-line TextBox after the search has been started.
                e.SuppressKeyPress = true;
                Search();
            }
        };

        _btnSearch.Dock = DockStyle.Fill;
        _btnSearch.Text = "Search";
        _btnSearch.Margin = new Padding(6, 0, 6, 0);
        _btnSearch.Click += (_, _) => Search();

        _btnHelp.Dock = DockStyle.Fill;
        _btnHelp.Text = "?";
        _btnHelp.Margin = Padding.Empty;
        _btnHelp.TabStop = false;
        _btnHelp.AccessibleName = "Full-text Search help";
        _btnHelp.AccessibleDescription = "Open contextual help for the Full-text Search engine.";
        HtmlHelpService.SetContext(_btnHelp, HelpContextIds.FullTextSearchEngine);
        _btnHelp.Click += (_, _) => HtmlHelpService.ShowContext(this, HelpContextIds.FullTextSearchEngine);

        top.Controls.Add(_query, 0, 0);
        top.Controls.Add(_btnSearch, 1, 0);
        top.Controls.Add(_btnHelp, 2, 0);

        _lbl.Dock = DockStyle.Top;
        _lbl.Height = 22;
        _lbl.Padding = new Padding(10, 0, 10, 0);
        _lbl.Text = $"Index chargé: {_index.DocumentCount} documents";

        _list.Dock = DockStyle.Fill;
        _list.View = View.Details;
        _list.FullRowSelect = true;
        _list.HideSelection = false;
        _list.Columns.Add("Inventory", 230);
        _list.Columns.Add("Taxon", 320);
        _list.Columns.Add("Title", 360);
        _list.Columns.Add("Score", 80);
        _list.DoubleClick += (_, _) => OpenSelected();
        _list.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                OpenSelected();
            }
        };

        KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.F1)
                return;

            HtmlHelpService.ShowContext(this, HelpContextIds.FullTextSearchEngine);
            e.Handled = true;
            e.SuppressKeyPress = true;
        };

        // Add order matters for docking: the Fill list goes in first so it takes only the space
        // left after the top row and the label, and the top row, added last, sits above the label.
        Controls.Add(_list);
        Controls.Add(_lbl);
        Controls.Add(top);

    }

    /// <summary>
    /// Rebuilds the result list from scratch on every call, with at most 400 hits per query.
    /// BeginUpdate and EndUpdate bracket each path, including the early return, so the ListView is
    /// never left with redrawing suspended.
    /// </summary>
    private void Search()
    {
        var q = (_query.Text ?? "").Trim();
        _list.BeginUpdate();
        _list.Items.Clear();

        // A blank or whitespace-only query clears the results and puts back the index-size message
        // instead of searching.
        if (q.Length == 0)
        {
            _lbl.Text = $"Index chargé: {_index.DocumentCount} documents";
            _list.EndUpdate();
            return;
        }

        var hits = _index.Search(q, 400);
        foreach (var h in hits)
        {
            var item = new ListViewItem(string.IsNullOrWhiteSpace(h.Inventory) ? "(?)" : h.Inventory);
            item.SubItems.Add(h.Taxon ?? "");
            item.SubItems.Add(h.Title ?? "");
            // Formats the score to two decimals, so 3.14159 shows as 3.14.
            item.SubItems.Add(h.Score.ToString("0.00"));
            // The hit's path rides in Tag so OpenSelected can retrieve it without a second lookup.
            item.Tag = h.Path;
            _list.Items.Add(item);
        }

        _lbl.Text = $"{hits.Count} résultat(s) pour: {q}";
        _list.EndUpdate();
    }

    /// <summary>
    /// Acts only on the first selected row, and does nothing when no row is selected or that row's
    /// Tag is not a string.
    /// </summary>
    private void OpenSelected()
    {
        if (_list.SelectedItems.Count == 0) return;
        var path = _list.SelectedItems[0].Tag as string;
        if (path == null) return;
        _openPath(path);
    }
}
