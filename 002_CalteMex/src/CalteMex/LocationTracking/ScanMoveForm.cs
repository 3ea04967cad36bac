/*
 * Runs a two-scan custody move: pressing Enter in the specimen box resolves a specimen code or
 * inventory number, and pressing Enter in the location box resolves a location code. The resolved
 * specimen and destination sit in the `_specimen` and `_destination` fields, and the Record Move
 * button is enabled only when both are set. Recording reloads the specimen file, applies a
 * movement built from the form's choices, saves the file and refreshes the index. The loan list is
 * rebuilt whenever the destination changes, because eligible loans depend on that destination.
 * Read-only mode still resolves scans but never records.
 */
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.Help.WinForms;
using CalteMex.Licensing;
using CalteMex.Theming;
using PhoneScanner;

namespace CalteMex.LocationTracking;

/// <summary>
/// Scanner-first custody workflow. Focus fields are intentionally simple TextBox controls so any
/// USB/Bluetooth keyboard-wedge scanner can type into the form without device-specific drivers.
/// </summary>
public sealed class ScanMoveForm : Form
{
    private readonly CollectionPaths _paths;
    private readonly CollectionLocationCatalog _catalog;
    private readonly LocationTrackingConfiguration _configuration;
    /// <summary>
    /// Index used for specimen lookups; it is reloaded after every saved move so later scans see
    /// the new state.
    /// </summary>
    private readonly FossilIndex _locator;
    private readonly bool _readOnly;
    /// <summary>
    /// Set by the resolve methods and cleared by `ResetForNextItem`; the move button and
    /// `RecordMove` both require these to be non-null.
    /// </summary>
    private SpecimenRecord? _specimen;
    private CollectionLocation? _destination;
    private readonly TextBox _txtSpecimen = new();
    private readonly TextBox _txtLocation = new();
    private readonly Label _lblSpecimen = new();
    private readonly Label _lblDestination = new();
    private readonly ComboBox _cmbType = new();
    private readonly ComboBox _cmbLoan = new();
    private readonly TextBox _txtReason = new();
    private readonly CheckBox _chkExpected = new();
    private readonly DateTimePicker _dtExpected = new();
    private readonly TextBox _txtNote = new();
    private readonly Label _lblResult = new();
    private readonly Button _btnMove = new();
    public ScanMoveForm(CollectionPaths paths, bool readOnly = false)
    {
        // View access is checked before anything is loaded; Edit access is checked again when a
        // move is actually recorded.
        EntitlementAuthorization.Demand(CalteMexFeature.QrBarcodeTracking, EntitlementOperation.View);
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        // The catalog and settings are loaded once here and reused for every scan while this form
        // stays open.
        _catalog = new CollectionLocationStore(paths).Load();
        _configuration = new LocationTrackingSettingsStore(paths).Load();
        _locator = new FossilIndex(paths);
        // Even a writable caller is forced into read-only mode when the current licence session
        // cannot modify data.
        _readOnly = readOnly || !CalteMexLicenseSession.Current.CanModify;
        Text = "Scan Specimen → Scan Location";
        HtmlHelpService.SetContext(this, HelpContextIds.ScanSpecimenToLocation);
        StartPosition = FormStartPosition.CenterParent; Width = 780; Height = 650;
        MinimumSize = new Size(700, 590);
        BuildUi();
        ApplicationThemeManager.Register(this);
    }
    /// <summary>
    /// Focus goes to the specimen box so that the first scanned text lands there.
    /// </summary>
    protected override void OnShown(EventArgs e) { base.OnShown(e); _txtSpecimen.Focus(); }
    private void BuildUi()
    {
        // Row 0 holds the title, row 1 the help text, rows 2–10 the fields and row 11 the result
        // label and buttons.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 12, Padding = new Padding(16) };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 165));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Controls.Add(root);
        var title = new Label { Text = "Scanner-assisted specimen movement", Font = new Font("Segoe UI", 13, FontStyle.Bold), AutoSize = true, Dock = DockStyle.Fill };
        root.Controls.Add(title, 0, 0); root.SetColumnSpan(title, 2);
        var help = new Label { Text = "Scan the specimen label, then scan the destination location label. USB/Bluetooth scanners that type into Windows work without a special driver.", AutoSize = true, ForeColor = SystemColors.GrayText, MaximumSize = new Size(560, 60) };
        root.Controls.Add(new Label(), 0, 1); root.Controls.Add(help, 1, 1);
        _txtSpecimen.Font = new Font("Consolas", 11); _txtSpecimen.PlaceholderText = "Scan FCSPEC... or enter an inventory number"; _txtSpecimen.KeyDown += Field_KeyDown;
        AddField(root, 2, "Specimen scan", _txtSpecimen); AddLabel(_lblSpecimen); AddField(root, 3, "Resolved specimen", _lblSpecimen);
        _txtLocation.Font = new Font("Consolas", 11); _txtLocation.PlaceholderText = "Scan FCLOC..."; _txtLocation.KeyDown += Location_KeyDown;
        AddField(root, 4, "Location scan", _txtLocation); AddLabel(_lblDestination); AddField(root, 5, "Destination", _lblDestination);
        // Loans / custody. The blank row is harmless for ordinary internal locations.
        _cmbLoan.DropDownStyle = ComboBoxStyle.DropDownList; _cmbLoan.DisplayMember = nameof(LoanOption.Display); _cmbLoan.SelectedIndexChanged += (_, _) => ApplyLoanDefaults();
        AddField(root, 6, "Loan / custody", _cmbLoan);
        // No destination is known yet, so this produces only the disabled "(no loan record)"
        // entry.
        BuildLoanList();
        _cmbType.DropDownStyle = ComboBoxStyle.DropDownList;
        _cmbType.Items.Add(new MovementTypeOption("Permanent", "Permanent"));
        // When temporary locations are disallowed, Permanent is the only choice and the
        // return-date row stays disabled.
        if (_configuration.AllowTemporaryLocations) { _cmbType.Items.Add(new MovementTypeOption("Temporary", "Temporary")); }
        // SelectedIndex is set before the change handler is attached, so the initial row state
        // comes from the explicit `UpdateTemporaryRow` call at the end of `BuildUi`.
        _cmbType.SelectedIndex = 0; _cmbType.DisplayMember = nameof(MovementTypeOption.Display); _cmbType.SelectedIndexChanged += (_, _) => UpdateTemporaryRow();
        AddField(root, 7, "Movement type", _cmbType);
        _txtReason.PlaceholderText = _configuration.RequireMovementReason ? "Required" : "Optional";
        AddField(root, 8, _configuration.RequireMovementReason ? "Reason *" : "Reason", _txtReason);
        var returnRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        _chkExpected.Text = "Expected return"; _chkExpected.AutoSize = true; _chkExpected.CheckedChanged += (_, _) => UpdateTemporaryRow();
        // This 30-day default is overwritten when a loan with an expected return date is selected.
        _dtExpected.Format = DateTimePickerFormat.Custom; _dtExpected.CustomFormat = "yyyy-MM-dd"; _dtExpected.Value = DateTime.Today.AddDays(30);
        returnRow.Controls.Add(_chkExpected); returnRow.Controls.Add(_dtExpected);
        AddField(root, 9, "Temporary", returnRow);
        _txtNote.Multiline = true; _txtNote.Height = 70; _txtNote.ScrollBars = ScrollBars.Vertical;
        AddField(root, 10, "Note", _txtNote);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
        var close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
        var next = new Button { Text = "Next / Reset", AutoSize = true };
        _btnMove.Text = "Record Move"; _btnMove.AutoSize = true; _btnMove.Click += (_, _) => RecordMove();
        next.Click += (_, _) => ResetForNextItem(true);
        // With right-to-left flow, Close ends up rightmost, followed by Record Move and then Next
        // / Reset.
        buttons.Controls.Add(close); buttons.Controls.Add(_btnMove); buttons.Controls.Add(next);
        root.Controls.Add(_lblResult, 0, 11); root.SetColumnSpan(_lblResult, 1); root.Controls.Add(buttons, 1, 11);
        _lblResult.AutoSize = true; _lblResult.Padding = new Padding(0, 8, 0, 0);
        CancelButton = close; UpdateTemporaryRow(); UpdateButton();
        if (_readOnly)
        {
            _btnMove.Enabled = false;
            _lblResult.Text = "Read-only collection: scanning can resolve codes, but movements cannot be recorded.";
            _lblResult.ForeColor = Color.DarkRed;
        }
    }
    /// <summary>
    /// Each call adds one AutoSize row style, with the caption in column 0 and the stretched
    /// control in column 1 at the given row.
    /// </summary>
    private static void AddField(TableLayoutPanel root, int row, string label, Control control)
    {
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        root.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 9, 8, 3) }, 0, row);
        control.Dock = DockStyle.Fill; control.Margin = new Padding(3, 4, 3, 4); root.Controls.Add(control, 1, row);
    }
    /// <summary>
    /// Gives a read-only value box a fixed height, so long specimen names or location paths are cut
    /// with an ellipsis instead of resizing the row.
    /// </summary>
    private static void AddLabel(Label label) { label.BorderStyle = BorderStyle.FixedSingle; label.BackColor = SystemColors.Window; label.Padding = new Padding(6); label.AutoSize = false; label.Height = 34; label.TextAlign = ContentAlignment.MiddleLeft; label.AutoEllipsis = true; }
    /// <summary>
    /// Text that parses as a specimen code is looked up by id. Anything else, including a location
    /// code scanned into the wrong box, is looked up as an inventory number. On success the
    /// location box's text is selected and focused, so the next scan replaces it.
    /// </summary>
    private void ResolveSpecimen()
    {
        _specimen = null;
        string value = _txtSpecimen.Text.Trim();
        if (LocationScanCodeService.TryParse(value, out var code) && code?.Kind == LocationScanCodeKind.Specimen) { _specimen = _locator.FindBySpecimenId(code.Id, false); }
        else { _specimen = _locator.FindByInventoryNumber(value, false); }
        _lblSpecimen.Text = _specimen is null ? "Not found" : $"{SpecimenName(_specimen)}  [{_specimen.SpecimenId}]";
        _lblSpecimen.ForeColor = _specimen is null ? Color.DarkRed : SystemColors.ControlText;
        UpdateButton();
        if (_specimen is not null) { _txtLocation.SelectAll(); _txtLocation.Focus(); }
    }
    /// <summary>
    /// Only text that parses as a location-kind code can resolve. The loan list is rebuilt
    /// afterwards because loan eligibility depends on the destination.
    /// </summary>
    private void ResolveDestination()
    {
        _destination = null;
        if (LocationScanCodeService.TryParse(_txtLocation.Text, out var code) && code?.Kind == LocationScanCodeKind.Location) { _destination = CollectionLocationStore.Find(_catalog, code.Id); }
        _lblDestination.Text = _destination is null ? "Location code not found" : CollectionLocationStore.GetDisplayPath(_catalog, _destination.Id, " › ");
        _lblDestination.ForeColor = _destination is null ? Color.DarkRed : SystemColors.ControlText;
        BuildLoanList();
        UpdateButton();
    }
    /// <summary>
    /// The silent guard is a second check behind the disabled button. Inactive destinations and a
    /// missing required reason stop with a warning. The record is loaded fresh from its file,
    /// changed by the movement service and saved only if that call succeeds, so an exception before
    /// `SaveToFile` leaves the file untouched.
    /// </summary>
    private void RecordMove()
    {
        EntitlementAuthorization.Demand(CalteMexFeature.QrBarcodeTracking, EntitlementOperation.Edit);
        if (_readOnly || _specimen is null || _destination is null) { return; }
        if (!_destination.Active)
        {
            MessageBox.Show(this, "The scanned destination is inactive.", "Scan Move", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (_configuration.RequireMovementReason && string.IsNullOrWhiteSpace(_txtReason.Text))
        {
            MessageBox.Show(this, "Enter a movement reason.", "Scan Move", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        try
        {
            var record = MuseumJsonLoader.LoadFromFile(_specimen.Path) ?? throw new InvalidDataException("The specimen record could not be loaded.");
            // Falls back to Permanent if no type option is selected.
            string type = (_cmbType.SelectedItem as MovementTypeOption)?.Value ?? "Permanent";
            // A disabled loan box means a non-external destination, so no loan is attached even if
            // an item is selected.
            LoanOption? selectedLoan = _cmbLoan.Enabled ? _cmbLoan.SelectedItem as LoanOption : null;
            // The picker date is used only for a Temporary move with the box checked. In every
            // other case the loan's own expected return date is passed, even for a Permanent move.
            // For example, an unchecked Temporary move with no loan sends null.
            DateTimeOffset? expected = type == "Temporary" && _chkExpected.Checked ? AsLocalOffset(_dtExpected.Value.Date) : selectedLoan?.Loan?.ExpectedReturnDate;
            var request = new LocationMovementRequest
            {
                MovementType = type,
                DestinationLocationId = _destination.Id,
                Reason = Cleaned(_txtReason.Text),
                Note = Cleaned(_txtNote.Text),
                ExpectedReturnDate = expected,
                LoanId = selectedLoan?.Loan?.LoanId
            };
            var movement = new SpecimenLocationMovementService(_paths, _catalog).RecordMovement(record, request);
            MuseumJsonLoader.SaveToFile(_specimen.Path, record);
            _locator.LoadRecords(true);
            _lblResult.Text = $"✓ {SpecimenName(_specimen)} moved to {CollectionLocationStore.GetDisplayPath(_catalog, _destination.Id, " › ")} at {movement.MovedAt.LocalDateTime:yyyy-MM-dd HH:mm}.";
            _lblResult.ForeColor = Color.DarkGreen;
            // Passing false keeps the success message visible while the fields are cleared for the
            // next item.
            ResetForNextItem(false);
        }
        catch (Exception ex)
        {
            _lblResult.Text = "Move failed: " + ex.Message; _lblResult.ForeColor = Color.DarkRed;
            MessageBox.Show(this, ex.Message, "Scan Move", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
    /// <summary>
    /// Movement type and the picker date are not reset, so they carry over to the next item.
    /// </summary>
    private void ResetForNextItem(bool clearResult)
    {
        // `_destination` is cleared before `BuildLoanList`, which collapses the loan box to its
        // single blank entry and disables it.
        _specimen = null; _destination = null; _txtSpecimen.Clear(); _txtLocation.Clear(); BuildLoanList();
        _lblSpecimen.Text = string.Empty; _lblDestination.Text = string.Empty; _txtReason.Clear(); _txtNote.Clear(); _chkExpected.Checked = false;
        if (clearResult) { _lblResult.Text = string.Empty; }
        UpdateButton(); _txtSpecimen.Focus();
    }
    /// <summary>
    /// Remembers the selected loan id and reselects it if it still appears after rebuilding. Loans
    /// are listed only when loans are enabled and the destination's scope equals "External",
    /// ignoring case. They are sorted by loan number, ignoring case, and shown as the number (or
    /// the id if the number is blank) followed by the purpose (or the status).
    /// </summary>
    private void BuildLoanList()
    {
        Guid? previousLoanId = (_cmbLoan.SelectedItem as LoanOption)?.Loan?.LoanId;
        _cmbLoan.Items.Clear(); _cmbLoan.Items.Add(new LoanOption(null, "(no loan record)"));
        bool external = _configuration.EnableLoans && _destination is not null && string.Equals(_destination.Scope, "External", StringComparison.OrdinalIgnoreCase);
        if (external)
        {
            try
            {
                foreach (var loan in new CollectionLoanStore(_paths).Load().Loans.Where(l => IsAppropriate(l)).OrderBy(l => l.LoanNumber, StringComparer.CurrentCultureIgnoreCase))
                {
                    _cmbLoan.Items.Add(new LoanOption(loan, (string.IsNullOrWhiteSpace(loan.LoanNumber) ? loan.LoanId.ToString() : loan.LoanNumber) + " — " + (loan.Purpose ?? loan.Status)));
                }
            }
            catch
            {
                // A loan catalog problem must not prevent internal tracking.
            }
        }
        // Setting the index raises SelectedIndexChanged, which runs `ApplyLoanDefaults`; that
        // method does nothing for the blank entry but reapplies the date when a previous loan is
        // reselected.
        _cmbLoan.Enabled = external; _cmbLoan.SelectedIndex = 0;
        if (previousLoanId is not null)
        {
            for (int i = 0; i < _cmbLoan.Items.Count; i++)
            {
                if (_cmbLoan.Items[i] is LoanOption item && item.Loan?.LoanId == previousLoanId) { _cmbLoan.SelectedIndex = i; break; }
            }
        }
    }
    /// <summary>
    /// Only Active or Draft loans (exact, case-sensitive match) that target this destination
    /// qualify. The null-forgiving operator relies on the caller having already checked
    /// `_destination`.
    /// </summary>
    private bool IsAppropriate(CollectionLoan loan)
    {
        return (loan.Status == "Active" || loan.Status == "Draft") && loan.DestinationLocationId == _destination!.Id;
    }
    /// <summary>
    /// Acts only on a loan that has an expected return date. The date is clamped to the picker's
    /// MinDate/MaxDate range, because assigning a Value outside that range throws. The Expected
    /// return box is ticked only when the movement type is Temporary.
    /// </summary>
    private void ApplyLoanDefaults()
    {
        if (_cmbLoan.SelectedItem is not LoanOption { Loan: { ExpectedReturnDate: not null } loan }) { return; }
        var date = loan.ExpectedReturnDate!.Value.LocalDateTime.Date;
        if (date < _dtExpected.MinDate) { date = _dtExpected.MinDate; }
        if (date > _dtExpected.MaxDate) { date = _dtExpected.MaxDate; }
        _dtExpected.Value = date;
        if ((_cmbType.SelectedItem as MovementTypeOption)?.Value == "Temporary") { _chkExpected.Checked = true; }
    }
    /// <summary>
    /// The checkbox is enabled only for Temporary moves, and the picker only when the box is also
    /// checked. Unchecking the box on a switch to Permanent raises CheckedChanged, which calls this
    /// method again.
    /// </summary>
    private void UpdateTemporaryRow()
    {
        bool temporary = (_cmbType.SelectedItem as MovementTypeOption)?.Value == "Temporary";
        _chkExpected.Enabled = temporary; _dtExpected.Enabled = temporary && _chkExpected.Checked;
        if (!temporary) { _chkExpected.Checked = false; }
    }
    /// <summary>
    /// The button stays enabled only when the form is writable and both scans have resolved.
    /// </summary>
    private void UpdateButton() { _btnMove.Enabled = !_readOnly && _specimen is not null && _destination is not null; }
    /// <summary>
    /// Prefers the inventory number, then the record title, then the file name without its
    /// extension; for example, a blank number and title with path "x/abc.json" gives "abc".
    /// </summary>
    private static string SpecimenName(SpecimenRecord entry) => string.IsNullOrWhiteSpace(entry.InventoryNumber)
        ? string.IsNullOrWhiteSpace(entry.RecordTitle) ? Path.GetFileNameWithoutExtension(entry.Path) : entry.RecordTitle
        : entry.InventoryNumber;
    /// <summary>
    /// Blank or whitespace input becomes null; any other text is trimmed.
    /// </summary>
    private static string? Cleaned(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    /// <summary>
    /// Treats the picked date as local midnight and uses the local offset that applies on that
    /// date, so daylight-saving changes are respected.
    /// </summary>
    private static DateTimeOffset AsLocalOffset(DateTime value)
    {
        var local = DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
        return new DateTimeOffset(local, TimeZoneInfo.Local.GetUtcOffset(local));
    }
    /// <summary>
    /// Suppressing the key press keeps the Enter keystroke from being processed further by the text
    /// box after the specimen is resolved.
    /// </summary>
    private void Field_KeyDown(object? sender, KeyEventArgs e) { if (e.KeyCode == Keys.Enter) { ResolveSpecimen(); e.SuppressKeyPress = true; } }
    private void Location_KeyDown(object? sender, KeyEventArgs e) { if (e.KeyCode == Keys.Enter) { ResolveDestination(); e.SuppressKeyPress = true; } }
    /// <summary>
    /// Value is what the code compares against "Temporary" or "Permanent"; Display is the combo
    /// text shown through DisplayMember.
    /// </summary>
    private sealed record MovementTypeOption(string Value, string Display);
    /// <summary>
    /// A null Loan marks the "(no loan record)" entry, which is always at index 0.
    /// </summary>
    private sealed record LoanOption(CollectionLoan? Loan, string Display);
}
