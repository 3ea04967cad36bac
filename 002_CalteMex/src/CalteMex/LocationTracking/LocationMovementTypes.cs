/*
 * Fixed string names for location movement types and exceptional states, with a subset offered for
 * the user to choose.
 */
namespace CalteMex.LocationTracking;

/// <summary>Movement type and exceptional-state names.</summary>
public static class LocationMovementTypes
{
    public const string Permanent = "Permanent";
    public const string Temporary = "Temporary";
    public const string InTransit = "InTransit";
    public const string ReturnHome = "ReturnHome";
    public const string Unknown = "Unknown";
    public const string InitialPlacement = "InitialPlacement";
    public const string ContainerRelocation = "ContainerRelocation";
    public const string BulkReorganization = "BulkReorganization";
    public const string HomeReorganization = "HomeReorganization";
    public const string ReorganizationRollback = "ReorganizationRollback";

    /// <summary>
    /// Only four of the ten names are here; ReturnHome and the placement, relocation,
    /// reorganisation and rollback types are left out of this list.
    /// </summary>
    public static readonly string[] UserSelectable =
    [
        Permanent,
        Temporary,
        InTransit,
        Unknown
    ];
}
