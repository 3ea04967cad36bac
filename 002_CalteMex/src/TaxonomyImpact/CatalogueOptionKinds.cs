namespace TaxonomyImpact
{
    /// <summary>
    /// What a Specimen Images Catalogue export writes: image pages, image files, rendered catalogue
    /// pages in Word, or an editable Word document.
    /// </summary>
    internal enum ExportOutputKind
    {
        Png,
        Image,
        WordCataloguePages,
        WordDocument
    }

    /// <summary>
    /// How the specimen id is printed under each image.
    /// </summary>
    internal enum DateFormatLength
    {
        ShortId,
        LongId
    }

    /// <summary>
    /// Short prints the taxon; Long prints the whole taxonomic identification.
    /// </summary>
    internal enum TaxonLabelMode
    {
        Short,
        Long
    }
}
