/*
 * Shows a dialog of specimen location statistics, all taken from one LocationAnalyticsService
 * snapshot: a two-line summary in the header, a tab of specimens needing attention and a tab of
 * per-location occupancy. The constructor builds every control first, then loads the snapshot. The
 * Refresh button rebuilds the snapshot from disk and rebinds both grids. The CSV export writes the
 * exception rows of the last snapshot that loaded without error, and only after an entitlement
 * check passes.
 */
using System.Text;
using CalteMex.Collections;
using CalteMex.Theming;
using CalteMex.Help.WinForms;
using CalteMex.Licensing;

namespace CalteMex.LocationTracking;

public sealed class LocationAnalyticsForm : Form
{
    private readonly CollectionPaths _paths;
    private readonly Label _summary = new();
    private readonly DataGridView _exceptions = new();
    private readonly DataGridView _occupancy = new();
    /// <summary>
    /// Starts as an empty snapshot. If the first load fails, an export still works and writes only
    /// the header row.
    /// </summary>
    private LocationAnalyticsSnapshot _snapshot = new();

    public LocationAnalyticsForm(CollectionPaths paths)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        Text = "Location Analytics & Health";
        HtmlHelpService.SetContext(this, HelpContextIds.LocationAnalytics);
        StartPosition = FormStartPosition.CenterParent;
        Width = 1160;
        Height = 760;
        MinimumSize = new Size(900, 600);
        BuildLayout();
        LoadSnapshot();
        ApplicationThemeManager.Register(this);
    }

    private void BuildLayout()
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 125, Padding = new Padding(14) };
        Controls.Add(header);
        header.Controls.Add(new Label { Text = "Location Analytics & Health", Font = new Font("Segoe UI", 13F, FontStyle.Bold), AutoSize = true, Location = new Point(14, 10) });
        _summary.Location = new Point(16, 42);
        _summary.AutoSize = true;
        _summary.Font = new Font("Segoe UI", 9.5F);
        header.Controls.Add(_summary);
        // Anchored to the right edge, so the button keeps its distance from that edge when the
        // dialog is resized.
        var refresh = new Button { Text = "Refresh", AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Right, Location = new Point(1030, 12) };
        refresh.Click += (_, _) => LoadSnapshot();
        header.Controls.Add(refresh);

        var tabs = new TabControl { Dock = DockStyle.Fill };
        Controls.Add(tabs);
        // WinForms docks controls in reverse z-order. Putting the Fill-docked tabs at the front
        // makes them docked last, so they take only the space the header and footer leave. The
        // footer added later is docked before the tabs for the same reason.
        tabs.BringToFront();
        var exceptionsTab = new TabPage("Exceptions / Action Needed");
        var occupancyTab = new TabPage("Location Occupancy");
        tabs.TabPages.Add(exceptionsTab);
        tabs.TabPages.Add(occupancyTab);

        // Both grids share the read-only, full-row, fill-width setup before each gets its own
        // columns.
        ConfigureGridCommon(_exceptions);
        ConfigureGridCommon(_occupancy);
        // With auto-generation off, only the columns added below appear. Their DataPropertyName
        // values come from nameof, so renaming a record property also renames the binding.
        _exceptions.AutoGenerateColumns = false;
        _exceptions.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Issue", DataPropertyName = nameof(LocationAnalyticsException.Issue), FillWeight = 30 });
        _exceptions.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Inventory", DataPropertyName = nameof(LocationAnalyticsException.Inventory), FillWeight = 20 });
        _exceptions.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Specimen", DataPropertyName = nameof(LocationAnalyticsException.Specimen), FillWeight = 35 });
        _exceptions.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Current Location", DataPropertyName = nameof(LocationAnalyticsException.CurrentLocation), FillWeight = 60 });
        // Shows the date string the service has already formatted as yyyy-MM-dd in local time. It
        // is empty when no return date is set.
        _exceptions.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Expected Return", DataPropertyName = nameof(LocationAnalyticsException.ExpectedReturn), FillWeight = 22 });
        exceptionsTab.Controls.Add(_exceptions);

        _occupancy.AutoGenerateColumns = false;
        // SpecimenCount counts every specimen currently at the location. Temporary, External and
        // Overdue are subsets of it, not extra specimens.
        _occupancy.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Location", DataPropertyName = nameof(LocationOccupancyRow.Location), FillWeight = 75 });
        _occupancy.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Specimens", DataPropertyName = nameof(LocationOccupancyRow.SpecimenCount), FillWeight = 18 });
        _occupancy.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Temporary", DataPropertyName = nameof(LocationOccupancyRow.TemporaryCount), FillWeight = 18 });
        _occupancy.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "External", DataPropertyName = nameof(LocationOccupancyRow.ExternalCount), FillWeight = 18 });
        _occupancy.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Overdue", DataPropertyName = nameof(LocationOccupancyRow.OverdueCount), FillWeight = 18 });
        occupancyTab.Controls.Add(_occupancy);

        // RightToLeft flow puts the first-added Close button at the far right and Export to its
        // left.
        var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(8), FlowDirection = FlowDirection.RightToLeft };
        Controls.Add(footer);
        var close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.OK };
        var export = new Button { Text = "Export Exceptions CSV...", AutoSize = true };
        export.Click += (_, _) => ExportCsv();
        footer.Controls.Add(close);
        footer.Controls.Add(export);
        // Pressing Enter triggers Close. Its DialogResult.OK closes the dialog when it is shown
        // modally.
        AcceptButton = close;
    }

    private static void ConfigureGridCommon(DataGridView grid)
    {
        grid.Dock = DockStyle.Fill;
        grid.ReadOnly = true;
        grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        // Fill mode splits the width by FillWeight. For the exceptions grid the weights add up to
        // 167, so Current Location (60) gets about 36% of the width.
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
    }

    private void LoadSnapshot()
    {
        try
        {
            // If Build throws, control jumps to the catch. The previous _snapshot, summary text
            // and grid contents stay as they were.
            _snapshot = new LocationAnalyticsService(_paths).Build();
            // N0 adds group separators and no decimals, so 12345 shows as "12,345" in an en-US
            // culture.
            _summary.Text =
                $"Total {_snapshot.TotalSpecimens:N0}   •   At home {_snapshot.AtHome:N0}   •   Temporary {_snapshot.Temporary:N0}   •   External {_snapshot.External:N0}   •   In transit {_snapshot.InTransit:N0}   •   Unknown {_snapshot.Unknown:N0}   •   Unassigned {_snapshot.Unassigned:N0}\r\n" +
                $"Overdue {_snapshot.Overdue:N0}   •   Missing Home Location {_snapshot.MissingHomeLocation:N0}   •   Exceptions {_snapshot.Exceptions.Count:N0}";
            // Binds to a fresh list copy each load, which replaces the previous rows as a whole.
            _exceptions.DataSource = _snapshot.Exceptions.ToList();
            _occupancy.DataSource = _snapshot.Occupancy.ToList();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Location Analytics", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void ExportCsv()
    {
        var decision = EntitlementAuthorization.Evaluate(CalteMexFeature.InstitutionalLocationAnalytics, EntitlementOperation.Export);
        // Export is refused when the entitlement denies it or when a feature preview is active,
        // even if the entitlement itself allows it.
        if (!decision.IsAllowed || FeaturePreviewContext.IsActive)
        {
            MessageBox.Show(this,
                "Exporting institutional location analytics requires CalteMex Institutional. The lower-edition preview is view-only.",
                "Location Analytics", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var dialog = new SaveFileDialog
        {
            Filter = "CSV file (*.csv)|*.csv",
            FileName = "CalteMex_Location_Exceptions.csv"
        };
        // Cancelling the save dialog writes nothing.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var sb = new StringBuilder();
        sb.AppendLine("Issue,Inventory,Specimen,Current Location,Expected Return,Specimen ID");
        foreach (var row in _snapshot.Exceptions)
            sb.AppendLine(string.Join(",", Escape(row.Issue), Escape(row.Inventory), Escape(row.Specimen), Escape(row.CurrentLocation), Escape(row.ExpectedReturn), Escape(row.SpecimenId.ToString())));
        // Overwrites any existing file. UTF8Encoding(true) writes a byte order mark at the start.
        File.WriteAllText(dialog.FileName, sb.ToString(), new UTF8Encoding(true));
    }

    /// <summary>
    /// Quotes every field and doubles any quotes inside it. For example, ab"c becomes "ab""c", and
    /// null becomes "".
    /// </summary>
    private static string Escape(string? value) => "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";
}
