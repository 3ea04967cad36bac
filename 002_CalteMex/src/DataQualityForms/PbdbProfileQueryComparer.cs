/*
 * Treats two PBDB profile queries as the same when both are null, are the same object, or have
 * ordinally equal DisplayName values, so "Hell Creek" and "hell creek" differ.
 */
using CalteMex.Pbdb.Profiles;

namespace DataQualityForms;

internal static class PbdbProfileQueryComparer
{
    public static bool AreSameProfileQuery(PbdbProfileQuery? a, PbdbProfileQuery? b)
    {
        if (ReferenceEquals(a, b))
            return true;

        if (a is null || b is null)
            return false;

        return string.Equals(a.DisplayName, b.DisplayName, StringComparison.Ordinal);
    }
}
