namespace CalteMex.Geology.Services;

/// <summary>
/// Severity of a catalog validation issue, lowest first.
/// </summary>
public enum GeologyValidationSeverity
{
    Info,
    Warning,
    Error
}
