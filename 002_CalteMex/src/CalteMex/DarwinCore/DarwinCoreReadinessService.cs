/*
 * Scores a museum fossil specimen record for Darwin Core readiness, builds a preview list of
 * mapped Darwin Core terms with the CalteMex field each came from, and collects Info, Warning and
 * Error issues. Evaluate is the only public method: it fills the result's header fields and a
 * 0–100 score, runs the term mappers in a fixed order, and finishes with AddReadinessIssues. Every
 * mapper writes through Add, which keeps one entry per term name and lets a later value replace an
 * earlier one only when its source label names the Advanced Georeference or Verbatim / Original
 * Label sections, so call order decides which source wins. The Provenance sensitive-locality flag
 * is checked in several places to keep exact locality, coordinates, georeference metadata and
 * original-label evidence out of the terms.
 */
using CalteMex.Collections;
using CalteMex.Entities;
using CalteMex.FieldSessions;
using System.Globalization;
using WinFormsMdiPrototype;

namespace CalteMex.DarwinCore;

/// <summary>
/// Evaluates whether a CalteMex specimen record is ready for Darwin Core export.
///
/// This is intentionally a readiness score, not a Darwin Core Archive exporter.
/// </summary>
public static class DarwinCoreReadinessService
{
    public const string DarwinCoreVersion = "2026-05-26";

    /// <summary>
    /// Only record is required. Without a collection the dataset and institution terms are absent
    /// and an Info issue is raised; without a resolved field session the event terms fall back to
    /// Provenance acquisition details. sourcePath is copied onto the result unchanged.
    /// </summary>
    public static DarwinCoreReadinessResult Evaluate(
        MuseumSpecimenRecord record,
        CollectionDefinition? collection = null,
        FieldCollectingSessionDefinition? fieldSession = null,
        string? sourcePath = null)
    {
        ArgumentNullException.ThrowIfNull(record);

        var result = new DarwinCoreReadinessResult
        {
            SourcePath = sourcePath
        };

        // Header fields hold the trimmed inventory number and title and fall back to an empty
        // string, so the result never carries null for them.
        result.InventoryNumber = Clean(record.RecordIdentity?.InventoryNumber) ?? string.Empty;
        result.RecordTitle = Clean(record.RecordIdentity?.RecordTitle) ?? string.Empty;
        result.SensitiveLocalityProtected = record.Provenance?.HideSensitiveLocalityData ?? false;
        // The score is computed straight from the record, independent of the term list, so it does
        // not depend on which terms Add kept or replaced.
        result.Score = CalculateScore(record, fieldSession);

        // Order matters because Add keeps the first value for a term: ownerInstitutionCode from
        // the collection beats the type repository added later. Values sourced from Advanced
        // Georeference or Verbatim / Original Label replace earlier ones instead, which is how the
        // label's verbatimCoordinates overrides the georeference one. Issues are added last and
        // read only the record, not the mapped terms.
        AddRecordLevelTerms(result, record, collection);
        AddTaxonTerms(result, record);
        AddEventTerms(result, record, fieldSession);
        AddLocationTerms(result, record);
        AddGeologyTerms(result, record);
        AddTypeTerms(result, record);
        AddVerbatimTerms(result, record);
        AddReadinessIssues(result, record, collection, fieldSession);

        return result;
    }

    /// <summary>
    /// Emits the fixed fossil-specimen classification terms, then identifiers and collection
    /// metadata.
    /// </summary>
    private static void AddRecordLevelTerms(DarwinCoreReadinessResult result, MuseumSpecimenRecord record, CollectionDefinition? collection)
    {
        Add(result, "Record", "basisOfRecord", "FossilSpecimen", "CalteMex specimen record");
        Add(result, "Material Entity", "materialEntityCategory", "fossil", "CalteMex specimen record");
        Add(result, "Material Entity", "discipline", "paleontology", "CalteMex specimen record");

        // An empty Guid counts as no identifier. The same hyphenated urn:uuid value serves as both
        // materialEntityID and occurrenceID, and AddReadinessIssues raises the matching Error when
        // it is missing.
        if (record.RecordIdentity?.UniqueId is { } uniqueId && uniqueId != Guid.Empty)
        {
            var urn = $"urn:uuid:{uniqueId:D}";
            Add(result, "Material Entity", "materialEntityID", urn, "Record Identity > Unique ID");
            Add(result, "Occurrence", "occurrenceID", urn, "Record Identity > Unique ID");
        }

        AddRecommended(result, "Material Entity", "catalogNumber", record.RecordIdentity?.InventoryNumber, "Record Identity > Inventory number");

        if (collection is not null)
        {
            if (collection.Id != Guid.Empty)
            {
                Add(result, "Record", "datasetID", $"urn:uuid:{collection.Id:D}", "Collection > Stable ID");
            }

            // Collection strings go through AddRecommended, so blank ones are trimmed away and
            // produce no term.
            AddRecommended(result, "Record", "datasetName", collection.Name, "Collection > Name");
            AddRecommended(result, "Record", "collectionCode", collection.CollectionCode, "Collection > Collection code");
            AddRecommended(result, "Record", "institutionCode", collection.Institution, "Collection > Institution");
            // Institution feeds both institutionCode and ownerInstitutionCode. Because this runs
            // before AddTypeTerms, a non-blank institution here keeps ownerInstitutionCode and Add
            // ignores the type repository.
            AddRecommended(result, "Record", "ownerInstitutionCode", collection.Institution, "Collection > Institution");
        }
    }

