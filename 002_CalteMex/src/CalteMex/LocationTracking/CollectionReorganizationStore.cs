/*
 * Keeps a catalog of reorganization operations in one JSON file whose absolute path is fixed at
 * construction. Load turns a missing, blank or partial file into a usable catalog. Save checks IDs
 * and codes before writing, with backupExisting set. CreateNextOperationCode and Find each read
 * the file afresh through Load, so they see only what has already been saved.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.Storage;

namespace CalteMex.LocationTracking;

/// <summary>Persists reusable collection reorganization presets in the collection ledger folder.</summary>
public sealed class CollectionReorganizationStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null,
    };
    private readonly string _path;

    public CollectionReorganizationStore(CollectionPaths paths) : this(paths.CollectionReorganizationsFile) { }

    public CollectionReorganizationStore(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("A reorganization ledger path is required.", nameof(path));
        }

        // The path is made absolute once, so later reads and writes do not depend on the working
        // directory at call time.
        _path = Path.GetFullPath(path);
    }

    public CollectionReorganizationCatalog Load()
    {
        string? folder = Path.GetDirectoryName(_path);
        if (!string.IsNullOrWhiteSpace(folder))
        {
            SharedFileLockService.RunWithRetries(() => Directory.CreateDirectory(folder), "access", _path);
        }

        // A missing, unreadable or blank file yields an empty catalog instead of an error.
        if (!SharedJsonFileStore.TryReadText(_path, out string json, trackVersion: true) || string.IsNullOrWhiteSpace(json))
        {
            return new CollectionReorganizationCatalog();
        }

        CollectionReorganizationCatalog catalog = JsonSerializer.Deserialize<CollectionReorganizationCatalog>(json, JsonOptions)
            ?? new CollectionReorganizationCatalog();
        // Null lists in the JSON are replaced, so callers can enumerate Operations and each
        // Changes list without null checks.
        catalog.Operations ??= [];
        foreach (CollectionReorganization operation in catalog.Operations)
        {
            operation.Changes ??= [];
        }

        // A schema version of zero or below becomes 1.
        catalog.SchemaVersion = Math.Max(1, catalog.SchemaVersion);
        return catalog;
    }

    public void Save(CollectionReorganizationCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        // The catalog is normalized in place before validation, so the caller's object is changed
        // even when a check below throws.
        catalog.Operations ??= [];
        catalog.SchemaVersion = Math.Max(1, catalog.SchemaVersion);
        if (catalog.Operations.Any(operation => operation.OperationId == Guid.Empty))
        {
            throw new InvalidDataException("Every reorganization requires an operation ID.");
        }

        if (catalog.Operations.GroupBy(operation => operation.OperationId).Any(group => group.Count() > 1))
        {
            throw new InvalidDataException("Reorganization operation IDs must be unique.");
        }

        // Blank codes are exempt; other codes must differ ignoring case, so "reorg-a" and
        // "REORG-A" clash.
        if (catalog.Operations.Where(operation => !string.IsNullOrWhiteSpace(operation.OperationCode))
            .GroupBy(operation => operation.OperationCode!, StringComparer.OrdinalIgnoreCase)
            .Any(group => group.Count() > 1))
        {
            throw new InvalidDataException("Reorganization operation codes must be unique.");
        }

        string? folder = Path.GetDirectoryName(_path);
        if (!string.IsNullOrWhiteSpace(folder))
        {
            Directory.CreateDirectory(folder);
        }

        SharedJsonFileStore.WriteJsonText(_path, JsonSerializer.Serialize(catalog, JsonOptions), backupExisting: true);
    }

    public string CreateNextOperationCode(DateTimeOffset when)
    {
        CollectionReorganizationCatalog catalog = Load();
        // Numbering is per year of the given time. With saved codes REORG-<year>-0007 and
        // reorg-<year>-12 the result is REORG-<year>-0013. Codes from other years or with
        // non-numeric tails are ignored, and nothing is reserved, so two calls without a Save
        // return the same code.
        string prefix = "REORG-" + when.Year.ToString(CultureInfo.InvariantCulture) + "-";
        int highest = 0;
        foreach (string? code in catalog.Operations.Select(operation => operation.OperationCode))
        {
            if (!string.IsNullOrWhiteSpace(code)
                && code.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                && int.TryParse(code[prefix.Length..], NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
            {
                highest = Math.Max(highest, value);
            }
        }

        // The 0000 format pads to at least four digits; numbers past 9999 just grow longer.
        return prefix + (highest + 1).ToString("0000", CultureInfo.InvariantCulture);
    }

    public CollectionReorganization? Find(Guid operationId)
    {
        // Returns null when no saved operation has the ID; each call reads the whole file.
        return Load().Operations.FirstOrDefault(operation => operation.OperationId == operationId);
    }
}
