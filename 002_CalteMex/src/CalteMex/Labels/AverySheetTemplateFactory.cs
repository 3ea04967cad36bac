namespace CalteMex.Labels;

/// <summary>
/// Turns an Avery sheet definition into a printable label template: the sheet's geometry with the
/// text lines its content profile asks for. The LegacyAveryLines profile gives the "avery-5267"
/// template that prints the five existing Label Avery 5267 lines.
/// </summary>
public static class AverySheetTemplateFactory
{
    public static SpecimenLabelTemplate Create(AverySheetDefinition sheet)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        string profile = string.IsNullOrWhiteSpace(sheet.ContentProfile) ? "AutoSpecimen" : sheet.ContentProfile.Trim();
        bool legacy = string.Equals(profile, "LegacyAveryLines", StringComparison.OrdinalIgnoreCase);
        // Automatic content picks the detailed layout only for labels tall enough to hold it.
        if (string.Equals(profile, "AutoSpecimen", StringComparison.OrdinalIgnoreCase))
            profile = sheet.LabelHeightInches >= 1.0 ? "DetailedSpecimen" : "CompactSpecimen";

        return new SpecimenLabelTemplate
        {
            Id = legacy ? "avery-5267" : sheet.Id,
            Name = sheet.DisplayName,
            Category = string.IsNullOrWhiteSpace(sheet.Category) ? "Adhesive" : sheet.Category,
            Description = sheet.Description,
            Media = SpecimenLabelMedia.AverySheet,
            PaperName = sheet.PaperName,
            PaperWidthInches = sheet.PaperWidthInches,
            PaperHeightInches = sheet.PaperHeightInches,
            Landscape = sheet.Landscape,
            LabelWidthInches = sheet.LabelWidthInches,
            LabelHeightInches = sheet.LabelHeightInches,
            LeftMarginInches = sheet.LeftMarginInches,
            TopMarginInches = sheet.TopMarginInches,
            HorizontalGapInches = sheet.HorizontalGapInches,
            VerticalGapInches = sheet.VerticalGapInches,
            Columns = sheet.Columns,
            Rows = sheet.Rows,
            BorderStyle = "None",
            UseRecordColors = legacy,
            ShowCutGuidesDefault = false,
            SheetDefinitionId = sheet.Id,
            ContentProfile = legacy ? "LegacyAveryLines" : profile,
            Elements = legacy
                ? Lines(6, "{AveryLine1}", "{AveryLine2}", "{AveryLine3}", "{AveryLine4}", "{AveryLine5}")
                : string.Equals(profile, "DetailedSpecimen", StringComparison.OrdinalIgnoreCase)
                    ? Lines(8, "{FossilName}", "{DetailedAge}", "{GeologicalUnit}", "{LocalityShort}", "{CollectionName}  •  {CatalogId}")
                    : Lines(6.5f, "{FossilName}", "{Age}  •  {GeologicalUnit}", "{CatalogId}")
        };
    }

    /// <summary>
    /// Stacks the lines evenly down the label; the first line is bold, and every line shrinks to
    /// fit down to 5 pt.
    /// </summary>
    private static List<SpecimenLabelElement> Lines(float fontSize, params string[] texts)
    {
        const float top = .05f, bottom = .95f;
        float height = (bottom - top) / texts.Length;
        var elements = new List<SpecimenLabelElement>();
        for (int i = 0; i < texts.Length; i++)
        {
            elements.Add(new SpecimenLabelElement
            {
                Text = texts[i],
                X = .03f,
                Y = top + i * height,
                Width = .94f,
                Height = height,
                FontSizePt = fontSize,
                MinimumFontSizePt = Math.Min(5, fontSize),
                Bold = i == 0,
                Alignment = "Near",
                VerticalAlignment = "Center",
                SingleLine = true,
                AutoFit = true,
                HideWhenFieldsEmpty = true
            });
        }

        return elements;
    }
}
