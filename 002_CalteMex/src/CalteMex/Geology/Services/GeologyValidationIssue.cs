/*
 * Holds one validation finding as init-only data: a severity and four strings (section, record id,
 * record name, message), each defaulting to empty.
 */
namespace CalteMex.Geology.Services
{
    public sealed class GeologyValidationIssue
    {
        public GeologyValidationSeverity Severity { get; init; }

        public string Section { get; init; } = string.Empty;

        public string RecordId { get; init; } = string.Empty;

        public string RecordName { get; init; } = string.Empty;

        public string Message { get; init; } = string.Empty;
    }
}
