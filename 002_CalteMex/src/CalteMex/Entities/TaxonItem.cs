/*
 * Describes one taxon node with a key, parent links, a rank and references, and derives the text
 * shown for it from the name and author.
 */
using System.Text.Json.Serialization;

using CalteMex.UI;

namespace CalteMex.Entities
{
    public sealed class TaxonItem
    {
        public string Key { get; set; } = "";
        public string Name { get; set; } = "";
        public string? ParentKey { get; set; }
        public string? LineageParentKey { get; set; }
        public string? RankKey { get; set; }
        public string? Author { get; set; }

        [JsonConverter(typeof(TaxonReferenceCollectionJsonConverter))]
        public TaxonReferenceCollection Reference { get; set; } = new TaxonReferenceCollection();
        public string? Description { get; set; }

        /// <summary>
        /// Blank authors and the placeholder "Not specified" count as no author, in any letter case
        /// and with surrounding spaces ignored, so " not specified " gives false.
        /// </summary>
        [JsonIgnore]
        public bool HasAuthor => !string.IsNullOrWhiteSpace(Author) && !string.Equals(Author.Trim(), "Not specified", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// For example, name "X" with author "Y" shows as "X (Y)", and without an author only "X"
        /// is shown.
        /// </summary>
        [JsonIgnore]
        public string Display => HasAuthor ? $"{Name} ({Author})" : Name;

        [JsonIgnore]
        public string ReferenceSummary => Reference.ToString();

        public override string ToString() => Display;

        /// <summary>
        /// The comparison ignores case, so a Key of "Abc" matches "ABC".
        /// </summary>
        public bool KeyEquals(string? other) => string.Equals(Key, other, StringComparison.OrdinalIgnoreCase);
    }
}
