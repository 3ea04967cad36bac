using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CalteMex.Licensing;
using CalteMex.Theming;
using DrawingFont = System.Drawing.Font;
using DrawingRegion = System.Drawing.Region;
using MessageBox = System.Windows.Forms.MessageBox;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;
using CalteMex.Collections;
using CalteMex.Help.WinForms;
using CalteMex.Storage;
using CalteMex.UI;
using FreePreview;
using TaxonomyImpact;

namespace CalteMex.Controls;

public sealed class MacrostratMapControl : UserControl
{
    /// <summary>
    /// Base address of the live map. It is the probe target for reachability checks and the prefix
    /// of every map URL; the location and layers travel in the '#' fragment after it.
    /// </summary>
    private const string MacrostratMapBaseUrl = "https://macrostrat.org/map/layers";
    /// <summary>
    /// Shared by both empty-state labels. ShowCompactEmptyMessage falls back to it when given a
    /// blank message.
    /// </summary>
    private const string DefaultEmptyText = "No Macrostrat map selected.\r\nOpen full screen to select a map.";
    /// <summary>
    /// Shown in the footer and also printed under the map, followed by the current map URL.
    /// </summary>
    private const string AttributionText = "Map and data: Macrostrat and original data providers (CC BY 4.0).";

    /// <summary>
    /// Fixed size given to the WebView during background thumbnail generation, so the page lays out
    /// at 1280x800 however small the compact panel is.
    /// </summary>
    private static readonly Size BackgroundRenderSize = new(1280, 800);

    private readonly TableLayoutPanel _rootLayout;
    private readonly TableLayoutPanel _headerLayout;
    private readonly Label _titleLabel;
    private readonly Button _fullScreenButton;
    private readonly Button _helpButton;

    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public string HelpContextId { get; set; } = "macrostrat-map";
    private readonly FlowLayoutPanel _toolbar;
    private readonly NumericUpDown _longitudeInput;
    private readonly NumericUpDown _latitudeInput;
    private readonly NumericUpDown _zoomInput;
    private readonly CheckBox _geologyCheckBox;
    private readonly CheckBox _fossilsCheckBox;
    private readonly CheckBox _columnsCheckBox;
    private readonly Button _refreshButton;
    private readonly Button _openBrowserButton;
    private readonly Button _captureButton;
    private readonly Button _printButton;
    private readonly Button _clearButton;
    private readonly Panel _contentPanel;
    private readonly WebView2 _webView;
    private readonly PictureBox _previewPicture;
    private readonly Label _emptyLabel;
    private readonly Label _compactEmptyLabel;
    private readonly Label _serviceErrorLabel;
    private readonly System.Windows.Forms.Timer _serviceErrorTimer;
    private readonly TableLayoutPanel _footerLayout;
    private readonly Label _statusLabel;
    private readonly Label _attributionLabel;
    private readonly ToolTip _toolTip;

    /// <summary>
    /// Set after the first EnsureCoreWebView2Async. EnsureWebViewInitializedAsync also checks
    /// CoreWebView2, so initialization and the settings run again if the core is still null.
    /// </summary>
    private bool _webViewInitialized;
    /// <summary>
    /// True from the start of a Macrostrat navigation until it completes, fails or times out.
    /// Capture, print and restore check it so they never grab a half-loaded page.
    /// </summary>
    private bool _navigationInProgress;
    /// <summary>
    /// Set only after a Macrostrat navigation completes successfully. CapturePreviewAsync refuses
    /// to capture while it is false, and UpdateViewForMode uses it to choose the live browser view
    /// in full screen.
    /// </summary>
    private bool _liveMapLoadedSuccessfully;
    private bool _isFullScreen;
    private bool _hasMapSelection;
    /// <summary>
    /// Raised while code writes to the inputs itself. OnInputValueChanged then ignores the change
    /// instead of treating it as a user edit that deletes the thumbnail and cancels work.
    /// </summary>
    private bool _updatingControls;
    private bool _showCompactEmptyMessage;
    /// <summary>
    /// Re-entrancy guard for RestoreFromFullScreenAsync. It also tells OnFullScreenFormClosing to
    /// let the dialog close instead of cancelling the close.
    /// </summary>
    private bool _restoringFromFullScreen;
    /// <summary>
    /// Set when a live navigation starts without a selection. TryParseCurrentUrl still copies the
    /// page's coordinates into the inputs, but it does not turn them into a selection or raise
    /// MapStateChanged.
    /// </summary>
    private bool _suppressSelectionForNextSourceUpdate;

    private string? _thumbnailFileName;
    /// <summary>
    /// Incremented each time the specimen identity changes. Asynchronous paths take a copy before
    /// awaiting and drop their result if the two no longer match.
    /// </summary>
    private int _specimenContextVersion;
    /// <summary>
    /// Id of the latest Macrostrat navigation. The timeout monitor and the completion handler
    /// compare against it, so a timer left over from an older navigation cannot fail a newer one.
    /// </summary>
    private ulong _activeNavigationId;
    private CancellationTokenSource? _navigationTimeoutCancellation;
    private CancellationTokenSource? _captureDelayCancellation;
    private CancellationTokenSource? _backgroundGenerationCancellation;
    /// <summary>
    /// Maps each Macrostrat navigation id to the context version current when it started. The
    /// completion handler reads the entry and removes it, and falls back to the current version
    /// when no entry exists.
    /// </summary>
    private readonly Dictionary<ulong, int> _navigationContextVersions = [];
    /// <summary>
    /// Together with the version field below, marks a running background thumbnail job; a version
    /// of -1 means none. StartBackgroundThumbnailGeneration uses the pair to refuse a second job
    /// for the same specimen context.
    /// </summary>
    private bool _backgroundThumbnailGenerationInProgress;
    private int _backgroundThumbnailGenerationVersion = -1;
    /// <summary>
    /// True during background generation, so URL changes on the hidden page are not parsed back
    /// into the inputs or treated as a user selection.
    /// </summary>
    private bool _ignoreSourceStateUpdates;
    /// <summary>
    /// The WebView's Dock and Bounds are saved before background sizing and put back by
    /// RestoreWebViewAfterBackgroundRendering; this flag makes both calls idempotent.
    /// </summary>
    private bool _backgroundWebViewLayoutAdjusted;
    private DockStyle _backgroundWebViewOriginalDock;
    private Rectangle _backgroundWebViewOriginalBounds;
    /// <summary>
    /// Layout state captured before the control is moved into the full-screen dialog.
    /// RestoreOriginalLayoutPosition reapplies it to put the control back in the same slot, table
    /// cell or flow position.
    /// </summary>
    private Control? _originalParent;
    private int _originalChildIndex;
    private DockStyle _originalDock;
    private AnchorStyles _originalAnchor;
    private Padding _originalMargin;
    private Rectangle _originalBounds;
    private TableLayoutPanelCellPosition? _originalTableCell;
    private int _originalTableRowSpan = 1;
    private int _originalTableColumnSpan = 1;
    private bool _originalFlowBreak;
    /// <summary>
    /// Picture box holding a snapshot of the control. It occupies the control's place in the parent
    /// while the control lives in the modal dialog.
    /// </summary>
    private Control? _modalPlaceholder;
    private Bitmap? _modalPlaceholderImage;
    private Form? _fullScreenForm;
    /// <summary>
    /// Full-size preview owned by the control and replaced only through SetPreview, which disposes
    /// the previous one. The compact field below is a downscaled copy made for the compact picture
    /// box.
    /// </summary>
    private Bitmap? _previewBitmap;
    private Bitmap? _compactPreviewBitmap;
    private string _compactEmptyMessage = DefaultEmptyText;
    /// <summary>
    /// Copy taken when printing starts, so OnPrintPage draws a stable image even if the preview is
    /// replaced while the print job runs.
    /// </summary>
    private Bitmap? _lastPrintableBitmap;
    /// <summary>
    /// Part of the cache key. "unassigned" is the value used while no specimen identity has been
    /// given.
    /// </summary>
    private string _specimenCacheIdentity = "unassigned";

