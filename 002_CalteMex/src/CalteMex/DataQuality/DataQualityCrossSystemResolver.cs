using CalteMex.Collections;

namespace CalteMex.DataQuality;

/// <summary>
/// Fills the rule fields that no single record holds, from data kept elsewhere in the collection.
/// Only the scopes a rule needs are loaded. Structure fields come from the other specimen records
/// (parent exists, parent inventory number, has sub-specimens); they need the specimen index that
/// <see cref="PrepareSpecimenIndex"/> builds from every record before any record is enriched.
/// </summary>
public sealed class DataQualityCrossSystemResolver
{
    private readonly DataQualityCrossSystemScope _scope;
    private readonly Dictionary<Guid, DataQualityRecordContext> _byUniqueId = new();
    private readonly HashSet<Guid> _parentsWithChildren = new();

    private DataQualityCrossSystemResolver(DataQualityCrossSystemScope scope)
    {
        _scope = scope;
    }

    public static DataQualityCrossSystemResolver Load(
        CollectionPaths collectionPaths,
        DataQualityCrossSystemScope scope,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(collectionPaths);
        cancellationToken.ThrowIfCancellationRequested();
        return new DataQualityCrossSystemResolver(scope);
    }

    /// <summary>Indexes every record by unique ID and notes which records are parents.</summary>
    public void PrepareSpecimenIndex(IEnumerable<DataQualityRecordContext> records)
    {
        ArgumentNullException.ThrowIfNull(records);
        _byUniqueId.Clear();
        _parentsWithChildren.Clear();
        foreach (DataQualityRecordContext record in records)
        {
            // The first record with an ID keeps it, so a duplicated ID resolves to one record.
            if (record.UniqueId is { } id && !_byUniqueId.ContainsKey(id))
                _byUniqueId.Add(id, record);
            if (Guid.TryParse(record.GetValue("Structure.ParentUniqueId"), out Guid parentId) && parentId != Guid.Empty)
                _parentsWithChildren.Add(parentId);
        }
    }

    public void Enrich(DataQualityRecordContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        if ((_scope & DataQualityCrossSystemScope.Structure) != 0)
            EnrichStructure(context);
    }

    private void EnrichStructure(DataQualityRecordContext context)
    {
        // Without a parent reference, ParentExists stays empty so "IF parent set THEN parent
        // exists" rules do not apply.
        string parentText = context.GetValue("Structure.ParentUniqueId");
        if (Guid.TryParse(parentText, out Guid parentId) && parentId != Guid.Empty)
        {
            bool exists = _byUniqueId.TryGetValue(parentId, out DataQualityRecordContext? parent) && parent != context;
            context.SetValue("Structure.ParentExists", exists ? "Yes" : "No");
            context.SetValue("Structure.ParentInventoryNumber", exists ? parent!.GetValue("Record.InventoryNumber") : string.Empty);
        }
        else if (!string.IsNullOrWhiteSpace(parentText))
        {
            context.SetValue("Structure.ParentExists", "No");
        }

        context.SetValue("Structure.HasChildren", context.UniqueId is { } id && _parentsWithChildren.Contains(id) ? "Yes" : "No");
    }
}
