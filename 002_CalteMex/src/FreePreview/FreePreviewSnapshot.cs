/*
 * Immutable result bundling rows, an inspected-file count, a limit flag and an optional status
 * message.
 */
using System.Collections.Generic;

namespace FreePreview;

internal sealed record FreePreviewSnapshot(
    IReadOnlyList<FreePreviewRow> Rows,
    int FilesInspected,
    bool WasLimited,
    string? StatusMessage);
