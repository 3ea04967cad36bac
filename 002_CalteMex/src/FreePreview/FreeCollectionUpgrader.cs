using System.Text.Json;
using System.Text.Json.Nodes;
using CalteMex.Collections;
using CalteMex.Distribution;
using CalteMex.Licensing;
using CalteMex.Storage;

namespace FreePreview;

/// <summary>
/// Copies an older Pro installation's collection registrations into the free registry once per
/// user, and picks an active collection for this user.
/// </summary>
internal static class FreeCollectionUpgrader
{
    private sealed record CollectionRegistration(
        Guid Id,
        string Folder,
        string? Name,
        JsonObject Json);

    private static readonly JsonNodeOptions NodeOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private static readonly JsonDocumentOptions DocumentOptions = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip
    };

    private static readonly JsonSerializerOptions OutputOptions = new()
    {
        WriteIndented = true
    };

    internal static void Upgrade()
    {
        // Runs only when the free edition uses the default installed storage layout.
        if (!CalteMexStoragePaths.UsesDefaultInstalledProStorage)
        {
            return;
        }

        string proRegistryPath = Path.Combine(
            CalteMexPaths.ConfigurationRoot,
            "collections.json");

        if (!File.Exists(proRegistryPath))
        {
            return;
        }

        // Demanded before any state is read or any file is written.
        CollectionMutationGuard.Demand(
            "upgrade the FREE collection catalog");

        CalteMexUserState proState =
            CalteMexUserStateStore.Load();

        string proUsersRoot = Path.Combine(
            CalteMexPaths.UserStateRoot,
            "System",
            "Users");

        // Falls back to the Pro "_default" user's state when the current user has none.
        string proCurrentUserStatePath = Path.Combine(
            proUsersRoot,
            CalteMexUserStorage.CurrentUserKey,
            CalteMexUserStateStore.StateFileName);

        if (!File.Exists(proCurrentUserStatePath))
        {
            proCurrentUserStatePath = Path.Combine(
                proUsersRoot,
                CalteMexUserStorage.DefaultUserFolderName,
                CalteMexUserStateStore.StateFileName);
        }

        // This marker is the *free* installation's upgrade status. It must
        // never be copied from the Pro user's state.
        if (UpgradeRegistry(
                proRegistryPath,
                proCurrentUserStatePath,
                CalteMexStoragePaths.CollectionRegistryPath,
                proState))
        {
            // Saved only when UpgradeRegistry ran to completion, which is the only case where it
            // sets the marker.
            CalteMexUserStateStore.Save(proState);
        }
    }

    /// <summary>
    /// Returns false without touching the state when the upgrade is already done, when both
    /// registries are the same file, when the Pro registry is missing, or when it has no usable
    /// collections. In that last case the upgrade is retried on the next start.
    /// </summary>
    internal static bool UpgradeRegistry(
        string proRegistryPath,
        string proCurrentUserStatePath,
        string freeRegistryPath,
        CalteMexUserState calteMexUserState)
    {
        if (calteMexUserState.FreeCollectionUpgradeCompleted ||
            SamePath(proRegistryPath, freeRegistryPath) ||
            !File.Exists(proRegistryPath))
        {
            return false;
        }

        // Parse errors in the Pro registry are not caught and abort the upgrade.
        JsonObject proServer = ParseObject(
            File.ReadAllText(proRegistryPath),
            proRegistryPath);

        List<CollectionRegistration> proCollections =
            ParseProCollections(GetCollectionArray(proServer));

        if (proCollections.Count == 0)
        {
            return false;
        }

        Guid? selectedProCollectionId =
            ParseGuid(proServer["active_collection_id"]);

        if (File.Exists(proCurrentUserStatePath))
        {
            try
            {
                JsonObject proUserState = ParseObject(
                    File.ReadAllText(proCurrentUserStatePath),
                    proCurrentUserStatePath);

                Guid? proUserActiveId = ParseGuid(
                    proUserState["active_collection_id"]);

                // The Pro user's own selection outranks the Pro registry's selection.
                selectedProCollectionId = proUserActiveId ??
                    selectedProCollectionId;
            }
            catch (Exception exception) when (
                exception is IOException ||
                exception is UnauthorizedAccessException ||
                exception is JsonException ||
                exception is InvalidDataException)
            {
                // A damaged Pro user state does not erase the still-valid
                // server registry. The fallback below selects a sensible
                // collection deterministically.
            }
        }

        Directory.CreateDirectory(
            Path.GetDirectoryName(
                Path.GetFullPath(freeRegistryPath))!);

        // Return value ignored: a missing or blank free registry is treated as an empty object.
        SharedJsonFileStore.TryReadText(
            freeRegistryPath,
            out string? freeJson,
            true);

        JsonObject freeServer = string.IsNullOrWhiteSpace(freeJson)
            ? new JsonObject(NodeOptions)
            : ParseObject(freeJson, freeRegistryPath);

        JsonArray freeCollections = GetCollectionArray(freeServer);
        List<CollectionRegistration> freeRecords =
            ParseProCollections(freeCollections);

        Guid? selectedFreeCollectionId =
            calteMexUserState.ActiveCollectionId ??
            ParseGuid(freeServer["active_collection_id"]);

        CollectionRegistration? selectedFreeCollection = freeRecords.FirstOrDefault(
            item => selectedFreeCollectionId.HasValue &&
                item.Id == selectedFreeCollectionId.Value);

        bool changed = false;
        Dictionary<Guid, CollectionRegistration> resultByProId = new();

        // A Pro entry matches a free one by id first, then by the same data folder. TryAdd keeps
        // the first mapping when Pro ids repeat.
        foreach (CollectionRegistration candidate in proCollections)
        {
            CollectionRegistration? existing = freeRecords.FirstOrDefault(
                item => item.Id == candidate.Id);

            existing ??= freeRecords.FirstOrDefault(
                item => SamePath(item.Folder, candidate.Folder));

            if (existing is null)
            {
                // DeepClone is required because a JsonNode can have only one parent, and
                // candidate.Json still belongs to the Pro array.
                freeCollections.Add(candidate.Json.DeepClone());
                freeRecords.Add(candidate);
                existing = candidate;
                changed = true;
            }

            resultByProId.TryAdd(candidate.Id, existing);
        }

        // The current choice is replaced when nothing is selected, or when the selection is the
        // "Existing CalteMex Collection" entry whose folder is gone.
        bool selectionMissing = selectedFreeCollection is null ||
            (string.Equals(
                selectedFreeCollection.Name,
                "Existing CalteMex Collection",
                StringComparison.OrdinalIgnoreCase) &&
            !Directory.Exists(selectedFreeCollection.Folder));

        if (selectionMissing)
        {
            // Order: mapped Pro selection with an existing folder, then the first migrated
            // collection with an existing folder, then the prior choice, which may be null.
            CollectionRegistration? mappedSelection = selectedProCollectionId is
                { } proSelectionId &&
                resultByProId.TryGetValue(
                    proSelectionId,
                    out CollectionRegistration? match) &&
                Directory.Exists(match.Folder)
                    ? match
                    : null;

            CollectionRegistration? existing = resultByProId.Values
                .FirstOrDefault(item => Directory.Exists(item.Folder));

            selectedFreeCollectionId = mappedSelection?.Id ??
                existing?.Id ??
                selectedFreeCollection?.Id;
        }

        // The registry is rewritten only when entries were appended. The selection and the marker
        // are set in either case.
        if (changed)
        {
            SharedJsonFileStore.WriteJsonText(
                freeRegistryPath,
                freeServer.ToJsonString(OutputOptions),
                backupExisting: true);
        }

        calteMexUserState.ActiveCollectionId = selectedFreeCollectionId;
        calteMexUserState.FreeCollectionUpgradeCompleted = true;
        return true;
    }

    private static JsonObject ParseObject(string json, string path)
    {
        return JsonNode.Parse(
            json,
            NodeOptions,
            DocumentOptions) as JsonObject ??
            throw new InvalidDataException(
                "The CalteMex JSON file is not an object: " + path);
    }

    /// <summary>
    /// A missing list is created and attached to the object. Any other non-array value throws.
    /// </summary>
    private static JsonArray GetCollectionArray(JsonObject server)
    {
        if (server["collections"] is JsonArray collections)
        {
            return collections;
        }

        if (server["collections"] is not null)
        {
            throw new InvalidDataException(
                "The CalteMex collection registry does not contain a valid " +
                "collections list.");
        }

        collections = new JsonArray();
        server["collections"] = collections;
        return collections;
    }

    /// <summary>
    /// Used for both registries. Skips non-objects, missing or empty ids, blank folders and folders
    /// CollectionPaths rejects. It keeps the folder as CollectionPaths reports it.
    /// </summary>
    private static List<CollectionRegistration> ParseProCollections(
        JsonArray collections)
    {
        List<CollectionRegistration> parsed = new();

        foreach (JsonObject item in collections.OfType<JsonObject>())
        {
            Guid? id = ParseGuid(item["id"]);

            if (id is not { } nonEmptyId)
            {
                continue;
            }

            string? dataFolder = GetString(item["data_folder"]);
            if (string.IsNullOrWhiteSpace(dataFolder))
            {
                continue;
            }

            try
            {
                CollectionPaths paths = new(dataFolder);
                string? name = GetString(item["name"]);
                parsed.Add(new CollectionRegistration(
                    nonEmptyId,
                    paths.DataFolder,
                    name,
                    item));
            }
            catch (Exception exception) when (
                exception is ArgumentException ||
                exception is NotSupportedException ||
                exception is PathTooLongException)
            {
                // Skip only malformed registry entries. Valid collections
                // from the old Pro installation remain migratable.
            }
        }

        return parsed;
    }

    private static string? GetString(JsonNode? node)
    {
        // Only JSON strings count, so a numeric id or name reads as null.
        return node is JsonValue value &&
            value.TryGetValue(out string? text)
                ? text
                : null;
    }

    private static Guid? ParseGuid(JsonNode? node)
    {
        string? value = GetString(node);

        // Guid.Empty is treated the same as absent.
        return Guid.TryParse(value, out Guid id) && id != Guid.Empty
            ? id
            : null;
    }

    /// <summary>
    /// Relative paths resolve against the current directory. A trailing separator and letter case
    /// are ignored, so "C:\Data\" equals "c:\data".
    /// </summary>
    private static bool SamePath(string left, string right)
    {
        string normalizedLeft = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(left));

        string normalizedRight = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(right));

        return string.Equals(
            normalizedLeft,
            normalizedRight,
            StringComparison.OrdinalIgnoreCase);
    }
}
