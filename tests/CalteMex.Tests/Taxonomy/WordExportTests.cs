/*
 * Writes a JSON record, and for one test a Word template, to a fresh temporary folder, runs an
 * exporter, and reads the resulting .docx back with the Open XML SDK. The first test fills
 * {{path}} placeholders from the record and checks that unmatched paths are reported. The other
 * two run the identification report on JSON with French keys, checking the fallback text for a
 * null section and that each heading style used is also defined. Each test deletes its folder in a
 * finally block.
 */
using CalteMex.WordExport;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace CalteMex.Tests.Taxonomy;

public class WordExportTests
{
    /// <summary>
    /// Country and locality are {Id, Label} objects, and there is no land_owner value, so a
    /// placeholder for it cannot be matched.
    /// </summary>
    private const string RecordJson =
        "{\"record_identity\":{\"inventory_number\":\"A-17\",\"record_title\":\"Ammonite from the Lias\"}," +
        "\"taxonomy_and_identification\":{\"scientific_classification\":{\"genus\":\"Dactylioceras\",\"species\":\"commune\"}}," +
        "\"provenance\":{\"country\":{\"Id\":\"fr\",\"Label\":\"France\"},\"locality\":{\"Id\":\"sc\",\"Label\":\"Secret Cliff\"}}}";

    [Fact]
    public void WordTemplateIsFilledFromRecordAndMissingPathsReported()
    {
        string folder = NewFolder();
        try
        {
            string json = Path.Combine(folder, "A-17.json");
            File.WriteAllText(json, RecordJson);
            string template = Path.Combine(folder, "sheet.docx");
            using (var document = WordprocessingDocument.Create(template, WordprocessingDocumentType.Document))
            {
                MainDocumentPart main = document.AddMainDocumentPart();
                // Each placeholder sits whole in one run, and Space Preserve keeps the space after
                // each colon. The first placeholder has spaces inside its braces and the others do
                // not, so both spellings are exercised.
                main.Document = new Document(new Body(
                    new Paragraph(new Run(new Text("Inventory: {{ record_identity.inventory_number }}") { Space = SpaceProcessingModeValues.Preserve })),
                    new Paragraph(new Run(new Text("Genus: {{taxonomy_and_identification.scientific_classification.genus}}") { Space = SpaceProcessingModeValues.Preserve })),
                    new Paragraph(new Run(new Text("Owner: {{provenance.land_owner}}") { Space = SpaceProcessingModeValues.Preserve }))));
            }
            // The "out" folder does not exist yet, so the export has to create it.
            string output = Path.Combine(folder, "out", "A-17.docx");

            PlaceholderExportResult result = MuseumSheetPlaceholderWordExporter.FillPlaceholdersFromJson(json, template, output);

            string text;
            using (var document = WordprocessingDocument.Open(output, false))
                text = string.Join("\n", document.MainDocumentPart!.Document.Body!.Descendants<Paragraph>().Select(p => p.InnerText));
            Assert.Contains("Inventory: A-17", text);
            Assert.Contains("Genus: Dactylioceras", text);
            // No braces may remain, so even the unmatched land_owner placeholder must be removed
            // or replaced.
            Assert.DoesNotContain("{{", text);
            // The unmatched path is still reported back to the caller.
            Assert.Contains("provenance.land_owner", result.MissingJsonPaths);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void IdentificationReportWritesTheFallbackForANullSection()
    {
        string folder = NewFolder();
        try
        {
            string json = Path.Combine(folder, "A-17.json");
            // The identification section is explicitly null, while another top-level value is
            // present.
            File.WriteAllText(json, "{\"2_identification_et_classification\":null,\"11_niveau_de_certitude_global\":\"élevé\"}");
            string output = Path.Combine(folder, "A-17.docx");

            DocxExporter.ExportIdentificationEtPaleoecologie(json, output);

            using var document = WordprocessingDocument.Open(output, false);
            // "Non renseigné" is the fallback text expected in place of the null section.
            Assert.Contains("Non renseigné", document.MainDocumentPart!.Document.Body!.InnerText);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void IdentificationReportDefinesTheHeadingStylesItsHeadingsUse()
    {
        string folder = NewFolder();
        try
        {
            string json = Path.Combine(folder, "A-17.json");
            File.WriteAllText(json, "{\"2_identification_et_classification\":{\"determinations\":[{\"groupe\":\"Échinoderme\"}]}}");
            string output = Path.Combine(folder, "A-17.docx");

            DocxExporter.ExportIdentificationEtPaleoecologie(json, output);

            using var document = WordprocessingDocument.Open(output, false);
            // Collects each distinct paragraph style id that the body uses.
            string[] used = document.MainDocumentPart!.Document.Body!.Descendants<ParagraphStyleId>().Select(id => id.Val!.Value!).Distinct().ToArray();
            // Without a styles part this array is empty, so Single below throws and the test
            // fails.
            Style[] defined = document.MainDocumentPart.StyleDefinitionsPart?.Styles?.Elements<Style>().ToArray() ?? [];
            // Exactly the three heading styles are used, compared in sorted order.
            Assert.Equal(new[] { "Heading1", "Heading2", "Heading3" }, used.OrderBy(id => id));
            foreach (string id in used)
                Assert.NotNull(defined.Single(style => style.StyleId == id).StyleRunProperties?.Bold);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    private static string NewFolder()
    {
        // The "N" format gives 32 hex digits without hyphens, so every call gets a folder name of
        // its own.
        string folder = Path.Combine(Path.GetTempPath(), "p7-export-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
