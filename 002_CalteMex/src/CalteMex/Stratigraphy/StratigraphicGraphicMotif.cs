namespace CalteMex.Entities;

/// <summary>
/// Pattern drawn for a bed in the graphical column. Auto derives the pattern from the bed's
/// lithology; None draws the plain fill.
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
