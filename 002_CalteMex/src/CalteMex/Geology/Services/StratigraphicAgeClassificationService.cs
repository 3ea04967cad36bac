/*
 * Assigns geological ranks to stratigraphic age names and rebuilds the parent links of a
 * catalogue's ages from a fixed table of known names. Every lookup goes through the same
 * normalisation: names are trimmed, lowercased and stripped of punctuation, so different spellings
 * reach one dictionary key. RepairCatalog visits each existing age once. It fills in a rank where
 * the age is still Other, then points the age at the parent its definition names. When that parent
 * is absent, EnsureAgeExists creates it and any missing ancestors, recursing up to an eon. The
 * result object is shared through the whole pass and counts reclassifications, created parents,
 * updated links and names that stayed unclassified.
 */
using System.Security.Cryptography;
using System.Text;
using CalteMex.Geology.Domain;

namespace CalteMex.Geology.Services;

/// <summary>
/// Classifies stratigraphic age names into geological ranks and repairs legacy catalogues that only stored flat age names.
/// </summary>
public static class StratigraphicAgeClassificationService
{
    /// <summary>
    /// Built once when the type is first used and only read afterwards; keys are normalised names,
    /// so every lookup must pass its name through Normalize first.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, StratigraphicDefinition> Definitions = CreateDefinitions();

    /// <summary>
    /// Returns the table rank when the name resolves to a definition. Otherwise it guesses: any
    /// normalised name ending in "an" counts as a regional stage, and failing that the rank is one
    /// step below the parent's rank. Example: "Tiffanian" is not in the table but ends in "an", so
    /// it becomes RegionalStage; "Foo" under an Era parent becomes Period.
    /// </summary>
    public static StratigraphicAgeRank InferRank(string? name, StratigraphicAgeRank? parentRank = null)
    {
        var definition = FindDefinition(name);
        if (definition is not null)
        {
            return definition.Rank;
        }

        var normalizedName = NormalizeDisplay(name);
        // Null, empty or whitespace-only names stop here as Other, before the suffix test could
        // run on an empty string.
        if (string.IsNullOrWhiteSpace(normalizedName))
        {
            return StratigraphicAgeRank.Other;
        }

        var normalized = Normalize(normalizedName);
        if (normalized.EndsWith("ian", StringComparison.Ordinal) || normalized.EndsWith("an", StringComparison.Ordinal))
        {
            return StratigraphicAgeRank.RegionalStage;
        }

        // With no parent rank, or a parent ranked Other, RegionalStage or Biozone, the name stays
        // Other; both Epoch and Stage parents map to RegionalStage.
        return parentRank switch
        {
            StratigraphicAgeRank.Eon => StratigraphicAgeRank.Era,
            StratigraphicAgeRank.Era => StratigraphicAgeRank.Period,
            StratigraphicAgeRank.Period => StratigraphicAgeRank.Epoch,
            StratigraphicAgeRank.Epoch => StratigraphicAgeRank.RegionalStage,
            StratigraphicAgeRank.Stage => StratigraphicAgeRank.RegionalStage,
            _ => StratigraphicAgeRank.Other
        };
    }

    /// <summary>
    /// Mutates the catalogue in place and returns counters describing what changed. When
    /// createMissingParents is false, links are only redirected to parents that already exist, and
    /// nothing is added.
    /// </summary>
    public static StratigraphicAgeRepairResult RepairCatalog(GeologyCatalog catalog, bool createMissingParents = true)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        // Called both before and after the pass, so the loop works on the catalogue as Normalize
        // leaves it and any ages added during the loop go through it too.
        catalog.Normalize(catalog.Profile.Name);
        var result = new StratigraphicAgeRepairResult();

