using System.Text.Json;
using CalteMex.Collections;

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

/// <summary>Computes the dashboard summary from the collection's records and work queue.</summary>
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

        return summary;
    }

    private static int CountCategory(IEnumerable<WorkItem> items, string category)
        => items.Count(item => string.Equals((item.Category ?? string.Empty).Trim(), category, StringComparison.OrdinalIgnoreCase));
}
