using System.Text.Json.Serialization;

namespace CalteMex.Storage
{
    public enum Phase6MigrationDisposition
    {
        Pending,
        Migrated,
        Retained,
        Deferred,
        RecoveryOnly
    }

    /// <summary>One legacy file or folder found on this machine and what Phase 6 does with it.</summary>
    public sealed class Phase6MigrationItem
    {
        public string Category { get; set; } = string.Empty;
        public string SourcePath { get; set; } = string.Empty;
        public string DestinationPath { get; set; } = string.Empty;
        public Phase6MigrationDisposition Disposition { get; set; }
        public int FileCount { get; set; }
        public long TotalBytes { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    public sealed class Phase6UserMigrationRecord
    {
        public string UserId { get; set; } = string.Empty;
        public DateTime? CompletedUtc { get; set; }
    }

    /// <summary>The per-machine Phase 6 state file.</summary>
    public sealed class Phase6MigrationState
    {
        public int SchemaVersion { get; set; }
        public string Machine { get; set; } = string.Empty;
        public DateTime? PreparedUtc { get; set; }
        public DateTime? LastRunUtc { get; set; }
        public DateTime? CompletedUtc { get; set; }
        public bool LegacySharedSourcesApplied { get; set; }
        public bool SummaryAcknowledged { get; set; }
        public string? RecoveryArchivePath { get; set; }
        public List<Phase6MigrationItem> Items { get; set; } = new();
        public List<Phase6UserMigrationRecord> Users { get; set; } = new();
        public List<string> Errors { get; set; } = new();
        public List<string> Warnings { get; set; } = new();

        /// <summary>Only real legacy data is discovered, so any item means there was some.</summary>
        [JsonIgnore]
        public bool HasLegacyData => Items != null && Items.Count > 0;
    }
}
