/*
 * Holds the JSON property names a dropdown loader looks up, each with a default, plus a way to
 * restore nulled names and to fold all names into one string used inside a cache key.
 */
namespace CalteMex.UI
{
    public sealed class DropdownDataSourceOptions
    {
        public string DropdownsPropertyName { get; set; } = "Dropdowns";
        public string ItemsPropertyName { get; set; } = "Items";
        public string IdPropertyName { get; set; } = "Id";
        public string LabelPropertyName { get; set; } = "Label";
        public string DescriptionPropertyName { get; set; } = "Description";
        public string FieldsPropertyName { get; set; } = "Fields";

        public string NestedRootKey { get; set; } = "RootKey";

        /// <summary>
        /// Setters accept null, so each null name is put back to its default; empty or whitespace
        /// names are kept as set.
        /// </summary>
        public void Normalize()
        {
            DropdownsPropertyName ??= "Dropdowns";
            ItemsPropertyName ??= "Items";
            IdPropertyName ??= "Id";
            LabelPropertyName ??= "Label";
            DescriptionPropertyName ??= "Description";
            FieldsPropertyName ??= "Fields";
            NestedRootKey ??= "RootKey";
        }

        /// <summary>
        /// Joins the seven names with "|" in a fixed order, so defaults give
        /// Dropdowns|Items|Id|Label|Description|Fields|RootKey.
        /// </summary>
        public string BuildCacheSignature()
        {
            Normalize();
            return string.Join("|",
                DropdownsPropertyName,
                ItemsPropertyName,
                IdPropertyName,
                LabelPropertyName,
                DescriptionPropertyName,
                FieldsPropertyName,
                NestedRootKey);
        }
    }
}
