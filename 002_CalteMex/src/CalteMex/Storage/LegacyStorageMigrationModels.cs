using System.Text.Json.Serialization;

namespace CalteMex.Storage
{
    public enum LegacyStorageMigrationDisposition
    {
        Pending,
        Migrated,
        Retained,
        Deferred,
        RecoveryOnly
    }

    /// <summary>One legacy file or folder found on this machine and what the legacy storage migration does with it.</summary>
    public sealed class LegacyStorageMigrationItem
    {
        public string Category { get; set; } = string.Empty;
        public string SourcePath { get; set; } = string.Empty;
        public string DestinationPath { get; set; } = string.Empty;
        public LegacyStorageMigrationDisposition Disposition { get; set; }
        public int FileCount { get; set; }
        public long TotalBytes { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    public sealed class LegacyUserMigrationRecord
    {
        public string UserId { get; set; } = string.Empty;
        public DateTime? CompletedUtc { get; set; }
    }

    /// <summary>The per-machine legacy storage migration state file.</summary>
    public sealed class LegacyStorageMigrationState
    {
        public int SchemaVersion { get; set; }
        public string Machine { get; set; } = string.Empty;
        public DateTime? PreparedUtc { get; set; }
        public DateTime? LastRunUtc { get; set; }
        public DateTime? CompletedUtc { get; set; }
        public bool LegacySharedSourcesApplied { get; set; }
        public bool SummaryAcknowledged { get; set; }
        public string? RecoveryArchivePath { get; set; }
        public List<LegacyStorageMigrationItem> Items { get; set; } = new();
        public List<LegacyUserMigrationRecord> Users { get; set; } = new();
        public List<string> Errors { get; set; } = new();
        public List<string> Warnings { get; set; } = new();

        /// <summary>Only real legacy data is discovered, so any item means there was some.</summary>
        [JsonIgnore]
        public bool HasLegacyData => Items != null && Items.Count > 0;
    }
}
