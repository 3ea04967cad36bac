/*
 * Writes two specimens as minimal JSON records, renders the first page of a label sheet to a
 * bitmap, and checks by pixel which label slots received text. The template is a three by six grid
 * with a single FossilName element. On plain paper the labels fill from slot 0, and the 4 passed
 * to the document has no effect there. On an Avery sheet the same 4 is the starting slot, so slots
 * 0 to 3 stay blank and the two labels land in slots 4 and 5.
 */
using System.Drawing;
using CalteMex.Labels;

namespace CalteMex.Tests.Locations;

public class SpecimenLabelSheetTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "CalteMexLabels-" + Guid.NewGuid().ToString("N"));

    public SpecimenLabelSheetTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void Two_specimens_fill_the_first_two_slots_of_a_plain_sheet()
    {
        var records = new[] { Specimen("A-1", "Asteroceras"), Specimen("A-2", "Dactylioceras") };
        // The record names only a genus, so FossilName resolves to the genus.
        Assert.Equal("Asteroceras", records[0]["FossilName"]);

        // 850 by 1100 pixels is a letter-size page of 8.5 by 11 inches at the preview's hundred
        // pixels per inch.
        using var document = new SpecimenLabelPrintDocument(records, Template(SpecimenLabelMedia.PlainPaper), 4, false);
        using Bitmap page = document.RenderFirstPagePreview(850, 1100);

        // The preview is drawn at one pixel per hundredth of an inch, the layout's own unit.
        Assert.True(HasInk(page, 0));
        Assert.True(HasInk(page, 1));
        Assert.False(HasInk(page, 2));
        Assert.False(HasInk(page, 4));
    }

    [Fact]
    public void An_avery_sheet_starts_at_the_chosen_position()
    {
        var records = new[] { Specimen("A-1", "Asteroceras"), Specimen("A-2", "Dactylioceras") };

        using var document = new SpecimenLabelPrintDocument(records, Template(SpecimenLabelMedia.AverySheet), 4, false);
        using Bitmap page = document.RenderFirstPagePreview(850, 1100);

        Assert.False(HasInk(page, 0));
        Assert.True(HasInk(page, 4));
        Assert.True(HasInk(page, 5));
        Assert.False(HasInk(page, 6));
    }

    private SpecimenLabelRecordData Specimen(string inventory, string genus)
    {
        string path = Path.Combine(_folder, inventory + ".json");
        File.WriteAllText(path, "{\"record_identity\":{\"unique_id\":\"" + Guid.NewGuid() + "\",\"inventory_number\":\"" + inventory + "\"}," +
            "\"taxonomy_and_identification\":{\"scientific_classification\":{\"genus\":\"" + genus + "\"}}}");
        return SpecimenLabelRecordData.Load(path, "Teaching collection", "TC", "Museum");
    }

    private static SpecimenLabelTemplate Template(SpecimenLabelMedia media) => new()
    {
        Id = "test", Name = "Test", Media = media, BorderStyle = "None",
        LabelWidthInches = 2.5, LabelHeightInches = 1.5, LeftMarginInches = .35, TopMarginInches = .35,
        HorizontalGapInches = .15, VerticalGapInches = .15, Columns = 3, Rows = 6,
        Elements = { new SpecimenLabelElement { Text = "{FossilName}", X = .05f, Y = .2f, Width = .9f, Height = .6f, FontSizePt = 14, AutoFit = false } }
    };

    /// <summary>True when the label slot holds any pixel darker than the white paper.</summary>
    private static bool HasInk(Bitmap page, int slot)
    {
        // Slot rectangles come from a plain-paper template even for the Avery test; the two
        // templates differ only in media, so the geometry is the same.
        RectangleF r = SpecimenLabelRenderer.GetLabelRectangle(Template(SpecimenLabelMedia.PlainPaper), slot);
        // A 2-pixel inset keeps slot edges out of the check; every column and every second row is
        // sampled, and a pixel counts as ink only when all three channels are below 128.
        for (int x = (int)r.Left + 2; x < (int)r.Right - 2; x += 1)
        for (int y = (int)r.Top + 2; y < (int)r.Bottom - 2; y += 2)
        {
            Color c = page.GetPixel(x, y);
            if (c.R < 128 && c.G < 128 && c.B < 128) return true;
        }

        return false;
    }
}
