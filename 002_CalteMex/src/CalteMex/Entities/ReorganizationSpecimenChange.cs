/*
 * Captures how one specimen changed during a reorganization as paired before and after values for
 * locations, their paths, status and dates, plus an optional movement link and a file path. Every
 * paired value is nullable, so either side can record an absent location or date.
 */
using System.Text.Json.Serialization;

namespace CalteMex.Entities;

public sealed class ReorganizationSpecimenChange
{
    [JsonPropertyName("specimen_id")]
    public Guid SpecimenId { get; set; }

    /// <summary>
    /// Kept as text next to SpecimenId instead of being looked up from it.
    /// </summary>
    [JsonPropertyName("inventory_number_snapshot")]
    public string? InventoryNumberSnapshot { get; set; }

    [JsonPropertyName("before_home_location_id")]
    public Guid? BeforeHomeLocationId { get; set; }

    [JsonPropertyName("after_home_location_id")]
    public Guid? AfterHomeLocationId { get; set; }

    [JsonPropertyName("before_current_location_id")]
    public Guid? BeforeCurrentLocationId { get; set; }

    [JsonPropertyName("after_current_location_id")]
    public Guid? AfterCurrentLocationId { get; set; }

    [JsonPropertyName("before_status")]
    public string? BeforeStatus { get; set; }

    [JsonPropertyName("after_status")]
    public string? AfterStatus { get; set; }

    [JsonPropertyName("before_home_path")]
    public string? BeforeHomePath { get; set; }

    [JsonPropertyName("after_home_path")]
    public string? AfterHomePath { get; set; }

    [JsonPropertyName("before_current_path")]
    public string? BeforeCurrentPath { get; set; }

    [JsonPropertyName("after_current_path")]
    public string? AfterCurrentPath { get; set; }

    /// <summary>
    /// DateTimeOffset keeps the UTC offset in JSON, unlike the plain DateTime fields used
    /// elsewhere.
    /// </summary>
    [JsonPropertyName("before_location_since")]
    public DateTimeOffset? BeforeLocationSince { get; set; }

    [JsonPropertyName("after_location_since")]
    public DateTimeOffset? AfterLocationSince { get; set; }

    [JsonPropertyName("before_expected_return_date")]
    public DateTimeOffset? BeforeExpectedReturnDate { get; set; }

    [JsonPropertyName("after_expected_return_date")]
    public DateTimeOffset? AfterExpectedReturnDate { get; set; }

    [JsonPropertyName("movement_id")]
    public Guid? MovementId { get; set; }

    /// <summary>
    /// Non-nullable and empty by default, so readers get a string even when the key is missing.
    /// </summary>
    [JsonPropertyName("relative_file_path")]
    public string RelativeFilePath { get; set; } = string.Empty;
}
