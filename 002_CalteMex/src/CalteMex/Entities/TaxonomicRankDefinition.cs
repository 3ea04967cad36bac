/*
 * Describes one configurable taxonomic rank, with its sort position and flags, and can produce an
 * independent copy for editing.
 */
using System.Text.Json.Serialization;

namespace CalteMex.Entities
{
    public sealed class TaxonomicRankDefinition
    {
        public string Key { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public int SortOrder { get; set; }
        public bool IsCoreRank { get; set; }
        public bool AllowMultiple { get; set; }
        public bool IsEnabled { get; set; } = true;

        /// <summary>
        /// Falls back to Key when Label is blank, so a rank with only a key still shows text.
        /// </summary>
        [JsonIgnore]
        public string DisplayLabel => string.IsNullOrWhiteSpace(Label) ? Key : Label;

        /// <summary>
        /// Copies every property; since they are all strings and value types, changing the copy
        /// leaves the original as it was.
        /// </summary>
        public TaxonomicRankDefinition Clone() => new()
        {
            Key = Key,
            Label = Label,
            SortOrder = SortOrder,
            IsCoreRank = IsCoreRank,
            AllowMultiple = AllowMultiple,
            IsEnabled = IsEnabled
        };
    }
}
