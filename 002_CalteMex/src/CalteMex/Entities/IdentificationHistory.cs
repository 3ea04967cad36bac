/*
 * Holds identification entries and keeps the current flag consistent on request:
 * NormalizeCurrentEntry leaves exactly one current entry whenever any exist, and SetCurrent moves
 * the flag to a chosen entry.
 */
using System.Text.Json.Serialization;

namespace CalteMex.Entities;

public sealed class IdentificationHistory
{
    [JsonPropertyName("entries")]
    public List<IdentificationHistoryEntry> Entries { get; set; } = new();

    public void NormalizeCurrentEntry()
    {
        Entries ??= new List<IdentificationHistoryEntry>();
        // Null items are dropped first so the sorts below never dereference null.
        Entries.RemoveAll(static e => e == null);

        // Current entries ordered newest identification date first, with the later creation time
        // breaking ties.
        var ordered = Entries
            .Where(static e => e.IsCurrent)
            .OrderByDescending(static e => e.IdentificationDate)
            .ThenByDescending(static e => e.CreatedUtc)
            .ToList();

        if (ordered.Count == 0)
        {
            if (Entries.Count == 0)
            {
                return;
            }

            // No entry is flagged, so the newest entry by the same ordering becomes current;
            // between two entries with equal dates, the one created later wins.
            ordered = Entries
                .OrderByDescending(static e => e.IdentificationDate)
                .ThenByDescending(static e => e.CreatedUtc)
                .ToList();

            ordered[0].IsCurrent = true;
            return;
        }

        if (ordered.Count <= 1)
        {
            return;
        }

        // Several entries are flagged: only the first in the ordering keeps the flag.
        var keep = ordered[0];
        foreach (var entry in ordered.Skip(1))
        {
            entry.IsCurrent = false;
        }

        keep.IsCurrent = true;
    }

    public void SetCurrent(Guid entryId)
    {
        // An unknown id leaves every flag as it was instead of clearing them all.
        if (!Entries.Any(e => e.Id == entryId))
        {
            return;
        }

        foreach (var entry in Entries)
        {
            // Every entry whose id matches becomes current and all others are cleared; duplicate
            // ids would leave several current.
            entry.IsCurrent = entry.Id == entryId;
        }
    }
}
