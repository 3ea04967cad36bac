namespace CalteMex;

/// <summary>
/// The FileMaker migration (a PRO/Institutional import, not in this build) stores the geology it
/// brings over in one geology profile of this name; the New site dialog prefers it when present.
/// </summary>
internal static class FileMakerSpecimenImportService
{
    public const string LegacyProfileName = "FileMaker";
}
