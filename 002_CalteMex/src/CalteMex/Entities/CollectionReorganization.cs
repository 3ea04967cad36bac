/*
 * Describes one reorganization operation of specimen storage as a JSON-serializable object. It
 * holds the operation's identity, its status text, who ran it and when, summary counts, optional
 * links to a related operation, and the per-specimen change list.
 */
using System.Text.Json.Serialization;

namespace CalteMex.Entities;

/// <summary>
/// One mass storage reorganization (or the rollback of one), with every specimen change it made.
/// Status is "Completed", "RolledBack" or "Rollback".
/// </summary>
public sealed class CollectionReorganization
{
    [JsonPropertyName("operation_id")]
    public Guid OperationId { get; set; }

    [JsonPropertyName("operation_code")]
    public string? OperationCode { get; set; }

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    /// <summary>
    /// Plain text, so the status values named in the summary are not enforced by the type.
    /// </summary>
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("scope")]
    public string? Scope { get; set; }

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }

    [JsonPropertyName("performed_by")]
    public string? PerformedBy { get; set; }

    /// <summary>
    /// DateTimeOffset keeps the offset the time was recorded with, so the round-tripped value names
    /// the same instant.
    /// </summary>
    [JsonPropertyName("performed_at")]
    public DateTimeOffset PerformedAt { get; set; }

    /// <summary>
    /// Stored as plain numbers beside Changes; nothing in this class derives them from the list.
    /// </summary>
    [JsonPropertyName("specimens_affected")]
    public int SpecimensAffected { get; set; }

    [JsonPropertyName("locations_affected")]
    public int LocationsAffected { get; set; }

    [JsonPropertyName("rollback_operation_id")]
    public Guid? RollbackOperationId { get; set; }

    [JsonPropertyName("source_operation_id")]
    public Guid? SourceOperationId { get; set; }

    /// <summary>
    /// Starts as an empty list so a newly built operation can add changes without a null check.
    /// </summary>
    [JsonPropertyName("changes")]
    public List<ReorganizationSpecimenChange> Changes { get; set; } = new();
}
