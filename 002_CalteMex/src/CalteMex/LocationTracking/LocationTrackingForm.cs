using CalteMex.Entities;

namespace CalteMex.LocationTracking;

/// <summary>
/// Chooses the collection's location tracking mode and its optional features. Picking a mode
/// applies that mode's preset; the check boxes then tune it. Modes this edition cannot use are
/// listed but refused.
/// </summary>
public sealed class LocationTrackingForm : Form
{
    private readonly ComboBox _mode = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
    private readonly CheckBox _trackTime = new() { Text = "Track time at each location", AutoSize = true };
    private readonly CheckBox _temporary = new() { Text = "Allow temporary locations", AutoSize = true };
    private readonly CheckBox _containers = new() { Text = "Enable movable containers", AutoSize = true };
    private readonly CheckBox _external = new() { Text = "Allow external locations (other institutions, researchers)", AutoSize = true };
    private readonly CheckBox _loans = new() { Text = "Enable loans", AutoSize = true };
    private readonly CheckBox _reason = new() { Text = "Require a reason for every movement", AutoSize = true };
    private readonly CheckBox _bulk = new() { Text = "Enable bulk moves and reorganizations", AutoSize = true };
    private readonly CheckBox _qr = new() { Text = "Enable QR / barcode scanning", AutoSize = true };
    private readonly CheckBox _audits = new() { Text = "Enable location audits", AutoSize = true };
    private bool _loading;

    public LocationTrackingConfiguration Configuration { get; private set; }

    public LocationTrackingForm(LocationTrackingConfiguration configuration)
    {
        Configuration = LocationEditionPolicy.Clone(configuration ?? throw new ArgumentNullException(nameof(configuration)));
        Text = "Location Tracking Mode";
        Help.WinForms.HtmlHelpService.SetContext(this, Help.WinForms.HelpContextIds.LocationTrackingMode);
        StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
        ClientSize = new Size(520, 420);

        var root = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(14), AutoScroll = true };
        root.Controls.Add(new Label { Text = "Mode", AutoSize = true, Font = new Font(Font, FontStyle.Bold) });
        root.Controls.Add(_mode);
        root.Controls.Add(new Label { Text = "Features", AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(3, 12, 3, 3) });
        foreach (var box in Boxes()) root.Controls.Add(box);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var ok = new Button { Text = "OK", Width = 90 };
        var cancel = new Button { Text = "Cancel", Width = 90, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(cancel); buttons.Controls.Add(ok);
        Controls.Add(root); Controls.Add(buttons); root.BringToFront();
        AcceptButton = ok; CancelButton = cancel;

        foreach (var mode in LocationTrackingModes.All) _mode.Items.Add(new ModeItem(mode));
        _mode.SelectedItem = _mode.Items.Cast<ModeItem>().First(i => i.Mode == LocationTrackingConfiguration.NormalizeMode(Configuration.Mode));
        ShowFlags();
        _mode.SelectedIndexChanged += (_, _) => ModeChanged();
        ok.Click += (_, _) => Accept();
    }

    private IEnumerable<CheckBox> Boxes() => new[] { _trackTime, _temporary, _containers, _external, _loans, _reason, _bulk, _qr, _audits };

    private void ModeChanged()
    {
        if (_loading || _mode.SelectedItem is not ModeItem item) return;
        if (!LocationEditionPolicy.CanSelectMode(item.Mode))
        {
            MessageBox.Show(this, "This tracking mode requires CalteMex Institutional.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            _loading = true;
            _mode.SelectedItem = _mode.Items.Cast<ModeItem>().First(i => i.Mode == Configuration.Mode);
            _loading = false;
            return;
        }

        Configuration.ApplyPreset(item.Mode);
        ShowFlags();
    }

    private void ShowFlags()
    {
        _trackTime.Checked = Configuration.TrackTimeAtLocation;
        _temporary.Checked = Configuration.AllowTemporaryLocations;
        _containers.Checked = Configuration.EnableContainers;
        _external.Checked = Configuration.AllowExternalLocations;
        _loans.Checked = Configuration.EnableLoans;
        _reason.Checked = Configuration.RequireMovementReason;
        _bulk.Checked = Configuration.EnableBulkOperations;
        _qr.Checked = Configuration.EnableQrBarcode;
        _audits.Checked = Configuration.EnableLocationAudits;
        // Features this edition does not include stay visible but cannot be switched on.
        var professional = LocationEditionPolicy.HasProfessionalTracking;
        _trackTime.Enabled = _temporary.Enabled = _containers.Enabled = _external.Enabled = _reason.Enabled = professional;
        _loans.Enabled = professional && LocationEditionPolicy.HasPersonalLoans;
        _bulk.Enabled = professional && LocationEditionPolicy.HasBasicBulkMoves;
        _qr.Enabled = professional && LocationEditionPolicy.HasQrBarcode;
        _audits.Enabled = professional && LocationEditionPolicy.HasAudits;
    }

    private void Accept()
    {
        Configuration.TrackTimeAtLocation = _trackTime.Checked;
        Configuration.AllowTemporaryLocations = _temporary.Checked;
        Configuration.EnableContainers = _containers.Checked;
        Configuration.AllowExternalLocations = _external.Checked;
        Configuration.EnableLoans = _loans.Checked;
        Configuration.RequireMovementReason = _reason.Checked;
        Configuration.EnableBulkOperations = _bulk.Checked;
        Configuration.EnableQrBarcode = _qr.Checked;
        Configuration.EnableLocationAudits = _audits.Checked;
        DialogResult = DialogResult.OK;
        Close();
    }

    private sealed record ModeItem(string Mode)
    {
        public override string ToString() => LocationTrackingModes.DisplayName(Mode);
    }
}
