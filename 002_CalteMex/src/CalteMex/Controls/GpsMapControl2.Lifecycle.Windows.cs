/*
 * Produces a static map image and compact cached thumbnail for the loaded specimen's GPS
 * coordinates. A caller-supplied map file is only compacted; otherwise a native 640x400 render is
 * saved as PNG, and if that fails the WebView2 map is loaded and written to the same path. After
 * each await the code re-checks that Model is still the same record, so results that arrive after
 * the user switches records are dropped. The finally block releases the background-generation
 * claim only for the record that holds it, then chooses between the interactive and static views.
 */
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.UI;

namespace CalteMex.Controls
{
    public partial class GpsMapControl2 : WinFormsMdiPrototype.SectionEditorControlBase<CalteMex.Entities.MuseumSpecimenRecord, CalteMex.Entities.GpsCoordinates>, ISaveRequestingEditor<CalteMex.Entities.MuseumSpecimenRecord>, IJsonSectionEditor<CalteMex.Entities.MuseumSpecimenRecord>
    {
        // 1. Define the class at the class level
        private class GenerationContext
        {
            /// <summary>
            /// Holds the coordinates object, identity key and both paths so the try, catch and
            /// finally blocks share one set of values; outputPath stays null when a source file is
            /// used.
            /// </summary>
            public GpsCoordinates gps;
            public string target;
            public string outputPath;
            public string sourceMapPath;
        }

