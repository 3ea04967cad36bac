/*
 * Loads and refreshes a WebView2 map editor for a specimen's GPS coordinates.
 * LoadInteractiveMapAsync picks a start position and then initializes WebView2. It then starts a
 * local map server, chooses the tile key for the current layer mode, builds the map HTML and
 * refreshes the preview. WaitForVisibleMapTilesAsync polls the page until Leaflet reports its
 * tiles are loaded. WriteHttpResponseAsync writes raw HTTP/1.1 responses onto a client socket
 * stream. ReloadOrExitFullscreenAsync either leaves fullscreen or calls SaveMapAsync.
 */
using System;
using CalteMex;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using CalteMex.Entities;
using WinFormsMdiPrototype;

namespace CalteMex.Controls
{
    /// <summary>
    /// WebView2-backed map editor for GPS coordinates attached to Museum Specimens.
    /// </summary>
    public partial class GpsMapControl2 : SectionEditorControlBase<MuseumSpecimenRecord, GpsCoordinates>, ISaveRequestingEditor<MuseumSpecimenRecord>, IJsonSectionEditor<MuseumSpecimenRecord>
    {
        /// <summary>
        /// In fullscreen this only exits fullscreen and skips SaveMapAsync; otherwise SaveMapAsync
        /// resumes on the captured context, so later code stays on the UI thread.
        /// </summary>
        private async Task ReloadOrExitFullscreenAsync()
        {
            if (this._isEnhancedMapFullscreen)
            {
                this.ExitFullscreen();
                return;
            }
            await this.SaveMapAsync().ConfigureAwait(true);
        }
        /// <summary>
        /// Initializes local state and calls the shared map initializer after the WebView2 control is available.
        /// </summary>
        private async Task LoadInteractiveMapAsync()
        {
            double lat;
            double lng;
            bool allowMarkerForScreenCenterMapFallback;
            // The start position comes from the first source that succeeds: the model's
            // coordinates, then the last Site position (Site context only), then the lat/lng text
            // boxes; if none succeeds, _currentLat and _currentLng keep their earlier values.
            if (Model != null && TryReadCoordinates(Model, out lat, out lng))
            {
                this._currentLat = lat;
                this._currentLng = lng;
                allowMarkerForScreenCenterMapFallback = false;
            }
            else if (IsSiteMapContext && this.TryLoadSiteMapPosition(out lat, out lng, out var zoom))
            {
                this._currentLat = lat;
                this._currentLng = lng;
                // The stored zoom replaces _fixedZoom only when one was saved.
                if (zoom.HasValue)
                {
                    this._fixedZoom = zoom.Value;
                }
                lbl_Status.Text = "Map centered on the last Site position. Choose a point to save this Site's coordinates.";
                allowMarkerForScreenCenterMapFallback = false;
            }
            else if (TryParseCoordinatePair(val_Lat.Text, val_Lng.Text, out lat, out lng))
            {
                this._currentLat = lat;
                this._currentLng = lng;
                // Only text-box or missing coordinates allow the screen-center marker fallback,
                // and only in Site context.
                allowMarkerForScreenCenterMapFallback = IsSiteMapContext;
            }
            else
            {
                allowMarkerForScreenCenterMapFallback = IsSiteMapContext;
            }
            // WebView2 and the map server are started before the HTML is built, so the preview
            // refresh has both ready.
            await this.InitializeWebViewAsync();
            await this.StartMapServerAsync();
            string mapKey;
            switch (this._layerMode)
            {
                case MapLayerMode.Terrain:
                    mapKey = this._runtimeSettings.LayerTerrainKey;
                    break;
                case MapLayerMode.Satellite:
                    mapKey = this._runtimeSettings.LayerSatelliteKey;
                    break;
                // Map mode and any unlisted value fall back to LayerMapKey.
                default:
                    mapKey = this._runtimeSettings.LayerMapKey;
                    break;
            }
            string currentLayerKey = mapKey;
            this._currentMapHtml = BuildMapHtml(this._currentLat, this._currentLng, this._fixedZoom, currentLayerKey, allowMarkerForScreenCenterMapFallback);
            await this.RefreshMapPreviewAsync();
        }

        /// <summary>
        /// Waits briefly while the generated Leaflet page finishes writing visible tiles to WebView2.
        /// A plain DOM/setView probe can detect map state before the screenshot has painted those tiles.
        /// </summary>
        private async Task WaitForVisibleMapTilesAsync()
        {
            if (this.webViewMap.CoreWebView2 == null)
            {
                return;
            }
            // The first wait is never shorter than 250 ms: a setting of 100 waits 250 ms, while
            // 600 waits 600 ms.
            await Task.Delay(Math.Max(250, this._runtimeSettings.MapCaptureDelayMs));
            // Polls up to EnhancedMargin times, 250 ms apart, and returns quietly after the last
            // attempt even if tiles never finished.
            for (int attempt = 0; attempt < EnhancedMargin; attempt++)
            {
                try
                {
                    string? readyJson = await this.webViewMap.CoreWebView2.ExecuteScriptAsync(
                        "(function(){var map=document.querySelector('.leaflet-container');"
                        + "var tiles=document.querySelectorAll('.leaflet-tile');"
                        + "var loading=document.querySelectorAll('.leaflet-tile-loading').length;"
                        + "return !!map && tiles.length>0 && loading===0;})()");
                    // ExecuteScriptAsync returns the script result as JSON, so a boolean true
                    // arrives as the text true.
                    if (string.Equals(readyJson?.Trim(), "true", StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                }
                catch
                {
                    // A script failure ends the wait at once instead of retrying.
                    return;
                }
                await Task.Delay(250);
            }
        }
        /// <summary>
        /// Writes a small HTTP response to a client stream. The response uses
        /// "Connection: close" so each request is handled as one clear request cycle.
        /// </summary>
        private static async Task WriteHttpResponseAsync(NetworkStream stream, string status, string contentType, byte[] body, Dictionary<string, string>? headers, CancellationToken cancellationToken)
        {
            StringBuilder responseHeader = new StringBuilder();
            responseHeader.Append("HTTP/1.1 ").Append(status).Append("\r\n");
            responseHeader.Append("Content-Type: ").Append(contentType).Append("\r\n");
            // Content-Length is the body's byte count, formatted with the invariant culture so
            // digits never carry culture-specific formatting.
            responseHeader.Append("Content-Length: ").Append(body.Length.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
            responseHeader.Append("Connection: close\r\n");
            if (headers != null)
            {
                foreach (KeyValuePair<string, string> kvp in headers)
                {
                    // Extra headers are written after the fixed ones exactly as given.
                    responseHeader.Append(kvp.Key).Append(": ").Append(kvp.Value).Append("\r\n");
                }
            }
            // The empty line ends the header block, as HTTP requires before the body.
            responseHeader.Append("\r\n");
            // Encoding.ASCII replaces any non-ASCII header character with '?'.
            byte[] headerBytes = Encoding.ASCII.GetBytes(responseHeader.ToString());
            await stream.WriteAsync(headerBytes, 0, headerBytes.Length, cancellationToken);
            // An empty body sends only the headers.
            if (body.Length > 0)
            {
                await stream.WriteAsync(body, 0, body.Length, cancellationToken);
            }
            await stream.FlushAsync(cancellationToken);
        }

        /// <summary>
        /// Selects which runtime settings tile key LoadInteractiveMapAsync passes to BuildMapHtml.
        /// </summary>
        private enum MapLayerMode
        {
            Map,
            Terrain,
            Satellite
        }
    }
}
