/*
 * Hosts a temporary phone pairing service for one window: it creates a PhoneScannerServer, shows
 * the pairing link and QR code for a chosen LAN address, and mirrors the server's events in a grid
 * of status labels. Three constructor flags pick the variant: inventory scanning, specimen lookup,
 * or mobile read-only access. StartScanner is the single place a server is built; it first
 * disposes any existing one, so settings changes, the New Session button and expired sessions all
 * go through it. Server events are marshalled to the UI thread through the private Invoke helper
 * and then re-raised as this form's own events. A one-second timer keeps the expiry countdown
 * current.
 */
using CalteMex.Licensing;
using CalteMex.Help.WinForms;
using CalteMex.Theming;
using FreePreview;

namespace PhoneScanner;

internal sealed class PhoneScannerForm : Form
{
    /// <summary>
    /// Fixed at construction. When true, the access-mode and duration combos are never filled or
    /// placed, so the session is always PublicSafe and lasts 30 minutes.
    /// </summary>
    private readonly bool _inventoryMode;
    /// <summary>
    /// When true, a successful scan result hides this window and reactivates its owner.
    /// </summary>
    private readonly bool _hideAfterSuccess;
    /// <summary>
    /// Selects the feature demanded at construction, the help topics, the captions and a taller
    /// window.
    /// </summary>
    private readonly bool _mobileAccessOnly;

    private readonly ComboBox _networkAddress = new();
    private readonly PictureBox _pairingQr = new();
    private readonly TextBox _pairingLink = new();
    private readonly Label _status = new();
    private readonly Label _computer = new();
    private readonly Label _port = new();
    private readonly Label _expires = new();
    private readonly Label _device = new();
    private readonly Label _lastActivity = new();
    private readonly Label _lastSpecimen = new();
    private readonly Label _lastScanResult = new();
    private readonly Button _copyLink = new();
    private readonly Button _newSession = new();
    private readonly Button _close = new();
    private readonly ComboBox _accessMode = new();
    private readonly ComboBox _sessionDuration = new();
    /// <summary>
    /// Drives UpdateExpiry, so the countdown has one-second resolution.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    /// <summary>
    /// Null before the first start and after StopServer. It also stays null when the server
    /// constructor throws, but it keeps the instance when only Start throws.
    /// </summary>
    private PhoneScannerServer? _server;
    /// <summary>
    /// Owned by this form. ReplaceQrBitmap disposes the previous bitmap whenever a new one is
    /// assigned.
    /// </summary>
    private Bitmap? _qrBitmap;

    /// <summary>
    /// Raised on the UI thread for each phone scan. If nothing is subscribed, the request is marked
    /// as an error instead.
    /// </summary>
    public event EventHandler<LookupRequest>? SpecimenScanReceived;
    /// <summary>
    /// Raised on the UI thread. With no subscriber, or when a subscriber throws, the request is
    /// failed.
    /// </summary>
    public event EventHandler<MobileSpecimenRequestEventArgs>? MobileSpecimenRequested;

    public PhoneScannerForm(bool inventoryMode = false, bool hideAfterSuccess = true, bool mobileAccessOnly = false)
    {
        // The entitlement check runs before any control or server is created. Mobile-only mode
        // checks a different feature than scanning does.
        EntitlementAuthorization.Demand(
            mobileAccessOnly
                ? CalteMexFeature.MobileSpecimenAccess
                : CalteMexFeature.QrBarcodeTracking,
            EntitlementOperation.View);
        _inventoryMode = inventoryMode;
        _hideAfterSuccess = hideAfterSuccess;
        _mobileAccessOnly = mobileAccessOnly;
        // Inventory mode takes precedence over mobile-only mode here and in the title when both
        // flags are set.
        int baseHelpTopicId = _inventoryMode
            ? HelpContextIds.InventoryQrBarcodeScanning
            : _mobileAccessOnly
                ? HelpContextIds.SpecimenQrMobileAccess
                : HelpContextIds.PhoneScannerFindSpecimen;
        HtmlHelpService.SetContext(this, baseHelpTopicId);
        Text = inventoryMode
            ? "CalteMex Phone Scanner — Inventory"
            : mobileAccessOnly
                ? "CalteMex — Mobile Specimen Access"
                : "CalteMex Phone Scanner — Find Specimen";
        StartPosition = FormStartPosition.CenterParent;
        Width = 780;
        Height = _mobileAccessOnly ? 780 : 720;
        MinimumSize = new Size(700, 650);

        // The lists are built before StartScanner because the new server reads its lifetime and
        // access mode from the selected combo items. Selecting a network address during
        // BuildNetworkAddressList fires RefreshPairingDetails while _server is still null, so that
        // call returns early. StartScanner then calls it again.
        BuildLayout();
        int controlHelpTopicId = _mobileAccessOnly
            ? HelpContextIds.SpecimenQrMobileAccess
            : HelpContextIds.PhoneScannerPairing;
        HtmlHelpService.SetContext(_networkAddress, controlHelpTopicId);
        HtmlHelpService.SetContext(_pairingQr, controlHelpTopicId);
        HtmlHelpService.SetContext(_pairingLink, controlHelpTopicId);
        HtmlHelpService.SetContext(_copyLink, controlHelpTopicId);
        HtmlHelpService.SetContext(_newSession, controlHelpTopicId);
        BuildAccessModeList();
        BuildSessionDurationList();
        BuildNetworkAddressList();
        StartScanner();

        // The timer is wired after the first start. StartScanner already updated the expiry label
        // once itself.
        _timer.Tick += TimerTick;
        _timer.Start();
        ApplicationThemeManager.Register(this);
    }