    /// <summary>
    /// Maps the current determination and the classification ranks. GetCurrentIdentification is
    /// also used by AddReadinessIssues and CalculateScore, so all three agree on which entry counts
    /// as current.
    /// </summary>
    private static void AddTaxonTerms(DarwinCoreReadinessResult result, MuseumSpecimenRecord record)
    {
        var classification = record.TaxonomyAndIdentification?.ScientificClassification;
        var identificationHistory = record.TaxonomyAndIdentification?.IdentificationHistory;
        var currentIdentification = GetCurrentIdentification(identificationHistory);

        if (currentIdentification is not null && currentIdentification.Id != Guid.Empty)
        {
            Add(result, "Identification", "identificationID", $"urn:uuid:{currentIdentification.Id:D}",
                "Identification History > Current determination ID");
        }

        // scientificName prefers the determination text; only when that is blank or there is no
        // determination does BuildScientificName assemble a name from the classification.
        var scientificName = Clean(currentIdentification?.Identification) ?? BuildScientificName(classification);
        AddRecommended(result, "Identification", "scientificName", scientificName,
            currentIdentification is not null ? "Identification History > Current determination" : "Scientific Classification");
        AddRecommended(result, "Identification", "identificationQualifier", Clean(currentIdentification?.IdentificationQualifier),
            "Identification History > Current determination");
        var identifiedBy = Clean(currentIdentification?.IdentifiedBy);
        // identifiedBy falls back to the classification's Identified by field when the
        // determination has none, and the source label follows whichever value was chosen.
        AddRecommended(result, "Identification", "identifiedBy", identifiedBy ?? Clean(classification?.IdentifiedBy),
            identifiedBy is not null ? "Identification History > Current determination" : "Scientific Classification > Identified by");

        // dateIdentified is emitted only when the determination date is not marked approximate;
        // AddReadinessIssues explains the gap with an Info.
        if (currentIdentification is { IdentificationDateIsApproximate: false })
        {
            Add(result, "Identification", "dateIdentified",
                currentIdentification.IdentificationDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                "Identification History > Current determination");
        }

        // Reference and external URL are joined with ' | ' after dropping blanks and
        // case-insensitive duplicates, so a reference equal to the URL appears once.
        var reference = JoinDistinctPipe(currentIdentification?.Reference, currentIdentification?.ExternalUrl);
        AddRecommended(result, "Identification", "identificationReferences", reference,
            "Identification History > Current determination");

        // Remarks read like 'Confidence: high; Reason: revised'; blank parts drop out, and when
        // all four are blank no term is added.
        var identificationRemarks = CombineDistinct(
            CombineLabeled("Confidence", currentIdentification?.Confidence),
            CombineLabeled("Reason", currentIdentification?.Reason),
            CombineLabeled("Source", currentIdentification?.Source),
            CombineLabeled("External ID", currentIdentification?.ExternalId));
        AddRecommended(result, "Identification", "identificationRemarks", identificationRemarks,
            "Identification History > Current determination");

        // Set whenever an entry was selected, including the fallback to the newest entry when none
        // is flagged current; the readiness issues warn about that case.
        if (currentIdentification is not null)
        {
            Add(result, "Identification", "isAcceptedIdentification", "true",
                "Identification History > Current flag");
        }

        // Built only when there are at least two entries. Non-current entries are listed oldest
        // first by IdentificationDate using their display text; if every text is blank the joined
        // string is empty and AddRecommended skips it.
        var entries = identificationHistory?.Entries;
        if (entries is not null && entries.Count > 1)
        {
            var previousIdentifications = string.Join(" | ", entries
                .Where(x => x is not null && !x.IsCurrent)
                .OrderBy(x => x.IdentificationDate)
                .Select(x => Clean(x.DisplayIdentification))
                .Where(x => !string.IsNullOrWhiteSpace(x)));
            AddRecommended(result, "Identification", "previousIdentifications", previousIdentifications,
                "Identification History");
        }

        // Rank terms come from the classification as entered, whichever source supplied
        // scientificName.
        AddTaxonomicRankTerms(result, classification);
        AddRecommended(result, "Identification", "taxonRank", DetectTaxonRank(classification),
            "Scientific Classification");
    }

    /// <summary>
    /// Emits one term per filled rank. specificEpithet is derived rather than copied, because the
    /// Species field may hold the full binomial.
    /// </summary>
    private static void AddTaxonomicRankTerms(DarwinCoreReadinessResult result, ScientificClassification? classification)
    {
        if (classification is null)
        {
            return;
        }

        AddRecommended(result, "Taxon", "kingdom", classification.Kingdom, "Scientific Classification > Kingdom");
        AddRecommended(result, "Taxon", "phylum", classification.Phylum, "Scientific Classification > Phylum");
        AddRecommended(result, "Taxon", "class", classification.Class, "Scientific Classification > Class");
        AddRecommended(result, "Taxon", "order", classification.Order, "Scientific Classification > Order");
        AddRecommended(result, "Taxon", "family", classification.Family, "Scientific Classification > Family");
        AddRecommended(result, "Taxon", "genus", classification.Genus, "Scientific Classification > Genus");
        var specificEpithet = BuildSpecificEpithet(classification.Genus, classification.Species);
        AddRecommended(result, "Taxon", "specificEpithet", specificEpithet,
            "Scientific Classification > Species");
    }

