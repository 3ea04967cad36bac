/*
 * Shows a specimen record's GPS location either as a static map image in a picture box or as an
 * interactive Leaflet map in a web view. RefreshMapView tries the sources in order: the shared
 * Google Map thumbnail cache, then a map image under a per-record folder in the thumbnail cache,
 * and otherwise asks StartMapGeneration to build a thumbnail. The per-record image can be filled
 * by copying a saved image or a base-collection image into place. UpdateLayout and
 * ApplyCompactLayout place the coordinate fields, buttons, status text and map surfaces, and
 * SetHovering switches between the two layouts as the cursor moves. BuildMapHtml produces the
 * Leaflet page, which exchanges pipe-separated text messages with the host through chrome.webview.
 */
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.Storage;
using CalteMex.UI;
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using WinFormsMdiPrototype;

namespace CalteMex.Controls
{
    public partial class GpsMapControl2 : SectionEditorControlBase<MuseumSpecimenRecord, GpsCoordinates>
    {
        /// <summary>
        /// Chooses the map source for the record in priority order and returns after the first
        /// source that applies. Every branch shows the picture box and hides the two browser-only
        /// buttons. The branches that finish here dispose the previous image through
        /// ClearPictureImage; the branches that start generation or background loading leave the
        /// current image in place.
        /// </summary>
        private void RefreshMapView(MuseumSpecimenRecord record)
        {
            var gps = record.Provenance?.GpsCoordinates;
            // A record with no GPS block gets an empty picture box and no status change.
            if (gps == null)
            {
                _enhancedCurrentMapImagePath = null;
                SetMapVisibility(true);
                btn_Layer.Visible = false;
                btn_OpenBrowser.Visible = false;
                ClearPictureImage(pic_Map);
                return;
            }

            // The target size is passed to TryLoad so the cached thumbnail comes back at display
            // size.
            Size targetSize = GetEnhancedMapImageTargetSize();

            // Prefer the shared Google Map cache thumbnail when present.
            Bitmap cachedThumbnail = LinkedThumbnailStore.TryLoad(
                LinkedThumbnailStore.ThumbnailKind.GoogleMap,
                gps.ThumbnailFile,
                targetSize,
                null,
                false);
            // A cache hit is shown directly. _enhancedCurrentMapImagePath is cleared, so no file
            // path is tied to the image on screen.
            if (cachedThumbnail != null)
            {
                SetMapVisibility(true);
                btn_Layer.Visible = false;
                btn_OpenBrowser.Visible = false;
                ClearPictureImage(pic_Map);
                pic_Map.Image = cachedThumbnail;

                _enhancedCurrentMapImagePath = null;
                ShowNoMapSelectedMessage();
                lbl_Status.Text = "Cached Google Map thumbnail loaded.";
                return;
            }

            // Holds the image path saved on the GPS entry, but only once it resolves to a file
            // that exists; otherwise it stays null.
            string existingConfiguredYearMapPath = null;
            string configuredYearMapPath;

            string savedMapPath = gps.Image;
            if (!string.IsNullOrWhiteSpace(savedMapPath))
            {
                string resolvedSavedMapPath = ResolveImagePath(savedMapPath);

                if (!string.IsNullOrWhiteSpace(resolvedSavedMapPath) &&
                    File.Exists(resolvedSavedMapPath))
                {
                    existingConfiguredYearMapPath = resolvedSavedMapPath;
                }
            }

            // Null when the record has no source file name, because GetMapImagePath turns the
            // exception from GetProvenanceFolderPath into null.
            string configuredRecordMapPath = GetMapImagePath(record);

            // Seeds the per-record image when it is missing. The saved image is tried first and
            // the base-collection image second. CopyMapImageIfMissing swallows failures, so
            // File.Exists is checked again after each copy attempt.
            if (!string.IsNullOrWhiteSpace(configuredRecordMapPath) &&
                !File.Exists(configuredRecordMapPath))
            {
                if (!string.IsNullOrWhiteSpace(existingConfiguredYearMapPath))
                    CopyMapImageIfMissing(existingConfiguredYearMapPath, configuredRecordMapPath);

                if (!File.Exists(configuredRecordMapPath))
                {
                    string legacyConfiguredMapPath = GetBaseCollectionMapPath(record);

                    if (!string.IsNullOrWhiteSpace(legacyConfiguredMapPath) &&
                        File.Exists(legacyConfiguredMapPath))
                    {
                        CopyMapImageIfMissing(legacyConfiguredMapPath, configuredRecordMapPath);
                    }
                }
            }

            // Prefers the per-record file; otherwise falls back to the saved path, which is either
            // null or a file that already existed.
            configuredYearMapPath  = !string.IsNullOrWhiteSpace(configuredRecordMapPath) &&
                                     File.Exists(configuredRecordMapPath)
                                        ? configuredRecordMapPath
                                        : existingConfiguredYearMapPath;

            // A map file exists. It is loaded in the background, and a thumbnail is generated from
            // it only when none is on disk. A thumbnail file can exist here even though TryLoad
            // returned null at the top, and in that case only the offline-map status is shown.
            if (!string.IsNullOrWhiteSpace(configuredYearMapPath) &&
                File.Exists(configuredYearMapPath))
            {
                SetMapVisibility(true);
                btn_Layer.Visible = false;
                btn_OpenBrowser.Visible = false;
                SetStatusText("Generating Google Map thumbnail in background…");

                BackgroundLoadFromConfiguredYearPathAsync(configuredYearMapPath);

                string resolvedGoogleThumbnailPath = LinkedThumbnailStore.ResolvePath(
                    LinkedThumbnailStore.ThumbnailKind.GoogleMap,
                    gps.ThumbnailFile);

                if (!string.IsNullOrWhiteSpace(resolvedGoogleThumbnailPath) &&
                    File.Exists(resolvedGoogleThumbnailPath))
                {
                    ShowNoMapSelectedMessage();
                    lbl_Status.Text = string.Format(
                        _runtimeSettings.CachedOfflineMapFormat,
                        Path.GetFileName(configuredYearMapPath));
                }
                else
                {
                    StartMapGeneration(
                        record,
                        configuredYearMapPath);
                }

                return;
            }

            // No map file was found anywhere, so the picture box is emptied before the coordinates
            // decide whether generation can start.
            _enhancedCurrentMapImagePath = null;

            SetMapVisibility(true);
            btn_Layer.Visible = false;
            btn_OpenBrowser.Visible = false;
            ClearPictureImage(pic_Map);

            // Unparseable or out-of-range coordinates (for example a latitude of 95) prompt the
            // user to pick a location instead of generating a map.
            if (!TryReadCoordinates(record, out _, out _))
            {
                ShowNoMapSelectedMessage();
                lbl_Status.Text = "No map selected, Click to select new GPS coordinate";
                UpdateMapVisibility();
                return;
            }

            SetStatusText("Generating Google Map thumbnail in background…");
            StartMapGeneration(
                record,
                null);
        }

