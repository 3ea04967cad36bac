/*
 * Creates, loads, saves and indexes inventory sessions, each kept as its own JSON document, plus
 * one shared index file that summarises all of them. The two create methods build a baseline: they
 * load specimen records, snapshot each one as an expected item, and then call Save. Save
 * normalizes and validates a session, writes its document, and then updates its index entry from
 * the copy that was actually written. Reads pass trackVersion: true, and writes catch
 * SharedFileConcurrencyException. When the institutional inventory feature is available, a
 * conflicting write is retried: for the session document, the newer remote copy is merged with the
 * local one first. EnsureStorage must run before any read, so that the sessions folder and the
 * index file exist.
 */
using System.Text.Json;
using CalteMex.Entities;
using CalteMex.Collections;
using CalteMex.LocationTracking;
using CalteMex.Licensing;
using CalteMex.Storage;
using PhoneScanner;

namespace CalteMex.Inventory;

/// <summary>
/// Holds no mutable state apart from the injected paths. Every read and write goes through files,
/// so several instances, or several processes, can work on the same sessions.
/// </summary>
public sealed class InventorySessionStore
{
    /// <summary>
    /// A null naming policy writes the C# property names unchanged. Existing files must therefore
    /// keep matching those names exactly.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null
    };

    private readonly CollectionPaths _paths;

    public InventorySessionStore(CollectionPaths paths)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
    }

    /// <summary>
    /// Returns an empty index when storage or the file has no content. Otherwise it backfills
    /// summary fields that may be zero or blank in entries written with fewer fields.
    /// </summary>
    public InventorySessionIndex LoadIndex()
    {
        EnsureStorage();

        if (!SharedJsonFileStore.TryReadText(_paths.InventoryIndexFile, out string data, trackVersion: true) ||
            string.IsNullOrWhiteSpace(data))
        {
            return new InventorySessionIndex();
        }

        var index = JsonSerializer.Deserialize<InventorySessionIndex>(data, JsonOptions)
            ?? new InventorySessionIndex();
        // Raises the schema version to at least 3 and never lowers it.
        index.SchemaVersion = Math.Max(3, index.SchemaVersion);
        index.Sessions ??= [];

        foreach (var entry in index.Sessions)
        {
            // A zero resolved count with verified items is treated as unset. For example,
            // ResolvedCount 0 with VerifiedCount 4 becomes 4.
            if (entry.ResolvedCount == 0 && entry.VerifiedCount > 0)
            {
                entry.ResolvedCount = entry.VerifiedCount;
            }

            if (string.IsNullOrWhiteSpace(entry.ScopeDisplay))
            {
                entry.ScopeDisplay = entry.ScopeType == "LocationSubtree"
                    ? "Location / subtree"
                    : "Entire collection";
            }

            // Rebuilds the total from its parts when it is zero. For example, Missing 2,
            // Unexpected 1 and WrongLocation 0 give ExceptionCount 3.
            if (entry.ExceptionCount == 0)
            {
                entry.ExceptionCount = entry.MissingCount + entry.UnexpectedCount + entry.WrongLocationCount;
            }

            // Only when nothing is recorded as resolved are all exceptions treated as open.
            // Continuing the example, OpenExceptionCount becomes 3.
            if (entry.OpenExceptionCount == 0 && entry.ExceptionCount > 0 && entry.ResolvedExceptionCount == 0)
            {
                entry.OpenExceptionCount = entry.ExceptionCount;
            }
        }

        return index;
    }

    /// <summary>
    /// Returns null for an empty id, a missing or blank file, or JSON that deserializes to null. A
    /// loaded session is always normalized before it is returned.
    /// </summary>
    public InventorySession? Load(Guid sessionId)
    {
        if (sessionId == Guid.Empty)
        {
            return null;
        }

        EnsureStorage();
        string file = GetSessionFile(sessionId);
        if (!SharedJsonFileStore.TryReadText(file, out string data, trackVersion: true) || string.IsNullOrWhiteSpace(data))
        {
            return null;
        }

        var session = JsonSerializer.Deserialize<InventorySession>(data, JsonOptions);
        if (session is null)
        {
            return null;
        }

        Normalize(session);
        return session;
    }

    /// <summary>
    /// Snapshots every loaded specimen as an expected item, ordered by inventory number and then by
    /// title, ignoring case. The session is persisted before it is returned.
    /// </summary>
    public InventorySession CreateEntireCollectionBaseline(string title, string note, string? createdBy = null)
    {
        CalteMex.Licensing.EntitlementAuthorization.Demand(CalteMex.Licensing.CalteMexFeature.InventoryManagement, CalteMex.Licensing.EntitlementOperation.Edit);
        string resolvedTitle = NormalizeTitle(title);
        DateTimeOffset now = DateTimeOffset.Now;
        var specimens = new FossilIndex(_paths)
            .LoadRecords(true)
            .OrderBy(record => record.InventoryNumber, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(record => record.RecordTitle, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        // A failure to load the location catalog does not stop the baseline. Items are then built
        // against an empty catalog.
        var locations = LoadLocationCatalogOrEmpty();
        var session = CreateSession(resolvedTitle, note, createdBy, now, "EntireCollection", null, null, false);
        session.Items = specimens.Select(record => CreateItem(record, locations)).ToList();
        session.BaselineSpecimenCount = session.Items.Count;
        // The skipped count compares the specimen files on disk with the records that were loaded.
        session.BaselineSkippedCount = CountSkippedSpecimens(specimens.Length);

        Save(session);
        return session;
    }

    /// <summary>
    /// Throws InvalidOperationException when the location no longer exists or is not scoped
    /// "Internal". The check on the location comes before any specimen is loaded.
    /// </summary>
    public InventorySession CreateLocationBaseline(
        string title,
        string note,
        Guid locationId,
        bool includeDescendants,
        string? createdBy = null)
    {
        CalteMex.Licensing.EntitlementAuthorization.Demand(CalteMex.Licensing.CalteMexFeature.InventoryLocationManagement, CalteMex.Licensing.EntitlementOperation.Edit);
        string resolvedTitle = NormalizeTitle(title);
        var store = new CollectionLocationStore(_paths);
        CollectionLocationCatalog catalog = store.Load();
        CollectionLocation? location = CollectionLocationStore.Find(catalog, locationId);
        if (location is null)
        {
            throw new InvalidOperationException("The selected inventory location no longer exists.");
        }

        if (!string.Equals(location.Scope, "Internal", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Location inventories must use an internal collection location.");
        }

        DateTimeOffset now = DateTimeOffset.Now;
        var specimens = new FossilIndex(_paths).LoadRecords(true);
        // The scope is the root location plus, when includeDescendants is set, every catalog
        // location beneath it. Specimens are matched on their current location, not their home
        // location.
        var scopeLocationIds = catalog.Locations
            .Where(candidate => candidate.Id == locationId ||
                (includeDescendants && CollectionLocationStore.IsDescendantOf(catalog, candidate.Id, locationId)))
            .Select(candidate => candidate.Id)
            .Distinct()
            .ToList();
        var selectedSpecimens = specimens
            .Where(record => record.CurrentLocationId is Guid currentId && scopeLocationIds.Contains(currentId))
            .OrderBy(record => record.InventoryNumber, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(record => record.RecordTitle, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        string scopePath = CollectionLocationStore.GetDisplayPath(catalog, locationId, " › ");
        var session = CreateSession(resolvedTitle, note, createdBy, now, "LocationSubtree", locationId, scopePath, includeDescendants);
        // Replaces the root-only list that CreateSession set with the full scope list.
        session.ScopeLocationIds = scopeLocationIds;
        session.Items = selectedSpecimens.Select(record => CreateItem(record, catalog)).ToList();
        session.BaselineSpecimenCount = session.Items.Count;
        // The skipped count is taken against all loaded specimens, not only those in the scope.
        session.BaselineSkippedCount = CountSkippedSpecimens(specimens.Count);

        Save(session);
        return session;
    }

    /// <summary>
    /// Needs the inventory edit entitlement, and also the location entitlement for
    /// "LocationSubtree" scopes. The document is written before the index, and the index entry is
    /// built from the persisted, possibly merged, session rather than from the argument.
    /// </summary>
    public void Save(InventorySession session)
    {
        CalteMex.Licensing.EntitlementAuthorization.Demand(CalteMex.Licensing.CalteMexFeature.InventoryManagement, CalteMex.Licensing.EntitlementOperation.Edit);
        ArgumentNullException.ThrowIfNull(session);
        if (session.ScopeType == "LocationSubtree")
        {
            CalteMex.Licensing.EntitlementAuthorization.Demand(CalteMex.Licensing.CalteMexFeature.InventoryLocationManagement, CalteMex.Licensing.EntitlementOperation.Edit);
        }

        Normalize(session);
        Validate(session);
        Directory.CreateDirectory(_paths.InventorySessionsFolder);

        var persisted = SaveSessionDocumentMerged(session);
        SaveSessionIndexEntry(persisted);
    }

    /// <summary>
    /// Makes up to four write attempts. A concurrency conflict is retried only while the
    /// institutional feature is available and attempt &lt; 3. Any other conflict is rethrown, and
    /// so is one where the remote document has disappeared.
    /// </summary>
    private InventorySession SaveSessionDocumentMerged(InventorySession session)
    {
        string file = GetSessionFile(session.SessionId);
        var candidate = session;
        for (int attempt = 0; attempt < 4; attempt++)
        {
            try
            {
                SharedJsonFileStore.WriteJsonText(
                    file,
                    JsonSerializer.Serialize(candidate, JsonOptions),
                    true,
                    true);
                return candidate;
            }
            catch (SharedFileConcurrencyException) when (FeatureManager.IsAvailable(CalteMexFeature.InstitutionalInventoryManagement) && attempt < 3)
            {
                var remote = Load(session.SessionId);
                if (remote is null)
                {
                    throw;
                }

                // Folds the local changes into the freshly loaded remote copy, then normalizes and
                // validates it again before the next write attempt.
                candidate = MergeConcurrentInventoryEvidence(remote, candidate);
                Normalize(candidate);
                Validate(candidate);
            }
        }

        return candidate;
    }

    /// <summary>
    /// Reloads the whole index on each attempt, so entries written by others since the last read
    /// are kept. Only this session's entry is added or replaced.
    /// </summary>
    private void SaveSessionIndexEntry(InventorySession session)
    {
        for (int attempt = 0; attempt < 4; attempt++)
        {
            InventorySessionIndex index = LoadIndex();
            InventorySessionIndexEntry? entry = index.Sessions.FirstOrDefault(candidate => candidate.SessionId == session.SessionId);
            if (entry is null)
            {
                entry = new InventorySessionIndexEntry { SessionId = session.SessionId };
                index.Sessions.Add(entry);
            }

            ApplySession(entry, session);
            // Entries are kept newest first by StartedAt. Entries with the same start are ordered
            // by inventory number, descending and ignoring case.
            index.Sessions = index.Sessions
                .OrderByDescending(candidate => candidate.StartedAt)
                .ThenByDescending(candidate => candidate.InventoryNumber, StringComparer.OrdinalIgnoreCase)
                .ToList();
            try
            {
                SaveIndex(index);
                break;
            }
            catch (SharedFileConcurrencyException) when (FeatureManager.IsAvailable(CalteMexFeature.InstitutionalInventoryManagement) && attempt < 3)
            {
                // The next attempt reloads the index before writing again.
                continue;
            }
        }
    }

    /// <summary>
    /// Combines two divergent inventory session documents. Scope and items
    /// survive from the remote copy; verification results and exception
    /// resolutions survive independently by their own dates.
    /// A completed status is never lost to a stale local copy.
    /// </summary>
    public static InventorySession MergeConcurrentInventoryEvidence(InventorySession remote, InventorySession local)
    {
        // The result is the remote instance itself, so remote is changed in place and returned.
        var value = remote;
        // Assigned users are the trimmed, case-insensitive union of both lists. Blank entries are
        // dropped.
        value.AssignedUsers = remote.AssignedUsers
            .Concat(local.AssignedUsers)
            .Where(user => !string.IsNullOrWhiteSpace(user))
            .Select(user => user.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        foreach (var localItem in local.Items)
        {
            // Items present only in the local copy are appended.
            var remoteItem = value.FindItem(localItem.SpecimenId);
            if (remoteItem is null)
            {
                value.Items.Add(localItem);
                // Invalidated after each add so that later FindItem calls do not rely on a lookup
                // built before the item existed.
                value.InvalidateItemLookup();
                continue;
            }

            // Local verification wins when the remote has none, or when the local date is the same
            // or later. Ties therefore go to the local copy.
            if (localItem.VerifiedAt is { } localVerified &&
                (remoteItem.VerifiedAt is not { } remoteVerified || localVerified >= remoteVerified))
            {
                ApplyVerificationEvidence(localItem, remoteItem);
            }

            // Exception resolutions are compared by their own date, independently of verification.
            // A later remote verification can therefore sit alongside a later local resolution.
            if (localItem.ExceptionResolutionAt is { } localResolved &&
                (remoteItem.ExceptionResolutionAt is not { } remoteResolved || localResolved >= remoteResolved))
            {
                ApplyExceptionResolutionEvidence(localItem, remoteItem);
            }
        }

        // A local completion is taken unless the remote copy completed strictly later. For
        // example, a remote InProgress copy merged with a local Completed one becomes Completed,
        // and its pause is cleared.
        if (local.Status == "Completed" &&
            local.CompletedAt is { } localCompleted &&
            (remote.Status != "Completed" ||
             remote.CompletedAt is not { } remoteCompleted ||
             localCompleted >= remoteCompleted))
        {
            value.Status = local.Status;
            value.CompletedAt = local.CompletedAt;
            value.PausedAt = null;
        }
        else if (remote.Status != "Completed" &&
                 local.PausedAt is { } localPaused &&
                 (remote.PausedAt is not { } remotePaused || localPaused >= remotePaused))
        {
            value.Status = local.Status;
            value.PausedAt = local.PausedAt;
        }

        return value;
    }

    /// <summary>
    /// Copies every field of a scan or verification as one unit, so that status, location and scan
    /// details always come from the same source.
    /// </summary>
    private static void ApplyVerificationEvidence(InventorySessionItem source, InventorySessionItem target)
    {
        target.Status = source.Status;
        target.VerifiedAt = source.VerifiedAt;
        target.VerifiedBy = source.VerifiedBy;
        target.ObservedLocationId = source.ObservedLocationId;
        target.ObservedLocationPathSnapshot = source.ObservedLocationPathSnapshot;
        target.PiecesFound = source.PiecesFound;
        target.Note = source.Note;
        target.LastScanSource = source.LastScanSource;
        target.LastScannedCode = source.LastScannedCode;
        target.LastScanDevice = source.LastScanDevice;
    }

    /// <summary>
    /// Copies the resolution fields as one unit, including the movement id and the resolution
    /// location.
    /// </summary>
    private static void ApplyExceptionResolutionEvidence(InventorySessionItem source, InventorySessionItem target)
    {
        target.ExceptionResolutionStatus = source.ExceptionResolutionStatus;
        target.ExceptionResolutionAt = source.ExceptionResolutionAt;
        target.ExceptionResolutionBy = source.ExceptionResolutionBy;
        target.ExceptionResolutionNote = source.ExceptionResolutionNote;
        target.ExceptionResolutionMovementId = source.ExceptionResolutionMovementId;
        target.ResolutionLocationId = source.ResolutionLocationId;
        target.ResolutionLocationPathSnapshot = source.ResolutionLocationPathSnapshot;
    }

    /// <summary>
    /// Uses the highest numeric suffix under the "INV-{year}-" prefix, plus one, padded to four
    /// digits. If the index holds suffixes 0007 and 0012, the result ends in 0013. Numbers with a
    /// non-numeric suffix are ignored. Past 9999, the format produces five digits.
    /// </summary>
    public string NextInventoryNumber(DateTimeOffset? when = null)
    {
        int year = (when ?? DateTimeOffset.Now).Year;
        string prefix = $"INV-{year}-";
        var index = LoadIndex();
        int highest = 0;
        foreach (var entry in index.Sessions)
        {
            string number = entry.InventoryNumber ?? string.Empty;
            if (!number.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (int.TryParse(number[prefix.Length..], out int parsed))
            {
                highest = Math.Max(highest, parsed);
            }
        }

        return prefix + (highest + 1).ToString("0000");
    }

    /// <summary>
    /// Derives the file name from the session id in "N" format, which has 32 hex digits and no
    /// hyphens.
    /// </summary>
    public string GetSessionFile(Guid sessionId)
    {
        return Path.Combine(_paths.InventorySessionsFolder, sessionId.ToString("N") + ".json");
    }

    /// <summary>
    /// Creates new sessions at schema version 5, with status "InProgress". The created, started and
    /// baseline timestamps are all set to the same instant.
    /// </summary>
    private InventorySession CreateSession(
        string title,
        string note,
        string? createdBy,
        DateTimeOffset now,
        string scopeType,
        Guid? scopeLocationId,
        string? scopePath,
        bool includeDescendants)
    {
        // A blank creator falls back to the operating-system user name.
        string creator = string.IsNullOrWhiteSpace(createdBy) ? Environment.UserName : createdBy.Trim();
        return new InventorySession
        {
            SchemaVersion = 5,
            SessionId = Guid.NewGuid(),
            InventoryNumber = NextInventoryNumber(now),
            Title = title,
            ScopeType = scopeType,
            ScopeLocationId = scopeLocationId,
            ScopeLocationPathSnapshot = string.IsNullOrWhiteSpace(scopePath) ? null : scopePath,
            IncludeDescendantLocations = includeDescendants,
            ScopeLocationIds = scopeLocationId is Guid rootId ? [rootId] : [],
            Status = "InProgress",
            CreatedAt = now,
            StartedAt = now,
            BaselineCreatedAt = now,
            CreatedBy = creator,
            AssignedUsers = FeatureManager.IsAvailable(CalteMexFeature.InstitutionalInventoryManagement)
                ? [creator]
                : [],
            Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
        };
    }

    /// <summary>
    /// Takes a snapshot of the record's expected home and current locations, with their display
    /// paths, so that the session stays readable after specimens are moved.
    /// </summary>
    private InventorySessionItem CreateItem(SpecimenRecord record, CollectionLocationCatalog locations)
    {
        return new InventorySessionItem
        {
            SpecimenId = record.SpecimenId,
            IsExpected = true,
            InventoryNumberSnapshot = record.InventoryNumber,
            RecordTitleSnapshot = record.RecordTitle,
            ExpectedHomeLocationId = record.HomeLocationId,
            ExpectedHomeLocationPathSnapshot = CollectionLocationStore.GetDisplayPath(locations, record.HomeLocationId, " › "),
            ExpectedCurrentLocationId = record.CurrentLocationId,
            ExpectedCurrentLocationPathSnapshot = CollectionLocationStore.GetDisplayPath(locations, record.CurrentLocationId, " › "),
            ExpectedLocationStatusSnapshot = record.LocationStatus,
            Status = "NotChecked",
        };
    }

    private CollectionLocationCatalog LoadLocationCatalogOrEmpty()
    {
        try
        {
            return new CollectionLocationStore(_paths).Load();
        }
        catch
        {
            return new CollectionLocationCatalog();
        }
    }

    /// <summary>
    /// Returns the difference between the JSON files found under the fossils folder and its
    /// subfolders and the loaded count, never less than zero. For example, 120 files and 115 loaded
    /// records give 5.
    /// </summary>
    private int CountSkippedSpecimens(int loadedCount)
    {
        int fileCount = Directory.Exists(_paths.FossilsFolder)
            ? Directory.EnumerateFiles(_paths.FossilsFolder, "*.json", SearchOption.AllDirectories).Count()
            : 0;
        return Math.Max(0, fileCount - loadedCount);
    }

    /// <summary>
    /// Returns false for null or empty ids, and true for the root itself. A descendant counts only
    /// when includeDescendants is set.
    /// </summary>
    internal static bool IsLocationInScope(
        CollectionLocationCatalog catalog,
        Guid? locationId,
        Guid rootLocationId,
        bool includeDescendants)
    {
        if (locationId is not Guid id || id == Guid.Empty)
        {
            return false;
        }

        if (id == rootLocationId)
        {
            return true;
        }

        return includeDescendants && CollectionLocationStore.IsDescendantOf(catalog, id, rootLocationId);
    }

    /// <summary>
    /// Returns the trimmed title. A null, empty or whitespace title throws.
    /// </summary>
    private static string NormalizeTitle(string title)
    {
        string value = (title ?? string.Empty).Trim();
        if (value.Length == 0)
        {
            throw new InvalidOperationException("An inventory title is required.");
        }

        return value;
    }

    /// <summary>
    /// Does nothing when the data folder is absent. Otherwise it creates the sessions folder and,
    /// if the index file is missing, writes an empty version-3 index.
    /// </summary>
    private void EnsureStorage()
    {
        if (!Directory.Exists(_paths.DataFolder))
        {
            return;
        }

        SharedFileLockService.RunWithRetries(
            () => Directory.CreateDirectory(_paths.InventorySessionsFolder),
            "initialize",
            _paths.InventoryIndexFile);
        if (File.Exists(_paths.InventoryIndexFile))
        {
            return;
        }

        var index = new InventorySessionIndex { SchemaVersion = 3, Sessions = [] };
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(index, JsonOptions);
        // The create-new write lets only one writer create the file. A failure is ignored when the
        // file exists by the time it is caught, which covers the case where another writer created
        // it first.
        try
        {
            SharedFileLockService.RunWithRetries(
                () => WriteIndexFileExclusive(bytes),
                "initialize",
                _paths.InventoryIndexFile);
        }
        catch (SharedStorageUnavailableException) when (File.Exists(_paths.InventoryIndexFile))
        {
        }

        // Runs whenever storage exists, including when the file already existed before this call.
        SharedJsonFileStore.TrackCurrentVersion(_paths.InventoryIndexFile);
    }

    /// <summary>
    /// FileMode.CreateNew fails if the file already exists, so an existing index is never
    /// overwritten here. The write-through flush pushes the bytes to disk before the method
    /// returns.
    /// </summary>
    private void WriteIndexFileExclusive(byte[] bytes)
    {
        using var stream = new FileStream(
            _paths.InventoryIndexFile,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.Read,
            16384,
            FileOptions.WriteThrough);
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush(true);
    }

    /// <summary>
    /// Applies the same schema floor and null-list repair as LoadIndex before writing.
    /// </summary>
    private void SaveIndex(InventorySessionIndex index)
    {
        Directory.CreateDirectory(_paths.InventoryFolder);
        index.SchemaVersion = Math.Max(3, index.SchemaVersion);
        index.Sessions ??= [];
        SharedJsonFileStore.WriteJsonText(
            _paths.InventoryIndexFile,
            JsonSerializer.Serialize(index, JsonOptions),
            true,
            true);
    }

    /// <summary>
    /// Copies the session's summary counts into its index entry. ModifiedAt is stamped with the
    /// time the index is written, not the session's own time.
    /// </summary>
    private static void ApplySession(InventorySessionIndexEntry entry, InventorySession session)
    {
        entry.InventoryNumber = session.InventoryNumber;
        entry.Title = session.Title;
        entry.ScopeType = session.ScopeType;
        entry.ScopeDisplay = session.ScopeType == "LocationSubtree"
            ? session.ScopeLocationPathSnapshot
            : "Entire collection";
        entry.Status = session.Status;
        entry.StartedAt = session.StartedAt;
        entry.CompletedAt = session.CompletedAt;
        entry.ExpectedCount = session.ExpectedCount;
        entry.VerifiedCount = session.VerifiedCount;
        entry.ResolvedCount = session.ResolvedExpectedCount;
        entry.MissingCount = session.MissingCount;
        entry.UnexpectedCount = session.UnexpectedCount;
        entry.WrongLocationCount = session.WrongLocationCount;
        entry.ExceptionCount = session.ExceptionCount;
        entry.ResolvedExceptionCount = session.ResolvedExceptionCount;
        entry.FlaggedExceptionCount = session.FlaggedExceptionCount;
        entry.OpenExceptionCount = session.OpenExceptionCount;
        entry.ModifiedAt = DateTimeOffset.Now;
    }

    private static string? TrimOrNull(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Trims text fields and fills blanks with defaults ("EntireCollection", "InProgress",
    /// "NotChecked"). It also removes empty and duplicate scope ids, and puts the root first in the
    /// scope list when it is missing.
    /// </summary>
    private static void Normalize(InventorySession session)
    {
        session.SchemaVersion = Math.Max(5, session.SchemaVersion);
        session.Items ??= [];
        session.AssignedUsers ??= [];
        session.AssignedUsers = session.AssignedUsers
            .Where(user => !string.IsNullOrWhiteSpace(user))
            .Select(user => user.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Invalidated because the Items list may have been replaced, for example by
        // deserialization or the null repair above.
        session.InvalidateItemLookup();
        session.Title = (session.Title ?? string.Empty).Trim();
        session.InventoryNumber = (session.InventoryNumber ?? string.Empty).Trim();
        session.ScopeType = string.IsNullOrWhiteSpace(session.ScopeType) ? "EntireCollection" : session.ScopeType.Trim();
        session.Status = string.IsNullOrWhiteSpace(session.Status) ? "InProgress" : session.Status.Trim();
        session.ScopeLocationPathSnapshot = TrimOrNull(session.ScopeLocationPathSnapshot);
        session.ScopeLocationIds ??= [];
        session.ScopeLocationIds = session.ScopeLocationIds
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToList();
        if (session.ScopeType == "LocationSubtree" &&
            session.ScopeLocationId is Guid rootId &&
            !session.ScopeLocationIds.Contains(rootId))
        {
            session.ScopeLocationIds.Insert(0, rootId);
        }

        foreach (var item in session.Items)
        {
            item.Status = string.IsNullOrWhiteSpace(item.Status) ? "NotChecked" : item.Status.Trim();
            item.ExpectedHomeLocationPathSnapshot = TrimOrNull(item.ExpectedHomeLocationPathSnapshot);
            item.ExpectedCurrentLocationPathSnapshot = TrimOrNull(item.ExpectedCurrentLocationPathSnapshot);
            item.ObservedLocationPathSnapshot = TrimOrNull(item.ObservedLocationPathSnapshot);
            item.LastScanSource = TrimOrNull(item.LastScanSource);
            item.LastScannedCode = TrimOrNull(item.LastScannedCode);
            item.LastScanDevice = TrimOrNull(item.LastScanDevice);
            item.ExceptionResolutionStatus = TrimOrNull(item.ExceptionResolutionStatus);
            item.ExceptionResolutionBy = TrimOrNull(item.ExceptionResolutionBy);
            item.ExceptionResolutionNote = TrimOrNull(item.ExceptionResolutionNote);
            item.ResolutionLocationPathSnapshot = TrimOrNull(item.ResolutionLocationPathSnapshot);
            // Items whose status is not an exception status lose all their resolution fields.
            // Resolution data therefore exists only on exception items.
            if (!InventoryExceptionRules.IsExceptionStatus(item.Status))
            {
                item.ExceptionResolutionStatus = null;
                item.ExceptionResolutionAt = null;
                item.ExceptionResolutionBy = null;
                item.ExceptionResolutionNote = null;
                item.ExceptionResolutionMovementId = null;
                item.ResolutionLocationId = null;
                item.ResolutionLocationPathSnapshot = null;
            }
        }

        // The baseline count is recomputed from ExpectedCount each time, so any stored value is
        // overwritten.
        session.BaselineSpecimenCount = session.ExpectedCount;
    }

    /// <summary>
    /// Runs after Normalize on every save. It throws InvalidDataException for an empty id, number
    /// or title, for a location scope without a root or with a root missing from the scope ids, for
    /// an empty or duplicate specimen id, and for a completed status without a completion date.
    /// </summary>
    private static void Validate(InventorySession session)
    {
        if (session.SessionId == Guid.Empty)
        {
            throw new InvalidDataException("An inventory session requires an ID.");
        }

        if (string.IsNullOrWhiteSpace(session.InventoryNumber))
        {
            throw new InvalidDataException("An inventory session requires an inventory number.");
        }

        if (string.IsNullOrWhiteSpace(session.Title))
        {
            throw new InvalidDataException("An inventory session requires a title.");
        }

        if (session.ScopeType == "LocationSubtree" && session.ScopeLocationId is null)
        {
            throw new InvalidDataException("A location inventory requires a scope location.");
        }

        if (session.ScopeType == "LocationSubtree" &&
            session.ScopeLocationId is Guid rootId &&
            !session.ScopeLocationIds.Contains(rootId))
        {
            throw new InvalidDataException("A location inventory scope must include its root location.");
        }

        if (session.Items.Any(item => item.SpecimenId == Guid.Empty))
        {
            throw new InvalidDataException("Every inventory item requires a specimen ID.");
        }

        if (session.Items.GroupBy(item => item.SpecimenId).Any(group => group.Count() > 1))
        {
            throw new InvalidDataException("A specimen may appear only once in an inventory session.");
        }

        if (session.Status == "Completed" && session.CompletedAt is null)
        {
            throw new InvalidDataException("A completed inventory requires a completion date.");
        }
    }
}
