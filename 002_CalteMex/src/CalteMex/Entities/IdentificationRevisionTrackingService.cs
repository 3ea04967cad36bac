/*
 * Tracks changes to a specimen's scientific identification. Capture reduces a record's
 * classification to a snapshot of trimmed rank texts plus a display label. Two snapshots taken
 * before and after an edit can be compared with HasMeaningfulChange, or listed field by field with
 * GetDifferences. ApplyRevision writes the "after" snapshot into the record's identification
 * history as the new current entry. If the "before" determination has no matching entry yet, it
 * first records that determination as a baseline entry. All text comparisons trim values and
 * ignore case, so null, empty and whitespace-only values count as equal.
 */
namespace CalteMex.Entities;

public static class IdentificationRevisionTrackingService
{
    /// <summary>
    /// Case-insensitive ordinal comparison, shared by every equality check in this class.
    /// </summary>
    private static readonly StringComparer Comparer =
        StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// A null record or missing classification still yields a snapshot. Every rank field becomes an
    /// empty string and Identification becomes null.
    /// </summary>
    public static IdentificationRevisionSnapshot Capture(
        MuseumSpecimenRecord? record)
    {
        var classification =
            record?.TaxonomyAndIdentification
                ?.ScientificClassification;

        return new IdentificationRevisionSnapshot
        {
            Identification = CreateIdentificationLabel(classification),

            Kingdom =
                NormalizeSnapshotText(classification?.Kingdom),

            Phylum =
                NormalizeSnapshotText(classification?.Phylum),

            TaxonomicClass =
                NormalizeSnapshotText(classification?.Class),

            Order =
                NormalizeSnapshotText(classification?.Order),

            Family =
                NormalizeSnapshotText(classification?.Family),

            Genus =
                NormalizeSnapshotText(classification?.Genus),

            Species =
                NormalizeSnapshotText(classification?.Species),

            IdentifiedBy =
                NormalizeSnapshotText(classification?.IdentifiedBy),

            Confidence =
                NormalizeSnapshotText(classification?.CertaintyLevel)
        };
    }

    /// <summary>
    /// Only the label and the seven ranks are compared. A change to IdentifiedBy or Confidence
    /// alone returns false, and so does a null snapshot on either side.
    /// </summary>
    public static bool HasMeaningfulChange(
        IdentificationRevisionSnapshot? before,
        IdentificationRevisionSnapshot? after)
    {
        if (before is null || after is null)
        {
            return false;
        }

        return
            !AreTextsEqual(
                before.Identification,
                after.Identification) ||

            !AreTextsEqual(
                before.Kingdom,
                after.Kingdom) ||

            !AreTextsEqual(
                before.Phylum,
                after.Phylum) ||

            !AreTextsEqual(
                before.TaxonomicClass,
                after.TaxonomicClass) ||

            !AreTextsEqual(
                before.Order,
                after.Order) ||

            !AreTextsEqual(
                before.Family,
                after.Family) ||

            !AreTextsEqual(
                before.Genus,
                after.Genus) ||

            !AreTextsEqual(
                before.Species,
                after.Species);
    }

    /// <summary>
    /// Returns one row per field whose formatted values differ, in fixed order from Identification
    /// down to Species. The Identification row compares DisplayIdentification rather than
    /// Identification.
    /// </summary>
    public static IReadOnlyList<IdentificationRevisionDifference>
        GetDifferences(
            IdentificationRevisionSnapshot before,
            IdentificationRevisionSnapshot after)
    {
        List<IdentificationRevisionDifference> differences =
            [];

        AppendDifference(
            differences,
            "Identification",
            before.DisplayIdentification,
            after.DisplayIdentification);

        AppendDifference(
            differences,
            "Kingdom",
            before.Kingdom,
            after.Kingdom);

        AppendDifference(
            differences,
            "Phylum",
            before.Phylum,
            after.Phylum);

        AppendDifference(
            differences,
            "Class",
            before.TaxonomicClass,
            after.TaxonomicClass);

        AppendDifference(
            differences,
            "Order",
            before.Order,
            after.Order);

        AppendDifference(
            differences,
            "Family",
            before.Family,
            after.Family);

        AppendDifference(
            differences,
            "Genus",
            before.Genus,
            after.Genus);

        AppendDifference(
            differences,
            "Species",
            before.Species,
            after.Species);

        return differences;
    }

