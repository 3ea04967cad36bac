/*
 * Shows a dashboard window for one profile: a grid of collection work items, profile-specific
 * summary cards above it, and an optional analytics strip of KPI tiles and four charts. Reload is
 * the single refresh path. It loads the items from WorkItemService and computes a
 * DashboardSummary. It then rebuilds the cards and, when the analytics feature is allowed, the
 * KPIs and charts, before RefreshView filters, sorts and binds the grid. Clicking a KPI or chart
 * point stores a predicate in _workFilter, and RefreshView applies it to every later load until it
 * is cleared. Add, edit, complete and delete change the in-memory list and go through
 * SaveWorkItems, which saves and reloads; the form also reloads on Load, on each activation and
 * when WorkItemService reports a change to the same data folder.
 */
using System.Drawing;
using System.Windows.Forms;
using CalteMex.Collections;
using CalteMex.Theming;
using CalteMex.Licensing;
using CalteMex.Help.WinForms;
using CalteMex.UI;

namespace DataQualityForms;

/// <summary>
/// All state is touched on the UI thread; notifications from the static ItemsChanged event are
/// marshalled back to it before Reload runs.
/// </summary>
internal sealed class WorkDashboardForm : Form
{
    private readonly CollectionPaths _paths;
    private readonly ProfileDefinition _profile;
    private readonly NavigationActions _actions;
    /// <summary>
    /// When true, the add, edit, complete and delete commands stay disabled; Open still works
    /// because it only hands the item to a navigation action.
    /// </summary>
    private readonly bool _readOnly;
    private readonly WorkItemService _workItemService;
    /// <summary>
    /// Created in BuildLayout and null before that, which UpdateAnalyticsState checks before
    /// touching the analytics row.
    /// </summary>
    private TableLayoutPanel? _rootLayout;
    /// <summary>
    /// The user's show or hide choice for analytics; it only takes effect while the analytics
    /// feature is allowed, and UpdateAnalyticsState forces it to false otherwise.
    /// </summary>
    private bool _analyticsExpanded;
    /// <summary>
    /// Predicate RefreshView applies to the loaded items, or null to show every item. It survives
    /// reloads, so a filter chosen from a chart is re-run against freshly loaded items.
    /// </summary>
    private Func<WorkItem, bool>? _workFilter;
    private string? _filterDescription;
    /// <summary>
    /// The key to highlight and the chart that produced the current filter; both are null for KPI
    /// filters and after the filter is cleared.
    /// </summary>
    private string? _selectedChartKey;
    private ChartControl? _selectedChart;
    /// <summary>
    /// Height in pixels of the root layout's analytics row while it is shown; the row is set to 0
    /// when hidden.
    /// </summary>
    private const float AnalyticsExpandedHeight = 292F;
    /// <summary>
    /// The loaded queue. The grid binds to a sorted list of the same WorkItem objects, so changes
    /// made through the selected row land in this list.
    /// </summary>
    private WorkQueueData _workItems = new();
    /// <summary>Why the last load failed, or null after a successful load.</summary>
    private string? _loadError;
    /// <summary>
    /// Holds the profile summary cards, which BuildCards disposes and rebuilds on every reload.
    /// </summary>
    private readonly FlowLayoutPanel _cards = new();
    private readonly DataGridView _workGrid = new();
    private readonly Label _summary = new();
    private readonly Button _addTask = new();
    private readonly Button _openTask = new();
    private readonly Button _editTask = new();
    private readonly Button _completeTask = new();
    private readonly Button _deleteTask = new();
    private readonly Label _emptyQueueMessage = new();
    /// <summary>
    /// Holds the five KPI tiles, which UpdateAnalyticsCharts disposes and rebuilds.
    /// </summary>
    private readonly FlowLayoutPanel _kpis = new();
    private readonly TableLayoutPanel _analyticsLayout = new();
    private readonly ChartControl _categoryChart = new();
    /// <summary>
    /// Only the assignee chart draws horizontal bars; the other three use the control's default
    /// mode.
    /// </summary>
    private readonly ChartControl _assigneeChart = new() { Mode = ChartKind.HorizontalBar };
    private readonly ChartControl _progressChart = new();
    private readonly ChartControl _dueChart = new();
    private readonly Label _filterLabel = new();
    private readonly Button _clearFilter = new();
    private readonly Button _toggleAnalytics = new();

    public WorkDashboardForm(CollectionPaths paths, ProfileDefinition profile, NavigationActions actions, bool readOnly)
    {
        // Paths and profile are required; a null actions object is replaced by an empty one, so
        // later code can read its members without checking the object for null.
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _profile = profile ?? throw new ArgumentNullException(nameof(profile));
        _actions = actions ?? new();
        _readOnly = readOnly;
        // The service is bound to these paths, and its IsSameDataFolder decides which change
        // notifications this form reacts to.
        _workItemService = new(paths);
        Text = profile.Name + " Dashboard — Work in Progress";
        StartPosition = FormStartPosition.CenterParent;
        Width = 1240;
        Height = 900;
        MinimumSize = new(980, 700);
        // The control tree is complete before the form is registered for help and theming.
        BuildLayout();
        HtmlHelpService.SetContext(this, HelpContextIds.WorkDashboard);
        // Items are not loaded in the constructor; the first load happens when the form is shown.
        Load += delegate
        {
            Reload();
        };

        // Each activation re-checks analytics access and reloads, so returning from another window
        // shows current data and the current entitlement state.
        Activated += delegate
        {
            UpdateAnalyticsState();
            Reload();
        };

        // ItemsChanged is static, so the handler is removed on close; otherwise the event would
        // keep the closed form reachable and keep calling into it.
        WorkItemService.ItemsChanged += WorkItemsChanged;
        FormClosed += delegate
        {
            WorkItemService.ItemsChanged -= WorkItemsChanged;
        };

        ApplicationThemeManager.Register(this);
    }

    private void WorkItemsChanged(object? sender, DataFolderEventArgs args)
    {
        // Notifications for another data folder are ignored. So are those arriving before the
        // window handle exists or after disposal, since BeginInvoke needs a live handle.
        if (!_workItemService.IsSameDataFolder(args.DataFolder) || IsDisposed || !IsHandleCreated)
        {
            return;
        }
        // The event can be raised off the UI thread; BeginInvoke queues Reload onto it without
        // blocking the code that raised the event.
        if (InvokeRequired)
        {
            BeginInvoke(Reload);
        }
        else
        {
            Reload();
        }
    }

