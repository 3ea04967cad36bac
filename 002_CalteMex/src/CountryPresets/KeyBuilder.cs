using System.Globalization;

namespace CountryPresets;

/// <summary>
/// Keys of the taxa that a PBDB taxonomy build collects. A taxon with a PBDB number is keyed by
/// rank and number, so every occurrence of it lands on one node whatever its parent; one without a
/// number by rank and name. A synthetic placeholder ("Unassigned Order") belongs to its parent, so
/// its key holds the parent key too.
/// </summary>
internal static class KeyBuilder
{
    public static string BuildKey(string rank, string name, long? pbdbNo, string? parentKey, bool isSynthetic)
    {
        string normalizedRank = (rank ?? string.Empty).Trim();
        string normalizedName = string.Join(" ", (name ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

        if (isSynthetic)
            return normalizedRank + "|synthetic|" + (parentKey ?? string.Empty) + "|" + normalizedName;

        if (pbdbNo.HasValue)
            return normalizedRank + "|pbdb|" + pbdbNo.Value.ToString(CultureInfo.InvariantCulture);

        return normalizedRank + "|name|" + normalizedName;
    }
}
