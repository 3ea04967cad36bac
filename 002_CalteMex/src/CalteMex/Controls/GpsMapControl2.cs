/*
 * Edits the GPS coordinates and map image path held in a specimen record's provenance, showing a
 * map in an embedded WebView2 browser and letting the user open the same spot in an external
 * browser. The constructor loads runtime settings from the JSON settings file, and those settings
 * supply the texts, the number format, the default position and the zoom used everywhere else.
 * Coordinates arrive from the text boxes, from pipe-delimited messages posted by the page, or from
 * a remembered site-map position. A picked point is written to the text boxes with change events
 * suppressed, is marked as pending, and an auto-save is queued. A local TCP listener is run by
 * RunMapServerAsync until StopMapServer cancels and clears it.
 */
using CalteMex.Distribution;
using CalteMex.Entities;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WinFormsMdiPrototype;

namespace CalteMex.Controls
{
    public partial class GpsMapControl2
        : SectionEditorControlBase<MuseumSpecimenRecord, GpsCoordinates>,
            ISaveRequestingEditor<MuseumSpecimenRecord>,
            IJsonSectionEditor<MuseumSpecimenRecord>
    {
        private IContainer components;
        private BindingSource museumSpecimenRecordBindingSource;
        private BindingSource museumSpecimenRecordBindingSource1;
        private Label lbl_Lat;
        private TextBox val_Lat;
        private Label lbl_Lng;
        private TextBox val_Lng;
        private Label lbl_Status;
        private Button btn_EditCoordinates;
        private Button btn_Layer;
        private Button btn_OpenBrowser;
        private PictureBox pic_Map;
        private WebView2 webViewMap;
        private TextBox val_MapImage;
        private Label lbl_TitleOverlay;
        private Label SectionTitle;

        /// <summary>
        /// Hidden from the designer and never serialized, so it is set only in code. When false,
        /// TryLoadSiteMapPosition and SaveSiteMapPosition do nothing.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool IsSiteMapContext { get; set; }

        /// <summary>
        /// Reports the editor as enabled only when the control is both Enabled and Visible.
        /// </summary>
        public override bool IsEditorEnabled => Enabled && Visible;
        protected override bool RefreshOnEnter => false;

        /// <summary>
        /// Starts with defaults so every setting is usable even before LoadRuntimeSettings runs,
        /// and even if that method fails.
        /// </summary>
        private MapControlSettings _runtimeSettings = MapControlSettings.CreateDefault();
        private readonly Timer _hoverCheckTimer = new();

        /// <summary>
        /// _currentLat and _currentLng are the last good position. They start at the configured
        /// defaults and are kept when text in the boxes cannot be parsed.
        /// </summary>
        private bool _webReady;
        private double _currentLat;
        private double _currentLng;
        private int _fixedZoom;

        private bool _hoverFullscreenEnabled = true;
        private bool _isHovering;

        private bool _isCompactMode;
        private bool _interactiveModeActive;

        private bool _editingCoordinates;
        /// <summary>
        /// Set by SetCoordinatesAndStatus. It gates OnCoordinateTextChanged and AutoSaveIfPending,
        /// so text edits trigger saving only after a map position has been chosen.
        /// </summary>
        private bool _pendingAutoSave;
        private bool _loadingUiFromModel;
        /// <summary>
        /// Both flags are raised while code writes the coordinate boxes, so OnCoordinateTextChanged
        /// ignores those writes.
        /// </summary>
        private bool _suppressCoordEvents;
        /// <summary>
        /// The answer to the location prompt is cached here for the life of this control, so the
        /// user is asked at most once.
        /// </summary>
        private bool _locationPermissionDecisionMade;
        private bool _locationPermissionAllowed;

        /// <summary>
        /// _mapServerPort is reset to 0 and the other server fields are reset to null by
        /// StopMapServer.
        /// </summary>
        private TcpListener? _mapServer;
        private CancellationTokenSource? _mapServerCts;
        private Task? _mapServerTask;
        private int _mapServerPort;
        /// <summary>
        /// The page text that WriteMapFileAsync writes to disk.
        /// </summary>
        private string _currentMapHtml = string.Empty;
        private bool _backgroundMapGenerationInProgress;
        /// <summary>
        /// Both background-generation fields are cleared by SetModel whenever a new record is
        /// loaded.
        /// </summary>
        private MuseumSpecimenRecord? _backgroundMapGenerationRecord;

        private MapLayerMode _layerMode;
        private const int EnhancedHeaderHeight = 42;
        private const int EnhancedCompactHeight = 380;
        private const int StandardCompactWidth = 500;
        private const int EnhancedMargin = 12;
        private const int EnhancedButtonSpacing = 6;
        private bool _enhancedMapUiInitialized;
        private bool _isEnhancedMapFullscreen;
        private TaxonomyImpact.FullscreenHost? _enhancedFullscreenSession;
        private readonly Dictionary<Control, bool> _enhancedHiddenControls = new();
        private Button? _btnEnhancedFullscreen;
        private Button? _btnEnhancedPrint;
        private Button? _btnEnhancedClear;
        private Label? _lblEnhancedNoImage;
        private Label? _lblEnhancedServiceError;
        private Timer? _enhancedServiceErrorTimer;
        private ToolTip? _enhancedMapToolTip;
        private bool _enhancedAvailabilityCheckInProgress;
        private string? _enhancedCurrentMapImagePath;
        private Control? _enhancedOriginalParent;
        private Control? _enhancedFullscreenHost;
        private int _enhancedOriginalChildIndex;
        private Rectangle _enhancedOriginalBounds;
        private DockStyle _enhancedOriginalDock;
        private AnchorStyles _enhancedOriginalAnchor;
        private Padding _enhancedOriginalMargin;
        private TableLayoutPanelCellPosition? _enhancedOriginalCellPosition;
        private bool _enhancedOriginalFlowBreak;
        private int _enhancedOriginalRowSpan = 1;
        private int _enhancedOriginalColumnSpan = 1;
        private object? _enhancedExplicitlyClearedModel;
        private bool _enhancedApplyingLayout;
        private bool _enhancedLayoutScheduled;

        public GpsMapControl2(MuseumSpecimenRecord specimenRecord)
        {
            // Settings must load first, because the timer interval, the starting coordinates and
            // the zoom below all read from them.
            LoadRuntimeSettings();

            _hoverCheckTimer.Interval = _runtimeSettings.HoverCheckIntervalMs;
            _currentLat = _runtimeSettings.DefaultLatitude;
            _currentLng = _runtimeSettings.DefaultLongitude;
            _fixedZoom = _runtimeSettings.FixedZoom;

            InitializeComponent();
            SetupUi();
            HookHoverEvents();
            UpdateLayout();
            // Runs last, so the UI controls exist when the model is shown. A null record is
            // replaced with an empty one.
            SetModel(specimenRecord ?? new MuseumSpecimenRecord());
        }

        protected override TextBoxBinder<MuseumSpecimenRecord, GpsCoordinates> CreateBinder()
        {
            // The getter yields null when the record has no provenance. The second lambda builds
            // any missing Provenance and GpsCoordinates on the record so that writes have a
            // target.
            return new TextBoxBinder<MuseumSpecimenRecord, GpsCoordinates>(
                m => m.Provenance?.GpsCoordinates,
                (m, s) =>
                {
                    if (m.Provenance is null)
                        m.Provenance = new Provenance();
                    if (m.Provenance.GpsCoordinates is null)
                        m.Provenance.GpsCoordinates = new GpsCoordinates();
                });
        }

        protected override void ConfigureBindings(TextBoxBinder<MuseumSpecimenRecord, GpsCoordinates> binder)
        {
            // Only the image path goes through the binder. Latitude and longitude are copied by
            // hand in RefreshEditorUiFromModel and SyncCustomUiStateToSection.
            binder.Bind(val_MapImage, s => s.Image);

            // latitude and longitude are edited by direct lat/lng handling
            val_Lat.TextChanged -= OnCoordinateTextChanged;
            val_Lng.TextChanged -= OnCoordinateTextChanged;
            val_Lat.TextChanged += OnCoordinateTextChanged;
            val_Lng.TextChanged += OnCoordinateTextChanged;
        }

        public override void SetModel(MuseumSpecimenRecord model)
        {
            // The background-generation state is cleared before the base class loads the new
            // record, so that state from the previous record does not carry over.
            _backgroundMapGenerationRecord = null;
            _backgroundMapGenerationInProgress = false;
            base.SetModel(model);
        }

        protected override GpsCoordinates? GetSectionOrNull()
        {
            return Model?.Provenance?.GpsCoordinates;
        }

        protected override GpsCoordinates? GetOrCreateSection()
        {
            // Without a model there is nothing to attach to, so null is returned. Otherwise the
            // missing links in the chain are created and the result is never null.
            if (Model is null)
                return null;

            Model.Provenance ??= new Provenance();
            Model.Provenance.GpsCoordinates ??= new GpsCoordinates();

            return Model.Provenance.GpsCoordinates;
        }

        protected override void RefreshEditorUiFromModel()
        {
            // Skipped in the designer, where no settings file or record should be touched.
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
                return;

            var section = GetSectionOrNull();

            // Both flags stay raised while the boxes are filled, so OnCoordinateTextChanged does
            // not treat loading as an edit. The finally block lowers them even if an assignment
            // throws.
            _loadingUiFromModel = true;
            _suppressCoordEvents = true;

            try
            {
                // A missing value falls back to the current position in the display format, so the
                // boxes are never left blank for a record without coordinates.
                val_Lat.Text = section?.Latitude ?? _currentLat.ToString(_runtimeSettings.LatLngDisplayFormat, CultureInfo.InvariantCulture);
                val_Lng.Text = section?.Longitude ?? _currentLng.ToString(_runtimeSettings.LatLngDisplayFormat, CultureInfo.InvariantCulture);
                val_MapImage.Text = section?.Image ?? string.Empty;
            }
            finally
            {
                _suppressCoordEvents = false;
                _loadingUiFromModel = false;
            }

            // The current position changes only if both texts parse. For example, "abc" in the
            // latitude box keeps the old values.
            if (TryParseCoordinatePair(val_Lat.Text, val_Lng.Text, out var lat, out var lng))
            {
                _currentLat = lat;
                _currentLng = lng;
            }

            // Every refresh returns to the static, read-only state: editing is ended, interactive
            // mode is cleared, and the layer and browser buttons are hidden.
            SetCoordinateEditing(false);
            _interactiveModeActive = false;
            btn_Layer.Visible = false;
            btn_OpenBrowser.Visible = false;
            UpdateMap();
            UpdateLayout();
        }

        private void LoadRuntimeSettings()
        {
            // Defaults are set first, so a missing file, a missing "GpsMapControl2Settings"
            // section or a null result all leave the defaults in place.
            _runtimeSettings = MapControlSettings.CreateDefault();

            try
            {
                var settingsPath = CalteMexPaths.SettingsFilePath;
                if (!File.Exists(settingsPath))
                    return;

                using var document = JsonDocument.Parse(File.ReadAllText(settingsPath));
                if (!document.RootElement.TryGetProperty("GpsMapControl2Settings", out var settingsElement))
                    return;

                var settings = JsonSerializer.Deserialize<MapControlSettings>(settingsElement.GetRawText());
                if (settings is null)
                    return;

                // ApplyDefaults is run on the loaded object before it replaces the current
                // settings.
                settings.ApplyDefaults();
                _runtimeSettings = settings;
            }
            catch
            {
                // Any read, parse or deserialize failure restores the full default set.
                _runtimeSettings = MapControlSettings.CreateDefault();
            }
        }

        private void OnEnableInteractiveMapClick(object sender, EventArgs e)
        {
            // Interactive mode is not offered while the enhanced mode is active.
            if (IsEnhancedMode())
                return;

            _interactiveModeActive = true;

            DisableHoverFullscreen();
            SetMapVisibility(false);

            btn_Layer.Visible = true;
            btn_Layer.Text = GetLayerButtonText(_layerMode);
            btn_OpenBrowser.Visible = true;

            lbl_Status.Text = _runtimeSettings.InteractiveMapEnabledText;

            // Fire-and-forget: the click handler returns at once and the map loads in the
            // background.
            _ = LoadInteractiveMapAsync();
        }

        private bool TryLoadSiteMapPosition(
            out double lat,
            out double lng,
            out int? zoom)
        {
            // Out parameters must be set before any return, so neutral values are assigned first.
            lat = 0;
            lng = 0;
            zoom = null;

            if (!IsSiteMapContext)
                return false;

            try
            {
                var settings = AppSettingsStore.Load();
                var storedLat = settings.hiddenSettings.LastSiteMapLatitude;
                var storedLng = settings.hiddenSettings.LastSiteMapLongitude;

                // A stored position is used only if both values exist and lie within ±90 latitude
                // and ±180 longitude. A stored 95 for latitude, for example, is rejected.
                if (!storedLat.HasValue ||
                    !storedLng.HasValue ||
                    storedLat.Value < -90 ||
                    storedLat.Value > 90 ||
                    storedLng.Value < -180 ||
                    storedLng.Value > 180)
                {
                    return false;
                }

                lat = storedLat.Value;
                lng = storedLng.Value;
                // The zoom may still be null even when the position is valid.
                zoom = settings.hiddenSettings.LastSiteMapZoom;
                return true;
            }
            catch
            {
                // Any failure to load settings means there is no remembered position, rather than
                // an error.
                return false;
            }
        }

        private void SaveSiteMapPosition(double lat, double lng)
        {
            if (!IsSiteMapContext)
                return;

            // Out-of-range positions are never stored, which matches the checks in
            // TryLoadSiteMapPosition.
            if (lat < -90 || lat > 90 || lng < -180 || lng > 180)
                return;

            try
            {
                var settings = AppSettingsStore.Load();
                settings.hiddenSettings.LastSiteMapLatitude = lat;
                settings.hiddenSettings.LastSiteMapLongitude = lng;
                // Stores the control's fixed zoom, not a zoom level read from the page.
                settings.hiddenSettings.LastSiteMapZoom = _fixedZoom;

                AppSettingsStore.Save(
                    settings,
                    AppSettingsSaveOptions.PersistOnly);
            }
            catch
            {
                // The remembered site-map view is a convenience only; saving the
                // map image and coordinates must not fail if settings cannot be
                // written.
            }
        }

        private void SetCoordinatesAndStatus(double lat, double lng, string statusText)
        {
            _currentLat = lat;
            _currentLng = lng;
            SaveSiteMapPosition(lat, lng);

            // The pending flag is set before the boxes change. Change events are still suppressed
            // during the write, so the save is queued explicitly below, and only once.
            _pendingAutoSave = true;
            _suppressCoordEvents = true;
            try
            {
                val_Lat.Text = lat.ToString(_runtimeSettings.LatLngDisplayFormat, CultureInfo.InvariantCulture);
                val_Lng.Text = lng.ToString(_runtimeSettings.LatLngDisplayFormat, CultureInfo.InvariantCulture);
            }
            finally
            {
                _suppressCoordEvents = false;
            }

            lbl_Status.Text = statusText;
            QueueAutoSave();
            // Layout is adjusted after the current message finishes processing, once the new texts
            // are in place.
            _ = BeginInvoke(new Action(ApplyLayoutMetrics));
        }

        private void OnCoordinateTextChanged(object? sender, EventArgs e)
        {
            // Ignores writes made by code and typing during manual editing. Other changes queue a
            // save only after a map position has set the pending flag.
            if (_suppressCoordEvents || _loadingUiFromModel || _editingCoordinates)
                return;

            if (_pendingAutoSave)
                QueueAutoSave();
        }

        private void SetCoordinateEditing(bool editing)
        {
            _editingCoordinates = editing;

            // The coordinate boxes can be typed into only while editing.
            val_Lat.ReadOnly = !editing;
            val_Lng.ReadOnly = !editing;

            if (btn_EditCoordinates is not null)
                btn_EditCoordinates.Text = editing
                    ? _runtimeSettings.DoneCoordinatesButtonText
                    : _runtimeSettings.EditCoordinatesButtonText;
        }

        private void BeginCoordinateEdit()
        {
            DisableHoverFullscreen();
            SetCoordinateEditing(true);

            lbl_Status.Text = _runtimeSettings.EditCoordinatesStatusText;

            val_Lat.Focus();
            // Places the caret at the end of the latitude text with nothing selected.
            val_Lat.SelectionStart = val_Lat.TextLength;
            val_Lat.SelectionLength = 0;
        }

        protected override void SyncCustomUiStateToSection()
        {
            var section = GetOrCreateSection();
            if (section is null)
                return;

            // Blank text is stored as null and other text is trimmed. For example, "  12.5 " is
            // stored as "12.5".
            section.Latitude = string.IsNullOrWhiteSpace(val_Lat.Text) ? null : val_Lat.Text.Trim();
            section.Longitude = string.IsNullOrWhiteSpace(val_Lng.Text) ? null : val_Lng.Text.Trim();
            section.Image = string.IsNullOrWhiteSpace(val_MapImage.Text) ? null : val_MapImage.Text.Trim();
        }

        private void AutoSaveIfPending()
        {
            // Saves only when a position is pending and the interactive map is active.
            if (!_pendingAutoSave || !_interactiveModeActive)
                return;

            _ = AutoSaveAsync();
        }

        private string GetLayerButtonText(MapLayerMode layerMode)
        {
            // The button names the next layer in the cycle. Map shows the terrain text, Terrain
            // shows the satellite text, and Satellite or any other value shows the map text.
            return layerMode switch
            {
                MapLayerMode.Map => _runtimeSettings.LayerTerrainButtonText,
                MapLayerMode.Terrain => _runtimeSettings.LayerSatelliteButtonText,
                _ => _runtimeSettings.LayerMapButtonText
            };
        }

        private void OnOpenBrowserClick(object sender, EventArgs e)
        {
            // Text typed in the boxes is used if it parses. Otherwise the last known position is
            // opened.
            if (TryParseCoordinatePair(val_Lat.Text, val_Lng.Text, out var lat, out var lng))
            {
                _currentLat = lat;
                _currentLng = lng;
            }

            string url = BuildGoogleMapsUrl(_currentLat, _currentLng, _fixedZoom, _layerMode);

            try
            {
                // UseShellExecute hands the URL to the system's default browser.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // The failure is shown in the status line instead of being thrown to the caller.
                lbl_Status.Text = string.Format(_runtimeSettings.BrowserErrorFormat, ex.Message);
            }
        }

        private string BuildGoogleMapsUrl(
            double lat,
            double lng,
            int zoom,
            MapLayerMode layerMode)
        {
            // Invariant culture keeps '.' as the decimal separator in the URL. For example, 12.5
            // stays "12.5" rather than "12,5" under cultures that use a comma.
            var latInvariant = lat.ToString(CultureInfo.InvariantCulture);
            var lngInvariant = lng.ToString(CultureInfo.InvariantCulture);

            var mapType = layerMode switch
            {
                MapLayerMode.Terrain => _runtimeSettings.GoogleMapsTerrainParam,
                MapLayerMode.Satellite => _runtimeSettings.GoogleMapsSatelliteParam,
                _ => _runtimeSettings.GoogleMapsMapParam
            };

            // The format receives latitude as {0}, longitude as {1}, zoom as {2} and the layer
            // parameter as {3}.
            return string.Format(
                _runtimeSettings.ExternalBrowserUrlFormat,
                latInvariant,
                lngInvariant,
                zoom,
                mapType);
        }

        private void OnWebMessageReceived(
            object? sender,
            Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Messages from the page are plain strings whose fields are separated by '|'. Blank
            // messages are ignored.
            var message = e.TryGetWebMessageAsString();
            if (string.IsNullOrWhiteSpace(message))
                return;

            if (message.StartsWith("JS_ERROR|", StringComparison.Ordinal))
            {
                lbl_Status.Text = string.Format(
                    _runtimeSettings.MapPreviewErrorFormat,
                    message.Substring("JS_ERROR|".Length));
                return;
            }

            // "CURRENT_LOCATION|51.5|-0.12" splits into three parts. It only moves the shown
            // position: no pending flag is set, no save is queued, and nothing is stored.
            if (message.StartsWith("CURRENT_LOCATION|", StringComparison.Ordinal))
            {
                var parts = message.Split('|');
                if (parts.Length >= 3 &&
                    double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var currentLat) &&
                    double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var currentLng))
                {
                    _currentLat = currentLat;
                    _currentLng = currentLng;

                    _suppressCoordEvents = true;
                    try
                    {
                        val_Lat.Text = currentLat.ToString(_runtimeSettings.LatLngDisplayFormat, CultureInfo.InvariantCulture);
                        val_Lng.Text = currentLng.ToString(_runtimeSettings.LatLngDisplayFormat, CultureInfo.InvariantCulture);
                    }
                    finally
                    {
                        _suppressCoordEvents = false;
                    }

                    lbl_Status.Text =
                        "Map centered on your current location. Site coordinates have not been saved.";
                }
                return;
            }

