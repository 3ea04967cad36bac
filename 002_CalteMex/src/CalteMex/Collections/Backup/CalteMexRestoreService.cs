/*
 * Restores a CalteMex backup archive into the current installation. It validates the archive
 * through the backup service and may write a safety backup of the current shared data. It then
 * opens the zip and restores storage configuration, security, templates, selected collections and
 * portable user data, in that order. Each collection is copied out of the zip to a temporary file
 * and handed to a CollectionRestoreService, which either replaces an existing collection or adds a
 * new one with a name, code and data folder that do not clash with the catalog. Shared files are
 * written through a lock and a temporary file that is then moved over the target, and each run
 * that passes validation is logged to the backup history as Success, Cancelled or Failed.
 */
using System.IO.Compression;
using System.Diagnostics;
using System.Text.Json;
using CalteMex.Licensing;
using CalteMex.Storage;

namespace CalteMex.Collections.Backup;

/// <summary>
/// Restores validated backups.
/// </summary>
public sealed class CalteMexRestoreService
{
    /// <summary>
    /// Handed to a new CollectionRestoreService for each collection that is restored.
    /// </summary>
    private readonly ICollectionCatalogStore _store;
    /// <summary>
    /// Used both to validate the archive before restoring and to write the safety backup.
    /// </summary>
    private readonly CalteMexBackupService _backupService;
    /// <summary>
    /// Supplies the safety backup folder and receives history entries through Log.
    /// </summary>
    private readonly CalteMexBackupHistoryLogger _history = new();

    /// <summary>
    /// A null store throws at once; a null backup service is replaced by a default instance.
    /// </summary>
    public CalteMexRestoreService(ICollectionCatalogStore store,
        CalteMexBackupService? backupService = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _backupService = backupService ?? new CalteMexBackupService();
    }

    /// <summary>
    /// Pure delegation; RestoreAsync calls it with checksum verification always on.
    /// </summary>
    public CalteMexBackupInspectionResult Inspect(string backupFile,
        bool verifyChecksums = true,
        CancellationToken cancellationToken = default)
        => _backupService.Inspect(backupFile, verifyChecksums, cancellationToken);

