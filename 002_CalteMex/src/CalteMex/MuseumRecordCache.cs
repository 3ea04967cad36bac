using CalteMex.Entities;

namespace CalteMex.Persistence;

/// <summary>
/// Keeps the specimen records already read, keyed by full path (ignoring case). An entry is used
/// only while the file keeps the time stamp and length it had when the entry was stored, so a
/// record changed by another program or workstation is read again.
/// </summary>
public static class MuseumRecordCache
{
    private sealed record Entry(MuseumSpecimenRecord Record, DateTime LastWriteTimeUtc, long Length);

    private static readonly object Sync = new();
    private static readonly Dictionary<string, Entry> Entries = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Loads the record into the cache ahead of use; same as GetOrLoad.</summary>
    public static MuseumSpecimenRecord Preload(string path, out bool cacheHit) => GetOrLoad(path, out cacheHit);

    /// <summary>
    /// The cached record when the file is unchanged, otherwise the record read from the file
    /// (MuseumJsonLoader), which then replaces the entry. Read errors propagate.
    /// </summary>
    public static MuseumSpecimenRecord GetOrLoad(string path, out bool cacheHit)
    {
        string fullPath = Path.GetFullPath(path);
        var file = new FileInfo(fullPath);
        lock (Sync)
        {
            if (Entries.TryGetValue(fullPath, out Entry? entry) && file.Exists
                && entry.LastWriteTimeUtc == file.LastWriteTimeUtc && entry.Length == file.Length)
            {
                cacheHit = true;
                return entry.Record;
            }
        }

        MuseumSpecimenRecord record = MuseumJsonLoader.LoadFromFile(fullPath);
        Store(fullPath, record);
        cacheHit = false;
        return record;
    }

    /// <summary>Only an entry whose file is unchanged counts; the file is never read here.</summary>
    public static bool TryGetCached(string path, out MuseumSpecimenRecord? record)
    {
        record = null;
        if (string.IsNullOrWhiteSpace(path))
            return false;
        string fullPath = Path.GetFullPath(path);
        var file = new FileInfo(fullPath);
        lock (Sync)
        {
            if (!Entries.TryGetValue(fullPath, out Entry? entry) || !file.Exists
                || entry.LastWriteTimeUtc != file.LastWriteTimeUtc || entry.Length != file.Length)
                return false;
            record = entry.Record;
            return true;
        }
    }

    /// <summary>The record just written becomes the entry for the file's new version.</summary>
    public static void UpdateAfterSave(string path, MuseumSpecimenRecord record) => Store(Path.GetFullPath(path), record);

    public static void Remove(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;
        lock (Sync)
            Entries.Remove(Path.GetFullPath(path));
    }

    public static void Clear()
    {
        lock (Sync)
            Entries.Clear();
    }

    private static void Store(string fullPath, MuseumSpecimenRecord record)
    {
        var file = new FileInfo(fullPath);
        lock (Sync)
        {
            if (file.Exists)
                Entries[fullPath] = new Entry(record, file.LastWriteTimeUtc, file.Length);
            else
                Entries.Remove(fullPath);
        }
    }
}