    private void BuildLayout()
    {
        // Root rows, top to bottom: header at 94 px, summary cards at 116 px, analytics strip at
        // 292 px or 0, and the work queue body taking the remaining height.
        _rootLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Margin = Padding.Empty, Padding = Padding.Empty };
        _rootLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        _rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 94F));
        _rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 116F));
        // Analytics start expanded exactly when the feature is allowed at build time; otherwise
        // the row starts collapsed at 0 px.
        bool analyticsAllowed = FeatureManager.GetAccess(CalteMexFeature.WorkDashboardAnalytics) == FeatureAccess.Allowed;
        _analyticsExpanded = analyticsAllowed;
        _rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, analyticsAllowed ? AnalyticsExpandedHeight : 0F));
        _rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        Controls.Add(_rootLayout);

        // Header columns are the title filling the width, then fixed slots of 156, 110 and 50 px
        // for the analytics toggle, Refresh and Help; the second row holds the summary text across
        // all four.
        TableLayoutPanel header = new() { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 2, Padding = new(16, 10, 16, 8), Margin = Padding.Empty };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 156F));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110F));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 50F));
        header.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        header.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        _rootLayout.Controls.Add(header, 0, 0);

        Label title = new()
        {
            Text = _profile.Name + " Dashboard",
            Font = new Font("Segoe UI", 17F, FontStyle.Bold),
            AutoSize = true,
            Anchor = AnchorStyles.Left
        };
        header.Controls.Add(title, 0, 0);

        _summary.AutoSize = true;
        _summary.Dock = DockStyle.Fill;
        _summary.TextAlign = ContentAlignment.TopLeft;
        _summary.Padding = new(2, 2, 4, 0);
        header.Controls.Add(_summary, 0, 1);
        header.SetColumnSpan(_summary, 4);

        Button refresh = new()
        {
            Text = "Refresh",
            Width = 92,
            Height = 30,
            Anchor = AnchorStyles.Right | AnchorStyles.Top,
            Margin = new(4, 7, 0, 0)
        };
        refresh.Click += delegate
        {
            Reload();
        };
        header.Controls.Add(refresh, 2, 0);

        Button help = new()
        {
            Text = "?",
            Width = 38,
            Height = 30,
            Anchor = AnchorStyles.Right | AnchorStyles.Top,
            Margin = new(4, 7, 0, 0),
            AccessibleName = "Administrator Dashboard Help"
        };
        help.Click += delegate
        {
            HtmlHelpService.ShowContext(this, HelpContextIds.WorkDashboard);
        };
        header.Controls.Add(help, 3, 0);

        _toggleAnalytics.Width = 146;
        _toggleAnalytics.Height = 30;
        _toggleAnalytics.Anchor = AnchorStyles.Right | AnchorStyles.Top;
        _toggleAnalytics.Margin = new(4, 7, 0, 0);
        // The toggle does not call ToggleAnalytics directly; it passes it to
        // FeatureUiManager.Execute together with the analytics feature and a View operation.
        _toggleAnalytics.Click += delegate
        {
            CalteMex.UI.FeatureUiManager.Execute(this, CalteMexFeature.WorkDashboardAnalytics, ToggleAnalytics, null, EntitlementOperation.View);
        };
        header.Controls.Add(_toggleAnalytics, 1, 0);

        _cards.Dock = DockStyle.Fill;
        _cards.Padding = new(12, 4, 12, 4);
        _cards.Margin = Padding.Empty;
        _cards.WrapContents = true;
        _cards.AutoScroll = true;
        _rootLayout.Controls.Add(_cards, 0, 1);
        // BuildAnalytics fills _analyticsLayout before it is placed in row 2. UpdateAnalyticsState
        // runs after that, so its row-count guard passes and the button text and row height match
        // the access state.
        BuildAnalytics();

        _rootLayout.Controls.Add(_analyticsLayout, 0, 2);
        UpdateAnalyticsState();

        // Body rows are a 48 px toolbar, an empty-queue message row kept at 0 px until RefreshView
        // sets it to 44 px, and the grid filling the rest.
        TableLayoutPanel body = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new(12, 4, 12, 12), Margin = Padding.Empty };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 0F));
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        _rootLayout.Controls.Add(body, 0, 3);

        TableLayoutPanel toolbar = new() { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = Padding.Empty };
        toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        body.Controls.Add(toolbar, 0, 0);
        toolbar.Controls.Add(new Label { Text = "Work Queue", Font = new Font("Segoe UI", 12F, FontStyle.Bold), AutoSize = true, Anchor = AnchorStyles.Left, Margin = new(2, 10, 4, 0) }, 0, 0);

        FlowLayoutPanel filterPanel = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new(12, 8, 4, 0), Margin = Padding.Empty };
        _filterLabel.Text = "Showing all work items";
        _filterLabel.AutoSize = true;
        _filterLabel.Margin = new(0, 5, 8, 0);
        _clearFilter.Text = "Clear filter";
        _clearFilter.AutoSize = true;
        _clearFilter.Height = 27;
        // Hidden until a dashboard filter is applied; ApplyDashboardFilter shows it and
        // ClearWorkFilter hides it again.
        _clearFilter.Visible = false;
        _clearFilter.Click += delegate
        {
            ClearWorkFilter();
        };
        filterPanel.Controls.Add(_filterLabel);
        filterPanel.Controls.Add(_clearFilter);
        toolbar.Controls.Add(filterPanel, 1, 0);

        _addTask.Text = "Add task...";
        _addTask.Width = 100;
        _addTask.Height = 30;
        // Add, Complete and Delete start enabled unless read-only, while Open and Edit start
        // disabled; RefreshView and UpdateCommandState recompute all of them once items are bound.
        _addTask.Enabled = !_readOnly;
        _addTask.Click += delegate
        {
            AddWorkItem();
        };
        _openTask.Text = "Open";
        _openTask.Width = 80;
        _openTask.Height = 30;
        _openTask.Enabled = false;
        _openTask.Click += delegate
        {
            OpenSelectedWorkItem();
        };
        _editTask.Text = "Edit";
        _editTask.Width = 80;
        _editTask.Height = 30;
        _editTask.Enabled = false;
        _editTask.Click += delegate
        {
            EditWorkItem();
        };
        _completeTask.Text = "Complete";
        _completeTask.Width = 90;
        _completeTask.Height = 30;
        _completeTask.Enabled = !_readOnly;
        _completeTask.Click += delegate
        {
            CompleteWorkItem();
        };
        _deleteTask.Text = "Delete";
        _deleteTask.Width = 80;
        _deleteTask.Height = 30;
        _deleteTask.Enabled = !_readOnly;
        _deleteTask.Click += delegate
        {
            DeleteWorkItem();
        };
        FlowLayoutPanel actions = new() { AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.LeftToRight, Anchor = AnchorStyles.Right | AnchorStyles.Top, Margin = new(0, 7, 0, 0) };
        actions.Controls.AddRange(new Control[] { _addTask, _openTask, _editTask, _completeTask, _deleteTask });
        toolbar.Controls.Add(actions, 2, 0);

        // Placeholder only; RefreshView replaces this text on every refresh with the load error or
        // the wording for the filtered or unfiltered case.
        _emptyQueueMessage.Text = "No open work items. Add a task to track preparation, conservation, imaging, loans, exhibitions, inventory, cataloguing, research, or other collection work.";
        _emptyQueueMessage.Dock = DockStyle.Fill;
        _emptyQueueMessage.AutoEllipsis = true;
        _emptyQueueMessage.TextAlign = ContentAlignment.MiddleLeft;
        _emptyQueueMessage.Padding = new Padding(8, 0, 8, 0);
        _emptyQueueMessage.Visible = false;
        body.Controls.Add(_emptyQueueMessage, 0, 1);

        _workGrid.Dock = DockStyle.Fill;
        _workGrid.ReadOnly = true;
        _workGrid.AllowUserToAddRows = false;
        _workGrid.AllowUserToDeleteRows = false;
        // Columns are declared by hand and bound by DataPropertyName to WorkItem properties.
        // FillWeight sets the relative widths: the weights sum to 133, so Task gets 28 of 133
        // parts of the width.
        _workGrid.AutoGenerateColumns = false;
        _workGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _workGrid.MultiSelect = false;
        _workGrid.RowHeadersVisible = false;
        _workGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _workGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Priority", DataPropertyName = nameof(WorkItem.Priority), FillWeight = 10F });
        _workGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Category", DataPropertyName = nameof(WorkItem.Category), FillWeight = 13F });
        _workGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Task", DataPropertyName = nameof(WorkItem.Title), FillWeight = 28F });
        _workGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Specimen", DataPropertyName = nameof(WorkItem.SpecimenInventoryNumber), FillWeight = 13F });
        _workGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Source panel", DataPropertyName = nameof(WorkItem.PanelDisplayName), FillWeight = 18F });
        _workGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Field / section", DataPropertyName = nameof(WorkItem.FieldOrSection), FillWeight = 15F });
        _workGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Assigned to", DataPropertyName = nameof(WorkItem.AssignedTo), FillWeight = 13F });
        _workGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Due", DataPropertyName = nameof(WorkItem.DueDate), FillWeight = 11F, DefaultCellStyle = new DataGridViewCellStyle { Format = "yyyy-MM-dd" } });
        _workGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Status", DataPropertyName = nameof(WorkItem.Status), FillWeight = 12F });
        // Double-clicking a row opens it the same way as the Open button, through
        // OpenSelectedWorkItem.
        _workGrid.CellDoubleClick += delegate
        {
            OpenSelectedWorkItem();
        };
        // Each selection change recomputes which commands apply to the newly selected row.
        _workGrid.SelectionChanged += delegate
        {
            UpdateCommandState();
        };
        body.Controls.Add(_workGrid, 0, 2);
    }

    private void Reload()
    {
        // A load failure shows an empty queue with the error in place of the empty-queue message.
        // Cards, charts and the grid are all built from that empty collection, which
        // SaveWorkItems never writes over the stored file.
        try
        {
            _workItems = _workItemService.Load();
            _loadError = null;
        }
        catch (Exception exception)
        {
            _workItems = new();
            _loadError = "The work items could not be loaded: " + exception.Message;
        }

        // The summary gets the collection paths plus the loaded items, so after a failed load it
        // receives the empty list.
        DashboardSummary summary = CollectionAnalytics.GetDashboardSummary(_paths, _workItems);
        _summary.Text = GetSummaryText(summary);
        BuildCards(summary);
        // Charts and KPIs are rebuilt only while analytics are allowed; otherwise they are left as
        // they were.
        if (FeatureManager.GetAccess(CalteMexFeature.WorkDashboardAnalytics) == FeatureAccess.Allowed)
        {
            UpdateAnalyticsCharts();
        }
        // RefreshView runs last, so the grid uses the new items with the current filter and the
        // empty-queue text can show _loadError.
        RefreshView();
    }

    private void BuildAnalytics()
    {
        _analyticsLayout.Dock = DockStyle.Fill;
        _analyticsLayout.ColumnCount = 1;
        _analyticsLayout.RowCount = 3;
        _analyticsLayout.Padding = new(12, 4, 12, 6);
        _analyticsLayout.Margin = Padding.Empty;
        _analyticsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // Analytics rows are a 34 px heading and a 68 px KPI strip, with the charts filling the
        // rest of the 292 px row.
        _analyticsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
        _analyticsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 68F));
        _analyticsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        _analyticsLayout.Controls.Add(new Label
        {
            Text = "Work Analytics — click a KPI, chart slice, legend item or bar to filter the Work Queue",
            AutoSize = true,
            Font = new Font("Segoe UI", 11F, FontStyle.Bold),
            Anchor = AnchorStyles.Left,
            Margin = new(2, 6, 2, 0)
        }, 0, 0);

        _kpis.Dock = DockStyle.Fill;
        // KPI tiles stay on one line and scroll horizontally rather than wrapping inside the fixed
        // 68 px row.
        _kpis.WrapContents = false;
        _kpis.AutoScroll = true;
        _kpis.Padding = new(0, 2, 0, 2);
        _kpis.Margin = Padding.Empty;
        _analyticsLayout.Controls.Add(_kpis, 0, 1);

        // Four equal 25% columns, one chart in each.
        TableLayoutPanel charts = new() { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, Margin = Padding.Empty, Padding = Padding.Empty };
        for (int i = 0; i < 4; i++)
        {
            charts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
        }
        charts.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        charts.Controls.Add(CreateChartPanel("By category", _categoryChart), 0, 0);
        charts.Controls.Add(CreateChartPanel("By assigned to", _assigneeChart), 1, 0);
        charts.Controls.Add(CreateChartPanel("Progress", _progressChart), 2, 0);
        charts.Controls.Add(CreateChartPanel("By due date", _dueChart), 3, 0);
        _analyticsLayout.Controls.Add(charts, 0, 2);

        // Each chart click builds a filter from the clicked point's Key and passes the chart and
        // key along, so the clicked point stays highlighted. Category matches ignore case and skip
        // completed items, the same set the chart counts.
        _categoryChart.PointClicked += point => ApplyDashboardFilter(
            "Category: " + point.Label,
            work => !IsCompleted(work) && string.Equals(work.Category, point.Key, StringComparison.OrdinalIgnoreCase),
            _categoryChart,
            point.Key);
        // Assignee matches run AssignedTo through NormalizeText, as the chart grouping does, so
        // the Unassigned point matches items with a blank AssignedTo.
        _assigneeChart.PointClicked += point => ApplyDashboardFilter(
            "Assigned to: " + point.Label,
            work => !IsCompleted(work) && string.Equals(NormalizeText(work.AssignedTo), point.Key, StringComparison.OrdinalIgnoreCase),
            _assigneeChart,
            point.Key);
        // The status filter does not exclude completed items, so clicking the Completed point
        // lists the completed work the progress chart counts.
        _progressChart.PointClicked += point => ApplyDashboardFilter(
            "Status: " + point.Label,
            work => string.Equals(work.Status, point.Key, StringComparison.OrdinalIgnoreCase),
            _progressChart,
            point.Key);
        // GetDueKey is recomputed each time the filter runs, so an item's bucket follows the
        // current date rather than the date of the last chart refresh.
        _dueChart.PointClicked += point => ApplyDashboardFilter(
            "Due: " + point.Label,
            work => !IsCompleted(work) && GetDueKey(work) == point.Key,
            _dueChart,
            point.Key);
    }

    private static Control CreateChartPanel(string title, ChartControl chart)
    {
        // The chart is added before its title label. WinForms docks the last added control first,
        // so the label takes the top 21 px and the chart fills what remains.
        Panel panel = new() { Dock = DockStyle.Fill, Margin = new(4), Padding = new(6), BorderStyle = BorderStyle.FixedSingle };
        Label label = new() { Text = title, Dock = DockStyle.Top, Height = 21, Font = new Font("Segoe UI", 9F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
        chart.Dock = DockStyle.Fill;
        panel.Controls.Add(chart);
        panel.Controls.Add(label);
        return panel;
    }

    private void UpdateAnalyticsCharts()
    {
        // KPIs and the category, assignee and due charts describe only open work, meaning any
        // status other than Completed. The progress chart and the completion percentage use all
        // items.
        IReadOnlyList<WorkItem> open = _workItems.Items.Where(delegate (WorkItem work)
        {
            return !IsCompleted(work);
        }).ToList();
        // Read once, so every count in one refresh uses the same date.
        DateTime today = DateTime.Today;
        int overdue = open.Count(delegate (WorkItem work)
        {
            // A null DueDate makes the lifted comparison false, so items without a due date are
            // never counted as overdue or due this week.
            return work.DueDate?.Date < today;
        });
        int dueWeek = open.Count(delegate (WorkItem work)
        {
            // The window runs from today through today plus 7 days inclusive, so it equals the due
            // chart's Today and Next 7 days points together. On day D, items due D, D+3 and D+7
            // count; D+8 does not.
            return work.DueDate?.Date >= today && work.DueDate.Value.Date <= today.AddDays(7);
        });
        int unassigned = open.Count(delegate (WorkItem work)
        {
            return string.IsNullOrWhiteSpace(work.AssignedTo);
        });
        int completed = _workItems.Items.Count(IsCompleted);
        // Percentage of all items that are completed, set to 0 for an empty list to avoid dividing
        // by zero. Math.Round on a decimal rounds halves to even: 3 of 8 gives 37.5, shown as 38;
        // 1 of 8 gives 12.5, shown as 12.
        decimal percent = _workItems.Items.Count == 0 ? 0 : Math.Round((completed * 100m) / _workItems.Items.Count, 0);

        // The old tiles are disposed with their fonts and rebuilt under suspended layout, so the
        // strip lays out once after all five are added.
        _kpis.SuspendLayout();
        ClearPanels(_kpis);
        // KPI filters pass no chart, so clicking one clears every chart highlight.
        AddKpi("Open tasks", open.Count.ToString("N0"), delegate
        {
            ApplyDashboardFilter("Open work items", work => !IsCompleted(work));
        });
        AddKpi("Overdue", overdue.ToString("N0"), delegate
        {
            // The filter compares against DateTime.Today when it runs, so a filter kept across
            // midnight follows the new date.
            ApplyDashboardFilter("Overdue", work => !IsCompleted(work) && work.DueDate?.Date < DateTime.Today);
        });
        AddKpi("Due next 7 days", dueWeek.ToString("N0"), delegate
        {
            ApplyDashboardFilter("Due next 7 days", work => !IsCompleted(work) && work.DueDate?.Date >= DateTime.Today && work.DueDate.Value.Date <= DateTime.Today.AddDays(7));
        });
        AddKpi("Unassigned", unassigned.ToString("N0"), delegate
        {
            ApplyDashboardFilter("Unassigned", work => !IsCompleted(work) && string.IsNullOrWhiteSpace(work.AssignedTo));
        });
        AddKpi("Completion", percent.ToString("0") + "%", delegate
        {
            // The Completion tile filters to completed items, unlike the other tiles, which filter
            // open ones.
            ApplyDashboardFilter("Completed", work => IsCompleted(work));
        });
        _kpis.ResumeLayout();

        // Blank categories group under Other and names are trimmed. Grouping ignores case and
        // keeps the first spelling seen as the key. Groups are ordered largest first, ties
        // alphabetically, and only categories with open work appear.
        _categoryChart.SetPoints(open.GroupBy(work => string.IsNullOrWhiteSpace(work.Category) ? "Other" : work.Category.Trim(), StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(group => group.Count())
            .ThenBy(group => group.Key, StringComparer.CurrentCultureIgnoreCase)
            .Select(group => new ChartSlice(group.Key, group.Key, group.Count())));
        _assigneeChart.SetPoints(open.GroupBy(work => NormalizeText(work.AssignedTo), StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(group => group.Count())
            .ThenBy(group => group.Key, StringComparer.CurrentCultureIgnoreCase)
            .Select(group => new ChartSlice(group.Key, group.Key, group.Count())));
        // One point per status in WorkItemStatuses.All, in that order, including statuses with no
        // items; an item whose status is not in that list is not counted in any point.
        _progressChart.SetPoints(WorkItemStatuses.All.Select(status => new ChartSlice(status, status, _workItems.Items.Count(work => string.Equals(work.Status, status, StringComparison.OrdinalIgnoreCase)))));
        // The due buckets always appear in this fixed order, each present even at zero. The
        // category and assignee charts, by contrast, list only groups that exist.
        string[] dueOrder = { "overdue", "today", "7days", "30days", "later", "none" };
        Dictionary<string, string> dueLabels = new(StringComparer.OrdinalIgnoreCase)
        {
            ["overdue"] = "Overdue",
            ["today"] = "Today",
            ["7days"] = "Next 7 days",
            ["30days"] = "Next 30 days",
            ["later"] = "Later",
            ["none"] = "No due date"
        };
        _dueChart.SetPoints(dueOrder.Select(key => new ChartSlice(key, dueLabels[key], open.Count(work => GetDueKey(work) == key))));
        // The current filter's highlight is reapplied to the rebuilt charts.
        ApplyChartSelection();
    }

    private void AddKpi(string label, string value, Action filterAction)
    {
        Panel panel = new()
        {
            Width = 184,
            Height = 58,
            Margin = new(4, 1, 4, 1),
            Padding = new(8, 5, 8, 3),
            BorderStyle = BorderStyle.FixedSingle,
            Cursor = Cursors.Hand
        };
        Label labelControl = new() { Text = label, Dock = DockStyle.Top, Height = 18, Font = new Font("Segoe UI", 8.5F, FontStyle.Bold), Cursor = Cursors.Hand };
        Label valueControl = new() { Text = value, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 16F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, Cursor = Cursors.Hand };
        // Clicks on a child label are not raised on the panel, so the panel and both labels each
        // run the same filter.
        panel.Click += delegate
        {
            filterAction();
        };
        labelControl.Click += delegate
        {
            filterAction();
        };
        valueControl.Click += delegate
        {
            filterAction();
        };
        // The Fill value label is added first and the Top caption last, so the caption docks at
        // the top and the value fills the space beneath it.
        panel.Controls.Add(valueControl);
        panel.Controls.Add(labelControl);
        _kpis.Controls.Add(panel);
    }

    /// <summary>
    /// Removes the KPI or card panels of the last reload and disposes them with the fonts given to
    /// their labels, so reloads do not pile up window and font handles.
    /// </summary>
    private static void ClearPanels(Control container)
    {
        // The controls are copied before Clear empties the collection; the copy keeps them
        // reachable for disposal.
        Control[] panels = container.Controls.Cast<Control>().ToArray();
        container.Controls.Clear();
        foreach (Control panel in panels)
        {
            // Every child is a label that AddKpi or AddCard gave its own new Font, so each font is
            // disposed once along with its panel.
            foreach (Control label in panel.Controls)
                label.Font.Dispose();
            panel.Dispose();
        }
    }

    private static bool IsCompleted(WorkItem work)
    {
        // Completion is decided only by the Status text, compared ignoring case, so a lowercase
        // completed also counts.
        return string.Equals(work.Status, "Completed", StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeText(string? value)
    {
        // Blank or whitespace-only values become Unassigned and others are trimmed, so names
        // differing only in surrounding spaces land in one group.
        return string.IsNullOrWhiteSpace(value) ? "Unassigned" : value.Trim();
    }

    private static string GetDueKey(WorkItem work)
    {
        // Buckets are by calendar date relative to today. On day D: no date gives none, D-1
        // overdue, D today, D+1 to D+7 7days, D+8 to D+30 30days, and D+31 or later later.
        if (!work.DueDate.HasValue)
        {
            return "none";
        }
        // Time of day is dropped, so an item due at any hour today lands in today.
        DateTime date = work.DueDate.Value.Date;
        DateTime today = DateTime.Today;
        if (date < today)
        {
            return "overdue";
        }
        if (date == today)
        {
            return "today";
        }
        if (date <= today.AddDays(7))
        {
            return "7days";
        }
        if (date <= today.AddDays(30))
        {
            return "30days";
        }
        return "later";
    }

    private void ApplyDashboardFilter(string description, Func<WorkItem, bool> filter, ChartControl? chart = null, string? selectedKey = null)
    {
        // Stores the predicate with the chart and key that produced it, updates the filter label,
        // repaints the chart highlights and rebinds the grid; a later Reload keeps all of this.
        _workFilter = filter;
        _filterDescription = description;
        _selectedChart = chart;
        _selectedChartKey = selectedKey;
        _filterLabel.Text = "Filter: " + description;
        _clearFilter.Visible = true;
        ApplyChartSelection();
        RefreshView();
    }

    private void ClearWorkFilter()
    {
        // Resets everything ApplyDashboardFilter set, so all items show and no chart point stays
        // highlighted.
        _workFilter = null;
        _filterDescription = null;
        _selectedChart = null;
        _selectedChartKey = null;
        _filterLabel.Text = "Showing all work items";
        _clearFilter.Visible = false;
        ApplyChartSelection();
        RefreshView();
    }

    private void ApplyChartSelection()
    {
        foreach (ChartControl chart in new[] { _categoryChart, _assigneeChart, _progressChart, _dueChart })
        {
            // Only the chart that produced the filter gets the key and the others are cleared;
            // each chart is invalidated so its highlight repaints.
            chart.SelectedKey = ReferenceEquals(chart, _selectedChart) ? _selectedChartKey : null;
            chart.Invalidate();
        }
    }

    private void ToggleAnalytics()
    {
        // UpdateAnalyticsState overrides the flipped value to false when the feature is not
        // allowed.
        _analyticsExpanded = !_analyticsExpanded;
        UpdateAnalyticsState();
    }

    private void UpdateAnalyticsState()
    {
        // Skips the update until BuildLayout has created the root layout with its analytics row.
        if (_rootLayout == null || _rootLayout.RowStyles.Count < 3)
        {
            return;
        }
        bool analyticsAllowed = FeatureManager.GetAccess(CalteMexFeature.WorkDashboardAnalytics) == FeatureAccess.Allowed;
        if (!analyticsAllowed)
        {
            _analyticsExpanded = false;
        }
        bool expanded = analyticsAllowed && _analyticsExpanded;
        // Collapsing sets the row to 0 px and hides the layout, so the queue body takes the freed
        // space.
        _rootLayout.RowStyles[2].Height = expanded ? AnalyticsExpandedHeight : 0F;
        _analyticsLayout.Visible = expanded;
        string text = expanded ? "Hide analytics" : "Show analytics";
        // When the feature is not allowed, the button reads Show analytics with a [PRO] suffix.
        if (!analyticsAllowed) text += " [PRO]";
        _toggleAnalytics.Text = text;
    }

    private string GetSummaryText(DashboardSummary summary)
    {
        // N0 groups thousands without decimals using the current culture; 1234 becomes 1,234 in an
        // English culture.
        string prefix = $"{summary.SpecimenCount:N0} specimens • {summary.OpenWorkItems:N0} open work items";
        // Without a legacy profile, or for a profile not listed below, the generic sentence after
        // the switch is used.
        System.Nullable<UserProfile> profileValue = _profile.LegacyProfile;
        if (profileValue.HasValue)
        {
            switch (profileValue.GetValueOrDefault())
            {
                case UserProfile.ExhibitionCurator:
                    return prefix + " • focused on exhibition readiness, labels, imaging and display preparation.";
                case UserProfile.PrepConservationSpecialist:
                    return prefix + " • focused on preparation and conservation work queues.";
                case UserProfile.FieldCollector:
                    return prefix + " • focused on recent documentation, imaging and collection follow-up.";
                case UserProfile.Research:
                    return prefix + " • focused on specimen documentation and research follow-up.";
                case UserProfile.MuseumRegistrarCollectionsManager:
                case UserProfile.Museum:
                case UserProfile.Administrator:
                    return prefix + " • operational follow-up for loans, exhibitions, inventory, imaging, preparation and collection care.";
            }
        }
        return prefix + " • priorities are adapted to the selected CalteMex profile.";
    }

    /// <summary>
    /// Rebuilds the summary cards for the profile under suspended layout, after disposing the old
    /// cards and their fonts.
    /// </summary>
    private void BuildCards(DashboardSummary s)
    {
        _cards.SuspendLayout();
        ClearPanels(_cards);
        // A null LegacyProfile matches no case and falls to the default card set.
        switch (_profile.LegacyProfile)
        {
            // These three profiles share the broad card set from BuildKpiCards.
            case UserProfile.Administrator:
            case UserProfile.Museum:
            case UserProfile.MuseumRegistrarCollectionsManager:
                BuildKpiCards(s);
                break;
            case UserProfile.ExhibitionCurator:
                // Cards given a navigation action become clickable; those without one are display
                // only.
                AddCard("Upcoming exhibitions", s.UpcomingExhibitions.ToString("N0"), $"{s.ExhibitionSpecimensNotLabelReady:N0} labels still to prepare", _actions.OpenExhibitions);
                AddCard("Exhibition tasks", s.ExhibitionWorkItems.ToString("N0"), "Assigned exhibition work");
                AddCard("Missing images", s.MissingImages.ToString("N0"), "Potential catalogue/display image work", _actions.OpenCollectionExplorer);
                AddCard("Preparation queue", s.PreparationWorkItems.ToString("N0"), "Display preparation work");
                AddCard("Conservation queue", s.ConservationWorkItems.ToString("N0"), "Collection-care work affecting display readiness");
                AddCard("Active loans", s.ActiveLoans.ToString("N0"), s.OverdueLoans > 0 ? $"{s.OverdueLoans:N0} overdue" : "External custody follow-up", _actions.OpenLoans);
                break;
            case UserProfile.PrepConservationSpecialist:
                AddCard("Preparation queue", s.PreparationWorkItems.ToString("N0"), "Planned or active preparation tasks");
                AddCard("Conservation queue", s.ConservationWorkItems.ToString("N0"), "Planned or active conservation tasks");
                AddCard("Imaging queue", s.ImagingWorkItems.ToString("N0"), "Before/after and treatment photography");
                AddCard("Missing images", s.MissingImages.ToString("N0"), "Specimens without image documentation", _actions.OpenCollectionExplorer);
                AddCard("Location gaps", s.MissingCurrentLocations.ToString("N0"), "Specimens with incomplete storage tracking", _actions.OpenLocations);
                AddCard("Open work", s.OpenWorkItems.ToString("N0"), "All work assigned to the collection");
                break;
            case UserProfile.InsuranceAssetInventory:
                // With no active inventory the value is a dash and the detail says so. Otherwise
                // 0.# shows at most one decimal: 62.5 shows as 62.5% and 40 as 40%.
                AddCard("Inventory progress", s.ActiveInventories == 0 ? "—" : $"{s.InventoryProgressPercent:0.#}%", s.ActiveInventories == 0 ? "No active inventory" : $"{s.InventoryOpenExceptions:N0} open exceptions", _actions.OpenInventory);
                AddCard("Location gaps", s.MissingCurrentLocations.ToString("N0"), "Specimens without a current storage location", _actions.OpenLocations);
                AddCard("Missing images", s.MissingImages.ToString("N0"), "Photographic evidence still missing", _actions.OpenCollectionExplorer);
                AddCard("Conservation queue", s.ConservationWorkItems.ToString("N0"), "Condition and collection-care follow-up");
                AddCard("Inventory tasks", s.InventoryWorkItems.ToString("N0"), "Assigned asset/inventory work");
                break;
            case UserProfile.BulkDigitization:
                AddCard("Cataloguing queue", s.CataloguingWorkItems.ToString("N0"), "Records assigned for digitization");
                AddCard("Missing images", s.MissingImages.ToString("N0"), "Records still needing specimen images", _actions.OpenCollectionExplorer);
                AddCard("Imaging queue", s.ImagingWorkItems.ToString("N0"), "Assigned photography/scanning work");
                AddCard("Location gaps", s.MissingCurrentLocations.ToString("N0"), "Storage location still to capture", _actions.OpenLocations);
                AddCard("Collection", s.SpecimenCount.ToString("N0"), "Records currently in the collection", _actions.OpenAnalytics);
                break;
            case UserProfile.FieldCollector:
                AddCard("Missing images", s.MissingImages.ToString("N0"), "Field finds still needing an image", _actions.OpenCollectionExplorer);
                AddCard("Cataloguing queue", s.CataloguingWorkItems.ToString("N0"), "Post-field records to finish");
                AddCard("Research queue", s.ResearchWorkItems.ToString("N0"), "Identification or follow-up tasks");
                AddCard("Location gaps", s.MissingCurrentLocations.ToString("N0"), "Collected specimens not yet assigned to storage", _actions.OpenLocations);
                AddCard("Collection overview", s.SpecimenCount.ToString("N0"), "Specimens in the active collection", _actions.OpenAnalytics);
                break;
            case UserProfile.Research:
            case UserProfile.TaxonomyEnthusiast:
            case UserProfile.Geologist:
                AddCard("Research queue", s.ResearchWorkItems.ToString("N0"), "Identification, taxonomy, geology or interpretation follow-up");
                AddCard("Cataloguing queue", s.CataloguingWorkItems.ToString("N0"), "Documentation work still assigned");
                AddCard("Missing images", s.MissingImages.ToString("N0"), "Specimens lacking image documentation", _actions.OpenCollectionExplorer);
                AddCard("Collection", s.SpecimenCount.ToString("N0"), "Specimens available for study", _actions.OpenAnalytics);
                AddCard("Open work", s.OpenWorkItems.ToString("N0"), "All active collection tasks");
                break;
            case UserProfile.Seller:
            case UserProfile.TradeSwapMeet:
                AddCard("Cataloguing queue", s.CataloguingWorkItems.ToString("N0"), "Records to finish before sale/exchange");
                AddCard("Missing images", s.MissingImages.ToString("N0"), "Specimens needing presentation images", _actions.OpenCollectionExplorer);
                AddCard("Imaging queue", s.ImagingWorkItems.ToString("N0"), "Assigned photography work");
                AddCard("Location gaps", s.MissingCurrentLocations.ToString("N0"), "Storage information still missing", _actions.OpenLocations);
                AddCard("Open work", s.OpenWorkItems.ToString("N0"), "All active tasks");
                break;
            case UserProfile.Educator:
            case UserProfile.K12Teacher:
                AddCard("Missing images", s.MissingImages.ToString("N0"), "Specimens needing classroom-ready images", _actions.OpenCollectionExplorer);
                AddCard("Exhibition tasks", s.ExhibitionWorkItems.ToString("N0"), "Display, lesson or interpretation work");
                AddCard("Cataloguing queue", s.CataloguingWorkItems.ToString("N0"), "Records still needing educational documentation");
                AddCard("Collection", s.SpecimenCount.ToString("N0"), "Specimens available for teaching", _actions.OpenAnalytics);
                break;
            case UserProfile.Paleoartist:
                AddCard("Research queue", s.ResearchWorkItems.ToString("N0"), "Morphology and reconstruction research");
                AddCard("Missing images", s.MissingImages.ToString("N0"), "Reference specimens lacking images", _actions.OpenCollectionExplorer);
                AddCard("Imaging queue", s.ImagingWorkItems.ToString("N0"), "Reference photography tasks");
                AddCard("Collection", s.SpecimenCount.ToString("N0"), "Specimens available as references", _actions.OpenAnalytics);
                break;
            case UserProfile.CitizenScienceContributor:
                AddCard("Research queue", s.ResearchWorkItems.ToString("N0"), "Identification and verification follow-up");
                AddCard("Missing images", s.MissingImages.ToString("N0"), "Observations needing image documentation", _actions.OpenCollectionExplorer);
                AddCard("Cataloguing queue", s.CataloguingWorkItems.ToString("N0"), "Records to complete before sharing");
                AddCard("Open work", s.OpenWorkItems.ToString("N0"), "All active contribution tasks");
                break;
            default:
                AddCard("Open work", s.OpenWorkItems.ToString("N0"), "Planned and in-progress tasks");
                AddCard("Missing images", s.MissingImages.ToString("N0"), "Specimens still needing image documentation", _actions.OpenCollectionExplorer);
                AddCard("Cataloguing queue", s.CataloguingWorkItems.ToString("N0"), "Documentation tasks still open");
                AddCard("Collection", s.SpecimenCount.ToString("N0"), "Specimens in the active collection", _actions.OpenAnalytics);
                AddCard("Location gaps", s.MissingCurrentLocations.ToString("N0"), "Specimens without a current storage location", _actions.OpenLocations);
                break;
        }
        _cards.ResumeLayout();
    }

    private void BuildKpiCards(DashboardSummary s)
    {
        // Uses the same card layout as the profile cases, covering loans, exhibitions, inventory,
        // images, preparation and locations.
        AddCard("Loan follow-up", s.ActiveLoans.ToString("N0"), s.OverdueLoans > 0 ? $"{s.OverdueLoans:N0} overdue" : "No overdue loans", _actions.OpenLoans);
        AddCard("Upcoming exhibitions", s.UpcomingExhibitions.ToString("N0"), $"{s.ExhibitionSpecimensNotLabelReady:N0} labels still to prepare", _actions.OpenExhibitions);
        AddCard("Inventory progress", s.ActiveInventories == 0 ? "—" : $"{s.InventoryProgressPercent:0.#}%", s.ActiveInventories == 0 ? "No active inventory" : $"{s.InventoryOpenExceptions:N0} open exceptions", _actions.OpenInventory);
        AddCard("Missing images", s.MissingImages.ToString("N0"), "Specimens with no documented image", _actions.OpenCollectionExplorer);
        AddCard("Preparation queue", s.PreparationWorkItems.ToString("N0"), "Planned or active preparation tasks");
        AddCard("Location gaps", s.MissingCurrentLocations.ToString("N0"), "Specimens without a current storage location", _actions.OpenLocations);
    }

    private void AddCard(string title, string value, string detail, System.Action? action = null)
    {
        // A hand cursor marks clickable cards; cards without an action keep the default cursor and
        // get no click handlers.
        Panel panel = new() { Width = 176, Height = 88, Margin = new(6), Padding = new(10), BorderStyle = BorderStyle.FixedSingle, Cursor = action == null ? Cursors.Default : Cursors.Hand };
        Label valueControl = new() { Text = value, AutoSize = false, Height = 31, Dock = DockStyle.Top, Font = new Font("Segoe UI", 18F, FontStyle.Bold) };
        Label titleControl = new() { Text = title, AutoSize = false, Height = 20, Dock = DockStyle.Top, Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
        Label detailControl = new() { Text = detail, AutoEllipsis = true, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 8F) };
        // Added as detail, value, title; with the last added docked first, the card reads title,
        // then value, then detail filling the rest.
        panel.Controls.Add(detailControl);
        panel.Controls.Add(valueControl);
        panel.Controls.Add(titleControl);
        if (action != null)
        {
            panel.Click += delegate
            {
                action();
            };
            titleControl.Click += delegate
            {
                action();
            };
            valueControl.Click += delegate
            {
                action();
            };
            detailControl.Click += delegate
            {
                action();
            };
        }
        _cards.Controls.Add(panel);
    }

    private void RefreshView()
    {
        // The filter is applied to the loaded list on every refresh, so it also narrows items
        // loaded after the filter was chosen.
        IEnumerable<WorkItem> visibleItems = _workItems.Items;
        if (_workFilter != null)
            visibleItems = visibleItems.Where(_workFilter);
        // Open items come first because false sorts before true. Then comes earliest due date,
        // with undated items last through DateTime.MaxValue, then category and title ignoring
        // case.
        List<WorkItem> items = visibleItems.OrderBy(work => string.Equals(work.Status, "Completed", StringComparison.OrdinalIgnoreCase))
            .ThenBy(work => work.DueDate ?? DateTime.MaxValue)
            .ThenBy(work => work.Category, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(work => work.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // Clearing DataSource before binding the new list makes the grid drop the previous rows
        // and rebuild them from the new list.
        _workGrid.DataSource = null;
        _workGrid.DataSource = items;
        bool isEmpty = items.Count == 0;
        // A load error takes priority over both empty-queue wordings; the message is only visible
        // while the bound list is empty.
        _emptyQueueMessage.Text = _loadError ?? (_workFilter == null
            ? "No work items. Add a task to track preparation, conservation, imaging, loans, exhibitions, inventory, cataloguing, research, or other collection work."
            : "No work items match the selected dashboard filter.");
        _emptyQueueMessage.Visible = isEmpty;
        // The message row is 44 px only while the list is empty and 0 px otherwise, so the grid
        // keeps the space.
        if (_emptyQueueMessage.Parent is TableLayoutPanel emptyMessageLayout)
            emptyMessageLayout.RowStyles[1].Height = isEmpty ? 44F : 0F;
        // UpdateCommandState recomputes these from the selection right after.
        _editTask.Enabled = !_readOnly && !isEmpty;
        _completeTask.Enabled = !_readOnly && !isEmpty;
        _deleteTask.Enabled = !_readOnly && !isEmpty;
        UpdateCommandState();
    }

    /// <summary>
    /// MultiSelect is off, so at most one row is selected. DataBoundItem is the WorkItem
    /// object from the bound list.
    /// </summary>
    private WorkItem? SelectedWorkItem => _workGrid.SelectedRows.Count == 0 ? null : _workGrid.SelectedRows[0].DataBoundItem as WorkItem;

    private void UpdateCommandState()
    {
        var item = SelectedWorkItem;
        // Open needs a selected item and an OpenWorkItem action, plus either a source record path
        // or a specimen inventory number on the item.
        _openTask.Enabled = item is not null && _actions.OpenWorkItem is not null && (!string.IsNullOrWhiteSpace(item.SourceRecordPath) || !string.IsNullOrWhiteSpace(item.SpecimenInventoryNumber));
        _editTask.Enabled = !_readOnly && item is not null;
        _completeTask.Enabled = !_readOnly && item is not null;
        _deleteTask.Enabled = !_readOnly && item is not null;
    }

    private void OpenSelectedWorkItem()
    {
        var item = SelectedWorkItem;
        // Checks only that a row is selected and an OpenWorkItem action exists before calling that
        // action with the item.
        if (item is null || _actions.OpenWorkItem is null) return;
        _actions.OpenWorkItem(item);
    }

    private void AddWorkItem()
    {
        using WorkItemForm dialog = new(null, null, false);
        // The dialog is disposed when the method returns; a cancelled dialog or a null Result
        // leaves the list unchanged.
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Result is null) return;
        // The new item goes into the in-memory list first; SaveWorkItems then persists the whole
        // list and reloads.
        _workItems.Items.Add(dialog.Result);
        SaveWorkItems();
    }

    private void EditWorkItem()
    {
        var item = SelectedWorkItem;
        if (item is null || _readOnly) return;
        using WorkItemForm dialog = new(null, item, false);
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Result is null) return;
        // The replacement is matched by Id; if no item with that Id is in the list, the result is
        // appended instead.
        int index = _workItems.Items.FindIndex(work => work.Id == item.Id);
        if (index >= 0) _workItems.Items[index] = dialog.Result; else _workItems.Items.Add(dialog.Result);
        SaveWorkItems();
    }

    private void CompleteWorkItem()
    {
        var item = SelectedWorkItem;
        if (item is null) return;
        // The selected row's object is the one held in _workItems.Items, so setting Status changes
        // the list that is saved.
        item.Status = "Completed";
        SaveWorkItems();
    }

    private void DeleteWorkItem()
    {
        var item = SelectedWorkItem;
        if (item is null) return;
        // Nothing changes unless the user answers Yes.
        if (MessageBox.Show(this, $"Delete work item '{item.Title}'?", "Work Queue", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // Removes every item sharing the selected Id, not only the selected object.
        _workItems.Items.RemoveAll(work => work.Id == item.Id);
        SaveWorkItems();
    }

    private void SaveWorkItems()
    {
        // Reload runs only after a successful save. If Save throws, the message is shown and the
        // in-memory change stays until the next reload replaces the list from the service. After
        // a failed load nothing is saved, so the stored items are not replaced by the empty list.
        if (_loadError != null) { MessageBox.Show(this, _loadError + " The change was not saved.", "Work Queue", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
        try { _workItemService.Save(_workItems); Reload(); }
        catch (Exception exception) { MessageBox.Show(this, exception.Message, "Work Queue", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
}
