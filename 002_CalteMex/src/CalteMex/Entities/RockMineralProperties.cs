using System.Text.Json.Serialization;

namespace CalteMex.Entities;

// Rock & Mineral Properties section.
//
// Classification, Chemical Formula, Crystal System, Mohs Hardness (with a Min/Max
// range instead of a single float), Streak Color, Luster, Color, and
// Cleavage/Fracture.
public sealed class RockMineralProperties
{
    [JsonPropertyName("classification")]
    public WinFormsMdiPrototype.DropdownValue2? Classification { get; set; }

    [JsonPropertyName("chemical_formula")]
    public string? ChemicalFormula { get; set; }

    [JsonPropertyName("crystal_system")]
    public WinFormsMdiPrototype.DropdownValue2? CrystalSystem { get; set; }

    /// <summary>
    /// A min/max range object rather than a single number; null when not entered.
    /// </summary>
    [JsonPropertyName("mohs_hardness")]
    public MohsHardnessRange? MohsHardness { get; set; }

    [JsonPropertyName("streak_color")]
    public string? StreakColor { get; set; }

    [JsonPropertyName("luster")]
    public WinFormsMdiPrototype.DropdownValue2? Luster { get; set; }

    [JsonPropertyName("cleavage_fracture")]
    public string? CleavageFracture { get; set; }

    /// <summary>
    /// This plural C# name is stored under the singular key "color". The list starts empty, but an
    /// explicit JSON null replaces it with null.
    /// </summary>
    [JsonPropertyName("color")]
    public List<string> Colors { get; set; } = new();
}
