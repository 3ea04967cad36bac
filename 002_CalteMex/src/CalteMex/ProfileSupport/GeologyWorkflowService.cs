/*
 * Normalizes a museum specimen record's geology, age, locality and reference fields against a
 * controlled geology catalog, lists values the catalog does not contain, and builds a short
 * context summary line. NormalizeRecord first creates any missing sub-objects, so the private
 * steps can dereference them without null checks. When a catalog loads, it canonicalizes synonyms,
 * walks the unit and age parent chains, and swaps paleocoordinates and references for catalog
 * entries. In every case it finally mirrors locality and region between Provenance and
 * Lithostratigraphy. Catalog lookups try the id or a legacy id first (trimmed, ordinal
 * ignore-case), then a label (trimmed, current-culture ignore-case).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CalteMex.Entities;
using CalteMex.Geology.Domain;

namespace CalteMex.ProfileSupport;

public static class GeologyWorkflowService
{
    /// <summary>
    /// Mutates the record in place and returns silently on null. The order matters: the sub-objects
    /// must exist before the private helpers run, because those helpers read
    /// record.GeologyAndContext and record.Provenance without null checks.
    /// </summary>
    public static void NormalizeRecord(MuseumSpecimenRecord record)
    {
        if (record == null)
        {
            return;
        }

        if (record.RecordIdentity == null)
        {
            record.RecordIdentity = new RecordIdentity();
        }

        // An empty Guid counts as missing, so a record saved with Guid.Empty gets a fresh identity
        // here.
        if (!record.RecordIdentity.UniqueId.HasValue || record.RecordIdentity.UniqueId == Guid.Empty)
        {
            record.RecordIdentity.UniqueId = Guid.NewGuid();
        }

        // When no geology profile is set, it falls back to DropdownProfile. Either value is
        // reduced to a bare file name, e.g. " \"profiles/Andes.xml\" " becomes "Andes". This
        // happens before LoadCatalog receives the record.
        if (string.IsNullOrWhiteSpace(record.RecordIdentity.GeologyProfile))
        {
            record.RecordIdentity.GeologyProfile = NormalizeProfileIdentifier(record.RecordIdentity.DropdownProfile);
        }
        else
        {
            record.RecordIdentity.GeologyProfile = NormalizeProfileIdentifier(record.RecordIdentity.GeologyProfile);
        }

        if (record.GeologyAndContext == null)
        {
            record.GeologyAndContext = new GeologyAndContext();
        }

        if (record.GeologyAndContext.Lithostratigraphy == null)
        {
            record.GeologyAndContext.Lithostratigraphy = new Lithostratigraphic();
        }

        if (record.GeologyAndContext.GeologicalAge == null)
        {
            record.GeologyAndContext.GeologicalAge = new GeologicalAge();
        }

        if (record.GeologyAndContext.ObservedLithology == null)
        {
            record.GeologyAndContext.ObservedLithology = new ObservedLithology();
        }

        if (record.GeologyAndContext.GeologicalReferences == null)
        {
            record.GeologyAndContext.GeologicalReferences = new List<WinFormsMdiPrototype.DropdownValue2>();
        }

        if (record.Provenance == null)
        {
            record.Provenance = new Provenance();
        }

        GeologyCatalog geologyCatalog = GeologyProfileResolver.LoadCatalog(record);
        // Without a catalog, none of the canonicalization steps run and values stay as entered;
        // only the locality/region mirroring still happens.
        if (geologyCatalog == null)
        {
            NormalizeProvenanceAndLithostratigraphy(record);
            return;
        }

        // Synonyms are resolved before the final mirroring, so the copies made between Provenance
        // and Lithostratigraphy carry canonical values rather than raw input. The unit and age
        // chain steps each load the catalog again themselves.
        NormalizeProvenanceAndLithostratigraphySynonyms(record);
        NormalizeUnitChain(record);
        NormalizeAgeChain(record);
        NormalizeControlledLists(record);
        ApplyControlledPaleocoordinate(record, geologyCatalog);
        ApplyControlledReferences(record, geologyCatalog);
        NormalizeProvenanceAndLithostratigraphy(record);
    }

    /// <summary>
    /// Does not modify the record and reads every sub-object null-safely, so it can run on a record
    /// that was never normalized. Setup problems (null record, no profile name, profile file not
    /// found, catalog not loadable) each return a single warning at once. Otherwise the result
    /// holds one warning per filled field that has no catalog match, and an empty list means
    /// everything matched.
    /// </summary>
    public static IReadOnlyList<string> GetValidationWarnings(MuseumSpecimenRecord record)
    {
        List<string> warnings = new List<string>();
        if (record == null)
        {
            warnings.Add("The record is null.");
            return warnings;
        }

        string geologyProfile = GeologyProfileResolver.GetGeologyProfileName(record);
        if (string.IsNullOrWhiteSpace(geologyProfile))
        {
            warnings.Add("No geology profile is selected. Geological values will be preserved as snapshots only.");
            return warnings;
        }

        if (string.IsNullOrWhiteSpace(GeologyProfileResolver.ResolveGeologyProfileFile(geologyProfile)))
        {
            warnings.Add("The geology profile '" + geologyProfile + "' could not be found.");
            return warnings;
        }

        GeologyCatalog geologyCatalog = GeologyProfileResolver.LoadCatalog(record);
        if (geologyCatalog == null)
        {
            warnings.Add("The geology profile '" + geologyProfile + "' could not be loaded.");
            return warnings;
        }

        Lithostratigraphic lithostratigraphy = record.GeologyAndContext?.Lithostratigraphy;
        GeologicalAge geologicalAge = record.GeologyAndContext?.GeologicalAge;
        ObservedLithology observedLithology = record.GeologyAndContext?.ObservedLithology;
        // Candidates are filtered by rank, so a name that exists in the catalog only as a
        // formation still warns when it is entered as a member.
        CheckControlledValue(warnings, "group", lithostratigraphy?.Group, geologyCatalog.GeologicalUnits.Where((GeologicalUnit d) => d.Rank == GeologicalUnitRank.Group));
        CheckControlledValue(warnings, "formation", lithostratigraphy?.Formation, geologyCatalog.GeologicalUnits.Where((GeologicalUnit d) => d.Rank == GeologicalUnitRank.Formation));
        CheckControlledValue(warnings, "member", lithostratigraphy?.Member, geologyCatalog.GeologicalUnits.Where((GeologicalUnit d) => d.Rank == GeologicalUnitRank.Member));
        CheckControlledValue(warnings, "bed", lithostratigraphy?.Bed, geologyCatalog.GeologicalUnits.Where((GeologicalUnit d) => d.Rank == GeologicalUnitRank.Bed));
        CheckControlledValue(warnings, "depositional environment", lithostratigraphy?.DepositionalEnvironment, geologyCatalog.Environments);
        CheckControlledValue(warnings, "observed lithology", observedLithology?.Lithology, geologyCatalog.Lithologies);
        List<string> list = warnings;
        string text = "locality";
        // The lithostratigraphy locality is used only when the Provenance value is null. A present
        // but blank Provenance value is passed on instead, and CheckControlledValue skips it
        // without a warning.
        WinFormsMdiPrototype.DropdownValue2 dropdownValue = record.Provenance?.Locality;
        if (dropdownValue == null)
        {
            dropdownValue = lithostratigraphy?.Locality;
        }

        CheckControlledValue(list, text, dropdownValue, geologyCatalog.Localities);
        List<string> list2 = warnings;
        string text2 = "region";
        WinFormsMdiPrototype.DropdownValue2 dropdownValue2 = record.Provenance?.Region;
        if (dropdownValue2 == null)
        {
            dropdownValue2 = lithostratigraphy?.Region;
        }

        // Region is checked against the same Localities list as locality, since the catalog has no
        // separate region list here.
        CheckControlledValue(list2, text2, dropdownValue2, geologyCatalog.Localities);
        CheckControlledValue(warnings, "eon", geologicalAge?.Eon, geologyCatalog.StratigraphicAges.Where((StratigraphicAge d) => d.Rank == StratigraphicAgeRank.Eon));
        CheckControlledValue(warnings, "era", geologicalAge?.Era, geologyCatalog.StratigraphicAges.Where((StratigraphicAge d) => d.Rank == StratigraphicAgeRank.Era));
        CheckControlledValue(warnings, "period", geologicalAge?.Period, geologyCatalog.StratigraphicAges.Where((StratigraphicAge d) => d.Rank == StratigraphicAgeRank.Period));
        CheckControlledValue(warnings, "epoch", geologicalAge?.Epoch, geologyCatalog.StratigraphicAges.Where((StratigraphicAge d) => d.Rank == StratigraphicAgeRank.Epoch));
        CheckControlledValue(warnings, "stage", geologicalAge?.AgeStage, geologyCatalog.StratigraphicAges.Where((StratigraphicAge d) => d.Rank == StratigraphicAgeRank.Stage));
        CheckControlledValue(warnings, "regional stage", geologicalAge?.RegionalStage, geologyCatalog.StratigraphicAges.Where((StratigraphicAge d) => d.Rank == StratigraphicAgeRank.RegionalStage));
        // The paleocoordinate matches by id, by legacy id, or by its formatted label, so its label
        // must be rebuilt exactly as FormatPaleocoordinateLabel produces it.
        if (HasValue(record.GeologyAndContext?.Paleocoordinate) && FindControlledValue(geologyCatalog.Paleocoordinates, record.GeologyAndContext.Paleocoordinate, FormatPaleocoordinateLabel) == null)
        {
            warnings.Add($"Paleocoordinate '{GetDisplayValue(record.GeologyAndContext.Paleocoordinate)}' is not present in geology profile '{geologyProfile}'.");
        }

        // Each reference is checked on its own, so a repeated unmatched reference produces one
        // warning per occurrence.
        foreach (WinFormsMdiPrototype.DropdownValue2 item in record.GeologyAndContext?.GeologicalReferences ?? new List<WinFormsMdiPrototype.DropdownValue2>())
        {
            if (HasValue(item) && FindControlledValue(geologyCatalog.References, item, FormatReferenceLabel) == null)
            {
                warnings.Add($"Geological reference '{GetDisplayValue(item)}' is not present in geology profile '{geologyProfile}'.");
            }
        }

        return warnings;
    }

    /// <summary>
    /// Fields are gathered in a fixed order: locality, formation, member, period, epoch, stage,
    /// lithology, environment. Blanks are skipped and case-insensitive duplicates are dropped,
    /// keeping the first. Example: locality "Tarija", no formation, period "Neogene", epoch
    /// "neogene" gives "Tarija • Neogene". A null record yields an empty string.
    /// </summary>
    public static string BuildContextSummary(MuseumSpecimenRecord record)
    {
        if (record == null)
        {
            return string.Empty;
        }

        List<string> list = new List<string>();
        Lithostratigraphic lithostratigraphy = record.GeologyAndContext?.Lithostratigraphy;
        GeologicalAge geologicalAge = record.GeologyAndContext?.GeologicalAge;
        List<string> list2 = list;
        WinFormsMdiPrototype.DropdownValue2 dropdownValue = record.Provenance?.Locality;
        if (dropdownValue == null)
        {
            dropdownValue = lithostratigraphy?.Locality;
        }

        AppendSummaryValue(list2, GetDisplayValue(dropdownValue));
        AppendSummaryValue(list, GetDisplayValue(lithostratigraphy?.Formation));
        AppendSummaryValue(list, GetDisplayValue(lithostratigraphy?.Member));
        AppendSummaryValue(list, GetDisplayValue(geologicalAge?.Period));
        AppendSummaryValue(list, GetDisplayValue(geologicalAge?.Epoch));
        AppendSummaryValue(list, GetDisplayValue(geologicalAge?.AgeStage));
        AppendSummaryValue(list, GetDisplayValue(record.GeologyAndContext?.ObservedLithology?.Lithology));
        AppendSummaryValue(list, GetDisplayValue(lithostratigraphy?.DepositionalEnvironment));
        return string.Join(" • ", list.Distinct(StringComparer.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// All four locality-like slots, including both regions, go through the same locality
    /// canonicalizer.
    /// </summary>
    private static void NormalizeProvenanceAndLithostratigraphySynonyms(MuseumSpecimenRecord record)
    {
        Provenance provenance = record.Provenance;
        Lithostratigraphic lithostratigraphy = record.GeologyAndContext.Lithostratigraphy;
        provenance.Locality = GeologyProfileResolver.CanonicalizeLocality(record, provenance.Locality);
        provenance.Region = GeologyProfileResolver.CanonicalizeLocality(record, provenance.Region);
        lithostratigraphy.Locality = GeologyProfileResolver.CanonicalizeLocality(record, lithostratigraphy.Locality);
        lithostratigraphy.Region = GeologyProfileResolver.CanonicalizeLocality(record, lithostratigraphy.Region);
    }

    /// <summary>
    /// After per-rank canonicalization, it starts from the most specific filled rank (bed, then
    /// member, formation, group) and finds it in the catalog by id or by Name. It then climbs
    /// ParentUnitId links, overwriting each rank slot it reaches with the catalog id and name.
    /// Example: a member whose parent is formation F, whose parent is group G, sets member,
    /// formation and group; the bed is untouched. Ranks not on the chain keep their old values.
    /// </summary>
    private static void NormalizeUnitChain(MuseumSpecimenRecord record)
    {
        Lithostratigraphic lithostratigraphy = record.GeologyAndContext.Lithostratigraphy;
        lithostratigraphy.Group = GeologyProfileResolver.CanonicalizeUnit(record, lithostratigraphy.Group, GeologicalUnitRank.Group);
        lithostratigraphy.Formation = GeologyProfileResolver.CanonicalizeUnit(record, lithostratigraphy.Formation, GeologicalUnitRank.Formation);
        lithostratigraphy.Member = GeologyProfileResolver.CanonicalizeUnit(record, lithostratigraphy.Member, GeologicalUnitRank.Member);
        lithostratigraphy.Bed = GeologyProfileResolver.CanonicalizeUnit(record, lithostratigraphy.Bed, GeologicalUnitRank.Bed);
        GeologyCatalog geologyCatalog = GeologyProfileResolver.LoadCatalog(record);
        if (geologyCatalog == null)
        {
            return;
        }

        WinFormsMdiPrototype.DropdownValue2 dropdownValue = FirstMeaningfulValue(lithostratigraphy.Bed, lithostratigraphy.Member, lithostratigraphy.Formation, lithostratigraphy.Group);
        GeologicalUnit geologicalUnit = FindControlledValue(geologyCatalog.GeologicalUnits, dropdownValue, (GeologicalUnit d) => d.Name);
        if (geologicalUnit == null)
        {
            return;
        }

        HashSet<string> hashSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        GeologicalUnit geologicalUnit2 = geologicalUnit;
        // The HashSet stops the climb when an id repeats, so a cyclic parent link in the catalog
        // cannot loop forever.
        while (geologicalUnit2 != null && hashSet.Add(geologicalUnit2.Id))
        {
            WinFormsMdiPrototype.DropdownValue2 dropdownValue2 = CreateDropdownValue(geologicalUnit2.Id, geologicalUnit2.Name);
            switch (geologicalUnit2.Rank)
            {
                case GeologicalUnitRank.Group:
                    lithostratigraphy.Group = dropdownValue2;
                    break;
                case GeologicalUnitRank.Formation:
                    lithostratigraphy.Formation = dropdownValue2;
                    break;
                case GeologicalUnitRank.Member:
                    lithostratigraphy.Member = dropdownValue2;
                    break;
                case GeologicalUnitRank.Bed:
                    lithostratigraphy.Bed = dropdownValue2;
                    break;
            }

            // Parent links are resolved by id or legacy id only; labels play no part here.
            geologicalUnit2 = FindControlledValue(geologyCatalog.GeologicalUnits, geologicalUnit2.ParentUnitId);
        }
    }

    /// <summary>
    /// Works like the unit chain, with regional stage as the most specific rank and eon as the
    /// least. It also copies the numeric boundaries of the starting age entry into AgeMinimum and
    /// AgeMaximum.
    /// </summary>
    private static void NormalizeAgeChain(MuseumSpecimenRecord record)
    {
        GeologicalAge geologicalAge = record.GeologyAndContext.GeologicalAge;
        geologicalAge.Eon = GeologyProfileResolver.CanonicalizeAge(record, geologicalAge.Eon, StratigraphicAgeRank.Eon);
        geologicalAge.Era = GeologyProfileResolver.CanonicalizeAge(record, geologicalAge.Era, StratigraphicAgeRank.Era);
        geologicalAge.Period = GeologyProfileResolver.CanonicalizeAge(record, geologicalAge.Period, StratigraphicAgeRank.Period);
        geologicalAge.Epoch = GeologyProfileResolver.CanonicalizeAge(record, geologicalAge.Epoch, StratigraphicAgeRank.Epoch);
        geologicalAge.AgeStage = GeologyProfileResolver.CanonicalizeAge(record, geologicalAge.AgeStage, StratigraphicAgeRank.Stage);
        geologicalAge.RegionalStage = GeologyProfileResolver.CanonicalizeAge(record, geologicalAge.RegionalStage, StratigraphicAgeRank.RegionalStage);
        GeologyCatalog geologyCatalog = GeologyProfileResolver.LoadCatalog(record);
        if (geologyCatalog == null)
        {
            return;
        }

        WinFormsMdiPrototype.DropdownValue2 dropdownValue = FirstMeaningfulValue(geologicalAge.RegionalStage, geologicalAge.AgeStage, geologicalAge.Epoch, geologicalAge.Period, geologicalAge.Era, geologicalAge.Eon);
        StratigraphicAge stratigraphicAge = FindControlledValue(geologyCatalog.StratigraphicAges, dropdownValue, (StratigraphicAge d) => d.Name);
        if (stratigraphicAge == null)
        {
            return;
        }

        // The starting entry is kept because the loop variable ends as null or as the entry where
        // a cycle was detected. The boundaries must come from the most specific age, not from the
        // top of the chain.
        StratigraphicAge stratigraphicAge2 = stratigraphicAge;
        HashSet<string> hashSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (stratigraphicAge != null && hashSet.Add(stratigraphicAge.Id))
        {
            WinFormsMdiPrototype.DropdownValue2 dropdownValue2 = CreateDropdownValue(stratigraphicAge.Id, stratigraphicAge.Name);
            switch (stratigraphicAge.Rank)
            {
                case StratigraphicAgeRank.Eon:
                    geologicalAge.Eon = dropdownValue2;
                    break;
                case StratigraphicAgeRank.Era:
                    geologicalAge.Era = dropdownValue2;
                    break;
                case StratigraphicAgeRank.Period:
                    geologicalAge.Period = dropdownValue2;
                    break;
                case StratigraphicAgeRank.Epoch:
                    geologicalAge.Epoch = dropdownValue2;
                    break;
                case StratigraphicAgeRank.Stage:
                    geologicalAge.AgeStage = dropdownValue2;
                    break;
                case StratigraphicAgeRank.RegionalStage:
                    geologicalAge.RegionalStage = dropdownValue2;
                    break;
            }

            stratigraphicAge = FindControlledValue(geologyCatalog.StratigraphicAges, stratigraphicAge.ParentAgeId);
        }

        // A boundary is written only when the catalog has one, so a missing boundary leaves any
        // earlier AgeMinimum or AgeMaximum in place.
        if (stratigraphicAge2.YoungerBoundaryMa.HasValue)
        {
            geologicalAge.AgeMinimum = RoundChronometric(stratigraphicAge2.YoungerBoundaryMa.Value);
        }

        if (stratigraphicAge2.OlderBoundaryMa.HasValue)
        {
            geologicalAge.AgeMaximum = RoundChronometric(stratigraphicAge2.OlderBoundaryMa.Value);
        }
    }

    /// <summary>
    /// Lithology and environment are only canonicalized here; unmatched values are reported by
    /// GetValidationWarnings.
    /// </summary>
    private static void NormalizeControlledLists(MuseumSpecimenRecord record)
    {
        ObservedLithology observedLithology = record.GeologyAndContext.ObservedLithology;
        Lithostratigraphic lithostratigraphy = record.GeologyAndContext.Lithostratigraphy;
        observedLithology.Lithology = GeologyProfileResolver.CanonicalizeLithology(record, observedLithology.Lithology);
        lithostratigraphy.DepositionalEnvironment = GeologyProfileResolver.CanonicalizeEnvironment(record, lithostratigraphy.DepositionalEnvironment);
    }

    /// <summary>
    /// A matched paleocoordinate is replaced with the catalog id and a freshly formatted label. An
    /// unmatched one is left exactly as entered.
    /// </summary>
    private static void ApplyControlledPaleocoordinate(MuseumSpecimenRecord record, GeologyCatalog catalog)
    {
        WinFormsMdiPrototype.DropdownValue2 dropdownValue = record.GeologyAndContext?.Paleocoordinate;
        if (!HasValue(dropdownValue))
        {
            return;
        }

        PaleocoordinateRecord paleocoordinateRecord = FindControlledValue(catalog.Paleocoordinates, dropdownValue, FormatPaleocoordinateLabel);
        if (paleocoordinateRecord != null)
        {
            record.GeologyAndContext.Paleocoordinate = CreateDropdownValue(paleocoordinateRecord.Id, FormatPaleocoordinateLabel(paleocoordinateRecord));
        }
    }

    /// <summary>
    /// Rebuilds the reference list in its original order. Blank entries are dropped, matched
    /// entries take the catalog id and formatted label, and unmatched entries are copied as new
    /// objects. Duplicates are removed by DropdownValuesAreEquivalent, keeping the first, so two
    /// legacy ids that resolve to one catalog reference collapse into a single entry.
    /// </summary>
    private static void ApplyControlledReferences(MuseumSpecimenRecord record, GeologyCatalog catalog)
    {
        List<WinFormsMdiPrototype.DropdownValue2> list = new List<WinFormsMdiPrototype.DropdownValue2>();
        foreach (WinFormsMdiPrototype.DropdownValue2 item in record.GeologyAndContext?.GeologicalReferences ?? new List<WinFormsMdiPrototype.DropdownValue2>())
        {
            if (!HasValue(item))
            {
                continue;
            }

            GeologicalReference geologicalReference = FindControlledValue(catalog.References, item, FormatReferenceLabel);
            WinFormsMdiPrototype.DropdownValue2 canonical = ((geologicalReference == null) ? CreateDropdownValue(item.Id, item.Label) : CreateDropdownValue(geologicalReference.Id, FormatReferenceLabel(geologicalReference)));
            if (list.All((WinFormsMdiPrototype.DropdownValue2 d) => !DropdownValuesAreEquivalent(d, canonical)))
            {
                list.Add(canonical);
            }
        }

        record.GeologyAndContext.GeologicalReferences = list;
    }

    /// <summary>
    /// Fills an empty side from the filled one for locality and for region. When both sides are
    /// filled, even with different values, nothing changes. Copies are cloned so the two slots
    /// never share one object.
    /// </summary>
    private static void NormalizeProvenanceAndLithostratigraphy(MuseumSpecimenRecord record)
    {
        Provenance provenance = record.Provenance;
        Lithostratigraphic lithostratigraphy = record.GeologyAndContext.Lithostratigraphy;
        if (!HasValue(provenance.Locality) && HasValue(lithostratigraphy.Locality))
        {
            provenance.Locality = CloneDropdownValue(lithostratigraphy.Locality);
        }
        else if (!HasValue(lithostratigraphy.Locality) && HasValue(provenance.Locality))
        {
            lithostratigraphy.Locality = CloneDropdownValue(provenance.Locality);
        }

        if (!HasValue(provenance.Region) && HasValue(lithostratigraphy.Region))
        {
            provenance.Region = CloneDropdownValue(lithostratigraphy.Region);
        }
        else if (!HasValue(lithostratigraphy.Region) && HasValue(provenance.Region))
        {
            lithostratigraphy.Region = CloneDropdownValue(provenance.Region);
        }
    }

    /// <summary>
    /// Candidates are matched on their display text for their type (name or formatted label). Empty
    /// values are never reported.
    /// </summary>
    private static void CheckControlledValue<T>(ICollection<string> warnings, string label, WinFormsMdiPrototype.DropdownValue2 value, IEnumerable<T> candidates) where T : GeologyRecordBase
    {
        if (HasValue(value) && FindControlledValue(candidates, value, (T d) => GetDisplayValue(d)) == null)
        {
            warnings.Add($"The {label} '{GetDisplayValue(value)}' is not present in the selected geology profile.");
        }
    }

    /// <summary>
    /// Maps each known catalog type to the text that labels compare against. Any other subtype
    /// yields an empty string, which never equals a non-blank label.
    /// </summary>
    private static string GetDisplayValue<T>(T value) where T : GeologyRecordBase
    {
        return value switch
        {
            GeologicalUnit geologicalUnit => geologicalUnit.Name,
            StratigraphicAge stratigraphicAge => stratigraphicAge.Name,
            Lithology lithology => lithology.Name,
            DepositionalEnvironment depositionalEnvironment => depositionalEnvironment.Name,
            GeologicalLocality geologicalLocality => geologicalLocality.Name,
            GeologicalReference geologicalReference => FormatReferenceLabel(geologicalReference),
            PaleocoordinateRecord paleocoordinateRecord => FormatPaleocoordinateLabel(paleocoordinateRecord),
            GeologySource geologySource => geologySource.Name,
            _ => string.Empty
        };
    }

    /// <summary>
    /// Id matching runs first and checks each candidate's Id and LegacyIds. Example: a value with
    /// id "FM-07" still resolves after the catalog renames that id, as long as "FM-07" is listed as
    /// a legacy id. If no id matches, it falls back to the label. Candidates are listed once
    /// because they may be scanned twice, and the first match wins when the catalog holds
    /// duplicates.
    /// </summary>
    private static T FindControlledValue<T>(IEnumerable<T> candidates, WinFormsMdiPrototype.DropdownValue2 value, Func<T, string> labelSelector) where T : GeologyRecordBase
    {
        if (!HasValue(value))
        {
            return null;
        }

        List<T> list = candidates.ToList();
        if (!string.IsNullOrWhiteSpace(value.Id))
        {
            T val = list.FirstOrDefault((T d) => AreEquivalent(d.Id, value.Id) || (d.LegacyIds ?? new List<string>()).Any((string id) => AreEquivalent(id, value.Id)));
            if (val != null)
            {
                return val;
            }
        }

        if (!string.IsNullOrWhiteSpace(value.Label))
        {
            return list.FirstOrDefault((T d) => AreEquivalentLabel(labelSelector(d), value.Label));
        }

        return null;
    }

    /// <summary>
    /// Id-only lookup, also accepting legacy ids; a blank id returns null without scanning.
    /// </summary>
    private static T FindControlledValue<T>(IEnumerable<T> candidates, string id) where T : GeologyRecordBase
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        return candidates.FirstOrDefault((T d) => AreEquivalent(d.Id, id) || (d.LegacyIds ?? new List<string>()).Any((string legacyId) => AreEquivalent(legacyId, id)));
    }

    /// <summary>
    /// Argument order sets the priority; returns null when every value is null or blank.
    /// </summary>
    private static WinFormsMdiPrototype.DropdownValue2 FirstMeaningfulValue(params WinFormsMdiPrototype.DropdownValue2[] values)
    {
        return values.FirstOrDefault(HasValue);
    }

    private static WinFormsMdiPrototype.DropdownValue2 CreateDropdownValue(string id, string label)
    {
        return new WinFormsMdiPrototype.DropdownValue2
        {
            Id = id,
            Label = label
        };
    }

    private static WinFormsMdiPrototype.DropdownValue2 CloneDropdownValue(WinFormsMdiPrototype.DropdownValue2 value)
    {
        if (value != null)
        {
            return CreateDropdownValue(value.Id, value.Label);
        }

        return null;
    }

    /// <summary>
    /// A value counts as filled when either its id or its label is non-blank.
    /// </summary>
    private static bool HasValue(WinFormsMdiPrototype.DropdownValue2 value)
    {
        if (value != null)
        {
            return !string.IsNullOrWhiteSpace(value.Id) || !string.IsNullOrWhiteSpace(value.Label);
        }

        return false;
    }

    /// <summary>
    /// The label wins over the id. A whitespace-only label is not null, so it yields an empty
    /// string rather than falling back to the id.
    /// </summary>
    private static string GetDisplayValue(WinFormsMdiPrototype.DropdownValue2 value)
    {
        return value?.Label?.Trim() ?? value?.Id?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Ids decide only when both sides have one; otherwise labels are compared, so an entry with an
    /// id and one without are matched by label.
    /// </summary>
    private static bool DropdownValuesAreEquivalent(WinFormsMdiPrototype.DropdownValue2 left, WinFormsMdiPrototype.DropdownValue2 right)
    {
        if (!string.IsNullOrWhiteSpace(left.Id) && !string.IsNullOrWhiteSpace(right.Id))
        {
            return AreEquivalent(left.Id, right.Id);
        }

        return AreEquivalentLabel(left.Label, right.Label);
    }

    private static void AppendSummaryValue(ICollection<string> values, string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            values.Add(value.Trim());
        }
    }

    /// <summary>
    /// Produces "model — lat°, lon°" with up to two decimals and no trailing zeros, e.g. no model
    /// with -23.456 and 12.5 gives "Unspecified model — -23.46°, 12.5°". Numbers use the current
    /// culture. Stored labels are matched against this text, so changing the format breaks label
    /// lookups.
    /// </summary>
    private static string FormatPaleocoordinateLabel(PaleocoordinateRecord coordinate)
    {
        string arg = ((!coordinate.Paleolatitude.HasValue || !coordinate.Paleolongitude.HasValue) ? "coordinates unavailable" : $"{coordinate.Paleolatitude.Value:0.##}°, {coordinate.Paleolongitude.Value:0.##}°");
        return ((string.IsNullOrWhiteSpace(coordinate.ReconstructionModel) ? "Unspecified model" : coordinate.ReconstructionModel.Trim()) + " — " + arg);
    }

    /// <summary>
    /// Example: no authors, year 1998, title "Basin evolution" gives "Unknown author (1998). Basin
    /// evolution". The year uses the invariant culture, and a missing year becomes "n.d.".
    /// </summary>
    private static string FormatReferenceLabel(GeologicalReference reference)
    {
        return string.Format("{0} ({1}). {2}", string.IsNullOrWhiteSpace(reference.Authors) ? "Unknown author" : reference.Authors.Trim(), reference.Year?.ToString(CultureInfo.InvariantCulture) ?? "n.d.", string.IsNullOrWhiteSpace(reference.Title) ? "Untitled" : reference.Title.Trim());
    }

    /// <summary>
    /// Rounds half away from zero, so 2.5 becomes 3 and 66.0 becomes 66. The int cast assumes the
    /// boundary fits in an int.
    /// </summary>
    private static int RoundChronometric(decimal value)
    {
        return (int)Math.Round(value, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Strips whitespace, surrounding quotes, any directory and the extension, leaving only the
    /// profile's file name; a blank input becomes null.
    /// </summary>
    private static string NormalizeProfileIdentifier(string profile)
    {
        if (string.IsNullOrWhiteSpace(profile))
        {
            return null;
        }

        return Path.GetFileNameWithoutExtension(profile.Trim().Trim('"'));
    }

    /// <summary>
    /// Ids compare ordinally, ignoring case and surrounding whitespace; labels below use the
    /// current culture instead.
    /// </summary>
    private static bool AreEquivalent(string left, string right)
    {
        return string.Equals(left?.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static bool AreEquivalentLabel(string left, string right)
    {
        return string.Equals(left?.Trim(), right?.Trim(), StringComparison.CurrentCultureIgnoreCase);
    }
}
