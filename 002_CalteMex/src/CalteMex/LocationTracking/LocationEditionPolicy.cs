/*
 * Turns licensed features into edition checks and works out which location-tracking settings
 * actually apply. Each `Has…` property asks `FeatureManager` afresh on every read; `Effective` and
 * the edit checks build on them. `Effective` clones the stored configuration and switches off what
 * the edition does not license, so the stored object is never changed. `CanEditLocationDefinition`
 * walks from a location up through its parents and accepts the location only if every ancestor
 * passes the edition rules.
 */
using CalteMex.Entities;
using CalteMex.Licensing;

namespace CalteMex.LocationTracking;

public static class LocationEditionPolicy
{
    /// <summary>
    /// These properties are expression-bodied, so each read calls `FeatureManager.IsAvailable`
    /// again; nothing is cached here.
    /// </summary>
    public static bool HasBasicStorage => FeatureManager.IsAvailable(CalteMexFeature.BasicStorageLocation);
    public static bool HasProfessionalTracking => FeatureManager.IsAvailable(CalteMexFeature.ProfessionalLocationTracking);
    public static bool HasPersonalLoans => FeatureManager.IsAvailable(CalteMexFeature.PersonalLoanTracking);
    public static bool HasBasicBulkMoves => FeatureManager.IsAvailable(CalteMexFeature.BasicBulkLocationMove);
    public static bool HasInstitutionalLocationManagement => FeatureManager.IsAvailable(CalteMexFeature.InstitutionalLocationManagement);
    public static bool HasInstitutionalLoans => FeatureManager.IsAvailable(CalteMexFeature.InstitutionalLoanManagement);
    public static bool HasMassReorganization => FeatureManager.IsAvailable(CalteMexFeature.MassCollectionReorganization);
    public static bool HasQrBarcode => FeatureManager.IsAvailable(CalteMexFeature.QrBarcodeTracking);
    public static bool HasAudits => FeatureManager.IsAvailable(CalteMexFeature.LocationAudits);
    public static bool HasInstitutionalAnalytics => FeatureManager.IsAvailable(CalteMexFeature.InstitutionalLocationAnalytics);

    /// <summary>
    /// The normalized "SimpleProfessional" mode is accepted in any edition, while every other mode
    /// needs institutional location management.
    /// </summary>
    public static bool CanSelectMode(string? mode)
        => LocationTrackingConfiguration.NormalizeMode(mode) == "SimpleProfessional" || HasInstitutionalLocationManagement;

    /// <summary>
    /// Without professional tracking, every optional setting is cleared, the mode is forced and the
    /// method returns early. With it, the mode survives only under institutional management, and
    /// loans, bulk moves, QR/barcode and audits are each ANDed with their own license. Time
    /// tracking, temporary and external locations, containers and movement reason pass through
    /// unchanged. For example, stored `EnableLoans` true with `HasPersonalLoans` false gives false.
    /// </summary>
    public static LocationTrackingConfiguration Effective(LocationTrackingConfiguration stored)
    {
        ArgumentNullException.ThrowIfNull(stored);
        var effective = Clone(stored);
        // Movement history is on whatever the stored value or edition.
        effective.MaintainMovementHistory = true;
        if (!HasProfessionalTracking)
        {
            effective.Mode = "SimpleProfessional";
            effective.TrackTimeAtLocation = false;
            effective.AllowTemporaryLocations = false;
            effective.AllowExternalLocations = false;
            effective.EnableLoans = false;
            effective.EnableContainers = false;
            effective.RequireMovementReason = false;
            effective.EnableBulkOperations = false;
            effective.EnableQrBarcode = false;
            effective.EnableLocationAudits = false;
            return effective;
        }
        if (!HasInstitutionalLocationManagement)
            effective.Mode = "SimpleProfessional";
        effective.EnableLoans = effective.EnableLoans && HasPersonalLoans;
        effective.EnableBulkOperations = effective.EnableBulkOperations && HasBasicBulkMoves;
        effective.EnableQrBarcode = effective.EnableQrBarcode && HasQrBarcode;
        effective.EnableLocationAudits = effective.EnableLocationAudits && HasAudits;
        return effective;
    }

    /// <summary>
    /// Institutional management allows any edit. Otherwise every location from this one up to the
    /// root must pass the scope and type checks. The walk ends when `ParentId` is null or the
    /// parent lookup yields null.
    /// </summary>
    public static bool CanEditLocationDefinition(
        CollectionLocationCatalog catalog,
        CollectionLocation location,
        bool allowExternalLocations)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(location);
        if (HasInstitutionalLocationManagement) return true;
        var current = location;
        var seen = new HashSet<Guid>();
        while (current is not null)
        {
            // The seen set catches a cycle in the parent links and rejects the location instead of
            // looping forever.
            if (!seen.Add(current.Id)) return false;
            // An "External" scope, matched ignoring case, also needs professional tracking,
            // personal loans and the caller's `allowExternalLocations` flag.
            if (string.Equals(current.Scope, "External", StringComparison.OrdinalIgnoreCase))
            {
                if (!HasProfessionalTracking || !HasPersonalLoans ||
                    !allowExternalLocations) return false;
            }
            if (!CollectionLocationTypes.IsAllowedForCurrentEdition(
                    current.Type, allowExternalLocations)) return false;
            current = current.ParentId is Guid parentId
                ? CollectionLocationStore.Find(catalog, parentId)
                : null;
        }
        return true;
    }

    /// <summary>
    /// A null parent means a new top-level location, which is always allowed; otherwise the parent
    /// chain must pass the same checks as an edit.
    /// </summary>
    public static bool CanCreateChildUnder(
        CollectionLocationCatalog catalog,
        CollectionLocation? parent,
        bool allowExternalLocations)
        => parent is null || CanEditLocationDefinition(catalog, parent, allowExternalLocations);

    /// <summary>
    /// Copies every setting field by field, except `MaintainMovementHistory`, which is set to true
    /// instead of copied.
    /// </summary>
    public static LocationTrackingConfiguration Clone(LocationTrackingConfiguration value)
        => new()
        {
            SchemaVersion = value.SchemaVersion,
            Mode = value.Mode,
            TrackTimeAtLocation = value.TrackTimeAtLocation,
            MaintainMovementHistory = true,
            AllowTemporaryLocations = value.AllowTemporaryLocations,
            AllowExternalLocations = value.AllowExternalLocations,
            EnableLoans = value.EnableLoans,
            EnableContainers = value.EnableContainers,
            RequireMovementReason = value.RequireMovementReason,
            EnableBulkOperations = value.EnableBulkOperations,
            EnableQrBarcode = value.EnableQrBarcode,
            EnableLocationAudits = value.EnableLocationAudits
        };
}
