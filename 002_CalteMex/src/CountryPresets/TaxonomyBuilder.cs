/*
 * Turns a list of fossil occurrence rows into a merged taxon tree, a list of accepted taxa whose
 * rank lies outside the Kingdom-to-Species backbone, and one evidence row per occurrence. Resolve
 * handles each occurrence once. It cleans the names and derives species and genus, builds a map
 * from backbone rank to resolved value, and may fill an empty Class, Order or Family from the
 * accepted name. It then links that map into nodes held in one dictionary shared across all
 * occurrences, so nodes that get the same key merge and accumulate counts and references. The
 * query's RankMappingMode and MissingParentMode decide how much is inferred.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Dialogs;

namespace CountryPresets;

internal sealed class TaxonomyBuilder
{
    /// <summary>
    /// Query settings; only RankMappingMode and MissingParentMode are read in this class.
    /// </summary>
    private readonly PbdbQuery _options;
    /// <summary>
    /// Backbone ranks from top to bottom. The array index drives both the tree walk in
    /// AddTaxaFromComponents and the sort order of the returned taxa.
    /// </summary>
    private static readonly string[] BasicRanks = ["Kingdom", "Phylum", "Class", "Order", "Family", "Genus", "Species"];
    /// <summary>
    /// Case-insensitive copy of the backbone ranks, used to tell whether an accepted rank such as
    /// 'genus' is already covered by the per-rank columns.
    /// </summary>
    private static readonly HashSet<string> BasicRankLookup = BasicRanks.ToHashSet(StringComparer.OrdinalIgnoreCase);

    public TaxonomyBuilder(PbdbQuery options)
    {
        _options = options;
    }

    /// <summary>
    /// Processes occurrences in input order, and an empty list yields three empty lists. Each
    /// occurrence adds exactly one evidence row, creates or reuses one node per filled rank, and
    /// may add one OtherTaxon.
    /// </summary>
    public TaxonomyResult Resolve(List<OccurrenceRecord2> occurrences)
    {
        // Node keys are compared case-insensitively, so keys that differ only in case merge into
        // one node.
        var taxa = new Dictionary<string, TaxonNode>(StringComparer.OrdinalIgnoreCase);
        var otherTaxa = new List<OtherTaxon>();
        var evidence = new List<OccurrenceRecord>();

        foreach (var occurrence in occurrences)
        {
            // Non-null only when the accepted or identified rank is species and the name passes
            // the binomial check.
            var species = BuildSpeciesName(occurrence);
            var genus = GetClean(occurrence.Genus);

            // When the genus column is blank but a species was found, the first word supplies it;
            // for example, 'Canis dirus' gives genus 'Canis'.
            if (string.IsNullOrWhiteSpace(genus) && !string.IsNullOrWhiteSpace(species))
            {
                genus = ExtractGenusFromSpecies(species);
            }

            // Every backbone rank gets a key here, even with a null value, because
            // AddTaxaFromComponents and HasLowerRank index this map directly and would throw on a
            // missing key. The species number is the accepted number only when the accepted rank
            // is species, so a genus-level accepted number never attaches to a species taken from
            // the identified name.
            var componentDecisions = new Dictionary<string, ResolvedRank?>(StringComparer.OrdinalIgnoreCase)
            {
                ["Kingdom"] = InferKingdom(occurrence.Phylum),
                ["Phylum"] = Resolve("Phylum", occurrence.Phylum, occurrence.PhylumNo, "PBDB classext"),
                ["Class"] = Resolve("Class", occurrence.ClassName, occurrence.ClassNo, "PBDB classext"),
                ["Order"] = Resolve("Order", occurrence.Order, occurrence.OrderNo, "PBDB classext"),
                ["Family"] = Resolve("Family", occurrence.Family, occurrence.FamilyNo, "PBDB classext"),
                ["Genus"] = Resolve("Genus", genus, occurrence.GenusNo, "PBDB classext"),
                ["Species"] = Resolve("Species", species, occurrence.AcceptedRank?.Equals("species", StringComparison.OrdinalIgnoreCase) == true ? occurrence.AcceptedNo : null, "PBDB accepted_name")
            };

            // Must run before AddTaxaFromComponents because it may write the accepted taxon into
            // an empty Class, Order or Family slot of componentDecisions, and that value then
            // becomes a node in the tree.
            var decisions = ResolveAcceptedTaxon(componentDecisions, occurrence);
            AddTaxaFromComponents(taxa, componentDecisions, occurrence.ReferenceNo, BuildReference(occurrence));
            // The decisions are passed so the OtherTaxon notes can say whether the taxon was also
            // placed in the backbone.
            AddOtherTaxon(otherTaxa, occurrence, decisions);

            // Class, Order and Family prefer the resolved value, so a forced mapping shows up in
            // the evidence row. Phylum is always the raw column.
            evidence.Add(new OccurrenceRecord
            {
                OccurrenceNo = occurrence.OccurrenceNo,
                CollectionNo = occurrence.CollectionNo,
                AcceptedName = occurrence.AcceptedName,
                AcceptedRank = occurrence.AcceptedRank,
                IdentifiedName = occurrence.IdentifiedName,
                IdentifiedRank = occurrence.IdentifiedRank,
                Phylum = occurrence.Phylum,
                ClassName = componentDecisions["Class"]?.Name ?? occurrence.ClassName,
                Order = componentDecisions["Order"]?.Name ?? occurrence.Order,
                Family = componentDecisions["Family"]?.Name ?? occurrence.Family,
                Genus = genus,
                Species = species,
                MappingStatus = DescribeMappingStatus(decisions),
                MappingNotes = JoinDecisionNotes(decisions),
                EarlyInterval = occurrence.EarlyInterval,
                LateInterval = occurrence.LateInterval,
                MaxMa = occurrence.MaxMa,
                MinMa = occurrence.MinMa,
                Country = occurrence.Country,
                State = occurrence.State,
                Longitude = occurrence.Longitude,
                Latitude = occurrence.Latitude,
                ReferenceNo = occurrence.ReferenceNo,
                ReferenceAuthor = occurrence.ReferenceAuthor,
                ReferenceYear = occurrence.ReferenceYear,
                ReferenceTitle = occurrence.ReferenceTitle,
                ReferencePublication = occurrence.ReferencePublication,
                ReferenceFormatted = occurrence.ReferenceFormatted
            });
        }

        // Taxa sort by backbone position, then by name. Every node rank comes from BasicRanks, so
        // IndexOf never returns -1 here.
        return new TaxonomyResult
        {
            Taxa = taxa.Values
                .OrderBy(t => Array.IndexOf(BasicRanks, t.Rank))
                .ThenBy(t => t.Name)
                .ToList(),
            OtherTaxa = otherTaxa
                .OrderBy(t => t.Name)
                .ThenBy(t => t.Rank)
                .ToList(),
            Evidence = evidence
        };
    }

    /// <summary>
    /// Returns at most one decision, and an empty list means nothing was forced. When it maps, it
    /// changes values in place.
    /// </summary>
    private List<RankMappingDecision> ResolveAcceptedTaxon(
        Dictionary<string, ResolvedRank?> values,
        OccurrenceRecord2 occurrence)
    {
        // Conservative mode never fills backbone slots from the accepted name.
        if (_options.RankMappingMode == MergeAggressiveness.Conservative)
        {
            return [];
        }

        var sourceName = GetClean(occurrence.AcceptedName);
        var sourceRank = GetClean(occurrence.AcceptedRank);

        if (string.IsNullOrWhiteSpace(sourceName) ||
            string.IsNullOrWhiteSpace(sourceRank))
        {
            return [];
        }

        // Species, genus, family, order, class, and phylum are already handled
        // by the normal PBDB taxonomy fields. Do not force them again here.
        if (BasicRankLookup.Contains(sourceRank))
        {
            return [];
        }

        // Returns null for ranks below genus, for ranks that have no fitting empty slot, and for
        // clade-like ranks outside Aggressive mode.
        var placeholderDecision = TryCreateTetrapodPlaceholder(values, sourceName, sourceRank);
        if (placeholderDecision is null)
        {
            return [];
        }

        // Guards against overwriting a slot that already holds a value.
        if (!IsRankEmpty(values, placeholderDecision.TargetRank))
        {
            return [];
        }

        // The mapped entry takes the accepted name and accepted number and carries the decision's
        // confidence and status into the tree node.
        values[placeholderDecision.TargetRank] = new ResolvedRank
        {
            Rank = placeholderDecision.TargetRank,
            Name = sourceName,
            PbdbNo = occurrence.AcceptedNo,
            Source = $"PBDB accepted_name / accepted_rank; mapped from {sourceRank}",
            ConfidenceLevel = placeholderDecision.ConfidenceLevel,
            MappingStatus = placeholderDecision.MappingStatus,
            Notes = placeholderDecision.Notes
        };

        return [placeholderDecision];
    }

    /// <summary>
    /// Tests run in a fixed order. Ranks below genus are rejected first. Compatible super- and
    /// sub-ranks are then tried. Clade-like ranks are considered only if nothing compatible fits
    /// and the mode is Aggressive.
    /// </summary>
    private RankMappingDecision? TryCreateTetrapodPlaceholder(
        Dictionary<string, ResolvedRank?> values,
        string sourceName,
        string sourceRank)
    {
        // Normalizing removes case, spaces, underscores and hyphens, so 'Sub-Genus' and 'sub
        // genus' both become 'subgenus'.
        var normalizedSourceRank = NormalizeRankName(sourceRank);

        var lowerRanks = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "subgenus",
            "infragenus",
            "subspecies",
            "speciesgroup",
            "speciescomplex",
            "variety",
            "form"
        };

        // Lower-than-genus taxa should not be forced into Class/Order/Family
        // because that would fabricate precision the PBDB record did not state.
        if (lowerRanks.Contains(normalizedSourceRank))
        {
            return null;
        }

        // In compatible and aggressive modes, superclass/infraclass/tribe ranks
        // may be placed where they are compatible with the Linnean backbone.
        var compatibleTarget = DetermineCompatibleTargetRank(normalizedSourceRank, values);
        // A compatible placement gets Medium confidence.
        if (!string.IsNullOrWhiteSpace(compatibleTarget))
        {
            return new RankMappingDecision(
                sourceName,
                sourceRank,
                compatibleTarget,
                "Forced compatible rank",
                "Medium",
                $"Mapped PBDB rank '{sourceRank}' into empty {compatibleTarget} using RankMappingMode.Compatible/Aggressive. This is a compatible sub-rank/super-rank mapping, not an ambiguous clade mapping.");
        }

        // Ambiguous clade-like ranks are only allowed in Aggressive mode.
        if (_options.RankMappingMode != MergeAggressiveness.Aggressive)
        {
            return null;
        }

        // Reached only in Aggressive mode.
        var targetRank = DetermineAmbiguousTargetRank(normalizedSourceRank, values);
        if (string.IsNullOrWhiteSpace(targetRank))
        {
            return null;
        }

        // An ambiguous clade placement gets Low confidence.
        return new RankMappingDecision(
            sourceName,
            sourceRank,
            targetRank,
            "Forced ambiguous clade",
            "Low",
            $"Mapped PBDB rank '{sourceRank}' into empty {targetRank} using RankMappingMode.Aggressive. This is a practical CalteMex browsing placeholder and should be reviewed.");
    }

    /// <summary>
    /// Matching is by substring. 'superclass' and 'subclass' map to Class, 'infraorder' and
    /// 'superorder' map to Order, 'superfamily' maps to Family, and 'tribe' or 'subtribe' fall back
    /// to Family. A rank matches only its own target, and that target must be empty; for example,
    /// 'superfamily' on a row whose Family is filled returns null.
    /// </summary>
    private static string? DetermineCompatibleTargetRank(
        string normalizedSourceRank,
        Dictionary<string, ResolvedRank?> values)
    {
        if (normalizedSourceRank.Contains("class") ||
            normalizedSourceRank == "infraclass" ||
            normalizedSourceRank == "parvclass")
        {
            if (IsRankEmpty(values, "Class"))
            {
                return "Class";
            }
        }

        if (normalizedSourceRank.Contains("order") ||
            normalizedSourceRank == "parvorder")
        {
            if (IsRankEmpty(values, "Order"))
            {
                return "Order";
            }
        }

        if (normalizedSourceRank.Contains("family"))
        {
            if (IsRankEmpty(values, "Family"))
            {
                return "Family";
            }
        }

        if (normalizedSourceRank.Contains("tribe") ||
            normalizedSourceRank == "tribus")
        {
            if (IsRankEmpty(values, "Family"))
            {
                return "Family";
            }
        }

        return null;
    }

    /// <summary>
    /// Only listed clade-like ranks, after normalization, qualify. The first empty slot wins, in
    /// the order Order, Class, Family. For example, an 'unranked clade' on a row with Class filled
    /// and Order empty goes to Order.
    /// </summary>
    private static string? DetermineAmbiguousTargetRank(
        string normalizedSourceRank,
        Dictionary<string, ResolvedRank?> values)
    {
        var ambiguousRanks = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "clade",
            "group",
            "taxon",
            "unrankedclade",
            "informalclade",
            "informalgroup",
            "unrankedtaxon",
            "unranked",
            "stemgroup",
            "crownclade"
        };

        if (!ambiguousRanks.Contains(normalizedSourceRank))
        {
            return null;
        }

        if (IsRankEmpty(values, "Order"))
        {
            return "Order";
        }

        if (IsRankEmpty(values, "Class"))
        {
            return "Class";
        }

        if (IsRankEmpty(values, "Family"))
        {
            return "Family";
        }

        return null;
    }

    /// <summary>
    /// Distinct statuses, ignoring case, joined with '; '.
    /// </summary>
    private static string DescribeMappingStatus(IReadOnlyList<RankMappingDecision> decisions)
    {
        if (decisions.Count == 0)
        {
            return "No forced rank mapping";
        }

        return string.Join("; ", decisions
            .Select(d => d.MappingStatus)
            .Distinct(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds segments of the form 'Name [rank] -&gt; Target: notes' joined with ' | '. Returns
    /// null when nothing was mapped, so the evidence row has no notes.
    /// </summary>
    private static string? JoinDecisionNotes(IReadOnlyList<RankMappingDecision> decisions)
    {
        if (decisions.Count == 0)
        {
            return null;
        }

        return string.Join(" | ", decisions.Select(d =>
            $"{d.SourceName} [{d.SourceRank}] -> {d.TargetRank}: {d.Notes}"));
    }

    /// <summary>
    /// A missing key, a null entry and a blank name all count as empty.
    /// </summary>
    private static bool IsRankEmpty(
        Dictionary<string, ResolvedRank?> values,
        string rank)
    {
        if (!values.TryGetValue(rank, out var resolved))
        {
            return true;
        }

        return resolved is null ||
               string.IsNullOrWhiteSpace(resolved.Name);
    }

    /// <summary>
    /// Trims and lowercases first, then removes spaces, underscores and hyphens, so 'Infra_Class'
    /// becomes 'infraclass'.
    /// </summary>
    private static string NormalizeRankName(string rank)
    {
        return rank.Trim()
            .ToLowerInvariant()
            .Replace(" ", "")
            .Replace("_", "")
            .Replace("-", "");
    }

    /// <summary>
    /// Walks BasicRanks from top to bottom, attaching each filled rank to the node just above it.
    /// parent is where the next rank attaches, and lastNonSynthetic is the last real node, which
    /// becomes the parent of any bridging placeholder. Example with Phylum and Family filled:
    /// bridging puts 'Unassigned Class' and 'Unassigned Order' both directly under the phylum, and
    /// Family attaches to 'Unassigned Order'. Without bridging, Family attaches straight to the
    /// phylum.
    /// </summary>
    private void AddTaxaFromComponents(
        Dictionary<string, TaxonNode> taxa,
        Dictionary<string, ResolvedRank?> values,
        long? referenceNo,
        ReferenceRecord? referenceInfo)
    {
        TaxonNode? parent = null;
        TaxonNode? lastNonSynthetic = null;

        foreach (var rank in BasicRanks)
        {
            var current = values[rank];
            if (current is null || string.IsNullOrWhiteSpace(current.Name))
            {
                // A gap is bridged only when the mode asks for it, a real node exists above, and
                // some lower rank is filled. Leading gaps and trailing gaps are therefore never
                // bridged.
                if (_options.MissingParentMode == UnassignedLocationHandling.BridgeWithUnassigned &&
                    lastNonSynthetic is not null &&
                    HasLowerRank(values, rank))
                {
                    var placeholderName = "Unassigned " + rank;

                    var placeholder = GetOrCreateTaxon(
                        taxa,
                        rank,
                        placeholderName,
                        parentKey: lastNonSynthetic.Key,
                        pbdbNo: null,
                        source: "Synthetic placeholder",
                        confidenceLevel: "Low",
                        mappingStatus: "Synthetic placeholder",
                        isSynthetic: true,
                        notes: "Created because PBDB did not provide " + rank + ", but lower ranks were present.",
                        referenceNo: referenceNo,
                        referenceInfo: referenceInfo);

                    // Placeholders become the attach point but are not counted; their
                    // OccurrenceCount is never incremented here.
                    parent = placeholder;
                }

                continue;
            }

            var parentKey = parent?.Key;
            var taxon = GetOrCreateTaxon(
                taxa,
                rank,
                current.Name,
                parentKey,
                current.PbdbNo,
                current.Source,
                current.ConfidenceLevel,
                current.MappingStatus,
                isSynthetic: false,
                notes: current.Notes,
                referenceNo: referenceNo,
                referenceInfo: referenceInfo);

            // Counts each occurrence once per real node on its path.
            taxon.OccurrenceCount++;
            parent = taxon;
            lastNonSynthetic = taxon;
        }
    }

    /// <summary>
    /// Looks only at ranks strictly below the given one, so for Species it always returns false.
    /// </summary>
    private static bool HasLowerRank(Dictionary<string, ResolvedRank?> values, string rank)
    {
        var index = Array.IndexOf(BasicRanks, rank);

        for (var i = index + 1; i < BasicRanks.Length; i++)
        {
            var lowerRank = values[BasicRanks[i]];
            if (lowerRank is not null && !string.IsNullOrWhiteSpace(lowerRank.Name))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// When a key already exists, the descriptive fields from the first creation are kept. Only a
    /// missing parent key is filled in, and references keep accumulating on every call.
    /// </summary>
    private static TaxonNode GetOrCreateTaxon(
        Dictionary<string, TaxonNode> taxa,
        string rank,
        string name,
        string? parentKey,
        long? pbdbNo,
        string source,
        string confidenceLevel,
        string mappingStatus,
        bool isSynthetic,
        string? notes,
        long? referenceNo,
        ReferenceRecord? referenceInfo)
    {
        var key = KeyBuilder.BuildKey(rank, name, pbdbNo, parentKey, isSynthetic);

        if (!taxa.TryGetValue(key, out var taxon))
        {
            taxon = new TaxonNode
            {
                Key = key,
                Rank = rank,
                Name = name,
                ParentKey = parentKey,
                PbdbNo = pbdbNo,
                Source = source,
                ConfidenceLevel = confidenceLevel,
                MappingStatus = mappingStatus,
                IsSynthetic = isSynthetic,
                Notes = notes
            };

            taxa[key] = taxon;
        }
        else if (string.IsNullOrWhiteSpace(taxon.ParentKey) &&
                 !string.IsNullOrWhiteSpace(parentKey))
        {
            // Only a parentless node adopts a parent; an existing parent is never replaced.
            taxon.ParentKey = parentKey;
        }

        if (referenceNo.HasValue)
        {
            // The HashSet drops repeated reference numbers.
            taxon.ReferenceNumbers.Add(referenceNo.Value);
        }

        // Adds each reference only once per node, using the duplicate test in HasReferenceInfo.
        if (referenceInfo is not null &&
            !HasReferenceInfo(taxon.SupportingReferences, referenceInfo))
        {
            taxon.SupportingReferences.Add(referenceInfo);
        }

        return taxon;
    }

    /// <summary>
    /// With a reference number, duplicates are detected by number alone. Without one, the test
    /// compares a case-insensitive label of the non-blank text fields.
    /// </summary>
    private static bool HasReferenceInfo(
        List<ReferenceRecord> references,
        ReferenceRecord candidate)
    {
        if (candidate.ReferenceNo.HasValue)
        {
            return references.Any(r => r.ReferenceNo == candidate.ReferenceNo);
        }

        var label = BuildReferenceLabel(candidate);

        return references.Any(r =>
            string.Equals(
                BuildReferenceLabel(r),
                label,
                StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Blank fields are dropped before joining; for example, author 'X', a blank year and title 'Y'
    /// give 'X|Y'.
    /// </summary>
    private static string BuildReferenceLabel(ReferenceRecord reference)
    {
        return string.Join("|", new[]
        {
            reference.Author,
            reference.Year,
            reference.Title,
            reference.Publication,
            reference.Formatted
        }.Where(v => !string.IsNullOrWhiteSpace(v)));
    }

    /// <summary>
    /// Returns null only when the number is missing and every text field is blank.
    /// </summary>
    private static ReferenceRecord? BuildReference(OccurrenceRecord2 occurrence)
    {
        var hasReference =
            occurrence.ReferenceNo is not null ||
            !string.IsNullOrWhiteSpace(occurrence.ReferenceAuthor) ||
            !string.IsNullOrWhiteSpace(occurrence.ReferenceYear) ||
            !string.IsNullOrWhiteSpace(occurrence.ReferenceTitle) ||
            !string.IsNullOrWhiteSpace(occurrence.ReferencePublication) ||
            !string.IsNullOrWhiteSpace(occurrence.ReferenceFormatted);

        if (!hasReference)
        {
            return null;
        }

        return new ReferenceRecord
        {
            ReferenceNo = occurrence.ReferenceNo,
            Author = occurrence.ReferenceAuthor,
            Year = occurrence.ReferenceYear,
            Title = occurrence.ReferenceTitle,
            Publication = occurrence.ReferencePublication,
            Formatted = occurrence.ReferenceFormatted
        };
    }

    /// <summary>
    /// Adds one entry per occurrence whose accepted rank lies outside the backbone, and entries are
    /// not merged across occurrences. Status and notes depend on the mode and on whether a mapping
    /// happened.
    /// </summary>
    private void AddOtherTaxon(
        List<OtherTaxon> otherTaxa,
        OccurrenceRecord2 occurrence,
        IReadOnlyList<RankMappingDecision> decisions)
    {
        var acceptedName = GetClean(occurrence.AcceptedName);
        var acceptedRank = GetClean(occurrence.AcceptedRank);

        if (string.IsNullOrWhiteSpace(acceptedName) ||
            string.IsNullOrWhiteSpace(acceptedRank))
        {
            return;
        }

        // Only preserve non-basic ranks here.
        if (BasicRankLookup.Contains(acceptedRank))
        {
            return;
        }

        string mappingStatus;
        string mappingNotes;

        // In Conservative mode, decisions is always empty, because ResolveAcceptedTaxon returns
        // early.
        if (_options.RankMappingMode == MergeAggressiveness.Conservative)
        {
            mappingStatus = "Preserved non-basic rank";
            mappingNotes = "Accepted rank is not part of the basic Linnean backbone. Conservative mode preserved it here and did not force it into Class/Order/Family.";
        }
        else if (decisions.Count > 0)
        {
            mappingStatus = string.Join(
                "; ",
                decisions.Select(d => d.MappingStatus).Distinct(StringComparer.OrdinalIgnoreCase));

            mappingNotes = "Accepted rank is not part of the basic Linnean backbone. It is preserved here, and it was also mapped into the basic tree: " +
                           JoinDecisionNotes(decisions);
        }
        else
        {
            // Covers Compatible and Aggressive runs where TryCreateTetrapodPlaceholder or the
            // empty-slot check yielded nothing.
            mappingStatus = "Preserved non-basic rank";
            mappingNotes =
                $"Accepted rank is not part of the basic Linnean backbone. RankMappingMode.{_options.RankMappingMode} " +
                "did not map it into Class/Order/Family because it was not compatible, was below genus, was ambiguous, or the target rank was already filled.";
        }

        otherTaxa.Add(new OtherTaxon
        {
            Name = acceptedName,
            Rank = acceptedRank,
            Source = "PBDB accepted_name / accepted_rank",
            MappingStatus = mappingStatus,
            OccurrenceNo = occurrence.OccurrenceNo,
            CollectionNo = occurrence.CollectionNo,
            Notes = mappingNotes
        });
    }

    /// <summary>
    /// Any cleaned, non-blank value becomes a High-confidence direct rank. Blanks and the PBDB
    /// no-name markers return null, so the rank counts as empty.
    /// </summary>
    private static ResolvedRank? Resolve(
        string rank,
        string? name,
        long? pbdbNo,
        string source)
    {
        name = GetClean(name);

        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        return new ResolvedRank
        {
            Rank = rank,
            Name = name,
            PbdbNo = pbdbNo,
            Source = source,
            ConfidenceLevel = "High",
            MappingStatus = "PBDB direct rank",
            Notes = null
        };
    }

    /// <summary>
    /// The kingdom comes from the phylum through KingdomResolver, and without a phylum it stays
    /// empty. An 'Unknown' result still fills the slot, at Low confidence.
    /// </summary>
    private static ResolvedRank? InferKingdom(string? phylum)
    {
        phylum = GetClean(phylum);
        if (string.IsNullOrWhiteSpace(phylum))
        {
            return null;
        }

        var kingdom = KingdomResolver.GetKingdom(phylum);

        return new ResolvedRank
        {
            Rank = "Kingdom",
            Name = kingdom,
            Source = "Inferred from phylum",
            ConfidenceLevel = kingdom == "Unknown" ? "Low" : "Medium",
            MappingStatus = "Inferred kingdom"
        };
    }

    /// <summary>
    /// The accepted name is preferred over the identified name. Each is used only if its own rank
    /// is species and it passes the binomial check.
    /// </summary>
    private static string? BuildSpeciesName(OccurrenceRecord2 occurrence)
    {
        var acceptedRank = GetClean(occurrence.AcceptedRank);
        var acceptedName = GetClean(occurrence.AcceptedName);

        if (string.Equals(acceptedRank, "species", StringComparison.OrdinalIgnoreCase)
            && IsLikelyBinomialSpeciesName(acceptedName))
        {
            return acceptedName;
        }

        var identifiedRank = GetClean(occurrence.IdentifiedRank);
        var identifiedName = GetClean(occurrence.IdentifiedName);

        if (string.Equals(identifiedRank, "species", StringComparison.OrdinalIgnoreCase)
            && IsLikelyBinomialSpeciesName(identifiedName))
        {
            return identifiedName;
        }

        return null;
    }

    /// <summary>
    /// Needs at least two words; a single word returns null.
    /// </summary>
    private static string? ExtractGenusFromSpecies(string species)
    {
        if (string.IsNullOrWhiteSpace(species))
        {
            return null;
        }

        var parts = species.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        if (parts.Length < 2)
        {
            return null;
        }

        return parts[0];
    }

    /// <summary>
    /// Rejects open-nomenclature qualifiers that follow a space, ignoring case, and then requires
    /// two or more words. For example, 'Canis sp.' and 'Canis cf. dirus' fail, while 'Canis dirus'
    /// passes.
    /// </summary>
    private static bool IsLikelyBinomialSpeciesName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        var lower = name.ToLowerInvariant();

        if (lower.Contains(" sp.") ||
            lower.Contains(" spp.") ||
            lower.Contains(" indet") ||
            lower.Contains(" cf.") ||
            lower.Contains(" aff.") ||
            lower.Contains(" ?") ||
            lower.Contains(" informal") ||
            lower.Contains(" undet"))
        {
            return false;
        }

        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        return parts.Length >= 2;
    }

    /// <summary>
    /// Trims the value and returns null for blanks, 'NA' and NO_..._SPECIFIED markers, ignoring
    /// case. NO_SPECIFIED_NAME needs its own check because it ends in _NAME, not _SPECIFIED.
    /// </summary>
    private static string? GetClean(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        value = value.Trim();

        if (value.Equals("NO_SPECIFIED_NAME", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (value.StartsWith("NO_", StringComparison.OrdinalIgnoreCase) &&
            value.EndsWith("_SPECIFIED", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (value.Equals("NA", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return value;
    }

    /// <summary>
    /// One forced placement of an accepted non-backbone taxon into an empty backbone slot.
    /// </summary>
    private sealed record RankMappingDecision(
        string SourceName,
        string SourceRank,
        string TargetRank,
        string MappingStatus,
        string ConfidenceLevel,
        string Notes);
}
