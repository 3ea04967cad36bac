using System.Text.Json.Serialization;

namespace CalteMex.Entities;

/// <summary>
/// One occupied place of a specimen for a time interval.
/// </summary>
public sealed class LocationStay
{
    /// <summary>
    /// A fresh id is drawn per instance, so a stay read without stay_id gets a new one on each
    /// load.
    /// </summary>
    [JsonPropertyName("stay_id")]
    public Guid StayId { get; set; } = Guid.NewGuid();

    [JsonPropertyName("specimen_id")]
    public Guid SpecimenId { get; set; }

    /// <summary>Location where the specimen physically rests.</summary>
    [JsonPropertyName("location_id")]
    public Guid? LocationId { get; set; }

    [JsonPropertyName("location_path_snapshot")]
    public string? LocationPathSnapshot { get; set; }

    /// <summary>
    /// There is no initialiser, so a new stay, or JSON without status, leaves this null despite the
    /// non-nullable type.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; }

    /// <summary>
    /// There is no initialiser, so when the key is absent from the JSON this reads as
    /// DateTimeOffset.MinValue.
    /// </summary>
    [JsonPropertyName("arrived_at")]
    public DateTimeOffset ArrivedAt { get; set; }

    /// <summary>Null while this is the specimen's current open stay.</summary>
    [JsonPropertyName("departed_at")]
    public DateTimeOffset? DepartedAt { get; set; }

    [JsonPropertyName("arrival_movement_id")]
    public Guid? ArrivalMovementId { get; set; }

    [JsonPropertyName("departure_movement_id")]
    public Guid? DepartureMovementId { get; set; }

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }

    /// <summary>Kind of stay; defaults to "Location".</summary>
    [JsonPropertyName("stay_kind")]
    public string StayKind { get; set; } = "Location";
}

public sealed class LocationStayCatalog
{
    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; set; } = 1;

    [JsonPropertyName("stays")]
    public List<LocationStay> Stays { get; set; } = new();
}
