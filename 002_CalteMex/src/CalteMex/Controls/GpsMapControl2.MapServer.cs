/*
 * Hosts the current map page on a loopback HTTP listener, points the embedded WebView2 at it, and
 * handles saving, full-screen display and printing of the map image. AcceptClientsAsync accepts
 * connections until cancelled and passes each one to HandleClientAsync on the thread pool.
 * HandleClientAsync reads a single request and answers it from _currentMapHtml, or from a page
 * built from _currentLat, _currentLng and _runtimeSettings. NavigateToCurrentMapAsync loads that
 * page and waits for completion or a timeout. The capture, full-screen and print methods switch
 * between the WebView2 and the static picture box, and keep status text, button visibility and the
 * record's GPS section in step.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using CalteMex.Collections;
using CalteMex.Entities;
using WinFormsMdiPrototype;

namespace CalteMex.Controls
{
    public partial class GpsMapControl2 : SectionEditorControlBase<MuseumSpecimenRecord, GpsCoordinates>,
        ISaveRequestingEditor<MuseumSpecimenRecord>, IJsonSectionEditor<MuseumSpecimenRecord>
    {
        /// <summary>
        /// Loops until the token is cancelled or the listener is disposed. Each accepted client
        /// runs in its own unawaited task, so a slow client never delays the next accept.
        /// </summary>
        private async Task AcceptClientsAsync(TcpListener server, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                TcpClient? client = null;

                try
                {
                    client = await server.AcceptTcpClientAsync(cancellationToken);
                    // The task is discarded, and HandleClientAsync catches its own exceptions, so
                    // nothing is left unobserved.
                    _ = Task.Run(() => HandleClientAsync(client, cancellationToken), cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Cancelling the token makes AcceptTcpClientAsync throw this, which ends the
                    // loop.
                    break;
                }
                catch (ObjectDisposedException)
                {
                    // A stopped or disposed listener also ends the loop rather than retrying.
                    break;
                }
                catch
                {
                    // Any other failure drops the connection, if one was accepted, and keeps the
                    // loop running.
                    try
                    {
                        client?.Dispose();
                    }
                    catch
                    {
                    }

                    // A failed loopback connection should not tear down the
                    // map host. A small delay keeps a bad client from spinning
                    // this loop.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    try
                    {
                        // The 100 ms pause stops a repeatedly failing accept from spinning.
                        // Cancellation during the wait throws, and the catch exits.
                        await Task.Delay(100, cancellationToken);
                    }
                    catch
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Handles one request per connection. It reads the request line, skips the headers,
        /// ignores any body, writes one response, and disposes the client and stream on exit.
        /// </summary>
        private async Task HandleClientAsync(TcpClient client, CancellationToken cancellationToken)
        {
            using TcpClient localClient = client;
            using NetworkStream stream = localClient.GetStream();
            using StreamReader reader = new StreamReader(stream, Encoding.ASCII, false, 8192, leaveOpen: true);

            try
            {
                string? requestLine = await reader.ReadLineAsync();

                // A connection that closes or sends nothing gets no response at all.
                if (string.IsNullOrWhiteSpace(requestLine))
                {
                    return;
                }

                while (true)
                {
                    string? headerLine = await reader.ReadLineAsync();

                    // ReadLineAsync returns "" at the blank line that ends the headers and null at
                    // end of stream, and either one stops the skip.
                    if (string.IsNullOrEmpty(headerLine))
                    {
                        break;
                    }
                }

                string path = GetRequestPath(requestLine);

                // Both the root and /map serve the same page, and path matching ignores case.
                if (path.Equals("/", StringComparison.OrdinalIgnoreCase) ||
                    path.Equals("/map", StringComparison.OrdinalIgnoreCase))
                {
                    // When no page HTML is cached, one is built from the stored coordinates, the
                    // fixed zoom and the configured layer key.
                    string html = string.IsNullOrWhiteSpace(_currentMapHtml)
                        ? BuildMapHtml(_currentLat, _currentLng, _fixedZoom, _runtimeSettings.LayerMapKey, false)
                        : _currentMapHtml;

                    byte[] body = Encoding.UTF8.GetBytes(html);

                    // The no-cache headers, together with the timestamp query added in
                    // NavigateToCurrentMapAsync, make each navigation fetch the current HTML.
                    Dictionary<string, string> securityHeaders =
                        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                        {
                            ["Referrer-Policy"] = "strict-origin-when-cross-origin",
                            ["Cache-Control"] = "no-store, no-cache, must-revalidate, max-age=0",
                            ["Pragma"] = "no-cache",
                            ["Expires"] = "0"
                        };

                    await WriteHttpResponseAsync(
                        stream,
                        "200 OK",
                        "text/html; charset=utf-8",
                        body,
                        securityHeaders,
                        cancellationToken);
                }
                else if (path.Equals("/favicon.ico", StringComparison.OrdinalIgnoreCase))
                {
                    // An empty 204 answers the browser's automatic icon request without raising a
                    // 404.
                    await WriteHttpResponseAsync(
                        stream,
                        "204 No Content",
                        "image/x-icon",
                        Array.Empty<byte>(),
                        null,
                        cancellationToken);
                }
                else
                {
                    // Any other path gets a plain-text 404.
                    byte[] body = Encoding.UTF8.GetBytes("Not found");

                    await WriteHttpResponseAsync(
                        stream,
                        "404 Not Found",
                        "text/plain; charset=utf-8",
                        body,
                        null,
                        cancellationToken);
                }
            }
            catch
            {
                // Ignore individual map client failures. The host remains available.
            }
        }

        /// <summary>
        /// Does nothing until the WebView2 core exists. Otherwise it navigates and waits for the
        /// first NavigationCompleted event or MapNavigationTimeoutMs, whichever comes first.
        /// </summary>
        private async Task NavigateToCurrentMapAsync()
        {
            if (webViewMap.CoreWebView2 == null)
            {
                return;
            }

            // The query carries the current UTC tick count, which differs on each call, so every
            // navigation uses a fresh URL.
            string url = new UriBuilder(
                Uri.UriSchemeHttp,
                "127.0.0.1",
                _mapServerPort)
            {
                Path = "map",
                Query = "t=" + DateTime.UtcNow.Ticks
            }.Uri.AbsoluteUri;

            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

            // Declaring the handler first lets the lambda refer to itself when it unsubscribes.
            EventHandler<CoreWebView2NavigationCompletedEventArgs> handler = null!;

            handler = (sender, e) =>
            {
                // Once the result is set, any later completion event is ignored.
                if (tcs.Task.IsCompleted)
                {
                    return;
                }

                webViewMap.CoreWebView2.NavigationCompleted -= handler;
                tcs.TrySetResult(e.IsSuccess);
            };

            webViewMap.CoreWebView2.NavigationCompleted += handler;
            webViewMap.CoreWebView2.Navigate(url);

            // The delay is not cancelled, so it runs out on its own even when navigation finishes
            // first.
            Task completed = await Task.WhenAny(
                tcs.Task,
                Task.Delay(_runtimeSettings.MapNavigationTimeoutMs));

            // On timeout the handler is removed so a late completion does nothing. The result
            // source is left incomplete.
            if (completed != tcs.Task)
            {
                try
                {
                    webViewMap.CoreWebView2.NavigationCompleted -= handler;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The pending flag is cleared first, so a queued save request counts as handled even if
        /// the capture fails.
        /// </summary>
        private async Task CaptureAndSaveInteractiveMapImageAsync()
        {
            _pendingAutoSave = false;

            try
            {
                MuseumSpecimenRecord? current = Model;

                if (current == null)
                {
                    lbl_Status.Text = _runtimeSettings.NoCurrentSpecimenText;
                    return;
                }

                string recordFolder = GetProvenanceFolderPath(current);
                string filePath = Path.Combine(recordFolder, _runtimeSettings.MapImageFileName);

                // filePath is the full local path. The section stores only the normalized form,
                // while thumbnail creation and _enhancedCurrentMapImagePath use the full path.
                await WriteMapFileAsync(filePath);

                string portablePath = CollectionDataPathProvider.NormalizeForStorage(filePath);
                GpsCoordinates? section = GetOrCreateSection();

                if (section != null)
                {
                    section.Image = portablePath;

                    // The flag keeps the programmatic text change from being treated as a
                    // coordinate edit, and finally resets it even if the assignment throws.
                    _suppressCoordEvents = true;

                    try
                    {
                        val_MapImage.Text = portablePath;
                    }
                    finally
                    {
                        _suppressCoordEvents = false;
                    }

                    // Control-bound values are read on the UI thread before the work moves to
                    // Task.Run. ConfigureAwait(true) returns to the UI thread for the section and
                    // control updates that follow.
                    PictureBox thumbnailTarget = GetThumbnailTarget();
                    string? existingThumbnailFile = section.ThumbnailFile;

                    string? thumbnailFile = await Task.Run(() =>
                        SaveGpsThumbnailFileIfNeeded(
                            current,
                            section,
                            filePath,
                            thumbnailTarget,
                            existingThumbnailFile)).ConfigureAwait(true);

                    // A blank result keeps the existing thumbnail reference.
                    if (!string.IsNullOrWhiteSpace(thumbnailFile))
                    {
                        section.ThumbnailFile = thumbnailFile;
                    }

                    // An autosave is queued only when a section exists. Without one the file is
                    // still written and success is still reported.
                    QueueAutoSave(true);
                }

                _enhancedCurrentMapImagePath = filePath;

                // Full-screen mode stays interactive with the layer and browser buttons shown.
                // Otherwise the buttons are hidden and the static view is refreshed for the
                // record.
                if (_isEnhancedMapFullscreen)
                {
                    _interactiveModeActive = true;
                    SetMapVisibility(false);
                    btn_Layer.Visible = true;
                    btn_Layer.Text = GetLayerButtonText(_layerMode);
                    btn_OpenBrowser.Visible = true;
                }
                else
                {
                    _interactiveModeActive = false;

                    btn_Layer.Visible = false;
                    btn_OpenBrowser.Visible = false;

                    RefreshMapView(current);
                    SetMapVisibility(true);
                }

                lbl_Status.Text = string.Format(
                    _runtimeSettings.AutoSaveSuccessFormat,
                    Path.GetFileName(filePath));

                UpdateLayout();
            }
            catch (Exception ex)
            {
                // Any failure, including one from writing the file, is reported in the status
                // label and not rethrown.
                lbl_Status.Text = string.Format(
                    _runtimeSettings.AutoSaveErrorFormat,
                    ex.Message);
            }
        }

        /// <summary>
        /// Re-entry is blocked by the in-progress flag and by disabling the button. The finally
        /// block clears the flag and re-enables the button unless it has been disposed.
        /// </summary>
        private async Task TryOpenLegacyMapAdvancedAsync()
        {
            if (_isEnhancedMapFullscreen || _enhancedAvailabilityCheckInProgress)
            {
                return;
            }

            _enhancedAvailabilityCheckInProgress = true;

            if (_btnEnhancedFullscreen != null)
            {
                _btnEnhancedFullscreen.Enabled = false;
            }

            try
            {
                bool parsed = TryParseCoordinatePair(
                    val_Lat.Text,
                    val_Lng.Text,
                    out double lat,
                    out double lng);

                // Visibility is set before EnterFullscreen, so full screen opens on the web view
                // for valid coordinates and on the picture box otherwise.
                _interactiveModeActive = parsed;

                pic_Map.Visible = !parsed;
                webViewMap.Visible = parsed;

                if (parsed)
                {
                    webViewMap.BringToFront();
                }

                EnterFullscreen();

                // If EnterFullscreen did not switch modes, the method stops here, and the finally
                // block still runs.
                if (!_isEnhancedMapFullscreen)
                {
                    return;
                }

                // With unparseable coordinates, full screen shows an empty panel and focus moves
                // to latitude for input.
                if (!parsed)
                {
                    ClearPictureImage(pic_Map);
                    pic_Map.Visible = false;
                    webViewMap.Visible = false;
                    ResetMapPanelLayout();
                    FocusLatitudeSafely();
                    return;
                }

                // HandleClientAsync uses these coordinates when no cached page HTML exists.
                _currentLat = lat;
                _currentLng = lng;
                _interactiveModeActive = true;

                SetMapVisibility(false);

                btn_Layer.Visible = true;
                btn_Layer.Text = GetLayerButtonText(_layerMode);
                btn_OpenBrowser.Visible = true;
                lbl_Status.Text = _runtimeSettings.InteractiveMapEnabledText;

                try
                {
                    // Load failures are shown through ShowServiceError, so the layout reset below
                    // still runs.
                    await LoadInteractiveMapAsync().ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    ShowServiceError("Google Map could not be opened: " + ex.Message);
                }

                ResetMapPanelLayout();
            }
            finally
            {
                _enhancedAvailabilityCheckInProgress = false;

                if (_btnEnhancedFullscreen != null &&
                    !_btnEnhancedFullscreen.IsDisposed)
                {
                    _btnEnhancedFullscreen.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Prints a screenshot of the WebView2 when it is visible and ready, or else a copy of the
        /// static picture.
        /// </summary>
        private async Task PrintMapImageAsync()
        {
            Image? printable = null;

            try
            {
                if (webViewMap.Visible && webViewMap.CoreWebView2 != null)
                {
                    using MemoryStream stream = new MemoryStream();
                    await webViewMap.CoreWebView2.CapturePreviewAsync(
                        CoreWebView2CapturePreviewImageFormat.Png,
                        stream);
                    stream.Position = 0;

                    using Image captured = Image.FromStream(stream);
                    // Image.FromStream needs its stream kept alive, so the image is copied into a
                    // standalone Bitmap that outlives both usings.
                    printable = new Bitmap(captured);
                }
                else if (pic_Map.Image != null)
                {
                    // A copy is taken so that disposing printable in finally leaves the picture
                    // box image intact.
                    printable = new Bitmap(pic_Map.Image);
                }

                if (printable == null)
                {
                    MessageBox.Show(
                        this,
                        "There is no map image to print.",
                        "Print Google Map",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                using PrintDocument document = new PrintDocument
                {
                    DocumentName = "CalteMex Google Map"
                };

                // Scales the image to fit inside the margins with its aspect ratio kept, and
                // centres it. For example, a 1000×500 image in 650×900 margins gives scale
                // min(0.65, 1.8) = 0.65, a size of 650×325, and a y offset of (900 − 325) / 2 =
                // 287.5.
                document.PrintPage += (sender, e) =>
                {
                    if (e.Graphics == null || e.MarginBounds.Width <= 0 || e.MarginBounds.Height <= 0)
                    {
                        return;
                    }

                    RectangleF area = e.MarginBounds;
                    SizeF imageSize = printable.Size;
                    float scale = Math.Min(area.Width / imageSize.Width, area.Height / imageSize.Height);
                    SizeF scaled = new SizeF(imageSize.Width * scale, imageSize.Height * scale);
                    float x = area.Left + ((area.Width - scaled.Width) / 2f);
                    float y = area.Top + ((area.Height - scaled.Height) / 2f);

                    e.Graphics.DrawImage(printable, x, y, scaled.Width, scaled.Height);
                    // The output is always a single page.
                    e.HasMorePages = false;
                };

                using PrintDialog dialog = new PrintDialog
                {
                    Document = document,
                    UseEXDialog = true,
                    AllowSomePages = false,
                    AllowSelection = false
                };

                // Print runs synchronously and only after OK, so printable stays valid until
                // finally disposes it.
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    document.Print();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    "The map could not be printed.\r\n\r\n" + ex.Message,
                    "Print Google Map",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on every path. printable is still null when there was nothing to print.
                printable?.Dispose();
            }
        }
    }
}
