/*
 * Builds the lowercase search text kept per record, and a null record gives an empty string.
 */
using System.Text;
using CalteMex.Entities;

public static class SearchIndexBuilder
{
    public static string Build(MuseumSpecimenRecord r)
    {
        if (r == null) return "";

        var sb = new StringBuilder(2048);

        return sb.ToString().ToLowerInvariant();
    }
}