    /// <summary>
    /// With a resolved session, event terms come from it; otherwise only collector and method are
    /// taken from Provenance acquisition details, and no eventID, eventCategory or eventDate is
    /// produced.
    /// </summary>
    private static void AddEventTerms(DarwinCoreReadinessResult result, MuseumSpecimenRecord record, FieldCollectingSessionDefinition? session)
    {
        // The record's stored link, separate from the resolved session passed in; it still
        // supplies recordNumber below.
        var sessionLink = record.FieldCollectingSession;

        if (session is not null)
        {
            AddRecommended(result, "Event", "eventID", session.Id, "Field Collecting Session > Session ID");
            Add(result, "Event", "eventCategory", "MaterialGathering", "Field Collecting Session");

            // A one-day session gives a single yyyy-MM-dd date; a multi-day session gives a
            // 'start/end' interval. Comparing .Date ignores time of day, so two times on the same
            // day still yield one date.
            var dateText = session.StartDate.Date == session.EndDate.Date
                ? session.StartDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : FormattableString.Invariant($"{session.StartDate:yyyy-MM-dd}/{session.EndDate:yyyy-MM-dd}");
            Add(result, "Event", "eventDate", dateText, "Field Collecting Session > Dates");

            AddRecommended(result, "Occurrence", "recordedBy", session.Collector,
                "Field Collecting Session > Collector");
            AddRecommended(result, "Event", "samplingProtocol", session.CollectionMethod,
                "Field Collecting Session > Collection method");
            AddRecommended(result, "Event", "fieldNotes", session.FieldNotes,
                "Field Collecting Session > Field notes");
        }
        else
        {
            // The acquisition collector is preferred. The original-label collector is only a
            // fallback and is withheld entirely under sensitive-locality protection, in line with
            // AddVerbatimTerms.
            var provenanceCollector = Clean(record.Provenance?.AcquisitionDetails?.Collector);
            var originalCollector = record.Provenance?.HideSensitiveLocalityData ?? false
                ? null
                : Clean(record.VerbatimOriginalLabelInformation?.OriginalCollector);

            AddRecommended(result, "Occurrence", "recordedBy", provenanceCollector ?? originalCollector,
                provenanceCollector is not null ? "Provenance > Acquisition details > Collector" : "Verbatim / Original Label > Original collector");
            AddRecommended(result, "Event", "samplingProtocol", Clean(record.Provenance?.AcquisitionDetails?.Method),
                "Provenance > Acquisition details > Method");
        }

        // Taken from the record's own session link, so it is emitted even when the session itself
        // was not resolved.
        AddRecommended(result, "Material Entity", "recordNumber", sessionLink?.FieldNumber,
            "Field Collecting Session link > Field number");
    }

