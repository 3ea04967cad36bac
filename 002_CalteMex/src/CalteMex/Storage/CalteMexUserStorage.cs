using System.IO;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalteMex.Security;

namespace CalteMex.Storage;

/// <summary>
/// Provides the per-user storage folder for the current CalteMex session.
/// </summary>
public static class CalteMexUserStorage
{
    public const string DefaultUserFolderName = "_default";

    /// <summary>
    /// A missing session user or a blank UserId resolves to the shared "_default" folder.
    /// </summary>
    public static string CurrentUserKey =>
        SanitizeUserKey(CalteMexSession.CurrentUser?.UserId);

    public static string GetUserRoot(string? userId = null)
    {
        // An explicit userId wins over the session user, but blank or whitespace still falls back
        // to "_default".
        string key = SanitizeUserKey(userId ?? CalteMexSession.CurrentUser?.UserId);

        return Path.Combine(
            CalteMexStoragePaths.UsersRoot,
            key);
    }

    public static string GetCurrentUserFilePath(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            throw new ArgumentException(
                "A file name is required.",
                nameof(fileName));
        }

        return Path.Combine(
            GetUserRoot(),
            fileName);
    }

    internal static void EnsureUserRoot(string userRoot)
    {
        try
        {
            // Access denial is rethrown as SharedStorageUnavailableException, so callers see one
            // storage-unavailable type for this operation.
            SharedFileLockService.RunWithRetries(
                () => Directory.CreateDirectory(userRoot),
                "initialize",
                userRoot);
        }
        catch (UnauthorizedAccessException exception)
        {
            throw new SharedStorageUnavailableException(
                "initialize",
                userRoot,
                exception);
        }
    }

    /// <summary>
    /// Never throws. A case-only rename ("Ann" to "ann") keeps the same folder, and an existing
    /// target folder is never overwritten or merged into.
    /// </summary>
    public static void TryMoveUserRoot(
        string? oldUserId,
        string? newUserId)
    {
        string oldRoot = GetUserRoot(oldUserId);
        string newRoot = GetUserRoot(newUserId);

        if (string.Equals(
                oldRoot,
                newRoot,
                StringComparison.OrdinalIgnoreCase) ||
            !Directory.Exists(oldRoot) ||
            Directory.Exists(newRoot))
        {
            return;
        }

        try
        {
            // Directory.Move needs the target's parent folder to exist.
            Directory.CreateDirectory(
                Path.GetDirectoryName(newRoot)!);

            Directory.Move(oldRoot, newRoot);
            return;
        }
        catch
        {
            // Directory moves can fail across volumes or while another tool
            // is indexing the profile. A merge-copy safely falls back.
        }

        // Fallback copy keeps any file already at the destination and leaves the old root in
        // place. An error part-way leaves a partial copy and is swallowed.
        try
        {
            Directory.CreateDirectory(newRoot);

            foreach (string source in Directory.GetFiles(
                         oldRoot,
                         "*",
                         SearchOption.AllDirectories))
            {
                string relative = Path.GetRelativePath(oldRoot, source);
                string destination = Path.Combine(newRoot, relative);

                Directory.CreateDirectory(
                    Path.GetDirectoryName(destination)!);

                if (!File.Exists(destination))
                {
                    File.Copy(source, destination);
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Example on Windows: " ann:x. " trims to "ann:x.", ':' becomes "ann_x.", and the trailing dot
    /// is dropped, giving "ann_x". Ids such as "a:b" and "a*b" map to the same folder, and "..."
    /// maps to "_default".
    /// </summary>
    public static string SanitizeUserKey(string? userId)
    {
        string value = string.IsNullOrWhiteSpace(userId)
            ? DefaultUserFolderName
            : userId.Trim();

        char[] invalid = Path.GetInvalidFileNameChars();

        foreach (char character in invalid)
        {
            value = value.Replace(character, '_');
        }

        // Windows folder names cannot end with a dot or contain whitespace-only
        // content. Normalize the result while keeping it deterministic.
        value = value.Trim().TrimEnd('.');

        return string.IsNullOrWhiteSpace(value)
            ? DefaultUserFolderName
            : value;
    }
}

public sealed class CalteMexUserState
{
    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; set; } = 1;

    [JsonPropertyName("active_collection_id")]
    public Guid? ActiveCollectionId { get; set; }

    /// <summary>
    /// False is omitted when written, so an absent property reads as not completed.
    /// </summary>
    [JsonPropertyName("free_collection_upgrade_completed")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool FreeCollectionUpgradeCompleted { get; set; }
}

/// <summary>
/// Persists small preferences for the current Windows account/CalteMex user.
/// </summary>
public static class CalteMexUserStateStore
{
    public const string StateFileName = "user-state.json";

    /// <summary>
    /// Serializes access only within this process.
    /// </summary>
    private static readonly object SyncRoot = new();

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    public static string CurrentStatePath
    {
        get
        {
            return CalteMexUserStorage.GetCurrentUserFilePath(
                StateFileName);
        }
    }

    public static Guid? LoadActiveCollectionId()
    {
        return Load().ActiveCollectionId;
    }

    public static void SaveActiveCollectionId(Guid? collectionId)
    {
        CalteMexUserState state = Load();
        state.ActiveCollectionId = collectionId;
        Save(state);
    }

    public static bool HasCurrentState()
    {
        lock (SyncRoot)
        {
            return File.Exists(CurrentStatePath);
        }
    }

    /// <summary>
    /// Creates the user folder as a side effect. A missing file gives defaults. Unparsable JSON is
    /// moved aside and gives defaults. I/O or access errors surface as InvalidDataException
    /// carrying the path.
    /// </summary>
    public static CalteMexUserState Load()
    {
        lock (SyncRoot)
        {
            string statePath = CurrentStatePath;

            try
            {
                string directory = Path.GetDirectoryName(statePath) ??
                    throw new InvalidOperationException(
                        "The CalteMex user-state path is invalid.");

                SharedFileLockService.RunWithRetries(
                    () => Directory.CreateDirectory(directory),
                    "access",
                    statePath);

                if (!SharedJsonFileStore.TryReadText(
                        statePath,
                        out string? json,
                        true))
                {
                    return new CalteMexUserState();
                }

                // A JSON null literal yields defaults. A null text becomes "", which throws
                // JsonException and so quarantines the file.
                CalteMexUserState state =
                    JsonSerializer.Deserialize<CalteMexUserState>(
                        json ?? string.Empty,
                        JsonOptions)
                    ?? new CalteMexUserState();

                // Versions of 0 or below are raised to 1.
                state.SchemaVersion = Math.Max(
                    1,
                    state.SchemaVersion);

                return state;
            }
            catch (Exception exception) when (
                exception is JsonException ||
                exception is NotSupportedException)
            {
                QuarantineCorruptState(statePath);
                return new CalteMexUserState();
            }
            catch (Exception exception) when (
                exception is IOException ||
                exception is UnauthorizedAccessException)
            {
                throw new InvalidDataException(
                    "The CalteMex user state could not be read: " +
                    statePath,
                    exception);
            }
        }
    }

    public static void Save(CalteMexUserState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        // Mutates the caller's object before writing.
        state.SchemaVersion = Math.Max(
            1,
            state.SchemaVersion);

        lock (SyncRoot)
        {
            string statePath = CurrentStatePath;

            Directory.CreateDirectory(
                Path.GetDirectoryName(statePath) ??
                throw new InvalidOperationException(
                    "The CalteMex user-state path is invalid."));

            string json = JsonSerializer.Serialize(
                state,
                JsonOptions);

            SharedJsonFileStore.WriteJsonText(
                statePath,
                json,
                false,
                true);
        }
    }

    private static void QuarantineCorruptState(string statePath)
    {
        try
        {
            if (!File.Exists(statePath))
            {
                return;
            }

            // Produces "user-state.json.invalid.<yyyyMMdd_HHmmss_fff>.bak" in UTC. If that name
            // already exists, the move fails silently and the next Load tries again.
            string fileName =
                Path.GetFileName(statePath) +
                ".invalid." +
                DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff") +
                ".bak";

            string invalidPath = Path.Combine(
                Path.GetDirectoryName(statePath)!,
                fileName);

            File.Move(
                statePath,
                invalidPath,
                overwrite: false);
        }
        catch
        {
            // A damaged state must not prevent CalteMex from launching.
        }
    }
}
