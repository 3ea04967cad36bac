/*
 * Shows forum support when no status is known, hides it for declared institutional use, and
 * otherwise shows it only for FreePersonal.
 */
namespace CalteMex.Licensing;

public static class FossilForumSupportPolicy
{
    public static bool ShouldShow(LicenseStatus? status)
    {
        if (status is null)
        {
            return true;
        }

        if (status.DeclaredUseCategory == CalteMexDeclaredUseCategory.Institutional)
        {
            return false;
        }

        return CalteMexEditionResolver.Resolve(status) == CalteMexEdition.FreePersonal;
    }
}
