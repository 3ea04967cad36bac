using System.Text.Json;
using CalteMex.Collections;
using CalteMex.Entities;

namespace DataQualityForms;

/// <summary>The counts shown on the profile work dashboard's cards.</summary>
internal sealed class DashboardSummary
{
    public int SpecimenCount { get; set; }
    public int MissingImages { get; set; }
    public int MissingCurrentLocations { get; set; }
    public int OpenWorkItems { get; set; }
    public int PreparationWorkItems { get; set; }
    public int ConservationWorkItems { get; set; }
    public int ImagingWorkItems { get; set; }
    public int ExhibitionWorkItems { get; set; }
    public int InventoryWorkItems { get; set; }
    public int CataloguingWorkItems { get; set; }
    public int ResearchWorkItems { get; set; }
    public int ActiveLoans { get; set; }
    public int OverdueLoans { get; set; }
    public int UpcomingExhibitions { get; set; }
    public int ExhibitionSpecimensNotLabelReady { get; set; }
    public int ActiveInventories { get; set; }
    public double InventoryProgressPercent { get; set; }
    public int InventoryOpenExceptions { get; set; }
}

/// <summary>
/// Computes the dashboard summary from the collection's records, work queue, loans, inventory
/// sessions and exhibitions. A part that cannot be read leaves its counts at zero.
/// </summary>
internal static class CollectionAnalytics
{
    public static DashboardSummary GetDashboardSummary(CollectionPaths paths, WorkQueueData workItems)
    {
        ArgumentNullException.ThrowIfNull(paths);
        var summary = new DashboardSummary();
        List<WorkItem> open = (workItems?.Items ?? [])
            .Where(item => !string.Equals(item.Status, "Completed", StringComparison.OrdinalIgnoreCase))
            .ToList();
        summary.OpenWorkItems = open.Count;
        summary.PreparationWorkItems = CountCategory(open, "Preparation");
        summary.ConservationWorkItems = CountCategory(open, "Conservation");
        summary.ImagingWorkItems = CountCategory(open, "Imaging");
        summary.ExhibitionWorkItems = CountCategory(open, "Exhibition");
        summary.InventoryWorkItems = CountCategory(open, "Inventory");
        summary.CataloguingWorkItems = CountCategory(open, "Cataloguing");
        summary.ResearchWorkItems = CountCategory(open, "Research");

        if (!string.IsNullOrWhiteSpace(paths.FossilsFolder) && Directory.Exists(paths.FossilsFolder))
        {
            foreach (string file in Directory.EnumerateFiles(paths.FossilsFolder, "*.json", SearchOption.AllDirectories))
            {
                summary.SpecimenCount++;
                try
                {
                    using JsonDocument document = JsonDocument.Parse(File.ReadAllText(file), new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
                    JsonElement root = document.RootElement;
                    if (string.IsNullOrWhiteSpace(CalteMex.DataQuality.DataQualityFieldCatalog.GetValue(root, "Assets.PrimaryImageReference")))
                        summary.MissingImages++;
                    if (string.IsNullOrWhiteSpace(CalteMex.DataQuality.DataQualityFieldCatalog.GetValue(root, "Location.CurrentLocationId")))
                        summary.MissingCurrentLocations++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
                {
                    // An unreadable record is counted as a specimen but not as a gap.
                }
            }
        }

        DateTime today = DateTime.Today;
        try
        {
            List<CollectionLoan> active = new CalteMex.LocationTracking.CollectionLoanStore(paths).Load().Loans
                .Where(loan => string.Equals(loan.Status, "Active", StringComparison.OrdinalIgnoreCase))
                .ToList();
            summary.ActiveLoans = active.Count;
            summary.OverdueLoans = active.Count(loan => loan.ExpectedReturnDate.HasValue && loan.ExpectedReturnDate.Value.Date < today);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
        }

        try
        {
            List<InventorySessionIndexEntry> sessions = new CalteMex.Inventory.InventorySessionStore(paths).LoadIndex().Sessions
                .Where(session => session.Status is "InProgress" or "Paused")
                .ToList();
            summary.ActiveInventories = sessions.Count;
            int expected = sessions.Sum(session => session.ExpectedCount);
            summary.InventoryProgressPercent = expected == 0 ? 0 : Math.Round(sessions.Sum(session => session.ResolvedCount) * 100.0 / expected, 1);
            summary.InventoryOpenExceptions = sessions.Sum(session => session.OpenExceptionCount);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
        }

        try
        {
            // An exhibition is upcoming until it opens; one without a start date counts while it
            // has not ended.
            List<CalteMex.UI.ExhibitionDefinition> upcoming = CalteMex.UI.ExhibitionsStore.Load(paths.ExhibitionsFile).Exhibitions
                .Where(exhibition => exhibition.StartDate.HasValue
                    ? exhibition.StartDate.Value.Date >= today
                    : !exhibition.EndDate.HasValue || exhibition.EndDate.Value.Date >= today)
                .ToList();
            summary.UpcomingExhibitions = upcoming.Count;
            summary.ExhibitionSpecimensNotLabelReady = upcoming
                .SelectMany(exhibition => exhibition.Sections ?? [])
                .SelectMany(section => section.Specimens ?? [])
                .Count(specimen => !specimen.LabelReady);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
        }

        return summary;
    }

    private static int CountCategory(IEnumerable<WorkItem> items, string category)
        => items.Count(item => string.Equals((item.Category ?? string.Empty).Trim(), category, StringComparison.OrdinalIgnoreCase));
}