    public MacrostratMapControl()
    {
        DoubleBuffered = true;
        MinimumSize = new Size(320, 230);
        BackColor = SystemColors.Control;
        _toolTip = new ToolTip();

        // Four rows: a 42-pixel header, the toolbar, the content (which takes the remaining space)
        // and the footer. UpdateViewForMode sets the heights of rows 1 and 3 directly, and uses 0
        // in compact mode.
        _rootLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            ColumnCount = 1,
            RowCount = 4,
            BackColor = SystemColors.Control
        };
        _rootLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        _rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
        _rootLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        _rootLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        _headerLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            Padding = new Padding(8, 6, 8, 6),
            ColumnCount = 3,
            RowCount = 1,
            BackColor = SystemColors.ControlLight
        };
        _headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // Two fixed 38-pixel columns hold the full-screen and help buttons; the title label takes
        // all remaining width.
        const float headerButtonColumnWidth = 38F;
        _headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, headerButtonColumnWidth));
        _headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, headerButtonColumnWidth));
        _headerLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        _titleLabel = new Label
        {
            Dock = DockStyle.Fill,
            Text = "Macrostrat Geology Map",
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true,
            Font = new Font("Segoe UI", 11F, FontStyle.Bold),
            Margin = Padding.Empty
        };

        _fullScreenButton = UserControlHeaderButtonStyleManager.CreateFullScreenButton("btnMacrostratFullscreen", "Open Macrostrat map full screen");
        _fullScreenButton.Dock = DockStyle.Fill;
        _fullScreenButton.Margin = new Padding(2, 0, 2, 0);
        // One button toggles the mode: in full screen it restores, otherwise it goes through the
        // feature gate in OnFullScreenButtonClick.
        _fullScreenButton.Click += async (_, _) =>
        {
            if (_isFullScreen)
                await RestoreFromFullScreenAsync().ConfigureAwait(true);
            else
                OnFullScreenButtonClick();
        };
        // Chosen once at construction from the feature's availability. UpdateViewForMode replaces
        // this tooltip every time it runs.
        _toolTip.SetToolTip(_fullScreenButton, ToolTipTextFormatter.Wrap(
            FeatureManager.IsAvailable(CalteMexFeature.MacrostratIntegration)
                ? "Enter or leave full-screen Macrostrat map mode."
                : "Open the live Macrostrat map [PRO]. Cached previews remain visible in CalteMex Free.",
            72));

        _helpButton = UserControlHeaderButtonStyleManager.CreateContextualHelpButton("btnMacrostratContextualHelp", "Macrostrat map help");
        _helpButton.Dock = DockStyle.Fill;
        _helpButton.Margin = new Padding(2, 0, 2, 0);
        _helpButton.Click += (_, _) => ContextualHelpRequested?.Invoke(this, EventArgs.Empty);
        _toolTip.SetToolTip(_helpButton, ToolTipTextFormatter.Wrap("Open contextual help for the Macrostrat map.", 72));

        _headerLayout.Controls.Add(_titleLabel, 0, 0);
        _headerLayout.Controls.Add(_fullScreenButton, 1, 0);
        _headerLayout.Controls.Add(_helpButton, 2, 0);
        // Gives the header, the title and row 0 of the root layout to the title-bar style manager,
        // together with the title-bar settings loaded once at construction.
        UserControlTitleBarStyleManager.RegisterStructuredHeader(
            _headerLayout,
            _titleLabel,
            _rootLayout,
            0,
            AppSettingsStore.Load().UserControlPanels.TitleBar);

        _toolbar = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true,
            FlowDirection = FlowDirection.LeftToRight,
            Padding = new Padding(8, 5, 8, 5),
            Margin = Padding.Empty,
            BackColor = SystemColors.Control
        };

        // Minimum and Maximum are set before Value in CreateCoordinateInput, so defaults outside
        // 0..100 such as -73.4135 are accepted. These ranges also clamp every value later set
        // through the properties or parsed from the page URL.
        _longitudeInput = CreateCoordinateInput(-180, 180, 4, -73.4135M, 104);
        _latitudeInput = CreateCoordinateInput(-90, 90, 4, 45.5000M, 96);
        _zoomInput = CreateCoordinateInput(1, 18, 1, 8M, 58);
        // Zoom shows one decimal and steps by 0.5; BuildMacrostratUrl likewise formats zoom with
        // at most one decimal.
        _zoomInput.Increment = 0.5M;
        _geologyCheckBox = CreateLayerCheckBox("Geology", true);
        _fossilsCheckBox = CreateLayerCheckBox("Fossils", true);
        _columnsCheckBox = CreateLayerCheckBox("Columns", true);

        AddToolbarLabel("Longitude");
        _toolbar.Controls.Add(_longitudeInput);
        AddToolbarLabel("Latitude");
        _toolbar.Controls.Add(_latitudeInput);
        AddToolbarLabel("Zoom");
        _toolbar.Controls.Add(_zoomInput);
        _toolbar.Controls.Add(_geologyCheckBox);
        _toolbar.Controls.Add(_fossilsCheckBox);
        _toolbar.Controls.Add(_columnsCheckBox);

        _refreshButton = CreateToolbarButton("Refresh", 72);
        // Passing true means that a click outside full screen would open full screen. Inside full
        // screen (the only place the toolbar is visible) it navigates the WebView again using the
        // current inputs.
        _refreshButton.Click += async (_, _) => await RefreshLiveMapAsync(true).ConfigureAwait(true);
        _toolbar.Controls.Add(_refreshButton);

        _openBrowserButton = CreateToolbarButton("Browser", 72);
        _openBrowserButton.Click += (_, _) => OpenCurrentUrlInBrowser();
        _toolbar.Controls.Add(_openBrowserButton);

        _captureButton = CreateToolbarButton("Capture", 72);
        _captureButton.Click += async (_, _) => await CapturePreviewAsync(true).ConfigureAwait(true);
        _toolbar.Controls.Add(_captureButton);

        _printButton = CreateToolbarButton("Print", 66);
        _printButton.Click += async (_, _) => await PrintCurrentMapAsync().ConfigureAwait(true);
        _toolbar.Controls.Add(_printButton);

        _clearButton = CreateToolbarButton("Clear", 66);
        _clearButton.Click += async (_, _) => await ClearMapViewAsync().ConfigureAwait(true);
        _toolbar.Controls.Add(_clearButton);

        _contentPanel = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(8, 4, 8, 4),
            BackColor = SystemColors.Window,
            BorderStyle = BorderStyle.None
        };
        _contentPanel.Paint += OnContentPanelPaint;

        // Hidden until either the live view or background rendering makes it visible.
        _webView = new WebView2
        {
            Dock = DockStyle.Fill,
            DefaultBackgroundColor = Color.White,
            Visible = false
        };
        _webView.NavigationStarting += OnWebViewNavigationStarting;
        _webView.NavigationCompleted += OnWebViewNavigationCompleted;
        _webView.SourceChanged += OnWebViewSourceChanged;

        // Stretches the preview to the panel; clicking it goes through the same full-screen gate
        // as the header button.
        _previewPicture = new PictureBox
        {
            Dock = DockStyle.Fill,
            SizeMode = PictureBoxSizeMode.StretchImage,
            BackColor = Color.Transparent,
            Cursor = Cursors.Hand,
            Visible = false,
            AccessibleName = "Macrostrat map preview"
        };
        _previewPicture.Click += (_, _) => OnFullScreenButtonClick();
        _previewPicture.SizeChanged += OnPreviewPictureSizeChanged;

        // Used for full-screen messages and for the "generating in background" notice;
        // _compactEmptyLabel below is used for messages in compact mode.
        _emptyLabel = new Label
        {
            Dock = DockStyle.Fill,
            Tag = "CalteMex.Theme.Skip",
            Text = DefaultEmptyText,
            TextAlign = ContentAlignment.MiddleCenter,
            AutoEllipsis = true,
            ForeColor = SystemColors.GrayText,
            BackColor = Color.Transparent,
            Cursor = Cursors.Hand,
            Padding = new Padding(16),
            Visible = false
        };
        _emptyLabel.Click += (_, _) => OnFullScreenButtonClick();
        ApplicationThemeManager.PreserveCustomAppearance(_emptyLabel);
        _compactEmptyLabel = new Label
        {
            Name = "lblMacrostratCompactEmpty",
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            Padding = new Padding(20),
            AutoSize = false,
            Text = DefaultEmptyText,
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Color.Transparent,
            ForeColor = SystemColors.GrayText,
            Font = new Font("Segoe UI", 10.5F, FontStyle.Regular),
            Cursor = Cursors.Hand,
            Visible = false,
            Tag = "CalteMex.Theme.Skip"
        };
        _compactEmptyLabel.Click += (_, _) => OnFullScreenButtonClick();
        ApplicationThemeManager.PreserveCustomAppearance(_compactEmptyLabel);
        // Dark red banner laid over the content. ShowPreviewError shows it for the timer's 3.5
        // seconds.
        _serviceErrorLabel = new Label
        {
            Dock = DockStyle.Fill,
            Tag = "CalteMex.Theme.Skip",
            TextAlign = ContentAlignment.MiddleCenter,
            AutoEllipsis = true,
            BackColor = Color.FromArgb(120, 32, 32),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            Padding = new Padding(18),
            Visible = false
        };

        // Works as a one-shot timer: Tick stops it, hides the banner and recomputes which view is
        // visible, because the banner may have covered the view.
        _serviceErrorTimer = new System.Windows.Forms.Timer { Interval = 3500 };
        _serviceErrorTimer.Tick += (_, _) =>
        {
            _serviceErrorTimer.Stop();
            _serviceErrorLabel.Visible = false;
            UpdateViewForMode();
        };

        // Every view shares one panel and fills it. Which one the user sees is decided by the
        // Visible and BringToFront calls in the Show* methods.
        _contentPanel.Controls.Add(_webView);
        _contentPanel.Controls.Add(_previewPicture);
        _contentPanel.Controls.Add(_emptyLabel);
        _contentPanel.Controls.Add(_compactEmptyLabel);
        _contentPanel.Controls.Add(_serviceErrorLabel);
        _footerLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            Margin = Padding.Empty,
            Padding = new Padding(8, 2, 8, 5),
            ColumnCount = 2,
            RowCount = 1
        };
        _footerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        _footerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        _statusLabel = new Label
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Text = "Ready"
        };

        _attributionLabel = new Label
        {
            AutoSize = true,
            TextAlign = ContentAlignment.MiddleRight,
            ForeColor = SystemColors.GrayText,
            Text = AttributionText
        };

        _footerLayout.Controls.Add(_statusLabel, 0, 0);
        _footerLayout.Controls.Add(_attributionLabel, 1, 0);

        _rootLayout.Controls.Add(_headerLayout, 0, 0);
        _rootLayout.Controls.Add(_toolbar, 0, 1);
        _rootLayout.Controls.Add(_contentPanel, 0, 2);
        _rootLayout.Controls.Add(_footerLayout, 0, 3);
        Controls.Add(_rootLayout);
        // Wired after all inputs have their initial values, so building the toolbar does not run
        // OnInputValueChanged and delete a thumbnail.
        WireInputEvents();
        ApplicationThemeManager.SelectedThemeChanged += OnSelectedThemeChanged;
        // Starts with no selection in compact mode: the toolbar and footer are collapsed and the
        // default empty message is shown.
        UpdateViewForMode();
    }

    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public double Longitude
    {
        get => decimal.ToDouble(_longitudeInput.Value);
        set => SetInputValue(_longitudeInput, (decimal)value);
    }

    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public double Latitude
    {
        get => decimal.ToDouble(_latitudeInput.Value);
        set => SetInputValue(_latitudeInput, (decimal)value);
    }

    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public double Zoom
    {
        get => decimal.ToDouble(_zoomInput.Value);
        set => SetInputValue(_zoomInput, (decimal)value);
    }

    /// <summary>
    /// Setting any layer flag raises CheckedChanged, which reaches OnInputValueChanged just as
    /// setting a coordinate does.
    /// </summary>
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public bool ShowGeology { get => _geologyCheckBox.Checked; set => _geologyCheckBox.Checked = value; }
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public bool ShowFossils { get => _fossilsCheckBox.Checked; set => _fossilsCheckBox.Checked = value; }
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public bool ShowColumns { get => _columnsCheckBox.Checked; set => _columnsCheckBox.Checked = value; }

    public bool HasMapSelection => _hasMapSelection;

    public bool IsFullScreen => _isFullScreen;

    /// <summary>
    /// Rebuilt from the inputs on each read, not taken from the page currently shown.
    /// </summary>
    public string CurrentMapUrl => BuildMacrostratUrl();

    public string? ThumbnailFileName => _thumbnailFileName;

    public event EventHandler? ContextualHelpRequested;

    public event EventHandler? MapStateChanged;

    /// <summary>
    /// Only records the normalized stored name. Loading happens later, through
    /// RefreshPreviewForCurrentSpecimen, handle creation or SetLocation.
    /// </summary>
    public void SetThumbnailFileName(string? thumbnailFileName)
    {
        _thumbnailFileName = LinkedThumbnailStore.NormalizeStoredFileName(thumbnailFileName);
    }

    /// <summary>
    /// Deletes the stored thumbnail file and clears the preview. _thumbnailFileName is kept, so the
    /// next save is passed the same name.
    /// </summary>
    public void InvalidateThumbnail()
    {
        LinkedThumbnailStore.Delete(LinkedThumbnailStore.ThumbnailKind.Macrostrat, _thumbnailFileName);
        SetPreview(null);
    }

    /// <summary>
    /// Blank or null becomes "unassigned", and other values are trimmed, so " A1 " and "A1" count
    /// as the same identity. An ordinal match is a no-op; otherwise the version is bumped, running
    /// work is cancelled and the preview cleared, so nothing from the previous specimen can appear.
    /// </summary>
    public void SetSpecimenCacheIdentity(string? specimenIdentity)
    {
        string normalized = string.IsNullOrWhiteSpace(specimenIdentity)
            ? "unassigned"
            : specimenIdentity.Trim();
        if (string.Equals(_specimenCacheIdentity, normalized, StringComparison.Ordinal))
            return;

        _specimenCacheIdentity = normalized;
        _specimenContextVersion++;
        CancelInFlightCaptureAndNavigation();
        _captureDelayCancellation?.Cancel();
        SetPreview(null);
        UpdateViewForMode();
    }

    /// <summary>
    /// Fire-and-forget load. It needs a window handle and a selection; otherwise it does nothing.
    /// </summary>
    public void RefreshPreviewForCurrentSpecimen()
    {
        if (!IsHandleCreated || !_hasMapSelection)
            return;

        _ = LoadExistingPreviewOrCreateAsync();
    }

    /// <summary>
    /// The inputs are written while _updatingControls is raised, so the stored thumbnail survives.
    /// Passing hasSelection false positions the map without selecting it. MapStateChanged is raised
    /// even when refresh is false. With refresh, full screen navigates the live map, and compact
    /// mode loads a cached or background thumbnail.
    /// </summary>
    public void SetLocation(
        double latitude,
        double longitude,
        double zoom = 8,
        bool refresh = true,
        bool hasSelection = true)
    {
        _updatingControls = true;
        try
        {
            Latitude = latitude;
            Longitude = longitude;
            Zoom = zoom;
            _hasMapSelection = hasSelection;
        }
        finally
        {
            _updatingControls = false;
        }

        UpdateViewForMode();
        MapStateChanged?.Invoke(this, EventArgs.Empty);

        if (refresh && IsHandleCreated && _hasMapSelection)
        {
            if (_isFullScreen)
                _ = RefreshLiveMapAsync(false);
            else
                _ = LoadExistingPreviewOrCreateAsync();
        }
    }

    /// <summary>
    /// Like SetLocation, but it neither changes the selection nor calls UpdateViewForMode.
    /// </summary>
    public void SetLayers(bool geology, bool fossils, bool columns, bool refresh = true)
    {
        _updatingControls = true;
        try
        {
            ShowGeology = geology;
            ShowFossils = fossils;
            ShowColumns = columns;
        }
        finally
        {
            _updatingControls = false;
        }

        MapStateChanged?.Invoke(this, EventArgs.Empty);

        if (refresh && IsHandleCreated && _hasMapSelection)
        {
            if (_isFullScreen)
                _ = RefreshLiveMapAsync(false);
            else
                _ = LoadExistingPreviewOrCreateAsync();
        }
    }

    /// <summary>
    /// Loading is held back until a handle exists because StartBackgroundThumbnailGeneration
    /// returns without a handle. A selection made before handle creation is loaded here.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        if (_hasMapSelection)
            _ = LoadExistingPreviewOrCreateAsync();
    }

    /// <summary>
    /// The static theme event is unsubscribed first so theme changes stop reaching this instance.
    /// Cancellations come next. Images are detached before the bitmaps they may point to are
    /// disposed. An open dialog is closed with _restoringFromFullScreen raised, so
    /// OnFullScreenFormClosing lets it close.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            ApplicationThemeManager.SelectedThemeChanged -= OnSelectedThemeChanged;
            ClearNavigationTimeout();
            _captureDelayCancellation?.Cancel();
            _captureDelayCancellation?.Dispose();
            _captureDelayCancellation = null;

            // Cancels the background token, which is then disposed just below.
            CancelInFlightCaptureAndNavigation();
            _backgroundGenerationCancellation?.Dispose();
            _backgroundGenerationCancellation = null;

            _previewPicture.Image = null;
            _compactPreviewBitmap?.Dispose();
            _compactPreviewBitmap = null;
            _previewBitmap?.Dispose();
            _previewBitmap = null;
            _lastPrintableBitmap?.Dispose();
            _lastPrintableBitmap = null;
            _serviceErrorTimer.Stop();
            _serviceErrorTimer.Dispose();
            _toolTip.Dispose();

            if (_fullScreenForm is not null && !_fullScreenForm.IsDisposed)
            {
                try
                {
                    _restoringFromFullScreen = true;
                    _fullScreenForm.Close();
                }
                catch
                {
                }
            }
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Property initializers run in order, so Minimum and Maximum are in place before Value is
    /// assigned. NumericUpDown rejects a Value outside the default range 0..100.
    /// </summary>
    private NumericUpDown CreateCoordinateInput(
        decimal minimum,
        decimal maximum,
        int decimalPlaces,
        decimal value,
        int width)
    {
        return new NumericUpDown
        {
            Minimum = minimum,
            Maximum = maximum,
            DecimalPlaces = decimalPlaces,
            Value = value,
            Width = width,
            Margin = new Padding(3, 2, 7, 2),
            ThousandsSeparator = false
        };
    }

    private CheckBox CreateLayerCheckBox(string text, bool value)
    {
        return new CheckBox
        {
            AutoSize = true,
            Text = text,
            Checked = value,
            Margin = new Padding(6, 6, 4, 2)
        };
    }

    private Button CreateToolbarButton(string text, int width)
    {
        Button button = new()
        {
            Text = text,
            Width = width,
            Height = 28,
            Margin = new Padding(3, 1, 3, 1)
        };
        button.UseVisualStyleBackColor = true;
        return button;
    }

    private void AddToolbarLabel(string text)
    {
        _toolbar.Controls.Add(new Label
        {
            AutoSize = true,
            Text = text,
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(4, 7, 2, 2)
        });
    }

    private void WireInputEvents()
    {
        _longitudeInput.ValueChanged += OnInputValueChanged;
        _latitudeInput.ValueChanged += OnInputValueChanged;
        _zoomInput.ValueChanged += OnInputValueChanged;
        _geologyCheckBox.CheckedChanged += OnInputValueChanged;
        _fossilsCheckBox.CheckedChanged += OnInputValueChanged;
        _columnsCheckBox.CheckedChanged += OnInputValueChanged;
    }

    /// <summary>
    /// Handles user edits of any coordinate or layer. The stored thumbnail is deleted because it no
    /// longer matches the URL, background work is cancelled, and the map counts as selected. No
    /// navigation starts here; the live map changes only through Refresh.
    /// </summary>
    private void OnInputValueChanged(object? sender, EventArgs e)
    {
        if (_updatingControls)
            return;
        InvalidateThumbnail();
        CancelInFlightCaptureAndNavigation();
        _suppressSelectionForNextSourceUpdate = false;
        _hasMapSelection = true;
        MapStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Clamps before assigning because NumericUpDown throws on out-of-range values. For example,
    /// longitude 200 becomes 180 and zoom 0 becomes 1.
    /// </summary>
    private static void SetInputValue(NumericUpDown input, decimal value)
    {
        decimal clamped = Math.Min(input.Maximum, Math.Max(input.Minimum, value));
        input.Value = clamped;
    }

    /// <summary>
    /// Safe to call repeatedly. After the first successful initialization it returns at once, so
    /// the settings and the NewWindowRequested handler are attached once per core.
    /// </summary>
    private async Task EnsureWebViewInitializedAsync()
    {
        if (_webViewInitialized && _webView.CoreWebView2 is not null)
            return;

        await _webView.EnsureCoreWebView2Async().ConfigureAwait(true);
        _webViewInitialized = true;

        if (_webView.CoreWebView2 is not null)
        {
            // Dev tools and the status bar are turned off, and the default context menu is kept.
            _webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
            _webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            // Web (http/https) windows the page tries to open go to the default browser instead of
            // a WebView popup. Other targets are not opened. Launch failures are ignored.
            _webView.CoreWebView2.NewWindowRequested += static (_, newWindowArgs) =>
            {
                newWindowArgs.Handled = true;
                if (!Uri.TryCreate(newWindowArgs.Uri, UriKind.Absolute, out Uri? target)
                    || (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps))
                    return;
                try
                {
                    System.Diagnostics.Process.Start(new ProcessStartInfo(newWindowArgs.Uri)
                    {
                        UseShellExecute = true
                    });
                }
                catch
                {
                }
            };
        }
    }

    /// <summary>
    /// Takes one of three paths. In compact mode without forcing, it loads a cached or background
    /// thumbnail. When forced from compact mode, it opens full screen, and the dialog's Shown
    /// handler comes back here without forcing. In full screen, it shows the browser and navigates.
    /// Any failure is reported through the error banner.
    /// </summary>
    private async Task RefreshLiveMapAsync(bool forceFullScreenDisplay = false)
    {
        if (!_isFullScreen && !forceFullScreenDisplay)
        {
            await LoadExistingPreviewOrCreateAsync().ConfigureAwait(true);
            return;
        }

        try
        {
            if (forceFullScreenDisplay && !_isFullScreen)
            {
                await EnterFullScreenAsync().ConfigureAwait(true);
                return;
            }

            await EnsureWebViewInitializedAsync().ConfigureAwait(true);
            _navigationInProgress = true;
            _liveMapLoadedSuccessfully = false;
            ShowLiveBrowserView();
            // With no selection, the coordinates the page reports back are copied into the inputs
            // but do not create a selection.
            _suppressSelectionForNextSourceUpdate = !_hasMapSelection;
            // Setting Source raises NavigationStarting, which records the navigation id and starts
            // the 12-second timeout.
            _webView.Source = new Uri(BuildMacrostratUrl(), UriKind.Absolute);
            SetStatus("Loading Macrostrat map…");
        }
        catch (Exception ex)
        {
            _navigationInProgress = false;
            _liveMapLoadedSuccessfully = false;
            ShowServiceError(
                "Macrostrat is unavailable. Check the internet connection or try again later.",
                $"Unable to open Macrostrat: {ex.Message}");
        }
    }

    /// <summary>
    /// Clears the selection, stops the WebView and blanks it, then deletes the stored thumbnail and
    /// forgets its name. The cache files are removed only for the key built from the current inputs
    /// and identity; files for other locations stay.
    /// </summary>
    private async Task ClearMapViewAsync()
    {
        _hasMapSelection = false;
        _captureDelayCancellation?.Cancel();

        try
        {
            _webView.Stop();
            _webView.Source = new Uri("about:blank");
        }
        catch
        {
        }

        LinkedThumbnailStore.Delete(LinkedThumbnailStore.ThumbnailKind.Macrostrat, _thumbnailFileName);
        _thumbnailFileName = null;

        string currentCachePath = GetCurrentCachePath();
        string pngCachePath = GetPngCachePath();
        string legacyCachePath = GetLegacyCachePath();

        try
        {
            foreach (string path in new[] { currentCachePath, pngCachePath, legacyCachePath })
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
        }
        catch
        {
            // Ignore cache deletion failures.
        }

        SetPreview(null);
        MapStateChanged?.Invoke(this, EventArgs.Empty);

        // The final message is shown after leaving full screen, so it lands on the compact label
        // rather than the full-screen one.
        if (_isFullScreen)
            await RestoreFromFullScreenAsync().ConfigureAwait(true);
        else
            UpdateViewForMode();

        ShowCompactEmptyMessage(DefaultEmptyText);
        SetStatus("Macrostrat map selection cleared.");
    }

    /// <summary>
    /// Returns early when no loaded page exists or a navigation is running; every early exit still
    /// ends the background job. The PNG capture is copied into a new Bitmap because a Bitmap built
    /// from a stream needs that stream to stay open, and this one is disposed on return.
    /// </summary>
    private async Task CapturePreviewAsync(bool showConfirmation)
    {
        if (!_liveMapLoadedSuccessfully)
        {
            if (showConfirmation)
                ShowPreviewError("No live Macrostrat map is available to capture. The existing thumbnail was preserved.");
            CompleteBackgroundThumbnailGeneration();
            return;
        }

        if (_webView.CoreWebView2 is null || _navigationInProgress)
        {
            if (showConfirmation)
                SetStatus("The map is still loading; preview capture was postponed.");
            CompleteBackgroundThumbnailGeneration();
            return;
        }

        using MemoryStream stream = new();
        await _webView.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream)
            .ConfigureAwait(true);
        stream.Position = 0;
        using Bitmap source = new(stream);
        SetPreview(new Bitmap(source));

        bool thumbnailSaved = false;

        if (_previewBitmap is not null)
        {
            // A separate copy is saved on a worker thread, so the save does not share the preview
            // bitmap that SetPreview may dispose meanwhile. The copy is disposed in finally
            // whether TrySave succeeds or throws.
            Bitmap saveSource = new(_previewBitmap);
            string? existingThumbnailFileName = _thumbnailFileName;
            Size compactTarget = GetThumbnailTargetSize();
            string? savedFileName = await Task.Run(() =>
            {
                try
                {
                    return LinkedThumbnailStore.TrySave(
                        LinkedThumbnailStore.ThumbnailKind.Macrostrat,
                        saveSource,
                        existingThumbnailFileName,
                        compactTarget,
                        out string fileName)
                        ? fileName
                        : null;
                }
                finally
                {
                    saveSource.Dispose();
                }
            }).ConfigureAwait(true);

            thumbnailSaved = !string.IsNullOrWhiteSpace(savedFileName);
            if (thumbnailSaved)
            {
                string? previousThumbnailFileName = existingThumbnailFileName;
                _thumbnailFileName = savedFileName;
                RemoveLegacyMacrostratPng();

                // MapStateChanged fires only when the stored name actually changed (compared
                // case-insensitively), so owners persist a new name and are not notified when a
                // file is overwritten under the same name.
                if (!string.Equals(
                        previousThumbnailFileName,
                        _thumbnailFileName,
                        StringComparison.OrdinalIgnoreCase))
                {
                    MapStateChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        if (!_isFullScreen)
            ShowPreviewInCompactView();
        // After a save, the status names how the capture started: the Capture button, a background
        // job, or an automatic capture after loading.
        if (thumbnailSaved)
            SetStatus(showConfirmation
                ? "Macrostrat preview captured."
                : _backgroundThumbnailGenerationInProgress
                    ? "Macrostrat thumbnail generated in the background."
                    : "Macrostrat map ready.");
        else
            SetStatus("Macrostrat map ready, but the compact thumbnail could not be saved.");

        CompleteBackgroundThumbnailGeneration();
    }

    /// <summary>
    /// Only one monitor is active: starting a new one cancels and disposes the previous token
    /// first.
    /// </summary>
    private void StartNavigationTimeout(ulong navigationId, int contextVersion)
    {
        ClearNavigationTimeout();
        CancellationTokenSource navigationTimeout = new();
        _navigationTimeoutCancellation = navigationTimeout;
        _ = MonitorNavigationTimeoutAsync(navigationId, contextVersion, navigationTimeout.Token);
    }

    /// <summary>
    /// Waits 12 seconds. When it wakes, it gives up if it was cancelled, if compact mode has no
    /// background job, if the specimen changed, if a newer navigation has become active, or if
    /// loading already finished. Otherwise the navigation is stopped and reported as a timeout.
    /// </summary>
    private async Task MonitorNavigationTimeoutAsync(ulong navigationId, int contextVersion, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(12), cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (cancellationToken.IsCancellationRequested
            || (!_isFullScreen && !_backgroundThumbnailGenerationInProgress)
            || contextVersion != _specimenContextVersion
            || navigationId != _activeNavigationId
            || !_navigationInProgress)
        {
            return;
        }

        _navigationInProgress = false;
        _liveMapLoadedSuccessfully = false;

        try
        {
            _webView.CoreWebView2?.Stop();
        }
        catch
        {
        }

        ShowServiceError(
            "Macrostrat is not responding. Check the internet connection or try again later.",
            "Macrostrat map loading timed out. The existing thumbnail was preserved.");

        CompleteBackgroundThumbnailGeneration();
    }

    /// <summary>
    /// The field is cleared before cancelling, so a re-entrant call finds null and does not dispose
    /// the same source twice.
    /// </summary>
    private void ClearNavigationTimeout()
    {
        CancellationTokenSource? timeout = _navigationTimeoutCancellation;
        _navigationTimeoutCancellation = null;

        if (timeout is null)
            return;

        try
        {
            timeout.Cancel();
        }
        catch
        {
        }

        timeout.Dispose();
    }

    /// <summary>
    /// Despite returning a Task, this runs synchronously. ShowDialog runs a nested message loop, so
    /// it returns only after the dialog closes, and everything in full-screen mode runs inside that
    /// call. Background work is cancelled first because it uses the same WebView.
    /// </summary>
    private Task EnterFullScreenAsync()
    {
        if (_isFullScreen || IsDisposed)
            return Task.CompletedTask;

        CancelInFlightCaptureAndNavigation();

        // Throws when the control has no parent. _isFullScreen is set only afterwards, so a throw
        // leaves the mode unchanged.
        CaptureOriginalState();
        _isFullScreen = true;

        _fullScreenForm = new Form
        {
            Text = "Macrostrat Geology Map",
            FormBorderStyle = FormBorderStyle.Sizable,
            WindowState = FormWindowState.Normal,
            StartPosition = FormStartPosition.Manual,
            MinimizeBox = false,
            MaximizeBox = true,
            BackColor = Color.Black,
            KeyPreview = true,
            ShowInTaskbar = false
        };
        HtmlHelpService.SetContext(_fullScreenForm, HelpContextIds.MacrostratMap);
        _fullScreenForm.KeyDown += OnFullScreenFormKeyDown;
        _fullScreenForm.FormClosing += OnFullScreenFormClosing;

        // The form hosting the original parent positions the dialog and becomes its owner when it
        // is still alive.
        Form? ownerForm = _originalParent?.FindForm();
        FullscreenHost.PositionModalForm(_fullScreenForm, ownerForm, this);

        // The snapshot is drawn while the control is still laid out in its parent. The placeholder
        // then takes over the same child index, table cell or flow break, so the parent's layout
        // does not shift.
        ReplaceRegionAtOriginalLocation();
        _originalParent?.Controls.Remove(this);

        if (_originalParent is not null && _modalPlaceholder is not null)
        {
            _originalParent.Controls.Add(_modalPlaceholder);
            RestorePlaceholderLayoutPosition();
        }

        _fullScreenForm.Controls.Add(this);
        Dock = DockStyle.Fill;
        Margin = Padding.Empty;
        UpdateViewForMode();

        if (!_hasMapSelection)
            _longitudeInput.Focus();

        // Once the dialog is visible, the service is probed first. When it is unreachable, the
        // error and any existing preview are shown without starting a navigation or its timeout.
        _fullScreenForm.Shown += async (_, _) =>
        {
            if (!_isFullScreen || IsDisposed)
                return;

            bool available;
            try
            {
                available = await ReachabilityChecker
                    .CheckReachableAsync(MacrostratMapBaseUrl, CancellationToken.None)
                    .ConfigureAwait(true);
            }
            catch
            {
                available = false;
            }

            if (!available)
            {
                _navigationInProgress = false;
                _liveMapLoadedSuccessfully = false;
                ShowServiceError(
                    "Macrostrat is unavailable. Check the internet connection or try again later.",
                    "Macrostrat website is not responding. The existing thumbnail was preserved.");
                return;
            }

            await RefreshLiveMapAsync(false).ConfigureAwait(true);
        };

        Form form = _fullScreenForm;
        if (ownerForm is not null && !ownerForm.IsDisposed)
            form.ShowDialog(ownerForm);
        else
            form.ShowDialog();

        return Task.CompletedTask;
    }

    /// <summary>
    /// Undocks the WebView and makes it visible at 1280x800 in the panel's corner, so the page can
    /// render at a fixed size. SendToBack keeps it underneath the label that covers it.
    /// </summary>
    private void PrepareWebViewForBackgroundRendering()
    {
        if (_backgroundWebViewLayoutAdjusted)
            return;

        _backgroundWebViewOriginalDock = _webView.Dock;
        _backgroundWebViewOriginalBounds = _webView.Bounds;
        _backgroundWebViewLayoutAdjusted = true;

        _webView.Dock = DockStyle.None;
        _webView.Location = Point.Empty;
        _webView.Size = BackgroundRenderSize;
        _webView.Visible = true;
        _webView.SendToBack();
    }

    /// <summary>
    /// Dock is restored first. Bounds are reapplied only when the original dock was None, because a
    /// docked control gets its bounds from the parent. Visibility is left to the Show* methods.
    /// </summary>
    private void RestoreWebViewAfterBackgroundRendering()
    {
        if (!_backgroundWebViewLayoutAdjusted)
            return;

        try
        {
            _webView.Dock = _backgroundWebViewOriginalDock;
            if (_backgroundWebViewOriginalDock == DockStyle.None)
                _webView.Bounds = _backgroundWebViewOriginalBounds;
        }
        catch
        {
        }
        finally
        {
            _backgroundWebViewLayoutAdjusted = false;
        }
    }

    /// <summary>
    /// Runs only in compact mode with a handle and a selection. A second request for the same
    /// context version while a job runs is ignored. Earlier work is cancelled and a fresh token
    /// source replaces the old one. Source updates are ignored during the job, so the hidden page
    /// cannot rewrite the inputs.
    /// </summary>
    private void StartBackgroundThumbnailGeneration()
    {
        if (IsDisposed || !IsHandleCreated
            || _isFullScreen
            || !_hasMapSelection)
        {
            return;
        }

        int contextVersion = _specimenContextVersion;
        if (_backgroundThumbnailGenerationInProgress
            && _backgroundThumbnailGenerationVersion == contextVersion)
        {
            return;
        }

        CancelInFlightCaptureAndNavigation();
        _backgroundGenerationCancellation?.Dispose();
        _backgroundGenerationCancellation = new CancellationTokenSource();

        _backgroundThumbnailGenerationInProgress = true;
        _backgroundThumbnailGenerationVersion = contextVersion;
        _ignoreSourceStateUpdates = true;

        _ = GenerateBackgroundThumbnailAsync(
            contextVersion,
            _backgroundGenerationCancellation.Token);
    }

    /// <summary>
    /// Resets the job flags before cancelling, so handlers that run during the cancellation see no
    /// active job. The token source is cancelled but not disposed; it is disposed when replaced or
    /// in Dispose.
    /// </summary>
    private void CancelInFlightCaptureAndNavigation()
    {
        _backgroundThumbnailGenerationInProgress = false;
        _backgroundThumbnailGenerationVersion = -1;
        _ignoreSourceStateUpdates = false;
        _captureDelayCancellation?.Cancel();
        ClearNavigationTimeout();

        if (_backgroundGenerationCancellation is not null)
        {
            try
            {
                _backgroundGenerationCancellation.Cancel();
            }
            catch
            {
            }
        }

        try
        {
            _webView.CoreWebView2?.Stop();
        }
        catch
        {
        }

        RestoreWebViewAfterBackgroundRendering();
    }

    /// <summary>
    /// Does nothing unless a job or the ignore flag is active, so capture, timeout, completion and
    /// failure paths can all call it without checking. Outside full screen it finishes with
    /// ClearNavigationState, which blanks the WebView and resets the navigation flags.
    /// </summary>
    private void CompleteBackgroundThumbnailGeneration()
    {
        if (!_backgroundThumbnailGenerationInProgress && !_ignoreSourceStateUpdates)
            return;

        _backgroundThumbnailGenerationInProgress = false;
        _backgroundThumbnailGenerationVersion = -1;
        _ignoreSourceStateUpdates = false;
        RestoreWebViewAfterBackgroundRendering();

        if (!_isFullScreen)
            ClearNavigationState();
    }

    /// <summary>
    /// Only starts the navigation. The capture happens later in OnWebViewNavigationCompleted, after
    /// a 1.8-second delay. After each await, cancellation, full-screen mode and the context version
    /// are checked again, because the user may have opened full screen or switched specimen in
    /// between.
    /// </summary>
    private async Task GenerateBackgroundThumbnailAsync(
        int contextVersion,
        CancellationToken cancellationToken)
    {
        try
        {
            bool available = false;
            try
            {
                available = await ReachabilityChecker
                    .CheckReachableAsync(MacrostratMapBaseUrl, cancellationToken)
                    .ConfigureAwait(true);
            }
            catch
            {
                available = false;
            }

            if (cancellationToken.IsCancellationRequested
                || _isFullScreen
                || contextVersion != _specimenContextVersion)
            {
                CompleteBackgroundThumbnailGeneration();
                return;
            }

            if (!available)
            {
                SetStatus("Macrostrat is unavailable. Thumbnail generation was skipped.");
                CompleteBackgroundThumbnailGeneration();
                return;
            }

            await EnsureWebViewInitializedAsync().ConfigureAwait(true);

            if (cancellationToken.IsCancellationRequested
                || _isFullScreen
                || contextVersion != _specimenContextVersion)
            {
                CompleteBackgroundThumbnailGeneration();
                return;
            }

            PrepareBackgroundThumbnailWebView();
            _navigationInProgress = true;
            _liveMapLoadedSuccessfully = false;
            _webView.Source = new Uri(BuildMacrostratUrl(), UriKind.Absolute);
            SetStatus("Loading Macrostrat map in the background…");
        }
        catch (OperationCanceledException)
        {
            CompleteBackgroundThumbnailGeneration();
        }
        catch (Exception ex)
        {
            SetStatus($"Unable to generate Macrostrat thumbnail in the background: {ex.Message}");
            CompleteBackgroundThumbnailGeneration();
        }
    }

    /// <summary>
    /// The WebView renders underneath while the full-screen style label shows the notice in front
    /// of it.
    /// </summary>
    private void PrepareBackgroundThumbnailWebView()
    {
        PrepareWebViewForBackgroundRendering();

        _previewPicture.Visible = false;
        _emptyLabel.Visible = true;
        _emptyLabel.Text = "Generating Macrostrat thumbnail in background…";
        _emptyLabel.BringToFront();
    }

    /// <summary>
    /// Restarting the timer gives each new message a full 3.5 seconds, even when a previous banner
    /// was still showing.
    /// </summary>
    private void ShowPreviewError(string message)
    {
        if (IsDisposed)
            return;

        _serviceErrorLabel.Text = message;
        _serviceErrorLabel.Visible = true;
        _serviceErrorLabel.BringToFront();
        _serviceErrorTimer.Stop();
        _serviceErrorTimer.Start();
        SetStatus(message);
    }

    /// <summary>
    /// In full screen the view falls back to the cached preview, or to a message when no preview
    /// exists. In compact mode only the banner appears. The status line gets the more detailed
    /// statusMessage when one is given.
    /// </summary>
    private void ShowServiceError(string visibleMessage, string? statusMessage = null)
    {
        if (_isFullScreen && _previewBitmap is not null)
        {
            _webView.Visible = false;
            _emptyLabel.Visible = false;
            _previewPicture.Image = _previewBitmap;
            _previewPicture.Visible = true;
            _previewPicture.BringToFront();
        }
        else if (_isFullScreen)
        {
            ShowFullScreenEmptyMessage(visibleMessage);
        }

        ShowPreviewError(visibleMessage);
        SetStatus(statusMessage ?? visibleMessage);
    }

    private async void OnFullScreenFormKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Escape)
            return;

        e.Handled = true;
        await RestoreFromFullScreenAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// A close from the title bar or Alt+F4 is cancelled and replaced by the restore, which moves
    /// the control back before closing the dialog itself. BeginInvoke defers the restore until this
    /// event has returned.
    /// </summary>
    private void OnFullScreenFormClosing(object? sender, FormClosingEventArgs e)
    {
        if (_restoringFromFullScreen || !_isFullScreen)
            return;

        e.Cancel = true;
        if (sender is Form form && form.IsHandleCreated)
            form.BeginInvoke(new Action(async () => await RestoreFromFullScreenAsync().ConfigureAwait(true)));
        else
            _ = RestoreFromFullScreenAsync();
    }

    /// <summary>
    /// Before leaving, a fully loaded live page is captured as the new thumbnail; capture errors
    /// are swallowed so leaving always proceeds. The control is removed from the dialog before the
    /// dialog is disposed, because disposing a form disposes its child controls.
    /// </summary>
    private async Task RestoreFromFullScreenAsync()
    {
        if (!_isFullScreen || _restoringFromFullScreen)
            return;

        _restoringFromFullScreen = true;
        try
        {
            if (_liveMapLoadedSuccessfully && _webView.CoreWebView2 is not null && !_navigationInProgress)
            {
                try
                {
                    await CapturePreviewAsync(false).ConfigureAwait(true);
                }
                catch
                {
                }
            }

            Form? form = _fullScreenForm;
            form?.Controls.Remove(this);

            RestoreOriginalLayoutPosition();

            // The mode flips before ClearNavigationState, which does nothing while _isFullScreen
            // is still true.
            _isFullScreen = false;
            UpdateViewForMode();
            ClearNavigationState();

            if (form is not null && !form.IsDisposed)
            {
                // Unsubscribed so this Close is not intercepted and turned into another restore.
                form.FormClosing -= OnFullScreenFormClosing;
                form.Close();
                form.Dispose();
            }

            _fullScreenForm = null;
        }
        finally
        {
            _restoringFromFullScreen = false;
        }
    }

    /// <summary>
    /// Records the child index, Dock, Anchor, Margin and Bounds. It also records the table cell and
    /// spans when the parent is a TableLayoutPanel, or the flow break when it is a FlowLayoutPanel.
    /// </summary>
    private void CaptureOriginalState()
    {
        _originalParent = Parent;
        if (_originalParent is null)
            throw new InvalidOperationException("MacrostratMapControl must have a parent before entering full-screen mode.");

        _originalChildIndex = _originalParent.Controls.GetChildIndex(this);
        _originalDock = Dock;
        _originalAnchor = Anchor;
        _originalMargin = Margin;
        _originalBounds = Bounds;
        if (_originalParent is TableLayoutPanel table)
        {
            _originalTableCell = table.GetCellPosition(this);
            _originalTableRowSpan = table.GetRowSpan(this);
            _originalTableColumnSpan = table.GetColumnSpan(this);
        }
        else
        {
            _originalTableCell = null;
        }

        if (_originalParent is FlowLayoutPanel flow)
            _originalFlowBreak = flow.GetFlowBreak(this);
    }

    /// <summary>
    /// Bitmap needs a positive size, so a control with zero width or height is drawn into a 1x1
    /// image. If drawing fails, the placeholder is still created, with no image. The placeholder
    /// copies the captured layout values so the parent arranges it exactly like the control.
    /// </summary>
    private void ReplaceRegionAtOriginalLocation()
    {
        ClearModalPlaceholder();

        try
        {
            _modalPlaceholderImage = new Bitmap(Math.Max(1, Width), Math.Max(1, Height));
            DrawToBitmap(_modalPlaceholderImage, new Rectangle(Point.Empty, _modalPlaceholderImage.Size));
        }
        catch
        {
            _modalPlaceholderImage?.Dispose();
            _modalPlaceholderImage = null;
        }

        _modalPlaceholder = new PictureBox
        {
            Name = Name + "ModalPlaceholder",
            Image = _modalPlaceholderImage,
            SizeMode = PictureBoxSizeMode.StretchImage,
            BackColor = BackColor,
            Enabled = false,
            TabStop = false,
            Dock = _originalDock,
            Anchor = _originalAnchor,
            Margin = _originalMargin,
            Bounds = _originalBounds,
            MinimumSize = MinimumSize,
            MaximumSize = MaximumSize
        };
    }

    private void RestorePlaceholderLayoutPosition()
    {
        if (_originalParent is null || _modalPlaceholder is null)
            return;

        // The index is clamped to Count - 1 in case the parent's children changed. For example, a
        // control that was child 3 of 4 returns to index 3 once the placeholder takes its place.
        _originalParent.Controls.SetChildIndex(_modalPlaceholder, Math.Min(_originalChildIndex, _originalParent.Controls.Count - 1));

        if (_originalParent is TableLayoutPanel table && _originalTableCell is { } cell)
        {
            table.SetCellPosition(_modalPlaceholder, cell);
            table.SetRowSpan(_modalPlaceholder, _originalTableRowSpan);
            table.SetColumnSpan(_modalPlaceholder, _originalTableColumnSpan);
        }
        else if (_originalParent is FlowLayoutPanel flow)
        {
            flow.SetFlowBreak(_modalPlaceholder, _originalFlowBreak);
        }
    }

    /// <summary>
    /// The field is cleared before disposal. The placeholder is detached from whatever parent holds
    /// it, and its image is disposed after it.
    /// </summary>
    private void ClearModalPlaceholder()
    {
        Control? placeholder = _modalPlaceholder;
        _modalPlaceholder = null;

        if (placeholder is not null)
        {
            placeholder.Parent?.Controls.Remove(placeholder);
            placeholder.Dispose();
        }

        _modalPlaceholderImage?.Dispose();
        _modalPlaceholderImage = null;
    }

    /// <summary>
    /// The control is not reattached when the original parent is gone. Otherwise the placeholder is
    /// removed first, which frees the slot the control's saved index refers to.
    /// </summary>
    private void RestoreOriginalLayoutPosition()
    {
        if (_originalParent is null || _originalParent.IsDisposed)
            return;

        ClearModalPlaceholder();

        _originalParent.Controls.Add(this);
        _originalParent.Controls.SetChildIndex(this, Math.Min(_originalChildIndex, _originalParent.Controls.Count - 1));

        if (_originalParent is TableLayoutPanel table && _originalTableCell is { } cell)
        {
            table.SetCellPosition(this, cell);
            table.SetRowSpan(this, _originalTableRowSpan);
            table.SetColumnSpan(this, _originalTableColumnSpan);
        }
        else if (_originalParent is FlowLayoutPanel flow)
        {
            flow.SetFlowBreak(this, _originalFlowBreak);
        }

        Dock = _originalDock;
        Anchor = _originalAnchor;
        Margin = _originalMargin;
        Bounds = _originalBounds;
        BringToFront();
    }

    /// <summary>
    /// An idle WebView is captured again first, which also saves a fresh thumbnail. The preview is
    /// copied into _lastPrintableBitmap because the page handler runs later, when the preview may
    /// have been replaced. Any failure ends in a message box.
    /// </summary>
    private async Task PrintCurrentMapAsync()
    {
        try
        {
            if (_webView.CoreWebView2 is not null && !_navigationInProgress)
                await CapturePreviewAsync(false).ConfigureAwait(true);

            Bitmap? printable = _previewBitmap;
            if (printable is null)
            {
                MessageBox.Show(this, "There is no Macrostrat map available to print.", "Print Macrostrat Map", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            _lastPrintableBitmap?.Dispose();
            _lastPrintableBitmap = new Bitmap(printable);

            using PrintDocument document = new();
            document.DocumentName = "Macrostrat Geology Map";
            document.PrintPage += OnPrintPage;

            using PrintDialog dialog = new() { Document = document, UseEXDialog = true, AllowSomePages = false };
            if (dialog.ShowDialog(this) == DialogResult.OK)
                document.Print();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "The Macrostrat map could not be printed.\r\n\r\n" + ex.Message, "Print Macrostrat Map", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Reserves 34 units at the bottom of the margin area for the attribution and URL, fits the
    /// image above them with its aspect ratio kept, and prints a single page.
    /// </summary>
    private void OnPrintPage(object? sender, PrintPageEventArgs e)
    {
        if (_lastPrintableBitmap is null)
            return;

        Rectangle margins = e.MarginBounds;
        Rectangle content = new(
            margins.Left,
            margins.Top,
            margins.Width,
            Math.Max(1, margins.Height - 34));

        Rectangle target = FitInside(_lastPrintableBitmap.Size, content);
        e.Graphics!.DrawImage(_lastPrintableBitmap, target);

        using Font font = new("Segoe UI", 8F);
        using SolidBrush brush = new(Color.DimGray);
        e.Graphics.DrawString(
            AttributionText + " " + CurrentMapUrl,
            font,
            brush,
            new RectangleF(margins.Left, content.Bottom + 4, margins.Width, 34));
        e.HasMorePages = false;
    }

    /// <summary>
    /// Scales by the smaller ratio and centers the result. For example, a 1280x800 image in a
    /// 650x866 area gives ratios of about 0.508 and 1.083. At 0.508 the image is 650x406, placed at
    /// left offset 0 and top offset 230. A source with no area returns the target unchanged.
    /// </summary>
    private static Rectangle FitInside(Size source, Rectangle target)
    {
        if (source.Width <= 0 || source.Height <= 0)
            return target;

        double ratio = Math.Min(
            target.Width / (double)source.Width,
            target.Height / (double)source.Height);

        int width = Math.Max(1, (int)Math.Round(source.Width * ratio));
        int height = Math.Max(1, (int)Math.Round(source.Height * ratio));
        int left = target.Left + ((target.Width - width) / 2);
        int top = target.Top + ((target.Height - height) / 2);

        return new Rectangle(left, top, width, height);
    }

    /// <summary>
    /// Accepts the host macrostrat.org exactly or any subdomain ending in ".macrostrat.org".
    /// Relative, blank and unparsable values are rejected.
    /// </summary>
    private static bool IsMacrostratUrl(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || !Uri.TryCreate(value, UriKind.Absolute, out Uri? uri))
            return false;

        return uri.Host.Equals("macrostrat.org", StringComparison.OrdinalIgnoreCase)
               || uri.Host.EndsWith(".macrostrat.org", StringComparison.OrdinalIgnoreCase);
    }

    private void ShowLiveBrowserView()
    {
        _emptyLabel.Visible = false;
        _compactEmptyLabel.Visible = false;
        _previewPicture.Visible = false;
        _webView.Visible = true;
        _webView.BringToFront();
    }

    /// <summary>
    /// Acts only in compact mode and once the WebView core exists. Navigating to about:blank raises
    /// NavigationStarting for a non-Macrostrat address, which keeps _navigationInProgress false.
    /// </summary>
    private void ClearNavigationState()
    {
        if (_isFullScreen || _webView.CoreWebView2 is null)
            return;

        ClearNavigationTimeout();
        _captureDelayCancellation?.Cancel();
        _navigationInProgress = false;
        _liveMapLoadedSuccessfully = false;

        try
        {
            _webView.CoreWebView2.Navigate("about:blank");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Opens the URL built from the inputs, which can differ from the page shown if the user edited
    /// the inputs without refreshing.
    /// </summary>
    private void OpenCurrentUrlInBrowser()
    {
        try
        {
            System.Diagnostics.Process.Start(new ProcessStartInfo(BuildMacrostratUrl()) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "The Macrostrat map could not be opened in the browser.\r\n\r\n" + ex.Message, "Open Macrostrat", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// When the feature is available, full screen opens directly. Otherwise
    /// FeatureUiManager.Execute receives the same action as a callback, together with the View
    /// operation.
    /// </summary>
    private void OnFullScreenButtonClick()
    {
        if (FeatureManager.IsAvailable(CalteMexFeature.MacrostratIntegration))
            _ = EnterFullScreenAsync();
        else
            FeatureUiManager.Execute(
                FindForm(),
                CalteMexFeature.MacrostratIntegration,
                () => _ = EnterFullScreenAsync(),
                null,
                EntitlementOperation.View);
    }

    public void RequestEnterFullScreenFromSection()
    {
        if (IsDisposed || Disposing)
            return;

        OnFullScreenButtonClick();
    }

    /// <summary>
    /// In full screen, the toolbar and footer rows take their preferred heights. The view is then
    /// chosen in order: the default message without a selection, the browser while loading or
    /// loaded, the cached preview, and otherwise an error message. Compact mode collapses both rows
    /// and shows the default message, the compact preview, or a prompt to open full screen.
    /// </summary>
    private void UpdateViewForMode()
    {
        if (_isFullScreen)
        {
            _showCompactEmptyMessage = false;
            _compactEmptyLabel.Visible = false;
            _toolbar.Visible = true;
            _footerLayout.Visible = true;
            _rootLayout.RowStyles[1].Height = _toolbar.PreferredSize.Height;
            _rootLayout.RowStyles[3].Height = _footerLayout.PreferredSize.Height;
            _fullScreenButton.Text = "⛶";
            _toolTip.SetToolTip(_fullScreenButton, ToolTipTextFormatter.Wrap("Leave full-screen Macrostrat map mode.", 72));

            if (!_hasMapSelection)
            {
                ShowFullScreenEmptyMessage(DefaultEmptyText);
                return;
            }

            if (_liveMapLoadedSuccessfully || _navigationInProgress)
            {
                ShowLiveBrowserView();
                return;
            }

            if (_previewBitmap is not null)
            {
                _webView.Visible = false;
                _emptyLabel.Visible = false;
                _previewPicture.Image = _previewBitmap;
                _previewPicture.Visible = true;
                _previewPicture.BringToFront();
                return;
            }

            ShowFullScreenEmptyMessage("No Macrostrat map is available. Check the internet connection and try again.");
            return;
        }

        _toolbar.Visible = false;
        _footerLayout.Visible = false;
        _rootLayout.RowStyles[1].Height = 0;
        _rootLayout.RowStyles[3].Height = 0;
        _fullScreenButton.Text = "⛶";
        _toolTip.SetToolTip(_fullScreenButton, ToolTipTextFormatter.Wrap("Open the Macrostrat map full screen.", 72));

        if (!_hasMapSelection)
        {
            ShowCompactEmptyMessage(DefaultEmptyText);
            return;
        }

        if (_previewBitmap is not null)
        {
            ShowPreviewInCompactView();
            return;
        }

        ShowCompactEmptyMessage("No cached Macrostrat thumbnail. Open full screen to load the map.");
    }

    /// <summary>
    /// Prefers the compact picture box's client size when it is larger than 1x1 and the control is
    /// not in full screen. Next it uses the pre-full-screen bounds minus the 42-pixel header, for
    /// example 400x300 giving 400x258, with each dimension kept at 1 or more. Otherwise it returns
    /// 320x188.
    /// </summary>
    private Size GetThumbnailTargetSize()
    {
        if (!_isFullScreen
            && _previewPicture.ClientSize.Width > 1
            && _previewPicture.ClientSize.Height > 1)
        {
            return _previewPicture.ClientSize;
        }

        if (_originalBounds.Width > 1 && _originalBounds.Height > 1)
        {
            return new Size(
                Math.Max(1, _originalBounds.Width),
                Math.Max(1, _originalBounds.Height - 42));
        }

        return new Size(320, 188);
    }

    /// <summary>
    /// A preview that already fits the target is shown as it is. Otherwise an existing compact copy
    /// is reused while it fits, and a new contained thumbnail on white is made when it does not.
    /// Image is always set to null before a bitmap it may show is disposed.
    /// </summary>
    private void UpdateCompactPreviewLayout()
    {
        if (_previewBitmap is null)
        {
            _previewPicture.Image = null;
            _compactPreviewBitmap?.Dispose();
            _compactPreviewBitmap = null;
            return;
        }

        Size target = GetThumbnailTargetSize();
        if (_previewBitmap.Width <= target.Width && _previewBitmap.Height <= target.Height)
        {
            _previewPicture.Image = null;
            _compactPreviewBitmap?.Dispose();
            _compactPreviewBitmap = null;
            _previewPicture.Image = _previewBitmap;
            return;
        }

        if (_compactPreviewBitmap is null
            || _compactPreviewBitmap.Width > target.Width
            || _compactPreviewBitmap.Height > target.Height)
        {
            _previewPicture.Image = null;
            _compactPreviewBitmap?.Dispose();
            _compactPreviewBitmap = ThumbnailImagePolicy.CreateContainedThumbnail(_previewBitmap, target, Color.White, true);
        }

        _previewPicture.Image = _compactPreviewBitmap;
    }

    /// <summary>
    /// Drops the compact copy once the picture box is smaller than it, then rebuilds the layout for
    /// the new size. Full-screen mode and an empty preview are ignored.
    /// </summary>
    private void OnPreviewPictureSizeChanged(object? sender, EventArgs e)
    {
        if (_isFullScreen || _previewBitmap is null)
            return;

        Size target = GetThumbnailTargetSize();
        if (_compactPreviewBitmap is not null
            && (_compactPreviewBitmap.Width > target.Width || _compactPreviewBitmap.Height > target.Height))
        {
            _previewPicture.Image = null;
            _compactPreviewBitmap.Dispose();
            _compactPreviewBitmap = null;
        }

        UpdateCompactPreviewLayout();
    }

    /// <summary>
    /// The theme event may be raised on another thread, so the update is marshalled with
    /// BeginInvoke. A control disposed or without a handle at that moment makes BeginInvoke throw,
    /// and those exceptions are ignored.
    /// </summary>
    private void OnSelectedThemeChanged(object? sender, ApplicationThemeChangedEventArgs e)
    {
        if (IsDisposed || Disposing)
            return;

        if (InvokeRequired)
        {
            try
            {
                BeginInvoke(new Action(ApplyRuntimeTheme));
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }

            return;
        }

        ApplyRuntimeTheme();
    }

    /// <summary>
    /// A texture is applied only in compact mode, and only when the active profile enables it and
    /// names a path. Full screen uses the plain surface color, and with no active palette the panel
    /// falls back to the system control color. Invalidate(true) repaints the child views as well.
    /// </summary>
    private void ApplyRuntimeTheme()
    {
        if (_contentPanel.IsDisposed || _emptyLabel.IsDisposed || _compactEmptyLabel.IsDisposed)
            return;

        if (ApplicationThemeManager.TryGetActivePalette(out ThemePalette colors))
        {
            if (!_isFullScreen)
            {
                ThemeProfile profile = ApplicationThemeManager.GetActiveThemeProfile()
                    ?? ThemeProfile.CreateDefaultBuiltInTemplate();

                if (profile.UseTextureOnUserControls && !string.IsNullOrWhiteSpace(profile.TextureImagePath))
                {
                    ThemeImages.ApplyThemeImage(
                        _contentPanel,
                        profile.TextureImagePath,
                        profile.TextureLayout,
                        colors.Surface,
                        profile.FitTextureToControl);
                }
                else
                {
                    ThemeImages.RemoveThemeImage(_contentPanel);
                    _contentPanel.BackColor = colors.Surface;
                }
            }
            else
            {
                ThemeImages.RemoveThemeImage(_contentPanel);
                _contentPanel.BackColor = colors.Surface;
            }

            _emptyLabel.ForeColor = colors.SecondaryText;
            _compactEmptyLabel.ForeColor = colors.SecondaryText;
        }
        else
        {
            ThemeImages.RemoveThemeImage(_contentPanel);
            _contentPanel.BackColor = SystemColors.Control;
        }

        _contentPanel.Invalidate(true);
    }

    /// <summary>
    /// The picture box becomes visible only if UpdateCompactPreviewLayout gave it an image.
    /// </summary>
    private void ShowPreviewInCompactView()
    {
        _showCompactEmptyMessage = false;
        _webView.Visible = false;
        _emptyLabel.Visible = false;
        _compactEmptyLabel.Visible = false;
        ApplyRuntimeTheme();

        UpdateCompactPreviewLayout();
        _previewPicture.Visible = _previewPicture.Image is not null;
        _previewPicture.BringToFront();
    }

    /// <summary>
    /// Resets the label's layout and text each time, because PrepareBackgroundThumbnailWebView
    /// shows the same label with its own text.
    /// </summary>
    private void ShowFullScreenEmptyMessage(string text)
    {
        _webView.Visible = false;
        _previewPicture.Visible = false;

        _showCompactEmptyMessage = false;
        _compactEmptyLabel.Visible = false;

        _emptyLabel.AutoSize = false;
        _emptyLabel.Dock = DockStyle.Fill;
        _emptyLabel.Margin = Padding.Empty;
        _emptyLabel.Padding = new Padding(20);
        _emptyLabel.TextAlign = ContentAlignment.MiddleCenter;
        _emptyLabel.BackColor = Color.Transparent;
        _emptyLabel.AutoEllipsis = false;
        _emptyLabel.Text = text;

        _emptyLabel.Visible = true;
        _emptyLabel.BringToFront();
    }

    /// <summary>
    /// In full screen the message goes to the full-screen label. In compact mode the text is
    /// stored, with blank text replaced by the default, and shown on the compact label.
    /// </summary>
    private void ShowCompactEmptyMessage(string text)
    {
        if (_isFullScreen)
        {
            ShowFullScreenEmptyMessage(text);
            return;
        }

        _webView.Visible = false;
        _previewPicture.Visible = false;
        _compactEmptyMessage = string.IsNullOrWhiteSpace(text) ? DefaultEmptyText : text;
        _showCompactEmptyMessage = true;
        _emptyLabel.Visible = false;
        _compactEmptyLabel.Text = _compactEmptyMessage;
        _compactEmptyLabel.Dock = DockStyle.Fill;
        _compactEmptyLabel.AutoSize = false;
        _compactEmptyLabel.BackColor = Color.Transparent;
        _compactEmptyLabel.TextAlign = ContentAlignment.MiddleCenter;
        _compactEmptyLabel.Visible = true;
        ApplyRuntimeTheme();
        _compactEmptyLabel.BringToFront();
    }

    private void OnContentPanelPaint(object? sender, PaintEventArgs e)
    {
    }

    /// <summary>
    /// Takes ownership of the bitmap passed in; the caller must not dispose it. The previous
    /// preview and compact copy are disposed, and null clears the preview. In full screen, the
    /// picture box image is set later by UpdateViewForMode or ShowServiceError.
    /// </summary>
    private void SetPreview(Bitmap? bitmap)
    {
        _previewPicture.Image = null;
        _compactPreviewBitmap?.Dispose();
        _compactPreviewBitmap = null;
        _previewBitmap?.Dispose();
        _previewBitmap = bitmap;

        if (!_isFullScreen)
            UpdateCompactPreviewLayout();
    }

    private void SetStatus(string text)
    {
        _statusLabel.Text = text;
    }

    /// <summary>
    /// Contains no await, so it runs to completion on the caller's thread. It checks in turn the
    /// stored thumbnail, then the cache files in the order JPEG, PNG, then the legacy PNG. After
    /// that comes the feature gate, and finally a background job. The context version is checked
    /// after each load, so a result for a previous specimen is discarded.
    /// </summary>
    private async Task LoadExistingPreviewOrCreateAsync()
    {
        int contextVersion = _specimenContextVersion;

        Bitmap? cachedThumbnail = LinkedThumbnailStore.TryLoad(
            LinkedThumbnailStore.ThumbnailKind.Macrostrat,
            _thumbnailFileName,
            GetThumbnailTargetSize());
        if (cachedThumbnail is not null)
        {
            if (contextVersion != _specimenContextVersion)
            {
                cachedThumbnail.Dispose();
                return;
            }

            SetPreview(cachedThumbnail);
            if (!_isFullScreen)
                ShowPreviewInCompactView();
            SetStatus("Cached Macrostrat preview loaded.");
            return;
        }

        string currentCachePath = GetCurrentCachePath();
        string pngCachePath = GetPngCachePath();
        string legacyCachePath = GetLegacyCachePath();
        string? importPath = File.Exists(currentCachePath)
            ? currentCachePath
            : File.Exists(pngCachePath)
                ? pngCachePath
                : File.Exists(legacyCachePath)
                    ? legacyCachePath
                    : null;

        if (!string.IsNullOrWhiteSpace(importPath))
        {
            try
            {
                // Loads without holding the file open, so the source file can be deleted just
                // below.
                Bitmap importedBitmap = LoadBitmapWithoutFileLock(importPath);
                if (contextVersion != _specimenContextVersion)
                {
                    importedBitmap.Dispose();
                    return;
                }

                SetPreview(importedBitmap);
                if (LinkedThumbnailStore.TrySave(
                        LinkedThumbnailStore.ThumbnailKind.Macrostrat,
                        importedBitmap,
                        _thumbnailFileName,
                        GetThumbnailTargetSize(),
                        out string importedFileName))
                {
                    _thumbnailFileName = importedFileName;
                    MapStateChanged?.Invoke(this, EventArgs.Empty);
                    // After a successful import into the store, the JPEG or PNG cache copy is
                    // deleted; the legacy-folder file is left in place.
                    if (string.Equals(importPath, currentCachePath, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(importPath, pngCachePath, StringComparison.OrdinalIgnoreCase))
                    {
                        try { File.Delete(importPath); } catch { }
                    }
                }

                if (!_isFullScreen)
                    ShowPreviewInCompactView();

                SetStatus("Cached Macrostrat preview loaded.");
                return;
            }
            catch
            {
                SetPreview(null);
            }
        }
        else
        {
            SetPreview(null);
        }

        if (contextVersion != _specimenContextVersion)
            return;

        if (!FeatureManager.IsAvailable(CalteMexFeature.MacrostratIntegration))
        {
            if (!_isFullScreen)
                ShowCompactEmptyMessage("No cached Macrostrat preview. Live Macrostrat is available in CalteMex Pro.");
            SetStatus("No cached Macrostrat preview. Live Macrostrat integration is a CalteMex Pro feature.");
            return;
        }

        if (!_isFullScreen)
            ShowCompactEmptyMessage("Generating Macrostrat thumbnail in background…");

        SetStatus("No cached Macrostrat preview. Generating a thumbnail in the background…");

        StartBackgroundThumbnailGeneration();
    }

    /// <summary>
    /// Called after a successful save, so the PNG cache file for the current key is not imported
    /// again later. Deletion errors are ignored.
    /// </summary>
    private void RemoveLegacyMacrostratPng()
    {
        string pngPath = GetPngCachePath();
        if (!File.Exists(pngPath))
            return;

        try
        {
            File.Delete(pngPath);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The three paths share one key, so each combination of specimen identity and URL has its own
    /// files. Changing the location or layers points to different files.
    /// </summary>
    private string GetCurrentCachePath()
    {
        return Path.Combine(
            GetCacheRoot(),
            $"macrostrat_{GetCurrentCacheKey()}.jpg");
    }

    private string GetPngCachePath()
    {
        return Path.Combine(
            GetCacheRoot(),
            $"macrostrat_{GetCurrentCacheKey()}.png");
    }

    private string GetLegacyCachePath()
    {
        return Path.Combine(
            Path.Combine(CalteMexStoragePaths.LegacyLocalDataRoot, "MacrostratMapCache"),
            $"macrostrat_{GetCurrentCacheKey()}.png");
    }

    /// <summary>
    /// Uses the collection's Macrostrat thumbnails folder when the provider supplies one, and
    /// otherwise a Macrostrat folder under the shared thumbnail cache.
    /// </summary>
    private string GetCacheRoot()
    {
        return CollectionDataPathProvider.MacrostratThumbnailsFolder
               ?? Path.Combine(CalteMexStoragePaths.SharedThumbnailCacheRoot, "Macrostrat");
    }

    /// <summary>
    /// Takes 24 hex digits (96 bits) of SHA-256 over the identity, a newline and the URL. Because
    /// the URL is part of the input, any change to BuildMacrostratUrl's formatting or layer order
    /// changes every key, and existing cache files are no longer found.
    /// </summary>
    private string GetCurrentCacheKey()
    {
        return Sha256PrefixHex(_specimenCacheIdentity + "\n" + BuildMacrostratUrl()).Substring(0, 24);
    }

    /// <summary>
    /// Non-Macrostrat addresses such as about:blank clear the in-progress flag and start no
    /// timeout. Macrostrat navigations record their context version, become the active navigation
    /// and get a fresh 12-second timeout.
    /// </summary>
    private void OnWebViewNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (!IsMacrostratUrl(e.Uri))
        {
            _navigationInProgress = false;
            return;
        }

        _navigationContextVersions[e.NavigationId] = _specimenContextVersion;
        _activeNavigationId = e.NavigationId;
        _navigationInProgress = true;
        _liveMapLoadedSuccessfully = false;
        StartNavigationTimeout(e.NavigationId, _specimenContextVersion);
        SetStatus("Loading Macrostrat map…");
    }

    /// <summary>
    /// During background generation the hidden page's URL is not copied into the inputs.
    /// </summary>
    private void OnWebViewSourceChanged(object? sender, CoreWebView2SourceChangedEventArgs e)
    {
        if (!_ignoreSourceStateUpdates)
            TryParseCurrentUrl();
    }

    /// <summary>
    /// Runs as async void, so every exception after the delay is caught inside. The timeout is
    /// cleared only for the active navigation. A navigation begun for an earlier specimen is
    /// ignored entirely. A page outside Macrostrat ends any background job.
    /// </summary>
    private async void OnWebViewNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        int navigationContextVersion = _navigationContextVersions.TryGetValue(
            e.NavigationId,
            out int stored)
            ? stored
            : _specimenContextVersion;
        _navigationContextVersions.Remove(e.NavigationId);
        if (e.NavigationId == _activeNavigationId)
            ClearNavigationTimeout();

        if (navigationContextVersion != _specimenContextVersion)
            return;

        _navigationInProgress = false;
        if (_webView.Source is null || !IsMacrostratUrl(_webView.Source.AbsoluteUri))
        {
            CompleteBackgroundThumbnailGeneration();
            return;
        }

        if (!e.IsSuccess)
        {
            _liveMapLoadedSuccessfully = false;
            ShowServiceError(
                "Macrostrat is unavailable. Check the internet connection or try again later.",
                $"Macrostrat navigation failed: {e.WebErrorStatus}");
            CompleteBackgroundThumbnailGeneration();
            return;
        }

        // After success the page's fragment is parsed into the inputs (unless running in the
        // background), and the one-shot selection suppression is lifted.
        _liveMapLoadedSuccessfully = true;
        if (!_ignoreSourceStateUpdates)
            TryParseCurrentUrl();
        _suppressSelectionForNextSourceUpdate = false;
        SetStatus(_backgroundThumbnailGenerationInProgress
            ? "Macrostrat map loaded. Capturing thumbnail in the background…"
            : "Macrostrat map loaded.");

        // Each completion replaces the pending capture, so when loads finish back to back only the
        // last one is captured, 1.8 seconds after it completed.
        _captureDelayCancellation?.Cancel();
        _captureDelayCancellation?.Dispose();
        _captureDelayCancellation = new CancellationTokenSource();

        try
        {
            await Task.Delay(1800, _captureDelayCancellation.Token).ConfigureAwait(true);

            // Checked again because cancellation can arrive just as the delay ends.
            if (_captureDelayCancellation.IsCancellationRequested)
                return;

            await CapturePreviewAsync(false).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            CompleteBackgroundThumbnailGeneration();
        }
        catch (Exception ex)
        {
            SetStatus($"Map loaded, but preview capture failed: {ex.Message}");
            CompleteBackgroundThumbnailGeneration();
        }
    }

    /// <summary>
    /// Reads the fragment as '&amp;'-separated key=value pairs with case-insensitive keys. For
    /// example, "x=-73.4135&amp;y=45.5&amp;z=8&amp;show=fossils,geology" sets the coordinates and
    /// turns Geology and Fossils on and Columns off. Malformed pairs are skipped, and unparsable
    /// numbers leave the input unchanged. Values are clamped by the property setters.
    /// </summary>
    private void TryParseCurrentUrl()
    {
        if (_webView.Source is null)
            return;

        Uri uri = _webView.Source;
        if (!uri.Host.EndsWith("macrostrat.org", StringComparison.OrdinalIgnoreCase))
            return;

        string fragment = uri.Fragment.TrimStart('#');
        if (string.IsNullOrWhiteSpace(fragment))
            return;

        double? newLon = null;
        double? newLat = null;
        double? newZoom = null;
        string? newShow = null;

        foreach (string part in fragment.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] keyValue = part.Split('=', 2);
            if (keyValue.Length != 2)
                continue;

            string key = Uri.UnescapeDataString(keyValue[0]);
            string value = Uri.UnescapeDataString(keyValue[1]);

            if (key.Equals("x", StringComparison.OrdinalIgnoreCase) &&
                double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double lon))
            {
                newLon = lon;
            }
            else if (key.Equals("y", StringComparison.OrdinalIgnoreCase) &&
                     double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double lat))
            {
                newLat = lat;
            }
            else if (key.Equals("z", StringComparison.OrdinalIgnoreCase) &&
                     double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double zoom))
            {
                newZoom = zoom;
            }
            else if (key.Equals("show", StringComparison.OrdinalIgnoreCase))
            {
                newShow = value;
            }
        }

        // Written while _updatingControls is raised, so the page's own movements do not delete the
        // stored thumbnail through OnInputValueChanged.
        _updatingControls = true;
        try
        {
            if (newLon.HasValue)
                Longitude = newLon.Value;
            if (newLat.HasValue)
                Latitude = newLat.Value;
            if (newZoom.HasValue)
                Zoom = newZoom.Value;
            if (newShow is not null)
            {
                // Surrounding the list with commas makes each test match whole tokens only, so
                // "geologyx" does not turn Geology on.
                string comma = "," + newShow.ToLowerInvariant() + ",";
                ShowGeology = comma.Contains(",geology,", StringComparison.Ordinal);
                ShowFossils = comma.Contains(",fossils,", StringComparison.Ordinal);
                ShowColumns = comma.Contains(",columns,", StringComparison.Ordinal);
            }
        }
        finally
        {
            _updatingControls = false;
        }

        // Unless suppressed, every fragment update marks a selection and raises MapStateChanged.
        if (_suppressSelectionForNextSourceUpdate)
            return;

        _hasMapSelection = true;
        MapStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Formats with the invariant culture so the decimal separator is always '.', with up to four
    /// decimals for coordinates and one for zoom. The defaults give
    /// "#x=-73.4135&amp;y=45.5&amp;z=8&amp;show=fossils,columns,geology". When no layer is checked,
    /// the URL still asks for geology.
    /// </summary>
    private string BuildMacrostratUrl()
    {
        string lon = Longitude.ToString("0.####", CultureInfo.InvariantCulture);
        string lat = Latitude.ToString("0.####", CultureInfo.InvariantCulture);
        string zoom = Zoom.ToString("0.#", CultureInfo.InvariantCulture);

        StringBuilder layers = new();
        if (ShowFossils)
            AppendLayer(layers, "fossils");
        if (ShowColumns)
            AppendLayer(layers, "columns");
        if (ShowGeology)
            AppendLayer(layers, "geology");
        if (layers.Length == 0)
            layers.Append("geology");

        return $"{MacrostratMapBaseUrl}#x={lon}&y={lat}&z={zoom}&show={layers}";
    }

    private static void AppendLayer(StringBuilder builder, string layer)
    {
        if (builder.Length > 0)
            builder.Append(',');
        builder.Append(layer);
    }

    /// <summary>
    /// Returns all 64 lowercase hex digits; GetCurrentCacheKey keeps only the first 24.
    /// </summary>
    private static string Sha256PrefixHex(string value)
    {
        byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(value));
        StringBuilder builder = new(bytes.Length * 2);
        foreach (byte item in bytes)
            builder.Append(item.ToString("x2", CultureInfo.InvariantCulture));
        return builder.ToString();
    }

    /// <summary>
    /// A Bitmap built from a stream needs that stream to stay open. Copying into a new Bitmap lets
    /// both the stream and the temporary image be disposed, which releases the file. The share
    /// flags let other code write to or delete the file while it is being read.
    /// </summary>
    private static Bitmap LoadBitmapWithoutFileLock(string path)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using Bitmap temp = new(stream);
        return new Bitmap(temp);
    }

}
