/*
 * Carries one immutable entitlement decision: its edition, its modify, paid and trial flags,
 * whether it is authoritative, and an issue with detail text. A null detail is stored as an empty
 * string.
 */
namespace CalteMex.Licensing;
public sealed class LicenseEntitlement
{
    internal LicenseEntitlement(CalteMexEdition edition, bool canModify, bool isPaid, bool isTrial, bool isAuthoritative, LicenseEntitlementIssue issue, string detail) { Edition = edition; CanModifyCollectionData = canModify; IsPaid = isPaid; IsTrial = isTrial; IsAuthoritative = isAuthoritative; Issue = issue; Detail = detail ?? string.Empty; }
    public CalteMexEdition Edition { get; }
    public bool CanModifyCollectionData { get; }
    public bool IsPaid { get; }
    public bool IsTrial { get; }
    /// <summary>
    /// True only for an authoritative Institutional entitlement that allows no edits and is neither
    /// paid nor trial.
    /// </summary>
    public bool IsInstitutionalAnnualReadOnly => Edition == CalteMexEdition.Institutional && !CanModifyCollectionData && IsAuthoritative && !IsPaid && !IsTrial;
    public bool IsAuthoritative { get; }
    public LicenseEntitlementIssue Issue { get; }
    public string Detail { get; }
}
