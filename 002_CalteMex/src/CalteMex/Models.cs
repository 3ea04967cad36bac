/*
 * Persists collection data as indented JSON under one process-wide lock, and fingerprints specimen
 * records by hashing their serialized bytes. Save and SaveRawJson first demand mutation permission
 * and then write through RecordVersionService. Save normalizes specimen records before writing and
 * refreshes MuseumRecordCache afterwards, while the raw path drops the cache entry. LoadOrNew
 * recovers an interrupted save, then returns either a normalized new instance or the migrated and
 * deserialized file contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using CalteMex.Entities;
using CalteMex.Backup;
using CalteMex.Collections;
using CalteMex.Licensing;
using CalteMex.ProfileSupport;
using CalteMex.Storage;
using CalteMex.Persistence;

namespace CalteMex
{
    public sealed class FossilMapPoint
    {
        public string Id { get; set; } = "";
        public string? Inventory { get; set; }
        public string? Genus { get; set; }
        public string? SiteCode { get; set; }
        public double Lat { get; set; }
        public double Lng { get; set; }
    }

}

public static class JsonStore
{
    private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };
    /// <summary>
    /// Shared by every save and load, so a read cannot interleave with a write in this process.
    /// </summary>
    private static readonly object FileLock = new object();

    public static string ComputeContentFingerprint(CalteMex.Entities.MuseumSpecimenRecord? record)
    {
        // A null record yields an empty fingerprint rather than a hash.
        if (record == null) return string.Empty;
        var previous = record.LastModification;
        try
        {
            // The flag is cleared while hashing so it never changes the fingerprint, and finally
            // restores it even if serialization throws.
            record.LastModification = false;
            var bytes = JsonSerializer.SerializeToUtf8Bytes(record, Options);
            return Convert.ToHexString(SHA256.HashData(bytes));
        }
        finally { record.LastModification = previous; }
    }

    public static void Save<T>(string path, T data)
    {
        // The permission check runs before the lock, so a denied caller never blocks other file
        // work.
        EnsureCollectionMutationAllowed();
        lock (FileLock)
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
            NormalizeForSerialization(data);
            var json = JsonSerializer.Serialize(data, Options);
            RecordVersionService.WriteJsonText(path, json, "Record autosave");
            // Only specimen records refresh the cache, using the object that was just serialized.
            if (data is MuseumSpecimenRecord museumSpecimen)
                MuseumRecordCache.UpdateAfterSave(path, museumSpecimen);
        }
    }

    // Save raw JSON without re-serialising it through MuseumSpecimenRecord.
    public static void SaveRawJson(string path, string json, string reason = "Record save")
    {
        EnsureCollectionMutationAllowed();
        lock (FileLock)
        {
            RecordVersionService.WriteJsonText(path, json, reason);
            // The cache entry is dropped because this JSON was never parsed into a record that
            // could replace it.
            MuseumRecordCache.Remove(path);
        }
    }

    public static T LoadOrNew<T>(string path) where T : new()
    {
        lock (FileLock)
        {
            RecordVersionService.TryRecoverInterruptedSave(path, out _, false);
            if (!File.Exists(path))
            {
                // Version tracking starts even for a missing file, so a later save has a known
                // starting point.
                SharedJsonFileStore.TrackCurrentVersion(path);
                T fresh = new T();
                NormalizeForSerialization(fresh);
                return fresh;
            }
            string json = SharedJsonFileStore.ReadText(path, true);
            json = PortableFilePathService.ResolveJsonPathsForRuntime(json, path);
            // Legacy migration runs only when T is exactly the specimen record type.
            if (typeof(T) == typeof(CalteMex.Entities.MuseumSpecimenRecord))
                json = DataQualityForms.LegacyJsonMigrator.MigrateLegacyJson(json);
            T? item = JsonSerializer.Deserialize<T>(json);
            // A literal JSON null deserializes to null, so it falls back to a new instance.
            T result = item ?? new T();
            NormalizeForSerialization(result);
            RecordVersionService.EnsureBaselineSnapshot(path);
            return result;
        }
    }

    private static void NormalizeForSerialization<T>(T data)
    {
        if (data is CalteMex.Entities.MuseumSpecimenRecord museumSpecimen)
            GeologyWorkflowService.NormalizeRecord(museumSpecimen);
    }

    private static void EnsureCollectionMutationAllowed()
    {
        CollectionMutationGuard.Demand("save collection data");
    }
}
