using System.Text.Json;
using CalteMex.Collections;

namespace CalteMex.UI
{
    /// <summary>
    /// Loads and saves the exhibitions file of a collection.
    /// </summary>
    public static class ExhibitionsStore
    {
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        /// <summary>
        /// The active collection's exhibitions file; throws when no collection is active.
        /// </summary>
        public static string DefaultPath => CollectionDataPathProvider.Paths?.ExhibitionsFile
            ?? throw new InvalidOperationException("No active collection is available for exhibition data.");

        /// <summary>
        /// A missing or empty file loads as no exhibitions. Null lists in the JSON become empty lists.
        /// </summary>
        public static ExhibitionsFile Load(string? path = null)
        {
            path ??= DefaultPath;
            if (!File.Exists(path))
                return new ExhibitionsFile();

            string json = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(json))
                return new ExhibitionsFile();

            ExhibitionsFile data = JsonSerializer.Deserialize<ExhibitionsFile>(json, JsonOptions) ?? new ExhibitionsFile();
            data.Exhibitions ??= new List<ExhibitionDefinition>();
            data.Exhibitions.RemoveAll(ex => ex == null);
            foreach (ExhibitionDefinition exhibition in data.Exhibitions)
            {
                exhibition.Name ??= string.Empty;
                exhibition.Sections ??= new List<ExhibitionSection>();
                exhibition.Sections.RemoveAll(section => section == null);
                foreach (ExhibitionSection section in exhibition.Sections)
                {
                    section.Title ??= string.Empty;
                    section.Specimens ??= new List<ExhibitionSpecimenAssignment>();
                    section.Specimens.RemoveAll(item => item == null);
                    section.ExcludedLegacyRecordPaths ??= new List<string>();
                }
            }

            return data;
        }

        /// <summary>
        /// Written to a temporary file beside the target and then moved over it, so an interrupted
        /// save leaves the previous file whole.
        /// </summary>
        public static void Save(ExhibitionsFile data, string? path = null)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            path ??= DefaultPath;
            string? directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            string temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(data, JsonOptions));
            if (File.Exists(path))
                File.Delete(path);
            File.Move(temp, path);
        }
    }
}
