/*
 * Checks a single collection definition and reports every problem found rather than stopping at
 * the first. Required fields, the ownership enum and the data folder are checked on their own.
 * When registered collections are supplied, ValidateUniqueness also rejects a shared ID or a data
 * folder that resolves to the same path.
 */
using CalteMex.Collections;

namespace CalteMex.Collections;

/// <summary>
/// Validates complete and editable collection definitions.
/// </summary>
public sealed class CollectionValidator
{
    /// <summary>
    /// Folder comparisons ignore case on Windows and are exact elsewhere.
    /// </summary>
    private static readonly StringComparer PathComparer = OperatingSystem.IsWindows()
        ? StringComparer.OrdinalIgnoreCase
        : StringComparer.Ordinal;

    public CollectionValidationResult Validate(
        CollectionDefinition collection,
        IEnumerable<CollectionDefinition>? registeredCollections = null)
    {
        var result = new CollectionValidationResult();

        if (collection is null)
        {
            result.AddError("A collection definition is required.");
            return result;
        }

        if (collection.Id == Guid.Empty)
        {
            result.AddError("The collection must have a valid unique ID.");
        }

        if (string.IsNullOrWhiteSpace(collection.Name))
        {
            result.AddError("The collection name is required.");
        }

        // IsDefined rejects numeric values cast to the enum that have no named member. Unspecified
        // passes this check but adds a warning.
        if (!Enum.IsDefined(collection.OwnershipCategory))
        {
            result.AddError("The collection ownership category is not recognized.");
        }
        else if (collection.OwnershipCategory == CollectionOwnershipCategory.Unspecified)
        {
            result.AddWarning("This legacy collection has not been classified as Personal or Institutional. Classify it in Collection Manager; no collection data will be changed.");
        }

        // Errors for a blank or unparsable folder are added to result here. A null return also
        // turns off the folder comparison in ValidateUniqueness.
        var normalizedDataFolder = NormalizeDataFolder(collection.DataFolder, result);

        // This is only a warning, so the result can still be valid.
        if (collection.ModifiedDateUtc < collection.CreatedDateUtc)
        {
            result.AddWarning("The modification date occurs before the creation date.");
        }

        if (registeredCollections is not null)
        {
            ValidateUniqueness(
                collection,
                normalizedDataFolder,
                registeredCollections,
                result);
        }

        return result;
    }

    /// <summary>
    /// Trims, expands environment variables, makes the path absolute and removes the trailing
    /// separator. On Windows, " C:\Data\Coll\ " becomes "C:\Data\Coll".
    /// </summary>
    private static string? NormalizeDataFolder(
        string? dataFolder,
        CollectionValidationResult result)
    {
        if (string.IsNullOrWhiteSpace(dataFolder))
        {
            result.AddError("The collection data folder is required.");
            return null;
        }

        try
        {
            var expanded = Environment.ExpandEnvironmentVariables(dataFolder.Trim());
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(expanded));
        }
        catch (Exception exception) when (
            exception is ArgumentException
                or NotSupportedException
                or PathTooLongException)
        {
            result.AddError(
                "The collection data folder is invalid: " + exception.Message);
            return null;
        }
    }

    private static void ValidateUniqueness(
        CollectionDefinition collection,
        string? normalizedDataFolder,
        IEnumerable<CollectionDefinition> registeredCollections,
        CollectionValidationResult result)
    {
        foreach (var existing in registeredCollections)
        {
            // Only the very same object is skipped; a separate object with the same ID counts as
            // another collection.
            if (ReferenceEquals(collection, existing))
            {
                continue;
            }

            // The ID check runs before the folder check, so it applies even when either folder is
            // blank.
            if (existing.Id == collection.Id)
            {
                result.AddError(
                    "Another registered collection already uses this collection ID.");
            }

            if (normalizedDataFolder is null
                || string.IsNullOrWhiteSpace(existing.DataFolder))
            {
                continue;
            }

            // A registered collection with an unusable folder is not reported. Its errors go to a
            // throwaway result, and the comparison is skipped.
            var existingDataFolder = NormalizeDataFolder(
                existing.DataFolder,
                new CollectionValidationResult());

            if (existingDataFolder is not null
                && PathComparer.Equals(
                    normalizedDataFolder,
                    existingDataFolder))
            {
                // Several clashing collections still produce one message, because AddError drops
                // repeats.
                result.AddError(
                    "Another registered collection already uses this data folder.");
            }
        }
    }
}