        /// <summary>
        /// ConfigureAwait(true) on each await resumes on the captured context, so controls and the
        /// model are touched from the same thread that called this.
        /// </summary>
        private async Task GenerateMapThumbnailAsync(MuseumSpecimenRecord record, string sourceMapPath)
        {
            var ctx = new GenerationContext();
            ctx.sourceMapPath = sourceMapPath;

            try
            {
                // lat and lng are usable below because getting past this check means
                // TryReadCoordinates ran and returned true.
                if (this.Model != record || (record.Provenance?.GpsCoordinates == null || !TryReadCoordinates(record, out var lat, out var lng)))
                {
                    return;
                }

                ctx.gps = record.Provenance.GpsCoordinates;
                ctx.target = GetGpsIdentityKey();

                // An existing caller-supplied image skips rendering entirely; it is compacted into
                // the cache and the method returns whether or not that works.
                if (!string.IsNullOrWhiteSpace(ctx.sourceMapPath) && File.Exists(ctx.sourceMapPath))
                {
                    // Move the copy task to the background
                    var thumbPath = await Task.Run(() => CreateCompactCachedMapThumbnailFile(ctx.sourceMapPath, ctx.target)).ConfigureAwait(true);

                    // Re-checked after the background copy, since the user may have moved to
                    // another record; a stale result is neither stored nor shown.
                    if (this.Model == record)
                    {
                        if (!string.IsNullOrWhiteSpace(thumbPath))
                        {
                            ctx.gps.ThumbnailFile = thumbPath;
                            QueueAutoSave(false);
                            PublishGpsMapThumbnailChanged(ctx.sourceMapPath);
                            ShowNoMapSelectedMessage();
                            lbl_Status.Text = "Google Map thumbnail generated in the background.";
                        }
                        else
                        {
                            // An empty thumbnail path means the compact copy failed, so the full
                            // source image is shown and the model is not changed.
                            LoadImageFromFile(pic_Map, ctx.sourceMapPath);
                            ShowNoMapSelectedMessage();
                            lbl_Status.Text = "Selected Google Map image displayed; compact thumbnail could not be saved.";
                        }
                    }

                    return;
                }

                _currentLat = lat; _currentLng = lng;

                // Prepare metadata on the UI thread
                ctx.outputPath = ResolveThumbnailPath(record);
                if (string.IsNullOrWhiteSpace(ctx.outputPath))
                {
                    throw new InvalidOperationException("Unable to determine the Google Map cache path for this record.");
                }

                // Native renderer (no WebView2)
                using (var bmp = await GoogleMapThumbnailRenderer.RenderAsync(lat, lng, _fixedZoom, new Size(640, 400)).ConfigureAwait(true))
                {
                    // A null bitmap or failed PNG save triggers the WebView2 fallback: the control
                    // gets a handle, the method yields once to the message loop, then the browser
                    // and local server are started before the map HTML is built, loaded and
                    // written to outputPath.
                    if (bmp == null || !GoogleMapThumbnailRenderer.TrySavePng(bmp, ctx.outputPath))
                    {
                        LayoutMapControls();
                        if (!webViewMap.IsHandleCreated)
                        {
                            webViewMap.CreateControl();
                        }
                        await Task.Yield();
                        await InitializeWebViewAsync();
                        await StartMapServerAsync();
                        // Any layer mode other than Terrain or Satellite uses the plain map key.
                        var viewerKey = _layerMode == MapLayerMode.Terrain ? _runtimeSettings.LayerTerrainKey : _layerMode == MapLayerMode.Satellite ? _runtimeSettings.LayerSatelliteKey : _runtimeSettings.LayerMapKey;
                        _currentMapHtml = BuildMapHtml(_currentLat, _currentLng, _fixedZoom, viewerKey, false);
                        await RefreshMapPreviewAsync();
                        await LoadMapAsync();
                        if (Model != record) return;
                        await WriteMapFileAsync(ctx.outputPath);
                    }

                    // Reached from both the native and fallback paths; a record switch during
                    // either render leaves the model untouched.
                    if (Model != record) return;

                    if (Model == record)
                    {
                        // Image receives a storage-normalized form of the full-size file, while
                        // ThumbnailFile later receives the compact copy; both sit on the same
                        // GpsCoordinates instance.
                        ctx.gps.Image = CollectionDataPathProvider.NormalizeForStorage(ctx.outputPath);

                        // The flag is held true only while the text is assigned and is cleared in
                        // finally even if the assignment throws.
                        this._suppressCoordEvents = true;
                        try { val_MapImage.Text = ctx.gps.Image; } finally { this._suppressCoordEvents = false; }

                        // Move the copy task to the background
                        var thumbPath = await Task.Run(() => CreateCompactCachedMapThumbnailFile(ctx.outputPath, ctx.target)).ConfigureAwait(true);

                        // Unlike the source-file branch, a failed compact copy here is an error;
                        // the throw lands in the catch below, which then looks for a fallback
                        // image.
                        if (string.IsNullOrWhiteSpace(thumbPath))
                        {
                            throw new InvalidOperationException("The Google Map image was generated, but the compact thumbnail could not be saved.");
                        }

                        ctx.gps.ThumbnailFile = thumbPath;

                        QueueAutoSave(false);
                        ShowNoMapSelectedMessage();

                        // Display the high-res image we used for rendering, not the compact copy.
                        if (!_isEnhancedMapFullscreen)
                        {
                            // Skipped while the enhanced map is fullscreen, where the finally
                            // block may keep the interactive view instead.
                            PublishGpsMapThumbnailChanged(ctx.outputPath);
                        }

                        lbl_Status.Text = "Google Map thumbnail generated in the background.";
                        UpdateLayout();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are reported only if the record is still loaded; otherwise they are
                // dropped without a message.
                if (this.Model == record)
                {
                    string fallbackPath = null;
                    // Fallback order is the supplied source file, then the recorded Image path
                    // resolved through ResolveImagePath; resolution errors are swallowed so the
                    // general message below still appears.
                    if (!string.IsNullOrWhiteSpace(ctx.sourceMapPath) && File.Exists(ctx.sourceMapPath))
                    {
                        fallbackPath = ctx.sourceMapPath;
                    }
                    else
                    {
                        var recordedImage = record.Provenance?.GpsCoordinates?.Image;
                        if (!string.IsNullOrWhiteSpace(recordedImage))
                        {
                            try
                            {
                                var resolved = ResolveImagePath(recordedImage);
                                if (File.Exists(resolved))
                                {
                                    fallbackPath = resolved;
                                }
                            }
                            catch
                            {
                                // Ignore and show the error status below.
                            }
                        }
                    }

                    if (fallbackPath != null)
                    {
                        try
                        {
                            // A fallback image that fails to load replaces the status text with
                            // the loading error instead of the original one.
                            LoadImageFromFile(pic_Map, fallbackPath);
                            ShowNoMapSelectedMessage();
                            lbl_Status.Text = $"Selected Google Map image displayed (thumbnail cache unavailable: {ex.Message}).";
                        }
                        catch (Exception imageEx)
                        {
                            lbl_Status.Text = $"Unable to load selected map image: {imageEx.Message}";
                        }
                    }
                    else
                    {
                        // With no image to show, the same error also goes to the enhanced no-image
                        // label when that label exists.
                        lbl_Status.Text = $"Google Map thumbnail unavailable. Check network access and map cache permissions. Details: {ex.Message}";
                        if (_lblEnhancedNoImage != null)
                        {
                            _lblEnhancedNoImage.Text = $"Google Map thumbnail unavailable. Check network access and map cache permissions. {ex.Message}";
                        }
                    }

                    UpdateMapVisibility();
                }
            }
            finally
            {
                // Clear the busy claim before refreshing visibility.
                var ownsGenerationGate = ReferenceEquals(_backgroundMapGenerationRecord, record);
                if (ownsGenerationGate)
                {
                    _backgroundMapGenerationRecord = null;
                    _backgroundMapGenerationInProgress = false;
                }

                // View switching also requires ownership, so an outdated call cannot flip the
                // visible map.
                if (this.Model == record && ownsGenerationGate)
                {
                    // Both coordinate fields must parse as a valid pair to keep the WebView; the
                    // parsed values themselves are discarded.
                    if (_isEnhancedMapFullscreen
                        && TryParseCoordinatePair(val_Lat.Text, val_Lng.Text, out _, out _))
                    {
                        // Keep the interactive map selected when fullscreen opened
                        // while thumbnail generation was still running.
                        _interactiveModeActive = true;
                        pic_Map.Visible = false;
                        webViewMap.Visible = true;
                        btn_Layer.Visible = true;
                        btn_OpenBrowser.Visible = true;
                        webViewMap.BringToFront();
                    }
                    else
                    {
                        _interactiveModeActive = false;
                        webViewMap.Visible = false;
                        pic_Map.Visible = true;
                        btn_Layer.Visible = false;
                        btn_OpenBrowser.Visible = false;
                        // pic_Map is brought forward only when it actually has an image to show.
                        if (pic_Map.Image != null)
                        {
                            pic_Map.BringToFront();
                        }
                    }

                    UpdateMapVisibility();
                }
            }
        }

        /// <summary>
        /// Pre-order walk: each child is yielded before its own descendants, and recursion goes as
        /// deep as the control tree is nested.
        /// </summary>
        private static IEnumerable<Control> EnumerateDescendants(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (var nested in EnumerateDescendants(child))
                {
                    yield return nested;
                }
            }
        }

        /// <summary>
        /// Yields exactly two URLs: the map script first, then one tile URL for the current layer,
        /// with the street tile for any mode other than Terrain or Satellite.
        /// </summary>
        private IEnumerable<string> GetMapResourceUrls()
        {
            yield return "https://unpkg.com/leaflet@1.9.4/dist/leaflet.js";
            yield return _layerMode switch
            {
                MapLayerMode.Terrain => "https://tile.opentopomap.org/0/0/0.png",
                MapLayerMode.Satellite => "https://server.arcgisonline.com/ArcGIS/rest/services/World_Imagery/MapServer/tile/0/0/0",
                _ => "https://tile.openstreetmap.org/0/0/0.png"
            };
        }
    }
}
