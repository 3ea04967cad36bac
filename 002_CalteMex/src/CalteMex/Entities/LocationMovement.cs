using System.Text.Json.Serialization;

namespace CalteMex.Entities;

/// <summary>
/// One location movement event per specimen.
/// </summary>
public sealed class LocationMovement
{
    /// <summary>
    /// Each new instance draws a fresh id, so a JSON file without movement_id gets a different id
    /// on every load.
    /// </summary>
    [JsonPropertyName("movement_id")]
    public Guid MovementId { get; set; } = Guid.NewGuid();

    [JsonPropertyName("specimen_id")]
    public Guid SpecimenId { get; set; }

    /// <summary>Snapshot of Inventory Number at the time of the movement. The UUID
    /// SpecimenId remains the authoritative reference.</summary>
    [JsonPropertyName("inventory_number_snapshot")]
    public string? InventoryNumberSnapshot { get; set; }

    /// <summary>Null means the specimen had no parent before this movement.</summary>
    [JsonPropertyName("from_location_id")]
    public Guid? FromLocationId { get; set; }

    [JsonPropertyName("to_location_id")]
    public Guid? ToLocationId { get; set; }

    /// <summary>Snapshot of the source path at movement time.</summary>
    [JsonPropertyName("from_path_snapshot")]
    public string? FromPathSnapshot { get; set; }

    [JsonPropertyName("to_path_snapshot")]
    public string? ToPathSnapshot { get; set; }

    /// <summary>
    /// This is a free string, not an enum. Records written without movement_type read back as
    /// "Permanent".
    /// </summary>
    [JsonPropertyName("movement_type")]
    public string MovementType { get; set; } = "Permanent";

    /// <summary>Domain event timestamp of the movement.</summary>
    [JsonPropertyName("moved_at")]
    public DateTimeOffset MovedAt { get; set; } = DateTimeOffset.Now;

    [JsonPropertyName("moved_by")]
    public string? MovedBy { get; set; }

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }

    [JsonPropertyName("expected_return_date")]
    public DateTimeOffset? ExpectedReturnDate { get; set; }

    [JsonPropertyName("loan_id")]
    public Guid? LoanId { get; set; }

    [JsonPropertyName("bulk_operation_id")]
    public Guid? BulkOperationId { get; set; }

    [JsonPropertyName("rollback_of_movement_id")]
    public Guid? RollbackOfMovementId { get; set; }

    [JsonPropertyName("set_as_home_location")]
    public bool SetAsHomeLocation { get; set; }

    [JsonPropertyName("note")]
    public string? Note { get; set; }
}

/// <summary>
/// Catalog wrapper saved as one JSON object. schema_version defaults to 1 when the key is absent.
/// </summary>
public sealed class LocationMovementCatalog
{
    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; set; } = 1;

    /// <summary>
    /// Starts as an empty list, so an empty catalog serialises as []. An explicit JSON null
    /// replaces it with null.
    /// </summary>
    [JsonPropertyName("movements")]
    public List<LocationMovement> Movements { get; set; } = new();
}