    /// <summary>
    /// Creates an optional safety backup, restores selected shared data and
    /// selected collections, then portable user data. A safety backup failure
    /// blocks the destructive restore. Existing collections are replaced only
    /// if the caller's replacement callback, when given, approves it.
    /// </summary>
    public async Task<CalteMexRestoreResult> RestoreAsync(
        string backupFile,
        CollectionCatalog catalog,
        CalteMexRestoreOptions options,
        Func<CollectionDefinition, bool>? prepareForReplacement = null,
        IProgress<CalteMexBackupProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(options);
        CollectionMutationGuard.Demand(
            "restore a backup over collection data");
        var stopwatch = Stopwatch.StartNew();
        var warnings = new List<string>();
        var collectionsRestored = 0;
        var collectionsSkipped = 0;
        var sharedRestored = false;
        var securityRestored = false;
        var templatesRestored = false;
        var portableUsersRestored = false;
        string? safetyBackupPath = null;
        // The resolved full path is used for inspection, for opening the zip and for the history
        // Source field, so a relative argument is resolved against the current directory only
        // once.
        var sourcePath = Path.GetFullPath(backupFile);
        var inspection = Inspect(sourcePath, true, cancellationToken);
        // Validation failures throw before the try block, so they are not logged to history; the
        // message joins all inspection errors with semicolons.
        if (!inspection.IsValid || inspection.Manifest is null)
            throw new InvalidDataException("The CalteMex backup is not valid: " +
                string.Join("; ", inspection.Errors));
        warnings.AddRange(inspection.Warnings);
        var manifest = inspection.Manifest;
        try
        {
            // A safety backup is only taken when a shared area will actually be overwritten: the
            // option must be set and the manifest must say the backup contains that area.
            // Restoring collections alone never triggers one.
            var sharedRestoreRequired = (options.RestoreSharedConfiguration &&
                    manifest.IncludesSharedConfiguration) ||
                (options.RestoreSecurity && manifest.IncludesSecurity) ||
                (options.RestoreTemplates && manifest.IncludesTemplates) ||
                (options.RestorePortableUsers && manifest.IncludesPortableUsers);
            // A failure while creating the safety backup reaches the catch blocks before the
            // archive is opened, so no shared file or collection is touched when the safety backup
            // cannot be made.
            if (sharedRestoreRequired && options.CreateSafetyBackup)
        {
            progress?.Report(new CalteMexBackupProgress
                { Phase="Safety backup", Message="Creating a safety backup of current shared configuration..." });
            Directory.CreateDirectory(_history.SafetyBackupDirectory);
            // The file name is stamped with local time down to the second.
            safetyBackupPath=Path.Combine(_history.SafetyBackupDirectory,
                $"PreRestore_{DateTime.Now:yyyy-MM-dd_HHmmss}.fcbak");
            // Security alone selects CalteMexDataFolder scope; every other mix of options,
            // including security plus anything else, selects SharedConfigurationOnly.
            var fullScope=options.RestoreSecurity && !options.RestoreSharedConfiguration &&
                          !options.RestoreTemplates && !options.RestorePortableUsers
                ? CalteMexBackupScope.CalteMexDataFolder : CalteMexBackupScope.SharedConfigurationOnly;
            // The Include flags mirror the restore options, not the manifest, so the safety copy
            // covers what the caller asked to restore; generated thumbnails are left out.
            var safetyOptions=new CalteMexBackupOptions
            {
                Scope=fullScope,IncludeSharedConfiguration=options.RestoreSharedConfiguration,
                IncludeSecurity=options.RestoreSecurity,IncludeTemplates=options.RestoreTemplates,
                IncludePortableUsers=options.RestorePortableUsers,IncludeGeneratedThumbnails=false,
                OverwriteExisting=false,VerifyAfterCreation=true
            };
            await _backupService.CreateBackupAsync(catalog,safetyBackupPath,safetyOptions,null,cancellationToken).ConfigureAwait(false);
        }

        // The archive stays open until the try block ends and is shared by all the restore steps
        // below.
        using var archive=ZipFile.OpenRead(sourcePath);
        // Runs before security and templates, which read CalteMexStoragePaths after
        // RestoreStorageConfiguration reloads it.
        if(options.RestoreSharedConfiguration&&manifest.IncludesSharedConfiguration)
        {
            progress?.Report(new CalteMexBackupProgress
            { Phase="Configuration", Message="Restoring shared CalteMex configuration..." });
            sharedRestored=RestoreStorageConfiguration(archive,manifest,warnings);
        }
        if(options.RestoreSecurity&&manifest.IncludesSecurity)
        {
            progress?.Report(new CalteMexBackupProgress
            { Phase="Security", Message="Restoring CalteMex users/security..." });
            // A missing users.json is an error here because required is true, whereas a missing
            // storage.json only adds a warning.
            securityRestored=RestoreFile(archive,
                "Security/users.json",
                CalteMexStoragePaths.UserDatabasePath,true);
        }
        if(options.RestoreTemplates&&manifest.IncludesTemplates)
        {
            progress?.Report(new CalteMexBackupProgress
            { Phase="Templates", Message="Restoring shared templates..." });
            templatesRestored=RestoreDirectory(archive,manifest,
                "Templates/",CalteMexStoragePaths.TemplatesRoot,cancellationToken);
        }
        // An empty SelectedCollectionIds list means every collection in the manifest; with
        // RestoreCollections false the list is empty and the loop does nothing.
        var selectedCollections=options.RestoreCollections
            ? manifest.Collections.Where(c=>options.SelectedCollectionIds.Count==0||
                options.SelectedCollectionIds.Contains(c.CollectionId)).ToList()
            : new List<CalteMexBackupCollectionEntry>();
        var totalCollections=selectedCollections.Count;
        var collectionOrdinal=0;
        foreach(var entry in selectedCollections)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // ItemsProcessed counts collections handled before this one, so the first report shows
            // 0 of N.
            progress?.Report(new CalteMexBackupProgress
            { Phase="Collections", Message=$"Restoring collection {entry.Name}...",
              CurrentItem=entry.Name,ItemsProcessed=collectionOrdinal,TotalItems=totalCollections });
            var existing=catalog.Find(entry.CollectionId);
            // Skip leaves the existing collection alone and never extracts its archive.
            if(existing is not null&&options.ConflictStrategy==CalteMexRestoreConflictStrategy.Skip)
            {
                collectionsSkipped++;
                collectionOrdinal++;
                continue;
            }
            // The temporary file is deleted in the finally below on every path, including the
            // Replace branch's continue.
            var artifact=ExtractCollectionArchive(archive,entry,cancellationToken);
            try
            {
                var restore=new CollectionRestoreService(_store);
                if(existing is not null&&options.ConflictStrategy==CalteMexRestoreConflictStrategy.Replace)
                {
                    // A callback that returns false aborts the whole restore as a cancellation,
                    // not just this collection, and collections already restored stay restored.
                    if(prepareForReplacement is not null&&!prepareForReplacement(existing))
                        throw new OperationCanceledException("Collection replacement was cancelled by the user.");
                    var replaced=await restore.ReplaceExistingAsync(artifact,existing,catalog,
                        new CollectionRestoreOptions
                        {
                            RestoreCollectionMetadata=true,SelectAfterRestore=false
                        },null,cancellationToken).ConfigureAwait(false);
                    warnings.AddRange(replaced.Warnings);
                    collectionsRestored++;
                    // The ordinal is advanced here because continue jumps past the increment at
                    // the end of the loop.
                    collectionOrdinal++;
                    continue;
                }
                // The original id is kept only when the collection does not yet exist and the
                // strategy is not RestoreAsNew; otherwise the name, code and folder get restored
                // variants.
                bool preserveId=existing is null&&options.ConflictStrategy!=CalteMexRestoreConflictStrategy.RestoreAsNew;
                var dataFolder=UniqueRestoredDataFolderName(entry,catalog,preserveId);
                var restored=await restore.RestoreAsNewAsync(artifact,dataFolder,catalog,new CollectionRestoreOptions
                {
                    CollectionName=preserveId?entry.Name:UniqueCollectionName(entry.Name,catalog),
                    CollectionCode=preserveId?entry.CollectionCode:UniqueCollectionCode(entry.CollectionCode,catalog),
                    SelectAfterRestore=false,RestoreCollectionMetadata=true,
                    PreserveOriginalCollectionId=preserveId
                },null,cancellationToken).ConfigureAwait(false);
                warnings.AddRange(restored.Warnings);
                collectionsRestored++;
            }
            finally { TryDelete(artifact); }
            collectionOrdinal++;
        }
        // Portable user data is restored last, after all collections.
        if(options.RestorePortableUsers&&manifest.IncludesPortableUsers)
        {
            progress?.Report(new CalteMexBackupProgress
            { Phase="User data", Message="Restoring portable CalteMex user data..." });
            portableUsersRestored=RestoreDirectory(archive,manifest,
                "Users/",CalteMexStoragePaths.UsersRoot,cancellationToken);
        }
        stopwatch.Stop();
        // FileCount and TotalBytes describe the whole manifest, not just the parts that were
        // selected.
        Log(new CalteMexBackupHistoryEntry{ Operation="Restore",Source=sourcePath,Destination=CalteMexStoragePaths.SharedDataRoot,Scope=manifest.Scope,
            CollectionNames=selectedCollections.Select(c=>c.Name).ToList(),FileCount=manifest.Files.Count,
            TotalBytes=manifest.TotalUncompressedBytes,DurationMilliseconds=(long)stopwatch.Elapsed.TotalMilliseconds,
            Result="Success",Warnings=warnings.ToList() });
        progress?.Report(new CalteMexBackupProgress
        { Phase="Completed",Message="Restore completed.",ItemsProcessed=selectedCollections.Count,TotalItems=selectedCollections.Count });
        return new CalteMexRestoreResult
        {
            CollectionsRestored=collectionsRestored,CollectionsSkipped=collectionsSkipped,
            SharedConfigurationRestored=sharedRestored,SecurityRestored=securityRestored,
            TemplatesRestored=templatesRestored,PortableUsersRestored=portableUsersRestored,
            SafetyBackupFilePath=safetyBackupPath,Duration=stopwatch.Elapsed,Warnings=warnings
        };
        }
        catch(OperationCanceledException)
        {
            // This handler comes before the general one, so a cancellation, including a rejected
            // replacement, is logged as Cancelled and rethrown unchanged.
            stopwatch.Stop();
            Log(new CalteMexBackupHistoryEntry { Operation="Restore",Source=sourcePath,Destination=CalteMexStoragePaths.SharedDataRoot,Scope=manifest.Scope,
                DurationMilliseconds=(long)stopwatch.Elapsed.TotalMilliseconds,Result="Cancelled" });
            throw;
        }
        catch(Exception ex)
        {
            // Any other failure is logged with its message and rethrown; nothing restored before
            // the failure is rolled back.
            stopwatch.Stop();
            Log(new CalteMexBackupHistoryEntry { Operation="Restore",Source=sourcePath,Destination=CalteMexStoragePaths.SharedDataRoot,Scope=manifest.Scope,
                DurationMilliseconds=(long)stopwatch.Elapsed.TotalMilliseconds,Result="Failed",Error=ex.Message });
            throw;
        }
    }

    /// <summary>
    /// storage.json is optional: without it a warning is added and the current layout is kept. With
    /// it, the configuration is deserialized case-insensitively, and rooted paths under the old
    /// shared root are made relative. It is then saved into SystemDataRoot, and Reload makes the
    /// later steps see the new roots.
    /// </summary>
    private static bool RestoreStorageConfiguration(ZipArchive archive,CalteMexBackupManifest manifest,ICollection<string> warnings)
    {
        var entry=archive.GetEntry("System/storage.json");
        if(entry is null)
        {
            warnings.Add("The backup does not contain storage.json; the current storage layout was preserved.");
            return false;
        }
        string json;
        using(var reader=new StreamReader(entry.Open()))json=reader.ReadToEnd();
        var configuration=JsonSerializer.Deserialize<StorageConfiguration>(json,new JsonSerializerOptions{PropertyNameCaseInsensitive=true}) ??
                          throw new InvalidDataException("The backed-up storage configuration is invalid.");
        RelativizeConfiguration(configuration,manifest.SourceSharedRoot,CalteMexStoragePaths.SharedDataRoot);
        StorageConfigurationService.Save(CalteMexStoragePaths.SystemDataRoot,configuration);
        CalteMexStoragePaths.Reload();
        return true;
    }

    /// <summary>
    /// Each of the six root settings is converted on its own by Relative.
    /// </summary>
    private static void RelativizeConfiguration(StorageConfiguration configuration,string sourceRoot,string destinationRoot)
    {
        configuration.CollectionsRoot=Relative(configuration.CollectionsRoot,sourceRoot,destinationRoot);
        configuration.SecurityRoot=Relative(configuration.SecurityRoot,sourceRoot,destinationRoot);
        configuration.TemplatesRoot=Relative(configuration.TemplatesRoot,sourceRoot,destinationRoot);
        configuration.BackupRoot=Relative(configuration.BackupRoot,sourceRoot,destinationRoot);
        configuration.ExportRoot=Relative(configuration.ExportRoot,sourceRoot,destinationRoot);
        configuration.ImportRoot=Relative(configuration.ImportRoot,sourceRoot,destinationRoot);
    }

    /// <summary>
    /// Blank or already relative values come back as they are, with null becoming empty. A rooted
    /// path inside the source root becomes relative: source root D:\Old and value
    /// D:\Old\Collections give Collections. Paths outside the root, and any path that throws while
    /// resolving, are left unchanged.
    /// </summary>
    private static string Relative(string value,string sourceRoot,string destinationRoot)
    {
        if(string.IsNullOrWhiteSpace(value)||!Path.IsPathRooted(value))return value??string.Empty;
        try
        {
            var source=Path.GetFullPath(sourceRoot);
            var full=Path.GetFullPath(value);
            return IsWithin(full,source)?Path.GetRelativePath(source,full):value;
        }
        catch{return value;}
    }

    /// <summary>
    /// JsonDocument.Parse throws on malformed JSON, so bad content never reaches the destination;
    /// the original text, not a re-serialized form, is what gets written.
    /// </summary>
    private static bool RestoreFile(ZipArchive archive,string entryName,string destination,bool required)
    {
        var entry=archive.GetEntry(entryName);
        if(entry is null)
        {
            if(required)throw new InvalidDataException($"The backup is missing {entryName}.");
            return false;
        }
        string json;
        using(var reader=new StreamReader(entry.Open()))json=reader.ReadToEnd();
        using var document=JsonDocument.Parse(json);
        SharedJsonFileStore.WriteJsonText(destination,json,true,true);
        return true;
    }

    /// <summary>
    /// Files are chosen from the manifest, not from the zip listing, by case-insensitive prefix,
    /// and every chosen path must exist in the zip. With no matches the method returns false
    /// without creating the destination.
    /// </summary>
    private static bool RestoreDirectory(ZipArchive archive,CalteMexBackupManifest manifest,string prefix,
        string destination,CancellationToken cancellationToken)
    {
        var entries=manifest.Files.Where(f=>f.Path.StartsWith(prefix,StringComparison.OrdinalIgnoreCase)).ToList();
        if(entries.Count==0)return false;
        Directory.CreateDirectory(destination);
        foreach(var record in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var entry=archive.GetEntry(record.Path)??throw new InvalidDataException($"Missing backup entry: {record.Path}");
            // Strips the prefix and converts zip separators, so Templates/a/b.json becomes
            // a\b.json on Windows.
            var relative=record.Path[prefix.Length..].Replace('/',Path.DirectorySeparatorChar);
            var target=Path.GetFullPath(Path.Combine(destination,relative));
            // Rejects entries whose resolved path, for example through .. segments, lands outside
            // the destination folder.
            if(!IsWithin(target,destination))throw new InvalidDataException($"Unsafe restore path: {record.Path}");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            ExtractEntry(entry,target);
        }
        return true;
    }

    private static void ExtractEntry(ZipArchiveEntry entry,string target)
    {
        using var lockHandle=SharedJsonFileStore.AcquireWriteLock(target,TimeSpan.FromSeconds(20));
        // The temporary file sits in the target's own folder, and its GUID name keeps
        // FileMode.CreateNew from colliding with an earlier attempt.
        var temporaryPath=Path.Combine(Path.GetDirectoryName(target)!,
            $".{Path.GetFileName(target)}.{Guid.NewGuid():N}.restore.tmp");
        try
        {
            using(var input=entry.Open())using(var output=new FileStream(temporaryPath,FileMode.CreateNew,FileAccess.Write,FileShare.None,128*1024,FileOptions.WriteThrough))
            {
                // Flush(true) forces the data to disk before the move replaces the target.
                input.CopyTo(output);output.Flush(true);
            }
            File.Move(temporaryPath,target,true);
            // Runs only after a successful move; the finally cleanup then finds no temporary file
            // left to delete.
            SharedJsonFileStore.ForgetTrackedVersion(target);
        }
        finally{TryDelete(temporaryPath);}
    }

    /// <summary>
    /// Copies one collection's nested archive to a GUID-named .fossilbackup file under
    /// LocalTempRoot/Restore in 128 KB chunks, checking for cancellation before each read; the
    /// caller owns and deletes the returned file.
    /// </summary>
    private static string ExtractCollectionArchive(ZipArchive archive,CalteMexBackupCollectionEntry entry,
        CancellationToken cancellationToken)
    {
        var source=archive.GetEntry(entry.ArchiveEntry)??throw new InvalidDataException($"Missing collection archive: {entry.ArchiveEntry}");
        var workRoot=Path.Combine(CalteMexStoragePaths.LocalTempRoot,"Restore");
        Directory.CreateDirectory(workRoot);
        var result=Path.Combine(workRoot,Guid.NewGuid().ToString("N")+".fossilbackup");
        using var input=source.Open();using var output=new FileStream(result,FileMode.CreateNew,FileAccess.Write,FileShare.None);
        var buffer=new byte[128*1024];
        while(true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var count=input.Read(buffer,0,buffer.Length);
            if(count==0)break;
            output.Write(buffer,0,count);
        }
        return result;
    }

    /// <summary>
    /// Appends " (Restored)" and then a counter starting at 2 until no catalog name matches
    /// case-insensitively: Ammonites becomes Ammonites (Restored), then Ammonites (Restored) 2.
    /// </summary>
    private static string UniqueCollectionName(string name,CollectionCatalog catalog)
    {
        var baseName=(string.IsNullOrWhiteSpace(name)?"Restored collection":name.Trim())+" (Restored)";
        var candidate=baseName;
        var suffix=2;
        while(catalog.Collections.Any(c=>string.Equals(c.Name,candidate,StringComparison.OrdinalIgnoreCase)))
            candidate=$"{baseName} {suffix++}";
        return candidate;
    }

    /// <summary>
    /// Checks both the disk and the folders the catalog records, since either may already claim a
    /// name: Ammonites_Restored, then Ammonites_Restored_2. When the original folder is preserved,
    /// the sanitized name is tried unchanged first.
    /// </summary>
    private static string UniqueRestoredDataFolderName(
        CalteMexBackupCollectionEntry entry,
        CollectionCatalog catalog,
        bool preserveOriginalFolder)
    {
        Directory.CreateDirectory(CalteMexStoragePaths.CollectionsRoot);
        var sanitized=Sanitize(string.IsNullOrWhiteSpace(entry.Name)?"RestoredCollection":entry.Name);
        var baseName=preserveOriginalFolder?sanitized:sanitized+"_Restored";
        var candidate=Path.Combine(CalteMexStoragePaths.CollectionsRoot,baseName);
        var suffix=2;
        while(Directory.Exists(candidate)||
              catalog.Collections.Any(c=>PathsEqual(c.DataFolder,candidate)))
            candidate=Path.Combine(CalteMexStoragePaths.CollectionsRoot,$"{baseName}_{suffix++}");
        return candidate;
    }

    /// <summary>
    /// Adds -R and then a bare counter, so AMM becomes AMM-R, then AMM-R2; a blank code starts from
    /// RESTORED, then RESTORED2.
    /// </summary>
    private static string UniqueCollectionCode(string code,CollectionCatalog catalog)
    {
        var baseCode=string.IsNullOrWhiteSpace(code)?"RESTORED":code.Trim()+"-R";
        var candidate=baseCode;
        var suffix=2;
        while(catalog.Collections.Any(c=>string.Equals(c.CollectionCode,candidate,StringComparison.OrdinalIgnoreCase)))
            candidate=baseCode+suffix++;
        return candidate;
    }

    /// <summary>
    /// Trailing separators are trimmed, and a separator is required right after the root, so
    /// C:\Data\x is within C:\Data but C:\DataX is not; the comparison ignores case.
    /// </summary>
    private static bool IsWithin(string path,string root)
    {
        var fullRoot=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
        var full=Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
        return full.Equals(fullRoot,StringComparison.OrdinalIgnoreCase)||
               full.StartsWith(fullRoot+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||
               full.StartsWith(fullRoot+Path.AltDirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// History write failures are swallowed, so logging never replaces the restore's own result or
    /// exception.
    /// </summary>
    private void Log(CalteMexBackupHistoryEntry entry)
    {
        try{_history.Write(entry);}
        catch{}
    }

    /// <summary>
    /// Paths that cannot be resolved count as different.
    /// </summary>
    private static bool PathsEqual(string left,string right)
    {
        try{return string.Equals(Path.GetFullPath(left),Path.GetFullPath(right),StringComparison.OrdinalIgnoreCase);}
        catch{return false;}
    }

    /// <summary>
    /// Replaces each invalid file-name character with an underscore and trims spaces and trailing
    /// dots, so "A/B." becomes "A_B".
    /// </summary>
    private static string Sanitize(string value)
    {
        var safe=value.Trim();
        foreach(var invalid in Path.GetInvalidFileNameChars())safe=safe.Replace(invalid,'_');
        return safe.Trim().TrimEnd('.');
    }

    /// <summary>
    /// Deletion failures are ignored; a missing or blank path does nothing.
    /// </summary>
    private static void TryDelete(string? path)
    {
        try{if(!string.IsNullOrWhiteSpace(path)&&File.Exists(path))File.Delete(path);}
        catch{}
    }
}
