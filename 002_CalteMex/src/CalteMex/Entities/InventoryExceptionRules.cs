/*
 * Decides which inventory statuses count as exceptions.
 */
namespace CalteMex.Entities;

public static class InventoryExceptionRules
{
    /// <summary>
    /// Uses ordinal, case-sensitive matching against three fixed texts. For example, "notfound"
    /// returns false.
    /// </summary>
    public static bool IsExceptionStatus(string status)
    {
        return string.Equals(
                   status,
                   "NotFound",
                   StringComparison.Ordinal) ||
               string.Equals(
                   status,
                   "WrongLocation",
                   StringComparison.Ordinal) ||
               string.Equals(
                   status,
                   "Unexpected",
                   StringComparison.Ordinal);
    }
}
