/*
 * Builds the list of label templates offered for printing. LoadAll starts from the built-in
 * templates plus one template per Avery sheet in the catalogue, normalizes and validates each,
 * then reads JSON files from the shared template folder. Templates are keyed by case-insensitive
 * ID, so a saved file with a built-in's ID replaces that built-in. For administrators, LoadAll
 * first writes any missing built-ins into that folder as files. Normalize must run before
 * Validate, because Validate depends on the paper sizes, rows and columns that Normalize fills in
 * or clamps.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using CalteMex.Security;
using CalteMex.Storage;
using DrawingImage = System.Drawing.Image;

namespace CalteMex.Labels;

/// <summary>
/// Catalog label/template enumeration.
/// Saved templates win by ID; new built-ins can be installed alongside them without
/// overwriting the user's customized template files.
/// </summary>
public static class SpecimenLabelTemplateStore
{
    public static string TemplateRoot => CalteMexStoragePaths.SharedLabelTemplatesRoot;

    public static IReadOnlyList<SpecimenLabelTemplate> LoadAll()
    {
        // A mutable list is used so the catalogue-generated Avery templates can be appended to the
        // built-ins.
        var templates = BuiltIn().ToList();

        foreach (AverySheetDefinition sheet in AverySheetCatalogueStore.LoadAll())
        {
            SpecimenLabelTemplate averyTemplate = AverySheetTemplateFactory.Create(sheet);
            // The catalogue template with the ID "avery-5267" is skipped so the built-in legacy
            // layout keeps that ID. Without this skip, ToDictionary below would throw on the
            // duplicate key.
            if (!string.Equals(averyTemplate.Id, "avery-5267", StringComparison.OrdinalIgnoreCase))
                templates.Add(averyTemplate);
        }
        // Validate exceptions are not caught in this loop. A built-in or catalogue template that
        // does not fit its page therefore makes LoadAll throw, whereas a saved file that does not
        // fit is only skipped.
        foreach (SpecimenLabelTemplate template in templates)
        {
            Normalize(template);
            Validate(template);
        }

        // Because the comparer is case-insensitive, a saved file with the ID "Bag-Small" replaces
        // the built-in "bag-small".
        var byId = templates.ToDictionary(template => template.Id, template => template, StringComparer.OrdinalIgnoreCase);

        // Built-in shared templates are administrator-provisioned data, not something a normal
        // collector can add. Standard catalogue users can still print and select visible
        // templates, but must not attempt a write that Windows may legitimately reject.
        if (CalteMexSession.IsAdministrator)
        {
            // This runs before the folder scan, so files it writes during this call are read back
            // below. They serialize the same built-ins and replace those entries with equal
            // content. I/O and permission failures are ignored so the load still goes ahead.
            try { EnsureBuiltInTemplates(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        try
        {
            if (Directory.Exists(TemplateRoot))
            {
                // Sorting by path makes duplicates resolve predictably. If "a.json" and "b.json"
                // both carry the ID "x", b.json is read last and its template is kept.
                foreach (string file in Directory.EnumerateFiles(TemplateRoot, "*.json", SearchOption.TopDirectoryOnly)
                             .OrderBy(path => path, StringComparer.CurrentCultureIgnoreCase))
                {
                    try
                    {
                        SpecimenLabelTemplate? template = System.Text.Json.JsonSerializer.Deserialize<SpecimenLabelTemplate>(SharedJsonFileStore.ReadText(file, false), JsonOptions);
                        // Missing or blank IDs and names are rejected before Normalize trims them,
                        // so an ID made only of whitespace never enters the dictionary.
                        if (template is null || string.IsNullOrWhiteSpace(template.Id) || string.IsNullOrWhiteSpace(template.Name))
                            continue;
                        Normalize(template);
                        Validate(template);
                        // Uses indexer assignment rather than Add, so a file overwrites any
                        // earlier entry with the same ID instead of throwing.
                        byId[template.Id] = template;
                    }
                    catch (Exception)
                    {
                        // A malformed or partially saved label should not prevent the
                        // collection from loading or hide the built-in templates.
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An inaccessible template folder leaves the built-in templates available.
        }

        // Templates are grouped plain paper first, then cardstock, then Avery sheets, then any
        // other media, and sorted by name within each group.
        return byId.Values
            .OrderBy(template => MediaOrder(template.Media))
            .ThenBy(template => template.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public static void EnsureBuiltInTemplates()
    {
        // CreateDirectory does nothing if the folder already exists. Its I/O or permission
        // exceptions reach the catch in LoadAll when it is called from there.
        Directory.CreateDirectory(TemplateRoot);
        foreach (SpecimenLabelTemplate template in BuiltIn())
        {
            // The file is named after the display name, not the ID. For example, "Avery 5267 /
            // 5167 family — Existing specimen label" becomes "Avery 5267 _ 5167 family — Existing
            // specimen label.json".
            string path = Path.Combine(TemplateRoot, SafeFileName(template.Name) + ".json");
            // An existing file is never overwritten, so a user's customized copy of a built-in
            // survives.
            if (File.Exists(path)) continue;
            string json = System.Text.Json.JsonSerializer.Serialize(template, JsonOptions);
            // An IOException is tolerated only if the file exists afterwards, for example when
            // another process created it at the same moment. Otherwise the exception is rethrown.
            try { SharedJsonFileStore.WriteJsonText(path, json, false, false); }
            catch (IOException) { if (!File.Exists(path)) throw; }
        }
    }

    /// <summary>
    /// The same options are used for reading and writing. They give indented output, property names
    /// matched without regard to case, and enums written as their names.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    /// <summary>
    /// Each enumeration of this iterator calls the factory methods again, so every caller gets
    /// fresh objects and Normalize's changes never carry over between calls.
    /// </summary>
    private static IEnumerable<SpecimenLabelTemplate> BuiltIn()
    {
        yield return LegacyAvery5267();
        yield return SmallBag();
        yield return ArchivalBag();
        yield return ClassicEasel();
        yield return BlueInformationCard();
        yield return MuseumMinimal();
    }

    /// <summary>
    /// Reproduces the existing Avery 5267 sheet layout using the five legacy text lines
    /// and each specimen's saved colors.
    /// </summary>
    private static SpecimenLabelTemplate LegacyAvery5267() => new()
    {
        Id = "avery-5267",
        Name = "Avery 5267 / 5167 family — Existing specimen label",
        Category = "Adhesive",
        Description = "Avery 5167/5267/5967/8167 80-label sheet family (4 × 20). Uses the five existing Label Avery 5267 lines and each specimen's saved colors.",
        Media = SpecimenLabelMedia.AverySheet,
        PaperName = "Letter", PaperWidthInches = 8.5, PaperHeightInches = 11,
        LabelWidthInches = 1.75, LabelHeightInches = .5,
        LeftMarginInches = .3, TopMarginInches = .5, HorizontalGapInches = .3, VerticalGapInches = 0,
        Columns = 4, Rows = 20, BorderStyle = "None", UseRecordColors = true, ShowCutGuidesDefault = false,
        SheetDefinitionId = "avery-return-5167", ContentProfile = "LegacyAveryLines",
        Elements =
        [
            Text("{AveryLine1}", .030f, .050f, .940f, .180f, 6, true),
            Text("{AveryLine2}", .030f, .230f, .940f, .180f, 6, true),
            Text("{AveryLine3}", .030f, .410f, .940f, .180f, 6, true),
            Text("{AveryLine4}", .030f, .590f, .940f, .180f, 6, true),
            Text("{AveryLine5}", .030f, .770f, .940f, .180f, 6, true)
        ]
    };

    /// <summary>
    /// Paper fields are not set here, so they take the class defaults, which Normalize replaces
    /// with 8.5 × 11 in if zero or less. On Letter, the layout fits: width 0.35 + 3 × 2.5 + 2 ×
    /// 0.15 = 8.15 in and height 0.35 + 6 × 1.5 + 5 × 0.15 = 10.1 in.
    /// </summary>
    private static SpecimenLabelTemplate SmallBag() => new()
    {
        Id = "bag-small", Name = "Small Specimen Bag — 2.5 × 1.5 in", Category = "Bag",
        Description = "Compact plain-paper label for a small specimen bag. Prints 18 labels per Letter page with cut guides.",
        Media = SpecimenLabelMedia.PlainPaper, LabelWidthInches = 2.5, LabelHeightInches = 1.5,
        LeftMarginInches = .35, TopMarginInches = .35, HorizontalGapInches = .15, VerticalGapInches = .15,
        Columns = 3, Rows = 6, BorderStyle = "Double", BorderWidth = .8f, BackgroundColor = "White",
        TextColor = "Black", ShowCutGuidesDefault = true,
        Elements = [
            Text("{FossilName}", .05f, .05f, .90f, .22f, 10, true, italic: true, alignment: "Center"),
            Text("{Age}", .06f, .30f, .88f, .15f, 7.2f, true, alignment: "Center"),
            Text("{GeologicalUnit}", .06f, .47f, .88f, .15f, 7, false, alignment: "Center"),
            Text("{LocalityShort}", .06f, .64f, .88f, .15f, 6.8f, false, alignment: "Center"),
            Text("ID: {CatalogId}", .05f, .82f, .90f, .12f, 5.8f, true, alignment: "Center")
        ]
    };

    /// <summary>
    /// Fit on Letter: width 0.55 + 2 × 3 + 0.25 = 6.8 in and height 0.55 + 4 × 2 + 3 × 0.25 = 9.3
    /// in.
    /// </summary>
    private static SpecimenLabelTemplate ArchivalBag() => new()
    {
        Id = "bag-archival", Name = "Archival Bag Label — 3 × 2 in", Category = "Bag",
        Description = "Black-and-white collection label with field captions, suitable for bags, trays, and archival boxes.",
        Media = SpecimenLabelMedia.PlainPaper, LabelWidthInches = 3, LabelHeightInches = 2,
        LeftMarginInches = .55, TopMarginInches = .55, HorizontalGapInches = .25, VerticalGapInches = .25,
        Columns = 2, Rows = 4, BorderStyle = "Single", BorderWidth = 1, ShowCutGuidesDefault = true,
        Elements = [
            Text("{CollectionName}", .05f, .04f, .90f, .12f, 6.5f, true, alignment: "Center"),
            Text("{FossilName}", .05f, .18f, .90f, .20f, 10.5f, true, italic: true, alignment: "Center"),
            Text("Age: {DetailedAge}", .07f, .42f, .86f, .12f, 7, false),
            Text("Formation: {GeologicalUnit}", .07f, .56f, .86f, .12f, 7, false),
            Text("Locality: {LocalityShort}", .07f, .70f, .86f, .12f, 7, false),
            Text("Catalog: {CatalogId}", .07f, .84f, .86f, .10f, 6.2f, true)
        ]
    };

    /// <summary>
    /// Fit on Letter: width 0.6 + 2 × 3.5 + 0.3 = 7.9 in and height 0.55 + 4 × 2 + 3 × 0.25 = 9.3
    /// in.
    /// </summary>
    private static SpecimenLabelTemplate ClassicEasel() => new()
    {
        Id = "easel-classic", Name = "Classic Easel Card — 3.5 × 2 in", Category = "Easel / Display",
        Description = "Warm, bordered cardstock card intended for a small display easel beside the specimen.",
        Media = SpecimenLabelMedia.Cardstock, LabelWidthInches = 3.5, LabelHeightInches = 2,
        LeftMarginInches = .6, TopMarginInches = .55, HorizontalGapInches = .3, VerticalGapInches = .25,
        Columns = 2, Rows = 4, BackgroundColor = "#FFF9E9", TextColor = "#202020", BorderColor = "#555555",
        BorderStyle = "Double", BorderWidth = 1, ShowCutGuidesDefault = true,
        Elements = [
            Text("{FossilName}", .06f, .07f, .88f, .23f, 13, true, italic: true, alignment: "Center"),
            Text("{DetailedAge}", .08f, .34f, .84f, .14f, 8.2f, true, alignment: "Center"),
            Text("{GeologicalUnit}", .08f, .51f, .84f, .13f, 7.6f, false, alignment: "Center"),
            Text("{LocalityShort}", .08f, .67f, .84f, .13f, 7.2f, false, alignment: "Center"),
            Text("{CollectionName}  •  {CatalogId}", .06f, .84f, .88f, .09f, 5.8f, false, alignment: "Center")
        ]
    };

    /// <summary>
    /// Uses the same sheet geometry as ClassicEasel and differs only in colors, captions and text
    /// placement.
    /// </summary>
    private static SpecimenLabelTemplate BlueInformationCard() => new()
    {
        Id = "easel-blue-information", Name = "Blue Information Card — 3.5 × 2 in", Category = "Easel / Display",
        Description = "Colored information card inspired by collector display labels, with clear captions for name, age, formation, and locality.",
        Media = SpecimenLabelMedia.Cardstock, LabelWidthInches = 3.5, LabelHeightInches = 2,
        LeftMarginInches = .6, TopMarginInches = .55, HorizontalGapInches = .3, VerticalGapInches = .25,
        Columns = 2, Rows = 4, BackgroundColor = "#E8F7FB", TextColor = "#3B1F2B", BorderColor = "#5B2435",
        BorderStyle = "Double", BorderWidth = 1.1f, ShowCutGuidesDefault = true,
        Elements = [
            Text("Fossil Name: {FossilName}", .05f, .07f, .90f, .19f, 9.5f, true, italic: true, alignment: "Near"),
            Text("Fossil Age: {Age}", .05f, .29f, .90f, .16f, 8.2f, true),
            Text("Formation: {GeologicalUnit}", .05f, .48f, .90f, .16f, 8, true),
            Text("Locality: {LocalityShort}", .05f, .67f, .90f, .16f, 8, true),
            Text("{CatalogId}", .05f, .87f, .90f, .08f, 5.8f, false, alignment: "Far")
        ]
    };

    /// <summary>
    /// Landscape makes Validate swap the paper dimensions to 11 × 8.5 in. The width 0.6 + 2 × 4 +
    /// 0.3 = 8.9 in fits within 11, and the height 0.35 + 3 × 2.5 + 2 × 0.15 = 8.15 in fits within
    /// 8.5. In portrait, 8.9 in would exceed 8.5 and Validate would throw.
    /// </summary>
    private static SpecimenLabelTemplate MuseumMinimal() => new()
    {
        Id = "museum-minimal", Name = "Museum Minimal Card — 4 × 2.5 in", Category = "Museum",
        Description = "Larger neutral card for drawers, teaching collections, and small exhibits.",
        Media = SpecimenLabelMedia.Cardstock, Landscape = true,
        LabelWidthInches = 4, LabelHeightInches = 2.5,
        LeftMarginInches = .6, TopMarginInches = .35, HorizontalGapInches = .3, VerticalGapInches = .15,
        Columns = 2, Rows = 3, BackgroundColor = "White", TextColor = "#202020", BorderColor = "#303030",
        BorderStyle = "Single", BorderWidth = 1.2f, ShowCutGuidesDefault = true,
        Elements = [
            Text("{Institution}", .06f, .05f, .88f, .10f, 6.5f, true, alignment: "Center"),
            Text("{FossilName}", .06f, .18f, .88f, .23f, 14, true, italic: true, alignment: "Center"),
            Text("{DetailedAge}", .08f, .45f, .84f, .12f, 8.5f, true, alignment: "Center"),
            Text("{GeologicalUnit}", .08f, .60f, .84f, .12f, 8, false, alignment: "Center"),
            Text("{Locality}", .08f, .74f, .84f, .12f, 7.5f, false, alignment: "Center"),
            Text("Catalog {CatalogId}  |  {CollectionName}", .06f, .89f, .88f, .07f, 5.8f, false, alignment: "Center")
        ]
    };

    /// <summary>
    /// MinimumFontSizePt is capped at 5, or at the font size itself if smaller. A 6 pt line may
    /// therefore go down to 5 pt, while a 4 pt line keeps 4 as its minimum. Every element built
    /// here is auto-fitted, vertically centered and hidden when its fields are empty.
    /// </summary>
    private static SpecimenLabelElement Text(string text, float x, float y, float width, float height, float fontSize, bool bold, bool italic = false, string alignment = "Near") => new()
    {
        Text = text, X = x, Y = y, Width = width, Height = height,
        FontSizePt = fontSize, MinimumFontSizePt = Math.Min(5, fontSize),
        Bold = bold, Italic = italic, Alignment = alignment, VerticalAlignment = "Center",
        AutoFit = true, HideWhenFieldsEmpty = true
    };

    /// <summary>
    /// Name, ID, category and the sheet and profile fields are trimmed, while Description is left
    /// as is. Columns and rows are raised to at least 1, and label sizes to at least 0.25 in.
    /// Margins and gaps are not adjusted.
    /// </summary>
    private static void Normalize(SpecimenLabelTemplate template)
    {
        template.Id = template.Id?.Trim() ?? string.Empty;
        template.Name = template.Name?.Trim() ?? string.Empty;
        template.Category = template.Category?.Trim() ?? string.Empty;
        template.Description ??= string.Empty;
        // The paper name and the paper sizes are defaulted independently. A template named "A4"
        // with zero sizes therefore still gets 8.5 × 11 in.
        template.PaperName = string.IsNullOrWhiteSpace(template.PaperName) ? "Letter" : template.PaperName.Trim();
        template.Columns = Math.Max(1, template.Columns);
        template.Rows = Math.Max(1, template.Rows);
        template.PaperWidthInches = template.PaperWidthInches is <= 0 ? 8.5 : template.PaperWidthInches;
        template.PaperHeightInches = template.PaperHeightInches is <= 0 ? 11 : template.PaperHeightInches;
        template.LabelWidthInches = Math.Max(.25, template.LabelWidthInches);
        template.LabelHeightInches = Math.Max(.25, template.LabelHeightInches);
        template.BackgroundColor = string.IsNullOrWhiteSpace(template.BackgroundColor) ? "White" : template.BackgroundColor;
        template.TextColor = string.IsNullOrWhiteSpace(template.TextColor) ? "Black" : template.TextColor;
        template.BorderColor = string.IsNullOrWhiteSpace(template.BorderColor) ? "Black" : template.BorderColor;
        template.BorderStyle = string.IsNullOrWhiteSpace(template.BorderStyle) ? "Single" : template.BorderStyle;
        template.SheetDefinitionId = (template.SheetDefinitionId ?? string.Empty).Trim();
        template.ContentProfile = (template.ContentProfile ?? string.Empty).Trim();
        template.Elements ??= new List<SpecimenLabelElement>();
    }

    /// <summary>
    /// Landscape swaps the page dimensions before the check. The required width is the left margin,
    /// plus every column, plus one gap between each pair of columns, and the height is worked out
    /// the same way. Only the left and top margins enter these sums.
    /// </summary>
    private static void Validate(SpecimenLabelTemplate template)
    {
        double paperWidth = template.Landscape ? template.PaperHeightInches : template.PaperWidthInches;
        double paperHeight = template.Landscape ? template.PaperWidthInches : template.PaperHeightInches;
        double requiredWidth = template.LeftMarginInches + (template.Columns * template.LabelWidthInches) + (Math.Max(0, template.Columns - 1) * template.HorizontalGapInches);
        double requiredHeight = template.TopMarginInches + (template.Rows * template.LabelHeightInches) + (Math.Max(0, template.Rows - 1) * template.VerticalGapInches);
        // A 0.01 in tolerance absorbs floating-point rounding. For the legacy Avery layout, the
        // width 0.3 + 4 × 1.75 + 3 × 0.3 = 8.2 in and the height 0.5 + 20 × 0.5 = 10.5 in both
        // pass on 8.5 × 11 in.
        if (requiredWidth > paperWidth + .01 || requiredHeight > paperHeight + .01)
        {
            throw new InvalidDataException($"Label template '{template.Name}' does not fit on its configured {template.PaperName} page. " +
                $"Layout requires {requiredWidth:0.##} × {requiredHeight:0.##} in but the usable page definition is {paperWidth:0.##} × {paperHeight:0.##} in.");
        }
    }

    /// <summary>
    /// Any media value not listed sorts after all the others.
    /// </summary>
    private static int MediaOrder(SpecimenLabelMedia media) => media switch
    {
        SpecimenLabelMedia.PlainPaper => 0,
        SpecimenLabelMedia.Cardstock => 1,
        SpecimenLabelMedia.AverySheet => 2,
        _ => 9
    };

    /// <summary>
    /// Each character that is invalid in a file name becomes '_', and the result is trimmed, as in
    /// the Avery example above where "/" is replaced.
    /// </summary>
    private static string SafeFileName(string value)
    {
        foreach (char invalid in Path.GetInvalidFileNameChars()) value = value.Replace(invalid, '_');
        return value.Trim();
    }
}