    /// <summary>
    /// Returns true when the current history entry already matches "after", and "before" is either
    /// not a meaningful identification or is matched by some other entry. An empty or missing
    /// history, or no entry flagged current, gives false.
    /// </summary>
    public static bool IsTransitionAlreadyRecorded(
        MuseumSpecimenRecord record,
        IdentificationRevisionSnapshot before,
        IdentificationRevisionSnapshot after)
    {
        IdentificationHistory? history =
            record.TaxonomyAndIdentification
                ?.IdentificationHistory;

        if (history?.Entries is not { Count: > 0 })
        {
            return false;
        }

        IdentificationHistoryEntry? current =
            history.Entries
                .FirstOrDefault(static entry => entry.IsCurrent);

        if (current is null ||
            !EntryMatchesSnapshot(current, after))
        {
            return false;
        }

        return
            !before.HasMeaningfulIdentification ||
            history.Entries.Any(
                entry =>
                    entry.Id != current.Id &&
                    EntryMatchesSnapshot(entry, before));
    }

    /// <summary>
    /// Returns the Id of the entry created for "after". This method mutates the record, creating
    /// the taxonomy and history containers and the entry list when they are missing.
    /// </summary>
    public static Guid ApplyRevision(
        MuseumSpecimenRecord record,
        IdentificationRevisionSnapshot before,
        IdentificationRevisionSnapshot after,
        IdentificationRevisionMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(record);
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        ArgumentNullException.ThrowIfNull(metadata);

        record.TaxonomyAndIdentification ??= new TaxonomyAndIdentification();
        record.TaxonomyAndIdentification.IdentificationHistory ??= new IdentificationHistory();

        IdentificationHistory history =
            record.TaxonomyAndIdentification.IdentificationHistory;

        history.Entries ??= new List<IdentificationHistoryEntry>();

        history.NormalizeCurrentEntry();

        // The baseline check runs before the new entry is added, so only entries that already
        // existed are searched for a match with "before".
        if (before.HasMeaningfulIdentification &&
            !history.Entries.Any(
                entry => EntryMatchesSnapshot(entry, before)))
        {
            // A baseline entry records an earlier determination that has no history entry of its
            // own. It is dated today and flagged approximate, because its real date is unknown.
            IdentificationHistoryEntry baselineEntry =
                CreateEntry(before);

            baselineEntry.IsCurrent = false;
            baselineEntry.IdentificationDate = DateTime.Today;
            baselineEntry.IdentificationDateIsApproximate = true;
            baselineEntry.CapturedAutomatically = true;
            baselineEntry.Source = "CalteMex baseline";
            baselineEntry.Reason =
                "Previous determination captured automatically before the first tracked revision; the original identification date was not recorded.";

            history.Entries.Add(baselineEntry);
        }

        // Clears the flag on every entry, including any baseline just added, so that only the new
        // entry ends up current.
        foreach (IdentificationHistoryEntry entry in history.Entries)
        {
            entry.IsCurrent = false;
        }

        IdentificationHistoryEntry newEntry =
            CreateEntry(after);

        history.Entries.Add(newEntry);

        DateTime identificationDate =
            metadata.IdentificationDate;

        // An unset date becomes today. Any other date keeps only its date part, so 14:30 on a
        // given day is stored as midnight of that day.
        DateTime normalizedIdentificationDate =
            identificationDate == default
                ? DateTime.Today
                : identificationDate.Date;

        {
            newEntry.IdentificationDate = normalizedIdentificationDate;
            newEntry.IdentificationDateIsApproximate = false;
            newEntry.CapturedAutomatically = true;

            // A blank IdentifiedBy or Confidence in the metadata falls back to the value captured
            // in the "after" snapshot.
            newEntry.IdentifiedBy =
                NormalizeNullable(metadata.IdentifiedBy)
                    ?? after.IdentifiedBy;

            newEntry.Confidence =
                NormalizeNullable(metadata.Confidence)
                    ?? after.Confidence;

            newEntry.Reason =
                NormalizeNullable(metadata.Reason);

            newEntry.Reference =
                NormalizeNullable(metadata.Reference);

            newEntry.Source =
                NormalizeNullable(metadata.Source) ?? "Manual";

            newEntry.ExternalId =
                NormalizeNullable(metadata.ExternalId);

            newEntry.ExternalUrl =
                NormalizeNullable(metadata.ExternalUrl);

            newEntry.IsCurrent = true;

            if (newEntry.CreatedUtc == default)
            {
                newEntry.CreatedUtc = DateTime.UtcNow;
            }
        }

        history.SetCurrent(newEntry.Id);
        history.NormalizeCurrentEntry();

        return newEntry.Id;
    }

