/*
 * Lets the user browse the active collection's specimens grouped by one chosen field. On load and
 * on Refresh, ReloadAsync runs the analytics scan off the UI thread and stores the summaries in
 * _all, narrowed to the seed paths when a list was given. BuildGroups then applies the Find text,
 * rebuilds the group tree and selects its root. ShowSelectedGroup fills the list from the selected
 * node's Tag. Changing the category or the search text only regroups _all without rescanning, and
 * opening a specimen is handed to the caller's callback with its path.
 */
using System.Drawing;
using System.Windows.Forms;
using CalteMex.Analytics;
using CalteMex.Collections;
using CalteMex.Help.WinForms;
using CalteMex.Theming;

namespace CalteMex.Explorer;

/// <summary>
/// Browses the active collection by taxonomy, geological time, formation, locality, site or
/// acquisition year. The left tree groups the specimens by the chosen category; the list shows the
/// specimens of the selected group, and a double-click opens one through the caller's callback.
/// When the caller passes record paths (a Matrix selection), only those specimens are shown.
/// </summary>
public sealed class CollectionExplorerForm : Form
{
    /// <summary>
    /// Combo items are added in this array's order, so the combo index equals the array index,
    /// which BuildGroups relies on when it picks the selector.
    /// </summary>
    private static readonly (string Name, Func<AnalyticsRecordSummary, string> Value)[] Categories =
    {
        ("Phylum", record => record.Phylum),
        ("Class", record => record.ClassName),
        ("Order", record => record.Order),
        ("Family", record => record.Family),
        ("Genus", record => record.Genus),
        ("Scientific name", record => record.ScientificName),
        ("Era", record => record.Era),
        ("Period", record => record.Period),
        ("Epoch", record => record.Epoch),
        ("Formation", record => record.Formation),
        ("Country", record => record.Country),
        ("Locality", record => record.Locality),
        ("Site", record => record.SiteCode),
        ("Acquisition year", record => record.AcquisitionYear)
    };

