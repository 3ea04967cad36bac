/*
 * Records barcode and QR scans against an in-progress inventory session. A scanned value (specimen
 * scan code, raw GUID or inventory number) is matched against two in-memory lookups built from the
 * fossil index, and the matched specimen is then written onto the session. Location-subtree
 * sessions hand the write to InventoryLocationService and need an observed location, which callers
 * can get first through TryResolveLocationCode; other sessions update the existing item or add an
 * Unexpected one. Refresh fills the lookups in the constructor and again after any lookup miss,
 * and each scan returns its status with a message for the user.
 */
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.Licensing;
using CalteMex.LocationTracking;
using PhoneScanner;

namespace CalteMex.Inventory;

/// <summary>
/// Resolves scanner input and records scan observations on an in-progress inventory session.
/// </summary>
public sealed class InventoryScanService
{
    private readonly CollectionPaths _paths;
    private readonly FossilIndex _locator;
    private readonly CollectionLocationCatalog _locations;
    private readonly InventoryLocationService _locationInventoryService;
    /// <summary>
    /// Keyed by SpecimenId. Refresh replaces this dictionary and the one below rather than changing
    /// them in place.
    /// </summary>
    private Dictionary<Guid, SpecimenRecord> _byId = new();
    private Dictionary<string, SpecimenRecord> _byInventory =
        new(StringComparer.OrdinalIgnoreCase);

