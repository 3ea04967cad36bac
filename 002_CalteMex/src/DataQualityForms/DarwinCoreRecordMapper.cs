/*
 * Turns one JSON specimen file into a flat Darwin Core record. The file is parsed once, and each
 * field is looked up through one or more dotted paths: the first non-blank value wins, and
 * collection settings or derived values fill any gaps. A stable anchor identifier comes from the
 * record's unique id, catalog number or file name, and the event, occurrence, geological-context
 * and identification ids are all built from it. Coordinates can be blanked under the withholding
 * publishing mode, and dates and decimals are rewritten in invariant forms. The identification
 * history is built last, from the finished record. A second static class reports that
 * institutional publishing is unavailable.
 */
using System.Globalization;
using System.Text.Json;
using CalteMex.Collections;
using CalteMex.DarwinCore;

namespace DataQualityForms
{
    /// <summary>
    /// Holds no state: every helper takes the parsed root or one entry element and returns strings,
    /// so calls share nothing beyond their arguments.
    /// </summary>
    internal static class DarwinCoreRecordMapper
    {
        /// <summary>
        /// Reads the whole file and parses it; a missing file or invalid JSON throws, and nothing
        /// here catches it. The document is disposed when this method returns, so every value is
        /// copied out as a string first, and the history is read from the JSON before that point.
        /// </summary>
        public static DarwinCoreMappedRecord MapDarwinCoreRecord(string jsonPath, CollectionDefinition collection, SensitiveLocalityPublishingMode publishingMode)
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(jsonPath));
            var root = doc.RootElement;
            var catalogNumber = Get(root, "record_identity.inventory_number", "record_identity.catalog_number", "record_identity.designation");
            var uniqueId = Get(root, "record_identity.unique_id");
            // The key uses the unique id first, then the catalog number, then the bare file name,
            // each prefixed with the collection id so equal values in two collections give
            // different keys. Example: with no unique id and catalog number 'MX-12', the key is
            // '<collection id>|catalog_number|MX-12'. Only the file name is used, not its folder.
            var logicalKey = string.IsNullOrWhiteSpace(uniqueId)
                ? string.IsNullOrWhiteSpace(catalogNumber)
                    ? $"{collection.Id:D}|source_file|{Path.GetFileName(jsonPath)}"
                    : $"{collection.Id:D}|catalog_number|{catalogNumber.Trim()}"
                : $"{collection.Id:D}|unique_id|{uniqueId.Trim()}";
            // The anchor is the record's main identifier; the four ids below only add suffixes,
            // such as anchor + ':event', so they all change whenever the anchor does.
            var anchor = Anchor(uniqueId, logicalKey);
            var eventId = anchor + ":event";
            var occurrenceId = anchor + ":occurrence";
            var geologicalContextId = anchor + ":geological-context";
            // The fallback current row of the identification history reuses this same id.
            var identificationId = anchor + ":identification:current";
            var institutionCode = Get(root,
                "darwin_core.institutionCode",
                "darwin_core.institution_code",
                "catalogue_metadata.institution_code",
                "administration_and_value.catalogue_metadata.institution_code");
            // When the JSON value is blank or missing, the collection's own setting is used,
            // trimmed.
            if (string.IsNullOrWhiteSpace(institutionCode))
            {
                institutionCode = collection.Institution.Trim();
            }

            var collectionCode = Get(root,
                "darwin_core.collectionCode",
                "darwin_core.collection_code",
                "catalogue_metadata.collection_code",
                "administration_and_value.catalogue_metadata.collection_code");
            if (string.IsNullOrWhiteSpace(collectionCode))
            {
                collectionCode = collection.CollectionCode.Trim();
            }

            var collectionId = Get(root,
                "darwin_core.collectionID",
                "darwin_core.collection_id");
            if (string.IsNullOrWhiteSpace(collectionId))
            {
                // With no collection id in the JSON, the collection's Guid becomes a URN:
                // 'urn:uuid:' followed by its lowercase hyphenated form.
                collectionId = "urn:uuid:" + collection.Id.ToString("D");
            }

