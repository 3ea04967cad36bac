/*
 * Finds fossil JSON records under a collection folder and shows the ones that match a taxon
 * wildcard and an optional site as markers on a Leaflet map in a WebView2 control, next to a list
 * of results. The page is not loaded from disk: the form starts a small HTTP listener on a
 * loopback port and the WebView2 navigates to it, which serves HTML with the current points baked
 * in and JPEG thumbnails looked up by hashed key. The UI thread publishes two shared values,
 * _currentPointsJson and _thumbnailPaths, by replacing them whole, and the listener threads read
 * them on each request. The startup chain is Shown, then InitWebViewAsync, then
 * EnsureMapServerAsync, then an initial "*" scan through ScanAndMapAsync into ShowMapAsync and
 * NavigateMapAsync. Marker clicks post "SELECT|id" back to select a list row, and a list selection
 * calls the page's window.focusPoint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Dialogs;
using DataQualityForms;
using CalteMex.UI;
using CalteMex.Help.WinForms;
using CalteMex.Collections;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace CalteMex.UI
{
    /// <summary>
    /// Form holding the filter bar, the result list docked on the left and the map filling the
    /// rest; it also owns the lifetime of the local map listener, which Dispose stops.
    /// </summary>
    public sealed class AllFossilsMapForm : Form
    {
        private readonly TextBox tbTaxon;
        private readonly ComboBox cboSiteCode;
        private readonly Button btnScan;
        private readonly Button btnClear;
        private readonly Label lblStatus;

        /// <summary>
        /// Each item's Tag holds its MapPoint, which OnWebMessageReceived and SelectFromList use to
        /// match rows to markers by Id.
        /// </summary>
        private readonly ListView lvResults;
        private readonly WebView2 web;

        /// <summary>
        /// Points from the last scan that have both latitude and longitude; replaced by every scan
        /// and emptied by Clear.
        /// </summary>
        private List<MapPoint> _points = new();
        /// <summary>
        /// Absolute form of the folder passed in, fixed for the form's lifetime and used both as
        /// the scan root and as one base for relative image paths.
        /// </summary>
        private readonly string _collectionRoot;
        /// <summary>
        /// Non-null means the listener is running; EnsureMapServerAsync uses it as its "already
        /// started" check and StopMapServer sets it back to null.
        /// </summary>
        private TcpListener _mapServer;
        private CancellationTokenSource _mapServerCts;
        private Task _mapServerTask;
        /// <summary>
        /// Stays 0 until the listener starts, then holds the port the OS assigned, which
        /// NavigateMapAsync puts into the page URL.
        /// </summary>
        private int _mapServerPort = 0;
        /// <summary>
        /// JSON array literal spliced into the page HTML on every /map request; starts as an empty
        /// array so a page served before any scan draws no markers.
        /// </summary>
        private string _currentPointsJson = "[]";
        /// <summary>
        /// Keeps InitWebViewAsync from subscribing twice and tells Dispose whether there is a
        /// handler to remove.
        /// </summary>
        private bool _webMessageHandlerAttached = false;
        /// <summary>
        /// Maps thumbnail key to image file for the listener; volatile because listener threads
        /// read it while the UI thread swaps in a new dictionary, and each dictionary is left
        /// unchanged once assigned.
        /// </summary>
        private volatile IReadOnlyDictionary<string, string> _thumbnailPaths =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Builds the layout and wires events; the site list is filled here by reading every JSON
        /// file under the root, while WebView2 setup waits for the Shown event.
        /// </summary>
        public AllFossilsMapForm(string collectionRoot)
        {
            // A blank argument is rejected before any control is created.
            if (string.IsNullOrWhiteSpace(collectionRoot))
                throw new ArgumentException(
                    "An active collection repository folder is required.",
                    nameof(collectionRoot));

            // Path.GetFullPath throws for a malformed path, so such a root fails the constructor.
            _collectionRoot =
                Path.GetFullPath(collectionRoot);
            Text = "CalteMex — Map (Taxon + optional Site)";
            StartPosition = FormStartPosition.CenterParent;
            Size = new System.Drawing.Size(1150, 720);
            KeyPreview = true;
            HtmlHelpService.SetContext(this, HelpContextIds.MapTaxonSiteCode);

            var top = new Panel { Dock = DockStyle.Top, Height = 62, Padding = new Padding(10) };

            var lblTaxon = new Label { Text = "Taxon:", AutoSize = true, Location = new System.Drawing.Point(10, 16) };
            // Each control's X position comes from the Right edge of the one before it, so
            // changing a width or label text moves every control to its right.
            tbTaxon = new TextBox { Width = 360, Location = new System.Drawing.Point(lblTaxon.Right + 8, 12) };
            tbTaxon.PlaceholderText = "Any level: *Prasopora*  or  Brachiopoda  or  ?erb*";

            var lblSite = new Label { Text = "Site (optional):", AutoSize = true, Location = new System.Drawing.Point(tbTaxon.Right + 16, 16) };
            cboSiteCode = new ComboBox
            {
                Width = 220,
                Location = new System.Drawing.Point(lblSite.Right + 8, 12),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // DisplayMember makes the combo show Label; the selected filter is read back by
            // casting SelectedItem in SelectedSiteFilter, not through SelectedValue.
            cboSiteCode.DisplayMember = nameof(SiteOption.Label);
            cboSiteCode.ValueMember = nameof(SiteOption.Value);
            cboSiteCode.FormattingEnabled = true;
            // Runs before the form is shown and scans the whole collection once to build the site
            // choices and their counts.
            LoadSiteChoices();

            btnScan = new Button { Text = "Scan + Map", Width = 120, Location = new System.Drawing.Point(cboSiteCode.Right + 16, 10) };
            btnClear = new Button { Text = "Clear", Width = 80, Location = new System.Drawing.Point(btnScan.Right + 10, 10) };

            var info = new Button
            {
                Text = "?", Width = 36,
                Height = btnClear.Height, Location = new System.Drawing.Point(btnClear.Right + 10, 10),
                AccessibleName = "Collection map help",
            };
            var helpTip = new ToolTip();
            helpTip.SetToolTip(info, ToolTipTextFormatter.Wrap("Help for Collection map", 72));
            // The tooltip is not a child control, so it is disposed along with the help button.
            info.Disposed += (_, _) => helpTip.Dispose();
            info.Click += (_, _) => HtmlHelpService.ShowContext(this, HelpContextIds.MapTaxonSiteCode);

            lblStatus = new Label { AutoSize = true, Location = new System.Drawing.Point(10, 38), Text = "Root: " + _collectionRoot };

            // Errors inside the scan are caught and reported by ScanAndMapAsync, so nothing
            // escapes from this async event lambda.
            btnScan.Click += async (_, _) => await ScanAndMapAsync();
            btnClear.Click += (_, _) => Clear();

            top.Controls.AddRange(new Control[] { lblTaxon, tbTaxon, lblSite, cboSiteCode, btnScan, btnClear, info, lblStatus });

            lvResults = new ListView
            {
                Name = "CalteMexMapResultList",
                Dock = DockStyle.Left,
                Width = 460,
                View = View.Details,
                FullRowSelect = true,
                HideSelection = false
            };

            lvResults.Columns.Add("Fossil ID", 90);
            lvResults.Columns.Add("Taxon (matched)", 290);
            lvResults.Columns.Add("Site", 70);
            // Fires on selection and deselection alike; SelectFromList ignores the empty case.
            lvResults.SelectedIndexChanged += (_, _) => SelectFromList();

            web = new WebView2 { Dock = DockStyle.Fill };
            // WebView2 setup waits until the form has been shown; that setup ends by running the
            // first scan with the taxon "*".
            Shown += async (_, _) => await InitWebViewAsync();

            // Controls dock in reverse order of adding, so the top panel (added last) takes the
            // top strip first, the list then claims the left side, and the WebView2 fills what
            // remains.
            Controls.Add(web);
            Controls.Add(lvResults);
            Controls.Add(top);
        }

        /// <summary>
        /// Removes the web-message handler and stops the listener when disposing; any exception
        /// during unsubscription is swallowed so the listener is still stopped.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    if (_webMessageHandlerAttached)
                    {
                        if (web?.CoreWebView2 != null)
                            web.CoreWebView2.WebMessageReceived -= OnWebMessageReceived;
                    }
                }
                catch
                {
                }

                StopMapServer();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Rebuilds the site combo with "(All sites)" as item 0 (empty Value, meaning no site
        /// filter), followed by one entry per site found, and selects item 0.
        /// </summary>
        private void LoadSiteChoices()
        {
            var sites = ExistingSiteCodes(_collectionRoot);
            cboSiteCode.BeginUpdate();
            try
            {
                // Items cannot be edited while a DataSource is bound, so any binding is cleared
                // before Items.Clear.
                cboSiteCode.DataSource = null;
                cboSiteCode.Items.Clear();
                cboSiteCode.Items.Add(new SiteOption { Label = "(All sites)", Value = "" });
                foreach (var site in sites)
                    cboSiteCode.Items.Add(site);

                if (cboSiteCode.Items.Count > 0)
                    cboSiteCode.SelectedIndex = 0;
            }
            finally
            {
                cboSiteCode.EndUpdate();
            }
        }

        /// <summary>
        /// Returns "" when nothing is selected or "(All sites)" is chosen; SearchJsonFiles treats
        /// "" as no site filter.
        /// </summary>
        private string SelectedSiteFilter()
        {
            var selected = cboSiteCode.SelectedItem as SiteOption;
            return selected?.Value ?? "";
        }

        /// <summary>
        /// Resets the filters, list, points and thumbnail map, then reloads the page with no
        /// markers.
        /// </summary>
        private void Clear()
        {
            tbTaxon.Text = "";
            if (cboSiteCode.Items.Count > 0)
                cboSiteCode.SelectedIndex = 0;
            lvResults.Items.Clear();
            _points.Clear();
            _thumbnailPaths =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Not awaited, so Clear returns right away; RefreshMapAsync does nothing if the
            // WebView2 is not ready yet.
            _ = RefreshMapAsync();
            lblStatus.Text = "Root: " + _collectionRoot;
        }

        /// <summary>
        /// Reads the filters, scans synchronously, keeps only records with coordinates, then fills
        /// the list and reloads the map; the button stays disabled until the await in ShowMapAsync
        /// completes, which blocks a second scan from starting.
        /// </summary>
        private async Task ScanAndMapAsync()
        {
            btnScan.Enabled = false;
            try
            {
                var taxon = (tbTaxon.Text ?? "").Trim();
                var site = SelectedSiteFilter();

                // An empty taxon is rejected, but "*" is accepted and matches every record,
                // including records with no taxonomy, because "^.*$" also matches the empty
                // aggregate string.
                if (taxon.Length == 0)
                {
                    MessageBox.Show(
                        "Enter a Taxon.\nWildcards supported: * and ?\n\nSite is optional.",
                        "Filters", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                if (!Directory.Exists(_collectionRoot))
                {
                    MessageBox.Show("Folder not found:\n" + _collectionRoot, "Scan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                lblStatus.Text = "Scanning JSON files…";
                // Lets the status label repaint before SearchJsonFiles blocks the UI thread.
                Application.DoEvents();

                var found = SearchJsonFiles(_collectionRoot, taxon, site);

                // Records missing either coordinate are dropped here, so the status text reports
                // two counts: every match, and only the mapped ones.
                var pts = found
                    .Where(x => x.Lat.HasValue && x.Lng.HasValue)
                    .Select(x => new MapPoint
                    {
                        Id = x.Id,
                        Inventory = x.Inventory,
                        MatchedTaxon = x.MatchedTaxon,
                        SiteCode = x.SiteCode,
                        Lat = x.Lat.Value,
                        Lng = x.Lng.Value,
                        ImagePath = x.ImagePath,
                        ThumbnailKey = string.IsNullOrWhiteSpace(x.ImagePath)
                            ? null
                            : MakeThumbnailKey(x.Id, x.ImagePath)
                    })
                    .ToList();

                _points = pts;

                FillList(_points);
                lblStatus.Text = $"Found {found.Count} match(es). Mapped {_points.Count} with coordinates.";

                await ShowMapAsync(_points);
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, "Scan error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                lblStatus.Text = "Scan error.";
            }
            finally
            {
                btnScan.Enabled = true;
            }
        }

        /// <summary>
        /// First column shows only the digit run from the inventory (for example "FX-00123" shows
        /// "00123"), so different inventories can look the same in the list.
        /// </summary>
        private void FillList(List<MapPoint> pts)
        {
            lvResults.BeginUpdate();
            lvResults.Items.Clear();

            foreach (var point in pts)
            {
                var item = new ListViewItem(DisplayInventory(point.Inventory));
                item.SubItems.Add(point.MatchedTaxon ?? "");
                item.SubItems.Add(point.SiteCode ?? "");
                item.Tag = point;
                lvResults.Items.Add(item);
            }

            lvResults.EndUpdate();
        }

        /// <summary>
        /// Reloads the page with an empty point set and no thumbnails, leaving _points as the
        /// caller left it; returns quietly if the WebView2 has not been created.
        /// </summary>
        private async Task RefreshMapAsync()
        {
            if (web == null || web.CoreWebView2 == null)
                return;

            await EnsureMapServerAsync();

            _currentPointsJson = "[]";
            _thumbnailPaths =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            await NavigateMapAsync();
        }

        /// <summary>
        /// Serializes the points for the page and publishes the thumbnail map, then navigates so
        /// the listener serves HTML containing them; the WebView2 is created here if a scan runs
        /// before InitWebViewAsync has finished.
        /// </summary>
        private async Task ShowMapAsync(List<MapPoint> pts)
        {
            if (web.CoreWebView2 == null)
                await web.EnsureCoreWebView2Async();

            await EnsureMapServerAsync();

            var opts = new JsonSerializerOptions();

            // Each point becomes {id, title, lat, lng, thumbnailUrl}; thumbnailUrl is a relative
            // "/thumbnail/<key>" URL, so it resolves against the listener's own origin.
            var jsonItems = pts
                .Select(point => new
                {
                    id = point.Id,
                    title = DisplayInventory(point.Inventory) + " — " + (point.MatchedTaxon ?? "") + " — " + (point.SiteCode ?? ""),
                    lat = point.Lat,
                    lng = point.Lng,
                    thumbnailUrl = string.IsNullOrWhiteSpace(point.ThumbnailKey)
                        ? null
                        : "/thumbnail/" + point.ThumbnailKey
                })
                .ToArray();

            // Only points whose image file still exists are served; a point with a key but a
            // missing file keeps its URL, and the listener answers 404 for it. GroupBy keeps
            // ToDictionary from throwing on repeated keys, and the first path wins.
            _thumbnailPaths = pts
                .Where(point =>
                    !string.IsNullOrWhiteSpace(point.ThumbnailKey) &&
                    !string.IsNullOrWhiteSpace(point.ImagePath) &&
                    File.Exists(point.ImagePath))
                .GroupBy(point => point.ThumbnailKey, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => group.First().ImagePath,
                    StringComparer.OrdinalIgnoreCase);

            // Both shared values are set before NavigateMapAsync, so the page request that follows
            // sees this scan's points and thumbnails.
            _currentPointsJson = JsonSerializer.Serialize(jsonItems, opts);

            await NavigateMapAsync();
        }

        /// <summary>
        /// Points the WebView2 at the listener's /map page; the ticks query value makes every URL
        /// different so the page reloads even when nothing else changed, and ParseRequestPath drops
        /// the query again.
        /// </summary>
        private async Task NavigateMapAsync()
        {
            if (web == null || web.CoreWebView2 == null)
                return;

            var urlWithTimestamp =
                $"http://127.0.0.1:{_mapServerPort}/map?t={DateTime.UtcNow.Ticks}";
            web.CoreWebView2.Navigate(urlWithTimestamp);
            // Navigate starts the load and returns, so this method completes without waiting for
            // the page.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Creates the WebView2 core, subscribes to page messages once, starts the listener and
        /// runs the first scan with the taxon "*", so the map opens showing every record that has
        /// coordinates.
        /// </summary>
        private async Task InitWebViewAsync()
        {
            await web.EnsureCoreWebView2Async();

            if (!_webMessageHandlerAttached)
            {
                web.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
                _webMessageHandlerAttached = true;
            }

            try
            {
                // A failure while setting the user agent is ignored, and initialization continues.
                web.CoreWebView2.Settings.UserAgent = "CalteMex/1.0 (desktop map)";
            }
            catch
            {
            }

            await EnsureMapServerAsync();

            tbTaxon.Text = "*";
            await ScanAndMapAsync();
        }

        /// <summary>
        /// Handles the two message kinds the page posts; any other text is ignored.
        /// </summary>
        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            var msg = e.TryGetWebMessageAsString();
            if (string.IsNullOrWhiteSpace(msg))
                return;

            // The id after "SELECT|" is the record's JSON file path; the first list row with that
            // Id (case-insensitive) is selected, which raises SelectedIndexChanged and so also
            // zooms the map onto that marker.
            if (msg.StartsWith("SELECT|", StringComparison.Ordinal))
            {
                var id = msg.Substring("SELECT|".Length);

                foreach (ListViewItem item in lvResults.Items)
                {
                    if (item.Tag is MapPoint p &&
                        string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase))
                    {
                        lvResults.SelectedItems.Clear();
                        item.Selected = true;
                        item.Focused = true;
                        item.EnsureVisible();
                        break;
                    }
                }

                return;
            }

            // The page posts "JS_ERROR|" plus the error message when its script fails, for example
            // when Leaflet could not load; the text is shown in the status label.
            if (msg.StartsWith("JS_ERROR|", StringComparison.Ordinal))
            {
                lblStatus.Text = msg.Substring("JS_ERROR|".Length);
            }
        }

        /// <summary>
        /// Asks the page to centre on a marker; serializing the id yields a quoted, escaped
        /// JavaScript string, so a path such as C:\a.json arrives as "C:\\a.json".
        /// </summary>
        private async Task FocusInMapAsync(string id)
        {
            if (web == null || web.CoreWebView2 == null)
                return;

            try
            {
                var jsId = JsonSerializer.Serialize(id);
                // The window.focusPoint check makes the call a no-op while the page is still
                // loading or after its script failed.
                var js = "window.focusPoint && window.focusPoint(" + jsId + ");";
                await web.ExecuteScriptAsync(js);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs on every selection change; returns when the selection was cleared or the row
        /// carries no MapPoint.
        /// </summary>
        private async void SelectFromList()
        {
            if (lvResults.SelectedItems.Count == 0) return;
            if (lvResults.SelectedItems[0].Tag is not MapPoint p) return;
            await FocusInMapAsync(p.Id);
        }

        /// <summary>
        /// Starts the loopback listener once; port 0 lets the OS pick a free port, which is read
        /// back after Start, and the accept loop runs on the thread pool.
        /// </summary>
        private async Task EnsureMapServerAsync()
        {
            if (_mapServer != null)
                return;

            _mapServerCts = new CancellationTokenSource();
            _mapServer = new TcpListener(IPAddress.Loopback, 0);
            _mapServer.Start();
            _mapServerPort = ((IPEndPoint)_mapServer.LocalEndpoint).Port;

            _mapServerTask = Task.Run(() =>
                RunLocalMapServerAsync(_mapServer, _mapServerCts.Token));

            await Task.CompletedTask;
        }

        /// <summary>
        /// Shutdown order matters: cancel the token, stop the listener so a pending accept ends,
        /// wait up to 250 ms for the loop, then dispose the token source; each step has its own try
        /// so one failure does not skip the rest.
        /// </summary>
        private void StopMapServer()
        {
            try { _mapServerCts?.Cancel(); } catch { }
            try { _mapServer?.Stop(); } catch { }
            _mapServer = null;
            try { _mapServerTask?.Wait(250); } catch { }
            try { _mapServerCts?.Dispose(); } catch { }
            _mapServerCts = null;
            _mapServerTask = null;
            // After the reset, a later EnsureMapServerAsync would start a fresh listener on a new
            // port.
            _mapServerPort = 0;
        }

        /// <summary>
        /// Accepts connections until cancelled and hands each one to its own task, so the page
        /// request and its thumbnail requests are served in parallel.
        /// </summary>
        private async Task RunLocalMapServerAsync(
            TcpListener server,
            CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                TcpClient client = null;
                try
                {
                    client = await server.AcceptTcpClientAsync(cancellationToken);
                    _ = Task.Run(() =>
                        HandleMapClientAsync(client, cancellationToken), cancellationToken);
                }
                catch (OperationCanceledException) { break; }
                catch (ObjectDisposedException) { break; }
                catch
                {
                    // Any other accept failure disposes the client, then pauses 100 ms before the
                    // next accept so repeated failures do not spin.
                    try { client?.Dispose(); } catch { }
                    if (cancellationToken.IsCancellationRequested) break;
                    try { await Task.Delay(100, cancellationToken); }
                    catch { break; }
                }
            }
        }

        /// <summary>
        /// Serves one request per connection: reads the request line, skips the headers, routes on
        /// the path to a thumbnail, the map page, an empty favicon, or a 404, and then closes the
        /// connection. Errors end only this connection.
        /// </summary>
        private async Task HandleMapClientAsync(
            TcpClient client,
            CancellationToken ct)
        {
            try
            {
                // The stream is disposed by its own using, so the reader is told to leave it open.
                using (client)
                using (var stream = client.GetStream())
                using (var reader = new StreamReader(
                    stream,
                    Encoding.ASCII,
                    detectEncodingFromByteOrderMarks: false,
                    bufferSize: 8192,
                    leaveOpen: true))
                {
                    var requestLine = await reader.ReadLineAsync();
                    if (string.IsNullOrWhiteSpace(requestLine))
                        return;

                    string line;
                    // Reads header lines until the blank line that ends them, or until end of
                    // stream (null); request bodies are never read.
                    while (!string.IsNullOrEmpty(
                        line = await reader.ReadLineAsync())) { }

                    var path = ParseRequestPath(requestLine);

                    if (path.StartsWith(
                            "/thumbnail/",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        var key = path.Substring("/thumbnail/".Length);
                        // Copied to a local so the check and the lookup below both use one
                        // dictionary, even if the UI thread swaps it in between.
                        var thumbnails = _thumbnailPaths;

                        // A file is served only when the URL holds exactly 24 hex characters and
                        // that key was published by the last ShowMapAsync; the URL text is never
                        // used as a file path.
                        if (IsThumbnailKey(key) &&
                            thumbnails.TryGetValue(key, out var imagePath))
                        {
                            // Returns null when the image cannot be decoded, and that falls
                            // through to the 404 below.
                            var body = MakeMapThumbnailJpeg(imagePath);
                            if (body != null)
                            {
                                // Caching for 300 s is allowed because a changed image file gets a
                                // new key, and so a new URL, at the next scan.
                                await WriteHttpResponseAsync(
                                    stream,
                                    "200 OK",
                                    "image/jpeg",
                                    body,
                                    new Dictionary<string, string>(
                                        StringComparer.OrdinalIgnoreCase)
                                    {
                                        ["Cache-Control"] =
                                            "private, max-age=300",
                                        ["X-Content-Type-Options"] =
                                            "nosniff"
                                    },
                                    ct);
                                return;
                            }
                        }

                        await WriteHttpResponseAsync(
                            stream,
                            "404 Not Found",
                            "text/plain; charset=utf-8",
                            Encoding.UTF8.GetBytes(
                                "Thumbnail unavailable"),
                            new Dictionary<string, string>(
                                StringComparer.OrdinalIgnoreCase)
                            {
                                ["Cache-Control"] = "no-store"
                            },
                            ct);
                        return;
                    }

                    if (path.Equals(
                            "/",
                            StringComparison.OrdinalIgnoreCase) ||
                        path.Equals(
                            "/map",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        // The page is built from whatever points JSON is published at request
                        // time.
                        var pointsJson = _currentPointsJson;
                        var html =
                            BuildLeafletHtmlSimple(pointsJson);
                        // No-cache headers make every navigation fetch fresh HTML with the current
                        // points.
                        await WriteHttpResponseAsync(
                            stream,
                            "200 OK",
                            "text/html; charset=utf-8",
                            Encoding.UTF8.GetBytes(html),
                            new Dictionary<string, string>(
                                StringComparer.OrdinalIgnoreCase)
                            {
                                ["Referrer-Policy"] =
                                    "strict-origin-when-cross-origin",
                                ["Cache-Control"] =
                                    "no-store, no-cache, must-revalidate, " +
                                    "max-age=0",
                                ["Pragma"] = "no-cache",
                                ["Expires"] = "0"
                            },
                            ct);
                        return;
                    }

                    if (path.Equals(
                            "/favicon.ico",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        // The browser's automatic icon request gets an empty 204 reply.
                        await WriteHttpResponseAsync(
                            stream,
                            "204 No Content",
                            "image/x-icon",
                            Array.Empty<byte>(),
                            null,
                            ct);
                        return;
                    }

                    await WriteHttpResponseAsync(
                        stream,
                        "404 Not Found",
                        "text/plain; charset=utf-8",
                        Encoding.UTF8.GetBytes("Not found"),
                        null,
                        ct);
                }
            }
            catch
            {
                // ignore per-connection errors
            }
        }

        /// <summary>
        /// Returns the path part of an HTTP request line with any query removed; for example "GET
        /// /map?t=123 HTTP/1.1" gives "/map". A blank or one-word line gives "/", which serves the
        /// map. Percent-encoding is not decoded.
        /// </summary>
        private static string ParseRequestPath(string requestLine)
        {
            if (string.IsNullOrWhiteSpace(requestLine))
                return "/";

            var parts = requestLine.Split(' ');
            if (parts.Length < 2)
                return "/";

            var rawPath = parts[1];

            var q = rawPath.IndexOf('?');
            if (q >= 0)
                rawPath = rawPath.Substring(0, q);

            return string.IsNullOrWhiteSpace(rawPath) ? "/" : rawPath;
        }

        /// <summary>
        /// Writes a complete HTTP/1.1 response: a status line, Content-Type, a Content-Length taken
        /// from the body's byte count, Connection: close, then any extra headers and the body. The
        /// header block is encoded as ASCII, so header values must be ASCII text.
        /// </summary>
        private static async Task WriteHttpResponseAsync(
            NetworkStream stream,
            string status,
            string contentType,
            byte[] body,
            Dictionary<string, string> headers,
            CancellationToken cancellationToken)
        {
            var sb = new StringBuilder();
            sb.Append("HTTP/1.1 ").Append(status).Append("\r\n");
            sb.Append("Content-Type: ").Append(contentType).Append("\r\n");
            sb.Append("Content-Length: ")
                .Append(body.Length.ToString(CultureInfo.InvariantCulture))
                .Append("\r\n");
            sb.Append("Connection: close\r\n");

            if (headers != null)
            {
                foreach (var kvp in headers)
                    sb.Append(kvp.Key)
                        .Append(": ")
                        .Append(kvp.Value)
                        .Append("\r\n");
            }

            sb.Append("\r\n");

            var headerBytes =
                Encoding.ASCII.GetBytes(sb.ToString());
            await stream.WriteAsync(
                headerBytes,
                0,
                headerBytes.Length,
                cancellationToken);
            // An empty body, such as the favicon's 204, is sent as headers only with
            // Content-Length 0.
            if (body.Length > 0)
                await stream.WriteAsync(
                    body,
                    0,
                    body.Length,
                    cancellationToken);
            await stream.FlushAsync(cancellationToken);
        }

        /// <summary>
        /// Reads every .json file under the root, skips files that cannot be read or parsed,
        /// applies the site filter and then the taxon wildcard, and returns one record per match,
        /// sorted by inventory and then by site. Each record's Id is the JSON file's path.
        /// </summary>
        private static List<ScannedRecord> SearchJsonFiles(
            string root,
            string taxonPattern,
            string siteCode)
        {
            var results = new List<ScannedRecord>(256);
            var tPat = NormalizeWildcard(taxonPattern);
            // An empty site filter lets records from every site through.
            var wantSite = (siteCode ?? "").Trim();

            foreach (var file in Directory.EnumerateFiles(root, "*.json", SearchOption.AllDirectories))
            {
                string json;
                try { json = File.ReadAllText(file, Encoding.UTF8); }
                catch { continue; }

                try
                {
                    using var doc = JsonDocument.Parse(json);
                    var r = doc.RootElement;

                    // Falls back to the file name without extension when the record has no
                    // inventory number.
                    var inventory =
                        GetString(r, "record_identity", "inventory_number") ??
                        Path.GetFileNameWithoutExtension(file);

                    // Site comes from the first of four locations holding a string; the same
                    // chain is used in ExistingSiteCodes.
                    var site =
                        GetString(
                            r,
                            "ai_extensions",
                            "decoded_filename_fields",
                            "SiteCode") ??
                        GetString(r, "provenance", "site_reference", "site_name") ??
                        GetString(
                            r,
                            "geology_and_context",
                            "lithostratigraphy",
                            "locality") ??
                        GetString(r, "provenance", "locality") ?? "";

                    var taxa = ExtractTaxonomyDict(r);
                    var taxonAgg = TaxonAggString(taxa);

                    // The site filter is an exact, case-insensitive comparison of the whole site
                    // string, not a wildcard.
                    if (!string.IsNullOrWhiteSpace(wantSite) &&
                        !string.Equals(
                            site,
                            wantSite,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // The taxon pattern is matched against all taxonomy levels at once through the
                    // aggregate string built by TaxonAggString.
                    if (!MatchesWildcard(
                            taxonAgg,
                            tPat))
                        continue;

                    // The list and titles show the most specific level present, not the text the
                    // pattern happened to match.
                    var matchedTaxon =
                        TaxonFirstMeaningful(taxa);

                    // GetString returns null for non-string JSON values, so only coordinates
                    // stored as strings are read, and a value that does not parse leaves that
                    // coordinate null.
                    var latText = GetString(
                        r, "provenance", "gps_coordinates", "latitude");
                    var lonText = GetString(
                        r, "provenance", "gps_coordinates", "longitude");

                    var lat = ParseDoubleInvariant(latText);
                    var lon = ParseDoubleInvariant(lonText);

                    // The first non-blank value wins, in the order listed, from nested image
                    // objects down to top-level path properties.
                    var imageText = FirstNonEmpty(new[] {
                GetString(r, "source_and_assets", "images", "extracted_file"),
                GetString(r, "source_and_assets", "images", "original_file"),
                GetString(r, "source_and_assets", "images", "path"),
                GetString(r, "source_and_assets", "image", "extracted_file"),
                GetString(r, "source_and_assets", "image", "path"),
                GetString(r, "images", "extracted_file"),
                GetString(r, "images", "path"),
                GetString(r, "image_path"),
                GetString(r, "imagePath")
            });

                    // Image lookup probes the disk, so it runs only for records that have both
                    // coordinates and can therefore appear on the map.
                    var imagePath = (lat.HasValue && lon.HasValue)
                        ? ResolveSpecimenImagePath(
                            file,
                            root,
                            imageText)
                        : null;

                    results.Add(new ScannedRecord
                    {
                        Id = file,
                        Inventory = inventory,
                        SiteCode = site,
                        MatchedTaxon = matchedTaxon,
                        Lat = lat,
                        Lng = lon,
                        ImagePath = imagePath
                    });
                }
                catch
                {
                    // ignore single file parse errors
                }
            }

            // Ordinal text ordering, so inventory "10" sorts before "9".
            return results
                .OrderBy(x => x.Inventory, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.SiteCode, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Counts records per non-blank site, using the same four-location lookup as
        /// SearchJsonFiles, and returns one option per site, labelled with its count and ordered by
        /// name. Sites differing only in case merge under the first spelling seen; for example
        /// three "ABC" files and one "abc" file give "ABC (4)". A missing root yields an empty
        /// list, which leaves only "(All sites)".
        /// </summary>
        private static List<SiteOption> ExistingSiteCodes(string root)
        {
            var counts = new Dictionary<string, int>(
                StringComparer.OrdinalIgnoreCase);

            if (!Directory.Exists(root))
                return new List<SiteOption>();

            foreach (var file in Directory.EnumerateFiles(
                root,
                "*.json",
                SearchOption.AllDirectories))
            {
                try
                {
                    var json = File.ReadAllText(
                        file,
                        Encoding.UTF8);

                    using var doc = JsonDocument.Parse(json);

                    var site =
                        GetString(
                            doc.RootElement,
                            "ai_extensions",
                            "decoded_filename_fields",
                            "SiteCode") ??
                        GetString(doc.RootElement, "provenance", "site_reference", "site_name") ??
                        GetString(
                            doc.RootElement,
                            "geology_and_context",
                            "lithostratigraphy",
                            "locality") ??
                        GetString(
                            doc.RootElement,
                            "provenance",
                            "locality") ??
                        "";

                    site = site.Trim();

                    if (string.IsNullOrWhiteSpace(site))
                        continue;

                    // Setting an existing key through the indexer changes only the count; the
                    // case-insensitive key keeps the spelling it was first added with.
                    counts[site] =
                        counts.TryGetValue(site, out var count)
                            ? count + 1
                            : 1;
                }
                catch
                {
                    // ignore single-file parsing errors
                }
            }

            return counts
                .OrderBy(
                    x => x.Key,
                    StringComparer.OrdinalIgnoreCase)
                .Select(
                    x => new SiteOption
                    {
                        Value = x.Key,
                        Label = x.Key + " (" + x.Value + ")"
                    })
                .ToList();
        }

        /// <summary>
        /// Turns a plain term into a "contains" pattern: "Brachiopoda" becomes "*Brachiopoda*",
        /// while "?erb*" is kept as typed and must then match the whole aggregate string.
        /// </summary>
        private static string NormalizeWildcard(string s)
        {
            s = (s ?? "").Trim();
            if (s.Length == 0) return "";
            if (!s.Contains('*') && !s.Contains('?'))
                return "*" + s + "*"; // default: contains
            return s;
        }

        /// <summary>
        /// Converts a "*"/"?" wildcard to an anchored, case-insensitive regex; everything else is
        /// escaped first, so for example "?erb*" becomes "^.erb.*$" and a "." in the pattern
        /// matches only a dot.
        /// </summary>
        private static bool MatchesWildcard(string input, string pattern)
        {
            if (input == null) input = "";
            var rx = "^" + Regex.Escape(pattern)
                .Replace("\\*", ".*")
                .Replace("\\?", ".") + "$";

            return Regex.IsMatch(input, rx,
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Parses with invariant culture: "45.5" gives 45.5, "1e2" gives 100, and a comma decimal
        /// such as "45,5" fails and yields null.
        /// </summary>
        private static double? ParseDoubleInvariant(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            return double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                ? v
                : null;
        }

        private static string FirstNonEmpty(params string[] values)
            => values.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));

        /// <summary>
        /// Returns the first run of digits from the trimmed inventory, so "FX-12-b7" gives "12";
        /// when there are no digits the trimmed text is returned unchanged.
        /// </summary>
        private static string DisplayInventory(string inventory)
        {
            var raw = inventory?.Trim() ?? string.Empty;
            var match = Regex.Match(raw, @"\d+");
            return match.Success ? match.Value : raw;
        }

        /// <summary>
        /// Turns a stored image reference into an existing image file path, or null. Candidate
        /// paths are gathered in priority order, with duplicates removed by full path; the first
        /// one that is an existing image file wins, and an existing folder yields its
        /// alphabetically first image. Any exception leads to null.
        /// </summary>
        private static string ResolveSpecimenImagePath(
            string jsonFile,
            string root,
            string storedPath)
        {
            if (string.IsNullOrWhiteSpace(storedPath))
                return null;

            try
            {
                // Environment variables are expanded and surrounding quotes stripped before the
                // path is interpreted.
                var normalized =
                    Environment.ExpandEnvironmentVariables(
                        storedPath.Trim().Trim('"'));

                if (Uri.TryCreate(normalized, UriKind.Absolute, out var uri) &&
                    uri.IsFile)
                    normalized = uri.LocalPath;

                normalized = normalized
                    .Replace(
                        '\\',
                        Path.DirectorySeparatorChar)
                    .Replace(
                        '/',
                        Path.DirectorySeparatorChar);

                var state = new PathCandidates
                {
                    candidates = new List<string>(),
                    seenCandidates = new HashSet<string>(
                        StringComparer.OrdinalIgnoreCase)
                };

                // A rooted path is taken as it is, with no fallback locations.
                if (Path.IsPathRooted(normalized))
                {
                    AddTaxonomyCandidateFolder(normalized, ref state);
                }
                else
                {
                    var jsonFolder = Path.GetDirectoryName(jsonFile);
                    if (!string.IsNullOrWhiteSpace(jsonFolder))
                        AddTaxonomyCandidateFolder(
                            Path.Combine(jsonFolder, normalized),
                            ref state);

                    // Relative paths are tried, in order, against the JSON file's folder, the
                    // collection root, the configured images folder and the configured data
                    // folder.
                    AddTaxonomyCandidateFolder(
                        Path.Combine(root, normalized),
                        ref state);

                    if (!string.IsNullOrWhiteSpace(CollectionDataPathProvider.ImagesFolder))
                        AddTaxonomyCandidateFolder(
                            Path.Combine(CollectionDataPathProvider.ImagesFolder, normalized),
                            ref state);

                    if (!string.IsNullOrWhiteSpace(CollectionDataPathProvider.DataFolder))
                        AddTaxonomyCandidateFolder(
                            Path.Combine(CollectionDataPathProvider.DataFolder, normalized),
                            ref state);

                    // When the path contains an "Images" segment, the part after it is also tried
                    // under the images folder and under an "Images" folder in the ancestors of
                    // several start folders; for example "..\Images\Site1\a.jpg" gives
                    // "Site1\a.jpg".
                    var relativeToImages = GetImagesRelativePath(normalized);
                    if (relativeToImages != null)
                    {
                        if (!string.IsNullOrWhiteSpace(CollectionDataPathProvider.ImagesFolder))
                            AddTaxonomyCandidateFolder(
                                Path.Combine(CollectionDataPathProvider.ImagesFolder, relativeToImages),
                                ref state);

                        foreach (var startFolder in new[]
                        {
                            jsonFolder,
                            root,
                            CollectionDataPathProvider.DataFolder,
                            AppContext.BaseDirectory
                        })
                        {
                            if (string.IsNullOrWhiteSpace(startFolder))
                                continue;

                            // Each start folder and up to seven of its parents get an "Images"
                            // subfolder candidate.
                            foreach (var ancestor in EnumerateAncestorFolders(startFolder, 8))
                                AddTaxonomyCandidateFolder(
                                    Path.Combine(ancestor, "Images", relativeToImages),
                                    ref state);
                        }
                    }

                    // Whatever ImageFolderResolver.ResolveFilePath returns is added as the last
                    // candidate; a blank result is dropped by AddTaxonomyCandidateFolder.
                    AddTaxonomyCandidateFolder(
                        ImageFolderResolver.ResolveFilePath(
                            normalized,
                            null,
                            new[]
                            {
                                jsonFolder,
                                root,
                                CollectionDataPathProvider.ImagesFolder,
                                CollectionDataPathProvider.DataFolder
                            }),
                        ref state);
                }

                foreach (var candidate in state.candidates)
                {
                    if (File.Exists(candidate) && IsImageFile(candidate))
                        return candidate;

                    if (Directory.Exists(candidate))
                    {
                        // A folder candidate contributes its first image by name from its top
                        // level only; subfolders are not searched.
                        var firstImage = Directory
                            .EnumerateFiles(candidate, "*", SearchOption.TopDirectoryOnly)
                            .Where(IsImageFile)
                            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                            .FirstOrDefault();

                        if (!string.IsNullOrWhiteSpace(firstImage))
                            return Path.GetFullPath(firstImage);
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Returns what follows the last "Images" segment, so "a/Images/b/Images/c.jpg" gives
        /// "c.jpg"; a path ending in "Images" gives "", which makes the later Path.Combine point at
        /// the Images folder itself, and no such segment gives null. Expects separators already
        /// unified by the caller.
        /// </summary>
        private static string GetImagesRelativePath(string path)
        {
            var parts = path.Split(
                Path.DirectorySeparatorChar,
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            var index = Array.FindLastIndex(
                parts,
                part => string.Equals(part, "Images", StringComparison.OrdinalIgnoreCase));

            if (index < 0)
                return null;

            return index != parts.Length - 1
                ? Path.Combine(parts.Skip(index + 1).ToArray())
                : string.Empty;
        }

        /// <summary>
        /// Lazily yields the start folder's full path and then each parent, stopping after
        /// maximumCount entries or at the drive root; an invalid start path yields nothing.
        /// </summary>
        private static IEnumerable<string> EnumerateAncestorFolders(
            string startFolder,
            int maximumCount)
        {
            DirectoryInfo folder;
            try
            {
                folder = new DirectoryInfo(Path.GetFullPath(startFolder));
            }
            catch
            {
                folder = null;
            }

            for (var i = 0; folder != null && i < maximumCount; i++)
            {
                yield return folder.FullName;
                folder = folder.Parent;
            }
        }

        /// <summary>
        /// Only these six extensions, compared case-insensitively, count as images, both for file
        /// candidates and when picking an image from a folder.
        /// </summary>
        private static bool IsImageFile(string path)
        {
            var extension = Path.GetExtension(path);
            return extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".png", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".bmp", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".gif", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".webp", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds an opaque URL key from the record id, the image's full path and its last-write
        /// ticks, hashed with SHA-256 and cut to the first 24 upper-case hex characters (96 bits).
        /// Rewriting the image changes the ticks and so the key, which keeps a cached old thumbnail
        /// from being reused.
        /// </summary>
        private static string MakeThumbnailKey(
            string fossilId,
            string storedPath)
        {
            long modified = 0;
            try
            {
                // If reading the timestamp throws, modified stays 0 and the key still depends on
                // id and path.
                modified = File.GetLastWriteTimeUtc(storedPath).Ticks;
            }
            catch
            {
            }

            var composite =
                $"{fossilId}|{Path.GetFullPath(storedPath)}|{modified}";

            return Convert.ToHexString(
                    SHA256.HashData(
                        Encoding.UTF8.GetBytes(composite)))
                .Substring(0, 24);
        }

        /// <summary>
        /// Accepts exactly 24 hex digits in either case; the dictionary lookup after it is
        /// case-insensitive as well.
        /// </summary>
        private static bool IsThumbnailKey(string value)
        {
            return value.Length == 24 &&
                value.All(Uri.IsHexDigit);
        }

        /// <summary>
        /// Produces JPEG bytes for a map thumbnail that fits within 240x160, or null on any
        /// failure. The method disposes whichever bitmap it gets from either cache, so both must
        /// hand over a bitmap the caller owns.
        /// </summary>
        private static byte[] MakeMapThumbnailJpeg(
            string imagePath)
        {
            Bitmap source = null;
            try
            {
                source =
                    ThumbnailCache.GetThumbnail(
                            imagePath,
                            "SpecimenImages",
                            new Size(240, 160),
                            false) ??
                    ImageThumbnailCache.GetPreviewClone(
                        imagePath,
                        new Size(240, 160));

                if (source == null)
                    return null;
                // Scale fits the image inside 240x160 without enlarging: 1200x800 gives min(1,
                // 0.2, 0.2) = 0.2, so 240x160; 3000x1000 gives 0.08, so 240x80; 100x50 gives 1, so
                // it stays 100x50. Math.Max(1, …) guards against a zero size.
                var scale = Math.Min(
                    1.0,
                    Math.Min(
                        240.0 /
                        Math.Max(1, source.Width),
                        160.0 /
                        Math.Max(1, source.Height)));
                var targetWidth = Math.Max(
                    1,
                    (int)Math.Round(source.Width * scale));
                var targetHeight = Math.Max(
                    1,
                    (int)Math.Round(source.Height * scale));
                // Drawn onto a 24-bit bitmap cleared to white, so transparent areas come out white
                // in the JPEG.
                using var bitmap = new Bitmap(
                    targetWidth,
                    targetHeight,
                    System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(System.Drawing.Color.White);
                    graphics.CompositingQuality =
                        System.Drawing.Drawing2D
                            .CompositingQuality.HighQuality;
                    graphics.InterpolationMode =
                        System.Drawing.Drawing2D
                            .InterpolationMode
                            .HighQualityBicubic;
                    graphics.PixelOffsetMode =
                        System.Drawing.Drawing2D
                            .PixelOffsetMode.HighQuality;
                    graphics.SmoothingMode =
                        System.Drawing.Drawing2D
                            .SmoothingMode.HighQuality;
                    graphics.DrawImage(
                        source,
                        new Rectangle(
                            System.Drawing.Point.Empty,
                            bitmap.Size));
                }

                using var stream = new MemoryStream();
                bitmap.Save(
                    stream,
                    System.Drawing.Imaging.ImageFormat.Jpeg);
                return stream.ToArray();
            }
            catch
            {
                return null;
            }
            finally
            {
                source?.Dispose();
            }
        }

        /// <summary>
        /// Collects up to eight string fields of
        /// taxonomy_and_identification.scientific_classification into a case-insensitive
        /// dictionary, skipping blank and non-string values; returns an empty dictionary when that
        /// object is missing.
        /// </summary>
        private static Dictionary<string, string> ExtractTaxonomyDict(JsonElement root)
        {
            if (!TryGetElement(root, out var sci, "taxonomy_and_identification", "scientific_classification"))
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            var taxa =
                new Dictionary<string, string>(
                    StringComparer.OrdinalIgnoreCase);

            Add("kingdom",
                TryGetString(
                    sci,
                    "kingdom"),
                taxa);
            Add("phylum",
                TryGetString(
                    sci,
                    "phylum"),
                taxa);
            Add("class",
                TryGetString(
                    sci,
                    "class"),
                taxa);
            Add("order",
                TryGetString(
                    sci,
                    "order"),
                taxa);
            Add("family",
                TryGetString(
                    sci,
                    "family"),
                taxa);
            Add("genus",
                TryGetString(
                    sci,
                    "genus"),
                taxa);
            Add("species",
                TryGetString(
                    sci,
                    "species"),
                taxa);
            Add("common_name",
                TryGetString(
                    sci,
                    "common_name"),
                taxa);

            return taxa;
        }

        /// <summary>
        /// Builds the text the taxon pattern is matched against: a "key:value" pair for each level,
        /// then each value on its own. For example {genus: Prasopora} gives "genus:Prasopora
        /// Prasopora", so "*genus:Pras*" matches only at genus level while "*Pras*" matches at any
        /// level.
        /// </summary>
        private static string TaxonAggString(Dictionary<string, string> taxa)
        {
            var sb = new StringBuilder();
            foreach (var k in taxa)
                sb.Append(k.Key).Append(':').Append(k.Value).Append(' ');
            foreach (var k in taxa)
                sb.Append(k.Value).Append(' ');
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Picks the most specific level present, from species up to kingdom, then common_name,
        /// then a fixed placeholder.
        /// </summary>
        private static string TaxonFirstMeaningful(Dictionary<string, string> taxa)
        {
            if (taxa.TryGetValue("species", out var v) && !string.IsNullOrWhiteSpace(v))
                return v;
            if (taxa.TryGetValue("genus", out v) && !string.IsNullOrWhiteSpace(v))
                return v;
            if (taxa.TryGetValue("family", out v) && !string.IsNullOrWhiteSpace(v))
                return v;
            if (taxa.TryGetValue("order", out v) && !string.IsNullOrWhiteSpace(v))
                return v;
            if (taxa.TryGetValue("class", out v) && !string.IsNullOrWhiteSpace(v))
                return v;
            if (taxa.TryGetValue("phylum", out v) && !string.IsNullOrWhiteSpace(v))
                return v;
            if (taxa.TryGetValue("kingdom", out v) && !string.IsNullOrWhiteSpace(v))
                return v;
            if (taxa.TryGetValue("common_name", out v) && !string.IsNullOrWhiteSpace(v))
                return v;

            return "(taxon not specified)";
        }

        /// <summary>
        /// Follows the property names through nested objects and succeeds only when every step
        /// exists and the final element is itself an object; el is meaningful only when it returns
        /// true.
        /// </summary>
        private static bool TryGetElement(
            JsonElement root,
            out JsonElement el,
            params string[] path)
        {
            el = root;

            foreach (var p in path)
            {
                if (el.ValueKind != JsonValueKind.Object)
                    return false;

                if (!el.TryGetProperty(p, out var next))
                    return false;

                el = next;
            }

            return el.ValueKind == JsonValueKind.Object;
        }

        /// <summary>
        /// Returns the string at the end of the property path, or null when a step is missing or
        /// the final value is not a string.
        /// </summary>
        private static string GetString(JsonElement root, params string[] path)
        {
            // Walk the path, but handle JSON arrays transparently:
            // if we hit a JSON array, take the property from the element whose
            // "is_default" is true, or else from the first element that has it.
            var cur = root;

            foreach (var p in path)
            {
                if (cur.ValueKind == JsonValueKind.Array)
                {
                    JsonElement best = default;
                    bool foundAny    = false;
                    bool foundDefault = false;

                    foreach (var item in cur.EnumerateArray())
                    {
                        if (item.ValueKind != JsonValueKind.Object) continue;
                        if (!item.TryGetProperty(p, out var val)) continue;
                        if (!foundAny) { best = val; foundAny = true; }

                        if (item.TryGetProperty("is_default", out var d)
                            && d.ValueKind == JsonValueKind.True)
                        {
                            cur          = val;
                            foundDefault = true;
                            break;
                        }
                    }

                    if (!foundAny)        return null;
                    // Example: site_reference = [{site_name:"A"}, {site_name:"B",
                    // is_default:true}] yields "B"; without any is_default entry it yields "A".
                    if (!foundDefault)    cur = best;
                    continue;
                }

                if (cur.ValueKind != JsonValueKind.Object)
                    return null;

                if (!cur.TryGetProperty(p, out cur))
                    return null;
            }

            return cur.ValueKind == JsonValueKind.String
                ? cur.GetString()
                : null;
        }

        /// <summary>
        /// Returns the map page. pointsJson is spliced in directly as the points array literal.
        /// Leaflet and the OpenStreetMap tiles load from the network; when Leaflet is missing or
        /// the script throws, the page shows the error text and posts "JS_ERROR|". Each point gets
        /// a marker keyed by id, a popup, and a hover card whose thumbnail is requested only on
        /// first hover; a click posts "SELECT|id". Bounds are fitted with 15% padding, or a fixed
        /// view at zoom 5 is used when there are no points; window.focusPoint zooms to 15 and opens
        /// the popup.
        /// </summary>
        private static string BuildLeafletHtmlSimple(string pointsJson)
        {
            return @"
<!DOCTYPE html>
<html>
<head>
<meta charset='utf-8' />
<meta name='viewport' content='width=device-width, initial-scale=1' />
<meta name='referrer' content='strict-origin-when-cross-origin' />
<link rel='stylesheet' href='https://unpkg.com/leaflet@1.9.4/dist/leaflet.css' />
<style>
  html, body, #map { height:100%; width:100%; margin:0; padding:0; }
  body { font-family: Segoe UI, Arial, sans-serif; }
  .fossil-hover-card { min-width:180px; max-width:250px; }
  .fossil-hover-card img { display:block; max-width:240px; max-height:160px; margin:0 auto 7px; border-radius:4px; object-fit:contain; }
  .fossil-hover-title { font-weight:600; margin-bottom:5px; overflow-wrap:anywhere; }
  .fossil-hover-coordinates { color:#444; line-height:1.35; white-space:pre-line; }
  .fossil-hover-no-image { padding:16px 8px; margin-bottom:7px; text-align:center; color:#666; background:#eee; border-radius:4px; }
</style>
</head>
<body>
<div id='map'></div>

<script src='https://unpkg.com/leaflet@1.9.4/dist/leaflet.js'></script>

<script>
(function () {
  try {
    const points = " + pointsJson + @";

    if (typeof L === 'undefined') {
      throw new Error('Leaflet not loaded (L is undefined). Check internet access or CDN blocking.');
    }

    const map = L.map('map');

    L.tileLayer('https://{s}.tile.openstreetmap.org/{z}/{x}/{y}.png', {
      maxZoom: 20,
      attribution: '&copy; OpenStreetMap'
    }).addTo(map);

    const bounds = L.latLngBounds([]);
    const markersById = {};

    function safeText(s) {
      return (s ?? '').toString();
    }

    for (const p of points) {
      const ll = L.latLng(p.lat, p.lng);
      bounds.extend(ll);

      const m = L.marker(ll).addTo(map);
      markersById[p.id] = m;

      const title = safeText(p.title);
      const popup = document.createElement('div');
      popup.textContent = title + ' — ' + p.lat.toFixed(6) + ', ' + p.lng.toFixed(6);
      m.bindPopup(popup);

      const hoverCard = document.createElement('div');
      hoverCard.className = 'fossil-hover-card';

      let hoverImage = null;
      if (p.thumbnailUrl) {
        hoverImage = document.createElement('img');
        hoverImage.alt = 'Specimen thumbnail';
        hoverCard.appendChild(hoverImage);
      } else {
        const noImage = document.createElement('div');
        noImage.className = 'fossil-hover-no-image';
        noImage.textContent = 'No specimen image available';
        hoverCard.appendChild(noImage);
      }

      const hoverTitle = document.createElement('div');
      hoverTitle.className = 'fossil-hover-title';
      hoverTitle.textContent = title;
      hoverCard.appendChild(hoverTitle);

      const coordinates = document.createElement('div');
      coordinates.className = 'fossil-hover-coordinates';
      coordinates.textContent = 'Latitude: ' + p.lat.toFixed(6) +
        '\nLongitude: ' + p.lng.toFixed(6);
      hoverCard.appendChild(coordinates);

      m.bindTooltip(hoverCard, { direction: 'top', offset: [0, -12], opacity: 0.98 });
      m.on('mouseover', function () {
        if (hoverImage && !hoverImage.src)
          hoverImage.src = p.thumbnailUrl;
      });

      m.on('click', function () {
        if (window.chrome && window.chrome.webview) {
          window.chrome.webview.postMessage('SELECT|' + p.id);
        }
      });
    }

    if (points.length > 0) {
      map.fitBounds(bounds.pad(0.15));
    } else {
      map.setView([45.5017, -73.5673], 5);
    }

    window.focusPoint = function (id) {
      const m = markersById[id];
      if (!m) return;
      const ll = m.getLatLng();
      map.setView(ll, 15, { animate: true });
      m.openPopup();
    };
  } catch (err) {
    const msg = (err && err.message) ? err.message : String(err);
    document.body.innerHTML = '<pre style=""padding:12px;white-space:pre-wrap"">MAP ERROR:\n' + msg + '</pre>';

    if (window.chrome && window.chrome.webview) {
      window.chrome.webview.postMessage('JS_ERROR|' + msg);
    }

    console.error(err);
  }
})();
</script>
</body>
</html>";
        }

        /// <summary>
        /// One plotted record; Id is the JSON file path, which is also the marker key in the page
        /// and the value matched against list rows.
        /// </summary>
        private sealed class MapPoint
        {
            public string Id { get; set; } = "";
            public string Inventory { get; set; }
            public string MatchedTaxon { get; set; }
            public string SiteCode { get; set; }
            public double Lat { get; set; }
            public double Lng { get; set; }
            public string ImagePath { get; set; }
            public string ThumbnailKey { get; set; }
        }

        /// <summary>
        /// Scan result before the coordinate filter; Lat and Lng stay null when missing or
        /// unparsable, and ImagePath is set only when both are present and an image was found.
        /// </summary>
        private sealed class ScannedRecord
        {
            public string Id { get; set; } = "";
            public string Inventory { get; set; } = "";
            public string SiteCode { get; set; } = "";
            public string MatchedTaxon { get; set; } = "";
            public double? Lat { get; set; }
            public double? Lng { get; set; }
            public string ImagePath { get; set; }
        }

        /// <summary>
        /// Combo entry; an empty Value stands for "all sites".
        /// </summary>
        private sealed class SiteOption
        {
            public string Label { get; set; } = "";
            public string Value { get; set; } = "";
        }

        /// <summary>
        /// The list keeps the order candidates were added in, which is their priority, while the
        /// case-insensitive set drops repeats of the same full path.
        /// </summary>
        private struct PathCandidates
        {
            public HashSet<string> seenCandidates;
            public List<string> candidates;
        }
        /// <summary>
        /// Normalizes a candidate to a full path and adds it once; blank paths and paths that
        /// GetFullPath rejects are ignored.
        /// </summary>
        private static void AddTaxonomyCandidateFolder(
            string folderPath,
            ref PathCandidates state)
        {
            if (string.IsNullOrWhiteSpace(folderPath))
                return;

            try
            {
                var fullPath =
                    Path.GetFullPath(folderPath);

                if (state.seenCandidates.Add(fullPath))
                    state.candidates.Add(fullPath);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Reads a direct child property only when it holds a JSON string; numbers, objects and
        /// missing properties give null.
        /// </summary>
        private static string TryGetString(
            JsonElement scientificClassification,
            string propertyName)
        {
            if (scientificClassification.TryGetProperty(
                    propertyName,
                    out var property) &&
                property.ValueKind == JsonValueKind.String)
            {
                return property.GetString();
            }

            return null;
        }
        /// <summary>
        /// Stores the trimmed value under key, overwriting any earlier value; null or blank values
        /// leave the dictionary unchanged.
        /// </summary>
        private static void Add(string key, string val, Dictionary<string, string> taxa)
        {
            val = (val ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(val))
                taxa[key] = val;
        }
    }
}
