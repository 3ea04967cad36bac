using System.Globalization;
using System.Text.Json;
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.Licensing;
using CalteMex.Storage;

namespace CalteMex.LocationTracking;

/// <summary>
/// Stores completed physical location audits in one schema-versioned JSON ledger.
/// </summary>
public sealed class LocationAuditStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null
    };

    private readonly string _path;

    public LocationAuditStore(CollectionPaths paths) : this(paths.LocationAuditsFile) { }

    public LocationAuditStore(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("A location audit ledger path is required.", nameof(path));

        _path = Path.GetFullPath(path);
    }

    public LocationAuditCatalog Load()
    {
        if (!SharedJsonFileStore.TryReadText(_path, out string json) || string.IsNullOrWhiteSpace(json))
            return new LocationAuditCatalog();

        var catalog = JsonSerializer.Deserialize<LocationAuditCatalog>(json, JsonOptions)
            ?? new LocationAuditCatalog();
        catalog.Audits ??= [];
        foreach (var audit in catalog.Audits)
            audit.Items ??= [];
        catalog.SchemaVersion = Math.Max(1, catalog.SchemaVersion);
        return catalog;
    }

    public void Save(LocationAuditCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        CollectionMutationGuard.Demand("change location audits");
        catalog.Audits ??= [];
        catalog.SchemaVersion = Math.Max(1, catalog.SchemaVersion);

        if (catalog.Audits.Any(static audit => audit.AuditId == Guid.Empty))
            throw new InvalidDataException("Every location audit requires an ID.");
        if (catalog.Audits.GroupBy(static audit => audit.AuditId).Any(static group => group.Count() > 1))
            throw new InvalidDataException("Location audit IDs must be unique.");

        string? directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        SharedJsonFileStore.WriteJsonText(_path, JsonSerializer.Serialize(catalog, JsonOptions));
    }

    /// <summary>
    /// One more than the highest numeric suffix among this year's audit numbers, as
    /// AUDIT-yyyy-0001.
    /// </summary>
    public string NextAuditNumber(DateTimeOffset? when = null)
    {
        DateTimeOffset now = when ?? DateTimeOffset.Now;
        string prefix = "AUDIT-" + now.Year.ToString(CultureInfo.InvariantCulture) + "-";
        int highest = 0;
        foreach (string? number in Load().Audits.Select(audit => audit.AuditNumber))
        {
            if (!string.IsNullOrWhiteSpace(number)
                && number.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                && int.TryParse(number[prefix.Length..], NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
            {
                highest = Math.Max(highest, value);
            }
        }

        return prefix + (highest + 1).ToString("0000", CultureInfo.InvariantCulture);
    }
}
