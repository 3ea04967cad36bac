namespace CalteMex.Collections;

/// <summary>
/// Raised when the collection registry cannot be read,
/// written, or backed up safely.
/// </summary>
public sealed class CollectionStoreException : Exception
{
    public CollectionStoreException(
        string message,
        string registryFilePath,
        Exception innerException)
        : base(message, innerException)
    {
        // This always names the registry file, even when the failure was on its directory or on
        // the backup copy.
        RegistryFilePath = registryFilePath;
    }

    public string RegistryFilePath { get; }
}
