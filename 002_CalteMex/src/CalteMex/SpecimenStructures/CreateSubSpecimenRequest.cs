/*
 * Carries the values needed to create one sub-specimen under a main specimen. It holds the
 * inventory number, the component code and type, the relation to the parent, an anatomical
 * description, and five flags that choose which groups of the parent's data are copied. The
 * defaults describe a confirmed physical component that copies everything.
 */
namespace CalteMex.SpecimenStructures
{
    public sealed class CreateSubSpecimenRequest
    {
        public string InventoryNumber { get; init; } = string.Empty;
        public string ComponentCode { get; init; } = string.Empty;
        public string ComponentType { get; init; } = "Component";
        public string RelationshipToParent { get; init; } = "Component of";
        public string Confidence { get; init; } = "Confirmed";
        public bool IsPhysicalObject { get; init; } = true;
        public string ElementCategory { get; init; } = string.Empty;
        public string AnatomicalElement { get; init; } = string.Empty;
        public string Side { get; init; } = string.Empty;
        public string ElementPosition { get; init; } = string.Empty;
        public string Notes { get; init; } = string.Empty;
        /// <summary>
        /// All five Copy flags default to true; BulkSubSpecimenForm sets every one from its shared
        /// checkboxes, so each row in a batch gets the same values.
        /// </summary>
        public bool CopyTaxonomy { get; init; } = true;
        public bool CopyGeologyAndContext { get; init; } = true;
        public bool CopyProvenance { get; init; } = true;
        public bool CopyAcquisitionDetails { get; init; } = true;
        public bool CopyFieldCollectingSession { get; init; } = true;
    }
}
