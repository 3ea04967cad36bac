namespace CalteMex.Entities;

/// <summary>
/// The pattern of a bed in the graphical column. Auto (the zero value) derives it from the
/// lithology; None draws no pattern.
/// </summary>
public enum StratigraphicGraphicMotif
{
    Auto,
    None,
    Dots,
    FineDots,
    HorizontalLines,
    DenseHorizontalLines,
    Grid,
    LargeGrid,
    DiagonalCross,
    DiagonalForward,
    DiagonalBackward,
    ZigZag,
    Brick,
    Pebbles,
    Sand,
    Silt,
    Wave
}
