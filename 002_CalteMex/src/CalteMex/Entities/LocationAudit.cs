/*
 * Records a physical audit of one location. LocationAudit holds the header and its per-specimen
 * items, and LocationAuditCatalog holds every audit under schema version 1. The types carry data
 * only, and status values are plain strings with no checking here.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CalteMex.Entities;

/// <summary>
/// One specimen's entry in a physical location audit.
/// </summary>
public sealed class LocationAuditItem
{
    [JsonPropertyName("specimen_id")]
    public Guid SpecimenId { get; set; }

    [JsonPropertyName("inventory_number_snapshot")]
    public string? InventoryNumberSnapshot { get; set; }

    [JsonPropertyName("record_title_snapshot")]
    public string? RecordTitleSnapshot { get; set; }

    [JsonPropertyName("expected_location_id")]
    public Guid? ExpectedLocationId { get; set; }

    [JsonPropertyName("expected_path_snapshot")]
    public string? ExpectedPathSnapshot { get; set; }

    /// <summary>
    /// New items start as "Missing", so an item that is never updated stays Missing.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = "Missing";

    [JsonPropertyName("observed_location_id")]
    public Guid? ObservedLocationId { get; set; }

    [JsonPropertyName("observed_path_snapshot")]
    public string? ObservedPathSnapshot { get; set; }

    [JsonPropertyName("scanned_at")]
    public DateTimeOffset? ScannedAt { get; set; }

    [JsonPropertyName("scanned_by")]
    public string? ScannedBy { get; set; }

    [JsonPropertyName("note")]
    public string? Note { get; set; }
}

/// <summary>
/// One audit run; LocationId is a required Guid, unlike the nullable ids on the items.
/// </summary>
public sealed class LocationAudit
{
    [JsonPropertyName("audit_id")]
    public Guid AuditId { get; set; } = Guid.NewGuid();

    [JsonPropertyName("audit_number")]
    public string AuditNumber { get; set; } = string.Empty;

    [JsonPropertyName("location_id")]
    public Guid LocationId { get; set; }

    [JsonPropertyName("location_path_snapshot")]
    public string LocationPathSnapshot { get; set; }

    /// <summary>
    /// Defaults to true, so a new audit includes descendant locations unless it is told otherwise.
    /// </summary>
    [JsonPropertyName("include_descendants")]
    public bool IncludeDescendants { get; set; } = true;

    [JsonPropertyName("status")]
    public string Status { get; set; } = "InProgress";

    /// <summary>
    /// Set to local time at construction and overwritten by the stored value when loaded.
    /// </summary>
    [JsonPropertyName("started_at")]
    public DateTimeOffset StartedAt { get; set; } = DateTimeOffset.Now;

    [JsonPropertyName("completed_at")]
    public DateTimeOffset? CompletedAt { get; set; }

    [JsonPropertyName("auditor")]
    public string? Auditor { get; set; }

    [JsonPropertyName("note")]
    public string? Note { get; set; }

    [JsonPropertyName("items")]
    public List<LocationAuditItem> Items { get; set; } = [];
}

/// <summary>
/// Root object serialized for all location audits.
/// </summary>
public sealed class LocationAuditCatalog
{
    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; set; } = 1;

    [JsonPropertyName("audits")]
    public List<LocationAudit> Audits { get; set; } = [];
}
