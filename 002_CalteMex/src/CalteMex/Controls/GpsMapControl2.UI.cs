/*
 * Builds and lays out a GPS map panel: a picture box showing a cached map thumbnail, a WebView2
 * for the interactive map that starts hidden, read-only latitude/longitude fields, a status line
 * and action buttons. InitializeComponent creates the base controls from _runtimeSettings.
 * InitializeEnhancedMapUi then adds the fullscreen, print and clear buttons, a no-image
 * placeholder, a timed service-error banner and drag-and-drop targets, and it must run after
 * InitializeComponent because it reconfigures lbl_TitleOverlay, pic_Map and val_MapImage.
 * ApplyEnhancedLayout is the central layout pass: it picks a fixed-size standard layout or a
 * fill-the-parent fullscreen layout from _isEnhancedMapFullscreen, then normalizes the header.
 * Dispose tears the pieces down in dependency order.
 */
using CalteMex.Entities;
using CalteMex.UI;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TaxonomyImpact;
using WinFormsMdiPrototype;

namespace CalteMex.Controls
{
    public partial class GpsMapControl2
    {
        /// <summary>
        /// Each teardown step runs in its own try block, so one failure does not skip the rest. The
        /// enhanced UI is cleaned up first so that fullscreen is left while the child controls
        /// still exist. The WebView2 event handlers are removed before the map server is stopped
        /// and before the WebView2 itself is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                CleanupEnhancedMapUi();

                try
                {
                    _hoverCheckTimer.Stop();
                }
                catch
                {
                    // Ignore cleanup failures during form shutdown.
                }

                try
                {
                    // CoreWebView2 stays null until the WebView2 has been initialized, so
                    // unsubscribing is skipped when the interactive map was never opened.
                    if (webViewMap?.CoreWebView2 != null)
                    {
                        webViewMap.CoreWebView2.WebMessageReceived -= OnWebMessageReceived;
                        webViewMap.CoreWebView2.PermissionRequested -= OnPermissionRequested;
                    }
                }
                catch
                {
                    // Ignore cleanup failures during form shutdown.
                }

                StopMapServer();

                try
                {
                    webViewMap?.Dispose();
                }
                catch
                {
                    // Ignore cleanup failures during form shutdown.
                }

                components?.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Every caption, font, size and position comes from _runtimeSettings. The coordinates are
        /// formatted with the invariant culture, so the decimal separator is '.' whatever the
        /// user's locale is. The layer and browser buttons start hidden and are only shown later,
        /// together with the WebView2. The control height is _Height when _fix_Height is set and
        /// the settings default otherwise.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            museumSpecimenRecordBindingSource = new BindingSource(components);
            museumSpecimenRecordBindingSource1 = new BindingSource(components);
            lbl_Lat = new Label();
            val_Lat = new TextBox();
            lbl_Lng = new Label();
            val_Lng = new TextBox();
            lbl_Status = new Label();
            btn_EditCoordinates = new Button();
            btn_Layer = new Button();
            btn_OpenBrowser = new Button();
            webViewMap = new WebView2();
            SuspendLayout();

            lbl_Lat.AutoSize = true;
            lbl_Lat.Text = _runtimeSettings.LatLabelText;
            lbl_Lng.AutoSize = true;
            lbl_Lng.Text = _runtimeSettings.LngLabelText;

            val_Lat.ReadOnly = true;
            val_Lng.ReadOnly = true;
            val_Lat.Text = _currentLat.ToString(_runtimeSettings.LatLngDisplayFormat, CultureInfo.InvariantCulture);
            val_Lng.Text = _currentLng.ToString(_runtimeSettings.LatLngDisplayFormat, CultureInfo.InvariantCulture);

            lbl_Status.Font = new Font(_runtimeSettings.StatusFontFamily, _runtimeSettings.StatusFontSize);
            lbl_Status.AutoSize = true;
            lbl_Status.Text = _runtimeSettings.DefaultStatusText;

            btn_Layer.Text = GetLayerButtonText(_layerMode);
            btn_Layer.FlatStyle = FlatStyle.System;
            btn_Layer.Visible = false;
            btn_Layer.TabStop = false;
            btn_Layer.Click += OnLayerSwitchAsync;

