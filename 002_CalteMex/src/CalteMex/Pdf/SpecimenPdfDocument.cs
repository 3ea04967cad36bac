/*
 * Holds the settings and the outcome of writing a specimen PDF; by default sensitive locality
 * protection and images are on, and empty-section inclusion is off.
 */
namespace CalteMex.Pdf;

public sealed class SpecimenPdfOptions
{
    public bool IncludeEmptySections { get; init; }
    public bool ApplySensitiveLocalityProtection { get; init; } = true;
    public bool IncludeImages { get; init; } = true;
    public string? RecordPath { get; init; }
}

public sealed class SpecimenPdfResult
{
    public required string FilePath { get; init; }
    public int PageCount { get; init; }
    public int ImageCount { get; init; }
    public bool LocalityWasRedacted { get; init; }
}
