/*
 * JSON record describing one collection: identity, descriptive text, data folder location,
 * ownership and read-only flag, plus display helpers that the serializer ignores.
 */
using System;
using System.Text.Json.Serialization;

namespace CalteMex.Collections
{
    public sealed class CollectionDefinition
    {
        /// <summary>
        /// A new object gets a fresh GUID. During deserialization a stored "id" replaces it, but a
        /// record without one keeps the generated value.
        /// </summary>
        [JsonPropertyName("id")]
        public Guid Id { get; set; } = Guid.NewGuid();

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("collection_code")]
        public string CollectionCode { get; set; } = string.Empty;

        [JsonPropertyName("data_folder")]
        public string DataFolder { get; set; } = string.Empty;

        [JsonPropertyName("author")]
        public string Author { get; set; } = string.Empty;

        [JsonPropertyName("institution")]
        public string Institution { get; set; } = string.Empty;

        [JsonPropertyName("description")]
        public string Description { get; set; } = string.Empty;

        [JsonPropertyName("contact_information")]
        public string ContactInformation { get; set; } = string.Empty;

        /// <summary>
        /// Both timestamps default to the moment of construction, and stored values replace them
        /// during deserialization.
        /// </summary>
        [JsonPropertyName("created_date_utc")]
        public DateTime CreatedDateUtc { get; set; } = DateTime.UtcNow;

        [JsonPropertyName("ownership_category")]
        public CollectionOwnershipCategory OwnershipCategory { get; set; }

        [JsonPropertyName("acquisition_date")]
        public DateOnly? AcquisitionDate { get; set; }

        [JsonPropertyName("is_read_only")]
        public bool IsReadOnly { get; set; }

        [JsonPropertyName("modified_date_utc")]
        public DateTime ModifiedDateUtc { get; set; } = DateTime.UtcNow;

        [JsonIgnore]
        public string DisplayName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Name))
                    return Name.Trim();

                return "Unnamed collection";
            }
        }

        [JsonIgnore]
        public string OwnershipDisplayName
            => OwnershipCategory switch
            {
                CollectionOwnershipCategory.Personal => "Personal",
                CollectionOwnershipCategory.Institutional => "Institutional",
                _ => "Unclassified"
            };

        /// <summary>
        /// Anything that formats the object as text gets the trimmed name or the fallback label.
        /// </summary>
        public override string ToString()
        {
            return DisplayName;
        }
    }
}
