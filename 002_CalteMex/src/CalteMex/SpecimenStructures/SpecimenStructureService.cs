/*
 * Keeps a cached index of the specimen JSON files under the active collection folder and manages
 * parent–child links between those records. GetIndex scans every *.json file beneath the folder,
 * reads a few fields from each into SpecimenStructureRecordInfo, sorts the results and caches
 * them; a FileSystemWatcher and every write in this class clear that cache through Invalidate. The
 * create, link, detach and reparent operations load a record, check it against the index
 * (inventory numbers, component codes, cycles), save it, invalidate, then recompute the stored
 * role of the affected parent records. Audit checks the whole index for hierarchy faults, and
 * RepairIssue applies the automatic fixes through the same write paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.Licensing;

namespace CalteMex.SpecimenStructures
{
    public static class SpecimenStructureService
    {
        /// <summary>
        /// Last sorted scan result; null means the next GetIndex call must rescan the folder. The
        /// same array instance is handed to every caller until it is replaced.
        /// </summary>
        private static IReadOnlyList<SpecimenStructureRecordInfo>? _cachedRecords;
        /// <summary>
        /// Watches the folder in _watchedFolder so that outside edits to JSON files clear the
        /// cache; it is replaced whenever the folder changes.
        /// </summary>
        private static FileSystemWatcher? _repositoryWatcher;
        /// <summary>
        /// Guards the cache fields and the watcher; it is held only for short checks and updates,
        /// never during the folder scan.
        /// </summary>
        private static readonly object CacheLock = new();
        /// <summary>
        /// Generation and folder recorded with the cached array; a later call reuses the cache only
        /// if both still match what CollectionDataPathProvider reports.
        /// </summary>
        private static long _cachedGeneration = -1;
        private static string _cachedFolder = string.Empty;
        /// <summary>
        /// Full path of the folder the watcher was created for, compared case-insensitively with
        /// the normalized current folder.
        /// </summary>
        private static string _watchedFolder = string.Empty;

        /// <summary>
        /// Used only by Clone for its serialize/deserialize round trip; case-insensitive names let
        /// the copy read back whatever property names were written.
        /// </summary>
        private static readonly JsonSerializerOptions CloneOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Returns the sorted record index, rescanning the folder unless a cached array exists for
        /// the same folder and generation and no refresh is forced. An empty, blank or missing
        /// folder yields an empty array, and that empty result is cached like any other.
        /// </summary>
        public static IReadOnlyList<SpecimenStructureRecordInfo> GetIndex(bool forceRefresh = false)
        {
            var folder = CollectionDataPathProvider.FossilsFolder ?? string.Empty;
            var generation = CollectionDataPathProvider.Generation;
            // The watcher is set up before the cache check so that a folder change starts a new
            // watcher even when the cached records are reused.
            EnsureRepositoryWatcher(folder);

            lock (CacheLock)
            {
                if (!forceRefresh
                    && _cachedRecords != null
                    && _cachedGeneration == generation
                    && string.Equals(_cachedFolder, folder, StringComparison.OrdinalIgnoreCase))
                {
                    return _cachedRecords;
                }
            }

            // The scan runs outside the lock, so two callers racing past the cache check each
            // scan, and whichever stores last sets the cache.
            var records = new List<SpecimenStructureRecordInfo>();
            if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
            {
                // Subfolders are included; a file that cannot be read or parsed is skipped because
                // TryReadIndexedRecord returns null for it.
                foreach (var file in Directory.EnumerateFiles(folder, "*.json", SearchOption.AllDirectories))
                {
                    var record = TryReadIndexedRecord(file);
                    if (record != null)
                        records.Add(record);
                }
            }

            // Sorting by InventoryOrFile with the natural comparer gives the order that every list
            // built from the index starts from.
            var result = records
                .OrderBy(r => r.InventoryOrFile, NaturalOrderComparer.Instance)
                .ToArray();

            lock (CacheLock)
            {
                _cachedGeneration = generation;
                _cachedFolder = folder;
                _cachedRecords = result;
            }

            return result;
        }

        /// <summary>
        /// Drops only the cached array; the stored generation and folder stay, but a null array
        /// alone is enough to force the next scan.
        /// </summary>
        public static void Invalidate()
        {
            lock (CacheLock)
            {
                _cachedRecords = null;
            }
        }

        /// <summary>
        /// Makes sure a watcher exists for the normalized folder, disposing any watcher left over
        /// from a different folder. _watchedFolder is stored before the existence check and no
        /// watcher is kept for a missing folder, so each later call retries creation until the
        /// folder exists.
        /// </summary>
        private static void EnsureRepositoryWatcher(string folder)
        {
            lock (CacheLock)
            {
                var normalized = string.IsNullOrWhiteSpace(folder) ? string.Empty : Path.GetFullPath(folder);
                if (_repositoryWatcher != null
                    && string.Equals(_watchedFolder, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // Disposal errors are ignored because the old watcher is discarded either way.
                if (_repositoryWatcher != null)
                {
                    try
                    {
                        _repositoryWatcher.EnableRaisingEvents = false;
                        _repositoryWatcher.Dispose();
                    }
                    catch
                    {
                    }
                    _repositoryWatcher = null;
                }

                _watchedFolder = normalized;
                if (string.IsNullOrWhiteSpace(normalized) || !Directory.Exists(normalized))
                    return;

                try
                {
                    // Events stay off until all handlers are attached. Creation, change, deletion,
                    // rename and watcher errors (such as a buffer overflow) all clear the cache,
                    // so the next GetIndex rescans rather than trusting a possibly stale array.
                    var watcher = new FileSystemWatcher(normalized, "*.json")
                    {
                        IncludeSubdirectories = true,
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                        EnableRaisingEvents = false
                    };
                    FileSystemEventHandler invalidate = (_, _) => Invalidate();
                    RenamedEventHandler renamed = (_, _) => Invalidate();
                    ErrorEventHandler error = (_, _) => Invalidate();
                    watcher.Created += invalidate;
                    watcher.Changed += invalidate;
                    watcher.Deleted += invalidate;
                    watcher.Renamed += renamed;
                    watcher.Error += error;
                    watcher.EnableRaisingEvents = true;
                    _repositoryWatcher = watcher;
                }
                catch
                {
                    _repositoryWatcher = null;
                }
            }
        }

        /// <summary>
        /// Linear lookup in the index; a null or empty id returns null at once, so records with no
        /// id are never matched.
        /// </summary>
        public static SpecimenStructureRecordInfo? FindByUniqueId(Guid? uniqueId, bool forceRefresh = false)
        {
            if (!uniqueId.HasValue || uniqueId.Value == Guid.Empty)
                return null;
            return GetIndex(forceRefresh).FirstOrDefault(r => r.UniqueId == uniqueId.Value);
        }

        /// <summary>
        /// Returns the records whose stored parent id equals the given id, ordered by component
        /// code and then by inventory number or file name, both compared naturally. A null or empty
        /// id gives an empty array.
        /// </summary>
        public static IReadOnlyList<SpecimenStructureRecordInfo> GetChildren(Guid? parentUniqueId, bool forceRefresh = false)
        {
            if (!parentUniqueId.HasValue || parentUniqueId.Value == Guid.Empty)
                return Array.Empty<SpecimenStructureRecordInfo>();

            return GetIndex(forceRefresh)
                .Where(r => r.ParentUniqueId == parentUniqueId.Value)
                .OrderBy(r => r.ComponentCode, NaturalOrderComparer.Instance)
                .ThenBy(r => r.InventoryOrFile, NaturalOrderComparer.Instance)
                .ToArray();
        }

        /// <summary>
        /// Lists top-level records that could be attached under the current record. A record is
        /// dropped if it is the current record, shares its inventory number (case-insensitive),
        /// already has a parent, already has children of its own, or is an ancestor of the current
        /// record. Records with an empty id skip every id-based test and so can appear.
        /// </summary>
        public static IReadOnlyList<SpecimenStructureRecordInfo> GetLinkCandidates(
            Guid currentUniqueId,
            string? currentInventoryNumber = null)
        {
            var all = GetIndex();
            // Ids of every record that is a parent, built once so the filter below can exclude
            // existing main specimens without rescanning the list.
            var parentIds = all
                .Where(r => r.ParentUniqueId.HasValue)
                .Select(r => r.ParentUniqueId!.Value)
                .ToHashSet();

            return all
                .Where(r => (r.UniqueId == Guid.Empty || r.UniqueId != currentUniqueId)
                    && (string.IsNullOrWhiteSpace(currentInventoryNumber)
                        || !string.Equals(r.InventoryNumber, currentInventoryNumber, StringComparison.OrdinalIgnoreCase))
                    && !r.ParentUniqueId.HasValue
                    && (r.UniqueId == Guid.Empty || !parentIds.Contains(r.UniqueId))
                    && (r.UniqueId == Guid.Empty || !WouldCreateCycle(currentUniqueId, r.UniqueId, all)))
                .OrderBy(r => r.InventoryOrFile, NaturalOrderComparer.Instance)
                .ToArray();
        }

        /// <summary>
        /// Answers whether making proposedParentId the parent of proposedChildId would close a
        /// loop, by walking up the ancestors of the proposed parent. Example: C is the parent of B
        /// and B the parent of A; proposing A as the parent of C goes A to B (parent C), which
        /// equals the child, so it returns true. Empty ids give false and equal ids give true.
        /// </summary>
        public static bool WouldCreateCycle(
            Guid proposedParentId,
            Guid proposedChildId,
            IReadOnlyList<SpecimenStructureRecordInfo> records)
        {
            if (proposedParentId == Guid.Empty || proposedChildId == Guid.Empty)
                return false;
            if (proposedParentId == proposedChildId)
                return true;

            // When several records share an id, only the first in list order is used to follow the
            // chain.
            var map = records
                .Where(r => r.UniqueId != Guid.Empty)
                .GroupBy(r => r.UniqueId)
                .ToDictionary(g => g.Key, g => g.First());

            // The guard set stops the walk if the existing data already holds a loop; revisiting a
            // node ends the loop and returns false.
            var cursor = proposedParentId;
            var guard = new HashSet<Guid>();
            while (guard.Add(cursor))
            {
                if (!map.TryGetValue(cursor, out var node) || !node.ParentUniqueId.HasValue)
                    return false;
                if (node.ParentUniqueId.Value == proposedChildId)
                    return true;
                cursor = node.ParentUniqueId.Value;
            }

            return false;
        }

        /// <summary>
        /// Writes a new child record file under the active folder and returns its path. The
        /// inventory number must be non-blank and unused in the index (case-insensitive), and a
        /// non-blank component code must be free under this parent. Identity profiles are copied
        /// from the parent, the other sections only when the request asks, and the parent's stored
        /// role is recomputed afterwards.
        /// </summary>
        public static string CreateSubSpecimen(
            MuseumSpecimenRecord parent,
            CreateSubSpecimenRequest request)
        {
            ArgumentNullException.ThrowIfNull(parent);
            ArgumentNullException.ThrowIfNull(request);
            // The entitlement demand runs before any validation or file access.
            EntitlementAuthorization.Demand(CalteMexFeature.SpecimenStructure, EntitlementOperation.Create);

            var inventory = (request.InventoryNumber ?? string.Empty).Trim();
            if (inventory.Length == 0)
                throw new InvalidOperationException("An inventory number is required for the new sub-specimen.");

            // If the parent has no id, a new one is assigned to the in-memory parent object only;
            // this method writes nothing but the child file, so persisting that id is left to
            // whoever holds the parent.
            var parentUniqueId = EnsureUniqueId(parent);
            var existing = GetIndex();
            if (existing.Any(r => string.Equals(r.InventoryNumber, inventory, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException($"A specimen with inventory number '{inventory}' already exists.");

            ValidateComponentCodeConflict(parentUniqueId, request.ComponentCode, existing);

            var folder = CollectionDataPathProvider.FossilsFolder;
            if (string.IsNullOrWhiteSpace(folder))
                throw new InvalidOperationException("No active collection specimen folder is available.");
            Directory.CreateDirectory(folder);

            // The file name comes from the inventory number and never overwrites an existing file.
            var path = MakeUniqueFilePath(folder, inventory);
            var subSpecimenUniqueId = Guid.NewGuid();
            var child = new MuseumSpecimenRecord
            {
                RecordIdentity = new RecordIdentity
                {
                    RecordTitle = "Sub-specimen " + inventory,
                    InventoryNumber = inventory,
                    Designation = null,
                    SummaryDisplayLabelShort = inventory,
                    DropdownProfile = parent.RecordIdentity?.DropdownProfile,
                    GeologyProfile = parent.RecordIdentity?.GeologyProfile,
                    TaxonomyProfile = parent.RecordIdentity?.TaxonomyProfile,
                    UniqueId = subSpecimenUniqueId
                },
                TaxonomyAndIdentification = request.CopyTaxonomy
                    ? Clone(parent.TaxonomyAndIdentification)
                    : null,
                GeologyAndContext = request.CopyGeologyAndContext
                    ? Clone(parent.GeologyAndContext)
                    : null,
                Provenance = ClonePackageProvenance(
                    parent.Provenance,
                    request.CopyProvenance,
                    request.CopyAcquisitionDetails),
                FieldCollectingSession = request.CopyFieldCollectingSession
                    ? Clone(parent.FieldCollectingSession)
                    : null,
                SpecimenStructure = new SpecimenStructure
                {
                    ParentSpecimenUniqueId = parentUniqueId,
                    Role = "SubSpecimen",
                    ComponentType = Clean(request.ComponentType),
                    ComponentCode = Clean(request.ComponentCode),
                    RelationshipToParent = Clean(request.RelationshipToParent),
                    Confidence = Clean(request.Confidence),
                    IsPhysicalObject = request.IsPhysicalObject,
                    ElementCategory = Clean(request.ElementCategory),
                    AnatomicalElement = Clean(request.AnatomicalElement),
                    Side = Clean(request.Side),
                    ElementPosition = Clean(request.ElementPosition),
                    Notes = Clean(request.Notes)
                },
                LastModification = true
            };

            // The cache is cleared after the save so that RecalculateRole, which forces a rescan,
            // sees the new child and can mark the parent as MainSpecimen.
            MuseumJsonLoader.SaveToFile(path, child);
            Invalidate();
            RecalculateRole(parentUniqueId);
            return path;
        }

        /// <summary>
        /// Turns an existing record file into a child of the parent, overwriting its structure
        /// metadata with the cleaned request values. It fails if the link would form a cycle, if
        /// the component code clashes with another child of this parent, or if the record already
        /// has a non-empty parent link.
        /// </summary>
        public static void LinkExistingAsChild(
            string childPath,
            MuseumSpecimenRecord parent,
            CreateSubSpecimenRequest metadata)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(childPath);
            ArgumentNullException.ThrowIfNull(parent);
            ArgumentNullException.ThrowIfNull(metadata);
            EntitlementAuthorization.Demand(CalteMexFeature.SpecimenStructure, EntitlementOperation.Edit);

            var parentUniqueId = EnsureUniqueId(parent);
            var child = MuseumJsonLoader.LoadFromFile(childPath)
                ?? throw new InvalidOperationException("The selected specimen record could not be loaded.");
            // A record without an id gets one here; it is written together with the link below.
            var childUniqueId = EnsureUniqueId(child);
            // A forced rescan is used so the cycle and code checks see current files rather than a
            // cached snapshot.
            var all = GetIndex(forceRefresh: true);

            if (WouldCreateCycle(parentUniqueId, childUniqueId, all))
                throw new InvalidOperationException("This link would create a circular specimen hierarchy.");

            // The child's own id is excluded so that its existing code does not count as a clash
            // with itself.
            ValidateComponentCodeConflict(parentUniqueId, metadata.ComponentCode, all, childUniqueId);
            if (child.SpecimenStructure?.ParentSpecimenUniqueId is Guid currentParent
                && currentParent != Guid.Empty)
            {
                throw new InvalidOperationException("The selected specimen is already linked to a main specimen. Detach it first.");
            }

            // A record with no structure section gets a fresh one before the fields are set.
            child.SpecimenStructure ??= new SpecimenStructure();
            child.SpecimenStructure.ParentSpecimenUniqueId = parentUniqueId;
            child.SpecimenStructure.Role = "SubSpecimen";
            child.SpecimenStructure.ComponentType = Clean(metadata.ComponentType);
            child.SpecimenStructure.ComponentCode = Clean(metadata.ComponentCode);
            child.SpecimenStructure.RelationshipToParent = Clean(metadata.RelationshipToParent);
            child.SpecimenStructure.Confidence = Clean(metadata.Confidence);
            child.SpecimenStructure.IsPhysicalObject = metadata.IsPhysicalObject;
            child.SpecimenStructure.ElementCategory = Clean(metadata.ElementCategory);
            child.SpecimenStructure.AnatomicalElement = Clean(metadata.AnatomicalElement);
            child.SpecimenStructure.Side = Clean(metadata.Side);
            child.SpecimenStructure.ElementPosition = Clean(metadata.ElementPosition);
            child.SpecimenStructure.Notes = Clean(metadata.Notes);
            child.LastModification = true;
            MuseumJsonLoader.SaveToFile(childPath, child);
            Invalidate();
            RecalculateRole(parentUniqueId);
        }

        /// <summary>
        /// Removes the parent link from the record at the path and marks it Standalone; component
        /// type, code and the other metadata stay in the file. The former parent's role is
        /// recomputed so that it can drop back from MainSpecimen when this was its last child.
        /// </summary>
        public static void Detach(string childPath)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(childPath);
            EntitlementAuthorization.Demand(CalteMexFeature.SpecimenStructure, EntitlementOperation.Edit);

            var child = MuseumJsonLoader.LoadFromFile(childPath)
                ?? throw new InvalidOperationException("The selected specimen record could not be loaded.");
            var oldParent = child.SpecimenStructure?.ParentSpecimenUniqueId;
            child.SpecimenStructure ??= new SpecimenStructure();
            child.SpecimenStructure.ParentSpecimenUniqueId = null;
            // The role is set to Standalone without checking whether this record has children of
            // its own.
            child.SpecimenStructure.Role = "Standalone";
            child.SpecimenStructure.RelationshipToParent = null;
            child.LastModification = true;
            MuseumJsonLoader.SaveToFile(childPath, child);
            Invalidate();
            if (oldParent.HasValue)
                RecalculateRole(oldParent.Value);
        }

        /// <summary>
        /// Returns the record's id, creating the identity section and a new random id when the id
        /// is missing or empty. The record object is changed in memory only.
        /// </summary>
        public static Guid EnsureUniqueId(MuseumSpecimenRecord record)
        {
            record.RecordIdentity ??= new RecordIdentity();
            var current = record.RecordIdentity.UniqueId ?? Guid.Empty;
            if (current == Guid.Empty)
                record.RecordIdentity.UniqueId = Guid.NewGuid();
            return record.RecordIdentity.UniqueId.Value;
        }

        /// <summary>
        /// Loads the record at the path, gives it an id if it lacks one, and saves and invalidates
        /// only in that case; a record that already has an id is left untouched on disk.
        /// </summary>
        public static Guid EnsureUniqueIdOnDisk(string path)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(path);
            var record = MuseumJsonLoader.LoadFromFile(path)
                ?? throw new InvalidOperationException("The specimen record could not be loaded.");
            var original = record.RecordIdentity?.UniqueId ?? Guid.Empty;
            var id = EnsureUniqueId(record);
            if (original == Guid.Empty)
            {
                record.LastModification = true;
                MuseumJsonLoader.SaveToFile(path, record);
                Invalidate();
            }
            return id;
        }

        /// <summary>
        /// Lists every record with an id, other than the child itself, under which the child could
        /// be placed without forming a cycle, using a freshly scanned index.
        /// </summary>
        public static IReadOnlyList<SpecimenStructureRecordInfo> GetParentCandidates(Guid childUniqueId)
        {
            var all = GetIndex(forceRefresh: true);
            return all
                .Where(r => r.UniqueId != Guid.Empty
                    && r.UniqueId != childUniqueId
                    && !WouldCreateCycle(r.UniqueId, childUniqueId, all))
                .OrderBy(r => r.InventoryOrFile, NaturalOrderComparer.Instance)
                .ToArray();
        }
        /// <summary>
        /// Moves the child record at the path under a new parent taken from the index. The new
        /// parent must still exist, the move must not form a cycle, and the child's current
        /// component code must be free under the new parent. Afterwards the roles of the new parent
        /// and, if different, the old parent are recomputed.
        /// </summary>
        public static void Reparent(string childPath, Guid newParentUniqueId)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(childPath);
            if (newParentUniqueId == Guid.Empty)
                throw new InvalidOperationException("Select a valid new main specimen.");

            EntitlementAuthorization.Demand(CalteMexFeature.SpecimenStructure, EntitlementOperation.Edit);

            var child = MuseumJsonLoader.LoadFromFile(childPath)
                ?? throw new InvalidOperationException("The selected specimen record could not be loaded.");
            var childUniqueId = EnsureUniqueId(child);
            var all = GetIndex(forceRefresh: true);

            var parent = all.FirstOrDefault(r => r.UniqueId == newParentUniqueId)
                ?? throw new InvalidOperationException("The selected new main specimen is no longer available.");

            if (WouldCreateCycle(newParentUniqueId, childUniqueId, all))
                throw new InvalidOperationException("This move would create a circular specimen hierarchy.");

            ValidateComponentCodeConflict(
                newParentUniqueId,
                child.SpecimenStructure?.ComponentCode,
                all,
                childUniqueId);

            // The old parent is read before the link is overwritten so its role can be recomputed
            // after the move.
            var oldParent = child.SpecimenStructure?.ParentSpecimenUniqueId;

            child.SpecimenStructure ??= new SpecimenStructure();
            child.SpecimenStructure.ParentSpecimenUniqueId = newParentUniqueId;
            child.SpecimenStructure.Role = "SubSpecimen";
            child.LastModification = true;

            MuseumJsonLoader.SaveToFile(childPath, child);
            Invalidate();

            RecalculateRole(newParentUniqueId);
            if (oldParent.HasValue && oldParent.Value != newParentUniqueId)
                RecalculateRole(oldParent.Value);
        }
        /// <summary>
        /// Creates several child records in one call. All requests are checked first, against the
        /// index and against each other (duplicate inventory numbers or component codes within the
        /// list fail), so a bad request throws before any file is written. If a creation fails part
        /// way, the files made so far are deleted and the exception is rethrown.
        /// </summary>
        public static IReadOnlyList<string> CreateSubSpecimensBatch(
            MuseumSpecimenRecord parent,
            IReadOnlyList<CreateSubSpecimenRequest> requests)
        {
            ArgumentNullException.ThrowIfNull(parent);
            ArgumentNullException.ThrowIfNull(requests);
            EntitlementAuthorization.Demand(CalteMexFeature.SpecimenStructure, EntitlementOperation.Create);

            // An empty list returns at once, after the entitlement demand but before the parent is
            // given an id.
            if (requests.Count == 0)
                return Array.Empty<string>();

            var parentUniqueId = EnsureUniqueId(parent);
            // This snapshot is taken once for the validation pass; each CreateSubSpecimen call
            // below repeats its own checks against a newer index.
            var existing = GetIndex(forceRefresh: true);

            var requestedInventoryNumbers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var requestedComponentCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var request in requests)
            {
                var inventory = (request.InventoryNumber ?? string.Empty).Trim();
                if (inventory.Length == 0)
                    throw new InvalidOperationException("Every bulk-created sub-specimen requires an inventory number.");
                if (!requestedInventoryNumbers.Add(inventory))
                    throw new InvalidOperationException($"Inventory number '{inventory}' occurs more than once in the bulk list.");
                if (existing.Any(r => string.Equals(r.InventoryNumber, inventory, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException($"A specimen with inventory number '{inventory}' already exists.");

                var code = (request.ComponentCode ?? string.Empty).Trim();
                if (code.Length > 0)
                {
                    if (!requestedComponentCodes.Add(code))
                        throw new InvalidOperationException($"Component code '{code}' occurs more than once in the bulk list.");
                    // Only non-blank codes are checked; several requests may leave the code empty.
                    ValidateComponentCodeConflict(parentUniqueId, code, existing);
                }
            }

            var created = new List<string>();
            try
            {
                foreach (var request in requests)
                    created.Add(CreateSubSpecimen(parent, request));

                return created;
            }
            catch
            {
                // Deletion failures are ignored so the remaining files are still removed and the
                // original exception still reaches the caller.
                foreach (var path in created)
                {
                    try
                    {
                        if (File.Exists(path))
                            File.Delete(path);
                    }
                    catch
                    {
                    }
                }

                Invalidate();
                throw;
            }
        }
        /// <summary>
        /// Scans the index (rescanned by default) and reports hierarchy problems together with
        /// summary counts. Each record gets at most one link issue, tested in the order
        /// self-parent, missing parent, cycle, plus a role-mismatch warning; records with an empty
        /// id and records sharing an id or a component code under one parent are reported
        /// separately.
        /// </summary>
        public static SpecimenStructureAuditResult Audit(bool forceRefresh = true)
        {
            var records = GetIndex(forceRefresh);
            var issues = new List<SpecimenStructureIssue>();

            // Despite the name this maps every non-empty id to all records carrying it; only
            // entries with more than one record are duplicates.
            var duplicatedIds = records
                .Where(r => r.UniqueId != Guid.Empty)
                .GroupBy(r => r.UniqueId)
                .Select(g => new { UniqueId = g.Key, Records = g.ToArray() })
                .ToDictionary(g => g.UniqueId, g => g.Records);

            // Id lookup for parent checks, taking the first record for each id.
            var byId = duplicatedIds.ToDictionary(kvp => kvp.Key, kvp => kvp.Value[0]);

            foreach (var record in records.Where(r => r.UniqueId == Guid.Empty))
            {
                issues.Add(new SpecimenStructureIssue
                {
                    Kind = SpecimenStructureIssueKind.MissingUniqueId,
                    Severity = SpecimenStructureIssueSeverity.Error,
                    Path = record.Path,
                    InventoryNumber = record.InventoryNumber,
                    Message = "The specimen has no stable record_identity.unique_id.",
                    CanAutoRepair = true
                });
            }

            // Every record sharing an id is reported, not only the extras, and none can be
            // repaired automatically.
            foreach (var duplicate in duplicatedIds.Where(kvp => kvp.Value.Length > 1))
            {
                foreach (var record in duplicate.Value)
                    issues.Add(Issue(record, SpecimenStructureIssueKind.DuplicateUniqueId, SpecimenStructureIssueSeverity.Error,
                        $"Stable unique ID is duplicated by {duplicate.Value.Length} specimen records. Review manually because child links may be ambiguous.", canAutoRepair: false));
            }

            foreach (var record in records)
            {
                var parentId = record.ParentUniqueId;
                if (parentId.HasValue)
                {
                    // The self-parent test needs a non-empty id, since a record with an empty id
                    // and an empty parent id would otherwise match itself.
                    if (record.UniqueId != Guid.Empty && parentId.Value == record.UniqueId)
                        issues.Add(Issue(record, SpecimenStructureIssueKind.SelfParent, SpecimenStructureIssueSeverity.Error, "The specimen is linked as its own main specimen.", canAutoRepair: true));
                    else if (!byId.ContainsKey(parentId.Value))
                        issues.Add(Issue(record, SpecimenStructureIssueKind.MissingParent, SpecimenStructureIssueSeverity.Error, "The linked main specimen cannot be found in the active collection.", canAutoRepair: true));
                    else if (record.UniqueId != Guid.Empty && DetectCycle(record.UniqueId, byId))
                        issues.Add(Issue(record, SpecimenStructureIssueKind.CircularHierarchy, SpecimenStructureIssueSeverity.Error, "The parent chain enters a circular hierarchy.", canAutoRepair: true));
                }

                // Expected role: any parent link, even a broken one, means SubSpecimen; otherwise
                // having at least one child means MainSpecimen; otherwise Standalone. The
                // comparison with the stored role is ordinal and case-sensitive.
                var expectedRole = parentId.HasValue
                    ? "SubSpecimen"
                    : record.UniqueId != Guid.Empty && records.Any(r => r.ParentUniqueId == record.UniqueId)
                        ? "MainSpecimen"
                        : "Standalone";
                if (!string.Equals(record.Role, expectedRole, StringComparison.Ordinal))
                {
                    issues.Add(Issue(record, SpecimenStructureIssueKind.RoleMismatch, SpecimenStructureIssueSeverity.Warning,
                        $"Stored role is '{record.Role}', but hierarchy implies '{expectedRole}'.", canAutoRepair: true));
                }
            }

            // Groups children by parent id and trimmed code, compared case-insensitively by
            // RecordKeyComparer, so "L1" and " l1" under one parent form a duplicate group.
            foreach (var group in records
                .Where(r => r.ParentUniqueId.HasValue && !string.IsNullOrWhiteSpace(r.ComponentCode))
                .GroupBy(r => (Parent: r.ParentUniqueId!.Value, Code: r.ComponentCode!.Trim()), new RecordKeyComparer())
                .Where(g => g.Count() > 1))
            {
                foreach (var record in group)
                {
                    issues.Add(Issue(record, SpecimenStructureIssueKind.DuplicateComponentCode, SpecimenStructureIssueSeverity.Warning,
                        $"Component code '{record.ComponentCode}' is duplicated under the same main specimen.", canAutoRepair: false));
                }
            }

            // Main specimens are records with an id and at least one child; sub-specimens are all
            // records with any parent link, including links to missing parents.
            var mainCount = records.Count(r => r.UniqueId != Guid.Empty && records.Any(c => c.ParentUniqueId == r.UniqueId));
            var subCount = records.Count(r => r.ParentUniqueId.HasValue);

            // Issues are ordered by Severity descending, then naturally by inventory number or
            // file name.
            return new SpecimenStructureAuditResult
            {
                Issues = issues
                    .OrderByDescending(i => i.Severity)
                    .ThenBy(i => i.InventoryOrFile, NaturalOrderComparer.Instance)
                    .ToArray(),
                RecordCount = records.Count,
                MainSpecimenCount = mainCount,
                SubSpecimenCount = subCount,
                PhysicalObjectCount = records.Count(r => r.IsPhysicalObject)
            };
        }

        /// <summary>
        /// Applies the automatic fix for one issue: missing ids are written to the file, broken or
        /// looping links are detached, and mismatched roles are recomputed on disk. Issues marked
        /// as not repairable, or of any other kind, throw instead.
        /// </summary>
        public static void RepairIssue(SpecimenStructureIssue issue)
        {
            ArgumentNullException.ThrowIfNull(issue);
            if (!issue.CanAutoRepair)
                throw new InvalidOperationException("This issue requires manual review and cannot be repaired automatically.");

            EntitlementAuthorization.Demand(CalteMexFeature.SpecimenStructure, EntitlementOperation.Edit);

            switch (issue.Kind)
            {
                case SpecimenStructureIssueKind.MissingUniqueId:
                    EnsureUniqueIdOnDisk(issue.Path);
                    break;
                case SpecimenStructureIssueKind.MissingParent:
                case SpecimenStructureIssueKind.SelfParent:
                case SpecimenStructureIssueKind.CircularHierarchy:
                    Detach(issue.Path);
                    break;
                case SpecimenStructureIssueKind.RoleMismatch:
                    RecalculateRoleOnDisk(issue.Path);
                    break;
                default:
                    throw new InvalidOperationException("This issue requires manual review.");
            }

            Invalidate();
        }

        /// <summary>
        /// Recomputes and stores the role of the record with this id using a freshly scanned index,
        /// saving only when the stored role differs. Nothing happens for an empty id or when the
        /// record or its file is no longer found.
        /// </summary>
        private static void RecalculateRole(Guid uniqueId)
        {
            if (uniqueId == Guid.Empty)
                return;

            var records = GetIndex(forceRefresh: true);
            var record = records.FirstOrDefault(r => r.UniqueId == uniqueId);
            if (record == null || string.IsNullOrWhiteSpace(record.Path) || !File.Exists(record.Path))
                return;

            var parsed = MuseumJsonLoader.LoadFromFile(record.Path);
            parsed.SpecimenStructure ??= new SpecimenStructure();
            // The parent link is read from the loaded file, while the child test uses the index.
            var expectedRole = parsed.SpecimenStructure.ParentSpecimenUniqueId.HasValue
                ? "SubSpecimen"
                : records.Any(r => r.ParentUniqueId == uniqueId)
                    ? "MainSpecimen"
                    : "Standalone";

            if (string.Equals(parsed.SpecimenStructure.Role, expectedRole, StringComparison.Ordinal))
                return;

            parsed.SpecimenStructure.Role = expectedRole;
            parsed.LastModification = true;
            MuseumJsonLoader.SaveToFile(record.Path, parsed);
            Invalidate();
        }

        /// <summary>
        /// Like RecalculateRole but addressed by path: it also gives the record an id if missing
        /// and always saves, even when the role is unchanged. It does not invalidate the cache;
        /// RepairIssue does that afterwards.
        /// </summary>
        private static void RecalculateRoleOnDisk(string path)
        {
            var record = MuseumJsonLoader.LoadFromFile(path)
                ?? throw new InvalidOperationException("The specimen record could not be loaded.");
            var id = EnsureUniqueId(record);
            var records = GetIndex(forceRefresh: true);
            record.SpecimenStructure ??= new SpecimenStructure();
            record.SpecimenStructure.Role = record.SpecimenStructure.ParentSpecimenUniqueId.HasValue
                ? "SubSpecimen"
                : records.Any(r => r.ParentUniqueId == id)
                    ? "MainSpecimen"
                    : "Standalone";
            record.LastModification = true;
            MuseumJsonLoader.SaveToFile(path, record);
        }

        /// <summary>
        /// Builds an issue carrying the record's path, id and inventory number.
        /// </summary>
        private static SpecimenStructureIssue Issue(
            SpecimenStructureRecordInfo record,
            SpecimenStructureIssueKind kind,
            SpecimenStructureIssueSeverity severity,
            string message,
            bool canAutoRepair)
        {
            return new SpecimenStructureIssue
            {
                Kind = kind,
                Severity = severity,
                Path = record.Path,
                UniqueId = record.UniqueId,
                InventoryNumber = record.InventoryNumber,
                Message = message,
                CanAutoRepair = canAutoRepair
            };
        }

        /// <summary>
        /// Walks up the parent chain from start and returns true if a node is reached a second
        /// time. It therefore also reports a record whose chain leads into a loop it is not part
        /// of; the walk stops with false at a missing parent or a top-level record.
        /// </summary>
        private static bool DetectCycle(Guid start, IReadOnlyDictionary<Guid, SpecimenStructureRecordInfo> byId)
        {
            var cursor = start;
            var guard = new HashSet<Guid>();
            while (byId.TryGetValue(cursor, out var node) && node.ParentUniqueId.HasValue)
            {
                if (!guard.Add(cursor))
                    return true;
                cursor = node.ParentUniqueId.Value;
            }

            return false;
        }
        /// <summary>
        /// Works out a record's role from its parent link and children: a non-empty parent id gives
        /// SubSpecimen, any child gives MainSpecimen, else Standalone. Passing the children list
        /// avoids the index lookup; with no id the lookup returns no children, so the result is
        /// Standalone.
        /// </summary>
        public static string DeriveRole(
            MuseumSpecimenRecord current,
            IReadOnlyList<SpecimenStructureRecordInfo>? children = null)
        {
            var parentId = current.SpecimenStructure?.ParentSpecimenUniqueId;
            if (parentId.HasValue && parentId.Value != Guid.Empty)
                return "SubSpecimen";

            children ??= GetChildren(current.RecordIdentity?.UniqueId);
            return children.Count > 0 ? "MainSpecimen" : "Standalone";
        }

        /// <summary>
        /// Equality for (parent id, component code) keys that ignores code case; the hash uses the
        /// same case-insensitive comparer so that equal keys always hash alike.
        /// </summary>
        private sealed class RecordKeyComparer : IEqualityComparer<(Guid Parent, string Code)>
        {
            public bool Equals((Guid Parent, string Code) x, (Guid Parent, string Code) y)
                => x.Parent == y.Parent && string.Equals(x.Code, y.Code, StringComparison.OrdinalIgnoreCase);

            public int GetHashCode((Guid Parent, string Code) obj)
                => (obj.Parent.GetHashCode() * 397) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Code);
        }

        /// <summary>
        /// Compares two strings as integers when both parse whole as int, otherwise by
        /// current-culture text ignoring case. Example: "9" comes before "10", but "A10" comes
        /// before "A9" because mixed text falls back to plain text comparison. Null is treated as
        /// empty.
        /// </summary>
        private sealed class NaturalOrderComparer : IComparer<string>
        {
            public static readonly NaturalOrderComparer Instance = new();

            public int Compare(string? x, string? y)
            {
                var left = x ?? string.Empty;
                var right = y ?? string.Empty;
                if (int.TryParse(left, out var leftNumber) && int.TryParse(right, out var rightNumber))
                    return leftNumber.CompareTo(rightNumber);

                return StringComparer.CurrentCultureIgnoreCase.Compare(left, right);
            }
        }

        /// <summary>
        /// Reads the fields needed for the index straight from the JSON, matching property names
        /// case-insensitively. Any read or parse failure returns null, so the file is skipped
        /// rather than failing the scan.
        /// </summary>
        private static SpecimenStructureRecordInfo? TryReadIndexedRecord(string path)
        {
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(path));
                var root = document.RootElement;

                // A missing or invalid id leaves uniqueId as Guid.Empty, which the rest of the
                // class treats as no id.
                Guid.TryParse(JsonValue(root, "record_identity.unique_id"), out var uniqueId);
                var inventoryNumber = JsonValue(root, "record_identity.inventory_number");
                // Display name falls back from the short label to the title, the inventory number
                // and finally the file name without extension.
                var displayName = FirstText(
                    JsonValue(root, "record_identity.summary_display_label_short"),
                    JsonValue(root, "record_identity.record_title"),
                    inventoryNumber,
                    Path.GetFileNameWithoutExtension(path));
                var genus = JsonValue(root, "taxonomy_and_identification.scientific_classification.genus");
                var species = JsonValue(root, "taxonomy_and_identification.scientific_classification.species");
                var family = JsonValue(root, "taxonomy_and_identification.scientific_classification.family");
                // Taxon is "genus species" when both are set, otherwise the species, the genus or
                // the family, whichever is first non-blank; with none it is empty.
                var taxon = FirstText(
                    !string.IsNullOrWhiteSpace(genus) && !string.IsNullOrWhiteSpace(species) ? genus + " " + species : string.Empty,
                    species,
                    genus,
                    family);

                // An absent or invalid parent id gives null, so such a record counts as top-level.
                Guid? parentId = Guid.TryParse(JsonValue(root, "specimen_structure.parent_specimen_unique_id"), out var parsedParent)
                    ? parsedParent
                    : null;

                return new SpecimenStructureRecordInfo
                {
                    Path = path,
                    UniqueId = uniqueId,
                    InventoryNumber = inventoryNumber,
                    DisplayName = displayName,
                    Taxon = taxon,
                    ParentUniqueId = parentId,
                    Role = FirstText(
                        JsonValue(root, "specimen_structure.role"),
                        "Standalone"),
                    ComponentType = JsonValue(root, "specimen_structure.component_type"),
                    ComponentCode = JsonValue(root, "specimen_structure.component_code"),
                    RelationshipToParent = JsonValue(root, "specimen_structure.relationship_to_parent"),
                    Confidence = JsonValue(root, "specimen_structure.confidence"),
                    IsPhysicalObject = JsonBool(root, "specimen_structure.is_physical_object", defaultValue: true),
                    ElementCategory = JsonValue(root, "specimen_structure.element_category"),
                    AnatomicalElement = JsonValue(root, "specimen_structure.anatomical_element"),
                    Side = JsonValue(root, "specimen_structure.side"),
                    ElementPosition = JsonValue(root, "specimen_structure.element_position"),
                    Notes = JsonValue(root, "specimen_structure.notes")
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Position of the record with the given id in the list by linear search, or -1 when the id
        /// is empty, the list is null or no record matches.
        /// </summary>
        public static int FindSiblingIndex(Guid currentUniqueId, IReadOnlyList<SpecimenStructureRecordInfo> siblings)
        {
            if (currentUniqueId == Guid.Empty || siblings == null)
                return -1;

            for (int i = 0; i < siblings.Count; i++)
            {
                if (siblings[i].UniqueId == currentUniqueId)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Throws if another child of the same parent already uses the trimmed code, compared
        /// case-insensitively. excludeChildId lets a record keep its own code: if A already has
        /// code "L1" under P, relinking A under P with "L1" passes. A blank code is never checked.
        /// </summary>
        private static void ValidateComponentCodeConflict(
            Guid parentId,
            string? componentCode,
            IReadOnlyList<SpecimenStructureRecordInfo> records,
            Guid? excludeChildId = null)
        {
            var code = (componentCode ?? string.Empty).Trim();
            if (code.Length == 0)
                return;

            var conflict = records.Any(r =>
                r.ParentUniqueId == parentId
                && (!excludeChildId.HasValue || r.UniqueId != excludeChildId.Value)
                && string.Equals(r.ComponentCode, code, StringComparison.OrdinalIgnoreCase));

            if (conflict)
                throw new InvalidOperationException($"Component code '{code}' is already used by another sub-specimen of this main specimen.");
        }

        /// <summary>
        /// Builds the child's provenance from the parent's two options. With provenance copied, the
        /// whole section is cloned and acquisition details are removed unless also requested; with
        /// only acquisition details, a new section holds just a clone of them; otherwise, or when
        /// the source is null, the result is null.
        /// </summary>
        private static Provenance? ClonePackageProvenance(
            Provenance? source,
            bool copyProvenance,
            bool copyAcquisitionDetails)
        {
            if (source == null)
                return null;

            if (copyProvenance)
            {
                var copy = Clone(source);
                if (copy != null && !copyAcquisitionDetails)
                    copy.AcquisitionDetails = null;
                return copy;
            }

            if (copyAcquisitionDetails && source.AcquisitionDetails != null)
            {
                return new Provenance
                {
                    AcquisitionDetails = Clone(source.AcquisitionDetails)
                };
            }

            return null;
        }

        /// <summary>
        /// Deep copy by serializing to JSON and reading it back into a new object; null stays null.
        /// </summary>
        private static T? Clone<T>(T? value) where T : class
        {
            if (value == null)
                return null;
            var json = JsonSerializer.Serialize(value, CloneOptions);
            return JsonSerializer.Deserialize<T>(json, CloneOptions);
        }

        /// <summary>
        /// Path for the new record file, named after the sanitized inventory number, or
        /// "sub-specimen" when that is empty. Example: "P-12/a" becomes "P-12_a.json"; if that file
        /// exists, "P-12_a_2.json", then "_3" and so on until a free name is found.
        /// </summary>
        private static string MakeUniqueFilePath(string folder, string inventoryNumber)
        {
            var suffix = SanitizeFileNamePart(inventoryNumber);
            if (suffix.Length == 0)
                suffix = "sub-specimen";
            var basePath = Path.Combine(folder, suffix + ".json");
            if (!File.Exists(basePath))
                return basePath;

            var n = 2;
            while (true)
            {
                var candidate = Path.Combine(folder, $"{suffix}_{n}.json");
                if (!File.Exists(candidate))
                    return candidate;
                n++;
            }
        }

        /// <summary>
        /// Trims the value and replaces each character the platform forbids in file names with an
        /// underscore.
        /// </summary>
        private static string SanitizeFileNamePart(string value)
        {
            var invalid = Path.GetInvalidFileNameChars();
            return new string((value ?? string.Empty)
                .Trim()
                .Select(ch => invalid.Contains(ch) ? '_' : ch)
                .ToArray());
        }

        /// <summary>
        /// Turns blank input into null and trims the rest, so empty form fields are not stored as
        /// whitespace.
        /// </summary>
        private static string? Clean(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Returns the trimmed text at the first of the dotted paths that resolves to a non-blank
        /// string or number, or an empty string. Numbers are returned as their raw JSON text;
        /// booleans, objects, arrays and null count as not found.
        /// </summary>
        private static string JsonValue(JsonElement root, params string[] paths)
        {
            foreach (var path in paths)
            {
                var element = root;
                var found = true;
                foreach (var part in path.Split('.'))
                {
                    if (!TryGetPropertyIgnoreCase(element, part, out element))
                    {
                        found = false;
                        break;
                    }
                }

                if (found)
                {
                    var raw = element.ValueKind switch
                    {
                        JsonValueKind.String => element.GetString() ?? string.Empty,
                        JsonValueKind.Number => element.GetRawText(),
                        _ => string.Empty
                    };
                    if (!string.IsNullOrWhiteSpace(raw))
                        return raw.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Follows the dotted path and returns the JSON boolean found there; a missing segment or
        /// any other value kind, including the string "true", gives the default.
        /// </summary>
        private static bool JsonBool(JsonElement root, string path, bool defaultValue)
        {
            var current = root;
            foreach (var part in path.Split('.'))
            {
                if (!TryGetPropertyIgnoreCase(current, part, out current))
                    return defaultValue;
            }

            return current.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => defaultValue
            };
        }

        /// <summary>
        /// Finds a property by case-insensitive name, taking the first match in document order; a
        /// non-object element never matches.
        /// </summary>
        private static bool TryGetPropertyIgnoreCase(JsonElement element, string name, out JsonElement value)
        {
            if (element.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in element.EnumerateObject())
                {
                    if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        value = prop.Value;
                        return true;
                    }
                }
            }

            value = default;
            return false;
        }

        /// <summary>
        /// First argument that is not null or whitespace, trimmed, or an empty string when there is
        /// none.
        /// </summary>
        private static string FirstText(params string?[] values)
            => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? string.Empty;
    }
}
