using System.Text.Json;
using CalteMex.Collections;

namespace DataQualityForms;

/// <summary>One task of the collection's work queue.</summary>
internal sealed class WorkItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Category { get; set; } = "Other";
    public string Title { get; set; } = string.Empty;
    public string? SpecimenInventoryNumber { get; set; }
    public Guid? RecordUniqueId { get; set; }
    public string? SourceRecordPath { get; set; }
    public string? PanelId { get; set; }
    public string? PanelDisplayName { get; set; }
    public string? FieldOrSection { get; set; }
    public string Priority { get; set; } = "Normal";
    public string? AssignedTo { get; set; }
    public DateTime? DueDate { get; set; }
    public string Status { get; set; } = "Planned";
    public string? Description { get; set; }
    public string? Notes { get; set; }
    public string? CreatedBy { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
}

/// <summary>The values a caller pre-fills when a work item is created from a panel.</summary>
internal sealed class WorkItemSeed
{
    public string? Category { get; set; }
    public string? Title { get; set; }
    public string? SpecimenInventoryNumber { get; set; }
    public Guid? RecordUniqueId { get; set; }
    public string? SourceRecordPath { get; set; }
    public string? PanelId { get; set; }
    public string? PanelDisplayName { get; set; }
    public string? FieldOrSection { get; set; }
    public string? Priority { get; set; }
    public string? AssignedTo { get; set; }
    public string? CreatedBy { get; set; }
}

/// <summary>The stored work queue of one collection.</summary>
internal sealed class WorkQueueData
{
    public int SchemaVersion { get; set; } = 2;
    public List<WorkItem> Items { get; set; } = [];
}

internal static class WorkItemCategories
{
    public static readonly IReadOnlyList<string> All = new[]
    {
        "Preparation", "Conservation", "Imaging", "Loan", "Exhibition", "Inventory", "Cataloguing", "Research", "Other"
    };
}

internal static class WorkItemPriorities
{
    public static readonly IReadOnlyList<string> All = new[] { "Low", "Normal", "High", "Urgent" };
}

internal static class WorkItemStatuses
{
    public static readonly IReadOnlyList<string> All = new[] { "Planned", "In Progress", "On Hold", "Completed" };
}

/// <summary>Reads and writes the work queue file in the collection's data folder (shared storage).</summary>
internal sealed class WorkQueueStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public WorkQueueStore(CollectionPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        FilePath = Path.Combine(paths.DataFolder, "WorkQueue", "work_items.json");
    }

    public string FilePath { get; }

    public WorkQueueData Load()
    {
        if (!CalteMex.Storage.SharedJsonFileStore.TryReadText(FilePath, out string? json) || string.IsNullOrWhiteSpace(json))
            return new WorkQueueData();

        WorkQueueData data = JsonSerializer.Deserialize<WorkQueueData>(json!, JsonOptions) ?? new WorkQueueData();
        data.Items ??= [];
        data.Items.RemoveAll(item => item is null);
        return data;
    }

    public void Save(WorkQueueData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        CalteMex.Storage.SharedJsonFileStore.WriteJsonText(FilePath, JsonSerializer.Serialize(data, JsonOptions));
    }
}