            btn_OpenBrowser.Text = _runtimeSettings.BrowserButtonText;
            btn_OpenBrowser.FlatStyle = FlatStyle.System;
            btn_OpenBrowser.Visible = false;
            btn_OpenBrowser.TabStop = false;
            btn_OpenBrowser.Click += OnOpenBrowserClick;

            btn_EditCoordinates.Text = _runtimeSettings.EditCoordinatesButtonText;
            btn_EditCoordinates.FlatStyle = FlatStyle.System;
            btn_EditCoordinates.Visible = true;
            btn_EditCoordinates.TabStop = false;
            btn_EditCoordinates.Click += OnEditCoordinatesClickAsync;

            val_MapImage = new TextBox { Visible = false, TabStop = false };

            pic_Map = new PictureBox
            {
                SizeMode = PictureBoxSizeMode.Zoom,
                BorderStyle = BorderStyle.FixedSingle,
                Visible = true,
                TabStop = false
            };
            pic_Map.Click += OnEnableInteractiveMapClick;

            webViewMap = new WebView2 { Visible = false, TabStop = false };

            lbl_TitleOverlay = new Label
            {
                AutoSize = true,
                Font = new Font(_runtimeSettings.TitleOverlayFontFamily, _runtimeSettings.TitleOverlayFontSize),
                Location = new Point(_runtimeSettings.TitleOverlayX, _runtimeSettings.TitleOverlayY),
                Name = _runtimeSettings.TitleOverlayName,
                Text = _runtimeSettings.TitleOverlayText,
                Visible = false
            };

            SectionTitle = lbl_TitleOverlay;
            SetToolTip(components, SectionTitle, SectionTitle.Name);

            Controls.Add(lbl_TitleOverlay);
            lbl_TitleOverlay.BringToFront();
            Controls.Add(pic_Map);
            Controls.Add(webViewMap);
            Controls.AddRange(new Control[]
            {
                lbl_Lat,
                val_Lat,
                lbl_Lng,
                val_Lng,
                btn_EditCoordinates,
                btn_Layer,
                btn_OpenBrowser,
                lbl_Status,
                val_MapImage
            });

            Name = _runtimeSettings.ControlName;
            Size = new Size(_runtimeSettings.ControlWidth, _fix_Height ? _Height : _runtimeSettings.DefaultControlHeight);
            ResumeLayout(false);
            PerformLayout();
        }

