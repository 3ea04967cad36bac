/*
 * Filters an in-memory list of specimen metadata as the user types and shows the matches as rows
 * in a details list. Every change to the query box reruns ApplyQuery, which replaces _matches and
 * rebuilds the rows from it; the bulk buttons and FullResults both read _matches, so they reflect
 * the last filter run. Double-clicking a single row hands that record's path to the caller's open
 * callback. Each bulk button passes the paths of the selected rows or, when no row is selected,
 * the paths of all current matches.
 */
using CalteMex.Search;

namespace CalteMex.UI;

/// <summary>
/// Collection search over the indexed specimen metadata: each typed word must appear in a record's
/// inventory, taxon, geology, locality, site or location fields. Double-click opens a record; the
/// optional bulk commands move or label the matches. FullResults holds the matches on close.
/// </summary>
internal sealed class CollectionSearchForm : Form
{
    /// <summary>
    /// Source records. Never null, because the constructor swaps a null argument for an empty
    /// array.
    /// </summary>
    private readonly IReadOnlyList<FossilSearchMeta> _items;
    private readonly Action<string> _openRecord;
    private readonly TextBox _query = new() { Dock = DockStyle.Top };
    private readonly ListView _results = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false };
    private readonly Label _count = new() { AutoSize = true, Margin = new Padding(3, 8, 24, 3) };
    /// <summary>
    /// Replaced as a whole on each ApplyQuery run. The row list and the count label are built from
    /// this same list.
    /// </summary>
    private List<FossilSearchMeta> _matches = new();

    public CollectionSearchForm(
        IReadOnlyList<FossilSearchMeta> items,
        Action<string> openRecord,
        bool previewOnly,
        Action<IReadOnlyList<string>, IWin32Window>? bulkMove,
        Action<IReadOnlyList<string>, IWin32Window>? printQrStickers)
    {
        // With a null list the form still works: every query matches nothing and the label reads
        // "0 of 0 record(s)".
        _items = items ?? Array.Empty<FossilSearchMeta>();
        _openRecord = openRecord;
        Text = previewOnly ? "Collection search — Pro Preview" : "Collection search";
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        Size = new Size(1100, 640);
        MinimumSize = new Size(700, 400);

        _results.Columns.Add("Inventory", 140);
        _results.Columns.Add("Taxon", 220);
        _results.Columns.Add("Period", 110);
        _results.Columns.Add("Formation", 150);
        _results.Columns.Add("Locality", 170);
        _results.Columns.Add("Site", 140);
        _results.Columns.Add("Location", 140);
        _results.DoubleClick += (_, _) =>
        {
            // Acts only when exactly one row is selected, so double-clicking inside a multi-row
            // selection opens nothing.
            if (_results.SelectedItems.Count == 1 && _results.SelectedItems[0].Tag is FossilSearchMeta meta)
                _openRecord(meta.Path);
        };
        // The filter reruns on every keystroke, with no delay or batching.
        _query.TextChanged += (_, _) => ApplyQuery();

        // With RightToLeft flow, the first control added sits at the right edge. That gives, from
        // right to left: Close, Print QR stickers, Move to location, then the count label.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        // Escape also triggers this button through CancelButton, and the result it reports is OK,
        // not Cancel.
        var close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.OK };
        buttons.Controls.Add(close);
        if (printQrStickers != null)
            buttons.Controls.Add(CreateBulkButton("Print QR stickers...", printQrStickers));
        if (bulkMove != null)
            buttons.Controls.Add(CreateBulkButton("Move to location...", bulkMove));
        buttons.Controls.Add(_count);
        CancelButton = close;

        // Docked controls are laid out from the last added back to the first. So the button bar
        // takes the bottom, the caption label the top, the query box sits just below the caption,
        // and the list fills the rest. Reordering these Add calls changes that stacking.
        Controls.Add(_results);
        Controls.Add(_query);
        Controls.Add(new Label { Dock = DockStyle.Top, Height = 22, Text = "Search (all words must match):" });
        Controls.Add(buttons);
        // With an empty query there are zero words, and All over an empty array is true, so the
        // window opens listing every record.
        ApplyQuery();
    }

    /// <summary>Set by the caller: the main window applies the matches itself when asked.</summary>
    public bool ApplyResultsToMainFormOnClose { get; set; } = true;

    /// <summary>The records matching the query when the window closed.</summary>
    public IReadOnlyList<FossilSearchMeta> FullResults => _matches;

    private Button CreateBulkButton(string text, Action<IReadOnlyList<string>, IWin32Window> action)
    {
        var button = new Button { Text = text, AutoSize = true };
        button.Click += (_, _) =>
        {
            // Selected rows take precedence over the full match list. The cast is sound because
            // ApplyQuery gives every row a FossilSearchMeta Tag.
            List<string> paths = (_results.SelectedItems.Count > 0
                    ? _results.SelectedItems.Cast<ListViewItem>().Select(item => (FossilSearchMeta)item.Tag)
                    : _matches)
                .Select(meta => meta.Path).ToList();
            // An empty match list with no selection never reaches the callback.
            if (paths.Count > 0)
                action(paths, this);
        };
        return button;
    }

    private void ApplyQuery()
    {
        // Only spaces and tabs separate words, and empty pieces are dropped. For example, "
        // ammonite\tjura " gives ["ammonite", "jura"].
        string[] words = _query.Text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        // Each word is a case-insensitive substring test in the current culture, so "jura" matches
        // "Jurassic". Because the fields are joined with spaces, a word with no space inside
        // cannot match across two fields.
        _matches = _items.Where(meta => words.All(word => SearchText(meta).IndexOf(word, StringComparison.CurrentCultureIgnoreCase) >= 0)).ToList();

        // Suppresses redrawing while the rows are rebuilt. The finally block ensures EndUpdate
        // still runs if adding a row throws.
        _results.BeginUpdate();
        try
        {
            _results.Items.Clear();
            foreach (FossilSearchMeta meta in _matches)
            {
                // When the inventory is blank, the file name without its extension labels the row.
                // The full path goes into the tooltip.
                var item = new ListViewItem(string.IsNullOrWhiteSpace(meta.Inventory) ? Path.GetFileNameWithoutExtension(meta.Path) : meta.Inventory) { Tag = meta, ToolTipText = meta.Path };
                item.SubItems.Add(meta.Taxon);
                item.SubItems.Add(meta.Period);
                item.SubItems.Add(meta.Formation);
                item.SubItems.Add(meta.Locality);
                item.SubItems.Add(meta.Site);
                item.SubItems.Add(meta.CurrentLocation);
                _results.Items.Add(item);
            }
        }
        finally
        {
            _results.EndUpdate();
        }
        _count.Text = $"{_matches.Count:N0} of {_items.Count:N0} record(s)";
    }

    /// <summary>
    /// The searchable text covers the metadata fields plus the file name with its extension.
    /// string.Join writes null fields as empty strings, so a missing field only adds an extra
    /// space.
    /// </summary>
    private static string SearchText(FossilSearchMeta meta)
        => string.Join(" ", meta.Inventory, meta.ReferenceNo, meta.Taxon, meta.Phylum, meta.GeologyProfile, meta.Continent, meta.Country,
            meta.StateProvince, meta.CountyParish, meta.Locality, meta.Period, meta.Epoch, meta.Stage, meta.RegionalStage, meta.Group,
            meta.Formation, meta.Member, meta.Bed, meta.Paleoenvironment, meta.Lithology, meta.Site, meta.ExhibitionNames,
            meta.SecondaryFossils, meta.HomeLocation, meta.CurrentLocation, meta.LocationStatus, Path.GetFileName(meta.Path));
}
