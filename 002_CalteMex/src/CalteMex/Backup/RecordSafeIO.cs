/*
 * Plain data types describing stored versions of a file, the history folder holding them, and a
 * recovery taken from one version. They only carry values; DisplayName and SourceExists are the
 * only computed members.
 */
using System.Text.Json;

namespace CalteMex.Backup
{
    public sealed class RecordVersionInfo
    {
        public required string SourcePath { get; init; }
        public required string VersionPath { get; init; }
        public required string Kind { get; init; }
        public required DateTime CreatedUtc { get; init; }
        public required long SizeBytes { get; init; }
        public required bool IsValidJson { get; init; }
        public bool IsCurrent { get; init; }

        /// <summary>
        /// Returns Kind unchanged, with no date or path added to the label.
        /// </summary>
        public string DisplayName => Kind;
    }

    public sealed class RecordHistoryInfo
    {
        public required string SourcePath { get; init; }
        public required string HistoryDirectory { get; init; }
        public required DateTime LastSnapshotUtc { get; init; }
        public required int VersionCount { get; init; }
        /// <summary>
        /// Checks the file system on every read rather than storing a value, so the result can
        /// differ between reads.
        /// </summary>
        public bool SourceExists => File.Exists(SourcePath);
    }

    public sealed class RecordRecoveryAction
    {
        public required string SourcePath { get; init; }
        public required string RecoveredFrom { get; init; }
        public required string Reason { get; init; }
    }
}
