namespace CalteMex.WordExport
{
    /// <summary>
    /// The sections of a specimen Word report; ExportSectionCatalog.Ordered gives their order and names.
    /// </summary>
    public enum ExportSection
    {
        RecordIdentity,
        SourceAndAssets,
        TaxonomyAndIdentification,
        PhysicalDescription,
        TaphonomyAndPaleoecology,
        GeologyAndContext,
        Provenance,
        References,
        ConservationAndStorage,
        Preparation,
        AdministrationAndValue,
        PublicExhibit,
        AiExtensions,
        Drawing,
        RawJsonAppendix
    }

    public enum WordExportPreset
    {
        Full,
        MuseumShort,
        Exhibition,
        InventoryQuick,
        Custom
    }
}
