
/*
 * Stores, for five fields, a nullable DropdownValue2 alongside a text string. It has no logic, and
 * its strings start as null until set.
 */
namespace WinFormsMdiPrototype;

public sealed class MatrixDescription2ModeCache
{
    public DropdownValue2? RockType { get; set; }
    public DropdownValue2? Color { get; set; }
    public DropdownValue2? Shape { get; set; }

    public DropdownValue2? UnitOfMeasure { get; set; }
    public DropdownValue2? WeightUnit { get; set; }

    public string RockTypeText { get; set; }
    public string ColorText { get; set; }
    public string ShapeText { get; set; }
    public string UnitOfMeasureText { get; set; }
    public string WeightUnitText { get; set; }
}
