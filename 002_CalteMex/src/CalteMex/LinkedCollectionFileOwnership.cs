using CalteMex.Collections;

namespace CalteMex;

/// <summary>
/// Decides whether an indexed record file belongs to the collection the main window is linked
/// to, so records of another collection never show in its index.
/// </summary>
internal static class LinkedCollectionFileOwnership
{
    /// <summary>True when the file lies in the active collection's data folder; false without one.</summary>
    public static bool IsFileInLinkedProject(string path, CollectionContext context)
    {
        string? root = context?.Paths?.DataFolder;
        if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(path))
            return false;
        try
        {
            string folder = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(folder, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
        {
            return false;
        }
    }
}
