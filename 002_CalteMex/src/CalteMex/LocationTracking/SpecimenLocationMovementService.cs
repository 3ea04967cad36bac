/*
 * Records specimen moves between collection locations and keeps three stores consistent: the
 * movement log, the stay history, and the specimen's own tracking state. RecordMovement checks the
 * request against the entitlement, the effective tracking configuration, the location catalog and
 * any loan record. It then builds a movement, closes the open stay and opens the next one, and
 * saves movements before stays, restoring the movement log if the stay save fails. Only after both
 * saves does it write the new state onto the specimen and link or clear a loan.
 * GetCumulativeTimeAtLocation reads the stay history back to total the time a specimen spent at
 * one location.
 */
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.Licensing;
using CalteMex.Security;

namespace CalteMex.LocationTracking;

/// <summary>
/// Centralized service for recording specimen location movements.
/// Ensures every path that changes a specimen's location goes through one controlled method.
/// </summary>
public sealed class SpecimenLocationMovementService
{
    private readonly CollectionPaths _paths;
    private readonly CollectionLocationCatalog _locations;
    private readonly LocationMovementStore _movementStore;
    private readonly LocationStayStore _stayStore;
    /// <summary>
    /// Effective settings fixed at construction; every rule check in RecordMovement and
    /// PrepareLoanAssociation reads this, so settings saved later are not seen by an existing
    /// instance.
    /// </summary>
    private readonly LocationTrackingConfiguration _configuration;

