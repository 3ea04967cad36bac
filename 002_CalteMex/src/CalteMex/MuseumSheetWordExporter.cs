/*
 * Builds a Word report from a specimen JSON file by copying a template .docx and appending
 * paragraphs to the copy's body. FillFromJson parses the JSON once. It then walks the catalogue's
 * section order and, for each section the caller chose, reads the root properties mapped in
 * SectionProperties. Flatten turns those properties into text lines, recursing through objects and
 * arrays and using Label for readable names. The raw JSON appendix section instead reprints the
 * file line by line in a small monospace font. Every paragraph goes through the local Add helper,
 * which places it before the body's last section properties.
 */
using System.Globalization;
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace CalteMex.WordExport;

/// <summary>
/// Section-based Word export: copies the template and appends, for each chosen section in report
/// order, a heading and one "label: value" paragraph per filled field of that section of the
/// specimen JSON (nested objects and lists flattened). The raw JSON appendix adds the whole file.
/// </summary>
public static class MuseumSheetWordExporter
{
    /// <summary>The JSON property each section reads, in snake case as the records store them.</summary>
    private static readonly Dictionary<ExportSection, string[]> SectionProperties = new()
    {
        [ExportSection.RecordIdentity] = new[] { "record_identity" },
        [ExportSection.SourceAndAssets] = new[] { "source_and_assets" },
        [ExportSection.TaxonomyAndIdentification] = new[] { "taxonomy_and_identification" },
        [ExportSection.PhysicalDescription] = new[] { "physical_description" },
        [ExportSection.TaphonomyAndPaleoecology] = new[] { "taphonomy_and_paleoecology", "taphonomy", "paleoecological_interpretation" },
        [ExportSection.GeologyAndContext] = new[] { "geology_and_context" },
        [ExportSection.Provenance] = new[] { "provenance" },
        [ExportSection.References] = new[] { "references" },
        [ExportSection.ConservationAndStorage] = new[] { "conservation_and_storage" },
        [ExportSection.Preparation] = new[] { "preparation" },
        [ExportSection.AdministrationAndValue] = new[] { "administration_and_value" },
        [ExportSection.PublicExhibit] = new[] { "public_exhibit" },
        [ExportSection.AiExtensions] = new[] { "ai_extensions" },
        [ExportSection.Drawing] = new[] { "drawing" }
    };

