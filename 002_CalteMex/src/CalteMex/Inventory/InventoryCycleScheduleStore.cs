using System.Text.Json;
using CalteMex.Collections;
using CalteMex.Licensing;
using CalteMex.Storage;

namespace CalteMex.Inventory;

/// <summary>Reads and writes the collection's inventory cycle schedules as one JSON file.</summary>
public sealed class InventoryCycleScheduleStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null
    };

    private readonly string _path;

    public InventoryCycleScheduleStore(CollectionPaths paths)
    {
        _path = (paths ?? throw new ArgumentNullException(nameof(paths))).InventorySchedulesFile;
    }

    public InventoryCycleScheduleCatalog Load()
    {
        if (!SharedJsonFileStore.TryReadText(_path, out string json) || string.IsNullOrWhiteSpace(json))
            return new InventoryCycleScheduleCatalog();

        var catalog = JsonSerializer.Deserialize<InventoryCycleScheduleCatalog>(json, JsonOptions) ?? new InventoryCycleScheduleCatalog();
        catalog.Schedules ??= [];
        catalog.SchemaVersion = Math.Max(1, catalog.SchemaVersion);
        return catalog;
    }

    public void Save(InventoryCycleScheduleCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        CollectionMutationGuard.Demand("change inventory cycle schedules");
        catalog.Schedules ??= [];
        if (catalog.Schedules.GroupBy(static s => s.ScheduleId).Any(static g => g.Count() > 1))
            throw new InvalidDataException("Inventory cycle schedule IDs must be unique.");

        string? directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);
        SharedJsonFileStore.WriteJsonText(_path, JsonSerializer.Serialize(catalog, JsonOptions));
    }
}
