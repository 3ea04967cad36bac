using CalteMex.Licensing;
namespace DataQualityForms {

/// <summary>
/// Shared, non-mutating entitlement policy. This class never performs I/O.
/// </summary>
static class EntitlementResolver
{
    /// <summary>
    /// New FREE-only call shape. Any older Pro-trial evidence belongs to the application boundary
    /// and is never translated into the Free build's own trial entitlement here.
    /// </summary>
    public static LicenseEntitlement CreateFreeEntitlement(LicenseStatus status) => Permissive(canModifyCollectionData: true, isAuthoritative: true);

    /// <summary>
    /// The FREE entitlement is always capped to what this build contains.
    /// </summary>
    internal static LicenseEntitlement ResolveEntitlement(LicenseStatus status) => CapToBuild(CreateFreeEntitlement(status));

        private static LicenseEntitlement CapToBuild(LicenseEntitlement entitlement)
        {
            CalteMexEdition capped = CalteMexBuild.CapToBuildMaximum(entitlement.Edition);
            // An unchanged edition returns the same instance, with no issue added.
            if (capped == entitlement.Edition)
            {
                return entitlement;
            }

            return new LicenseEntitlement(
                capped,
                entitlement.CanModifyCollectionData,
                entitlement.IsPaid,
                entitlement.IsTrial && capped == CalteMexEdition.ProPersonal,
                entitlement.IsAuthoritative,
                LicenseEntitlementIssue.EditionNotIncludedInBuild,
                $"The verified licence grants {entitlement.Edition}, but this CalteMex Free binary is physically limited to {capped}. " +
                "Install the matching CalteMex build to use the higher-tier implementation.");
        }

    /// <summary>
    /// The result is always FreePersonal, unpaid and not a trial. Only the edit flag, authority,
    /// issue and detail vary.
    /// </summary>
    private static LicenseEntitlement Permissive(
        bool canModifyCollectionData,
        bool isAuthoritative,
        LicenseEntitlementIssue issue = LicenseEntitlementIssue.None,
        string detail = "")
        => new(CalteMexEdition.FreePersonal, canModifyCollectionData, false, false, isAuthoritative, issue, detail);
}
}
