/*
 * Runs a physical check of one storage location in a WinForms dialog. Rebuild lists every specimen
 * recorded at the chosen location as Missing, and also those recorded in any descendant location
 * when the scope box is ticked. Each scan then either marks a listed row Found or appends an
 * Unexpected row. After each change the rows are re-sorted and rebound to the grid. Complete asks
 * for confirmation, turns the rows into audit items and appends one new audit to the stored
 * catalog, then locks scanning until Restart or a scope change calls Rebuild again.
 */
using System.Linq;
using PhoneScanner;
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.Security;
using CalteMex.Theming;

namespace CalteMex.LocationTracking;

public sealed class LocationAuditForm : Form
{
    /// <summary>
    /// In-memory grid row. Status is one of the literals "Missing", "Found" or "Unexpected", and
    /// Sort, Bind, Complete and Entity all compare against those exact strings.
    /// </summary>
    private sealed class AuditRow
    {
        public Guid SpecimenId { get; set; }
        public string Inventory { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string RecordedLocation { get; set; } = string.Empty;
        /// <summary>
        /// For listed rows this is the specimen's current location when the list was built. For
        /// Unexpected rows it can be null when the specimen has no current location.
        /// </summary>
        public Guid? RecordedLocationId { get; set; }
        public string Status { get; set; } = string.Empty;
        public DateTimeOffset? ScannedAt { get; set; }
        /// <summary>
        /// Empty until the row is scanned; afterwards the scan time in local time for the grid
        /// column.
        /// </summary>
        public string Scanned => ScannedAt?.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss") ?? string.Empty;
    }
    private readonly CollectionPaths _paths;
    private readonly CollectionLocationCatalog _catalog;
    private readonly CollectionLocation _location;
    private readonly FossilIndex _locator;
    private readonly LocationAuditStore _store;
    /// <summary>
    /// When set, BuildLayout and Rebuild disable the scan box and Complete button, and AddScan and
    /// Complete also return early.
    /// </summary>
    private readonly bool _readOnly;
    private readonly CheckBox _chkDescendants = new(); private readonly TextBox _txtScan = new(); private readonly Label _lblCounts = new(); private readonly Label _lblStatus = new();
    private readonly DataGridView _grid = new(); private readonly TextBox _txtNote = new(); private readonly Button _btnComplete = new();
    /// <summary>
    /// The only list of rows; Bind gives the grid a copy, so edits here show only after Bind runs.
    /// </summary>
    private readonly List<AuditRow> _rows = new();
    /// <summary>
    /// Set by Rebuild only to remember when the audit started; replaced by the saved audit after
    /// Complete.
    /// </summary>
    private LocationAudit? _audit;
    /// <summary>
    /// The location catalog is loaded once here and reused for every display path and descendant
    /// check. BuildLayout must run before Rebuild, because Rebuild reads the scope checkbox and
    /// writes the labels and buttons it creates.
    /// </summary>
    public LocationAuditForm(CollectionPaths paths, CollectionLocation location, bool readOnly = false) { _paths = paths ?? throw new ArgumentNullException(nameof(paths)); _catalog = new CollectionLocationStore(paths).Load(); _location = location ?? throw new ArgumentNullException(nameof(location)); _locator = new FossilIndex(paths); _store = new LocationAuditStore(paths); _readOnly = readOnly; Text = "Location Audit — " + location.Name; CalteMex.Help.WinForms.HtmlHelpService.SetContext(this, CalteMex.Help.WinForms.HelpContextIds.LocationAudit); StartPosition = FormStartPosition.CenterParent; Width = 1180; Height = 760; MinimumSize = new Size(940, 620); BuildLayout(); Rebuild(); ApplicationThemeManager.Register(this); }
    /// <summary>
    /// Puts focus in the scan box so input from a scanner lands there without a click.
    /// </summary>
    protected override void OnShown(EventArgs e) { base.OnShown(e); _txtScan.Focus(); }
    private void BuildLayout()
    {
        var top = new TableLayoutPanel { Dock = DockStyle.Top, Height = 155, ColumnCount = 2, RowCount = 5, Padding = new Padding(12) }; top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 165)); top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); Controls.Add(top);
        var title = new Label { Text = "Location Audit", Font = new Font("Segoe UI", 13, FontStyle.Bold), AutoSize = true }; top.Controls.Add(title, 0, 0); top.SetColumnSpan(title, 2);
        // Toggling scope calls Rebuild, which throws away all scans made so far and resets the
        // start time.
        AddLabel(top, 1, "Audit location", new Label { Text = CollectionLocationStore.GetDisplayPath(_catalog, _location.Id, " › "), AutoSize = true, Dock = DockStyle.Fill, AutoEllipsis = true }); _chkDescendants.Text = "Include all descendant drawers/trays/containers"; _chkDescendants.Checked = true; _chkDescendants.AutoSize = true; _chkDescendants.CheckedChanged += (_, _) => Rebuild(); AddLabel(top, 2, "Scope", _chkDescendants);
        // Enter submits the scan; suppressing the key press keeps the Enter from being handled
        // further by the text box.
        _txtScan.Font = new Font("Consolas", 11); _txtScan.PlaceholderText = "Scan FCSPEC... or enter inventory number"; _txtScan.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { AddScan(); e.SuppressKeyPress = true; } }; AddLabel(top, 3, "Specimen scan", _txtScan);
        _lblCounts.AutoSize = true; _lblCounts.Font = new Font("Segoe UI", 9, FontStyle.Bold); AddLabel(top, 4, "Progress", _lblCounts);
        _grid.Dock = DockStyle.Fill; _grid.ReadOnly = true; _grid.AllowUserToAddRows = false; _grid.AllowUserToDeleteRows = false; _grid.AutoGenerateColumns = false; _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // BringToFront puts the grid last in docking order, so its Fill takes only the space left
        // between the top and bottom panels.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Status", DataPropertyName = nameof(AuditRow.Status), FillWeight = 18 }); _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Inventory", DataPropertyName = nameof(AuditRow.Inventory), FillWeight = 22 }); _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Specimen", DataPropertyName = nameof(AuditRow.Title), FillWeight = 28 }); _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Recorded Location", DataPropertyName = nameof(AuditRow.RecordedLocation), FillWeight = 55 }); _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Scanned", DataPropertyName = nameof(AuditRow.Scanned), FillWeight = 24 }); Controls.Add(_grid); _grid.BringToFront();
        var bottom = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 125, ColumnCount = 2, RowCount = 2, Padding = new Padding(12) }; bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 165)); bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); Controls.Add(bottom);
        _txtNote.Multiline = true; _txtNote.ScrollBars = ScrollBars.Vertical; AddLabel(bottom, 0, "Audit note", _txtNote);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Right, FlowDirection = FlowDirection.RightToLeft, AutoSize = true }; var close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel }; var restart = new Button { Text = "Restart", AutoSize = true }; _btnComplete.Text = "Complete Audit"; _btnComplete.AutoSize = true; _btnComplete.Click += (_, _) => Complete(); restart.Click += (_, _) => Rebuild(); buttons.Controls.Add(close); buttons.Controls.Add(_btnComplete); buttons.Controls.Add(restart); _lblStatus.AutoSize = true; _lblStatus.Padding = new Padding(0, 7, 0, 0); bottom.Controls.Add(_lblStatus, 0, 1); bottom.Controls.Add(buttons, 1, 1);
        CancelButton = close;
        // Rebuild runs right after this and replaces the status text with its own read-only
        // message.
        if (_readOnly) { _txtScan.Enabled = false; _btnComplete.Enabled = false; _lblStatus.Text = "Read-only collection: audits can be viewed elsewhere but a new audit cannot be recorded."; _lblStatus.ForeColor = Color.DarkRed; }
    }
    /// <summary>
    /// Puts a caption label in column 0 and the given control, stretched to fill, in column 1 of
    /// the same row.
    /// </summary>
    private static void AddLabel(TableLayoutPanel p, int row, string text, Control c) { p.Controls.Add(new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 7, 8, 3) }, 0, row); c.Dock = DockStyle.Fill; c.Margin = new Padding(3); p.Controls.Add(c, 1, row); }
    /// <summary>
    /// Specimens with no current location are skipped. Others are kept when their location is the
    /// audited one, or a descendant of it while scope is ticked. Each kept row starts as Missing
    /// with no scan time. Example: auditing cabinet C with scope on keeps a specimen in drawer D
    /// under C; with scope off it is dropped.
    /// </summary>
    private void Rebuild()
    { _rows.Clear(); var includeDescendants = _chkDescendants.Checked; foreach (var s in _locator.LoadRecords(true)) { if (!s.CurrentLocationId.HasValue) continue; if (s.CurrentLocationId.Value != _location.Id && !(includeDescendants && CollectionLocationStore.IsDescendantOf(_catalog, s.CurrentLocationId.Value, _location.Id))) continue; _rows.Add(new AuditRow { SpecimenId = s.SpecimenId, Inventory = s.InventoryNumber, Title = s.RecordTitle, RecordedLocation = CollectionLocationStore.GetDisplayPath(_catalog, s.CurrentLocationId, " › "), RecordedLocationId = s.CurrentLocationId, Status = "Missing" }); }
        // Re-enables scanning and completion, so Restart after a saved audit begins a fresh one
        // with a new start time.
        Sort(); Bind(); _audit = new LocationAudit { StartedAt = DateTimeOffset.Now }; _btnComplete.Enabled = !_readOnly; _txtScan.Enabled = !_readOnly; _lblStatus.Text = _readOnly ? "Read-only collection: a new audit cannot be recorded." : string.Empty; }
    /// <summary>
    /// The box is cleared before lookup, so the next scan starts empty even if this one fails. Text
    /// that parses as a specimen code is looked up by id. Anything else, including codes of other
    /// kinds, is tried as an inventory number.
    /// </summary>
    private void AddScan()
    { if (_readOnly) return; var raw = _txtScan.Text.Trim(); _txtScan.Clear(); if (raw.Length == 0) return; SpecimenRecord? s = null; if (LocationScanCodeService.TryParse(raw, out var code) && code?.Kind == LocationScanCodeKind.Specimen) s = _locator.FindBySpecimenId(code.Id, true); else s = _locator.FindByInventoryNumber(raw, true);
      // An unknown scan plays the error sound and changes no rows.
      if (s == null) { _lblStatus.Text = "Scan not recognized: specimen was not found in this collection."; _lblStatus.ForeColor = Color.DarkRed; System.Media.SystemSounds.Hand.Play(); return; }
      // Matches by SpecimenId, so the same specimen scanned by code or by inventory number hits
      // the same row.
      var existing = _rows.FirstOrDefault(r => r.SpecimenId == s.SpecimenId);
      // The first scan of a listed row marks it Found. A repeat scan only warns. A specimen not in
      // the list is appended as Unexpected with its scan time and its recorded path, or its
      // LocationStatus text when it has no location.
      if (existing != null) { if (existing.ScannedAt == null) { existing.ScannedAt = DateTimeOffset.Now; existing.Status = "Found"; } else { _lblStatus.Text = "Already scanned: " + Display(s); _lblStatus.ForeColor = Color.DarkOrange; } }
      else { var actual = s.CurrentLocationId.HasValue ? CollectionLocationStore.GetDisplayPath(_catalog, s.CurrentLocationId, " › ") : s.LocationStatus; _rows.Add(new AuditRow { SpecimenId = s.SpecimenId, Inventory = s.InventoryNumber, Title = s.RecordTitle, RecordedLocation = actual, RecordedLocationId = s.CurrentLocationId, Status = "Unexpected", ScannedAt = DateTimeOffset.Now }); _lblStatus.Text = $"Unexpected specimen: {Display(s)} is recorded at {actual}."; _lblStatus.ForeColor = Color.DarkRed; System.Media.SystemSounds.Exclamation.Play(); }
      // Re-sorting keeps Unexpected rows at the top, next to the message about them.
      Sort(); Bind(); _txtScan.Focus(); }
    /// <summary>
    /// The prompt text and icon depend on whether anything is missing or unexpected. Any answer
    /// other than Yes leaves the audit open.
    /// </summary>
    private void Complete()
    { if (_readOnly) return; var missing = _rows.Count(r => r.Status == "Missing"); var unexpected = _rows.Count(r => r.Status == "Unexpected"); var message = missing == 0 && unexpected == 0 ? "Complete this audit? All expected specimens were found." : $"Complete this audit with {missing} missing and {unexpected} unexpected specimen(s)?"; if (MessageBox.Show(this, message, "Complete Location Audit", MessageBoxButtons.YesNo, missing + unexpected > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Question) != DialogResult.Yes) return;
      // Scope is read at completion, not at start. StartedAt comes from Rebuild. The auditor falls
      // back to the OS user name, and a blank note is stored as null.
      try { var audit = new LocationAudit { AuditId = Guid.NewGuid(), AuditNumber = _store.NextAuditNumber(), LocationId = _location.Id, LocationPathSnapshot = CollectionLocationStore.GetDisplayPath(_catalog, _location.Id, " › "), IncludeDescendants = _chkDescendants.Checked, Status = "Completed", StartedAt = _audit?.StartedAt ?? DateTimeOffset.Now, CompletedAt = DateTimeOffset.Now, Auditor = CalteMexSession.CurrentUser?.UserId ?? Environment.UserName, Note = string.IsNullOrWhiteSpace(_txtNote.Text) ? null : _txtNote.Text.Trim(), Items = _rows.Select(Entity).ToList() };
          // The audit is appended to a freshly loaded catalog and saved. Controls are locked only
          // after the save returns; on an exception the rows stay in place so Complete can be
          // retried.
          var catalog = _store.Load(); catalog.Audits.Add(audit); _store.Save(catalog); _audit = audit; _lblStatus.Text = $"✓ {audit.AuditNumber} saved — {audit.Items.Count(i=>i.Status=="ExpectedFound")} found, {audit.Items.Count(i=>i.Status=="Missing")} missing, {audit.Items.Count(i=>i.Status=="Unexpected")} unexpected."; _lblStatus.ForeColor = Color.DarkGreen; _btnComplete.Enabled = false; _txtScan.Enabled = false; }
      catch (Exception ex) { MessageBox.Show(this, ex.Message, "Location Audit", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
    /// <summary>
    /// Unexpected rows get no expected location. Every scanned row is observed at the audited
    /// location itself, not a descendant. Example: a Found row expected in drawer D, audited at
    /// cabinet C, gets ExpectedLocationId D and ObservedLocationId C.
    /// </summary>
    private LocationAuditItem Entity(AuditRow r)
    {
        return new LocationAuditItem
        {
            SpecimenId = r.SpecimenId,
            InventoryNumberSnapshot = r.Inventory,
            RecordTitleSnapshot = r.Title,
            ExpectedLocationId = r.Status == "Unexpected" ? null : r.RecordedLocationId,
            ExpectedPathSnapshot = r.Status == "Unexpected" ? null : r.RecordedLocation,
            ObservedLocationId = r.ScannedAt.HasValue ? _location.Id : null,
            ObservedPathSnapshot = r.ScannedAt.HasValue ? CollectionLocationStore.GetDisplayPath(_catalog, _location.Id, " › ") : null,
            Status = r.Status switch { "Found" => "ExpectedFound", "Unexpected" => "Unexpected", _ => "Missing" },
            ScannedAt = r.ScannedAt,
            ScannedBy = r.ScannedAt.HasValue ? CalteMexSession.CurrentUser?.UserId ?? Environment.UserName : null
        };
    }
    /// <summary>
    /// Orders Unexpected first, then Missing, then Found; ties are broken by inventory number,
    /// ignoring case. Example: Found A-2, Missing A-9 and Unexpected B-1 sort as B-1, A-9, A-2.
    /// </summary>
    private void Sort() { _rows.Sort((a, b) => { int p(string s) => s == "Unexpected" ? 0 : s == "Missing" ? 1 : 2; int c = p(a.Status).CompareTo(p(b.Status)); return c != 0 ? c : string.Compare(a.Inventory, b.Inventory, StringComparison.CurrentCultureIgnoreCase); }); }
    /// <summary>
    /// Clearing DataSource and assigning a new copy makes the grid reread every row. Expected
    /// counts all rows except Unexpected, so Found plus Missing always equals Expected.
    /// </summary>
    private void Bind()
    { _grid.DataSource = null; _grid.DataSource = _rows.ToList(); var expected = _rows.Count(r => r.Status != "Unexpected"); var found = _rows.Count(r => r.Status == "Found"); var missing = _rows.Count(r => r.Status == "Missing"); var unexpected = _rows.Count(r => r.Status == "Unexpected"); _lblCounts.Text = $"Expected {expected}   •   Found {found}   •   Missing {missing}   •   Unexpected {unexpected}"; }
    /// <summary>
    /// Prefers the inventory number, then the title, then the id when both are blank.
    /// </summary>
    private static string Display(SpecimenRecord s) => string.IsNullOrWhiteSpace(s.InventoryNumber) ? string.IsNullOrWhiteSpace(s.RecordTitle) ? s.SpecimenId.ToString() : s.RecordTitle : s.InventoryNumber;
}