    private readonly CollectionDefinition _collection;
    private readonly string _fossilsFolder;
    private readonly string? _sitesFolder;
    private readonly Action<string>? _openPath;
    /// <summary>
    /// Holds full paths compared case-insensitively, so relative and absolute spellings of one file
    /// match.
    /// </summary>
    private readonly HashSet<string>? _seedPaths;
    private readonly ComboBox _category = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 };
    private readonly TextBox _search = new() { Width = 260 };
    private readonly Button _refresh = new() { Text = "Refresh", AutoSize = true };
    private readonly TreeView _groups = new() { Dock = DockStyle.Fill, HideSelection = false };
    private readonly ListView _records = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false };
    private readonly SplitContainer _split = new() { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1 };
    private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 24, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 8, 0) };
    /// <summary>
    /// Starts empty so any grouping that runs before the first scan finishes shows zero specimens.
    /// </summary>
    private IReadOnlyList<AnalyticsRecordSummary> _all = Array.Empty<AnalyticsRecordSummary>();

    public CollectionExplorerForm(
        CollectionDefinition collection,
        string fossilsFolder,
        string? sitesFolder,
        Action<string>? openPath,
        IReadOnlyList<string>? recordPaths,
        string? statusText)
    {
        _collection = collection ?? throw new ArgumentNullException(nameof(collection));
        _fossilsFolder = fossilsFolder ?? throw new ArgumentNullException(nameof(fossilsFolder));
        _sitesFolder = sitesFolder;
        _openPath = openPath;
        // A null list opens the whole collection; a list (even empty) limits the view to it.
        _seedPaths = recordPaths is null ? null : new HashSet<string>(recordPaths.Select(NormalizePath), StringComparer.OrdinalIgnoreCase);

        Text = "Collection Explorer — " + collection.DisplayName;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1180, 760);
        MinimumSize = new Size(820, 520);
        BuildLayout();
        _status.Text = string.IsNullOrWhiteSpace(statusText) ? "Loading collection..." : statusText;
        HtmlHelpService.SetContext(this, HelpContextIds.CollectionExplorer);
        Load += async (_, _) =>
        {
            // Set once the form has its size; a distance beyond the default width would be refused.
            _split.SplitterDistance = 300;
            await ReloadAsync();
        };
        ApplicationThemeManager.Register(this);
    }

    public Guid CollectionId => _collection.Id;

    private void BuildLayout()
    {
        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(8, 6, 8, 0), WrapContents = false };
        toolbar.Controls.Add(new Label { Text = "Browse by:", AutoSize = true, Margin = new Padding(0, 7, 4, 0) });
        foreach (var category in Categories)
            _category.Items.Add(category.Name);
        // If "Genus" were missing, FindIndex returns -1 and the combo has no selection;
        // BuildGroups then falls back to the first category.
        _category.SelectedIndex = Array.FindIndex(Categories, category => category.Name == "Genus");
        toolbar.Controls.Add(_category);
        toolbar.Controls.Add(new Label { Text = "Find:", AutoSize = true, Margin = new Padding(16, 7, 4, 0) });
        toolbar.Controls.Add(_search);
        toolbar.Controls.Add(_refresh);

        _records.Columns.Add("Specimen", 140);
        _records.Columns.Add("Scientific name", 220);
        _records.Columns.Add("Period", 110);
        _records.Columns.Add("Formation", 160);
        _records.Columns.Add("Locality", 180);
        _records.Columns.Add("Site", 90);
        _records.Columns.Add("Year", 60);

        _split.Panel1.Controls.Add(_groups);
        _split.Panel2.Controls.Add(_records);

        // The Fill-docked split is added first, so WinForms lays it out last and it takes only the
        // space left by the toolbar and status bar.
        Controls.Add(_split);
        Controls.Add(toolbar);
        Controls.Add(_status);

        // These handlers are attached after SelectedIndex is set above, so the initial selection
        // does not trigger a grouping before any data is loaded.
        _category.SelectedIndexChanged += (_, _) => BuildGroups();
        _search.TextChanged += (_, _) => BuildGroups();
        _refresh.Click += async (_, _) => await ReloadAsync();
        _groups.AfterSelect += (_, _) => ShowSelectedGroup();
        _records.DoubleClick += (_, _) => OpenSelectedRecord();
        _records.KeyDown += (_, e) =>
        {
            // Marking the key handled stops Enter from being processed further once the record has
            // been opened.
            if (e.KeyCode == Keys.Enter)
            {
                OpenSelectedRecord();
                e.Handled = true;
            }
        };
    }

    private async Task ReloadAsync()
    {
        // Refresh stays disabled during the scan so a second reload cannot start on top of the
        // first.
        _refresh.Enabled = false;
        UseWaitCursor = true;
        try
        {
            // The scan runs on a pool thread, and the await resumes on the UI thread, where the
            // tree and list are rebuilt.
            CollectionAnalyticsSnapshot snapshot = await Task.Run(() => CollectionAnalyticsService.Analyze(_collection, _fossilsFolder, _sitesFolder));
            _all = _seedPaths is null
                ? snapshot.Records
                : snapshot.Records.Where(record => _seedPaths.Contains(NormalizePath(record.Path))).ToList();
            BuildGroups();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _all = Array.Empty<AnalyticsRecordSummary>();
            BuildGroups();
            // Set after BuildGroups, because BuildGroups ends in ShowSelectedGroup, which would
            // overwrite the message with a count.
            _status.Text = "The collection could not be read: " + ex.Message;
        }
        finally
        {
            UseWaitCursor = false;
            _refresh.Enabled = true;
        }
    }

    private IEnumerable<AnalyticsRecordSummary> FilteredRecords()
    {
        string find = _search.Text.Trim();
        // An empty Find box returns every loaded record without filtering.
        if (find.Length == 0)
            return _all;

        // A record matches when any of nine fields contains the text, ignoring case. A null field
        // yields null, and null >= 0 is false, so it never matches; for example, "jur" matches
        // Period "Jurassic".
        return _all.Where(record => new[]
        {
            record.InventoryNumber, record.ScientificName, record.Taxon, record.Family, record.Formation,
            record.Period, record.Locality, record.Country, record.SiteCode
        }.Any(value => value?.IndexOf(find, StringComparison.CurrentCultureIgnoreCase) >= 0));
    }

    private void BuildGroups()
    {
        // Math.Max guards the -1 index of an empty combo selection.
        var category = Categories[Math.Max(0, _category.SelectedIndex)];
        List<AnalyticsRecordSummary> records = FilteredRecords().ToList();

        _groups.BeginUpdate();
        _groups.Nodes.Clear();
        // The root's Tag holds all filtered records, so selecting it lists every one of them.
        var root = new TreeNode($"All specimens ({records.Count:N0})") { Tag = records };
        // Blank values group under "(not recorded)", and other values are trimmed and compared
        // case-insensitively. "Texas" and "texas " share one group, labelled with the spelling met
        // first.
        foreach (var group in records
                     .GroupBy(record => string.IsNullOrWhiteSpace(category.Value(record)) ? "(not recorded)" : category.Value(record).Trim(), StringComparer.CurrentCultureIgnoreCase)
                     .OrderBy(group => group.Key == "(not recorded)")
                     .ThenBy(group => group.Key, StringComparer.CurrentCultureIgnoreCase))
        {
            root.Nodes.Add(new TreeNode($"{group.Key} ({group.Count():N0})") { Tag = group.ToList() });
        }

        _groups.Nodes.Add(root);
        root.Expand();
        _groups.EndUpdate();
        _groups.SelectedNode = root;
        ShowSelectedGroup();
    }

    private void ShowSelectedGroup()
    {
        // A missing selection or an unexpected Tag yields an empty list instead of failing.
        var records = _groups.SelectedNode?.Tag as List<AnalyticsRecordSummary> ?? new List<AnalyticsRecordSummary>();
        _records.BeginUpdate();
        _records.Items.Clear();
        foreach (AnalyticsRecordSummary record in records.OrderBy(record => record.DisplayName, StringComparer.CurrentCultureIgnoreCase))
        {
            var item = new ListViewItem(record.DisplayName) { Tag = record };
            item.SubItems.Add(record.ScientificName);
            item.SubItems.Add(record.Period);
            item.SubItems.Add(record.Formation);
            item.SubItems.Add(record.Locality);
            item.SubItems.Add(record.SiteCode);
            item.SubItems.Add(record.AcquisitionYear);
            _records.Items.Add(item);
        }
        _records.EndUpdate();
        // The second count is everything loaded after the seed filter and before the Find text;
        // for example, "12 of 340 specimens shown".
        _status.Text = $"{records.Count:N0} of {_all.Count:N0} specimens shown" + (_seedPaths is null ? string.Empty : " (Matrix selection)");
    }

    private void OpenSelectedRecord()
    {
        // Nothing happens when no row is selected or the row carries no summary.
        if (_records.SelectedItems.Count == 0 || _records.SelectedItems[0].Tag is not AnalyticsRecordSummary record)
            return;
        // Records without a path are ignored, and a null callback makes opening do nothing.
        if (!string.IsNullOrWhiteSpace(record.Path))
            _openPath?.Invoke(record.Path);
    }

    private static string NormalizePath(string? path)
    {
        // Blank paths normalize to the empty string, so they collapse into one key.
        if (string.IsNullOrWhiteSpace(path))
            return string.Empty;
        try
        {
            // Relative paths resolve against the process's current directory.
            return Path.GetFullPath(path);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // Paths that GetFullPath rejects fall back to the trimmed text, so matching still
            // compares something.
            return path!.Trim();
        }
    }
}
