using CalteMex.Collections;
using CalteMex.Entities;

namespace CalteMex;

/// <summary>
/// The link between a specimen and a place in its site's stratigraphic column: writes the
/// position into the specimen record and finds the site record the position refers to.
/// </summary>
internal static class StratigraphicSpecimenLinkService
{
    /// <summary>
    /// Stores the position in the specimen file. A blank return means success; otherwise the
    /// text tells what failed.
    /// </summary>
    public static string PersistPosition(string specimenPath, StratigraphicSpecimenPosition position)
    {
        if (string.IsNullOrWhiteSpace(specimenPath) || !File.Exists(specimenPath))
            return "The specimen file could not be found.";
        if (position == null)
            return "No stratigraphic position was given.";

        try
        {
            var record = JsonStore.LoadOrNew<MuseumSpecimenRecord>(specimenPath);
            record.GeologyAndContext.StratigraphicPosition = position;
            JsonStore.Save(specimenPath, record);
            return string.Empty;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// The site file of the link: first the stored relative path (against the specimen's folder,
    /// then the collection's Sites folder), then a site record whose identity matches the stored
    /// site id. Null when none is found.
    /// </summary>
    public static string? ResolveSitePathFromSpecimen(string specimenPath, StratigraphicSpecimenPosition position)
    {
        if (position == null)
            return null;

        string? sitesFolder = CollectionDataPathProvider.SitesFolder;
        if (!string.IsNullOrWhiteSpace(position.SiteRelativePath))
        {
            var candidates = new List<string>();
            string? specimenFolder = string.IsNullOrWhiteSpace(specimenPath) ? null : Path.GetDirectoryName(Path.GetFullPath(specimenPath));
            if (specimenFolder != null)
                candidates.Add(Path.Combine(specimenFolder, position.SiteRelativePath));
            if (!string.IsNullOrWhiteSpace(sitesFolder))
            {
                candidates.Add(Path.Combine(sitesFolder, position.SiteRelativePath));
                candidates.Add(Path.Combine(sitesFolder, Path.GetFileName(position.SiteRelativePath)));
            }
            string? found = candidates.Select(Path.GetFullPath).FirstOrDefault(File.Exists);
            if (found != null)
                return found;
        }

        if (position.SiteRecordId is not Guid siteId || string.IsNullOrWhiteSpace(sitesFolder) || !Directory.Exists(sitesFolder))
            return null;

        foreach (string sitePath in Directory.EnumerateFiles(sitesFolder, "*.json", SearchOption.TopDirectoryOnly))
        {
            try
            {
                if (JsonStore.LoadOrNew<MuseumSpecimenRecord>(sitePath).RecordIdentity?.UniqueId == siteId)
                    return sitePath;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Text.Json.JsonException)
            {
                // An unreadable site file cannot be the target; the search goes on.
            }
        }
        return null;
    }
}
