/*
 * Reads one collection's specimen records into a snapshot on a background task, then
 * cross-tabulates them by a chosen row dimension and column dimension into a grid with row totals,
 * column totals and a grand total. The data path is OnShown or Refresh, then ReloadSnapshotAsync,
 * then GenerateMatrix. GenerateMatrix filters the records and builds the matrix through two small
 * string-keyed caches, then rebuilds the grid and tags each count cell with a CellScope.
 * DescribeCell, ShowMatchingRecords and the heat-map code read those tags and rely on grid rows
 * lining up with matrix rows. While code changes selectors itself, the shared _applyingView flag
 * stops the change handlers from regenerating the matrix or dropping the saved-view selection. The
 * last settings are saved per collection when the form closes and restored before events are
 * wired.
 */
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using CalteMex.Analytics;
using CalteMex.Collections;
using CalteMex.Theming;

namespace CalteMex.Explorer;

/// <summary>
/// Modeless Windows Forms window for one collection; callers can find an open instance through
/// CollectionId, and record, explorer and search navigation are passed on to the drill-down window
/// as callbacks.
/// </summary>
public sealed class CollectionMatrixForm : Form
{
    private readonly CollectionDefinition _collection;
    private readonly string _fossilsFolder;
    private readonly string _sitesFolder;
    /// <summary>
    /// Required callback that opens one record. It is never called here directly and is only handed
    /// to each CollectionMatrixDrillDownForm.
    /// </summary>
    private readonly Action<string> _openRecord;
    /// <summary>
    /// Optional navigation callbacks that are passed through unchanged to the drill-down window,
    /// null included.
    /// </summary>
    private readonly Action<IReadOnlyList<string>, string>? _openExplorer;
    private readonly Action<IReadOnlyList<string>, string>? _openSearch;
    public Guid CollectionId => _collection.Id;
    /// <summary>
    /// Canceled in Dispose so that a CollectionAnalyticsService.Analyze call still running on the
    /// thread pool can stop. ReloadSnapshotAsync also checks it to tell its own shutdown apart from
    /// other cancellations.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCancellation = new();

    private readonly ComboBox _rowSelector = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
    private readonly ComboBox _columnSelector = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
    private readonly ComboBox _countSelector = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
    private readonly CheckBox _includeUnassigned = new() { Text = "Include unassigned", AutoSize = true };
    private readonly CheckBox _heatMap = new() { Text = "Heat map", AutoSize = true };
    private readonly ComboBox _savedViewSelector = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    private readonly Button _saveViewButton = new() { Text = "Save view...", AutoSize = true };
    private readonly Button _deleteViewButton = new() { Text = "Delete", AutoSize = true, Enabled = false };
    private readonly Button _defaultViewButton = new() { Text = "Default", AutoSize = true };
    private readonly Button _filterButton = new() { Text = "Filter...", AutoSize = true };
    private readonly Button _clearFiltersButton = new() { Text = "Clear filters", AutoSize = true, Enabled = false };
    private readonly Button _refreshButton = new() { Text = "Refresh", AutoSize = true };
    private readonly Button _exportExcelButton = new() { Text = "Export Excel...", AutoSize = true, Enabled = false };
    private readonly Button _exportCsvButton = new() { Text = "Export CSV...", AutoSize = true, Enabled = false };
    private readonly Button _previewButton = new() { Text = "Preview...", AutoSize = true, Enabled = false };
    private readonly Button _printButton = new() { Text = "Print / PDF...", AutoSize = true, Enabled = false };
    private readonly Button _closeButton = new() { Text = "Close", AutoSize = true };
    private readonly Button _helpButton = new() { Text = "?", AutoSize = false, Width = 34, Height = 28 };
    private readonly Label _subtitle = new() { AutoEllipsis = true };
    private readonly Label _filterSummary = new() { AutoEllipsis = true };
    private readonly Label _summary = new() { AutoEllipsis = true };
    /// <summary>
    /// Marquee bar that is visible only while ReloadSnapshotAsync is reading the collection.
    /// </summary>
    private readonly ProgressBar _busy = new() { Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 28, Visible = false, Width = 160 };
    private readonly DataGridView _grid = new DoubleBufferedGrid();
    /// <summary>
    /// Holds the last-used state, named saved views and view deletions, each keyed by
    /// _collection.Id.
    /// </summary>
    private readonly CollectionMatrixViewStore _viewStore = new();
    /// <summary>
    /// Records that passed the filter, keyed by _filter.ToCacheKey(). Like the two caches below it,
    /// it is capped by RememberCacheEntry and emptied whenever a new snapshot is read.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<AnalyticsRecordSummary>> _filteredRecordsCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Built matrices, keyed by the filter key plus the row dimension, column dimension, count mode
    /// and unassigned flag (see CreateMatrixCacheKey).
    /// </summary>
    private readonly Dictionary<string, CollectionMatrixResult> _matrixCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Drill-down record lists, keyed per cell scope in ShowMatchingRecords, with a cap of 32
    /// entries.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<AnalyticsRecordSummary>> _drillDownCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Stays null until the first background read finishes. GenerateMatrix does nothing and the
    /// filter editor refuses to open while it is null.
    /// </summary>
    private CollectionAnalyticsSnapshot? _snapshot;
    /// <summary>
    /// The matrix currently shown in the grid. Export, preview, print, drill-down and heat-map
    /// refresh all read it, so it must always match the grid's rows and columns.
    /// </summary>
    private CollectionMatrixResult? _currentMatrix;
    /// <summary>
    /// Records that passed the current filter. Drill-down searches only these, so the specimens
    /// listed for a cell honour the active filters.
    /// </summary>
    private IReadOnlyList<AnalyticsRecordSummary> _currentFilteredRecords = Array.Empty<AnalyticsRecordSummary>();
    private CollectionMatrixFilter _filter = new();
    /// <summary>
    /// Re-entrancy guard for ReloadSnapshotAsync. It also keeps the Delete and Clear filters
    /// buttons disabled during a reload.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// True while code sets selectors or the saved-view list itself. The change handlers check it
    /// and return early, so one programmatic update cannot start several regenerations or reset the
    /// saved-view selection.
    /// </summary>
    private bool _applyingView;
    /// <summary>
    /// Bold variant of the grid font, owned by this form. It is replaced in RefreshBoldFontFromGrid
    /// and disposed there and in Dispose.
    /// </summary>
    private Font? _matrixBoldFont;

    public CollectionMatrixForm(
        CollectionDefinition collection,
        string fossilsFolder,
        string sitesFolder,
        Action<string> openRecord,
        Action<IReadOnlyList<string>, string>? openExplorer = null,
        Action<IReadOnlyList<string>, string>? openSearch = null)
    {
        // The collection, fossils folder and record callback are required. The sites folder and
        // the two navigation callbacks are stored as given.
        _collection = collection ?? throw new ArgumentNullException(nameof(collection));
        _fossilsFolder = fossilsFolder ?? throw new ArgumentNullException(nameof(fossilsFolder));
        _sitesFolder = sitesFolder;
        _openRecord = openRecord ?? throw new ArgumentNullException(nameof(openRecord));
        _openExplorer = openExplorer;
        _openSearch = openSearch;

        Text = "Collection Matrix — " + _collection.DisplayName;
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(980, 600);
        Size = new Size(1320, 800);
        KeyPreview = true;
        CalteMex.Help.WinForms.HtmlHelpService.SetContext(this, CalteMex.Help.WinForms.HelpContextIds.CollectionMatrix);

        // Order matters here. InitializeUi fills the selectors and picks their defaults, and
        // LoadLastSavedState applies the stored settings, both before WireEvents attaches
        // handlers. None of these programmatic changes can therefore trigger matrix generation
        // before any data exists.
        InitializeUi();
        LoadLastSavedState();
        WireEvents();
        ApplicationThemeManager.Register(this);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The read starts only once the window is visible, so the form appears at once with the
        // busy bar. The task is not awaited because ReloadSnapshotAsync catches and reports its
        // own failures.
        _ = ReloadSnapshotAsync(true);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Cancels before disposing so that a running Analyze call sees the request and the
            // OperationCanceledException filter in ReloadSnapshotAsync still matches.
            _lifetimeCancellation.Cancel();
            _lifetimeCancellation.Dispose();
            _matrixBoldFont?.Dispose();
        }

