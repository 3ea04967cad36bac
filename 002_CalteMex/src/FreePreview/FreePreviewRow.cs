/*
 * Immutable record holding the source, item and details strings of one row.
 */
namespace FreePreview;

internal sealed record FreePreviewRow(
    string Source,
    string Item,
    string Details);
