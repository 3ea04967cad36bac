/*
 * Runs a minimal HTTP/1.1 server over a raw TCP listener for one pairing session. Start picks a
 * free port and launches an accept loop. Each connection is read as a single GET request, checked
 * against the session token and expiry by AnswerAsync, and answered with a small HTML page before
 * the connection closes. Scan and specimen requests reach the desktop through events carrying a
 * completion, and the page waits on that completion for up to 30 seconds. Dispose cancels and
 * stops the listener, which ends the accept loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using CalteMex.LocationTracking;
using FreePreview;

namespace PhoneScanner
{
    /// <summary>
    /// The temporary local web server a phone on the same network opens through the pairing link.
    /// It serves a small scan page; every request must carry the session token, and nothing is
    /// answered once the session has expired. Scans are handed to the desktop as LookupRequest and
    /// specimen views as MobileSpecimenRequestEventArgs, and the page shows the desktop's answer.
    /// Events are raised on a thread-pool thread.
    /// </summary>
    internal sealed class PhoneScannerServer : IDisposable
    {
        /// <summary>
        /// The same limit applies to scans and specimen views; a scan that times out shows a
        /// timeout message with status 200, while a specimen view returns 504.
        /// </summary>
        private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Changes only the page title and the text of the submit button.
        /// </summary>
        private readonly bool _inventoryMode;
        /// <summary>
        /// Decides whether a specimen page also shows the text of the record file.
        /// </summary>
        private readonly ExportVisibility _accessMode;
        private readonly IPAddress _listenAddress;
        /// <summary>
        /// Null while stopped; IsRunning and the guard in Start rely on this.
        /// </summary>
        private TcpListener? _listener;
        /// <summary>
        /// Cancelled by Dispose so that the accept loop can tell a deliberate stop from a socket
        /// failure.
        /// </summary>
        private CancellationTokenSource? _stopping;

        /// <summary>
        /// listenAddress is where the server listens; by default every local address, so a phone
        /// on the network can reach it.
        /// </summary>
        public PhoneScannerServer(TimeSpan sessionLifetime, bool inventoryMode, ExportVisibility accessMode, IPAddress? listenAddress = null)
        {
            _inventoryMode = inventoryMode;
            _accessMode = accessMode;
            _listenAddress = listenAddress ?? IPAddress.Any;
            // The expiry is counted from construction, not from Start.
            Session = new PairingSession { ExpiresAt = DateTimeOffset.Now.Add(sessionLifetime) };
        }

        /// <summary>
        /// Raised for every request that passes the token and expiry checks.
        /// </summary>
        public event EventHandler<PairedEventArgs>? ActivityReceived;
        public event EventHandler<LookupRequest>? SpecimenScanReceived;
        public event EventHandler<MobileSpecimenRequestEventArgs>? MobileSpecimenRequested;
        public event EventHandler<string>? ServerError;

        public PairingSession Session { get; }

        /// <summary>
        /// Zero until Start has run; the pairing and specimen URLs both use it.
        /// </summary>
        public int Port { get; private set; }

        public bool IsRunning => _listener is not null;

        /// <summary>Listens on a free port chosen by the system.</summary>
        public void Start()
        {
            // A second Start while running does nothing and keeps the same port.
            if (_listener is not null)
                return;

            // Port 0 asks the system for any free port, which is then read back from the bound
            // endpoint.
            var listener = new TcpListener(_listenAddress, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            _listener = listener;
            _stopping = new CancellationTokenSource();
            // The loop is not awaited; its failures reach ServerError instead of the caller.
            _ = AcceptClientsAsync(listener, _stopping.Token);
        }

        /// <summary>
        /// The token goes in the query string, where AnswerAsync checks it.
        /// </summary>
        public string BuildPairingUrl(IPAddress address)
            => $"http://{FormatHost(address)}:{Port}/?token={Session.Token}";

        /// <summary>
        /// The id is written in N format, 32 hex digits without hyphens, which Guid.TryParse in
        /// AnswerAsync accepts.
        /// </summary>
        public string BuildSpecimenUrl(IPAddress address, Guid calteMexId)
            => $"http://{FormatHost(address)}:{Port}/specimen/{calteMexId:N}?token={Session.Token}";

        /// <summary>
        /// An IPv6 literal must be wrapped in square brackets to serve as a URL host.
        /// </summary>
        private static string FormatHost(IPAddress address)
            => address.AddressFamily == AddressFamily.InterNetworkV6 ? "[" + address + "]" : address.ToString();

        private async Task AcceptClientsAsync(TcpListener listener, CancellationToken cancellation)
        {
            while (!cancellation.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (ObjectDisposedException)
                {
                    // A disposed listener ends the loop.
                    return;
                }
                catch (SocketException) when (cancellation.IsCancellationRequested)
                {
                    // A socket error counts as a stop only once cancellation has been requested.
                    return;
                }
                catch (Exception ex)
                {
                    // Other accept errors are reported, and the loop keeps listening.
                    ServerError?.Invoke(this, ex.Message);
                    continue;
                }

                // Each connection is handled without awaiting, so one slow phone does not hold up
                // the next.
                _ = HandleClientAsync(client);
            }
        }

        private async Task HandleClientAsync(TcpClient client)
        {
            // The client is disposed after one response, which matches the Connection: close
            // header.
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    string remote = (client.Client.RemoteEndPoint as IPEndPoint)?.Address.ToString() ?? string.Empty;
                    // ASCII is enough for the request line and headers; leaveOpen keeps the stream
                    // available for writing the response.
                    var reader = new StreamReader(stream, Encoding.ASCII, false, 4096, leaveOpen: true);
                    string? requestLine = await reader.ReadLineAsync().ConfigureAwait(false);
                    if (string.IsNullOrWhiteSpace(requestLine))
                        return;

                    string? userAgent = null;
                    string? header;
                    // Headers run to the first empty line or to the end of the stream; only
                    // User-Agent is kept, and any body is ignored.
                    while (!string.IsNullOrEmpty(header = await reader.ReadLineAsync().ConfigureAwait(false)))
                    {
                        if (header!.StartsWith("User-Agent:", StringComparison.OrdinalIgnoreCase))
                            userAgent = header.Substring("User-Agent:".Length).Trim();
                    }

                    // A line such as GET /scan?token=...&code=... HTTP/1.1 splits into method,
                    // target and version.
                    string[] parts = requestLine!.Split(' ');
                    // Anything other than GET gets 405 without reaching the token check.
                    if (parts.Length < 2 || !string.Equals(parts[0], "GET", StringComparison.OrdinalIgnoreCase))
                    {
                        await WriteHttpResponseAsync(stream, 405, "Method Not Allowed", Page("Not supported", "Only page requests are answered.")).ConfigureAwait(false);
                        return;
                    }

                    (int status, string reason, string body) = await AnswerAsync(parts[1], remote, userAgent).ConfigureAwait(false);
                    await WriteHttpResponseAsync(stream, status, reason, body).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
                {
                    // Network failures are reported; other exceptions are not caught here.
                    ServerError?.Invoke(this, ex.Message);
                }
            }
        }

        private async Task<(int Status, string Reason, string Body)> AnswerAsync(string target, string remote, string? userAgent)
        {
            int queryStart = target.IndexOf('?');
            string path = queryStart < 0 ? target : target.Substring(0, queryStart);
            // ParseQueryString decodes percent escapes; a missing key reads as null, which then
            // fails the token comparison.
            var query = System.Web.HttpUtility.ParseQueryString(queryStart < 0 ? string.Empty : target.Substring(queryStart + 1));

            // Browsers request the icon on their own, so it is answered before the token check and
            // is not counted as activity.
            if (path == "/favicon.ico")
                return (404, "Not Found", string.Empty);
            // The token is checked before expiry, so a wrong token gets 403 even after the session
            // ends; the comparison is exact and case-sensitive.
            if (!string.Equals(query["token"], Session.Token, StringComparison.Ordinal))
                return (403, "Forbidden", Page("Not paired", "This link is not valid. Scan the pairing QR code shown by CalteMex again."));
            if (Session.IsExpiredAt(DateTimeOffset.Now))
                return (410, "Gone", Page("Session expired", "This pairing session has expired. Start a new pairing session in CalteMex."));

            // Only requests that pass both checks update the session and raise ActivityReceived.
            RecordActivity(remote, userAgent);

            if (path == "/")
                return (200, "OK", ScanPage(null));

            if (path == "/scan")
            {
                string code = (query["code"] ?? string.Empty).Trim();
                if (!TryReadSpecimenId(code, out Guid specimenId))
                    return (400, "Bad Request", ScanPage(new LookupResult(false, "invalid", "This is not a CalteMex specimen code.")));

                // The trimmed code is passed along with the parsed id, so the desktop sees what
                // was scanned.
                var request = new LookupRequest(specimenId, code, remote, userAgent);
                EventHandler<LookupRequest>? handler = SpecimenScanReceived;
                // Without a subscriber, the request is marked with an error at once instead of the
                // event being raised.
                if (handler is null)
                    request.MarkError("CalteMex is not ready to receive specimen scans.");
                else
                    handler(this, request);

                // Null means no answer arrived within the timeout, and it is shown as a timeout
                // result on the scan page.
                LookupResult result = await WaitAsync(request.Completion).ConfigureAwait(false)
                    ?? new LookupResult(false, "timeout", "CalteMex did not answer in time.");
                return (200, "OK", ScanPage(result));
            }

            if (path.StartsWith("/specimen/", StringComparison.Ordinal) &&
                Guid.TryParse(path.Substring("/specimen/".Length), out Guid id))
            {
                var request = new MobileSpecimenRequestEventArgs(id, remote, userAgent);
                EventHandler<MobileSpecimenRequestEventArgs>? handler = MobileSpecimenRequested;
                // With no subscriber, Fail completes the request with an exception, which the
                // catch below turns into a 500 page.
                if (handler is null)
                    request.Fail();
                else
                    handler(this, request);

                SpecimenLoadResult? loaded;
                try
                {
                    Task<SpecimenLoadResult?> completion = request.Completion;
                    // The delay is not cancelled when the answer comes first; it simply runs out.
                    if (await Task.WhenAny(completion, Task.Delay(AnswerTimeout)).ConfigureAwait(false) != completion)
                        return (504, "Gateway Timeout", Page("No answer", "CalteMex did not answer in time."));
                    loaded = await completion.ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // MarkError, Fail and any exception the answer carries all end up here, with
                    // the exception's message shown on the page.
                    return (500, "Internal Server Error", Page("Specimen unavailable", ex.Message));
                }

                // MarkNotFound completes with null, which gives 404.
                return loaded is null
                    ? (404, "Not Found", Page("Not found", "No matching specimen exists in the active collection."))
                    : (200, "OK", SpecimenPage(loaded));
            }

            return (404, "Not Found", Page("Not found", "This page does not exist."));
        }

        /// <summary>Accepts an FCSPEC scan code or a bare specimen GUID.</summary>
        private static bool TryReadSpecimenId(string code, out Guid specimenId)
        {
            specimenId = Guid.Empty;
            // Structured scan codes are tried first; a parsed code of any other kind is refused
            // rather than read as a GUID.
            if (LocationScanCodeService.TryParse(code, out LocationScanCode? parsed) && parsed is not null)
            {
                if (parsed.Kind != LocationScanCodeKind.Specimen)
                    return false;
                specimenId = parsed.Id;
                return true;
            }

            // A bare GUID is accepted only when it is not Guid.Empty.
            return Guid.TryParse(code, out specimenId) && specimenId != Guid.Empty;
        }

        private static async Task<LookupResult?> WaitAsync(Task<LookupResult> completion)
        {
            // Returns null on timeout; a faulted answer rethrows when awaited.
            if (await Task.WhenAny(completion, Task.Delay(AnswerTimeout)).ConfigureAwait(false) != completion)
                return null;
            return await completion.ConfigureAwait(false);
        }

        private void RecordActivity(string remote, string? userAgent)
        {
            // Captured before the session fields below change, so the event can flag the first
            // paired request.
            bool firstPair = !Session.IsPaired;
            Session.LastActivityAt = DateTimeOffset.Now;
            Session.RemoteAddress = remote;
            Session.UserAgent = userAgent;
            ActivityReceived?.Invoke(this, new PairedEventArgs(remote, userAgent, firstPair));
        }

        private string ScanPage(LookupResult? result)
        {
            string title = _inventoryMode ? "CalteMex Inventory Scanner" : "CalteMex Phone Scanner";
            var body = new StringBuilder();
            if (result is not null)
            {
                // Red for failures, orange for wrong_location or unexpected statuses, and green
                // for other successes.
                string color = !result.Success ? "#b22222" : result.Status is "wrong_location" or "unexpected" ? "#d2691e" : "#228b22";
                body.Append("<p class=\"result\" style=\"color:").Append(color).Append("\">")
                    .Append(Encode(result.Message)).Append("</p>");
            }

            // The token rides along as a hidden field, so the next submitted scan passes the
            // check.
            body.Append("<form action=\"/scan\" method=\"get\">")
                .Append("<input type=\"hidden\" name=\"token\" value=\"").Append(Encode(Session.Token)).Append("\">")
                .Append("<input name=\"code\" autofocus autocomplete=\"off\" placeholder=\"Scan or type a specimen code\">")
                .Append("<button type=\"submit\">").Append(_inventoryMode ? "Record" : "Open").Append("</button>")
                .Append("</form>");
            return Document(title, body.ToString());
        }

        /// <summary>
        /// Public-safe access shows the descriptor only; internal full access adds the record
        /// file as stored.
        /// </summary>
        private string SpecimenPage(SpecimenLoadResult loaded)
        {
            var body = new StringBuilder();
            body.Append("<h2>").Append(Encode(loaded.Descriptor)).Append("</h2>");
            // The file is read fresh on each request, and its text is HTML-encoded.
            if (_accessMode == ExportVisibility.InternalFull && File.Exists(loaded.Path))
            {
                body.Append("<pre>").Append(Encode(File.ReadAllText(loaded.Path))).Append("</pre>");
            }

            return Document("CalteMex specimen", body.ToString());
        }

        private static string Page(string heading, string message)
            => Document(heading, "<p>" + Encode(message) + "</p>");

        private static string Document(string title, string body)
            => "<!DOCTYPE html><html><head><meta charset=\"utf-8\">" +
               "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">" +
               "<title>" + Encode(title) + "</title>" +
               "<style>body{font-family:sans-serif;margin:1.2em}input{font-size:1.2em;width:100%;margin:.5em 0}" +
               "button{font-size:1.2em;padding:.4em 1.2em}pre{white-space:pre-wrap;font-size:.8em}</style>" +
               "</head><body><h1>" + Encode(title) + "</h1>" + body + "</body></html>";

        /// <summary>
        /// Null becomes an empty string.
        /// </summary>
        private static string Encode(string? text) => WebUtility.HtmlEncode(text ?? string.Empty);

        private static async Task WriteHttpResponseAsync(Stream stream, int status, string reason, string body)
        {
            // Content-Length counts UTF-8 bytes, not characters; a body with one é is one byte
            // longer than its length in characters.
            byte[] content = Encoding.UTF8.GetBytes(body);
            // no-store keeps token-bearing pages out of caches, and Connection: close tells the
            // phone that one request is answered per connection.
            string head =
                $"HTTP/1.1 {status} {reason}\r\n" +
                "Content-Type: text/html; charset=utf-8\r\n" +
                $"Content-Length: {content.Length}\r\n" +
                "Cache-Control: no-store\r\n" +
                "Connection: close\r\n\r\n";
            byte[] headBytes = Encoding.ASCII.GetBytes(head);
            await stream.WriteAsync(headBytes, 0, headBytes.Length).ConfigureAwait(false);
            await stream.WriteAsync(content, 0, content.Length).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
        }

        public void Dispose()
        {
            // The field is cleared first so that IsRunning turns false.
            TcpListener? listener = _listener;
            _listener = null;
            // Cancelling before Stop lets the accept loop treat the resulting socket error as a
            // stop rather than report it.
            _stopping?.Cancel();
            listener?.Stop();
            // Calling Dispose again finds both fields null and does nothing.
            _stopping?.Dispose();
            _stopping = null;
        }
    }
}
