using System.Text;

namespace CalteMex.Storage;

/// <summary>
/// Reads and writes the JSON files that several workstations share. A read can record the
/// file's version (time stamp and length); a later conflict-checked write is refused with
/// <see cref="SharedFileConcurrencyException"/> when another workstation has changed the file
/// since. Writes go to a temporary file in the same folder that then replaces the target, under
/// a lock file, optionally keeping the previous content as "&lt;file&gt;.bak".
/// </summary>
public static class SharedJsonFileStore
{
    private static readonly TimeSpan DefaultLockTimeout = TimeSpan.FromSeconds(10);
    private static readonly UTF8Encoding Utf8NoBom = new(false);
    private static readonly object SyncRoot = new();
    private static readonly Dictionary<string, FileVersion> TrackedVersions = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, HeldLock> HeldLocks = new(StringComparer.OrdinalIgnoreCase);

    private readonly record struct FileVersion(bool Exists, long LastWriteUtcTicks, long Length);

    private sealed class HeldLock
    {
        public int OwnerThreadId;
        public int Count;
        public FileStream? Stream;
    }

    /// <summary>Reads the whole file; a missing file throws FileNotFoundException.</summary>
    public static string ReadText(string path, bool trackVersion = false)
    {
        string fullPath = Path.GetFullPath(path);
        string text = SharedFileLockService.RunWithRetries(() => File.ReadAllText(fullPath, Encoding.UTF8), "read", fullPath);
        if (trackVersion)
            TrackCurrentVersion(fullPath);
        return text;
    }

    /// <summary>False, with a null text, only when the file does not exist.</summary>
    public static bool TryReadText(string path, out string? text, bool trackVersion = false)
    {
        text = null;
        string fullPath = Path.GetFullPath(path);
        if (!File.Exists(fullPath))
        {
            if (trackVersion)
                TrackMissingVersion(fullPath);
            return false;
        }

        try
        {
            text = ReadText(fullPath, trackVersion);
            return true;
        }
        catch (FileNotFoundException)
        {
            if (trackVersion)
                TrackMissingVersion(fullPath);
            return false;
        }
    }

    /// <summary>
    /// Writes the text under the file's lock. With <paramref name="safeWrite"/> the write is
    /// refused when the file changed since it was last read here; with
    /// <paramref name="backupExisting"/> the previous content is kept as "&lt;file&gt;.bak".
    /// </summary>
    public static void WriteJsonText(string path, string json, bool safeWrite = false, bool backupExisting = false)
    {
        string fullPath = Path.GetFullPath(path);
        string directory = Path.GetDirectoryName(fullPath) ?? throw new InvalidOperationException("The file path is invalid: " + path);
        using IDisposable writeLock = AcquireWriteLock(fullPath);
        if (safeWrite)
            ThrowIfChangedSinceLastRead(fullPath);

        SharedFileLockService.RunWithRetries(() =>
        {
            Directory.CreateDirectory(directory);
            string temporaryPath = Path.Combine(directory, "." + Path.GetFileName(fullPath) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllText(temporaryPath, json ?? string.Empty, Utf8NoBom);
                if (backupExisting && File.Exists(fullPath))
                    File.Copy(fullPath, fullPath + ".bak", true);
                File.Move(temporaryPath, fullPath, true);
            }
            finally
            {
                if (File.Exists(temporaryPath))
                    File.Delete(temporaryPath);
            }
        }, "write", fullPath);
        RecordSuccessfulWrite(fullPath);
    }

    /// <summary>Records the file's present version as the one this workstation has read.</summary>
    public static void TrackCurrentVersion(string path)
    {
        string fullPath = Path.GetFullPath(path);
        lock (SyncRoot)
            TrackedVersions[fullPath] = ReadVersion(fullPath);
    }

    /// <summary>Records that the file did not exist when it was read.</summary>
    public static void TrackMissingVersion(string path)
    {
        lock (SyncRoot)
            TrackedVersions[Path.GetFullPath(path)] = new FileVersion(false, 0, 0);
    }

    /// <summary>After this workstation wrote the file, its new version is the known one.</summary>
    public static void RecordSuccessfulWrite(string path) => TrackCurrentVersion(path);

    public static void ForgetTrackedVersion(string path)
    {
        lock (SyncRoot)
            TrackedVersions.Remove(Path.GetFullPath(path));
    }

    /// <summary>A file that was never read here has nothing to compare and passes.</summary>
    public static void ThrowIfChangedSinceLastRead(string path)
    {
        string fullPath = Path.GetFullPath(path);
        FileVersion known;
        lock (SyncRoot)
        {
            if (!TrackedVersions.TryGetValue(fullPath, out known))
                return;
        }

        if (ReadVersion(fullPath) != known)
            throw new SharedFileConcurrencyException(fullPath);
    }

    /// <summary>
    /// Holds "&lt;file&gt;.lock" open without sharing until disposed. The same thread may take
    /// it again (nested saves); other writers wait up to the timeout.
    /// </summary>
    public static IDisposable AcquireWriteLock(string path, TimeSpan? timeout = null)
    {
        string fullPath = Path.GetFullPath(path);
        string lockPath = fullPath + ".lock";
        DateTime deadline = DateTime.UtcNow + (timeout ?? DefaultLockTimeout);
        while (true)
        {
            lock (SyncRoot)
            {
                if (HeldLocks.TryGetValue(lockPath, out HeldLock? held))
                {
                    if (held.OwnerThreadId == Environment.CurrentManagedThreadId)
                    {
                        held.Count++;
                        return new LockRelease(lockPath);
                    }
                }
                else
                {
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(lockPath)!);
                        var stream = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
                        HeldLocks[lockPath] = new HeldLock { OwnerThreadId = Environment.CurrentManagedThreadId, Count = 1, Stream = stream };
                        return new LockRelease(lockPath);
                    }
                    catch (IOException ex) when (ex is not FileNotFoundException && DateTime.UtcNow >= deadline)
                    {
                        throw new SharedStorageUnavailableException("lock", fullPath, ex);
                    }
                    catch (IOException) when (DateTime.UtcNow < deadline)
                    {
                    }
                }
            }

            if (DateTime.UtcNow >= deadline)
                throw new SharedStorageUnavailableException("lock", fullPath, new IOException("The file is locked by another CalteMex session."));
            Thread.Sleep(50);
        }
    }

    private static FileVersion ReadVersion(string fullPath)
    {
        var info = new FileInfo(fullPath);
        return info.Exists ? new FileVersion(true, info.LastWriteTimeUtc.Ticks, info.Length) : new FileVersion(false, 0, 0);
    }

    private sealed class LockRelease : IDisposable
    {
        private string? _lockPath;

        public LockRelease(string lockPath) => _lockPath = lockPath;

        public void Dispose()
        {
            string? lockPath = Interlocked.Exchange(ref _lockPath, null);
            if (lockPath == null)
                return;

            lock (SyncRoot)
            {
                if (!HeldLocks.TryGetValue(lockPath, out HeldLock? held) || --held.Count > 0)
                    return;
                HeldLocks.Remove(lockPath);
                held.Stream?.Dispose();
            }
        }
    }
}