    /// <summary>
    /// Country, state/province and region are always shared. Under sensitive-locality protection
    /// the method adds informationWithheld and dataGeneralizations and returns before locality,
    /// elevation, coordinates or georeference metadata are read.
    /// </summary>
    private static void AddLocationTerms(DarwinCoreReadinessResult result, MuseumSpecimenRecord record)
    {
        var provenance = record.Provenance;
        if (provenance is null)
        {
            return;
        }

        AddRecommended(result, "Location", "country", Clean(provenance.Country), "Provenance > Country");
        AddRecommended(result, "Location", "stateProvince", Clean(provenance.ProvinceState), "Provenance > Province / state");
        AddRecommended(result, "Location", "higherGeography", Clean(provenance.Region), "Provenance > Region");

        if (provenance.HideSensitiveLocalityData)
        {
            Add(result, "Record", "informationWithheld", "Sensitive locality information withheld",
                "Sensitive Locality policy");
            Add(result, "Record", "dataGeneralizations",
                "Exact locality, elevation, coordinates, georeference metadata, and original-label locality evidence removed by CalteMex sharing policy.",
                "Sensitive Locality policy");
            return;
        }

        AddRecommended(result, "Location", "locality", Clean(provenance.Locality), "Provenance > Locality");

        // A single elevation is used as both minimum and maximum, formatted with up to three
        // decimals and a decimal point regardless of culture.
        if (provenance.ElevationM is { } elevation)
        {
            var elevationText = elevation.ToString("0.###", CultureInfo.InvariantCulture);
            Add(result, "Location", "minimumElevationInMeters", elevationText, "Provenance > Elevation");
            Add(result, "Location", "maximumElevationInMeters", elevationText, "Provenance > Elevation");
        }

        if (provenance.GpsCoordinates is { } coordinates)
        {
            // Each coordinate is parsed and range-checked separately, so a valid latitude is
            // emitted even when the longitude fails; AddCoordinateIssues reports the failing side.
            // Output uses up to eight decimals with a point: '-28,35677' accepted under a comma
            // culture becomes '-28.35677'.
            if (TryParseDouble(coordinates.Latitude, -90, 90, out var latitude))
            {
                Add(result, "Location", "decimalLatitude", latitude.ToString("0.########", CultureInfo.InvariantCulture), "GPS / Map > Latitude");
            }

            if (TryParseDouble(coordinates.Longitude, -180, 180, out var longitude))
            {
                Add(result, "Location", "decimalLongitude", longitude.ToString("0.########", CultureInfo.InvariantCulture), "GPS / Map > Longitude");
            }

            // Datum is emitted whenever the coordinates object exists, even if neither value
            // parses.
            AddRecommended(result, "Location", "geodeticDatum", coordinates.Datum, "GPS / Map > Datum");
        }

        // Reached only when protection is off. verbatimCoordinates is written here first and is
        // later replaced by the original-label coordinates from AddVerbatimTerms when both are
        // present.
        if (provenance.AdvancedGeoreference is { } geo)
        {
            if (geo.CoordinateUncertaintyInMeters is { } uncertainty)
            {
                Add(result, "Location", "coordinateUncertaintyInMeters", uncertainty.ToString("0.###", CultureInfo.InvariantCulture), "Advanced Georeference Metadata > Uncertainty");
            }

            if (geo.CoordinatePrecisionDegrees is { } precision)
            {
                Add(result, "Location", "coordinatePrecision", precision.ToString("0.########", CultureInfo.InvariantCulture), "Advanced Georeference Metadata > Coordinate precision");
            }

            AddRecommended(result, "Location", "georeferencedBy", geo.GeoreferencedBy, "Advanced Georeference Metadata > Georeferenced by");
            if (geo.GeoreferencedDate is { } georeferencedDate)
            {
                Add(result, "Location", "georeferencedDate", georeferencedDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), "Advanced Georeference Metadata > Date");
            }

            AddRecommended(result, "Location", "georeferenceProtocol", geo.GeoreferenceProtocol, "Advanced Georeference Metadata > Protocol");
            AddRecommended(result, "Location", "georeferenceSources", geo.GeoreferenceSources, "Advanced Georeference Metadata > Sources");
            AddRecommended(result, "Location", "georeferenceRemarks", geo.GeoreferenceRemarks, "Advanced Georeference Metadata > Remarks");
            AddRecommended(result, "Location", "verbatimCoordinates", geo.VerbatimCoordinates, "Advanced Georeference Metadata > Original coordinates");
            AddRecommended(result, "Location", "verbatimCoordinateSystem", geo.VerbatimCoordinateSystem, "Advanced Georeference Metadata > Original coordinate system");
        }
    }

    /// <summary>
    /// Geological age ranks become earliest/latest pairs through AddGeoSciCoreDwcPair;
    /// lithostratigraphic units become plain group, formation, member and bed terms.
    /// </summary>
    private static void AddGeologyTerms(DarwinCoreReadinessResult result, MuseumSpecimenRecord record)
    {
        // Darwin Core has basic chronostratigraphic terms. GeoSciCore names are the richer CalteMex fields.
        var geologicalAge = record.GeologyAndContext?.GeologicalAge;
        if (geologicalAge is not null)
        {
            AddGeoSciCoreDwcPair(result, "earliestEonOrLowestEonothem", "latestEonOrHighestEonothem", Clean(geologicalAge.Eon), "Geological Age > Eon");
            AddGeoSciCoreDwcPair(result, "earliestEraOrLowestErathem", "latestEraOrHighestErathem", Clean(geologicalAge.Era), "Geological Age > Era");
            AddGeoSciCoreDwcPair(result, "earliestPeriodOrLowestSystem", "latestPeriodOrHighestSystem", Clean(geologicalAge.Period), "Geological Age > Period");
            AddGeoSciCoreDwcPair(result, "earliestEpochOrLowestSeries", "latestEpochOrHighestSeries", Clean(geologicalAge.Epoch), "Geological Age > Epoch");
            AddGeoSciCoreDwcPair(result, "earliestAgeOrLowestStage", "latestAgeOrHighestStage", Clean(geologicalAge.AgeStage), "Geological Age > Stage");
        }

        // Local stratigraphic details are useful for fossil/geoscience extension and remarks, but no simple DwC
        // core term maps cleanly to group/formation/member/bed without a richer extension.
        var lithostratigraphy = record.GeologyAndContext?.Lithostratigraphy;
        if (lithostratigraphy is not null)
        {
            AddRecommended(result, "Geological Context", "group", Clean(lithostratigraphy.Group), "Lithostratigraphy > Group");
            AddRecommended(result, "Geological Context", "formation", Clean(lithostratigraphy.Formation), "Lithostratigraphy > Formation");
            AddRecommended(result, "Geological Context", "member", Clean(lithostratigraphy.Member), "Lithostratigraphy > Member");
            AddRecommended(result, "Geological Context", "bed", Clean(lithostratigraphy.Bed), "Lithostratigraphy > Bed");
        }
    }

    /// <summary>
    /// Runs only for records flagged as type material; a figured-only specimen gets an Info from
    /// AddReadinessIssues instead.
    /// </summary>
    private static void AddTypeTerms(DarwinCoreReadinessResult result, MuseumSpecimenRecord record)
    {
        var typeInformation = record.TypeSpecimenInformation;
        if (typeInformation is not { IsTypeMaterial: true })
        {
            return;
        }

        // typeOfType is the lower-cased status, so 'Holotype' becomes 'holotype'.
        var simpleTypeStatus = Clean(typeInformation.TypeStatus)?.ToLowerInvariant();
        AddRecommended(result, "Material Entity", "typeOfType", simpleTypeStatus,
            "Type Specimen Information > Type status");
        AddRecommended(result, "Material Entity", "typifiedName", typeInformation.TypifiedScientificName,
            "Type Specimen Information > Typified taxon");
        // Add keeps an ownerInstitutionCode already set from the collection institution, so this
        // repository value is used only when no collection was supplied or its institution was
        // blank.
        AddRecommended(result, "Record", "ownerInstitutionCode", typeInformation.Repository,
            "Type Specimen Information > Repository");

        var inventoryNumber = Clean(record.RecordIdentity?.InventoryNumber);
        var publishedCatalogNumber = Clean(typeInformation.PublishedCatalogNumber);
        // Added only when the published number differs from the inventory number, compared
        // case-insensitively, so 'ab-12' and 'AB-12' count as the same.
        if (publishedCatalogNumber is not null && !string.Equals(inventoryNumber, publishedCatalogNumber, StringComparison.OrdinalIgnoreCase))
        {
            Add(result, "Material Entity", "otherCatalogNumbers", publishedCatalogNumber,
                "Type Specimen Information > Published catalogue number");
        }

        // The DOI is normalized to a resolver URL and joined with the publication reference,
        // dropping a duplicate.
        var doiUrl = NormalizeDoiUrl(typeInformation.Doi);
        var references = JoinDistinctPipe(typeInformation.PublicationReference, doiUrl);
        AddRecommended(result, "Occurrence", "associatedReferences", references,
            "Type Specimen Information > Publication / DOI");

        // There is no single universal Darwin Core term that captures all type-specimen nuance.
        var diagnostic = CombineDistinct(
            Clean(typeInformation.TypeStatus),
            string.IsNullOrWhiteSpace(typeInformation.TypifiedScientificName)
                ? null
                : $"of {typeInformation.TypifiedScientificName}",
            typeInformation.PublicationReference);

        // Status, 'of <typified name>' and the reference are joined with '; ': status 'Holotype'
        // with typified name 'Bison antiquus' and a reference gives 'Holotype; of Bison antiquus;
        // <reference>'. Any blank part is left out.
        AddRecommended(result, "Identification", "typeStatus", diagnostic, "Type Specimen Information");
    }

    /// <summary>
    /// Skipped completely under sensitive-locality protection, consistent with the
    /// dataGeneralizations text that removes original-label locality evidence.
    /// </summary>
    private static void AddVerbatimTerms(DarwinCoreReadinessResult result, MuseumSpecimenRecord record)
    {
        if (record.Provenance?.HideSensitiveLocalityData ?? false)
        {
            return;
        }

        var verbatim = record.VerbatimOriginalLabelInformation;
        if (verbatim is null)
        {
            return;
        }

        AddRecommended(result, "Identification", "verbatimIdentification", verbatim.OriginalIdentification,
            "Verbatim / Original Label > Original identification");
        AddRecommended(result, "Location", "verbatimLocality", verbatim.OriginalLocality,
            "Verbatim / Original Label > Original locality");
        // Because its source label names Verbatim / Original Label, this value replaces any
        // verbatimCoordinates already added from Advanced Georeference Metadata.
        AddRecommended(result, "Location", "verbatimCoordinates", verbatim.OriginalCoordinates,
            "Verbatim / Original Label > Original coordinates");
        AddRecommended(result, "Event", "verbatimEventDate", verbatim.OriginalCollectionDate,
            "Verbatim / Original Label > Original collection date");
        AddRecommended(result, "Material Entity", "verbatimLabel", verbatim.LabelTranscription,
            "Verbatim / Original Label > Label transcription");

        // A note that verbatimLabel came from human transcription is appended whenever a
        // transcription exists; with no remarks and no transcription no term is added.
        var materialEntityRemarks = CombineDistinct(
            Clean(verbatim.Remarks),
            string.IsNullOrWhiteSpace(verbatim.LabelTranscription)
                ? null
                : "verbatimLabel derived from human transcription");
        AddRecommended(result, "Material Entity", "materialEntityRemarks", materialEntityRemarks,
            "Verbatim / Original Label > Remarks / label transcription");
    }

    /// <summary>
    /// Builds the issue list from the record alone. Errors mark a missing identifier or name and
    /// broken coordinates, Warnings mark data that needs review, and Info explains deliberate
    /// omissions. term may be null for notes that belong to no single term.
    /// </summary>
    private static void AddReadinessIssues(DarwinCoreReadinessResult result, MuseumSpecimenRecord record, CollectionDefinition? collection, FieldCollectingSessionDefinition? fieldSession)
    {
        // The pattern fails when UniqueId is null, and the second test catches Guid.Empty; this
        // matches the check that gates materialEntityID in AddRecordLevelTerms.
        if (record.RecordIdentity?.UniqueId is not { } uniqueId || uniqueId == Guid.Empty)
        {
            AddError(result, "materialEntityID", "The specimen needs a stable Unique ID before Darwin Core export.");
        }

        if (string.IsNullOrWhiteSpace(record.RecordIdentity?.InventoryNumber))
        {
            AddWarning(result, "catalogNumber", "Catalogue / inventory number is not recorded.");
        }

        var classification = record.TaxonomyAndIdentification?.ScientificClassification;
        var currentIdentification = GetCurrentIdentification(record.TaxonomyAndIdentification?.IdentificationHistory);
        // An Error is raised only when neither the determination text nor any classification rank
        // yields a name; BuildScientificName falls back as far as Kingdom, so a kingdom alone is
        // enough.
        if (string.IsNullOrWhiteSpace(currentIdentification?.Identification) && string.IsNullOrWhiteSpace(BuildScientificName(classification)))
        {
            AddError(result, "scientificName", "No current scientific identification can be mapped.");
        }

        var identificationHistory = record.TaxonomyAndIdentification?.IdentificationHistory;

        if (currentIdentification is null)
        {
            AddInfo(result, "identificationID", "No Identification History entry exists; current Scientific Classification will be used for the simple record mapping.");
        }
        else
        {
            // Counts entries explicitly flagged current. GetCurrentIdentification still picks an
            // entry with zero or several flags, so each case gets its own warning rather than an
            // error.
            var currentCount = identificationHistory?.Entries?.Count(x => x?.IsCurrent ?? false) ?? 0;
            if (currentCount == 0)
            {
                AddWarning(result, "isAcceptedIdentification", "Identification History has no entry explicitly marked current. The newest determination is used for this preview; review the timeline before formal export.");
            }
            else if (currentCount > 1)
            {
                AddWarning(result, "isAcceptedIdentification", "Identification History contains more than one entry marked current. The newest current determination is used for this preview; normalize the timeline before formal export.");
            }

            if (currentIdentification.IdentificationDateIsApproximate)
            {
                AddInfo(result, "dateIdentified", "The current determination date is marked approximate/not recorded, so dateIdentified is intentionally left blank.");
            }

            if ((identificationHistory?.Entries?.Count ?? 0) > 1)
            {
                AddInfo(result, "previousIdentifications", "The readiness preview summarizes older determinations in previousIdentifications. A richer Darwin Core export can preserve full Identification records instead of flattening the timeline.");
            }
        }

        // With no resolved session exactly one eventDate warning is added, worded by whether an
        // acquisition date exists, plus an eventID warning when the record names a session ID that
        // was not resolved.
        if (fieldSession is null)
        {
            if (!string.IsNullOrWhiteSpace(record.FieldCollectingSession?.SessionId))
            {
                AddWarning(result, "eventID", "The specimen links to a Field Collecting Session that could not be resolved. Check the session link before export.");
            }

            if (!string.IsNullOrWhiteSpace(record.Provenance?.AcquisitionDetails?.Date))
            {
                AddWarning(result, "eventDate", "An acquisition date exists, but CalteMex will not treat it as a collecting event date. Link a Field Collecting Session or record a true collection event before export if known.");
            }
            else
            {
                AddWarning(result, "eventDate", "No collecting event date is available. This does not block export, but it reduces occurrence-data completeness.");
            }
        }

        // Coordinate problems are errors and are checked only when protection is off.
        AddCoordinateIssues(result, record);

        if (record.Provenance?.HideSensitiveLocalityData ?? false)
        {
            AddInfo(result, "informationWithheld", "Sensitive-locality protection is active. Exact locality, coordinates, georeference metadata, and original-label evidence will be withheld from the public Darwin Core view.");
        }

        var typeInformation = record.TypeSpecimenInformation;
        // These checks apply only to type material; a status of 'Other' gets its own warning in
        // addition to the missing-field checks.
        if (typeInformation is { IsTypeMaterial: true })
        {
            if (string.IsNullOrWhiteSpace(typeInformation.TypeStatus))
            {
                AddWarning(result, "typeOfType", "The specimen is marked as type material but no type status is recorded.");
            }

            if (string.IsNullOrWhiteSpace(typeInformation.TypifiedScientificName))
            {
                AddWarning(result, "typifiedName", "The specimen is marked as type material but the typified scientific name is missing.");
            }

            if (string.Equals(typeInformation.TypeStatus, "Other", StringComparison.OrdinalIgnoreCase))
            {
                AddWarning(result, "typeOfType", "Type status 'Other' should be reviewed and mapped to an appropriate controlled vocabulary value before formal publication.");
            }

            if (string.IsNullOrWhiteSpace(typeInformation.Repository))
            {
                AddInfo(result, "ownerInstitutionCode", "Type material has no repository recorded in Type Specimen Information. Collection institution metadata may still supply the owner institution.");
            }

            if (string.IsNullOrWhiteSpace(typeInformation.PublishedCatalogNumber))
            {
                AddInfo(result, "otherCatalogNumbers", "No published catalogue number is recorded for this type specimen. This is optional when the CalteMex catalogue number is already the published identifier.");
            }
        }
        else if (typeInformation is { IsFiguredSpecimen: true })
        {
            AddInfo(result, "typeOfType", "This is a figured/published specimen but not marked as nomenclatural type material; CalteMex will not create a typeOfType value.");
        }

        var georeference = record.Provenance?.AdvancedGeoreference;
        // Uncertainty is asked for only when both coordinates parse in range and protection is
        // off; '!= true' treats a missing Provenance as unprotected, and IsValidCoordinatePair is
        // already false in that case.
        if (IsValidCoordinatePair(record.Provenance?.GpsCoordinates) && record.Provenance?.HideSensitiveLocalityData != true)
        {
            if (georeference?.CoordinateUncertaintyInMeters is null)
            {
                AddInfo(result, "coordinateUncertaintyInMeters", "Coordinates are present but coordinate uncertainty has not been recorded.");
            }
        }

        var verbatimLabel = record.VerbatimOriginalLabelInformation;
        if (verbatimLabel is not null && !string.IsNullOrWhiteSpace(verbatimLabel.OriginalGeologicalContext))
        {
            AddInfo(
                result,
                term: null,
                "Original geological wording is preserved in CalteMex. The simple Darwin Core readiness profile does not force it into a normalized geological term; it can be retained in an extension or remarks during export.");
        }

        // Raised only when the session link has no field number; otherwise recordNumber is already
        // filled from the link.
        if (verbatimLabel is not null && !string.IsNullOrWhiteSpace(verbatimLabel.OriginalFieldCatalogNumber))
        {
            if (string.IsNullOrWhiteSpace(record.FieldCollectingSession?.FieldNumber))
            {
                AddInfo(
                    result,
                    "recordNumber",
                    "An original field/catalogue number is preserved, but CalteMex does not auto-map the combined historical field because it may represent either a collector field number or an alternate catalogue number. Review it before formal export.");
            }
        }

        // A missing collection and a collection with a blank institution are mutually exclusive
        // Info cases.
        if (collection is null)
        {
            AddInfo(result, "datasetName", "Collection metadata is unavailable to this preview.");
        }
        else if (string.IsNullOrWhiteSpace(collection.Institution))
        {
            AddInfo(result, "ownerInstitutionCode", "Collection Institution is empty. Personal collections may leave this blank; institutional exports should normally supply it.");
        }
    }

    /// <summary>
    /// Both values blank gives no issue. One blank gives a single error naming the missing side and
    /// returns. Both present are parsed and range-checked separately, so up to two errors: latitude
    /// '95' with longitude '10' gives only the latitude error.
    /// </summary>
    private static void AddCoordinateIssues(DarwinCoreReadinessResult result, MuseumSpecimenRecord record)
    {
        if (record.Provenance?.HideSensitiveLocalityData ?? false)
        {
            return;
        }

        var coordinates = record.Provenance?.GpsCoordinates;
        if (coordinates is null)
        {
            return;
        }

        var hasLatitude = !string.IsNullOrWhiteSpace(coordinates.Latitude);
        var hasLongitude = !string.IsNullOrWhiteSpace(coordinates.Longitude);

        if (hasLatitude != hasLongitude)
        {
            AddError(result,
                hasLatitude ? "decimalLongitude" : "decimalLatitude",
                "Latitude and longitude must be supplied together.");
            return;
        }

        if (!hasLatitude)
        {
            return;
        }

        if (!TryParseDouble(coordinates.Latitude, -90, 90, out _))
        {
            AddError(result, "decimalLatitude", "Latitude is not a valid decimal value between -90 and 90.");
        }

        if (!TryParseDouble(coordinates.Longitude, -180, 180, out _))
        {
            AddError(result, "decimalLongitude", "Longitude is not a valid decimal value between -180 and 180.");
        }
    }

    /// <summary>
    /// The weights add up to exactly 100 (20 ID, 10 inventory, 20 name, 5 rank, 10 session, 5
    /// collector, 5 country, 5 locality, 10 age, 5 lithostratigraphy, 5 coordinates), so the clamp
    /// only guards the range. A unique ID, an inventory number and a genus alone give 20+10+20+5 =
    /// 55.
    /// </summary>
    private static int CalculateScore(MuseumSpecimenRecord record, FieldCollectingSessionDefinition? fieldSession)
    {
        var score = 0;

        if (record.RecordIdentity?.UniqueId is { } uniqueId && uniqueId != Guid.Empty) score += 20;
        if (!string.IsNullOrWhiteSpace(record.RecordIdentity?.InventoryNumber)) score += 10;
        var classification = record.TaxonomyAndIdentification?.ScientificClassification;
        var currentIdentification = GetCurrentIdentification(record.TaxonomyAndIdentification?.IdentificationHistory);
        if (!string.IsNullOrWhiteSpace(currentIdentification?.Identification) || !string.IsNullOrWhiteSpace(BuildScientificName(classification))) score += 20;
        if (!string.IsNullOrWhiteSpace(DetectTaxonRank(classification))) score += 5;
        if (fieldSession is not null) score += 10;
        if (!string.IsNullOrWhiteSpace(fieldSession?.Collector) || !string.IsNullOrWhiteSpace(Clean(record.Provenance?.AcquisitionDetails?.Collector))) score += 5;
        if (!string.IsNullOrWhiteSpace(Clean(record.Provenance?.Country))) score += 5;
        // Sensitive-locality protection earns the locality points even with no locality recorded,
        // so a protected record is not penalized for withheld data; the coordinate points below
        // follow the same rule.
        if ((record.Provenance?.HideSensitiveLocalityData ?? false)
            || !string.IsNullOrWhiteSpace(Clean(record.Provenance?.Locality))) score += 5;
        var geologicalAge = record.GeologyAndContext?.GeologicalAge;
        // Only Period, Epoch and Stage earn the age points, so Eon or Era alone earn nothing;
        // likewise Group alone earns no lithostratigraphy points.
        if (!string.IsNullOrWhiteSpace(Clean(geologicalAge?.Period))
            || !string.IsNullOrWhiteSpace(Clean(geologicalAge?.Epoch))
            || !string.IsNullOrWhiteSpace(Clean(geologicalAge?.AgeStage))) score += 10;

        var lithostratigraphy = record.GeologyAndContext?.Lithostratigraphy;
        if (!string.IsNullOrWhiteSpace(Clean(lithostratigraphy?.Formation))
            || !string.IsNullOrWhiteSpace(Clean(lithostratigraphy?.Member))
            || !string.IsNullOrWhiteSpace(Clean(lithostratigraphy?.Bed))) score += 5;
        var sensitiveLocalityProtected = record.Provenance?.HideSensitiveLocalityData ?? false;
        if (sensitiveLocalityProtected || IsValidCoordinatePair(record.Provenance?.GpsCoordinates)) score += 5;

        return Math.Clamp(score, 0, 100);
    }

    /// <summary>
    /// Flagged entries sort before unflagged ones, then by latest IdentificationDate, then by
    /// latest CreatedUtc. A flagged older entry beats an unflagged newer one, and with no flags the
    /// newest date wins. Null entries are ignored; a missing or empty list gives null.
    /// </summary>
    private static IdentificationHistoryEntry? GetCurrentIdentification(IdentificationHistory? history)
    {
        if (history?.Entries is null)
        {
            return null;
        }

        return history.Entries
            .Where(x => x is not null)
            .OrderByDescending(x => x.IsCurrent)
            .ThenByDescending(x => x.IdentificationDate)
            .ThenByDescending(x => x.CreatedUtc)
            .FirstOrDefault();
    }

    /// <summary>
    /// A species value is prefixed with the genus unless it already starts with 'genus ' or equals
    /// the genus: genus 'Bison' with species 'antiquus' gives 'Bison antiquus', while species
    /// 'Bison antiquus' is returned as is. Without a species the most specific filled rank is
    /// returned, down to Kingdom; null when all are blank.
    /// </summary>
    private static string? BuildScientificName(ScientificClassification? classification)
    {
        if (classification is null)
        {
            return null;
        }

        var species = Clean(classification.Species);
        var genus = Clean(classification.Genus);
        if (!string.IsNullOrWhiteSpace(species))
        {
            if (!string.IsNullOrWhiteSpace(genus) && !species.StartsWith(genus + " ", StringComparison.OrdinalIgnoreCase) && !string.Equals(species, genus, StringComparison.OrdinalIgnoreCase))
            {
                return $"{genus} {species}";
            }

            return species;
        }

        return genus ?? Clean(classification.Family) ?? Clean(classification.Order) ?? Clean(classification.Class) ?? Clean(classification.Phylum) ?? Clean(classification.Kingdom);
    }

    /// <summary>
    /// A leading 'genus ' prefix is removed case-insensitively and the first remaining word is
    /// taken: genus 'Bison' with species 'Bison antiquus' gives 'antiquus'. Returns null when
    /// nothing is left or the word is rejected as an abbreviation.
    /// </summary>
    private static string? BuildSpecificEpithet(string? genus, string? species)
    {
        var cleanedSpecies = Clean(species);
        if (cleanedSpecies is null)
        {
            return null;
        }

        var cleanedGenus = Clean(genus);
        if (cleanedGenus is not null && cleanedSpecies.StartsWith(cleanedGenus + " ", StringComparison.OrdinalIgnoreCase))
        {
            cleanedSpecies = cleanedSpecies[(cleanedGenus.Length + 1)..].Trim();
        }

        var token = cleanedSpecies.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;

        // Short abbreviated tokens such as "B." in "B. grandis" are not used as the epithet.
        if (!string.IsNullOrWhiteSpace(token) && (!token.Contains('.') || token.Length > 4))
        {
            // 'B. grandis' yields 'B.', which contains a dot and is only two characters long, so
            // null is returned; a dotted token longer than four characters is kept.
            return token;
        }

        return null;
    }

    /// <summary>
    /// Returns the lowest filled rank, checking Species first and Kingdom last; it feeds both
    /// taxonRank and the score.
    /// </summary>
    private static string? DetectTaxonRank(ScientificClassification? classification)
    {
        if (classification is null)
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(classification.Species)) return "species";
        if (!string.IsNullOrWhiteSpace(classification.Genus)) return "genus";
        if (!string.IsNullOrWhiteSpace(classification.Family)) return "family";
        if (!string.IsNullOrWhiteSpace(classification.Order)) return "order";
        if (!string.IsNullOrWhiteSpace(classification.Class)) return "class";
        if (!string.IsNullOrWhiteSpace(classification.Phylum)) return "phylum";
        if (!string.IsNullOrWhiteSpace(classification.Kingdom)) return "kingdom";
        return null;
    }

    /// <summary>
    /// True only when both values parse within range, so a one-sided pair is false.
    /// </summary>
    private static bool IsValidCoordinatePair(GpsCoordinates? coordinates)
    {
        return coordinates is not null
            && TryParseDouble(coordinates.Latitude, -90, 90, out _)
            && TryParseDouble(coordinates.Longitude, -180, 180, out _);
    }

    /// <summary>
    /// The trimmed value is tried with invariant culture first, then the current culture, and must
    /// be finite and within the inclusive range. When false is returned parsed may still hold an
    /// out-of-range number, so callers read it only on true.
    /// </summary>
    private static bool TryParseDouble(string? value, double minimum, double maximum, out double parsed)
    {
        parsed = 0;
        var cleaned = Clean(value);
        if (cleaned is null)
        {
            return false;
        }

        // Accept both culture-neutral and local-culture decimals. Many exports use "-28.35677", while regional
        // users may type "-28,35677". Keep the Darwin Core output conventional: decimal point.
        return (double.TryParse(cleaned, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)
                || double.TryParse(cleaned, NumberStyles.Float, CultureInfo.CurrentCulture, out parsed))
               && !double.IsNaN(parsed) && !double.IsInfinity(parsed)
               && parsed >= minimum && parsed <= maximum;
    }

    /// <summary>
    /// Used for geological age ranks, where the record holds one value per rank.
    /// </summary>
    private static void AddGeoSciCoreDwcPair(
        DarwinCoreReadinessResult result,
        string earliestTerm,
        string latestTerm,
        string? value,
        string sourceLabel)
    {
        var cleaned = Clean(value);
        if (cleaned is null)
        {
            return;
        }

        // The single recorded value is used as both the earliest and the latest bound.
        Add(result, "Geological Context", earliestTerm, cleaned, sourceLabel);
        Add(result, "Geological Context", latestTerm, cleaned, sourceLabel);
    }

    /// <summary>
    /// Trims the value and drops blanks before handing it to Add, so callers can pass raw field
    /// values.
    /// </summary>
    private static void AddRecommended(DarwinCoreReadinessResult result, string category, string term, string? value, string sourceLabel)
    {
        var cleaned = Clean(value);
        if (cleaned is not null)
        {
            Add(result, category, term, cleaned, sourceLabel);
        }
    }

    /// <summary>
    /// The only writer of the term list. Blank values are dropped. Terms are unique by name,
    /// compared case-insensitively, and category plays no part in the key. On a repeat the existing
    /// entry stays unless the new source label mentions Advanced Georeference or Verbatim /
    /// Original Label; then it is replaced in place, keeping its position.
    /// </summary>
    private static void Add(DarwinCoreReadinessResult result, string category, string term, string? value, string sourceLabel)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        var existingIndex = result.Terms.FindIndex(x => string.Equals(x.Term, term, StringComparison.OrdinalIgnoreCase));

        if (existingIndex >= 0)
        {
            if (sourceLabel.Contains("Advanced Georeference", StringComparison.OrdinalIgnoreCase)
                || sourceLabel.Contains("Verbatim / Original Label", StringComparison.OrdinalIgnoreCase))
            {
                result.Terms[existingIndex] = new DarwinCoreMappedTerm(category, term, value, sourceLabel);
            }

            return;
        }

        result.Terms.Add(new DarwinCoreMappedTerm(category, term, value, sourceLabel));
    }

    private static string? DisplayIdentification(DropdownValue2? value)
    {
        return Clean(value?.Label);
    }

    private static string? Clean(DropdownValue2? value) => Clean(value?.Label);

    /// <summary>
    /// Null, empty and whitespace all become null and anything else is trimmed, so callers can
    /// chain fallbacks with ??.
    /// </summary>
    private static string? Clean(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Prefixes a non-blank value with its label: ('Reason', ' revised ') gives 'Reason: revised';
    /// a blank value gives null.
    /// </summary>
    private static string? CombineLabeled(string label, string? value)
    {
        var cleaned = Clean(value);
        return cleaned is null ? null : $"{label}: {cleaned}";
    }

    /// <summary>
    /// Joins non-blank trimmed parts with '; ' and, unlike JoinDistinctPipe, keeps repeats. Returns
    /// null rather than an empty string when every part is blank.
    /// </summary>
    private static string? CombineDistinct(params string?[] parts)
    {
        var cleaned = parts.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!.Trim()).ToArray();
        return cleaned.Length == 0 ? null : string.Join("; ", cleaned);
    }

    /// <summary>
    /// Joins non-blank trimmed parts with ' | ', dropping later case-insensitive duplicates so the
    /// first spelling is kept; null when nothing remains.
    /// </summary>
    private static string? JoinDistinctPipe(params string?[] parts)
    {
        var cleaned = parts.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        return cleaned.Length == 0 ? null : string.Join(" | ", cleaned);
    }

    /// <summary>
    /// Produces the https doi.org form: an https URL keeps its path and gets the prefix re-cased,
    /// an http URL is upgraded, and a 'doi:' prefix is stripped before the bare DOI is prefixed.
    /// 'doi: 10.1000/xyz' ends as the https form with path '10.1000/xyz', and 'doi:' alone gives
    /// null.
    /// </summary>
    private static string? NormalizeDoiUrl(string? value)
    {
        var cleaned = Clean(value);
        if (cleaned is null)
        {
            return null;
        }

        if (cleaned.StartsWith("https://doi.org/", StringComparison.OrdinalIgnoreCase))
        {
            return "https://doi.org/" + cleaned["https://doi.org/".Length..];
        }

        if (cleaned.StartsWith("http://doi.org/", StringComparison.OrdinalIgnoreCase))
        {
            return "https://doi.org/" + cleaned["http://doi.org/".Length..];
        }

        if (cleaned.StartsWith("doi:", StringComparison.OrdinalIgnoreCase))
        {
            cleaned = cleaned[4..].Trim();
        }

        return string.IsNullOrWhiteSpace(cleaned) ? null : $"https://doi.org/{cleaned}";
    }

    /// <summary>
    /// The three issue helpers differ only in severity; term may be null for general notes.
    /// </summary>
    private static void AddInfo(DarwinCoreReadinessResult result, string? term, string message)
    {
        result.Issues.Add(new DarwinCoreReadinessIssue(DarwinCoreReadinessSeverity.Info, term, message));
    }

    private static void AddWarning(DarwinCoreReadinessResult result, string? term, string message)
    {
        result.Issues.Add(new DarwinCoreReadinessIssue(DarwinCoreReadinessSeverity.Warning, term, message));
    }

    private static void AddError(DarwinCoreReadinessResult result, string? term, string message)
    {
        result.Issues.Add(new DarwinCoreReadinessIssue(DarwinCoreReadinessSeverity.Error, term, message));
    }
}
