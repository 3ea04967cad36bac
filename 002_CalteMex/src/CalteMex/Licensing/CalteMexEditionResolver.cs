/*
 * Derives an edition from a license status through the free entitlement built for it.
 */
using DataQualityForms;

namespace CalteMex.Licensing;

public static class CalteMexEditionResolver
{
    public static CalteMexEdition Resolve(LicenseStatus status)
    {
        return EntitlementResolver.CreateFreeEntitlement(status).Edition;
    }
}
