using System.Text.Json.Nodes;

namespace CalteMex.Privacy
{
    /// <summary>
    /// The sharing policy for records marked "hide sensitive locality data" (provenance flag
    /// hide_sensitive_locality_data). Country, province/state and region stay; the exact locality,
    /// elevation, coordinates, georeference metadata, access notes and the original-label locality
    /// evidence are removed from any copy that leaves the collection.
    /// </summary>
    public static class SensitiveLocalityPrivacyService
    {
        private static readonly string[] ProvenanceFields =
        {
            "locality",
            "elevation_m",
            "gps_coordinates",
            "advanced_georeference",
            "access_description",
            "site_reference",
            "verbatim_locality",
            "original_label_transcription",
            "verbatim_original_label",
            "verbatim_label"
        };

        private static readonly string[] OriginalLabelFields =
        {
            "original_locality",
            "original_coordinates",
            "label_transcription"
        };

        public static bool IsSensitive(JsonObject? root)
        {
            if (root?["provenance"] is not JsonObject provenance)
                return false;
            JsonNode? flag = provenance["hide_sensitive_locality_data"];
            if (flag is not JsonValue value)
                return false;
            if (value.TryGetValue(out bool b))
                return b;
            return value.TryGetValue(out string? s) && bool.TryParse(s, out bool parsed) && parsed;
        }

        /// <summary>
        /// Removes the protected fields from a sensitive record in place. Returns true only when
        /// something was removed; records without the flag are left untouched.
        /// </summary>
        public static bool ApplyPublicSharingPolicy(JsonObject? root)
        {
            if (root == null || !IsSensitive(root))
                return false;

            bool changed = false;
            var provenance = (JsonObject)root["provenance"]!;
            foreach (string field in ProvenanceFields)
                changed |= provenance.Remove(field);

            if (root["verbatim_original_label_information"] is JsonObject label)
            {
                foreach (string field in OriginalLabelFields)
                    changed |= label.Remove(field);
            }

            return changed;
        }
    }
}
