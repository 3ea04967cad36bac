/*
 * Records holding one mapped Darwin Core term with its source, and one readiness issue.
 */
namespace CalteMex.DarwinCore;

public sealed record DarwinCoreMappedTerm(string Category, string Term, string Value, string CalteMexSource);

public sealed record DarwinCoreReadinessIssue(DarwinCoreReadinessSeverity Severity, string Term, string Message);
