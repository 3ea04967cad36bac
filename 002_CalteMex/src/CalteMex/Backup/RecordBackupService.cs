namespace CalteMex.Backup;

/// <summary>Event data for a restore that is about to begin.</summary>
public sealed class RecordRestoreStartingEventArgs :
    System.ComponentModel.CancelEventArgs
{
    /// <summary>
    /// Cancel, inherited from CancelEventArgs, lets a handler set it to ask that the restore not
    /// start.
    /// </summary>
    public string SourcePath { get; }

    public RecordRestoreStartingEventArgs(string sourcePath)
    {
        SourcePath = sourcePath;
    }
}

/// <summary>Event data for a completed restore.</summary>
public sealed class RecordRestoredEventArgs : EventArgs
{
    /// <summary>
    /// Path of the backup the completed restore came from.
    /// </summary>
    public string SourcePath { get; }

    public RecordRestoredEventArgs(string sourcePath)
    {
        SourcePath = sourcePath;
    }
}
