/*
 * Holds the state of one inventory session: its scope, its timing, its baseline and the list of
 * items checked against that baseline. All of it is serialized to JSON under snake_case names. The
 * summary counts are worked out from Items on every read and are not serialized.
 * InventorySessionIndexEntry stores its own settable copies of such counts, which keep whatever a
 * caller last assigned. FindItem keeps an unserialized dictionary cache that it rebuilds only when
 * Items.Count changes, so any edit that keeps the count the same needs a call to
 * InvalidateItemLookup first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace CalteMex.Entities;

public sealed class InventorySession
{
    /// <summary>
    /// Cache of Items keyed by SpecimenId, built lazily by FindItem.
    /// </summary>
    [JsonIgnore]
    private Dictionary<Guid, InventorySessionItem>? _itemLookup;

    /// <summary>
    /// Items.Count at the time the cache was built; -1 can never match a real count, so it forces a
    /// rebuild on the next lookup.
    /// </summary>
    [JsonIgnore]
    private int _itemLookupCount = -1;

    /// <summary>
    /// A new session gets 5, while deserialization overwrites it with the stored value.
    /// </summary>
    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; set; } = 5;

    [JsonPropertyName("session_id")]
    public Guid SessionId { get; set; } = Guid.NewGuid();

    [JsonPropertyName("inventory_number")]
    public string InventoryNumber { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("scope_type")]
    public string ScopeType { get; set; } = "EntireCollection";

    [JsonPropertyName("scope_location_id")]
    public Guid? ScopeLocationId { get; set; }

    [JsonPropertyName("scope_location_path_snapshot")]
    public string? ScopeLocationPathSnapshot { get; set; }

    [JsonPropertyName("scope_location_ids")]
    public List<Guid> ScopeLocationIds { get; set; } = [];

    [JsonPropertyName("include_descendant_locations")]
    public bool IncludeDescendantLocations { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; } = "InProgress";

    /// <summary>
    /// If created_at is absent from the JSON, the constructor default stays, so the field holds the
    /// local time of loading rather than of creation; the same applies to StartedAt and
    /// BaselineCreatedAt.
    /// </summary>
    [JsonPropertyName("created_at")]
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;

    [JsonPropertyName("started_at")]
    public DateTimeOffset StartedAt { get; set; } = DateTimeOffset.Now;

    [JsonPropertyName("paused_at")]
    public DateTimeOffset? PausedAt { get; set; }

    [JsonPropertyName("completed_at")]
    public DateTimeOffset? CompletedAt { get; set; }

    [JsonPropertyName("created_by")]
    public string? CreatedBy { get; set; }

    [JsonPropertyName("assigned_users")]
    public List<string> AssignedUsers { get; set; } = [];

    [JsonPropertyName("baseline_created_at")]
    public DateTimeOffset BaselineCreatedAt { get; set; } = DateTimeOffset.Now;

    [JsonPropertyName("baseline_specimen_count")]
    public int BaselineSpecimenCount { get; set; }

    [JsonPropertyName("baseline_skipped_count")]
    public int BaselineSkippedCount { get; set; }

    [JsonPropertyName("note")]
    public string? Note { get; set; }

    [JsonPropertyName("items")]
    public List<InventorySessionItem> Items { get; set; } = [];

    [JsonIgnore]
    public int ExpectedCount => Items.Count(item => item.IsExpected);

    [JsonIgnore]
    public int VerifiedCount => Items.Count(item =>
        item.IsExpected &&
        string.Equals(item.Status, "Verified", StringComparison.Ordinal));

    [JsonIgnore]
    public int MissingCount => Items.Count(item =>
        item.IsExpected &&
        string.Equals(item.Status, "NotFound", StringComparison.Ordinal));

    [JsonIgnore]
    public int UnexpectedCount => Items.Count(item =>
        !item.IsExpected &&
        string.Equals(item.Status, "Unexpected", StringComparison.Ordinal));

    [JsonIgnore]
    public int WrongLocationCount => Items.Count(item =>
        string.Equals(item.Status, "WrongLocation", StringComparison.Ordinal));

    [JsonIgnore]
    public int ExceptionCount => Items.Count(item => item.HasException);

    [JsonIgnore]
    public int ResolvedExceptionCount => Items.Count(item => item.IsExceptionResolved);

    [JsonIgnore]
    public int FlaggedExceptionCount => Items.Count(item => item.IsExceptionFlagged);

    /// <summary>
    /// IsExceptionResolved requires HasException, so the difference cannot drop below zero;
    /// Math.Max still pins the floor at 0.
    /// </summary>
    [JsonIgnore]
    public int OpenExceptionCount => Math.Max(0, ExceptionCount - ResolvedExceptionCount);

    [JsonIgnore]
    public int ResolvedExpectedCount => Items.Count(item =>
        item.IsExpected &&
        !string.Equals(item.Status, "NotChecked", StringComparison.Ordinal));

    [JsonIgnore]
    public int RemainingCount => Math.Max(0, ExpectedCount - ResolvedExpectedCount);

    [JsonIgnore]
    public decimal ProgressPercent => ExpectedCount == 0
        ? 0m
        : Math.Round(ResolvedExpectedCount * 100m / ExpectedCount, 1);

    /// <summary>
    /// In-memory lookup of items by specimen id.
    /// Not serialized; rebuilt when missing or when the item count changes.
    /// </summary>
    public InventorySessionItem? FindItem(Guid specimenId)
    {
        // Only the item count is compared, so swapping an item or changing a SpecimenId without
        // changing the count leaves the cache stale.
        if (_itemLookup is null || _itemLookupCount != Items.Count)
        {
            // Items with an empty id are skipped, and for duplicate ids the first item in list
            // order wins.
            _itemLookup = Items
                .Where(item => item.SpecimenId != Guid.Empty)
                .GroupBy(item => item.SpecimenId)
                .ToDictionary(group => group.Key, group => group.First());
            _itemLookupCount = Items.Count;
        }

        // Unknown ids and Guid.Empty both return null.
        return _itemLookup.TryGetValue(specimenId, out InventorySessionItem? item)
            ? item
            : null;
    }

    public void InvalidateItemLookup()
    {
        // Call this after changing Items in a way that keeps its count the same.
        _itemLookup = null;
        _itemLookupCount = -1;
    }
}

/// <summary>
/// Per-session summary row for listings; its counts are plain stored fields that callers must fill
/// from a session, and nothing here keeps them in step with it.
/// </summary>
public sealed class InventorySessionIndexEntry
{
    [JsonPropertyName("session_id")]
    public Guid SessionId { get; set; }

    [JsonPropertyName("inventory_number")]
    public string InventoryNumber { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("scope_type")]
    public string ScopeType { get; set; } = "EntireCollection";

    [JsonPropertyName("scope_display")]
    public string? ScopeDisplay { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; } = "InProgress";

    [JsonPropertyName("started_at")]
    public DateTimeOffset StartedAt { get; set; }

    [JsonPropertyName("completed_at")]
    public DateTimeOffset? CompletedAt { get; set; }

    [JsonPropertyName("modified_at")]
    public DateTimeOffset ModifiedAt { get; set; } = DateTimeOffset.Now;

    [JsonPropertyName("expected_count")]
    public int ExpectedCount { get; set; }

    [JsonPropertyName("verified_count")]
    public int VerifiedCount { get; set; }

    [JsonPropertyName("resolved_count")]
    public int ResolvedCount { get; set; }

    [JsonPropertyName("missing_count")]
    public int MissingCount { get; set; }

    [JsonPropertyName("unexpected_count")]
    public int UnexpectedCount { get; set; }

    [JsonPropertyName("wrong_location_count")]
    public int WrongLocationCount { get; set; }

    [JsonPropertyName("exception_count")]
    public int ExceptionCount { get; set; }

    [JsonPropertyName("resolved_exception_count")]
    public int ResolvedExceptionCount { get; set; }

    [JsonPropertyName("flagged_exception_count")]
    public int FlaggedExceptionCount { get; set; }

    [JsonPropertyName("open_exception_count")]
    public int OpenExceptionCount { get; set; }
}

/// <summary>
/// Container for all index entries, with its own schema version (3), separate from the session's.
/// </summary>
public sealed class InventorySessionIndex
{
    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; set; } = 3;

    [JsonPropertyName("sessions")]
    public List<InventorySessionIndexEntry> Sessions { get; set; } = [];
}
