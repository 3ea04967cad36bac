/*
 * Reads and writes the Resources list as a JSON catalog and supplies the built-in default links.
 * LoadLinks does not throw: a missing, unreadable or empty file gives the defaults, and otherwise
 * the stored links pass through NormalizeLinks. SaveLinks normalizes and then validates every link
 * before writing, so an invalid entry raises InvalidOperationException before the file is touched.
 * NormalizeLinks trims fields, fills missing values and rewrites SortOrder as 10, 20, 30 and so
 * on.
 */
using CalteMex.Distribution;
using CalteMex.OnlineResources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace PhoneScanner
{
    internal static class OnlineResourceStore
    {
        public static string FilePath => CalteMexPaths.OnlineResourcesFilePath;
        /// <summary>
        /// Property names match in any letter case on reading; output is indented.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

        public static IReadOnlyList<OnlineResourceLink> LoadLinks()
        {
            try
            {
                if (!File.Exists(FilePath)) return DefaultLinks();
                OnlineResourceCatalog? catalog = JsonSerializer.Deserialize<OnlineResourceCatalog>(File.ReadAllText(FilePath, Encoding.UTF8), JsonOptions);
                if (catalog?.Links == null) return DefaultLinks();
                return NormalizeLinks(catalog.Links);
            }
            catch { return DefaultLinks(); }
        }

        public static void SaveLinks(IEnumerable<OnlineResourceLink> links)
        {
            if (links == null) throw new ArgumentNullException(nameof(links));
            var normalized = NormalizeLinks(links).ToList();
            ValidateLinks(normalized);
            var filePath = FilePath;
            var directory = Path.GetDirectoryName(filePath);
            if (string.IsNullOrWhiteSpace(directory)) throw new InvalidOperationException("The Resources configuration folder could not be determined.");
            Directory.CreateDirectory(directory);
            var json = JsonSerializer.Serialize(new OnlineResourceCatalog { Version = 2, Links = normalized }, JsonOptions);
            // JSON goes to a temporary file beside the target, which is then moved over it with
            // overwrite, so the target is replaced by one move rather than rewritten in place.
            var tempPath = filePath + ".tmp";
            File.WriteAllText(tempPath, json, new UTF8Encoding(false));
            File.Move(tempPath, filePath, true);
        }

        /// <summary>
        /// Ten web links ordered 10 to 100; each call builds new objects with new Ids.
        /// </summary>
        public static List<OnlineResourceLink> DefaultLinks() => new List<OnlineResourceLink>
        {
            CreateWebLink("CalteMex Website", "CalteMex", "https://www.product-home.example/", "CalteMex product information, downloads, and news.", 10),
            CreateWebLink("Paleobiology Database", "Paleontology", "https://paleobiodb.org/", "Fossil occurrence, taxonomy, and paleobiology data.", 20),
            CreateWebLink("Ordovician Atlas", "Paleontology", "https://www.ordovicianatlas.org/", "Illustrated reference for Ordovician fossils and taxonomy.", 30),
            CreateWebLink("WoRMS", "Taxonomy", "https://www.marinespecies.org/", "World Register of Marine Species taxonomic reference.", 40),
            CreateWebLink("GBIF", "Taxonomy", "https://www.gbif.org/", "Global biodiversity occurrence and taxonomic information.", 50),
            CreateWebLink("Macrostrat", "Geology", "https://macrostrat.org/", "Geological maps, stratigraphy, and geologic unit information.", 60),
            CreateWebLink("Mindat", "Geology", "https://www.mindat.org/", "Mineral, rock, locality, and geological reference information.", 70),
            CreateWebLink("Biodiversity Heritage Library", "Literature", "https://www.biodiversitylibrary.org/", "Digitized biodiversity and natural-history literature.", 80),
            CreateWebLink("Google Scholar", "Literature", "https://scholar.google.com/", "Search scholarly literature across disciplines.", 90),
            CreateWebLink("The Fossil Forum", "Community", "https://www.thefossilforum.com/", "Fossil discussion, identification, collecting, and community resources.", 100)
        };

        public static List<OnlineResourceLink> NormalizeLinks(IEnumerable<OnlineResourceLink> links)
        {
            var result = new List<OnlineResourceLink>();
            var nextOrder = 10;
            // A null sequence yields an empty list; null entries are skipped and do not advance
            // nextOrder.
            foreach (var link in links ?? Array.Empty<OnlineResourceLink>())
            {
                if (link == null) continue;
                // A link counts as a local file when its type says so in any case, or when it has
                // a local path but no URL; anything else is "Web".
                var resourceType = string.Equals(link.ResourceType, "LocalFile", StringComparison.OrdinalIgnoreCase) || (!string.IsNullOrWhiteSpace(link.LocalPath) && string.IsNullOrWhiteSpace(link.Url)) ? "LocalFile" : "Web";
                // Missing Ids become a GUID of 32 hex digits without hyphens, null text becomes
                // empty, and a non-positive SortOrder falls back to the link's position times 10.
                result.Add(new OnlineResourceLink { Id = string.IsNullOrWhiteSpace(link.Id) ? Guid.NewGuid().ToString("N") : link.Id.Trim(), Name = (link.Name ?? string.Empty).Trim(), Category = string.IsNullOrWhiteSpace(link.Category) ? "Other" : link.Category.Trim(), Url = (link.Url ?? string.Empty).Trim(), ResourceType = resourceType, LocalPath = (link.LocalPath ?? string.Empty).Trim(), Description = (link.Description ?? string.Empty).Trim(), Enabled = link.Enabled, SortOrder = link.SortOrder > 0 ? link.SortOrder : nextOrder });
                nextOrder += 10;
            }
            // Stored orders 0, 5, 0 become 10, 5, 30, so the links sort second, first, third and
            // are renumbered 10, 20, 30; equal orders sort by name.
            return result.OrderBy(item => item.SortOrder).ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase).Select((item, index) => { item.SortOrder = (index + 1) * 10; return item; }).ToList();
        }

        private static void ValidateLinks(IEnumerable<OnlineResourceLink> links)
        {
            foreach (var link in links)
            {
                // The first invalid link stops the check; its message is prefixed with the link's
                // name.
                if (string.IsNullOrWhiteSpace(link.Name)) throw new InvalidOperationException("Every resource must have a name.");
                // Local files are checked only by path and other links only by URL.
                if (link.IsLocalFile)
                {
                    if (!ResourceTargetHelper.TryValidateLocalPath(link.LocalPath, out _, out var localError)) throw new InvalidOperationException(link.Name + ": " + localError);
                    continue;
                }
                if (!ResourceTargetHelper.TryValidateWebAddress(link.Url, out _, out var webError)) throw new InvalidOperationException(link.Name + ": " + webError);
            }
        }

        private static OnlineResourceLink CreateWebLink(string name, string category, string url, string description, int sortOrder) => new OnlineResourceLink { Id = Guid.NewGuid().ToString("N"), Name = name, Category = category, Url = url, ResourceType = "Web", LocalPath = string.Empty, Description = description, Enabled = true, SortOrder = sortOrder };
    }
}