    public InventoryScanService(CollectionPaths paths)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _locator = new FossilIndex(paths);
        _locations = new CalteMex.LocationTracking.CollectionLocationStore(paths).Load();
        _locationInventoryService = new InventoryLocationService(paths);
        // Must run after _locator is assigned, because Refresh reads records through it.
        Refresh();
    }

    public InventoryScanResult RecordSpecimenScan(
        InventorySession session,
        string specimenIdentifier,
        Guid? observedLocationId,
        string scanSource,
        string? scanDevice = null,
        string? verifiedBy = null,
        DateTimeOffset? verifiedAt = null)
    {
        // All three entitlement demands in this method run before the session null check or any
        // lookup.
        EntitlementAuthorization.Demand(CalteMexFeature.QrBarcodeTracking, EntitlementOperation.View);
        EntitlementAuthorization.Demand(CalteMexFeature.InventoryManagement, EntitlementOperation.Edit);
        ArgumentNullException.ThrowIfNull(session);

        // Only a Status of exactly "InProgress" passes; any other value throws before anything is
        // written.
        EnsureInProgress(session);
        var record = ResolveSpecimen(specimenIdentifier)
            ?? throw new InvalidOperationException("The scanned specimen was not found in the active collection.");

        // When verifiedAt is null, the local current time stamps the scan.
        var observedAt = verifiedAt ?? DateTimeOffset.Now;
        var actor = string.IsNullOrWhiteSpace(verifiedBy)
            ? Environment.UserName
            : verifiedBy.Trim();
        var source = string.IsNullOrWhiteSpace(scanSource)
            ? "PcScanner"
            : scanSource.Trim();
        // Built from the resolved SpecimenId, so LastScannedCode holds the specimen's code even
        // when the scan was a GUID or an inventory number.
        var code = LocationScanCodeService.ForSpecimen(record.SpecimenId);

        var existing = session.FindItem(record.SpecimenId);
        // Read before the item is changed, so it shows whether an earlier scan had already set
        // LastScanSource.
        var alreadyScanned = existing?.LastScanSource is not null;

        InventorySessionItem item;

        if (session.ScopeType == "LocationSubtree")
        {
            EntitlementAuthorization.Demand(CalteMexFeature.InventoryLocationManagement, EntitlementOperation.Edit);

            // Guid.Empty counts as no location selected.
            if (observedLocationId is null || observedLocationId == Guid.Empty)
            {
                throw new InvalidOperationException(
                    "Select the exact location where specimens are being scanned before " +
                    "recording a location inventory scan.");
            }

            item = _locationInventoryService.RecordSpecimenObservation(
                session,
                record,
                observedLocationId.Value,
                actor,
                observedAt);
        }
        else if (existing is null)
        {
            // A specimen the session does not know yet is added with IsExpected false, and its
            // location paths are copied at scan time.
            item = new InventorySessionItem
            {
                SpecimenId = record.SpecimenId,
                IsExpected = false,
                InventoryNumberSnapshot = record.InventoryNumber,
                RecordTitleSnapshot = record.RecordTitle,
                ExpectedHomeLocationId = record.HomeLocationId,
                ExpectedHomeLocationPathSnapshot = CollectionLocationStore.GetDisplayPath(
                    _locations,
                    record.HomeLocationId,
                    " › "),
                ExpectedCurrentLocationId = record.CurrentLocationId,
                ExpectedCurrentLocationPathSnapshot = CollectionLocationStore.GetDisplayPath(
                    _locations,
                    record.CurrentLocationId,
                    " › "),
                ExpectedLocationStatusSnapshot = record.LocationStatus,
                Status = "Unexpected",
                VerifiedAt = observedAt,
                VerifiedBy = actor
            };

            session.Items.Add(item);
            // The item list changed, so the session's cached item lookup is invalidated right
            // after the add.
            session.InvalidateItemLookup();
        }
        else
        {
            item = existing;
            // Expected items become Verified. Others stay Unexpected, and any earlier status is
            // overwritten.
            item.Status = existing.IsExpected
                ? "Verified"
                : "Unexpected";
            item.VerifiedAt = observedAt;
            item.VerifiedBy = actor;
        }

        item.LastScanSource = source;
        item.LastScannedCode = code;
        item.LastScanDevice = string.IsNullOrWhiteSpace(scanDevice)
            ? null
            : scanDevice.Trim();
        // Set again after every branch, so the location branch also gets this time and actor.
        item.VerifiedAt = observedAt;
        item.VerifiedBy = actor;

        var displayName = BuildDisplayName(item);
        // In this method, only items from the location branch can end up "WrongLocation" or fall
        // to the default arm. The first arm matches only on the first scan of that item.
        var message = item.Status switch
        {
            "Verified" when !alreadyScanned =>
                $"Verified — {displayName}.",
            "Verified" =>
                $"Already verified — {displayName}. Scan time updated.",
            "WrongLocation" =>
                $"Wrong location — {displayName}. Expected: " +
                $"{item.ExpectedCurrentLocationPathSnapshot ?? "No recorded location"}. " +
                $"Found: {item.ObservedLocationPathSnapshot ?? "Unknown"}.",
            "Unexpected" =>
                $"Unexpected specimen — {displayName} was not part of the frozen " +
                "expected baseline.",
            _ => $"Recorded — {displayName}: {item.Status}."
        };

        return new InventoryScanResult(
            item.SpecimenId,
            item.Status,
            displayName,
            message,
            alreadyScanned);
    }

    /// <summary>
    /// Resolves a parent-location QR/barcode for location-inventory sessions. This does not
    /// write any records.
    /// </summary>
    public bool TryResolveLocationCode(
        InventorySession session,
        string? rawCode,
        out Guid locationId,
        out string displayPath,
        out string? error)
    {
        // The out values are set first, so every return leaves them defined.
        locationId = Guid.Empty;
        displayPath = string.Empty;
        error = null;
        if (!LocationScanCodeService.TryParse(rawCode, out var code) ||
            code is null ||
            code.Kind != LocationScanCodeKind.Location)
        {
            // False means the input is not a location code at all, so the caller can try it as a
            // specimen identifier.
            return false;
        }

        if (session.ScopeType != "LocationSubtree")
        {
            error = "Location QR/barcodes are used only while scanning a location inventory.";
            // True with an error means a valid location code that this session cannot use.
            return true;
        }

        if (CollectionLocationStore.Find(_locations, code.Id) is null)
        {
            error = "The scanned CalteMex location does not exist in the active collection.";
            return true;
        }

        // The location must be in the session's scope set. Existing in the collection is not
        // enough.
        if (!session.ScopeLocationIds.Contains(code.Id))
        {
            error = "The scanned location is outside this inventory's frozen location scope.";
            return true;
        }

        locationId = code.Id;
        displayPath = CollectionLocationStore.GetDisplayPath(
            _locations,
            code.Id,
            " › ");
        return true;
    }

    private SpecimenRecord? ResolveSpecimen(string? specimenIdentifier)
    {
        // A null identifier is handled as an empty string and yields null.
        var key = (specimenIdentifier ?? string.Empty).Trim();
        if (key.Length == 0)
        {
            return null;
        }

        Guid? foundId = null;
        // A specimen scan code is tried first, then a plain GUID. A location code or Guid.Empty
        // falls through to the inventory-number lookup.
        if (LocationScanCodeService.TryParse(key, out var code) &&
            code?.Kind == LocationScanCodeKind.Specimen)
        {
            foundId = code.Id;
        }
        else if (Guid.TryParse(key, out var guid) && guid != Guid.Empty)
        {
            foundId = guid;
        }

        // If an id was parsed but is unknown, the inventory-number lookup is skipped. For example,
        // a GUID string is never treated as an inventory number.
        if (foundId is { } id &&
            _byId.TryGetValue(id, out var byId))
        {
            return byId;
        }

        if (foundId is null && _byInventory.TryGetValue(key, out var byInventory))
        {
            return byInventory;
        }

        // A freshly printed session needs to find specimens that were added after
        // this scanner view opened. Refresh once on lookup miss so normal scans do
        // not poll the whole collection.
        Refresh();

        // After the refresh, the lookup follows the same id-or-number choice as before it.
        if (foundId is { } refreshedId)
        {
            return _byId.TryGetValue(refreshedId, out var refreshedById)
                ? refreshedById
                : null;
        }

        return _byInventory.TryGetValue(key, out var refreshed) ? refreshed : null;
    }

    private void Refresh()
    {
        var records = _locator.LoadRecords(true);

        // Empty ids are skipped. When records share an id, the first one returned by LoadRecords
        // is kept.
        _byId = records
            .Where(r => r.SpecimenId != Guid.Empty)
            .GroupBy(r => r.SpecimenId)
            .ToDictionary(g => g.Key, g => g.First());

        // Blank numbers are skipped. Numbers differing only in case collapse to one key, and the
        // first record is kept.
        _byInventory = records
            .Where(r => !string.IsNullOrWhiteSpace(r.InventoryNumber))
            .GroupBy(r => r.InventoryNumber, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g.First(),
                StringComparer.OrdinalIgnoreCase);
    }

    private static void EnsureInProgress(InventorySession session)
    {
        if (session.Status != "InProgress")
        {
            throw new InvalidOperationException(
                "The inventory must be in progress before scanner observations can be recorded.");
        }
    }

    /// <summary>
    /// Example: number "F-101" with title "Ammonite" gives "F-101 — Ammonite". With no number, the
    /// SpecimenId string is used instead.
    /// </summary>
    private static string BuildDisplayName(InventorySessionItem item)
    {
        var number = string.IsNullOrWhiteSpace(item.InventoryNumberSnapshot)
            ? item.SpecimenId.ToString()
            : item.InventoryNumberSnapshot.Trim();

        return string.IsNullOrWhiteSpace(item.RecordTitleSnapshot)
            ? number
            : $"{number} — {item.RecordTitleSnapshot.Trim()}";
    }
}

/// <summary>
/// WasAlreadyScanned is true when the item already had a scan source before this call.
/// </summary>
public sealed record InventoryScanResult(
    Guid SpecimenId,
    string Status,
    string DisplayName,
    string Message,
    bool WasAlreadyScanned);
