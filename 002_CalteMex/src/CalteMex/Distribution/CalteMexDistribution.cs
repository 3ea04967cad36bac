namespace CalteMex.Distribution;

/// <summary>
/// Identity of this package. The FREE edition ships as a portable folder: the program and its
/// data folders live together, so the folder must stay writable. The build stamps the same id
/// into the assembly metadata, and BuildIdentityValidator compares the two.
/// </summary>
public static class CalteMexDistribution
{
    public const string DistributionId = "Portable";

    public static bool IsPortable => true;
}