        base.Dispose(disposing);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Skips saving when closing has already been canceled at this point. Any failure in the
        // store is swallowed so the window can always close.
        if (!e.Cancel)
        {
            try
            {
                // Stores the selectors, heat-map flag and filter as the state to reopen with next
                // time for this collection.
                _viewStore.SaveLastState(_collection.Id, CreateCurrentViewState());
            }
            catch
            {
                // Closing the form should never be blocked by a non-essential UI preference.
            }
        }

        base.OnFormClosing(e);
    }

    private void InitializeUi()
    {
        // Two-column header. The title and subtitle stack on the left, and the action buttons sit
        // in an auto-sized right column that spans both rows.
        var header = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 86,
            Padding = new Padding(14, 10, 14, 8),
            ColumnCount = 2,
            RowCount = 2
        };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        header.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
        header.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        var title = new Label
        {
            Text = "Collection Matrix",
            Dock = DockStyle.Fill,
            Font = new Font(Font.FontFamily, 13f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        };
        _subtitle.Text = _collection.DisplayName + "  •  " + _collection.DataFolder;
        _subtitle.Dock = DockStyle.Fill;
        _subtitle.TextAlign = ContentAlignment.MiddleLeft;

        var actions = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Dock = DockStyle.Fill,
            Anchor = AnchorStyles.Right
        };
        actions.Controls.Add(_refreshButton);
        actions.Controls.Add(_exportExcelButton);
        actions.Controls.Add(_exportCsvButton);
        actions.Controls.Add(_previewButton);
        actions.Controls.Add(_printButton);
        actions.Controls.Add(_helpButton);
        actions.Controls.Add(_closeButton);

        header.Controls.Add(title, 0, 0);
        header.Controls.Add(actions, 1, 0);
        header.SetRowSpan(actions, 2);
        header.Controls.Add(_subtitle, 0, 1);

        // Options area in three rows: the matrix options, the saved-view controls, and a filter
        // summary line that takes the remaining height.
        var controls = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 126,
            Padding = new Padding(12, 7, 12, 5),
            ColumnCount = 1,
            RowCount = 3
        };
        controls.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
        controls.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));
        controls.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        var controlsRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false
        };
        controlsRow.Controls.Add(Label("Rows:"));
        controlsRow.Controls.Add(_rowSelector);
        controlsRow.Controls.Add(Label("Columns:", 14));
        controlsRow.Controls.Add(_columnSelector);
        controlsRow.Controls.Add(Label("Count:", 14));
        controlsRow.Controls.Add(_countSelector);
        _includeUnassigned.Margin = new Padding(16, 7, 0, 0);
        _heatMap.Margin = new Padding(14, 7, 0, 0);
        controlsRow.Controls.Add(_includeUnassigned);
        controlsRow.Controls.Add(_heatMap);
        controlsRow.Controls.Add(_filterButton);
        controlsRow.Controls.Add(_clearFiltersButton);

        var savedViewsRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false
        };
        savedViewsRow.Controls.Add(Label("Saved view:"));
        savedViewsRow.Controls.Add(_savedViewSelector);
        savedViewsRow.Controls.Add(_saveViewButton);
        savedViewsRow.Controls.Add(_deleteViewButton);
        savedViewsRow.Controls.Add(_defaultViewButton);
        savedViewsRow.Controls.Add(new Label
        {
            Text = "Views are stored for this Collection on this Windows account.",
            AutoSize = true,
            Margin = new Padding(14, 7, 0, 0)
        });

        _filterSummary.Text = "Filters: None";
        _filterSummary.Dock = DockStyle.Fill;
        _filterSummary.TextAlign = ContentAlignment.MiddleLeft;
        _filterSummary.Padding = new Padding(0, 3, 0, 0);

        controls.Controls.Add(controlsRow, 0, 0);
        controls.Controls.Add(savedViewsRow, 0, 1);
        controls.Controls.Add(_filterSummary, 0, 2);

        ConfigureGrid();

        var status = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 38,
            Padding = new Padding(10, 4, 10, 4),
            ColumnCount = 2
        };
        status.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        status.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180f));
        _summary.Dock = DockStyle.Fill;
        _summary.TextAlign = ContentAlignment.MiddleLeft;
        _summary.Text = "Ready. Double-click a matrix value to see matching specimens.";
        _busy.Dock = DockStyle.Fill;
        status.Controls.Add(_summary, 0, 0);
        status.Controls.Add(_busy, 1, 0);

        // The grid is added first and docks with Fill. Windows Forms docks later-added controls
        // first, so the header and options panels take the top, the status bar takes the bottom,
        // and the grid gets whatever space is left.
        Controls.Add(_grid);
        Controls.Add(status);
        Controls.Add(controls);
        Controls.Add(header);

        // Row and column choices come from separate lists on CollectionMatrixService, so the two
        // selectors can offer different dimensions. Each item shows the service's display name.
        foreach (CollectionMatrixDimension dimension in CollectionMatrixService.AvailableRowDimensions)
        {
            _rowSelector.Items.Add(new DimensionOption(dimension, CollectionMatrixService.GetDisplayName(dimension)));
        }

        foreach (CollectionMatrixDimension dimension in CollectionMatrixService.AvailableColumnDimensions)
        {
            _columnSelector.Items.Add(new DimensionOption(dimension, CollectionMatrixService.GetDisplayName(dimension)));
        }

        foreach (CollectionMatrixCountMode mode in Enum.GetValues<CollectionMatrixCountMode>())
        {
            _countSelector.Items.Add(new CountModeOption(mode, CollectionMatrixService.GetCountModeDisplayName(mode)));
        }

        // FindIndex returns -1 when Period is not offered as a row dimension, and Math.Max turns
        // that into 0, so the first item is chosen instead. The column default works the same way
        // with Phylum.
        _rowSelector.SelectedIndex = Math.Max(0, _rowSelector.Items.Cast<DimensionOption>().ToList()
            .FindIndex(item => item.Dimension == CollectionMatrixDimension.Period));
        _columnSelector.SelectedIndex = Math.Max(0, _columnSelector.Items.Cast<DimensionOption>().ToList()
            .FindIndex(item => item.Dimension == CollectionMatrixDimension.Phylum));
        _countSelector.SelectedIndex = 0;
        // Enter triggers Refresh through AcceptButton and Escape closes through CancelButton. The
        // form's KeyDown handler also handles both keys, because KeyPreview is on.
        AcceptButton = _refreshButton;
        CancelButton = _closeButton;
    }

    /// <summary>
    /// Builds a caption label with a top margin of 7 so it lines up with the combo boxes beside it.
    /// The left argument adds space between groups of controls.
    /// </summary>
    private static Label Label(string text, int left = 0) =>
        new()
        {
            Text = text,
            AutoSize = true,
            Margin = new Padding(left, 7, 6, 0)
        };

    /// <summary>
    /// Read-only, single-cell selection with no user row or column changes. Copying to the
    /// clipboard always includes header text, so a copied cell carries its column name.
    /// </summary>
    private void ConfigureGrid()
    {
        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AllowUserToOrderColumns = false;
        _grid.AllowUserToResizeRows = false;
        _grid.MultiSelect = false;
        _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
        _grid.RowHeadersVisible = false;
        _grid.AutoGenerateColumns = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        _grid.ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableAlwaysIncludeHeaderText;
        _grid.StandardTab = true;
        _grid.EnableHeadersVisualStyles = false;
    }

    private void WireEvents()
    {
        // ConfigureAwait(true) resumes on the UI thread, which the reload needs because it updates
        // controls after the await.
        _refreshButton.Click += async (_, _) => await ReloadSnapshotAsync(true).ConfigureAwait(true);
        _exportExcelButton.Click += (_, _) => ExportMatrix("xlsx");
        _exportCsvButton.Click += (_, _) => ExportMatrix("csv");
        _previewButton.Click += (_, _) => PreviewMatrix();
        _printButton.Click += (_, _) => PrintMatrix();
        _closeButton.Click += (_, _) => Close();
        _helpButton.Click += (_, _) => CalteMex.Help.WinForms.HtmlHelpService.ShowContext(this, CalteMex.Help.WinForms.HelpContextIds.CollectionMatrix);
        // Changing any of these options rebuilds the matrix. The heat-map box only recolours
        // existing cells, because colour is not part of any cache key.
        _rowSelector.SelectedIndexChanged += (_, _) => OnGenerationOptionsChanged();
        _columnSelector.SelectedIndexChanged += (_, _) => OnGenerationOptionsChanged();
        _countSelector.SelectedIndexChanged += (_, _) => OnGenerationOptionsChanged();
        _includeUnassigned.CheckedChanged += (_, _) => OnGenerationOptionsChanged();
        _heatMap.CheckedChanged += (_, _) => OnHeatMapChanged();
        _savedViewSelector.SelectedIndexChanged += (_, _) => LoadSelectedSavedView();
        _saveViewButton.Click += (_, _) => SaveCurrentViewAs();
        _deleteViewButton.Click += (_, _) => DeleteSelectedSavedView();
        _defaultViewButton.Click += (_, _) => ResetToCollectionDefault();
        _filterButton.Click += (_, _) => OpenFilterEditor();
        // Clearing filters replaces the filter with an empty one, leaves any selected saved view,
        // and rebuilds. The filtered-record cache may already hold the unfiltered set.
        _clearFiltersButton.Click += (_, _) =>
        {
            _filter = new CollectionMatrixFilter();
            UpdateFilterSummary();
            MarkCurrentViewAsUnsaved();
            GenerateMatrix();
        };
        _grid.CellDoubleClick += (_, e) =>
        {
            // Negative indexes come from header double-clicks, which open nothing.
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0)
            {
                ShowMatchingRecords(e.RowIndex, e.ColumnIndex);
            }
        };
        // Updates the status line whenever keyboard or mouse moves the current cell, using the
        // cell's CellScope tag.
        _grid.CellEnter += (_, e) => DescribeCell(e.RowIndex, e.ColumnIndex);
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape)
            {
                Close();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.F1)
            {
                CalteMex.Help.WinForms.HtmlHelpService.ShowContext(this, CalteMex.Help.WinForms.HelpContextIds.CollectionMatrix);
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Enter && _grid.Focused && _grid.CurrentCell is not null)
            {
                ShowMatchingRecords(_grid.CurrentCell.RowIndex, _grid.CurrentCell.ColumnIndex);
                e.Handled = true;
            }
        };
    }

    /// <summary>
    /// With reloadSnapshot false, an existing snapshot is reused and only the matrix is rebuilt.
    /// Every call in this class passes true, which always re-reads the collection.
    /// </summary>
    private async Task ReloadSnapshotAsync(bool reloadSnapshot)
    {
        // A second Refresh click or Shown event during a read returns immediately instead of
        // starting another read.
        if (_refreshing)
        {
            return;
        }

        _refreshing = true;
        // Options are disabled for the whole read, so no option change can call GenerateMatrix
        // while _snapshot is being replaced.
        SetControlsEnabled(false);
        _busy.Visible = true;
        _summary.Text = "Reading collection records...";

        try
        {
            if (reloadSnapshot || _snapshot is null)
            {
                var token = _lifetimeCancellation.Token;
                // Analyze runs on the thread pool with the form's lifetime token, both as a
                // parameter and to Task.Run. ConfigureAwait(true) brings the assignment and the
                // later grid work back to the UI thread.
                _snapshot = await Task.Run(
                    () => CollectionAnalyticsService.Analyze(_collection, _fossilsFolder, _sitesFolder, token),
                    token).ConfigureAwait(true);
                // The cache keys describe only filters and options, not snapshot contents. Without
                // clearing, a refreshed snapshot would keep showing matrices built from the old
                // records.
                InvalidateMatrixCaches();
            }

            // The form may have been closed and disposed while the read was awaited, and then no
            // control may be touched.
            if (!IsDisposed)
            {
                GenerateMatrix();
            }
        }
        catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
        {
            // The form is closing; no further UI work is needed.
        }
        catch (Exception exception)
        {
            // Any other failure, including cancellation not caused by disposal, is reported in a
            // message box and in the status line. The previous matrix stays in the grid.
            if (!IsDisposed)
            {
                _summary.Text = "Unable to generate Collection Matrix.";
                MessageBox.Show(this, exception.Message, "Collection Matrix", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        finally
        {
            if (!IsDisposed)
            {
                _busy.Visible = false;
                SetControlsEnabled(true);
            }

            // Reset even after disposal, so the guard never stays set.
            _refreshing = false;
        }
    }

    /// <summary>
    /// Delete needs a saved view to be selected, Clear filters needs a non-empty filter, and
    /// export, preview and print need a built matrix. Close always stays enabled so the user can
    /// leave during a long read.
    /// </summary>
    private void SetControlsEnabled(bool enabled)
    {
        _refreshButton.Enabled = enabled;
        _rowSelector.Enabled = enabled;
        _columnSelector.Enabled = enabled;
        _countSelector.Enabled = enabled;
        _includeUnassigned.Enabled = enabled;
        _heatMap.Enabled = enabled;
        _savedViewSelector.Enabled = enabled;
        _saveViewButton.Enabled = enabled;
        _defaultViewButton.Enabled = enabled;
        _deleteViewButton.Enabled = enabled && GetSelectedSavedView() is not null;
        _filterButton.Enabled = enabled;
        _clearFiltersButton.Enabled = enabled && !_filter.IsEmpty;
        var hasMatrix = enabled && _currentMatrix is not null;
        _exportExcelButton.Enabled = hasMatrix;
        _exportCsvButton.Enabled = hasMatrix;
        _previewButton.Enabled = hasMatrix;
        _printButton.Enabled = hasMatrix;
        _closeButton.Enabled = true;
    }

    /// <summary>
    /// "xlsx" selects the Excel exporter and dialog text. Any other extension is treated as CSV.
    /// </summary>
    private void ExportMatrix(string extension)
    {
        if (_currentMatrix is null)
        {
            MessageBox.Show(
                this,
                "Generate the matrix before exporting it.",
                "Collection Matrix",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        using var dialog = new SaveFileDialog
        {
            Title = extension == "xlsx" ? "Export Collection Matrix to Excel" : "Export Collection Matrix to CSV",
            Filter = extension == "xlsx"
                ? "Excel workbook (*.xlsx)|*.xlsx"
                : "CSV file (*.csv)|*.csv",
            DefaultExt = extension,
            AddExtension = true,
            FileName = CreateDefaultExportFileName(extension)
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        var exportTitle = extension == "xlsx" ? "Export Excel" : "Export CSV";
        try
        {
            // The presentation context records the filter summary, heat-map flag and current local
            // time, so exported files describe the view they came from.
            CollectionMatrixPresentationContext presentation = CreatePresentationContext();
            if (extension == "xlsx")
            {
                CollectionMatrixExporter.ExportExcel(dialog.FileName, _currentMatrix, presentation);
            }
            else
            {
                CollectionMatrixExporter.ExportCsv(dialog.FileName, _currentMatrix, presentation);
            }
            MessageBox.Show(this, "Collection Matrix exported to:\n" + dialog.FileName, exportTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, exportTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void PreviewMatrix()
    {
        if (_currentMatrix is null)
        {
            MessageBox.Show(this, "Generate the matrix before previewing it.", "Collection Matrix", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            // The print document lives only until the preview dialog closes, because
            // ShowPrintPreview blocks until then.
            using var printer = new CollectionMatrixPrintDocument(_currentMatrix, CreatePresentationContext());
            ShowPrintPreview(printer.Document, "Collection Matrix — Print Preview");
        }
        catch (System.Drawing.Printing.InvalidPrinterException exception)
        {
            MessageBox.Show(
                this,
                "Print preview is not available because Windows does not currently have a valid printer configured.\n\n" + exception.Message,
                "Print Preview",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, "The Collection Matrix preview could not be generated.\n\n" + exception.Message, "Print Preview", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void PrintMatrix()
    {
        if (_currentMatrix is null)
        {
            MessageBox.Show(this, "Generate the matrix before printing it.", "Collection Matrix", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            // PrintMatrix never calls Print itself. After the user accepts the print dialog, the
            // same document, now carrying the chosen printer settings, opens in a preview window
            // from which output is sent.
            using var printer = new CollectionMatrixPrintDocument(_currentMatrix, CreatePresentationContext());
            using var dialog = new PrintDialog
            {
                Document = printer.Document,
                UseEXDialog = false,
                AllowSelection = false,
                AllowSomePages = false
            };

            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            ShowPrintPreview(printer.Document, "Collection Matrix — Print / PDF Preview");
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, "The Collection Matrix could not be printed.\n\n" + exception.Message, "Print / PDF", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Modal preview sized for a wide matrix. The dialog is disposed when it closes, but the
    /// document it shows is not.
    /// </summary>
    private void ShowPrintPreview(System.Drawing.Printing.PrintDocument document, string title)
    {
        using var preview = new PrintPreviewDialog
        {
            Document = document,
            Width = 1120,
            Height = 820,
            StartPosition = FormStartPosition.CenterParent,
            UseAntiAlias = true,
            Text = title
        };

        preview.ShowDialog(this);
    }

    private CollectionMatrixPresentationContext CreatePresentationContext()
    {
        return new CollectionMatrixPresentationContext
        {
            CollectionName = _collection.DisplayName,
            FilterSummary = _filter.ToSummary(),
            HeatMapEnabled = _heatMap.Checked,
            GeneratedAt = DateTime.Now
        };
    }

    /// <summary>
    /// Builds "CalteMex_Collection_Matrix_&lt;collection&gt;_&lt;rows&gt;_by_&lt;columns&gt;_" plus
    /// a local timestamp in yyyyMMdd_HHmm form, cleans it, then appends the extension with any
    /// leading dot removed.
    /// </summary>
    private string CreateDefaultExportFileName(string extension)
    {
        var rowName = _currentMatrix is null ? "Rows" : CollectionMatrixService.GetDisplayName(_currentMatrix.RowDimension);
        var columnName = _currentMatrix is null ? "Columns" : CollectionMatrixService.GetDisplayName(_currentMatrix.ColumnDimension);
        var baseName = SanitizeFileName($"CalteMex_Collection_Matrix_{_collection.DisplayName}_{rowName}_by_{columnName}_{DateTime.Now:yyyyMMdd_HHmm}");
        return baseName + "." + extension.TrimStart('.');
    }

    /// <summary>
    /// Replaces each invalid file-name character with an underscore, collapses runs of underscores,
    /// and trims spaces, dots and underscores from both ends. For example, "A:B__C." becomes
    /// "A_B__C.", then "A_B_C.", then "A_B_C".
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sanitized = new string(value.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
        // Repeats because one Replace pass is not overlapping: "____" becomes "__" and needs a
        // second pass to become "_".
        while (sanitized.Contains("__", StringComparison.Ordinal))
        {
            sanitized = sanitized.Replace("__", "_", StringComparison.Ordinal);
        }

        return sanitized.Trim(' ', '.', '_');
    }

    /// <summary>
    /// The editor gets all snapshot records and the current filter. Only OK replaces the filter,
    /// which then drops the saved-view selection and rebuilds the matrix.
    /// </summary>
    private void OpenFilterEditor()
    {
        if (_snapshot is null)
        {
            MessageBox.Show(this, "The collection is still loading.", "Collection Matrix", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var dialog = new CollectionMatrixFilterForm(_snapshot.Records, _filter);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        _filter = dialog.SelectedFilter;
        UpdateFilterSummary();
        MarkCurrentViewAsUnsaved();
        GenerateMatrix();
    }

    private void UpdateFilterSummary()
    {
        _filterSummary.Text = "Filters: " + _filter.ToSummary();
        // Also refreshes the Clear filters button, which must stay disabled during a reload even
        // when a filter exists.
        _clearFiltersButton.Enabled = !_filter.IsEmpty && !_refreshing;
    }

    private void OnGenerationOptionsChanged()
    {
        if (_applyingView)
        {
            return;
        }

        MarkCurrentViewAsUnsaved();
        GenerateMatrix();
    }

    /// <summary>
    /// A heat-map change counts as a change to the view but reuses the current matrix instead of
    /// rebuilding it.
    /// </summary>
    private void OnHeatMapChanged()
    {
        if (_applyingView)
        {
            return;
        }

        MarkCurrentViewAsUnsaved();
        RefreshHeatMap();
    }

    /// <summary>
    /// Fills the saved-view list with the placeholder selected, then applies the stored last state
    /// without regenerating. No snapshot exists yet, and the first read in OnShown builds the
    /// matrix with these settings.
    /// </summary>
    private void LoadLastSavedState()
    {
        LoadSavedViews(null);

        try
        {
            CollectionMatrixViewState? state = _viewStore.LoadLastState(_collection.Id);
            if (state is not null)
            {
                ApplyViewState(state, false);
            }
        }
        catch
        {
            // A missing or malformed preference file should not prevent the Matrix from opening.
        }
    }

    /// <summary>
    /// Rebuilds the saved-view list with the "(Current / unsaved)" placeholder at index 0, then
    /// reselects the view whose Id matches selectedViewId. A null or unknown id selects the
    /// placeholder. The flag stops the selection change from applying the view again.
    /// </summary>
    private void LoadSavedViews(Guid? selectedViewId)
    {
        _applyingView = true;
        try
        {
            _savedViewSelector.Items.Clear();
            _savedViewSelector.Items.Add(new SavedViewOption(null, "(Current / unsaved)"));

            IReadOnlyList<CollectionMatrixSavedView> views = _viewStore.LoadSavedViews(_collection.Id);
            int selectedIndex = 0;
            foreach (var view in views)
            {
                int itemIndex = _savedViewSelector.Items.Add(new SavedViewOption(view, view.Name));
                if (selectedViewId.HasValue && view.Id == selectedViewId.Value)
                {
                    selectedIndex = itemIndex;
                }
            }

            _savedViewSelector.SelectedIndex = selectedIndex;
            _deleteViewButton.Enabled = selectedIndex > 0 && !_refreshing;
        }
        finally
        {
            _applyingView = false;
        }
    }

    /// <summary>
    /// Picking the placeholder only disables Delete and leaves the current settings alone. Picking
    /// a real view applies its stored state and rebuilds.
    /// </summary>
    private void LoadSelectedSavedView()
    {
        if (_applyingView)
        {
            return;
        }

        CollectionMatrixSavedView? view = GetSelectedSavedView();
        _deleteViewButton.Enabled = view is not null && !_refreshing;
        if (view is null)
        {
            return;
        }

        ApplyViewState(view.State, true);
        _summary.Text = $"Saved view ‘{view.Name}’ loaded. Double-click a matrix value to see matching specimens.";
    }

    /// <summary>
    /// Offers the selected view's name as the default. An existing view with the same name,
    /// compared ignoring case in the current culture, needs confirmation before it is replaced. The
    /// list is then reloaded with the saved view selected.
    /// </summary>
    private void SaveCurrentViewAs()
    {
        string? viewName = PromptForViewName(GetSelectedSavedView()?.Name ?? string.Empty);
        if (viewName is null)
        {
            return;
        }

        viewName = viewName.Trim();
        if (viewName.Length == 0)
        {
            MessageBox.Show(this, "Enter a name for the saved view.", "Save Matrix View", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            // Saved views are read from the store again here, not from the combo box, so the name
            // check sees what is actually stored.
            CollectionMatrixSavedView? existing = _viewStore.LoadSavedViews(_collection.Id)
                .FirstOrDefault(view => string.Equals(view.Name, viewName, StringComparison.CurrentCultureIgnoreCase));
            if (existing is not null)
            {
                DialogResult replace = MessageBox.Show(
                    this,
                    $"A saved view named ‘{existing.Name}’ already exists. Replace it with the current Matrix settings?",
                    "Save Matrix View",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);
                if (replace != DialogResult.Yes)
                {
                    return;
                }
            }

            CollectionMatrixSavedView saved = _viewStore.SaveView(_collection.Id, viewName, CreateCurrentViewState());
            LoadSavedViews(saved.Id);
            _summary.Text = $"Saved view ‘{saved.Name}’ updated.";
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, "The Matrix view could not be saved.\n\n" + exception.Message, "Save Matrix View", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Asks for confirmation, removes the view from the store and reloads the list with the
    /// placeholder selected. The grid and the current settings are not changed.
    /// </summary>
    private void DeleteSelectedSavedView()
    {
        var view = GetSelectedSavedView();
        if (view is null)
        {
            return;
        }

        DialogResult confirm = MessageBox.Show(
            this,
            $"Delete the saved Matrix view ‘{view.Name}’?\n\nThis removes only the saved view preference. No collection or specimen data is changed.",
            "Delete Matrix View",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);
        if (confirm != DialogResult.Yes)
        {
            return;
        }

        try
        {
            _viewStore.DeleteView(_collection.Id, view.Id);
            LoadSavedViews(null);
            _summary.Text = $"Saved view ‘{view.Name}’ deleted. The current Matrix remains unchanged.";
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, "The saved Matrix view could not be deleted.\n\n" + exception.Message, "Delete Matrix View", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Applies a default-constructed state and rebuilds. The explicit unsaved mark is needed
    /// because ApplyViewState suppresses the handlers that would otherwise clear the saved-view
    /// selection.
    /// </summary>
    private void ResetToCollectionDefault()
    {
        ApplyViewState(new CollectionMatrixViewState(), true);
        MarkCurrentViewAsUnsaved();
    }

    /// <summary>
    /// Sets all options under _applyingView so their handlers stay silent, then rebuilds at most
    /// once, and only when regenerate is true. The filter goes through
    /// CollectionMatrixViewState.CopyFilter instead of keeping state.Filter itself.
    /// </summary>
    private void ApplyViewState(CollectionMatrixViewState state, bool regenerate)
    {
        ArgumentNullException.ThrowIfNull(state);

        _applyingView = true;
        try
        {
            // A stored dimension or count mode that is no longer offered leaves that selector's
            // current choice unchanged.
            SelectDimension(_rowSelector, state.RowDimension);
            SelectDimension(_columnSelector, state.ColumnDimension);
            SelectCountMode(state.CountMode);
            _includeUnassigned.Checked = state.IncludeUnassigned;
            _heatMap.Checked = state.HeatMap;
            _filter = CollectionMatrixViewState.CopyFilter(state.Filter);
            UpdateFilterSummary();
        }
        finally
        {
            _applyingView = false;
        }

        if (regenerate)
        {
            GenerateMatrix();
        }
    }

    /// <summary>
    /// Fallbacks for an empty selector match the defaults chosen in InitializeUi: Period rows,
    /// Phylum columns and Specimens counting.
    /// </summary>
    private CollectionMatrixViewState CreateCurrentViewState()
    {
        return new CollectionMatrixViewState
        {
            RowDimension = (_rowSelector.SelectedItem as DimensionOption)?.Dimension ?? CollectionMatrixDimension.Period,
            ColumnDimension = (_columnSelector.SelectedItem as DimensionOption)?.Dimension ?? CollectionMatrixDimension.Phylum,
            CountMode = (_countSelector.SelectedItem as CountModeOption)?.Mode ?? CollectionMatrixCountMode.Specimens,
            IncludeUnassigned = _includeUnassigned.Checked,
            HeatMap = _heatMap.Checked,
            Filter = CollectionMatrixViewState.CopyFilter(_filter)
        };
    }

    private CollectionMatrixSavedView? GetSelectedSavedView() =>
        (_savedViewSelector.SelectedItem as SavedViewOption)?.View;

    /// <summary>
    /// Moves the saved-view selector back to the placeholder after a manual change, so the shown
    /// settings are no longer labelled with a saved view's name. It does nothing while a view is
    /// being applied or when the placeholder is already selected.
    /// </summary>
    private void MarkCurrentViewAsUnsaved()
    {
        if (_applyingView || _savedViewSelector.SelectedIndex <= 0)
        {
            return;
        }

        _applyingView = true;
        try
        {
            // Set under _applyingView so that LoadSelectedSavedView returns early instead of
            // reacting to this change.
            _savedViewSelector.SelectedIndex = 0;
            _deleteViewButton.Enabled = false;
        }
        finally
        {
            _applyingView = false;
        }
    }

    private static void SelectDimension(ComboBox comboBox, CollectionMatrixDimension dimension)
    {
        for (var index = 0; index < comboBox.Items.Count; index++)
        {
            if (comboBox.Items[index] is DimensionOption option && option.Dimension == dimension)
            {
                comboBox.SelectedIndex = index;
                return;
            }
        }
    }

    private void SelectCountMode(CollectionMatrixCountMode mode)
    {
        for (var index = 0; index < _countSelector.Items.Count; index++)
        {
            if (_countSelector.Items[index] is CountModeOption option && option.Mode == mode)
            {
                _countSelector.SelectedIndex = index;
                return;
            }
        }
    }

    /// <summary>
    /// Small modal prompt limited to 80 characters. It returns the trimmed text on Save and null on
    /// Cancel or close. Selecting all the text when the dialog is shown lets typing replace the
    /// suggested name.
    /// </summary>
    private string? PromptForViewName(string existingValue)
    {
        using var dialog = new Form
        {
            Text = "Save Matrix View",
            StartPosition = FormStartPosition.CenterParent,
            Width = 520,
            Height = 170,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowIcon = false,
            FormBorderStyle = FormBorderStyle.FixedDialog
        };
        CalteMex.Help.WinForms.HtmlHelpService.SetContext(dialog, CalteMex.Help.WinForms.HelpContextIds.CollectionMatrix);

        var label = new Label { Text = "View name:", Left = 12, Top = 14, Width = 480 };
        var textBox = new TextBox { Left = 12, Top = 40, Width = 480, Text = existingValue ?? string.Empty, MaxLength = 80 };
        var save = new Button { Text = "Save", DialogResult = DialogResult.OK, Left = 312, Top = 80, Width = 85 };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 407, Top = 80, Width = 85 };

        dialog.Controls.AddRange(new Control[] { label, textBox, save, cancel });
        dialog.AcceptButton = save;
        dialog.CancelButton = cancel;
        dialog.Shown += (_, _) =>
        {
            textBox.SelectAll();
            textBox.Focus();
        };

        return dialog.ShowDialog(this) == DialogResult.OK ? textBox.Text.Trim() : null;
    }

    /// <summary>
    /// Rebuilds the grid from the current options. It returns silently until a snapshot and all
    /// three selections exist. Filtered records and built matrices come from the caches when
    /// possible, and the status line reports which path was taken.
    /// </summary>
    private void GenerateMatrix()
    {
        if (_snapshot is null || _rowSelector.SelectedItem is not DimensionOption rowOption ||
            _columnSelector.SelectedItem is not DimensionOption columnOption ||
            _countSelector.SelectedItem is not CountModeOption countOption)
        {
            return;
        }

        var overallStopwatch = Stopwatch.StartNew();
        var filterCacheKey = _filter.ToCacheKey();
        var filterCached = _filteredRecordsCache.TryGetValue(filterCacheKey, out var filteredRecords);
        // A cached null is treated as a miss and recomputed.
        if (!filterCached || filteredRecords is null)
        {
            filteredRecords = CollectionMatrixService.ApplyFilter(_snapshot.Records, _filter);
            // At most 8 filter results are kept. Adding a ninth distinct key empties the cache
            // first.
            RememberCacheEntry(_filteredRecordsCache, filterCacheKey, filteredRecords, maxCount: 8);
        }
        _currentFilteredRecords = filteredRecords;

        // The heat-map flag is not in the key, because colouring is applied after the matrix is
        // built and does not change counts.
        var matrixCacheKey = CreateMatrixCacheKey(filterCacheKey, rowOption.Dimension, columnOption.Dimension, countOption.Mode, _includeUnassigned.Checked);
        var matrixCached = _matrixCache.TryGetValue(matrixCacheKey, out var matrix);
        if (!matrixCached || matrix is null)
        {
            matrix = CollectionMatrixService.Build(
                _currentFilteredRecords,
                rowOption.Dimension,
                columnOption.Dimension,
                new CollectionMatrixBuildOptions
                {
                    CountMode = countOption.Mode,
                    IncludeUnassigned = _includeUnassigned.Checked
                });

            RememberCacheEntry(_matrixCache, matrixCacheKey, matrix, maxCount: 12);
        }
        _currentMatrix = matrix;
        // Runs before any column is created, because the label column, total column and total row
        // all use this font.
        RefreshBoldFontFromGrid();

        _grid.SuspendLayout();
        try
        {
            // Rows are cleared before columns, because the new column layout can differ in width
            // and count from the old matrix.
            _grid.Rows.Clear();
            _grid.Columns.Clear();

            // The frozen label column stays visible while the count columns scroll sideways.
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "MatrixRow",
                HeaderText = CollectionMatrixService.GetDisplayName(rowOption.Dimension),
                ReadOnly = true,
                Frozen = true,
                MinimumWidth = 150,
                Width = 190,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                SortMode = DataGridViewColumnSortMode.NotSortable,
                DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleLeft, Font = _matrixBoldFont }
            });

            // Grid column index equals matrix column index plus one. Heat-map and refresh code
            // rely on this offset.
            for (var index = 0; index < matrix.Columns.Count; index++)
            {
                _grid.Columns.Add(new DataGridViewTextBoxColumn
                {
                    Name = "MatrixValue" + index,
                    HeaderText = matrix.Columns[index].Value,
                    ReadOnly = true,
                    MinimumWidth = 62,
                    Width = MeasureColumnWidth(matrix.Columns[index].Value),
                    SortMode = DataGridViewColumnSortMode.NotSortable,
                    DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter }
                });
            }

            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "RowTotal",
                HeaderText = "Total",
                ReadOnly = true,
                MinimumWidth = 68,
                Width = 78,
                SortMode = DataGridViewColumnSortMode.NotSortable,
                DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter, Font = _matrixBoldFont }
            });

            // The maximum covers body cells only, not totals, so the heat map scales against the
            // largest single cell.
            var maximum = 0;
            for (var rowIndex = 0; rowIndex < matrix.Rows.Count; rowIndex++)
            {
                // Two extra slots hold the row label at index 0 and the row total at the end.
                var values = new object[matrix.Columns.Count + 2];
                values[0] = matrix.Rows[rowIndex].Value;
                for (var columnIndex = 0; columnIndex < matrix.Columns.Count; columnIndex++)
                {
                    var count = matrix.GetCount(rowIndex, columnIndex);
                    values[columnIndex + 1] = count;
                    maximum = Math.Max(maximum, count);
                }

                values[^1] = matrix.Rows[rowIndex].Total;
                var gridRowIndex = _grid.Rows.Add(values);
                var row = _grid.Rows[gridRowIndex];
                for (var columnIndex = 0; columnIndex < matrix.Columns.Count; columnIndex++)
                {
                    // Each count cell carries both axis values and a "row × column" title. These
                    // tags are what DescribeCell and ShowMatchingRecords use to find the cell's
                    // meaning.
                    row.Cells[columnIndex + 1].Tag = new CellScope(
                        matrix.Rows[rowIndex].Value,
                        matrix.Columns[columnIndex].Value,
                        matrix.Rows[rowIndex].Value + " × " + matrix.Columns[columnIndex].Value);
                }
                // The row-total cell has a null column value, which the drill-down passes on as
                // "any column value" and keys as "*".
                row.Cells[row.Cells.Count - 1].Tag = new CellScope(
                    matrix.Rows[rowIndex].Value,
                    null,
                    matrix.Rows[rowIndex].Value + " — all " + CollectionMatrixService.GetDisplayName(columnOption.Dimension).ToLowerInvariant() + " values");
            }

            // The total row is added after all data rows, so grid row i matches matrix row i for
            // every data row, and heat-map loops stop before it.
            var totalValues = new object[matrix.Columns.Count + 2];
            totalValues[0] = "Total";
            for (var columnIndex = 0; columnIndex < matrix.Columns.Count; columnIndex++)
            {
                totalValues[columnIndex + 1] = matrix.Columns[columnIndex].Total;
            }

            totalValues[^1] = matrix.GrandTotal;
            var totalRowIndex = _grid.Rows.Add(totalValues);
            var totalRow = _grid.Rows[totalRowIndex];
            totalRow.DefaultCellStyle.Font = _matrixBoldFont;
            for (var columnIndex = 0; columnIndex < matrix.Columns.Count; columnIndex++)
            {
                totalRow.Cells[columnIndex + 1].Tag = new CellScope(
                    null,
                    matrix.Columns[columnIndex].Value,
                    "All " + CollectionMatrixService.GetDisplayName(rowOption.Dimension).ToLowerInvariant() + " values × " + matrix.Columns[columnIndex].Value);
            }
            // Both axis values are null here, so a drill-down on the grand total lists every
            // record in the current filtered set.
            totalRow.Cells[totalRow.Cells.Count - 1].Tag = new CellScope(null, null, "All represented specimens");

            // Counts of zero everywhere skip colouring, which also avoids dividing by a maximum of
            // zero in ApplyHeatMap.
            if (_heatMap.Checked && maximum > 0)
            {
                ApplyHeatMap(matrix, maximum);
            }

            var countModeLabel = countOption.Mode == CollectionMatrixCountMode.Specimens ? "specimens" : "distinct taxa";
            // There are three summary cases: no source specimens, nothing omitted, or some
            // specimens left out because a row or column value was blank. For example, 120
            // included and 5 omitted reads "… from 120 specimens • 5 omitted because …".
            var totalText = matrix.SourceSpecimens == 0
                ? "No specimen records match the current filters."
                : matrix.OmittedSpecimens == 0
                    ? $"{matrix.GrandTotal:N0} {countModeLabel} represented  •  {matrix.Rows.Count:N0} rows × {matrix.Columns.Count:N0} columns"
                    : $"{matrix.GrandTotal:N0} {countModeLabel} represented from {matrix.IncludedSpecimens:N0} specimens  •  {matrix.OmittedSpecimens:N0} omitted because {rowOption.Label} or {columnOption.Label} is blank";
            if (countOption.Mode == CollectionMatrixCountMode.DistinctTaxa)
            {
                totalText += "  •  totals deduplicate taxa across cells";
            }
            overallStopwatch.Stop();
            // "cached" means the whole matrix was reused, "calculated from cached filter" means
            // only the build step ran, and "calculated" means both steps ran.
            var cacheNote = matrixCached
                ? "cached"
                : filterCached ? "calculated from cached filter" : "calculated";
            totalText += $"  •  {cacheNote} in {overallStopwatch.ElapsedMilliseconds:N0} ms";
            totalText += "  •  double-click a value to drill down";
            _summary.Text = totalText;
        }
        finally
        {
            _grid.ResumeLayout();
        }
    }

    /// <summary>
    /// Shades each positive count cell toward the system highlight colour in proportion to count
    /// divided by maximum. The blend runs from 10% for tiny counts to 52% at the maximum. For
    /// example, a maximum of 50 and a count of 25 give an intensity of 0.5 and a blend of 0.31.
    /// Zero cells keep the default background.
    /// </summary>
    private void ApplyHeatMap(CollectionMatrixResult matrix, int maximum)
    {
        // An unset grid background is reported as an empty colour, which would blend from black,
        // so the system window colour is used instead.
        var baseColor = _grid.DefaultCellStyle.BackColor.IsEmpty ? SystemColors.Window : _grid.DefaultCellStyle.BackColor;
        var highlight = SystemColors.Highlight;

        for (var rowIndex = 0; rowIndex < matrix.Rows.Count; rowIndex++)
        {
            for (var columnIndex = 0; columnIndex < matrix.Columns.Count; columnIndex++)
            {
                var count = matrix.GetCount(rowIndex, columnIndex);
                if (count <= 0)
                {
                    continue;
                }

                var intensity = Math.Clamp((double)count / maximum, 0.0, 1.0);
                var blend = 0.10 + (0.42 * intensity);
                _grid.Rows[rowIndex].Cells[columnIndex + 1].Style.BackColor = Blend(baseColor, highlight, blend);
            }
        }
    }

    /// <summary>
    /// Recolours the existing grid without rebuilding it. It clears every count cell's back colour,
    /// then reapplies the heat map if it is on, using a maximum recomputed from _currentMatrix. The
    /// status text says that nothing was recomputed.
    /// </summary>
    private void RefreshHeatMap()
    {
        if (_currentMatrix is null || _grid.Rows.Count == 0)
        {
            return;
        }

        // Math.Min keeps the loop inside the grid if it has fewer rows than the matrix. Only data
        // rows are reset, so the total row is never touched.
        for (var rowIndex = 0; rowIndex < Math.Min(_currentMatrix.Rows.Count, _grid.Rows.Count); rowIndex++)
        {
            for (var columnIndex = 0; columnIndex < _currentMatrix.Columns.Count; columnIndex++)
            {
                _grid.Rows[rowIndex].Cells[columnIndex + 1].Style.BackColor = Color.Empty;
            }
        }

        if (_heatMap.Checked)
        {
            var maximum = 0;
            for (var rowIndex = 0; rowIndex < _currentMatrix.Rows.Count; rowIndex++)
            {
                for (var columnIndex = 0; columnIndex < _currentMatrix.Columns.Count; columnIndex++)
                {
                    maximum = Math.Max(maximum, _currentMatrix.GetCount(rowIndex, columnIndex));
                }
            }

            if (maximum > 0)
            {
                ApplyHeatMap(_currentMatrix, maximum);
            }
        }

        var heatMapState = _heatMap.Checked ? "on" : "off";
        _summary.Text = "Heat map " + heatMapState + ". Counts and the current Matrix calculation were not recomputed.";
    }

    /// <summary>
    /// Keeps the existing bold font when its family matches the grid font ignoring case and its
    /// size is within 0.01 points. Otherwise it disposes the old font and creates a new bold font
    /// from the grid's current font, for example after a theme change.
    /// </summary>
    private void RefreshBoldFontFromGrid()
    {
        var gridFont = _grid.Font;
        if (_matrixBoldFont is not null &&
            string.Equals(_matrixBoldFont.FontFamily.Name, gridFont.FontFamily.Name, StringComparison.OrdinalIgnoreCase) &&
            Math.Abs(_matrixBoldFont.Size - gridFont.Size) < 0.01f)
        {
            return;
        }

        _matrixBoldFont?.Dispose();
        _matrixBoldFont = new Font(gridFont, FontStyle.Bold);
    }

    /// <summary>
    /// Joins the parts with the U+001E record-separator control character, which is unlikely to
    /// appear in filter text, so different part lists cannot join into the same key. Enum values
    /// are keyed by their integer values.
    /// </summary>
    private static string CreateMatrixCacheKey(
        string filterCacheKey,
        CollectionMatrixDimension rowDimension,
        CollectionMatrixDimension columnDimension,
        CollectionMatrixCountMode countMode,
        bool includeUnassigned)
    {
        return string.Join(
            "\u001E",
            filterCacheKey,
            (int)rowDimension,
            (int)columnDimension,
            (int)countMode,
            includeUnassigned.ToString());
    }

    /// <summary>
    /// Simple bounded cache. When it is full and the key is new, the whole dictionary is cleared
    /// instead of removing one entry. With maxCount 8, the ninth distinct key leaves only that
    /// entry. Replacing an existing key never clears anything.
    /// </summary>
    private static void RememberCacheEntry<T>(Dictionary<string, T> cache, string key, T value, int maxCount)
    {
        if (cache.Count >= maxCount && !cache.ContainsKey(key))
        {
            cache.Clear();
        }

        cache[key] = value;
    }

    /// <summary>
    /// Interpolates each RGB channel linearly and returns an opaque colour. For example, a channel
    /// going from 255 to 0 with amount 0.31 gives 255 − 79.05 = 175.95, which rounds to 176.
    /// </summary>
    private static Color Blend(Color from, Color to, double amount)
    {
        amount = Math.Clamp(amount, 0.0, 1.0);
        var r = (int)Math.Round(from.R + ((to.R - from.R) * amount));
        var g = (int)Math.Round(from.G + ((to.G - from.G) * amount));
        var b = (int)Math.Round(from.B + ((to.B - from.B) * amount));
        return Color.FromArgb(r, g, b);
    }

    /// <summary>
    /// Opens a modal list of the records behind one tagged cell. Label cells have no tag and are
    /// ignored. Records are looked up within the current filtered set and cached per filter, axis
    /// values and unassigned flag. Count mode is not part of the key because it changes only the
    /// subtitle, not which records match.
    /// </summary>
    private void ShowMatchingRecords(int rowIndex, int columnIndex)
    {
        if (_currentMatrix is null ||
            _rowSelector.SelectedItem is not DimensionOption rowOption ||
            _columnSelector.SelectedItem is not DimensionOption columnOption ||
            _countSelector.SelectedItem is not CountModeOption countOption ||
            rowIndex < 0 || columnIndex < 0 || rowIndex >= _grid.Rows.Count || columnIndex >= _grid.Columns.Count)
        {
            return;
        }

        if (_grid.Rows[rowIndex].Cells[columnIndex].Tag is not CellScope scope)
        {
            return;
        }

        // A null axis value is keyed as "*" but passed to GetMatchingRecords as null, so total
        // cells and grand-total cells share the lookup with "any value on that axis".
        var drillDownKey = string.Join(
            "\u001E",
            _filter.ToCacheKey(),
            (int)rowOption.Dimension,
            scope.RowValue ?? "*",
            (int)columnOption.Dimension,
            scope.ColumnValue ?? "*",
            _includeUnassigned.Checked);

        if (!_drillDownCache.TryGetValue(drillDownKey, out var matches) || matches is null)
        {
            matches = CollectionMatrixService.GetMatchingRecords(
                _currentFilteredRecords,
                rowOption.Dimension,
                scope.RowValue,
                columnOption.Dimension,
                scope.ColumnValue,
                _includeUnassigned.Checked);

            RememberCacheEntry(_drillDownCache, drillDownKey, matches, maxCount: 32);
        }

        if (matches.Count == 0)
        {
            MessageBox.Show(this, "No specimen records match this matrix cell.", "Collection Matrix", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var countMode = countOption.Mode;
        // Distinct taxa are counted from the matches, leaving out blank taxon keys and ignoring
        // case in the current culture, so "Ammonite" and "ammonite" count once.
        var distinctTaxa = matches
            .Select(CollectionMatrixService.GetDistinctTaxonKey)
            .Where(key => key.Length > 0)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .Count();
        var subtitle = countMode == CollectionMatrixCountMode.Specimens
            ? $"{matches.Count:N0} matching specimens  •  {distinctTaxa:N0} distinct taxa"
            : $"{distinctTaxa:N0} distinct taxa represented by {matches.Count:N0} specimens";
        if (!_filter.IsEmpty)
        {
            subtitle += "  •  Filters: " + _filter.ToSummary();
        }
        // The drill-down window gets this form's navigation callbacks and is disposed when its
        // modal loop ends.
        using var drillDown = new CollectionMatrixDrillDownForm(scope.Title, subtitle, matches, _openRecord, _openExplorer, _openSearch);

        drillDown.ShowDialog(this);
    }

    /// <summary>
    /// Column width is the measured header text plus 24 pixels of padding, clamped to 66–190. For
    /// example, text 100 pixels wide gives 124, and text 10 pixels wide gives 66.
    /// </summary>
    private int MeasureColumnWidth(string? value)
    {
        var text = value ?? string.Empty;
        var measured = TextRenderer.MeasureText(text, _grid.Font).Width + 24;
        return Math.Clamp(measured, 66, 190);
    }

    /// <summary>
    /// Empties all three caches together, because each depends on the snapshot's records.
    /// </summary>
    private void InvalidateMatrixCaches()
    {
        _filteredRecordsCache.Clear();
        _matrixCache.Clear();
        _drillDownCache.Clear();
    }

    /// <summary>
    /// Writes the focused cell's title and value to the status line. Label cells have no tag and
    /// leave it unchanged. A null value shows as 0, and the unit comes from the matrix's own count
    /// mode, not from the selector.
    /// </summary>
    private void DescribeCell(int rowIndex, int columnIndex)
    {
        if (_currentMatrix is null || rowIndex < 0 || columnIndex < 0 ||
            rowIndex >= _grid.Rows.Count || columnIndex >= _grid.Columns.Count)
        {
            return;
        }

        if (_grid.Rows[rowIndex].Cells[columnIndex].Tag is not CellScope scope)
        {
            return;
        }

        var value = _grid.Rows[rowIndex].Cells[columnIndex].Value;
        var countMode = _currentMatrix.CountMode == CollectionMatrixCountMode.Specimens ? "specimens" : "distinct taxa";
        _summary.Text = $"{scope.Title}: {value ?? 0} {countMode}  •  double-click or press Enter to see the underlying specimens";
    }

    /// <summary>
    /// DoubleBuffered is a protected member, so a subclass is needed to turn it on and reduce
    /// flicker when the grid is rebuilt or recoloured.
    /// </summary>
    private sealed class DoubleBufferedGrid : DataGridView
    {
        public DoubleBufferedGrid()
        {
            DoubleBuffered = true;
        }
    }

    /// <summary>
    /// The combo box shows an item's ToString, so overriding it displays the label instead of the
    /// record's generated text.
    /// </summary>
    private sealed record DimensionOption(CollectionMatrixDimension Dimension, string Label)
    {
        public override string ToString() => Label;
    }

    private sealed record CountModeOption(CollectionMatrixCountMode Mode, string Label)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// Tag that identifies a grid cell. A null row or column value means "all values on that axis",
    /// as used by the total row and total column. Title is shown in the status line and the
    /// drill-down window.
    /// </summary>
    private sealed record CellScope(string? RowValue, string? ColumnValue, string Title);

    /// <summary>
    /// A null View marks the "(Current / unsaved)" placeholder at index 0, which
    /// GetSelectedSavedView reports as no selection.
    /// </summary>
    private sealed record SavedViewOption(CollectionMatrixSavedView? View, string Label)
    {
        public override string ToString() => Label;
    }
}
