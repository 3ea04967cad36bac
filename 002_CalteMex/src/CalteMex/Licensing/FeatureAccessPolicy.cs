/*
 * Decides what each catalog feature may do at runtime from the edition the build ships with, the
 * licensed edition, and whether a preview is running. The licensed edition is clamped to the build
 * ceiling to give the effective edition. Product access compares that edition with the feature's
 * required edition, and build availability compares the ceiling with it. Runtime access merges the
 * two, and the runtime state adds the license's write permission and the preview flag to reach one
 * capability. Unknown editions or features fall to the most restrictive result.
 */
namespace CalteMex.Licensing;

/// <summary>
/// Snapshot of one feature's evaluation; the derived flags read only these fields, so they never
/// re-query the session or the preview context.
/// </summary>
public sealed record FeatureEntitlementState(
    FeatureDefinition Definition,
    CalteMexEdition BuildMaximumEdition,
    CalteMexEdition LicensedEdition,
    CalteMexEdition EffectiveEdition,
    FeatureBuildAvailability BuildAvailability,
    FeatureAccess Access,
    FeatureRuntimeCapability RuntimeCapability)
{
    public bool IsPresentInBuild => BuildAvailability != FeatureBuildAvailability.Absent;
    public bool HasFullImplementation => BuildAvailability == FeatureBuildAvailability.Full;
    public bool IsAllowed => Access == FeatureAccess.Allowed;
    public bool IsPreviewOnly => Access == FeatureAccess.PreviewOnly;
    /// <summary>
    /// Requires the feature's own read-only preview support in addition to PreviewOnly access and
    /// some presence in the build.
    /// </summary>
    public bool CanPreview =>
        IsPreviewOnly &&
        BuildAvailability != FeatureBuildAvailability.Absent &&
        Definition.PreviewCapability == FeaturePreviewCapability.ReadOnly;

    public bool CanModifyCollectionData =>
        RuntimeCapability == FeatureRuntimeCapability.FullReadWrite;
}

public static class FeatureEntitlementRegistry
{
    /// <summary>
    /// Reads the session entitlement on every access, so the value follows license changes.
    /// </summary>
    public static CalteMexEdition EffectiveEdition =>
        GetEffectiveEdition(CalteMexLicenseSession.Entitlement.Edition);

    /// <summary>
    /// Uses FreePersonal as the build ceiling, so any licensed edition above it is reduced to
    /// FreePersonal.
    /// </summary>
    public static CalteMexEdition GetEffectiveEdition(
        CalteMexEdition licensedEdition)
    {
        return GetEffectiveEdition(
            CalteMexEdition.FreePersonal,
            licensedEdition);
    }

    public static CalteMexEdition GetEffectiveEdition(
        CalteMexEdition buildMaximumEdition,
        CalteMexEdition licensedEdition)
    {
        // An unrecognised ceiling yields FreePersonal outright, while an unrecognised licensed
        // edition is treated as FreePersonal and still goes through the clamp.
        if (!IsKnownEdition(buildMaximumEdition))
        {
            return CalteMexEdition.FreePersonal;
        }

        if (!IsKnownEdition(licensedEdition))
        {
            licensedEdition = CalteMexEdition.FreePersonal;
        }

        // Example: a FreePersonal ceiling (rank 1) with licensed ProPersonal (rank 2) fails this
        // test, so FreePersonal is returned; licensed FreePersonal under an Institutional ceiling
        // is kept.
        if (EditionRank(licensedEdition) <= EditionRank(buildMaximumEdition))
        {
            return licensedEdition;
        }

        return buildMaximumEdition;
    }

    public static FeatureAccess GetProductAccess(
        CalteMexEdition edition,
        CalteMexFeature feature)
    {
        if (!IsKnownEdition(edition) ||
            !FeatureCatalog.TryGet(feature, out var definition))
        {
            return FeatureAccess.Locked;
        }

        if (EditionRank(edition) >= EditionRank(definition.RequiredEdition))
        {
            return FeatureAccess.Allowed;
        }

        // Below the required edition, the feature's preview capability decides between a read-only
        // preview and a lock.
        return definition.PreviewCapability == FeaturePreviewCapability.ReadOnly
            ? FeatureAccess.PreviewOnly
            : FeatureAccess.Locked;
    }

    public static FeatureBuildAvailability GetBuildAvailability(
        CalteMexFeature feature)
    {
        return GetBuildAvailability(CalteMexEdition.FreePersonal, feature);
    }

    public static FeatureBuildAvailability GetBuildAvailability(
        CalteMexEdition buildMaximumEdition,
        CalteMexFeature feature)
    {
        if (!IsKnownEdition(buildMaximumEdition) ||
            !FeatureCatalog.TryGet(feature, out var definition))
        {
            return FeatureBuildAvailability.Absent;
        }

        // Same rank rule as product access, but judged against the build ceiling: full code, a
        // read-only preview, or nothing shipped.
        if (EditionRank(buildMaximumEdition) >= EditionRank(definition.RequiredEdition))
        {
            return FeatureBuildAvailability.Full;
        }

        return definition.PreviewCapability == FeaturePreviewCapability.ReadOnly
            ? FeatureBuildAvailability.ReadOnlyPreview
            : FeatureBuildAvailability.Absent;
    }

