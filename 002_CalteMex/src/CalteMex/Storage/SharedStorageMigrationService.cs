/*
 * Moves shared data into the configured storage roots and keeps it in step with them.
 * EnsureSharedResourcesMigrated makes one guarded pass per process, or per configuration change.
 * The pass creates every root, imports the legacy collection registry and user database when the
 * legacy check asks for it, strips the shared active-collection entry and copies Word templates.
 * PrepareSharedResourceMove copies the same kinds of data between two path snapshots.
 * MigrateCurrentUserPortableData runs the shared pass first, then seeds the current user's folder.
 * File copies go through a temporary file and never replace an existing destination.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using CalteMex.Collections;
using CalteMex.Security;
using FreePreview;

namespace CalteMex.Storage;

/// <summary>Migrates CalteMex from a Roaming last-used pointer to an administrator-configurable storage root.</summary>
public static class SharedStorageMigrationService
{
    /// <summary>
    /// Serialises the whole shared pass and guards the flag below.
    /// </summary>
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Set only at the end of a pass that threw nothing, so a failed pass is retried on the next
    /// call.
    /// </summary>
    private static bool _sharedMigrationChecked;

    /// <summary>Forces shared resources (including templates) to be checked against the current storage configuration.</summary>
    public static void NotifyStorageConfigurationChanged()
    {
        lock (SyncRoot)
        {
            // Clearing under the same lock means the next EnsureSharedResourcesMigrated runs a
            // full pass against the new paths.
            _sharedMigrationChecked = false;
        }
    }

    /// <summary>Copies shared administrator resources into a newly configured destination before the registry is switched.</summary>
    public static void PrepareSharedResourceMove(StoragePathSnapshot source, StoragePathSnapshot destination)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destination);

        // Every destination root is created before any copy, and an unreachable root throws
        // InvalidOperationException here, so nothing is copied into a half-reachable destination.
        EnsureSourceOrEmpty(destination.SharedDataRoot);
        EnsureSourceOrEmpty(destination.SystemDataRoot);
        EnsureSourceOrEmpty(destination.CollectionsRoot);
        EnsureSourceOrEmpty(destination.SecurityRoot);
        EnsureSourceOrEmpty(destination.TemplatesRoot);
        EnsureSourceOrEmpty(destination.SharedWordTemplatesRoot);
        EnsureSourceOrEmpty(destination.SharedLabelTemplatesRoot);
        EnsureSourceOrEmpty(destination.UsersRoot);
        EnsureSourceOrEmpty(destination.BackupRoot);
        EnsureSourceOrEmpty(destination.ExportRoot);
        EnsureSourceOrEmpty(destination.ImportRoot);

        // Each copy only fills files missing at the destination, so existing destination data is
        // kept.
        CopyMissingFile(source.CollectionRegistryPath, destination.CollectionRegistryPath);
        CopyMissingFile(source.UserDatabasePath, destination.UserDatabasePath);
        CopyMissingDirectory(source.UsersRoot, destination.UsersRoot);
        CopyMissingDirectory(source.TemplatesRoot, destination.TemplatesRoot);
        CopyMissingDirectory(Path.Combine(source.SystemDataRoot, "Migration"), Path.Combine(destination.SystemDataRoot, "Migration"));
    }

    /// <summary>Ensures the registry, administrator user database, and Word templates are in their configured shared roots.</summary>
    public static void EnsureSharedResourcesMigrated()
    {
        lock (SyncRoot)
        {
            if (_sharedMigrationChecked)
                return;

            EnsureSourceOrEmpty(CalteMexStoragePaths.SharedDataRoot);
            EnsureSourceOrEmpty(CalteMexStoragePaths.SystemDataRoot);
            EnsureSourceOrEmpty(CalteMexStoragePaths.CollectionsRoot);
            EnsureSourceOrEmpty(CalteMexStoragePaths.SecurityRoot);
            EnsureSourceOrEmpty(CalteMexStoragePaths.TemplatesRoot);
            EnsureSourceOrEmpty(CalteMexStoragePaths.SharedWordTemplatesRoot);
            EnsureSourceOrEmpty(CalteMexStoragePaths.SharedLabelTemplatesRoot);
            EnsureSourceOrEmpty(CalteMexStoragePaths.UsersRoot);
            EnsureSourceOrEmpty(CalteMexStoragePaths.BackupRoot);
            EnsureSourceOrEmpty(CalteMexStoragePaths.ExportRoot);
            EnsureSourceOrEmpty(CalteMexStoragePaths.ImportRoot);

            // The legacy mark is written only after both imports return, and either import can
            // throw InvalidDataException, which leaves the mark unset.
            if (LegacyStorageMigrationService.NeedsLegacySharedMigration())
            {
                MigrateCollectionRegistry();
                MigrateSharedUsersDatabase();
                LegacyStorageMigrationService.MarkLegacySharedApplied();
            }

            // Session cleanup and template copying run on every pass, not just during a legacy
            // import.
            NormalizeSharedSessions();
            MigrateWordTemplates();
            _sharedMigrationChecked = true;
        }
    }

    /// <summary>Migrates the current Windows account's portable preferences/profiles.</summary>
    public static void MigrateCurrentUserPortableData()
    {
        EnsureSharedResourcesMigrated();

        string userRoot = CalteMexUserStorage.GetUserRoot();
        EnsureSourceOrEmpty(userRoot);

        // A named user is seeded from the "_default" folder; the user-state file goes to the path
        // CalteMexUserStateStore uses.
        if (!string.Equals(CalteMexUserStorage.CurrentUserKey, "_default", StringComparison.OrdinalIgnoreCase))
        {
            string defaultUserRoot = CalteMexUserStorage.GetUserRoot("_default");
            CopyMissingFile(Path.Combine(defaultUserRoot, "user-state.json"), CalteMexUserStateStore.CurrentStatePath);
            CopyMissingFile(Path.Combine(defaultUserRoot, "user-preferences.json"), Path.Combine(userRoot, "user-preferences.json"));
            CopyMissingFile(Path.Combine(defaultUserRoot, "profiles.json"), Path.Combine(userRoot, "profiles.json"));
        }

        // Because CopyMissingFile never overwrites, files already taken from "_default" above win
        // over these older per-account AppData copies.
        string legacyAppRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalteMex");
        CopyMissingFile(Path.Combine(legacyAppRoot, "user-preferences.json"), Path.Combine(userRoot, "user-preferences.json"));
        CopyMissingFile(Path.Combine(legacyAppRoot, "profiles.json"), Path.Combine(userRoot, "profiles.json"));

        MigrateGlobalActiveCollection();
    }

    private static void MigrateGlobalActiveCollection()
    {
        // Only fills an empty active collection, so a choice the user already made is kept.
        if (CalteMexUserStateStore.LoadActiveCollectionId() is not null)
            return;

        string legacyRegistryPath = CalteMexStoragePaths.LegacyCollectionRegistryPath;
        if (!File.Exists(legacyRegistryPath)) return;
        try
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(legacyRegistryPath));
            if (!document.RootElement.TryGetProperty("active_collection_id", out JsonElement activeValue)) return;
            Guid? parsed = null;
            // A non-string or non-GUID value is ignored; for example, "active_collection_id":
            // "abc" saves nothing.
            if (activeValue.ValueKind == JsonValueKind.String && Guid.TryParse(activeValue.GetString(), out Guid guid)) parsed = guid;
            if (parsed is not null) CalteMexUserStateStore.SaveActiveCollectionId(parsed);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return; }
    }

    private static void MigrateCollectionRegistry() => ImportLegacyCollectionRegistry(CalteMexStoragePaths.LegacyCollectionRegistryPath);

    internal static void ImportLegacyCollectionRegistry(string legacyRegistryPath)
    {
        // Made absolute before the existence check so relative inputs resolve against the current
        // directory.
        if (string.IsNullOrWhiteSpace(legacyRegistryPath)) return;
        legacyRegistryPath = Path.GetFullPath(legacyRegistryPath);
        string sharedRegistryPath = CalteMexStoragePaths.CollectionRegistryPath;
        if (!File.Exists(legacyRegistryPath)) return;

        // Reading is lenient (any case, comments, trailing commas), and the same options indent
        // the written output.
        JsonSerializerOptions options = new()
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        CollectionCatalog legacy;
        // An unreadable legacy registry just ends the import.
        try { legacy = JsonSerializer.Deserialize<CollectionCatalog>(File.ReadAllText(legacyRegistryPath), options) ?? new CollectionCatalog(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException) { return; }

        CollectionCatalog shared = new();
        if (File.Exists(sharedRegistryPath))
        {
            // An unreadable shared registry throws instead, so a registry that exists but cannot
            // be parsed is never replaced with the legacy contents.
            try { shared = JsonSerializer.Deserialize<CollectionCatalog>(SharedJsonFileStore.ReadText(sharedRegistryPath, true), options) ?? new CollectionCatalog(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
            { throw new InvalidDataException("The shared collection registry could not be read: " + sharedRegistryPath, ex); }
        }
        shared.Collections ??= [];
        legacy.Collections ??= [];

        // Starting true when no shared file exists means the file is written even if the legacy
        // list adds nothing.
        bool changed = !File.Exists(sharedRegistryPath);
        foreach (CollectionDefinition? candidate in legacy.Collections.OfType<CollectionDefinition>())
        {
            // A legacy entry is skipped if its Id is already present or its normalised DataFolder
            // matches one case-insensitively, so a folder registered under a different Id is not
            // added twice.
            if (shared.Collections.Any(item => item.Id == candidate.Id)) continue;
            string? candidatePath = NormalizeForMigrationMatch(candidate.DataFolder);
            if (candidatePath is not null && shared.Collections.Any(item => string.Equals(NormalizeForMigrationMatch(item.DataFolder), candidatePath, StringComparison.OrdinalIgnoreCase)))
                continue;

            // Do not carry user context from an old Desktop executable into the administrator registry.
            shared.Collections.Add(candidate);
            changed = true;
        }
        if (!changed) return;

        // Only the collections list is written under "collections", and paths are converted to
        // their stored form first.
        var payload = new CollectionRegistryDocument { Collections = shared.Collections };
        string json = JsonSerializer.Serialize(payload, options);
        json = PortableFilePathService.NormalizeJsonPathsForStorage(json);
        WriteSharedJsonText(sharedRegistryPath, json, true);
    }

    private static string? NormalizeForMigrationMatch(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // The portable resolver is tried first; otherwise quotes and whitespace are trimmed,
        // variables expanded and the path made absolute, and any exception falls back to the
        // trimmed text.
        try { return PortableFilePathService.Resolve(path) ?? Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'))); }
        catch { return path.Trim(); }
    }

    private static void MigrateSharedUsersDatabase() => MergeLegacyUserDatabase(CalteMexStoragePaths.LegacyUserDatabasePath);

    internal static void MergeLegacyUserDatabase(string legacyUsersPath)
    {
        if (string.IsNullOrWhiteSpace(legacyUsersPath)) return;
        legacyUsersPath = Path.GetFullPath(legacyUsersPath);
        string sharedUsersPath = CalteMexStoragePaths.UserDatabasePath;
        if (!File.Exists(legacyUsersPath)) return;

        // With no shared database yet, the legacy file is copied over as it is.
        if (!File.Exists(sharedUsersPath))
        {
            CopyMissingFile(legacyUsersPath, sharedUsersPath);
            return;
        }
        try
        {
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var legacy = JsonSerializer.Deserialize<UserStoreDocument>(File.ReadAllText(legacyUsersPath), options) ?? new();
            var shared = JsonSerializer.Deserialize<UserStoreDocument>(SharedJsonFileStore.ReadText(sharedUsersPath, true), options) ?? new();
            legacy.Users ??= [];
            shared.Users ??= [];

            // An empty shared store is backed up once (the backup is never overwritten), then
            // replaced with the legacy file's text.
            if (shared.Users.Count == 0 && legacy.Users.Count > 0)
            {
                string backupPath = sharedUsersPath + ".pre-phase2-empty.bak";
                if (!File.Exists(backupPath)) File.Copy(sharedUsersPath, backupPath, overwrite: false);
                WriteSharedJsonText(sharedUsersPath, File.ReadAllText(legacyUsersPath), true);
                return;
            }
            // If every legacy UserId is already present (ignoring case), nothing is done;
            // otherwise the legacy file is kept aside rather than merged.
            if (legacy.Users.All(legacyUser => shared.Users.Any(sharedUser => string.Equals(sharedUser.UserId, legacyUser.UserId, StringComparison.OrdinalIgnoreCase))))
                return;

            // The name uses the first 12 hex digits of the file's SHA-256 plus the sanitised
            // machine name, so the same legacy file from the same machine maps to one name and is
            // not copied twice.
            byte[] hashedBytes = SHA256.HashData(File.ReadAllBytes(legacyUsersPath));
            string folder = Path.Combine(CalteMexStoragePaths.SecurityRoot, "MigrationConflicts");
            EnsureSourceOrEmpty(folder);
            string stamp = Convert.ToHexString(hashedBytes)[..12];
            string origin = CalteMexUserStorage.SanitizeUserKey(Environment.MachineName);
            string destination = Path.Combine(folder, $"users.{origin}.{stamp}.legacy.json");
            CopyMissingFile(legacyUsersPath, destination);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException or CryptographicException)
        { throw new InvalidDataException("CalteMex could not validate the legacy/shared user databases during Phase 2 migration.", ex); }
    }

    private static void MigrateWordTemplates()
    {
        // Templates in the application's "Gabarit" folder are copied into the shared Word
        // templates root without replacing existing ones.
        string localLegacyTemplates = Path.Combine(CalteMexStoragePaths.ApplicationRoot, "Gabarit");
        CopyMissingDirectory(localLegacyTemplates, CalteMexStoragePaths.SharedWordTemplatesRoot);
    }

    private static void WriteSharedJsonText(string destinationPath, string json, bool safeWrite = false)
    {
        // A path with no directory part throws here rather than writing to an undefined location.
        EnsureSourceOrEmpty(Path.GetDirectoryName(destinationPath) ?? throw new InvalidOperationException("The destination path is invalid: " + destinationPath));
        SharedJsonFileStore.WriteJsonText(destinationPath, json, safeWrite, true);
    }

    private static void NormalizeSharedSessions()
    {
        string registryPath = CalteMexStoragePaths.CollectionRegistryPath;
        if (!File.Exists(registryPath)) return;

        try
        {
            JsonNode? root = JsonNode.Parse(SharedJsonFileStore.ReadText(registryPath, true));
            if (root is not JsonObject rootObject)
                return;

            // Remove returns false when the property is absent, so the file is rewritten only when
            // there was something to strip.
            if (!rootObject.Remove("active_collection_id")) return;

            SharedJsonFileStore.WriteJsonText(registryPath, rootObject.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), true, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException) { }
    }

    private static void CopyMissingFile(string sourcePath, string destinationPath)
    {
        // A missing source or an existing destination makes this a no-op.
        if (!File.Exists(sourcePath) || File.Exists(destinationPath)) return;

        string destinationDirectory = Path.GetDirectoryName(destinationPath) ?? throw new InvalidOperationException("The destination path is invalid: " + destinationPath);

        EnsureSourceOrEmpty(destinationDirectory);
        // The GUID suffix gives each attempt its own temporary name, so concurrent or leftover
        // temporary files do not collide.
        string temporaryPath = destinationPath + $".phase2.{Guid.NewGuid():N}.tmp";
        try
        {
            File.Copy(sourcePath, temporaryPath, false);
            // A length mismatch throws before the move, so a truncated copy never appears at the
            // destination.
            if (new FileInfo(sourcePath).Length != new FileInfo(temporaryPath).Length)
                throw new IOException("The copied Phase-2 migration file size does not match the source.");
            // Checking again just before the move keeps a file that appeared during the copy;
            // finally then removes the unused temporary file.
            if (!File.Exists(destinationPath)) File.Move(temporaryPath, destinationPath);
        }
        finally { TryDelete(temporaryPath); }
    }

    private static void CopyMissingDirectory(string sourceDirectory, string destinationDirectory)
    {
        if (!Directory.Exists(sourceDirectory)) return;

        // The full file list is read up front, and any copy failure propagates and ends the loop.
        foreach (string sourceFile in Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            string relativePath = Path.GetRelativePath(sourceDirectory, sourceFile);
            string destinationFile = Path.Combine(destinationDirectory, relativePath);
            CopyMissingFile(sourceFile, destinationFile);
        }
    }

    private static void EnsureSourceOrEmpty(string directoryPath)
    {
        // An existing folder is a no-op; failures become InvalidOperationException so callers stop
        // instead of continuing against unreachable storage.
        try { Directory.CreateDirectory(directoryPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        { throw new InvalidOperationException("CalteMex cannot access the configured shared storage folder:" + Environment.NewLine + directoryPath + Environment.NewLine + Environment.NewLine + "Verify the server/network connection and the administrator Storage Locations configuration.", ex); }
    }

    private static void TryDelete(string path)
    {
        // Cleanup is best effort, so the caller's exception, if any, is not masked.
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }

    /// <summary>
    /// Gives the written registry a single "collections" property.
    /// </summary>
    private sealed class CollectionRegistryDocument
    {
        [JsonPropertyName("collections")]
        public List<CollectionDefinition> Collections { get; set; } = new();
    }
}
