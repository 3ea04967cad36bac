/*
 * Reads and updates work items linked to museum specimens, with storage handled by the store. Each
 * mutating method loads the whole queue, changes it in memory, and saves the full queue back.
 * Every save raises a static change event that carries this service's absolute data folder path.
 * Lookups filter the items by specimen identity and then sort them for display.
 */
using CalteMex.Collections;
using CalteMex.Entities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataQualityForms;

/// <summary>
/// Application service for reading and updating collection work-item records.
/// </summary>
internal sealed class WorkItemService
{
    private readonly WorkQueueStore _store;
    private readonly string _dataFolder;

    public WorkItemService(CollectionPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths, nameof(paths));
        _store = new WorkQueueStore(paths);
        // The folder is stored as an absolute path, so the event arguments and IsSameDataFolder
        // compare resolved paths.
        _dataFolder = System.IO.Path.GetFullPath(paths.DataFolder);
    }

    /// <summary>
    /// The event is static, so it fires for saves made through any instance, not just this one.
    /// </summary>
    public static event EventHandler<DataFolderEventArgs>? ItemsChanged;

    /// <summary>Loads all work item records.</summary>
    public WorkQueueData Load()
    {
        return _store.Load();
    }

    /// <summary>Persists a complete queue envelope and notifies listeners.</summary>
    public void Save(WorkQueueData data)
    {
        _store.Save(data);
        // Listeners are notified only after the store has written the data.
        RaiseChanged();
    }

    /// <summary>Returns items related to the supplied museum specimen.</summary>
    public IReadOnlyList<WorkItem> FindItemsForSpecimen(MuseumSpecimenRecord? specimen)
    {
        if (specimen is null)
        {
            return Array.Empty<WorkItem>();
        }

        var uniqueId = specimen.RecordIdentity?.UniqueId;
        // Blank inventory numbers become null, which prevents the fallback match from ever using
        // them.
        var inventory = Normalize(specimen.RecordIdentity?.InventoryNumber);
        // Open items sort before completed ones. Ties go to the earliest due date, with undated
        // items last, then the higher priority rank, then the title. For example, an open Low item
        // due tomorrow comes before an open Urgent item with no date.
        return Load().Items
            .Where(item => MatchesSpecimen(item, uniqueId, inventory))
            .OrderBy(item => IsCompleted(item) ? 1 : 0)
            .ThenBy(item => item.DueDate ?? DateTime.MaxValue)
            .ThenByDescending(item => PriorityRank(item.Priority))
            .ThenBy(item => item.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>Adds one work item record.</summary>
    public void AddItem(WorkItem item)
    {
        ArgumentNullException.ThrowIfNull(item, nameof(item));
        var data = Load();
        // The schema version is raised to at least 2 on add, so 1 becomes 2 and 3 stays 3.
        data.SchemaVersion = Math.Max(2, data.SchemaVersion);
        data.Items.Add(item);
        Save(data);
    }

    /// <summary>Updates an existing work item record by stable identifier.</summary>
    public void UpdateItem(WorkItem item)
    {
        ArgumentNullException.ThrowIfNull(item, nameof(item));
        var data = Load();
        // The whole record is replaced. An unknown id throws instead of adding a new item.
        var index = data.Items.FindIndex(existing => existing.Id == item.Id);
        if (index < 0)
        {
            throw new InvalidOperationException("The work item no longer exists.");
        }

        data.Items[index] = item;
        Save(data);
    }

    /// <summary>Marks a work item complete.</summary>
    public void CompleteItem(Guid id)
    {
        var data = Load();
        // The matching record is changed in place inside the loaded list, so saving that list
        // persists the new status.
        var item = data.Items.FirstOrDefault(existing => existing.Id == id)
            ?? throw new InvalidOperationException("The work item no longer exists.");
        item.Status = "Completed";
        Save(data);
    }

    /// <summary>Deletes one work item record by stable identifier.</summary>
    public void RemoveItem(Guid id)
    {
        var data = Load();
        // Every item with this id is removed. A count of zero means none existed.
        if (data.Items.RemoveAll(item => item.Id == id) == 0)
        {
            throw new InvalidOperationException("The work item no longer exists.");
        }

        Save(data);
    }

    public bool IsSameDataFolder(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // GetFullPath can throw on a malformed path, which counts as no match. Trailing separators
        // are trimmed, so a path ending in a separator equals the same path without one.
        try
        {
            return string.Equals(
                _dataFolder.TrimEnd(System.IO.Path.DirectorySeparatorChar,
                                    System.IO.Path.AltDirectorySeparatorChar),
                System.IO.Path.GetFullPath(path).TrimEnd(
                    System.IO.Path.DirectorySeparatorChar,
                    System.IO.Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private void RaiseChanged()
    {
        ItemsChanged?.Invoke(this, new DataFolderEventArgs(_dataFolder));
    }

    private static bool MatchesSpecimen(WorkItem item, Guid? uniqueId, string? inventory)
    {
        // Ids decide the match only when both are non-empty. Otherwise the trimmed inventory
        // numbers are compared, ignoring case.
        if (uniqueId is { } id && id != Guid.Empty && item.RecordUniqueId is { } itemId && itemId != Guid.Empty)
        {
            return itemId == id;
        }

        return !string.IsNullOrWhiteSpace(inventory)
            && !string.IsNullOrWhiteSpace(item.SpecimenInventoryNumber)
            && string.Equals(item.SpecimenInventoryNumber.Trim(), inventory.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsCompleted(WorkItem item)
    {
        return string.Equals(item.Status, "Completed", StringComparison.OrdinalIgnoreCase);
    }

    private static int PriorityRank(string? priority)
    {
        // Matching is case-sensitive, so "urgent" or any unknown value ranks 0 and sorts after
        // Low.
        return priority switch
        {
            "Urgent" => 4,
            "High" => 3,
            "Normal" => 2,
            "Low" => 1,
            _ => 0
        };
    }

    private static string? Normalize(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
