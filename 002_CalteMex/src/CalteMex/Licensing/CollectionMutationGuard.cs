using System;
using DataQualityForms;

namespace CalteMex.Licensing;

/// <summary>
/// Gate for every operation that can change collection data.
/// </summary>
public static class CollectionMutationGuard
{
    /// <summary>
    /// True when the current entitlement and the feature preview context both allow collection data to be changed.
    /// </summary>
    public static bool CanModifyNow
    {
        get
        {
            // Both the entitlement and the preview context must allow editing. Either one alone
            // makes collection data read-only.
            return CalteMexLicenseSession.Entitlement.CanModifyCollectionData && FeaturePreviewContext.CanModifyCollectionData;
        }
    }

    public static void Demand(string operation)
    {
        // The operation text follows "Cannot", so callers pass a verb phrase.
        if (!CanModifyNow)
            throw new UnauthorizedAccessException(
                $"Cannot {operation}: this CalteMex installation is currently read-only. " +
                "You can still view, back up, and safely export your collection. " +
                "Verify or renew the Institutional subscription to restore editing.");
    }

    internal static bool CanModifyForStatus(
        LicenseStatus status,
        bool previewWindowActive = false)
    {
        // An active preview window forbids editing whatever the status allows.
        return EntitlementResolver.ResolveEntitlement(status).CanModifyCollectionData
               && !previewWindowActive;
    }
}
