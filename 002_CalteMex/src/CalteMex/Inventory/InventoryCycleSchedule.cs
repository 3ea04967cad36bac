/*
 * Describes a recurring inventory cycle and the JSON catalog that stores a list of them, with
 * snake_case property names fixed by attributes. Each schedule records when it next falls due and
 * which completed session last satisfied it. CalculateNextDue derives a new due time from a given
 * moment, and IsDue compares the stored due time against the local clock.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalteMex.Inventory;

/// <summary>
/// Office-side institutional policy for a reusable verification cycle.
/// It is independent of any one inventory reporting period and never mutates
/// specimen custody on its own.
/// </summary>
public sealed class InventoryCycleSchedule
{
    [JsonPropertyName("schedule_id")] public Guid ScheduleId { get; set; } = Guid.NewGuid();
    [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
    [JsonPropertyName("scope_type")] public string ScopeType { get; set; } = "EntireCollection";
    [JsonPropertyName("location_id")] public Guid? LocationId { get; set; }
    [JsonPropertyName("location_path_snapshot")] public string? LocationPathSnapshot { get; set; }
    [JsonPropertyName("include_descendants")] public bool IncludeDescendants { get; set; }
    [JsonPropertyName("interval_value")] public int IntervalValue { get; set; } = 12;
    [JsonPropertyName("interval_unit")] public string IntervalUnit { get; set; } = "Months";
    /// <summary>
    /// New schedules fall due one year after construction; when a schedule is deserialized, a
    /// stored next_due_at replaces this default.
    /// </summary>
    [JsonPropertyName("next_due_at")] public DateTimeOffset NextDueAt { get; set; } = DateTimeOffset.Now.AddYears(1);
    [JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;
    [JsonPropertyName("last_inventory_session_id")] public Guid? LastInventorySessionId { get; set; }
    [JsonPropertyName("last_inventory_number")] public string? LastInventoryNumber { get; set; }
    [JsonPropertyName("last_completed_at")] public DateTimeOffset? LastCompletedAt { get; set; }
    [JsonPropertyName("created_at")] public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
    [JsonPropertyName("modified_at")] public DateTimeOffset ModifiedAt { get; set; } = DateTimeOffset.Now;
    [JsonPropertyName("created_by")] public string? CreatedBy { get; set; }

    /// <summary>
    /// A disabled schedule is never due, however far past NextDueAt it is.
    /// </summary>
    [JsonIgnore]
    public bool IsDue => Enabled && NextDueAt <= DateTimeOffset.Now;

    /// <summary>
    /// Intervals of zero or less are raised to 1. For example, a value of 0 with unit Years yields
    /// from plus one year, while 18 with any unit that is not Years (case-insensitively) yields
    /// from plus 18 months.
    /// </summary>
    public DateTimeOffset CalculateNextDue(DateTimeOffset from)
    {
        if (string.Equals(IntervalUnit, "Years", StringComparison.OrdinalIgnoreCase))
            return from.AddYears(Math.Max(1, IntervalValue));
        return from.AddMonths(Math.Max(1, IntervalValue));
    }
}

public sealed class InventoryCycleScheduleCatalog
{
    [JsonPropertyName("schema_version")] public int SchemaVersion { get; set; } = 1;
    [JsonPropertyName("schedules")] public List<InventoryCycleSchedule> Schedules { get; set; } = new();
}
