namespace DataQualityForms;

/// <summary>
/// Carries the path of a data folder.
/// </summary>
internal sealed class DataFolderEventArgs : EventArgs
{
    /// <summary>
    /// Path of the data folder.
    /// </summary>
    public string DataFolder { get; }

    /// <summary>
    /// Stores the path unchanged. A null or empty value is not rejected.
    /// </summary>
    public DataFolderEventArgs(string dataFolder)
    {
        DataFolder = dataFolder;
    }
}
