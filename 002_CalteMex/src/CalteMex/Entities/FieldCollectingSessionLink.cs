/*
 * Identifiers tying a record to a field collecting session and station, down to bag and lot
 * numbers; every value is a nullable string, so numbers keep leading zeros and nothing is required
 * when reading JSON.
 */
using System.Text.Json.Serialization;

namespace CalteMex.Entities;

public sealed class FieldCollectingSessionLink
{
    [JsonPropertyName("session_id")]
    public string? SessionId { get; set; }

    [JsonPropertyName("session_name")]
    public string? SessionName { get; set; }

    [JsonPropertyName("field_number")]
    public string? FieldNumber { get; set; }

    [JsonPropertyName("station_id")]
    public string? StationId { get; set; }

    [JsonPropertyName("station_code")]
    public string? StationCode { get; set; }

    [JsonPropertyName("bag_number")]
    public string? BagNumber { get; set; }

    [JsonPropertyName("lot_number")]
    public string? LotNumber { get; set; }
}
