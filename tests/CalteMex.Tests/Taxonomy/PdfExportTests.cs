/*
 * Checks the PDF export end to end. A record is deserialized from JSON and written to a temporary
 * folder by SpecimenPdfService, then the file is reopened with PdfSharp and its page content
 * streams are searched for the expected text. The second case turns on the provenance flag for
 * sensitive locality data. It expects the locality label to be missing from the PDF, the country
 * to remain, and the caller's record to be unchanged. Each test works in its own GUID-named folder
 * and deletes it in finally.
 */
using System.Text;
using CalteMex.Entities;
using CalteMex.Pdf;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace CalteMex.Tests.Taxonomy;

public class PdfExportTests
{
    /// <summary>
    /// Minimal record with only identity, genus and species, and provenance country and locality;
    /// the snake_case property names are what MuseumSpecimenRecord deserializes from, since the
    /// later asserts find these values in the PDF.
    /// </summary>
    private const string RecordJson =
        "{\"record_identity\":{\"inventory_number\":\"A-17\",\"record_title\":\"Ammonite from the Lias\",\"unique_id\":\"3f2504e0-4f89-11d3-9a0c-0305e82c3301\"}," +
        "\"taxonomy_and_identification\":{\"scientific_classification\":{\"genus\":\"Dactylioceras\",\"species\":\"commune\"}}," +
        "\"provenance\":{\"country\":{\"Id\":\"fr\",\"Label\":\"France\"},\"locality\":{\"Id\":\"sc\",\"Label\":\"Secret Cliff\"}}}";

    [Fact]
    public void PdfIsWrittenForRecordAndReadsBack()
    {
        string folder = NewFolder();
        try
        {
            var record = System.Text.Json.JsonSerializer.Deserialize<MuseumSpecimenRecord>(RecordJson)!;
            string output = Path.Combine(folder, "A-17.pdf");

            // Images are left out, so the output depends only on the JSON fields above.
            SpecimenPdfResult result = new SpecimenPdfService().CreatePdf(record, output, new SpecimenPdfOptions { IncludeImages = false });

            Assert.True(result.PageCount >= 1);
            using PdfDocument pdf = PdfReader.Open(output, PdfDocumentOpenMode.Import);
            // The page count the service reports is checked against the file as PdfSharp reads it
            // back.
            Assert.Equal(result.PageCount, pdf.PageCount);
            // The title joins the inventory number and the record title with a spaced em dash.
            Assert.Equal("A-17 — Ammonite from the Lias", pdf.Info.Title);
            // Text from every page is concatenated, so the asserts pass wherever the page breaks
            // fall.
            string content = string.Concat(Enumerable.Range(0, pdf.PageCount).Select(i => PageText(pdf.Pages[i])));
            Assert.Contains("Dactylioceras commune", content);
            Assert.Contains("France", content);
            Assert.Contains("Secret Cliff", content);
            Assert.False(result.LocalityWasRedacted);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void SensitiveLocalityIsWithheldFromPdf()
    {
        string folder = NewFolder();
        try
        {
            // A plain string replace inserts hide_sensitive_locality_data as the first provenance
            // property, leaving every other field as in the first test.
            var record = System.Text.Json.JsonSerializer.Deserialize<MuseumSpecimenRecord>(RecordJson.Replace("\"provenance\":{", "\"provenance\":{\"hide_sensitive_locality_data\":true,"))!;
            string output = Path.Combine(folder, "A-17.pdf");

            SpecimenPdfResult result = new SpecimenPdfService().CreatePdf(record, output, new SpecimenPdfOptions { IncludeImages = false });

            Assert.True(result.LocalityWasRedacted);
            using PdfDocument pdf = PdfReader.Open(output, PdfDocumentOpenMode.Import);
            string content = string.Concat(Enumerable.Range(0, pdf.PageCount).Select(i => PageText(pdf.Pages[i])));
            Assert.Contains("France", content);
            Assert.DoesNotContain("Secret Cliff", content);
            // The caller's record keeps its locality; only the report copy is redacted.
            Assert.Equal("Secret Cliff", record.Provenance!.Locality!.Label);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// Gets a page's raw text by decoding each content stream, after its filter is undone, as
    /// Windows-1252; the asserts see a label only if its characters appear as literal bytes in
    /// those streams.
    /// </summary>
    private static string PageText(PdfPage page)
    {
        var text = new StringBuilder();
        foreach (var item in page.Contents.Elements)
        {
            // Only content entries that are indirect references to a dictionary with a stream add
            // text; any other element is skipped.
            if (item is PdfSharp.Pdf.Advanced.PdfReference reference && reference.Value is PdfDictionary dictionary && dictionary.Stream != null)
                text.Append(Encoding.GetEncoding(1252).GetString(dictionary.Stream.UnfilteredValue));
        }
        return text.ToString();
    }

    private static string NewFolder()
    {
        // A fresh GUID suffix keeps separate runs, or folders left behind by an earlier run, from
        // sharing a folder.
        string folder = Path.Combine(Path.GetTempPath(), "p7-export-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
