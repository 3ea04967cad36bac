/*
 * Moves a movable location under a new parent, or to the top level when no parent is given, and
 * brings specimen JSON files and the movement and stay ledgers in line with the new display paths.
 * Relocate checks entitlement, edit rights, movability, cycles, scope and time. It then clones the
 * location catalog so old and new paths can be compared side by side. BuildSpecimenPatches scans
 * the specimen files, appends movements and stays to the loaded ledgers and keeps rewritten file
 * text in memory. The ledgers, the relocated catalog and finally the specimen files are saved only
 * after all patches exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.Licensing;
using CalteMex.Security;
using CalteMex.Storage;

namespace CalteMex.LocationTracking;

public sealed class ContainerRelocationResult
{
    /// <summary>
    /// Counts every rewritten specimen file, including files where only home or destination
    /// snapshots changed.
    /// </summary>
    public int SpecimensAffected { get; init; }
    public string OldPath { get; init; } = string.Empty;
    public string NewPath { get; init; } = string.Empty;
}

/// <summary>
/// Moves a movable container and recomputes display snapshots only where the effective path changes.
/// Specimen files are never deleted: specimens outside the moved container only get their home and
/// destination path snapshots synchronized.
/// </summary>
public sealed class ContainerRelocationService
{
    private readonly CollectionPaths _paths;
    private readonly CollectionLocationStore _locationStore;
    private readonly LocationMovementStore _movementStore;
    private readonly LocationStayStore _stayStore;

    public ContainerRelocationService(CollectionPaths paths)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _locationStore = new CollectionLocationStore(paths);
        _movementStore = new LocationMovementStore(paths);
        _stayStore = new LocationStayStore(paths);
    }

    public ContainerRelocationResult Relocate(Guid locationId, Guid? newParentId, DateTimeOffset movedAt, string? reason)
    {
        EntitlementAuthorization.Demand(CalteMexFeature.BasicBulkLocationMove, EntitlementOperation.Edit);
        CollectionLocationCatalog locations = _locationStore.Load();
        LocationTrackingConfiguration settings = LocationEditionPolicy.Effective(new LocationTrackingSettingsStore(_paths).Load());
        CollectionLocation source = CollectionLocationStore.Find(locations, locationId)
                                    ?? throw new InvalidOperationException("The selected location no longer exists.");
        // The moved container and, below, the destination must both be editable under the
        // effective settings, which carry whether external locations are allowed.
        if (!LocationEditionPolicy.CanEditLocationDefinition(locations, source, settings.AllowExternalLocations))
        {
            throw new UnauthorizedAccessException("Moving this container would modify an Institutional location hierarchy. CalteMex Institutional is required.");
        }
        if (!source.Movable)
        {
            throw new InvalidOperationException("Only locations marked as movable can be relocated as containers.");
        }
        // Cycle guard: a location under itself or a descendant would form a loop. A null
        // newParentId means the top level and passes this check.
        if (newParentId == locationId || (newParentId.HasValue && CollectionLocationStore.IsDescendantOf(locations, newParentId.Value, locationId)))
        {
            throw new InvalidOperationException("A location cannot be moved inside itself or one of its descendants.");
        }

        CollectionLocation? destination = CollectionLocationStore.Find(locations, newParentId);
        if (newParentId.HasValue && destination is null)
        {
            throw new InvalidOperationException("The selected destination parent no longer exists.");
        }
        if (destination is not null
            && !LocationEditionPolicy.CanEditLocationDefinition(locations, destination, settings.AllowExternalLocations))
        {
            throw new UnauthorizedAccessException("The selected destination is part of an Institutional location hierarchy. CalteMex Institutional is required to restructure it.");
        }
        // Scope comparison ignores case; a move to the top level has no destination and skips this
        // check.
        if (destination is not null && !string.Equals(destination.Scope, source.Scope, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("A movable container cannot be relocated across Internal/External custody scopes. Use the specimen movement/loan workflow for external custody.");
        }
        // Times up to five minutes ahead of the local clock are accepted; past times have no lower
        // bound.
        if (movedAt > DateTimeOffset.Now.AddMinutes(5))
        {
            throw new InvalidOperationException("A relocation time cannot be in the future.");
        }

        string oldPath = CollectionLocationStore.GetDisplayPath(locations, locationId);
        // The original catalog stays untouched, so later steps can ask which specimens were inside
        // the container before the move and what their old paths were.
        CollectionLocationCatalog relocated = Clone(locations);
        CollectionLocationStore.Find(relocated, locationId)!.ParentId = newParentId;
        string newPath = CollectionLocationStore.GetDisplayPath(relocated, locationId);
        // A move that leaves the display path identical, such as choosing the current parent
        // again, is rejected before any ledger is loaded.
        if (string.Equals(oldPath, newPath, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The selected relocation does not change the effective path.");
        }

        LocationMovementCatalog movements = _movementStore.Load();
        LocationStayCatalog stays = _stayStore.Load();
        // Building patches adds entries to the in-memory ledgers but writes nothing, so a failure
        // during the scan leaves every file unchanged.
        List<SpecimenPatch> patches = BuildSpecimenPatches(locations, relocated, locationId, movedAt, reason, movements, stays);

        // Ledgers are saved first, then the hierarchy, then specimen files; a failing specimen
        // write is reported below after the rest is already saved.
        _movementStore.Save(movements);
        _stayStore.Save(stays);
        _locationStore.Save(relocated);
        try
        {
            foreach (SpecimenPatch patch in patches)
            {
                // The first failing write ends the loop, so later files keep their old snapshots
                // while earlier ones are updated.
                SharedJsonFileStore.WriteJsonText(patch.Path, patch.Json, backupExisting: false);
            }
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "The container hierarchy was moved, but one or more specimen snapshot files could not be updated. "
                + "The movement ledger remains authoritative and .bak files are available for recovery.", ex);
        }

        return new ContainerRelocationResult
        {
            SpecimensAffected = patches.Count,
            OldPath = oldPath,
            NewPath = newPath
        };
    }

    /// <summary>
    /// Returns the first property whose name matches ignoring case and whose value is an object; a
    /// same-named non-object is passed over.
    /// </summary>
    private static JsonObject? FindObject(JsonObject obj, string name)
    {
        foreach ((string key, JsonNode? node) in obj)
        {
            if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase) && node is JsonObject child)
            {
                return child;
            }
        }

        return null;
    }

    private static JsonNode? FindNode(JsonObject obj, string name)
    {
        foreach ((string key, JsonNode? node) in obj)
        {
            // Unlike FindObject, the first case-insensitive match is returned whatever its kind; a
            // JSON null gives null just as a missing key does.
            if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase))
            {
                return node;
            }
        }

        return null;
    }

    private static string? ReadString(JsonObject obj, string name)
    {
        JsonNode? node = FindNode(obj, name);
        if (node is null)
        {
            return null;
        }

        // GetValue<string> throws for numbers, booleans, objects and arrays; those fall back to
        // their JSON text, so the number 42 reads as "42".
        try
        {
            return node.GetValue<string>();
        }
        catch
        {
            return node.ToString();
        }
    }

    private static Guid? ReadGuid(JsonObject obj, string name)
    {
        string? text = ReadString(obj, name);
        // Missing or malformed values become null instead of throwing, so one damaged field does
        // not stop the scan.
        return Guid.TryParse(text, out Guid value) ? value : null;
    }

    private static DateTimeOffset? ReadDateTimeOffset(JsonObject obj, string name)
    {
        string? text = ReadString(obj, name);
        // Parsing uses the current culture, while this class writes times in the round-trip O
        // format.
        return DateTimeOffset.TryParse(text, out DateTimeOffset value) ? value : null;
    }

    private List<SpecimenPatch> BuildSpecimenPatches(
        CollectionLocationCatalog oldCatalog,
        CollectionLocationCatalog newCatalog,
        Guid movedLocationId,
        DateTimeOffset movedAt,
        string? reason,
        LocationMovementCatalog movements,
        LocationStayCatalog stays)
    {
        List<SpecimenPatch> patches = [];
        // With no specimen folder nothing is patched, but the hierarchy move still goes ahead.
        if (!Directory.Exists(_paths.FossilsFolder))
        {
            return patches;
        }

        // Every JSON file in all subfolders is a candidate; files that cannot be read or parsed,
        // are not objects or lack location_tracking are skipped silently.
        foreach (string path in Directory.EnumerateFiles(_paths.FossilsFolder, "*.json", SearchOption.AllDirectories))
        {
            string text;
            try
            {
                text = SharedJsonFileStore.ReadText(path);
            }
            catch
            {
                continue;
            }

            JsonNode? root;
            try
            {
                root = JsonNode.Parse(text);
            }
            catch
            {
                continue;
            }

            if (root is not JsonObject fossil)
            {
                continue;
            }
            JsonObject? tracking = FindObject(fossil, "location_tracking");
            if (tracking is null)
            {
                continue;
            }

            Guid? currentLocationId = ReadGuid(tracking, "current_location_id");
            // A missing status counts as Unassigned; the status checks below are exact and
            // case-sensitive.
            string status = ReadString(tracking, "status") ?? "Unassigned";
            // Specimens with no current location, InTransit or Unknown status, or a location
            // outside the moved subtree get no movement or stay.
            if (currentLocationId is null || status == "InTransit" || status == "Unknown" ||
                !CollectionLocationStore.IsSelfOrDescendantOf(oldCatalog, currentLocationId.Value, movedLocationId))
            {
                // Home and destination path snapshots may still point into the moved container.
                if (RewriteNonCurrentRestrictedPathReferences(tracking, oldCatalog, newCatalog, movedLocationId))
                {
                    // The file is rewritten only when a home or destination reference lay in the
                    // subtree.
                    patches.Add(new SpecimenPatch(path, fossil.ToJsonString(new JsonSerializerOptions { WriteIndented = true })));
                }
                continue;
            }

            JsonObject? identity = FindObject(fossil, "record_identity");
            Guid? specimenId = identity is null ? null : ReadGuid(identity, "unique_id");
            // A specimen inside the subtree without a usable unique_id is skipped entirely, its
            // home and destination snapshots included.
            if (specimenId is null || specimenId == Guid.Empty)
            {
                continue;
            }

            string oldCurrentPath = CollectionLocationStore.GetDisplayPath(oldCatalog, currentLocationId.Value);
            string newCurrentPath = CollectionLocationStore.GetDisplayPath(newCatalog, currentLocationId.Value);
            // Equal paths mean this location's display text is unchanged, so no movement is
            // recorded.
            if (string.Equals(oldCurrentPath, newCurrentPath, StringComparison.Ordinal))
            {
                continue;
            }

            // Both sides name the same location and only the path differs. The reason is trimmed
            // or defaulted when blank, and the mover falls back to the operating-system user name
            // without a session user.
            LocationMovement movement = new()
            {
                MovementId = Guid.NewGuid(),
                SpecimenId = specimenId.Value,
                InventoryNumberSnapshot = identity is null ? null : ReadString(identity, "inventory_number"),
                FromLocationId = currentLocationId,
                ToLocationId = currentLocationId,
                FromPathSnapshot = oldCurrentPath,
                ToPathSnapshot = newCurrentPath,
                MovementType = "ContainerRelocation",
                Reason = string.IsNullOrWhiteSpace(reason) ? "Container relocation" : reason.Trim(),
                MovedBy = CalteMexSession.CurrentUser?.UserId ?? Environment.UserName,
                MovedAt = movedAt,
                ExpectedReturnDate = ReadDateTimeOffset(tracking, "expected_return_date"),
                LoanId = ReadGuid(tracking, "active_loan_id"),
                SetAsHomeLocation = false,
                Note = "Effective path changed because a containing location was moved."
            };
            movements.Movements.Add(movement);

            // The previous open stay is closed at movedAt, then a new open stay for the same
            // location and new path starts at movedAt, splitting the record at the move.
            CloseAndReopenStay(stays, specimenId.Value, currentLocationId.Value, oldCurrentPath, status,
                ReadDateTimeOffset(tracking, "location_since"), movedAt, movement.MovementId);
            stays.Stays.Add(new LocationStay
            {
                StayId = Guid.NewGuid(),
                SpecimenId = specimenId.Value,
                LocationId = currentLocationId,
                LocationPathSnapshot = newCurrentPath,
                StayKind = "Location",
                Status = status,
                ArrivedAt = movedAt,
                ArrivalMovementId = movement.MovementId,
                Reason = movement.Reason
            });

            // Snapshot, arrival time and last movement ID change together so the file agrees with
            // the ledger entries just added.
            tracking["current_location_path_snapshot"] = newCurrentPath;
            tracking["location_since"] = movedAt.ToString("O");
            tracking["last_movement_id"] = movement.MovementId.ToString();

            // The return value is ignored because this file is patched anyway.
            RewriteNonCurrentRestrictedPathReferences(tracking, oldCatalog, newCatalog, movedLocationId);

            // Properties this code does not touch are kept; only indentation may differ.
            string encoded = fossil.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
            patches.Add(new SpecimenPatch(path, encoded));
        }

        return patches;
    }

    /// <summary>
    /// Reports a change whenever the home or intended destination ID lies in the moved subtree per
    /// the old catalog, even if the stored text already matched the new path.
    /// </summary>
    private static bool RewriteNonCurrentRestrictedPathReferences(
        JsonObject tracking,
        CollectionLocationCatalog oldCatalog,
        CollectionLocationCatalog newCatalog,
        Guid movedLocationId)
    {
        bool changed = false;
        Guid? homeId = ReadGuid(tracking, "home_location_id");
        if (homeId is not null && CollectionLocationStore.IsSelfOrDescendantOf(oldCatalog, homeId.Value, movedLocationId))
        {
            tracking["home_location_path_snapshot"] = CollectionLocationStore.GetDisplayPath(newCatalog, homeId.Value);
            changed = true;
        }

        Guid? destinationId = ReadGuid(tracking, "intended_destination_location_id");
        if (destinationId is not null && CollectionLocationStore.IsSelfOrDescendantOf(oldCatalog, destinationId.Value, movedLocationId))
        {
            tracking["intended_destination_path_snapshot"] = CollectionLocationStore.GetDisplayPath(newCatalog, destinationId.Value);
            changed = true;
        }

        return changed;
    }

    private static void CloseAndReopenStay(LocationStayCatalog stays, Guid specimenId, Guid locationId, string locationPath,
        string status, DateTimeOffset? arrivedAt, DateTimeOffset movedAt, Guid movementId)
    {
        // Picks the specimen's latest-arrived stay with no departure, whatever its location.
        LocationStay? open = stays.Stays
            .Where(stay => stay.SpecimenId == specimenId && stay.DepartedAt is null)
            .OrderByDescending(stay => stay.ArrivedAt)
            .FirstOrDefault();
        if (open is not null)
        {
            // Departure is never before arrival: arrived 10:00 and moved 09:30 gives a departure
            // of 10:00.
            open.DepartedAt = movedAt < open.ArrivedAt ? open.ArrivedAt : movedAt;
            open.DepartureMovementId = movementId;
            return;
        }

        // Without an open stay or a location_since time there is no start to back-fill, so nothing
        // is recorded.
        if (arrivedAt is null)
        {
            return;
        }

        // Back-fills a closed stay from the file's own state, ending at the move with the same
        // clamp as above.
        stays.Stays.Add(new LocationStay
        {
            StayId = Guid.NewGuid(),
            SpecimenId = specimenId,
            LocationId = locationId,
            LocationPathSnapshot = locationPath,
            StayKind = "Location",
            Status = status,
            ArrivedAt = arrivedAt.Value,
            DepartedAt = movedAt < arrivedAt.Value ? arrivedAt.Value : movedAt,
            DepartureMovementId = movementId,
            Reason = "Imported from specimen location state"
        });
    }

    /// <summary>
    /// New location objects are built, so setting ParentId on the copy leaves the original
    /// hierarchy intact for old-path lookups.
    /// </summary>
    private static CollectionLocationCatalog Clone(CollectionLocationCatalog source)
    {
        return new CollectionLocationCatalog
        {
            SchemaVersion = source.SchemaVersion,
            Locations = source.Locations.Select(location => new CollectionLocation
            {
                Id = location.Id,
                Code = location.Code,
                Name = location.Name,
                Type = location.Type,
                Scope = location.Scope,
                ParentId = location.ParentId,
                Movable = location.Movable,
                Active = location.Active,
                SortOrder = location.SortOrder,
                Note = location.Note
            }).ToList()
        };
    }

    /// <summary>
    /// Holds a target file and its full replacement text until the ledgers are saved.
    /// </summary>
    private sealed record SpecimenPatch(string Path, string Json);
}