    /// <summary>
    /// When the snapshot has any non-blank rank, only the seven ranks decide the match and the
    /// label is ignored. For example, Genus "Quercus" matches an entry whose Genus is "quercus ",
    /// whatever the entry's label says. With no ranks and no meaningful identification, the entry
    /// must have blank ranks and the label "Unidentified". Otherwise only the labels are compared.
    /// </summary>
    public static bool EntryMatchesSnapshot(
        IdentificationHistoryEntry entry,
        IdentificationRevisionSnapshot snapshot)
    {
        if (entry is null || snapshot is null)
        {
            return false;
        }

        string entryIdentification =
            NormalizeSnapshotText(entry.Identification) ??
            string.Empty;

        string snapshotIdentification =
            NormalizeSnapshotText(snapshot.Identification) ??
            string.Empty;

        bool taxonomyMatches =
            AreTextsEqual(entry.Kingdom, snapshot.Kingdom) &&
            AreTextsEqual(entry.Phylum, snapshot.Phylum) &&
            AreTextsEqual(entry.TaxonomicClass, snapshot.TaxonomicClass) &&
            AreTextsEqual(entry.Order, snapshot.Order) &&
            AreTextsEqual(entry.Family, snapshot.Family) &&
            AreTextsEqual(entry.Genus, snapshot.Genus) &&
            AreTextsEqual(entry.Species, snapshot.Species);

        bool hasStructuredTaxonomy =
            !string.IsNullOrWhiteSpace(snapshot.Kingdom) ||
            !string.IsNullOrWhiteSpace(snapshot.Phylum) ||
            !string.IsNullOrWhiteSpace(snapshot.TaxonomicClass) ||
            !string.IsNullOrWhiteSpace(snapshot.Order) ||
            !string.IsNullOrWhiteSpace(snapshot.Family) ||
            !string.IsNullOrWhiteSpace(snapshot.Genus) ||
            !string.IsNullOrWhiteSpace(snapshot.Species);

        if (hasStructuredTaxonomy)
        {
            return taxonomyMatches;
        }

        if (!snapshot.HasMeaningfulIdentification)
        {
            return taxonomyMatches &&
                   AreTextsEqual(
                       entryIdentification,
                       "Unidentified");
        }

        return AreTextsEqual(
            entryIdentification,
            snapshotIdentification);
    }

