/*
 * Decides whether an operation on a feature may run and returns an allow/deny record with a reason
 * and a user-facing message. Public entry points gather the session entitlement and preview flag,
 * then funnel into one private evaluator. That evaluator checks in a fixed order: the feature's
 * catalogue policy, the operation value, an optional expired-licence read-only gate, a runtime
 * state from the feature registry, and finally the write gates. Demand turns any denial into an
 * exception.
 */
using System;
using DataQualityForms;

namespace CalteMex.Licensing
{
    /// <summary>
    /// Immutable result returned by central entitlement evaluation.
    /// </summary>
    public sealed record EntitlementDecision(
        bool IsAllowed,
        EntitlementDenialReason DenialReason,
        string Message)
    {
        /// <summary>
        /// One shared instance serves every successful evaluation, so callers never get a message
        /// for an allowed result.
        /// </summary>
        public static EntitlementDecision Allowed { get; } = new(true, EntitlementDenialReason.None, string.Empty);
    }

    public static class EntitlementAuthorization
    {
        /// <summary>
        /// The build edition passed on is always FreePersonal; the licence edition, writability and
        /// preview flag come from the current session.
        /// </summary>
        public static EntitlementDecision Evaluate(CalteMexFeature feature, EntitlementOperation operation)
        {
            return Evaluate(
                feature,
                operation,
                CalteMexEdition.FreePersonal,
                CalteMexLicenseSession.Entitlement,
                FeaturePreviewContext.IsActive);
        }

        /// <summary>
        /// A supplied status replaces the session entitlement with a free entitlement built from
        /// it. A supplied buildEdition overrides that entitlement's edition and is passed on as the
        /// licence edition, while the build edition passed on stays FreePersonal.
        /// </summary>
        internal static EntitlementDecision EvaluateForSession(
            CalteMexFeature feature,
            EntitlementOperation operation,
            CalteMexEdition? buildEdition,
            LicenseStatus? status,
            bool? isPreview)
        {
            var entitlement = status is null
                ? CalteMexLicenseSession.Entitlement
                : EntitlementResolver.CreateFreeEntitlement(status);

            var evaluatedEdition = buildEdition ?? entitlement.Edition;
            return Evaluate(
                feature,
                operation,
                CalteMexEdition.FreePersonal,
                evaluatedEdition,
                entitlement.CanModifyCollectionData,
                isPreview ?? FeaturePreviewContext.IsActive);
        }

        private static EntitlementDecision Evaluate(
            CalteMexFeature feature,
            EntitlementOperation operation,
            CalteMexEdition buildEdition,
            LicenseEntitlement entitlement,
            bool isPreview)
        {
            return Evaluate(
                feature,
                operation,
                buildEdition,
                entitlement.Edition,
                entitlement.CanModifyCollectionData,
                isPreview);
        }

