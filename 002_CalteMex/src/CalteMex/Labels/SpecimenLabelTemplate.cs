/*
 * Defines the JSON model for label templates, read and written with System.Text.Json.
 * SpecimenLabelTemplate holds page and grid geometry in inches, colors, border settings and an
 * ordered list of SpecimenLabelElement. Each element carries placeholder text plus font and
 * layout. Property names are fixed in snake_case through JsonPropertyName, and keys missing from
 * the file keep the defaults set here. The renderer multiplies inch values by 100 to get drawing
 * units.
 */
using System.Text.Json.Serialization;

namespace CalteMex.Labels;

/// <summary>
/// A specimen label template in portable JSON form. Elements are positioned with normalized
/// (0..1) coordinates inside one label rectangle, so the same template drives roll labels and
/// Avery sheet cells without recoordinating. Placeholders inside <see cref="SpecimenLabelElement.Text"/>
/// are expanded from a <see cref="SpecimenLabelRecordData"/> during rendering.
/// </summary>
public sealed class SpecimenLabelTemplate
{
    /// <summary>
    /// Defaults to 1 when the file omits the key.
    /// </summary>
    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; set; } = 1;

    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("category")]
    public string Category { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Stored as the enum member name; a missing key leaves default(SpecimenLabelMedia).
    /// </summary>
    [JsonPropertyName("media")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public SpecimenLabelMedia Media { get; set; }

    [JsonPropertyName("paper_name")]
    public string PaperName { get; set; } = "Letter";

    [JsonPropertyName("paper_width_inches")]
    public double PaperWidthInches { get; set; } = 8.5;

    [JsonPropertyName("paper_height_inches")]
    public double PaperHeightInches { get; set; } = 11.0;

    [JsonPropertyName("landscape")]
    public bool Landscape { get; set; }

    /// <summary>
    /// The default grid fits Letter paper: 0.35 + 3 × 2.5 + 2 × 0.15 = 8.15 inches across and 0.35
    /// + 6 × 1.5 + 5 × 0.15 = 10.1 inches down.
    /// </summary>
    [JsonPropertyName("label_width_inches")]
    public double LabelWidthInches { get; set; } = 2.50;

    [JsonPropertyName("label_height_inches")]
    public double LabelHeightInches { get; set; } = 1.50;

    [JsonPropertyName("left_margin_inches")]
    public double LeftMarginInches { get; set; } = 0.35;

    [JsonPropertyName("top_margin_inches")]
    public double TopMarginInches { get; set; } = 0.35;

    [JsonPropertyName("horizontal_gap_inches")]
    public double HorizontalGapInches { get; set; } = 0.15;

    [JsonPropertyName("vertical_gap_inches")]
    public double VerticalGapInches { get; set; } = 0.15;

    /// <summary>
    /// Values below 1 count as 1 in LabelsPerPage and in the renderer's slot layout.
    /// </summary>
    [JsonPropertyName("columns")]
    public int Columns { get; set; } = 3;

    [JsonPropertyName("rows")]
    public int Rows { get; set; } = 6;

    [JsonPropertyName("background_color")]
    public string BackgroundColor { get; set; } = "White";

    [JsonPropertyName("text_color")]
    public string TextColor { get; set; } = "Black";

    [JsonPropertyName("border_color")]
    public string BorderColor { get; set; } = "Black";

    /// <summary>
    /// "None" draws no border and "Double" draws two frames. Any other value draws one.
    /// </summary>
    [JsonPropertyName("border_style")]
    public string BorderStyle { get; set; } = "Single";

    /// <summary>
    /// In drawing units; the renderer raises values below 0.35.
    /// </summary>
    [JsonPropertyName("border_width")]
    public float BorderWidth { get; set; } = 1.0f;

    /// <summary>
    /// When true, the renderer takes background and text colors from the record instead of this
    /// template.
    /// </summary>
    [JsonPropertyName("use_record_colors")]
    public bool UseRecordColors { get; set; }

    [JsonPropertyName("show_cut_guides_default")]
    public bool ShowCutGuidesDefault { get; set; } = true;

    /// <summary>Built-in sheet definition this template is paired with, e.g. "avery-5195".</summary>
    [JsonPropertyName("sheet_definition_id")]
    public string SheetDefinitionId { get; set; } = string.Empty;

    /// <summary>Which field profile label generators may map record fields to. For example "Fossil" or "Sample".</summary>
    [JsonPropertyName("content_profile")]
    public string ContentProfile { get; set; } = string.Empty;

    /// <summary>
    /// Not serialized. With the defaults it is 3 × 6 = 18.
    /// </summary>
    [JsonIgnore]
    public int LabelsPerPage => Math.Max(1, Columns) * Math.Max(1, Rows);

    /// <summary>
    /// Drawn in list order, so later elements paint over earlier ones.
    /// </summary>
    [JsonPropertyName("elements")]
    public List<SpecimenLabelElement> Elements { get; set; } = new();

    public override string ToString() => Name;
}

/// <summary>One text element of a label. Coordinates and size are normalized to the label rectangle.</summary>
public sealed class SpecimenLabelElement
{
    /// <summary>
    /// Fraction of label width from the left edge; the renderer clamps it to 0..1.
    /// </summary>
    [JsonPropertyName("x")]
    public float X { get; set; }

    [JsonPropertyName("y")]
    public float Y { get; set; }

    /// <summary>
    /// Defaults to the full label width and one fifth of its height.
    /// </summary>
    [JsonPropertyName("width")]
    public float Width { get; set; } = 1.0f;

    [JsonPropertyName("height")]
    public float Height { get; set; } = 0.2f;

    /// <summary>
    /// May mix literal text with "{FieldName}" placeholders filled from the record fields.
    /// </summary>
    [JsonPropertyName("text")]
    public string Text { get; set; } = string.Empty;

    [JsonPropertyName("font_family")]
    public string FontFamily { get; set; } = "Segoe UI";

    /// <summary>
    /// With AutoFit this is the starting size; shrinking stops at MinimumFontSizePt.
    /// </summary>
    [JsonPropertyName("font_size_pt")]
    public float FontSizePt { get; set; } = 8f;

    [JsonPropertyName("minimum_font_size_pt")]
    public float MinimumFontSizePt { get; set; } = 5f;

    [JsonPropertyName("bold")]
    public bool Bold { get; set; }

    [JsonPropertyName("italic")]
    public bool Italic { get; set; }

    /// <summary>
    /// Accepts Near, Center, Far, Left or Right; unrecognised values act as Near.
    /// </summary>
    [JsonPropertyName("alignment")]
    public string Alignment { get; set; } = "Near";

    [JsonPropertyName("vertical_alignment")]
    public string VerticalAlignment { get; set; } = "Near";

    /// <summary>
    /// Empty means the label's text color.
    /// </summary>
    [JsonPropertyName("color")]
    public string Color { get; set; } = string.Empty;

    /// <summary>
    /// Disables wrapping. Auto-fit then measures width without a bound, so only a smaller font
    /// makes the line fit.
    /// </summary>
    [JsonPropertyName("single_line")]
    public bool SingleLine { get; set; }

    [JsonPropertyName("auto_fit")]
    public bool AutoFit { get; set; } = true;

    /// <summary>
    /// When true, the element is skipped if all of its placeholders are blank.
    /// </summary>
    [JsonPropertyName("hide_when_fields_empty")]
    public bool HideWhenFieldsEmpty { get; set; } = true;
}
