/*
 * Fixes this build at the FreePersonal edition and checks or clamps requested editions against
 * that ceiling, with FreePersonal as the floor.
 */
namespace CalteMex.Licensing;

public static class CalteMexBuild
{
    public const CalteMexEdition MaximumEdition = CalteMexEdition.FreePersonal;
    public const string EditionId = "Free";

    public const bool IsDevelopmentBuild = false;

    public static bool SupportsEdition(CalteMexEdition edition)
    {
        return Enum.IsDefined(edition) &&
               edition <= MaximumEdition &&
               edition >= CalteMexEdition.FreePersonal;
    }

    public static CalteMexEdition CapToBuildMaximum(CalteMexEdition edition)
    {
        // Values with no named enum member become FreePersonal instead of passing through the
        // comparison below.
        if (!Enum.IsDefined(edition))
        {
            return CalteMexEdition.FreePersonal;
        }

        return edition <= MaximumEdition ? edition : MaximumEdition;
    }
}
