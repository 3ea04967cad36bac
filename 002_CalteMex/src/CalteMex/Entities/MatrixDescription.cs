/*
 * Two plain data classes for the matrix description, serialized as separate JSON objects. The
 * first records fossil assemblage, density, surface, relief and ornamentation choices as
 * DropdownValue2 selections. The second describes the rock sample with dropdown choices plus
 * nullable numeric measurements, each set ending in a free-text note.
 */
using System.Text.Json.Serialization;
using WinFormsMdiPrototype;

namespace CalteMex.Entities;

// Two matrix description fieldsets, each of which becomes its own JSON group object.

/// <summary>
/// Physical Description > Matrix Description (1): assemblage/relief/ornamentation fields.
/// </summary>
public class MatrixDescription1
{
    [JsonPropertyName("fossil_assemblage")]
    public DropdownValue2? FossilAssemblage { get; set; }

    [JsonPropertyName("fossil_density")]
    public DropdownValue2? FossilDensity { get; set; }

    [JsonPropertyName("species_composition")]
    public DropdownValue2? SpeciesComposition { get; set; }

    [JsonPropertyName("plate_surface")]
    public DropdownValue2? PlateSurface { get; set; }

    [JsonPropertyName("relief")]
    public DropdownValue2? Relief { get; set; }

    [JsonPropertyName("ornamentation")]
    public DropdownValue2? Ornamentation { get; set; }

    [JsonPropertyName("note")]
    public string? Note { get; set; }
}

/// <summary>
/// Physical Description > Matrix Description (2): the matrix sample itself — rock type,
/// color, shape, measurements, volume, weight.
/// </summary>
public class MatrixDescription2
{
    [JsonPropertyName("rock_type")]
    public DropdownValue2? RockType { get; set; }

    [JsonPropertyName("color")]
    public DropdownValue2? Color { get; set; }

    [JsonPropertyName("shape")]
    public DropdownValue2? Shape { get; set; }

    /// <summary>
    /// The width, length and thickness values below store bare numbers, and their unit is kept only
    /// in this field.
    /// </summary>
    [JsonPropertyName("unit_of_measure")]
    public DropdownValue2? UnitOfMeasure { get; set; }

    [JsonPropertyName("matrix_width")]
    public double? MatrixWidth { get; set; }

    [JsonPropertyName("matrix_length")]
    public double? MatrixLength { get; set; }

    [JsonPropertyName("matrix_thickness")]
    public double? MatrixThickness { get; set; }

    /// <summary>
    /// Stored as entered; nothing in this class derives it from the three dimensions above.
    /// </summary>
    [JsonPropertyName("approximate_volume")]
    public double? ApproximateVolume { get; set; }

    [JsonPropertyName("weight")]
    public double? Weight { get; set; }

    /// <summary>
    /// Weight has its own unit field, separate from UnitOfMeasure, so a sample's dimensions and
    /// weight can use different units.
    /// </summary>
    [JsonPropertyName("weight_unit")]
    public DropdownValue2? WeightUnit { get; set; }

    [JsonPropertyName("note")]
    public string? Note { get; set; }
}