        /// <summary>
        /// Checks run in a fixed order and the first failing check decides the reason. For example,
        /// Update on a feature the registry grants, with licenseWritable false, is denied as
        /// ReadOnlyLicense. With licenseWritable true but isPreview true, it is denied as
        /// PreviewIsReadOnly.
        /// </summary>
        private static EntitlementDecision Evaluate(
            CalteMexFeature feature,
            EntitlementOperation operation,
            CalteMexEdition buildEdition,
            CalteMexEdition licenseEdition,
            bool licenseWritable,
            bool isPreview,
            bool enforceExpiredReadOnly = false)
        {
            if (!FeatureCatalog.TryGet(feature, out var definition))
            {
                return Deny(EntitlementDenialReason.UnknownFeature,
                    "This operation has no registered CalteMex entitlement policy.");
            }

            // Rejects values cast from integers that match no named EntitlementOperation.
            if (!Enum.IsDefined(operation))
            {
                return Deny(EntitlementDenialReason.UnknownOperation,
                    "This operation is not recognized by the CalteMex entitlement policy.");
            }

            // When enforced, only None, View, Preview, Backup, and Export of the listed catalogue
            // and export features get past this point. Allowed operations still go through the
            // checks below.
            if (enforceExpiredReadOnly)
            {
                var allowedWhenExpired =
                    operation is EntitlementOperation.None
                        or EntitlementOperation.View
                        or EntitlementOperation.Preview
                        or EntitlementOperation.Backup
                    || (operation == EntitlementOperation.Export && IsReadOnlyExportAllowedWhenExpired(feature));

                if (!allowedWhenExpired)
                {
                    return Deny(
                        EntitlementDenialReason.ReadOnlyLicense,
                        "Your Institutional subscription needs verification. You can still browse, view, back up and safely export your collection, but editing and licensed publishing are paused.");
                }
            }

            // None succeeds before any registry state is built, once the feature is known.
            if (operation == EntitlementOperation.None)
                return EntitlementDecision.Allowed;

            var buildState = FeatureEntitlementRegistry.CreateRuntimeState(
                buildEdition,
                feature,
                licenseEdition,
                licenseWritable,
                isPreview);

            // Preview is decided only by the runtime state's CanPreview, ahead of the access and
            // write checks.
            if (operation == EntitlementOperation.Preview)
            {
                return buildState.CanPreview
                    ? EntitlementDecision.Allowed
                    : Deny(EntitlementDenialReason.PreviewUnavailable,
                        "A read-only preview is not available for this feature in the active CalteMex build and licence state.");
            }

            if (buildState.Access != FeatureAccess.Allowed)
            {
                // An Absent build availability is reported as NotIncludedInBuild. Any other
                // refusal is blamed on the edition, and the message names the feature's required
                // edition.
                var reason = buildState.BuildAvailability == FeatureBuildAvailability.Absent
                    ? EntitlementDenialReason.NotIncludedInBuild
                    : EntitlementDenialReason.EditionInsufficient;

                return Deny(reason,
                    definition.DisplayName + " requires " +
                    FeatureManager.GetEditionDisplayName(definition.RequiredEdition) + ".");
            }

            // View, Export, Backup and any other non-writing operation are allowed once access
            // passes.
            if (!RequiresWritableCapability(operation))
                return EntitlementDecision.Allowed;

            if (!licenseWritable)
            {
                return Deny(EntitlementDenialReason.ReadOnlyLicense,
                    "The active licence state is read-only. Viewing, backup, and export remain available.");
            }

            if (isPreview)
            {
                return Deny(EntitlementDenialReason.PreviewIsReadOnly,
                    "This operation is unavailable in read-only preview mode.");
            }

            // The write gates run after access passes, in the order licence writability, preview
            // mode, then the build state's own write capability.
            if (!buildState.CanModifyCollectionData)
            {
                return Deny(EntitlementDenialReason.NotIncludedInBuild,
                    "The active CalteMex build does not contain writable implementation for this feature.");
            }

            return EntitlementDecision.Allowed;
        }

        /// <summary>
        /// Uses the session-based overload and throws UnauthorizedAccessException carrying the
        /// denial message.
        /// </summary>
        public static void Demand(CalteMexFeature feature, EntitlementOperation operation)
        {
            var decision = Evaluate(feature, operation);
            if (!decision.IsAllowed)
                throw new UnauthorizedAccessException(decision.Message);
        }

        /// <summary>
        /// Exactly seven features keep export while an expired licence is enforced.
        /// </summary>
        private static bool IsReadOnlyExportAllowedWhenExpired(CalteMexFeature feature)
        {
            return feature is
                CalteMexFeature.BasicCatalogue or
                CalteMexFeature.BasicWordExport or
                CalteMexFeature.AdvancedCatalogue or
                CalteMexFeature.RenderedWordCatalogue or
                CalteMexFeature.CollectionMatrix or
                CalteMexFeature.DarwinCoreExport or
                CalteMexFeature.DarwinCoreArchive;
        }

        /// <summary>
        /// These five operations are the only ones that trigger the write gates.
        /// </summary>
        private static bool RequiresWritableCapability(EntitlementOperation operation)
        {
            return operation is
                EntitlementOperation.Create or
                EntitlementOperation.Update or
                EntitlementOperation.Delete or
                EntitlementOperation.ImportApply or
                EntitlementOperation.ResetProvider;
        }

        private static EntitlementDecision Deny(EntitlementDenialReason reason, string message)
            => new(false, reason, message);
    }
}
