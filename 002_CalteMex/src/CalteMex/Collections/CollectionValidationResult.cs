/*
 * Collects the error and warning messages from one validation; the result is valid exactly when no
 * error was added.
 */
namespace CalteMex.Collections;

/// <summary>
/// Contains the outcome of validating a collection definition.
/// </summary>
public sealed class CollectionValidationResult
{
    private readonly List<string> _errors = [];
    private readonly List<string> _warnings = [];

    public bool IsValid => _errors.Count == 0;

    public IReadOnlyList<string> Errors => _errors;

    public IReadOnlyList<string> Warnings => _warnings;

    /// <summary>
    /// Blank messages are ignored, and an exact repeat, compared case-sensitively, is kept only
    /// once.
    /// </summary>
    internal void AddError(string? message)
    {
        if (!string.IsNullOrWhiteSpace(message) && !_errors.Contains(message))
        {
            _errors.Add(message);
        }
    }

    internal void AddWarning(string? message)
    {
        if (!string.IsNullOrWhiteSpace(message) && !_warnings.Contains(message))
        {
            _warnings.Add(message);
        }
    }
}