            if (message.StartsWith("LOCATION_ERROR|", StringComparison.Ordinal))
            {
                var reason = message.Substring("LOCATION_ERROR|".Length);
                lbl_Status.Text =
                    "Current location is unavailable. " + reason;
                return;
            }

            // Unlike CURRENT_LOCATION, this message goes through SetCoordinatesAndStatus, so the
            // position is remembered and auto-saved.
            if (message.StartsWith("USE_POSITION|", StringComparison.Ordinal))
            {
                var parts = message.Split('|');
                if (parts.Length >= 3 &&
                    double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var currentLat) &&
                    double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var currentLng))
                {
                    SetCoordinatesAndStatus(
                        currentLat,
                        currentLng,
                        "Site coordinates selected. Saving Google Map…");
                }
                return;
            }

            // The configurable click prefix is checked last, so a message that also matches one of
            // the fixed prefixes above is handled there. It requires exactly three parts, where
            // the other messages accept three or more.
            if (message.StartsWith(_runtimeSettings.MapClickPrefix, StringComparison.Ordinal))
            {
                var parts = message.Split('|');
                if (parts.Length == 3 &&
                    double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat) &&
                    double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var lng))
                {
                    SetCoordinatesAndStatus(
                        lat,
                        lng,
                        _runtimeSettings.AutoSavingStatusText);
                }
                return;
            }
        }

        private void OnPermissionRequested(
            object? sender,
            Microsoft.Web.WebView2.Core.CoreWebView2PermissionRequestedEventArgs e)
        {
            // Other permission requests are left untouched.
            if (e.PermissionKind != Microsoft.Web.WebView2.Core.CoreWebView2PermissionKind.Geolocation)
                return;

            if (!_locationPermissionDecisionMade)
            {
                // The decision is marked as made before the dialog opens, and later geolocation
                // requests reuse the stored answer without asking again.
                _locationPermissionDecisionMade = true;

                var decision = MessageBox.Show(
                    FindForm(),
                    "CalteMex can use Windows Location Services to position the map near you " +
                    "when creating a new collecting site." +
                    Environment.NewLine +
                    Environment.NewLine +
                    "Your current location will not be saved as the Site location unless you choose to use it." +
                    Environment.NewLine +
                    Environment.NewLine +
                    "Allow CalteMex to use your current location?",
                    "Use current location",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);

                _locationPermissionAllowed = decision == DialogResult.Yes;
            }

            e.State = _locationPermissionAllowed
                ? Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Allow
                : Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Deny;
        }

        private void StopMapServer()
        {
            // Each step has its own try block, so one failing step does not skip the rest of the
            // cleanup.
            try
            {
                _mapServerCts?.Cancel();
            }
            catch
            {
                // Ignore cancellation failures during cleanup.
            }

            try
            {
                // Stopping the listener ends any pending accept, in addition to the cancellation
                // above.
                _mapServer?.Stop();
            }
            catch
            {
                // Ignore listener-stop failures during cleanup.
            }

            _mapServer = null;

            try
            {
                // Waits at most 250 ms for the serving task, so shutdown cannot hang on it.
                _mapServerTask?.Wait(250);
            }
            catch
            {
                // Ignore shutdown race conditions.
            }

            try
            {
                // The token source is disposed only after it has been cancelled and the wait is
                // over.
                _mapServerCts?.Dispose();
            }
            catch
            {
                // Ignore dispose failures during cleanup.
            }

            _mapServerCts = null;
            _mapServerTask = null;
            _mapServerPort = 0;
        }

        /// <summary>
        /// Serves the listener started by StartMapServerAsync until StopMapServer cancels it.
        /// </summary>
        private async Task RunMapServerAsync()
        {
            // The fields are copied to locals, so the loop keeps its own listener and token even
            // after StopMapServer clears the fields. If the server was never started, the method
            // returns at once.
            TcpListener? server = _mapServer;
            CancellationTokenSource? cts = _mapServerCts;
            if (server is null || cts is null)
                return;

            // ConfigureAwait(false) keeps the accept loop off the UI thread.
            await AcceptClientsAsync(server, cts.Token).ConfigureAwait(false);
        }

        private async Task WriteMapFileAsync(string filePath)
        {
            try
            {
                // The folder is created when the path names one. A bare file name gives an empty
                // directory and skips this step.
                var dir = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrWhiteSpace(dir))
                    Directory.CreateDirectory(dir);

                // Written as UTF-8 without a byte-order mark.
                await File.WriteAllTextAsync(filePath, _currentMapHtml, new UTF8Encoding(false));
            }
            catch
            {
                // Preview should continue even if local HTML backup fails.
            }
        }

        /// <summary>
        /// Takes the path from an HTTP request line. For example, "GET /map.html?x=1 HTTP/1.1"
        /// gives "/map.html".
        /// </summary>
        private static string GetRequestPath(string requestLine)
        {
            if (string.IsNullOrWhiteSpace(requestLine))
                return "/";

            var parts = requestLine.Split(' ');
            // A blank line, a line without a space, or a path that is empty after the query is
            // removed (such as "GET ?a HTTP/1.1") all give "/".
            if (parts.Length < 2)
                return "/";

            var rawPath = parts[1];
            var queryIndex = rawPath.IndexOf('?');
            if (queryIndex >= 0)
                rawPath = rawPath.Substring(0, queryIndex);

            return string.IsNullOrWhiteSpace(rawPath)
                ? "/"
                : rawPath;
        }
    }
}
