/*
 * Shows the active collection as four interactive trees, one per tab: taxonomy, geological time,
 * stratigraphy and localities. When the form is first shown, and on each Refresh, the collection
 * is analysed on a background thread into a snapshot. A tree root is built from that snapshot for
 * every view mode and handed to its canvas, and then the legend, zoom label and status bar are
 * updated. Toolbar actions reach the selected tab's canvas through CurrentCanvas. Activating a
 * node opens a single record or a list dialog. Compare passes 2 to 4 existing record paths to the
 * caller's callback.
 */
using System.Threading;
using CalteMex.Analytics;
using CalteMex.Collections;
using CalteMex.Theming;

namespace CalteMex.GraphicalCollection;

public sealed class GraphicalCollectionForm : Form
{
    private readonly CollectionDefinition _collection;
    private readonly string _fossilsFolder;
    private readonly string? _sitesFolder;
    /// <summary>
    /// The form never opens or compares records itself; it passes file paths to these
    /// caller-supplied callbacks.
    /// </summary>
    private readonly Action<string> _openRecord;
    private readonly Action<IReadOnlyList<string>> _compareRecords;
    /// <summary>
    /// When true, both export buttons are disabled and relabelled, and the window and header titles
    /// carry the preview marker.
    /// </summary>
    private readonly bool _readOnlyPreview;
    /// <summary>
    /// Cancelled in Dispose and passed both to the analysis and to Task.Run, so closing the form
    /// stops an in-flight refresh and discards its result.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCancellation = new();
    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Rebuilt on every tab change and after each refresh; it does not wrap, so long rank lists
    /// scroll horizontally instead.
    /// </summary>
    private readonly FlowLayoutPanel _legend = new()
    {
        Dock = DockStyle.Top,
        Height = 30,
        Padding = new Padding(12, 4, 12, 3),
        WrapContents = false,
        AutoScroll = true
    };
    /// <summary>
    /// Filled by AddTab during BuildLayout with one canvas per view mode; CurrentCanvas and the
    /// refresh loop both look canvases up here.
    /// </summary>
    private readonly Dictionary<GraphicalCollectionViewMode, GraphicalCollectionTreeCanvas> _canvases = new();
    private readonly TextBox _search = new() { Width = 210, PlaceholderText = "Taxon, formation, locality..." };
    private readonly CheckBox _showImages = new() { Text = "Show specimen images", AutoSize = true };
    private readonly CheckBox _sizeByCount = new() { Text = "Size nodes by count", AutoSize = true };
    private readonly Label _status = new() { AutoEllipsis = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
    private readonly Label _zoom = new() { AutoSize = true, Text = "100%", TextAlign = System.Drawing.ContentAlignment.MiddleRight };
    private readonly ProgressBar _busy = new() { Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 25, Visible = false, Width = 150 };
    private readonly Button _refresh = new() { Text = "Refresh", AutoSize = true };
    /// <summary>
    /// Null until the first successful refresh; UpdateStatus shows "Ready." while it is null.
    /// </summary>
    private CollectionAnalyticsSnapshot? _snapshot;
    /// <summary>
    /// Set and cleared only on the UI thread, so it is enough to stop a second Refresh click from
    /// starting an overlapping analysis.
    /// </summary>
    private bool _refreshing;

    public GraphicalCollectionForm(
        CollectionDefinition collection,
        string fossilsFolder,
        string? sitesFolder,
        Action<string> openRecord,
        Action<IReadOnlyList<string>> compareRecords,
        bool readOnlyPreview = false)
    {
        _collection = collection ?? throw new ArgumentNullException(nameof(collection));
        _fossilsFolder = fossilsFolder ?? throw new ArgumentNullException(nameof(fossilsFolder));
        // The sites folder is optional and is passed to the analysis unchanged, even when null.
        _sitesFolder = sitesFolder;
        _openRecord = openRecord ?? throw new ArgumentNullException(nameof(openRecord));
        _compareRecords = compareRecords ?? throw new ArgumentNullException(nameof(compareRecords));
        _readOnlyPreview = readOnlyPreview;
        Text = _readOnlyPreview
            ? "Graphical Collection — PRO PREVIEW — " + _collection.DisplayName
            : "Graphical Collection — " + _collection.DisplayName;
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new System.Drawing.Size(1050, 700);
        Size = new System.Drawing.Size(1450, 900);
        KeyPreview = true;
        Help.WinForms.HtmlHelpService.SetContext(this, Help.WinForms.HelpContextIds.GraphicalCollection);
        // BuildLayout must run before WireEvents, because WireEvents iterates _canvases, which
        // AddTab fills; reversing the order would leave every canvas without handlers.
        BuildLayout();
        WireEvents();
        // Registered after all controls exist so the theme reaches the whole layout.
        ApplicationThemeManager.Register(this);
    }

    public Guid CollectionId => _collection.Id;

    public bool IsReadOnlyPreview => _readOnlyPreview;

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Loading starts only once the window is visible, and the task is discarded because
        // RefreshDataAsync reports its own errors.
        _ = RefreshDataAsync();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Cancel comes before Dispose so a pending refresh sees the cancellation when it
            // resumes.
            _lifetimeCancellation.Cancel();
            _lifetimeCancellation.Dispose();
        }

