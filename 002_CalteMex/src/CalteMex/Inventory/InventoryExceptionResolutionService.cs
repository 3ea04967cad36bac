/*
 * Carries out the five inventory exception resolutions on one session item and returns that same
 * item with its resolution fields updated. Each public method first calls
 * RequireResolvableException and then EnsureNotMovementLinked. Together they require entitlement,
 * a session that is not cancelled, an item with an exception, and no earlier movement link. The
 * location catalog and FossilIndex are loaded once in the constructor and reused for scope checks,
 * path snapshots and specimen lookup. Only CorrectLocationToObserved writes the specimen record to
 * disk, and it does so only when the specimen is not already at the observed location. The other
 * methods change only the item object.
 */
using System;
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.LocationTracking;
using CalteMex.Persistence;
using PhoneScanner;

namespace CalteMex.Inventory
{
    public sealed class InventoryExceptionResolutionService
    {
        private readonly CollectionPaths _paths;
        /// <summary>
        /// Loaded once per service instance, so scope and path lookups use the catalog as it stood
        /// at construction.
        /// </summary>
        private readonly CollectionLocationCatalog _locations;
        private readonly FossilIndex _locator;

        public InventoryExceptionResolutionService(CollectionPaths paths)
        {
            _paths = paths ?? throw new ArgumentNullException(nameof(paths));
            _locations = new CollectionLocationStore(paths).Load();
            _locator = new FossilIndex(paths);
        }

        /// <summary>
        /// Flagging keeps the exception open and clears any resolution location and movement link.
        /// </summary>
        public InventorySessionItem FlagForInvestigation(InventorySession session, Guid specimenId, string? note, string? resolvedBy = null, DateTimeOffset? when = null)
        {
            var item = RequireResolvableException(session, specimenId); EnsureNotMovementLinked(item);
            ApplyAudit(item, "FlaggedForInvestigation", note, resolvedBy, when);
            item.ExceptionResolutionMovementId = null;
            item.ResolutionLocationId = null;
            item.ResolutionLocationPathSnapshot = null;
            return item;
        }

        public InventorySessionItem ResolveNoChange(InventorySession session, Guid specimenId, string? note, string? resolvedBy = null, DateTimeOffset? when = null)
        {
            var item = RequireResolvableException(session, specimenId); EnsureNotMovementLinked(item);
            ApplyAudit(item, "ResolvedNoChange", note, resolvedBy, when);
            item.ExceptionResolutionMovementId = null;
            // Records the observed location as the resolution location. It stays null when nothing
            // was observed.
            item.ResolutionLocationId = item.ObservedLocationId;
            item.ResolutionLocationPathSnapshot = item.ObservedLocationPathSnapshot;
            return item;
        }

        public InventorySessionItem MarkFoundLater(InventorySession session, Guid specimenId, Guid foundAtLocationId, string? note, string? resolvedBy = null, DateTimeOffset? when = null)
        {
            var item = RequireResolvableException(session, specimenId); EnsureNotMovementLinked(item);
            if (item.Status != "NotFound")
                throw new InvalidOperationException("Only a Missing inventory exception can be resolved as Found later.");
            // Requires a location inventory, a location inside the frozen scope, and a location
            // that still exists in the catalog.
            RequireScopedExistingLocation(session, foundAtLocationId);
            ApplyAudit(item, "ResolvedFoundLater", note, resolvedBy, when);
            item.ExceptionResolutionMovementId = null;
            item.ResolutionLocationId = foundAtLocationId;
            // Stores the path text as it reads now, so later renames of the location do not change
            // this record.
            item.ResolutionLocationPathSnapshot = CollectionLocationStore.GetDisplayPath(_locations, foundAtLocationId, " › ");
            return item;
        }

        public InventorySessionItem CorrectLocationToObserved(InventorySession session, Guid specimenId, string? note, string? resolvedBy = null, DateTimeOffset? when = null)
        {
            var item = RequireResolvableException(session, specimenId); EnsureNotMovementLinked(item);
            if (item.Status != "WrongLocation")
                throw new InvalidOperationException("Only a Wrong location exception can correct the specimen location.");
            // Guid.Empty is treated the same as having no observed location.
            if (!item.ObservedLocationId.HasValue || item.ObservedLocationId.Value == Guid.Empty)
                throw new InvalidOperationException("This exception does not contain an observed location to apply.");
            var observedLocationId = item.ObservedLocationId.Value;
            RequireScopedExistingLocation(session, observedLocationId);
            if (CollectionLocationStore.Find(_locations, observedLocationId) is null)
                throw new InvalidOperationException("The observed inventory location no longer exists.");
            var location = _locator.FindBySpecimenId(item.SpecimenId, true) ?? throw new InvalidOperationException("The specimen record is no longer available in the active collection.");
            Guid? appliedMovementId = null;
            // If the specimen already sits at the observed location, no movement is recorded.
            // appliedMovementId then stays null and the item stays unlocked.
            if (location.CurrentLocationId != observedLocationId)
            {
                // Overwrites only if the current location still equals the expected location
                // captured at inventory time. For example, expected A, observed B and current C
                // means a later move happened, so this throws.
                if (location.CurrentLocationId != item.ExpectedCurrentLocationId)
                    throw new InvalidOperationException("The specimen's Current Location changed after this inventory observation. CalteMex will not overwrite that later movement automatically. Open the specimen, review its Location History, then resolve this exception manually.");
                // Loads the record, adds the movement, saves the file, drops the cached copy and
                // reloads the index. This lets later lookups see the new location.
                var record = MuseumJsonLoader.LoadFromFile(location.Path) ?? throw new System.IO.InvalidDataException("The specimen record could not be loaded.");
                var request = new LocationMovementRequest { MovementType = "Permanent", DestinationLocationId = observedLocationId, Reason = "Inventory correction " + session.InventoryNumber, Note = BuildCorrectionNote(session, item, note), MovedAt = when ?? DateTimeOffset.Now };
                var movement = new SpecimenLocationMovementService(_paths, _locations).RecordMovement(record, request);
                MuseumJsonLoader.SaveToFile(location.Path, record);
                MuseumRecordCache.Remove(location.Path);
                _locator.LoadRecords(true);
                appliedMovementId = movement.MovementId;
            }
            ApplyAudit(item, "ResolvedLocationCorrected", note, resolvedBy, when);
            // A non-null movement id makes EnsureNotMovementLinked reject every later change to
            // this item, including ClearResolution.
            item.ExceptionResolutionMovementId = appliedMovementId;
            item.ResolutionLocationId = observedLocationId;
            item.ResolutionLocationPathSnapshot = CollectionLocationStore.GetDisplayPath(_locations, observedLocationId, " › ");
            return item;
        }

