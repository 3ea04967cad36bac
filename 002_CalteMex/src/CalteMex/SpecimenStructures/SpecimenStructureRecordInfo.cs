/*
 * Describes one existing specimen record for listing in the structure dialogs: its identity,
 * optional parent link, source file path, taxon and component description.
 */
namespace CalteMex.SpecimenStructures
{
    public sealed class SpecimenStructureRecordInfo
    {
        public Guid UniqueId { get; init; }
        /// <summary>
        /// Null marks a top-level record; the picker labels such rows "Top level" and all others
        /// "Sub-specimen".
        /// </summary>
        public Guid? ParentUniqueId { get; init; }
        /// <summary>
        /// Falls back to the file name without extension when InventoryNumber is blank or
        /// whitespace, so a record with Path "rec12.xml" and no inventory shows as "rec12".
        /// </summary>
        public string InventoryOrFile => string.IsNullOrWhiteSpace(InventoryNumber) ? System.IO.Path.GetFileNameWithoutExtension(Path) : InventoryNumber;
        public string Path { get; init; } = string.Empty;
        public string InventoryNumber { get; init; } = string.Empty;
        public string DisplayName { get; init; } = string.Empty;
        public string Taxon { get; init; } = string.Empty;
        /// <summary>
        /// The picker does not read Role; it derives its role column from ParentUniqueId instead.
        /// </summary>
        public string Role { get; init; } = "Standalone";
        public string ComponentType { get; init; } = string.Empty;
        public string ComponentCode { get; init; } = string.Empty;
        public string RelationshipToParent { get; init; } = string.Empty;
        public string Confidence { get; init; } = string.Empty;
        public bool IsPhysicalObject { get; init; } = true;
        public string ElementCategory { get; init; } = string.Empty;
        public string AnatomicalElement { get; init; } = string.Empty;
        public string Side { get; init; } = string.Empty;
        public string ElementPosition { get; init; } = string.Empty;
        public string Notes { get; init; } = string.Empty;
    }
}
