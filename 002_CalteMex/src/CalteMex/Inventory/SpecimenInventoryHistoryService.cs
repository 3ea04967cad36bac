/*
 * Builds a newest-first list of the inventory checks recorded for one specimen. GetForSpecimen
 * reads the session index from InventorySessionStore and loads each listed session in turn. When a
 * session contains the specimen, it flattens the session header and that specimen's item into one
 * SpecimenInventoryHistoryEntry. Sessions that throw on load, load as null, or do not include the
 * specimen are skipped, so the result may be empty.
 */
using CalteMex.Collections;

namespace CalteMex.Inventory;

/// <summary>
/// Read-only access to inventory checks already recorded on a specimen.
/// It deliberately does not mutate inventory state.
/// </summary>
public sealed record SpecimenInventoryHistoryEntry(
    Guid SessionId,
    string InventoryNumber,
    string Title,
    string Scope,
    string SessionStatus,
    DateTimeOffset StartedAt,
    DateTimeOffset? CompletedAt,
    string ItemStatus,
    string? ExpectedLocation,
    string? ObservedLocation,
    DateTimeOffset? CheckedAt,
    string? CheckedBy,
    string? ScanSource,
    string? ResolutionStatus,
    DateTimeOffset? ResolutionAt,
    string? ResolutionBy,
    string? ResolutionNote,
    string? ResolutionLocation,
    Guid? ResolutionMovementId);

public sealed class InventoryHistoryService
{
    private readonly InventorySessionStore _store;

    public InventoryHistoryService(CollectionPaths paths)
    {
        _store = new InventorySessionStore(paths ?? throw new ArgumentNullException(nameof(paths)));
    }

    public IReadOnlyList<SpecimenInventoryHistoryEntry> GetForSpecimen(Guid specimenId)
    {
        // An empty id returns an empty list before the index is read.
        if (specimenId == Guid.Empty)
            return Array.Empty<SpecimenInventoryHistoryEntry>();

        var index = _store.LoadIndex();
        var results = new List<SpecimenInventoryHistoryEntry>();
        // Ordering uses the index entry's StartedAt, not the StartedAt of the loaded session.
        foreach (var entry in index.Sessions.OrderByDescending(s => s.StartedAt))
        {
            CalteMex.Entities.InventorySession? session;
            // Any exception from loading one session skips that session rather than failing the
            // whole history.
            try { session = _store.Load(entry.SessionId); }
            catch { continue; }
            if (session is null) continue;
            // Only the first item for this specimen in a session is reported.
            var item = session.Items.FirstOrDefault(i => i.SpecimenId == specimenId);
            if (item is null) continue;
            results.Add(new SpecimenInventoryHistoryEntry(
                session.SessionId,
                session.InventoryNumber,
                session.Title,
                session.ScopeType == "LocationSubtree" ? session.ScopeLocationPathSnapshot ?? "Location / subtree" : "Entire collection",
                session.Status,
                session.StartedAt,
                session.CompletedAt,
                item.Status,
                item.ExpectedCurrentLocationPathSnapshot,
                item.ObservedLocationPathSnapshot,
                item.VerifiedAt,
                item.VerifiedBy,
                item.LastScanSource,
                item.ExceptionResolutionStatus,
                item.ExceptionResolutionAt,
                item.ExceptionResolutionBy,
                item.ExceptionResolutionNote,
                item.ResolutionLocationPathSnapshot,
                item.ExceptionResolutionMovementId));
        }
        return results;
    }
}