            var species = Get(root, "taxonomy_and_identification.scientific_classification.species");
            var genus = Get(root, "taxonomy_and_identification.scientific_classification.genus");
            // NameFallback may join genus and species or fall back to a higher rank, so this name
            // can be a family or order rather than a binomial.
            var scientificName = NameFallback(root, species, genus);
            var country = Get(root, "provenance.country");
            var countryCode = Get(root, "provenance.country_code", "provenance.countryCode", "darwin_core.countryCode");
            // With no code given, the 'id' of a provenance.country object is used only if it is
            // exactly two letters. An id of 'mx' gives 'MX'; 'MEX', or a country given as a plain
            // string, gives nothing.
            if (string.IsNullOrWhiteSpace(countryCode))
            {
                var inferredIso2 = GetReferenceId(root, "provenance.country");
                if (inferredIso2.Length == 2 && inferredIso2.All(char.IsLetter))
                {
                    countryCode = inferredIso2.ToUpperInvariant();
                }
            }

            var latitude = Get(root, "provenance.gps_coordinates.latitude");
            var longitude = Get(root, "provenance.gps_coordinates.longitude");
            // Six paths are tried in order, with gps_coordinates.precision_m as the last resort.
            var coordinateUncertainty = Get(
                root,
                "provenance.georeference_metadata.coordinate_uncertainty_m",
                "provenance.georeference_metadata.coordinateUncertaintyInMeters",
                "provenance.georeference_metadata.uncertainty_m",
                "provenance.advanced_georeference_metadata.coordinate_uncertainty_m",
                "provenance.advanced_georeference.coordinate_uncertainty_m",
                "provenance.gps_coordinates.precision_m");
            var informationWithheld = Get(root, "darwin_core.informationWithheld", "darwin_core.information_withheld");
            var dataGeneralizations = Get(root, "darwin_core.dataGeneralizations", "darwin_core.data_generalizations");

            // Withholding acts only when at least one coordinate is present. Latitude, longitude
            // and uncertainty are then all blanked, and a note is appended to each of the two
            // disclosure fields after any text they already hold. A record without coordinates
            // keeps its uncertainty and gets no note.
            if (publishingMode == SensitiveLocalityPublishingMode.WithholdCoordinates
                && (!string.IsNullOrWhiteSpace(latitude) || !string.IsNullOrWhiteSpace(longitude)))
            {
                latitude = string.Empty;
                longitude = string.Empty;
                coordinateUncertainty = string.Empty;
                informationWithheld = AppendCoordinateValue(informationWithheld, "Exact coordinates withheld by the publisher.");
                dataGeneralizations = AppendCoordinateValue(dataGeneralizations, "Decimal latitude and longitude removed from the public package.");
            }
            // The paths cover snake_case and camelCase spellings under three parent names; the
            // first non-blank value wins.
            var typeStatus = Get(
                root,
                "taxonomy_and_identification.type_specimen_information.type_status",
                "taxonomy_and_identification.type_specimen_information.typeStatus",
                "taxonomy_and_identification.type_specimen.type_status",
                "taxonomy_and_identification.type_specimen.typeStatus",
                "taxonomy_and_identification.nomenclatural_type.type_status",
                "taxonomy_and_identification.nomenclatural_type.typeStatus");
            var typeDesignationType = Get(
                root,
                "taxonomy_and_identification.type_specimen_information.type_designation_type",
                "taxonomy_and_identification.type_specimen_information.typeDesignationType",
                "taxonomy_and_identification.type_specimen.type_designation_type",
                "taxonomy_and_identification.type_specimen.typeDesignationType");
            var typeOfType = Get(
                root,
                "taxonomy_and_identification.type_specimen_information.type_of_type",
                "taxonomy_and_identification.type_specimen_information.typeOfType",
                "taxonomy_and_identification.type_specimen.type_of_type",
                "taxonomy_and_identification.type_specimen.typeOfType",
                "taxonomy_and_identification.nomenclatural_type.type_of_type",
                "taxonomy_and_identification.nomenclatural_type.typeOfType");
            // Type-of-type falls back first to the designation type, then to a value read from the
            // type status; 'Holotype of X' gives 'holotype'.
            if (string.IsNullOrWhiteSpace(typeOfType))
            {
                typeOfType = !string.IsNullOrWhiteSpace(typeDesignationType)
                    ? typeDesignationType
                    : InferTypeOfType(typeStatus);
            }