        private void InitializeEnhancedMapUi()
        {
            // Makes the method idempotent, so the buttons, handlers and timer are never created or
            // attached twice.
            if (_enhancedMapUiInitialized)
            {
                return;
            }

            _enhancedMapUiInitialized = true;
            // ExitFullscreen is passed as the callback the fullscreen host uses to leave
            // fullscreen mode.
            _enhancedFullscreenSession = new FullscreenHost(this, "Google Map", ExitFullscreen);
            // Hover-triggered fullscreen is turned off and its timer stopped, so only the explicit
            // fullscreen button changes the mode.
            _hoverFullscreenEnabled = false;
            _hoverCheckTimer.Stop();
            _isCompactMode = false;

            _enhancedMapToolTip = new ToolTip();

            lbl_TitleOverlay.Text = "Google Map";
            lbl_TitleOverlay.Name = "GpsMapControlTitle";
            // With AutoSize off and AutoEllipsis on, a title that is too long is cut off with an
            // ellipsis instead of widening the header.
            lbl_TitleOverlay.AutoSize = false;
            lbl_TitleOverlay.AutoEllipsis = true;
            lbl_TitleOverlay.TextAlign = ContentAlignment.MiddleLeft;
            lbl_TitleOverlay.Visible = true;

            _btnEnhancedFullscreen = UI.UserControlHeaderButtonStyleManager.CreateFullScreenButton("btnGpsMapFullscreen", "Full-screen Google Map");
            _btnEnhancedFullscreen.Click += OnFullscreenClickAsync;
            _enhancedMapToolTip.SetToolTip(_btnEnhancedFullscreen, UI.ToolTipTextFormatter.Wrap("Enter or leave full-screen Google Map mode.", 72));

            // The button height has a floor of 24: with RowH 18 and ButtonHeightExtra 2, the
            // height is Math.Max(24, 20) = 24.
            _btnEnhancedPrint = new Button
            {
                Name = "btnGpsMapPrint",
                Text = "Print",
                AutoSize = false,
                Size = new Size(72, Math.Max(24, _runtimeSettings.RowH + _runtimeSettings.ButtonHeightExtra)),
                FlatStyle = FlatStyle.System,
                TabStop = false,
                Visible = false
            };
            _btnEnhancedPrint.Click += OnPrintClickAsync;
            _enhancedMapToolTip.SetToolTip(_btnEnhancedPrint, UI.ToolTipTextFormatter.Wrap("Print the cached map image or the currently displayed interactive map.", 72));

            _btnEnhancedClear = new Button
            {
                Name = "btnGpsMapClear",
                Text = "Clear",
                AutoSize = false,
                Size = new Size(72, Math.Max(24, _runtimeSettings.RowH + _runtimeSettings.ButtonHeightExtra)),
                FlatStyle = FlatStyle.System,
                TabStop = false,
                Visible = false
            };
            _btnEnhancedClear.Click += OnClearMapClicked;
            _enhancedMapToolTip.SetToolTip(_btnEnhancedClear, UI.ToolTipTextFormatter.Wrap("Remove the selected map image and leave full-screen mode. GPS coordinates are preserved.", 72));

            // The placeholder covers the map area when there is no image. Clicking it starts
            // coordinate selection, and it also accepts dropped items.
            _lblEnhancedNoImage = new Label
            {
                Name = "lblGpsMapNoImage",
                Text = "No map selected, Click to select new GPS coordinate",
                TextAlign = ContentAlignment.MiddleCenter,
                AutoEllipsis = true,
                BackColor = SystemColors.Window,
                ForeColor = SystemColors.GrayText,
                BorderStyle = BorderStyle.FixedSingle,
                Cursor = Cursors.Hand,
                Visible = false,
                AllowDrop = true
            };
            _lblEnhancedNoImage.Click += OnSelectCoordinateClickAsync;
            _lblEnhancedNoImage.DragEnter += OnMapDragOver;
            _lblEnhancedNoImage.DragDrop += OnMapDragDrop;

            // The dark red banner shows service errors over the map. It stays hidden until an
            // error is reported.
            _lblEnhancedServiceError = new Label
            {
                Name = "lblGpsMapServiceError",
                Tag = "CalteMex.Theme.Skip",
                TextAlign = ContentAlignment.MiddleCenter,
                AutoEllipsis = true,
                BackColor = Color.FromArgb(120, 32, 32),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                Padding = new Padding(18),
                Visible = false
            };

            // The banner stays up for 3500 ms. OnServiceErrorTimerTick handles what happens when
            // that time is over.
            _enhancedServiceErrorTimer = new Timer { Interval = 3500 };
            _enhancedServiceErrorTimer.Tick += OnServiceErrorTimerTick;

            Controls.Add(_btnEnhancedFullscreen);
            Controls.Add(_btnEnhancedPrint);
            Controls.Add(_btnEnhancedClear);
            Controls.Add(_lblEnhancedNoImage);
            Controls.Add(_lblEnhancedServiceError);

            // The same drag handlers are attached to the picture box, the placeholder and the
            // control itself, so a drop works anywhere on the panel. DragEnter is routed to
            // OnMapDragOver.
            pic_Map.AllowDrop = true;
            pic_Map.DragEnter += OnMapDragOver;
            pic_Map.DragDrop += OnMapDragDrop;

            AllowDrop = true;
            DragEnter += OnMapDragOver;
            DragDrop += OnMapDragDrop;
            val_MapImage.TextChanged += OnMapImageTextChanged;

            // Resizing, parent layout and newly added child controls all feed back into the
            // enhanced layout handlers.
            Resize += OnControlResized;
            Layout += OnParentLayout;
            ControlAdded += OnControlAdded;

            // Lays out at once for the current size, then queues a follow-up once the current
            // layout pass has finished.
            ApplyEnhancedLayout();
            ApplyCompactLayoutAfterCurrentLayoutPass();
        }

        private void CleanupEnhancedMapUi()
        {
            // Leaves fullscreen first, so the control is returned from the fullscreen host before
            // its timer and tooltip go away.
            if (_isEnhancedMapFullscreen)
            {
                try
                {
                    ExitFullscreen();
                }
                catch
                {
                    // Ignore cleanup failures during form shutdown.
                }
            }

            // The timer and tooltip are set to null after disposal, so later null-conditional uses
            // such as _enhancedServiceErrorTimer?.Enabled are treated as inactive.
            _enhancedServiceErrorTimer?.Stop();
            _enhancedServiceErrorTimer?.Dispose();
            _enhancedServiceErrorTimer = null;

            _enhancedMapToolTip?.Dispose();
            _enhancedMapToolTip = null;
        }

