using System;
using System.Drawing;
using System.IO;
using System.Text.Json;

namespace CalteMex.Entities;

/// <summary>
/// With no JsonPropertyName attributes, the lowercase member names themselves are the JSON keys.
/// </summary>
public class LabelAvery5267
{
    public string line1 { get; set; }
    public string line2 { get; set; }
    public string line3 { get; set; }
    public string line4 { get; set; }
    public string line5 { get; set; }
    /// <summary>
    /// The colour values below fall back only when the field is null. An unrecognised colour string
    /// makes ColorTranslator.FromHtml throw.
    /// </summary>
    public string backGroundColor { get; set; }
    public string fontColor { get; set; }

    /// <summary>
    /// Decoded <see cref="backGroundColor"/> HTML color string with a
    /// default of white when the field is missing.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Color BackgroundColorValue => ColorTranslator.FromHtml(backGroundColor ?? "White");

    /// <summary>
    /// Decoded <see cref="fontColor"/> HTML color string with a default of black.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Color FontColorValue => ColorTranslator.FromHtml(fontColor ?? "Black");

    /// <summary>
    /// Reads label_avery_5267 text lines and colors from specimen JSON source_and_assets.
    /// Returns nulls when the file or the label section is absent.
    /// </summary>
    public static (string line1, string line2, string line3, string line4, string line5, string backGroundColor, string fontColor) GetLines(string jsonPath)
    {
        // Only a missing file yields all nulls. Malformed JSON still throws from
        // JsonDocument.Parse.
        if (!File.Exists(jsonPath))
        {
            return (null, null, null, null, null, null, null);
        }

        using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(jsonPath));
        JsonElement root = doc.RootElement;
        // A section of the wrong JSON kind is treated the same as an absent one.
        if (!root.TryGetProperty("source_and_assets", out JsonElement saa)
            || saa.ValueKind != JsonValueKind.Object
            || !saa.TryGetProperty("label_avery_5267", out JsonElement lbl)
            || lbl.ValueKind != JsonValueKind.Object)
        {
            return (null, null, null, null, null, null, null);
        }

        return (
            GetString(lbl, "line1"),
            GetString(lbl, "line2"),
            GetString(lbl, "line3"),
            GetString(lbl, "line4"),
            GetString(lbl, "line5"),
            GetString(lbl, "backGroundColor"),
            GetString(lbl, "fontColor"));
    }

    /// <summary>
    /// Non-string values come back as raw JSON text, so the number 5 is returned as "5". A missing
    /// key gives null.
    /// </summary>
    private static string GetString(JsonElement obj, string name)
        => obj.TryGetProperty(name, out JsonElement el) ? (el.ValueKind == JsonValueKind.String ? el.GetString() : el.ToString()) : null;
}