    public static FeatureAccess GetRuntimeAccess(CalteMexFeature feature)
    {
        return GetRuntimeState(
            feature,
            CalteMexLicenseSession.Entitlement,
            FeaturePreviewContext.IsActive).Access;
    }

    public static FeatureAccess GetRuntimeAccess(
        CalteMexEdition buildMaximumEdition,
        CalteMexEdition licensedEdition,
        CalteMexFeature feature)
    {
        if (!FeatureCatalog.TryGet(feature, out _))
        {
            return FeatureAccess.Locked;
        }

        var effectiveEdition = GetEffectiveEdition(
            buildMaximumEdition,
            licensedEdition);

        var availability = GetBuildAvailability(
            buildMaximumEdition,
            feature);

        var access = GetProductAccess(
            effectiveEdition,
            feature);

        // Both conditions are required: with an unknown ceiling the effective edition is
        // FreePersonal, so product access can be Allowed while build availability is Absent, and
        // that case must end Locked.
        if (access == FeatureAccess.Allowed &&
            availability == FeatureBuildAvailability.Full)
        {
            return FeatureAccess.Allowed;
        }

        if (access == FeatureAccess.PreviewOnly &&
            availability != FeatureBuildAvailability.Absent)
        {
            return FeatureAccess.PreviewOnly;
        }

        return FeatureAccess.Locked;
    }

    public static FeatureEntitlementState GetRuntimeState(
        CalteMexFeature feature,
        LicenseEntitlement entitlement,
        bool previewActive = false)
    {
        // Pins the build ceiling to FreePersonal and unpacks the entitlement's edition and write
        // permission.
        return CreateRuntimeState(
            CalteMexEdition.FreePersonal,
            feature,
            entitlement.Edition,
            entitlement.CanModifyCollectionData,
            previewActive);
    }

    internal static FeatureEntitlementState CreateRuntimeState(
        CalteMexEdition buildMaximumEdition,
        CalteMexFeature feature,
        CalteMexEdition licensedEdition,
        bool licenseAllowsCollectionModification,
        bool previewActive)
    {
        var definition = FeatureCatalog.Get(feature);

        var effectiveEdition = GetEffectiveEdition(
            buildMaximumEdition,
            licensedEdition);

        var buildAvailability = GetBuildAvailability(
            buildMaximumEdition,
            feature);

        var access = GetRuntimeAccess(
            buildMaximumEdition,
            licensedEdition,
            feature);

        // Checked in order: nothing shipped gives Absent, then Locked, then ReadOnlyPreview; full
        // access becomes FullReadWrite only if the license permits collection changes and no
        // preview is active, otherwise FullReadOnly.
        var runtimeCapability =
            buildAvailability == FeatureBuildAvailability.Absent
                ? FeatureRuntimeCapability.Absent
                : access == FeatureAccess.Locked
                    ? FeatureRuntimeCapability.Locked
                    : access == FeatureAccess.PreviewOnly
                        ? FeatureRuntimeCapability.ReadOnlyPreview
                        : !licenseAllowsCollectionModification || previewActive
                            ? FeatureRuntimeCapability.FullReadOnly
                            : FeatureRuntimeCapability.FullReadWrite;

        return new FeatureEntitlementState(
            definition,
            buildMaximumEdition,
            licensedEdition,
            effectiveEdition,
            buildAvailability,
            access,
            runtimeCapability);
    }

    public static bool TryGetRuntimeState(
        CalteMexFeature feature,
        out FeatureEntitlementState? state)
    {
        // Catalog membership is checked first so CreateRuntimeState only sees known features; the
        // current session entitlement and preview flag are then read.
        if (!FeatureCatalog.TryGet(feature, out _))
        {
            state = null;
            return false;
        }

        state = GetRuntimeState(
            feature,
            CalteMexLicenseSession.Entitlement,
            FeaturePreviewContext.IsActive);

        return true;
    }

    private static bool IsKnownEdition(CalteMexEdition edition)
    {
        return edition is
            CalteMexEdition.FreePersonal or
            CalteMexEdition.ProPersonal or
            CalteMexEdition.Institutional;
    }

    /// <summary>
    /// The rank order FreePersonal &lt; ProPersonal &lt; Institutional drives every comparison
    /// here; any other value ranks 0.
    /// </summary>
    internal static int EditionRank(CalteMexEdition edition)
    {
        return edition switch
        {
            CalteMexEdition.FreePersonal => 1,
            CalteMexEdition.ProPersonal => 2,
            CalteMexEdition.Institutional => 3,
            _ => 0
        };
    }
}
