/*
 * Limits record export scope by the current edition and session role.
 */
using CalteMex.Licensing;
using CalteMex.Security;

namespace FreePreview;

internal static class EditionGate
{

    public static bool IsInstitutional =>
        FeatureManager.CurrentEdition ==
        CalteMexEdition.Institutional;

    public static bool CanUseInternalFullRecord =>
        IsInstitutional &&
        CalteMexSession.IsAdministrator;

    /// <summary>
    /// Returns InternalFull only when it was requested and the edition is institutional with an
    /// administrator session; any other request, including InternalFull without those rights,
    /// becomes PublicSafe.
    /// </summary>
    public static ExportVisibility ClampRecordScope(
        ExportVisibility scope) =>
        scope == ExportVisibility.InternalFull &&
        CanUseInternalFullRecord
            ? ExportVisibility.InternalFull
            : ExportVisibility.PublicSafe;
}
