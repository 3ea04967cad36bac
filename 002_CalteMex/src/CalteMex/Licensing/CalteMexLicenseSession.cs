/*
 * Holds the process-wide licence status and its entitlement for a build in which every status
 * resolves to the FREE edition. LicenseStatus stores the recorded fields and recomputes its
 * capability flags from the shared resolver on each read. CalteMexLicenseSession keeps the current
 * status and a cached entitlement, and Initialize replaces both before it raises StatusChanged.
 */
using DataQualityForms;

namespace CalteMex.Licensing;

public sealed class LicenseStatus
{
    public CalteMexLicenseState State { get; init; }
    public string InstallationId { get; init; } = string.Empty;
    public DateTime? TrialStartedUtc { get; init; }
    public DateTime? TrialEndsUtc { get; init; }
    public int TrialDaysRemaining { get; init; }
    public bool IsFirstRun { get; init; }
    public CalteMexDeclaredUseCategory DeclaredUseCategory { get; init; }
    public LicensingProviderMode ProviderMode { get; init; }
    internal LicenseActivationMode EntitlementEvidence { get; init; }
    internal DateTime? AnnualAuthorizationDeadlineUtc { get; init; }
    /// <summary>
    /// Any provider value other than the two named ones shows as Legacy.
    /// </summary>
    public string ProviderDisplayName => ProviderMode switch
    {
        LicensingProviderMode.LemonSqueezy => "Lemon Squeezy",
        LicensingProviderMode.CloudflareGateway => "CalteMex Licensing Service",
        _ => "Legacy"
    };
    public bool CanStartProTrial { get; init; }
    public bool ProTrialHasBeenUsed { get; init; }
    public bool NeedsUseCategorySelection { get; init; }
    /// <summary>
    /// Each of these four reads builds a fresh entitlement that ignores the status fields:
    /// FreePersonal, modify allowed, not paid, not trial, so CanModify and IsFreePersonal are true
    /// and IsLicensed and IsProTrial are false.
    /// </summary>
    public bool CanModify => EntitlementResolver.CreateFreeEntitlement(this).CanModifyCollectionData;
    public bool IsLicensed => EntitlementResolver.CreateFreeEntitlement(this).IsPaid;
    public bool IsFreePersonal => EntitlementResolver.CreateFreeEntitlement(this).Edition == CalteMexEdition.FreePersonal;
    public bool IsProTrial => EntitlementResolver.CreateFreeEntitlement(this).IsTrial;
    public string Summary => "CalteMex FREE — no activation required";
    public string Detail { get; init; } = string.Empty;
}

public static class CalteMexLicenseSession
{
    public static event EventHandler? StatusChanged;

    public static LicenseStatus Current => _current;

    /// <summary>
    /// When a deadline is set, the entitlement is resolved again on every read and the cache is
    /// bypassed.
    /// </summary>
    public static LicenseEntitlement Entitlement => _current.AnnualAuthorizationDeadlineUtc.HasValue
        ? EntitlementResolver.ResolveEntitlement(_current)
        : _entitlement;

    private static LicenseStatus _current = new()
    {
        State = CalteMexLicenseState.FreePersonal,
        Detail = "Licensing has not been initialized."
    };

    /// <summary>
    /// Static initializers run in textual order, so _current above is already assigned when this
    /// resolves.
    /// </summary>
    private static LicenseEntitlement _entitlement = EntitlementResolver.ResolveEntitlement(_current);

    internal static void Initialize(LicenseStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);
        // The argument is only checked for null; the stored status is always this fixed FREE
        // personal one.
        _current = new LicenseStatus { State = CalteMexLicenseState.FreePersonal, DeclaredUseCategory = CalteMexDeclaredUseCategory.Personal, Detail = "CalteMex FREE — no activation required" };
        _entitlement = EntitlementResolver.ResolveEntitlement(_current);
        StatusChanged?.Invoke(null, EventArgs.Empty);
    }
}
