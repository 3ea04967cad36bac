namespace PhoneScanner
{
    /// <summary>Stage of a PBDB profile preview, in the order the preview runs them.</summary>
    internal enum GeologyImportStage
    {
        Validating,
        Geology,
        Taxonomy,
        Complete
    }

    /// <summary>Stage of one site's PBDB profile generation, in the order the builder runs them.</summary>
    internal enum EnrichmentProgressStage
    {
        Validating,
        Downloading,
        ApplyingGeology,
        ApplyingTaxonomy,
        EnrichingTaxonomyDescriptions,
        SavingReports,
        Complete
    }
}