    /// <summary>
    /// Copies the snapshot into a new entry with a fresh Id, today's date and the current UTC time.
    /// ApplyRevision then overrides the date and fills in the metadata fields.
    /// </summary>
    private static IdentificationHistoryEntry CreateEntry(
        IdentificationRevisionSnapshot snapshot)
    {
        return new IdentificationHistoryEntry
        {
            Id = Guid.NewGuid(),
            IdentificationDate = DateTime.Today,

            Identification =
                snapshot.DisplayIdentification,

            IdentifiedBy =
                snapshot.IdentifiedBy,

            Confidence =
                snapshot.Confidence,

            Kingdom =
                snapshot.Kingdom,

            Phylum =
                snapshot.Phylum,

            TaxonomicClass =
                snapshot.TaxonomicClass,

            Order =
                snapshot.Order,

            Family =
                snapshot.Family,

            Genus =
                snapshot.Genus,

            Species =
                snapshot.Species,

            CreatedUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Genus "Quercus" with Species "robur" gives "Quercus robur". If Species is already "Quercus
    /// robur", it is returned as is, because it starts with the genus followed by a space. Without
    /// both values, the label is the first non-blank of species, genus, family, order, class,
    /// phylum and kingdom, trimmed. It is null when all of them are blank.
    /// </summary>
    private static string? CreateIdentificationLabel(
        ScientificClassification? classification)
    {
        if (classification is null)
        {
            return null;
        }

        string genus = classification.Genus?.Trim() ?? string.Empty;
        string species = classification.Species?.Trim() ?? string.Empty;

        if (!string.IsNullOrWhiteSpace(genus) &&
            !string.IsNullOrWhiteSpace(species))
        {
            string genusPrefix = genus + " ";

            return species.StartsWith(
                genusPrefix,
                StringComparison.OrdinalIgnoreCase)
                    ? species
                    : genus + " " + species;
        }

        if (!string.IsNullOrWhiteSpace(species))
        {
            return species;
        }

        if (!string.IsNullOrWhiteSpace(genus))
        {
            return genus;
        }

        if (!string.IsNullOrWhiteSpace(classification.Family))
        {
            return classification.Family.Trim();
        }

        if (!string.IsNullOrWhiteSpace(classification.Order))
        {
            return classification.Order.Trim();
        }

        if (!string.IsNullOrWhiteSpace(classification.Class))
        {
            return classification.Class.Trim();
        }

        if (!string.IsNullOrWhiteSpace(classification.Phylum))
        {
            return classification.Phylum.Trim();
        }

        if (!string.IsNullOrWhiteSpace(classification.Kingdom))
        {
            return classification.Kingdom.Trim();
        }

        return null;
    }

    /// <summary>
    /// Blank values are shown as an em dash, and values that differ only in case produce no row.
    /// For example, "homo" against "Homo" adds nothing.
    /// </summary>
    private static void AppendDifference(
        ICollection<IdentificationRevisionDifference> differences,
        string field,
        string? before,
        string? after)
    {
        string normalizedBefore = FormatDifferenceValue(before);
        string normalizedAfter = FormatDifferenceValue(after);

        if (!Comparer.Equals(normalizedBefore, normalizedAfter))
        {
            differences.Add(
                new IdentificationRevisionDifference(
                    field,
                    normalizedBefore,
                    normalizedAfter));
        }
    }

    private static bool AreTextsEqual(
        string? leftValue,
        string? rightValue)
    {
        return Comparer.Equals(
            NormalizeSnapshotText(leftValue),
            NormalizeSnapshotText(rightValue));
    }

    /// <summary>
    /// Despite the nullable return type, this never returns null. A null value becomes an empty
    /// string.
    /// </summary>
    private static string? NormalizeSnapshotText(
        string? value)
    {
        return value?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Gives display text for a difference row, showing any blank value as an em dash.
    /// </summary>
    private static string FormatDifferenceValue(
        string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? "—"
            : value.Trim();
    }

    /// <summary>
    /// Trims the value and turns a blank result into null, so the ?? fallbacks in ApplyRevision
    /// take effect.
    /// </summary>
    private static string? NormalizeNullable(
        string? value)
    {
        string? normalized = value?.Trim();

        return string.IsNullOrWhiteSpace(normalized)
            ? null
            : normalized;
    }
}
