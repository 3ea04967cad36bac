/*
 * Plans, previews, executes and reverses bulk changes to specimens' home and current storage
 * locations, where each specimen is a JSON file under the fossils folder that carries a
 * "location_tracking" object. Preview loads the location catalogue, validates the plan and reads
 * every specimen file, or only the selected ones, to build before/after items without writing
 * anything. Execution runs Preview again and re-reads each listed file to confirm its state has
 * not moved. It then edits the in-memory JSON, movement log, stay history and operation log, and
 * hands them all to CommitWithRollback, which tries to restore the earlier state if any write
 * fails. Rollback checks that every specimen recorded by a completed operation still holds its
 * after-state, then records inverse movements and stays as a new operation linked to the original.
 */
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.Licensing;
using CalteMex.Security;
using CalteMex.Storage;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CalteMex.LocationTracking
{
    /// <summary>
    /// Planned, previewable, logged and reversible bulk reorganization of specimen
    /// storage. A dry run never changes the collection.
    /// </summary>
    public sealed class CollectionReorganizationService
    {
        /// <summary>
        /// Used both to serialize patched specimen JSON and to round-trip the catalogue snapshots.
        /// With a null naming policy, property names keep their C# casing, so a snapshot
        /// deserializes back into the same shape it came from.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            PropertyNamingPolicy = null
        };

        private readonly CollectionPaths _paths;
        private readonly CollectionLocationStore _locationStore;
        private readonly LocationMovementStore _movementStore;
        private readonly LocationStayStore _stayStore;
        private readonly CollectionReorganizationStore _operationStore;
        /// <summary>
        /// Resolved once in the constructor, so settings saved after this instance is built are not
        /// seen by it.
        /// </summary>
        private readonly LocationTrackingConfiguration _configuration;

        /// <summary>
        /// All stores share the same collection paths. The settings are loaded and passed through
        /// LocationEditionPolicy.Effective before caching, so the flags checked below are the
        /// effective values, not the raw stored ones.
        /// </summary>
        public CollectionReorganizationService(CollectionPaths paths)
        {
            _paths = paths ?? throw new ArgumentNullException(nameof(paths));
            _locationStore = new CollectionLocationStore(paths);
            _movementStore = new LocationMovementStore(paths);
            _stayStore = new LocationStayStore(paths);
            _operationStore = new CollectionReorganizationStore(paths);
            _configuration = LocationEditionPolicy.Effective(
                new LocationTrackingSettingsStore(paths).Load());
        }

        /// <summary>
        /// Reports problems as errors and warnings on the returned preview rather than throwing,
        /// except for a null plan. Execution later runs this same method again, so what the user
        /// previewed and what gets executed are validated the same way.
        /// </summary>
        public CollectionReorganizationPreview Preview(CollectionReorganizationPlan plan)
        {
            ArgumentNullException.ThrowIfNull(plan);
            // Null collections are replaced on the caller's plan object itself, so every later
            // helper can read Count without a null check. The per-path dictionary is created with
            // a case-insensitive comparer.
            plan.Mappings ??= [];
            plan.SelectedSpecimenPaths ??= [];
            plan.ExplicitDestinationBySpecimenPath ??= new(StringComparer.OrdinalIgnoreCase);

            var preview = new CollectionReorganizationPreview();
            CollectionLocationCatalog catalog;
            try
            {
                // A catalogue load failure becomes a single error, and no specimen file is read
                // after it.
                catalog = _locationStore.Load();
            }
            catch (Exception ex)
            {
                preview.Errors.Add("The collection location catalogue could not be loaded: " + ex.Message);
                return preview;
            }

            // Any plan-level error returns before the specimen folder is scanned, so a bad plan
            // costs no file I/O.
            ValidatePlanAgainstCatalog(plan, catalog, preview);
            if (preview.Errors.Count > 0)
            {
                return preview;
            }

            // A null result means no selection, so the whole collection is scanned. A selection
            // made up only of blank or unresolvable paths also normalizes to null and therefore
            // scans everything.
            var selected = NormalizeSpecimenSelection(plan.SelectedSpecimenPaths);
            // Specimen files are found recursively under the fossils folder. A missing folder
            // yields no files, which leads to the "does not change any" warning below.
            var specimenFiles = Directory.Exists(_paths.FossilsFolder)
                ? Directory.EnumerateFiles(_paths.FossilsFolder, "*.json", SearchOption.AllDirectories)
                : Enumerable.Empty<string>();

            foreach (var path in specimenFiles)
            {
                var fullPath = Path.GetFullPath(path);
                // Selection matching uses full paths with case-insensitive comparison, the same
                // normalization NormalizeSpecimenSelection applied.
                if (selected is not null && !selected.Contains(fullPath))
                {
                    continue;
                }

                // Counts every selected file that was attempted, including those that fail to
                // read, because the missing-file count below depends on it.
                preview.FilesScanned++;
                // Read and parse failures add a warning. Files lacking a tracking object or a
                // usable id return false with no warning, so they are skipped silently.
                if (!TryReadSpecimen(fullPath, out var specimen, out var readWarning))
                {
                    if (!string.IsNullOrWhiteSpace(readWarning)) preview.Warnings.Add(readWarning);
                    continue;
                }

                // BuildPreviewItem can add its own errors and warnings to the preview while
                // deciding the new locations.
                var item = BuildPreviewItem(specimen!, plan, catalog, preview);
                if (item is null)
                {
                    continue;
                }

                // Only specimens whose home or current assignment actually changes are listed.
                // Unchanged files count toward FilesScanned and nothing else.
                if (item.HomeChanged || item.CurrentChanged)
                {
                    preview.Items.Add(item);
                }
            }

            if (selected is not null)
            {
                // Example: 5 selected paths, of which 3 are found under the fossils folder, gives
                // 5 - 3 = 2 and a warning. Selected files that lie outside the fossils folder are
                // counted here as missing.
                var missing = selected.Count - preview.FilesScanned;
                if (missing > 0)
                {
                    preview.Warnings.Add($"{missing} selected specimen file(s) were not found in the active collection.");
                }
            }

            // Counts distinct location ids across old and new home and current of every listed
            // item, unchanged ones included. Example: two specimens with home H moving from A to B
            // give {H, A, B}, so 3.
            preview.LocationsAffected = preview.Items
                .SelectMany(x => new[] { x.OldHomeLocationId, x.NewHomeLocationId, x.OldCurrentLocationId, x.NewCurrentLocationId })
                .Where(x => x.HasValue)
                .Select(x => x!.Value)
                .Distinct()
                .Count();

            if (preview.Items.Count == 0 && preview.Errors.Count == 0)
            {
                preview.Warnings.Add("The proposed reorganization does not change any specimen location assignments.");
            }

            return preview;
        }

        /// <summary>
        /// Only the View right of the basic bulk-move feature is demanded here. The plan builder
        /// can still throw before any preview is produced, for example when the destination is
        /// missing or external or the selection is empty.
        /// </summary>
        public CollectionReorganizationPreview PreviewBasicSelectedMove(
            IEnumerable<string> specimenPaths,
            Guid destinationLocationId,
            DateTimeOffset? performedAt = null,
            string? reason = null)
        {
            EntitlementAuthorization.Demand(CalteMexFeature.BasicBulkLocationMove, EntitlementOperation.View);
            return Preview(BuildBasicSelectedMovePlan(
                specimenPaths,
                destinationLocationId,
                performedAt,
                reason));
        }

        /// <summary>
        /// Demands the Edit right of the basic bulk-move feature and then goes straight to
        /// ExecuteAuthorized, so the mass-reorganization entitlement checked by Execute is not
        /// required on this path.
        /// </summary>
        public ReorganizationExecutionResult ExecuteBasicSelectedMove(
            IEnumerable<string> specimenPaths,
            Guid destinationLocationId,
            DateTimeOffset? performedAt = null,
            string? reason = null)
        {
            EntitlementAuthorization.Demand(CalteMexFeature.BasicBulkLocationMove, EntitlementOperation.Edit);
            return ExecuteAuthorized(BuildBasicSelectedMovePlan(
                specimenPaths,
                destinationLocationId,
                performedAt,
                reason));
        }

        /// <summary>
        /// Unlike Preview, this builder throws on bad input instead of collecting errors. It
        /// produces a plan with no mappings, so destinations come only from the
        /// selected-destination handling in BuildPreviewItem and ResolveMappedDestination.
        /// </summary>
        private CollectionReorganizationPlan BuildBasicSelectedMovePlan(
            IEnumerable<string> specimenPaths,
            Guid destinationLocationId,
            DateTimeOffset? performedAt,
            string? reason)
        {
            if (!_configuration.EnableBulkOperations)
            {
                throw new InvalidOperationException(
                    "Bulk specimen moves are disabled for this collection. " +
                    "Enable them in Location Tracking Mode first.");
            }

            var catalog = _locationStore.Load();
            var destination = CollectionLocationStore.Find(catalog, destinationLocationId);
            if (destination is null)
            {
                throw new InvalidOperationException("The selected destination location does not exist.");
            }

            if (!destination.Active)
            {
                throw new InvalidOperationException("The selected destination location is inactive.");
            }

            // External destinations are refused here whatever AllowExternalLocations says.
            if (string.Equals(destination.Scope, "External", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "Basic bulk moves are limited to internal storage. Use the loan/external-custody " +
                    "workflow for external destinations.");
            }

            // A null sequence is treated as empty. Blank entries are dropped and the rest become
            // full paths de-duplicated case-insensitively; a path that Path.GetFullPath rejects
            // throws out of this method.
            var selected = (specimenPaths ?? [])
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(path => Path.GetFullPath(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (selected.Count == 0)
            {
                throw new InvalidOperationException("Select one or more specimen records first.");
            }

            // Scope is fixed to CurrentLocation, so home assignments are never touched by a basic
            // move. A missing time defaults to the local now.
            return new CollectionReorganizationPlan
            {
                Title = "Bulk specimen location move",
                Reason = string.IsNullOrWhiteSpace(reason)
                    ? "Bulk specimen location move"
                    : reason.Trim(),
                Scope = "CurrentLocation",
                PerformedAt = performedAt ?? DateTimeOffset.Now,
                SelectedSpecimenPaths = selected,
                SelectedDestinationLocationId = destinationLocationId
            };
        }

        /// <summary>
        /// The general entry point for mapping-based plans; it demands the mass-reorganization Edit
        /// right and then shares ExecuteAuthorized with the basic move.
        /// </summary>
        public ReorganizationExecutionResult Execute(CollectionReorganizationPlan plan)
        {
            EntitlementAuthorization.Demand(
                CalteMexFeature.MassCollectionReorganization,
                EntitlementOperation.Edit);
            return ExecuteAuthorized(plan);
        }

        /// <summary>
        /// The order matters: cheap configuration checks, a fresh Preview, re-reading and verifying
        /// each file, in-memory edits, and then one commit. Nothing is written to disk before
        /// CommitWithRollback.
        /// </summary>
        private ReorganizationExecutionResult ExecuteAuthorized(CollectionReorganizationPlan plan)
        {
            ArgumentNullException.ThrowIfNull(plan);

            if (!_configuration.EnableBulkOperations)
            {
                throw new InvalidOperationException(
                    "Bulk location operations are disabled for this collection. " +
                    "Enable them in Location Tracking Mode first.");
            }

            // Allows up to five minutes ahead of the local clock. With now at 10:00, 10:04 passes
            // and 10:06 throws.
            if (plan.PerformedAt > DateTimeOffset.Now.AddMinutes(5))
            {
                throw new InvalidOperationException("The reorganization time cannot be in the future.");
            }
            if (_configuration.RequireMovementReason && string.IsNullOrWhiteSpace(plan.Reason))
            {
                throw new InvalidOperationException(
                    "A movement reason is required for this collection.");
            }

            // The caller's earlier preview is not reused; a new dry run is computed from the
            // current disk state and must allow execution.
            var preview = Preview(plan);
            if (!preview.CanExecute)
            {
                throw new InvalidOperationException(FormatBlockingPreview(preview));
            }

            // Loaded separately from Preview's copy and used for status decisions while the
            // patches are applied.
            var catalog = _locationStore.Load();
            var reorganizationId = Guid.NewGuid();
            var operationCode = _operationStore.CreateNextOperationCode(plan.PerformedAt);
            // Falls back to the operating-system user name when no application session user is
            // set.
            var reorganizedBy = CalteMexSession.CurrentUser?.UserId ?? Environment.UserName;

            var movements = _movementStore.Load();
            var stays = _stayStore.Load();
            // Deep copies taken before any in-memory mutation, so CommitWithRollback can save the
            // untouched state back if a write fails.
            var originalMovements = Snapshot(movements);
            var originalStays = Snapshot(stays);

            var patches = new List<SpecimenPatch>();
            var changes = new List<ReorganizationSpecimenChange>();

            foreach (var item in preview.Items)
            {
                // Each file is read again rather than trusting the preview. The fresh JsonObject
                // is what ApplySpecimenPatch edits, and its text becomes the patch's original
                // JSON.
                if (!TryReadSpecimen(item.SpecimenPath, out var latest, out var error) || latest is null)
                {
                    throw new InvalidOperationException(error ?? "A specimen changed while the reorganization was being prepared.");
                }

                // Any drift in id, home, current or status since the dry run aborts the whole
                // execution. In-memory edits already made for earlier items are discarded, because
                // nothing has been saved yet.
                if (latest.SpecimenId != item.SpecimenId ||
                    latest.HomeLocationId != item.OldHomeLocationId ||
                    latest.CurrentLocationId != item.OldCurrentLocationId ||
                    !string.Equals(latest.Status, item.OldStatus, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException((item.InventoryNumber ?? Path.GetFileName(item.SpecimenPath)) +
                        ": location state changed after the dry run. Run Preview again before executing.");
                }

                // Mutates the specimen's tracking node and appends to the movement and stay
                // catalogues in place.
                var change = ApplySpecimenPatch(latest, item, plan, catalog, movements, stays, reorganizationId, reorganizedBy);
                changes.Add(change);
                // The new text is the whole edited root serialized with the indented options, so
                // the written file takes that formatting.
                patches.Add(new SpecimenPatch(item.SpecimenPath, latest.OriginalJson, latest.Root.ToJsonString(JsonOptions)));
            }

            // The operation log entry holds one change per listed specimen, and Rollback later
            // works only from those changes.
            var operation = new CollectionReorganization
            {
                OperationId = reorganizationId,
                OperationCode = operationCode,
                Title = Clean(plan.Title) ?? "Collection storage reorganization",
                Status = "Completed",
                Scope = NormalizeScope(plan.Scope),
                Reason = Clean(plan.Reason),
                PerformedBy = reorganizedBy,
                PerformedAt = plan.PerformedAt,
                SpecimensAffected = changes.Count,
                LocationsAffected = preview.LocationsAffected,
                Changes = changes
            };

            // Loaded after the specimen edits are prepared and snapshotted before the new entry is
            // appended, so a failed commit restores the log without it.
            var operations = _operationStore.Load();
            var originalOperations = Snapshot(operations);
            operations.Operations.Add(operation);

            CommitWithRollback(movements, stays, operations, patches, originalMovements, originalStays, originalOperations);

            return new ReorganizationExecutionResult
            {
                OperationId = reorganizationId,
                OperationCode = operationCode,
                SpecimensAffected = changes.Count,
                LocationsAffected = preview.LocationsAffected
            };
        }

        /// <summary>
        /// Reverses one completed operation by writing new movements and stays. The original
        /// records are kept, and the operation is only marked as rolled back.
        /// </summary>
        public ReorganizationExecutionResult Rollback(Guid operationId, DateTimeOffset rolledBackAt, string? reason = null)
        {
            EntitlementAuthorization.Demand(
                CalteMexFeature.MassCollectionReorganization,
                EntitlementOperation.Edit);
            if (!_configuration.EnableBulkOperations)
            {
                throw new InvalidOperationException(
                    "Bulk location operations are disabled for this collection.");
            }
            // Uses the same five-minute tolerance as execution.
            if (rolledBackAt > DateTimeOffset.Now.AddMinutes(5))
            {
                throw new InvalidOperationException("The rollback time cannot be in the future.");
            }

            var operations = _operationStore.Load();
            var operation = operations.Operations.FirstOrDefault(x => x.OperationId == operationId)
                ?? throw new InvalidOperationException("The selected reorganization no longer exists.");
            // Only a "Completed" operation with no rollback link qualifies. Rollback entries are
            // stored with status "Rollback", so they cannot themselves be rolled back.
            if (operation.Status != "Completed" || operation.RollbackOperationId is not null)
            {
                throw new InvalidOperationException("Only a completed, not-yet-rolled-back reorganization can be rolled back.");
            }
            // Example: an operation performed at 10:00 cannot be rolled back at 09:59, which keeps
            // the new stays from starting before the ones they close.
            if (rolledBackAt < operation.PerformedAt)
            {
                throw new InvalidOperationException("The rollback time cannot be earlier than the original reorganization.");
            }

            var catalog = _locationStore.Load();
            var validated = new List<(ReorganizationSpecimenChange Change, SpecimenDocument Specimen)>();
            var blockers = new List<string>();
            foreach (var change in operation.Changes)
            {
                // The stored path is relative to the data folder and is resolved again here. The
                // separator is part of the prefix test, so a sibling folder with a longer name,
                // such as "Data2" next to "Data", does not count as inside; a data folder at a
                // drive root already ends in one.
                var path = Path.GetFullPath(Path.Combine(_paths.DataFolder, change.RelativeFilePath));
                // A stored relative path that resolves outside the data folder blocks that
                // specimen instead of being read.
                if (!CollectionDataPathProvider.IsWithinFolder(path, _paths.DataFolder))
                {
                    blockers.Add((change.InventoryNumberSnapshot ?? change.SpecimenId.ToString()) + ": stored file path is outside the active collection.");
                    continue;
                }
                if (!TryReadSpecimen(path, out var specimen, out var error) || specimen is null)
                {
                    blockers.Add(error ?? ((change.InventoryNumberSnapshot ?? change.SpecimenId.ToString()) + ": specimen file cannot be read."));
                    continue;
                }
                // The specimen must still match the recorded after-state exactly. LocationSince is
                // compared only when the current location changed, because a home-only change left
                // it untouched.
                if (specimen.SpecimenId != change.SpecimenId ||
                    specimen.HomeLocationId != change.AfterHomeLocationId ||
                    specimen.CurrentLocationId != change.AfterCurrentLocationId ||
                    !string.Equals(specimen.Status, change.AfterStatus, StringComparison.Ordinal) ||
                    specimen.ExpectedReturnDate != change.AfterExpectedReturnDate ||
                    (change.BeforeCurrentLocationId != change.AfterCurrentLocationId &&
                     specimen.LocationSince != change.AfterLocationSince))
                {
                    blockers.Add((change.InventoryNumberSnapshot ?? change.SpecimenId.ToString()) +
                        ": location changed after the reorganization.");
                    continue;
                }
                validated.Add((change, specimen));
            }
            // Rollback is all-or-nothing: one blocker stops every specimen, and at most the first
            // 20 blockers are listed.
            if (blockers.Count > 0)
            {
                throw new InvalidOperationException("Rollback was blocked because later changes were detected:\r\n\r\n" +
                    string.Join("\r\n", blockers.Take(20)));
            }

            var rollbackId = Guid.NewGuid();
            var rollbackCode = _operationStore.CreateNextOperationCode(rolledBackAt);
            var performedBy = CalteMexSession.CurrentUser?.UserId ?? Environment.UserName;
            var movements = _movementStore.Load();
            var stays = _stayStore.Load();
            var originalMovements = Snapshot(movements);
            var originalStays = Snapshot(stays);
            // Taken before the original operation's status is changed below, so a failed commit
            // puts it back to "Completed".
            var originalOperations = Snapshot(operations);
            var patches = new List<SpecimenPatch>();
            var changes = new List<ReorganizationSpecimenChange>();

            // Each inverse change edits the JSON read during validation, so the patch's original
            // text is exactly what was verified.
            foreach (var (source, latest) in validated)
            {
                var inverse = CreateRollbackChange(latest, source, catalog,
                    movements, stays, rollbackId, rolledBackAt, performedBy, reason);
                changes.Add(inverse);
                patches.Add(new SpecimenPatch(latest.Path, latest.OriginalJson, latest.Root.ToJsonString(JsonOptions)));
            }

            // Changes the loaded log entry in place. It is persisted together with the new
            // rollback entry by the same commit.
            operation.Status = "RolledBack";
            operation.RollbackOperationId = rollbackId;
            var rollback = new CollectionReorganization
            {
                OperationId = rollbackId,
                OperationCode = rollbackCode,
                Title = "Rollback — " + operation.OperationCode,
                Status = "Rollback",
                Scope = operation.Scope,
                Reason = Clean(reason) ?? "Rollback of " + operation.OperationCode,
                PerformedBy = performedBy,
                PerformedAt = rolledBackAt,
                SpecimensAffected = changes.Count,
                LocationsAffected = operation.LocationsAffected,
                SourceOperationId = operation.OperationId,
                Changes = changes
            };
            operations.Operations.Add(rollback);

            // Uses the same commit and restore path as execution.
            CommitWithRollback(movements, stays, operations, patches, originalMovements, originalStays, originalOperations);
            return new ReorganizationExecutionResult
            {
                OperationId = rollbackId,
                OperationCode = rollbackCode,
                SpecimensAffected = changes.Count,
                LocationsAffected = operation.LocationsAffected
            };
        }

        /// <summary>
        /// Saves the three catalogues first and then writes specimen files one at a time, recording
        /// each success. On failure, the files already written are rewritten with their original
        /// text in reverse order and the catalogue snapshots are saved back. Each restore step
        /// swallows its own error so the rest still run, and the first failure is then rethrown
        /// wrapped.
        /// </summary>
        private void CommitWithRollback(
            LocationMovementCatalog movements,
            LocationStayCatalog stays,
            CollectionReorganizationCatalog operations,
            List<SpecimenPatch> patches,
            LocationMovementCatalog originalMovements,
            LocationStayCatalog originalStays,
            CollectionReorganizationCatalog originalOperations)
        {
            var successful = new List<SpecimenPatch>();
            try
            {
                _movementStore.Save(movements);
                _stayStore.Save(stays);
                _operationStore.Save(operations);
                foreach (var patch in patches)
                {
                    SharedJsonFileStore.WriteJsonText(patch.Path, patch.NewJson, true, true);
                    successful.Add(patch);
                }
            }
            catch (Exception ex)
            {
                // Only patches that completed are restored. The write that threw is not in the
                // list, so its file is left as that failed write left it.
                foreach (var patch in successful.AsEnumerable().Reverse())
                {
                    try { SharedJsonFileStore.WriteJsonText(patch.Path, patch.OriginalJson, false, true); }
                    catch { }
                }
                try { _movementStore.Save(originalMovements); } catch { }
                try { _stayStore.Save(originalStays); } catch { }
                try { _operationStore.Save(originalOperations); } catch { }
                throw new InvalidOperationException(
                    "The bulk reorganization could not be committed. CalteMex attempted to restore the previous specimen and audit state.",
                    ex);
            }
        }

        /// <summary>
        /// Edits the specimen's tracking node in place; because that node lives inside Root, the
        /// serialized patch includes the change. A current-location change closes the open stay and
        /// records one movement and a new stay. A home-only change records a separate home
        /// movement, and when both change only the current movement is recorded.
        /// </summary>
        private ReorganizationSpecimenChange ApplySpecimenPatch(
            SpecimenDocument specimen,
            ReorganizationPreviewItem item,
            CollectionReorganizationPlan plan,
            CollectionLocationCatalog catalog,
            LocationMovementCatalog movements,
            LocationStayCatalog stays,
            Guid reorganizationId,
            string reorganizedBy)
        {
            var tracking = specimen.Tracking;
            var changedAt = plan.PerformedAt;
            Guid? movementId = null;

            if (item.CurrentChanged)
            {
                var movementIdentifier = Guid.NewGuid();
                movementId = movementIdentifier;
                // Closes the previous stay at the same instant the new one starts, so the stay
                // history has no gap.
                CloseCurrentStay(stays, specimen, item.OldCurrentPath, changedAt, movementIdentifier);

                // The status is computed against the new current and new home together. Example: a
                // specimen moved onto its new home becomes AtHomeLocation.
                var newStatus = DetermineCurrentConstrainedStatus(
                    item.OldStatus,
                    item.NewCurrentLocationId,
                    item.NewHomeLocationId,
                    catalog);

                var movement = new LocationMovement
                {
                    MovementId = movementIdentifier,
                    SpecimenId = specimen.SpecimenId,
                    InventoryNumberSnapshot = specimen.InventoryNumber,
                    FromLocationId = item.OldCurrentLocationId,
                    ToLocationId = item.NewCurrentLocationId,
                    FromPathSnapshot = item.OldCurrentPath,
                    ToPathSnapshot = item.NewCurrentPath,
                    MovementType = "BulkReorganization",
                    Reason = Clean(plan.Reason) ?? "Collection reorganization",
                    MovedBy = reorganizedBy,
                    MovedAt = changedAt,
                    BulkOperationId = reorganizationId,
                    Note = "Bulk collection reorganization."
                };
                movements.Movements.Add(movement);

                var stay = new LocationStay
                {
                    StayId = Guid.NewGuid(),
                    SpecimenId = specimen.SpecimenId,
                    LocationId = item.NewCurrentLocationId,
                    LocationPathSnapshot = item.NewCurrentPath,
                    StayKind = "Location",
                    Status = newStatus,
                    ArrivedAt = changedAt,
                    ArrivalMovementId = movementIdentifier,
                    Reason = Clean(plan.Reason) ?? "Collection reorganization"
                };
                stays.Stays.Add(stay);

                SetNullableGuid(tracking, "current_location_id", item.NewCurrentLocationId);
                tracking["current_location_path_snapshot"] = item.NewCurrentPath;
                tracking["status"] = newStatus;
                tracking["location_since"] = changedAt.ToString("O");
                tracking["last_movement_id"] = movementIdentifier.ToString();
                // A return date is kept only for Temporary or External statuses and is written as
                // JSON null otherwise.
                if (newStatus is not ("Temporary" or "External"))
                {
                    tracking["expected_return_date"] = null;
                }
            }

            if (item.HomeChanged)
            {
                SetNullableGuid(tracking, "home_location_id", item.NewHomeLocationId);
                tracking["home_location_path_snapshot"] = item.NewHomePath;
                // When the current location also changed, the current movement above already
                // stands for this specimen, and its status was computed with the new home.
                if (!item.CurrentChanged)
                {
                    var homeMovementId = Guid.NewGuid();
                    movementId = homeMovementId;
                    movements.Movements.Add(new LocationMovement
                    {
                        MovementId = homeMovementId,
                        SpecimenId = specimen.SpecimenId,
                        InventoryNumberSnapshot = specimen.InventoryNumber,
                        FromLocationId = item.OldHomeLocationId,
                        ToLocationId = item.NewHomeLocationId,
                        FromPathSnapshot = item.OldHomePath,
                        ToPathSnapshot = item.NewHomePath,
                        MovementType = "HomeReorganization",
                        Reason = Clean(plan.Reason) ?? "Home storage reorganization",
                        MovedBy = reorganizedBy,
                        MovedAt = changedAt,
                        BulkOperationId = reorganizationId,
                        Note = "Home-location assignment changed by bulk reorganization; physical current location was not changed."
                    });
                    tracking["last_movement_id"] = homeMovementId.ToString();
                    // Status is recomputed against the unchanged current location and the new
                    // home. Example: a specimen sitting on shelf S with home H is
                    // LocatedElsewhere, and remapping its home to S makes it AtHomeLocation.
                    var status = DetermineCurrentConstrainedStatus(
                        item.OldStatus,
                        item.OldCurrentLocationId,
                        item.NewHomeLocationId,
                        catalog);
                    tracking["status"] = status;
                }
            }

            // AfterStatus and AfterExpectedReturnDate are read back from the edited node, so the
            // log records what was actually written. The path is stored relative to the data
            // folder, and Rollback resolves it against that folder again.
            return new ReorganizationSpecimenChange
            {
                SpecimenId = specimen.SpecimenId,
                InventoryNumberSnapshot = specimen.InventoryNumber,
                RelativeFilePath = Path.GetRelativePath(_paths.DataFolder, specimen.Path),
                BeforeHomeLocationId = item.OldHomeLocationId,
                AfterHomeLocationId = item.NewHomeLocationId,
                BeforeCurrentLocationId = item.OldCurrentLocationId,
                AfterCurrentLocationId = item.NewCurrentLocationId,
                BeforeStatus = item.OldStatus,
                AfterStatus = ReadString(tracking, "status"),
                BeforeHomePath = item.OldHomePath,
                AfterHomePath = item.NewHomePath,
                BeforeCurrentPath = item.OldCurrentPath,
                AfterCurrentPath = item.NewCurrentPath,
                BeforeLocationSince = specimen.LocationSince,
                AfterLocationSince = item.CurrentChanged ? changedAt : specimen.LocationSince,
                BeforeExpectedReturnDate = specimen.ExpectedReturnDate,
                AfterExpectedReturnDate = ReadDate(tracking, "expected_return_date"),
                MovementId = movementId
            };
        }

        /// <summary>
        /// Which sides to reverse is derived by comparing the recorded before and after ids.
        /// Location paths are resolved from the current catalogue, falling back to the recorded
        /// text, so renamed locations show their present names.
        /// </summary>
        private ReorganizationSpecimenChange CreateRollbackChange(
            SpecimenDocument specimen,
            ReorganizationSpecimenChange change,
            CollectionLocationCatalog catalog,
            LocationMovementCatalog movements,
            LocationStayCatalog stays,
            Guid rollbackId,
            DateTimeOffset rolledBackAt,
            string performedBy,
            string? reason)
        {
            var tracking = specimen.Tracking;
            var currentChanged = change.BeforeCurrentLocationId != change.AfterCurrentLocationId;
            var homeChanged = change.BeforeHomeLocationId != change.AfterHomeLocationId;
            Guid? movementId = null;

            if (currentChanged)
            {
                var movementIdentifier = Guid.NewGuid();
                movementId = movementIdentifier;
                var fromPath = ResolvePath(catalog, change.AfterCurrentLocationId, change.AfterCurrentPath);
                var toPath = ResolvePath(catalog, change.BeforeCurrentLocationId, change.BeforeCurrentPath);
                // Closes the stay opened by the original operation, or reconstructs one from
                // location_since if no open stay exists.
                CloseCurrentStay(stays, specimen, fromPath, rolledBackAt, movementIdentifier);

                movements.Movements.Add(new LocationMovement
                {
                    MovementId = movementIdentifier,
                    SpecimenId = specimen.SpecimenId,
                    InventoryNumberSnapshot = specimen.InventoryNumber,
                    FromLocationId = change.AfterCurrentLocationId,
                    ToLocationId = change.BeforeCurrentLocationId,
                    FromPathSnapshot = fromPath,
                    ToPathSnapshot = toPath,
                    MovementType = "ReorganizationRollback",
                    Reason = Clean(reason) ?? "Rollback of collection reorganization",
                    MovedBy = performedBy,
                    MovedAt = rolledBackAt,
                    BulkOperationId = rollbackId,
                    RollbackOfMovementId = change.MovementId,
                    Note = "Reverses a previous bulk reorganization."
                });
                // The restored stay reuses the status the specimen had before the original
                // operation.
                stays.Stays.Add(new LocationStay
                {
                    StayId = Guid.NewGuid(),
                    SpecimenId = specimen.SpecimenId,
                    LocationId = change.BeforeCurrentLocationId,
                    LocationPathSnapshot = toPath,
                    StayKind = "Location",
                    Status = change.BeforeStatus,
                    ArrivedAt = rolledBackAt,
                    ArrivalMovementId = movementIdentifier,
                    Reason = Clean(reason) ?? "Rollback of collection reorganization"
                });
                SetNullableGuid(tracking, "current_location_id", change.BeforeCurrentLocationId);
                tracking["current_location_path_snapshot"] = toPath;
                tracking["location_since"] = rolledBackAt.ToString("O");
                tracking["last_movement_id"] = movementIdentifier.ToString();
            }

            if (homeChanged)
            {
                var homePath = ResolvePath(catalog, change.BeforeHomeLocationId, change.BeforeHomePath);
                SetNullableGuid(tracking, "home_location_id", change.BeforeHomeLocationId);
                tracking["home_location_path_snapshot"] = homePath;
                // As in ApplySpecimenPatch, a separate home movement is recorded only when the
                // current location is not also being reversed.
                if (!currentChanged)
                {
                    var homeMovementId = Guid.NewGuid();
                    movementId = homeMovementId;
                    movements.Movements.Add(new LocationMovement
                    {
                        MovementId = homeMovementId,
                        SpecimenId = specimen.SpecimenId,
                        InventoryNumberSnapshot = specimen.InventoryNumber,
                        FromLocationId = change.AfterHomeLocationId,
                        ToLocationId = change.BeforeHomeLocationId,
                        FromPathSnapshot = change.AfterHomePath,
                        ToPathSnapshot = homePath,
                        MovementType = "ReorganizationRollback",
                        Reason = Clean(reason) ?? "Rollback of home storage reorganization",
                        MovedBy = performedBy,
                        MovedAt = rolledBackAt,
                        BulkOperationId = rollbackId,
                        RollbackOfMovementId = change.MovementId,
                        Note = "Restores a home-location assignment changed by bulk reorganization."
                    });
                    tracking["last_movement_id"] = homeMovementId.ToString();
                }
            }

            // The pre-operation status is restored as recorded. The computed status is used only
            // when no before status was stored.
            tracking["status"] = change.BeforeStatus ??
                DetermineOrdinaryStatus(change.BeforeCurrentLocationId, change.BeforeHomeLocationId, catalog, null);
            // A null before-date writes JSON null, which clears any date set since.
            tracking["expected_return_date"] = change.BeforeExpectedReturnDate?.ToString("O");

            // Mirrors the original change with before and after swapped. The before location-since
            // is read from the file, which the validation step proved equal to the original after
            // value.
            return new ReorganizationSpecimenChange
            {
                SpecimenId = specimen.SpecimenId,
                InventoryNumberSnapshot = specimen.InventoryNumber,
                RelativeFilePath = Path.GetRelativePath(_paths.DataFolder, specimen.Path),
                BeforeHomeLocationId = change.AfterHomeLocationId,
                AfterHomeLocationId = change.BeforeHomeLocationId,
                BeforeCurrentLocationId = change.AfterCurrentLocationId,
                AfterCurrentLocationId = change.BeforeCurrentLocationId,
                BeforeStatus = change.AfterStatus,
                AfterStatus = change.BeforeStatus,
                BeforeHomePath = change.AfterHomePath,
                AfterHomePath = change.BeforeHomePath,
                BeforeCurrentPath = change.AfterCurrentPath,
                AfterCurrentPath = change.BeforeCurrentPath,
                BeforeLocationSince = specimen.LocationSince,
                AfterLocationSince = currentChanged ? rolledBackAt : specimen.LocationSince,
                BeforeExpectedReturnDate = change.AfterExpectedReturnDate,
                AfterExpectedReturnDate = change.BeforeExpectedReturnDate,
                MovementId = movementId
            };
        }

        /// <summary>
        /// Decides the new locations for one specimen in two passes. The first pass applies mapping
        /// results according to scope. The second pass, used only when the plan has a selection,
        /// lets a per-file or plan-wide destination override them. Errors and warnings go onto the
        /// shared preview, and the item is returned even when errors were added.
        /// </summary>
        private ReorganizationPreviewItem? BuildPreviewItem(
            SpecimenDocument specimen,
            CollectionReorganizationPlan plan,
            CollectionLocationCatalog catalog,
            CollectionReorganizationPreview preview)
        {
            var scope = NormalizeScope(plan.Scope);
            // NormalizeScope maps anything unrecognized to CurrentLocation, so exactly one or both
            // flags are true.
            var changeHome = scope is "HomeLocation" or "Both";
            var changeCurrent = scope is "CurrentLocation" or "Both";
            var oldHome = specimen.HomeLocationId;
            var oldCurrent = specimen.CurrentLocationId;
            var oldHomePath = ResolvePath(catalog, specimen.HomeLocationId, specimen.HomePathSnapshot);
            var oldCurrentPath = ResolveSpecimenCurrentPath(specimen, catalog);
            var newHome = oldHome;
            var newCurrent = oldCurrent;
            // Home is remapped only when the specimen has a home id; an unassigned home stays
            // unassigned.
            if (changeHome && specimen.HomeLocationId is Guid sourceHome)
            {
                newHome = ResolveMappedDestination(
                    sourceHome,
                    specimen.Path,
                    plan,
                    catalog,
                    preview);
            }

            // A specimen on an active loan keeps its current location, but its home can still
            // change in this same call.
            if (changeCurrent && specimen.ActiveLoanId is Guid)
            {
                preview.Warnings.Add(FileName(specimen) + ": current location was not changed because the specimen is linked to an active loan. Home storage can still be reorganized.");
            }
            else if (changeCurrent)
            {
                // Transit and unknown states have no catalogue location to remap, and a null
                // current id is likewise skipped.
                if (!string.Equals(specimen.Status, "InTransit", StringComparison.Ordinal) &&
                    !string.Equals(specimen.Status, "Unknown", StringComparison.Ordinal) &&
                    specimen.CurrentLocationId is Guid sourceCurrent)
                {
                    // Example: a current stay that began at 14:00 and a plan dated 13:00 give an
                    // error, because the new stay would start before the old one.
                    if (specimen.LocationSince is DateTimeOffset currentSince && plan.PerformedAt < currentSince)
                    {
                        preview.Errors.Add(FileName(specimen) + ": reorganization time is earlier than the specimen's current location stay. Choose a later effective time.");
                    }

                    var mappedCurrent = ResolveMappedDestination(
                        sourceCurrent,
                        specimen.Path,
                        plan,
                        catalog,
                        preview);
                    if (mappedCurrent is Guid candidateCurrent && candidateCurrent != specimen.CurrentLocationId)
                    {
                        var oldNode = CollectionLocationStore.Find(catalog, specimen.CurrentLocationId);
                        var newNode = CollectionLocationStore.Find(catalog, mappedCurrent);
                        // The scope comparison runs only when both locations are found in the
                        // catalogue; if either is missing, the mapped destination is accepted.
                        if (oldNode is not null && newNode is not null && !string.Equals(oldNode.Scope, newNode.Scope, StringComparison.OrdinalIgnoreCase))
                        {
                            preview.Errors.Add(FileName(specimen) + ": a bulk reorganization cannot cross Internal/External custody scopes. Use the loan/movement workflow instead.");
                        }
                        else
                        {
                            newCurrent = mappedCurrent;
                        }
                    }
                }
                else if (plan.SelectedSpecimenPaths.Count > 0)
                {
                    preview.Warnings.Add(FileName(specimen) + ": current location is not a physical catalogue location and was skipped.");
                }
            }

            // A per-file destination wins over the plan-wide one.
            var effectiveCurrent = SelectedDestinationLocationId(plan, specimen.Path);
            var requestedCurrent = effectiveCurrent ?? plan.SelectedDestinationLocationId;
            if (plan.SelectedSpecimenPaths.Count > 0 &&
                requestedCurrent is Guid selectedDestination)
            {
                // Repeats the first pass's eligibility rules for the current location. If either
                // node is missing from the catalogue, neither branch runs and the current value
                // from the first pass stands.
                if (changeCurrent &&
                    specimen.CurrentLocationId is not null &&
                    specimen.ActiveLoanId is null &&
                    specimen.Status != "InTransit" &&
                    specimen.Status != "Unknown")
                {
                    var sourceNode = CollectionLocationStore.Find(catalog, specimen.CurrentLocationId);
                    var destinationNode = CollectionLocationStore.Find(catalog, selectedDestination);
                    if (sourceNode is not null && destinationNode is not null &&
                        string.Equals(sourceNode.Scope, destinationNode.Scope, StringComparison.OrdinalIgnoreCase))
                    {
                        newCurrent = selectedDestination;
                    }
                    else if (sourceNode is not null && destinationNode is not null)
                    {
                        preview.Errors.Add(FileName(specimen) +
                            ": selected bulk move would cross Internal/External custody scopes.");
                    }
                }
                // The home location takes the selected destination without a scope comparison.
                if (changeHome)
                {
                    newHome = selectedDestination;
                }
            }

            // When the catalogue gives no display path for the new id, the old path text is
            // carried over.
            var newHomePath = ResolvePath(catalog, newHome, oldHomePath);
            var newCurrentPath = ResolvePath(catalog, newCurrent, oldCurrentPath);
            return new ReorganizationPreviewItem
            {
                SpecimenPath = specimen.Path,
                SpecimenId = specimen.SpecimenId,
                InventoryNumber = specimen.InventoryNumber,
                OldHomeLocationId = specimen.HomeLocationId,
                NewHomeLocationId = newHome,
                OldCurrentLocationId = specimen.CurrentLocationId,
                NewCurrentLocationId = newCurrent,
                OldHomePath = oldHomePath,
                NewHomePath = newHomePath,
                OldCurrentPath = oldCurrentPath,
                NewCurrentPath = newCurrentPath,
                OldStatus = specimen.Status
            };
        }

        /// <summary>
        /// A plan with a selection and a plan-wide destination returns that destination directly
        /// and ignores mappings. Otherwise it picks the deepest matching mapping, or returns the
        /// original id unchanged when nothing matches.
        /// </summary>
        private Guid? ResolveMappedDestination(
            Guid originalLocationId,
            string specimenPath,
            CollectionReorganizationPlan plan,
            CollectionLocationCatalog catalog,
            CollectionReorganizationPreview preview)
        {
            if (plan.SelectedSpecimenPaths.Count > 0 &&
                plan.SelectedDestinationLocationId is not null)
            {
                return plan.SelectedDestinationLocationId;
            }

            // A mapping matches on its exact source, or on any ancestor source when
            // IncludeDescendants is set. Example: mappings for Room (depth 0, with descendants)
            // and Cabinet 3 (depth 1) both match Drawer 3.2, and Cabinet 3 wins because it is
            // deeper.
            var candidates = plan.Mappings
                .Where(m => m.SourceLocationId == originalLocationId ||
                            (m.IncludeDescendants &&
                             CollectionLocationStore.IsDescendantOf(catalog, originalLocationId, m.SourceLocationId)))
                .OrderByDescending(m => CalculateDepth(catalog, m.SourceLocationId))
                .ToList();
            if (candidates.Count == 0)
            {
                return originalLocationId;
            }

            var selected = candidates[0];
            // Without hierarchy preservation every matched location collapses onto the destination
            // itself. An exact source match also goes straight to the destination.
            if (!selected.PreserveRelativeHierarchy || selected.SourceLocationId == originalLocationId)
            {
                return selected.DestinationLocationId;
            }

            var mapped = MapRelativeLocation(
                catalog,
                selected.SourceLocationId,
                selected.DestinationLocationId,
                originalLocationId);
            if (mapped is null)
            {
                // A missing counterpart leaves that assignment unchanged and raises only a
                // warning, not an error.
                preview.Warnings.Add(Path.GetFileName(specimenPath) + ": relative destination hierarchy is missing; this specimen was skipped for that assignment.");
                return originalLocationId;
            }
            return mapped;
        }

        /// <summary>
        /// Walks up from the original location to the source root, collecting the levels in
        /// between. It then descends from the destination root, matching each level by Code
        /// case-insensitively, or else by Name and Type together. Example: Box B5 in Drawer D2
        /// under source Cabinet A gives the chain [D2, B5], resolved as child D2 of the destination
        /// and then its child B5. Null is returned if the root is never reached or a level has no
        /// counterpart.
        /// </summary>
        private static Guid? MapRelativeLocation(
            CollectionLocationCatalog catalog,
            Guid sourceRoot,
            Guid destinationRoot,
            Guid originalLocationId)
        {
            var chain = new List<CollectionLocation>();
            var cursor = CollectionLocationStore.Find(catalog, originalLocationId);
            var visited = new HashSet<Guid>();
            // The visited set stops the walk if parent links form a cycle.
            while (cursor is not null && cursor.Id != sourceRoot && visited.Add(cursor.Id))
            {
                chain.Add(cursor);
                cursor = CollectionLocationStore.Find(catalog, cursor.ParentId);
            }
            if (cursor is null || cursor.Id != sourceRoot)
            {
                return null;
            }

            chain.Reverse();
            var currentDestination = destinationRoot;
            foreach (var sourceNode in chain)
            {
                var mapped = CollectionLocationStore.GetChildren(
                        catalog,
                        currentDestination,
                        false)
                    .FirstOrDefault(child =>
                        string.Equals(child.Code, sourceNode.Code, StringComparison.OrdinalIgnoreCase)) ??
                    CollectionLocationStore.GetChildren(
                        catalog,
                        currentDestination,
                        false)
                    .FirstOrDefault(child =>
                        string.Equals(child.Name, sourceNode.Name, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(child.Type, sourceNode.Type, StringComparison.OrdinalIgnoreCase));
                if (mapped is null)
                {
                    return null;
                }
                currentDestination = mapped.Id;
            }
            return currentDestination;
        }

        /// <summary>
        /// Counts parent hops up to a root, so a root is 0. An unknown id gives 0, and a parent id
        /// missing from the catalogue still counts as one hop before the walk stops.
        /// </summary>
        private static int CalculateDepth(CollectionLocationCatalog catalog, Guid locationId)
        {
            var depth = 0;
            var node = CollectionLocationStore.Find(catalog, locationId);
            var visited = new HashSet<Guid>();
            while (node?.ParentId is Guid parent && visited.Add(node.Id))
            {
                depth++;
                node = CollectionLocationStore.Find(catalog, parent);
            }
            return depth;
        }

        /// <summary>
        /// Plan-level checks that need no specimen files. Selection mode validates only the
        /// destinations and returns early, so mapping rules are never applied to it. Mapping mode
        /// needs at least one mapping and checks duplicates, existence, activity, the external
        /// setting and custody scope.
        /// </summary>
        private void ValidatePlanAgainstCatalog(
            CollectionReorganizationPlan plan,
            CollectionLocationCatalog catalog,
            CollectionReorganizationPreview preview)
        {
            var requestedScope = NormalizeScope(plan.Scope);
            // Compared ordinally against the normalized value; a null or blank scope silently
            // means CurrentLocation.
            if (requestedScope != plan.Scope && !string.IsNullOrWhiteSpace(plan.Scope))
            {
                preview.Warnings.Add("Unknown reorganization scope was interpreted as Current Location.");
            }
            if (plan.PerformedAt > DateTimeOffset.Now.AddMinutes(5))
            {
                preview.Errors.Add("The reorganization time cannot be in the future.");
            }
            if (_configuration.RequireMovementReason &&
                string.IsNullOrWhiteSpace(plan.Reason))
            {
                preview.Errors.Add(
                    "A movement reason is required for this collection.");
            }
            if (!_configuration.EnableBulkOperations)
            {
                preview.Errors.Add(
                    "Bulk location operations are disabled for this collection's Location Tracking Mode.");
            }

            // Selected specimens use their manual destination(s) and bypass the
            // location mappings.
            if (plan.SelectedSpecimenPaths.Count > 0 &&
                (plan.SelectedDestinationLocationId.HasValue ||
                 plan.ExplicitDestinationBySpecimenPath.Count > 0))
            {
                // A set, so a destination shared by many files is checked and reported once.
                var destinations = new HashSet<Guid>();
                if (plan.SelectedDestinationLocationId is Guid globalDestination)
                {
                    destinations.Add(globalDestination);
                }
                foreach (var destination in plan.ExplicitDestinationBySpecimenPath.Values)
                {
                    destinations.Add(destination);
                }

                foreach (var destinationId in destinations)
                {
                    var destination = CollectionLocationStore.Find(catalog, destinationId);
                    if (destination is null || !destination.Active)
                    {
                        preview.Errors.Add(
                            "A selected bulk-move destination does not exist or is inactive.");
                    }
                    else if (string.Equals(
                             destination.Scope,
                             "External",
                             StringComparison.OrdinalIgnoreCase) &&
                             !_configuration.AllowExternalLocations)
                    {
                        preview.Errors.Add(
                            "External destinations are disabled for this collection's Location Tracking Mode.");
                    }
                }

                return;
            }

            if (plan.Mappings.Count == 0)
            {
                preview.Errors.Add("Add at least one old → new location mapping.");
                return;
            }

            // Example: two mappings from Cabinet A produce one error naming Cabinet A, since
            // ResolveMappedDestination could not choose between them.
            foreach (var duplicate in plan.Mappings
                .GroupBy(m => m.SourceLocationId)
                .Where(g => g.Count() > 1))
            {
                var node = CollectionLocationStore.Find(catalog, duplicate.Key);
                preview.Errors.Add("Source location '" + (node?.Name ?? duplicate.Key.ToString()) +
                    "' is mapped more than once. Remove the ambiguous duplicate mapping.");
            }

            // Every mapping is checked, so several problems can be reported together for the user
            // to fix in one pass.
            foreach (var mapping in plan.Mappings)
            {
                var source = CollectionLocationStore.Find(catalog, mapping.SourceLocationId);
                var destination = CollectionLocationStore.Find(catalog, mapping.DestinationLocationId);
                if (source is null)
                {
                    preview.Errors.Add("One source location no longer exists.");
                }
                if (destination is null)
                {
                    preview.Errors.Add("One destination location no longer exists.");
                }
                else if (!destination.Active)
                {
                    preview.Errors.Add("Destination '" + destination.Name + "' is inactive.");
                }
                else if (string.Equals(destination.Scope, "External", StringComparison.OrdinalIgnoreCase) &&
                         !_configuration.AllowExternalLocations)
                {
                    preview.Errors.Add("Destination '" + destination.Name + "' is external, but external locations are disabled for this collection.");
                }

                // Skipped only when scope is HomeLocation; scopes Both and CurrentLocation require
                // source and destination to share a custody scope.
                if (source is not null && destination is not null &&
                    scopeCheckNeeded(requestedScope) &&
                    !string.Equals(source.Scope, destination.Scope, StringComparison.OrdinalIgnoreCase))
                {
                    preview.Errors.Add("Mapping '" + source.Name + "' → '" + destination.Name +
                        "' crosses Internal/External custody scopes. Use the specimen loan/movement workflow instead.");
                }
                // A self-mapping is only warned about; ResolveMappedDestination returns the same
                // id, so the specimen does not appear as changed.
                if (source is not null && destination is not null && source.Id == destination.Id)
                {
                    preview.Warnings.Add("Mapping '" + source.Name + "' points to itself and will have no effect.");
                }
            }

            static bool scopeCheckNeeded(string scope) => scope != "HomeLocation";
        }

        /// <summary>
        /// Keys may be stored in any spelling of the path, so each key is normalized and compared
        /// instead of doing a direct dictionary lookup. Paths that cannot be normalized are
        /// compared as given, and the first match wins.
        /// </summary>
        private static Guid? SelectedDestinationLocationId(
            CollectionReorganizationPlan plan,
            string specimenPath)
        {
            if (plan.ExplicitDestinationBySpecimenPath.Count == 0)
            {
                return null;
            }
            string normalized;
            try
            {
                normalized = Path.GetFullPath(specimenPath);
            }
            catch
            {
                normalized = specimenPath;
            }
            foreach (var item in plan.ExplicitDestinationBySpecimenPath)
            {
                var path = item.Key;
                var destination = item.Value;
                string candidate;
                try { candidate = Path.GetFullPath(path); }
                catch { candidate = path; }
                if (string.Equals(normalized, candidate, StringComparison.OrdinalIgnoreCase))
                {
                    return destination;
                }
            }
            return null;
        }

        /// <summary>
        /// Case-insensitive; null, blank and unknown values all become CurrentLocation.
        /// </summary>
        private static string NormalizeScope(string? scope)
        {
            if (string.Equals(scope, "HomeLocation", StringComparison.OrdinalIgnoreCase))
                return "HomeLocation";
            if (string.Equals(scope, "Both", StringComparison.OrdinalIgnoreCase))
                return "Both";
            return "CurrentLocation";
        }

        /// <summary>
        /// Keeps special statuses where the new position allows it. Being at home wins first,
        /// Temporary is always kept, and External is kept only if the new location is itself
        /// external. Everything else goes through DetermineOrdinaryStatus, with the old status as
        /// fallback for a null location.
        /// </summary>
        private static string DetermineCurrentConstrainedStatus(
            string? oldStatus,
            Guid? currentLocationId,
            Guid? homeLocationId,
            CollectionLocationCatalog catalog)
        {
            if (currentLocationId is not null && currentLocationId == homeLocationId)
            {
                return "AtHomeLocation";
            }
            if (string.Equals(oldStatus, "Temporary", StringComparison.Ordinal))
            {
                return "Temporary";
            }
            if (string.Equals(oldStatus, "External", StringComparison.Ordinal))
            {
                var node = CollectionLocationStore.Find(catalog, currentLocationId);
                if (node is not null && string.Equals(node.Scope, "External", StringComparison.OrdinalIgnoreCase))
                {
                    return "External";
                }
            }
            return DetermineOrdinaryStatus(currentLocationId, homeLocationId, catalog, oldStatus);
        }

        /// <summary>
        /// Example: a current location on the home id gives AtHomeLocation, an external node gives
        /// External, and any other internal node gives LocatedElsewhere. A null current location
        /// returns the fallback, or "Unassigned".
        /// </summary>
        private static string DetermineOrdinaryStatus(
            Guid? currentLocationId,
            Guid? homeLocationId,
            CollectionLocationCatalog catalog,
            string? fallback = null)
        {
            if (currentLocationId is null)
            {
                return fallback ?? "Unassigned";
            }
            if (homeLocationId is not null && currentLocationId == homeLocationId)
            {
                return "AtHomeLocation";
            }
            var node = CollectionLocationStore.Find(catalog, currentLocationId);
            if (node is not null && string.Equals(node.Scope, "External", StringComparison.OrdinalIgnoreCase))
            {
                return "External";
            }
            return "LocatedElsewhere";
        }

        /// <summary>
        /// These statuses have no meaningful catalogue path, so fixed display text is used instead
        /// of the stored snapshot.
        /// </summary>
        private static string ResolveSpecimenCurrentPath(SpecimenDocument specimen, CollectionLocationCatalog catalog)
        {
            if (specimen.Status == "InTransit")
            {
                return "In Transit";
            }
            if (specimen.Status == "Unknown")
            {
                return "Location Unknown";
            }
            return ResolvePath(catalog, specimen.CurrentLocationId, specimen.CurrentPathSnapshot);
        }

        /// <summary>
        /// Prefers the live catalogue path joined with " › ". Blank output falls back to the stored
        /// snapshot, then to an empty string.
        /// </summary>
        private static string ResolvePath(CollectionLocationCatalog catalog, Guid? locationId, string? snapshot)
        {
            var display = CollectionLocationStore.GetDisplayPath(catalog, locationId, " › ");
            return string.IsNullOrWhiteSpace(display) ? snapshot ?? string.Empty : display;
        }

        /// <summary>
        /// Closes the newest open stay for the specimen. If none is open but location_since is
        /// known, it adds an already-closed stay reconstructed from the file. With neither, nothing
        /// is recorded.
        /// </summary>
        private static void CloseCurrentStay(
            LocationStayCatalog stays,
            SpecimenDocument specimen,
            string oldPath,
            DateTimeOffset changedAt,
            Guid movementId)
        {
            var open = stays.Stays
                .Where(s => s.SpecimenId == specimen.SpecimenId && s.DepartedAt is null)
                .OrderByDescending(s => s.ArrivedAt)
                .FirstOrDefault();
            if (open is not null)
            {
                // The departure is clamped so a stay never ends before it began. Example: arrived
                // 10:00 with a change at 09:30 departs at 10:00.
                open.DepartedAt = changedAt < open.ArrivedAt ? open.ArrivedAt : changedAt;
                open.DepartureMovementId = movementId;
                return;
            }

            // Compatibility with specimens assigned before the history table
            // existed: close a reconstructed implicit stay.
            if (specimen.LocationSince is null)
            {
                return;
            }
            stays.Stays.Add(new LocationStay
            {
                StayId = Guid.NewGuid(),
                SpecimenId = specimen.SpecimenId,
                LocationId = specimen.CurrentLocationId,
                LocationPathSnapshot = oldPath,
                StayKind = "Location",
                Status = specimen.Status,
                ArrivedAt = specimen.LocationSince.Value,
                DepartedAt = changedAt < specimen.LocationSince.Value ? specimen.LocationSince.Value : changedAt,
                DepartureMovementId = movementId,
                Reason = "Imported from specimen location state"
            });
        }

        /// <summary>
        /// Returns null for null input or when no entry yields a full path, which callers treat as
        /// no selection. Entries that Path.GetFullPath rejects are dropped silently.
        /// </summary>
        private static HashSet<string>? NormalizeSpecimenSelection(IEnumerable<string>? paths)
        {
            if (paths is null) return null;
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in paths.Where(p => !string.IsNullOrWhiteSpace(p)))
            {
                try { result.Add(Path.GetFullPath(path)); }
                catch { }
            }
            return result.Count == 0 ? null : result;
        }

        /// <summary>
        /// Only read and parse failures produce a warning. A document that is not an object, or has
        /// no tracking object or no non-empty unique_id, returns false with a null warning. Missing
        /// fields default to the file name for the inventory number and "Unassigned" for the
        /// status.
        /// </summary>
        private static bool TryReadSpecimen(string path, out SpecimenDocument? specimen, out string? warning)
        {
            specimen = null;
            warning = null;
            string json;
            try
            {
                json = SharedJsonFileStore.ReadText(path, true);
            }
            catch (Exception ex)
            {
                warning = Path.GetFileName(path) + ": could not be read (" + ex.Message + ").";
                return false;
            }

            JsonNode? node;
            try { node = JsonNode.Parse(json); }
            catch { warning = Path.GetFileName(path) + ": invalid JSON; skipped."; return false; }
            if (node is not JsonObject root)
            {
                return false;
            }

            var identity = root["record_identity"] as JsonObject;
            var tracking = root["location_tracking"] as JsonObject;
            var specimenId = ReadGuid(identity, "unique_id");
            // The tracking object must exist, because every later edit writes into this same node.
            if (tracking is null || specimenId is null || specimenId.Value == Guid.Empty)
            {
                return false;
            }

            specimen = new SpecimenDocument(
                path,
                json,
                root,
                tracking,
                specimenId.Value,
                ReadString(identity, "inventory_number") ?? Path.GetFileNameWithoutExtension(path),
                ReadGuid(tracking, "home_location_id"),
                ReadGuid(tracking, "current_location_id"),
                ReadString(tracking, "status") ?? "Unassigned",
                ReadDate(tracking, "location_since"),
                ReadString(tracking, "home_location_path_snapshot"),
                ReadString(tracking, "current_location_path_snapshot"),
                ReadGuid(tracking, "active_loan_id"),
                ReadDate(tracking, "expected_return_date"));
            return true;
        }

        /// <summary>
        /// Unparseable, missing and empty-GUID values all come back as null, so an all-zero id
        /// counts as unassigned.
        /// </summary>
        private static Guid? ReadGuid(JsonObject? obj, string name)
        {
            return Guid.TryParse(ReadString(obj, name), out var value) && value != Guid.Empty ? value : null;
        }

        /// <summary>
        /// Missing keys and JSON null give null. A non-string value such as a number makes GetValue
        /// throw, and the catch returns its JSON text instead.
        /// </summary>
        private static string? ReadString(JsonObject? obj, string name)
        {
            if (obj is null || obj[name] is null) return null;
            try { return obj[name]!.GetValue<string?>(); }
            catch { return obj[name]!.ToString(); }
        }

        /// <summary>
        /// Parsing uses the current culture; the values this service writes use the round-trip "O"
        /// format.
        /// </summary>
        private static DateTimeOffset? ReadDate(JsonObject obj, string name)
        {
            return DateTimeOffset.TryParse(ReadString(obj, name), out var value) ? value : null;
        }

        /// <summary>
        /// A null id writes an explicit JSON null instead of removing the key, so the field stays
        /// present in the file.
        /// </summary>
        private static void SetNullableGuid(JsonObject obj, string name, Guid? value)
        {
            obj[name] = value is null ? null : JsonValue.Create(value.Value.ToString());
        }

        /// <summary>
        /// Used to label messages. It is usually the inventory number, because TryReadSpecimen
        /// already falls back to the file name for it.
        /// </summary>
        private static string FileName(SpecimenDocument specimen)
        {
            return !string.IsNullOrWhiteSpace(specimen.InventoryNumber)
                ? specimen.InventoryNumber!
                : Path.GetFileName(specimen.Path);
        }

        private static string? Clean(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Lists errors when there are any, otherwise the warnings, capped at 20 lines.
        /// </summary>
        private static string FormatBlockingPreview(CollectionReorganizationPreview preview)
        {
            var lines = preview.Errors.Count > 0 ? preview.Errors : preview.Warnings;
            return "The reorganization cannot be executed:\r\n\r\n" + string.Join("\r\n", lines.Take(20));
        }

        /// <summary>
        /// A deep copy made by serializing and deserializing with the shared options, so the type
        /// must round-trip through System.Text.Json. A null result throws.
        /// </summary>
        private static T Snapshot<T>(T value) where T : class
        {
            return JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, JsonOptions), JsonOptions)
                ?? throw new InvalidOperationException("Could not create an in-memory transaction snapshot.");
        }

        private sealed record SpecimenPatch(string Path, string OriginalJson, string NewJson);

        /// <summary>
        /// Tracking is a node inside Root, so edits to it show up when Root is serialized. The
        /// scalar members are values read at load time and do not follow later edits.
        /// </summary>
        private sealed record SpecimenDocument(
            string Path,
            string OriginalJson,
            JsonObject Root,
            JsonObject Tracking,
            Guid SpecimenId,
            string? InventoryNumber,
            Guid? HomeLocationId,
            Guid? CurrentLocationId,
            string Status,
            DateTimeOffset? LocationSince,
            string? HomePathSnapshot,
            string? CurrentPathSnapshot,
            Guid? ActiveLoanId,
            DateTimeOffset? ExpectedReturnDate);
    }
}