        base.Dispose(disposing);
    }

    private void BuildLayout()
    {
        // A two-column header: the title and summary rows on the left, and a button strip on the
        // right that spans both rows.
        var head = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 76,
            Padding = new Padding(14, 9, 14, 6),
            ColumnCount = 2,
            RowCount = 2
        };
        head.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        head.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        head.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        head.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var title = new Label
        {
            Text = _readOnlyPreview ? "Graphical Collection — PRO PREVIEW" : "Graphical Collection",
            Dock = DockStyle.Fill,
            Font = new System.Drawing.Font(Font.FontFamily, 14, System.Drawing.FontStyle.Bold),
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft
        };
        var summary = new Label
        {
            Text = _collection.DisplayName + "  •  Browse the specimens as an interactive collection tree",
            Dock = DockStyle.Fill,
            AutoEllipsis = true,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft
        };
        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Dock = DockStyle.Fill, Anchor = AnchorStyles.Right };
        var close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel, Tag = "close" };
        var help = new Button { Text = "?", AutoSize = true, MinimumSize = new System.Drawing.Size(38, 30), AccessibleName = "Graphical Collection help", Tag = "help" };
        Help.WinForms.HtmlHelpService.SetContext(help, Help.WinForms.HelpContextIds.GraphicalCollection);
        help.Click += delegate { Help.WinForms.HtmlHelpService.ShowContext(this, Help.WinForms.HelpContextIds.GraphicalCollection); };
        buttons.Controls.Add(_refresh);
        buttons.Controls.Add(close);
        buttons.Controls.Add(help);
        head.Controls.Add(title, 0, 0);
        head.Controls.Add(summary, 0, 1);
        head.Controls.Add(buttons, 1, 0);
        head.SetRowSpan(buttons, 2);

        var tools = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46, Padding = new Padding(12, 7, 12, 5), FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoScroll = true };
        tools.Controls.Add(new Label { Text = "Find:", AutoSize = true, Margin = new Padding(0, 7, 4, 0) });
        tools.Controls.Add(_search);
        tools.Controls.Add(Tool("Find next", (_, _) => FindNext()));
        tools.Controls.Add(Tool("Expand all", (_, _) => CurrentCanvas?.ExpandAll()));
        tools.Controls.Add(Tool("Collapse all", (_, _) => CurrentCanvas?.CollapseAll()));
        tools.Controls.Add(Tool("Fit", (_, _) => CurrentCanvas?.FitToWindow()));
        tools.Controls.Add(Tool("−", (_, _) => ChangeZoom(-.1f), 34));
        tools.Controls.Add(_zoom);
        tools.Controls.Add(Tool("+", (_, _) => ChangeZoom(.1f), 34));
        tools.Controls.Add(_showImages);
        tools.Controls.Add(_sizeByCount);
        var exportPng = Tool("Export PNG...", (_, _) => ExportCurrent());
        var exportSvg = Tool("Export SVG...", (_, _) => ExportCurrentSvg());
        exportPng.Enabled = !_readOnlyPreview;
        exportSvg.Enabled = !_readOnlyPreview;
        if (_readOnlyPreview)
        {
            exportPng.Text = "Export PNG [PRO]";
            exportSvg.Text = "Export SVG [PRO]";
        }
        tools.Controls.Add(exportPng);
        tools.Controls.Add(exportSvg);

        // These tab titles must match the strings in CurrentCanvas and the help dictionary keys;
        // renaming a tab in only one place makes CurrentCanvas return null for that tab.
        AddTab(GraphicalCollectionViewMode.Taxonomy, "Taxonomy");
        AddTab(GraphicalCollectionViewMode.GeologicalTime, "Geological Time");
        AddTab(GraphicalCollectionViewMode.Stratigraphy, "Stratigraphy");
        AddTab(GraphicalCollectionViewMode.Localities, "Localities");
        UI.ToolTabContextHelp.Configure(this, _tabs, new Dictionary<string, UI.ToolTabContextHelp.TabHelp>(StringComparer.OrdinalIgnoreCase)
        {
            ["Taxonomy"] = new(Help.WinForms.HelpContextIds.GraphicalCollectionTaxonomyTab, "Taxonomy"),
            ["Geological Time"] = new(Help.WinForms.HelpContextIds.GraphicalCollectionGeologicalTimeTab, "Geological Time"),
            ["Stratigraphy"] = new(Help.WinForms.HelpContextIds.GraphicalCollectionStratigraphyTab, "Stratigraphy"),
            ["Localities"] = new(Help.WinForms.HelpContextIds.GraphicalCollectionLocalitiesTab, "Localities")
        });

        var bar = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 32, Padding = new Padding(10, 3, 10, 3), ColumnCount = 2 };
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _status.Dock = DockStyle.Fill;
        bar.Controls.Add(_status, 0, 0);
        bar.Controls.Add(_busy, 1, 0);

        // WinForms docks the last-added control first, so head ends up on top, then tools, then
        // the legend, the bar takes the bottom, and the tabs fill the remaining space.
        Controls.Add(_tabs);
        Controls.Add(bar);
        Controls.Add(_legend);
        Controls.Add(tools);
        Controls.Add(head);
        RebuildLegend();
        // Enter outside the search box triggers Refresh, and Escape triggers Close, whose Cancel
        // result closes the form.
        AcceptButton = _refresh;
        CancelButton = close;
    }

    private void AddTab(GraphicalCollectionViewMode mode, string title)
    {
        var page = new TabPage(title) { Padding = new Padding(0) };
        var canvas = new GraphicalCollectionTreeCanvas { Dock = DockStyle.Fill };
        page.Controls.Add(canvas);
        _tabs.TabPages.Add(page);
        _canvases[mode] = canvas;
    }

    private static Button Tool(string text, EventHandler click, int? width = null)
    {
        // A button auto-sizes only when no width is given; the zoom buttons pass 34 to stay
        // narrow.
        var button = new Button { Text = text, AutoSize = width is null, Height = 29 };
        if (width is not null) button.Width = width.Value;
        button.Click += click;
        return button;
    }

    private void WireEvents()
    {
        _refresh.Click += async (_, _) => await RefreshDataAsync();
        _search.PreviewKeyDown += delegate(object? _, PreviewKeyDownEventArgs e)
        {
            // Marking Enter as an input key lets the TextBox receive it, instead of the form's
            // AcceptButton running Refresh.
            if (e.KeyCode == Keys.Enter) e.IsInputKey = true;
        };
        _search.KeyDown += delegate(object? _, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter) return;
            FindNext();
            // Suppressing the key press keeps the TextBox from handling Enter itself once FindNext
            // has run.
            e.SuppressKeyPress = true;
        };
        _showImages.CheckedChanged += delegate
        {
            // The setting goes to every canvas, not just the visible one, so switching tabs keeps
            // all views consistent.
            foreach (var canvas in _canvases.Values) canvas.ShowImages = _showImages.Checked;
            UpdateStatus();
        };
        _sizeByCount.CheckedChanged += delegate
        {
            foreach (var canvas in _canvases.Values) canvas.SizeByCount = _sizeByCount.Checked;
            UpdateStatus();
        };
        // The legend, zoom label and status all depend on the selected tab's canvas, so each is
        // recomputed when the tab changes.
        _tabs.SelectedIndexChanged += delegate { RebuildLegend(); UpdateZoom(); UpdateStatus(); };
        foreach (var canvas in _canvases.Values)
        {
            canvas.NodeActivated += OpenNode;
            canvas.CompareRequested += CompareNode;
            canvas.NodeSelectionChanged += delegate { UpdateStatus(); };
            canvas.ZoomChanged += delegate
            {
                // Each handler captures its own loop canvas, so zoom changes on a hidden tab do
                // not overwrite the label for the visible one.
                if (ReferenceEquals(canvas, CurrentCanvas)) UpdateZoom();
            };
        }
    }

    private async Task RefreshDataAsync()
    {
        // A call made while a refresh is running returns at once without queuing another.
        if (_refreshing) return;
        _refreshing = true;
        _refresh.Enabled = false;
        _busy.Visible = true;
        _status.Text = "Reading the active collection...";
        try
        {
            // The analysis runs on a pool thread. Awaiting resumes on the UI thread, so the
            // canvases and labels below are updated from the UI thread.
            var snapshot = await Task.Run(() => CollectionAnalyticsService.Analyze(_collection, _fossilsFolder, _sitesFolder, _lifetimeCancellation.Token), _lifetimeCancellation.Token);
            // The form may have been closed during the await; in that case no control is touched.
            if (IsDisposed || _lifetimeCancellation.IsCancellationRequested) return;
            _snapshot = snapshot;
            foreach (var item in _canvases)
            {
                // Every view mode gets its own tree built from the same snapshot, and the current
                // checkbox states are carried onto the new trees.
                var root = GraphicalCollectionTreeBuilder.Build(snapshot, item.Key);
                item.Value.SetRoot(root);
                item.Value.ShowImages = _showImages.Checked;
                item.Value.SizeByCount = _sizeByCount.Checked;
            }
            // Only the visible canvas is fitted; the other canvases keep whatever zoom they have.
            CurrentCanvas?.FitToWindow();
            RebuildLegend();
            UpdateZoom();
            UpdateStatus();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _status.Text = "Unable to build the graphical collection.";
            MessageBox.Show(this, ex.Message, "Graphical Collection", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // On a disposed form the controls are left alone, and _refreshing stays set, so no
            // further refresh can start.
            if (!IsDisposed)
            {
                _refreshing = false;
                _refresh.Enabled = true;
                _busy.Visible = false;
            }
        }
    }

    private void OpenNode(object? sender, GraphicalCollectionNodeEventArgs e)
    {
        // A node with exactly one record opens it directly if the file still exists. Any other
        // count, including zero, opens the list dialog instead.
        if (e.Node.Records.Count == 1)
        {
            var record = e.Node.Records[0];
            if (File.Exists(record.Path)) _openRecord(record.Path);
            else MessageBox.Show(this, "The specimen record is no longer available:\n\n" + record.Path, "Graphical Collection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The list dialog is modal and is disposed as soon as it closes; records chosen in it go
        // through the same open callback.
        using var lineage = new DataQualityForms.CollectionAnalyticsForm(e.Node.Rank + ": " + e.Node.Label, e.Node.Records, _openRecord);
        Help.WinForms.HtmlHelpService.SetContext(lineage, Help.WinForms.HelpContextIds.GraphicalCollection);
        lineage.ShowDialog(this);
    }

    private void CompareNode(object? sender, GraphicalCollectionNodeEventArgs e)
    {
        // Blank paths and missing files are dropped, and duplicates are removed
        // case-insensitively. Example: 5 records, with two paths differing only in case and one
        // deleted file, give 3 paths.
        var recordPaths = e.Node.Records
            .Select(static record => record.Path)
            .Where(static path => !string.IsNullOrWhiteSpace(path) && File.Exists(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // The count is checked after filtering. With the 3 paths from that example the comparison
        // proceeds; with 5 distinct existing files it is refused.
        if (recordPaths.Length < 2 || recordPaths.Length > 4)
        {
            MessageBox.Show(
                this,
                "Side-by-side comparison supports 2 to 4 available specimen records.",
                "Graphical Collection",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }
        _compareRecords(recordPaths);
    }

    private GraphicalCollectionTreeCanvas? CurrentCanvas
    {
        get
        {
            // The canvas is found through the tab title mapped to a view mode, not through the tab
            // index.
            var index = _tabs.SelectedIndex;
            if (index < 0 || index >= _tabs.TabPages.Count) return null;
            var title = _tabs.TabPages[index].Text;
            GraphicalCollectionViewMode? mode = title switch
            {
                "Taxonomy" => GraphicalCollectionViewMode.Taxonomy,
                "Geological Time" => GraphicalCollectionViewMode.GeologicalTime,
                "Stratigraphy" => GraphicalCollectionViewMode.Stratigraphy,
                "Localities" => GraphicalCollectionViewMode.Localities,
                _ => null
            };
            return mode is null || !_canvases.TryGetValue(mode.Value, out var result) ? null : result;
        }
    }

    private void RebuildLegend()
    {
        _legend.SuspendLayout();
        try
        {
            _legend.Controls.Clear();
            // The canvas's own ranks are used when it reports any. Before a tree is loaded, a
            // fixed list is chosen by tab index, which assumes the tabs stay in the order AddTab
            // added them.
            IReadOnlyList<string> legendRanks = CurrentCanvas?.GetLegendRanks() ?? Array.Empty<string>();
            IReadOnlyList<string> ranks = legendRanks.Count > 0
                ? legendRanks
                : _tabs.SelectedIndex switch
                {
                    0 => new[] { "Collection", "Kingdom", "Phylum", "Class", "Order", "Family", "Genus", "Species" },
                    1 => new[] { "Collection", "Eon", "Era", "Period", "Epoch", "Stage / Age" },
                    2 => new[] { "Collection", "Group", "Formation", "Member" },
                    3 => new[] { "Collection", "Country", "Province / State", "Region", "Locality", "Site" },
                    _ => new[] { "Collection" }
                };
            _legend.Controls.Add(new Label { Text = "Legend:", AutoSize = true, Margin = new Padding(0, 3, 7, 0), Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold) });
            foreach (var rank in ranks)
            {
                var item = new FlowLayoutPanel { AutoSize = true, Height = 22, WrapContents = false, Margin = new Padding(0, 0, 10, 0) };
                var swatch = new Label
                {
                    BackColor = GraphicalCollectionTreeCanvas.RankColor(rank),
                    BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle,
                    Width = 15,
                    Height = 15,
                    Margin = new Padding(0, 1, 4, 0)
                };
                // Keeps the theme manager from overwriting the rank colour of the swatch.
                ApplicationThemeManager.PreserveCustomAppearance(swatch);
                item.Controls.Add(swatch);
                item.Controls.Add(new Label { Text = rank, AutoSize = true, Margin = new Padding(0, 1, 0, 0) });
                _legend.Controls.Add(item);
            }
        }
        finally
        {
            // Layout is suspended while the labels are replaced and resumed once at the end, so
            // the legend is laid out in a single pass.
            _legend.ResumeLayout(true);
        }
    }

    private void FindNext()
    {
        // Searching needs a canvas and non-blank text; otherwise nothing happens, not even a beep.
        if (CurrentCanvas is null || string.IsNullOrWhiteSpace(_search.Text)) return;
        // The search runs on the visible canvas with the text as typed; the Trim applies only to
        // the message below.
        if (!CurrentCanvas.FindNext(_search.Text))
        {
            _status.Text = "No node found for “" + _search.Text.Trim() + "”.";
            System.Media.SystemSounds.Beep.Play();
            return;
        }
        UpdateStatus();
    }

    private void ChangeZoom(float delta)
    {
        // Each click asks for current zoom plus or minus 0.1; from 1.0 that is 1.1. Any range
        // limit is left to the canvas.
        if (CurrentCanvas is not null) CurrentCanvas.SetZoom(CurrentCanvas.Zoom + delta);
    }

    private void UpdateZoom()
    {
        // Zoom is a factor, so 1.25 shows as "125%"; the "0" format rounds to a whole percent.
        _zoom.Text = CurrentCanvas is null ? "—" : $"{CurrentCanvas.Zoom * 100:0}%";
    }

    private void UpdateStatus()
    {
        if (_snapshot is null)
        {
            _status.Text = "Ready.";
            return;
        }
        var canvas = CurrentCanvas;
        var node = canvas?.SelectedNode;
        // The selected node's part is empty when nothing is selected, so the status then shows
        // only the totals.
        var nodeStatus = node is null ? string.Empty : $"  •  {node.Rank}: {node.Label} ({node.SpecimenCount})";
        // The status shows the snapshot total specimen count, and the visible node count of the
        // current canvas, or 0 when no canvas is found.
        _status.Text = $"{_snapshot.TotalSpecimens} specimens  •  {canvas?.VisibleNodeCount ?? 0} visible nodes{nodeStatus}";
    }

    private void ExportCurrent()
    {
        // Export needs a loaded tree on the visible canvas; otherwise the dialog never opens.
        if (CurrentCanvas?.Root is null) return;
        using var dialog = new SaveFileDialog
        {
            Title = "Export graphical collection as PNG",
            Filter = "PNG image (*.png)|*.png",
            DefaultExt = "png",
            AddExtension = true,
            FileName = SafeName(_collection.DisplayName) + "-graphical-collection.png"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // Export failures, such as a locked or unwritable file, are shown as a warning rather
            // than left to propagate.
            CurrentCanvas.ExportPng(dialog.FileName);
            _status.Text = "PNG exported: " + dialog.FileName;
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Export PNG", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    private void ExportCurrentSvg()
    {
        // Same guard as the PNG export; only the visible canvas is exported.
        if (CurrentCanvas?.Root is null) return;

        using var dialog = new SaveFileDialog
        {
            Title = "Export graphical collection as SVG",
            Filter = "SVG vector image (*.svg)|*.svg",
            DefaultExt = "svg",
            AddExtension = true,
            FileName = SafeName(_collection.DisplayName) + "-graphical-collection.svg"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            CurrentCanvas.ExportSvg(dialog.FileName);
            _status.Text = "SVG exported: " + dialog.FileName;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Export SVG", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private static string SafeName(string text)
    {
        // Each character the platform forbids in file names becomes an underscore. A null name and
        // a result that is only whitespace both become "Collection"; otherwise the result is
        // trimmed.
        var invalid = Path.GetInvalidFileNameChars().ToHashSet();
        var value = new string((text ?? "Collection").Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        return string.IsNullOrWhiteSpace(value) ? "Collection" : value.Trim();
    }
}
