/*
 * Defines the options object that carries the dialog's choices into the archive export. It also
 * defines the init-only summary of what an export produced, and a catalog that turns a licence
 * value into its display name and optional licence URL. New options default to selected specimens,
 * all three extras enabled, English, and the enum's default licence.
 */
using CalteMex.DarwinCore;

namespace CalteMex.DarwinCore
{
    public sealed class DarwinCoreArchiveOptions
    {
        public DarwinCoreExportScope Scope { get; set; } = DarwinCoreExportScope.SelectedSpecimens;
        public bool ShowReadinessPreview { get; set; } = true;
        public bool IncludeExportReport { get; set; } = true;
        public bool IncludeHistoricalIdentificationSummary { get; set; } = true;
        public string DatasetTitle { get; set; } = string.Empty;
        public string DatasetDescription { get; set; } = string.Empty;
        public string Creator { get; set; } = string.Empty;
        public string Publisher { get; set; } = string.Empty;
        public string Contact { get; set; } = string.Empty;
        public string Language { get; set; } = "en";
        /// <summary>
        /// Left at the enum's default value, which is the value the form maps to the first licence
        /// entry, "Not specified".
        /// </summary>
        public DarwinCoreArchiveLicense License { get; set; }
    }

    public sealed class DarwinCoreArchiveSummary
    {
        public string ArchivePath { get; init; } = string.Empty;
        public string DatasetTitle { get; init; } = string.Empty;
        public string DatasetId { get; init; } = string.Empty;
        public int EvaluatedCount { get; init; }
        public int ExportedCount { get; init; }
        public int BlockedCount { get; init; }
        public int ExportedWithWarningsCount { get; init; }
        public int SensitiveLocalityProtectedCount { get; init; }
        public int ColumnCount { get; init; }
        public bool IncludesReport { get; init; }
        public string LicenseName { get; init; } = string.Empty;
    }
}

namespace DataQualityForms
{
    internal static class LicenseCatalog
    {
        /// <summary>
        /// Each of the three Creative Commons values maps to its name and URL. Every other value,
        /// including the default, falls to the last arm and returns "Not specified" with a null
        /// URL, so callers must handle a missing URL.
        /// </summary>
        public static (string Name, string? Url) GetLicenseDetails(DarwinCoreArchiveLicense license) => license switch
        {
            DarwinCoreArchiveLicense.Cc0_1_0 => ("CC0 1.0", "https://creativecommons.org/publicdomain/zero/1.0/"),
            DarwinCoreArchiveLicense.CcBy_4_0 => ("CC BY 4.0", "https://creativecommons.org/licenses/by/4.0/"),
            DarwinCoreArchiveLicense.CcByNc_4_0 => ("CC BY-NC 4.0", "https://creativecommons.org/licenses/by-nc/4.0/"),
            _ => ("Not specified", null)
        };

        /// <summary>
        /// Drops the URL and returns only the display name from the same mapping, so names stay
        /// consistent with GetLicenseDetails.
        /// </summary>
        public static string GetLicenseName(DarwinCoreArchiveLicense license) => GetLicenseDetails(license).Name;
    }
}
