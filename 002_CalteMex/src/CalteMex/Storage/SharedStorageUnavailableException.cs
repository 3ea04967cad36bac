namespace CalteMex.Storage;

/// <summary>
/// The shared (or portable local) storage could not be reached for an operation on one file or
/// folder. Callers show <see cref="FilePath"/> and stop instead of treating it as a damaged file.
/// </summary>
public sealed class SharedStorageUnavailableException : IOException
{
    public SharedStorageUnavailableException(string operation, string filePath, Exception? innerException)
        : base($"CalteMex could not {operation} the storage location '{filePath}'." +
               (innerException == null ? string.Empty : " " + innerException.Message), innerException)
    {
        Operation = operation;
        FilePath = filePath;
    }

    public string Operation { get; }

    public string FilePath { get; }
}

/// <summary>
/// A shared JSON file was changed by another workstation after this one read it; the write is
/// refused so that change is not overwritten.
/// </summary>
public sealed class SharedFileConcurrencyException : IOException
{
    public SharedFileConcurrencyException(string filePath)
        : base($"'{filePath}' was changed by another CalteMex workstation after it was opened here. Reload it and apply the change again.")
    {
        FilePath = filePath;
    }

    public string FilePath { get; }
}
