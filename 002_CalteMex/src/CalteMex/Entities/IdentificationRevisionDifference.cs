/*
 * A single changed field, holding the formatted text from before and after a revision.
 */
namespace CalteMex.Entities;

public sealed record IdentificationRevisionDifference(
    string Field,
    string Before,
    string After);
