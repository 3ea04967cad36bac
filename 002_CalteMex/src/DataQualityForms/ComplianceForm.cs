/*
 * Shows one grid row of institutional data quality policy figures for each institutional
 * collection. RefreshAsync fills the grid when the form is first shown and again on each Refresh
 * click. It loads the collection list, analyzes collections one at a time off the UI thread, and
 * adds each row once its analysis completes.
 */
using CalteMex.Analytics;
using CalteMex.Collections;
using CalteMex.DataQuality;

namespace DataQualityForms;

internal sealed class ComplianceForm : Form
{
    private readonly DataGridView _grid = new();
    private readonly Button _refresh = new() { Text = "Refresh", AutoSize = true };
    private readonly Label _status = new() { AutoSize = true, Padding = new Padding(10, 8, 0, 0) };

    public ComplianceForm()
    {
        Text = "Institution-wide Data Quality Compliance";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1050, 650);

        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.RowHeadersVisible = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.Columns.Add("Collection", "Collection");
        _grid.Columns.Add("Rules", "Enabled policies");
        _grid.Columns.Add("Applicable", "Policy evaluations");
        _grid.Columns.Add("Violations", "Policy violations");
        _grid.Columns.Add("Exceptions", "Approved exceptions");
        _grid.Columns.Add("Compliance", "Policy compliance");

        var footer = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 50, Padding = new Padding(10, 8, 10, 6), WrapContents = false };
        footer.Controls.Add(_refresh);
        footer.Controls.Add(HelpButtonFactory.CreateHelpButton(this, CalteMex.Help.WinForms.HelpContextIds.InstitutionalPolicyCompliance, "Institution-wide Data Quality Compliance help"));
        footer.Controls.Add(_status);
        // The Fill grid is added before the top-docked panel, so the panel takes its strip first
        // and the grid fills the rest.
        Controls.Add(_grid);
        Controls.Add(footer);
        // Both handlers run the same refresh; the button is disabled during a run, so a click
        // cannot start a second run beside it.
        _refresh.Click += async (_, _) => await RefreshAsync();
        Shown += async (_, _) => await RefreshAsync();
        CalteMex.Theming.ApplicationThemeManager.Register(this);
    }

    private async Task RefreshAsync()
    {
        _refresh.Enabled = false;
        _status.Text = "Scanning institutional collections...";
        // Rows are cleared up front, so the grid fills in gradually as each collection finishes.
        _grid.Rows.Clear();
        try
        {
            var store = new CollectionStore();
            // Only institutionally owned collections are listed, sorted by display name.
            var collections = store.Load().Collections
                .Where(c => c.OwnershipCategory == CollectionOwnershipCategory.Institutional)
                .OrderBy(c => c.DisplayName)
                .ToArray();

            foreach (var collection in collections)
            {
                var paths = new CollectionPaths(collection.DataFolder);
                try
                {
                    // Analysis runs on the thread pool, and the await resumes on the UI thread, so
                    // the row is added from the thread that owns the grid.
                    var snapshot = await Task.Run(() => CollectionAnalyticsService.Analyze(collection, paths.FossilsFolder, paths.SitesFolder));
                    // The score shows at most one decimal, so 87.26 becomes 87.3% and 100 becomes
                    // 100%; a null score shows a dash.
                    _grid.Rows.Add(
                        collection.DisplayName,
                        snapshot.EnabledInstitutionalPolicyCount,
                        snapshot.ApplicableInstitutionalPolicyEvaluationCount,
                        snapshot.InstitutionalPolicyViolationCount,
                        snapshot.AcceptedInstitutionalPolicyExceptionCount,
                        snapshot.InstitutionalPolicyComplianceScore is double score ? $"{score:0.#}%" : "—");
                }
                catch (Exception ex)
                {
                    // A collection that fails gets a row with its error message and the scan goes
                    // on. A failure while loading the store skips straight to finally and leaves
                    // the scanning status text in place.
                    _grid.Rows.Add(collection.DisplayName, "—", "—", "—", "—", "Unavailable: " + ex.Message);
                }
            }
            // The word is pluralized by count, so a count of 1 gives "1 institutional collection
            // scanned."
            _status.Text = $"{collections.Length:N0} institutional collection{(collections.Length == 1 ? string.Empty : "s")} scanned.";
        }
        finally
        {
            // Runs even when loading fails, so the button does not stay disabled.
            _refresh.Enabled = true;
        }
    }
}
