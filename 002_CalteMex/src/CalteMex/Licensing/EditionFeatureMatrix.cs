namespace CalteMex.Licensing;

/// <summary>
/// Typed projection from the entitlement registry into display-friendly
/// product access answers.
/// </summary>
public static class EditionFeatureMatrix
{
    public static FeatureAccess GetPlannedAccess(CalteMexEdition edition, CalteMexFeature feature) =>
        FeatureEntitlementRegistry.GetProductAccess(edition, feature);

    /// <summary>
    /// A feature missing from the catalogue yields false instead of throwing.
    /// </summary>
    public static bool IsInstitutionalOnly(CalteMexFeature feature) =>
        FeatureCatalog.TryGet(feature, out var def) && def.RequiredEdition == CalteMexEdition.Institutional;

    public static CalteMexEdition GetRequiredEdition(CalteMexFeature feature) =>
        FeatureCatalog.Get(feature).RequiredEdition;
}
