/*
 * One specimen's row in an inventory session. It holds snapshots of where the specimen was
 * expected at baseline, the outcome of the latest scan, and any exception resolution. HasException
 * defers to InventoryExceptionRules for the current Status. The resolved and flagged flags are
 * true only while HasException holds, so changing Status to a non-exception value clears both even
 * if the resolution fields are still set.
 */
using System;
using System.Text.Json.Serialization;

namespace CalteMex.Entities;

public sealed class InventorySessionItem
{
    [JsonPropertyName("specimen_id")]
    public Guid SpecimenId { get; set; }

    [JsonPropertyName("inventory_number_snapshot")]
    public string? InventoryNumberSnapshot { get; set; }

    [JsonPropertyName("record_title_snapshot")]
    public string? RecordTitleSnapshot { get; set; }

    [JsonPropertyName("expected_home_location_id")]
    public Guid? ExpectedHomeLocationId { get; set; }

    [JsonPropertyName("expected_home_location_path_snapshot")]
    public string? ExpectedHomeLocationPathSnapshot { get; set; }

    [JsonPropertyName("expected_current_location_id")]
    public Guid? ExpectedCurrentLocationId { get; set; }

    [JsonPropertyName("expected_current_location_path_snapshot")]
    public string? ExpectedCurrentLocationPathSnapshot { get; set; }

    [JsonPropertyName("expected_location_status_snapshot")]
    public string? ExpectedLocationStatusSnapshot { get; set; }

    /// <summary>
    /// Defaults to true, so an item built without setting this counts toward the session's
    /// ExpectedCount.
    /// </summary>
    [JsonPropertyName("is_expected")]
    public bool IsExpected { get; set; } = true;

    /// <summary>
    /// The default "NotChecked" is the one status the session treats as not yet resolved.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = "NotChecked";

    [JsonPropertyName("verified_at")]
    public DateTimeOffset? VerifiedAt { get; set; }

    [JsonPropertyName("verified_by")]
    public string? VerifiedBy { get; set; }

    [JsonPropertyName("observed_location_id")]
    public Guid? ObservedLocationId { get; set; }

    [JsonPropertyName("observed_location_path_snapshot")]
    public string? ObservedLocationPathSnapshot { get; set; }

    /// <summary>
    /// Nullable, so an unrecorded piece count stays distinct from zero.
    /// </summary>
    [JsonPropertyName("pieces_expected")]
    public int? PiecesExpected { get; set; }

    [JsonPropertyName("pieces_found")]
    public int? PiecesFound { get; set; }

    [JsonPropertyName("note")]
    public string? Note { get; set; }

    [JsonPropertyName("last_scan_source")]
    public string? LastScanSource { get; set; }

    [JsonPropertyName("last_scanned_code")]
    public string? LastScannedCode { get; set; }

    [JsonPropertyName("last_scan_device")]
    public string? LastScanDevice { get; set; }

    /// <summary>
    /// Free-form status string, interpreted only through InventoryExceptionResolutionStatuses.
    /// </summary>
    [JsonPropertyName("exception_resolution_status")]
    public string? ExceptionResolutionStatus { get; set; }

    [JsonPropertyName("exception_resolution_at")]
    public DateTimeOffset? ExceptionResolutionAt { get; set; }

    [JsonPropertyName("exception_resolution_by")]
    public string? ExceptionResolutionBy { get; set; }

    [JsonPropertyName("exception_resolution_note")]
    public string? ExceptionResolutionNote { get; set; }

    [JsonPropertyName("exception_resolution_movement_id")]
    public Guid? ExceptionResolutionMovementId { get; set; }

    [JsonPropertyName("resolution_location_id")]
    public Guid? ResolutionLocationId { get; set; }

    [JsonPropertyName("resolution_location_path_snapshot")]
    public string? ResolutionLocationPathSnapshot { get; set; }

    /// <summary>
    /// Recomputed on every read and excluded from JSON; the session's exception counts sum this
    /// flag.
    /// </summary>
    [JsonIgnore]
    public bool HasException => InventoryExceptionRules.IsExceptionStatus(Status);

    [JsonIgnore]
    public bool IsExceptionResolved =>
        HasException && InventoryExceptionResolutionStatuses.IsResolved(ExceptionResolutionStatus);

    [JsonIgnore]
    public bool IsExceptionFlagged =>
        HasException && InventoryExceptionResolutionStatuses.IsFlagged(ExceptionResolutionStatus);
}