    public SpecimenLocationMovementService(CollectionPaths paths, CollectionLocationCatalog locations)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _paths = paths;
        // Unlike paths, the catalog is kept for the service's lifetime and used to resolve
        // destinations and display paths.
        _locations = locations ?? throw new ArgumentNullException(nameof(locations));
        _movementStore = new LocationMovementStore(paths);
        _stayStore = new LocationStayStore(paths);
        var configurationStore = new LocationTrackingSettingsStore(paths);
        // The loaded settings pass through LocationEditionPolicy.Effective, so the stored values
        // can be narrowed by the licensed edition before any check uses them.
        _configuration = LocationEditionPolicy.Effective(configurationStore.Load());
        // When nothing has been saved yet but the catalog already holds an External-scope
        // location, the "SmallMuseum" preset replaces the defaults, again filtered through the
        // edition policy.
        if (!configurationStore.HasSavedConfiguration && locations.Locations.Any(location => string.Equals(
                location.Scope,
                "External",
                StringComparison.OrdinalIgnoreCase)))
        {
            _configuration = LocationEditionPolicy.Effective(LocationTrackingConfiguration.CreatePreset("SmallMuseum"));
        }
    }

    /// <summary>Records a location movement and updates the specimen's location state.</summary>
    public LocationMovement RecordMovement(
        MuseumSpecimenRecord specimen,
        LocationMovementRequest request)
    {
        // The entitlement demand comes first, so an unlicensed caller is refused before any
        // argument or store is examined.
        EntitlementAuthorization.Demand(
            CalteMexFeature.ProfessionalLocationTracking,
            EntitlementOperation.Edit);
        ArgumentNullException.ThrowIfNull(specimen);
        ArgumentNullException.ThrowIfNull(request);

        // A missing or empty identity gets a fresh id here, but it is only written back to the
        // specimen after both stores save successfully.
        var specimenId = specimen.RecordIdentity?.UniqueId is { } id && id != Guid.Empty
            ? id
            : Guid.NewGuid();

        // This attaches a new tracking object to the specimen immediately if none exists, even if
        // a later check throws.
        var tracking = specimen.LocationTracking ??= new SpecimenLocationTracking();
        var movedAt = request.MovedAt ?? DateTimeOffset.Now;
        // A five-minute margin past the current clock is tolerated; a request with no time uses
        // now.
        if (movedAt > DateTimeOffset.Now.AddMinutes(5))
        {
            throw new InvalidOperationException("A movement time cannot be in the future.");
        }

        // A movement may not predate the start of the current stay, which keeps each specimen's
        // stays in time order. Example: stay since 10:00, move at 09:30, rejected.
        if (tracking.LocationSince is { } currentStaySince && movedAt < currentStaySince)
        {
            throw new InvalidOperationException(
                "The movement time cannot be earlier than the start of the specimen's current location stay.");
        }

        // Matching is case-insensitive and anything unrecognised, including null, becomes
        // "Permanent"; for example "temporary" becomes "Temporary" and "Move" becomes "Permanent".
        var movementType = NormalizeMovementType(request.MovementType);
        if (!_configuration.AllowTemporaryLocations && movementType == "Temporary")
        {
            throw new InvalidOperationException(
                "Temporary movements are disabled for this collection's location tracking mode.");
        }

        if (_configuration.RequireMovementReason && string.IsNullOrWhiteSpace(request.Reason))
        {
            throw new InvalidOperationException("A movement reason is required for this collection.");
        }

        // Resolve destination location from movement type
        Guid? destinationLocationId = ResolveDestinationLocationId(movementType, tracking, request.DestinationLocationId);
        // The id can be null (Unknown, or no home set on ReturnHome), so destination may be null
        // here; the checks below decide whether that is allowed.
        var destination = CollectionLocationStore.Find(_locations, destinationLocationId);
        if (destination != null
            && string.Equals(destination.Scope, "External", StringComparison.OrdinalIgnoreCase)
            && !_configuration.AllowExternalLocations)
        {
            throw new InvalidOperationException(
                "External locations are disabled for this collection's location tracking mode.");
        }

        if (request.LoanId.HasValue && !_configuration.EnableLoans)
        {
            throw new InvalidOperationException("Loan tracking is disabled for this collection.");
        }

        if (request.LoanId.HasValue)
        {
            // The loan is re-read from disk instead of trusted from the request, so a loan deleted
            // or closed since selection is refused.
            var loan = new CollectionLoanStore(_paths).Find(request.LoanId);
            if (loan == null)
            {
                throw new InvalidOperationException("The selected loan record no longer exists.");
            }

            if (loan.Status is "Returned" or "Cancelled")
            {
                throw new InvalidOperationException("The selected loan is closed and cannot receive new movements.");
            }

            // A loan already listing any other specimen counts as multi-specimen and needs the
            // Institutional edition; this throws UnauthorizedAccessException, not
            // InvalidOperationException, so callers can tell licensing from validation.
            if (!LocationEditionPolicy.HasInstitutionalLoans
                && loan.SpecimenIds.Any(otherId => otherId != specimenId))
            {
                throw new UnauthorizedAccessException(
                    "This is a multi-specimen Institutional loan. CalteMex PRO preserves it read-only; CalteMex Institutional is required to add or move additional specimens under it.");
            }

            // A loan with a fixed destination only accepts moves to that location; loans with no
            // destination accept any.
            if (destination != null
                && loan.DestinationLocationId is { } loanDestination
                && loanDestination != destination.Id)
            {
                throw new InvalidOperationException("The selected loan is assigned to a different external destination.");
            }
        }

        // InTransit and Unknown may have no destination; every other type needs one. For
        // ReturnHome the destination is the home location resolved above.
        if (MovementTypeRequiresDestination(movementType) && destination == null)
        {
            throw new InvalidOperationException("Select a valid destination location for this movement.");
        }

        // Returning home is allowed even when the home location has since been deactivated.
        if (destination != null && !destination.Active && movementType != "ReturnHome")
        {
            throw new InvalidOperationException("The selected destination location is inactive.");
        }

        var destinationPath = destination == null
            ? null
            : CollectionLocationStore.GetDisplayPath(_locations, destination.Id, " › ");

        var oldCurrentLocationId = tracking.CurrentLocationId;
        // The path is taken from the live catalog when possible so a renamed location shows its
        // current name, falling back to the stored snapshot.
        var oldCurrentPath = ResolveCurrentPath(oldCurrentLocationId, tracking.CurrentLocationPathSnapshot);
        var oldStatus = string.IsNullOrWhiteSpace(tracking.Status) ? "Unassigned" : tracking.Status;

        // Specimens in transit or unknown have no current location id, so the "from" text is
        // rebuilt from the status instead.
        if (oldStatus == "InTransit")
        {
            oldCurrentPath = FormatInTransitPath(tracking.IntendedDestinationPathSnapshot);
        }
        else if (oldStatus == "Unknown")
        {
            oldCurrentPath = "Location Unknown";
        }

        // A repeat move to the current location is refused, but ReturnHome, InTransit and Unknown
        // are exempt, as is any move out of an InTransit or Unknown state, where the stored
        // location id does not reflect a real placement.
        if (destinationLocationId.HasValue
            && movementType != "InTransit"
            && movementType != "Unknown"
            && movementType != "ReturnHome"
            && tracking.CurrentLocationId == destinationLocationId
            && oldStatus != "InTransit"
            && oldStatus != "Unknown")
        {
            throw new InvalidOperationException("The specimen is already at the selected destination.");
        }

        var expectedReturnDate = request.ExpectedReturnDate;
        // Arriving from transit keeps the expected return date set when the transit began, unless
        // the caller gave one or the move is ReturnHome or Unknown.
        if (expectedReturnDate == null && oldStatus == "InTransit" && movementType != "ReturnHome"
            && movementType != "Unknown")
        {
            expectedReturnDate = tracking.ExpectedReturnDate;
        }

        // Paths are snapshotted into the movement so the log still reads correctly after locations
        // are renamed or removed. MovedBy falls back to the operating system user name when no
        // session user is signed in.
        var movement = new LocationMovement
        {
            MovementId = Guid.NewGuid(),
            SpecimenId = specimenId,
            InventoryNumberSnapshot = specimen.RecordIdentity?.InventoryNumber,
            FromLocationId = oldCurrentLocationId,
            ToLocationId = destinationLocationId,
            FromPathSnapshot = oldCurrentPath,
            ToPathSnapshot = destinationPath,
            MovementType = movementType,
            Reason = NormalizeOptional(request.Reason),
            Note = NormalizeOptional(request.Note),
            MovedBy = NormalizeOptional(CalteMexSession.CurrentUser?.UserId) ?? Environment.UserName,
            MovedAt = movedAt,
            ExpectedReturnDate = expectedReturnDate,
            LoanId = request.LoanId,
            SetAsHomeLocation = request.SetAsHomeLocation
        };

        var movements = _movementStore.Load();
        var stays = _stayStore.Load();
        // A separate copy of the movement log taken before the new movement is added; it is what
        // gets written back if saving the stays fails.
        var previousMovements = Clone(movements);
        // The open stay must be closed before the next one is opened, because CloseOpenStay picks
        // the most recent stay with no departure and would otherwise find the new one.
        CloseOpenStay(
            stays,
            specimenId,
            tracking,
            oldCurrentLocationId,
            oldCurrentPath,
            oldStatus,
            movedAt,
            movement.MovementId);
        var nextStay = BuildNextState(movementType, tracking, destination, destinationPath, request, movedAt);

        // The new stay stays open (no DepartedAt) until the next movement closes it.
        stays.Stays.Add(new LocationStay
        {
            StayId = Guid.NewGuid(),
            SpecimenId = specimenId,
            LocationId = nextStay.CurrentLocationId,
            LocationPathSnapshot = nextStay.StayPath,
            StayKind = nextStay.StayKind,
            Status = nextStay.Status,
            ArrivedAt = movedAt,
            ArrivalMovementId = movement.MovementId,
            Reason = movement.Reason
        });

        // Movements are saved first; if the stay save then fails, the previous movement log is
        // restored and the original error is rethrown, so the log does not gain a movement that
        // has no matching stay.
        movements.Movements.Add(movement);
        try
        {
            _movementStore.Save(movements);
            try
            {
                _stayStore.Save(stays);
            }
            catch
            {
                try
                {
                    _movementStore.Save(previousMovements);
                }
                catch
                {
                    // A failed rollback is ignored; the original error is rethrown.
                }

                throw;
            }
        }
        catch
        {
            throw;
        }

        // From here on the specimen is changed in memory only; persisting the specimen record is
        // left to the caller.
        specimen.RecordIdentity ??= new RecordIdentity();
        specimen.RecordIdentity.UniqueId = specimenId;

        ApplyTrackingState(tracking, nextStay, movement.MovementId, expectedReturnDate);
        // Loan linking runs after the tracking update and may save the loan store separately,
        // outside the rollback above.
        PrepareLoanAssociation(specimenId, tracking, movement, destination);

        // Setting a home applies after the state update, so a specimen moved to its new home is
        // marked AtHomeLocation unless the move was Temporary; ExpectedReturnDate was already
        // applied with the earlier status.
        if (request.SetAsHomeLocation && destination != null)
        {
            tracking.HomeLocationId = destination.Id;
            tracking.HomeLocationPathSnapshot = destinationPath;
            if (tracking.CurrentLocationId == destination.Id && movementType != "Temporary")
            {
                tracking.Status = "AtHomeLocation";
            }
        }

        return movement;
    }

    /// <summary>Moves a specimen back to its designated home location.</summary>
    public LocationMovement ReturnHome(MuseumSpecimenRecord specimen, string? reason = null) =>
        specimen.LocationTracking?.HomeLocationId is not { } homeId || homeId == Guid.Empty
            ? throw new InvalidOperationException("Assign a Home Location before returning this specimen home.")
            : RecordMovement(specimen, new LocationMovementRequest
            {
                MovementType = "ReturnHome",
                DestinationLocationId = homeId,
                Reason = string.IsNullOrWhiteSpace(reason) ? "Return to home location" : reason
            });

    /// <summary>Calculates cumulative presence at a location for a specimen.</summary>
    public TimeSpan GetCumulativeTimeAtLocation(
        Guid specimenId,
        Guid locationId,
        DateTimeOffset? asOf = null)
    {
        // Stays with no departure are counted up to asOf, and stays ending at or before their
        // arrival, or arriving after asOf, add nothing. Example: 10:00 to 12:00 plus an open stay
        // from 13:00 with asOf 14:30 gives 3.5 hours.
        var now = asOf ?? DateTimeOffset.Now;
        return _stayStore.GetForSpecimen(specimenId)
            .Where(s => s.LocationId == locationId)
            .Aggregate(
                TimeSpan.Zero,
                (total, stay) =>
                {
                    var end = stay.DepartedAt ?? now;
                    return end <= stay.ArrivedAt ? total : total + (end - stay.ArrivedAt);
                });
    }

    // ── State capture ──────────────────────────────────────────────────────

    private sealed record MovementState(
        Guid? CurrentLocationId,
        string? CurrentPath,
        Guid? IntendedDestinationId,
        string? IntendedDestinationPath,
        string Status,
        DateTimeOffset Since,
        string StayKind,
        string StayPath);

    /// <summary>
    /// Copies every field of the computed state onto the specimen, replacing any previous current
    /// or intended location.
    /// </summary>
    private void ApplyTrackingState(
        SpecimenLocationTracking tracking,
        MovementState state,
        Guid movementId,
        DateTimeOffset? expectedReturnDate)
    {
        tracking.CurrentLocationId = state.CurrentLocationId;
        tracking.CurrentLocationPathSnapshot = state.CurrentPath;
        tracking.IntendedDestinationLocationId = state.IntendedDestinationId;
        tracking.IntendedDestinationPathSnapshot = state.IntendedDestinationPath;
        tracking.Status = state.Status;
        tracking.LocationSince = state.Since;
        tracking.LastMovementId = movementId;
        // Arriving at home clears any expected return date; every other status keeps the value
        // passed in.
        tracking.ExpectedReturnDate = state.Status == "AtHomeLocation" ? null : expectedReturnDate;
    }

    /// <summary>
    /// Sets or clears the specimen's active loan after a movement, and adds the specimen to the
    /// chosen loan if it is not already listed.
    /// </summary>
    private void PrepareLoanAssociation(
        Guid specimenId,
        SpecimenLocationTracking tracking,
        LocationMovement movement,
        CollectionLocation? destination)
    {
        // With loans disabled, an existing loan link is only dropped on ReturnHome; other moves
        // leave it as it was.
        if (!_configuration.EnableLoans)
        {
            if (movement.MovementType == "ReturnHome")
            {
                tracking.ActiveLoanId = null;
            }

            return;
        }

        var isExternalMovement = destination != null
                                 && string.Equals(destination.Scope, "External", StringComparison.OrdinalIgnoreCase);
        if (movement.LoanId is { } requestedLoanId)
        {
            var loanStore = new CollectionLoanStore(_paths);
            var loans = loanStore.Load();
            var loan = loans.Loans.FirstOrDefault(candidate => candidate.LoanId == requestedLoanId)
                       ?? throw new InvalidOperationException("The selected loan record no longer exists.");
            // The specimen is added only if absent, so repeated movements under the same loan do
            // not duplicate it, and the loan store is saved only when something changed.
            if (!loan.SpecimenIds.Contains(specimenId))
            {
                loan.SpecimenIds.Add(specimenId);
                loanStore.Save(loans);
            }

            tracking.ActiveLoanId = loan.Status is "Returned" or "Cancelled"
                ? null
                : loan.LoanId;
            return;
        }

        // Without a loan in the request, the link is cleared on ReturnHome or any move to a
        // non-External location; an External move without a loan keeps the existing link.
        if (movement.MovementType == "ReturnHome" || !isExternalMovement)
        {
            tracking.ActiveLoanId = null;
        }
    }

    /// <summary>
    /// Computes the specimen's next tracking state and the matching stay description from the
    /// normalised movement type.
    /// </summary>
    private static MovementState BuildNextState(
        string movementType,
        SpecimenLocationTracking prev,
        CollectionLocation? destination,
        string? destinationPath,
        LocationMovementRequest request,
        DateTimeOffset movedAt)
    {
        // In transit the specimen has no current location; the target is kept only as the intended
        // destination, and the stay path reads "In Transit" plus the destination path when one
        // exists.
        if (movementType == "InTransit")
        {
            var destName = destinationPath ?? string.Empty;
            var intendedPath = string.IsNullOrWhiteSpace(destName)
                ? "In Transit"
                : "In Transit → " + destName;

            return new MovementState(
                CurrentLocationId: null,
                CurrentPath: null,
                IntendedDestinationId: destination?.Id,
                IntendedDestinationPath: destinationPath,
                Status: "InTransit",
                Since: movedAt,
                StayKind: "InTransit",
                StayPath: intendedPath);
        }

        // Unknown clears both current and intended locations.
        if (movementType == "Unknown")
        {
            return new MovementState(
                CurrentLocationId: null,
                CurrentPath: null,
                IntendedDestinationId: null,
                IntendedDestinationPath: null,
                Status: "Unknown",
                Since: movedAt,
                StayKind: "Unknown",
                StayPath: "Location Unknown");
        }

        // Every remaining type needs a destination; RecordMovement already enforces this, so it
        // only guards direct misuse.
        if (destination == null)
        {
            throw new InvalidOperationException("A destination location is required.");
        }

        // Status precedence is Temporary, then home, then External, then LocatedElsewhere; a
        // Temporary move to the home location is still "Temporary".
        string status;
        if (movementType == "Temporary")
        {
            status = "Temporary";
        }
        else if (prev.HomeLocationId.HasValue && destination.Id == prev.HomeLocationId.Value)
        {
            status = "AtHomeLocation";
        }
        else if (string.Equals(destination.Scope, "External", StringComparison.OrdinalIgnoreCase))
        {
            status = "External";
        }
        else
        {
            status = "LocatedElsewhere";
        }

        return new MovementState(
            CurrentLocationId: destination.Id,
            CurrentPath: destinationPath,
            IntendedDestinationId: null,
            IntendedDestinationPath: null,
            Status: status,
            Since: movedAt,
            StayKind: "Location",
            StayPath: destinationPath ?? destination.Name);
    }

    // ── Private helpers ────────────────────────────────────────────────────

    private void CloseOpenStay(
        LocationStayCatalog stays,
        Guid specimenId,
        SpecimenLocationTracking tracking,
        Guid? oldCurrentLocationId,
        string oldCurrentPath,
        string oldStatus,
        DateTimeOffset movedAt,
        Guid movementId)
    {
        // Takes the most recently arrived open stay for this specimen; older open stays, if any,
        // are left untouched.
        var openStay = stays.Stays
            .Where(stay => stay.SpecimenId == specimenId && stay.DepartedAt == null)
            .OrderByDescending(stay => stay.ArrivedAt)
            .FirstOrDefault();
        if (openStay != null)
        {
            // The departure is clamped to the arrival so a stay never gets a negative length.
            openStay.DepartedAt = movedAt < openStay.ArrivedAt ? openStay.ArrivedAt : movedAt;
            openStay.DepartureMovementId = movementId;
            return;
        }

        // With no open stay, a closed stay is built from the tracking fields so that state held
        // before stay history existed is not lost; unassigned specimens or ones without a start
        // time get none.
        if (tracking.LocationSince is not { } arrivedAt || oldStatus == "Unassigned")
        {
            return;
        }

        var departure = movedAt < arrivedAt ? arrivedAt : movedAt;
        // Stay kind and path mirror what BuildNextState would have produced for the old status.
        var stayKind = oldStatus switch
        {
            "InTransit" => "InTransit",
            "Unknown" => "Unknown",
            _ => "Location"
        };
        var path = oldStatus switch
        {
            "InTransit" => FormatInTransitPath(tracking.IntendedDestinationPathSnapshot),
            "Unknown" => "Location Unknown",
            _ => oldCurrentPath
        };
        stays.Stays.Add(new LocationStay
        {
            StayId = Guid.NewGuid(),
            SpecimenId = specimenId,
            LocationId = oldCurrentLocationId,
            LocationPathSnapshot = path,
            StayKind = stayKind,
            Status = oldStatus,
            ArrivedAt = arrivedAt,
            DepartedAt = departure,
            DepartureMovementId = movementId,
            Reason = "Imported from specimen location state"
        });
    }

    private string ResolveCurrentPath(Guid? currentLocationId, string? snapshot)
    {
        // The live catalog path is preferred; if it is blank the trimmed snapshot is used, and the
        // result can be null when both are blank.
        var current = CollectionLocationStore.GetDisplayPath(_locations, currentLocationId, " › ");
        return string.IsNullOrWhiteSpace(current) ? NormalizeOptional(snapshot)! : current;
    }

    private static string NormalizeMovementType(string? type) =>
        string.Equals(type, "Temporary", StringComparison.OrdinalIgnoreCase) ? "Temporary"
        : string.Equals(type, "InTransit", StringComparison.OrdinalIgnoreCase) ? "InTransit"
        : string.Equals(type, "ReturnHome", StringComparison.OrdinalIgnoreCase) ? "ReturnHome"
        : string.Equals(type, "Unknown", StringComparison.OrdinalIgnoreCase) ? "Unknown"
        : string.Equals(type, "InitialPlacement", StringComparison.OrdinalIgnoreCase) ? "InitialPlacement"
        : "Permanent";

    /// <summary>
    /// ReturnHome always targets the stored home and Unknown never has a target, whatever id the
    /// request carried.
    /// </summary>
    private Guid? ResolveDestinationLocationId(string movementType, SpecimenLocationTracking tracking, Guid? requestedId) =>
        movementType == "ReturnHome" ? tracking.HomeLocationId
        : movementType == "Unknown" ? null
        : requestedId;

    private static bool MovementTypeRequiresDestination(string type) =>
        type is "Permanent" or "Temporary" or "ReturnHome" or "InitialPlacement";

    /// <summary>
    /// Gives the same "In Transit" text as BuildNextState, so the from-path of the next movement
    /// matches the stay path recorded for the transit.
    /// </summary>
    private static string FormatInTransitPath(string? destinationPath) =>
        string.IsNullOrWhiteSpace(destinationPath) ? "In Transit" : "In Transit → " + destinationPath;

    /// <summary>
    /// Blank or whitespace-only input becomes null; otherwise surrounding whitespace is trimmed.
    /// </summary>
    private static string? NormalizeOptional(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Builds new movement objects and a new list, so adding to the loaded catalog afterwards does
    /// not change this copy.
    /// </summary>
    private static LocationMovementCatalog Clone(LocationMovementCatalog source) =>
        new()
        {
            SchemaVersion = source.SchemaVersion,
            Movements = source.Movements.Select(movement => new LocationMovement
            {
                MovementId = movement.MovementId,
                SpecimenId = movement.SpecimenId,
                InventoryNumberSnapshot = movement.InventoryNumberSnapshot,
                FromLocationId = movement.FromLocationId,
                ToLocationId = movement.ToLocationId,
                FromPathSnapshot = movement.FromPathSnapshot,
                ToPathSnapshot = movement.ToPathSnapshot,
                MovementType = movement.MovementType,
                Reason = movement.Reason,
                MovedBy = movement.MovedBy,
                MovedAt = movement.MovedAt,
                ExpectedReturnDate = movement.ExpectedReturnDate,
                LoanId = movement.LoanId,
                SetAsHomeLocation = movement.SetAsHomeLocation,
                Note = movement.Note
            }).ToList()
        };
}
