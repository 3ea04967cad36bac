/*
 * Starts the two pieces the interactive map needs: a loopback TCP listener served by
 * RunMapServerAsync on a pool thread, and the WebView2 core with its message and permission
 * handlers attached. Each method returns early once its work is done, so callers can invoke both
 * before every map load.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WinFormsMdiPrototype;

namespace CalteMex.Controls
{
    public partial class GpsMapControl2 : SectionEditorControlBase<CalteMex.Entities.MuseumSpecimenRecord, CalteMex.Entities.GpsCoordinates>, ISaveRequestingEditor<CalteMex.Entities.MuseumSpecimenRecord>, IJsonSectionEditor<CalteMex.Entities.MuseumSpecimenRecord>
    {
        private async Task StartMapServerAsync()
        {
            // A non-null listener means the server is already running, so a second call opens no
            // extra port.
            if (_mapServer != null)
            {
                return;
            }

            _mapServerCts = new CancellationTokenSource();
            // Port 0 lets the OS choose a free port; the real number is only known after Start and
            // is read back from LocalEndpoint.
            _mapServer = new TcpListener(IPAddress.Loopback, 0);
            _mapServer.Start();
            _mapServerPort = ((IPEndPoint)_mapServer.LocalEndpoint).Port;
            _mapServerTask = Task.Run(RunMapServerAsync);
            // Nothing is actually awaited here; the listener starts synchronously and the serving
            // loop runs in the background task.
            await Task.CompletedTask;
        }

        private async Task InitializeWebViewAsync()
        {
            if (_webReady)
            {
                return;
            }

            await webViewMap.EnsureCoreWebView2Async();
            _webReady = true;

            if (webViewMap.CoreWebView2 != null)
            {
                try { webViewMap.CoreWebView2.Settings.UserAgent = "CalteMex/1.0 (GpsMapControl2)"; } catch { }
                // Removing before adding leaves exactly one subscription per handler even if this
                // block runs again on the same core.
                webViewMap.CoreWebView2.WebMessageReceived -= OnWebMessageReceived;
                webViewMap.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
                webViewMap.CoreWebView2.PermissionRequested -= OnPermissionRequested;
                webViewMap.CoreWebView2.PermissionRequested += OnPermissionRequested;
            }
        }
    }
}