        // The snapshot lets EnsureAgeExists append to StratigraphicAges inside the loop without
        // breaking the enumeration; ages added that way are not visited themselves.
        foreach (var age in catalog.StratigraphicAges.ToList())
        {
            var definition = FindDefinition(age.Name);
            // A table definition wins; only unknown names fall back to InferRank, which needs the
            // current parent's rank resolved through its id or a legacy id.
            var inferredRank = definition?.Rank ?? InferRank(age.Name, GetAgeRank(catalog, age.ParentAgeId));
            // Only ages still ranked Other are changed, so an age that already has a rank keeps it
            // even when the table would give a different one.
            if (age.Rank == StratigraphicAgeRank.Other && inferredRank != StratigraphicAgeRank.Other)
            {
                age.Rank = inferredRank;
                age.IsRegional = inferredRank == StratigraphicAgeRank.RegionalStage;
                result.Reclassified++;
            }

            definition = definition ?? FindDefinition(age.Name, age.Rank);
            // Without a definition, or for an eon whose definition has no parent, there is nothing
            // to link. Names still ranked Other are recorded once each, compared
            // case-insensitively.
            if (definition?.ParentName is null)
            {
                if (age.Rank == StratigraphicAgeRank.Other && !string.IsNullOrWhiteSpace(age.Name) && !result.UnclassifiedNames.Any(name => string.Equals(name, age.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    result.UnclassifiedNames.Add(age.Name);
                }
                continue;
            }

            var currentParent = FindById(catalog, age.ParentAgeId);
            // An existing parent whose normalised name already matches the defined parent is left
            // alone, even when several ages share that name.
            if (currentParent is not null && Normalize(currentParent.Name) == Normalize(definition.ParentName))
            {
                continue;
            }

            // Looks up by name first and then by synonym, so a catalogue entry stored under an
            // alternative name can serve as the parent.
            var parent = FindByName(catalog, definition.ParentName);
            if (parent is null && createMissingParents)
            {
                parent = EnsureAgeExists(catalog, definition.ParentName, result);
            }

            // Skips the assignment when it would not change the id, or would make the age its own
            // parent, so ParentLinksUpdated counts only real changes.
            if (parent is not null && !string.Equals(age.ParentAgeId, parent.Id, StringComparison.OrdinalIgnoreCase) && !string.Equals(age.Id, parent.Id, StringComparison.OrdinalIgnoreCase))
            {
                age.ParentAgeId = parent.Id;
                result.ParentLinksUpdated++;
            }
        }

        catalog.Normalize(catalog.Profile.Name);
        return result;
    }

    /// <summary>
    /// Returns an age for the given name, creating it from the table when needed, or null when the
    /// name has no definition. Ancestors are created first through recursion, so each new age can
    /// point at its parent's id. Example: for "Middle Jurassic" in an empty catalogue, Phanerozoic,
    /// Mesozoic, Jurassic and Middle Jurassic are added in that order and ParentsCreated rises by
    /// four.
    /// </summary>
    private static StratigraphicAge? EnsureAgeExists(GeologyCatalog catalog, string name, StratigraphicAgeRepairResult result)
    {
        var existing = FindByName(catalog, name);
        if (existing is not null)
        {
            // An existing match, by name or synonym, stops the recursion, so an ancestor already
            // in the catalogue is reused and its own parent link is not inspected.
            return existing;
        }

        var definition = FindDefinition(name);
        if (definition is null)
        {
            return null;
        }

        StratigraphicAge? parent = null;
        // The recursion ends at eons, whose definitions carry a null parent name; if a parent
        // lookup returned null, the new age would be created without a parent id.
        if (!string.IsNullOrWhiteSpace(definition.ParentName))
        {
            parent = EnsureAgeExists(catalog, definition.ParentName, result);
        }

        // The id comes from the definition's rank and name, so recreating the same missing
        // ancestor in another run gives the same id.
        var age = new StratigraphicAge
        {
            Id = CreateAgeId(definition.Rank, definition.Name),
            Name = definition.Name,
            Rank = definition.Rank,
            ParentAgeId = parent?.Id,
            IsRegional = definition.IsRegional,
            Description = "Added automatically to complete the stratigraphic hierarchy.",
            IsActive = true
        };

        catalog.StratigraphicAges.Add(age);
        result.ParentsCreated++;
        return age;
    }

    /// <summary>
    /// Narrows the plain lookup: a definition of any other rank counts as no match.
    /// </summary>
    private static StratigraphicDefinition? FindDefinition(string? name, StratigraphicAgeRank requestedRank)
    {
        var definition = FindDefinition(name);
        return definition?.Rank == requestedRank ? definition : null;
    }

    /// <summary>
    /// Tries the whole name first, then each part of a range, and finally the whole name with
    /// leading qualifiers removed; the first hit wins. Example: "Late Jurassic – Early Cretaceous"
    /// misses exactly and is split, and "Late Jurassic" matches as an Epoch. "Upper Albian" misses
    /// and its single part is stripped to "albian", a Stage.
    /// </summary>
    private static StratigraphicDefinition? FindDefinition(string? name)
    {
        var normalizedName = NormalizeDisplay(name);
        if (string.IsNullOrWhiteSpace(normalizedName))
        {
            return null;
        }

        // Exact entries are tried before prefix stripping, so "Early Cretaceous" resolves to the
        // Epoch rather than being stripped to the Period.
        if (Definitions.TryGetValue(Normalize(normalizedName), out var exact))
        {
            return exact;
        }

        foreach (var probe in ProbeNames(normalizedName))
        {
            if (Definitions.TryGetValue(Normalize(probe), out var probed))
            {
                return probed;
            }

            // Each part is also tried without qualifiers: "Lower Cambrian" has no entry of its own
            // and becomes "cambrian", the Period, not the "Early Cambrian" Epoch.
            var withoutPrefix = RemoveRankPrefix(probe);
            if (Definitions.TryGetValue(Normalize(withoutPrefix), out var probedWithoutPrefix))
            {
                return probedWithoutPrefix;
            }
        }

        // Covers names without a range separator whose single probe already failed both ways; this
        // last attempt repeats that stripped lookup.
        var withoutFinalPrefix = RemoveRankPrefix(normalizedName);
        return Definitions.TryGetValue(Normalize(withoutFinalPrefix), out var rankFallback) ? rankFallback : null;
    }

    /// <summary>
    /// Splits only on a hyphen with spaces on both sides, or on " to ", after turning en and em
    /// dashes into hyphens. "Jurassic-Cretaceous" therefore stays one part, and a name without a
    /// separator yields itself as the only part.
    /// </summary>
    private static IEnumerable<string> ProbeNames(string name)
    {
        return name
            .Replace('–', '-')
            .Replace('—', '-')
            .Split([" - ", " to "], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Returns the normalised name without its leading qualifiers, stripping repeatedly but always
    /// keeping at least one word. Example: "Lowermost Upper Devonian" becomes "devonian", while
    /// "Late" alone stays "late".
    /// </summary>
    private static string RemoveRankPrefix(string name)
    {
        var words = Normalize(name).Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        var prefixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "early", "lower", "middle", "mid", "late", "upper", "basal", "lowermost", "uppermost"
        };
        while (words.Count > 1 && prefixes.Contains(words[0]))
        {
            words.RemoveAt(0);
        }

        return string.Join(" ", words);
    }

    /// <summary>
    /// All primary names are searched before any synonym, so a name match anywhere in the list
    /// beats an earlier synonym match; among duplicates the first in list order is returned.
    /// </summary>
    private static StratigraphicAge? FindByName(GeologyCatalog catalog, string name)
    {
        var key = Normalize(name);
        return catalog.StratigraphicAges.FirstOrDefault(age => Normalize(age.Name) == key)
               ?? catalog.StratigraphicAges.FirstOrDefault(age => age.Synonyms.Any(synonym => Normalize(synonym) == key));
    }

    /// <summary>
    /// Blank ids return null. Otherwise the primary id and every legacy id are compared
    /// case-insensitively, so a link saved under an old id still resolves.
    /// </summary>
    private static StratigraphicAge? FindById(GeologyCatalog catalog, string? id)
    {
        return string.IsNullOrWhiteSpace(id)
            ? null
            : catalog.StratigraphicAges.FirstOrDefault(age => string.Equals(age.Id, id, StringComparison.OrdinalIgnoreCase) || age.LegacyIds.Any(value => string.Equals(value, id, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Null when the age has no parent id or the id matches no age, which sends InferRank to its
    /// Other fallback for names not ending in "an".
    /// </summary>
    private static StratigraphicAgeRank? GetAgeRank(GeologyCatalog catalog, string? parentId)
    {
        return FindById(catalog, parentId)?.Rank;
    }

    /// <summary>
    /// Regional stages and biozones accept an Era, Period, Epoch or Stage as parent, but never an
    /// Eon. For other children, Other on either side is always accepted. Otherwise the parent must
    /// sort strictly earlier: Period (2) can parent Stage (4), but Stage cannot parent Epoch (3).
    /// </summary>
    private static bool RankIsParentOf(StratigraphicAgeRank parent, StratigraphicAgeRank child)
    {
        if (child == StratigraphicAgeRank.RegionalStage || child == StratigraphicAgeRank.Biozone)
        {
            return parent is StratigraphicAgeRank.Era or StratigraphicAgeRank.Period or StratigraphicAgeRank.Epoch or StratigraphicAgeRank.Stage;
        }
        return child == StratigraphicAgeRank.Other || parent == StratigraphicAgeRank.Other || RankRank(parent) < RankRank(child);
    }

    /// <summary>
    /// Lower numbers are broader ranks; any rank not listed maps to 99, after Biozone.
    /// </summary>
    private static int RankRank(StratigraphicAgeRank rank) => rank switch
    {
        StratigraphicAgeRank.Eon => 0,
        StratigraphicAgeRank.Era => 1,
        StratigraphicAgeRank.Period => 2,
        StratigraphicAgeRank.Epoch => 3,
        StratigraphicAgeRank.Stage => 4,
        StratigraphicAgeRank.RegionalStage => 5,
        StratigraphicAgeRank.Biozone => 6,
        _ => 99
    };

    /// <summary>
    /// Hashes rank and normalised name with SHA-256 and keeps the first 10 bytes as 20 lowercase
    /// hex characters after "age-". Equal inputs always give the same id, and "Jurassic" as a
    /// Period hashes differently from the same name under another rank.
    /// </summary>
    private static string CreateAgeId(StratigraphicAgeRank rank, string name)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"caltemex-age|{rank}|{Normalize(name)}"));
        return $"age-{Convert.ToHexString(hash.AsSpan(0, 10)).ToLowerInvariant()}";
    }

    /// <summary>
    /// Keeps the original casing and inner spacing; only surrounding whitespace is trimmed, and
    /// blank input becomes null.
    /// </summary>
    private static string? NormalizeDisplay(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Lowercases, replaces every character that is not a letter or digit with a space, and
    /// collapses runs of spaces. Example: " Late-Jurassic (Upper) " becomes "late jurassic upper".
    /// Accented letters count as letters and are kept; blank input gives an empty string.
    /// </summary>
    private static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(value.Length);
        var text = value.Trim().ToLowerInvariant();
        foreach (var ch in text)
        {
            builder.Append(char.IsLetterOrDigit(ch) ? ch : ' ');
        }

        return string.Join(" ", builder.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    private static IReadOnlyDictionary<string, StratigraphicDefinition> CreateDefinitions()
    {
        // Keys are already lowercase after Normalize, so the case-insensitive comparer only
        // matters if the dictionary is queried without normalising.
        var result = new Dictionary<string, StratigraphicDefinition>(StringComparer.OrdinalIgnoreCase);

        // Eons through Stage are stored by their conventional ICS-style name.
        Add("Archean", StratigraphicAgeRank.Eon, null);
        Add("Proterozoic", StratigraphicAgeRank.Eon, null);
        Add("Phanerozoic", StratigraphicAgeRank.Eon, null);

        // Each parent name must itself be added somewhere in this table, or EnsureAgeExists cannot
        // complete the chain above a child.
        Add("Paleoarchean", StratigraphicAgeRank.Era, "Archean");
        Add("Mesoarchean", StratigraphicAgeRank.Era, "Archean");
        Add("Neoarchean", StratigraphicAgeRank.Era, "Archean");
        Add("Paleoproterozoic", StratigraphicAgeRank.Era, "Proterozoic");
        Add("Mesoproterozoic", StratigraphicAgeRank.Era, "Proterozoic");
        Add("Neoproterozoic", StratigraphicAgeRank.Era, "Proterozoic");
        Add("Paleozoic", StratigraphicAgeRank.Era, "Phanerozoic");
        Add("Mesozoic", StratigraphicAgeRank.Era, "Phanerozoic");
        Add("Cenozoic", StratigraphicAgeRank.Era, "Phanerozoic");

        Add("Cambrian", StratigraphicAgeRank.Period, "Paleozoic");
        Add("Ordovician", StratigraphicAgeRank.Period, "Paleozoic");
        Add("Silurian", StratigraphicAgeRank.Period, "Paleozoic");
        Add("Devonian", StratigraphicAgeRank.Period, "Paleozoic");
        Add("Carboniferous", StratigraphicAgeRank.Period, "Paleozoic");
        Add("Permian", StratigraphicAgeRank.Period, "Paleozoic");
        Add("Triassic", StratigraphicAgeRank.Period, "Mesozoic");
        Add("Jurassic", StratigraphicAgeRank.Period, "Mesozoic");
        Add("Cretaceous", StratigraphicAgeRank.Period, "Mesozoic");
        Add("Paleogene", StratigraphicAgeRank.Period, "Cenozoic");
        Add("Neogene", StratigraphicAgeRank.Period, "Cenozoic");
        Add("Quaternary", StratigraphicAgeRank.Period, "Cenozoic");

        // Epochs with Early, Middle or Late in their names are stored whole, so exact lookups
        // reach them. A combination with no entry, such as "Middle Cretaceous", falls back through
        // prefix stripping to the Period.
        Add("Early Cambrian", StratigraphicAgeRank.Epoch, "Cambrian");
        Add("Middle Cambrian", StratigraphicAgeRank.Epoch, "Cambrian");
        Add("Late Cambrian", StratigraphicAgeRank.Epoch, "Cambrian");
        Add("Early Ordovician", StratigraphicAgeRank.Epoch, "Ordovician");
        Add("Middle Ordovician", StratigraphicAgeRank.Epoch, "Ordovician");
        Add("Late Ordovician", StratigraphicAgeRank.Epoch, "Ordovician");
        Add("Llandovery", StratigraphicAgeRank.Epoch, "Silurian");
        Add("Wenlock", StratigraphicAgeRank.Epoch, "Silurian");
        Add("Ludlow", StratigraphicAgeRank.Epoch, "Silurian");
        Add("Pridoli", StratigraphicAgeRank.Epoch, "Silurian");
        Add("Early Devonian", StratigraphicAgeRank.Epoch, "Devonian");
        Add("Middle Devonian", StratigraphicAgeRank.Epoch, "Devonian");
        Add("Late Devonian", StratigraphicAgeRank.Epoch, "Devonian");
        Add("Mississippian", StratigraphicAgeRank.Epoch, "Carboniferous");
        Add("Pennsylvanian", StratigraphicAgeRank.Epoch, "Carboniferous");
        Add("Early Triassic", StratigraphicAgeRank.Epoch, "Triassic");
        Add("Middle Triassic", StratigraphicAgeRank.Epoch, "Triassic");
        Add("Late Triassic", StratigraphicAgeRank.Epoch, "Triassic");
        Add("Early Jurassic", StratigraphicAgeRank.Epoch, "Jurassic");
        Add("Middle Jurassic", StratigraphicAgeRank.Epoch, "Jurassic");
        Add("Late Jurassic", StratigraphicAgeRank.Epoch, "Jurassic");
        Add("Early Cretaceous", StratigraphicAgeRank.Epoch, "Cretaceous");
        Add("Late Cretaceous", StratigraphicAgeRank.Epoch, "Cretaceous");
        Add("Paleocene", StratigraphicAgeRank.Epoch, "Paleogene");
        Add("Eocene", StratigraphicAgeRank.Epoch, "Paleogene");
        Add("Oligocene", StratigraphicAgeRank.Epoch, "Paleogene");
        Add("Miocene", StratigraphicAgeRank.Epoch, "Neogene");
        Add("Pliocene", StratigraphicAgeRank.Epoch, "Neogene");
        Add("Pleistocene", StratigraphicAgeRank.Epoch, "Quaternary");
        Add("Holocene", StratigraphicAgeRank.Epoch, "Quaternary");

        // Stage parents are epoch names, so repairing a stage can create the epoch, period, era
        // and eon above it.
        Add("Tremadocian", StratigraphicAgeRank.Stage, "Early Ordovician");
        Add("Floian", StratigraphicAgeRank.Stage, "Early Ordovician");
        Add("Dapingian", StratigraphicAgeRank.Stage, "Middle Ordovician");
        Add("Darriwilian", StratigraphicAgeRank.Stage, "Middle Ordovician");
        Add("Sandbian", StratigraphicAgeRank.Stage, "Late Ordovician");
        Add("Katian", StratigraphicAgeRank.Stage, "Late Ordovician");
        Add("Hirnantian", StratigraphicAgeRank.Stage, "Late Ordovician");
        Add("Rhuddanian", StratigraphicAgeRank.Stage, "Llandovery");
        Add("Aeronian", StratigraphicAgeRank.Stage, "Llandovery");
        Add("Telychian", StratigraphicAgeRank.Stage, "Llandovery");
        Add("Sheinwoodian", StratigraphicAgeRank.Stage, "Wenlock");
        Add("Homerian", StratigraphicAgeRank.Stage, "Wenlock");
        Add("Gorstian", StratigraphicAgeRank.Stage, "Ludlow");
        Add("Ludfordian", StratigraphicAgeRank.Stage, "Ludlow");
        Add("Lochkovian", StratigraphicAgeRank.Stage, "Early Devonian");
        Add("Pragian", StratigraphicAgeRank.Stage, "Early Devonian");
        Add("Emsian", StratigraphicAgeRank.Stage, "Early Devonian");
        Add("Eifelian", StratigraphicAgeRank.Stage, "Middle Devonian");
        Add("Givetian", StratigraphicAgeRank.Stage, "Middle Devonian");
        Add("Frasnian", StratigraphicAgeRank.Stage, "Late Devonian");
        Add("Famennian", StratigraphicAgeRank.Stage, "Late Devonian");
        Add("Tournaisian", StratigraphicAgeRank.Stage, "Mississippian");
        Add("Visean", StratigraphicAgeRank.Stage, "Mississippian");
        Add("Serpukhovian", StratigraphicAgeRank.Stage, "Mississippian");
        Add("Bashkirian", StratigraphicAgeRank.Stage, "Pennsylvanian");
        Add("Moscovian", StratigraphicAgeRank.Stage, "Pennsylvanian");
        Add("Kasimovian", StratigraphicAgeRank.Stage, "Pennsylvanian");
        Add("Gzhelian", StratigraphicAgeRank.Stage, "Pennsylvanian");
        Add("Induan", StratigraphicAgeRank.Stage, "Early Triassic");
        Add("Olenekian", StratigraphicAgeRank.Stage, "Early Triassic");
        Add("Anisian", StratigraphicAgeRank.Stage, "Middle Triassic");
        Add("Ladinian", StratigraphicAgeRank.Stage, "Middle Triassic");
        Add("Carnian", StratigraphicAgeRank.Stage, "Late Triassic");
        Add("Norian", StratigraphicAgeRank.Stage, "Late Triassic");
        Add("Rhaetian", StratigraphicAgeRank.Stage, "Late Triassic");
        Add("Hettangian", StratigraphicAgeRank.Stage, "Early Jurassic");
        Add("Sinemurian", StratigraphicAgeRank.Stage, "Early Jurassic");
        Add("Pliensbachian", StratigraphicAgeRank.Stage, "Early Jurassic");
        Add("Toarcian", StratigraphicAgeRank.Stage, "Early Jurassic");
        Add("Aalenian", StratigraphicAgeRank.Stage, "Middle Jurassic");
        Add("Bajocian", StratigraphicAgeRank.Stage, "Middle Jurassic");
        Add("Bathonian", StratigraphicAgeRank.Stage, "Middle Jurassic");
        Add("Callovian", StratigraphicAgeRank.Stage, "Middle Jurassic");
        Add("Oxfordian", StratigraphicAgeRank.Stage, "Late Jurassic");
        Add("Kimmeridgian", StratigraphicAgeRank.Stage, "Late Jurassic");
        Add("Tithonian", StratigraphicAgeRank.Stage, "Late Jurassic");
        Add("Berriasian", StratigraphicAgeRank.Stage, "Early Cretaceous");
        Add("Valanginian", StratigraphicAgeRank.Stage, "Early Cretaceous");
        Add("Hauterivian", StratigraphicAgeRank.Stage, "Early Cretaceous");
        Add("Barremian", StratigraphicAgeRank.Stage, "Early Cretaceous");
        Add("Aptian", StratigraphicAgeRank.Stage, "Early Cretaceous");
        Add("Albian", StratigraphicAgeRank.Stage, "Early Cretaceous");
        Add("Cenomanian", StratigraphicAgeRank.Stage, "Late Cretaceous");
        Add("Turonian", StratigraphicAgeRank.Stage, "Late Cretaceous");
        Add("Coniacian", StratigraphicAgeRank.Stage, "Late Cretaceous");
        Add("Santonian", StratigraphicAgeRank.Stage, "Late Cretaceous");
        Add("Campanian", StratigraphicAgeRank.Stage, "Late Cretaceous");
        Add("Maastrichtian", StratigraphicAgeRank.Stage, "Late Cretaceous");
        Add("Danian", StratigraphicAgeRank.Stage, "Paleocene");
        Add("Selandian", StratigraphicAgeRank.Stage, "Paleocene");
        Add("Thanetian", StratigraphicAgeRank.Stage, "Paleocene");
        Add("Ypresian", StratigraphicAgeRank.Stage, "Eocene");
        Add("Lutetian", StratigraphicAgeRank.Stage, "Eocene");
        Add("Bartonian", StratigraphicAgeRank.Stage, "Eocene");
        Add("Priabonian", StratigraphicAgeRank.Stage, "Eocene");
        Add("Rupelian", StratigraphicAgeRank.Stage, "Oligocene");
        Add("Chattian", StratigraphicAgeRank.Stage, "Oligocene");
        Add("Aquitanian", StratigraphicAgeRank.Stage, "Miocene");
        Add("Burdigalian", StratigraphicAgeRank.Stage, "Miocene");
        Add("Langhian", StratigraphicAgeRank.Stage, "Miocene");
        Add("Serravallian", StratigraphicAgeRank.Stage, "Miocene");
        Add("Tortonian", StratigraphicAgeRank.Stage, "Miocene");
        Add("Messinian", StratigraphicAgeRank.Stage, "Miocene");
        Add("Zanclean", StratigraphicAgeRank.Stage, "Pliocene");
        Add("Piacenzian", StratigraphicAgeRank.Stage, "Pliocene");
        Add("Gelasian", StratigraphicAgeRank.Stage, "Pleistocene");
        Add("Calabrian", StratigraphicAgeRank.Stage, "Pleistocene");
        Add("Chibanian", StratigraphicAgeRank.Stage, "Pleistocene");
        // Stored as a Stage under Pleistocene; its exact entry keeps it from being stripped to the
        // Pleistocene Epoch.
        Add("Late Pleistocene", StratigraphicAgeRank.Stage, "Pleistocene");
        Add("Greenlandian", StratigraphicAgeRank.Stage, "Holocene");
        Add("Northgrippian", StratigraphicAgeRank.Stage, "Holocene");
        Add("Meghalayan", StratigraphicAgeRank.Stage, "Holocene");

        // North American regional stage names.
        Add("Canadian Series", StratigraphicAgeRank.RegionalStage, "Early Ordovician", regional: true);
        Add("Whiterockian", StratigraphicAgeRank.RegionalStage, "Middle Ordovician", regional: true);
        Add("Mohawkian", StratigraphicAgeRank.RegionalStage, "Late Ordovician", regional: true);
        Add("Cincinnatian", StratigraphicAgeRank.RegionalStage, "Late Ordovician", regional: true);
        Add("Blackriveran", StratigraphicAgeRank.RegionalStage, "Middle Ordovician", regional: true);
        Add("Trentonian", StratigraphicAgeRank.RegionalStage, "Late Ordovician", regional: true);
        Add("Richmondian", StratigraphicAgeRank.RegionalStage, "Late Ordovician", regional: true);
        Add("Chazyan", StratigraphicAgeRank.RegionalStage, "Middle Ordovician", regional: true);
        Add("Edenian", StratigraphicAgeRank.RegionalStage, "Late Ordovician", regional: true);
        Add("Maysvillian", StratigraphicAgeRank.RegionalStage, "Late Ordovician", regional: true);
        Add("Gamachian", StratigraphicAgeRank.RegionalStage, "Late Ordovician", regional: true);

        // Added after the regional block; order does not matter for lookups, because each key is
        // independent and a repeated normalised name would simply be replaced by the later entry.
        Add("Hadean", StratigraphicAgeRank.Eon, null);
        Add("Eoarchean", StratigraphicAgeRank.Era, "Archean");
        Add("Siderian", StratigraphicAgeRank.Period, "Paleoproterozoic");
        Add("Rhyacian", StratigraphicAgeRank.Period, "Paleoproterozoic");
        Add("Orosirian", StratigraphicAgeRank.Period, "Paleoproterozoic");
        Add("Statherian", StratigraphicAgeRank.Period, "Paleoproterozoic");
        Add("Calymmian", StratigraphicAgeRank.Period, "Mesoproterozoic");
        Add("Ectasian", StratigraphicAgeRank.Period, "Mesoproterozoic");
        Add("Stenian", StratigraphicAgeRank.Period, "Mesoproterozoic");
        Add("Tonian", StratigraphicAgeRank.Period, "Neoproterozoic");
        Add("Cryogenian", StratigraphicAgeRank.Period, "Neoproterozoic");
        Add("Ediacaran", StratigraphicAgeRank.Period, "Neoproterozoic");
        Add("Terreneuvian", StratigraphicAgeRank.Epoch, "Cambrian");
        Add("Cambrian Series 2", StratigraphicAgeRank.Epoch, "Cambrian");
        Add("Miaolingian", StratigraphicAgeRank.Epoch, "Cambrian");
        Add("Furongian", StratigraphicAgeRank.Epoch, "Cambrian");
        Add("Cisuralian", StratigraphicAgeRank.Epoch, "Permian");
        Add("Guadalupian", StratigraphicAgeRank.Epoch, "Permian");
        Add("Lopingian", StratigraphicAgeRank.Epoch, "Permian");
        Add("Fortunian", StratigraphicAgeRank.Stage, "Terreneuvian");
        Add("Cambrian Stage 2", StratigraphicAgeRank.Stage, "Terreneuvian");
        Add("Cambrian Stage 3", StratigraphicAgeRank.Stage, "Cambrian Series 2");
        Add("Cambrian Stage 4", StratigraphicAgeRank.Stage, "Cambrian Series 2");
        Add("Wuliuan", StratigraphicAgeRank.Stage, "Miaolingian");
        Add("Drumian", StratigraphicAgeRank.Stage, "Miaolingian");
        Add("Guzhangian", StratigraphicAgeRank.Stage, "Miaolingian");
        Add("Paibian", StratigraphicAgeRank.Stage, "Furongian");
        Add("Jiangshanian", StratigraphicAgeRank.Stage, "Furongian");
        Add("Cambrian Stage 10", StratigraphicAgeRank.Stage, "Furongian");
        Add("Asselian", StratigraphicAgeRank.Stage, "Cisuralian");
        Add("Sakmarian", StratigraphicAgeRank.Stage, "Cisuralian");
        Add("Artinskian", StratigraphicAgeRank.Stage, "Cisuralian");
        Add("Kungurian", StratigraphicAgeRank.Stage, "Cisuralian");
        Add("Roadian", StratigraphicAgeRank.Stage, "Guadalupian");
        Add("Wordian", StratigraphicAgeRank.Stage, "Guadalupian");
        Add("Capitanian", StratigraphicAgeRank.Stage, "Guadalupian");
        Add("Wuchiapingian", StratigraphicAgeRank.Stage, "Lopingian");
        Add("Changhsingian", StratigraphicAgeRank.Stage, "Lopingian");

        // These entries carry the regional flag, which EnsureAgeExists copies onto any age it
        // creates from them.
        Add("Ordian", StratigraphicAgeRank.RegionalStage, "Cambrian", regional: true);
        Add("Templetonian", StratigraphicAgeRank.RegionalStage, "Cambrian", regional: true);
        Add("Floran", StratigraphicAgeRank.RegionalStage, "Cambrian", regional: true);
        Add("Undillan", StratigraphicAgeRank.RegionalStage, "Cambrian", regional: true);
        Add("Boomerangian", StratigraphicAgeRank.RegionalStage, "Cambrian", regional: true);
        Add("Mindyallan", StratigraphicAgeRank.RegionalStage, "Cambrian", regional: true);
        Add("Idamean", StratigraphicAgeRank.RegionalStage, "Cambrian", regional: true);
        Add("Payntonian", StratigraphicAgeRank.RegionalStage, "Cambrian", regional: true);
        Add("Datsonian", StratigraphicAgeRank.RegionalStage, "Cambrian", regional: true);
        Add("Bendigonian", StratigraphicAgeRank.RegionalStage, "Early Ordovician", regional: true);
        Add("Chewtonian", StratigraphicAgeRank.RegionalStage, "Early Ordovician", regional: true);
        Add("Castlemainian", StratigraphicAgeRank.RegionalStage, "Early Ordovician", regional: true);
        Add("Yapeenian", StratigraphicAgeRank.RegionalStage, "Early Ordovician", regional: true);
        Add("Arenig", StratigraphicAgeRank.RegionalStage, "Early Ordovician", regional: true);
        Add("Llanvirn", StratigraphicAgeRank.RegionalStage, "Middle Ordovician", regional: true);
        Add("Caradoc", StratigraphicAgeRank.RegionalStage, "Late Ordovician", regional: true);
        Add("Ashgill", StratigraphicAgeRank.RegionalStage, "Late Ordovician", regional: true);
        Add("Arikareean", StratigraphicAgeRank.RegionalStage, "Miocene", regional: true);
        Add("Hemingfordian", StratigraphicAgeRank.RegionalStage, "Miocene", regional: true);
        Add("Barstovian", StratigraphicAgeRank.RegionalStage, "Miocene", regional: true);
        Add("Clarendonian", StratigraphicAgeRank.RegionalStage, "Miocene", regional: true);
        Add("Hemphillian", StratigraphicAgeRank.RegionalStage, "Miocene", regional: true);
        Add("Blancan", StratigraphicAgeRank.RegionalStage, "Pliocene", regional: true);
        Add("Irvingtonian", StratigraphicAgeRank.RegionalStage, "Pleistocene", regional: true);
        Add("Rancholabrean", StratigraphicAgeRank.RegionalStage, "Pleistocene", regional: true);
        Add("Judithian", StratigraphicAgeRank.RegionalStage, "Late Cretaceous", regional: true);
        Add("Lancian", StratigraphicAgeRank.RegionalStage, "Late Cretaceous", regional: true);

        return result;

        // Indexer assignment rather than Add, so a normalised name listed twice replaces the
        // earlier definition instead of throwing.
        void Add(string name, StratigraphicAgeRank rank, string? parentName, bool regional = false)
        {
            result[Normalize(name)] = new StratigraphicDefinition(name, rank, parentName, regional);
        }
    }

    /// <summary>
    /// Name keeps the display spelling that created ages receive, while ParentName is resolved
    /// later through the same normalised lookups.
    /// </summary>
    private sealed record StratigraphicDefinition(string Name, StratigraphicAgeRank Rank, string? ParentName, bool IsRegional);
}
