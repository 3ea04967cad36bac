/*
 * Records the results of a location-scoped inventory pass against an inventory session's items.
 * Every public mutator demands edit entitlement for inventory location management and requires a
 * LocationSubtree session that is InProgress. An observation resolves a typed or scanned value to
 * a specimen through the index and checks that the observed location exists in the catalog and
 * lies in the session's frozen scope. It then updates the matching item, or appends a new
 * unexpected one, with a status, an observed-location snapshot, a timestamp and a verifier.
 * Missing-marking sets NotFound only on the chosen expected items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.Licensing;
using CalteMex.LocationTracking;
using PhoneScanner;

namespace CalteMex.Inventory;

public sealed class InventoryLocationService
{
    private readonly CollectionPaths _paths;
    /// <summary>
    /// Loaded once in the constructor, so location-existence checks and display paths use the
    /// catalog as it was when this service was created.
    /// </summary>
    private readonly CollectionLocationCatalog _catalog;
    private readonly FossilIndex _locator;

    public InventoryLocationService(CollectionPaths paths)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _catalog = new CollectionLocationStore(paths).Load();
        _locator = new FossilIndex(paths);
    }

    /// <summary>
    /// The location and session checks run before the specimen lookup, so an out-of-scope location
    /// fails without touching the index; the delegated call repeats them.
    /// </summary>
    public InventorySessionItem RecordObservedSpecimen(
        InventorySession session,
        string specimenIdentifier,
        Guid observedLocationId,
        string? verifiedBy = null,
        DateTimeOffset? verifiedAt = null)
    {
        EntitlementAuthorization.Demand(
            CalteMexFeature.InventoryLocationManagement,
            EntitlementOperation.Edit);

        ArgumentNullException.ThrowIfNull(session);
        RequireInProgressLocationSession(session);
        RequireScopedLocation(session, observedLocationId);

        var specimen = ResolveSpecimen(specimenIdentifier)
            ?? throw new InvalidOperationException(
                "The specimen was not found in the active collection. Enter an inventory number or FCSPEC code from this collection.");

        return RecordSpecimenObservation(
            session,
            specimen,
            observedLocationId,
            verifiedBy,
            verifiedAt);
    }

    /// <summary>
    /// Entry point for a specimen that is already resolved; it repeats the entitlement and session
    /// checks because it can be called without the public overload.
    /// </summary>
    internal InventorySessionItem RecordSpecimenObservation(
        InventorySession session,
        SpecimenRecord specimen,
        Guid observedLocationId,
        string? verifiedBy = null,
        DateTimeOffset? verifiedAt = null)
    {
        EntitlementAuthorization.Demand(
            CalteMexFeature.InventoryLocationManagement,
            EntitlementOperation.Edit);

        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(specimen);
        RequireInProgressLocationSession(session);
        RequireScopedLocation(session, observedLocationId);

        var timestamp = verifiedAt ?? DateTimeOffset.Now;
        // A blank verifier falls back to the operating-system user name; any other verifier is
        // trimmed.
        var resolvedVerifiedBy = string.IsNullOrWhiteSpace(verifiedBy)
            ? Environment.UserName
            : verifiedBy.Trim();
        var observedPath = CollectionLocationStore.GetDisplayPath(_catalog, observedLocationId, " › ");

        var item = session.FindItem(specimen.SpecimenId);
        if (item is null)
        {
            // For a specimen outside the baseline, the status comes from its live record. A
            // current location inside the scope gives Unexpected, a current location outside the
            // scope gives WrongLocation, and no current location gives Unexpected.
            var sameLocationExplanation = specimen.CurrentLocationId.HasValue
                && session.ScopeLocationIds.Contains(specimen.CurrentLocationId.Value);
            item = new InventorySessionItem
            {
                SpecimenId = specimen.SpecimenId,
                IsExpected = false,
                InventoryNumberSnapshot = specimen.InventoryNumber,
                RecordTitleSnapshot = specimen.RecordTitle,
                ExpectedHomeLocationId = specimen.HomeLocationId,
                ExpectedHomeLocationPathSnapshot = CollectionLocationStore.GetDisplayPath(
                    _catalog,
                    specimen.HomeLocationId,
                    " › "),
                ExpectedCurrentLocationId = specimen.CurrentLocationId,
                ExpectedCurrentLocationPathSnapshot = CollectionLocationStore.GetDisplayPath(
                    _catalog,
                    specimen.CurrentLocationId,
                    " › "),
                ExpectedLocationStatusSnapshot = specimen.LocationStatus,
                Status = sameLocationExplanation
                    ? "Unexpected"
                    : specimen.CurrentLocationId.HasValue
                        ? "WrongLocation"
                        : "Unexpected"
            };
            session.Items.Add(item);
            // Follows the direct add to Items, so that a repeat scan of the same specimen reaches
            // the update branches below instead of adding a second item.
            session.InvalidateItemLookup();
        }
        else if (item.IsExpected)
        {
            // Nullable comparison: an expected item with no recorded current location never equals
            // the observed Guid, so it becomes WrongLocation wherever it is scanned.
            item.Status = item.ExpectedCurrentLocationId == observedLocationId
                ? "Verified"
                : "WrongLocation";
        }
        else
        {
            // An existing unexpected item is re-derived from its snapshot, not the live record.
            // Scanned at its recorded current location it stays Unexpected, scanned elsewhere with
            // a recorded location it becomes WrongLocation, and with no recorded location it stays
            // Unexpected.
            item.Status = item.ExpectedCurrentLocationId == observedLocationId
                ? "Unexpected"
                : item.ExpectedCurrentLocationId.HasValue
                    ? "WrongLocation"
                    : "Unexpected";
        }

        // The observation fields are overwritten on every call, so the latest scan of a specimen
        // replaces any earlier one.
        item.ObservedLocationId = observedLocationId;
        item.ObservedLocationPathSnapshot = observedPath;
        item.VerifiedAt = timestamp;
        item.VerifiedBy = resolvedVerifiedBy;

        return item;
    }

    /// <summary>
    /// No scope check is needed because the observed location is copied from the baseline snapshot
    /// rather than supplied. IsExpected is not checked, so any session item with a recorded current
    /// location can be verified this way.
    /// </summary>
    public InventorySessionItem MarkExpectedFoundAtRecordedLocation(
        InventorySession session,
        Guid specimenId,
        string? verifiedBy = null,
        DateTimeOffset? verifiedAt = null)
    {
        EntitlementAuthorization.Demand(
            CalteMexFeature.InventoryLocationManagement,
            EntitlementOperation.Edit);

        ArgumentNullException.ThrowIfNull(session);
        RequireInProgressLocationSession(session);

        var item = session.FindItem(specimenId)
            ?? throw new InvalidOperationException(
                "The selected specimen is not part of this inventory baseline.");
        if (!item.ExpectedCurrentLocationId.HasValue)
        {
            throw new InvalidOperationException(
                "The selected specimen did not have a recorded current location when the inventory baseline was created.");
        }

        item.Status = "Verified";
        item.ObservedLocationId = item.ExpectedCurrentLocationId;
        item.ObservedLocationPathSnapshot = item.ExpectedCurrentLocationPathSnapshot;
        item.VerifiedAt = verifiedAt ?? DateTimeOffset.Now;
        item.VerifiedBy = string.IsNullOrWhiteSpace(verifiedBy)
            ? Environment.UserName
            : verifiedBy.Trim();
        return item;
    }

    public void MarkMissing(
        InventorySession session,
        IEnumerable<Guid>? specimenIds,
        string? verifiedBy = null,
        DateTimeOffset? verifiedAt = null)
    {
        EntitlementAuthorization.Demand(
            CalteMexFeature.InventoryLocationManagement,
            EntitlementOperation.Edit);

        ArgumentNullException.ThrowIfNull(session);
        RequireInProgressLocationSession(session);

        // A null sequence becomes an empty set, which changes nothing, and duplicate ids collapse.
        // Ids that match no expected item are ignored without error.
        var ids = specimenIds?.ToHashSet() ?? [];
        var timestamp = verifiedAt ?? DateTimeOffset.Now;
        var resolvedVerifiedBy = string.IsNullOrWhiteSpace(verifiedBy)
            ? Environment.UserName
            : verifiedBy.Trim();

        foreach (var item in session.Items.Where(item =>
            item.IsExpected && ids.Contains(item.SpecimenId)))
        {
            item.Status = "NotFound";
            // Clears any earlier observation, so an item previously scanned elsewhere loses that
            // location when marked NotFound.
            item.ObservedLocationId = null;
            item.ObservedLocationPathSnapshot = null;
            item.VerifiedAt = timestamp;
            item.VerifiedBy = resolvedVerifiedBy;
        }
    }

    public void MarkAllRemainingMissing(
        InventorySession session,
        string? verifiedBy = null,
        DateTimeOffset? verifiedAt = null)
    {
        // The deferred query is materialized by ToHashSet inside MarkMissing before any status
        // changes. Only expected items still NotChecked are affected, and items already Verified,
        // WrongLocation or NotFound keep their results.
        MarkMissing(
            session,
            session.Items.Where(item => item.IsExpected && item.Status == "NotChecked")
                .Select(item => item.SpecimenId),
            verifiedBy,
            verifiedAt);
    }

    public CollectionLocationCatalog Catalog => _catalog;

    /// <summary>
    /// Lookup order: a blank value gives null, a Specimen-kind scan code looks up by its id, a
    /// non-empty Guid looks up by id, and anything else is treated as an inventory number. A scan
    /// code of another kind falls through to the Guid and inventory-number paths.
    /// </summary>
    private SpecimenRecord? ResolveSpecimen(string? value)
    {
        var candidate = (value ?? string.Empty).Trim();
        if (candidate.Length == 0)
        {
            return null;
        }

        if (LocationScanCodeService.TryParse(candidate, out var parsed)
            && parsed?.Kind == LocationScanCodeKind.Specimen)
        {
            return _locator.FindBySpecimenId(parsed.Id, true);
        }

        return Guid.TryParse(candidate, out var specimenId) && specimenId != Guid.Empty
            ? _locator.FindBySpecimenId(specimenId, true)
            : _locator.FindByInventoryNumber(candidate, true);
    }

    private void RequireScopedLocation(InventorySession session, Guid locationId)
    {
        // Existence is checked before scope, so a deleted location whose id is still in the frozen
        // scope reports that it no longer exists.
        if (CollectionLocationStore.Find(_catalog, locationId) is null)
        {
            throw new InvalidOperationException("The observed location no longer exists.");
        }

        if (!session.ScopeLocationIds.Contains(locationId))
        {
            throw new InvalidOperationException(
                "The observed location is outside this inventory's frozen location scope.");
        }
    }

    /// <summary>
    /// Both the scope type with its root location and the InProgress status must hold before any
    /// observation or missing-marking.
    /// </summary>
    private static void RequireInProgressLocationSession(InventorySession session)
    {
        if (session.ScopeType != "LocationSubtree" ||
            !session.ScopeLocationId.HasValue)
        {
            throw new InvalidOperationException(
                "This operation is available only for a location inventory.");
        }

        if (session.Status != "InProgress")
        {
            throw new InvalidOperationException(
                "The inventory must be in progress before observations can be recorded.");
        }
    }
}
