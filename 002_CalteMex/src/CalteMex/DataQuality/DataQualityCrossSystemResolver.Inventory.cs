using System.Globalization;
using CalteMex.Collections;
using CalteMex.Entities;

namespace CalteMex.DataQuality;

/// <summary>Inventory fields, from every inventory session that lists the specimen.</summary>
public sealed partial class DataQualityCrossSystemResolver
{
    private readonly Dictionary<Guid, (bool OpenException, DateTimeOffset? LastVerified)> _inventory = new();

    partial void LoadInventory(CollectionPaths paths, CancellationToken cancellationToken)
    {
        if ((_scope & DataQualityCrossSystemScope.Inventory) == 0)
            return;
        var store = new Inventory.InventorySessionStore(paths);
        foreach (InventorySessionIndexEntry entry in store.LoadIndex().Sessions)
        {
            cancellationToken.ThrowIfCancellationRequested();
            InventorySession? session = store.Load(entry.SessionId);
            if (session is null)
                continue;
            foreach (InventorySessionItem item in session.Items)
            {
                _inventory.TryGetValue(item.SpecimenId, out var known);
                DateTimeOffset? verified = known.LastVerified;
                if (item.VerifiedAt.HasValue && (!verified.HasValue || item.VerifiedAt.Value > verified.Value))
                    verified = item.VerifiedAt;
                _inventory[item.SpecimenId] = (known.OpenException || (item.HasException && !item.IsExceptionResolved), verified);
            }
        }
    }

    partial void EnrichInventory(DataQualityRecordContext context)
    {
        if ((_scope & DataQualityCrossSystemScope.Inventory) == 0)
            return;
        bool listed = context.UniqueId is { } id && _inventory.ContainsKey(id);
        var entry = listed ? _inventory[context.UniqueId!.Value] : default;
        context.SetValue("Inventory.HasHistory", listed ? "Yes" : "No");
        context.SetValue("Inventory.HasOpenException", entry.OpenException ? "Yes" : "No");
        context.SetValue("Inventory.LastVerifiedAt", entry.LastVerified?.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
    }
}
