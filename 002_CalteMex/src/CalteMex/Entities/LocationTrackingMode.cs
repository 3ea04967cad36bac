/*
 * Defines the three location-tracking mode names and a JSON-serialized set of feature flags for
 * them. ApplyPreset first turns the requested mode into a canonical name through NormalizeMode,
 * then overwrites every feature flag from that mode's preset. CreatePreset builds a new
 * configuration and applies a preset to it. The property initializers already match the Simple
 * Professional preset, so a fresh instance agrees with CreatePreset(SimpleProfessional).
 */
using System.Text.Json.Serialization;

namespace CalteMex.Entities;

public static class LocationTrackingModes
{
    public const string SimpleProfessional = "SimpleProfessional";
    public const string SmallMuseum = "SmallMuseum";
    public const string LargeMuseum = "LargeMuseum";

    /// <summary>
    /// Three entries, in declaration order.
    /// </summary>
    public static readonly string[] All = { SimpleProfessional, SmallMuseum, LargeMuseum };

    /// <summary>
    /// The switch matches the exact-case constants only, unlike NormalizeMode. So "largemuseum" and
    /// null both display as "Simple Professional", even though NormalizeMode would turn
    /// "largemuseum" into LargeMuseum.
    /// </summary>
    public static string DisplayName(string mode) => mode switch
    {
        SmallMuseum => "Small Museum",
        LargeMuseum => "Large Museum / Institutional",
        _ => "Simple Professional",
    };
}

/// <summary>
/// One flag per optional feature. A preset (<see cref="ApplyPreset"/>) just writes
/// these flags. New configurations default to Simple Professional.
/// </summary>
public sealed class LocationTrackingConfiguration
{
    /// <summary>
    /// ApplyPreset never touches this value; it only rewrites Mode and the feature flags.
    /// </summary>
    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; set; } = 1;

    /// <summary>One of <see cref="LocationTrackingModes"/>.</summary>
    [JsonPropertyName("mode")]
    public string Mode { get; set; } = LocationTrackingModes.SimpleProfessional;

    [JsonPropertyName("track_time_at_location")]
    public bool TrackTimeAtLocation { get; set; } = true;

    [JsonPropertyName("maintain_movement_history")]
    public bool MaintainMovementHistory { get; set; } = true;

    [JsonPropertyName("allow_temporary_locations")]
    public bool AllowTemporaryLocations { get; set; } = true;

    [JsonPropertyName("enable_containers")]
    public bool EnableContainers { get; set; } = true;

    /// <summary>
    /// From here down, the flags default to false. Together with the four true defaults above, this
    /// matches the Simple Professional preset.
    /// </summary>
    [JsonPropertyName("allow_external_locations")]
    public bool AllowExternalLocations { get; set; }

    [JsonPropertyName("enable_loans")]
    public bool EnableLoans { get; set; }

    [JsonPropertyName("require_movement_reason")]
    public bool RequireMovementReason { get; set; }

    [JsonPropertyName("enable_bulk_operations")]
    public bool EnableBulkOperations { get; set; }

    [JsonPropertyName("enable_qr_barcode")]
    public bool EnableQrBarcode { get; set; }

    [JsonPropertyName("enable_location_audits")]
    public bool EnableLocationAudits { get; set; }

    /// <summary>
    /// Rewrites every operational flag from <paramref name="mode"/>'s own preset,
    /// overwriting any manual tuning. An unknown mode falls back to Simple Professional.
    /// </summary>
    public void ApplyPreset(string mode)
    {
        // Normalizing first means the switch below only ever sees a canonical constant. For
        // example, "SMALLMUSEUM" is stored and matched as "SmallMuseum".
        Mode = NormalizeMode(mode);
        // These three flags are true in every preset, so they are set outside the switch.
        TrackTimeAtLocation = true;
        MaintainMovementHistory = true;
        EnableContainers = true;

        switch (Mode)
        {
            case LocationTrackingModes.LargeMuseum:
                AllowTemporaryLocations = true;
                AllowExternalLocations = true;
                EnableLoans = true;
                RequireMovementReason = true;
                EnableBulkOperations = true;
                EnableQrBarcode = true;
                EnableLocationAudits = true;
                break;

            // This preset is identical to Large Museum except that EnableQrBarcode is false.
            case LocationTrackingModes.SmallMuseum:
                AllowTemporaryLocations = true;
                AllowExternalLocations = true;
                EnableLoans = true;
                RequireMovementReason = true;
                EnableBulkOperations = true;
                EnableQrBarcode = false;
                EnableLocationAudits = true;
                break;

            // Covers SimpleProfessional and every value NormalizeMode mapped to it, including null
            // or unknown input. AllowTemporaryLocations is the only optional flag left on.
            default:
                AllowTemporaryLocations = true;
                AllowExternalLocations = false;
                EnableLoans = false;
                RequireMovementReason = false;
                EnableBulkOperations = false;
                EnableQrBarcode = false;
                EnableLocationAudits = false;
                break;
        }
    }

    /// <summary>
    /// Property initializers run first, then ApplyPreset overwrites Mode and all flags. The result
    /// depends only on the normalized mode.
    /// </summary>
    public static LocationTrackingConfiguration CreatePreset(string mode)
    {
        var configuration = new LocationTrackingConfiguration();
        configuration.ApplyPreset(mode);
        return configuration;
    }

    /// <summary>
    /// Uses ordinal, case-insensitive comparison. Null, an empty string, "SimpleProfessional" or
    /// any unrecognised text all return SimpleProfessional.
    /// </summary>
    public static string NormalizeMode(string? mode)
    {
        if (string.Equals(mode, LocationTrackingModes.SmallMuseum, StringComparison.OrdinalIgnoreCase))
        {
            return LocationTrackingModes.SmallMuseum;
        }

        if (string.Equals(mode, LocationTrackingModes.LargeMuseum, StringComparison.OrdinalIgnoreCase))
        {
            return LocationTrackingModes.LargeMuseum;
        }

        return LocationTrackingModes.SimpleProfessional;
    }
}
