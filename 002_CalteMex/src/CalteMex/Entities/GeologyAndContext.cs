/*
 * Aggregates a record's geological context for JSON: lithology and lithostratigraphy objects,
 * optional age, map and drawing data, and three stratigraphic members that are left out of written
 * output when null.
 */
using System.Text.Json.Serialization;
using WinFormsMdiPrototype;

namespace CalteMex.Entities;

public sealed class GeologyAndContext
{
    /// <summary>
    /// There is no default instance, so this stays null until it is assigned or read from JSON.
    /// </summary>
    [JsonPropertyName("observed_lithology")]
    public ObservedLithology ObservedLithology { get; set; }

    /// <summary>
    /// Starts empty so references can be added without a null check.
    /// </summary>
    [JsonPropertyName("geological_references")]
    public List<DropdownValue2> GeologicalReferences { get; set; } = new();

    [JsonPropertyName("lithostratigraphy")]
    public Lithostratigraphic Lithostratigraphy { get; set; }

    [JsonPropertyName("geological_age")]
    public GeologicalAge? GeologicalAge { get; set; }

    [JsonPropertyName("paleocoordinate")]
    public DropdownValue2? Paleocoordinate { get; set; }

    [JsonPropertyName("formation_drawing")]
    public ImageAsset? FormationDrawing { get; set; }

    [JsonPropertyName("macrostrat_map")]
    public MacrostratMapState? MacrostratMap { get; set; }

    /// <summary>
    /// WhenWritingNull omits the key entirely for records without stratigraphic data; reading such
    /// a file leaves the property null.
    /// </summary>
    [JsonPropertyName("stratigraphic_sections")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public StratigraphicSectionCollection? StratigraphicSections { get; set; }

    [JsonPropertyName("stratigraphic_column_image_path")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? StratigraphicColumnImagePath { get; set; }
    [JsonPropertyName("stratigraphic_position")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public StratigraphicSpecimenPosition? StratigraphicPosition { get; set; }
}