        public InventorySessionItem ClearResolution(InventorySession session, Guid specimenId)
        {
            // Clears all resolution fields but does not check the exception again. A
            // movement-linked item cannot reach this point.
            var item = RequireResolvableException(session, specimenId); EnsureNotMovementLinked(item);
            item.ExceptionResolutionStatus = null;
            item.ExceptionResolutionAt = null;
            item.ExceptionResolutionBy = null;
            item.ExceptionResolutionNote = null;
            item.ExceptionResolutionMovementId = null;
            item.ResolutionLocationId = null;
            item.ResolutionLocationPathSnapshot = null;
            return item;
        }

        private InventorySessionItem RequireResolvableException(InventorySession session, Guid specimenId)
        {
            ArgumentNullException.ThrowIfNull(session);
            // Edit rights on inventory management are always required. Location inventories also
            // require edit rights on inventory location management.
            Licensing.EntitlementAuthorization.Demand(Licensing.CalteMexFeature.InventoryManagement, Licensing.EntitlementOperation.Edit);
            if (session.ScopeType == "LocationSubtree")
                Licensing.EntitlementAuthorization.Demand(Licensing.CalteMexFeature.InventoryLocationManagement, Licensing.EntitlementOperation.Edit);
            if (session.Status == "Cancelled")
                throw new InvalidOperationException("A cancelled inventory cannot be resolved.");
            var item = session.FindItem(specimenId) ?? throw new InvalidOperationException("The specimen is not part of this inventory session.");
            // Only items reporting HasException can be resolved. Plain found items are rejected.
            if (!item.HasException) throw new InvalidOperationException("The selected inventory item is not an exception.");
            return item;
        }

        private static void EnsureNotMovementLinked(InventorySessionItem item)
        {
            // Keeps a resolution that produced a movement fixed, so the item's link to that
            // movement stays intact.
            if (item.ExceptionResolutionMovementId.HasValue)
                throw new InvalidOperationException("This inventory exception has already produced a permanent location movement. Its resolution is locked so the direct chain-of-custody link to that movement cannot be erased or rewritten.");
        }

        private void RequireScopedExistingLocation(InventorySession session, Guid locationId)
        {
            if (session.ScopeType != "LocationSubtree")
                throw new InvalidOperationException("A physical resolution location is available only for a location inventory.");
            if (!session.ScopeLocationIds.Contains(locationId))
                throw new InvalidOperationException("The selected resolution location is outside this inventory's frozen location scope.");
            if (CollectionLocationStore.Find(_locations, locationId) is null)
                throw new InvalidOperationException("The selected resolution location no longer exists.");
        }

        private static void ApplyAudit(InventorySessionItem item, string status, string? note, string? resolvedBy, DateTimeOffset? when)
        {
            item.ExceptionResolutionStatus = status;
            item.ExceptionResolutionAt = when ?? DateTimeOffset.Now;
            // A blank resolvedBy falls back to the OS user name. Otherwise it is trimmed.
            item.ExceptionResolutionBy = string.IsNullOrWhiteSpace(resolvedBy) ? Environment.UserName : resolvedBy.Trim();
            item.ExceptionResolutionNote = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        }

        private static string BuildCorrectionNote(InventorySession session, InventorySessionItem item, string? note)
        {
            // For example, an expected snapshot of "Hall › Case 3" and an observed one of "Hall ›
            // Case 5" give "Inventory exception: expected Hall › Case 3; physically found Hall ›
            // Case 5.", with the trimmed note appended when one is given.
            var audit = "Inventory exception: expected " + (item.ExpectedCurrentLocationPathSnapshot ?? "no recorded location") +
                "; physically found " + (item.ObservedLocationPathSnapshot ?? "unknown location") + ".";
            return string.IsNullOrWhiteSpace(note) ? audit : audit + " Resolution note: " + note.Trim();
        }
    }
}
