/*
 * Previews and applies the changes an edited taxonomy catalog would make to the classifications
 * stored in one profile's specimen records. BuildImpactPreview loads the current and edited
 * catalogs into TaxonomyIndex lookups and walks every specimen JSON file under the collection's
 * fossils folder. For each specimen it matches the saved ranks to one node in the current catalog
 * and finds the same level and key in the edited catalog. It then merges the two ancestor paths
 * into a proposed after snapshot. ApplyPreview re-reads each selected record and refuses it if its
 * classification moved since the preview; otherwise it writes the after values, logs a revision
 * when none is recorded yet, and saves. CreateTempCopy and DeleteTempCopy manage a throwaway copy
 * of a catalog in its own temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.Persistence;
using CalteMex.UI;

namespace TaxonomyImpact;

/// <summary>
/// Stateless: each call builds its own indexes and lists, so a preview and its later apply share
/// nothing except the ImpactAnalysis the caller passes back in.
/// </summary>
internal static class TaxonomyImpactAnalyzer
{
    /// <summary>
    /// Returns one SpecimenChange per specimen that is ambiguous, that points to a removed taxon,
    /// or that would actually change; unaffected specimens are left out. A failure on one file
    /// becomes a warning instead of ending the scan.
    /// </summary>
    public static ImpactAnalysis BuildImpactPreview(
        string profilePath,
        string editedCatalogPath,
        ImpactOptions options)
    {
        // Full paths are used from here on, so BelongsToProfile can compare the resolved profile
        // of each specimen against the same normalized form.
        string fullProfile = Path.GetFullPath(profilePath);
        string fullEdited = Path.GetFullPath(editedCatalogPath);
        // Both catalogs are loaded outside the per-file try, so a catalog that fails to load
        // throws to the caller instead of becoming a warning.
        TaxonomyIndex current = TaxonomyIndex.FromPath(fullProfile);
        TaxonomyIndex edited = TaxonomyIndex.FromPath(fullEdited);
        CollectionPaths? paths = TryResolveCollectionPaths(fullProfile);
        var items = new List<SpecimenChange>();
        var warnings = new List<string>();

        // When no Taxonomy ancestor folder is found or the fossils folder is absent, an empty
        // analysis comes back with no warning, so the caller sees zero items rather than an error.
        if (paths == null || !Directory.Exists(paths.FossilsFolder))
        {
            return new ImpactAnalysis
            {
                ProfilePath = fullProfile,
                ProfileName = Path.GetFileNameWithoutExtension(fullProfile),
                Options = options,
                Items = items,
                Warnings = warnings
            };
        }

        // The search recurses into all subfolders, and each file runs inside its own try so one
        // unreadable record does not stop the rest.
        foreach (string specimenPath in Directory
                     .EnumerateFiles(paths.FossilsFolder, "*.json", SearchOption.AllDirectories))
        {
            try
            {
                MuseumSpecimenRecord specimen =
                    MuseumRecordCache.GetOrLoad(specimenPath, out _);

                // Records that belong to other profiles are skipped without a warning.
                if (!BelongsToProfile(specimen, paths, fullProfile))
                    continue;

                IdentificationRevisionSnapshot before =
                    IdentificationRevisionTrackingService.Capture(specimen);

                // Without a meaningful identification there is nothing to match against the
                // catalog, so the specimen is not reported.
                if (!before.HasMeaningfulIdentification)
                    continue;

                (TaxonNode? node, bool ambiguous) =
                    current.FindBestMatch(before);

                // Ambiguous means that, at the most specific filled rank with any hit, two or more
                // nodes matched by name with consistent ancestors. For example, a genus name that
                // appears under two families while the specimen records no family. The row keeps
                // After equal to Before and cannot be applied.
                if (ambiguous)
                {
                    items.Add(new SpecimenChange
                    {
                        SpecimenPath = specimenPath,
                        InventoryNumber =
                            specimen.RecordIdentity?.InventoryNumber ?? string.Empty,
                        RecordTitle = specimen.RecordIdentity?.RecordTitle ?? string.Empty,
                        Before = before,
                        After = before,
                        CanApply = false,
                        Selected = false,
                        Status = "The saved classification matches more than one taxon in this profile; manual review required.",
                        ChangedRanks = "Ambiguous taxonomy"
                    });
                    continue;
                }

                // No node matched at any rank, so the specimen's names are absent from the current
                // catalog and the edit cannot affect it.
                if (node == null)
                    continue;

                // Nodes are matched across catalogs by level and key, not by name, so a renamed
                // taxon keeps its identity; only a key missing from the edited catalog counts as a
                // removal.
                if (!edited.TryGetNode(node.Level, node.Key, out TaxonNode? editedNode) ||
                    editedNode == null)
                {
                    items.Add(new SpecimenChange
                    {
                        SpecimenPath = specimenPath,
                        InventoryNumber =
                            specimen.RecordIdentity?.InventoryNumber ?? string.Empty,
                        RecordTitle = specimen.RecordIdentity?.RecordTitle ?? string.Empty,
                        Before = before,
                        After = before,
                        CanApply = false,
                        Selected = false,
                        Status = $"Referenced {RankLabel(node.Level)} '{node.Name}' was removed; manual review required.",
                        ChangedRanks = RankLabel(node.Level)
                    });
                    continue;
                }

                // updatedPath is the matched node's ancestor chain in the current catalog, and
                // editedPath is the chain for the same key in the edited catalog; where they
                // differ, the edit changed something.
                var updatedPath = current.ToSnapshot(node);
                var editedPath = edited.ToSnapshot(editedNode);
                // Edited values are taken only at ranks where the record still agrees with the
                // current catalog, so values a user typed differently in the record survive.
                IdentificationRevisionSnapshot after =
                    BuildEffectiveAfterSnapshot(before, updatedPath, editedPath);

                // Identification is dropped from the differences, so the derived display name
                // alone never marks a record as changed; the remaining field names become
                // ChangedRanks.
                List<IdentificationRevisionDifference> changes =
                    IdentificationRevisionTrackingService
                        .GetDifferences(before, after)
                        .Where(difference =>
                            !difference.Field.Equals(
                                "Identification",
                                StringComparison.OrdinalIgnoreCase))
                        .ToList();

                if (changes.Count == 0)
                    continue;

                // This is the only case that is applicable and preselected.
                items.Add(new SpecimenChange
                {
                    SpecimenPath = specimenPath,
                    InventoryNumber = specimen.RecordIdentity?.InventoryNumber ?? string.Empty,
                    RecordTitle = specimen.RecordIdentity?.RecordTitle ?? string.Empty,
                    Before = before,
                    After = after,
                    CanApply = true,
                    Selected = true,
                    Status = "Ready to update",
                    ChangedRanks = string.Join(", ", changes
                        .Select(d => d.Field)
                        .Distinct(StringComparer.OrdinalIgnoreCase))
                });
            }
            catch (Exception ex)
            {
                // Only the file name and message are kept, and the loop moves on to the next file.
                warnings.Add(Path.GetFileName(specimenPath) + ": " + ex.Message);
            }
        }

        // Sorted case-insensitively under the current culture by inventory number, then title;
        // blank inventory numbers are empty strings and sort first.
        return new ImpactAnalysis
        {
            ProfilePath = fullProfile,
            ProfileName = Path.GetFileNameWithoutExtension(fullProfile),
            Options = options,
            Items = items
                .OrderBy(item => item.InventoryNumber, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(item => item.RecordTitle, StringComparer.CurrentCultureIgnoreCase)
                .ToList(),
            Warnings = warnings
        };
    }

    /// <summary>
    /// Every selected item ends as either updated or skipped, so Selected always equals Updated
    /// plus Skipped. Errors only get text for records changed since the preview and for exceptions.
    /// </summary>
    public static ApplyResult ApplyPreview(ImpactAnalysis scan)
    {
        var errors = new List<string>();
        int selected = 0;
        int updated = 0;
        int skipped = 0;

        foreach (SpecimenChange item in scan.Items.Where(item => item.Selected))
        {
            selected++;
            // Ambiguous and removed-taxon rows count as skipped with no error text, even if a
            // caller marks them selected.
            if (!item.CanApply)
            {
                skipped++;
                continue;
            }

            try
            {
                MuseumSpecimenRecord specimen =
                    MuseumRecordCache.GetOrLoad(item.SpecimenPath, out _);

                // A fresh capture of the record as it is now, checked against the preview's
                // Before.
                var current = IdentificationRevisionTrackingService.Capture(specimen);
                // The seven ranks, IdentifiedBy and Confidence are compared, so edits made since
                // the preview block the update.
                if (!AreEquivalent(current, item.Before))
                {
                    skipped++;
                    errors.Add(FormatLabel(item) + " changed after the preview and was not modified.");
                    continue;
                }

                // The in-memory record is changed before the revision log and save; if either of
                // those throws, the catch below evicts it from the cache.
                ApplySnapshot(specimen, item.After);

                // When this Before to After transition is already in the record's history, no
                // second revision is added, but the snapshot is still written and saved.
                bool alreadyLogged =
                    IdentificationRevisionTrackingService.IsTransitionAlreadyRecorded(
                        specimen,
                        item.Before,
                        item.After);

                if (!alreadyLogged)
                {
                    // After copies IdentifiedBy and Confidence from Before in
                    // BuildEffectiveAfterSnapshot, so both fallbacks yield Before's values.
                    // Reason, Reference, Source and external fields come from the options shared
                    // by every item in the scan.
                    var metadata = new IdentificationRevisionMetadata
                    {
                        IdentificationDate = DateTime.Today,
                        IdentifiedBy = item.After.IdentifiedBy ?? item.Before.IdentifiedBy,
                        Confidence = item.After.Confidence ?? item.Before.Confidence,
                        Reason = scan.Options.Reason,
                        Reference = scan.Options.Reference,
                        Source = scan.Options.Source,
                        ExternalId = scan.Options.ExternalId,
                        ExternalUrl = scan.Options.ExternalUrl
                    };

                    IdentificationRevisionTrackingService.ApplyRevision(
                        specimen,
                        item.Before,
                        item.After,
                        metadata);
                }

                specimen.LastModification = false;
                JsonStore.Save(item.SpecimenPath, specimen);
                updated++;
            }
            catch (Exception ex)
            {
                // Evicting the cache entry drops the instance that ApplySnapshot may already have
                // changed, so it is not reused from the cache.
                MuseumRecordCache.Remove(item.SpecimenPath);
                skipped++;
                errors.Add(FormatLabel(item) + ": " + ex.Message);
            }
        }

        return new ApplyResult
        {
            Selected = selected,
            Updated = updated,
            Skipped = skipped,
            Errors = errors
        };
    }

    /// <summary>
    /// Each call makes a new folder under the temp path, CalteMex and TaxonomyImpact, named by a
    /// GUID in N format. It copies the catalog there under its original file name and returns that
    /// path. The folder is new, so overwrite never meets an existing file.
    /// </summary>
    public static string CreateTempCopy(string taxonomyPath)
    {
        string fullPath = Path.GetFullPath(taxonomyPath);
        string folder = Path.Combine(
            Path.GetTempPath(),
            "CalteMex",
            "TaxonomyImpact",
            Guid.NewGuid().ToString("N"));

        Directory.CreateDirectory(folder);
        string snapshotPath = Path.Combine(folder, Path.GetFileName(fullPath));
        File.Copy(fullPath, snapshotPath, overwrite: true);
        return snapshotPath;
    }

    /// <summary>
    /// Deletes the whole containing folder recursively, not just the file, so it expects a path
    /// returned by CreateTempCopy. Blank input is ignored and any error is swallowed.
    /// </summary>
    public static void DeleteTempCopy(string? snapshotPath)
    {
        if (string.IsNullOrWhiteSpace(snapshotPath))
            return;

        try
        {
            string? folder = Path.GetDirectoryName(snapshotPath);
            if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
                Directory.Delete(folder, recursive: true);
        }
        catch
        {
            // Temporary preview files are disposable and safe to leave behind.
        }
    }

    /// <summary>
    /// Walks up from the profile file's folder to the first ancestor named Taxonomy, compared
    /// case-insensitively, and uses that folder's parent as the collection root. For
    /// Root/Taxonomy/Profiles/x.json the root is Root. Returns null when no such folder exists,
    /// when it has no parent, or on any exception.
    /// </summary>
    private static CollectionPaths? TryResolveCollectionPaths(string profilePath)
    {
        try
        {
            DirectoryInfo? directory = new FileInfo(profilePath).Directory;
            while (directory != null)
            {
                if (directory.Name.Equals("Taxonomy", StringComparison.OrdinalIgnoreCase))
                {
                    string? root = directory.Parent?.FullName;
                    return string.IsNullOrWhiteSpace(root)
                        ? null
                        : new CollectionPaths(root);
                }

                directory = directory.Parent;
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// First lets the resolver map the specimen's stored profile to a file and compares full paths
    /// case-insensitively; a resolved but different path returns false with no fallback. Only when
    /// the resolver returns blank or throws are the file names compared without extension, so a
    /// stored "fossils" matches Fossils.json. In the fallback a blank stored profile never matches.
    /// </summary>
    private static bool BelongsToProfile(
        MuseumSpecimenRecord specimen,
        CollectionPaths paths,
        string profilePath)
    {
        try
        {
            string? resolved = CalteMex.ProfileSupport.ProfileAwareDropdownResolver
                .ResolveTaxonomyProfileFile(
                    paths,
                    specimen.RecordIdentity?.TaxonomyProfile);

            if (!string.IsNullOrWhiteSpace(resolved))
            {
                return Path.GetFullPath(resolved)
                    .Equals(Path.GetFullPath(profilePath), StringComparison.OrdinalIgnoreCase);
            }
        }
        catch
        {
        }

        string stored = specimen.RecordIdentity?.TaxonomyProfile?.Trim() ?? string.Empty;
        if (stored.Length == 0)
            return false;

        string profileName = Path.GetFileNameWithoutExtension(profilePath);
        return Path.GetFileNameWithoutExtension(stored)
            .Equals(profileName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each rank is merged separately by ChooseTextValue, Identification is rebuilt from the merged
    /// ranks, and IdentifiedBy and Confidence pass through from before unchanged.
    /// </summary>
    private static IdentificationRevisionSnapshot BuildEffectiveAfterSnapshot(
        IdentificationRevisionSnapshot before,
        IdentificationRevisionSnapshot updatedTaxonomyPath,
        IdentificationRevisionSnapshot editedTaxonomyPath)
    {
        string? kingdom = ChooseTextValue(
            before.Kingdom,
            updatedTaxonomyPath.Kingdom,
            editedTaxonomyPath.Kingdom);

        string? phylum = ChooseTextValue(
            before.Phylum,
            updatedTaxonomyPath.Phylum,
            editedTaxonomyPath.Phylum);

        string? taxonomicClass = ChooseTextValue(
            before.TaxonomicClass,
            updatedTaxonomyPath.TaxonomicClass,
            editedTaxonomyPath.TaxonomicClass);

        string? order = ChooseTextValue(
            before.Order,
            updatedTaxonomyPath.Order,
            editedTaxonomyPath.Order);

        string? family = ChooseTextValue(
            before.Family,
            updatedTaxonomyPath.Family,
            editedTaxonomyPath.Family);

        string? genus = ChooseTextValue(
            before.Genus,
            updatedTaxonomyPath.Genus,
            editedTaxonomyPath.Genus);

        string? species = ChooseTextValue(
            before.Species,
            updatedTaxonomyPath.Species,
            editedTaxonomyPath.Species);

        return new IdentificationRevisionSnapshot
        {
            Identification = BuildIdentification(
                kingdom,
                phylum,
                taxonomicClass,
                order,
                family,
                genus,
                species),
            Kingdom = kingdom,
            Phylum = phylum,
            TaxonomicClass = taxonomicClass,
            Order = order,
            Family = family,
            Genus = genus,
            Species = species,
            IdentifiedBy = before.IdentifiedBy,
            Confidence = before.Confidence
        };
    }

    /// <summary>
    /// Picks one rank's value from the record (current), the current catalog path (updated) and the
    /// edited catalog path (edited). The edited value wins only where the record agrees with the
    /// current catalog and the edit differs.
    /// </summary>
    private static string? ChooseTextValue(
        string? current,
        string? updated,
        string? edited)
    {
        // A blank record takes the edited value only when the current catalog was also blank
        // there: (null, null, " Beta ") gives "Beta", while (null, "Gamma", "Beta") stays null.
        if (string.IsNullOrWhiteSpace(current))
            return !string.IsNullOrWhiteSpace(updated) || string.IsNullOrWhiteSpace(edited)
                ? current
                : NormalizeOptionalText(edited);

        // The record disagrees with the current catalog, e.g. ("Alpha", "Gamma", "Beta") keeps
        // "Alpha".
        if (!SameValue(current, updated))
            return current;

        // ("Alpha", "alpha", "alpha ") keeps the record's "Alpha" as written, while ("Alpha",
        // "alpha", "Beta") gives "Beta", and a blank edited value gives null, clearing the rank.
        return SameValue(updated, edited)
            ? current
            : NormalizeOptionalText(edited);
    }

    /// <summary>
    /// Creates the nested classification objects when missing, then overwrites the seven ranks,
    /// IdentifiedBy and CertaintyLevel; a null in the snapshot clears that field. Identification is
    /// not written here.
    /// </summary>
    private static void ApplySnapshot(
        MuseumSpecimenRecord specimen,
        IdentificationRevisionSnapshot snapshot)
    {
        specimen.TaxonomyAndIdentification ??= new TaxonomyAndIdentification();
        specimen.TaxonomyAndIdentification.ScientificClassification ??=
            new ScientificClassification();

        var classification = specimen.TaxonomyAndIdentification.ScientificClassification;

        classification.Kingdom = snapshot.Kingdom;
        classification.Phylum = snapshot.Phylum;
        classification.Class = snapshot.TaxonomicClass;
        classification.Order = snapshot.Order;
        classification.Family = snapshot.Family;
        classification.Genus = snapshot.Genus;
        classification.Species = snapshot.Species;
        classification.IdentifiedBy = snapshot.IdentifiedBy;
        classification.CertaintyLevel = snapshot.Confidence;
    }

    /// <summary>
    /// Ranks compare trimmed and case-insensitively through SameValue; IdentifiedBy and Confidence
    /// use the default equality of their types.
    /// </summary>
    private static bool AreEquivalent(
        IdentificationRevisionSnapshot first,
        IdentificationRevisionSnapshot second)
    {
        return SameValue(first.Kingdom, second.Kingdom)
            && SameValue(first.Phylum, second.Phylum)
            && SameValue(first.TaxonomicClass, second.TaxonomicClass)
            && SameValue(first.Order, second.Order)
            && SameValue(first.Family, second.Family)
            && SameValue(first.Genus, second.Genus)
            && SameValue(first.Species, second.Species)
            && Equals(first.IdentifiedBy, second.IdentifiedBy)
            && Equals(first.Confidence, second.Confidence);
    }

    /// <summary>
    /// Checks each rank from Kingdom down to level. Ranks that are blank in first are ignored, so a
    /// specimen recording only a genus agrees with any ancestor chain above that genus.
    /// </summary>
    private static bool AreEquivalentThrough(
        IdentificationRevisionSnapshot first,
        IdentificationRevisionSnapshot second,
        TaxonomyLevel level)
    {
        // Enum.GetValues returns values in numeric order, so the break relies on TaxonomyLevel
        // being numbered from Kingdom up to Species.
        foreach (TaxonomyLevel rank in Enum.GetValues<TaxonomyLevel>())
        {
            if (rank > level)
                break;

            string value = ValueForRank(first, rank);
            if (!string.IsNullOrWhiteSpace(value) &&
                !SameValue(value, ValueForRank(second, rank)))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Yields an empty string instead of null, and for any unlisted level, so callers can test
    /// blankness and compare without null checks.
    /// </summary>
    private static string ValueForRank(
        IdentificationRevisionSnapshot snapshot,
        TaxonomyLevel rank)
    {
        return rank switch
        {
            TaxonomyLevel.Kingdom => snapshot.Kingdom ?? string.Empty,
            TaxonomyLevel.Phylum => snapshot.Phylum ?? string.Empty,
            TaxonomyLevel.Class => snapshot.TaxonomicClass ?? string.Empty,
            TaxonomyLevel.Order => snapshot.Order ?? string.Empty,
            TaxonomyLevel.Family => snapshot.Family ?? string.Empty,
            TaxonomyLevel.Genus => snapshot.Genus ?? string.Empty,
            TaxonomyLevel.Species => snapshot.Species ?? string.Empty,
            _ => string.Empty
        };
    }

    /// <summary>
    /// Builds the display name. Genus and species are joined unless species already starts with the
    /// genus and a space: genus "Alpha" with "beta" gives "Alpha beta", but with "alpha beta" it
    /// stays "alpha beta". Otherwise it returns the most specific non-blank rank, trimmed, down to
    /// kingdom, or an empty string.
    /// </summary>
    private static string BuildIdentification(
        string? kingdom,
        string? phylum,
        string? taxonomicClass,
        string? order,
        string? family,
        string? genus,
        string? species)
    {
        string genusText = genus?.Trim() ?? string.Empty;
        string speciesText = species?.Trim() ?? string.Empty;

        if (genusText.Length > 0 && speciesText.Length > 0)
        {
            return speciesText.StartsWith(genusText + " ", StringComparison.OrdinalIgnoreCase)
                ? speciesText
                : genusText + " " + speciesText;
        }

        if (speciesText.Length > 0)
            return speciesText;

        if (genusText.Length > 0)
            return genusText;

        if (!string.IsNullOrWhiteSpace(family))
            return family.Trim();

        if (!string.IsNullOrWhiteSpace(order))
            return order.Trim();

        if (!string.IsNullOrWhiteSpace(taxonomicClass))
            return taxonomicClass.Trim();

        if (!string.IsNullOrWhiteSpace(phylum))
            return phylum.Trim();

        return kingdom?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Lowercase rank name for status messages, such as "family" for TaxonomyLevel.Family.
    /// </summary>
    private static string RankLabel(TaxonomyLevel level)
    {
        return level == TaxonomyLevel.Class
            ? "class"
            : level.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// Prefers the inventory number, then the record title, then the file name without extension.
    /// </summary>
    private static string FormatLabel(SpecimenChange item)
    {
        if (!string.IsNullOrWhiteSpace(item.InventoryNumber))
            return "Specimen " + item.InventoryNumber;

        return string.IsNullOrWhiteSpace(item.RecordTitle)
            ? Path.GetFileNameWithoutExtension(item.SpecimenPath)
            : item.RecordTitle;
    }

    /// <summary>
    /// Null, empty and whitespace-only values all count as equal; other values are compared
    /// trimmed, ordinal and ignoring case.
    /// </summary>
    private static bool SameValue(string? left, string? right)
    {
        return string.Equals(
            left?.Trim() ?? string.Empty,
            right?.Trim() ?? string.Empty,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Blank becomes null and anything else is trimmed, so a rank cleared by an edit is stored as
    /// null.
    /// </summary>
    private static string? NormalizeOptionalText(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// ParentKey names the parent node at the level directly above; it is null when the row's
    /// parent key was blank.
    /// </summary>
    private sealed record TaxonNode(
        TaxonomyLevel Level,
        string Key,
        string Name,
        string? ParentKey);

    /// <summary>
    /// Read-only lookups built once per catalog: by level and key for parent walks and
    /// cross-catalog matching, and by level for name searches within a rank.
    /// </summary>
    private sealed class TaxonomyIndex
    {
        public static TaxonomyIndex FromPath(string taxonomyPath)
        {
            var store = new TaxonomyStore();
            store.LoadFromPath(taxonomyPath);
            return FromStore(store);
        }

        /// <summary>
        /// Skips null rows, blank drafts, and rows with a blank key or name, and trims keys and
        /// names. If a level has duplicate keys, the later node replaces the earlier one in _byKey,
        /// but both stay in the level list that FindBestMatch searches.
        /// </summary>
        public static TaxonomyIndex FromStore(TaxonomyStore store)
        {
            var snapshot = new TaxonomyIndex();
            foreach (TaxonomyLevel level in Enum.GetValues<TaxonomyLevel>())
            {
                var nodes = new List<TaxonNode>();
                foreach (TaxonRow row in store.GetAll(level))
                {
                    if (row == null || row.IsBlankDraft ||
                        string.IsNullOrWhiteSpace(row.Key) ||
                        string.IsNullOrWhiteSpace(row.Name))
                    {
                        continue;
                    }

                    var node = new TaxonNode(
                        level,
                        row.Key.Trim(),
                        row.Name.Trim(),
                        NormalizeOptionalText(row.ParentKey));
                    snapshot._byKey[(level, node.Key)] = node;
                    nodes.Add(node);
                }

                snapshot._byLevel[level] = nodes;
            }

            return snapshot;
        }

        /// <summary>
        /// Keys are matched exactly as stored, case-sensitively; keys were trimmed when the index
        /// was built.
        /// </summary>
        public bool TryGetNode(TaxonomyLevel level, string key, out TaxonNode? node)
        {
            return _byKey.TryGetValue((level, key), out node);
        }

        /// <summary>
        /// Searches ranks from most to least specific. At the first rank where the specimen has a
        /// value and some node matches by name with compatible ancestors, one match is returned and
        /// several mean ambiguous. When a rank has no matches the search moves up a rank, and when
        /// every rank is exhausted it returns no node and not ambiguous.
        /// </summary>
        public (TaxonNode? Node, bool Ambiguous) FindBestMatch(
            IdentificationRevisionSnapshot specimen)
        {
            foreach (TaxonomyLevel level in Enum.GetValues<TaxonomyLevel>()
                         .OrderByDescending(level => (int)level))
            {
                string value = ValueForRank(specimen, level);
                if (string.IsNullOrWhiteSpace(value))
                    continue;

                if (!_byLevel.TryGetValue(level, out List<TaxonNode>? nodes))
                    continue;

                var matches = nodes
                    .Where(node => SameValue(node.Name, value))
                    .Where(node => AreEquivalentThrough(specimen, ToSnapshot(node), level))
                    .ToList();

                if (matches.Count == 1)
                    return (matches[0], false);

                if (matches.Count > 1)
                    return (null, true);
            }

            return (null, false);
        }

        /// <summary>
        /// Climbs parent links and records each level's name, stopping at Kingdom, at a blank
        /// parent key, at a parent key not found exactly one level up, or after 16 steps. Ranks
        /// that are not reached stay null, and IdentifiedBy and Confidence are left unset.
        /// </summary>
        public IdentificationRevisionSnapshot ToSnapshot(TaxonNode node)
        {
            var visible = new Dictionary<TaxonomyLevel, string>();
            TaxonNode? cursor = node;
            int safety = 0;

            while (cursor != null && safety++ < 16)
            {
                visible[cursor.Level] = cursor.Name;
                if (cursor.Level == TaxonomyLevel.Kingdom ||
                    string.IsNullOrWhiteSpace(cursor.ParentKey))
                {
                    break;
                }

                // Parents are looked up only at the level directly above, so a parent key pointing
                // two ranks up ends the chain there.
                TaxonomyLevel parentLevel = cursor.Level - 1;
                if (!_byKey.TryGetValue((parentLevel, cursor.ParentKey), out cursor))
                    break;
            }

            string? kingdom = visible.GetValueOrDefault(TaxonomyLevel.Kingdom);
            string? phylum = visible.GetValueOrDefault(TaxonomyLevel.Phylum);
            string? taxonomicClass = visible.GetValueOrDefault(TaxonomyLevel.Class);
            string? order = visible.GetValueOrDefault(TaxonomyLevel.Order);
            string? family = visible.GetValueOrDefault(TaxonomyLevel.Family);
            string? genus = visible.GetValueOrDefault(TaxonomyLevel.Genus);
            string? species = visible.GetValueOrDefault(TaxonomyLevel.Species);

            return new IdentificationRevisionSnapshot
            {
                Identification = BuildIdentification(
                    kingdom,
                    phylum,
                    taxonomicClass,
                    order,
                    family,
                    genus,
                    species),
                Kingdom = kingdom,
                Phylum = phylum,
                TaxonomicClass = taxonomicClass,
                Order = order,
                Family = family,
                Genus = genus,
                Species = species
            };
        }

        private readonly Dictionary<(TaxonomyLevel Level, string Key), TaxonNode> _byKey = [];
        private readonly Dictionary<TaxonomyLevel, List<TaxonNode>> _byLevel = [];
    }
}