            var typifiedName = Get(
                root,
                "taxonomy_and_identification.type_specimen_information.typified_name",
                "taxonomy_and_identification.type_specimen_information.typifiedName",
                "taxonomy_and_identification.type_specimen.typified_name",
                "taxonomy_and_identification.type_specimen.typifiedName");
            var verbatimIdentification = Get(
                root,
                "provenance.verbatim_original_label.identification",
                "provenance.verbatim_label.identification",
                "taxonomy_and_identification.verbatim_identification",
                "taxonomy_and_identification.verbatimIdentification");
            // When the label has no verbatim identification, the derived scientific name is used
            // instead.
            if (string.IsNullOrWhiteSpace(verbatimIdentification))
            {
                verbatimIdentification = scientificName;
            }
            var originalLabelTranscription = Get(
                root,
                "provenance.verbatim_original_label.label_transcription",
                "provenance.verbatim_original_label.transcription",
                "provenance.verbatim_label.label_transcription",
                "provenance.verbatim_label.transcription",
                "provenance.original_label_transcription");
            var verbatimLocality = Get(
                root,
                "provenance.verbatim_original_label.locality",
                "provenance.verbatim_label.locality",
                "provenance.verbatim_locality");
            // The decimals are normalized after withholding, so blanked coordinates stay empty.
            // VerbatimEventDate ends with the same acquisition date that EventDate normalizes, so
            // it keeps that date exactly as written.
            var mapped = new DarwinCoreMappedRecord
            {
                SourceFile = jsonPath,
                MaterialEntityId = anchor,
                OccurrenceId = occurrenceId,
                EventId = eventId,
                GeologicalContextId = geologicalContextId,
                IdentificationId = identificationId,
                CatalogNumber = catalogNumber,
                CollectionCode = collectionCode,
                InstitutionCode = institutionCode,
                InstitutionId = Get(root, "darwin_core.institutionID", "darwin_core.institution_id"),
                CollectionId = collectionId,
                ScientificName = scientificName,
                VerbatimIdentification = verbatimIdentification,
                Kingdom = Get(root, "taxonomy_and_identification.scientific_classification.kingdom"),
                Phylum = Get(root, "taxonomy_and_identification.scientific_classification.phylum"),
                ClassName = Get(root, "taxonomy_and_identification.scientific_classification.class"),
                Order = Get(root, "taxonomy_and_identification.scientific_classification.order"),
                Family = Get(root, "taxonomy_and_identification.scientific_classification.family"),
                Genus = genus,
                IdentifiedBy = Get(root, "taxonomy_and_identification.scientific_classification.identified_by"),
                DateIdentified = NormalizeDate(Get(root, "taxonomy_and_identification.date_identified", "taxonomy_and_identification.dateIdentified")),
                IdentificationReferences = Get(root, "taxonomy_and_identification.identification_references", "taxonomy_and_identification.identificationReferences"),
                TypeStatus = typeStatus,
                TypeDesignationType = typeDesignationType,
                TypeOfType = typeOfType,
                TypifiedName = typifiedName,
                RecordedBy = Get(root, "provenance.acquisition_details.collector"),
                EventDate = NormalizeDate(Get(root, "provenance.acquisition_details.date")),
                VerbatimEventDate = Get(root, "provenance.verbatim_original_label.event_date", "provenance.verbatim_label.event_date", "provenance.acquisition_details.date"),
                Country = country,
                CountryCode = countryCode,
                StateProvince = Get(root, "provenance.province_state"),
                Locality = Get(root, "provenance.locality"),
                VerbatimLocality = verbatimLocality,
                ElevationMeters = Get(root, "provenance.elevation_m"),
                DecimalLatitude = NormalizeDecimal(latitude),
                DecimalLongitude = NormalizeDecimal(longitude),
                GeodeticDatum = Get(root, "provenance.gps_coordinates.datum"),
                CoordinateUncertaintyMeters = NormalizeDecimal(coordinateUncertainty),
                GeoreferencedBy = Get(root, "provenance.georeference_metadata.georeferenced_by", "provenance.georeference_metadata.georeferencedBy", "provenance.advanced_georeference_metadata.georeferenced_by", "provenance.advanced_georeference.georeferenced_by"),
                GeoreferencedDate = NormalizeDate(Get(root, "provenance.georeference_metadata.georeferenced_date", "provenance.georeference_metadata.georeferencedDate", "provenance.advanced_georeference_metadata.georeferenced_date", "provenance.advanced_georeference.georeferenced_date")),
                GeoreferenceProtocol = Get(root, "provenance.georeference_metadata.method", "provenance.georeference_metadata.protocol", "provenance.advanced_georeference_metadata.method", "provenance.advanced_georeference.method"),
                GeoreferenceSources = Get(root, "provenance.georeference_metadata.source", "provenance.georeference_metadata.sources", "provenance.advanced_georeference_metadata.source", "provenance.advanced_georeference.sources"),
                GeoreferenceRemarks = Get(root, "provenance.georeference_metadata.remarks", "provenance.advanced_georeference_metadata.remarks", "provenance.advanced_georeference.remarks", "provenance.gps_coordinates.note"),
                InformationWithheld = informationWithheld,
                DataGeneralizations = dataGeneralizations,
                Eon = Get(root, "geology_and_context.geological_age.eon"),
                Era = Get(root, "geology_and_context.geological_age.era"),
                Period = Get(root, "geology_and_context.geological_age.period"),
                Epoch = Get(root, "geology_and_context.geological_age.epoch"),
                Stage = Get(root, "geology_and_context.geological_age.stage"),
                Group = Get(root, "geology_and_context.lithostratigraphy.group"),
                Formation = Get(root, "geology_and_context.lithostratigraphy.formation"),
                Member = Get(root, "geology_and_context.lithostratigraphy.member"),
                Bed = Get(root, "geology_and_context.lithostratigraphy.bed"),
                OriginalLabelTranscription = originalLabelTranscription
            };
            // Runs only after the record is complete, because the fallback current identification
            // copies its taxonomy fields and IdentificationId.
            mapped.IdentificationHistory = BuildIdentificationHistory(root, anchor, mapped);
            return mapped;
        }

        /// <summary>
        /// Returns the numbered rows read from the JSON, plus one extra current row when none of
        /// them is flagged current, so the list is never empty.
        /// </summary>
        private static List<DarwinCoreIdentificationRow> BuildIdentificationHistory(
            JsonElement root,
            string anchor,
            DarwinCoreMappedRecord fallbackCurrent)
        {
            // The || stops at the first path that exists, even when it is not an array. A
            // non-array there yields no rows from the JSON, and the later paths are not tried.
            var hasHistoryArray =
                TryGetElement(root, "taxonomy_and_identification.identification_history.entries", out var historyEntries) ||
                TryGetElement(root, "taxonomy_and_identification.identification_history", out historyEntries) ||
                TryGetElement(root, "taxonomy_and_identification.identifications", out historyEntries);

            var rows = new List<DarwinCoreIdentificationRow>();

            if (hasHistoryArray && historyEntries.ValueKind == JsonValueKind.Array)
            {
                var index = 0;
                foreach (var entry in historyEntries.EnumerateArray())
                {
                    // Non-object entries and entries without a name are skipped without using up a
                    // number.
                    if (entry.ValueKind != JsonValueKind.Object)
                        continue;

                    var scientificName = Get(
                        entry,
                        "scientific_name",
                        "scientificName",
                        "identification",
                        "taxon",
                        "name");

                    if (string.IsNullOrWhiteSpace(scientificName))
                        continue;

                    // Every entry flagged true is kept as current, so more than one row may be
                    // current.
                    var isCurrent = GetBoolean(entry, "accepted", "current", "is_current", "isCurrent");

                    // Numbers count only the kept rows, so ids run ':identification:1', ':2' and
                    // so on without gaps. The fallback row uses ':identification:current' and
                    // cannot collide with them.
                    rows.Add(new DarwinCoreIdentificationRow
                    {
                        IdentificationId = anchor + ":identification:" + (++index).ToString(CultureInfo.InvariantCulture),
                        ScientificName = scientificName,
                        IdentifiedBy = Get(entry, "identified_by", "identifiedBy", "determiner"),
                        DateIdentified = NormalizeDate(Get(entry, "date_identified", "dateIdentified", "date")),
                        References = Get(entry, "identification_references", "identificationReferences", "references", "reference"),
                        TypeStatus = Get(entry, "type_status", "typeStatus"),
                        TypeDesignationType = Get(
                            entry,
                            "type_designation_type",
                            "typeDesignationType"),
                        IsCurrent = isCurrent
                    });
                }
            }

            // When no row is marked current, add one current-identification row
            // built from the normal mapped taxonomy fields.
            if (rows.Count == 0 || !rows.Any(row => row.IsCurrent))
            {
                // When the entries exist but none is flagged, they are all kept and this row
                // follows them.
                rows.Add(new DarwinCoreIdentificationRow
                {
                    IdentificationId = fallbackCurrent.IdentificationId,
                    ScientificName = fallbackCurrent.ScientificName,
                    IdentifiedBy = fallbackCurrent.IdentifiedBy,
                    DateIdentified = fallbackCurrent.DateIdentified,
                    References = fallbackCurrent.IdentificationReferences,
                    TypeStatus = fallbackCurrent.TypeStatus,
                    TypeDesignationType = fallbackCurrent.TypeDesignationType,
                    IsCurrent = true
                });
            }

            return rows;
        }

        /// <summary>
        /// Chooses the scientific name: an explicit current identification wins, then the species,
        /// otherwise the most specific rank present from genus up to kingdom, or empty.
        /// </summary>
        private static string NameFallback(JsonElement root, string species, string genus)
        {
            var currentName = Get(
                root,
                "taxonomy_and_identification.current_identification.scientific_name",
                "taxonomy_and_identification.current_identification.scientificName");
            if (!string.IsNullOrWhiteSpace(currentName))
            {
                return currentName;
            }

            if (!string.IsNullOrWhiteSpace(species))
            {
                // A one-word species that differs from the genus is treated as an epithet and
                // joined to it: genus 'Ammonites' with species 'planorbis' gives 'Ammonites
                // planorbis'. A species already containing a space is returned unchanged.
                if (!string.IsNullOrWhiteSpace(genus)
                    && !species.StartsWith(genus + " ", StringComparison.OrdinalIgnoreCase)
                    && !species.Equals(genus, StringComparison.OrdinalIgnoreCase)
                    && !species.Contains(' '))
                {
                    return genus + " " + species;
                }

                return species;
            }

            // With no species, a family of 'Ammonitidae' and no genus, the result is
            // 'Ammonitidae'. The ?? covers the case where every rank is blank, because
            // FirstOrDefault then yields null.
            return new[]
            {
                genus,
                Get(root, "taxonomy_and_identification.scientific_classification.family"),
                Get(root, "taxonomy_and_identification.scientific_classification.order"),
                Get(root, "taxonomy_and_identification.scientific_classification.class"),
                Get(root, "taxonomy_and_identification.scientific_classification.phylum"),
                Get(root, "taxonomy_and_identification.scientific_classification.kingdom")
            }.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
        }

        /// <summary>
        /// Maps a type status to a lowercase type word. A listed word must match the whole status
        /// or its first word, checked in list order, so 'Paralectotype' is not taken for
        /// 'paratype'.
        /// </summary>
        private static string InferTypeOfType(string typeStatus)
        {
            if (string.IsNullOrWhiteSpace(typeStatus))
            {
                return string.Empty;
            }

            var clean = typeStatus.Trim();
            string[] preferredOrder =
            [
                "holotype", "isotype", "lectotype", "neotype", "syntype", "paratype",
                "paralectotype", "allotype", "hapantotype", "epitype", "topotype"
            ];

            foreach (var value in preferredOrder)
            {
                if (clean.Equals(value, StringComparison.OrdinalIgnoreCase)
                    || clean.StartsWith(value + " ", StringComparison.OrdinalIgnoreCase)
                    || clean.StartsWith(value + " of ", StringComparison.OrdinalIgnoreCase))
                {
                    return value;
                }
            }

            // An unlisted single word comes back lowercased, so 'Cotype' gives 'cotype'; unlisted
            // text containing spaces gives empty.
            return clean.Contains(' ') ? string.Empty : clean.ToLowerInvariant();
        }

        /// <summary>
        /// An absolute-URI unique id is used unchanged, and a Guid is rewritten as a URN. Anything
        /// else, including an empty id, becomes a Guid hashed from the logical key, so the same key
        /// gives the same anchor on every run.
        /// </summary>
        private static string Anchor(string uniqueId, string fallback)
        {
            if (Uri.TryCreate(uniqueId, UriKind.Absolute, out _))
            {
                return uniqueId.Trim();
            }

            if (Guid.TryParse(uniqueId, out var guid))
            {
                return "urn:uuid:" + guid.ToString("D");
            }

            // The first 16 bytes of the SHA-256 digest of the UTF-8 key form the Guid. The masks
            // below set fixed bit patterns in bytes 6 and 8 before the conversion.
            var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(fallback)).Take(16).ToArray();
            bytes[6] = (byte)((bytes[6] & 0x0F) | 0x50);
            bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
            return "urn:uuid:" + new Guid(bytes).ToString("D");
        }

        /// <summary>
        /// Tries the paths in order and returns the first non-blank text, trimmed. A path that
        /// exists but holds blank text, null or an unlabelled object falls through to the next
        /// path. If every path fails, the result is empty, never null.
        /// </summary>
        private static string Get(JsonElement root, params string[] paths)
        {
            foreach (var path in paths)
            {
                if (TryGetElement(root, path, out var element))
                {
                    var value = Text(element);
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value.Trim();
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Only an object with an id property yields a value; a string, or an object without id,
        /// gives empty.
        /// </summary>
        private static string GetReferenceId(JsonElement root, string path)
        {
            if (!TryGetElement(root, path, out var element) || element.ValueKind != JsonValueKind.Object)
            {
                return string.Empty;
            }

            return element.TryGetProperty("id", out var id) ? Text(id).Trim() : string.Empty;
        }

        /// <summary>
        /// Each name may be a dotted path. A JSON true or false decides at once, and a string such
        /// as 'True' is parsed. Anything else, such as the number 1 or 'yes', moves on to the next
        /// name, and if no name matches the result is false.
        /// </summary>
        private static bool GetBoolean(JsonElement root, params string[] names)
        {
            foreach (var name in names)
            {
                if (!TryGetElement(root, name, out var element))
                {
                    continue;
                }

                if (element.ValueKind == JsonValueKind.True)
                {
                    return true;
                }

                if (element.ValueKind == JsonValueKind.False)
                {
                    return false;
                }

                if (bool.TryParse(Text(element), out var parsed))
                {
                    return parsed;
                }
            }

            return false;
        }

        /// <summary>
        /// Follows one property per dot-separated segment and fails as soon as a step is not an
        /// object or lacks that property. Empty segments are dropped, so 'a..b' reads like 'a.b',
        /// and an empty path returns the root itself. A property name that contains a dot cannot be
        /// reached.
        /// </summary>
        private static bool TryGetElement(JsonElement root, string path, out JsonElement current)
        {
            current = root;
            foreach (var part in path.Split('.', StringSplitOptions.RemoveEmptyEntries))
            {
                if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(part, out var next))
                {
                    return false;
                }

                current = next;
            }

            return true;
        }

        /// <summary>
        /// Numbers keep their raw JSON text, so 1.50 stays '1.50'. An object gives its label, or
        /// its name when it has no label; a label that exists is used even if it is blank. Arrays
        /// join their non-blank items with ' | ', and null or any other object gives empty.
        /// </summary>
        private static string Text(JsonElement element)
        {
            return element.ValueKind switch
            {
                JsonValueKind.String => element.GetString() ?? string.Empty,
                JsonValueKind.Number => element.GetRawText(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                JsonValueKind.Object when element.TryGetProperty("label", out var label) => Text(label),
                JsonValueKind.Object when element.TryGetProperty("name", out var name) => Text(name),
                JsonValueKind.Array => string.Join(" | ", element.EnumerateArray().Select(Text).Where(value => !string.IsNullOrWhiteSpace(value))),
                _ => string.Empty
            };
        }

        /// <summary>
        /// Returns 'yyyy-MM' for a year and month, 'yyyy-MM-dd' for a full date, or the trimmed
        /// text when nothing parses, as with 'spring 1998'.
        /// </summary>
        private static string NormalizeDate(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            value = value.Trim();
            // A year and month without a day keeps its month precision, e.g. "2020-05".
            if (DateTime.TryParseExact(value, new[] { "yyyy-MM", "yyyy/MM", "MMMM yyyy", "MMM yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var yearMonth))
            {
                // Only exact formats match here: '2020-05-03' fails and goes on to the full-date
                // checks, while 'May 2020' gives '2020-05'.
                return yearMonth.ToString("yyyy-MM", CultureInfo.InvariantCulture);
            }

            // An ISO date reads the same in every culture and calendar. Other text is read in the
            // current culture before the invariant one, so under en-GB "03/04/2020" gives
            // "2020-04-03", as "25/12/2020" gives "2020-12-25".
            if (DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var isoDate))
            {
                return isoDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }

            // DateOnly rejects text that carries a time of day, so such values fall to the
            // DateTimeOffset step. That step keeps the date as written in its own offset:
            // '2020-05-03T23:30:00-05:00' gives '2020-05-03'.
            if (DateOnly.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out var date)
                || DateOnly.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date))
            {
                return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }

            if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var dateTimeOffset))
            {
                return dateTimeOffset.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }

            // The last attempt, in the current culture, for text that every earlier step rejected.
            if (DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out var dateTime))
            {
                return dateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }

            return value;
        }

        /// <summary>
        /// A comma is read as the decimal point before the invariant parse, so '19,4326' gives
        /// '19.4326'. Up to eight decimals are kept, rounded, with trailing zeros dropped:
        /// '-99.133200' gives '-99.1332'. Text that still fails to parse, such as '1,234.5', comes
        /// back trimmed.
        /// </summary>
        private static string NormalizeDecimal(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            if (!double.TryParse(value.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            {
                return value.Trim();
            }

            return number.ToString("0.########", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Joins with ' | ', the same separator Text uses for arrays. When one side is blank, the
        /// other side is returned as it is, without trimming.
        /// </summary>
        private static string AppendCoordinateValue(string existing, string addition)
        {
            if (string.IsNullOrWhiteSpace(existing))
            {
                return addition;
            }

            if (string.IsNullOrWhiteSpace(addition))
            {
                return existing;
            }

            return existing.Trim() + " | " + addition.Trim();
        }
    }
}

namespace CalteMex.DarwinCore
{
    /// <summary>
    /// A feature gate for institutional publishing: IsAvailable always returns false and sets
    /// reason to a fixed message.
    /// </summary>
    public static class InstitutionalPublishingFeature
    {
        public static bool IsAvailable(out string reason)
        {
            reason = "Institutional publishing is not included in CalteMex FREE.";
            return false;
        }
    }
}
