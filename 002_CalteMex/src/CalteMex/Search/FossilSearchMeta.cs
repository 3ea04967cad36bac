/*
 * Reads one fossil record's JSON text once and flattens it into an immutable FossilSearchMeta
 * whose string, number, date and flag properties can be searched or indexed. FromJson reads fixed
 * property paths through the static helpers. GetTextAtPath and GetAgeAtPath step into objects by
 * case-insensitive name. On arrays they pick the item flagged is_default, or else the first item
 * that has the next field. Missing data becomes an empty string or null rather than an exception,
 * and many fields fall back to other paths in a fixed order. The helpers share no state; only
 * HasImageFile reaches outside the JSON, to the file system.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace CalteMex.Search
{
    /// <summary>
    /// Immutable, indexable metadata snapshot for a single fossil record.
    /// </summary>
    public sealed class FossilSearchMeta
    {
        /// <summary>
        /// Set to the fullPath given to FromJson and required, so every instance carries it; the
        /// string properties below default to empty so unset values read as "" rather than null.
        /// </summary>
        public required string Path { init; get; }

        /// <summary>From record_identity.unique_id (null when missing or not a valid Guid).</summary>
        public Guid? UniqueId { init; get; }

        public string Inventory { init; get; } = "";
        public string ReferenceNo { init; get; } = "";
        public string Taxon { init; get; } = "";
        public string GeologyProfile { init; get; } = "";
        public string Phylum { init; get; } = "";
        public string Continent { init; get; } = "";
        public string Country { init; get; } = "";
        public string StateProvince { init; get; } = "";
        public string CountyParish { init; get; } = "";
        public string Locality { init; get; } = "";
        public string Period { init; get; } = "";
        public string Epoch { init; get; } = "";
        public string Stage { init; get; } = "";
        public string RegionalStage { init; get; } = "";
        /// <summary>
        /// Midpoint of age_minimum and age_maximum when both parse (66 and 72 give 69); otherwise
        /// the number parsed from estimated_absolute_age; null when neither yields a number.
        /// </summary>
        public double? AgeMa { init; get; }
        public string Group { init; get; } = "";
        public string Formation { init; get; } = "";
        public string Member { init; get; } = "";
        public string Bed { init; get; } = "";
        public string Paleoenvironment { init; get; } = "";
        public string Lithology { init; get; } = "";
        public string Site { init; get; } = "";
        public string AestheticAppeal { init; get; } = "";
        /// <summary>
        /// Both hold distinct names joined with "; ", compared case-insensitively, keeping the
        /// first spelling seen.
        /// </summary>
        public string ExhibitionNames { init; get; } = "";
        public string SecondaryFossils { init; get; } = "";
        public string AcquisitionDateText { init; get; } = "";
        /// <summary>
        /// Inclusive range produced by TryParseDateRange from AcquisitionDateText; both stay null
        /// when the text does not parse, while the raw text is still kept.
        /// </summary>
        public DateTime? AcquisitionDateStart { init; get; }
        public DateTime? AcquisitionDateEnd { init; get; }

        // Location Tracking
        public string HomeLocation { init; get; } = "";
        /// <summary>
        /// Holds the rewritten text for in-transit and unknown records, not the raw snapshot, and
        /// LocationStatus holds the display label chosen in FromJson.
        /// </summary>
        public string CurrentLocation { init; get; } = "";
        public string LocationStatus { init; get; } = "";
        public string LocationScope { init; get; } = "";
        public string ActiveLoanId { init; get; } = "";
        public string ExpectedReturnDateText { init; get; } = "";

        /// <summary>
        /// Computed from the file system when the record is extracted, so it reflects the disk at
        /// that moment.
        /// </summary>
        public bool HasImage { init; get; }

        // ---------------------------------------------------------------
        // Extraction — single parse, all fields
        // ---------------------------------------------------------------

        public static FossilSearchMeta FromJson(string fullPath, string json)
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            // The document is disposed when FromJson returns, so every value is copied out as a
            // string, double, Guid or bool and no JsonElement is kept in the result.
            JsonElement root = doc.RootElement;

            // UniqueId
            Guid? uid = null;
            string uidStr = GetTextAtPath(root, "record_identity", "unique_id");
            // A missing id comes back as "", which fails TryParse and leaves UniqueId null.
            if (Guid.TryParse(uidStr, out Guid gid)) uid = gid;

            // Taxon: all available ranks joined (species first), falling back to the designation
            string inv = GetTextAtPath(root, "record_identity", "inventory_number");
            string desig = GetTextAtPath(root, "record_identity", "designation");
            string geologyProfile = GetTextAtPath(root, "record_identity", "geology_profile").Trim();
            string legacyRef = GetTextAtPath(root, "source_and_assets", "source", "primary_id");
            string refFile = GetTextAtPath(root, "source_and_assets", "source", "file_name");
            // Prefers the legacy primary_id and falls back to the source file name only when that
            // is blank.
            string reference = !string.IsNullOrWhiteSpace(legacyRef) ? legacyRef : refFile;
            string kingdom = GetTextAtPath(root, "taxonomy_and_identification", "scientific_classification", "kingdom");
            string phylum = GetTextAtPath(root, "taxonomy_and_identification", "scientific_classification", "phylum");
            string @class = GetTextAtPath(root, "taxonomy_and_identification", "scientific_classification", "class");
            string order = GetTextAtPath(root, "taxonomy_and_identification", "scientific_classification", "order");
            string family = GetTextAtPath(root, "taxonomy_and_identification", "scientific_classification", "family");
            string genus = GetTextAtPath(root, "taxonomy_and_identification", "scientific_classification", "genus");
            string species = GetTextAtPath(root, "taxonomy_and_identification", "scientific_classification", "species");
            string common = GetTextAtPath(root, "taxonomy_and_identification", "scientific_classification", "common_name");
            string additionalTaxa = GetAdditionalTaxonomicAssignments(root);
            // Ranks are joined species first, down to kingdom, then common name and extra
            // assignments, skipping blanks; e.g. species "rex" and genus "Tyrannosaurus" alone
            // give "rex Tyrannosaurus". The designation is used only when every part is blank.
            string taxon = JoinTaxonRanks(species, genus, family, order, @class, phylum, kingdom, common, additionalTaxa);
            if (string.IsNullOrWhiteSpace(taxon)) taxon = desig;

            string continent = NormalizeSpaces(GetTextAtPath(root, "provenance", "continent"));
            string country = NormalizeSpaces(GetTextAtPath(root, "provenance", "country"));
            string stateProvince = NormalizeSpaces(GetTextAtPath(root, "provenance", "province_state"));
            string countyParish = NormalizeSpaces(GetTextAtPath(root, "provenance", "region"));
            string locality = NormalizeSpaces(GetTextAtPath(root, "provenance", "locality"));
            // The lookup knows only a short list of countries, so any other country leaves the
            // continent empty.
            if (string.IsNullOrWhiteSpace(continent)) continent = GetContinentForCountry(country);
            // Locality and region fall back to the lithostratigraphy block only when the
            // provenance value is blank.
            if (string.IsNullOrWhiteSpace(locality)) locality = NormalizeSpaces(GetTextAtPath(root, "geology_and_context", "lithostratigraphy", "locality"));
            if (string.IsNullOrWhiteSpace(countyParish)) countyParish = NormalizeSpaces(GetTextAtPath(root, "geology_and_context", "lithostratigraphy", "region"));
            // Example: region "Drumheller, Alberta, Canada" with blank country and state gives
            // country "Canada" and state "Alberta"; CountyParish keeps the full text. The
            // continent lookup is repeated because the earlier one ran with an empty country.
            if (string.IsNullOrWhiteSpace(country) && string.IsNullOrWhiteSpace(stateProvince) && !string.IsNullOrWhiteSpace(countyParish))
            {
                // Backward compatibility for legacy files where country/state may only exist in region text.
                string[] parts = countyParish.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
                if (parts.Length >= 1) country = parts[^1];
                if (parts.Length >= 2) stateProvince = parts[^2];
                if (string.IsNullOrWhiteSpace(continent)) continent = GetContinentForCountry(country);
            }

            // Geological age: all four ICS levels
            string period = GetTextAtPath(root, "geology_and_context", "geological_age", "period");
            string epoch = GetTextAtPath(root, "geology_and_context", "geological_age", "epoch");
            string stage = GetTextAtPath(root, "geology_and_context", "geological_age", "stage");
            string regionalStage = GetTextAtPath(root, "geology_and_context", "geological_age", "regional_stage");
            // Fallbacks used only when the geological_age values are blank; the lookup ignores
            // case, so "geological_Epoch" also matches "geological_epoch".
            if (string.IsNullOrWhiteSpace(period)) period = GetTextAtPath(root, "geology_and_context", "lithostratigraphy", "geological_period");
            if (string.IsNullOrWhiteSpace(epoch)) epoch = GetTextAtPath(root, "geology_and_context", "lithostratigraphy", "geological_Epoch");
            double? ageMa = null;
            double? ageMin = GetAgeAtPath(root, "geology_and_context", "geological_age", "age_minimum");
            double? ageMax = GetAgeAtPath(root, "geology_and_context", "geological_age", "age_maximum");
            // Both bounds are needed for the midpoint; with only one present the estimated text is
            // parsed instead, e.g. "~150 Ma" gives 150.
            if (ageMin.HasValue && ageMax.HasValue) ageMa = (ageMin.Value + ageMax.Value) / 2d;
            else ageMa = ParseAgeMa(GetTextAtPath(root, "geology_and_context", "geological_age", "estimated_absolute_age"));

            string group = GetTextAtPath(root, "geology_and_context", "lithostratigraphy", "group");
            string formation = GetTextAtPath(root, "geology_and_context", "lithostratigraphy", "formation");
            string member = GetTextAtPath(root, "geology_and_context", "lithostratigraphy", "member");
            string bed = GetTextAtPath(root, "geology_and_context", "lithostratigraphy", "bed");
            string paleoenvironment = GetTextAtPath(root, "geology_and_context", "lithostratigraphy", "depositional_environment");
            string lithology = GetTextAtPath(root, "geology_and_context", "observed_lithology", "lithology");
            // Falls back to the free-text description when no lithology term is given.
            if (string.IsNullOrWhiteSpace(lithology)) lithology = GetTextAtPath(root, "geology_and_context", "observed_lithology", "description");
            if (string.IsNullOrWhiteSpace(lithology)) lithology = GetTextAtPath(root, "geology_and_context", "observed_lithology", "Description");

            string acquisitionDate = GetTextAtPath(root, "administration_and_value", "acquisition", "date");
            // The administration date wins; the provenance acquisition date is read only when it
            // is blank.
            if (string.IsNullOrWhiteSpace(acquisitionDate))
                acquisitionDate = GetTextAtPath(root, "provenance", "acquisition_details", "date");
            DateTime? acquisitionStart = null;
            DateTime? acquisitionEnd = null;
            if (TryParseDateRange(acquisitionDate, out DateTime parsedStart, out DateTime parsedEnd))
            {
                acquisitionStart = parsedStart;
                acquisitionEnd = parsedEnd;
            }

            // A site code decoded from the file name takes precedence over the provenance site
            // name.
            string site = NormalizeSpaces(GetTextAtPath(root, "ai_extensions", "decoded_filename_fields", "SiteCode"));
            if (string.IsNullOrWhiteSpace(site)) site = NormalizeSpaces(GetTextAtPath(root, "provenance", "site_reference", "site_name"));
            string aestheticAppeal = NormalizeSpaces(GetTextAtPath(root, "administration_and_value", "museum_exhibition_value", "aesthetic_appeal"));
            string exhibitionNames = GetExhibitTitles(root);
            string secondaryFossils = GetSecondaryFossilNames(root);
            bool hasImage = HasImageFile(root);

            // Location Tracking
            string homeLoc = GetTextAtPath(root, "location_tracking", "home_location_path_snapshot");
            string currentLoc = GetTextAtPath(root, "location_tracking", "current_location_path_snapshot");
            string locStatus = GetTextAtPath(root, "location_tracking", "status");
            string destLoc = GetTextAtPath(root, "location_tracking", "intended_destination_path_snapshot");
            // These status tests ignore case, but the label switch below matches exact casing
            // only, so other casings keep their raw text as LocationStatus.
            if (string.Equals(locStatus, "InTransit", StringComparison.OrdinalIgnoreCase))
            {
                // Example: destination "Gallery 2" gives "In Transit → Gallery 2"; with no
                // destination it is just "In Transit".
                currentLoc = string.IsNullOrWhiteSpace(destLoc) ? "In Transit" : $"In Transit → {destLoc}";
            }
            else if (string.Equals(locStatus, "Unknown", StringComparison.OrdinalIgnoreCase))
            {
                currentLoc = "Location Unknown";
            }
            
            string loanId = GetTextAtPath(root, "location_tracking", "active_loan_id");
            // Any active loan id forces "External" whatever the status. Otherwise the scope is
            // "Internal" whenever CurrentLocation is non-empty, which includes the rewritten
            // in-transit and unknown text. It is "" only when no location is known.
            string locScope = string.Equals(locStatus, "External", StringComparison.OrdinalIgnoreCase) || !string.IsNullOrWhiteSpace(loanId)
                ? "External" 
                : (string.IsNullOrWhiteSpace(currentLoc) ? "" : "Internal");
            
            // Runs after the scope and transit checks because those compare the raw status values;
            // values not listed, such as "External", pass through unchanged.
            string friendlyStatus = locStatus switch
            {
                "AtHomeLocation" => "At home location",
                "LocatedElsewhere" => "Located elsewhere",
                "InTransit" => "In transit",
                "Unknown" => "Location unknown",
                _ => locStatus
            };
            locStatus = friendlyStatus;

            string expRet = GetTextAtPath(root, "location_tracking", "expected_return_date");

            return new FossilSearchMeta
            {
                Path = fullPath,
                UniqueId = uid,
                Inventory = inv,
                ReferenceNo = reference,
                Taxon = taxon,
                GeologyProfile = geologyProfile,
                Phylum = phylum,
                Continent = continent,
                Country = country,
                StateProvince = stateProvince,
                CountyParish = countyParish,
                Locality = locality,
                Period = period,
                Epoch = epoch,
                Stage = stage,
                RegionalStage = regionalStage,
                AgeMa = ageMa,
                Group = group,
                Formation = formation,
                Member = member,
                Bed = bed,
                Paleoenvironment = paleoenvironment,
                Lithology = lithology,
                Site = site,
                AestheticAppeal = aestheticAppeal,
                ExhibitionNames = exhibitionNames,
                SecondaryFossils = secondaryFossils,
                AcquisitionDateText = acquisitionDate,
                AcquisitionDateStart = acquisitionStart,
                AcquisitionDateEnd = acquisitionEnd,
                HomeLocation = homeLoc,
                CurrentLocation = currentLoc,
                LocationStatus = locStatus,
                LocationScope = locScope,
                ActiveLoanId = loanId,
                ExpectedReturnDateText = expRet,
                HasImage = hasImage
            };
        }

        // ---------------------------------------------------------------
        // Helpers
        // ---------------------------------------------------------------

        internal static bool TryGetProperty(JsonElement root, string name, out JsonElement value)
        {
            // Linear, case-insensitive scan that returns the first matching property. A non-object
            // element simply yields false and a default value, so callers can probe any element
            // kind without checking it first.
            if (root.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty p in root.EnumerateObject())
                {
                    if (!string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
                    value = p.Value;
                    return true;
                }
            }

            value = default;
            return false;
        }

        /// <summary>
        /// Integers are printed through Int64 so 12 stays "12". Other numbers use invariant
        /// formatting. An object yields the text of its Label property, read recursively, so
        /// {"Label":"Jurassic"} gives "Jurassic". Arrays, null and missing values give "".
        /// </summary>
        internal static string GetText(JsonElement v)
        {
            switch (v.ValueKind)
            {
                case JsonValueKind.String:
                    return v.GetString() ?? "";
                case JsonValueKind.Number:
                    if (v.TryGetInt64(out long l)) return l.ToString(CultureInfo.InvariantCulture);
                    if (v.TryGetDouble(out double d)) return d.ToString(CultureInfo.InvariantCulture);
                    return "";
                case JsonValueKind.True:
                    return "true";
                case JsonValueKind.False:
                    return "false";
                case JsonValueKind.Object:
                    return TryGetProperty(v, "Label", out JsonElement labelElt) ? GetText(labelElt) : "";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Returns the field from the first object item whose is_default is JSON true, otherwise
        /// the field from the first object item that has it. Example:
        /// [{"name":"A"},{"name":"B","is_default":true}] gives B. Items lacking the field are
        /// skipped even if flagged default, and a string "true" does not count.
        /// </summary>
        internal static bool TryGetDefaultItem(JsonElement array, string field, out JsonElement value)
        {
            value = default;
            JsonElement fallback = default;
            bool hasFallback = false;

            foreach (JsonElement item in array.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                if (!TryGetProperty(item, field, out JsonElement fieldValue)) continue;

                if (!hasFallback)
                {
                    fallback = fieldValue;
                    hasFallback = true;
                }

                if (TryGetProperty(item, "is_default", out JsonElement isDefault) && isDefault.ValueKind == JsonValueKind.True)
                {
                    value = fieldValue;
                    return true;
                }
            }

            if (hasFallback)
            {
                value = fallback;
                return true;
            }

            return false;
        }

        /// <summary>
        /// When the current element is an array, the next segment names the field read from its
        /// default item and is used up by that step. Any missing step or non-object returns ""
        /// instead of throwing.
        /// </summary>
        internal static string GetTextAtPath(JsonElement root, params string[] path)
        {
            JsonElement cur = root;
            foreach (string seg in path)
            {
                if (cur.ValueKind == JsonValueKind.Array)
                {
                    // TryGetDefaultItem writes straight into cur, so the walk continues from the
                    // selected field value.
                    if (!TryGetDefaultItem(cur, seg, out cur)) return "";
                    continue;
                }

                if (cur.ValueKind != JsonValueKind.Object) return "";
                if (!TryGetProperty(cur, seg, out cur)) return "";
            }
            return GetText(cur);
        }

        /// <summary>
        /// Walks the path the same way as GetTextAtPath but yields a double or null. JSON numbers
        /// are used directly. Text is tried first in invariant format, then in the current culture
        /// with NumberStyles.Any, so text such as "66,5" can give different results on different
        /// machines.
        /// </summary>
        internal static double? GetAgeAtPath(JsonElement root, params string[] path)
        {
            JsonElement cur = root;
            foreach (string seg in path)
            {
                if (cur.ValueKind == JsonValueKind.Array)
                {
                    if (!TryGetDefaultItem(cur, seg, out cur)) return null;
                    continue;
                }

                if (cur.ValueKind != JsonValueKind.Object) return null;
                if (!TryGetProperty(cur, seg, out cur)) return null;
            }

            if (cur.ValueKind == JsonValueKind.Number && cur.TryGetDouble(out double dbl))
                return dbl;

            string s = GetText(cur);
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                return d;
            if (double.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out double d2))
                return d2;

            return null;
        }

        /// <summary>
        /// secondary_fossils may be a bare array or an object holding an "items" array. String
        /// entries are used as is. For an object entry, the first non-blank of name_or_description,
        /// name, description and taxon is taken.
        /// </summary>
        internal static string GetSecondaryFossilNames(JsonElement root)
        {
            if (!TryGetProperty(root, "secondary_fossils", out JsonElement sec))
                return "";

            JsonElement items = sec;
            if (sec.ValueKind == JsonValueKind.Object && TryGetProperty(sec, "items", out JsonElement arrayProp))
                items = arrayProp;

            if (items.ValueKind != JsonValueKind.Array)
                return "";

            List<string> names = new List<string>();
            foreach (JsonElement item in items.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String)
                {
                    string text = GetText(item).Trim();
                    if (text.Length > 0) names.Add(text);
                    continue;
                }

                if (item.ValueKind != JsonValueKind.Object) continue;

                string label = "";
                foreach (string field in new[] { "name_or_description", "name", "description", "taxon" })
                {
                    if (!TryGetProperty(item, field, out JsonElement value)) continue;
                    label = GetText(value).Trim();
                    // Breaks only on a non-empty label, so an empty "name" still lets
                    // "description" or "taxon" be tried.
                    if (label.Length > 0) break;
                }

                if (label.Length > 0)
                    names.Add(label);
            }

            // Duplicates differing only in case collapse to the first spelling, e.g. "Ammonite;
            // ammonite" becomes "Ammonite".
            return string.Join("; ", names.Distinct(StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Only object entries of a public_exhibit array with a non-blank title count; any other
        /// shape returns "".
        /// </summary>
        internal static string GetExhibitTitles(JsonElement root)
        {
            if (!TryGetProperty(root, "public_exhibit", out JsonElement exhibit))
                return "";

            if (exhibit.ValueKind != JsonValueKind.Array)
                return "";

            List<string> names = new List<string>();
            foreach (JsonElement item in exhibit.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                if (!TryGetProperty(item, "title", out JsonElement value)) continue;

                string text = GetText(value).Trim();
                if (text.Length > 0) names.Add(text);
            }

            return string.Join("; ", names.Distinct(StringComparer.OrdinalIgnoreCase));
        }

        internal static string NormalizeSpaces(string value)
        {
            string text = (value ?? string.Empty).Trim();
            if (text.Length == 0) return string.Empty;
            // A null separator array splits on any whitespace, so "  Red   Deer\tRiver " becomes
            // "Red Deer River".
            return string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Turns partial dates into inclusive ranges. The checks run in order: year only, then year
        /// and month, then full dates, then a current-culture parse.
        /// </summary>
        internal static bool TryParseDateRange(string? value, out DateTime start, out DateTime end)
        {
            start = default;
            end = default;

            string raw = (value ?? string.Empty).Trim();
            if (raw.Length == 0) return false;

            if (DateTime.TryParseExact(raw, "yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime yearOnly))
            {
                // A bare year such as "1998" covers 1998-01-01 through 1998-12-31.
                start = new DateTime(yearOnly.Year, 1, 1);
                end = new DateTime(yearOnly.Year, 12, 31);
                return true;
            }

            if (DateTime.TryParseExact(raw, ["yyyy-MM", "yyyy/MM"], CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime yearMonth))
            {
                start = new DateTime(yearMonth.Year, yearMonth.Month, 1);
                // One month forward minus a day gives the month's last day, so "2020-02" ends on
                // 2020-02-29.
                end = start.AddMonths(1).AddDays(-1);
                return true;
            }

            // Month-first formats are listed before day-first ones, so "03/04/2020" reads as March
            // 4, while "13/04/2020" fails month-first and reads as April 13.
            string[] exactFormats =
            [
                "yyyy-MM-dd", "yyyy/MM/dd",
                "MM/dd/yyyy", "dd/MM/yyyy",
                "yyyy-M-d", "yyyy/M/d", "M/d/yyyy", "d/M/yyyy"
            ];

            if (DateTime.TryParseExact(raw, exactFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out DateTime exactDate)
                || DateTime.TryParse(raw, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out exactDate))
            {
                // Any time of day is dropped, so a full date gives a one-day range.
                start = exactDate.Date;
                end = exactDate.Date;
                return true;
            }

            return false;
        }

        internal static double? ParseAgeMa(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            // Strips a "Ma" unit in any case and "~" markers before parsing, e.g. "~ 72.1 Ma"
            // gives 72.1; the same invariant-then-current-culture order as GetAgeAtPath follows.
            value = value.Replace("Ma", "", StringComparison.OrdinalIgnoreCase).Replace("~", "").Trim();
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double vDouble))
                return vDouble;
            if (double.TryParse(value, NumberStyles.Any, CultureInfo.CurrentCulture, out double vDouble2))
                return vDouble2;
            return null;
        }

        internal static string GetContinentForCountry(string? country)
        {
            // The match is on the trimmed, lower-cased name, so "  USA " maps to North America;
            // names outside the table give "".
            return (country ?? "").Trim().ToLowerInvariant() switch
            {
                "canada" => "North America",
                "united states" or "usa" => "North America",
                "mexico" => "North America",
                "france" or "belgium" or "switzerland" or "italy" or "germany" or "spain" or "portugal" or "united kingdom" or "uk" or "england" => "Europe",
                _ => ""
            };
        }

        internal static string JoinTaxonRanks(params string[] ranks)
            => string.Join(' ', ranks.Where(r => !string.IsNullOrWhiteSpace(r))).Trim();

        internal static string GetAdditionalTaxonomicAssignments(JsonElement root)
        {
            // Each level must exist with the right kind; any gap returns "" rather than throwing.
            if (!TryGetProperty(root, "taxonomy_and_identification", out JsonElement identification) ||
                identification.ValueKind != JsonValueKind.Object ||
                !TryGetProperty(identification, "scientific_classification", out JsonElement classification) ||
                classification.ValueKind != JsonValueKind.Object ||
                !TryGetProperty(classification, "additional_taxonomic_assignments", out JsonElement assignments) ||
                assignments.ValueKind != JsonValueKind.Array)
            {
                return string.Empty;
            }

            // Each object item becomes "rank_label taxon_name" with blank parts dropped, and the
            // items are joined with spaces. E.g.
            // {"rank_label":"subfamily","taxon_name":"Tyrannosaurinae"} gives "subfamily
            // Tyrannosaurinae".
            return string.Join(' ',
                assignments.EnumerateArray()
                    .Where(item => item.ValueKind == JsonValueKind.Object)
                    .Select(item =>
                    {
                        string rank = TryGetProperty(item, "rank_label", out JsonElement r) ? GetText(r) : string.Empty;
                        string taxon = TryGetProperty(item, "taxon_name", out JsonElement t) ? GetText(t) : string.Empty;
                        return string.Join(' ', new[] { rank, taxon }.Where(s => !string.IsNullOrWhiteSpace(s)));
                    })
                    .Where(t => !string.IsNullOrWhiteSpace(t)));
        }

        /// <summary>
        /// The snapshot path may contain environment variables, which are expanded before any disk
        /// check.
        /// </summary>
        internal static bool HasImageFile(JsonElement root)
        {
            string path = GetTextAtPath(root, "source_and_assets", "images", "extracted_file");
            if (string.IsNullOrWhiteSpace(path)) return false;
            path = Environment.ExpandEnvironmentVariables(path);

            try
            {
                // An existing file decides the answer at once by its extension; a non-image file
                // returns false without checking its folder.
                if (File.Exists(path))
                {
                    string? ext = System.IO.Path.GetExtension(path)?.ToLowerInvariant();
                    return ext is ".jpg" or ".jpeg" or ".png" or ".bmp" or ".gif" or ".webp";
                }
                // A directory counts if any file directly inside it has an image extension;
                // subfolders are not searched.
                if (Directory.Exists(path))
                {
                    foreach (string file in Directory.GetFiles(path))
                    {
                        string? ext = System.IO.Path.GetExtension(file)?.ToLowerInvariant();
                        if (ext is ".jpg" or ".jpeg" or ".png" or ".bmp" or ".gif" or ".webp")
                            return true;
                    }
                }
                
                // Reached when the path is a directory without images or does not exist; any image
                // file directly in the parent folder is then enough.
                string? parent = System.IO.Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(parent) && Directory.Exists(parent))
                {
                    foreach (string file in Directory.GetFiles(parent))
                    {
                        string? ext = System.IO.Path.GetExtension(file)?.ToLowerInvariant();
                        if (ext is ".jpg" or ".jpeg" or ".png" or ".bmp" or ".gif" or ".webp")
                            return true;
                    }
                }
            }
            catch { }

            // No image found and any file-system exception both end here as false.
            return false;
        }
    }
}
