/*
 * Shows one specimen's location history in a read-only dialog with three tabbed grids: individual
 * stays, total time per location, and movements. The constructor stores its inputs, builds the
 * controls, then loads data once. `LoadData` reads stays and movements from stores built on the
 * collection paths. It resolves loan numbers and bulk-operation codes for display, and can add a
 * synthetic current stay from the tracking snapshot when no open stay is recorded. A single `now`
 * captured at load time closes every open stay, so the grids and the summary line use the same end
 * time.
 */
using System.Drawing;
using System.Windows.Forms;
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.Help.WinForms;

namespace CalteMex.LocationTracking;

public sealed class LocationHistoryForm : Form
{
    private readonly Guid _specimenId;
    private readonly CollectionPaths _paths;
    private readonly CollectionLocationCatalog _catalog;
    private readonly SpecimenLocationTracking? _tracking;
    /// <summary>
    /// The stays, movements and totals grids that `LoadData` fills through `DataSource`.
    /// </summary>
    private readonly DataGridView _stayGrid = new(), _movementGrid = new(), _totalGrid = new();
    private readonly Label _summary = new();

    public LocationHistoryForm(
        Guid specimenId, string? specimenLabel, CollectionPaths paths,
        CollectionLocationCatalog catalog, SpecimenLocationTracking? tracking = null)
    {
        _specimenId = specimenId;
        // Paths and catalog are required; the label and the tracking snapshot may be null.
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _tracking = tracking;
        Text = string.IsNullOrWhiteSpace(specimenLabel)
            ? "Location History" : $"Location History - {specimenLabel}";
        HtmlHelpService.SetContext(this, HelpContextIds.SpecimenLocationHistory);
        StartPosition = FormStartPosition.CenterParent;
        Width = 1050;
        Height = 650;
        MinimumSize = new Size(820, 480);
        // `BuildUi` must run before `LoadData`, which assigns the grids' data sources and the
        // summary text.
        BuildUi();
        LoadData();
    }