        /// <summary>
        /// Builds the record's map image path as the provenance folder plus the configured file
        /// name. Any exception, including a missing source file name, yields null instead of
        /// propagating.
        /// </summary>
        private string GetMapImagePath(MuseumSpecimenRecord record)
        {
            try
            {
                return Path.Combine(GetProvenanceFolderPath(record), _runtimeSettings.MapImageFileName);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Starts at most one thumbnail generation at a time, and only for the record that is still
        /// the control's Model. A late call for a record the user has already left does nothing.
        /// </summary>
        private void StartMapGeneration(
            MuseumSpecimenRecord record,
            string sourceMapPath = null)
        {
            // ReferenceEquals compares object identity, so a different instance holding equal data
            // is treated as a different record.
            if (_backgroundMapGenerationInProgress || record == null || !ReferenceEquals(Model, record) ||
                record.Provenance?.GpsCoordinates == null)
            {
                return;
            }

            if (!TryReadCoordinates(record, out _, out _))
            {
                ShowNoMapSelectedMessage();
                lbl_Status.Text = "No map selected, Click to select new GPS coordinate";
                UpdateMapVisibility();
                return;
            }

            // The in-progress flag and target record are set before the async call. This method
            // never clears the flag, so another generation cannot start from here while it is set.
            _backgroundMapGenerationInProgress = true;
            _backgroundMapGenerationRecord = record;

            SetStatusText("Generating Google Map thumbnail in background…");

            GenerateMapThumbnailAsync(record, sourceMapPath);
        }

        /// <summary>
        /// Parses the stored latitude and longitude with the invariant culture only, so "19.4326"
        /// succeeds and "19,4326" fails, since NumberStyles.Float has no thousands separator. Both
        /// bounds are inclusive: 90 and -180 pass, 90.0001 fails. "NaN" parses but fails every
        /// comparison, so it returns false. A missing GPS block makes TryParse see null and return
        /// false. The record itself must not be null.
        /// </summary>
        private static bool TryReadCoordinates(MuseumSpecimenRecord record, out double latitude, out double longitude)
        {
            latitude = 0;
            longitude = 0;

            GpsCoordinates gps = record.Provenance?.GpsCoordinates;

            if (!double.TryParse(gps?.Latitude, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out latitude))
            {
                return false;
            }

            if (!double.TryParse(gps?.Longitude, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out longitude))
            {
                return false;
            }

            return latitude >= -90 && latitude <= 90 && longitude >= -180 && longitude <= 180;
        }

        /// <summary>
        /// Writes the message to the status label and also to the overlay label. The overlay is
        /// raised only when UpdateMapVisibility has left it visible.
        /// </summary>
        private void SetStatusText(string message)
        {
            lbl_Status.Text = message;

            if (_lblEnhancedNoImage != null)
            {
                _lblEnhancedNoImage.Text = message;
                UpdateMapVisibility();
                if (_lblEnhancedNoImage.Visible)
                    _lblEnhancedNoImage.BringToFront();
            }
        }

        /// <summary>
        /// Changes only the overlay text; whether the overlay is visible is decided elsewhere.
        /// </summary>
        private void ShowNoMapSelectedMessage()
        {
            if (_lblEnhancedNoImage != null)
                _lblEnhancedNoImage.Text = "No map selected, Click to select new GPS coordinate";
        }

        private string ResolveThumbnailPath(MuseumSpecimenRecord record)
        {
            string storedPath = record.Provenance?.GpsCoordinates?.Image;

            if (!string.IsNullOrWhiteSpace(storedPath))
            {
                try
                {
                    string path = Environment.ExpandEnvironmentVariables(storedPath.Trim().Trim('"'));

                    if (Uri.TryCreate(path, UriKind.Absolute, out Uri uri) && uri.IsFile)
                        path = uri.LocalPath;

                    if (Path.IsPathRooted(path))
                        return Path.GetFullPath(path);

                    string thumbnailsFolder = CollectionDataPathProvider.GoogleMapThumbnailsFolder;
                    if (!string.IsNullOrWhiteSpace(thumbnailsFolder))
                    {
                        // Leading separators are trimmed so Path.Combine does not treat
                        // "\ABC\Map.png" as rooted and discard the thumbnails folder.
                        string relativePath = path
                            .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)
                            .TrimStart(Path.DirectorySeparatorChar);
                        string candidatePath = Path.GetFullPath(Path.Combine(thumbnailsFolder, relativePath));

                        if (CollectionDataPathProvider.IsWithinFolder(candidatePath, thumbnailsFolder))
                            return candidatePath;
                    }
                }
                catch
                {
                    // Fall back to the record-local map image.
                }
            }

            return GetMapImagePath(record);
        }

        /// <summary>
        /// Sizes both map surfaces to the target size, with a floor of 320 by 220. When pic_Map has
        /// no usable bounds yet (under 2 pixels in either direction), it is placed at the enhanced
        /// margin below the header. The web view sits behind the picture box, and the overlay label
        /// shows only while the picture box has no image.
        /// </summary>
        private void LayoutMapControls()
        {
            Size targetSize = GetEnhancedMapImageTargetSize();
            int width = Math.Max(320, targetSize.Width);
            int height = Math.Max(220, targetSize.Height);

            Rectangle bounds = pic_Map.Bounds;
            if (bounds.Width < 2 || bounds.Height < 2)
                bounds = new Rectangle(EnhancedMargin, EnhancedHeaderHeight, width, height);
            else
                bounds.Size = new Size(width, height);

            webViewMap.Bounds = bounds;
            webViewMap.Visible = true;
            webViewMap.SendToBack();

            pic_Map.Visible = true;
            pic_Map.BringToFront();

            if (_lblEnhancedNoImage != null)
            {
                _lblEnhancedNoImage.Visible = pic_Map.Image == null;
                if (_lblEnhancedNoImage.Visible)
                    _lblEnhancedNoImage.BringToFront();
            }
        }

        /// <summary>
        /// While the interactive map is active, the static image is not refreshed and only the
        /// layout is redone.
        /// </summary>
        private void UpdateMap()
        {
            if (IsInteractiveMapActive())
            {
                UpdateLayout();
                return;
            }

            MuseumSpecimenRecord record = Model;
            if (record == null)
                return;

            if (record.Provenance?.GpsCoordinates == null)
                return;

            // Any exception during refresh leaves an empty picture box and reports ex.Message
            // through the configured format string instead of escaping to the caller.
            try
            {
                RefreshMapView(record);
            }
            catch (Exception ex)
            {
                _enhancedCurrentMapImagePath = null;
                ClearPictureImage(pic_Map);
                SetMapVisibility(true);
                btn_Layer.Visible = false;
                btn_OpenBrowser.Visible = false;
                lbl_Status.Text = string.Format(_runtimeSettings.NoCachedMapWithReasonFormat, ex.Message);
            }

            UpdateLayout();
        }

        /// <summary>
        /// Uses the configured Google Map thumbnails folder when set, otherwise a GoogleMap
        /// subfolder of the shared thumbnail cache root. The result is always a full path.
        /// </summary>
        private string GetThumbnailCacheFolder()
        {
            if (!string.IsNullOrWhiteSpace(CollectionDataPathProvider.GoogleMapThumbnailsFolder))
            {
                return Path.GetFullPath(CollectionDataPathProvider.GoogleMapThumbnailsFolder);
            }

            return Path.GetFullPath(Path.Combine(
                CalteMexStoragePaths.SharedThumbnailCacheRoot,
                "GoogleMap"));
        }

        /// <summary>
        /// Derives the record folder from the source file name. Path.GetFileName drops any
        /// directories, so "D:\scans\ABC123" gives
        /// "&lt;cache&gt;\ABC123\&lt;ProvenanceFolderName&gt;". The second check catches names such
        /// as "D:\scans\", which reduce to an empty string. Both empty cases throw.
        /// </summary>
        private string GetProvenanceFolderPath(MuseumSpecimenRecord record)
        {
            string syncId = record?.SourceAndAssets?.Source?.FileName;

            if (string.IsNullOrWhiteSpace(syncId))
            {
                throw new InvalidOperationException(_runtimeSettings.InventoryNumberMissingMessage);
            }

            syncId = Path.GetFileName(syncId.Trim());

            if (string.IsNullOrWhiteSpace(syncId))
            {
                throw new InvalidOperationException(_runtimeSettings.InventoryNumberMissingMessage);
            }

            return Path.Combine(
                GetThumbnailCacheFolder(),
                syncId,
                _runtimeSettings.ProvenanceFolderName);
        }

        /// <summary>
        /// Builds the map path under the configured base collection folder. A relative setting
        /// resolves against the application directory. Null is returned when the setting is blank,
        /// when it points at the shared cache folder itself (compared case-insensitively, which
        /// also prevents copying a file onto itself), when the record has no usable source file
        /// name, or on any exception.
        /// </summary>
        private string GetBaseCollectionMapPath(MuseumSpecimenRecord record)
        {
            string configuredRoot = (_runtimeSettings.BaseCollectionPath ?? string.Empty).Trim().Trim('"');

            if (string.IsNullOrWhiteSpace(configuredRoot))
                return null;

            try
            {
                if (Uri.TryCreate(configuredRoot, UriKind.Absolute, out Uri uri) && uri.IsFile)
                    configuredRoot = uri.LocalPath;

                if (!Path.IsPathRooted(configuredRoot))
                    configuredRoot = Path.Combine(AppContext.BaseDirectory, configuredRoot);

                string legacyRoot = Path.GetFullPath(configuredRoot);
                string sharedRoot = GetThumbnailCacheFolder();

                if (string.Equals(legacyRoot, sharedRoot, StringComparison.OrdinalIgnoreCase))
                    return null;

                string syncId = record.SourceAndAssets?.Source?.FileName;
                if (string.IsNullOrWhiteSpace(syncId))
                    return null;

                syncId = Path.GetFileName(syncId.Trim());
                if (string.IsNullOrWhiteSpace(syncId))
                    return null;

                return Path.Combine(legacyRoot, syncId, _runtimeSettings.ProvenanceFolderName, _runtimeSettings.MapImageFileName);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Expresses a map path relative to the thumbnail cache folder. With cache
        /// "C:\Cache\GoogleMap" and map "C:\Cache\GoogleMap\ABC\Prov\Map.png" the result is
        /// "ABC\Prov\Map.png". A path outside the cache comes back with ".." segments, or unchanged
        /// if it is on another drive.
        /// </summary>
        private string GetRelativeThumbnailPath(string year3MapPath)
        {
            string collectionRoot = GetThumbnailCacheFolder();

            string fullMapPath = Path.GetFullPath(year3MapPath);

            string relativePath = Path.GetRelativePath(collectionRoot, fullMapPath);

            return relativePath.Replace(
                Path.AltDirectorySeparatorChar,
                Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Blank input is returned as is. Otherwise the provider resolves the path against the
        /// images folder and the thumbnail cache, and the original string is used when it returns
        /// null.
        /// </summary>
        private string ResolveImagePath(string mapImagePath)
        {
            if (string.IsNullOrWhiteSpace(mapImagePath))
            {
                return mapImagePath;
            }

            return CollectionDataPathProvider.ResolvePath(
                       mapImagePath,
                       CollectionDataPathProvider.ImagesFolder,
                       GetThumbnailCacheFolder()) ?? mapImagePath;
        }

        /// <summary>
        /// Copies the image only when the source exists and the destination does not, and never
        /// overwrites. Identical paths (compared case-insensitively) are skipped, and the
        /// destination folder is created first. Every failure is swallowed, so callers must check
        /// File.Exists afterwards.
        /// </summary>
        private static void CopyMapImageIfMissing(string sourcePath, string destinationPath)
        {
            try
            {
                string sourceFull = Path.GetFullPath(sourcePath);
                string destinationFull = Path.GetFullPath(destinationPath);

                if (string.Equals(sourceFull, destinationFull, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                if (!File.Exists(sourceFull) || File.Exists(destinationFull))
                {
                    return;
                }

                string destinationDirectory = Path.GetDirectoryName(destinationFull);

                if (!string.IsNullOrWhiteSpace(destinationDirectory))
                {
                    Directory.CreateDirectory(destinationDirectory);
                }

                File.Copy(sourceFull, destinationFull, overwrite: false);
            }
            catch
            {
                // Optional map caching only.
            }
        }

        /// <summary>
        /// Reads the file fully into memory and copies it into a new Bitmap. An image from
        /// Image.FromStream needs its stream for its whole life, so the copy lets both the stream
        /// and the source image be disposed, and the file is not left locked.
        /// </summary>
        private static void LoadImageFromFile(
            PictureBox pictureBox,
            string imagePath)
        {
            ClearPictureImage(pictureBox);

            using MemoryStream imageStream =
                new(File.ReadAllBytes(imagePath));

            using Image sourceImage =
                Image.FromStream(imageStream);

            pictureBox.Image = new Bitmap(sourceImage);
        }
        /// <summary>
        /// Detaches the image before disposing it, so the picture box never keeps a reference to a
        /// disposed image while painting.
        /// </summary>
        private static void ClearPictureImage(PictureBox pictureBox)
        {
            if (pictureBox.Image == null)
            {
                return;
            }

            Image oldImage = pictureBox.Image;

            pictureBox.Image = null;

            oldImage.Dispose();
        }
        /// <summary>
        /// Makes exactly one of the two map surfaces visible and on top. The layer and browser
        /// buttons follow the web view, then the layout is redone.
        /// </summary>
        private void SetMapVisibility(bool showPictureBox)
        {
            pic_Map.Visible = showPictureBox;
            webViewMap.Visible = !showPictureBox;

            if (showPictureBox)
            {
                pic_Map.BringToFront();
            }
            else
            {
                webViewMap.BringToFront();
            }

            // The browser-only controls should not wash over a saved Map.png.
            btn_Layer.Visible = webViewMap.Visible;
            btn_OpenBrowser.Visible = webViewMap.Visible;
            UpdateLayout();
        }

        /// <summary>
        /// Layout is skipped while the section is collapsed or animating, since the client size is
        /// not final then.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);

            if (IsSectionCollapsed || IsCollapseTransition)
                return;

            UpdateLayout();
        }

        /// <summary>
        /// Picks one of three layouts: the enhanced embedded layout when its UI is initialised,
        /// otherwise compact mode, otherwise the classic layout below. The classic layout has one
        /// top row of latitude, longitude and buttons, a wrapping status line, and the map filling
        /// the rest.
        /// </summary>
        private void UpdateLayout()
        {
            if (IsDisposed)
                return;

            if (_enhancedMapUiInitialized)
            {
                LayoutEnhancedEmbeddedLayout();
                return;
            }

            if (_isCompactMode)
            {
                ApplyCompactLayout();
                return;
            }

            pic_Map.BorderStyle = BorderStyle.None;

            // For example, with Pad 8 and a client width of 600, contentWidth is 584 unless
            // MinimumContentWidth is larger.
            int contentWidth = Math.Max(_runtimeSettings.MinimumContentWidth, ClientSize.Width - _runtimeSettings.Pad * 2);
            int x0 = _runtimeSettings.Pad;
            int y = _runtimeSettings.Pad;

            lbl_Lat.Location = new Point(x0, y + _runtimeSettings.LabelYOffset);
            val_Lat.Location = new Point(x0 + _runtimeSettings.LatLabelToValueX, y);
            val_Lat.Width = _runtimeSettings.LatValueWidth;

            // Each control is placed relative to the right edge of the previous one, so changing
            // one width shifts everything after it.
            int x1 = val_Lat.Right + _runtimeSettings.LatLngGap;
            lbl_Lng.Location = new Point(x1, y + _runtimeSettings.LabelYOffset);
            val_Lng.Location = new Point(x1 + _runtimeSettings.LngLabelToValueX, y);
            val_Lng.Width = _runtimeSettings.LngValueWidth;

            int x2 = val_Lng.Right + _runtimeSettings.ButtonsLeftGap;
            btn_EditCoordinates.Location = new Point(x2, y + _runtimeSettings.ButtonTopOffset);
            btn_EditCoordinates.Size = new Size(_runtimeSettings.EditCoordinatesButtonWidth, _runtimeSettings.RowH + _runtimeSettings.ButtonHeightExtra);
            btn_EditCoordinates.Visible = true;
            btn_EditCoordinates.Text = _editingCoordinates ? _runtimeSettings.DoneCoordinatesButtonText : _runtimeSettings.EditCoordinatesButtonText;

            x2 = btn_EditCoordinates.Right + _runtimeSettings.BetweenButtonsGap;
            btn_Layer.Location = new Point(x2, y + _runtimeSettings.ButtonTopOffset);
            btn_Layer.Size = new Size(_runtimeSettings.LayerButtonWidth, _runtimeSettings.RowH + _runtimeSettings.ButtonHeightExtra);
            btn_Layer.Visible = webViewMap.Visible;
            btn_Layer.Text = GetLayerButtonText(_layerMode);

            x2 = btn_Layer.Right + _runtimeSettings.BetweenButtonsGap;
            btn_OpenBrowser.Location = new Point(x2, y + _runtimeSettings.ButtonTopOffset);
            btn_OpenBrowser.Size = new Size(_runtimeSettings.BrowserButtonWidth, _runtimeSettings.RowH + _runtimeSettings.ButtonHeightExtra);
            btn_OpenBrowser.Visible = webViewMap.Visible;

            y = y + _runtimeSettings.RowH + _runtimeSettings.TopRowBottomGap;

            lbl_Status.Location = new Point(x0, y);
            // A maximum height of 0 means no height limit, so the status text wraps at the content
            // width and grows downward.
            lbl_Status.MaximumSize = new Size(contentWidth, 0);
            lbl_Status.Size = lbl_Status.PreferredSize;
            y = y + lbl_Status.Height + _runtimeSettings.StatusBottomGap;

            // With Pad 8, a client height of 400 and the map starting at y 70, mapH is 322 unless
            // MinimumMapHeight is larger. Both surfaces share these bounds.
            int mapH = Math.Max(_runtimeSettings.MinimumMapHeight, ClientSize.Height - y - _runtimeSettings.Pad);
            pic_Map.Location = new Point(x0, y);
            pic_Map.Size = new Size(contentWidth, mapH);
            webViewMap.Location = pic_Map.Location;
            webViewMap.Size = pic_Map.Size;

            lbl_TitleOverlay.Visible = false;

            SetCoordinateControlsVisible(true);
        }

        /// <summary>
        /// Compact mode stretches both surfaces over the whole client area and hides every input,
        /// leaving only the title overlay across the top.
        /// </summary>
        private void ApplyCompactLayout()
        {
            SetCoordinateControlsVisible(false);

            Rectangle rect = ClientRectangle;

            pic_Map.BorderStyle = BorderStyle.None;

            pic_Map.Bounds = rect;
            webViewMap.Bounds = rect;

            if (webViewMap.Visible)
                webViewMap.BringToFront();
            else
                pic_Map.BringToFront();

            btn_EditCoordinates.Visible = false;

            btn_Layer.Visible = false;
            btn_OpenBrowser.Visible = false;

            lbl_TitleOverlay.Visible = true;
            lbl_TitleOverlay.Width = rect.Width;
            lbl_TitleOverlay.Location = new Point(0, 0);
            lbl_TitleOverlay.BringToFront();
        }

        /// <summary>
        /// The layer and browser buttons appear only when the web view is visible as well.
        /// </summary>
        private void SetCoordinateControlsVisible(bool visible)
        {
            lbl_Lat.Visible = visible;
            val_Lat.Visible = visible;
            lbl_Lng.Visible = visible;
            val_Lng.Visible = visible;
            lbl_Status.Visible = visible;
            btn_EditCoordinates.Visible = visible;
            btn_Layer.Visible = visible && webViewMap.Visible;
            btn_OpenBrowser.Visible = visible && webViewMap.Visible;
        }

        /// <summary>
        /// WinForms does not pass mouse enter and leave events up to the parent, so every
        /// descendant is hooked in addition to the control itself. Calling this more than once
        /// subscribes the handlers again.
        /// </summary>
        private void HookHoverEvents()
        {
            foreach (Control child in Controls)
            {
                HookHoverHandlers(child);
            }

            MouseEnter += OnHoverEntered;
            MouseLeave += OnHoverExited;
            _hoverCheckTimer.Tick += OnHoverCheckTick;
        }

        private void HookHoverHandlers(Control control)
        {
            control.MouseEnter += OnHoverEntered;
            control.MouseLeave += OnHoverExited;

            foreach (Control child in control.Controls)
            {
                HookHoverHandlers(child);
            }
        }

        /// <summary>
        /// Stop followed by Start restarts the full interval instead of continuing the running
        /// countdown.
        /// </summary>
        private void RestartHoverTimer()
        {
            _hoverCheckTimer.Stop();
            _hoverCheckTimer.Start();
        }

        /// <summary>
        /// Converts the screen cursor position to client coordinates; a hidden control never counts
        /// as containing the cursor.
        /// </summary>
        private bool IsCursorInsideControl()
        {
            if (!Visible)
                return false;

            Point p = PointToClient(Cursor.Position);
            return ClientRectangle.Contains(p);
        }

        /// <summary>
        /// When hover fullscreen is off, hovering only ever takes the control out of compact mode.
        /// When it is on, the control is compact exactly while not hovered, and layout and repaint
        /// run only when that state changes.
        /// </summary>
        private void SetHovering(bool hover)
        {
            _isHovering = hover;

            if (!_hoverFullscreenEnabled)
            {
                if (_isCompactMode)
                {
                    _isCompactMode = false;
                    UpdateLayout();
                    Invalidate();
                }

                return;
            }

            bool compact = !_isHovering;

            if (_isCompactMode == compact)
                return;

            _isCompactMode = compact;
            UpdateLayout();
            Invalidate();
        }

        /// <summary>
        /// Stops the hover timer and restores the full layout with every coordinate control shown.
        /// </summary>
        private void DisableHoverFullscreen()
        {
            _hoverFullscreenEnabled = false;
            _hoverCheckTimer.Stop();

            _isCompactMode = false;

            SetCoordinateControlsVisible(true);
            UpdateLayout();
            Invalidate();
        }

        /// <summary>
        /// Builds the Leaflet page with string.Format, so literal braces in the CSS and script are
        /// doubled. {0} shows the location toolbar only in site context. {1} and {2} are the start
        /// coordinates, {3} the zoom and {4} the initial layer, where the script recognises
        /// "terrain" and "sat" and treats any other value as the street map. {5} prefixes click
        /// messages, {6} to {11} pair the host's layer messages with layer keys, and {12} turns on
        /// locating the user 250 ms after load.
        /// </summary>
        private string BuildMapHtml(double lat, double lng, int zoom, string layerMode, bool autoLocateCurrentUser)
        {
            // Invariant formatting keeps a dot as the decimal mark. A comma from a culture such as
            // de-DE would split the JavaScript array literal into extra elements.
            string initialLatitude = lat.ToString(System.Globalization.CultureInfo.InvariantCulture);
            string initialLongitude = lng.ToString(System.Globalization.CultureInfo.InvariantCulture);

            return string.Format(@"
<!DOCTYPE html>
<html>
<head>
<meta charset='utf-8' />
<meta name='viewport' content='width=device-width, initial-scale=1' />
<meta name='referrer' content='strict-origin-when-cross-origin' />
<link rel='stylesheet' href='https://unpkg.com/leaflet@1.9.4/dist/leaflet.css' />
<style>
  html, body, #map {{ height:100%; width:100%; margin:0; padding:0; }}
  .fc-location-tools {{ position:absolute; z-index:1000; top:12px; left:52px; display:{0}; gap:6px; }}
  .fc-location-tools button {{ border:1px solid #777; border-radius:4px; background:#fff; color:#222; padding:7px 10px; font:600 13px 'Segoe UI', sans-serif; box-shadow:0 1px 4px rgba(0,0,0,.22); cursor:pointer; }}
  .fc-location-tools button:hover {{ background:#f5f5f5; }}
</style>
</head>
<body>
<div id='map'></div>
<div class='fc-location-tools'>
  <button id='fcMyLocation' type='button' title='Center the map on your current Windows location'>◎ My location</button>
  <button id='fcUsePosition' type='button' title='Save the marker position as this Site location'>Use marker as Site</button>
</div>

<script src='https://unpkg.com/leaflet@1.9.4/dist/leaflet.js'></script>
<script>
(function() {{
  try {{
    if (typeof L === 'undefined') {{
      throw new Error('Leaflet not loaded (L is undefined).');
    }}

    const map = L.map('map').setView([{1}, {2}], {3});

    const layerMap = L.tileLayer('https://{{s}}.tile.openstreetmap.org/{{z}}/{{x}}/{{y}}.png', {{
      maxZoom: 20,
      attribution: '&copy; OpenStreetMap'
    }});

    const layerTerrain = L.tileLayer('https://{{s}}.tile.opentopomap.org/{{z}}/{{x}}/{{y}}.png', {{
      maxZoom: 17,
      attribution: 'Map data: © OpenStreetMap contributors, SRTM | Map style: © OpenTopoMap (CC-BY-SA)'
    }});

    const layerSat = L.tileLayer('https://server.arcgisonline.com/ArcGIS/rest/services/World_Imagery/MapServer/tile/{{z}}/{{y}}/{{x}}', {{
      maxZoom: 19,
      attribution: 'Tiles © Esri'
    }});

    function applyLayer(name) {{
      if (map.hasLayer(layerMap)) map.removeLayer(layerMap);
      if (map.hasLayer(layerTerrain)) map.removeLayer(layerTerrain);
      if (map.hasLayer(layerSat)) map.removeLayer(layerSat);

      if (name === 'terrain') map.addLayer(layerTerrain);
      else if (name === 'sat') map.addLayer(layerSat);
      else map.addLayer(layerMap);
    }}

    applyLayer('{4}');

    let marker = L.marker([{1}, {2}]).addTo(map);
    let markerPosition = {{ lat: {1}, lng: {2} }};

    function postHost(message) {{
      if (window.chrome && window.chrome.webview)
        window.chrome.webview.postMessage(message);
    }}

    function locateCurrentUser() {{
      if (!navigator.geolocation) {{
        postHost('LOCATION_ERROR|Windows location services are not available.');
        return;
      }}

      navigator.geolocation.getCurrentPosition(function(position) {{
        const la = position.coords.latitude;
        const ln = position.coords.longitude;
        markerPosition = {{ lat: la, lng: ln }};
        marker.setLatLng([la, ln]);
        map.setView([la, ln], Math.max(map.getZoom(), 13));
        postHost('CURRENT_LOCATION|' + la.toFixed(6) + '|' + ln.toFixed(6) + '|' + (position.coords.accuracy || 0).toFixed(0));
      }}, function(error) {{
        postHost('LOCATION_ERROR|' + (error && error.message ? error.message : 'Permission denied or location unavailable.'));
      }}, {{ enableHighAccuracy: true, timeout: 8000, maximumAge: 300000 }});
    }}

    document.getElementById('fcMyLocation').addEventListener('click', locateCurrentUser);
    document.getElementById('fcUsePosition').addEventListener('click', function() {{
      postHost('USE_POSITION|' + markerPosition.lat.toFixed(6) + '|' + markerPosition.lng.toFixed(6));
    }});

    map.on('click', function(e) {{
      const la = e.latlng.lat;
      const ln = e.latlng.lng;
      marker.setLatLng(e.latlng);
      markerPosition = {{ lat: la, lng: ln }};

      if (window.chrome && window.chrome.webview) {{
        window.chrome.webview.postMessage('{5}' + la.toFixed(6) + '|' + ln.toFixed(6));
      }}
    }});

    if (window.chrome && window.chrome.webview) {{
      window.chrome.webview.addEventListener('message', function(ev) {{
        const msg = ev.data;
        if (msg === '{6}') applyLayer('{7}');
        if (msg === '{8}') applyLayer('{9}');
        if (msg === '{10}') applyLayer('{11}');
      }});
    }}

    if ({12}) {{
      setTimeout(locateCurrentUser, 250);
    }}
  }} catch (err) {{
    const msg = (err && err.message) ? err.message : String(err);
    document.body.innerHTML = '<pre style=""padding:12px;white-space:pre-wrap"">MAP ERROR:\n' + msg + '</pre>';

    if (window.chrome && window.chrome.webview) {{
      window.chrome.webview.postMessage('JS_ERROR|' + msg);
    }}
  }}
}})();
</script>
</body>
</html>",
                IsSiteMapContext ? "flex" : "none",
                initialLatitude,
                initialLongitude,
                zoom,
                layerMode,
                _runtimeSettings.MapClickPrefix,
                _runtimeSettings.SetLayerMapMessage,
                _runtimeSettings.LayerMapKey,
                _runtimeSettings.SetLayerTerrainMessage,
                _runtimeSettings.LayerTerrainKey,
                _runtimeSettings.SetLayerSatelliteMessage,
                _runtimeSettings.LayerSatelliteKey,
                autoLocateCurrentUser ? "true" : "false");
        }

        /// <summary>
        /// Succeeds only when both parts parse and both fall inside the configured latitude and
        /// longitude bounds. The bounds are inclusive and come from runtime settings, not fixed
        /// constants.
        /// </summary>
        private bool TryParseCoordinatePair(string latText, string lngText, out double lat, out double lng)
        {
            bool latOk = TryParseCoordinate(latText, out lat);
            bool lngOk = TryParseCoordinate(lngText, out lng);

            if (!latOk || !lngOk)
                return false;

            if (lat < _runtimeSettings.MinimumLatitude || lat > _runtimeSettings.MaximumLatitude)
                return false;

            if (lng < _runtimeSettings.MinimumLongitude || lng > _runtimeSettings.MaximumLongitude)
                return false;

            return true;
        }

        /// <summary>
        /// Tries three readings in order: invariant, then the current culture, then commas replaced
        /// by dots. Under en-US, "19,4326" fails the first two because NumberStyles.Float allows no
        /// group separator, and the third reading gives 19.4326. Under de-DE the current-culture
        /// attempt already gives 19.4326. Null and surrounding whitespace are handled by the trim.
        /// </summary>
        private static bool TryParseCoordinate(string text, out double value)
        {
            string t = (text ?? string.Empty).Trim();

            // allow both comma and dot
            if (double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value))
                return true;
            if (double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out value))
                return true;

            // last resort: replace comma with dot
            if (t.Contains(',') && double.TryParse(t.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value))
                return true;

            // Makes the failure result zero explicitly, whichever parse attempt ran last.
            value = 0;
            return false;
        }
    }
}
