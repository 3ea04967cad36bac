/*
 * Gives callers one entry point for edition checks. Access and build questions go to the
 * entitlement registry, operation checks go to the entitlement authorization, and preview state
 * comes from the preview context. Current values come from the license session on each read. It
 * also turns editions and locked features into display text.
 */
using System.ComponentModel;
using System.Reflection;

namespace CalteMex.Licensing;

public static class FeatureManager
{
    public static bool EditionEnforcementEnabled => true;
    public static LicenseEntitlement CurrentEntitlement => CalteMexLicenseSession.Entitlement;
    public static CalteMexEdition CurrentLicensedEdition => CurrentEntitlement.Edition;
    public static CalteMexEdition CurrentEdition => FeatureEntitlementRegistry.GetEffectiveEdition(CurrentLicensedEdition);

    /// <summary>
    /// An institutional declared use without the Institutional effective edition shows an
    /// activation prompt instead of the edition name.
    /// </summary>
    public static string CurrentEditionDisplayName
    {
        get
        {
            if (CalteMexLicenseSession.Current.DeclaredUseCategory == CalteMexDeclaredUseCategory.Institutional &&
                CurrentEdition != CalteMexEdition.Institutional)
            {
                return "CalteMex Institutional — activation required";
            }

            return GetEditionDisplayName(CurrentEdition);
        }
    }

    public static string AccessModeDisplayName =>
        "CalteMex FREE — full FREE features with read-only paid-feature previews";

    /// <summary>
    /// Lists every enum value, including any the catalog lacks and for which IsFeatureEnforced
    /// would report false.
    /// </summary>
    public static IReadOnlyCollection<CalteMexFeature> EnforcedFeatures =>
        Enum.GetValues<CalteMexFeature>();

    public static bool IsFeatureEnforced(CalteMexFeature feature) =>
        FeatureCatalog.TryGet(feature, out _);

    public static FeatureAccess GetAccess(CalteMexFeature feature) =>
        FeatureEntitlementRegistry.GetRuntimeAccess(feature);

    public static FeatureAccess GetAccess(
        CalteMexEdition edition,
        CalteMexFeature feature) =>
        FeatureEntitlementRegistry.GetProductAccess(edition, feature);

    /// <summary>
    /// Returns exactly what GetAccess returns, in both overloads.
    /// </summary>
    public static FeatureAccess GetPlannedAccess(CalteMexFeature feature) =>
        GetAccess(feature);

    public static FeatureAccess GetPlannedAccess(
        CalteMexEdition edition,
        CalteMexFeature feature) =>
        GetAccess(edition, feature);

    public static FeatureBuildAvailability GetBuildAvailability(
        CalteMexFeature feature) =>
        FeatureEntitlementRegistry.GetBuildAvailability(feature);

    /// <summary>
    /// Features outside the catalog report Absent.
    /// </summary>
    public static FeatureRuntimeCapability GetRuntimeCapability(
        CalteMexFeature feature) =>
        FeatureEntitlementRegistry.TryGetRuntimeState(
            feature,
            out var state)
            ? state!.RuntimeCapability
            : FeatureRuntimeCapability.Absent;

    public static bool IsAvailable(CalteMexFeature feature) => GetAccess(feature) == FeatureAccess.Allowed;
    public static bool CanPreview(CalteMexFeature feature) =>
        FeatureEntitlementRegistry.TryGetRuntimeState(
            feature,
            out var state) && state!.CanPreview;

    public static bool SupportsPreview(CalteMexFeature feature) =>
        FeatureCatalog.TryGet(feature, out var definition) &&
        definition.PreviewCapability == FeaturePreviewCapability.ReadOnly;

    /// <summary>
    /// Editing is checked as the Edit operation through the same authorization that CanPerform
    /// uses.
    /// </summary>
    public static bool CanModify(CalteMexFeature feature) =>
        EntitlementAuthorization.Evaluate(feature,EntitlementOperation.Edit).IsAllowed;

    public static bool CanPerform(CalteMexFeature feature, EntitlementOperation operation) =>
        EntitlementAuthorization.Evaluate(feature,operation).IsAllowed;

    public static void RequireOperation(CalteMexFeature feature, EntitlementOperation operation) =>
        EntitlementAuthorization.Demand(feature,operation);

    /// <summary>
    /// True for PreviewOnly and Locked alike, so previewable features also carry an indicator.
    /// </summary>
    public static bool ShouldShowEditionIndicator(CalteMexFeature feature) =>
        GetAccess(feature) != FeatureAccess.Allowed;

    public static bool ShouldShowEditionIndicator(
        CalteMexEdition edition,
        CalteMexFeature feature) =>
        GetAccess(edition, feature) != FeatureAccess.Allowed;

    public static string GetEditionIndicator(CalteMexFeature feature)
    {
        if (!FeatureCatalog.TryGet(feature, out var definition))
        {
            return string.Empty;
        }

        var access = GetAccess(feature);

        if (access == FeatureAccess.Allowed)
        {
            return string.Empty;
        }

        // Any non-allowed catalog feature whose required edition is not Institutional is labelled
        // PRO.
        return definition.RequiredEdition == CalteMexEdition.Institutional
            ? "INSTITUTIONAL"
            : "PRO";
    }

    public static bool IsPreviewActive => FeaturePreviewContext.IsActive;

    /// <summary>
    /// Both the license and the absence of an active preview are needed; either one alone blocks
    /// collection changes.
    /// </summary>
    public static bool CanModifyCollectionData =>
        CurrentEntitlement.CanModifyCollectionData &&
        FeaturePreviewContext.CanModifyCollectionData;

    /// <summary>
    /// Reads the DescriptionAttribute on the enum member, and uses the member name if there is none
    /// or it is blank. For a value with no named member, GetField finds nothing and the numeric
    /// text from ToString is returned.
    /// </summary>
    public static string GetEditionDisplayName(CalteMexEdition edition)
    {
        var member = typeof(CalteMexEdition).GetField(edition.ToString());
        var description = member?.GetCustomAttributes(typeof(DescriptionAttribute), false)
            .OfType<DescriptionAttribute>()
            .FirstOrDefault();

        return !string.IsNullOrWhiteSpace(description?.Description)
            ? description!.Description
            : edition.ToString();
    }
}
