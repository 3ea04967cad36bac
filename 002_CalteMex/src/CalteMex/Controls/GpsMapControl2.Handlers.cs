/*
 * Handles user actions on the map control and keeps the picture area, the no-image prompt and the
 * error banner in step with the record being edited. Button handlers lead to full screen,
 * coordinate editing, layer switching, printing and saving. Dropping an image file copies it to
 * the record's map path, stores its normalized path and a thumbnail name in the GPS section, then
 * shows it. Every handler that writes val_MapImage sets _suppressCoordEvents around the write, so
 * OnMapImageTextChanged does not start a second map update. Resizes, parent layout passes and
 * added child controls all go through ScheduleCompactLayout, so the layout is deferred rather than
 * run immediately.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.UI;

namespace CalteMex.Controls
{
    /// <summary>
    /// Event handlers and helpers of the map control: the header and full-screen buttons, hover,
    /// drag and drop, the service error banner, and the thumbnail and layout helpers.
    /// </summary>
    public partial class GpsMapControl2
    {
        /// <summary>The map control always builds its header (enhanced) interface.</summary>
        private void SetupUi()
        {
            InitializeEnhancedMapUi();
        }

        private bool IsEnhancedMode() => _enhancedMapUiInitialized;

        /// <summary>
        /// Interactive mode counts only while the web view is shown. If the flag is still set but
        /// the web view is hidden, the control behaves as the still map, so SaveMapAsync reloads
        /// the image instead of capturing it.
        /// </summary>
        private bool IsInteractiveMapActive() => _interactiveModeActive && webViewMap.Visible;

        private void LayoutEnhancedEmbeddedLayout() => ApplyEnhancedLayout();

        private void ApplyLayoutMetrics()
        {
            if (!IsDisposed)
                UpdateLayout();
        }

        private void ResetMapPanelLayout()
        {
            ApplyEnhancedLayout();
            // Visibility follows the layout because UpdateMapVisibility copies pic_Map.Bounds into
            // the prompt label and must see the final bounds.
            UpdateMapVisibility();
        }

        /// <summary>Runs the layout pass that ApplyCompactLayoutAfterCurrentLayoutPass deferred.</summary>
        private void ClearLayoutScheduled()
        {
            // The flag is cleared even while the control is disposing, so it never stays set after
            // the deferred call has run. The layout itself runs only on a live control.
            _enhancedLayoutScheduled = false;
            if (!IsDisposed && !Disposing)
                ApplyEnhancedLayout();
        }

        /// <summary>
        /// The no-image prompt covers the picture area while the picture box shows nothing and the
        /// live map is hidden.
        /// </summary>
        private void UpdateMapVisibility()
        {
            if (_lblEnhancedNoImage is null)
                return;

            // Example: the picture box is visible, has no image, and the web view is hidden, so
            // the prompt shows. Once the web view becomes visible, the prompt hides even though
            // there is still no image.
            bool showPrompt = pic_Map.Visible && pic_Map.Image == null && !webViewMap.Visible;
            // Bounds are copied on every call, even when the prompt stays hidden, so it already
            // lines up with the picture box when it next appears.
            _lblEnhancedNoImage.Bounds = pic_Map.Bounds;
            _lblEnhancedNoImage.Visible = showPrompt;
            if (showPrompt)
                _lblEnhancedNoImage.BringToFront();
        }

        private Size GetEnhancedMapImageTargetSize()
        {
            // In full screen the target is the picture box's client area, clamped to at least 1×1,
            // so a collapsed 0×0 box never gives an empty size. Outside full screen the regular
            // display size is used.
            if (_isEnhancedMapFullscreen)
                return new Size(Math.Max(1, pic_Map.ClientSize.Width), Math.Max(1, pic_Map.ClientSize.Height));

            return GetMapDisplaySize();
        }

        private PictureBox GetThumbnailTarget() => pic_Map;

        /// <summary>The stored thumbnail name of the current coordinates, replaced in place by a new thumbnail.</summary>
        private string? GetGpsIdentityKey() => Model?.Provenance?.GpsCoordinates?.ThumbnailFile;

        /// <summary>
        /// Saves a compact Google Map thumbnail of the image file and returns its stored name, or
        /// null when the image could not be read. Safe off the UI thread.
        /// </summary>
        private static string? CreateCompactCachedMapThumbnailFile(string sourcePath, string? existingStoredFileName)
        {
            // Size.Empty is passed as the target size, where SaveGpsThumbnailFileIfNeeded passes
            // the picture box size. A save that reports success but returns a blank name still
            // gives null.
            return LinkedThumbnailStore.TrySaveFromFile(
                LinkedThumbnailStore.ThumbnailKind.GoogleMap,
                sourcePath,
                existingStoredFileName,
                Size.Empty,
                out string storedFileName) && !string.IsNullOrWhiteSpace(storedFileName)
                ? storedFileName
                : null;
        }

        /// <summary>
        /// Thumbnail of a captured interactive map, sized for the picture box that shows it; null
        /// keeps the existing thumbnail.
        /// </summary>
        private static string? SaveGpsThumbnailFileIfNeeded(
            MuseumSpecimenRecord record,
            GpsCoordinates section,
            string mapFilePath,
            PictureBox thumbnailTarget,
            string? existingThumbnailFile)
        {
            // The record and section are only checked for null and are not read. A map path that
            // does not exist on disk also gives null.
            if (record is null || section is null || string.IsNullOrWhiteSpace(mapFilePath) || !File.Exists(mapFilePath))
                return null;

            // A null picture box gives Size.Empty, the same size the compact thumbnail uses.
            Size targetSize = thumbnailTarget?.Size ?? Size.Empty;
            return LinkedThumbnailStore.TrySaveFromFile(
                LinkedThumbnailStore.ThumbnailKind.GoogleMap,
                mapFilePath,
                existingThumbnailFile,
                targetSize,
                out string storedFileName) && !string.IsNullOrWhiteSpace(storedFileName)
                ? storedFileName
                : null;
        }

        /// <summary>Shows the new map image in the panel once its thumbnail changed.</summary>
        private void PublishGpsMapThumbnailChanged(string? mapImagePath)
        {
            // A missing or nonexistent path returns early, so the panel keeps whatever it showed
            // before.
            if (IsDisposed || string.IsNullOrWhiteSpace(mapImagePath) || !File.Exists(mapImagePath))
                return;

            DisplayMapImage(mapImagePath);
            UpdateMapVisibility();
        }

        /// <summary>
        /// Decodes the record's map image off the UI thread and shows it, unless the record
        /// changed meanwhile.
        /// </summary>
        private async Task BackgroundLoadFromConfiguredYearPathAsync(string mapImagePath)
        {
            // The record is captured before the await. After decoding, a different Model means the
            // bitmap is disposed instead of being shown for the wrong record.
            MuseumSpecimenRecord? record = Model;
            try
            {
                // The file is read fully into memory and copied into a new Bitmap. The shown image
                // therefore keeps no open file or stream, and the file can be replaced while it is
                // displayed.
                Bitmap? image = await Task.Run(() =>
                {
                    using MemoryStream stream = new(File.ReadAllBytes(mapImagePath));
                    using Image source = Image.FromStream(stream);
                    return new Bitmap(source);
                }).ConfigureAwait(true);

                // ConfigureAwait(true) resumes on the UI thread, so these checks and the picture
                // box assignment run there.
                if (IsDisposed || !ReferenceEquals(record, Model))
                {
                    image.Dispose();
                    return;
                }

                ClearPictureImage(pic_Map);
                pic_Map.Image = image;
                _enhancedCurrentMapImagePath = Path.GetFullPath(mapImagePath);
                UpdateMapVisibility();
            }
            catch (Exception ex)
            {
                // A failure is reported only if the same record is still shown, so an error for a
                // record that is no longer current cannot overwrite the current status line.
                if (!IsDisposed && ReferenceEquals(record, Model))
                    lbl_Status.Text = string.Format(_runtimeSettings.NoCachedMapWithReasonFormat, ex.Message);
            }
        }

        /// <summary>Navigates the live map to the page the local map server serves.</summary>
        private Task RefreshMapPreviewAsync() => NavigateToCurrentMapAsync();

        /// <summary>Waits until the navigated map has drawn its tiles.</summary>
        private Task LoadMapAsync() => WaitForVisibleMapTilesAsync();

        /// <summary>
        /// Saves the picked interactive map; outside it, reloads the map image of the current
        /// record.
        /// </summary>
        private async Task SaveMapAsync()
        {
            // In interactive mode the capture saves and returns, skipping the still-image refresh.
            if (IsInteractiveMapActive())
            {
                await CaptureAndSaveInteractiveMapImageAsync().ConfigureAwait(true);
                return;
            }

            RefreshEnhancedMapImageFromCurrentModel();
            UpdateMapVisibility();
        }

        private Task AutoSaveAsync()
        {
            // A capture happens only when an auto-save is pending and interactive mode is on.
            // Otherwise a completed task is returned, so callers can always await the result.
            if (!_pendingAutoSave || !_interactiveModeActive)
                return Task.CompletedTask;

            return CaptureAndSaveInteractiveMapImageAsync();
        }

        private void EnterFullscreen()
        {
            // Nothing happens if the control is already in full screen or has no session.
            if (_isEnhancedMapFullscreen || _enhancedFullscreenSession is null)
                return;

            // The flag takes the session's result, so a refused full-screen request leaves the
            // layout untouched.
            _isEnhancedMapFullscreen = _enhancedFullscreenSession.EnterFullscreen();
            if (_isEnhancedMapFullscreen)
                ApplyEnhancedLayout();
        }

        /// <summary>
        /// Leaves full-screen (also when the full-screen window is closed) and returns to the
        /// still map of the record.
        /// </summary>
        private void ExitFullscreen()
        {
            if (!_isEnhancedMapFullscreen)
                return;

            // Cleared first: the host calls back here while it restores the control.
            _isEnhancedMapFullscreen = false;
            _enhancedFullscreenSession?.ExitFullscreen();

            // After leaving full screen, interactive mode and coordinate editing are switched off.
            // The layout is applied before the image refresh and the visibility update, so the
            // prompt gets the restored bounds.
            _interactiveModeActive = false;
            SetCoordinateEditing(false);
            SetMapVisibility(true);
            ApplyEnhancedLayout();
            RefreshEnhancedMapImageFromCurrentModel();
            UpdateMapVisibility();
        }

        private void FocusLatitudeSafely()
        {
            // Focus is tried only when the field can take it. Otherwise the status message is the
            // only feedback.
            if (!val_Lat.CanFocus)
                return;

            val_Lat.Focus();
            val_Lat.SelectAll();
        }

        /// <summary>Shows a failure over the map for a few seconds and in the status line.</summary>
        private void ShowServiceError(string message)
        {
            // The status line is set first, so the message appears even when the banner label does
            // not exist.
            lbl_Status.Text = message;
            if (_lblEnhancedServiceError is null)
                return;

            _lblEnhancedServiceError.Text = message;
            _lblEnhancedServiceError.Bounds = pic_Map.Bounds;
            _lblEnhancedServiceError.Visible = true;
            _lblEnhancedServiceError.BringToFront();
            // Stopping and then starting the timer restarts the countdown, so each new error gets
            // the full display time.
            _enhancedServiceErrorTimer?.Stop();
            _enhancedServiceErrorTimer?.Start();
        }

        private void OnServiceErrorTimerTick(object? sender, EventArgs e)
        {
            // The timer stops on its first tick, so the banner hides once per error.
            _enhancedServiceErrorTimer?.Stop();
            if (_lblEnhancedServiceError is not null)
                _lblEnhancedServiceError.Visible = false;
        }

        private Control? FindHelpControl()
        {
            // Searches every descendant for the first button whose trimmed text is "?", or whose
            // name contains ContextualHelp or HelpBadge in any case. A null name counts as empty.
            return EnumerateDescendants(this).FirstOrDefault(control =>
                control is Button &&
                (string.Equals(control.Text?.Trim(), "?", StringComparison.Ordinal) ||
                 (control.Name ?? string.Empty).IndexOf("ContextualHelp", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 (control.Name ?? string.Empty).IndexOf("HelpBadge", StringComparison.OrdinalIgnoreCase) >= 0));
        }

        private static bool IsAddWorkItemButton(Control control) =>
            string.Equals(control.Name, "btn_AddWorkItem", StringComparison.OrdinalIgnoreCase);

        private async void OnFullscreenClickAsync(object? sender, EventArgs e)
        {
            // The same button toggles: in full screen it exits, otherwise it opens the advanced
            // map.
            if (_isEnhancedMapFullscreen)
            {
                ExitFullscreen();
                return;
            }

            await TryOpenLegacyMapAdvancedAsync().ConfigureAwait(true);
        }

        private async void OnSelectCoordinateClickAsync(object? sender, EventArgs e)
        {
            await TryOpenLegacyMapAdvancedAsync().ConfigureAwait(true);
        }

        private async void OnPrintClickAsync(object? sender, EventArgs e)
        {
            await PrintMapImageAsync().ConfigureAwait(true);
        }

        /// <summary>Cycles Map, Terrain and Satellite on the live map.</summary>
        private void OnLayerSwitchAsync(object? sender, EventArgs e)
        {
            // Example of the cycle: Map → Terrain → Satellite → Map. Any other value restarts at
            // Map.
            _layerMode = _layerMode switch
            {
                MapLayerMode.Map => MapLayerMode.Terrain,
                MapLayerMode.Terrain => MapLayerMode.Satellite,
                _ => MapLayerMode.Map
            };
            btn_Layer.Text = GetLayerButtonText(_layerMode);

            string message = _layerMode switch
            {
                MapLayerMode.Terrain => _runtimeSettings.SetLayerTerrainMessage,
                MapLayerMode.Satellite => _runtimeSettings.SetLayerSatelliteMessage,
                _ => _runtimeSettings.SetLayerMapMessage
            };
            // The message is posted only when the web view core exists. Without it, only the
            // button text changes, and the next page built picks up the layer through
            // CurrentLayerKey.
            webViewMap.CoreWebView2?.PostWebMessageAsString(message);
        }

        /// <summary>
        /// Edit starts typing coordinates; Done takes them, moves the map there and saves.
        /// </summary>
        private async void OnEditCoordinatesClickAsync(object? sender, EventArgs e)
        {
            // The first click only enters edit mode; the second click validates and applies.
            if (!_editingCoordinates)
            {
                BeginCoordinateEdit();
                return;
            }

            // On invalid input the status line gives the configured ranges, edit mode stays on,
            // and focus returns to the latitude field.
            if (!TryParseCoordinatePair(val_Lat.Text, val_Lng.Text, out double lat, out double lng))
            {
                lbl_Status.Text = string.Format(
                    CultureInfo.InvariantCulture,
                    "Enter a latitude between {0} and {1} and a longitude between {2} and {3}.",
                    _runtimeSettings.MinimumLatitude,
                    _runtimeSettings.MaximumLatitude,
                    _runtimeSettings.MinimumLongitude,
                    _runtimeSettings.MaximumLongitude);
                FocusLatitudeSafely();
                return;
            }

            SetCoordinateEditing(false);
            SetCoordinatesAndStatus(lat, lng, _runtimeSettings.DefaultStatusText);

            // On the live map a new page is built at the new coordinates, with the fixed zoom and
            // current layer. It passes false, so no screen-centre fallback marker appears. On the
            // still map, UpdateMap redraws instead.
            if (IsInteractiveMapActive())
            {
                _currentMapHtml = BuildMapHtml(_currentLat, _currentLng, _fixedZoom, CurrentLayerKey(), false);
                await RefreshMapPreviewAsync().ConfigureAwait(true);
            }
            else
            {
                UpdateMap();
            }
        }

        /// <summary>
        /// Removes the map image and its thumbnail link and leaves full-screen; the coordinates
        /// stay.
        /// </summary>
        private void OnClearMapClicked(object? sender, EventArgs e)
        {
            // Only the image link and thumbnail name are cleared. With no section, only the
            // displayed state is reset.
            GpsCoordinates? section = GetSectionOrNull();
            if (section is not null)
            {
                section.Image = null;
                section.ThumbnailFile = null;
            }

            // The flag stops OnMapImageTextChanged from calling UpdateMap while the field is
            // emptied. The finally block resets it even if setting the text throws.
            _suppressCoordEvents = true;
            try
            {
                val_MapImage.Text = string.Empty;
            }
            finally
            {
                _suppressCoordEvents = false;
            }

            // Remembers this record as cleared. A later drop on it resets this field to null.
            _enhancedExplicitlyClearedModel = Model;
            _enhancedCurrentMapImagePath = null;
            ClearPictureImage(pic_Map);
            // ExitFullscreen returns immediately when the control is not in full screen.
            ExitFullscreen();
            RestoreModelWithoutCoordinatesOptionalState();
            QueueAutoSave();
        }

        private void OnMapDragOver(object? sender, DragEventArgs e)
        {
            // The same check as the drop sets the cursor, so only a file list containing a usable
            // image shows the copy effect.
            e.Effect = TryGetDroppedImage(e.Data, out _) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        /// <summary>A dropped image file becomes the record's map image.</summary>
        private void OnMapDragDrop(object? sender, DragEventArgs e)
        {
            MuseumSpecimenRecord? record = Model;
            if (record is null || !TryGetDroppedImage(e.Data, out string droppedPath))
                return;

            try
            {
                // With no map path configured for the record, the dropped file is used where it
                // is. Otherwise it is copied with overwrite, unless both full paths match
                // case-insensitively, for example when the target file itself was dropped.
                string target = GetMapImagePath(record) ?? droppedPath;
                if (!string.Equals(Path.GetFullPath(target), Path.GetFullPath(droppedPath), StringComparison.OrdinalIgnoreCase))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(droppedPath, target, overwrite: true);
                }

                // If no section can be obtained, the method ends after the copy without changing
                // the record.
                GpsCoordinates? section = GetOrCreateSection();
                if (section is null)
                    return;

                section.Image = CollectionDataPathProvider.NormalizeForStorage(target);
                _suppressCoordEvents = true;
                try
                {
                    val_MapImage.Text = section.Image;
                }
                finally
                {
                    _suppressCoordEvents = false;
                }

                _enhancedExplicitlyClearedModel = null;
                // The old thumbnail name is passed in. If creation fails, the previous
                // ThumbnailFile stays.
                string? thumbnail = CreateCompactCachedMapThumbnailFile(target, section.ThumbnailFile);
                if (!string.IsNullOrWhiteSpace(thumbnail))
                    section.ThumbnailFile = thumbnail;

                DisplayMapImage(target);
                UpdateMapVisibility();
                QueueAutoSave(false);
            }
            catch (Exception ex)
            {
                // Any failure while copying or thumbnailing shows the banner. Section changes
                // already made stay in place.
                ShowServiceError("The map image could not be used: " + ex.Message);
            }
        }

        private static bool TryGetDroppedImage(IDataObject? data, out string path)
        {
            path = string.Empty;
            // Only file-list drops count; text and other formats return false.
            if (data?.GetData(DataFormats.FileDrop) is not string[] files)
                return false;

            // The first existing file with a listed extension wins. For example, dropping
            // notes.txt and map.PNG picks map.PNG. If none match, the path is empty and the method
            // returns false.
            path = files.FirstOrDefault(file =>
                File.Exists(file) &&
                new[] { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff" }
                    .Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase)) ?? string.Empty;
            return path.Length > 0;
        }

        private void OnMapImageTextChanged(object? sender, EventArgs e)
        {
            // Changes are ignored while the UI is filled from the model or while a handler writes
            // the field, so only user edits redraw the map.
            if (_loadingUiFromModel || _suppressCoordEvents)
                return;

            UpdateMap();
        }

        private void OnControlResized(object? sender, EventArgs e)
        {
            // In full screen the image is resized to the new size at once. The compact layout is
            // deferred in every case.
            if (_isEnhancedMapFullscreen)
                RefreshCurrentMapImageResize();

            ScheduleCompactLayout();
        }

        private void OnParentLayout(object? sender, LayoutEventArgs e)
        {
            ScheduleCompactLayout();
        }

        /// <summary>Controls added later (help badge, work-item button) join the compact layout.</summary>
        private void OnControlAdded(object? sender, ControlEventArgs e)
        {
            ScheduleCompactLayout();
        }

        private void OnHoverEntered(object? sender, EventArgs e)
        {
            if (!_hoverFullscreenEnabled)
                return;

            SetHovering(true);
            RestartHoverTimer();
        }

        private void OnHoverExited(object? sender, EventArgs e)
        {
            // Leaving the control restarts the timer rather than dropping hover at once. The tick
            // ends hover only when the cursor is really outside, so moving between child controls
            // keeps the hover state.
            if (_hoverFullscreenEnabled)
                RestartHoverTimer();
        }

        /// <summary>Leaves the hover state once the cursor is outside the control.</summary>
        private void OnHoverCheckTick(object? sender, EventArgs e)
        {
            if (IsCursorInsideControl())
                return;

            _hoverCheckTimer.Stop();
            SetHovering(false);
        }

        /// <summary>
        /// Any layer mode other than Terrain or Satellite falls back to the plain map key.
        /// </summary>
        private string CurrentLayerKey() => _layerMode switch
        {
            MapLayerMode.Terrain => _runtimeSettings.LayerTerrainKey,
            MapLayerMode.Satellite => _runtimeSettings.LayerSatelliteKey,
            _ => _runtimeSettings.LayerMapKey
        };
    }
}