    protected override void Dispose(bool disposing)
    {
        // The timer stops before the server is disposed, so no further tick is queued against it.
        // StopServer also detaches the event handlers.
        if (disposing)
        {
            _timer.Stop();
            _timer.Dispose();
            StopServer();
            _qrBitmap?.Dispose();
        }

        base.Dispose(disposing);
    }

    private void BuildLayout()
    {
        // Row 3 is fixed at 320 to fit the 300-pixel QR plus its 10-pixel margins. Row 8 takes the
        // remaining height, which keeps the button row at the bottom. AutoScroll covers windows
        // shrunk toward MinimumSize.
        TableLayoutPanel root = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 10,
            Padding = new Padding(18),
            AutoScroll = true
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 165));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (int i = 0; i < 10; i++)
            root.RowStyles.Add(i == 3
                ? new RowStyle(SizeType.Absolute, 320)
                : i == 8
                    ? new RowStyle(SizeType.Percent, 100)
                    : new RowStyle(SizeType.AutoSize));
        Controls.Add(root);

        Label title = new()
        {
            Text = _mobileAccessOnly
                ? "Open CalteMex specimens on your phone"
                : "Pair your phone with CalteMex",
            AutoSize = true,
            Font = new Font("Segoe UI", 14, FontStyle.Bold),
            Margin = new Padding(3, 0, 3, 4)
        };
        root.Controls.Add(title, 0, 0);
        root.SetColumnSpan(title, 2);

        Label instructions = new()
        {
            Text = _mobileAccessOnly
                ? "Your phone and this computer must be on the same Wi-Fi/network. This temporary read-only session lets the phone open specimen summaries, images and PDFs; no phone app is required."
                : "Your phone and this computer must be on the same Wi-Fi/network. Scan the pairing QR with the phone's normal camera; no CalteMex phone app is required.",
            AutoSize = true,
            MaximumSize = new Size(690, 0),
            Margin = new Padding(3, 0, 3, 12)
        };
        root.Controls.Add(instructions, 0, 1);
        root.SetColumnSpan(instructions, 2);

        AddFormRow(root, 2, "Network address", _networkAddress);
        _networkAddress.DropDownStyle = ComboBoxStyle.DropDownList;
        // Choosing another address rebuilds the link and QR for the same running server.
        _networkAddress.SelectedIndexChanged += (_, _) => RefreshPairingDetails();

        // With Anchor set to None and a fixed size, the QR stays 300×300 and centred in its
        // two-column cell.
        _pairingQr.Dock = DockStyle.None;
        _pairingQr.Anchor = AnchorStyles.None;
        _pairingQr.SizeMode = PictureBoxSizeMode.Zoom;
        _pairingQr.Size = new Size(300, 300);
        _pairingQr.MinimumSize = new Size(300, 300);
        _pairingQr.MaximumSize = new Size(300, 300);
        _pairingQr.Margin = new Padding(10);
        root.Controls.Add(_pairingQr, 0, 3);
        root.SetColumnSpan(_pairingQr, 2);

        _pairingLink.ReadOnly = true;
        _pairingLink.Dock = DockStyle.Fill;
        _pairingLink.Font = new Font("Consolas", 8.5F);
        root.Controls.Add(_pairingLink, 0, 4);
        root.SetColumnSpan(_pairingLink, 2);

        StyleValueLabel(_computer);
        StyleValueLabel(_port);
        StyleValueLabel(_status);
        StyleValueLabel(_device);
        StyleValueLabel(_expires);
        StyleValueLabel(_lastActivity);
        StyleValueLabel(_lastSpecimen);
        StyleValueLabel(_lastScanResult);

        // The grid holds two label/value pairs per row: labels go in columns 0 and 2, values in
        // columns 1 and 3. AddCompactRow adds rows as needed.
        TableLayoutPanel details = new()
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            ColumnCount = 4,
            Margin = new Padding(0, 8, 0, 8)
        };
        details.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        details.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        details.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        details.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        AddCompactRow(details, 0, 0, "Computer", _computer);
        AddCompactRow(details, 2, 0, "Port", _port);
        AddCompactRow(details, 0, 1, "Status", _status);
        AddCompactRow(details, 2, 1, "Connected device", _device);
        AddCompactRow(details, 0, 2, "Expires", _expires);
        AddCompactRow(details, 2, 2, "Last activity", _lastActivity);
        AddCompactRow(details, 0, 3, "Last specimen", _lastSpecimen);
        AddCompactRow(details, 2, 3, "Scan result", _lastScanResult);
        // Only in non-inventory mode do the two combos get rows 4 and 5. Each spans three columns
        // so the 245-pixel width is not squeezed.
        if (!_inventoryMode)
        {
            _accessMode.DropDownStyle = ComboBoxStyle.DropDownList;
            _accessMode.Width = 245;
            AddCompactRow(details, 0, 4, "Mobile access", _accessMode);
            details.SetColumnSpan(_accessMode, 3);
            _sessionDuration.DropDownStyle = ComboBoxStyle.DropDownList;
            _sessionDuration.Width = 245;
            AddCompactRow(details, 0, 5, "Session duration", _sessionDuration);
            details.SetColumnSpan(_sessionDuration, 3);
        }
        root.Controls.Add(details, 0, 5);
        root.SetColumnSpan(details, 2);

        Label help = new()
        {
            AutoSize = true,
            MaximumSize = new Size(690, 0),
            Text = _inventoryMode
                ? "Inventory Phase 3: after pairing, scan specimen labels with the phone. Each accepted scan is sent to the open Inventory Session and recorded there; collection specimen files are not edited. Keep the exact 'Found at' location selected in the Inventory Session when inventorying a drawer or cabinet subtree."
                : "Mobile specimen access is read-only and token-protected. PRO uses Public-safe mode. Institutional administrators can explicitly start a new session in Internal full record mode; institutional mobile activity is written to the collection audit log.",
            Font = new Font("Segoe UI", 9F, FontStyle.Italic),
            Margin = new Padding(3, 4, 3, 6)
        };
        root.Controls.Add(help, 0, 6);
        root.SetColumnSpan(help, 2);

        Label recovery = new()
        {
            AutoSize = true,
            MaximumSize = new Size(690, 0),
            Text = _mobileAccessOnly
                ? "If the phone cannot connect, confirm both devices are on the same network and allow CalteMex through Windows Firewall on Private networks. Closing this window immediately stops Mobile Access."
                : "If the phone cannot connect, confirm both devices are on the same network and allow CalteMex through Windows Firewall on Private networks. Closing this window immediately stops the local scanner service.",
            Margin = new Padding(3, 0, 3, 10)
        };
        root.Controls.Add(recovery, 0, 7);
        root.SetColumnSpan(recovery, 2);

        // Buttons flow right to left, so the first added (_close) appears rightmost.
        FlowLayoutPanel buttons = new()
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft
        };
        _close.Text = _mobileAccessOnly ? "Close / Stop Mobile Access" : "Close / Stop Scanner";
        _close.AutoSize = true;
        _newSession.Text = _mobileAccessOnly ? "New Mobile Session" : "New Pairing Session";
        _newSession.AutoSize = true;
        _copyLink.Text = _mobileAccessOnly ? "Copy Mobile Link" : "Copy Pairing Link";
        _copyLink.AutoSize = true;
        _close.Click += (_, _) => Close();
        // Disposes the current server and starts a fresh one, producing a new link and QR.
        _newSession.Click += (_, _) => StartScanner();
        _copyLink.Click += (_, _) => CopyPairingLink();
        buttons.Controls.Add(_close);
        buttons.Controls.Add(_newSession);
        buttons.Controls.Add(_copyLink);
        root.Controls.Add(buttons, 0, 9);
        root.SetColumnSpan(buttons, 2);
        // Pressing Enter triggers the Close button.
        AcceptButton = _close;
    }

    /// <summary>
    /// The column argument is the label column, and the value goes one column to its right. The
    /// loop grows RowCount one AutoSize row at a time. For example, asking for row 5 in a grid with
    /// 4 rows adds two rows.
    /// </summary>
    private static void AddCompactRow(TableLayoutPanel table, int column, int row, string title, Control value)
    {
        while (table.RowCount <= row)
        {
            table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }

        Label label = new()
        {
            Text = title + ":",
            AutoSize = true,
            Font = new Font("Segoe UI", 9, FontStyle.Bold),
            Anchor = AnchorStyles.Left,
            Margin = new Padding(3, 3, 8, 3)
        };
        value.Anchor = AnchorStyles.Left;
        value.Margin = new Padding(3);
        table.Controls.Add(label, column, row);
        table.Controls.Add(value, column + 1, row);
    }

    /// <summary>
    /// The label sits in column 0 and the value fills column 1. The 7-pixel top margin lines the
    /// label up with the combo text.
    /// </summary>
    private static void AddFormRow(TableLayoutPanel table, int row, string title, Control value)
    {
        Label label = new()
        {
            Text = title,
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(3, 7, 8, 3)
        };
        value.Dock = DockStyle.Fill;
        value.Margin = new Padding(3, 3, 3, 6);
        table.Controls.Add(label, 0, row);
        table.Controls.Add(value, 1, row);
    }

    /// <summary>
    /// The dash is the placeholder for "no value yet". StartScanner resets the labels to the same
    /// dash.
    /// </summary>
    private static void StyleValueLabel(Label label)
    {
        label.AutoSize = true;
        label.Text = "—";
    }

    /// <summary>
    /// InternalFull requires three things: not inventory mode, the second item selected, and the
    /// edition gate allowing it at the moment of reading. Every other case gives PublicSafe.
    /// </summary>
    private ExportVisibility SelectedAccessMode =>
        !_inventoryMode &&
        _accessMode.SelectedIndex == 1 &&
        EditionGate.CanUseInternalFullRecord
            ? ExportVisibility.InternalFull
            : ExportVisibility.PublicSafe;

    /// <summary>
    /// Parses the chosen text by its leading digits. For example, "60 minutes" gives 60 and "15
    /// minutes" gives 15. Inventory mode, non-institutional editions, no selection, and any other
    /// text all fall back to 30 minutes.
    /// </summary>
    private TimeSpan SelectedSessionLifetime
    {
        get
        {
            if (_inventoryMode || !EditionGate.IsInstitutional || _sessionDuration.SelectedItem is not string duration)
                return TimeSpan.FromMinutes(30);
            if (duration.StartsWith("15", StringComparison.Ordinal))
                return TimeSpan.FromMinutes(15);
            if (duration.StartsWith("60", StringComparison.Ordinal))
                return TimeSpan.FromMinutes(60);
            return TimeSpan.FromMinutes(30);
        }
    }

    private void BuildSessionDurationList()
    {
        // In inventory mode the combo is left empty, and SelectedSessionLifetime ignores it
        // anyway.
        if (_inventoryMode)
            return;

        _sessionDuration.Items.Clear();
        if (EditionGate.IsInstitutional)
        {
            _sessionDuration.Items.Add("15 minutes");
            _sessionDuration.Items.Add("30 minutes");
            _sessionDuration.Items.Add("60 minutes");
            // Index 1 is the "30 minutes" entry, matching the fallback lifetime.
            _sessionDuration.SelectedIndex = 1;
        }
        else
        {
            _sessionDuration.Items.Add("30 minutes (PRO)");
            _sessionDuration.SelectedIndex = 0;
            // Non-institutional editions see a single disabled 30-minute entry.
            _sessionDuration.Enabled = false;
        }

        // Subscribed after the initial selection, so building the list does not restart anything.
        // Later changes start a new session with the new lifetime, replacing the current link, but
        // only once the window is shown and only for institutional editions.
        _sessionDuration.SelectedIndexChanged += (_, _) =>
        {
            if (IsHandleCreated && Visible && EditionGate.IsInstitutional)
                StartScanner();
        };
    }

    private void BuildAccessModeList()
    {
        if (_inventoryMode)
            return;

        _accessMode.Items.Clear();
        _accessMode.Items.Add("Public-safe (recommended)");
        // The second entry exists only when the edition allows it. Without it, index 1 cannot be
        // selected and the mode stays PublicSafe.
        if (EditionGate.CanUseInternalFullRecord)
            _accessMode.Items.Add("Internal full record — Institutional administrator");
        _accessMode.SelectedIndex = 0;
        // Changing the mode restarts the server, because the access mode is passed to it at
        // construction.
        _accessMode.SelectedIndexChanged += (_, _) =>
        {
            if (IsHandleCreated && Visible)
                StartScanner();
        };
    }

    private void BuildNetworkAddressList()
    {
        _networkAddress.Items.Clear();
        foreach (var candidate in LanAddressLocator.GetCandidates())
            _networkAddress.Items.Add(candidate);

        // The first detected candidate becomes the default address.
        if (_networkAddress.Items.Count > 0)
            _networkAddress.SelectedIndex = 0;
        else
        {
            // The loopback placeholder is what RefreshPairingDetails and both TryGetSpecimenLink
            // methods treat as "no usable address".
            _networkAddress.Items.Add(new NetworkAddressChoice("No LAN address detected", System.Net.IPAddress.Loopback));
            _networkAddress.SelectedIndex = 0;
        }
    }

    private void StartScanner()
    {
        // Stopping first guarantees at most one live server per form.
        StopServer();

        try
        {
            _server = new PhoneScannerServer(
                SelectedSessionLifetime,
                _inventoryMode,
                SelectedAccessMode);
            // Handlers are attached before Start, so no event raised during startup is missed.
            _server.ActivityReceived += ServerActivityReceived;
            _server.SpecimenScanReceived += ServerSpecimenScanReceived;
            _server.MobileSpecimenRequested += ServerMobileSpecimenRequested;
            _server.ServerError += ServerReturnedError;
            _server.Start();

            // The status labels are reset only after Start succeeds. A failure leaves them as they
            // were, apart from the status line.
            _computer.Text = Environment.MachineName;
            _port.Text = _server.Port.ToString();
            _status.Text = "Waiting for phone...";
            _status.ForeColor = SystemColors.ControlText;
            _device.Text = "—";
            _lastActivity.Text = "—";
            _lastSpecimen.Text = "—";
            _lastScanResult.Text = "—";
            RefreshPairingDetails();
            // Called directly so the Expires label is filled immediately rather than up to a
            // second later.
            TimerTick(null, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // A startup failure is reported in the status line and in a dialog instead of being
            // thrown to the caller.
            _status.Text = "Scanner service could not start";
            _status.ForeColor = Color.Firebrick;
            MessageBox.Show(this,
                "CalteMex could not start the temporary Phone Scanner service.\r\n\r\n" + ex.Message,
                "Phone Scanner", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void StopServer()
    {
        if (_server is null)
            return;

        // Handlers are removed before Dispose, so nothing the old server raises while shutting
        // down reaches this form.
        _server.ActivityReceived -= ServerActivityReceived;
        _server.SpecimenScanReceived -= ServerSpecimenScanReceived;
        _server.MobileSpecimenRequested -= ServerMobileSpecimenRequested;
        _server.ServerError -= ServerReturnedError;
        _server.Dispose();
        _server = null;
    }

    /// <summary>
    /// The PictureBox receives the new image before the old bitmap is disposed, so the control
    /// never holds a disposed image.
    /// </summary>
    private void ReplaceQrBitmap(Bitmap? newBitmap)
    {
        Bitmap? old = _qrBitmap;
        _qrBitmap = newBitmap;
        _pairingQr.Image = newBitmap;
        old?.Dispose();
    }

    private void RefreshPairingDetails()
    {
        // Returns quietly when there is no server yet, which is the case during construction.
        if (_server is null || _networkAddress.SelectedItem is not NetworkAddressChoice choice)
            return;

        // Loopback means only the placeholder choice exists. The link is replaced by a message and
        // copying is disabled.
        if (System.Net.IPAddress.IsLoopback(choice.Address))
        {
            _pairingLink.Text = "No usable local network address was detected.";
            _copyLink.Enabled = false;
            ReplaceQrBitmap(null);
            return;
        }

        string address = _server.BuildPairingUrl(choice.Address);
        _pairingLink.Text = address;
        _copyLink.Enabled = true;
        try
        {
            // If QR generation throws, the text link still works and the picture is simply blank.
            ReplaceQrBitmap(LabelImageFactory.CreateQrBitmap(address, 7));
        }
        catch
        {
            ReplaceQrBitmap(null);
        }
    }

    /// <summary>
    /// Passive lookup that never starts a server. It returns false, with an empty link and a
    /// default expiry, for an empty id, a missing, stopped or expired server, or no usable address.
    /// </summary>
    internal bool TryGetSpecimenLink(Guid calteMexId, out string pairingAddress, out DateTimeOffset expiresAt)
    {
        pairingAddress = string.Empty;
        expiresAt = default;

        if (calteMexId == Guid.Empty ||
            _server is null ||
            !_server.IsRunning ||
            _server.Session.IsExpiredAt(DateTimeOffset.Now))
            return false;

        if (_networkAddress.SelectedItem is not NetworkAddressChoice choice ||
            System.Net.IPAddress.IsLoopback(choice.Address))
            return false;

        pairingAddress = _server.BuildSpecimenUrl(choice.Address, calteMexId);
        expiresAt = _server.Session.ExpiresAt;
        return true;
    }

    /// <summary>
    /// Unlike TryGetSpecimenLink, this version restarts an absent, stopped or expired server and
    /// explains each failure in error.
    /// </summary>
    internal bool TryGetSpecimenLinkWithError(
        Guid calteMexId,
        out string pairingAddress,
        out DateTimeOffset expiresAt,
        out string? error)
    {
        pairingAddress = string.Empty;
        expiresAt = default;
        error = null;

        if (calteMexId == Guid.Empty)
        {
            error = "The current specimen does not have a stable CalteMex identifier.";
            return false;
        }

        // A restart replaces the current session and link, and resets the status labels for any
        // paired phone.
        if (_server is null || !_server.IsRunning || _server.Session.IsExpiredAt(DateTimeOffset.Now))
            StartScanner();

        // Checked again because StartScanner reports failures itself rather than throwing.
        if (_server is null || !_server.IsRunning)
        {
            error = "The CalteMex Phone Scanner service could not be started.";
            return false;
        }

        if (_networkAddress.SelectedItem is not NetworkAddressChoice choice ||
            System.Net.IPAddress.IsLoopback(choice.Address))
        {
            error = "No usable local network address was detected. Connect the computer and phone to the same Wi-Fi/network, then try again.";
            return false;
        }

        pairingAddress = _server.BuildSpecimenUrl(choice.Address, calteMexId);
        expiresAt = _server.Session.ExpiresAt;
        return true;
    }

    private void CopyPairingLink()
    {
        // Only a real link is copied. The "No usable local network address" message and empty text
        // are skipped.
        if (!string.IsNullOrWhiteSpace(_pairingLink.Text) &&
            _pairingLink.Text.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            System.Windows.Forms.Clipboard.SetText(_pairingLink.Text);
        }
    }

    private void ServerActivityReceived(object? sender, PairedEventArgs e)
    {
        // Records the remote address and the local time of the latest phone contact.
        Invoke(() =>
        {
            _status.Text = "Phone connected";
            _status.ForeColor = Color.ForestGreen;
            _device.Text = e.RemoteAddress;
            _lastActivity.Text = DateTime.Now.ToString("HH:mm:ss");
        });
    }

    private void ServerSpecimenScanReceived(object? sender, LookupRequest e)
    {
        Invoke(() =>
        {
            _lastSpecimen.Text = e.SpecimenId.ToString();
            _lastScanResult.Text = _inventoryMode ? "Recording..." : "Opening...";
            _lastActivity.Text = DateTime.Now.ToString("HH:mm:ss");
            // The handler is copied to a local so the null check and the call see the same
            // delegate.
            var handler = SpecimenScanReceived;
            if (handler is null)
            {
                e.MarkError("The CalteMex window is not ready to receive specimen scans.");
                _lastScanResult.Text = "Not available";
                return;
            }

            try
            {
                // An exception from a subscriber becomes an error on the request rather than
                // escaping this callback.
                handler(this, e);
            }
            catch (Exception ex)
            {
                e.MarkError(ex.Message);
            }

            // The continuation runs on a thread-pool scheduler, hence the inner Invoke. A faulted
            // or cancelled completion leaves the label at "Recording..." or "Opening...".
            e.Completion.ContinueWith(
                completed =>
                {
                    if (completed.Status != TaskStatus.RanToCompletion)
                        return;

                    LookupResult result = completed.Result;
                    Invoke(() =>
                    {
                        // These two statuses still count as success but are shown in orange
                        // instead of green.
                        bool mismatch = result.Status is "wrong_location" or "unexpected";
                        // On success, inventory mode shows the result message, and lookup mode
                        // shows "Opened: " plus the display name, or just "Opened" when the name
                        // is blank. On failure, the message is shown in red.
                        _lastScanResult.Text = result.Success
                            ? _inventoryMode
                                ? result.Message
                                : string.IsNullOrWhiteSpace(result.DisplayName)
                                    ? "Opened"
                                    : "Opened: " + result.DisplayName
                            : result.Message;
                        _lastScanResult.ForeColor = result.Success
                            ? mismatch ? Color.DarkOrange : Color.ForestGreen
                            : Color.Firebrick;

                        // The Visible check keeps a second success from hiding the window again.
                        // Activating the owner returns focus to the main window.
                        if (result.Success && _hideAfterSuccess && Visible)
                        {
                            Hide();
                            Owner?.Activate();
                        }
                    });
                },
                TaskScheduler.Default);
        });
    }

    private void ServerMobileSpecimenRequested(object? _, MobileSpecimenRequestEventArgs request)
    {
        // Runs the subscriber on the UI thread. A missing subscriber fails the request without an
        // exception.
        Invoke(() =>
        {
            var handler = MobileSpecimenRequested;
            if (handler is null)
            {
                request.Fail();
                return;
            }

            try
            {
                handler(this, request);
            }
            catch (Exception exception)
            {
                request.Fail(exception);
            }
        });
    }

    private void ServerReturnedError(object? sender, string message)
    {
        // Shows the error text next to the time. The next timer tick replaces it whenever the
        // session reports a last activity.
        Invoke(() =>
        {
            _status.Text = "Connection error";
            _status.ForeColor = Color.Firebrick;
            _lastActivity.Text = DateTime.Now.ToString("HH:mm:ss") + " — " + message;
        });
    }

    /// <summary>
    /// Hides Control.Invoke with a different contract: off the UI thread the action is queued with
    /// BeginInvoke and not awaited. On the UI thread it runs at once. Calls after disposal, or a
    /// BeginInvoke that throws InvalidOperationException, drop the action silently.
    /// </summary>
    private void Invoke(Action action)
    {
        if (IsDisposed || Disposing)
            return;

        if (InvokeRequired)
        {
            try { BeginInvoke(action); }
            catch (InvalidOperationException) { }
            return;
        }

        action();
    }

    private void UpdateExpiry()
    {
        // A local copy keeps the server reference stable for the whole update, even if
        // StartScanner runs in between.
        PhoneScannerServer? server = _server;
        if (server is null)
            return;
        TimeSpan remaining = server.Session.ExpiresAt - DateTimeOffset.Now;
        // Expiry only changes the labels. The server keeps running until a new session is started
        // or TryGetSpecimenLinkWithError restarts it.
        if (remaining <= TimeSpan.Zero)
        {
            _expires.Text = "Expired";
            _status.Text = "Session expired — create a new pairing session";
            _status.ForeColor = Color.Firebrick;
            return;
        }

        // Only the minutes and seconds components are shown. For example, 14 minutes 5 seconds
        // left reads "14:05 remaining".
        _expires.Text = $"{remaining.Minutes:00}:{remaining.Seconds:00} remaining";
        // The session's own last-activity time overwrites the label on every tick, including text
        // set by the error and activity handlers.
        if (server.Session.LastActivityAt is { } last)
            _lastActivity.Text = last.LocalDateTime.ToString("HH:mm:ss");
    }

    private void TimerTick(object? _, EventArgs __) => UpdateExpiry();
}