    public static void FillFromJson(string jsonPath, string templateDocxPath, string outputDocxPath, IReadOnlyCollection<ExportSection> sections, WordExportPreset preset)
    {
        // Both inputs are checked before anything is written, so a missing file creates no output
        // copy.
        if (!File.Exists(jsonPath)) throw new FileNotFoundException("JSON file not found.", jsonPath);
        if (!File.Exists(templateDocxPath)) throw new FileNotFoundException("Template .docx not found.", templateDocxPath);

        // The text is kept as a string because the raw JSON appendix reprints it. Parsing accepts
        // trailing commas and skips comments.
        string json = File.ReadAllText(jsonPath);
        using JsonDocument document = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
        string? outputDirectory = Path.GetDirectoryName(outputDocxPath);
        // A bare file name has an empty directory part, so no folder is created and the copy goes
        // to the current directory.
        if (!string.IsNullOrWhiteSpace(outputDirectory))
            Directory.CreateDirectory(outputDirectory);
        // Overwrites any existing output file. The template itself is only read.
        File.Copy(templateDocxPath, outputDocxPath, true);

        using WordprocessingDocument word = WordprocessingDocument.Open(outputDocxPath, true);
        // A template without a main part, document or body gets empty ones, so the appends below
        // always have a body to target.
        MainDocumentPart main = word.MainDocumentPart ?? word.AddMainDocumentPart();
        main.Document ??= new Document(new Body());
        Body body = main.Document.Body ?? main.Document.AppendChild(new Body());
        // Paragraphs go before the final section properties, which must stay last in the body.
        OpenXmlElement? sectionProperties = body.Elements<SectionProperties>().LastOrDefault();

        // Every insert goes before the same captured element, and each new paragraph lands after
        // the previous one, so paragraphs keep the order of the calls.
        void Add(Paragraph paragraph)
        {
            if (sectionProperties != null)
                body.InsertBefore(paragraph, sectionProperties);
            else
                body.AppendChild(paragraph);
        }

        // The title is the JSON file name without extension, a dash and the preset's name:
        // "record.json" gives "record — " followed by the preset. Size "40" half-points is 20 pt.
        Add(Heading(Path.GetFileNameWithoutExtension(jsonPath) + " — " + preset, "40"));
        // The order comes from the catalogue, so the order of the caller's collection has no
        // effect. Sections absent from it are skipped.
        foreach ((ExportSection section, string name) in ExportSectionCatalog.Ordered)
        {
            if (!sections.Contains(section))
                continue;

            if (section == ExportSection.RawJsonAppendix)
            {
                Add(Heading(name, "28"));
                // CRLF becomes LF before splitting, so a Windows file leaves no stray carriage
                // returns. Each line, blank ones included, becomes its own 8 pt paragraph, and its
                // spaces are kept so indentation survives.
                foreach (string line in json.Replace("\r\n", "\n").Split('\n'))
                    Add(new Paragraph(new Run(new RunProperties(new RunFonts { Ascii = "Consolas", HighAnsi = "Consolas" }, new FontSize { Val = "16" }), new Text(line) { Space = SpaceProcessingModeValues.Preserve })));
                continue;
            }

            var lines = new List<string>();
            // A section with no mapped property, or a root that is not an object, yields no lines.
            // TaphonomyAndPaleoecology reads up to three properties, and their lines share one
            // heading in that order.
            if (SectionProperties.TryGetValue(section, out string[]? properties) && document.RootElement.ValueKind == JsonValueKind.Object)
            {
                foreach (string property in properties)
                {
                    if (document.RootElement.TryGetProperty(property, out JsonElement value))
                        Flatten(value, string.Empty, lines);
                }
            }
            Add(Heading(name, "28"));
            // The heading is always written, with a placeholder when nothing was filled, so every
            // chosen section appears.
            if (lines.Count == 0)
                Add(new Paragraph(new Run(new Text("(no data)"))));
            foreach (string line in lines)
                Add(new Paragraph(new Run(new Text(line) { Space = SpaceProcessingModeValues.Preserve })));
        }

        main.Document.Save();
    }

    /// <summary>
    /// halfPoints is the Open XML font size in half-points: "28" is 14 pt.
    /// </summary>
    private static Paragraph Heading(string text, string halfPoints)
        => new(new Run(new RunProperties(new Bold(), new FontSize { Val = halfPoints }), new Text(text)));

    /// <summary>Filled leaves only, each as "path: value" with readable labels.</summary>
    private static void Flatten(JsonElement element, string label, List<string> lines)
    {
        // Null values, undefined values and blank strings add nothing, so empty fields drop out.
        // For example, {"catalog_number":"A1","tags":["x","y"]} gives "Catalog number: A1", "Tags
        // 1: x" and "Tags 2: y".
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (JsonProperty property in element.EnumerateObject())
                    Flatten(property.Value, label.Length == 0 ? Label(property.Name) : label + " › " + Label(property.Name), lines);
                break;
            case JsonValueKind.Array:
                int index = 1;
                foreach (JsonElement item in element.EnumerateArray())
                    Flatten(item, label + " " + (index++).ToString(CultureInfo.InvariantCulture), lines);
                break;
            case JsonValueKind.String:
                string? text = element.GetString();
                if (!string.IsNullOrWhiteSpace(text))
                    lines.Add(label + ": " + text!.Trim());
                break;
            case JsonValueKind.Number:
            case JsonValueKind.True:
            case JsonValueKind.False:
                // Numbers and booleans keep their raw JSON text, so 3.50 stays "3.50" and true
                // stays "true".
                lines.Add(label + ": " + element.GetRawText());
                break;
        }
    }

    /// <summary>"site_name" gives "Site name".</summary>
    private static string Label(string propertyName)
    {
        // A name of only underscores or spaces trims to empty, and the original name is then
        // returned instead of indexing an empty string. "_x" gives "X".
        string text = propertyName.Replace('_', ' ').Trim();
        return text.Length == 0 ? propertyName : char.ToUpperInvariant(text[0]) + text.Substring(1);
    }
}
