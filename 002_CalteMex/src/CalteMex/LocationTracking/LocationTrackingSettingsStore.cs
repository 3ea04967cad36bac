using System.Text.Json;
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.Licensing;
using CalteMex.Storage;

namespace CalteMex.LocationTracking;

/// <summary>
/// Reads and writes the collection's location tracking configuration. With no saved file the
/// default configuration (Simple Professional) is returned.
/// </summary>
public sealed class LocationTrackingSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null
    };

    private readonly string _path;

    public LocationTrackingSettingsStore(CollectionPaths paths) : this(paths.LocationTrackingSettingsFile) { }

    public LocationTrackingSettingsStore(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("A location settings path is required.", nameof(path));

        _path = Path.GetFullPath(path);
    }

    /// <summary>True when a settings file exists for the collection.</summary>
    public bool HasSavedConfiguration => File.Exists(_path);

    public LocationTrackingConfiguration Load()
    {
        if (!SharedJsonFileStore.TryReadText(_path, out string json) || string.IsNullOrWhiteSpace(json))
            return new LocationTrackingConfiguration();

        var configuration = JsonSerializer.Deserialize<LocationTrackingConfiguration>(json, JsonOptions)
            ?? new LocationTrackingConfiguration();
        configuration.SchemaVersion = Math.Max(1, configuration.SchemaVersion);
        configuration.Mode = LocationTrackingConfiguration.NormalizeMode(configuration.Mode);
        return configuration;
    }

    public void Save(LocationTrackingConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        CollectionMutationGuard.Demand("change location tracking settings");
        configuration.SchemaVersion = Math.Max(1, configuration.SchemaVersion);

        string? directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        SharedJsonFileStore.WriteJsonText(_path, JsonSerializer.Serialize(configuration, JsonOptions));
    }
}