    private void BuildUi()
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 72, Padding = new(12, 8, 12, 4) };
        Controls.Add(header);
        var title = new Label
        {
            Text = "Specimen Location History",
            Font = new Font("Segoe UI", 12, FontStyle.Bold),
            Dock = DockStyle.Top,
            Height = 28
        };
        header.Controls.Add(title);
        _summary.Dock = DockStyle.Fill;
        _summary.TextAlign = ContentAlignment.MiddleLeft;
        header.Controls.Add(_summary);
        // Docking is laid out in reverse z-order, so bringing the fill-docked control to the front
        // lays it out last. It then takes only the space left by the top- and bottom-docked
        // controls.
        _summary.BringToFront();
        var tabs = new TabControl { Dock = DockStyle.Fill };
        Controls.Add(tabs);
        tabs.BringToFront();
        var stayTab = new TabPage("Location Stays");
        var totalTab = new TabPage("Time by Location");
        var movementTab = new TabPage("Movements");
        tabs.TabPages.Add(stayTab);
        tabs.TabPages.Add(totalTab);
        tabs.TabPages.Add(movementTab);
        ConfigureGrid(_stayGrid);
        ConfigureGrid(_totalGrid);
        ConfigureGrid(_movementGrid);
        stayTab.Controls.Add(_stayGrid);
        totalTab.Controls.Add(_totalGrid);
        movementTab.Controls.Add(_movementGrid);
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 54, Padding = new(10) };
        Controls.Add(footer);
        var close = new Button { Text = "Close", Width = 90, Dock = DockStyle.Right };
        close.Click += (_, _) => Close();
        footer.Controls.Add(close);
    }

    /// <summary>
    /// Every grid is read-only, single full-row selection, with columns stretched to fill the
    /// width.
    /// </summary>
    private static void ConfigureGrid(DataGridView grid)
    {
        grid.Dock = DockStyle.Fill;
        grid.ReadOnly = true;
        grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false;
        grid.AllowUserToResizeRows = false;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.MultiSelect = false;
        grid.RowHeadersVisible = false;
    }

    private void LoadData()
    {
        // Stays are copied into a list because a synthetic current stay may be appended and the
        // list re-sorted.
        var stays = new LocationStayStore(_paths).GetForSpecimen(_specimenId).ToList();
        var movements = new LocationMovementStore(_paths).GetForSpecimen(_specimenId);
        Dictionary<Guid, string> loanNumbers;
        try
        {
            // Any failure loading loans leaves an empty map, and the Loan column is then blank.
            // Empty ids are skipped, and duplicate ids keep the first loan number, so
            // `ToDictionary` never meets a repeated key.
            loanNumbers = new CollectionLoanStore(_paths).Load().Loans
                .Where(loan => loan.LoanId != Guid.Empty)
                .GroupBy(loan => loan.LoanId)
                .ToDictionary(group => group.Key, group => group.First().LoanNumber);
        }
        catch
        {
            loanNumbers = [];
        }

        Dictionary<Guid, string> bulkOperationCodes;
        try
        {
            // Same handling for bulk-operation codes: empty ids skipped, first code kept per id,
            // and an empty map on any exception.
            bulkOperationCodes = new CollectionReorganizationStore(_paths).Load().Operations
                .Where(operation => operation.OperationId != Guid.Empty)
                .GroupBy(operation => operation.OperationId)
                .ToDictionary(group => group.Key, group => group.First().OperationCode);
        }
        catch
        {
            bulkOperationCodes = [];
        }

        // Captured once so every open stay's duration, every per-location total and the summary
        // end at the same instant.
        var now = DateTimeOffset.Now;
        // A synthetic stay is added only when tracking has an arrival time, the status is not
        // "Unassigned", and no recorded stay is open (no `DepartedAt`).
        if (_tracking?.LocationSince is DateTimeOffset arrived &&
            _tracking.Status != "Unassigned" &&
            !stays.Any(stay => stay.DepartedAt is null))
        {
            // In transit shows the intended destination when one is known, and Unknown has a fixed
            // label. Any other status uses the catalog path of the current location, then the
            // stored path snapshot, then "—".
            var fallbackLocation = _tracking.Status switch
            {
                "InTransit" when !string.IsNullOrWhiteSpace(_tracking.IntendedDestinationPathSnapshot) =>
                    "In Transit → " + _tracking.IntendedDestinationPathSnapshot,
                "InTransit" => "In Transit",
                "Unknown" => "Location Unknown",
                _ => CollectionLocationStore.GetDisplayPath(_catalog, _tracking.CurrentLocationId, " › ") is string displayPath &&
                     !string.IsNullOrWhiteSpace(displayPath)
                    ? displayPath
                    : _tracking.CurrentLocationPathSnapshot ?? "—"
            };
            // `StayId` `Guid.Empty` marks the row as built here rather than loaded. `StayKind` is
            // derived from the status, and the missing `DepartedAt` shows it as "Present".
            stays.Add(new LocationStay
            {
                StayId = Guid.Empty,
                SpecimenId = _specimenId,
                LocationId = _tracking.CurrentLocationId,
                LocationPathSnapshot = fallbackLocation,
                StayKind = _tracking.Status == "InTransit"
                    ? "InTransit"
                    : _tracking.Status == "Unknown"
                        ? "Unknown"
                        : "Location",
                Status = _tracking.Status,
                ArrivedAt = arrived,
                Reason = "Current specimen state"
            });
            // The list is re-sorted by arrival, newest first, only when the synthetic row was
            // added.
            stays = stays.OrderByDescending(stay => stay.ArrivedAt).ToList();
        }

        _stayGrid.DataSource = stays.Select(stay =>
        {
            var location = StayDisplayPath(stay);
            return new
            {
                Location = location,
                Arrived = stay.ArrivedAt.LocalDateTime.ToString("yyyy-MM-dd HH:mm"),
                Departed = stay.DepartedAt?.LocalDateTime.ToString("yyyy-MM-dd HH:mm") ?? "Present",
                Duration = LocationDurationFormatter.Format((stay.DepartedAt ?? now) - stay.ArrivedAt),
                Status = FormatLocationStatus(stay.Status),
                Reason = stay.Reason ?? string.Empty
            };
        }).ToList();
        // Rows are grouped by location id plus path snapshot, or by stay kind plus snapshot when
        // there is no id, ignoring case. So "Cabinet 1" and "cabinet 1" under the same id share a
        // row, while a renamed path under that id gets its own row.
        _totalGrid.DataSource = stays.GroupBy(stay => $"{(stay.LocationId.HasValue
                ? "ID:" + stay.LocationId.Value.ToString("D") + ":PATH:"
                : stay.StayKind + ":")}{stay.LocationPathSnapshot}", StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                var first = group.First();
                // Only positive spans count: a stay whose end is not after its arrival adds zero.
                // For example, 10:00–12:30 plus a one-hour stay totals 3 h 30 min.
                var total = group.Aggregate(TimeSpan.Zero, (span, stay) =>
                    span + ((stay.DepartedAt ?? now) > stay.ArrivedAt
                        ? (stay.DepartedAt ?? now) - stay.ArrivedAt : TimeSpan.Zero));
                return new
                {
                    Location = StayDisplayPath(first),
                    Visits = group.Count(),
                    Total = LocationDurationFormatter.Format(total),
                    FirstArrived = group.Min(stay => stay.ArrivedAt).LocalDateTime.ToString("yyyy-MM-dd HH:mm"),
                    LastActivity = group.Max(stay => stay.ArrivedAt).LocalDateTime.ToString("yyyy-MM-dd HH:mm")
                };
            }).OrderBy(row => row.Location, StringComparer.CurrentCultureIgnoreCase).ToList();
        // An empty "to" path reads "Location Unknown" for Unknown movements and "—" otherwise.
        // Loan and bulk ids missing from the lookup maps show blank.
        _movementGrid.DataSource = movements.Select(move => new
        {
            At = move.MovedAt.LocalDateTime.ToString("yyyy-MM-dd HH:mm"),
            Type = FormatMovementType(move.MovementType),
            From = string.IsNullOrWhiteSpace(move.FromPathSnapshot)
                ? "—" : move.FromPathSnapshot,
            To = string.IsNullOrWhiteSpace(move.ToPathSnapshot)
                ? move.MovementType == "Unknown"
                    ? "Location Unknown"
                    : "—"
                : move.ToPathSnapshot,
            Reason = move.Reason ?? string.Empty,
            By = move.MovedBy ?? string.Empty,
            Loan = move.LoanId is Guid loanId && loanNumbers.TryGetValue(loanId, out var loanNumber)
                ? loanNumber : string.Empty,
            BulkOperation = move.BulkOperationId is Guid operationId
                && bulkOperationCodes.TryGetValue(operationId, out var operationCode)
                ? operationCode : string.Empty,
            LoanExpectedReturn = move.ExpectedReturnDate?.LocalDateTime.ToString("yyyy-MM-dd")
                ?? string.Empty
        }).ToList();
        // The summary uses the same positive-span rule over every stay, including the synthetic
        // one. It is a plain sum, so overlapping stays each add their full time.
        var total = stays.Aggregate(TimeSpan.Zero, (span, stay) =>
            span + ((stay.DepartedAt ?? now) > stay.ArrivedAt
                ? (stay.DepartedAt ?? now) - stay.ArrivedAt : TimeSpan.Zero));
        _summary.Text =
            $"{stays.Count} recorded stay(s) • {movements.Count} movement(s) • " +
            $"Recorded timeline: {LocationDurationFormatter.Format(total)}";
    }

    /// <summary>
    /// A stored path snapshot wins over a live catalog lookup; "—" is used when both are blank.
    /// </summary>
    private string StayDisplayPath(LocationStay stay)
    {
        if (!string.IsNullOrWhiteSpace(stay.LocationPathSnapshot)) return stay.LocationPathSnapshot;
        var path = CollectionLocationStore.GetDisplayPath(_catalog, stay.LocationId, " › ");
        return string.IsNullOrWhiteSpace(path) ? "—" : path;
    }

    /// <summary>
    /// Known status codes get readable text, any other code is shown unchanged, and null becomes
    /// empty.
    /// </summary>
    private static string FormatLocationStatus(string? status) => status switch
    {
        "AtHomeLocation" => "At home location",
        "LocatedElsewhere" => "Located elsewhere",
        "Temporary" => "Temporary",
        "External" => "External",
        "InTransit" => "In transit",
        "Unknown" => "Location unknown",
        _ => status ?? string.Empty
    };

    /// <summary>
    /// Known movement types get readable text, any other type is shown unchanged, and null becomes
    /// empty.
    /// </summary>
    private static string FormatMovementType(string? type) => type switch
    {
        "ReturnHome" => "Return home",
        "InTransit" => "In transit",
        "InitialPlacement" => "Initial placement",
        "ContainerRelocation" => "Container relocation",
        "BulkReorganization" => "Bulk reorganization",
        "HomeReorganization" => "Home reorganization",
        "ReorganizationRollback" => "Reorganization rollback",
        "Unknown" => "Location unknown",
        _ => type ?? string.Empty
    };
}