        /// <summary>
        /// Returns true only when the enhanced UI is initialized and the panel is not fullscreen.
        /// In that case SaveMapAsync is started, and its result is not awaited here. In every other
        /// case it returns false and does nothing.
        /// </summary>
        private bool RestoreExplicitlyClearedModelOptionalState()
        {
            if (!_enhancedMapUiInitialized)
            {
                return false;
            }

            if (!_isEnhancedMapFullscreen)
            {
                SaveMapAsync();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns false when the enhanced UI is not initialized or the model has GPS coordinates,
        /// which leaves normal map loading to the caller. Returns true after resetting the map view
        /// in two cases. The first is when the current Model is the exact instance recorded as
        /// explicitly cleared. The second is when there is no model or no coordinates.
        /// </summary>
        private bool RestoreModelWithoutCoordinatesOptionalState()
        {
            if (!_enhancedMapUiInitialized)
            {
                return false;
            }

            // ReferenceEquals means only the very record object that was cleared counts. A
            // different record instance with the same data falls through to the coordinate check.
            if (_enhancedExplicitlyClearedModel is not null &&
                ReferenceEquals(_enhancedExplicitlyClearedModel, Model))
            {
                _enhancedCurrentMapImagePath = null;
                ClearPictureImage(pic_Map);
                webViewMap.Visible = false;
                pic_Map.Visible = true;
                _interactiveModeActive = false;
                btn_Layer.Visible = false;
                btn_OpenBrowser.Visible = false;
                lbl_Status.Text = "No map selected, Click to select new GPS coordinate";

                UpdateMapVisibility();
                return true;
            }

            if (Model?.Provenance?.GpsCoordinates != null)
            {
                return false;
            }

            // No model or no coordinates: the view is reset the same way as above, but the status
            // shows the settings' no-cached-map text.
            _enhancedCurrentMapImagePath = null;
            ClearPictureImage(pic_Map);
            webViewMap.Visible = false;
            pic_Map.Visible = true;
            _interactiveModeActive = false;
            btn_Layer.Visible = false;
            btn_OpenBrowser.Visible = false;
            lbl_Status.Text = _runtimeSettings.NoCachedMapText;

            UpdateMapVisibility();
            return true;
        }

        /// <summary>
        /// Uses the standard compact dimensions rather than the current size. For example, with a
        /// 400×300 standard size, EnhancedHeaderHeight 30 and EnhancedMargin 6, the result is
        /// 376×264. The floor of 1 keeps the size positive on very small controls.
        /// </summary>
        private Size GetMapDisplaySize()
        {
            int controlWidth = GetStandardControlWidth();
            int controlHeight = GetStandardControlHeight();

            int width = Math.Max(1, controlWidth - 24);
            int height = Math.Max(1, controlHeight - EnhancedHeaderHeight - EnhancedMargin);

            return new Size(width, height);
        }

        private void DisplayMapImage(string imagePath)
        {
            // The normalized path is remembered even if loading fails later, so resize refreshes
            // and model-less refreshes can reuse it.
            string fullPath = Path.GetFullPath(imagePath);
            _enhancedCurrentMapImagePath = fullPath;

            if (_isEnhancedMapFullscreen)
            {
                // In fullscreen the full-size file is loaded directly, with no thumbnail lookup.
                LoadImageFromFile(pic_Map, fullPath);
                return;
            }

            Size displaySize = GetMapDisplaySize();
            GpsCoordinates? gpsCoordinates = Model?.Provenance?.GpsCoordinates;

            // The thumbnail is looked up from the model's GpsCoordinates.ThumbnailFile, not from
            // imagePath, and is scaled for the standard display size.
            Bitmap? thumbnail = LinkedThumbnailStore.TryLoad(
                LinkedThumbnailStore.ThumbnailKind.GoogleMap,
                gpsCoordinates?.ThumbnailFile,
                displaySize,
                null,
                false);

            // No cached thumbnail: the picture is emptied, and if a model exists, a background
            // generation is started for the full path. Without a model the picture just stays
            // empty.
            if (thumbnail is null)
            {
                ClearPictureImage(pic_Map);

                MuseumSpecimenRecord? model = Model;
                if (model is not null)
                {
                    SetStatusText("Generating Google Map thumbnail in background…");
                    StartMapGeneration(model, fullPath);
                }

                return;
            }

            // The previous image is cleared before the new thumbnail is assigned.
            ClearPictureImage(pic_Map);
            pic_Map.Image = thumbnail;
        }

        /// <summary>
        /// Reloads the full-size file from the remembered path after a size change. If there is no
        /// path or the file is missing, nothing is done. A failed reload keeps the current image.
        /// </summary>
        private void RefreshCurrentMapImageResize()
        {
            if (string.IsNullOrWhiteSpace(_enhancedCurrentMapImagePath))
            {
                return;
            }

            try
            {
                if (File.Exists(_enhancedCurrentMapImagePath))
                {
                    LoadImageFromFile(pic_Map, _enhancedCurrentMapImagePath);
                }
            }
            catch
            {
                // Keep the existing displayed image if reloading fails (best-effort resize).
            }
        }

        /// <summary>
        /// Prefers rebuilding the view from the model through RefreshMapView. Without a model, it
        /// falls back to the remembered path, and only when that file still exists. Any exception
        /// leaves the picture empty.
        /// </summary>
        private void RefreshEnhancedMapImageFromCurrentModel()
        {
            try
            {
                MuseumSpecimenRecord? model = Model;
                if (model is not null)
                {
                    RefreshMapView(model);
                    return;
                }

                if (!string.IsNullOrWhiteSpace(_enhancedCurrentMapImagePath) && File.Exists(_enhancedCurrentMapImagePath))
                {
                    DisplayMapImage(_enhancedCurrentMapImagePath);
                }
            }
            catch
            {
                ClearPictureImage(pic_Map);
            }
        }

        private void ApplyEnhancedLayout()
        {
            // Setting Dock, Bounds or Size in this pass can raise layout events while it is still
            // running. The _enhancedApplyingLayout flag makes such nested calls return at once.
            // Calls before initialization or during disposal are ignored.
            if (!_enhancedMapUiInitialized || IsDisposed || Disposing || _enhancedApplyingLayout)
            {
                return;
            }

            _enhancedApplyingLayout = true;
            try
            {
                // In fullscreen the control fills its parent with no margin or size limits. Bounds
                // are assigned only when they differ, which avoids a redundant layout.
                if (_isEnhancedMapFullscreen && Parent is not null)
                {
                    Dock = DockStyle.Fill;
                    Margin = Padding.Empty;
                    MinimumSize = Size.Empty;
                    MaximumSize = Size.Empty;
                    if (Bounds != Parent.ClientRectangle)
                    {
                        Bounds = Parent.ClientRectangle;
                    }
                }

                lbl_TitleOverlay.Text = "Google Map";
                lbl_TitleOverlay.Visible = true;
                _btnEnhancedFullscreen.Visible = true;
                // The glyph shows the action available next: restore while in fullscreen, expand
                // otherwise.
                _btnEnhancedFullscreen.Text = _isEnhancedMapFullscreen
                    ? "❐"
                    : "⛶";

                if (_isEnhancedMapFullscreen)
                {
                    ApplyEnhancedFullscreenLayout();
                }
                else
                {
                    ApplyEnhancedStandardLayout();
                }

                // The header is normalized after the mode layout, so it is placed on the final
                // size.
                ApplyEnhancedHeaderLayout();

                // In standard mode the coordinate row is hidden again after the header pass.
                if (!_isEnhancedMapFullscreen)
                {
                    lbl_Lat.Visible = false;
                    val_Lat.Visible = false;
                    lbl_Lng.Visible = false;
                    val_Lng.Visible = false;
                    btn_EditCoordinates.Visible = false;
                }

                UpdateMapVisibility();

                // A visible error banner is moved over the map area and kept on top after every
                // relayout.
                if (_lblEnhancedServiceError?.Visible == true)
                {
                    _lblEnhancedServiceError.Bounds = pic_Map.Bounds;
                    _lblEnhancedServiceError.BringToFront();
                }
            }
            finally
            {
                _enhancedApplyingLayout = false;
            }
        }

        private void ApplyCompactLayoutAfterCurrentLayoutPass()
        {
            // Collapsed sections and collapse animations get no follow-up layout.
            if (IsSectionCollapsed || IsCollapseTransition)
            {
                return;
            }

            // BeginInvoke needs a window handle, so without one, or while disposing, nothing is
            // queued. _enhancedLayoutScheduled limits this to one pending request, however many
            // times it is called during the same pass.
            if (!_enhancedMapUiInitialized ||
                _enhancedApplyingLayout ||
                _enhancedLayoutScheduled ||
                IsDisposed ||
                Disposing ||
                !IsHandleCreated)
            {
                return;
            }

            // The flag is set before posting, and ClearLayoutScheduled runs from the message queue
            // after the current layout work has finished.
            _enhancedLayoutScheduled = true;
            BeginInvoke(new Action(ClearLayoutScheduled));
        }

        /// <summary>
        /// The standard size is locked: MinimumSize and MaximumSize are both set to it, so outside
        /// layouts cannot stretch the panel.
        /// </summary>
        private void ApplyEnhancedStandardLayout()
        {
            SetCoordinateControlsVisible(false);
            _btnEnhancedPrint.Visible = false;
            _btnEnhancedClear.Visible = false;

            Control? helpControl = FindHelpControl();
            ShowOnlyMapOwnedControls(helpControl);

            // The WebView2 is shown only while a background map generation runs, and it is sent
            // behind the picture box, so the user still sees the picture.
            webViewMap.Visible = _backgroundMapGenerationInProgress;
            if (webViewMap.Visible)
            {
                webViewMap.SendToBack();
            }

            pic_Map.Visible = true;
            pic_Map.SizeMode = PictureBoxSizeMode.StretchImage;
            pic_Map.BorderStyle = BorderStyle.None;

            int controlHeight = GetStandardControlHeight();
            int controlWidth = GetStandardControlWidth();
            Size standardSize = new Size(controlWidth, controlHeight);
            if (Size != standardSize)
            {
                Size = standardSize;
            }

            MinimumSize = standardSize;
            MaximumSize = standardSize;

            // For example, a 400×300 client area with a 30 px header and a 6 px margin gives a
            // 376×264 picture at (6, 30). The floors of 160 and 120 apply on very small controls.
            int imageWidth = Math.Max(160, ClientSize.Width - 24);
            int headerHeight = EnhancedHeaderHeight;
            int imageHeight = Math.Max(120, ClientSize.Height - headerHeight - EnhancedMargin);
            pic_Map.Bounds = new Rectangle(EnhancedMargin, headerHeight, imageWidth, imageHeight);

            _lblEnhancedNoImage.Bounds = pic_Map.Bounds;

            // An image larger than the picture box is reloaded through the model, so a scaled
            // thumbnail replaces it.
            if (pic_Map.Image is not null &&
                (pic_Map.Image.Width > Math.Max(1, pic_Map.ClientSize.Width) ||
                 pic_Map.Image.Height > Math.Max(1, pic_Map.ClientSize.Height)))
            {
                RefreshEnhancedMapImageFromCurrentModel();
            }

            lbl_TitleOverlay.Visible = true;
            _btnEnhancedFullscreen.Visible = true;
            SetVisibleMapOwnedFullscreenAncestorChain(helpControl);
        }

        private int GetStandardControlWidth()
        {
            // A WrapLayoutHost parent with a positive uniform item width sets the width. Otherwise
            // StandardCompactWidth is used.
            if (Parent is WrapLayoutHost host && host.UniformItemWidth > 0)
            {
                return host.UniformItemWidth;
            }

            return StandardCompactWidth;
        }

        private int GetStandardControlHeight()
        {
            if (Parent is WrapLayoutHost host && host.UniformItemHeight > 0)
            {
                return host.UniformItemHeight;
            }

            // Settings are loaded on each call. A fixed section height is used with a floor of
            // 220, so a setting of 180 yields 220.
            AppSettings settings = AppSettingsStore.Load();
            if (settings.hiddenSettings.SectionFixHeight)
            {
                return Math.Max(220, settings.hiddenSettings.SectionHeight);
            }

            return EnhancedCompactHeight;
        }

        /// <summary>
        /// Lays out one row at y = 44: the latitude pair, the longitude pair, then the buttons.
        /// Each element starts at the previous one's Right plus a configured gap.
        /// </summary>
        private void ApplyEnhancedFullscreenLayout()
        {
            MinimumSize = Size.Empty;
            MaximumSize = Size.Empty;

            SetCoordinateControlsVisible(true);
            lbl_TitleOverlay.Visible = true;
            _btnEnhancedFullscreen.Visible = true;
            _btnEnhancedPrint.Visible = true;
            _btnEnhancedClear.Visible = true;

            SetVisibleMapOwnedFullscreenAncestorChain(FindHelpControl());
            SetVisibleMapOwnedFullscreenAncestorChain(FindAddWorkItemButton());

            int leftMargin = 4;
            int topMargin = 44;
            int rowH = Math.Max(24, _runtimeSettings.RowH + _runtimeSettings.ButtonHeightExtra);
            int imageWidth = Math.Max(160, ClientSize.Width - 8);

            lbl_Lat.Visible = true;
            val_Lat.Visible = true;
            lbl_Lng.Visible = true;
            val_Lng.Visible = true;
            lbl_Status.Visible = true;
            btn_EditCoordinates.Visible = true;

            lbl_Lat.Location = new Point(leftMargin, topMargin + _runtimeSettings.LabelYOffset);
            val_Lat.Location = new Point(leftMargin + _runtimeSettings.LatLabelToValueX, topMargin);
            val_Lat.Width = _runtimeSettings.LatValueWidth;

            // latLngY holds the x position where the longitude label starts.
            int latLngY = val_Lat.Right + _runtimeSettings.LatLngGap;
            lbl_Lng.Location = new Point(latLngY, topMargin + _runtimeSettings.LabelYOffset);
            val_Lng.Location = new Point(latLngY + _runtimeSettings.LngLabelToValueX, topMargin);
            val_Lng.Width = _runtimeSettings.LngValueWidth;

            int buttonLeft = val_Lng.Right + _runtimeSettings.ButtonsLeftGap;
            int buttonTop = topMargin + _runtimeSettings.ButtonTopOffset;
            btn_EditCoordinates.Location = new Point(buttonLeft, buttonTop);
            btn_EditCoordinates.Size = new Size(_runtimeSettings.EditCoordinatesButtonWidth, rowH);
            btn_EditCoordinates.Text = _editingCoordinates ? _runtimeSettings.DoneCoordinatesButtonText : _runtimeSettings.EditCoordinatesButtonText;

            buttonLeft = btn_EditCoordinates.Right + _runtimeSettings.BetweenButtonsGap;
            btn_Layer.Location = new Point(buttonLeft, buttonTop);
            btn_Layer.Size = new Size(_runtimeSettings.LayerButtonWidth, rowH);
            btn_Layer.Text = GetLayerButtonText(_layerMode);
            // The layer and browser buttons appear only when the interactive WebView2 is visible.
            btn_Layer.Visible = webViewMap.Visible;

            buttonLeft = btn_Layer.Right + _runtimeSettings.BetweenButtonsGap;
            btn_OpenBrowser.Location = new Point(buttonLeft, buttonTop);
            btn_OpenBrowser.Size = new Size(_runtimeSettings.BrowserButtonWidth, rowH);
            btn_OpenBrowser.Visible = webViewMap.Visible;

            // Print follows the browser button when it is shown. Otherwise it follows the edit
            // button, which closes the gap left by the hidden buttons.
            buttonLeft = (btn_OpenBrowser.Visible ? btn_OpenBrowser.Right : btn_EditCoordinates.Right) + _runtimeSettings.BetweenButtonsGap;
            _btnEnhancedPrint.Location = new Point(buttonLeft, buttonTop);
            _btnEnhancedPrint.Size = new Size(72, rowH);

            buttonLeft = _btnEnhancedPrint.Right + _runtimeSettings.BetweenButtonsGap;
            _btnEnhancedClear.Location = new Point(buttonLeft, buttonTop);
            _btnEnhancedClear.Size = new Size(72, rowH);

            // The status line sits just under the button row. For example, rowH 24 gives y = 44 +
            // 24 + 3 = 71.
            int statusY = topMargin + rowH + 3;
            lbl_Status.Location = new Point(leftMargin, statusY);
            lbl_Status.AutoSize = false;
            lbl_Status.AutoEllipsis = true;
            lbl_Status.MaximumSize = Size.Empty;
            lbl_Status.Size = new Size(imageWidth, Math.Max(18, lbl_Status.Font.Height + 3));

            int imageY = lbl_Status.Bottom + 3;
            // The map fills the remaining height under the status line, with a minimum of 120.
            int imageHeight = Math.Max(120, ClientSize.Height - imageY - 4);
            Rectangle imageBounds = new Rectangle(leftMargin, imageY, imageWidth, imageHeight);

            pic_Map.Bounds = imageBounds;
            webViewMap.Bounds = imageBounds;
            _lblEnhancedNoImage.Bounds = imageBounds;
            pic_Map.SizeMode = PictureBoxSizeMode.Zoom;
            pic_Map.BorderStyle = BorderStyle.None;

            // Whichever of the WebView2 and the picture box is active is brought to the front,
            // since both share the same bounds.
            if (webViewMap.Visible)
            {
                webViewMap.BringToFront();
                return;
            }

            pic_Map.BringToFront();
        }

        private void ShowOnlyMapOwnedControls(Control? helpControl)
        {
            // The set holds every control allowed to stay visible in standard mode. The help
            // control, the add-work-item button and all of their ancestors are added, so those
            // nested buttons can remain reachable.
            HashSet<Control> requiredControls = new HashSet<Control> { lbl_TitleOverlay, pic_Map };
            if (_btnEnhancedFullscreen is not null)
            {
                requiredControls.Add(_btnEnhancedFullscreen);
            }

            if (_lblEnhancedNoImage is not null)
            {
                requiredControls.Add(_lblEnhancedNoImage);
            }

            AddControlAndAncestors(helpControl, requiredControls);
            AddControlAndAncestors(FindAddWorkItemButton(), requiredControls);

            foreach (Control control in Controls)
            {
                SetMapOwnedFullscreenControlsVisible(control, requiredControls);
            }

            // The loop above hides the error banner. It is shown again while its timer is still
            // running.
            if (_lblEnhancedServiceError is not null && _enhancedServiceErrorTimer?.Enabled == true)
            {
                _lblEnhancedServiceError.Visible = true;
            }
        }

        /// <summary>
        /// Recursion only goes into controls that stay visible. The children of hidden controls
        /// keep their own Visible values.
        /// </summary>
        private static void SetMapOwnedFullscreenControlsVisible(
            Control control,
            HashSet<Control> requiredControls)
        {
            bool shouldVisible = requiredControls.Contains(control);
            control.Visible = shouldVisible;

            if (!shouldVisible)
            {
                return;
            }

            foreach (Control child in control.Controls)
            {
                SetMapOwnedFullscreenControlsVisible(child, requiredControls);
            }
        }

        private static void AddControlAndAncestors(Control? control, HashSet<Control> requiredControls)
        {
            // A null control adds nothing. The chain includes this control and every container
            // above it.
            for (Control? current = control; current is not null; current = current.Parent)
            {
                requiredControls.Add(current);
            }
        }

        /// <summary>
        /// Marks each control from the given one up to, but not including, this control as visible,
        /// so a nested button shows even if an intermediate container was hidden.
        /// </summary>
        private void SetVisibleMapOwnedFullscreenAncestorChain(Control? control)
        {
            Control? current = control;
            while (current is not null && !ReferenceEquals(current, this))
            {
                current.Visible = true;
                current = current.Parent;
            }
        }

        private Control? FindAddWorkItemButton()
        {
            // Returns the first matching descendant in EnumerateDescendants order, or null when
            // there is none.
            return EnumerateDescendants(this).FirstOrDefault(IsAddWorkItemButton);
        }

        private void ScheduleCompactLayout()
        {
            ApplyCompactLayoutAfterCurrentLayoutPass();
        }

        private void ApplyEnhancedHeaderLayout()
        {
            // Before initialization there is no fullscreen button to style, so the header is left
            // alone.
            if (!_enhancedMapUiInitialized || _btnEnhancedFullscreen is null)
            {
                return;
            }

            UserControlHeaderButtonStyleManager.Apply(_btnEnhancedFullscreen);
            UserControlHeaderLayoutManager.Normalize(this, lbl_TitleOverlay);
        }
    }
}
